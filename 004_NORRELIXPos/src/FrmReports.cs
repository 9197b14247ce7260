/*
 * Reports one store's sales over a chosen day range and rebuilds single receipts as plain text for
 * preview. Showing the form or pressing Refresh runs LoadData, which runs three queries in turn on
 * one connection: summary totals for the cards, per-tender sums, and the newest 200 receipts.
 * Picking a receipt leads to TryLoadReceiptByNumber, which tries exact and then partial
 * receipt-number matches. The matching sale's header row is then handed to BuildReceiptText, which
 * queries the items, tenders and web order number for it. The _isLoading flag is shared by the
 * load path and the button handlers so that a load cannot start twice and a preview cannot start
 * during a load.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    public class FrmReports : Form
    {
        /// <summary>
        /// Set only through SetLoadingState. It is true while LoadData is querying, and it blocks a
        /// second LoadData and keeps the preview button disabled.
        /// </summary>
        private bool _isLoading;

        /// <summary>
        /// Container created by InitializeComponent and disposed in Dispose.
        /// </summary>
        private IContainer components;
        private TableLayoutPanel mainLayout;
        private FlowLayoutPanel toolbarFlow;
        private Label lblFrom;
        private DateTimePicker dtFrom;
        private Label lblTo;
        private DateTimePicker dtTo;
        private Button btnRefresh;
        private Button btnPreviewReceipt;
        private TableLayoutPanel summaryLayout;
        private Panel pnlSalesCard;
        private Label lblSalesTotal;
        private Label lblSalesTitle;
        private Panel pnlTransactionsCard;
        private Label lblTxnCount;
        private Label lblTransactionsTitle;
        private Panel pnlCashCard;
        private Label lblCashTotal;
        private Label lblCashTitle;
        private Panel pnlCardCard;
        private Label lblCardTotal;
        private Label lblCardTitle;
        private SplitContainer splitReports;
        private GroupBox grpTenderTotals;
        private ListView lvTenderTotals;
        private ColumnHeader colTender;
        private ColumnHeader colTenderTotal;
        private GroupBox grpReceipts;
        private ListView lvReceipts;
        private ColumnHeader colReceipt;
        private ColumnHeader colReceiptTime;
        private ColumnHeader colCashier;
        private ColumnHeader colReceiptTotal;

        /// <summary>
        /// Both pickers start at today, so the first load covers today from midnight up to, but not
        /// including, the next midnight.
        /// </summary>
        public FrmReports()
        {
            InitializeComponent();
            dtFrom.Value = DateTime.Today;
            dtTo.Value = DateTime.Today;
        }

        /// <summary>
        /// Runs after the form is laid out, so the columns are sized from real client widths before
        /// the first load fills the lists.
        /// </summary>
        private void FrmReports_Shown(object sender, EventArgs e)
        {
            ResizeReportColumns();
            LoadData();
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            LoadData();
        }

        private void btnPreviewReceipt_Click(object sender, EventArgs e)
        {
            PreviewSelectedReceipt();
        }

        private void lvReceipts_DoubleClick(object sender, EventArgs e)
        {
            PreviewSelectedReceipt();
        }

        private void lvReceipts_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Preview needs a selected row and no load in progress; SetLoadingState applies the
            // same rule when a load ends.
            btnPreviewReceipt.Enabled = !_isLoading && lvReceipts.SelectedItems.Count > 0;
        }

        private void splitReports_SplitterMoved(object sender, SplitterEventArgs e)
        {
            ResizeReportColumns();
        }

        private void lvTenderTotals_Resize(object sender, EventArgs e)
        {
            ResizeTenderColumns();
        }

        private void lvReceipts_Resize(object sender, EventArgs e)
        {
            ResizeReceiptColumns();
        }

        /// <summary>
        /// Turns the two pickers into a half-open range [fromDate, toExclusive). Times are dropped
        /// and one day is added to To, so that every sale on the To day, up to 23:59:59.999, is
        /// included. For example, picking the same day D for both gives D 00:00 up to D+1 00:00.
        /// </summary>
        private bool TryGetDateRange(out DateTime fromDate, out DateTime toExclusive)
        {
            fromDate = dtFrom.Value.Date;
            DateTime toDate = dtTo.Value.Date;
            if (fromDate > toDate)
            {
                // An out parameter must be assigned on every path; this value is never used
                // because false is returned.
                toExclusive = DateTime.MinValue;
                MessageBox.Show("The From date cannot be later than the To date.", "Reports", MessageBoxButtons.OK, MessageBoxIcon.Information);
                dtFrom.Focus();
                return false;
            }

            toExclusive = toDate.AddDays(1);
            return true;
        }

        /// <summary>
        /// Locks the date inputs and Refresh during a load and frees them afterwards. It also
        /// re-checks whether preview is allowed, because a selection made before the load may still
        /// be present.
        /// </summary>
        private void SetLoadingState(bool isLoading)
        {
            _isLoading = isLoading;
            dtFrom.Enabled = !isLoading;
            dtTo.Enabled = !isLoading;
            btnRefresh.Enabled = !isLoading;
            btnRefresh.Text = isLoading ? "Loading..." : "Refresh";
            btnPreviewReceipt.Enabled = !isLoading && lvReceipts.SelectedItems.Count > 0;
            // UseWaitCursor covers the child controls and Cursor covers the form itself, so the
            // wait cursor shows wherever the mouse is.
            UseWaitCursor = isLoading;
            Cursor = isLoading ? Cursors.WaitCursor : Cursors.Default;
        }

        /// <summary>
        /// Clears earlier results before querying, so a failed load never leaves figures from the
        /// previous range on screen.
        /// </summary>
        private void ResetSummary()
        {
            lvTenderTotals.Items.Clear();
            lvReceipts.Items.Clear();
            lblSalesTotal.Text = "0.00";
            lblTxnCount.Text = "0";
            lblCashTotal.Text = "0.00";
            lblCardTotal.Text = "0.00";
        }

        /// <summary>
        /// Runs all queries on the UI thread, one after another, on a single connection. Each
        /// reader is closed by its using block before the next command runs, because a MySQL
        /// connection can have only one open reader at a time.
        /// </summary>
        private void LoadData()
        {
            // Re-entry guard: a Refresh click or a Shown event while a load is running is ignored
            // rather than queued.
            if (_isLoading)
            {
                return;
            }

            DateTime fromDate;
            DateTime toExclusive;
            if (!TryGetDateRange(out fromDate, out toExclusive))
            {
                return;
            }

            SetLoadingState(true);
            // Forces an immediate repaint so the disabled controls and the "Loading..." text
            // appear before the blocking queries start.
            Refresh();
            ResetSummary();

            try
            {
                using (MySqlConnection conn = PosDatabase.OpenConnection())
                {
                    long storeId = ResolveStoreId(conn);

                    // The WHERE clause limits rows to completed sales and returns; the CASE
                    // expressions then split them. Only completed sales are counted and summed as
                    // gross. Returns are summed with ABS, so they add up as a positive amount
                    // whatever sign each row was stored with.
                    using (MySqlCommand cmd = new MySqlCommand(@"
SELECT
    COUNT(CASE WHEN status = 'completed' THEN 1 END),
    COALESCE(SUM(CASE WHEN status = 'completed' THEN total ELSE 0 END), 0),
    COALESCE(SUM(CASE WHEN status = 'return' THEN ABS(total) ELSE 0 END), 0)
FROM sales
WHERE store_id=@sid
  AND created_at >= @from
  AND created_at < @to_exclusive
  AND status IN ('completed', 'return');", conn))
                    {
                        cmd.Parameters.AddWithValue("@sid", storeId);
                        cmd.Parameters.AddWithValue("@from", fromDate);
                        cmd.Parameters.AddWithValue("@to_exclusive", toExclusive);
                        using (MySqlDataReader rs = cmd.ExecuteReader())
                        {
                            if (rs.Read())
                            {
                                long txnCount = rs.IsDBNull(0) ? 0 : rs.GetInt64(0);
                                decimal sales = rs.IsDBNull(1) ? 0m : rs.GetDecimal(1);
                                // The variable named cashTotal holds the returns sum, and the card
                                // it feeds is titled "Returns / Refunds".
                                decimal cashTotal = rs.IsDBNull(2) ? 0m : rs.GetDecimal(2);
                                lblTxnCount.Text = txnCount.ToString();
                                lblSalesTotal.Text = sales.ToString("0.00");
                                lblCashTotal.Text = cashTotal.ToString("0.00");
                                // Net equals gross minus returns. For example, 1000.00 gross with
                                // 150.00 returned shows 850.00 on the "Net Sales" card.
                                lblCardTotal.Text = (sales - cashTotal).ToString("0.00");
                            }
                        }
                    }

                    // Sums every tender line of completed and return sales in the range, grouped
                    // by tender code. Lines whose tender row is missing are grouped under UNKNOWN,
                    // and amounts are added with the sign they were stored with.
                    using (MySqlCommand tcmd = new MySqlCommand(@"
SELECT COALESCE(t.code, 'UNKNOWN'), COALESCE(SUM(st.amount), 0)
FROM sale_tenders st
LEFT JOIN tenders t ON t.id = st.tender_id
LEFT JOIN sales s ON s.id = st.sale_id
WHERE s.store_id=@sid
  AND s.created_at >= @from
  AND s.created_at < @to_exclusive
  AND s.status IN ('completed', 'return')
GROUP BY COALESCE(t.code, 'UNKNOWN')
ORDER BY COALESCE(t.code, 'UNKNOWN');", conn))
                    {
                        tcmd.Parameters.AddWithValue("@sid", storeId);
                        tcmd.Parameters.AddWithValue("@from", fromDate);
                        tcmd.Parameters.AddWithValue("@to_exclusive", toExclusive);
                        using (MySqlDataReader rs = tcmd.ExecuteReader())
                        {
                            while (rs.Read())
                            {
                                // The COALESCE in the query already returns UNKNOWN for a null
                                // code; this check only guards the reader.
                                string code = rs.IsDBNull(0) ? "UNKNOWN" : rs.GetString(0);
                                decimal amount = rs.IsDBNull(1) ? 0m : rs.GetDecimal(1);
                                ListViewItem li = new ListViewItem(code);
                                li.SubItems.Add(amount.ToString("0.00"));
                                lvTenderTotals.Items.Add(li);
                            }
                        }
                    }

                    // Lists the newest 200 sales in the range. s.id breaks ties between sales with
                    // the same timestamp, so the order is stable. The cashier column falls back
                    // from display name to username to an empty string.
                    using (MySqlCommand rcmd = new MySqlCommand(@"
SELECT s.sale_no, s.created_at, COALESCE(u.display_name, u.username, ''), s.total
FROM sales s
LEFT JOIN users u ON u.id = s.cashier_id
WHERE s.store_id=@sid
  AND s.created_at >= @from
  AND s.created_at < @to_exclusive
  AND s.status IN ('completed', 'return')
ORDER BY s.created_at DESC, s.id DESC
LIMIT 200;", conn))
                    {
                        rcmd.Parameters.AddWithValue("@sid", storeId);
                        rcmd.Parameters.AddWithValue("@from", fromDate);
                        rcmd.Parameters.AddWithValue("@to_exclusive", toExclusive);
                        using (MySqlDataReader rs = rcmd.ExecuteReader())
                        {
                            while (rs.Read())
                            {
                                ListViewItem li = new ListViewItem(rs.IsDBNull(0) ? "" : rs.GetString(0));
                                li.SubItems.Add(rs.IsDBNull(1) ? "" : rs.GetDateTime(1).ToString("yyyy-MM-dd HH:mm"));
                                li.SubItems.Add(rs.IsDBNull(2) ? "" : rs.GetString(2));
                                li.SubItems.Add(rs.IsDBNull(3) ? "0.00" : rs.GetDecimal(3).ToString("0.00"));
                                // The receipt number is kept in Tag, and PreviewSelectedReceipt
                                // reads it from there first.
                                li.Tag = li.Text;
                                lvReceipts.Items.Add(li);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure ends the load with a warning. Rows and labels filled before the
                // failure stay on screen, and everything after it remains cleared by ResetSummary.
                MessageBox.Show("Load failed. " + ex.Message, "Reports", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs on success and on failure, so the controls are always unlocked. The columns
                // are sized again because the new rows may add or remove the vertical scroll bar.
                SetLoadingState(false);
                ResizeReportColumns();
            }
        }

        private void ResizeReportColumns()
        {
            ResizeTenderColumns();
            ResizeReceiptColumns();
        }

        private void ResizeTenderColumns()
        {
            if (lvTenderTotals.Columns.Count < 2)
            {
                return;
            }

            // The scroll-bar width and 6 px are always reserved, so the columns fit with or
            // without a vertical bar. For example, a client width of 274 with a 17 px bar leaves
            // 251. The total column gets 95 (38%, above its 90 minimum) and the tender column gets
            // 156.
            int available = lvTenderTotals.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 6;
            // The client width can be zero or tiny, for example while the form is minimised; the
            // existing widths are left alone then.
            if (available <= 0)
            {
                return;
            }

            int totalCol = Math.Max(90, (int)(available * 0.38));
            int tenderCol = Math.Max(110, available - totalCol);
            lvTenderTotals.Columns[0].Width = tenderCol;
            lvTenderTotals.Columns[1].Width = totalCol;
        }

        private void ResizeReceiptColumns()
        {
            if (lvReceipts.Columns.Count < 4)
            {
                return;
            }

            int available = lvReceipts.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 6;
            if (available <= 0)
            {
                return;
            }

            // Three columns get fixed shares and the cashier column gets the rest. For example,
            // with 595 available: receipt 154, time 148, total 107, cashier 186, which adds up to
            // 595. Because of the minimums, a narrow list can end up with columns wider than the
            // space available.
            int receiptCol = Math.Max(120, (int)(available * 0.26));
            int timeCol = Math.Max(125, (int)(available * 0.25));
            int totalCol = Math.Max(90, (int)(available * 0.18));
            int cashierCol = Math.Max(130, available - receiptCol - timeCol - totalCol);

            lvReceipts.Columns[0].Width = receiptCol;
            lvReceipts.Columns[1].Width = timeCol;
            lvReceipts.Columns[2].Width = cashierCol;
            lvReceipts.Columns[3].Width = totalCol;
        }

        private void PreviewSelectedReceipt()
        {
            if (lvReceipts.SelectedItems.Count == 0)
            {
                MessageBox.Show("Select a receipt first.", "Reports", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Tag holds the receipt number set by LoadData; Text is used when the Tag is not a
            // string.
            string receiptNo = lvReceipts.SelectedItems[0].Tag as string ?? lvReceipts.SelectedItems[0].Text;
            if (string.IsNullOrWhiteSpace(receiptNo))
            {
                MessageBox.Show("Selected row has no receipt number.", "Reports", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string receiptText;
            // A false result covers both "no matching sale" and any database error, so the user
            // sees "Receipt not found." in both cases.
            if (!TryLoadReceiptByNumber(receiptNo, out receiptText))
            {
                MessageBox.Show("Receipt not found.", "Reports", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The using block disposes the modal preview once it closes.
            using (FrmReceiptPreview preview = new FrmReceiptPreview(receiptText))
            {
                preview.ShowDialog(this);
            }
        }

        /// <summary>
        /// Builds up to two lookup keys: the trimmed number, and a compact form with spaces and
        /// colons removed and slashes turned into dashes. For example, "AB 12:30/1" gives
        /// "AB1230-1". Every key is tried as an exact match before any key is tried as a substring
        /// match, so an exact hit always wins over a partial one.
        /// </summary>
        private bool TryLoadReceiptByNumber(string receiptNo, out string receiptText)
        {
            receiptText = String.Empty;

            try
            {
                using (MySqlConnection conn = PosDatabase.OpenConnection())
                {
                    List<string> keys = new List<string>();
                    // A null input becomes an empty string, so the Replace chain below never runs
                    // on null.
                    string principal = (receiptNo ?? String.Empty).Trim();
                    if (!String.IsNullOrWhiteSpace(principal))
                    {
                        keys.Add(principal);
                    }

                    string compactKey = principal
                        .Replace(" ", "")
                        .Replace(":", "")
                        .Replace("/", "-");
                    // The compact key is added only when it differs from the original, so an
                    // unchanged number is not queried twice.
                    if (!String.IsNullOrWhiteSpace(compactKey) &&
                        !String.Equals(compactKey, principal, StringComparison.OrdinalIgnoreCase))
                    {
                        keys.Add(compactKey);
                    }

                    foreach (string key in keys)
                    {
                        if (TryLoadReceiptByQuery(conn, "s.sale_no = @sale_no", key, out receiptText))
                        {
                            return true;
                        }
                    }

                    // Substring fallback that wraps the key in % wildcards. Several sales may
                    // match; TryLoadReceiptByQuery then takes the one with the highest id.
                    foreach (string key in keys)
                    {
                        if (TryLoadReceiptByQuery(conn, "s.sale_no LIKE @sale_no", "%" + key + "%", out receiptText))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // Any exception, including a failed connection, is reported only as "not found".
                return false;
            }

            return false;
        }

        private bool TryLoadReceiptByQuery(MySqlConnection conn, string whereClause, string value, out string receiptText)
        {
            receiptText = string.Empty;
            using (MySqlCommand hcmd = new MySqlCommand(@"
SELECT s.id, s.sale_no, s.created_at, s.subtotal, s.discount_total, s.tax_total, s.total,
       st.code AS store_code, t.terminal_code,
       COALESCE(u.display_name, u.username, '') AS cashier,
       s.is_layby, s.layby_balance, s.layby_customer_name, s.layby_customer_phone
FROM sales s
LEFT JOIN stores st ON st.id = s.store_id
LEFT JOIN terminals t ON t.id = s.terminal_id
LEFT JOIN users u ON u.id = s.cashier_id
WHERE " + whereClause + @"
ORDER BY s.id DESC
LIMIT 1;", conn))
            {
                hcmd.Parameters.AddWithValue("@sale_no", value);
                using (MySqlDataReader rs = hcmd.ExecuteReader())
                {
                    if (!rs.Read())
                    {
                        return false;
                    }

                    long saleId = rs.GetInt64(0);
                    string saleNo = rs.IsDBNull(1) ? "" : rs.GetString(1);
                    DateTime createdAt = rs.IsDBNull(2) ? DateTime.MinValue : rs.GetDateTime(2);
                    decimal subtotal = rs.IsDBNull(3) ? 0m : rs.GetDecimal(3);
                    decimal discount = rs.IsDBNull(4) ? 0m : rs.GetDecimal(4);
                    decimal tax = rs.IsDBNull(5) ? 0m : rs.GetDecimal(5);
                    decimal total = rs.IsDBNull(6) ? 0m : rs.GetDecimal(6);
                    // When the store or terminal join finds no row, the codes from AppSession are
                    // used instead, so the header line is never blank.
                    string storeCode = rs.IsDBNull(7) ? AppSession.StoreCode : rs.GetString(7);
                    string terminalCode = rs.IsDBNull(8) ? AppSession.PosCode : rs.GetString(8);
                    string cashierName = rs.IsDBNull(9) ? "" : rs.GetString(9);
                    // Only a stored value of 1 marks a lay-by; null, or any other value, prints as
                    // a normal sale.
                    bool isLayBy = !rs.IsDBNull(10) && rs.GetInt32(10) == 1;
                    decimal laybyBalance = rs.IsDBNull(11) ? 0m : rs.GetDecimal(11);
                    string laybyCustomerName = rs.IsDBNull(12) ? "" : rs.GetString(12);
                    string laybyCustomerPhone = rs.IsDBNull(13) ? "" : rs.GetString(13);
                    // This reader has to be closed here because BuildReceiptText runs more
                    // commands on the same connection, which allows only one open reader.
                    rs.Close();

                    receiptText = BuildReceiptText(conn, saleId, saleNo, createdAt, storeCode, terminalCode, cashierName,
                        subtotal, discount, tax, total, isLayBy, laybyBalance, laybyCustomerName, laybyCustomerPhone);
                    return true;
                }
            }
        }

        /// <summary>
        /// Builds the receipt text in this order: store header, sale details, item lines, totals,
        /// tenders, an optional web order number and a footer, with 32-dash rules between sections.
        /// All money values are printed with two decimals.
        /// </summary>
        private string BuildReceiptText(
            MySqlConnection conn, long saleId, string saleNo, DateTime createdAt, string storeCode, string terminalCode, string cashierName,
            decimal subtotal, decimal discount, decimal tax, decimal total, bool isLayBy, decimal laybyBalance,
            string laybyCustomerName, string laybyCustomerPhone)
        {
            StringBuilder sb = new StringBuilder();
            // Uses the session store name for the title when it is set, and otherwise the sale's
            // store code. If both are blank, the title line is skipped.
            string storeHeader = string.IsNullOrWhiteSpace(AppSession.StoreName) ? storeCode : AppSession.StoreName;
            if (!string.IsNullOrWhiteSpace(storeHeader))
            {
                sb.AppendLine(storeHeader);
            }
            sb.AppendLine("Store: " + storeCode + "  POS: " + terminalCode);
            if (!string.IsNullOrWhiteSpace(AppSession.StoreAddress))
            {
                sb.AppendLine(AppSession.StoreAddress);
            }
            if (!string.IsNullOrWhiteSpace(AppSession.StorePhone))
            {
                sb.AppendLine("Tel: " + AppSession.StorePhone);
            }
            if (!string.IsNullOrWhiteSpace(AppSession.StoreEmail))
            {
                sb.AppendLine(AppSession.StoreEmail);
            }
            if (!string.IsNullOrWhiteSpace(AppSession.StoreVatNumber))
            {
                sb.AppendLine("VAT: " + AppSession.StoreVatNumber);
            }
            if (!string.IsNullOrWhiteSpace(AppSession.StoreRegistrationNumber))
            {
                sb.AppendLine("Reg: " + AppSession.StoreRegistrationNumber);
            }
            sb.AppendLine("Cashier: " + cashierName);
            sb.AppendLine(string.Format("Date: {0:yyyy-MM-dd HH:mm}", createdAt));
            sb.AppendLine("Receipt: " + saleNo);
            if (isLayBy)
            {
                sb.AppendLine("LAY-BY");
                if (!string.IsNullOrWhiteSpace(laybyCustomerName))
                {
                    sb.AppendLine("Customer: " + laybyCustomerName);
                }
                if (!string.IsNullOrWhiteSpace(laybyCustomerPhone))
                {
                    sb.AppendLine("Phone: " + laybyCustomerPhone);
                }
            }
            sb.AppendLine(new string('-', 32));

            using (MySqlCommand cmd = new MySqlCommand(@"
SELECT description, qty, unit_price, line_total
FROM sale_items
WHERE sale_id = @sale_id
ORDER BY id;", conn))
            {
                cmd.Parameters.AddWithValue("@sale_id", saleId);
                using (MySqlDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read())
                    {
                        string desc = rs.IsDBNull(0) ? "" : rs.GetString(0);
                        decimal qty = rs.IsDBNull(1) ? 0m : rs.GetDecimal(1);
                        decimal unitPrice = rs.IsDBNull(2) ? 0m : rs.GetDecimal(2);
                        decimal lineTotal = rs.IsDBNull(3) ? 0m : rs.GetDecimal(3);
                        sb.AppendLine(desc);
                        // Quantity uses "0.##", so whole quantities print without decimals. For
                        // example, 2 at 12.50 prints "2 x 12.50   25.00", and 1.5 prints as "1.5".
                        sb.AppendLine(string.Format("{0:0.##} x {1:0.00}   {2:0.00}", qty, unitPrice, lineTotal));
                    }
                }
            }

            sb.AppendLine(new string('-', 32));
            sb.AppendLine(string.Format("Subtotal: {0:0.00}", subtotal));
            // The discount line appears only when the discount is above zero; zero and negative
            // values are not printed.
            if (discount > 0m)
            {
                sb.AppendLine(string.Format("Discount: {0:0.00}", discount));
            }
            sb.AppendLine(string.Format("VAT: {0:0.00}", tax));
            sb.AppendLine(string.Format("Total: {0:0.00}", total));

            // This uses an inner join, so tender lines without a matching tender row are left off
            // the receipt. Tendered falls back to the amount, and change defaults to zero.
            using (MySqlCommand cmd = new MySqlCommand(@"
SELECT t.code,
       st.amount,
       COALESCE(st.tendered_amount, st.amount),
       COALESCE(st.change_amount, 0)
FROM sale_tenders st
JOIN tenders t ON t.id = st.tender_id
WHERE st.sale_id = @sale_id;", conn))
            {
                cmd.Parameters.AddWithValue("@sale_id", saleId);
                using (MySqlDataReader rs = cmd.ExecuteReader())
                {
                    decimal paidForInvoice = 0m;
                    decimal totalChange = 0m;
                    while (rs.Read())
                    {
                        string code = rs.IsDBNull(0) ? "" : rs.GetString(0);
                        decimal amount = rs.IsDBNull(1) ? 0m : rs.GetDecimal(1);
                        decimal tendered = rs.IsDBNull(2) ? amount : rs.GetDecimal(2);
                        // Change is added before the lay-by check below, so change stored on LAYBY
                        // lines is counted too. It is printed only for sales that are not lay-bys.
                        totalChange += rs.IsDBNull(3) ? 0m : rs.GetDecimal(3);

                        // On a lay-by, LAYBY tender lines are not printed; their amounts are
                        // summed into "Paid" instead. For example, LAYBY 200 plus CASH 100 prints
                        // "Tender: CASH 100.00" followed by "Paid: 200.00".
                        if (isLayBy && string.Equals(code, "LAYBY", StringComparison.OrdinalIgnoreCase))
                        {
                            paidForInvoice += amount;
                            continue;
                        }

                        // Prints the tendered amount rather than the applied amount, so a 200.00
                        // cash note on a 180.00 sale shows 200.00.
                        sb.AppendLine(string.Format("Tender: {0} {1:0.00}", code, tendered));
                    }

                    // Lay-bys show Paid and the stored balance in place of Change.
                    if (isLayBy)
                    {
                        sb.AppendLine(string.Format("Paid: {0:0.00}", paidForInvoice));
                        sb.AppendLine(string.Format("Balance: {0:0.00}", laybyBalance));
                    }
                    else if (totalChange > 0m)
                    {
                        sb.AppendLine(string.Format("Change: {0:0.00}", totalChange));
                    }
                }
            }

            // The order line is added only when a web order row is linked to this sale.
            string orderNo = TryGetWebOrderNumber(conn, saleId);
            if (!string.IsNullOrWhiteSpace(orderNo))
            {
                sb.AppendLine("Order No: " + orderNo);
            }

            sb.AppendLine(new string('-', 32));
            sb.AppendLine("Thank you");
            sb.AppendLine("PrinoRia powered by Caldavel");

            return sb.ToString();
        }

        /// <summary>
        /// Returns the order number from the newest web order linked to the sale, or an empty
        /// string when there is none or its value is null.
        /// </summary>
        private string TryGetWebOrderNumber(MySqlConnection conn, long saleId)
        {
            using (MySqlCommand cmd = new MySqlCommand(@"
SELECT order_no
FROM web_orders
WHERE sale_id = @sale_id
ORDER BY id DESC
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@sale_id", saleId);
                object v = cmd.ExecuteScalar();
                if (v == null || v == DBNull.Value)
                {
                    return string.Empty;
                }

                return Convert.ToString(v);
            }
        }

        /// <summary>
        /// The store id comes from PosSchema.ResolveStoreIdOrFirst for the session's store code.
        /// All three report queries in LoadData filter on it.
        /// </summary>
        private long ResolveStoreId(MySqlConnection conn)
        {
            return PosSchema.ResolveStoreIdOrFirst(conn, AppSession.StoreCode);
        }

        /// <summary>
        /// Disposes the designer container as well as the form's own resources.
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
        /// Builds the layout: a toolbar row, a summary row fixed at 104 px holding four equal
        /// cards, and a split area holding the tender and receipt lists. It also attaches every
        /// event handler, so renaming a handler requires changing its hookup here.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            mainLayout = new TableLayoutPanel();
            toolbarFlow = new FlowLayoutPanel();
            lblFrom = new Label();
            dtFrom = new DateTimePicker();
            lblTo = new Label();
            dtTo = new DateTimePicker();
            btnRefresh = new Button();
            btnPreviewReceipt = new Button();
            summaryLayout = new TableLayoutPanel();
            pnlSalesCard = new Panel();
            lblSalesTotal = new Label();
            lblSalesTitle = new Label();
            pnlTransactionsCard = new Panel();
            lblTxnCount = new Label();
            lblTransactionsTitle = new Label();
            pnlCashCard = new Panel();
            lblCashTotal = new Label();
            lblCashTitle = new Label();
            pnlCardCard = new Panel();
            lblCardTotal = new Label();
            lblCardTitle = new Label();
            splitReports = new SplitContainer();
            grpTenderTotals = new GroupBox();
            lvTenderTotals = new ListView();
            colTender = new ColumnHeader();
            colTenderTotal = new ColumnHeader();
            grpReceipts = new GroupBox();
            lvReceipts = new ListView();
            colReceipt = new ColumnHeader();
            colReceiptTime = new ColumnHeader();
            colCashier = new ColumnHeader();
            colReceiptTotal = new ColumnHeader();
            mainLayout.SuspendLayout();
            toolbarFlow.SuspendLayout();
            summaryLayout.SuspendLayout();
            pnlSalesCard.SuspendLayout();
            pnlTransactionsCard.SuspendLayout();
            pnlCashCard.SuspendLayout();
            pnlCardCard.SuspendLayout();
            ((ISupportInitialize)splitReports).BeginInit();
            splitReports.Panel1.SuspendLayout();
            splitReports.Panel2.SuspendLayout();
            splitReports.SuspendLayout();
            grpTenderTotals.SuspendLayout();
            grpReceipts.SuspendLayout();
            SuspendLayout();

            // mainLayout
            mainLayout.ColumnCount = 1;
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            mainLayout.Controls.Add(toolbarFlow, 0, 0);
            mainLayout.Controls.Add(summaryLayout, 0, 1);
            mainLayout.Controls.Add(splitReports, 0, 2);
            mainLayout.Dock = DockStyle.Fill;
            mainLayout.Location = new Point(0, 0);
            mainLayout.Margin = new Padding(0);
            mainLayout.Name = "mainLayout";
            mainLayout.Padding = new Padding(10);
            mainLayout.RowCount = 3;
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 104f));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            mainLayout.Size = new Size(950, 620);
            mainLayout.TabIndex = 0;

            // toolbarFlow
            toolbarFlow.AutoSize = true;
            toolbarFlow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            toolbarFlow.BackColor = Color.White;
            toolbarFlow.Controls.Add(lblFrom);
            toolbarFlow.Controls.Add(dtFrom);
            toolbarFlow.Controls.Add(lblTo);
            toolbarFlow.Controls.Add(dtTo);
            toolbarFlow.Controls.Add(btnRefresh);
            toolbarFlow.Controls.Add(btnPreviewReceipt);
            toolbarFlow.Dock = DockStyle.Fill;
            toolbarFlow.Location = new Point(10, 10);
            toolbarFlow.Margin = new Padding(0, 0, 0, 8);
            toolbarFlow.Name = "toolbarFlow";
            toolbarFlow.Padding = new Padding(8, 7, 8, 7);
            toolbarFlow.Size = new Size(930, 44);
            toolbarFlow.TabIndex = 0;
            toolbarFlow.WrapContents = true;

            // lblFrom
            lblFrom.AutoSize = true;
            lblFrom.Location = new Point(8, 14);
            lblFrom.Margin = new Padding(0, 7, 6, 0);
            lblFrom.Name = "lblFrom";
            lblFrom.Size = new Size(35, 15);
            lblFrom.TabIndex = 0;
            lblFrom.Text = "From";

            // dtFrom
            dtFrom.Format = DateTimePickerFormat.Short;
            dtFrom.Location = new Point(49, 10);
            dtFrom.Margin = new Padding(0, 3, 12, 3);
            dtFrom.Name = "dtFrom";
            dtFrom.Size = new Size(130, 23);
            dtFrom.TabIndex = 1;

            // lblTo
            lblTo.AutoSize = true;
            lblTo.Location = new Point(191, 14);
            lblTo.Margin = new Padding(0, 7, 6, 0);
            lblTo.Name = "lblTo";
            lblTo.Size = new Size(19, 15);
            lblTo.TabIndex = 2;
            lblTo.Text = "To";

            // dtTo
            dtTo.Format = DateTimePickerFormat.Short;
            dtTo.Location = new Point(216, 10);
            dtTo.Margin = new Padding(0, 3, 12, 3);
            dtTo.Name = "dtTo";
            dtTo.Size = new Size(130, 23);
            dtTo.TabIndex = 3;

            // btnRefresh
            btnRefresh.Location = new Point(358, 7);
            btnRefresh.Margin = new Padding(0, 0, 8, 0);
            btnRefresh.Name = "btnRefresh";
            btnRefresh.Size = new Size(104, 30);
            btnRefresh.TabIndex = 4;
            btnRefresh.Text = "Refresh";
            btnRefresh.UseVisualStyleBackColor = true;
            btnRefresh.Click += new EventHandler(btnRefresh_Click);

            // btnPreviewReceipt
            btnPreviewReceipt.Enabled = false;
            btnPreviewReceipt.Location = new Point(470, 7);
            btnPreviewReceipt.Margin = new Padding(0);
            btnPreviewReceipt.Name = "btnPreviewReceipt";
            btnPreviewReceipt.Size = new Size(132, 30);
            btnPreviewReceipt.TabIndex = 5;
            btnPreviewReceipt.Text = "Preview Receipt";
            btnPreviewReceipt.UseVisualStyleBackColor = true;
            btnPreviewReceipt.Click += new EventHandler(btnPreviewReceipt_Click);

            // summaryLayout
            summaryLayout.BackColor = Color.WhiteSmoke;
            summaryLayout.ColumnCount = 4;
            summaryLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            summaryLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            summaryLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            summaryLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            summaryLayout.Controls.Add(pnlSalesCard, 0, 0);
            summaryLayout.Controls.Add(pnlTransactionsCard, 1, 0);
            summaryLayout.Controls.Add(pnlCashCard, 2, 0);
            summaryLayout.Controls.Add(pnlCardCard, 3, 0);
            summaryLayout.Dock = DockStyle.Fill;
            summaryLayout.Location = new Point(10, 62);
            summaryLayout.Margin = new Padding(0, 0, 0, 8);
            summaryLayout.Name = "summaryLayout";
            summaryLayout.Padding = new Padding(0, 0, 0, 4);
            summaryLayout.RowCount = 1;
            summaryLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            summaryLayout.Size = new Size(930, 96);
            summaryLayout.TabIndex = 1;

            // pnlSalesCard
            pnlSalesCard.BackColor = Color.White;
            pnlSalesCard.BorderStyle = BorderStyle.FixedSingle;
            pnlSalesCard.Controls.Add(lblSalesTotal);
            pnlSalesCard.Controls.Add(lblSalesTitle);
            pnlSalesCard.Dock = DockStyle.Fill;
            pnlSalesCard.Location = new Point(6, 6);
            pnlSalesCard.Margin = new Padding(6);
            pnlSalesCard.Name = "pnlSalesCard";
            pnlSalesCard.Padding = new Padding(4);
            pnlSalesCard.Size = new Size(220, 80);
            pnlSalesCard.TabIndex = 0;

            // lblSalesTotal
            lblSalesTotal.AutoEllipsis = true;
            lblSalesTotal.Dock = DockStyle.Fill;
            lblSalesTotal.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            lblSalesTotal.Location = new Point(4, 30);
            lblSalesTotal.Name = "lblSalesTotal";
            lblSalesTotal.Size = new Size(210, 44);
            lblSalesTotal.TabIndex = 1;
            lblSalesTotal.Text = "0.00";
            lblSalesTotal.TextAlign = ContentAlignment.MiddleCenter;

            // lblSalesTitle
            lblSalesTitle.Dock = DockStyle.Top;
            lblSalesTitle.Location = new Point(4, 4);
            lblSalesTitle.Name = "lblSalesTitle";
            lblSalesTitle.Size = new Size(210, 26);
            lblSalesTitle.TabIndex = 0;
            lblSalesTitle.Text = "Gross Sales";
            lblSalesTitle.TextAlign = ContentAlignment.MiddleCenter;

            // pnlTransactionsCard
            pnlTransactionsCard.BackColor = Color.White;
            pnlTransactionsCard.BorderStyle = BorderStyle.FixedSingle;
            pnlTransactionsCard.Controls.Add(lblTxnCount);
            pnlTransactionsCard.Controls.Add(lblTransactionsTitle);
            pnlTransactionsCard.Dock = DockStyle.Fill;
            pnlTransactionsCard.Location = new Point(238, 6);
            pnlTransactionsCard.Margin = new Padding(6);
            pnlTransactionsCard.Name = "pnlTransactionsCard";
            pnlTransactionsCard.Padding = new Padding(4);
            pnlTransactionsCard.Size = new Size(220, 80);
            pnlTransactionsCard.TabIndex = 1;

            // lblTxnCount
            lblTxnCount.AutoEllipsis = true;
            lblTxnCount.Dock = DockStyle.Fill;
            lblTxnCount.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            lblTxnCount.Location = new Point(4, 30);
            lblTxnCount.Name = "lblTxnCount";
            lblTxnCount.Size = new Size(210, 44);
            lblTxnCount.TabIndex = 1;
            lblTxnCount.Text = "0";
            lblTxnCount.TextAlign = ContentAlignment.MiddleCenter;

            // lblTransactionsTitle
            lblTransactionsTitle.Dock = DockStyle.Top;
            lblTransactionsTitle.Location = new Point(4, 4);
            lblTransactionsTitle.Name = "lblTransactionsTitle";
            lblTransactionsTitle.Size = new Size(210, 26);
            lblTransactionsTitle.TabIndex = 0;
            lblTransactionsTitle.Text = "Transactions";
            lblTransactionsTitle.TextAlign = ContentAlignment.MiddleCenter;

            // pnlCashCard
            pnlCashCard.BackColor = Color.White;
            pnlCashCard.BorderStyle = BorderStyle.FixedSingle;
            pnlCashCard.Controls.Add(lblCashTotal);
            pnlCashCard.Controls.Add(lblCashTitle);
            pnlCashCard.Dock = DockStyle.Fill;
            pnlCashCard.Location = new Point(470, 6);
            pnlCashCard.Margin = new Padding(6);
            pnlCashCard.Name = "pnlCashCard";
            pnlCashCard.Padding = new Padding(4);
            pnlCashCard.Size = new Size(220, 80);
            pnlCashCard.TabIndex = 2;

            // lblCashTotal
            lblCashTotal.AutoEllipsis = true;
            lblCashTotal.Dock = DockStyle.Fill;
            lblCashTotal.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            lblCashTotal.Location = new Point(4, 30);
            lblCashTotal.Name = "lblCashTotal";
            lblCashTotal.Size = new Size(210, 44);
            lblCashTotal.TabIndex = 1;
            lblCashTotal.Text = "0.00";
            lblCashTotal.TextAlign = ContentAlignment.MiddleCenter;

            // lblCashTitle
            lblCashTitle.Dock = DockStyle.Top;
            lblCashTitle.Location = new Point(4, 4);
            lblCashTitle.Name = "lblCashTitle";
            lblCashTitle.Size = new Size(210, 26);
            lblCashTitle.TabIndex = 0;
            lblCashTitle.Text = "Returns / Refunds";
            lblCashTitle.TextAlign = ContentAlignment.MiddleCenter;

            // pnlCardCard
            pnlCardCard.BackColor = Color.White;
            pnlCardCard.BorderStyle = BorderStyle.FixedSingle;
            pnlCardCard.Controls.Add(lblCardTotal);
            pnlCardCard.Controls.Add(lblCardTitle);
            pnlCardCard.Dock = DockStyle.Fill;
            pnlCardCard.Location = new Point(702, 6);
            pnlCardCard.Margin = new Padding(6);
            pnlCardCard.Name = "pnlCardCard";
            pnlCardCard.Padding = new Padding(4);
            pnlCardCard.Size = new Size(222, 80);
            pnlCardCard.TabIndex = 3;

            // lblCardTotal
            lblCardTotal.AutoEllipsis = true;
            lblCardTotal.Dock = DockStyle.Fill;
            lblCardTotal.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            lblCardTotal.Location = new Point(4, 30);
            lblCardTotal.Name = "lblCardTotal";
            lblCardTotal.Size = new Size(212, 44);
            lblCardTotal.TabIndex = 1;
            lblCardTotal.Text = "0.00";
            lblCardTotal.TextAlign = ContentAlignment.MiddleCenter;

            // lblCardTitle
            lblCardTitle.Dock = DockStyle.Top;
            lblCardTitle.Location = new Point(4, 4);
            lblCardTitle.Name = "lblCardTitle";
            lblCardTitle.Size = new Size(212, 26);
            lblCardTitle.TabIndex = 0;
            lblCardTitle.Text = "Net Sales";
            lblCardTitle.TextAlign = ContentAlignment.MiddleCenter;

            // splitReports
            splitReports.Dock = DockStyle.Fill;
            splitReports.Location = new Point(10, 166);
            splitReports.Margin = new Padding(0);
            splitReports.Name = "splitReports";
            splitReports.Panel1.Controls.Add(grpTenderTotals);
            splitReports.Panel1MinSize = 220;
            splitReports.Panel2.Controls.Add(grpReceipts);
            splitReports.Panel2MinSize = 420;
            splitReports.Size = new Size(930, 444);
            splitReports.SplitterDistance = 290;
            splitReports.SplitterWidth = 6;
            splitReports.TabIndex = 2;
            splitReports.SplitterMoved += new SplitterEventHandler(splitReports_SplitterMoved);

            // grpTenderTotals
            grpTenderTotals.Controls.Add(lvTenderTotals);
            grpTenderTotals.Dock = DockStyle.Fill;
            grpTenderTotals.Location = new Point(0, 0);
            grpTenderTotals.Name = "grpTenderTotals";
            grpTenderTotals.Padding = new Padding(8);
            grpTenderTotals.Size = new Size(290, 444);
            grpTenderTotals.TabIndex = 0;
            grpTenderTotals.TabStop = false;
            grpTenderTotals.Text = "Tender Totals";

            // lvTenderTotals
            lvTenderTotals.Columns.AddRange(new ColumnHeader[] { colTender, colTenderTotal });
            lvTenderTotals.Dock = DockStyle.Fill;
            lvTenderTotals.FullRowSelect = true;
            lvTenderTotals.GridLines = true;
            lvTenderTotals.HideSelection = false;
            lvTenderTotals.Location = new Point(8, 24);
            lvTenderTotals.MultiSelect = false;
            lvTenderTotals.Name = "lvTenderTotals";
            lvTenderTotals.Size = new Size(274, 412);
            lvTenderTotals.TabIndex = 0;
            lvTenderTotals.UseCompatibleStateImageBehavior = false;
            lvTenderTotals.View = View.Details;
            lvTenderTotals.Resize += new EventHandler(lvTenderTotals_Resize);

            // colTender
            colTender.Text = "Tender";
            colTender.Width = 140;

            // colTenderTotal
            colTenderTotal.Text = "Total";
            colTenderTotal.TextAlign = HorizontalAlignment.Right;
            colTenderTotal.Width = 120;

            // grpReceipts
            grpReceipts.Controls.Add(lvReceipts);
            grpReceipts.Dock = DockStyle.Fill;
            grpReceipts.Location = new Point(0, 0);
            grpReceipts.Name = "grpReceipts";
            grpReceipts.Padding = new Padding(8);
            grpReceipts.Size = new Size(634, 444);
            grpReceipts.TabIndex = 0;
            grpReceipts.TabStop = false;
            grpReceipts.Text = "Receipts (latest 200)";

            // lvReceipts
            lvReceipts.Columns.AddRange(new ColumnHeader[] { colReceipt, colReceiptTime, colCashier, colReceiptTotal });
            lvReceipts.Dock = DockStyle.Fill;
            lvReceipts.FullRowSelect = true;
            lvReceipts.GridLines = true;
            lvReceipts.HideSelection = false;
            lvReceipts.Location = new Point(8, 24);
            lvReceipts.MultiSelect = false;
            lvReceipts.Name = "lvReceipts";
            lvReceipts.Size = new Size(618, 412);
            lvReceipts.TabIndex = 0;
            lvReceipts.UseCompatibleStateImageBehavior = false;
            lvReceipts.View = View.Details;
            lvReceipts.SelectedIndexChanged += new EventHandler(lvReceipts_SelectedIndexChanged);
            lvReceipts.DoubleClick += new EventHandler(lvReceipts_DoubleClick);
            lvReceipts.Resize += new EventHandler(lvReceipts_Resize);

            // colReceipt
            colReceipt.Text = "Receipt";
            colReceipt.Width = 150;

            // colReceiptTime
            colReceiptTime.Text = "Time";
            colReceiptTime.Width = 140;

            // colCashier
            colCashier.Text = "Cashier";
            colCashier.Width = 160;

            // colReceiptTotal
            colReceiptTotal.Text = "Total";
            colReceiptTotal.TextAlign = HorizontalAlignment.Right;
            colReceiptTotal.Width = 100;

            // FrmReports
            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(950, 620);
            Controls.Add(mainLayout);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            MinimumSize = new Size(820, 540);
            Name = "FrmReports";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Reports";
            Shown += new EventHandler(FrmReports_Shown);
            mainLayout.ResumeLayout(false);
            mainLayout.PerformLayout();
            toolbarFlow.ResumeLayout(false);
            toolbarFlow.PerformLayout();
            summaryLayout.ResumeLayout(false);
            pnlSalesCard.ResumeLayout(false);
            pnlTransactionsCard.ResumeLayout(false);
            pnlCashCard.ResumeLayout(false);
            pnlCardCard.ResumeLayout(false);
            splitReports.Panel1.ResumeLayout(false);
            splitReports.Panel2.ResumeLayout(false);
            ((ISupportInitialize)splitReports).EndInit();
            splitReports.ResumeLayout(false);
            grpTenderTotals.ResumeLayout(false);
            grpReceipts.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
