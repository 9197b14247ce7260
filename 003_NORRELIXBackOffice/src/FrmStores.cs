/*
 * Lists store records and edits them in a modal dialog, with all reads and writes going through
 * DbHelper. FrmStores fills its ListView from DbHelper.GetStoresAll and keeps each StoreItem in
 * its row's Tag. It opens FrmStoreEdit either empty or with the selected item, and reloads the
 * whole list whenever the dialog returns OK. FrmStoreEdit copies the item into its controls,
 * checks and trims the input, builds a fresh StoreItem and calls InsertStore or UpdateStore
 * depending on whether it was given an item. Each form has a busy flag that blocks re-entry and
 * disables its controls, and VAT rates are held as fractions but shown and typed as percentages.
 */
using System;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Holds no store data except the ListView rows; each row's Tag carries the StoreItem it was
    /// built from, and EditItem passes that item to the dialog.
    /// </summary>
    internal class FrmStores : Form
    {
        private readonly ListView lvItems = new ListView();
        private readonly Button btnAdd = new Button();
        private readonly Button btnEdit = new Button();
        private readonly Button btnRefresh = new Button();
        /// <summary>
        /// True only while LoadItems runs; LoadItems, AddItem and EditItem return at once while it
        /// is set, so a second load or a dialog cannot start mid-reload.
        /// </summary>
        private bool _loading;

        public FrmStores()
        {
            Text = "Stores";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(900, 520);
            MinimumSize = new System.Drawing.Size(700, 420);

            BuildLayout();
            // The columns are fitted once the form is shown at its real size and before the first
            // load, and are fitted again on every later resize.
            Shown += (s, e) => { SizeColumns(); LoadItems(); };
            Resize += (s, e) => SizeColumns();
        }

        private void BuildLayout()
        {
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(10),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            lvItems.Dock = DockStyle.Fill;
            lvItems.Margin = new Padding(0);
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.MultiSelect = false;
            lvItems.Columns.Add("Code", 100);
            lvItems.Columns.Add("Name", 220);
            lvItems.Columns.Add("VAT Reg", 70, HorizontalAlignment.Center);
            lvItems.Columns.Add("Purchase VAT %", 100, HorizontalAlignment.Right);
            lvItems.Columns.Add("Phone", 130);
            lvItems.Columns.Add("Email", 180);
            lvItems.Columns.Add("Active", 70, HorizontalAlignment.Center);
            // Clearing and reselecting rows during LoadItems raises this event, so the flag keeps
            // Edit disabled until SetLoadingState(false) checks the selection again.
            lvItems.SelectedIndexChanged += (s, e) => btnEdit.Enabled = !_loading && lvItems.SelectedItems.Count > 0;
            lvItems.DoubleClick += (s, e) => EditItem();

            btnAdd.Text = "Add";
            btnAdd.Size = new System.Drawing.Size(100, 36);
            btnAdd.Margin = new Padding(8, 0, 0, 0);
            btnAdd.Click += (s, e) => AddItem();

            btnEdit.Text = "Edit";
            btnEdit.Size = new System.Drawing.Size(100, 36);
            btnEdit.Margin = new Padding(8, 0, 0, 0);
            btnEdit.Enabled = false;
            btnEdit.Click += (s, e) => EditItem();

            btnRefresh.Text = "Refresh";
            btnRefresh.Size = new System.Drawing.Size(100, 36);
            btnRefresh.Margin = new Padding(8, 0, 0, 0);
            btnRefresh.Click += (s, e) => LoadItems();

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0)
            };
            // With right-to-left flow the first control added sits at the right edge, so the
            // buttons read Add, Edit, Refresh from left to right.
            buttons.Controls.Add(btnRefresh);
            buttons.Controls.Add(btnEdit);
            buttons.Controls.Add(btnAdd);

            root.Controls.Add(lvItems, 0, 0);
            root.Controls.Add(buttons, 0, 1);

            Controls.Add(root);
        }

        /// <summary>
        /// Rebuilds the list from scratch on every call: the old rows and selection are dropped,
        /// and the first row is selected afterwards.
        /// </summary>
        private void LoadItems()
        {
            if (_loading) return;

            SetLoadingState(true);
            // BeginUpdate stops repainting while rows are added; the finally block pairs it with
            // EndUpdate even when the query throws.
            lvItems.BeginUpdate();
            try
            {
                lvItems.Items.Clear();
                // The connection is disposed when the using block ends, after every row has been
                // read.
                using (MySqlConnection cn = DbHelper.Open())
                {
                    foreach (StoreItem item in DbHelper.GetStoresAll(cn))
                    {
                        ListViewItem row = new ListViewItem(item.Code);
                        row.SubItems.Add(item.Name);
                        row.SubItems.Add(item.VatRegistered ? "Yes" : "No");
                        // The rate is stored as a fraction and shown as a percentage with at most
                        // two decimals, so 0.15 shows as "15" and 0.125 as "12.5".
                        row.SubItems.Add((item.DefaultPurchaseVatRate * 100m).ToString("0.##"));
                        row.SubItems.Add(item.Phone ?? string.Empty);
                        row.SubItems.Add(item.Email ?? string.Empty);
                        // Only the exact value 1 shows as active; 0 or any other number shows
                        // "No".
                        row.SubItems.Add(item.Active == 1 ? "Yes" : "No");
                        row.Tag = item;
                        lvItems.Items.Add(row);
                    }
                }
                // Selecting the first row gives keyboard users a starting point; Edit still stays
                // disabled here because loading is not yet finished.
                if (lvItems.Items.Count > 0)
                {
                    lvItems.Items[0].Selected = true;
                    lvItems.Items[0].Focused = true;
                    lvItems.EnsureVisible(0);
                }
            }
            catch (Exception ex)
            {
                // The rows were cleared before the query ran, so after a failure the list is empty
                // or only partly filled.
                MessageBox.Show("Load failed. " + ex.Message, "Stores", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                lvItems.EndUpdate();
                SetLoadingState(false);
                // Unlocking the form before fitting the columns lets the Edit button reflect the
                // new first-row selection.
                SizeColumns();
            }
        }

        private void AddItem()
        {
            if (_loading) return;
            using (FrmStoreEdit form = new FrmStoreEdit())
            {
                // Only a confirmed save reloads the list; Cancel or closing the dialog leaves the
                // rows as they are.
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    LoadItems();
                }
            }
        }

        private void EditItem()
        {
            if (_loading || lvItems.SelectedItems.Count == 0) return;
            // A row whose Tag is not a StoreItem is ignored rather than opened.
            StoreItem item = lvItems.SelectedItems[0].Tag as StoreItem;
            if (item == null) return;

            using (FrmStoreEdit form = new FrmStoreEdit(item))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    LoadItems();
                }
            }
        }

        private void SetLoadingState(bool loading)
        {
            _loading = loading;
            UseWaitCursor = loading;
            lvItems.Enabled = !loading;
            btnAdd.Enabled = !loading;
            // Edit is enabled only when a row is selected, so a load that returns no rows leaves
            // it disabled.
            btnEdit.Enabled = !loading && lvItems.SelectedItems.Count > 0;
            btnRefresh.Enabled = !loading;
        }

        private void SizeColumns()
        {
            if (lvItems.Columns.Count < 7) return;

            // The scroll bar width and 4 more pixels are always reserved, so the columns do not
            // cause a horizontal scroll bar when a vertical one appears.
            int available = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
            if (available <= 0) return;

            // Below 760 pixels the fixed columns switch to narrower widths to leave more room for
            // Name and Email.
            int colCode = available < 760 ? 85 : 100;
            int colVatReg = available < 760 ? 62 : 70;
            int colPct = available < 760 ? 88 : 100;
            int colPhone = available < 760 ? 105 : 130;
            int colActive = available < 760 ? 60 : 70;
            // Example: 859 available gives fixed widths of 470, so remaining is 389, Name is
            // 389*45/100 = 175 and Email is 214. At 600 the narrow widths total 400, remaining is
            // raised to 300, and Name and Email get 150 each, for a total of 700 and a horizontal
            // scroll.
            int remaining = Math.Max(300, available - colCode - colVatReg - colPct - colPhone - colActive);
            int colName = Math.Max(150, remaining * 45 / 100);
            int colEmail = Math.Max(150, remaining - colName);

            lvItems.Columns[0].Width = colCode;
            lvItems.Columns[1].Width = colName;
            lvItems.Columns[2].Width = colVatReg;
            lvItems.Columns[3].Width = colPct;
            lvItems.Columns[4].Width = colPhone;
            lvItems.Columns[5].Width = colEmail;
            lvItems.Columns[6].Width = colActive;
        }
    }

    internal class FrmStoreEdit : Form
    {
        /// <summary>
        /// A null value means add mode. It decides the title, the first focused field, whether Code
        /// can be edited, and whether Save inserts or updates.
        /// </summary>
        private readonly StoreItem _item;
        private readonly TextBox txtCode = new TextBox();
        private readonly TextBox txtName = new TextBox();
        private readonly TextBox txtAddress = new TextBox();
        private readonly TextBox txtPhone = new TextBox();
        private readonly TextBox txtEmail = new TextBox();
        private readonly TextBox txtVat = new TextBox();
        private readonly TextBox txtReg = new TextBox();
        private readonly TextBox txtManager = new TextBox();
        private readonly CheckBox chkVatRegistered = new CheckBox();
        private readonly TextBox txtDefaultPurchaseVatRate = new TextBox();
        private readonly CheckBox chkActive = new CheckBox();
        private readonly Button btnSave = new Button();
        private readonly Button btnCancel = new Button();
        /// <summary>
        /// True while the database call in Save is running; repeat presses of Save or Enter are
        /// ignored until it ends.
        /// </summary>
        private bool _saving;

        public FrmStoreEdit(StoreItem item = null)
        {
            _item = item;
            Text = item == null ? "Add Store" : "Edit Store";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(620, 560);
            MinimumSize = new System.Drawing.Size(520, 480);

            BuildLayout();
            LoadItem();
            // Enter triggers Save and Escape triggers Cancel anywhere in the dialog.
            AcceptButton = btnSave;
            CancelButton = btnCancel;
            // A new store starts at Code; an existing store's code is locked, so focus starts at
            // Name.
            Shown += (s, e) =>
            {
                if (_item == null)
                {
                    txtCode.Focus();
                    txtCode.SelectAll();
                }
                else
                {
                    txtName.Focus();
                    txtName.SelectAll();
                }
            };
        }

        private void BuildLayout()
        {
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Panel content = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(16)
            };

            // Eleven auto-sized rows, one per field, with a fixed 160-pixel label column and a
            // value column that takes the remaining width.
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 11,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < 11; i++)
            {
                grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            ConfigureTextBox(txtCode);
            ConfigureTextBox(txtName);
            ConfigureTextBox(txtAddress);
            ConfigureTextBox(txtPhone);
            ConfigureTextBox(txtEmail);
            ConfigureTextBox(txtVat);
            ConfigureTextBox(txtReg);
            ConfigureTextBox(txtManager);
            ConfigureTextBox(txtDefaultPurchaseVatRate);
            // New stores start at 15 percent; for an existing store, LoadItem replaces this with
            // the stored rate.
            txtDefaultPurchaseVatRate.Text = "15";
            txtDefaultPurchaseVatRate.TextAlign = HorizontalAlignment.Right;
            txtDefaultPurchaseVatRate.Width = 100;
            // Docking left keeps the narrow 100-pixel width that ConfigureTextBox's fill docking
            // would otherwise stretch.
            txtDefaultPurchaseVatRate.Dock = DockStyle.Left;

            chkVatRegistered.Text = "Business is VAT Registered";
            chkVatRegistered.AutoSize = true;
            chkVatRegistered.Margin = new Padding(0, 6, 0, 8);

            chkActive.Text = "Active";
            chkActive.Checked = true;
            chkActive.AutoSize = true;
            chkActive.Margin = new Padding(0, 6, 0, 8);

            AddField(grid, 0, "Code", txtCode);
            AddField(grid, 1, "Name", txtName);
            AddField(grid, 2, "Address", txtAddress);
            AddField(grid, 3, "Phone", txtPhone);
            AddField(grid, 4, "Email", txtEmail);
            AddField(grid, 5, "VAT Number", txtVat);
            AddField(grid, 6, "Registration No", txtReg);
            AddField(grid, 7, "Manager Name", txtManager);
            AddField(grid, 8, "VAT Registration", chkVatRegistered);
            AddField(grid, 9, "Purchase VAT %", txtDefaultPurchaseVatRate);
            AddField(grid, 10, "Status", chkActive);

            GroupBox details = new GroupBox
            {
                Text = "Store Details",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0)
            };
            details.Controls.Add(grid);
            content.Controls.Add(details);

            btnSave.Text = "Save";
            btnSave.Size = new System.Drawing.Size(100, 36);
            btnSave.Margin = new Padding(8, 0, 0, 0);
            btnSave.Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold);
            btnSave.Click += (s, e) => Save();

            btnCancel.Text = "Cancel";
            btnCancel.Size = new System.Drawing.Size(100, 36);
            btnCancel.Margin = new Padding(8, 0, 0, 0);
            // Cancel makes ShowDialog return Cancel, so the caller skips the reload.
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Click += (s, e) => Close();

            FlowLayoutPanel footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(16, 10, 16, 10),
                Margin = new Padding(0)
            };
            footer.Controls.Add(btnCancel);
            // In right-to-left flow Cancel sits at the right edge with Save just to its left.
            footer.Controls.Add(btnSave);

            root.Controls.Add(content, 0, 0);
            root.Controls.Add(footer, 0, 1);

            Controls.Add(root);
        }

        private static void ConfigureTextBox(TextBox textBox)
        {
            textBox.Dock = DockStyle.Fill;
            textBox.Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Regular);
            textBox.Margin = new Padding(0, 3, 0, 8);
        }

        /// <summary>
        /// Puts the label in column 0 and the control in column 1 of the given row; the label fills
        /// its cell so its text lines up vertically with the control.
        /// </summary>
        private static void AddField(TableLayoutPanel layout, int row, string labelText, Control control)
        {
            Label label = new Label
            {
                Text = labelText,
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 3, 12, 8)
            };
            layout.Controls.Add(label, 0, row);
            layout.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Runs from the constructor after BuildLayout, so its values replace the defaults set
        /// there.
        /// </summary>
        private void LoadItem()
        {
            if (_item == null) return;

            txtCode.Text = _item.Code;
            // The code of an existing store cannot be changed; SetSavingState keeps it disabled
            // for edits.
            txtCode.Enabled = false;
            txtName.Text = _item.Name;
            txtAddress.Text = _item.Address;
            txtPhone.Text = _item.Phone;
            txtEmail.Text = _item.Email;
            txtVat.Text = _item.VatNumber;
            txtReg.Text = _item.RegistrationNumber;
            txtManager.Text = _item.ManagerName;
            chkVatRegistered.Checked = _item.VatRegistered;
            // Uses the same format as the list and the current culture, so ParsePercent reads the
            // shown text back to the stored fraction.
            txtDefaultPurchaseVatRate.Text = (_item.DefaultPurchaseVatRate * 100m).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
            chkActive.Checked = _item.Active == 1;
        }

        /// <summary>
        /// Checks the two required fields, builds a new StoreItem from the controls, and writes it
        /// on a fresh connection. On success it closes with OK; on failure the dialog stays open
        /// with the entered values intact.
        /// </summary>
        private void Save()
        {
            if (_saving) return;

            string code = (txtCode.Text ?? string.Empty).Trim();
            string name = (txtName.Text ?? string.Empty).Trim();
            // Code and Name are already trimmed, so input made only of spaces is rejected here and
            // focus returns to the empty field.
            if (string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show("Code is required", "Stores", MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtCode.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Name is required", "Stores", MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtName.Focus();
                return;
            }

            // A new object is built rather than changing _item. Id is 0 for a new store and keeps
            // the original Id for an update, and blank optional fields are saved as empty strings.
            StoreItem item = new StoreItem
            {
                Id = _item == null ? 0 : _item.Id,
                Code = code,
                Name = name,
                Address = (txtAddress.Text ?? string.Empty).Trim(),
                Phone = (txtPhone.Text ?? string.Empty).Trim(),
                Email = (txtEmail.Text ?? string.Empty).Trim(),
                VatNumber = (txtVat.Text ?? string.Empty).Trim(),
                RegistrationNumber = (txtReg.Text ?? string.Empty).Trim(),
                ManagerName = (txtManager.Text ?? string.Empty).Trim(),
                VatRegistered = chkVatRegistered.Checked,
                DefaultPurchaseVatRate = ParsePercent(txtDefaultPurchaseVatRate.Text),
                Active = chkActive.Checked ? 1 : 0
            };

            // Controls are locked only after the checks pass, so a rejected entry never disables
            // the form.
            SetSavingState(true);
            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    if (_item == null)
                    {
                        DbHelper.InsertStore(cn, item);
                    }
                    else
                    {
                        DbHelper.UpdateStore(cn, item);
                    }
                }
                // Setting OK before Close is what makes the caller's ShowDialog report success and
                // reload the list.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Save failed. " + ex.Message, "Stores", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // This also runs after a successful Close, so controls are re-enabled only while
                // the form still exists; after a failure it unlocks the fields for another try.
                if (!IsDisposed)
                {
                    SetSavingState(false);
                }
            }
        }

        private void SetSavingState(bool saving)
        {
            _saving = saving;
            UseWaitCursor = saving;
            // Code stays disabled for an existing store even after saving ends, because a store's
            // code is fixed once created.
            txtCode.Enabled = !saving && _item == null;
            txtName.Enabled = !saving;
            txtAddress.Enabled = !saving;
            txtPhone.Enabled = !saving;
            txtEmail.Enabled = !saving;
            txtVat.Enabled = !saving;
            txtReg.Enabled = !saving;
            txtManager.Enabled = !saving;
            chkVatRegistered.Enabled = !saving;
            txtDefaultPurchaseVatRate.Enabled = !saving;
            chkActive.Enabled = !saving;
            btnSave.Enabled = !saving;
            btnCancel.Enabled = !saving;
        }

        /// <summary>
        /// Turns a typed percentage into a fraction: "15" gives 0.15 and "7.5" gives 0.075. Blank
        /// or unreadable text gives 0.15 instead of an error, and values are not range-checked, so
        /// "-5" gives -0.05.
        /// </summary>
        private decimal ParsePercent(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return 0.15m;
            }

            decimal value;
            if (decimal.TryParse(input, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out value))
            {
                return value / 100m;
            }

            // The invariant culture is tried only when the current culture fails to read the text.
            if (decimal.TryParse(input, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return value / 100m;
            }

            return 0.15m;
        }
    }
}
