/*
 * Presents a dialog that either creates a credit account or edits an existing one, depending on
 * whether an AccountItem is passed in. The constructor builds the layout, then LoadItem copies the
 * item into the fields before the form is shown, and the Shown handler puts focus on the first
 * editable box. Save validates the trimmed inputs and writes through DbHelper on a fresh
 * connection. It sets DialogResult to OK only when the write succeeds, so a caller can refresh its
 * list on OK alone.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal class FrmAccountEdit : Form
    {
        /// <summary>
        /// Null means add mode. It is set once in the constructor and read by LoadItem, the Shown
        /// handler and Save to choose between insert and update.
        /// </summary>
        private readonly AccountItem _item;
        private readonly TextBox txtAccountNo = new TextBox();
        private readonly TextBox txtName = new TextBox();
        private readonly TextBox txtLimit = new TextBox();
        private readonly CheckBox chkActive = new CheckBox();
        private readonly Button btnSave = new Button();
        private readonly Button btnCancel = new Button();

        /// <summary>
        /// The item defaults to null, so calling with no argument opens the form in add mode with
        /// the matching title.
        /// </summary>
        public FrmAccountEdit(AccountItem item = null)
        {
            _item = item;
            Text = item == null ? "Add Account" : "Edit Account";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(560, 360);
            MinimumSize = new Size(460, 320);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 2;
            root.Margin = new Padding(0);
            root.Padding = new Padding(0);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The content row takes all spare height while the button row sizes to its buttons,
            // which keeps Save and Cancel at the bottom as the form is resized.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Panel contentPanel = new Panel();
            contentPanel.Dock = DockStyle.Fill;
            // AutoScroll lets the fields scroll rather than be cut off when the form is shrunk to
            // its minimum size or fonts scale up under DPI.
            contentPanel.AutoScroll = true;
            contentPanel.Padding = new Padding(18);

            TableLayoutPanel fields = new TableLayoutPanel();
            fields.Dock = DockStyle.Top;
            fields.AutoSize = true;
            fields.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            fields.ColumnCount = 2;
            fields.RowCount = 4;
            fields.Padding = new Padding(12);
            fields.Margin = new Padding(0);
            // A fixed 145-pixel caption column keeps all four labels aligned, and the input column
            // takes the remaining width.
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 4; i++)
            {
                fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            txtAccountNo.Dock = DockStyle.Fill;
            txtAccountNo.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
            txtAccountNo.Margin = new Padding(0, 3, 0, 8);
            txtName.Dock = DockStyle.Fill;
            txtName.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
            txtName.Margin = new Padding(0, 3, 0, 8);
            txtLimit.Dock = DockStyle.Fill;
            txtLimit.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
            txtLimit.TextAlign = HorizontalAlignment.Right;
            txtLimit.Margin = new Padding(0, 3, 0, 8);
            chkActive.Text = "Active";
            chkActive.AutoSize = true;
            // New accounts start active; LoadItem overwrites this for an existing item.
            chkActive.Checked = true;
            chkActive.Margin = new Padding(0, 6, 0, 8);

            // Places a caption in column 0 and the given control in column 1 of row r, so each
            // call adds one labelled line to the fields grid.
            Action<int, string, Control> row = delegate(int r, string labelText, Control control)
            {
                Label label = new Label();
                label.Text = labelText;
                label.AutoSize = false;
                label.Dock = DockStyle.Fill;
                label.TextAlign = ContentAlignment.MiddleLeft;
                label.Margin = new Padding(0, 3, 12, 8);
                fields.Controls.Add(label, 0, r);
                fields.Controls.Add(control, 1, r);
            };
            row(0, "Account No", txtAccountNo);
            row(1, "Name", txtName);
            row(2, "Credit Limit", txtLimit);
            row(3, "Status", chkActive);

            GroupBox fieldBox = new GroupBox();
            fieldBox.Text = "Account Details";
            fieldBox.Dock = DockStyle.Top;
            fieldBox.AutoSize = true;
            fieldBox.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            fieldBox.Padding = new Padding(8);
            fieldBox.Margin = new Padding(0);
            fieldBox.Controls.Add(fields);
            contentPanel.Controls.Add(fieldBox);

            btnSave.Text = "Save";
            btnSave.Size = new Size(110, 40);
            btnSave.Margin = new Padding(8, 0, 0, 0);
            btnSave.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnSave.Click += delegate { Save(); };

            btnCancel.Text = "Cancel";
            btnCancel.Size = new Size(110, 40);
            btnCancel.Margin = new Padding(8, 0, 0, 0);
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Click += delegate { Close(); };

            FlowLayoutPanel actionsPanel = new FlowLayoutPanel();
            actionsPanel.Dock = DockStyle.Fill;
            actionsPanel.AutoSize = true;
            actionsPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Right-to-left flow puts the first control added, Cancel, at the far right, with Save
            // to its left.
            actionsPanel.FlowDirection = FlowDirection.RightToLeft;
            actionsPanel.WrapContents = false;
            actionsPanel.Padding = new Padding(18, 10, 18, 14);
            actionsPanel.Margin = new Padding(0);
            actionsPanel.Controls.Add(btnCancel);
            actionsPanel.Controls.Add(btnSave);

            root.Controls.Add(contentPanel, 0, 0);
            root.Controls.Add(actionsPanel, 0, 1);
            Controls.Add(root);
            // Enter triggers Save and Escape triggers Cancel from any field.
            AcceptButton = btnSave;
            CancelButton = btnCancel;

            // Fields are filled before the form is shown, so the Shown handler can select the
            // loaded text.
            LoadItem();
            Shown += delegate
            {
                // In add mode focus goes to the account number. In edit mode LoadItem has disabled
                // that box, so focus starts on the name instead.
                if (_item == null)
                {
                    txtAccountNo.Focus();
                    txtAccountNo.SelectAll();
                    return;
                }
                txtName.Focus();
                txtName.SelectAll();
            };
        }

        private void AddLabel(Control parent, string text, int x, int y)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.Location = new Point(x, y);
            parent.Controls.Add(label);
        }

        private void LoadItem()
        {
            if (_item == null) return;
            txtAccountNo.Text = _item.AccountNo;
            // The account number cannot be changed after creation; Save never passes it to
            // UpdateAccount, which is keyed by the item's Id.
            txtAccountNo.Enabled = false;
            txtName.Text = _item.Name;
            // Two decimals in the current culture, the same culture ParseDecimal reads back, so an
            // unchanged value round-trips on save.
            txtLimit.Text = _item.CreditLimit.ToString("0.00");
            // Any Active value other than 1 shows as unchecked.
            chkActive.Checked = (_item.Active == 1);
        }

        private void Save()
        {
            string accountNo = (txtAccountNo.Text ?? string.Empty).Trim();
            string name = (txtName.Text ?? string.Empty).Trim();
            // Parsed before validation; blank text becomes 0, which passes the limit check below,
            // and unreadable text becomes -1, which fails it.
            decimal limit = ParseDecimal(txtLimit.Text);

            // Checks run in field order and stop at the first failure, leaving the dialog open
            // with the entered values.
            if (string.IsNullOrWhiteSpace(accountNo))
            {
                MessageBox.Show("Account No is required", "Debtors");
                return;
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Name is required", "Debtors");
                return;
            }
            if (limit < 0m)
            {
                MessageBox.Show("Credit limit must be a number, 0 or more", "Debtors");
                return;
            }

            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    // Insert uses the typed account number; update sends only name, limit and
                    // status for the existing Id.
                    if (_item == null) DbHelper.InsertAccount(cn, accountNo, name, limit, chkActive.Checked);
                    else DbHelper.UpdateAccount(cn, _item.Id, name, limit, chkActive.Checked);
                }
                // Reached only if the write did not throw, so OK means the database call
                // completed.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // On any error the form stays open and DialogResult stays unset, so the user can
                // correct the input and retry.
                MessageBox.Show("Save failed. " + ex.Message, "Debtors");
            }
        }

        private decimal ParseDecimal(string input)
        {
            // An empty box returns 0 and text like abc returns -1. NumberStyles.Number allows group
            // separators, so 1,500.00 reads as 1500 in a culture that uses commas for thousands.
            if (string.IsNullOrWhiteSpace(input)) return 0m;
            decimal val;
            if (!decimal.TryParse(input, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out val)) return -1m;
            return val;
        }
    }
}
