/*
 * Loads one store profile record from MySQL into a settings dialog, shows the editors for a single
 * page of it, and writes the record back. One class serves four pages. The main profile page
 * builds the store and tax groups, plus buttons that open each other page as a separate modal
 * instance of this form, and each instance reads its own copy of the record when it is shown. Save
 * checks only the current page's fields, writes the whole record, and adds audit entries for
 * online-ordering changes. The online-ordering page can also write connector settings to per-store
 * config, queue a command row for a background service, and poll that row for the result. The
 * printing page issues print-agent tokens and stores only their hash.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using NORRELIX.Shared;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Every editor field exists on every instance, but only the page chosen at construction is
    /// added to the form, set up and loaded. The other editors keep their initial defaults, and
    /// Save reads only the current page's editors.
    /// </summary>
    internal class FrmStoreProfile : Form
    {
        /// <summary>
        /// Chooses the one group of settings an instance shows. The page sets the window title and
        /// height, which section BuildLayout adds, which fields LoadProfile fills and which branch
        /// Save takes.
        /// </summary>
        private enum StoreProfilePage
        {
            Profile,
            WebOrderPrinting,
            OnlineOrdering,
            Sms
        }

        /// <summary>
        /// Profile page editors. LoadProfile fills them only on the profile page, and Save trims
        /// each value before assigning it to the record.
        /// </summary>
        private readonly TextBox txtName = new TextBox();
        private readonly TextBox txtCode = new TextBox();
        private readonly TextBox txtAddress = new TextBox();
        private readonly TextBox txtPhone = new TextBox();
        private readonly TextBox txtEmail = new TextBox();
        private readonly TextBox txtLogoPath = new TextBox();
        private readonly TextBox txtVat = new TextBox();
        private readonly TextBox txtReg = new TextBox();
        private readonly TextBox txtManager = new TextBox();

        /// <summary>
        /// Tax inputs. The purchase VAT box holds a percentage such as 15, while the record holds a
        /// fraction such as 0.15. LoadProfile multiplies by 100 for display and ParsePercent
        /// divides by 100 on save.
        /// </summary>
        private readonly CheckBox chkVatRegistered = new CheckBox();
        private readonly TextBox txtDefaultPurchaseVatRate = new TextBox();

        /// <summary>
        /// SMS page editors. The password box only masks what is typed. Its value is loaded from
        /// and saved to the record field directly, without the protector used for the
        /// online-ordering secrets.
        /// </summary>
        private readonly CheckBox chkSmsEnabled = new CheckBox();
        private readonly TextBox txtSmsApiKey = new TextBox();
        private readonly TextBox txtSmsUser = new TextBox();
        private readonly TextBox txtSmsPassword = new TextBox();
        private readonly TextBox txtSmsSummaryNumbers = new TextBox();
        private readonly TextBox txtSmsCollectionTemplate = new TextBox();
        private readonly CheckBox chkSmsDayEndEnabled = new CheckBox();
        private readonly DateTimePicker dtSmsDayEndTime = new DateTimePicker();
        private readonly TextBox txtSmsDayEndTemplate = new TextBox();

        /// <summary>
        /// Printing page editors. UpdateWebOrderPrintControls toggles only the printer, width,
        /// copies and test-print controls, so the retry and print-agent buttons stay usable while
        /// automatic printing is off.
        /// </summary>
        private readonly CheckBox chkWebOrderPrintEnabled = new CheckBox();
        private readonly ComboBox cmbWebOrderPrinter = new ComboBox();
        private readonly ComboBox cmbWebOrderPaperWidth = new ComboBox();
        private readonly NumericUpDown numWebOrderCopies = new NumericUpDown();
        private readonly Button btnWebOrderTestPrint = new Button();
        private readonly Button btnRetryFailedPrints = new Button();
        private readonly Button btnProvisionPrintAgent = new Button();

        /// <summary>
        /// Online-ordering editors. The secret and FTPS password boxes never show a stored value.
        /// They start empty and read-only, and only the Replace Secret and Set Password buttons
        /// make them editable.
        /// </summary>
        private readonly CheckBox chkOnlineOrderingEnabled = new CheckBox();
        private readonly ComboBox cmbOnlineOrderingTransport = new ComboBox();
        private readonly TextBox txtOnlineOrderingBaseUrl = new TextBox();
        private readonly TextBox txtOnlineOrderingStoreExternalId = new TextBox();
        private readonly TextBox txtOnlineOrderingKeyId = new TextBox();
        private readonly TextBox txtOnlineOrderingSecret = new TextBox();
        private readonly Button btnReplaceOnlineOrderingSecret = new Button();
        private readonly NumericUpDown numOnlineOrderingAvailabilityRatio = new NumericUpDown();
        private readonly ComboBox cmbOnlineOrderingRounding = new ComboBox();
        private readonly CheckBox chkOnlineOrderingPublishAll = new CheckBox();
        private readonly TextBox txtOnlineOrderingImagePath = new TextBox();
        private readonly Button btnBrowseOnlineOrderingImages = new Button();
        private readonly NumericUpDown numOnlineOrderingPollSeconds = new NumericUpDown();
        private readonly Button btnTestOnlineOrdering = new Button();
        private readonly Button btnSyncOnlineOrdering = new Button();
        private readonly Button btnResendOnlineOrderingCategories = new Button();
        private readonly Button btnResendOnlineOrderingProducts = new Button();
        private readonly Label lblOnlineOrderingSecretState = new Label();
        private readonly Label lblOnlineOrderingStatus = new Label();
        private readonly TextBox txtOnlineOrderingFtpsHost = new TextBox();
        private readonly NumericUpDown numOnlineOrderingFtpsPort = new NumericUpDown();
        private readonly TextBox txtOnlineOrderingFtpsUsername = new TextBox();
        private readonly TextBox txtOnlineOrderingFtpsPassword = new TextBox();
        private readonly Button btnReplaceOnlineOrderingFtpsPassword = new Button();
        private readonly TextBox txtOnlineOrderingFtpsRootPath = new TextBox();
        private readonly Label lblOnlineOrderingFtpsPasswordState = new Label();

        /// <summary>
        /// Footer buttons and the logo picker. The logo path box is read-only, so the logo changes
        /// only through Browse and Clear.
        /// </summary>
        private readonly Button btnSave = new Button();
        private readonly Button btnClose = new Button();
        private readonly Button btnBrowseLogo = new Button();
        private readonly Button btnClearLogo = new Button();
        private readonly PictureBox picLogo = new PictureBox();

        /// <summary>
        /// Record read by LoadProfile. It stays null when no record exists or loading failed. Save
        /// assigns edited fields onto this same object when it is non-null, and
        /// RequestOnlineOrderingCommand updates its protected secret after queueing a command.
        /// </summary>
        private StoreProfile _profile;
        /// <summary>
        /// Image chosen by Browse that has not been copied yet; ResolveStoreLogoPath copies it only
        /// during Save. Browse clears _logoCleared and Clear drops the selection, so at most one of
        /// a new image or a clear is pending.
        /// </summary>
        private string _selectedLogoSourcePath;
        private bool _logoCleared;
        /// <summary>
        /// Set by the replace buttons. While a flag is true, Save protects and stores the typed
        /// value; while it is false, the stored protected value is left as it is.
        /// </summary>
        private bool _replaceOnlineOrderingSecret;
        private bool _replaceOnlineOrderingFtpsPassword;
        /// <summary>
        /// Whether the stored protected value could be unprotected when the page loaded. Save sets
        /// them to true after protecting a new value. The plain values themselves are not kept.
        /// </summary>
        private bool _onlineOrderingFtpsPasswordAvailable;
        private bool _onlineOrderingSecretAvailable;
        /// <summary>
        /// Values as loaded, compared in Save to decide which audit entries to write. The URL
        /// comparison ignores case and the key id comparison does not.
        /// </summary>
        private string _loadedOnlineOrderingUrl = string.Empty;
        private string _loadedOnlineOrderingKeyId = string.Empty;
        private bool _loadedOnlineOrderingEnabled;
        /// <summary>
        /// Fixed for the lifetime of the instance; showing a different page always creates a new
        /// form.
        /// </summary>
        private readonly StoreProfilePage _page;

        /// <summary>
        /// Public entry point, which always opens the main profile page. The other pages are
        /// reached only through OpenSettingsPage.
        /// </summary>
        public FrmStoreProfile()
            : this(StoreProfilePage.Profile)
        {
        }

        /// <summary>
        /// Sets the page, window chrome and size, builds every control for that page, and defers
        /// database loading to the first Shown event.
        /// </summary>
        private FrmStoreProfile(StoreProfilePage page)
        {
            _page = page;
            Text = PageTitle(page);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            // The profile page opens 590 pixels tall and the single-section pages 680, within a
            // 620 by 500 minimum.
            ClientSize = new Size(720, page == StoreProfilePage.Profile ? 590 : 680);
            MinimumSize = new Size(620, 500);

            BuildLayout();
            // Esc triggers btnClose, whose Cancel dialog result and click handler both close the
            // form.
            CancelButton = btnClose;

            // Loading runs once the window is visible, so a load failure appears over the shown
            // dialog. Each new page instance reads the database again. Only the profile page moves
            // focus to the name box.
            Shown += delegate
            {
                LoadProfile();

                if (_page == StoreProfilePage.Profile)
                {
                    txtName.Focus();
                }
            };
        }

        /// <summary>
        /// Builds a two-row root grid. The top row takes all spare height and holds a scrolling
        /// panel. The bottom row sizes to the footer, so Save and Close stay visible however tall
        /// the section is.
        /// </summary>
        private void BuildLayout()
        {
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Panel content = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(14)
            };

            // Docked to the top and auto-sized inside the AutoScroll panel. Its height follows its
            // sections, and the outer panel scrolls once that height exceeds the window.
            TableLayoutPanel container = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            container.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The profile page stacks three groups in rows 0 to 2. Every other page gets exactly
            // one group, chosen by the nested conditional, and any page that is neither printing
            // nor online ordering gets the SMS section.
            if (_page == StoreProfilePage.Profile)
            {
                container.RowCount = 3;
                container.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                container.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                container.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                container.Controls.Add(BuildStoreDetailsSection(), 0, 0);
                container.Controls.Add(BuildTaxDetailsSection(), 0, 1);
                container.Controls.Add(BuildAdvancedSettingsLinks(), 0, 2);
            }
            else
            {
                container.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                container.Controls.Add(
                    _page == StoreProfilePage.WebOrderPrinting ? BuildWebOrderPrintingSection()
                        : _page == StoreProfilePage.OnlineOrdering ? BuildOnlineOrderingSection()
                            : BuildSmsSection(),
                    0,
                    0);
            }

            content.Controls.Add(container);

            Control footer = BuildFooter();

            root.Controls.Add(content, 0, 0);
            root.Controls.Add(footer, 0, 1);

            Controls.Add(root);
        }

        /// <summary>
        /// Maps a page to its window title. Profile, and any value not listed, falls through to the
        /// default title.
        /// </summary>
        private static string PageTitle(StoreProfilePage page)
        {
            switch (page)
            {
                case StoreProfilePage.WebOrderPrinting:
                    return "Web Order Printing Setup";
                case StoreProfilePage.OnlineOrdering:
                    return "Online Ordering Setup";
                case StoreProfilePage.Sms:
                    return "SMS & Day-End Setup";
                default:
                    return "Store Profile";
            }
        }

        /// <summary>
        /// Builds the group of links shown only on the profile page. Each button opens a modal
        /// instance for its page through OpenSettingsPage.
        /// </summary>
        private Control BuildAdvancedSettingsLinks()
        {
            Label intro = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(470, 0),
                Text = "Open a dedicated setup screen for printing, online ordering, or SMS settings.",
                ForeColor = SystemColors.GrayText,
                Margin = new Padding(0, 0, 0, 8)
            };

            Button btnPrinting = new Button
            {
                Text = "Web Order Printing...",
                AutoSize = true
            };
            btnPrinting.Click += delegate { OpenSettingsPage(StoreProfilePage.WebOrderPrinting); };
            Button btnOnline = new Button
            {
                Text = "Online Ordering...",
                AutoSize = true
            };
            btnOnline.Click += delegate { OpenSettingsPage(StoreProfilePage.OnlineOrdering); };
            Button btnSms = new Button
            {
                Text = "SMS & Day-End...",
                AutoSize = true
            };
            btnSms.Click += delegate { OpenSettingsPage(StoreProfilePage.Sms); };

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = true,
                Margin = new Padding(0)
            };
            buttons.Controls.Add(btnPrinting);
            buttons.Controls.Add(btnOnline);
            buttons.Controls.Add(btnSms);

            FlowLayoutPanel layout = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(0)
            };
            layout.Controls.Add(intro);
            layout.Controls.Add(buttons);

            return CreateGroup("Advanced Store Setup", layout, new Padding(0));
        }

        /// <summary>
        /// Opens the page as a modal child owned by this form and disposes it when it closes. The
        /// child loads and saves its own copy of the record, so this form's _profile is reread
        /// afterwards without touching the editors on this page.
        /// </summary>
        private void OpenSettingsPage(StoreProfilePage page)
        {
            using (FrmStoreProfile form = new FrmStoreProfile(page))
            {
                form.ShowDialog(this);
            }

            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    _profile = DbHelper.GetStoreProfile(conn);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Store Profile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Lays out name, code, address, phone, email and the logo picker in rows 0 to 5. The logo
        /// row stacks a path, Browse and Clear row above a fixed 150 by 100 preview that zooms the
        /// image to fit.
        /// </summary>
        private Control BuildStoreDetailsSection()
        {
            TableLayoutPanel layout = CreateSectionLayout();
            ConfigureTextBox(txtName);
            ConfigureTextBox(txtCode);
            ConfigureTextBox(txtAddress);
            ConfigureTextBox(txtPhone);
            ConfigureTextBox(txtEmail);
            txtLogoPath.ReadOnly = true;
            txtLogoPath.Dock = DockStyle.Fill;
            txtLogoPath.Margin = new Padding(0, 2, 8, 2);
            btnBrowseLogo.Text = "Browse...";
            btnBrowseLogo.Size = new Size(92, 32);
            btnBrowseLogo.Margin = new Padding(0, 0, 8, 0);
            btnBrowseLogo.Click += delegate { BrowseLogo(); };
            btnClearLogo.Text = "Clear";
            btnClearLogo.Size = new Size(82, 32);
            btnClearLogo.Margin = new Padding(0);
            btnClearLogo.Click += delegate { ClearLogo(); };

            TableLayoutPanel logoLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new Padding(0)
            };
            // The first column takes the remaining width, so the path box stretches while both
            // buttons keep their fixed sizes.
            logoLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            logoLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            logoLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            logoLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            logoLayout.Controls.Add(txtLogoPath, 0, 0);
            logoLayout.Controls.Add(btnBrowseLogo, 1, 0);
            logoLayout.Controls.Add(btnClearLogo, 2, 0);

            picLogo.Size = new Size(150, 100);
            picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            picLogo.BorderStyle = BorderStyle.FixedSingle;
            picLogo.Margin = new Padding(0, 6, 0, 0);
            picLogo.Anchor = AnchorStyles.Left;

            FlowLayoutPanel logoField = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(0)
            };
            logoField.Controls.Add(logoLayout);
            logoField.Controls.Add(picLogo);

            AddField(layout, 0, "Store Name", txtName);
            AddField(layout, 1, "Store Code", txtCode);
            AddField(layout, 2, "Address", txtAddress);
            AddField(layout, 3, "Phone", txtPhone);
            AddField(layout, 4, "Email", txtEmail);
            AddField(layout, 5, "Store Logo", logoField);

            return CreateGroup("Store Details", layout, new Padding(0, 0, 0, 12));
        }

        /// <summary>
        /// Lays out VAT number, registration number, manager name, the VAT-registered flag and the
        /// purchase VAT percentage in rows 0 to 4.
        /// </summary>
        private Control BuildTaxDetailsSection()
        {
            TableLayoutPanel layout = CreateSectionLayout();

            ConfigureTextBox(txtVat);
            ConfigureTextBox(txtReg);
            ConfigureTextBox(txtManager);
            ConfigureTextBox(txtDefaultPurchaseVatRate);
            // Seeds the box with 15, which a new store keeps when no record exists; LoadProfile
            // overwrites it when a record is found.
            txtDefaultPurchaseVatRate.Text = "15";
            txtDefaultPurchaseVatRate.Width = 100;
            txtDefaultPurchaseVatRate.Dock = DockStyle.Left;
            txtDefaultPurchaseVatRate.TextAlign = HorizontalAlignment.Right;
            chkVatRegistered.Text = "Business is VAT Registered";
            chkVatRegistered.AutoSize = true;
            // This margin does not survive: AddField later sets every placed control's margin to
            // the same standard value.
            chkVatRegistered.Margin = new Padding(0, 5, 0, 5);

            AddField(layout, 0, "VAT Number", txtVat);
            AddField(layout, 1, "Registration No", txtReg);
            AddField(layout, 2, "Manager Name", txtManager);
            AddField(layout, 3, "VAT Registration", chkVatRegistered);
            AddField(layout, 4, "Purchase VAT %", txtDefaultPurchaseVatRate);

            return CreateGroup("Tax and Registration", layout, new Padding(0, 0, 0, 12));
        }

        /// <summary>
        /// Lays out the SMS gateway switch, credentials, summary numbers, the order message
        /// template and the day-end summary switch, time and template in rows 0 to 8.
        /// </summary>
        private Control BuildSmsSection()
        {
            TableLayoutPanel layout = CreateSectionLayout();

            chkSmsEnabled.Text = "Enable WinSMS";
            chkSmsEnabled.AutoSize = true;
            chkSmsEnabled.Margin = new Padding(0, 5, 0, 5);
            ConfigureTextBox(txtSmsApiKey);
            ConfigureTextBox(txtSmsUser);
            ConfigureTextBox(txtSmsPassword);
            ConfigureTextBox(txtSmsSummaryNumbers);
            txtSmsPassword.UseSystemPasswordChar = true;
            // Multiline template boxes get a fixed minimum height, so docking cannot shrink them
            // below 78 or 92 pixels.
            ConfigureMultilineTextBox(txtSmsCollectionTemplate, 78);
            chkSmsDayEndEnabled.Text = "Send Day-End Summary SMS";
            chkSmsDayEndEnabled.AutoSize = true;
            chkSmsDayEndEnabled.Margin = new Padding(0, 5, 0, 5);
            // The custom HH:mm format with spin buttons shows only the time of day. Save writes
            // the value back as a 24-hour string such as 20:00.
            dtSmsDayEndTime.Format = DateTimePickerFormat.Custom;
            dtSmsDayEndTime.CustomFormat = "HH:mm";
            dtSmsDayEndTime.ShowUpDown = true;
            dtSmsDayEndTime.Width = 110;
            dtSmsDayEndTime.Dock = DockStyle.Left;
            dtSmsDayEndTime.Margin = new Padding(0, 2, 0, 2);
            ConfigureMultilineTextBox(txtSmsDayEndTemplate, 92);

            AddField(layout, 0, "WinSMS", chkSmsEnabled);
            AddField(layout, 1, "WinSMS API Key", txtSmsApiKey);
            AddField(layout, 2, "WinSMS User", txtSmsUser);
            AddField(layout, 3, "WinSMS Password", txtSmsPassword);
            AddField(layout, 4, "Owner / Summary Numbers", txtSmsSummaryNumbers);
            AddField(layout, 5, "Order SMS", txtSmsCollectionTemplate);
            AddField(layout, 6, "Day-End Summary", chkSmsDayEndEnabled);
            AddField(layout, 7, "Day-End Time", dtSmsDayEndTime);
            AddField(layout, 8, "Day-End SMS", txtSmsDayEndTemplate);

            return CreateGroup("SMS Settings", layout, new Padding(0));
        }

        /// <summary>
        /// Lays out automatic printing, the printer, paper width, copies, test and retry buttons,
        /// the print-agent button and a note in rows 0 to 6.
        /// </summary>
        private Control BuildWebOrderPrintingSection()
        {
            TableLayoutPanel layout = CreateSectionLayout();
            chkWebOrderPrintEnabled.Text = "Automatically print new web orders";
            chkWebOrderPrintEnabled.AutoSize = true;
            chkWebOrderPrintEnabled.CheckedChanged += delegate { UpdateWebOrderPrintControls(); };

            cmbWebOrderPrinter.Dock = DockStyle.Fill;
            cmbWebOrderPrinter.DropDownStyle = ComboBoxStyle.DropDown;
            // Lists the printers installed on this machine. DropDown style still allows typing a
            // name that is not listed, and Save stores whatever text the box holds.
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                cmbWebOrderPrinter.Items.Add(printer);
            }

            // Only two widths exist. LoadProfile and Save map them to and from the numbers 58 and
            // 80, and any other stored width shows as 80 mm.
            cmbWebOrderPaperWidth.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbWebOrderPaperWidth.Items.AddRange(new object[] { "80 mm", "58 mm" });
            cmbWebOrderPaperWidth.SelectedIndex = 0;
            cmbWebOrderPaperWidth.Width = 120;
            cmbWebOrderPaperWidth.Dock = DockStyle.Left;

            // Copies are limited to 1 to 5, and LoadProfile clamps stored counts into that range.
            numWebOrderCopies.Minimum = 1;
            numWebOrderCopies.Maximum = 5;
            numWebOrderCopies.Value = 1;
            numWebOrderCopies.Width = 80;
            numWebOrderCopies.Dock = DockStyle.Left;

            btnWebOrderTestPrint.Text = "Print Test Slip";
            btnWebOrderTestPrint.AutoSize = true;
            btnWebOrderTestPrint.Click += delegate { TestWebOrderPrinter(); };

            btnRetryFailedPrints.Text = "Retry Failed Jobs";
            btnRetryFailedPrints.AutoSize = true;
            btnRetryFailedPrints.Click += delegate { RetryFailedWebOrderPrintJobs(); };

            FlowLayoutPanel buttonLayout = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Left,
                WrapContents = true,
                Margin = new Padding(0)
            };
            buttonLayout.Controls.Add(btnWebOrderTestPrint);
            buttonLayout.Controls.Add(btnRetryFailedPrints);

            btnProvisionPrintAgent.Text = "Create / Replace Print Agent Setup";
            btnProvisionPrintAgent.AutoSize = true;
            btnProvisionPrintAgent.Click += delegate { ProvisionPrintAgent(); };

            FlowLayoutPanel printAgentLayout = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Left,
                WrapContents = true,
                Margin = new Padding(0)
            };
            printAgentLayout.Controls.Add(btnProvisionPrintAgent);

            Label printerNote = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(430, 0),
                Text = "Install the network printer on this server for all Windows users. "
                     + "The PrinoRia background service prints orders; phones and tablets do not print directly.",
                ForeColor = SystemColors.GrayText
            };

            AddField(layout, 0, "Automatic Printing", chkWebOrderPrintEnabled);
            AddField(layout, 1, "Windows Printer", cmbWebOrderPrinter);
            AddField(layout, 2, "Paper Width", cmbWebOrderPaperWidth);
            AddField(layout, 3, "Copies", numWebOrderCopies);
            AddField(layout, 4, "Printer Actions", buttonLayout);
            AddField(layout, 5, "Print Agent", printAgentLayout);
            AddField(layout, 6, "Important", printerNote);

            // Applies the unchecked default at once, so the printer options start disabled until
            // the box is ticked by the user or by a loaded record.
            UpdateWebOrderPrintControls();
            return CreateGroup("Web Order Printing", layout, new Padding(0, 0, 0, 12));
        }

        /// <summary>
        /// Lays out the connector switch, transport, URL, ids, secret, FTPS details, availability
        /// options, image folder, poll interval, action buttons and status in rows 0 to 17.
        /// </summary>
        private Control BuildOnlineOrderingSection()
        {
            TableLayoutPanel layout = CreateSectionLayout();

            chkOnlineOrderingEnabled.Text = "Enable Online Ordering";
            chkOnlineOrderingEnabled.AutoSize = true;
            chkOnlineOrderingEnabled.CheckedChanged += delegate { UpdateOnlineOrderingControls(); };

            ConfigureTextBox(txtOnlineOrderingBaseUrl);
            ConfigureTextBox(txtOnlineOrderingStoreExternalId);
            ConfigureTextBox(txtOnlineOrderingKeyId);
            ConfigureTextBox(txtOnlineOrderingFtpsHost);
            ConfigureTextBox(txtOnlineOrderingFtpsUsername);
            ConfigureTextBox(txtOnlineOrderingFtpsRootPath);
            // DropDownList keeps SelectedItem to one of the two transports. A change re-runs
            // UpdateOnlineOrderingControls, which turns the FTPS rows on or off.
            cmbOnlineOrderingTransport.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbOnlineOrderingTransport.Items.AddRange(new object[] { "https", "ftps" });
            cmbOnlineOrderingTransport.SelectedItem = "https";
            cmbOnlineOrderingTransport.Width = 160;
            cmbOnlineOrderingTransport.SelectedIndexChanged += delegate { UpdateOnlineOrderingControls(); };
            // FTPS port starts at 21 and is limited to the valid TCP port range of 1 to 65535.
            numOnlineOrderingFtpsPort.Minimum = 1;
            numOnlineOrderingFtpsPort.Maximum = 65535;
            numOnlineOrderingFtpsPort.Value = 21;
            numOnlineOrderingFtpsPort.Width = 100;
            numOnlineOrderingFtpsPort.Dock = DockStyle.Left;
            txtOnlineOrderingFtpsPassword.UseSystemPasswordChar = true;
            txtOnlineOrderingFtpsPassword.ReadOnly = true;
            txtOnlineOrderingFtpsPassword.Dock = DockStyle.Fill;
            btnReplaceOnlineOrderingFtpsPassword.Text = "Set Password";
            btnReplaceOnlineOrderingFtpsPassword.AutoSize = true;
            btnReplaceOnlineOrderingFtpsPassword.Click += delegate { BeginReplaceOnlineOrderingFtpsPassword(); };
            lblOnlineOrderingFtpsPasswordState.AutoSize = true;
            lblOnlineOrderingFtpsPasswordState.ForeColor = SystemColors.GrayText;
            lblOnlineOrderingFtpsPasswordState.Margin = new Padding(8, 8, 0, 0);
            TableLayoutPanel ftpsPasswordLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 3,
                Margin = new Padding(0)
            };
            ftpsPasswordLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            ftpsPasswordLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ftpsPasswordLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ftpsPasswordLayout.Controls.Add(txtOnlineOrderingFtpsPassword, 0, 0);
            ftpsPasswordLayout.Controls.Add(btnReplaceOnlineOrderingFtpsPassword, 1, 0);
            ftpsPasswordLayout.Controls.Add(lblOnlineOrderingFtpsPasswordState, 2, 0);

            // The secret box starts masked and read-only. BeginReplaceOnlineOrderingSecret unlocks
            // it, and loading or a finished command locks it again.
            txtOnlineOrderingSecret.UseSystemPasswordChar = true;
            txtOnlineOrderingSecret.ReadOnly = true;
            txtOnlineOrderingSecret.Dock = DockStyle.Fill;
            btnReplaceOnlineOrderingSecret.Text = "Replace Secret";
            btnReplaceOnlineOrderingSecret.AutoSize = true;
            btnReplaceOnlineOrderingSecret.Click += delegate { BeginReplaceOnlineOrderingSecret(); };
            lblOnlineOrderingSecretState.AutoSize = true;
            lblOnlineOrderingSecretState.ForeColor = SystemColors.GrayText;
            lblOnlineOrderingSecretState.Margin = new Padding(8, 8, 0, 0);
            TableLayoutPanel secretLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 3,
                Margin = new Padding(0)
            };
            secretLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            secretLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            secretLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            secretLayout.Controls.Add(txtOnlineOrderingSecret, 0, 0);
            secretLayout.Controls.Add(btnReplaceOnlineOrderingSecret, 1, 0);
            secretLayout.Controls.Add(lblOnlineOrderingSecretState, 2, 0);

            // Ratio is a fraction from 0 to 1 in steps of 0.05, starting at 0.5. It is stored
            // together with the floor or decimal rounding choice, and this form does not apply
            // either of them.
            numOnlineOrderingAvailabilityRatio.DecimalPlaces = 2;
            numOnlineOrderingAvailabilityRatio.Increment = 0.05M;
            numOnlineOrderingAvailabilityRatio.Minimum = 0M;
            numOnlineOrderingAvailabilityRatio.Maximum = 1M;
            numOnlineOrderingAvailabilityRatio.Value = 0.5M;
            numOnlineOrderingAvailabilityRatio.Width = 100;
            numOnlineOrderingAvailabilityRatio.Dock = DockStyle.Left;

            cmbOnlineOrderingRounding.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbOnlineOrderingRounding.Items.AddRange(new object[] { "floor", "decimal" });
            cmbOnlineOrderingRounding.SelectedItem = "floor";
            cmbOnlineOrderingRounding.Width = 130;
            cmbOnlineOrderingRounding.Dock = DockStyle.Left;

            chkOnlineOrderingPublishAll.Text = "Enable online product publishing";
            chkOnlineOrderingPublishAll.AutoSize = true;
            chkOnlineOrderingPublishAll.Checked = true;

            txtOnlineOrderingImagePath.ReadOnly = true;
            txtOnlineOrderingImagePath.Dock = DockStyle.Fill;
            btnBrowseOnlineOrderingImages.Text = "Browse...";
            btnBrowseOnlineOrderingImages.AutoSize = true;
            btnBrowseOnlineOrderingImages.Click += delegate { BrowseOnlineOrderingImageFolder(); };

            TableLayoutPanel imageLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2,
                Margin = new Padding(0)
            };
            imageLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            imageLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            imageLayout.Controls.Add(txtOnlineOrderingImagePath, 0, 0);
            imageLayout.Controls.Add(btnBrowseOnlineOrderingImages, 1, 0);

            // Poll interval is limited to 15 to 3600 seconds with a default of 60. LoadProfile
            // clamps stored values into this range, so a stored 0 shows as 15.
            numOnlineOrderingPollSeconds.Minimum = 15;
            numOnlineOrderingPollSeconds.Maximum = 3600;
            numOnlineOrderingPollSeconds.Value = 60;
            numOnlineOrderingPollSeconds.Width = 100;
            numOnlineOrderingPollSeconds.Dock = DockStyle.Left;

            btnTestOnlineOrdering.Text = "Test Connection";
            btnTestOnlineOrdering.AutoSize = true;
            // Async click handlers. Each awaits the shared command routine, which disables the
            // four action buttons until it finishes.
            btnTestOnlineOrdering.Click += async delegate { await RequestOnlineOrderingCommand("test_connection"); };
            btnSyncOnlineOrdering.Text = "Sync Now";
            btnSyncOnlineOrdering.AutoSize = true;
            btnSyncOnlineOrdering.Click += async delegate { await RequestOnlineOrderingCommand("sync_now"); };
            btnResendOnlineOrderingCategories.Text = "Resend Categories";
            btnResendOnlineOrderingCategories.AutoSize = true;
            // Both resend buttons ask for confirmation first, then send sync_now with one reset
            // flag set. That flag makes the command routine clear the matching local projection
            // markers before queueing.
            btnResendOnlineOrderingCategories.Click += async delegate
            {
                DialogResult confirmation = MessageBox.Show(
                    "This will resend the current product categories for this store. Products, stock, orders, and prices will not be changed.",
                    "Resend Categories",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Asterisk);
                if (confirmation == DialogResult.OK)
                {
                    await RequestOnlineOrderingCommand("sync_now", true);
                }
            };
            btnResendOnlineOrderingProducts.Text = "Resend Products";
            btnResendOnlineOrderingProducts.AutoSize = true;
            btnResendOnlineOrderingProducts.Click += async delegate
            {
                DialogResult confirmation = MessageBox.Show(
                    "This will resend all current products, prices, availability, and product images for this store. "
                    + "Orders and stock transactions will not be changed.",
                    "Resend Products",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Asterisk);
                if (confirmation == DialogResult.OK)
                {
                    await RequestOnlineOrderingCommand("sync_now", false, true);
                }
            };
            FlowLayoutPanel actionLayout = new FlowLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Left,
                WrapContents = true,
                Margin = new Padding(0)
            };
            actionLayout.Controls.Add(btnTestOnlineOrdering);
            actionLayout.Controls.Add(btnSyncOnlineOrdering);
            actionLayout.Controls.Add(btnResendOnlineOrderingCategories);
            actionLayout.Controls.Add(btnResendOnlineOrderingProducts);

            lblOnlineOrderingStatus.AutoSize = true;
            lblOnlineOrderingStatus.MaximumSize = new Size(450, 0);
            lblOnlineOrderingStatus.Text = "Connector status has not been loaded.";

            AddField(layout, 0, "Online Ordering", chkOnlineOrderingEnabled);
            AddField(layout, 1, "Connection Transport", cmbOnlineOrderingTransport);
            AddField(layout, 2, "Website/API URL", txtOnlineOrderingBaseUrl);
            AddField(layout, 3, "Store External ID", txtOnlineOrderingStoreExternalId);
            AddField(layout, 4, "Connection Key ID", txtOnlineOrderingKeyId);
            AddField(layout, 5, "Connection Secret", secretLayout);
            AddField(layout, 6, "FTPS Host", txtOnlineOrderingFtpsHost);
            AddField(layout, 7, "FTPS Port", numOnlineOrderingFtpsPort);
            AddField(layout, 8, "FTPS Username", txtOnlineOrderingFtpsUsername);
            AddField(layout, 9, "FTPS Password", ftpsPasswordLayout);
            AddField(layout, 10, "FTPS Root Folder", txtOnlineOrderingFtpsRootPath);
            AddField(layout, 11, "Availability Ratio", numOnlineOrderingAvailabilityRatio);
            AddField(layout, 12, "Availability Rounding", cmbOnlineOrderingRounding);
            AddField(layout, 13, "Products", chkOnlineOrderingPublishAll);
            AddField(layout, 14, "Product Image Folder", imageLayout);
            AddField(layout, 15, "Poll Interval (seconds)", numOnlineOrderingPollSeconds);
            AddField(layout, 16, "Connector Actions", actionLayout);
            AddField(layout, 17, "Connector Status", lblOnlineOrderingStatus);

            // Starts with the connector fields disabled because the enable box is unchecked;
            // LoadProfile re-runs this after filling the record.
            UpdateOnlineOrderingControls();
            return CreateGroup("Online Ordering", layout, new Padding(0, 0, 0, 12));
        }

        /// <summary>
        /// The RightToLeft flow places the first-added Close at the right edge with Save to its
        /// left. The footer docks into the root grid's auto-sized bottom row.
        /// </summary>
        private Control BuildFooter()
        {
            btnSave.Text = "Save";
            btnSave.Size = new Size(100, 36);
            btnSave.Margin = new Padding(8, 0, 0, 0);
            btnSave.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnSave.Click += delegate { Save(); };

            btnClose.Text = "Close";
            btnClose.Size = new Size(100, 36);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += delegate { Close(); };

            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(14, 10, 14, 10),
                Margin = new Padding(0),
                BackColor = SystemColors.Control,
                Controls = { btnClose, btnSave }
            };
        }

        /// <summary>
        /// Two-column grid with a fixed 165-pixel label column and a stretching control column. It
        /// starts with no rows; AddField adds them on demand.
        /// </summary>
        private static TableLayoutPanel CreateSectionLayout()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 165),
                    new ColumnStyle(SizeType.Percent, 100)
                }
            };
        }

        /// <summary>
        /// Wraps a section in an auto-sized titled group docked to the top. The caller's margin
        /// sets the spacing to the next group.
        /// </summary>
        private static GroupBox CreateGroup(string text, Control content, Padding margin)
        {
            return new GroupBox
            {
                Text = text,
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12, 10, 12, 12),
                Margin = margin,
                Controls = { content }
            };
        }

        /// <summary>
        /// Adds rows until the requested index exists, so adding row 5 to an empty grid creates
        /// rows 0 to 5, all auto-sized. It then places a label in column 0 and the control in
        /// column 1, replacing the control's margin.
        /// </summary>
        private static void AddField(TableLayoutPanel layout, int row, string labelText, Control control)
        {
            while (layout.RowCount <= row)
            {
                layout.RowCount++;
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            Label label = new Label
            {
                Text = labelText,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                Margin = new Padding(0, 7, 12, 8)
            };
            control.Margin = new Padding(0, 3, 0, 8);

            layout.Controls.Add(label, 0, row);
            layout.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Uses the same margin as AddField, so replacing it there leaves text boxes unchanged.
        /// </summary>
        private static void ConfigureTextBox(TextBox textBox)
        {
            textBox.Dock = DockStyle.Fill;
            textBox.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
            textBox.Margin = new Padding(0, 3, 0, 8);
        }

        private static void ConfigureMultilineTextBox(TextBox textBox, int height)
        {
            textBox.Dock = DockStyle.Fill;
            textBox.Multiline = true;
            textBox.ScrollBars = ScrollBars.Vertical;
            textBox.Height = height;
            textBox.MinimumSize = new Size(0, height);
            textBox.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
            textBox.Margin = new Padding(0, 3, 0, 8);
        }

        /// <summary>
        /// Reads the record and fills only the current page's controls. It applies defaults and
        /// clamps to values the controls cannot show, and for online ordering it also remembers
        /// loaded values for the audit checks and refreshes connector status.
        /// </summary>
        private void LoadProfile()
        {
            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    // The connection is disposed before any control is filled; only the read needs
                    // it.
                    _profile = DbHelper.GetStoreProfile(conn);
                }

                // With no stored record, every control keeps its built default and _profile stays
                // null. Save and the action routines treat that as a profile that has not been
                // saved yet.
                if (_profile == null)
                {
                    return;
                }

                if (_page == StoreProfilePage.Profile)
                {
                    txtName.Text = _profile.Name;
                    txtCode.Text = _profile.Code;
                    txtAddress.Text = _profile.Address;
                    txtPhone.Text = _profile.Phone;
                    txtEmail.Text = _profile.Email;
                    txtLogoPath.Text = _profile.StoreLogoPath;
                    txtVat.Text = _profile.VatNumber;
                    txtReg.Text = _profile.RegistrationNumber;
                    txtManager.Text = _profile.ManagerName;
                    chkVatRegistered.Checked = _profile.VatRegistered;
                    // Shown as a percentage with up to two decimals in the current culture, for
                    // example 0.15 becomes 15 and 0.075 becomes 7.5 (or 7,5 with a comma culture).
                    txtDefaultPurchaseVatRate.Text = (_profile.DefaultPurchaseVatRate * 100M).ToString("0.##", CultureInfo.CurrentCulture);
                    UpdateLogoPreview(_profile.StoreLogoPath);
                }

                if (_page == StoreProfilePage.Sms)
                {
                    chkSmsEnabled.Checked = _profile.SmsEnabled;
                    txtSmsApiKey.Text = _profile.SmsWinSmsApiKey;
                    txtSmsUser.Text = _profile.SmsWinSmsUser;
                    txtSmsPassword.Text = _profile.SmsWinSmsPassword;
                    txtSmsSummaryNumbers.Text = _profile.SmsSummaryNumbers;
                    // A blank stored template is replaced by a built-in one with placeholders, so
                    // saving this page writes the built-in text into the record.
                    txtSmsCollectionTemplate.Text = string.IsNullOrWhiteSpace(_profile.SmsOrderTemplate)
                        ? "Hello {customer_name}, your order number is {order_no}. Please keep this number for collection at {store_name}."
                        : _profile.SmsOrderTemplate;
                    chkSmsDayEndEnabled.Checked = _profile.SmsDayEndEnabled;
                    DateTime dayEndTime;
                    // A missing time is treated as 20:00, and text that does not parse as HH:mm
                    // also falls back to 20:00. Only the time of day is kept, attached to today's
                    // date, because the picker needs a full date and time.
                    if (!DateTime.TryParseExact(_profile.SmsDayEndTime ?? "20:00", "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out dayEndTime))
                    {
                        dayEndTime = DateTime.Today.AddHours(20);
                    }
                    dtSmsDayEndTime.Value = DateTime.Today.Add(dayEndTime.TimeOfDay);
                    txtSmsDayEndTemplate.Text = string.IsNullOrWhiteSpace(_profile.SmsDayEndTemplate)
                        ? "{store_name} day end {report_date}: Gross Sales R{gross_sales}; Returns R{refunds_total}; Net Sales R{net_sales}; Txns {transactions}; Cash R{cash_total}; Card R{card_total}; Expenses R{expenses_total}; Net Cash R{net_cash}."
                        : _profile.SmsDayEndTemplate;
                }

                if (_page == StoreProfilePage.WebOrderPrinting)
                {
                    chkWebOrderPrintEnabled.Checked = _profile.WebOrderPrintEnabled;
                    cmbWebOrderPrinter.Text = _profile.WebOrderPrinterName ?? string.Empty;
                    // Only an exact 58 selects 58 mm; a stored 0, 76 or any other width shows as
                    // 80 mm.
                    cmbWebOrderPaperWidth.SelectedItem = _profile.WebOrderPrintPaperWidth == 58 ? "58 mm" : "80 mm";
                    // Copies of zero or less become 1 and the result is clamped to 1 to 5, so a
                    // stored 9 shows as 5 and -2 shows as 1. Assigning outside the range would
                    // throw.
                    numWebOrderCopies.Value = Math.Max(numWebOrderCopies.Minimum, Math.Min(numWebOrderCopies.Maximum, _profile.WebOrderPrintCopies <= 0 ? 1 : _profile.WebOrderPrintCopies));
                    UpdateWebOrderPrintControls();
                }

                if (_page == StoreProfilePage.OnlineOrdering)
                {
                    chkOnlineOrderingEnabled.Checked = _profile.OnlineOrderingEnabled;
                    // Loaded values kept for the audit comparisons in Save; null URL and key id
                    // become empty strings so the comparisons work.
                    _loadedOnlineOrderingEnabled = _profile.OnlineOrderingEnabled;
                    _loadedOnlineOrderingUrl = _profile.OnlineOrderingBaseUrl ?? string.Empty;
                    _loadedOnlineOrderingKeyId = _profile.OnlineOrderingKeyId ?? string.Empty;
                    txtOnlineOrderingBaseUrl.Text = _profile.OnlineOrderingBaseUrl ?? string.Empty;
                    txtOnlineOrderingStoreExternalId.Text = _profile.OnlineOrderingStoreExternalId ?? string.Empty;
                    txtOnlineOrderingKeyId.Text = _profile.OnlineOrderingKeyId ?? string.Empty;
                    // Any stored transport other than ftps, in any letter case and including null,
                    // shows as https.
                    cmbOnlineOrderingTransport.SelectedItem = string.Equals(_profile.OnlineOrderingTransport, "ftps", StringComparison.OrdinalIgnoreCase) ? "ftps" : "https";
                    txtOnlineOrderingFtpsHost.Text = _profile.OnlineOrderingFtpsHost ?? string.Empty;
                    // A port of 0 or less becomes 21, then the value is clamped to 1 to 65535.
                    numOnlineOrderingFtpsPort.Value = Math.Max(numOnlineOrderingFtpsPort.Minimum, Math.Min(numOnlineOrderingFtpsPort.Maximum, _profile.OnlineOrderingFtpsPort <= 0 ? 21 : _profile.OnlineOrderingFtpsPort));
                    txtOnlineOrderingFtpsUsername.Text = _profile.OnlineOrderingFtpsUsername ?? string.Empty;
                    txtOnlineOrderingFtpsRootPath.Text = _profile.OnlineOrderingFtpsRootPath ?? string.Empty;
                    // The ratio is clamped to 0 to 1, so a stored 1.4 shows as 1 and -0.2 shows as
                    // 0.
                    numOnlineOrderingAvailabilityRatio.Value = Math.Max(
                        numOnlineOrderingAvailabilityRatio.Minimum,
                        Math.Min(numOnlineOrderingAvailabilityRatio.Maximum, _profile.OnlineOrderingAvailabilityRatio));
                    cmbOnlineOrderingRounding.SelectedItem = string.Equals(_profile.OnlineOrderingAvailabilityRounding, "decimal", StringComparison.OrdinalIgnoreCase)
                        ? "decimal"
                        : "floor";
                    chkOnlineOrderingPublishAll.Checked = _profile.OnlineOrderingPublishAllActive;
                    txtOnlineOrderingImagePath.Text = _profile.OnlineOrderingImageBasePath ?? string.Empty;
                    numOnlineOrderingPollSeconds.Value = Math.Max(
                        numOnlineOrderingPollSeconds.Minimum,
                        Math.Min(numOnlineOrderingPollSeconds.Maximum, _profile.OnlineOrderingPollSeconds));
                    // The unprotected secret is used only to learn whether it can still be read.
                    // The local is blanked at once and the box is cleared, so the secret itself is
                    // never placed in the form.
                    string currentSecret;
                    _onlineOrderingSecretAvailable = OnlineOrderingSecretProtector.TryUnprotect(
                        _profile.OnlineOrderingSecretProtected, out currentSecret);
                    currentSecret = string.Empty;
                    _replaceOnlineOrderingSecret = false;
                    txtOnlineOrderingSecret.Clear();
                    txtOnlineOrderingSecret.ReadOnly = true;
                    // Three states: readable gives Saved, nothing stored gives Not configured, and
                    // stored but unreadable gives Must be re-entered.
                    lblOnlineOrderingSecretState.Text = _onlineOrderingSecretAvailable
                        ? "Saved"
                        : string.IsNullOrWhiteSpace(_profile.OnlineOrderingSecretProtected)
                            ? "Not configured"
                            : "Must be re-entered";
                    string currentFtpsPassword;
                    // The FTPS password uses the value variant of the protector and has only two
                    // states, so a stored password that cannot be read also shows as Not
                    // configured.
                    _onlineOrderingFtpsPasswordAvailable = OnlineOrderingSecretProtector.TryUnprotectValue(
                        _profile.OnlineOrderingFtpsPasswordProtected, out currentFtpsPassword);
                    currentFtpsPassword = string.Empty;
                    _replaceOnlineOrderingFtpsPassword = false;
                    txtOnlineOrderingFtpsPassword.Clear();
                    txtOnlineOrderingFtpsPassword.ReadOnly = true;
                    lblOnlineOrderingFtpsPasswordState.Text = _onlineOrderingFtpsPasswordAvailable
                        ? "Saved"
                        : "Not configured";
                    // Matches the enabled controls to the loaded switch and transport, then reads
                    // connector status on a separate connection.
                    UpdateOnlineOrderingControls();
                    RefreshOnlineOrderingStatus();
                }
            }
            catch (Exception ex)
            {
                // Any failure shows a warning and leaves the form open, with whatever controls
                // were filled before the error.
                MessageBox.Show("Load failed. " + ex.Message, "Store Profile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Checks the current page's input, copies it onto the record, writes the record and any
        /// audit entries, then closes. Each check that fails shows a message and returns before
        /// anything is written to the database.
        /// </summary>
        private void Save()
        {
            // Non-profile pages save only into an existing record, so a missing record stops here.
            // Only the profile page can create one.
            if (_page != StoreProfilePage.Profile && _profile == null)
            {
                MessageBox.Show(
                    "Save the basic store profile before configuring this section.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // When a record was loaded, this is the same object as _profile. The assignments below
            // change the loaded record in memory even if a later check returns before the database
            // write.
            StoreProfile updated = _profile ?? new StoreProfile();

            if (_page == StoreProfilePage.Profile)
            {
                string name = (txtName.Text ?? string.Empty).Trim();
                string code = (txtCode.Text ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(name))
                {
                    MessageBox.Show("Store name is required", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    txtName.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(code))
                {
                    MessageBox.Show("Store code is required", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    txtCode.Focus();
                    return;
                }

                updated.Name = name;
                updated.Code = code;
                updated.Address = (txtAddress.Text ?? string.Empty).Trim();
                updated.Phone = (txtPhone.Text ?? string.Empty).Trim();
                updated.Email = (txtEmail.Text ?? string.Empty).Trim();
                // File work happens here, before the database write. A pending clear deletes the
                // managed logo, a pending selection is copied into the managed folder, and
                // otherwise the stored path is kept.
                updated.StoreLogoPath = ResolveStoreLogoPath(updated.Code, _profile == null ? string.Empty : (_profile.StoreLogoPath ?? string.Empty));
                updated.VatNumber = (txtVat.Text ?? string.Empty).Trim();
                updated.RegistrationNumber = (txtReg.Text ?? string.Empty).Trim();
                updated.ManagerName = (txtManager.Text ?? string.Empty).Trim();
                updated.VatRegistered = chkVatRegistered.Checked;
                updated.DefaultPurchaseVatRate = ParsePercent(txtDefaultPurchaseVatRate.Text);
            }

            else if (_page == StoreProfilePage.Sms)
            {
                updated.SmsEnabled = chkSmsEnabled.Checked;
                updated.SmsWinSmsApiKey = (txtSmsApiKey.Text ?? string.Empty).Trim();
                updated.SmsWinSmsUser = (txtSmsUser.Text ?? string.Empty).Trim();
                updated.SmsWinSmsPassword = (txtSmsPassword.Text ?? string.Empty).Trim();
                updated.SmsSummaryNumbers = (txtSmsSummaryNumbers.Text ?? string.Empty).Trim();
                updated.SmsOrderTemplate = (txtSmsCollectionTemplate.Text ?? string.Empty).Trim();
                updated.SmsDayEndEnabled = chkSmsDayEndEnabled.Checked;
                // Saves only the picker's time as HH:mm; the date part is dropped.
                updated.SmsDayEndTime = dtSmsDayEndTime.Value.ToString("HH:mm", CultureInfo.InvariantCulture);
                updated.SmsDayEndTemplate = (txtSmsDayEndTemplate.Text ?? string.Empty).Trim();
            }

            else if (_page == StoreProfilePage.WebOrderPrinting)
            {
                updated.WebOrderPrintEnabled = chkWebOrderPrintEnabled.Checked;
                updated.WebOrderPrinterName = (cmbWebOrderPrinter.Text ?? string.Empty).Trim();
                // Maps the list text back to a number, so only an exact "58 mm" gives 58 and
                // everything else gives 80.
                updated.WebOrderPrintPaperWidth = string.Equals(cmbWebOrderPaperWidth.SelectedItem as string, "58 mm", StringComparison.Ordinal) ? 58 : 80;
                updated.WebOrderPrintCopies = decimal.ToInt32(numWebOrderCopies.Value);
            }

            else
            {
                updated.OnlineOrderingEnabled = chkOnlineOrderingEnabled.Checked;
                updated.OnlineOrderingBaseUrl = (txtOnlineOrderingBaseUrl.Text ?? string.Empty).Trim();
                updated.OnlineOrderingStoreExternalId = (txtOnlineOrderingStoreExternalId.Text ?? string.Empty).Trim();
                updated.OnlineOrderingKeyId = (txtOnlineOrderingKeyId.Text ?? string.Empty).Trim();
                // The list is DropDownList, so SelectedItem is one of its items; the fallback
                // covers no selection.
                updated.OnlineOrderingTransport = (cmbOnlineOrderingTransport.SelectedItem as string) ?? "https";
                updated.OnlineOrderingFtpsHost = (txtOnlineOrderingFtpsHost.Text ?? string.Empty).Trim();
                updated.OnlineOrderingFtpsPort = decimal.ToInt32(numOnlineOrderingFtpsPort.Value);
                updated.OnlineOrderingFtpsUsername = (txtOnlineOrderingFtpsUsername.Text ?? string.Empty).Trim();
                updated.OnlineOrderingFtpsRootPath = (txtOnlineOrderingFtpsRootPath.Text ?? string.Empty).Trim();
                updated.OnlineOrderingAvailabilityRatio = numOnlineOrderingAvailabilityRatio.Value;
                updated.OnlineOrderingAvailabilityRounding = (cmbOnlineOrderingRounding.SelectedItem as string) ?? "floor";
                updated.OnlineOrderingPublishAllActive = chkOnlineOrderingPublishAll.Checked;
                updated.OnlineOrderingImageBasePath = (txtOnlineOrderingImagePath.Text ?? string.Empty).Trim();
                updated.OnlineOrderingPollSeconds = decimal.ToInt32(numOnlineOrderingPollSeconds.Value);
            }

            // A replacement secret needs at least 32 characters. Shorter input stops the save with
            // focus on the box. Only the protected form is stored on the record.
            if (_page == StoreProfilePage.OnlineOrdering && _replaceOnlineOrderingSecret)
            {
                string secret = txtOnlineOrderingSecret.Text ?? string.Empty;
                if (secret.Length < 32)
                {
                    MessageBox.Show(
                        "Connection Secret must contain at least 32 characters.",
                        "Online Ordering",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    txtOnlineOrderingSecret.Focus();
                    return;
                }
                updated.OnlineOrderingSecretProtected = OnlineOrderingSecretProtector.Protect(secret);
                _onlineOrderingSecretAvailable = true;
            }

            // A replacement FTPS password must not be blank; input made only of spaces is rejected
            // as well.
            if (_page == StoreProfilePage.OnlineOrdering && _replaceOnlineOrderingFtpsPassword)
            {
                string password = txtOnlineOrderingFtpsPassword.Text ?? string.Empty;
                if (string.IsNullOrWhiteSpace(password))
                {
                    MessageBox.Show(
                        "FTPS password is required.",
                        "Online Ordering",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    txtOnlineOrderingFtpsPassword.Focus();
                    return;
                }
                updated.OnlineOrderingFtpsPasswordProtected = OnlineOrderingSecretProtector.Protect(password);
                _onlineOrderingFtpsPasswordAvailable = true;
            }

            // Connector checks run only when online ordering is being enabled. They get the
            // readable secret, new or previously stored, plus the record's protected FTPS
            // password. The plain secret is blanked right after the check, before any message
            // appears.
            if (_page == StoreProfilePage.OnlineOrdering && updated.OnlineOrderingEnabled)
            {
                OnlineOrderingConnectorSettings connectorSettings = BuildOnlineOrderingSettings(updated);
                string currentSecret;
                bool hasSecret = OnlineOrderingSecretProtector.TryUnprotect(updated.OnlineOrderingSecretProtected, out currentSecret);
                connectorSettings.Secret = hasSecret ? currentSecret : string.Empty;
                // Replaces the value BuildOnlineOrderingSettings took from _profile with the
                // record's current one, which includes a password protected just above.
                connectorSettings.FtpsPasswordProtected = updated.OnlineOrderingFtpsPasswordProtected;
                string connectorMessage = connectorSettings.Validate(true);
                currentSecret = string.Empty;
                connectorSettings.Secret = string.Empty;
                if (!string.IsNullOrEmpty(connectorMessage))
                {
                    MessageBox.Show(connectorMessage, "Online Ordering", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            // Automatic printing needs a printer name; with printing off, an empty name is saved
            // as it is.
            if (_page == StoreProfilePage.WebOrderPrinting
                && updated.WebOrderPrintEnabled
                && String.IsNullOrWhiteSpace(updated.WebOrderPrinterName))
            {
                MessageBox.Show(
                    "Select the Windows printer used for web orders.",
                    "Store Profile",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                cmbWebOrderPrinter.Focus();
                return;
            }

            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    // Schema and active-store checks throw into the catch below. The message then
                    // starts with "Save failed." and the record is not written.
                    if (_page == StoreProfilePage.OnlineOrdering && updated.OnlineOrderingEnabled
                        && !DbHelper.HasOnlineOrderingSchema(conn))
                    {
                        throw new InvalidOperationException(
                            "Online Ordering database migrations 016 and 020 have not been applied.");
                    }
                    if (_page == StoreProfilePage.OnlineOrdering && updated.OnlineOrderingEnabled
                        && !DbHelper.IsActiveStore(conn, updated.Id))
                    {
                        throw new InvalidOperationException(
                            "Online Ordering requires an active local store.");
                    }
                    // Writes the whole record, including the fields of other pages as this
                    // instance loaded them.
                    DbHelper.SaveStoreProfile(conn, updated);

                    // Audit entries go on the same connection after the save, and only from the
                    // online-ordering page. One is written when the enabled state changes, when
                    // the URL changes (ignoring case), when the key id changes (exact comparison)
                    // and when a secret was replaced.
                    if (_page == StoreProfilePage.OnlineOrdering && _loadedOnlineOrderingEnabled != updated.OnlineOrderingEnabled)
                    {
                        DbHelper.LogAudit(
                            conn,
                            "online_ordering_enabled_changed",
                            "Online Ordering " + (updated.OnlineOrderingEnabled ? "enabled." : "disabled."));
                    }
                    if (_page == StoreProfilePage.OnlineOrdering && !String.Equals(_loadedOnlineOrderingUrl, updated.OnlineOrderingBaseUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        DbHelper.LogAudit(conn, "online_ordering_url_changed", "Online Ordering API URL changed.");
                    }
                    if (_page == StoreProfilePage.OnlineOrdering && !String.Equals(_loadedOnlineOrderingKeyId, updated.OnlineOrderingKeyId, StringComparison.Ordinal))
                    {
                        DbHelper.LogAudit(conn, "online_ordering_key_id_changed", "Online Ordering connection Key ID changed.");
                    }
                    if (_page == StoreProfilePage.OnlineOrdering && _replaceOnlineOrderingSecret)
                    {
                        DbHelper.LogAudit(conn, "online_ordering_secret_replaced", "Online Ordering connection secret replaced.");
                    }
                }

                // Success closes the dialog. On failure the form stays open with the edits, so
                // Save can be tried again.
                MessageBox.Show("Settings saved", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Save failed. " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Turns percentage text into a fraction by parsing with the current culture first, then
        /// the invariant culture, and dividing by 100. For example "15" gives 0.15, and "7.5" gives
        /// 0.075 where a dot is the decimal mark. Blank or unparsable text gives 0.15, and values
        /// above 100 pass through, so "150" gives 1.5.
        /// </summary>
        private decimal ParsePercent(string input)
        {
            string raw = (input ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return 0.15M;
            }

            decimal value;
            if (decimal.TryParse(raw, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value))
            {
                return value / 100M;
            }
            if (decimal.TryParse(raw, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
            {
                return value / 100M;
            }

            return 0.15M;
        }

        /// <summary>
        /// Enables the printer, width, copies and test-print controls only while automatic printing
        /// is ticked.
        /// </summary>
        private void UpdateWebOrderPrintControls()
        {
            bool enabled = chkWebOrderPrintEnabled.Checked;
            cmbWebOrderPrinter.Enabled = enabled;
            cmbWebOrderPaperWidth.Enabled = enabled;
            numWebOrderCopies.Enabled = enabled;
            btnWebOrderTestPrint.Enabled = enabled;
        }

        /// <summary>
        /// Every connector control follows the enable box, and the FTPS fields also need ftps as
        /// the transport. The secret and FTPS password text boxes are not toggled here; their
        /// read-only state belongs to the replace methods, loading and the command routine.
        /// </summary>
        private void UpdateOnlineOrderingControls()
        {
            bool enabled = chkOnlineOrderingEnabled.Checked;
            txtOnlineOrderingBaseUrl.Enabled = enabled;
            txtOnlineOrderingStoreExternalId.Enabled = enabled;
            txtOnlineOrderingKeyId.Enabled = enabled;
            cmbOnlineOrderingTransport.Enabled = enabled;
            btnReplaceOnlineOrderingSecret.Enabled = enabled;
            numOnlineOrderingAvailabilityRatio.Enabled = enabled;
            cmbOnlineOrderingRounding.Enabled = enabled;
            chkOnlineOrderingPublishAll.Enabled = enabled;
            txtOnlineOrderingImagePath.Enabled = enabled;
            btnBrowseOnlineOrderingImages.Enabled = enabled;
            numOnlineOrderingPollSeconds.Enabled = enabled;
            btnTestOnlineOrdering.Enabled = enabled;
            btnSyncOnlineOrdering.Enabled = enabled;
            btnResendOnlineOrderingCategories.Enabled = enabled;
            btnResendOnlineOrderingProducts.Enabled = enabled;
            bool ftpsSelected = enabled && string.Equals(cmbOnlineOrderingTransport.SelectedItem as string, "ftps", StringComparison.OrdinalIgnoreCase);
            txtOnlineOrderingFtpsHost.Enabled = ftpsSelected;
            numOnlineOrderingFtpsPort.Enabled = ftpsSelected;
            txtOnlineOrderingFtpsUsername.Enabled = ftpsSelected;
            btnReplaceOnlineOrderingFtpsPassword.Enabled = ftpsSelected;
            txtOnlineOrderingFtpsRootPath.Enabled = ftpsSelected;
        }

        /// <summary>
        /// Makes the secret box editable and empty, and sets the flag that Save and
        /// RequestOnlineOrderingCommand check. The stored secret stays in place until a save or a
        /// queued command replaces it.
        /// </summary>
        private void BeginReplaceOnlineOrderingSecret()
        {
            _replaceOnlineOrderingSecret = true;
            txtOnlineOrderingSecret.ReadOnly = false;
            txtOnlineOrderingSecret.Clear();
            lblOnlineOrderingSecretState.Text = "Enter new secret";
            txtOnlineOrderingSecret.Focus();
        }

        /// <summary>
        /// Makes the FTPS password box editable and empty and sets the flag that Save checks. The
        /// test command still uses the stored password until Save runs.
        /// </summary>
        private void BeginReplaceOnlineOrderingFtpsPassword()
        {
            _replaceOnlineOrderingFtpsPassword = true;
            txtOnlineOrderingFtpsPassword.ReadOnly = false;
            txtOnlineOrderingFtpsPassword.Clear();
            lblOnlineOrderingFtpsPasswordState.Text = "Enter password";
            txtOnlineOrderingFtpsPassword.Focus();
        }

        /// <summary>
        /// Opens the folder dialog at the current path; cancelling leaves the path unchanged.
        /// </summary>
        private void BrowseOnlineOrderingImageFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Select the base folder containing product images.";
                dialog.SelectedPath = txtOnlineOrderingImagePath.Text ?? string.Empty;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    txtOnlineOrderingImagePath.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Builds connector settings from the current, unsaved control values. Store id and code
        /// come from the given record, while the protected FTPS password comes from _profile. The
        /// plain secret is left unset, for callers to fill in and clear.
        /// </summary>
        private OnlineOrderingConnectorSettings BuildOnlineOrderingSettings(StoreProfile profile)
        {
            return new OnlineOrderingConnectorSettings
            {
                StoreId = profile == null ? 0L : profile.Id,
                StoreCode = profile == null ? String.Empty : profile.Code,
                Enabled = chkOnlineOrderingEnabled.Checked,
                BaseUrl = (txtOnlineOrderingBaseUrl.Text ?? String.Empty).Trim(),
                StoreExternalId = (txtOnlineOrderingStoreExternalId.Text ?? String.Empty).Trim(),
                KeyId = (txtOnlineOrderingKeyId.Text ?? String.Empty).Trim(),
                Transport = (cmbOnlineOrderingTransport.SelectedItem as string) ?? "https",
                FtpsHost = (txtOnlineOrderingFtpsHost.Text ?? String.Empty).Trim(),
                FtpsPort = decimal.ToInt32(numOnlineOrderingFtpsPort.Value),
                FtpsUsername = (txtOnlineOrderingFtpsUsername.Text ?? String.Empty).Trim(),
                FtpsPasswordProtected = _profile == null ? String.Empty : _profile.OnlineOrderingFtpsPasswordProtected,
                FtpsRootPath = (txtOnlineOrderingFtpsRootPath.Text ?? String.Empty).Trim(),
                AvailabilityRatio = numOnlineOrderingAvailabilityRatio.Value,
                AvailabilityRounding = (cmbOnlineOrderingRounding.SelectedItem as string) ?? "floor",
                PublishAllActiveProducts = chkOnlineOrderingPublishAll.Checked,
                ImageBasePath = (txtOnlineOrderingImagePath.Text ?? String.Empty).Trim(),
                PollSeconds = decimal.ToInt32(numOnlineOrderingPollSeconds.Value)
            };
        }

        /// <summary>
        /// Reads connector status and writes a five-line summary into the label, in dark red when a
        /// last error exists. Without a saved record id greater than 0, or without the schema, it
        /// shows a hint instead. Errors are flattened to one line.
        /// </summary>
        private void RefreshOnlineOrderingStatus()
        {
            if (_profile == null || _profile.Id <= 0L)
            {
                lblOnlineOrderingStatus.Text = "Save the store profile before checking status.";
                return;
            }

            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    if (!DbHelper.HasOnlineOrderingSchema(conn))
                    {
                        lblOnlineOrderingStatus.Text = "Database migrations 016 and 020 are required.";
                        return;
                    }
                    OnlineOrderingConnectorStatus status = DbHelper.GetOnlineOrderingConnectorStatus(conn, _profile.Id);
                    lblOnlineOrderingStatus.Text =
                        "Last successful sync: " + FormatStatusTime(status.LastSuccessAt) + Environment.NewLine +
                        "Last heartbeat: " + FormatStatusTime(status.LastHeartbeatAt) + Environment.NewLine +
                        "Pending catalogue events: " + status.PendingCount.ToString() +
                        " | Current failed events: " + status.CurrentFailureCount.ToString() + Environment.NewLine +
                        "Last imported online order: " + (String.IsNullOrWhiteSpace(status.LastImportedOrderNo) ? "None" : status.LastImportedOrderNo) + Environment.NewLine +
                        "Last error: " + (String.IsNullOrWhiteSpace(status.LastError) ? "None" : status.LastError);
                    lblOnlineOrderingStatus.ForeColor = String.IsNullOrWhiteSpace(status.LastError)
                        ? SystemColors.ControlText : Color.DarkRed;
                }
            }
            catch (Exception ex)
            {
                lblOnlineOrderingStatus.Text = "Status unavailable: " + SafeUiError(ex);
                lblOnlineOrderingStatus.ForeColor = Color.DarkRed;
            }
        }

        /// <summary>
        /// Checks the current settings and, for an FTPS test, first tries the mailbox from this
        /// machine. One background task then writes the settings to config, optionally resets
        /// projection markers, queues the command and logs an audit entry. Finally it polls the
        /// command row once a second for up to 65 attempts, about 65 seconds or more, until the
        /// status is succeeded or failed.
        /// </summary>
        private async System.Threading.Tasks.Task RequestOnlineOrderingCommand(
            String commandType,
            bool resetCategoryProjection = false,
            bool resetProductProjection = false)
        {
            if (_profile == null || _profile.Id <= 0L)
            {
                MessageBox.Show("Save the store profile before using Online Ordering.", "Online Ordering", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            OnlineOrderingConnectorSettings settings = BuildOnlineOrderingSettings(_profile);
            // Starts from the stored protected secret. A typed replacement of at least 32
            // characters is protected now so the queued command uses it. A shorter one is only
            // passed to the check, and the stored protected value stays.
            string protectedSecret = _profile.OnlineOrderingSecretProtected ?? String.Empty;
            string secret;
            if (_replaceOnlineOrderingSecret)
            {
                secret = txtOnlineOrderingSecret.Text ?? String.Empty;
                if (secret.Length >= 32)
                {
                    protectedSecret = OnlineOrderingSecretProtector.Protect(secret);
                }
            }
            else if (!OnlineOrderingSecretProtector.TryUnprotect(protectedSecret, out secret))
            {
                secret = String.Empty;
            }
            // The plain secret sits on the settings object only for the check and is blanked right
            // after it, before any dialog.
            settings.Secret = secret;
            string validationMessage = settings.Validate(true);
            settings.Secret = String.Empty;
            secret = String.Empty;
            if (!String.IsNullOrEmpty(validationMessage))
            {
                MessageBox.Show(validationMessage, "Online Ordering", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // FTPS tests try the mailbox with the saved, protected password. A password typed but
            // not saved is not used, which is why the message asks for a save first.
            if (commandType == "test_connection"
                && String.Equals(settings.Transport, "ftps", StringComparison.OrdinalIgnoreCase))
            {
                string ftpsPassword;
                if (!OnlineOrderingSecretProtector.TryUnprotectValue(settings.FtpsPasswordProtected, out ftpsPassword))
                {
                    MessageBox.Show(
                        "No usable FTPS password is saved. Set the FTPS password, save the store profile, then test again.",
                        "Online Ordering",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }
                btnTestOnlineOrdering.Enabled = false;
                lblOnlineOrderingStatus.ForeColor = SystemColors.ControlText;
                lblOnlineOrderingStatus.Text = "Testing FTPS connection...";
                try
                {
                    // The FTP call runs on a pool thread so the form stays responsive. The lambda
                    // captures the password local, which the finally block blanks after the await.
                    await System.Threading.Tasks.Task.Run(() => TestFtpsMailbox(settings, ftpsPassword));
                    lblOnlineOrderingStatus.ForeColor = Color.DarkGreen;
                    lblOnlineOrderingStatus.Text = "FTPS connection verified locally. Verifying the Back Office service...";
                }
                catch (Exception ex)
                {
                    string ftpsError = DescribeFtpsFailure(settings, ex);
                    lblOnlineOrderingStatus.ForeColor = Color.DarkRed;
                    lblOnlineOrderingStatus.Text = ftpsError;
                    MessageBox.Show(ftpsError, "FTPS Connection Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // A failed local test re-enables the controls and returns without queueing a
                    // command or writing config.
                    UpdateOnlineOrderingControls();
                    return;
                }
                finally
                {
                    ftpsPassword = String.Empty;
                }
            }

            // All four action buttons stay disabled until the finally block re-applies
            // UpdateOnlineOrderingControls.
            btnTestOnlineOrdering.Enabled = false;
            btnSyncOnlineOrdering.Enabled = false;
            btnResendOnlineOrderingCategories.Enabled = false;
            btnResendOnlineOrderingProducts.Enabled = false;
            lblOnlineOrderingStatus.ForeColor = SystemColors.ControlText;
            lblOnlineOrderingStatus.Text = commandType == "test_connection"
                ? "Testing connection..." : "Synchronization requested...";
            try
            {
                // Database work runs off the form's thread. Settings are written to config before
                // the command is queued, so the service reads the values on screen even though
                // Save was not pressed.
                long commandId = await System.Threading.Tasks.Task.Run(() =>
                {
                    using (MySqlConnection conn = DbHelper.Open())
                    {
                        if (!DbHelper.HasOnlineOrderingSchema(conn))
                        {
                            throw new InvalidOperationException(
                                "Database migrations 016 and 020 are required.");
                        }
                        if (!DbHelper.IsActiveStore(conn, settings.StoreId))
                        {
                            throw new InvalidOperationException(
                                "Online Ordering requires an active local store.");
                        }
                        PersistOnlineOrderingSettings(conn, settings, protectedSecret);
                        // Each reset returns a row count that goes into the audit text, for
                        // example "12 local category projection marker(s) reset."
                        int resetRows = resetCategoryProjection
                            ? DbHelper.ResetOnlineOrderingCategoryProjection(conn, settings.StoreId)
                            : 0;
                        int resetProductRows = resetProductProjection
                            ? DbHelper.ResetOnlineOrderingProductProjection(conn, settings.StoreId)
                            : 0;
                        long queuedId = DbHelper.QueueOnlineOrderingCommand(conn, settings.StoreId, commandType);
                        // The audit action is chosen in this order: category resend, then product
                        // resend, then sync_now, and otherwise a connection test.
                        DbHelper.LogAudit(
                            conn,
                            resetCategoryProjection
                                ? "online_ordering_categories_resend_requested"
                                : (resetProductProjection
                                    ? "online_ordering_products_resend_requested"
                                    : (commandType == "sync_now"
                                        ? "online_ordering_sync_requested"
                                        : "online_ordering_test_requested")),
                            resetCategoryProjection
                                ? "Online Ordering category resend requested. " + resetRows.ToString(System.Globalization.CultureInfo.InvariantCulture) + " local category projection marker(s) reset."
                                : (resetProductProjection
                                    ? "Online Ordering product resend requested. " + resetProductRows.ToString(System.Globalization.CultureInfo.InvariantCulture) + " local product projection marker(s) reset."
                                    : (commandType == "sync_now"
                                        ? "Manual Online Ordering sync requested."
                                        : "Online Ordering connection test requested.")));
                        return queuedId;
                    }
                });

                OnlineOrderingCommandStatus commandStatus = null;
                // Each attempt waits one second, then reads the status on a new connection. A null
                // status or any status other than succeeded or failed keeps polling.
                for (int attempt = 0; attempt < 65; attempt++)
                {
                    await System.Threading.Tasks.Task.Delay(1000);
                    commandStatus = await System.Threading.Tasks.Task.Run(() =>
                    {
                        using (MySqlConnection conn = DbHelper.Open())
                        {
                            return DbHelper.GetOnlineOrderingCommandStatus(conn, commandId);
                        }
                    });
                    if (commandStatus != null && (commandStatus.Status == "succeeded"
                        || commandStatus.Status == "failed"))
                    {
                        break;
                    }
                }

                // After 65 attempts without a final state, only the label changes and no dialog
                // appears.
                if (commandStatus == null || (commandStatus.Status != "succeeded"
                    && commandStatus.Status != "failed"))
                {
                    lblOnlineOrderingStatus.Text = "The request is still pending. Verify that the PrinoRia Back Office service is running.";
                }
                else
                {
                    // Succeeded shows the result message and failed shows the error message, with
                    // a generic text when the message is blank. Connector status is then
                    // refreshed.
                    string message = commandStatus.Status == "succeeded"
                        ? commandStatus.ResultMessage : commandStatus.ErrorMessage;
                    MessageBox.Show(String.IsNullOrWhiteSpace(message) ? "Online Ordering request completed." : message,
                        "Online Ordering", MessageBoxButtons.OK,
                        commandStatus.Status == "succeeded" ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    RefreshOnlineOrderingStatus();
                }

                // Runs whenever queueing succeeded, whether or not the command finished, because
                // config already holds protectedSecret. The in-memory record, the flag and the
                // secret box are updated to match.
                _profile.OnlineOrderingSecretProtected = protectedSecret;
                _replaceOnlineOrderingSecret = false;
                txtOnlineOrderingSecret.Clear();
                txtOnlineOrderingSecret.ReadOnly = true;
                lblOnlineOrderingSecretState.Text = "Saved";
            }
            catch (Exception ex)
            {
                // Errors while queueing or polling show one line and refresh the status. The
                // replace flag keeps its value, so a typed secret can be sent again.
                MessageBox.Show(SafeUiError(ex), "Online Ordering", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                RefreshOnlineOrderingStatus();
            }
            finally
            {
                UpdateOnlineOrderingControls();
            }
        }

        private static void TestFtpsMailbox(OnlineOrderingConnectorSettings settings, string password)
        {
            string[] segments = (settings.FtpsRootPath ?? String.Empty).Trim('/').Split(new char[] { '/' });
            if (segments.Length == 1 && String.IsNullOrEmpty(segments[0]))
            {
                segments = new string[0];
            }
            for (int i = 0; i < segments.Length; i++)
            {
                segments[i] = Uri.EscapeDataString(segments[i]);
            }
            string relativePath = String.Join("/", segments);
            Uri uri = new Uri("ftp://" + settings.FtpsHost.Trim() + ":" +
                settings.FtpsPort.ToString() + "/" + relativePath);
            System.Net.FtpWebRequest request = (System.Net.FtpWebRequest)
                System.Net.WebRequest.Create(uri);
            request.Method = System.Net.WebRequestMethods.Ftp.ListDirectory;
            request.Credentials = new System.Net.NetworkCredential(
                settings.FtpsUsername, password);
            request.EnableSsl = true;
            request.UsePassive = true;
            request.UseBinary = true;
            request.KeepAlive = false;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            using (System.Net.FtpWebResponse response =
                (System.Net.FtpWebResponse)request.GetResponse())
            {
            }
        }

        /// <summary>
        /// A server reply, meaning a WebException that carries an FTP response, becomes a login or
        /// mailbox failure message with the FTP code and text, and the response is closed.
        /// Certificate trust and connect failures get fixed advice, and anything else keeps the
        /// exception message. Every result names host and port.
        /// </summary>
        private static string DescribeFtpsFailure(
            OnlineOrderingConnectorSettings settings,
            Exception exception)
        {
            System.Net.WebException webException = exception as System.Net.WebException;
            System.Net.FtpWebResponse response = webException == null
                ? null : webException.Response as System.Net.FtpWebResponse;
            if (response != null)
            {
                string detail = "FTPS login or mailbox access failed for " +
                    settings.FtpsHost + ":" + settings.FtpsPort.ToString() +
                    ". FTP " + ((int)response.StatusCode).ToString() +
                    ": " + response.StatusDescription.Trim();
                response.Close();
                return detail;
            }

            string message = exception == null ? String.Empty : exception.Message;
            if (webException != null && webException.Status ==
                System.Net.WebExceptionStatus.TrustFailure)
            {
                message = "The FTPS certificate could not be verified. Use the FTP hostname " +
                    "supplied by your hosting provider, not a different domain alias.";
            }
            else if (webException != null && webException.Status ==
                System.Net.WebExceptionStatus.ConnectFailure)
            {
                message = "The server could not be reached. Confirm the FTP host, port 21, " +
                    "and that explicit FTPS is enabled by the hosting provider.";
            }
            return "FTPS connection failed for " + settings.FtpsHost + ":" +
                settings.FtpsPort.ToString() + ". " + message;
        }

        /// <summary>
        /// Writes each connector setting as a per-store config key, one DbHelper call per key.
        /// Numbers use the invariant culture, nulls become empty strings, and the secret written is
        /// the protected form passed in.
        /// </summary>
        private static void PersistOnlineOrderingSettings(MySqlConnection conn,
            OnlineOrderingConnectorSettings settings, string protectedSecret)
        {
            DbHelper.SetConfigValue(conn, settings.StoreId, "online_ordering_enabled", settings.Enabled ? "1" : "0");
            DbHelper.SetConfigValue(conn, settings.StoreId, "online_ordering_base_url", settings.BaseUrl);
            DbHelper.SetConfigValue(conn, settings.StoreId, "online_ordering_transport", settings.Transport ?? "https");
            DbHelper.SetConfigValue(conn, settings.StoreId, "online_ordering_store_external_id", settings.StoreExternalId);
            DbHelper.SetConfigValue(conn, settings.StoreId, "online_ordering_key_id", settings.KeyId);
            DbHelper.SetConfigValue(conn, settings.StoreId, "online_ordering_secret_protected", protectedSecret ?? "");
            DbHelper.SetConfigValue(conn, settings.StoreId, "online_ordering_availability_ratio", settings.RatioText());
            DbHelper.SetConfigValue(conn, settings.StoreId, "online_ordering_availability_rounding", settings.AvailabilityRounding);
            DbHelper.SetConfigValue(conn, settings.StoreId, "online_ordering_publish_all_active", settings.PublishAllActiveProducts ? "1" : "0");
            DbHelper.SetConfigValue(conn, settings.StoreId, "online_ordering_image_base_path", settings.ImageBasePath ?? "");
            DbHelper.SetConfigValue(conn, settings.StoreId, "online_ordering_ftps_host", settings.FtpsHost ?? "");
            DbHelper.SetConfigValue(conn, settings.StoreId, "online_ordering_ftps_port", settings.FtpsPort.ToString(System.Globalization.CultureInfo.InvariantCulture));
            DbHelper.SetConfigValue(conn, settings.StoreId, "online_ordering_ftps_username", settings.FtpsUsername ?? "");
            DbHelper.SetConfigValue(conn, settings.StoreId, "online_ordering_ftps_password_protected", settings.FtpsPasswordProtected ?? "");
            DbHelper.SetConfigValue(conn, settings.StoreId, "online_ordering_ftps_root_path", settings.FtpsRootPath ?? "");
            DbHelper.SetConfigValue(conn, settings.StoreId, "online_ordering_poll_seconds", settings.PollSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Treats the stored value as UTC whatever its kind, then converts it to local time. On a
        /// machine at UTC+2, a stored 10:00 shows as 12:00:00. A missing value shows as Never.
        /// </summary>
        private static string FormatStatusTime(DateTime? value)
        {
            if (!value.HasValue)
            {
                return "Never";
            }
            DateTime utc = DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);
            DateTime local = utc.ToLocalTime();
            return local.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Returns the exception message with carriage returns and line feeds turned into spaces,
        /// so the status label and dialogs stay on one line. A null exception or message gives a
        /// generic text.
        /// </summary>
        private static string SafeUiError(Exception ex)
        {
            string message = ex == null ? "Online Ordering request failed." : ex.Message;
            if (message == null)
            {
                message = "Online Ordering request failed.";
            }
            return message.Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Issues a new token for the store's single print-agent device and stores only its hash.
        /// It points the kiosk and packing settings at that device and moves unsent jobs to it, all
        /// in one transaction, then shows the plain token once.
        /// </summary>
        private void ProvisionPrintAgent()
        {
            if (_profile == null || _profile.Id <= 0)
            {
                MessageBox.Show(
                    "Save the store profile before creating Print Agent setup.",
                    "Print Agent",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            DialogResult confirm = MessageBox.Show(
                "Create a new Print Agent token? "
                + "Any token previously issued for this store's PRINT-01 device will stop working.",
                "Print Agent",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning);
            if (confirm != DialogResult.OK)
            {
                return;
            }

            // Builds the device name from the store code, so code S01 gives "S01 Print Agent" and
            // a null code gives "Store Print Agent".
            string deviceName = (_profile.Code ?? "Store") + " Print Agent";
            string token = CreatePrintAgentToken();
            // Only this SHA-256 hex string goes to the database; the plain token exists only in
            // memory and in the setup text.
            string tokenHash = ComputeSha256(token);

            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                using (MySqlTransaction tx = conn.BeginTransaction())
                {
                    using (MySqlCommand command = conn.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Inserts the device row, or on a duplicate key overwrites its name and
                        // hash and reactivates it. A token issued earlier then no longer matches
                        // the stored hash.
                        command.CommandText =
                            @"INSERT INTO print_agent_devices
                            (store_id, device_id, device_name, device_token_hash, active, created_at)
                            VALUES (@store_id, @device_id, @device_name, @token_hash, 1, UTC_TIMESTAMP())
                            ON DUPLICATE KEY UPDATE device_name=VALUES(device_name), device_token_hash=VALUES(device_token_hash),
                            active=1";
                        command.Parameters.AddWithValue("@store_id", _profile.Id);
                        command.Parameters.AddWithValue("@device_id", "PRINT-01");
                        command.Parameters.AddWithValue("@device_name", deviceName);
                        command.Parameters.AddWithValue("@token_hash", tokenHash);
                        command.ExecuteNonQuery();
                    }
                    // Both config keys point at the same device, inside the same transaction as
                    // the device row.
                    SetConfigValue(conn, tx, _profile.Id, "kiosk_print_agent_device_id", "PRINT-01");
                    SetConfigValue(conn, tx, _profile.Id, "packing_print_agent_device_id", "PRINT-01");
                    using (MySqlCommand command = conn.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Moves pending and failed jobs that have no target, or that target the
                        // two older device ids, onto the new device. Jobs in other states keep
                        // their target.
                        command.CommandText =
                            @"UPDATE web_order_print_jobs
                            SET target_device=@device_id
                            WHERE store_id=@store_id
                              AND status IN ('pending','failed')
                              AND (target_device IS NULL OR target_device='' OR
                                   target_device IN ('KIOSK-01','PACKING-01'))";
                        command.Parameters.AddWithValue("@store_id", _profile.Id);
                        command.Parameters.AddWithValue("@device_id", "PRINT-01");
                        command.ExecuteNonQuery();
                    }
                    // Committing before the token is displayed means the token only appears once
                    // its hash is stored. On an exception the transaction is disposed without a
                    // commit and no token is shown.
                    tx.Commit();
                }

                ShowPrintAgentSetup("PRINT-01", deviceName, token);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Print Agent setup failed. " + SafeUiError(ex),
                    "Print Agent",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Inserts or updates one per-store config key on the caller's transaction, so it commits
        /// or rolls back together with the device row. A null value is stored as an empty string.
        /// </summary>
        private static void SetConfigValue(
            MySqlConnection conn,
            MySqlTransaction tx,
            long storeId,
            string key,
            string value)
        {
            using (MySqlCommand command = conn.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText =
                    @"INSERT INTO config (store_id, key_name, value_text)
                    VALUES (@store_id, @key_name, @value_text)
                    ON DUPLICATE KEY UPDATE value_text=VALUES(value_text)";
                command.Parameters.AddWithValue("@store_id", storeId);
                command.Parameters.AddWithValue("@key_name", key);
                command.Parameters.AddWithValue("@value_text", value ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Takes 32 random bytes from the cryptographic generator and Base64-encodes them in
        /// URL-safe form: padding is removed and + and / become - and _. 32 bytes encode to 44
        /// characters ending in one '=', so the token has 43 characters.
        /// </summary>
        private static string CreatePrintAgentToken()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the string and returns lowercase hex, two characters per byte,
        /// so always 64 characters.
        /// </summary>
        private static string ComputeSha256(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte item in hash)
                {
                    builder.Append(item.ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Builds the setup text with this machine's host name in the server URL, copies it to the
        /// clipboard and shows it in a dialog. Only this dialog and the clipboard ever hold the
        /// plain token.
        /// </summary>
        private void ShowPrintAgentSetup(string deviceId, string deviceName, string token)
        {
            string setup =
                "Server URL: http://" + System.Net.Dns.GetHostName() + ":8088/print_agent_api.php\r\n" +
                "Store Code: " + (_profile.Code ?? string.Empty) + "\r\n" +
                "Device ID: " + deviceId + "\r\n" +
                "Device Name: " + deviceName + "\r\n" +
                "Device Token: " + token + "\r\n\r\n" +
                "This token is shown once. Enter these values in Print Agent Settings.";
            // A clipboard failure is ignored, so the dialog with the token still appears.
            try
            {
                Clipboard.SetText(setup);
            }
            catch
            {
            }
            MessageBox.Show(
                setup + "\r\n\r\nThe setup was copied to the clipboard.",
                "Print Agent Setup",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Prints a fixed sample order with the unsaved printer, width and copies. The store name
        /// and code boxes are never loaded on the printing page, so the slip uses "Test Store" and
        /// "S01". Errors from the renderer are reported in a dialog.
        /// </summary>
        private void TestWebOrderPrinter()
        {
            string printer = (cmbWebOrderPrinter.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(printer))
            {
                MessageBox.Show("Select a Windows printer first.", "Web Order Printing", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            WebOrderPrintData data = new WebOrderPrintData
            {
                StoreName = string.IsNullOrWhiteSpace(txtName.Text) ? "Test Store" : txtName.Text.Trim(),
                StoreCode = string.IsNullOrWhiteSpace(txtCode.Text) ? "S01" : txtCode.Text.Trim(),
                OrderNumber = "000000001",
                Reference = "TEST-WEB-ORDER",
                CustomerName = "Test Customer",
                CustomerPhone = "082 000 0000",
                CapturedBy = "Back Office",
                CreatedAt = DateTime.Now,
                Total = 25.00M,
                Notes = "Printer configuration test"
            };
            data.Lines.Add(new WebOrderPrintLine
            {
                Description = "Test Product",
                Quantity = 1M,
                UnitPrice = 25.00M,
                LineTotal = 25.00M
            });

            try
            {
                int width = string.Equals(cmbWebOrderPaperWidth.SelectedItem as string, "58 mm", StringComparison.Ordinal) ? 58 : 80;
                WebOrderPrintRenderer.Print(printer, width, decimal.ToInt32(numWebOrderCopies.Value), data);
                MessageBox.Show("The test slip was sent to " + printer + ".", "Web Order Printing", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Test print failed. " + ex.Message, "Web Order Printing", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Asks DbHelper to requeue the store's failed print jobs and reports the count it returns.
        /// When no record was loaded, it reads the record again on the same connection.
        /// </summary>
        private void RetryFailedWebOrderPrintJobs()
        {
            try
            {
                int affected;
                using (MySqlConnection conn = DbHelper.Open())
                {
                    StoreProfile profile = _profile ?? DbHelper.GetStoreProfile(conn);
                    if (profile == null)
                    {
                        throw new InvalidOperationException("The active store profile could not be loaded.");
                    }
                    affected = DbHelper.RetryFailedWebOrderPrintJobs(conn, profile.Id);
                }
                MessageBox.Show(affected == 0
                    ? "There are no failed web-order print jobs."
                    : affected.ToString() + " failed print job(s) queued for retry.",
                    "Web Order Printing", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Retry failed. " + ex.Message, "Web Order Printing", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Lets the user pick one existing image file and shows it in the preview. It only records
        /// the path and clears any pending Clear; copying waits for Save.
        /// </summary>
        private void BrowseLogo()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "Select Store Logo";
                ofd.Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp";
                ofd.CheckFileExists = true;
                ofd.Multiselect = false;

                if (ofd.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    UpdateLogoPreview(ofd.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("The selected image could not be read. " + ex.Message, "Store Logo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    try { UpdateLogoPreview(txtLogoPath.Text); } catch { }
                    return;
                }

                _selectedLogoSourcePath = ofd.FileName;
                _logoCleared = false;
                txtLogoPath.Text = ofd.FileName;
            }
        }

        /// <summary>
        /// Marks the logo for removal and empties the path and preview. The managed file is deleted
        /// only when Save runs ResolveStoreLogoPath.
        /// </summary>
        private void ClearLogo()
        {
            _selectedLogoSourcePath = null;
            _logoCleared = true;
            txtLogoPath.Text = string.Empty;
            UpdateLogoPreview(null);
        }

        /// <summary>
        /// Disposes the previous preview image, then shows the file at the given path. A blank or
        /// missing path leaves the preview empty.
        /// </summary>
        private void UpdateLogoPreview(string path)
        {
            Image oldImage = picLogo.Image;
            picLogo.Image = null;
            if (oldImage != null)
            {
                oldImage.Dispose();
            }

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            using (FileStream stream = File.OpenRead(path))
            using (Image image = Image.FromStream(stream))
            {
                // The image is copied into a new bitmap so the file stream can close. An image
                // read from a stream needs that stream open for its whole life, so without the
                // copy the file would stay open.
                picLogo.Image = new Bitmap(image);
            }
        }

        /// <summary>
        /// Returns the logo path to store. A pending clear deletes the managed file and returns
        /// empty. With no usable new selection the existing path is returned. Otherwise the new
        /// file is copied into the managed folder, replacing any file of the same name.
        /// </summary>
        private string ResolveStoreLogoPath(string storeCode, string existingLogoPath)
        {
            if (_logoCleared)
            {
                DeleteManagedLogo(existingLogoPath);
                return string.Empty;
            }

            if (string.IsNullOrWhiteSpace(_selectedLogoSourcePath) || !File.Exists(_selectedLogoSourcePath))
            {
                return existingLogoPath ?? string.Empty;
            }

            string extension = Path.GetExtension(_selectedLogoSourcePath);
            // A file with no extension is stored as .png.
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".png";
            }

            // Uses the trimmed store code as the file name, with invalid file-name characters
            // replaced. Code "A/B" with source "Logo.PNG" becomes "A_B.png"; a blank code gives
            // "store".
            string safeCode = string.IsNullOrWhiteSpace(storeCode) ? "store" : storeCode.Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                safeCode = safeCode.Replace(c, '_');
            }

            string storeDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "NORRELIX_POS",
                "store-logos");
            Directory.CreateDirectory(storeDir);

            string destination = Path.Combine(storeDir, safeCode + extension.ToLowerInvariant());
            File.Copy(_selectedLogoSourcePath, destination, true);
            // Deletes the previous managed logo unless it is the file just written, as happens
            // when the code and extension are unchanged.
            DeleteManagedLogo(existingLogoPath, destination);

            return destination;
        }

        /// <summary>
        /// Deletes a logo only when it lies inside the managed logo folder and is not keepPath.
        /// Paths are compared in full form and without case, so logos the user pointed at elsewhere
        /// are never touched.
        /// </summary>
        private void DeleteManagedLogo(string pathToDelete, string keepPath = null)
        {
            if (string.IsNullOrWhiteSpace(pathToDelete))
            {
                return;
            }

            string managedDir = Path.GetFullPath(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "NORRELIX_POS",
                    "store-logos")).TrimEnd(Path.DirectorySeparatorChar);

            string managedPrefix = managedDir + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(pathToDelete);

            if (!string.IsNullOrWhiteSpace(keepPath)
                && string.Equals(fullPath, Path.GetFullPath(keepPath), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The trailing separator in the prefix means a sibling folder whose name merely starts
            // with the managed folder's name does not match.
            if (!fullPath.StartsWith(managedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
        }
    }
}
