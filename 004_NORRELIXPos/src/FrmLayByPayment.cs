/*
 * Runs a dialog that finds one open lay-by sale by receipt number or phone, shows its total, paid
 * amount and balance, and records part payments against it. LoadLayBy fills the private fields
 * from the sales table plus a sum of lay-by tenders, and UpdateLabels and UpdateControlState
 * render them. SavePayment writes a tender row, lowers the stored balance and, when the balance
 * reaches zero, adds a packing order, all in one transaction. Only after commit does it update the
 * fields and build the receipt text that PrintLastReceipt later shows. The _busy flag, set through
 * SetBusy, keeps lookups and payments from overlapping.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Globalization;
using MySql.Data.MySqlClient;
using System.Windows.Forms;
using System.Text;

namespace NORRELIX.Pos
{
    internal class FrmLayByPayment : Form
    {
        private readonly TextBox txtSearch = new TextBox();
        private readonly Button btnSearch = new Button();
        private readonly Label lblReceipt = new Label();
        private readonly Label lblCustomer = new Label();
        private readonly Label lblTotal = new Label();
        private readonly Label lblPaid = new Label();
        private readonly Label lblBalance = new Label();
        private readonly TextBox txtAmount = new TextBox();
        private readonly Button btnPay = new Button();
        private readonly Button btnPrint = new Button();
        private readonly Button btnClose = new Button();
        /// <summary>
        /// Id of the loaded sale; zero means nothing is loaded, and the pay controls and
        /// SavePayment both test for a positive value.
        /// </summary>
        private long _saleId;
        private string _receiptNo = "";
        private string _customerName = "";
        private string _customerPhone = "";
        private decimal _total;
        /// <summary>
        /// Sum of the lay-by tender rows for the sale, read by GetPaidTotal and then raised locally
        /// after each committed payment.
        /// </summary>
        private decimal _paid;
        /// <summary>
        /// Outstanding amount taken from sales.layby_balance; SavePayment rejects any amount above
        /// it, and the pay controls are only enabled while it is above zero.
        /// </summary>
        private decimal _balance;
        /// <summary>
        /// Text of the receipt for the last committed payment; empty until a payment succeeds, and
        /// cleared by ResetCurrent so a receipt never carries over to another lay-by.
        /// </summary>
        private string _lastReceipt = "";
        /// <summary>
        /// Set by SetBusy around each database call; LoadLayBy and SavePayment return at once while
        /// it is true, so one operation cannot start inside another.
        /// </summary>
        private bool _busy;

        public FrmLayByPayment()
        {
            Text = "Lay-By Payment";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(620, 430);
            MinimumSize = new Size(560, 390);

            // The controls must exist and be laid out before the labels get text and the enabled
            // states are set.
            BuildLayout();
            // Makes Escape close the dialog through the Close button.
            CancelButton = btnClose;
            // Renders the empty fields, so the labels read "Total: 0.00" and the like, and the pay
            // and print controls start disabled.
            UpdateLabels();
            UpdateControlState();
            // Focus is set once the form is visible, because a control on a form that is not yet
            // shown cannot take focus.
            Shown += (s, e) =>
            {
                txtSearch.Focus();
                txtSearch.SelectAll();
            };
        }

        private void BuildLayout()
        {
            // Five stacked rows: search, details, payment, a percent-sized filler row that takes
            // the spare height, and the action buttons, which the filler pushes to the bottom
            // edge.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18),
                ColumnCount = 1,
                RowCount = 5
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lookupLabel = new Label
            {
                Text = "Receipt or Phone",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 6),
                TextAlign = ContentAlignment.BottomLeft
            };

            txtSearch.Dock = DockStyle.Fill;
            txtSearch.Font = new Font("Segoe UI", 10.5f, FontStyle.Regular);
            txtSearch.Margin = new Padding(0, 0, 10, 0);
            txtSearch.KeyDown += TxtSearch_KeyDown;

            btnSearch.Text = "Search";
            btnSearch.Dock = DockStyle.Fill;
            btnSearch.Margin = new Padding(0);
            btnSearch.Click += (s, e) => LoadLayBy();

            var searchRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 16)
            };
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The text box takes all width left over after a fixed 110-pixel column for the Search
            // button.
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
            searchRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            searchRow.Controls.Add(txtSearch, 0, 0);
            searchRow.Controls.Add(btnSearch, 1, 0);

            var searchGroup = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0)
            };
            searchGroup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            searchGroup.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            searchGroup.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            searchGroup.Controls.Add(lookupLabel, 0, 0);
            searchGroup.Controls.Add(searchRow, 0, 1);

            var detailsGroup = new GroupBox
            {
                Text = "Lay-By Details",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12),
                Margin = new Padding(0, 0, 0, 16)
            };

            var detailsTable = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 5,
                Margin = new Padding(0)
            };
            detailsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // One auto-sized row for each of the five detail labels, added in the order receipt,
            // customer, total, paid, balance.
            for (int i = 0; i < 5; i++)
            {
                detailsTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            ConfigureDetailLabel(lblReceipt, false);
            ConfigureDetailLabel(lblCustomer, false);
            ConfigureDetailLabel(lblTotal, false);
            ConfigureDetailLabel(lblPaid, false);
            // Only the balance label is emphasized, with a taller bold font, because it is the
            // figure staff act on.
            ConfigureDetailLabel(lblBalance, true);
            detailsTable.Controls.Add(lblReceipt, 0, 0);
            detailsTable.Controls.Add(lblCustomer, 0, 1);
            detailsTable.Controls.Add(lblTotal, 0, 2);
            detailsTable.Controls.Add(lblPaid, 0, 3);
            detailsTable.Controls.Add(lblBalance, 0, 4);
            detailsGroup.Controls.Add(detailsTable);

            var paymentLabel = new Label
            {
                Text = "Payment Amount",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 6),
                TextAlign = ContentAlignment.BottomLeft
            };

            txtAmount.Dock = DockStyle.Fill;
            txtAmount.Font = new Font("Segoe UI", 11f, FontStyle.Regular);
            txtAmount.TextAlign = HorizontalAlignment.Right;
            txtAmount.Margin = new Padding(0, 0, 10, 0);
            txtAmount.KeyDown += TxtAmount_KeyDown;

            btnPay.Text = "Take Payment";
            btnPay.Dock = DockStyle.Fill;
            btnPay.Margin = new Padding(0);
            btnPay.Click += (s, e) => SavePayment();

            var paymentRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0)
            };
            paymentRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The Take Payment button gets a wider fixed column than Search, 140 against 110
            // pixels.
            paymentRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140f));
            paymentRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            paymentRow.Controls.Add(txtAmount, 0, 0);
            paymentRow.Controls.Add(btnPay, 1, 0);

            var paymentGroup = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0)
            };
            paymentGroup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            paymentGroup.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            paymentGroup.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            paymentGroup.Controls.Add(paymentLabel, 0, 0);
            paymentGroup.Controls.Add(paymentRow, 0, 1);

            btnPrint.Text = "Print Receipt";
            btnPrint.Size = new Size(120, 36);
            btnPrint.Margin = new Padding(8, 0, 0, 0);
            btnPrint.Click += (s, e) => PrintLastReceipt();

            btnClose.Text = "Close";
            btnClose.Size = new Size(110, 36);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            // With DialogResult set, a modal caller gets Cancel when the dialog is closed this
            // way.
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += (s, e) => Close();

            // With right-to-left flow, the first control added, Close, sits at the far right, and
            // Print appears to its left.
            var actionButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0)
            };
            actionButtons.Controls.Add(btnClose);
            actionButtons.Controls.Add(btnPrint);

            root.Controls.Add(searchGroup, 0, 0);
            root.Controls.Add(detailsGroup, 0, 1);
            root.Controls.Add(paymentGroup, 0, 2);
            // Row 3 is left empty on purpose; it is the filler row that absorbs the extra height.
            root.Controls.Add(actionButtons, 0, 4);
            Controls.Add(root);
        }

        private static void ConfigureDetailLabel(Label label, bool emphasize)
        {
            // Auto-size is turned off so each label keeps a fixed height and the docked width;
            // AutoEllipsis can then cut off a long customer name with an ellipsis instead of
            // letting it grow.
            label.AutoSize = false;
            label.Dock = DockStyle.Top;
            label.Height = emphasize ? 30 : 25;
            label.Margin = new Padding(0, 0, 0, 3);
            label.AutoEllipsis = true;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Font = new Font("Segoe UI", emphasize ? 11f : 9.5f, emphasize ? FontStyle.Bold : FontStyle.Regular);
        }

        /// <summary>
        /// Lets Enter in the search box run the same lookup as the Search button.
        /// </summary>
        private void TxtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
            {
                return;
            }
            e.Handled = true;
            // Suppressing the key press keeps Enter from going on to the text box once the lookup
            // has handled it.
            e.SuppressKeyPress = true;
            LoadLayBy();
        }

        /// <summary>
        /// Lets Enter in the amount box take the payment, just like the Take Payment button.
        /// </summary>
        private void TxtAmount_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
            {
                return;
            }
            e.Handled = true;
            e.SuppressKeyPress = true;
            SavePayment();
        }

        /// <summary>
        /// Clears the current lay-by and loads the newest open one that matches the search text,
        /// then reads how much has been paid on it so far.
        /// </summary>
        private void LoadLayBy()
        {
            if (_busy)
            {
                return;
            }

            // The reset comes before any checks, so an empty search, no match or a failed query
            // all leave the dialog blank instead of showing the previous lay-by.
            ResetCurrent();
            string query = (txtSearch.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(query))
            {
                MessageBox.Show("Enter receipt or phone.", "Lay-By", MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtSearch.Focus();
                return;
            }

            SetBusy(true);
            try
            {
                using (var conn = PosDatabase.OpenConnection())
                {
                    // The text is compared with both the receipt number and the customer phone,
                    // and only lay-bys with a positive balance qualify; when one phone has several
                    // open lay-bys, the newest one by created_at is taken.
                    const string sql = @"
SELECT id, sale_no, total, layby_balance, layby_customer_name, layby_customer_phone
FROM sales
WHERE is_layby = 1 AND layby_balance > 0 AND (sale_no = @q OR layby_customer_phone = @q)
ORDER BY created_at DESC
LIMIT 1;";
                    using (var cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@q", query);
                        using (var reader = cmd.ExecuteReader())
                        {
                            // The early return still runs the finally block, so the busy state is
                            // cleared and the reset labels are shown.
                            if (!reader.Read())
                            {
                                MessageBox.Show("Lay-By not found.", "Lay-By", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                return;
                            }

                            _saleId = reader.GetInt64(0);
                            // A NULL column turns into an empty string or zero here, so the labels
                            // and the receipt never show a null.
                            _receiptNo = reader.IsDBNull(1) ? "" : reader.GetString(1);
                            _total = reader.IsDBNull(2) ? 0 : reader.GetDecimal(2);
                            _balance = reader.IsDBNull(3) ? 0 : reader.GetDecimal(3);
                            _customerName = reader.IsDBNull(4) ? "" : reader.GetString(4);
                            _customerPhone = reader.IsDBNull(5) ? "" : reader.GetString(5);
                        }
                    }

                    // The paid figure is read on the same open connection after the reader is
                    // disposed, because a connection can run only one open reader at a time.
                    _paid = GetPaidTotal(conn, _saleId);
                    if (_balance <= 0)
                    {
                        _balance = _total - _paid;
                        if (_balance < 0) _balance = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Lay-By", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Always runs, whether the load succeeded, found nothing or failed. The cursor
                // comes back, the labels show whatever was loaded, and focus moves to the amount
                // box only if a sale id was read.
                SetBusy(false);
                UpdateLabels();
                if (_saleId > 0)
                {
                    txtAmount.Focus();
                    txtAmount.SelectAll();
                }
            }
        }

        /// <summary>
        /// Adds up the amounts of every sale_tenders row for the sale whose tender has the code
        /// LAYBY. Other tender types do not count toward the paid figure.
        /// </summary>
        private decimal GetPaidTotal(MySqlConnection conn, long saleId)
        {
            // COALESCE turns the NULL that SUM gives over no rows into 0, so a lay-by without
            // payments reads as paid 0.00.
            const string sql = @"
SELECT COALESCE(SUM(st.amount), 0)
FROM sale_tenders st
JOIN tenders t ON t.id = st.tender_id
WHERE st.sale_id = @sale_id AND t.code = 'LAYBY';";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@sale_id", saleId);
                object val = cmd.ExecuteScalar();
                return val == null ? 0 : Convert.ToDecimal(val);
            }
        }

        /// <summary>
        /// Checks the shift, the loaded sale and the amount, then records the payment in one
        /// transaction and only afterwards updates the in-memory figures, the session totals and
        /// the receipt.
        /// </summary>
        private void SavePayment()
        {
            if (_busy)
            {
                return;
            }
            // After a login the till's open shift is resumed first; none is opened here.
            if (!FrmShift.ResumeOpenShift(this))
            {
                MessageBox.Show("Open a shift first.", "Lay-By", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (_saleId <= 0)
            {
                MessageBox.Show("Load a Lay-By first.", "Lay-By", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            decimal amount;
            // Parsed with the current culture and NumberStyles.Number, which allows group
            // separators and a sign. For example, in a culture that uses commas for grouping,
            // "1,250.50" becomes 1250.50. Negative amounts and zero are rejected by the second
            // test.
            if (!decimal.TryParse((txtAmount.Text ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out amount) || amount <= 0)
            {
                MessageBox.Show("Enter a valid amount.", "Lay-By", MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtAmount.Focus();
                txtAmount.SelectAll();
                return;
            }
            // The check uses the balance held since the last load or payment. For example, with a
            // balance of 300.00 an entry of 300.01 is refused, and 300.00 is accepted.
            if (amount > _balance)
            {
                MessageBox.Show("Payment cannot exceed balance.", "Lay-By", MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtAmount.Focus();
                txtAmount.SelectAll();
                return;
            }

            SetBusy(true);
            try
            {
                using (var conn = PosDatabase.OpenConnection())
                using (var tx = conn.BeginTransaction())
                {
                    // The stored balance is read and locked inside the transaction, so a payment
                    // taken elsewhere since the load is counted before this one is applied.
                    decimal currentBalance;
                    using (var lockCmd = new MySqlCommand("SELECT layby_balance FROM sales WHERE id=@id FOR UPDATE;", conn, tx))
                    {
                        lockCmd.Parameters.AddWithValue("@id", _saleId);
                        object cur = lockCmd.ExecuteScalar();
                        currentBalance = cur == null || cur == DBNull.Value ? 0 : Convert.ToDecimal(cur);
                    }
                    if (amount > currentBalance)
                    {
                        throw new InvalidOperationException("Payment cannot exceed balance.");
                    }

                    // Looks up the LAYBY tender id and creates it if needed inside the same
                    // transaction, so a new tender row is committed only along with the payment.
                    long tenderId = EnsureTender(conn, tx, "LAYBY");
                    InsertTender(conn, tx, _saleId, tenderId, amount);

                    // Example: a balance of 300.00 and a payment of 120.00 give 180.00. A second
                    // payment of 180.00 gives 0, which triggers the packing order below.
                    decimal newBalance = currentBalance - amount;
                    if (newBalance < 0) newBalance = 0;

                    const string updateSql = @"
UPDATE sales
SET layby_balance=@bal, is_layby=1
WHERE id=@id;";
                    using (var cmd = new MySqlCommand(updateSql, conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@bal", newBalance);
                        cmd.Parameters.AddWithValue("@id", _saleId);
                        cmd.ExecuteNonQuery();
                    }

                    // A packing order is added only by the payment that clears the balance, and
                    // only within the same transaction as that payment.
                    if (newBalance <= 0)
                    {
                        InsertPackingOrder(conn, tx, _saleId);
                    }

                    // If anything above throws, the commit never runs, and disposing the
                    // uncommitted transaction rolls it back. The fields below then keep their
                    // earlier values.
                    tx.Commit();

                    // The local totals change only after commit, so the labels never show a
                    // payment that the database did not keep.
                    _paid += amount;
                    _balance = newBalance;
                    AppSession.RecordSale("LAYBY", amount);
                    // The receipt is built from the fields of the loaded lay-by and from the new
                    // balance, and it replaces any earlier receipt.
                    _lastReceipt = BuildPaymentReceipt(amount, newBalance);
                }

                // Clearing the amount and refreshing the labels happens outside the using block,
                // so the connection is already released. UpdateLabels also disables payment once
                // the balance is zero.
                txtAmount.Clear();
                UpdateLabels();
                MessageBox.Show("Payment recorded.", "Lay-By", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Payment failed. " + ex.Message, "Lay-By", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Writes all five detail labels from the fields and then refreshes the enabled states, so
        /// each change of the figures also updates the buttons.
        /// </summary>
        private void UpdateLabels()
        {
            lblReceipt.Text = "Receipt: " + _receiptNo;
            // Trimming handles a missing name or phone; with no name, only the phone remains,
            // without a leading space.
            string cust = (_customerName + " " + _customerPhone).Trim();
            lblCustomer.Text = "Customer: " + cust;
            // The format "0.00" always shows two decimals without grouping, for example 1250.5
            // becomes 1250.50, with the current culture's decimal separator.
            lblTotal.Text = "Total: " + _total.ToString("0.00");
            lblPaid.Text = "Paid: " + _paid.ToString("0.00");
            lblBalance.Text = "Balance: " + _balance.ToString("0.00");
            UpdateControlState();
        }

        /// <summary>
        /// Returns the dialog to its no-lay-by state, clearing the last receipt and any typed
        /// amount, and refreshes the labels.
        /// </summary>
        private void ResetCurrent()
        {
            _saleId = 0;
            _receiptNo = "";
            _customerName = "";
            _customerPhone = "";
            _total = 0;
            _paid = 0;
            _balance = 0;
            _lastReceipt = "";
            txtAmount.Clear();
            UpdateLabels();
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            // UseWaitCursor shows the wait cursor over the whole form while a database call runs.
            UseWaitCursor = busy;
            UpdateControlState();
        }

        private void UpdateControlState()
        {
            txtSearch.Enabled = !_busy;
            btnSearch.Enabled = !_busy;
            btnClose.Enabled = !_busy;

            // Payment needs a loaded sale with a positive balance, so a lay-by just paid in full
            // can be seen but not paid again.
            bool hasBalance = _saleId > 0 && _balance > 0;
            txtAmount.Enabled = !_busy && hasBalance;
            btnPay.Enabled = !_busy && hasBalance;
            // Printing needs only a built receipt, so it stays enabled after the balance reaches
            // zero.
            btnPrint.Enabled = !_busy && !string.IsNullOrWhiteSpace(_lastReceipt);
        }

        private void PrintLastReceipt()
        {
            if (string.IsNullOrWhiteSpace(_lastReceipt))
            {
                MessageBox.Show("No receipt to print yet.", "Lay-By", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The preview form is disposed once its modal dialog is closed.
            using (var preview = new FrmReceiptPreview(_lastReceipt))
            {
                preview.ShowDialog(this);
            }
        }

        /// <summary>
        /// Builds a plain-text receipt for one payment. It starts with the store header from the
        /// session, then the lay-by's receipt number and customer, then the payment and the
        /// remaining balance between two 32-character rule lines.
        /// </summary>
        private string BuildPaymentReceipt(decimal paidAmount, decimal newBalance)
        {
            var sb = new StringBuilder();
            // The store code is used as the header when no store name is set; if both are blank,
            // the header line is left out.
            string storeLine = string.IsNullOrWhiteSpace(AppSession.StoreName)
                ? AppSession.StoreCode
                : AppSession.StoreName;
            if (!string.IsNullOrWhiteSpace(storeLine))
            {
                sb.AppendLine(storeLine);
            }
            sb.AppendLine("Store: " + AppSession.StoreCode + "  POS: " + AppSession.PosCode);
            if (!string.IsNullOrWhiteSpace(AppSession.StoreAddress))
            {
                sb.AppendLine(AppSession.StoreAddress);
            }
            if (!string.IsNullOrWhiteSpace(AppSession.StorePhone))
            {
                sb.AppendLine("Tel: " + AppSession.StorePhone);
            }
            // Uses the local clock at the time the receipt is built, which is just after the
            // commit.
            sb.AppendLine("Date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine("Receipt: " + _receiptNo);
            sb.AppendLine("LAY-BY PAYMENT");
            if (!string.IsNullOrWhiteSpace(_customerName))
            {
                sb.AppendLine("Customer: " + _customerName);
            }
            if (!string.IsNullOrWhiteSpace(_customerPhone))
            {
                sb.AppendLine("Phone: " + _customerPhone);
            }
            sb.AppendLine(new string('-', 32));
            sb.AppendLine("Payment: " + paidAmount.ToString("0.00"));
            sb.AppendLine("Balance: " + newBalance.ToString("0.00"));
            sb.AppendLine(new string('-', 32));
            sb.AppendLine("Thank you");
            sb.AppendLine("PrinoRia powered by Caldavel");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the id of the tender with the given code, inserting it as an active tender named
        /// after the code if none exists. It runs inside the caller's transaction, so a rollback
        /// also removes a newly created tender.
        /// </summary>
        private long EnsureTender(MySqlConnection conn, MySqlTransaction tx, string code)
        {
            const string selectSql = "SELECT id FROM tenders WHERE code=@code LIMIT 1";
            using (var cmd = new MySqlCommand(selectSql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@code", code);
                object val = cmd.ExecuteScalar();
                if (val != null)
                {
                    return Convert.ToInt64(val);
                }
            }

            const string insertSql = "INSERT INTO tenders (code, name, active) VALUES (@code, @name, 1)";
            using (var cmd = new MySqlCommand(insertSql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@code", code);
                cmd.Parameters.AddWithValue("@name", code);
                cmd.ExecuteNonQuery();
                // LastInsertedId gives the auto-increment id that the insert above generated.
                return cmd.LastInsertedId;
            }
        }

        /// <summary>
        /// Stores one payment line; the tendered amount is set equal to the amount with zero
        /// change, since a lay-by payment can never be more than the balance.
        /// </summary>
        private void InsertTender(MySqlConnection conn, MySqlTransaction tx, long saleId, long tenderId, decimal amount)
        {
            const string sql = @"
INSERT INTO sale_tenders (sale_id, tender_id, amount, tendered_amount, change_amount)
VALUES (@sale_id, @tender_id, @amount, @amount, 0);";

            using (var cmd = new MySqlCommand(sql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@sale_id", saleId);
                cmd.Parameters.AddWithValue("@tender_id", tenderId);
                cmd.Parameters.AddWithValue("@amount", amount);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Gets the store id for the session's store, which the helper may create inside the
        /// transaction, and adds a packing order with status 'new' for the sale.
        /// </summary>
        private void InsertPackingOrder(MySqlConnection conn, MySqlTransaction tx, long saleId)
        {
            long storeId = PosSchema.EnsureStore(conn, tx, AppSession.StoreCode, AppSession.StoreName);
            const string sql = @"
INSERT INTO packing_orders (sale_id, store_id, status, created_at, updated_at)
VALUES (@sale_id, @store_id, 'new', NOW(), NOW())
ON DUPLICATE KEY UPDATE updated_at = updated_at;";

            using (var cmd = new MySqlCommand(sql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@sale_id", saleId);
                cmd.Parameters.AddWithValue("@store_id", storeId);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
