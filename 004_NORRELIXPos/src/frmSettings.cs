/*
 * Builds and runs a settings dialog for one till workstation. The constructor first lets
 * InitializeComponent create the controls. It then moves the inputs into a scrollable, docked
 * table of four groups, with a status label and a right-to-left button row below, and calls
 * LoadConfig last to fill the fields. LoadConfig takes database values from the saved config, or
 * from the caller's config when none exists, and takes drawer, display and approval values from
 * the per-terminal config store. Save writes the DbConfig and every terminal value back. Test
 * Connection and Test Drawer try the current inputs and report only through lblStatus.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using NORRELIX.Shared;

namespace NORRELIX.Pos
{
    /// <summary>
    /// Modal settings form; setup mode changes only its title and the opening status message.
    /// </summary>
    public class FrmSettings : Form
    {
        /// <summary>
        /// When true, LoadConfig switches the title and status line to first-run wording.
        /// </summary>
        private readonly bool _setupMode;
        /// <summary>
        /// Fallback used by LoadConfig only when DbConfig.Exists() is false; when this is null, a
        /// new DbConfig supplies the values instead.
        /// </summary>
        private readonly DbConfig _initialConfig;

        private System.ComponentModel.IContainer components;
        private Label lblTitle;
        private Label lblHost;
        private Label lblPort;
        private Label lblDb;
        private Label lblUser;
        private Label lblPass;
        private Label lblPosCode;
        private Label lblDrawerPrinter;
        private Label lblDrawerKick;
        private TextBox txtHost;
        private TextBox txtPort;
        private TextBox txtDb;
        private TextBox txtUser;
        private TextBox txtPass;
        private TextBox txtPosCode;
        private ComboBox cmbDrawerPrinter;
        private TextBox txtDrawerKick;
        private CheckBox chkSecondScreen;
        private Label lblSecondScreenHint;
        private Button btnTest;
        private Button btnSave;
        private Button btnTestDrawer;
        private Label lblStatus;
        /// <summary>
        /// Created at field initialization rather than in InitializeComponent, so they already
        /// exist when the constructor sets their text and places them in the Security group.
        /// </summary>
        private readonly CheckBox chkManagerApproveReturns = new CheckBox();
        private readonly CheckBox chkManagerApproveRefunds = new CheckBox();

        /// <summary>
        /// Order matters: InitializeComponent must run first because the code below styles and
        /// re-parents its controls, and LoadConfig runs last so its values land on controls that
        /// are already placed.
        /// </summary>
        internal FrmSettings(bool setupMode = false, DbConfig initialConfig = null)
        {
            _setupMode = setupMode;
            _initialConfig = initialConfig;
            InitializeComponent();

            // Overrides the title from InitializeComponent; LoadConfig sets the setup title again
            // when _setupMode is true.
            this.Text = setupMode ? "PrinoRia POS First-Run Settings" : "POS Settings";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            // Dpi scaling and the larger client and minimum sizes replace the Font scaling and
            // smaller sizes set in InitializeComponent.
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(860, 720);
            MinimumSize = new Size(700, 580);

            // Three rows: the scrolling content takes all leftover height, while the status label
            // and button row size to their contents, so both stay visible at the bottom when the
            // window is made shorter.
            var outerLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            outerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            outerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            outerLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            outerLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // AutoScroll adds scroll bars when the groups are taller than the window;
            // contentLayout is docked to the top and auto-sized, so its height sets the scroll
            // range.
            var outerPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(16)
            };

            var contentLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 4,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            contentLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 4; i++)
            {
                contentLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            // Input fields - sized to fill available width
            Action<Control> fillInput = control =>
            {
                // Dock Fill stretches each input across the second column of its table row, and
                // the bottom margin of 8 spaces the rows apart.
                control.Dock = DockStyle.Fill;
                control.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
                control.Margin = new Padding(0, 3, 0, 8);
            };

            // Styling is applied here because addFormRow only adds controls to a layout and does
            // not change their look.
            fillInput(txtHost);
            fillInput(txtPort);
            fillInput(txtDb);
            fillInput(txtUser);
            fillInput(txtPass);
            fillInput(txtPosCode);
            fillInput(cmbDrawerPrinter);
            fillInput(txtDrawerKick);

            // UseSystemPasswordChar takes precedence over the '*' PasswordChar set in
            // InitializeComponent.
            txtPass.UseSystemPasswordChar = true;
            txtPort.TextAlign = HorizontalAlignment.Right;
            // Letters typed into the till code box are upper-cased by the text box itself;
            // ReadConfigFromForm only trims the value.
            txtPosCode.CharacterCasing = CharacterCasing.Upper;
            // DropDown style lets a printer name be typed that is not in the installed list, so a
            // stored name still shows when that printer is absent; autocomplete suggests from the
            // listed printers.
            cmbDrawerPrinter.DropDownStyle = ComboBoxStyle.DropDown;
            cmbDrawerPrinter.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            cmbDrawerPrinter.AutoCompleteSource = AutoCompleteSource.ListItems;

            // Checkboxes and hints
            chkSecondScreen.Text = "Enable customer display on a secondary screen";
            chkSecondScreen.AutoSize = true;
            chkSecondScreen.Margin = new Padding(0, 5, 0, 6);

            chkManagerApproveReturns.Text = "Require manager approval before starting a return";
            chkManagerApproveReturns.AutoSize = true;
            chkManagerApproveReturns.Margin = new Padding(0, 4, 0, 6);

            chkManagerApproveRefunds.Text = "Require manager approval before completing a refund";
            chkManagerApproveRefunds.AutoSize = true;
            chkManagerApproveRefunds.Margin = new Padding(0, 0, 0, 2);

            lblSecondScreenHint.AutoSize = true;
            lblSecondScreenHint.Dock = DockStyle.Top;
            lblSecondScreenHint.ForeColor = Color.DimGray;
            lblSecondScreenHint.Margin = new Padding(0, 0, 0, 4);

            // Database group
            var dbLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 6,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            // A fixed 170-pixel label column and a fill column for inputs; the security and drawer
            // groups use the same split so their columns line up.
            dbLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));
            dbLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 6; i++)
            {
                dbLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            // Puts a new label in column 0 and the given control in column 1 of the given row; the
            // label's 3 and 8 margins match fillInput, so the label text and the input sit on the
            // same line.
            Action<TableLayoutPanel, int, string, Control> addFormRow = (layout, row, labelText, control) =>
            {
                var label = new Label
                {
                    Text = labelText,
                    AutoSize = false,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = new Padding(0, 3, 12, 8)
                };
                layout.Controls.Add(label, 0, row);
                layout.Controls.Add(control, 1, row);
            };

            // Rows 0 to 5 match RowCount = 6 and the six AutoSize row styles added above.
            addFormRow(dbLayout, 0, "Database Host", txtHost);
            addFormRow(dbLayout, 1, "Database Port", txtPort);
            addFormRow(dbLayout, 2, "Database Name", txtDb);
            addFormRow(dbLayout, 3, "Database User", txtUser);
            addFormRow(dbLayout, 4, "Database Password", txtPass);
            addFormRow(dbLayout, 5, "Till / POS Code", txtPosCode);

            var grpDatabase = new GroupBox
            {
                Text = "Database Connection",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 12)
            };
            grpDatabase.Controls.Add(dbLayout);

            // Security group
            var securityLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 2,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            securityLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));
            securityLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            securityLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            securityLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Empty labels fill column 0 so the checkboxes sit in the input column, aligned with
            // the fields of the other groups.
            securityLayout.Controls.Add(new Label
            {
                AutoSize = true,
                Margin = new Padding(0)
            }, 0, 0);
            securityLayout.Controls.Add(chkManagerApproveReturns, 1, 0);
            securityLayout.Controls.Add(new Label
            {
                AutoSize = true,
                Margin = new Padding(0)
            }, 0, 1);
            securityLayout.Controls.Add(chkManagerApproveRefunds, 1, 1);

            var grpSecurity = new GroupBox
            {
                Text = "Security",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 12)
            };
            grpSecurity.Controls.Add(securityLayout);

            // Drawer group
            var drawerLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 2,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            drawerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));
            drawerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            drawerLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            drawerLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            addFormRow(drawerLayout, 0, "Drawer Printer", cmbDrawerPrinter);
            addFormRow(drawerLayout, 1, "Drawer Kick Sequence", txtDrawerKick);

            var grpDrawer = new GroupBox
            {
                Text = "Cash Drawer",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 12)
            };
            grpDrawer.Controls.Add(drawerLayout);

            // Customer display group
            var displayLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            displayLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            displayLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            displayLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            displayLayout.Controls.Add(chkSecondScreen, 0, 0);
            displayLayout.Controls.Add(lblSecondScreenHint, 0, 1);

            var grpDisplay = new GroupBox
            {
                Text = "Customer Display",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0)
            };
            grpDisplay.Controls.Add(displayLayout);

            // Groups stack from top to bottom: database, security, cash drawer, customer display.
            contentLayout.Controls.Add(grpDatabase, 0, 0);
            contentLayout.Controls.Add(grpSecurity, 0, 1);
            contentLayout.Controls.Add(grpDrawer, 0, 2);
            contentLayout.Controls.Add(grpDisplay, 0, 3);

            outerPanel.Controls.Add(contentLayout);

            // Status label in bottom panel
            lblStatus.Dock = DockStyle.Fill;
            // A MaximumSize of 0,0 means no limit, so the label grows to fit long messages such as
            // connection errors, and its AutoSize row in outerLayout grows with it.
            lblStatus.AutoSize = true;
            lblStatus.MaximumSize = new Size(0, 0);
            lblStatus.Margin = new Padding(16, 10, 16, 4);
            lblStatus.Padding = new Padding(0, 2, 0, 2);

            // Button panel
            var btnPanelLayout = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Padding = new Padding(16, 8, 16, 12),
                Margin = new Padding(0)
            };

            // DialogResult Cancel together with CancelButton below makes Escape close the dialog;
            // the Click handler also calls Close.
            var btnCancel = new Button
            {
                Text = "Close",
                Size = new Size(110, 40),
                Margin = new Padding(8, 0, 0, 0),
                DialogResult = DialogResult.Cancel
            };
            btnCancel.Click += (s, e) => Close();

            // This locally created button is the one placed in the button row and made
            // AcceptButton, so pressing Enter runs btnSave_Click.
            var btnSave = new Button
            {
                Text = "Save Settings",
                Size = new Size(135, 40),
                Margin = new Padding(8, 0, 0, 0),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            btnSave.Click += btnSave_Click;

            var btnTestDrawer = new Button
            {
                Text = "Test Drawer",
                Size = new Size(120, 40),
                Margin = new Padding(8, 0, 0, 0)
            };
            btnTestDrawer.Click += btnTestDrawer_Click;

            var btnReceiptOutput = new Button
            {
                Text = "Receipt Output",
                Size = new Size(130, 40),
                Margin = new Padding(8, 0, 0, 0)
            };
            btnReceiptOutput.Click += btnReceiptOutput_Click;

            var btnTest = new Button
            {
                Text = "Test Connection",
                Size = new Size(135, 40),
                Margin = new Padding(8, 0, 0, 0)
            };
            btnTest.Click += btnTest_Click;

            // With FlowDirection.RightToLeft the first button added sits at the far right, so
            // Close is rightmost and Test Connection leftmost.
            btnPanelLayout.Controls.Add(btnCancel);
            btnPanelLayout.Controls.Add(btnSave);
            btnPanelLayout.Controls.Add(btnTestDrawer);
            btnPanelLayout.Controls.Add(btnReceiptOutput);
            btnPanelLayout.Controls.Add(btnTest);

            outerLayout.Controls.Add(outerPanel, 0, 0);
            outerLayout.Controls.Add(lblStatus, 0, 1);
            outerLayout.Controls.Add(btnPanelLayout, 0, 2);

            // Removes everything InitializeComponent added directly to the form, leaving only
            // outerLayout; the inputs reused above already belong to the new layouts, because
            // adding a control to another parent detaches it from the form.
            Controls.Clear();
            Controls.Add(outerLayout);
            AcceptButton = btnSave;
            CancelButton = btnCancel;
            // Runs after the layout is complete, so the values and status text it sets appear on
            // controls that are already in place.
            LoadConfig();

            // Focus is set on Shown because controls cannot take focus before the window is
            // visible; selecting the host text lets the user type over it.
            Shown += (s, e) =>
            {
                txtHost.Focus();
                txtHost.SelectAll();
            };
        }
        /// <summary>
        /// A saved config always wins over _initialConfig, which is used only when no config
        /// exists; a default DbConfig is used when both are absent.
        /// </summary>
        private void LoadConfig()
        {
            DbConfig cfg = DbConfig.Exists()
                ? PosDatabase.GetConfiguration()
                : (_initialConfig ?? new DbConfig());
            txtHost.Text = cfg.Host;
            txtPort.Text = cfg.Port.ToString();
            txtDb.Text = cfg.Database;
            txtUser.Text = cfg.Username;
            txtPass.Text = cfg.Password;
            txtPosCode.Text = cfg.PosCode;
            // Printers are listed before the stored name is applied, so setting Text selects a
            // matching item when one exists, or otherwise just shows the typed name.
            LoadPrinters();
            string storedPrinter = ConfigStore.GetTerminalValue("cash_drawer_printer", string.Empty, false);
            // An empty or whitespace stored name leaves the combo text unchanged.
            if (!string.IsNullOrWhiteSpace(storedPrinter))
            {
                cmbDrawerPrinter.Text = storedPrinter;
            }
            // When no kick sequence is stored, this comma-separated default is shown, and the next
            // save writes it.
            txtDrawerKick.Text = ConfigStore.GetTerminalValue("cash_drawer_kick", "27,112,0,25,250", false);
            // The display flag is read through the coordinator, but saving writes it as the
            // customer_display_second_screen_enabled terminal value.
            chkSecondScreen.Checked = CustomerDisplayCoordinator.IsSecondScreenEnabled();
            chkManagerApproveReturns.Checked = IsTerminalFlagEnabled("manager_lock_returns");
            chkManagerApproveRefunds.Checked = IsTerminalFlagEnabled("manager_lock_refunds");
            // Counts the monitors that are not primary. For example, a till with a main screen and
            // one extra monitor gives 1 and shows "Detected 1". The count is taken once at load.
            int secondaryScreenCount = Screen.AllScreens.Count(screen => !screen.Primary);
            if (secondaryScreenCount > 0)
            {
                lblSecondScreenHint.Text = "Detected " + secondaryScreenCount + " secondary screen(s). Requires POS restart.";
            }
            else
            {
                lblSecondScreenHint.Text = "No secondary screen detected yet. Requires POS restart.";
            }
            NORRELIX.Shared.MachineInstallProfile profile = NORRELIX.Shared.MachineInstallProfile.Load();
            // Maps the install mode to display text, and any other value shows "Unassigned";
            // btnSave_Click repeats the same mapping.
            string modeText = profile.Mode == NORRELIX.Shared.MachineInstallMode.Mixed ? "Mixed"
                : profile.Mode == NORRELIX.Shared.MachineInstallMode.Server ? "Server / Back Office"
                : profile.Mode == NORRELIX.Shared.MachineInstallMode.Till ? "Till"
                : "Unassigned";
            lblStatus.Text = "Machine Role: " + modeText + " | Profile: " + NORRELIX.Shared.RuntimePaths.MachineProfilePath;
            lblStatus.ForeColor = Color.Black;
            // In setup mode, the machine role and profile path message is replaced with first-run
            // instructions.
            if (_setupMode)
            {
                Text = "PrinoRia POS First-Run Settings";
                lblStatus.Text = "Setup Mode: enter the server database connection and the till code for this workstation.";
                lblStatus.ForeColor = Color.Navy;
            }
        }
        /// <summary>
        /// Clearing first keeps a repeated call from listing printers twice.
        /// </summary>
        private void LoadPrinters()
        {
            cmbDrawerPrinter.Items.Clear();
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                cmbDrawerPrinter.Items.Add(printer);
            }
        }

        /// <summary>
        /// Builds a new DbConfig from the inputs only. Host, database, user and till code are
        /// trimmed, but the password is kept exactly as typed.
        /// </summary>
        private DbConfig ReadConfigFromForm()
        {
            var cfg = new DbConfig();
            cfg.Host = txtHost.Text.Trim();
            cfg.Database = txtDb.Text.Trim();
            cfg.Username = txtUser.Text.Trim();
            cfg.Password = txtPass.Text;
            cfg.PosCode = (txtPosCode.Text ?? string.Empty).Trim();
            int port;
            // A blank or non-numeric port, such as "33o6", fails TryParse and leaves Port at the
            // value a new DbConfig starts with, and no error is shown.
            if (int.TryParse(txtPort.Text.Trim(), out port))
            {
                cfg.Port = port;
            }
            return cfg;
        }

        /// <summary>
        /// Tests only the values on screen; nothing is saved.
        /// </summary>
        private void btnTest_Click(object sender, EventArgs e)
        {
            DbConfig cfg = ReadConfigFromForm();
            try
            {
                // Opening the connection is the test: it is disposed straight away, and any
                // exception from OpenConnection is shown in the status line.
                using (var connection = PosDatabase.OpenConnection(cfg))
                {
                    lblStatus.Text = "Status: Connection OK";
                    lblStatus.ForeColor = Color.Green;
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Status: Failed - " + ex.Message;
                lblStatus.ForeColor = Color.Maroon;
            }
        }

        /// <summary>
        /// Saves the values as entered, without testing the connection. The DbConfig is written
        /// first, then the install profile is marked, then the terminal values are stored.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            DbConfig cfg = ReadConfigFromForm();
            cfg.Save();
            var profile = NORRELIX.Shared.MachineInstallProfile.MarkPosInstall();
            // A blank till code falls back to "POS1" for the running session, while the saved
            // config keeps the blank value.
            AppSession.PosCode = string.IsNullOrWhiteSpace(cfg.PosCode) ? "POS1" : cfg.PosCode;
            ConfigStore.SetTerminalValue("cash_drawer_printer", (cmbDrawerPrinter.Text ?? string.Empty).Trim());
            ConfigStore.SetTerminalValue("cash_drawer_kick", (txtDrawerKick.Text ?? string.Empty).Trim());
            // Flags are stored as "1" or "0", which IsTerminalFlagEnabled reads back when the form
            // next loads.
            ConfigStore.SetTerminalValue("customer_display_second_screen_enabled", chkSecondScreen.Checked ? "1" : "0");
            ConfigStore.SetTerminalValue("manager_lock_returns", chkManagerApproveReturns.Checked ? "1" : "0");
            ConfigStore.SetTerminalValue("manager_lock_refunds", chkManagerApproveRefunds.Checked ? "1" : "0");
            string modeText = profile.Mode == NORRELIX.Shared.MachineInstallMode.Mixed ? "Mixed"
                : profile.Mode == NORRELIX.Shared.MachineInstallMode.Server ? "Server / Back Office"
                : profile.Mode == NORRELIX.Shared.MachineInstallMode.Till ? "Till"
                : "Unassigned";
            // Second-screen changes take effect only after a restart, as the hint label also says.
            lblStatus.Text = "Status: Saved. Machine Role: " + modeText + ". Restart POS to apply second-screen display changes.";
            lblStatus.ForeColor = Color.Black;
        }

        /// <summary>
        /// Stores the drawer printer, kick sequence and approval flags before the kick, so running
        /// a test also saves these values even if the kick then fails. Database and display
        /// settings are not written.
        /// </summary>
        private void btnTestDrawer_Click(object sender, EventArgs e)
        {
            ConfigStore.SetTerminalValue("cash_drawer_printer", (cmbDrawerPrinter.Text ?? string.Empty).Trim());
            ConfigStore.SetTerminalValue("cash_drawer_kick", (txtDrawerKick.Text ?? string.Empty).Trim());
            ConfigStore.SetTerminalValue("manager_lock_returns", chkManagerApproveReturns.Checked ? "1" : "0");
            ConfigStore.SetTerminalValue("manager_lock_refunds", chkManagerApproveRefunds.Checked ? "1" : "0");
            string error;
            // The helper receives only an out parameter; on failure it reports its reason through
            // error, which is added to the status text.
            if (CashDrawerHelper.TryKickDrawer(out error))
            {
                lblStatus.Text = "Status: Drawer kick sent";
                lblStatus.ForeColor = Color.Green;
                return;
            }

            lblStatus.Text = "Status: Drawer kick failed - " + error;
            lblStatus.ForeColor = Color.Maroon;
        }

        /// <summary>
        /// Receipt printer settings are edited in their own modal dialog owned by this form, and
        /// the using block disposes it after it closes.
        /// </summary>
        private void btnReceiptOutput_Click(object sender, EventArgs e)
        {
            using (var form = new FrmReceiptPrinterSettings())
            {
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Reads "1" or "true" in any case, ignoring surrounding spaces, as on. A missing key
        /// defaults to "0", and other text such as "yes" reads as off, as does a null value, which
        /// trims to null.
        /// </summary>
        private static bool IsTerminalFlagEnabled(string key)
        {
            string raw = ConfigStore.GetTerminalValue(key, "0", false);
            return string.Equals(raw?.Trim(), "1", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(raw?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Disposes the component container; the form's child controls are disposed by the base
        /// Form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the control fields in an absolute-positioned arrangement; after this returns,
        /// the constructor keeps the controls but replaces this arrangement, its sizes and its
        /// scaling mode.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblTitle = new Label();
            this.lblHost = new Label();
            this.lblPort = new Label();
            this.lblDb = new Label();
            this.lblUser = new Label();
            this.lblPass = new Label();
            this.lblPosCode = new Label();
            this.lblDrawerPrinter = new Label();
            this.lblDrawerKick = new Label();
            this.txtHost = new TextBox();
            this.txtPort = new TextBox();
            this.txtDb = new TextBox();
            this.txtUser = new TextBox();
            this.txtPass = new TextBox();
            this.txtPosCode = new TextBox();
            this.cmbDrawerPrinter = new ComboBox();
            this.txtDrawerKick = new TextBox();
            this.chkSecondScreen = new CheckBox();
            this.lblSecondScreenHint = new Label();
            this.btnTest = new Button();
            this.btnSave = new Button();
            this.btnTestDrawer = new Button();
            this.lblStatus = new Label();
            this.SuspendLayout();
            //
            // lblTitle
            //
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
            this.lblTitle.Location = new Point(24, 20);
            this.lblTitle.Text = "Database Settings";
            //
            // lblHost
            //
            this.lblHost.AutoSize = true;
            this.lblHost.Location = new Point(28, 70);
            this.lblHost.Text = "Host";
            //
            // lblPort
            //
            this.lblPort.AutoSize = true;
            this.lblPort.Location = new Point(28, 110);
            this.lblPort.Text = "Port";
            //
            // lblDb
            //
            this.lblDb.AutoSize = true;
            this.lblDb.Location = new Point(28, 150);
            this.lblDb.Text = "Database";
            //
            // lblUser
            //
            this.lblUser.AutoSize = true;
            this.lblUser.Location = new Point(28, 190);
            this.lblUser.Text = "Username";
            //
            // lblPass
            //
            this.lblPass.AutoSize = true;
            this.lblPass.Location = new Point(28, 230);
            this.lblPass.Text = "Password";
            //
            // lblPosCode
            //
            this.lblPosCode.AutoSize = true;
            this.lblPosCode.Location = new Point(28, 270);
            this.lblPosCode.Text = "Till / POS Code";
            //
            // lblDrawerPrinter
            //
            this.lblDrawerPrinter.AutoSize = true;
            this.lblDrawerPrinter.Location = new Point(28, 350);
            this.lblDrawerPrinter.Text = "Drawer Printer";
            //
            // lblDrawerKick
            //
            this.lblDrawerKick.AutoSize = true;
            this.lblDrawerKick.Location = new Point(28, 390);
            this.lblDrawerKick.Text = "Drawer Kick";
            //
            // chkSecondScreen
            //
            this.chkSecondScreen.AutoSize = true;
            this.chkSecondScreen.Location = new Point(140, 426);
            this.chkSecondScreen.Text = "Enable second-screen customer display";
            //
            // lblSecondScreenHint
            //
            this.lblSecondScreenHint.AutoSize = true;
            this.lblSecondScreenHint.Location = new Point(137, 448);
            this.lblSecondScreenHint.Size = new Size(0, 13);
            this.lblSecondScreenHint.Text = "Requires a second monitor and POS restart.";
            //
            // txtHost
            //
            this.txtHost.Location = new Point(140, 68);
            this.txtHost.Width = 220;
            //
            // txtPort
            //
            this.txtPort.Location = new Point(140, 108);
            this.txtPort.Width = 80;
            //
            // txtDb
            //
            this.txtDb.Location = new Point(140, 148);
            this.txtDb.Width = 220;
            //
            // txtUser
            //
            this.txtUser.Location = new Point(140, 188);
            this.txtUser.Width = 220;
            //
            // txtPass
            //
            this.txtPass.Location = new Point(140, 228);
            this.txtPass.Width = 220;
            this.txtPass.PasswordChar = '*';
            //
            // txtPosCode
            //
            this.txtPosCode.Location = new Point(140, 268);
            this.txtPosCode.Width = 220;
            //
            // cmbDrawerPrinter
            //
            this.cmbDrawerPrinter.Location = new Point(140, 348);
            this.cmbDrawerPrinter.Width = 220;
            this.cmbDrawerPrinter.DropDownStyle = ComboBoxStyle.DropDown;
            //
            // txtDrawerKick
            //
            this.txtDrawerKick.Location = new Point(140, 388);
            this.txtDrawerKick.Width = 220;
            //
            // btnTest
            //
            this.btnTest.Text = "Test Connection";
            this.btnTest.Location = new Point(32, 484);
            this.btnTest.Width = 140;
            this.btnTest.Click += new EventHandler(this.btnTest_Click);
            //
            // btnSave
            //
            this.btnSave.Text = "Save";
            this.btnSave.Location = new Point(220, 484);
            this.btnSave.Width = 140;
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
            //
            // btnTestDrawer
            //
            this.btnTestDrawer.Text = "Test Drawer";
            this.btnTestDrawer.Location = new Point(32, 522);
            this.btnTestDrawer.Width = 140;
            this.btnTestDrawer.Click += new EventHandler(this.btnTestDrawer_Click);
            //
            // lblStatus
            //
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new Point(32, 562);
            this.lblStatus.Text = "Status: Not tested";
            //
            // FrmSettings
            //
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoScroll = true;
            this.ClientSize = new Size(420, 605);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.lblHost);
            this.Controls.Add(this.lblPort);
            this.Controls.Add(this.lblDb);
            this.Controls.Add(this.lblUser);
            this.Controls.Add(this.lblPass);
            this.Controls.Add(this.lblPosCode);
            this.Controls.Add(this.lblDrawerPrinter);
            this.Controls.Add(this.lblDrawerKick);
            this.Controls.Add(this.txtHost);
            this.Controls.Add(this.txtPort);
            this.Controls.Add(this.txtDb);
            this.Controls.Add(this.txtUser);
            this.Controls.Add(this.txtPass);
            this.Controls.Add(this.txtPosCode);
            this.Controls.Add(this.cmbDrawerPrinter);
            this.Controls.Add(this.txtDrawerKick);
            this.Controls.Add(this.chkSecondScreen);
            this.Controls.Add(this.lblSecondScreenHint);
            this.Controls.Add(this.btnTest);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnTestDrawer);
            this.Controls.Add(this.lblStatus);
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.MinimumSize = new Size(440, 520);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Settings";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
