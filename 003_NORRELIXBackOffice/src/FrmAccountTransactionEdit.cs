/*
 * Records one charge, payment or adjustment against a single account in a modal dialog. The
 * constructor builds the layout, loads the account's balance and credit limit through LoadAccount,
 * then calls UpdateDirectionState so the direction box matches the preselected type. Save reads
 * the type, direction and amount and turns them into a lowercase type code and a signed amount. It
 * asks for confirmation when a charge would push the balance above a positive limit, then inserts
 * the row and closes with OK. The balance and limit fields are set once at load and only read
 * afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Callers tell a saved transaction from a dismissed dialog by DialogResult being OK rather
    /// than Cancel.
    /// </summary>
    internal class FrmAccountTransactionEdit : Form
    {
        private readonly long _accountId;
        /// <summary>
        /// Both cached values stay at zero when the account is not found or loading throws, and a
        /// zero limit makes Save skip the credit limit warning.
        /// </summary>
        private decimal _currentBalance;
        private decimal _creditLimit;

        private readonly Label lblAccount = new Label();
        private readonly Label lblBalance = new Label();
        private readonly ComboBox cmbType = new ComboBox();
        private readonly ComboBox cmbDirection = new ComboBox();
        private readonly TextBox txtAmount = new TextBox();
        private readonly Button btnSave = new Button();
        private readonly Button btnCancel = new Button();

        public FrmAccountTransactionEdit(long accountId)
        {
            _accountId = accountId;
            Text = "Add Account Transaction";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(620, 430);
            MinimumSize = new Size(500, 380);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // The first row takes all leftover height for the fields and the second sizes to the
            // button bar, so the buttons stay visible when the window is made smaller.
            TableLayoutPanel root = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // AutoScroll shows scroll bars when the auto-sized content is taller than the space
            // left above the button bar.
            Panel centerHost = new Panel()
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(18)
            };

            TableLayoutPanel centeredContent = new TableLayoutPanel()
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            centeredContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            centeredContent.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            centeredContent.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            TableLayoutPanel headerFields = new TableLayoutPanel()
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            headerFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            headerFields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            headerFields.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            lblAccount.Dock = DockStyle.Top;
            lblAccount.AutoSize = true;
            lblAccount.Font = new Font("Segoe UI", 11F, FontStyle.Bold, GraphicsUnit.Point);
            lblAccount.AutoEllipsis = true;
            lblAccount.Margin = new Padding(0, 0, 0, 6);

            lblBalance.Dock = DockStyle.Top;
            lblBalance.AutoSize = true;
            lblBalance.ForeColor = Color.DimGray;
            lblBalance.Margin = new Padding(0);

            headerFields.Controls.Add(lblAccount, 0, 0);
            headerFields.Controls.Add(lblBalance, 0, 1);

            GroupBox accountBox = new GroupBox()
            {
                Text = "Account",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 14)
            };
            accountBox.Controls.Add(headerFields);

            TableLayoutPanel transactionFields = new TableLayoutPanel()
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 3,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            // The label column is a fixed 150 pixels and the input column takes the remaining
            // width.
            transactionFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            transactionFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 3; i++)
            {
                transactionFields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            cmbType.Dock = DockStyle.Fill;
            cmbType.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbType.Margin = new Padding(0, 3, 0, 9);
            cmbType.Items.Add("Charge");
            cmbType.Items.Add("Payment");
            cmbType.Items.Add("Adjustment");
            // The index is set before the handler below is attached, so this assignment does not
            // run UpdateDirectionState; the constructor calls it explicitly after loading.
            cmbType.SelectedIndex = 0;
            cmbType.SelectedIndexChanged += (s, e) => UpdateDirectionState();

            cmbDirection.Dock = DockStyle.Fill;
            cmbDirection.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbDirection.Margin = new Padding(0, 3, 0, 9);
            cmbDirection.Items.Add("Increase");
            cmbDirection.Items.Add("Decrease");
            cmbDirection.SelectedIndex = 0;

            txtAmount.Dock = DockStyle.Fill;
            txtAmount.Font = new Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Point);
            txtAmount.TextAlign = HorizontalAlignment.Right;
            txtAmount.Margin = new Padding(0, 3, 0, 0);

            // Puts a left-aligned caption in column 0 and the given control in column 1 of the
            // chosen row.
            Action<int, string, Control> addTransactionField = (row, labelText, control) =>
            {
                Label label = new Label()
                {
                    Text = labelText,
                    AutoSize = false,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = new Padding(0, 3, 12, 9)
                };
                transactionFields.Controls.Add(label, 0, row);
                transactionFields.Controls.Add(control, 1, row);
            };

            addTransactionField(0, "Transaction Type", cmbType);
            addTransactionField(1, "Direction", cmbDirection);
            addTransactionField(2, "Amount", txtAmount);

            GroupBox transactionBox = new GroupBox()
            {
                Text = "Transaction Details",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0)
            };
            transactionBox.Controls.Add(transactionFields);

            centeredContent.Controls.Add(accountBox, 0, 0);
            centeredContent.Controls.Add(transactionBox, 0, 1);
            centerHost.Controls.Add(centeredContent);

            btnSave.Text = "Save Transaction";
            btnSave.Size = new Size(150, 40);
            btnSave.Margin = new Padding(8, 0, 0, 0);
            btnSave.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            btnSave.Click += (s, e) => Save();

            btnCancel.Text = "Cancel";
            btnCancel.Size = new Size(110, 40);
            btnCancel.Margin = new Padding(8, 0, 0, 0);
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Click += (s, e) => Close();

            // With RightToLeft flow the first control added sits at the right edge, so Cancel ends
            // up rightmost with Save to its left.
            FlowLayoutPanel buttonsPanel = new FlowLayoutPanel()
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(18, 10, 18, 14),
                Margin = new Padding(0)
            };
            buttonsPanel.Controls.Add(btnCancel);
            buttonsPanel.Controls.Add(btnSave);

            root.Controls.Add(centerHost, 0, 0);
            root.Controls.Add(buttonsPanel, 0, 1);
            Controls.Add(root);
            // Enter runs Save through the accept button and Escape triggers Cancel.
            AcceptButton = btnSave;
            CancelButton = btnCancel;

            // Loading runs inside the constructor, so a load failure message appears before the
            // dialog itself is shown.
            LoadAccount();
            UpdateDirectionState();
            // Focus waits for Shown because the text box cannot take focus before the window is
            // visible; selecting all lets typing replace any existing text.
            Shown += (s, e) => { txtAmount.Focus(); txtAmount.SelectAll(); };
        }

        private void AddLabel(Control parent, string text, int x, int y)
        {
            Label label = new Label() { Text = text, AutoSize = true };
            label.Location = new Point(x, y);
            parent.Controls.Add(label);
        }

        /// <summary>
        /// Opens a connection that the using block disposes, then fills the header labels and the
        /// cached balance and limit. When no account comes back the labels stay empty, and any
        /// exception is reported and swallowed so the dialog still opens.
        /// </summary>
        private void LoadAccount()
        {
            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    AccountItem item = DbHelper.GetAccountById(conn, _accountId);
                    if (item != null)
                    {
                        lblAccount.Text = "Account: " + item.AccountNo + " - " + item.Name;
                        _currentBalance = item.Balance;
                        _creditLimit = item.CreditLimit;
                        // Example: a balance of 1234.5 and a limit of 2000 display as "Balance:
                        // 1234.50 / Limit: 2000.00".
                        lblBalance.Text = string.Format("Balance: {0:0.00} / Limit: {1:0.00}", _currentBalance, _creditLimit);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Debtors");
            }
        }

        /// <summary>
        /// Locks Direction for the two types whose sign is fixed: Charge forces Increase and
        /// Payment forces Decrease, and both disable the box so the user cannot change it. Only
        /// Adjustment enables it, keeping the current selection and falling back to the first item
        /// when nothing is selected.
        /// </summary>
        private void UpdateDirectionState()
        {
            // A missing selection is treated as Charge.
            string type = cmbType.SelectedItem as string ?? "Charge";
            if (type == "Charge")
            {
                cmbDirection.SelectedItem = "Increase";
                cmbDirection.Enabled = false;
                return;
            }

            if (type == "Payment")
            {
                cmbDirection.SelectedItem = "Decrease";
                cmbDirection.Enabled = false;
                return;
            }

            cmbDirection.Enabled = true;
            if (cmbDirection.SelectedIndex < 0)
            {
                cmbDirection.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Validation, the credit check and the insert run in that order, and every early return
        /// leaves the dialog open with the entered values intact.
        /// </summary>
        private void Save()
        {
            string type = cmbType.SelectedItem as string ?? "Charge";
            string direction = cmbDirection.SelectedItem as string ?? "Increase";
            // Blank or unparseable text comes back as 0, so the check below rejects it along with
            // negative amounts.
            decimal amount = ParseDecimal(txtAmount.Text);

            if (amount <= 0)
            {
                MessageBox.Show("Amount must be greater than 0", "Debtors");
                return;
            }

            // Maps the display text to the lowercase type code stored with the transaction, and
            // any unrecognised text stays charge.
            string txnType = "charge";
            if (string.Equals(type, "Payment", StringComparison.OrdinalIgnoreCase))
            {
                txnType = "payment";
            }
            else if (string.Equals(type, "Adjustment", StringComparison.OrdinalIgnoreCase))
            {
                txnType = "adjustment";
            }

            // The sign comes only from Direction: a payment of 200 with Decrease forced becomes
            // -200, and a charge of 150 stays +150.
            decimal signedAmount = string.Equals(direction, "Decrease", StringComparison.OrdinalIgnoreCase) ? -amount : amount;

            // Only charges are checked, and a limit of 0 or less means no limit. Example: a
            // balance of 900, a limit of 1000 and a charge of 150 give 1050 > 1000 and trigger the
            // prompt, while a charge of 100 reaching exactly 1000 does not.
            if (string.Equals(txnType, "charge", StringComparison.OrdinalIgnoreCase) &&
                _creditLimit > 0m &&
                (_currentBalance + signedAmount) > _creditLimit)
            {
                // Any answer other than Yes returns without saving and keeps the dialog open.
                if (MessageBox.Show("This charge will exceed the credit limit. Continue?", "Debtors", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }
            }

            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    // The connection is disposed right after the single insert, before the dialog
                    // closes.
                    DbHelper.InsertAccountTransaction(conn, _accountId, txnType, signedAmount);
                }

                // Setting OK before Close tells the caller a row was written; on an exception this
                // is skipped and the dialog stays open for another try.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Save failed. " + ex.Message, "Debtors");
            }
        }

        /// <summary>
        /// Parses with the user's culture and NumberStyles.Number, which allows a leading sign,
        /// group separators and a decimal point but no currency symbol, so in en-US "1,250.50"
        /// becomes 1250.50.
        /// </summary>
        private decimal ParseDecimal(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return 0m;
            }

            decimal value;
            // When parsing fails, TryParse sets value to 0, and that is what gets returned.
            decimal.TryParse(input, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out value);
            return value;
        }
    }
}
