/*
 * Shows one store-credit account and takes a payment against it. The constructor builds the
 * controls, hooks the events and reads the account row once, keeping its number, name and balance
 * in fields that the receipt reuses later. Save checks the shift flag and the amount. It then uses
 * one transaction to insert a negative payment row and add that same negative value to the account
 * balance, so both writes commit or neither does. After the commit it records the tender and
 * amount with AppSession, builds the receipt text from the cached fields, stores it as the
 * session's last receipt, shows it in a preview dialog and closes with OK.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    internal class FrmAccountPayment : Form
    {
        /// <summary>
        /// Row id given by the caller. It keys the load query and both writes in Save, and it never
        /// changes after construction.
        /// </summary>
        private readonly long _accountId;
        /// <summary>
        /// Balance as read in LoadAccount. Save adds the signed payment to this cached figure for
        /// the receipt and does not read the row again.
        /// </summary>
        private decimal _currentBalance;
        /// <summary>
        /// Set only through SetBusyState. Save returns at once while it is true, so a call made
        /// during a save does nothing.
        /// </summary>
        private bool _isSaving;

        private readonly TableLayoutPanel rootLayout = new TableLayoutPanel();
        private readonly TableLayoutPanel accountLayout = new TableLayoutPanel();
        private readonly TableLayoutPanel inputLayout = new TableLayoutPanel();
        private readonly FlowLayoutPanel buttonLayout = new FlowLayoutPanel();
        private readonly Label lblAccountCaption = new Label();
        private readonly Label lblAccount = new Label();
        private readonly Label lblBalanceCaption = new Label();
        private readonly Label lblBalance = new Label();
        private readonly Label lblAmount = new Label();
        private readonly Label lblTender = new Label();
        private readonly TextBox txtAmount = new TextBox();
        private readonly ComboBox cmbTender = new ComboBox();
        private readonly Button btnSave = new Button();
        private readonly Button btnCancel = new Button();

        /// <summary>
        /// These start empty so the label and receipt never join a null when the row is missing or
        /// the load fails.
        /// </summary>
        private string _accountNo = string.Empty;
        private string _accountName = string.Empty;

        public FrmAccountPayment(long accountId)
        {
            _accountId = accountId;

            // Order matters: ConfigureAccountSummary sets the labels to "-" and "0.00", so
            // LoadAccount must run after it or its values would be overwritten.
            ConfigureForm();
            BuildLayout();
            WireEvents();
            LoadAccount();
        }

        private void ConfigureForm()
        {
            Text = "Account Payment";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(470, 310);
            MinimumSize = new Size(440, 300);
        }

        private void BuildLayout()
        {
            // Layout stays suspended while the nested tables are filled. ResumeLayout(false) then
            // resumes without forcing an immediate layout pass.
            SuspendLayout();

            rootLayout.Dock = DockStyle.Fill;
            rootLayout.Padding = new Padding(24);
            rootLayout.Margin = new Padding(0);
            rootLayout.ColumnCount = 1;
            // Four rows hold the summary, the inputs, an empty 100% spacer and the buttons, so
            // extra height goes to the spacer and the buttons stay at the bottom.
            rootLayout.RowCount = 4;
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            ConfigureAccountSummary();
            ConfigureInputs();
            ConfigureButtons();

            rootLayout.Controls.Add(accountLayout, 0, 0);
            rootLayout.Controls.Add(inputLayout, 0, 1);
            rootLayout.Controls.Add(buttonLayout, 0, 3);
            Controls.Add(rootLayout);

            // Enter runs Save through btnSave, and Escape runs btnCancel.
            AcceptButton = btnSave;
            CancelButton = btnCancel;
            ResumeLayout(false);
        }

        private void ConfigureAccountSummary()
        {
            accountLayout.AutoSize = true;
            accountLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            accountLayout.Dock = DockStyle.Top;
            accountLayout.Margin = new Padding(0, 0, 0, 22);
            accountLayout.Padding = new Padding(14, 12, 14, 12);
            accountLayout.BackColor = Color.White;
            accountLayout.ColumnCount = 2;
            accountLayout.RowCount = 2;
            // The caption column is fixed at 82 pixels. The value column takes the rest, and
            // AutoEllipsis trims long account text there.
            accountLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82f));
            accountLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            accountLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            accountLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            lblAccountCaption.AutoSize = true;
            lblAccountCaption.Dock = DockStyle.Fill;
            lblAccountCaption.Margin = new Padding(0, 0, 8, 8);
            lblAccountCaption.Text = "Account";
            lblAccountCaption.TextAlign = ContentAlignment.MiddleLeft;

            lblAccount.AutoEllipsis = true;
            lblAccount.AutoSize = true;
            lblAccount.Dock = DockStyle.Fill;
            lblAccount.Margin = new Padding(0, 0, 0, 8);
            lblAccount.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            lblAccount.Text = "-";
            lblAccount.TextAlign = ContentAlignment.MiddleLeft;

            lblBalanceCaption.AutoSize = true;
            lblBalanceCaption.Dock = DockStyle.Fill;
            lblBalanceCaption.Margin = new Padding(0, 0, 8, 0);
            lblBalanceCaption.Text = "Balance";
            lblBalanceCaption.TextAlign = ContentAlignment.MiddleLeft;

            lblBalance.AutoEllipsis = true;
            lblBalance.AutoSize = true;
            lblBalance.Dock = DockStyle.Fill;
            lblBalance.Margin = new Padding(0);
            lblBalance.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            lblBalance.Text = "0.00";
            lblBalance.TextAlign = ContentAlignment.MiddleLeft;

            accountLayout.Controls.Add(lblAccountCaption, 0, 0);
            accountLayout.Controls.Add(lblAccount, 1, 0);
            accountLayout.Controls.Add(lblBalanceCaption, 0, 1);
            accountLayout.Controls.Add(lblBalance, 1, 1);
        }

        private void ConfigureInputs()
        {
            inputLayout.AutoSize = true;
            inputLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            inputLayout.Dock = DockStyle.Top;
            inputLayout.Margin = new Padding(0);
            inputLayout.ColumnCount = 2;
            inputLayout.RowCount = 2;
            inputLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104f));
            inputLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            inputLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inputLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            lblAmount.AutoSize = true;
            lblAmount.Dock = DockStyle.Fill;
            lblAmount.Margin = new Padding(0, 0, 10, 14);
            lblAmount.Text = "Amount";
            lblAmount.TextAlign = ContentAlignment.MiddleLeft;

            txtAmount.Dock = DockStyle.Fill;
            txtAmount.Margin = new Padding(0, 0, 0, 14);
            txtAmount.Font = new Font("Segoe UI", 11f, FontStyle.Regular);
            txtAmount.TextAlign = HorizontalAlignment.Right;

            lblTender.AutoSize = true;
            lblTender.Dock = DockStyle.Fill;
            lblTender.Margin = new Padding(0, 0, 10, 0);
            lblTender.Text = "Tender";
            lblTender.TextAlign = ContentAlignment.MiddleLeft;

            cmbTender.Dock = DockStyle.Fill;
            cmbTender.Margin = new Padding(0);
            // DropDownList blocks free text, so after index 0 is selected SelectedItem is always
            // CASH or CARD.
            cmbTender.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbTender.Items.Add("CASH");
            cmbTender.Items.Add("CARD");
            cmbTender.SelectedIndex = 0;

            inputLayout.Controls.Add(lblAmount, 0, 0);
            inputLayout.Controls.Add(txtAmount, 1, 0);
            inputLayout.Controls.Add(lblTender, 0, 1);
            inputLayout.Controls.Add(cmbTender, 1, 1);
        }

        private void ConfigureButtons()
        {
            buttonLayout.AutoSize = true;
            buttonLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttonLayout.Dock = DockStyle.Fill;
            buttonLayout.Margin = new Padding(0, 24, 0, 0);
            // Right-to-left flow puts Save, which is added first, at the right edge with Cancel to
            // its left.
            buttonLayout.FlowDirection = FlowDirection.RightToLeft;
            buttonLayout.WrapContents = false;

            btnSave.Text = "Save";
            btnSave.Size = new Size(108, 36);
            btnSave.Margin = new Padding(8, 0, 0, 0);
            btnSave.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            btnSave.UseVisualStyleBackColor = true;

            btnCancel.Text = "Cancel";
            btnCancel.Size = new Size(108, 36);
            btnCancel.Margin = new Padding(8, 0, 0, 0);
            // In a modal dialog this makes a click return Cancel. The Click handler also calls
            // Close.
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.UseVisualStyleBackColor = true;

            buttonLayout.Controls.Add(btnSave);
            buttonLayout.Controls.Add(btnCancel);
        }

        private void WireEvents()
        {
            btnSave.Click += (_, __) => Save();
            btnCancel.Click += (_, __) => Close();
            // Focus is set on Shown because a control must be visible to take focus. SelectAll
            // lets the cashier type over any existing text.
            Shown += (_, __) =>
            {
                txtAmount.Focus();
                txtAmount.SelectAll();
            };
        }

        private void LoadAccount()
        {
            try
            {
                using (var cn = PosDatabase.OpenConnection())
                using (var cmd = new MySqlCommand("SELECT account_no, name, balance, active FROM accounts WHERE id=@id LIMIT 1", cn))
                {
                    cmd.Parameters.AddWithValue("@id", _accountId);
                    using (var r = cmd.ExecuteReader())
                    {
                        // With no matching row this return also skips the label update at the end
                        // of the method, so the summary keeps "-" and "0.00".
                        if (!r.Read())
                            return;

                        _accountNo = r.IsDBNull(0) ? string.Empty : r.GetString(0);
                        _accountName = r.IsDBNull(1) ? string.Empty : r.GetString(1);
                        _currentBalance = r.IsDBNull(2) ? 0m : r.GetDecimal(2);

                        // A NULL active column counts as active. Any other value than 1 only shows
                        // a notice, and the dialog stays usable.
                        int active = r.IsDBNull(3) ? 1 : r.GetInt32(3);
                        if (active != 1)
                        {
                            MessageBox.Show("This account is inactive.", "Account Payment", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Execution continues after the message, so the labels are filled from whatever
                // fields were read before the exception.
                MessageBox.Show("Load failed. " + ex.Message, "Account Payment", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Without a name the label shows only the number, such as "A100". With a name it shows
            // "A100 - " followed by the name.
            lblAccount.Text = string.IsNullOrWhiteSpace(_accountName) ? _accountNo : _accountNo + " - " + _accountName;
            // The "0.00" format always shows two decimals, so 12.5 displays as "12.50".
            lblBalance.Text = _currentBalance.ToString("0.00");
        }

        private void Save()
        {
            if (_isSaving)
                return;

            // Payments are refused unless the till's open shift is resumed after a login. This
            // check comes before any parsing or writing.
            if (!FrmShift.ResumeOpenShift(this))
            {
                MessageBox.Show("Open a shift first", "Account Payment", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            decimal amt;
            // NumberStyles.Number accepts the current culture's separators and a sign. Under
            // en-US, "1,250.50" parses to 1250.50, while "-5", "0" and text that won't parse are
            // all rejected.
            if (!decimal.TryParse((txtAmount.Text ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out amt)
                || amt <= 0m)
            {
                MessageBox.Show("Enter a valid amount", "Account Payment", MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtAmount.Focus();
                txtAmount.SelectAll();
                return;
            }

            // Falls back to CASH if no item is selected.
            string tenderCode = cmbTender.SelectedItem as string ?? "CASH";
            // Payments are stored as negative values. Entering 50 writes -50 to the ledger and
            // lowers the balance by 50.
            decimal signedAmount = -amt;

            // The busy state is set before the try, so the finally block always restores it.
            bool committed = false;
            SetBusyState(true);
            try
            {
                decimal newBalance;
                DateTime receiptAt;
                string receiptNo;

                // If either write throws, disposing the uncommitted transaction rolls it back and
                // neither change is kept.
                using (var cn = PosDatabase.OpenConnection())
                using (var tx = cn.BeginTransaction())
                {
                    using (var cmd = new MySqlCommand("INSERT INTO account_transactions (account_id, amount, type) VALUES (@id, @amt, 'payment');", cn, tx))
                    {
                        cmd.Parameters.AddWithValue("@id", _accountId);
                        cmd.Parameters.AddWithValue("@amt", signedAmount);
                        cmd.ExecuteNonQuery();
                    }

                    // The balance is changed relative to its stored value in SQL and is not set
                    // from _currentBalance.
                    using (var cmd = new MySqlCommand("UPDATE accounts SET balance = balance + @amt WHERE id=@id;", cn, tx))
                    {
                        cmd.Parameters.AddWithValue("@id", _accountId);
                        cmd.Parameters.AddWithValue("@amt", signedAmount);
                        cmd.ExecuteNonQuery();
                    }

                    // Cash goes into the drawer, so it is also kept as the shift's cash in, which
                    // the X and Z reports reload into expected cash.
                    if (tenderCode == "CASH")
                    {
                        long storeId = CashDb.GetStoreId(cn, AppSession.StoreCode);
                        CashDb.InsertCashMovement(cn, AppSession.ShiftId > 0 ? AppSession.ShiftId : (long?)null, storeId,
                            CashDb.GetOrCreateTerminalId(cn, storeId, AppSession.PosCode), CashDb.GetCashierId(cn, AppSession.CashierCode),
                            AppSession.CashierCode, "cash_in", amt, "Account payment " + _accountNo);
                    }

                    tx.Commit();
                    committed = true;
                }

                // This runs only after the commit, so a database write that failed never reaches
                // the session record.
                AppSession.RecordAccountPayment(tenderCode, amt);

                // For example, a cached balance of 200.00 and an amount of 50 print as 150.00.
                newBalance = _currentBalance + signedAmount;
                receiptAt = DateTime.Now;
                // The receipt number comes from the local clock to the second. A time of 14:05:09
                // ends the number in -140509.
                receiptNo = "PAY-" + receiptAt.ToString("yyMMdd-HHmmss");

                var receiptText = BuildPaymentReceipt(tenderCode, amt, newBalance, receiptNo, receiptAt);
                // Saves the receipt text, number and time in AppSession as the last receipt.
                AppSession.LastReceiptText = receiptText;
                AppSession.LastReceiptNo = receiptNo;
                AppSession.LastReceiptAt = receiptAt;

                // The preview is modal, so this dialog closes only after the preview is dismissed.
                using (var preview = new FrmReceiptPreview(receiptText))
                    preview.ShowDialog(this);

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                if (committed)
                {
                    MessageBox.Show("Payment saved. " + ex.Message, "Account Payment", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                    MessageBox.Show("Save failed. " + ex.Message, "Account Payment", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // After Close the form may already be disposed, so controls are changed only if it
                // is not. After a failure this re-enables the form for another try.
                if (!IsDisposed)
                    SetBusyState(false);
            }
        }

        /// <summary>
        /// While busy, every input, Cancel included, is disabled and the wait cursor shows over the
        /// whole form.
        /// </summary>
        private void SetBusyState(bool busy)
        {
            _isSaving = busy;
            btnSave.Enabled = !busy;
            btnCancel.Enabled = !busy;
            txtAmount.Enabled = !busy;
            cmbTender.Enabled = !busy;
            UseWaitCursor = busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        }

        private string BuildPaymentReceipt(string tenderCode, decimal amount, decimal newBalance, string receiptNo, DateTime receiptAt)
        {
            var sb = new StringBuilder();
            // The header uses the store name, or the store code when the name is blank. If both
            // are blank, the title line is skipped.
            var storeTitle = string.IsNullOrWhiteSpace(AppSession.StoreName)
                ? AppSession.StoreCode
                : AppSession.StoreName;

            if (!string.IsNullOrWhiteSpace(storeTitle))
                sb.AppendLine(storeTitle);

            sb.AppendLine("Store: " + AppSession.StoreCode + "  POS: " + AppSession.PosCode);
            sb.AppendLine("Cashier: " + AppSession.CashierCode);
            sb.AppendLine(string.Format("Date: {0:yyyy-MM-dd HH:mm}", receiptAt));
            sb.AppendLine("Receipt: " + receiptNo);
            sb.AppendLine("ACCOUNT PAYMENT");
            // Sections are separated by a line of 32 dashes.
            sb.AppendLine(new string('-', 32));
            sb.AppendLine("Account: " + _accountNo);
            // The name is printed on its own line even when it is empty, which leaves a blank
            // line.
            sb.AppendLine(_accountName);
            sb.AppendLine(new string('-', 32));
            sb.AppendLine("Tender: " + tenderCode);
            // Amount and balance are formatted to two decimals, so 50 prints as "50.00".
            sb.AppendLine(string.Format("Amount: {0:0.00}", amount));
            sb.AppendLine(string.Format("New Balance: {0:0.00}", newBalance));
            sb.AppendLine(new string('-', 32));
            sb.AppendLine("Thank you");
            sb.AppendLine("PrinoRia powered by Larkfield Systems");
            return sb.ToString();
        }
    }
}
