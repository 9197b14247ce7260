/*
 * The window loads one account's statement for a date range through DbHelper and lists one row per
 * transaction. Each row's Tag keeps its AccountStatementLine, and the selection handler, the
 * receipt preview and the invoice preview all read that object back. LoadItems is the only method
 * that sets _document, and PrintStatement depends on it, while ExportCsv reads the visible rows
 * instead. Each receipt or invoice preview opens its own connection and queries by the selected
 * line's SaleId. The data classes at the end carry statement and invoice contents from DbHelper to
 * the preview forms.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Builds its whole layout in code in the constructor and loads the default range before the
    /// form is first shown.
    /// </summary>
    internal class FrmAccountStatement : Form
    {
        /// <summary>
        /// Fixed at construction and passed to every query, including the invoice lookup, so an
        /// invoice is always looked up against this account.
        /// </summary>
        private readonly long _accountId;
        /// <summary>
        /// Null until a load succeeds; PrintStatement checks for this and otherwise prints whatever
        /// was last loaded.
        /// </summary>
        private AccountStatementDocument _document;
        private readonly Label lblAccount = new Label();
        private readonly Label lblBalance = new Label();
        private readonly DateTimePicker dtFrom = new DateTimePicker();
        private readonly DateTimePicker dtTo = new DateTimePicker();
        private readonly ListView lvItems = new ListView();
        private readonly Button btnRefresh = new Button();
        private readonly Button btnPrint = new Button();
        private readonly Button btnInvoice = new Button();
        private readonly Button btnExport = new Button();
        private readonly Button btnClose = new Button();
        public FrmAccountStatement(long accountId)
        {
            _accountId = accountId;
            // MinimumSize keeps the layout usable, and Dpi scaling lets the fixed pixel sizes
            // below grow on high-DPI displays.
            Text = "Account Statement"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true; MinimizeBox = true; AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(860, 560); MinimumSize = new Size(680, 460);
            // Three rows: the header sizes to its content, the list takes all remaining height,
            // and the button bar sizes to its buttons.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(10), Margin = new Padding(0) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 3, Margin = new Padding(0,0,0,10), Padding = new Padding(0) };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            lblAccount.Dock = DockStyle.Top; lblAccount.AutoSize = false; lblAccount.Height = 24; lblAccount.AutoEllipsis = true; lblAccount.TextAlign = ContentAlignment.MiddleLeft; lblAccount.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold); lblAccount.Margin = new Padding(0,0,0,2);
            lblBalance.Dock = DockStyle.Top; lblBalance.AutoSize = false; lblBalance.Height = 24; lblBalance.AutoEllipsis = true; lblBalance.TextAlign = ContentAlignment.MiddleLeft; lblBalance.Margin = new Padding(0);
            // The default range runs from the first day of the current month to today.
            dtFrom.Format = DateTimePickerFormat.Short; dtFrom.Width = 125; dtFrom.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            dtTo.Format = DateTimePickerFormat.Short; dtTo.Width = 125; dtTo.Value = DateTime.Today;
            btnRefresh.Text = "Refresh"; btnRefresh.Size = new Size(95, 32); btnRefresh.Margin = new Padding(10,0,0,0); btnRefresh.Click += delegate { LoadItems(); };
            var date = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Margin = new Padding(0,8,0,0) };
            date.Controls.Add(new Label { Text = "From", AutoSize = true, Margin = new Padding(0,8,6,0) }); date.Controls.Add(dtFrom); date.Controls.Add(new Label { Text = "To", AutoSize = true, Margin = new Padding(12,8,6,0) }); date.Controls.Add(dtTo); date.Controls.Add(btnRefresh);
            top.Controls.Add(lblAccount, 0, 0); top.Controls.Add(lblBalance, 0, 1); top.Controls.Add(date, 0, 2);
            lvItems.Dock = DockStyle.Fill; lvItems.Margin = new Padding(0); lvItems.View = View.Details; lvItems.FullRowSelect = true; lvItems.GridLines = true; lvItems.HideSelection = false; lvItems.MultiSelect = false;
            lvItems.Columns.Add("Date", 160); lvItems.Columns.Add("Description", 120); lvItems.Columns.Add("Amount", 110, HorizontalAlignment.Right); lvItems.Columns.Add("Running Balance", 135, HorizontalAlignment.Right); lvItems.Columns.Add("Receipt", 180);
            lvItems.DoubleClick += delegate { PreviewReceipt(); };
            // Enables the invoice button under the same test PreviewInvoice applies, a SaleId plus
            // a "charge" type compared case-insensitively, so an enabled button always passes that
            // check.
            lvItems.SelectedIndexChanged += delegate { var item = lvItems.SelectedItems.Count == 0 ? null : lvItems.SelectedItems[0].Tag as AccountStatementLine; btnInvoice.Enabled = item != null && item.SaleId.HasValue && string.Equals(item.Type, "charge", StringComparison.OrdinalIgnoreCase); };
            // Gives the first four columns fixed widths and hands the rest to the Receipt column.
            // At 979 px available (not compact) Receipt gets 979-160-120-110-135 = 454. At 500 px
            // (compact) the remainder is 60, which is raised to 150, so the columns overflow the
            // list width.
            Action resizeColumns = delegate
            {
                if (lvItems.Columns.Count < 5) return;
                // The scrollbar width is always reserved, whether or not a vertical scrollbar is
                // showing, and 4 more pixels are kept as margin.
                var available = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                // Skips sizing when the list has no usable width, as while minimized, so no column
                // is given a nonsense width.
                if (available <= 0) return;
                var compact = available < 720;
                var dateWidth = compact ? 135 : 160;
                var description = compact ? 100 : 120;
                var amount = compact ? 90 : 110;
                var balance = compact ? 115 : 135;
                var receipt = Math.Max(150, available - dateWidth - description - amount - balance);
                lvItems.Columns[0].Width = dateWidth;
                lvItems.Columns[1].Width = description;
                lvItems.Columns[2].Width = amount;
                lvItems.Columns[3].Width = balance;
                lvItems.Columns[4].Width = receipt;
            };
            // Keeps the Receipt column filling the width as the window is resized.
            lvItems.Resize += delegate { resizeColumns(); };
            btnExport.Text = "Export CSV"; btnExport.Size = new Size(110, 36); btnExport.Margin = new Padding(8,0,0,0); btnExport.Font = new Font("Segoe UI", 9F, FontStyle.Bold); btnExport.Click += delegate { ExportCsv(); };
            btnPrint.Text = "Print Statement"; btnPrint.Size = new Size(125, 36); btnPrint.Margin = new Padding(8,0,0,0); btnPrint.Font = new Font("Segoe UI", 9F, FontStyle.Bold); btnPrint.Click += delegate { PrintStatement(); };
            btnInvoice.Text = "View Invoice"; btnInvoice.Size = new Size(115, 36); btnInvoice.Margin = new Padding(8,0,0,0); btnInvoice.Enabled = false; btnInvoice.Click += delegate { PreviewInvoice(); };
            btnClose.Text = "Close"; btnClose.Size = new Size(100, 36); btnClose.Margin = new Padding(8,0,0,0); btnClose.DialogResult = DialogResult.Cancel; btnClose.Click += delegate { Close(); };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0,10,0,0) };
            // With RightToLeft flow the first control added sits furthest right, so Close ends up
            // at the right edge and Invoice at the left.
            actions.Controls.Add(btnClose); actions.Controls.Add(btnExport); actions.Controls.Add(btnPrint); actions.Controls.Add(btnInvoice);
            root.Controls.Add(top, 0, 0); root.Controls.Add(lvItems, 0, 1); root.Controls.Add(actions, 0, 2); Controls.Add(root); CancelButton = btnClose;
            // Sizes the columns once for the starting size before the first load.
            resizeColumns();
            // Runs the database query inside the constructor; if it fails, a message box appears
            // and the form still opens empty.
            LoadItems();
        }
        private void LoadItems()
        {
            // Compares date parts only, so a one-day range is allowed. Returning early leaves the
            // previous rows and _document as they were.
            if (dtTo.Value.Date < dtFrom.Value.Date)
            {
                MessageBox.Show("The end date cannot be before the start date.", "Account Statement", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Rows and the invoice button are reset before querying so no rows from an earlier
            // range stay on screen; if the load fails the list stays empty.
            lvItems.Items.Clear();
            btnInvoice.Enabled = false;
            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    _document = DbHelper.GetAccountStatementDocument(cn, _accountId, dtFrom.Value.Date, dtTo.Value.Date);
                    AccountItem acc = _document.Account;
                    // If no account comes back, both labels keep their earlier text. Header
                    // amounts use N2 with group separators, unlike the list.
                    if (acc != null) { lblAccount.Text = "Account: " + acc.AccountNo + " - " + acc.Name; lblBalance.Text = "Opening: R " + _document.OpeningBalance.ToString("N2") + "  |  " + "Closing: R " + _document.ClosingBalance.ToString("N2") + "  |  " + "Current Account Balance: R " + acc.Balance.ToString("N2") + "  |  " + "Limit: R " + acc.CreditLimit.ToString("N2"); }
                    foreach (AccountStatementLine line in _document.Lines)
                    {
                        // Shown to the minute, year first; seconds are dropped.
                        var item = new ListViewItem(line.CreatedAt.ToString("yyyy-MM-dd HH:mm"));
                        item.SubItems.Add(line.Description);
                        // "0.00" has no group separators, so amounts in the CSV export need no
                        // quoting.
                        item.SubItems.Add(line.Amount.ToString("0.00"));
                        item.SubItems.Add(line.RunningBalance.ToString("0.00"));
                        // A missing reference becomes an empty cell, which exports as an empty CSV
                        // field.
                        item.SubItems.Add(line.Reference ?? "");
                        // The line object stays on the row for the selection handler,
                        // PreviewReceipt and PreviewInvoice.
                        item.Tag = line;
                        lvItems.Items.Add(item);
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show("Load failed. " + ex.Message, "Account Statement"); }
        }

        /// <summary>
        /// Runs on double-click. Rows without a SaleId are ignored silently, charge rows go to the
        /// invoice preview, and all others show receipt text.
        /// </summary>
        private void PreviewReceipt()
        {
            if (lvItems.SelectedItems.Count == 0) return;
            var line = lvItems.SelectedItems[0].Tag as AccountStatementLine;
            if (line == null || !line.SaleId.HasValue) return;
            if (string.Equals(line.Type, "charge", StringComparison.OrdinalIgnoreCase)) { PreviewInvoice(); return; }
            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    string receipt;
                    // A false result means no receipt text was found for the sale, and the user is
                    // told so instead of seeing an empty preview.
                    if (DbHelper.TryGetSaleReceiptText(cn, line.SaleId.Value, out receipt))
                        using (var preview = new FrmTextPreview("Receipt Preview", receipt)) preview.ShowDialog(this);
                    else MessageBox.Show("Receipt not found.", "Account Statement");
                }
            }
            catch (Exception ex) { MessageBox.Show("Preview failed. " + ex.Message, "Account Statement"); }
        }

        /// <summary>
        /// Prints the last loaded document, including its own dates, so changing the pickers
        /// without pressing Refresh does not change what is printed.
        /// </summary>
        private void PrintStatement()
        {
            if (_document == null)
            {
                MessageBox.Show("Refresh the statement before printing.", "Account Statement");
                return;
            }
            using (var preview = new FrmAccountDocumentPreview(_document))
                preview.ShowDialog(this);
        }

        /// <summary>
        /// Re-checks the selection because it is reached both from the button and from a
        /// double-click routed through PreviewReceipt.
        /// </summary>
        private void PreviewInvoice()
        {
            if (lvItems.SelectedItems.Count == 0) return;
            var line = lvItems.SelectedItems[0].Tag as AccountStatementLine;
            if (line == null || !line.SaleId.HasValue || !string.Equals(line.Type, "charge", StringComparison.OrdinalIgnoreCase)) { MessageBox.Show("Select an invoice-linked account charge.", "Account Invoice", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    // Passes the account as well as the sale, and a null result means the sale did
                    // not qualify for this account; that case is shown as a warning rather than an
                    // error.
                    AccountInvoiceDocument invoice = DbHelper.GetAccountInvoiceDocument(cn, _accountId, line.SaleId.Value);
                    if (invoice == null) { MessageBox.Show("This transaction is not a valid invoice-linked account sale for this customer and store.", "Account Invoice", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    using (var preview = new FrmAccountDocumentPreview(invoice)) preview.ShowDialog(this);
                }
            }
            catch (Exception ex) { MessageBox.Show("Invoice load failed. " + ex.Message, "Account Invoice", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Writes the headers and rows exactly as displayed, so values are the formatted text, not
        /// raw decimals, and the columns follow display order.
        /// </summary>
        private void ExportCsv()
        {
            if (lvItems.Items.Count == 0) { MessageBox.Show("Nothing to export.", "Account Statement"); return; }
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "CSV Files (*.csv)|*.csv"; sfd.FileName = "account_statement.csv";
                // Cancelling the dialog writes nothing.
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                var sb = new StringBuilder();
                for (int c = 0; c < lvItems.Columns.Count; c++) { if (c > 0) sb.Append(","); sb.Append(EscapeCsv(lvItems.Columns[c].Text)); } sb.AppendLine();
                foreach (ListViewItem item in lvItems.Items)
                {
                    sb.Append(EscapeCsv(item.Text));
                    // Starts at 1 because SubItems[0] holds the same text as item.Text, which is
                    // already written.
                    for (int i = 1; i < lvItems.Columns.Count; i++) { sb.Append(","); sb.Append(EscapeCsv(item.SubItems[i].Text)); }
                    sb.AppendLine();
                }
                // Encoding.UTF8 writes a byte-order mark, and any existing file at the path is
                // overwritten.
                try { File.WriteAllText(sfd.FileName, sb.ToString(), Encoding.UTF8); }
                catch (Exception ex) { MessageBox.Show("Export failed. " + ex.Message, "Account Statement"); }
            }
        }
        /// <summary>
        /// Wraps a field in quotes only when it contains a comma, a quote or a newline, and doubles
        /// any inner quotes. For example, a,"b" becomes "a,""b""". Null becomes an empty field.
        /// </summary>
        private string EscapeCsv(string input)
        {
            if (input == null) return "";
            bool needsQuotes = input.Contains(",") || input.Contains("\"") || input.Contains("\n");
            string escaped = input.Replace("\"", "\"\"");
            return needsQuotes ? "\"" + escaped + "\"" : escaped;
        }
    }

    /// <summary>
    /// Filled by GetAccountStatementDocument, shown by this form, and passed whole to
    /// FrmAccountDocumentPreview for printing.
    /// </summary>
    internal sealed class AccountStatementDocument
    {
        public StoreProfile Store { get; set; }
        public AccountItem Account { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal ClosingBalance { get; set; }
        /// <summary>
        /// Starts as an empty list, so a range with no transactions fills no rows instead of
        /// failing in the foreach.
        /// </summary>
        public System.Collections.Generic.List<AccountStatementLine> Lines { get; set; } = new System.Collections.Generic.List<AccountStatementLine>();
    }

    /// <summary>
    /// A single transaction on the statement. Type is matched against "charge" case-insensitively
    /// to decide between the invoice and receipt paths.
    /// </summary>
    internal sealed class AccountStatementLine
    {
        public long TransactionId { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public string Reference { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// Shown as supplied by DbHelper; this form never recomputes it from Amount.
        /// </summary>
        public decimal RunningBalance { get; set; }
        /// <summary>
        /// Null for transactions with no linked sale; such rows offer neither a receipt nor an
        /// invoice.
        /// </summary>
        public long? SaleId { get; set; }
    }

    /// <summary>
    /// Returned by GetAccountInvoiceDocument, or null when the sale does not qualify, and shown by
    /// FrmAccountDocumentPreview.
    /// </summary>
    internal sealed class AccountInvoiceDocument
    {
        public StoreProfile Store { get; set; }
        public AccountItem Account { get; set; }
        public long SaleId { get; set; }
        public string InvoiceNumber { get; set; }
        public DateTime InvoiceDate { get; set; }
        public string TerminalCode { get; set; }
        public string CashierName { get; set; }
        public decimal Subtotal { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal Total { get; set; }
        public System.Collections.Generic.List<AccountInvoiceLine> Lines { get; set; } = new System.Collections.Generic.List<AccountInvoiceLine>();
    }

    /// <summary>
    /// One item line on an account invoice, carried as supplied with no totals computed here.
    /// </summary>
    internal sealed class AccountInvoiceLine
    {
        public string Description { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Discount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal LineTotal { get; set; }
    }
}
