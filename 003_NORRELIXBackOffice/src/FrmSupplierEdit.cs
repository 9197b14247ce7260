/*
 * Add/edit dialog for one supplier. A null constructor argument means add mode and a SupplierItem
 * means edit mode. That choice sets the title, decides whether LoadSupplier fills the fields, and
 * whether Save inserts a new row or updates by the supplier's Id. The constructor builds a
 * scrollable field grid above a fixed button strip, sets add-mode defaults, and then calls
 * LoadSupplier, which replaces those defaults in edit mode. Save trims and checks the input, turns
 * the VAT percentage into a fraction with ParsePercent, writes through DbHelper and returns
 * DialogResult.OK, which tells the caller to reload. On a failure the dialog stays open with the
 * input intact.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Supplier add / edit form (desktop). Server: MySQL suppliers via DbHelper.
    /// </summary>
    internal class FrmSupplierEdit : Form
    {
        /// <summary>
        /// Null means add mode. The field is set once in the constructor, so the mode is fixed for
        /// the life of the dialog.
        /// </summary>
        private readonly SupplierItem _supplier;

        private readonly TextBox txtName = new TextBox();
        private readonly TextBox txtPhone = new TextBox();
        private readonly TextBox txtEmail = new TextBox();
        private readonly TextBox txtVatNumber = new TextBox();
        private readonly CheckBox chkIsVatVendor = new CheckBox();
        private readonly TextBox txtDefaultVatRate = new TextBox();
        private readonly ComboBox cboDefaultPricesIncludeVat = new ComboBox();
        private readonly TextBox txtAddress = new TextBox();
        private readonly CheckBox chkActive = new CheckBox();
        private readonly Button btnSave = new Button();
        private readonly Button btnCancel = new Button();

        public FrmSupplierEdit(SupplierItem supplier = null)
        {
            _supplier = supplier;
            Text = supplier == null ? "Add Supplier" : "Edit Supplier";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(600, 560);
            MinimumSize = new Size(500, 460);

            var root = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The field area takes all spare height and the button row sizes to fit, so Save and
            // Cancel stay visible when the window shrinks; the AutoScroll panel scrolls the fields
            // instead.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var content = new Panel {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(16)
            };

            var fields = new TableLayoutPanel {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 9,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // One auto-sized row for each of the nine addField calls below; RowCount and this loop
            // must match those rows.
            for (int i = 0; i < 9; i++)
                fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Gives every text box the same fill, font and spacing, so rows line up in the
            // two-column grid.
            Action<TextBox> styleInput = delegate(TextBox textBox) {
                textBox.Dock = DockStyle.Fill;
                textBox.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
                textBox.Margin = new Padding(0, 3, 0, 8);
            };
            styleInput(txtName);
            styleInput(txtPhone);
            styleInput(txtEmail);
            styleInput(txtVatNumber);
            styleInput(txtDefaultVatRate);
            styleInput(txtAddress);

            // The add-mode default of 15 percent matches the 0.15 that ParsePercent falls back to.
            txtDefaultVatRate.Text = "15";
            txtDefaultVatRate.TextAlign = HorizontalAlignment.Right;
            txtAddress.Multiline = true;
            txtAddress.ScrollBars = ScrollBars.Vertical;
            // Keeps the multiline address box at least 80 px tall inside its auto-sized row.
            txtAddress.MinimumSize = new Size(0, 80);
            txtAddress.Height = 80;

            chkIsVatVendor.Text = "VAT Vendor";
            chkIsVatVendor.AutoSize = true;
            chkIsVatVendor.Margin = new Padding(0, 6, 0, 8);

            cboDefaultPricesIncludeVat.Dock = DockStyle.Left;
            cboDefaultPricesIncludeVat.Width = 160;
            // DropDownList allows no typed text, so Save only ever sees "Inclusive" or "Exclusive"
            // and can compare the strings directly.
            cboDefaultPricesIncludeVat.DropDownStyle = ComboBoxStyle.DropDownList;
            cboDefaultPricesIncludeVat.Margin = new Padding(0, 2, 0, 8);
            cboDefaultPricesIncludeVat.Items.Add("Inclusive");
            cboDefaultPricesIncludeVat.Items.Add("Exclusive");
            // Add mode starts with inclusive prices; LoadSupplier overrides this in edit mode.
            cboDefaultPricesIncludeVat.SelectedIndex = 0;

            chkActive.Text = "Active";
            chkActive.AutoSize = true;
            chkActive.Checked = true;
            chkActive.Margin = new Padding(0, 6, 0, 8);

            // Puts the label in column 0 and the input in column 1 of the given row; the label
            // fills its cell so the text centres against the input.
            Action<int, string, Control> addField = delegate(int row, string labelText, Control control) {
                Label label = new Label {
                    Text = labelText,
                    AutoSize = false,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = new Padding(0, 3, 12, 8)
                };
                fields.Controls.Add(label, 0, row);
                fields.Controls.Add(control, 1, row);
            };
            addField(0, "Name", txtName);
            addField(1, "Phone", txtPhone);
            addField(2, "Email", txtEmail);
            addField(3, "VAT Number", txtVatNumber);
            addField(4, "VAT Status", chkIsVatVendor);
            addField(5, "Default VAT %", txtDefaultVatRate);
            addField(6, "Prices Entered As", cboDefaultPricesIncludeVat);
            addField(7, "Address", txtAddress);
            addField(8, "Status", chkActive);

            GroupBox groupBox = new GroupBox {
                Text = "Supplier Details",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0)
            };
            groupBox.Controls.Add(fields);
            content.Controls.Add(groupBox);

            btnSave.Text = "Save";
            btnSave.Size = new Size(110, 38);
            btnSave.Margin = new Padding(8, 0, 0, 0);
            btnSave.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnSave.Click += delegate { Save(); };

            btnCancel.Text = "Cancel";
            btnCancel.Size = new Size(110, 38);
            btnCancel.Margin = new Padding(8, 0, 0, 0);
            // Cancel, the Esc key through CancelButton, and Close all end with
            // DialogResult.Cancel, so the caller skips its reload.
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Click += delegate { Close(); };

            var actions = new FlowLayoutPanel {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(16, 10, 16, 10),
                Margin = new Padding(0)
            };
            actions.Controls.Add(btnCancel);
            actions.Controls.Add(btnSave);

            root.Controls.Add(content, 0, 0);
            root.Controls.Add(actions, 0, 1);

            Controls.Add(root);
            // Enter in a single-line field triggers Save.
            AcceptButton = btnSave;
            CancelButton = btnCancel;
            // Must run after the combo items are added, because setting SelectedItem only selects
            // a value already in Items.
            LoadSupplier();
            // Focus is set once the form is visible. SelectAll lets typing replace the existing
            // name in edit mode.
            Shown += delegate { txtName.Focus(); txtName.SelectAll(); };
        }

        /// <summary>
        /// Places an auto-sized label at an absolute point on the given parent.
        /// </summary>
        private void AddLabel(Control parent, string text, int x, int y)
        {
            Label l = new Label { Text = text, AutoSize = true };
            l.Location = new Point(x, y);
            parent.Controls.Add(l);
        }

        private void LoadSupplier()
        {
            // Add mode keeps the defaults set in the constructor.
            if (_supplier == null)
                return;

            txtName.Text = _supplier.Name;
            txtPhone.Text = _supplier.Phone;
            txtEmail.Text = _supplier.Email;
            txtVatNumber.Text = _supplier.VatNumber;
            chkIsVatVendor.Checked = _supplier.IsVatVendor;
            // Formats with the current culture, the first culture ParsePercent tries, so the text
            // reads back to the same fraction: 0.125 becomes "12.5" (or "12,5" where a comma is
            // the decimal separator) and then 0.125 again.
            txtDefaultVatRate.Text = (_supplier.DefaultVatRate * 100m).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
            // The string chosen matches one of the two combo items exactly, so the selection is
            // found.
            cboDefaultPricesIncludeVat.SelectedItem = _supplier.DefaultPricesIncludeVat ? "Inclusive" : "Exclusive";
            txtAddress.Text = _supplier.Address;
            chkActive.Checked = _supplier.Active == 1;
        }

        private void Save()
        {
            string name = (txtName.Text ?? string.Empty).Trim();
            // The name is trimmed first, so an all-space name is rejected; the dialog stays open
            // and nothing is written.
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Name required", "Supplier");
                return;
            }

            string phone = (txtPhone.Text ?? string.Empty).Trim();
            string email = (txtEmail.Text ?? string.Empty).Trim();
            string vatNumber = (txtVatNumber.Text ?? string.Empty).Trim();
            bool isVatVendor = chkIsVatVendor.Checked;
            decimal defaultVatRate = ParsePercent(txtDefaultVatRate.Text);
            // A null selection counts as "Inclusive"; any other text gives false.
            bool defaultPricesIncludeVat = ((cboDefaultPricesIncludeVat.SelectedItem ?? "Inclusive").ToString() == "Inclusive");
            string address = (txtAddress.Text ?? string.Empty).Trim();
            bool active = chkActive.Checked;

            try
            {
                using (var con = DbHelper.Open())
                {
                    // The mode chooses insert or update; update keys on the Id of the supplier
                    // passed in.
                    if (_supplier == null)
                        DbHelper.InsertSupplier(con, name, phone, email, vatNumber, isVatVendor, defaultVatRate, defaultPricesIncludeVat, address, active);
                    else
                        DbHelper.UpdateSupplier(con, _supplier.Id, name, phone, email, vatNumber, isVatVendor, defaultVatRate, defaultPricesIncludeVat, address, active);
                }

                // DialogResult is set to OK before Close, so ShowDialog returns OK to the caller.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // DialogResult stays unset here, so the form stays open and the user can correct
                // the input and save again.
                MessageBox.Show("Save failed. " + ex.Message, "Supplier");
            }
        }

        /// <summary>
        /// Turns percent text into a fraction. Blank or unparseable text gives 0.15; otherwise the
        /// value is divided by 100, so "15" gives 0.15 and "7.5" gives 0.075. No range is applied:
        /// "150" gives 1.5 and "-5" gives -0.05.
        /// </summary>
        private decimal ParsePercent(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return 0.15m;

            decimal pct;
            if (decimal.TryParse(input, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out pct))
                return pct / 100m;

            // Runs only when the current culture rejected the text, and then reads it in the
            // invariant format.
            if (decimal.TryParse(input, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out pct))
                return pct / 100m;

            return 0.15m;
        }
    }
}
