/*
 * Builds plain-text till receipts in two ways, and also caches promotions and makes quick-sale
 * product buttons. BuildReceiptText formats the sale just rung up from in-memory state (_lines,
 * the _last totals and AppSession). TryLoadReceiptByNumber finds a past sale and passes one open
 * connection down through TryLoadReceiptByQuery, BuildReceiptTextFromDb,
 * AppendOriginalReturnSourceLines and TryGetWebOrderNumber, which rebuild the same layout from
 * stored rows. Both paths share the order-number formatters and prefer the daily stub number, then
 * the simple order number, then the sale id. LoadPromotions refills _promoRules at most once per
 * PromotionCacheLifetime, and CreatePluButton wires buttons that add one unit of their product.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    public partial class FrmMainPos : Form
    {
        /// <summary>
        /// Formats the receipt for the sale currently on screen, reading items from _lines and
        /// totals from _lastSubtotal, _lastDiscount, _lastVat and _lastTotal, so those must already
        /// hold the figures for this sale when it is called.
        /// </summary>
        private string BuildReceiptText(string receiptNo, long simpleOrderNoValue, DailyOrderStub dailyOrderStub, string tenderCode, decimal tenderAmount, bool isReturn, bool isLayBy, decimal laybyBalance, string laybyCustomerName, string laybyCustomerPhone, long saleId)
        {
            var sb = new System.Text.StringBuilder();
            var storeLine = string.IsNullOrWhiteSpace(AppSession.StoreName) ? AppSession.StoreCode : AppSession.StoreName;
            // The order number falls back in steps. A stub number of 0 or a null stub formats to
            // empty, then the simple order number is tried, then the sale id. For example, with no
            // stub, simpleOrderNoValue 0 and saleId 1234, the result is "00001234". Returns keep
            // an empty order number and print no Order No line.
            var orderNo = isReturn ? string.Empty : FormatDailyOrderStubNo(dailyOrderStub?.Number ?? 0);
            if (string.IsNullOrWhiteSpace(orderNo) && !isReturn)
            {
                orderNo = FormatSimpleOrderNo(simpleOrderNoValue > 0L ? simpleOrderNoValue : saleId);
            }
            if (!string.IsNullOrWhiteSpace(storeLine)) sb.AppendLine(storeLine);
            sb.AppendLine("Store: " + AppSession.StoreCode + "  POS: " + AppSession.PosCode);
            if (!string.IsNullOrWhiteSpace(AppSession.StoreAddress))
                sb.AppendLine(AppSession.StoreAddress);
            if (!string.IsNullOrWhiteSpace(AppSession.StorePhone))
                sb.AppendLine("Tel: " + AppSession.StorePhone);
            if (!string.IsNullOrWhiteSpace(AppSession.StoreEmail))
                sb.AppendLine(AppSession.StoreEmail);
            if (!string.IsNullOrWhiteSpace(AppSession.StoreVatNumber))
                sb.AppendLine("VAT: " + AppSession.StoreVatNumber);
            if (!string.IsNullOrWhiteSpace(AppSession.StoreRegistrationNumber))
                sb.AppendLine("Reg: " + AppSession.StoreRegistrationNumber);
            // Prefers the cashier's display name and falls back to the cashier code when the name
            // is blank.
            var cashierLine = string.IsNullOrWhiteSpace(AppSession.CashierName) ? AppSession.CashierCode : AppSession.CashierName;
            sb.AppendLine("Cashier: " + cashierLine);
            // Uses the current clock because this receipt is printed at the moment of sale,
            // whereas the reprint path uses the stored created_at.
            sb.AppendLine($"Date: {DateTime.Now:yyyy-MM-dd HH:mm}");
            if (!isReturn)
            {
                sb.AppendLine("Order No: " + orderNo);
                // A BusinessDate still at DateTime.MinValue is treated as "no date", so the Order
                // Date line is left out.
                if (dailyOrderStub != null && dailyOrderStub.BusinessDate != DateTime.MinValue)
                {
                    sb.AppendLine($"Order Date: {dailyOrderStub.BusinessDate:dd MMM yyyy}");
                }
            }
            sb.AppendLine("Receipt Ref: " + receiptNo);
            if (isReturn)
            {
                sb.AppendLine("RETURN");
            }
            if (isReturn)
            {
                // Original order and receipt come from fields set while a return is active, not
                // from parameters, so they must match the sale being returned.
                if (!string.IsNullOrWhiteSpace(_activeReturnSourceSimpleOrderNo))
                {
                    sb.AppendLine("Original Order: " + _activeReturnSourceSimpleOrderNo);
                }
                if (!string.IsNullOrWhiteSpace(_activeReturnSourceReceiptNo))
                {
                    sb.AppendLine("Original Receipt: " + _activeReturnSourceReceiptNo);
                }
            }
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
            foreach (var line in _lines)
            {
                if (line == null)
                {
                    continue;
                }
                // The line total is computed here as Qty times UnitPrice. For example, 1.5 x 20.00
                // prints "1.5 x 20.00   30.00", because "0.##" drops trailing zeros so a quantity
                // of 2 prints as "2".
                var lineTotal = line.Qty * line.UnitPrice;
                sb.AppendLine(line.Name);
                sb.AppendLine($"{line.Qty:0.##} x {line.UnitPrice:0.00}   {lineTotal:0.00}");
            }
            sb.AppendLine(new string('-', 32));
            sb.AppendLine($"Subtotal: {_lastSubtotal:0.00}");
            if (_lastDiscount > 0) sb.AppendLine($"Discount: {_lastDiscount:0.00}");
            sb.AppendLine($"VAT: {_lastVat:0.00}");
            sb.AppendLine($"Total: {_lastTotal:0.00}");
            // Lay-by receipts show the amount paid now and the remaining balance. Returns show the
            // absolute value of the refund, so a negative tenderAmount of -45 prints 45.00.
            if (isLayBy)
            {
                sb.AppendLine($"Paid: {tenderAmount:0.00}");
                sb.AppendLine($"Balance: {laybyBalance:0.00}");
            }
            else if (isReturn)
            {
                sb.AppendLine($"Refund: {tenderCode} {Math.Abs(tenderAmount):0.00}");
            }
            else
            {
                sb.AppendLine($"Tender: {tenderCode} {tenderAmount:0.00}");
                // Change is the tender minus the total. For example, 200.00 against 185.50 prints
                // "Change: 14.50", while an exact or short tender prints no change line.
                var change = tenderAmount - _lastTotal;
                if (change > 0) sb.AppendLine($"Change: {change:0.00}");
            }
            // Prints the web reference only when it differs from the printed order number. On a
            // return the order number is empty, so any active web order number is printed.
            if (!string.IsNullOrWhiteSpace(AppSession.ActiveWebOrderNo) && !string.Equals(AppSession.ActiveWebOrderNo, orderNo, StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine("Web Ref: " + AppSession.ActiveWebOrderNo);
            }
            sb.AppendLine(new string('-', 32));
            sb.AppendLine("Thank you");
            sb.AppendLine("PrinoRia powered by Caldavel");
            return sb.ToString();
        }

        /// <summary>
        /// Looks up a past receipt by number and returns its rebuilt text. It returns false, with
        /// empty text, when nothing matches or when opening or querying the database throws.
        /// </summary>
        private bool TryLoadReceiptByNumber(string receiptNo, out string receiptText)
        {
            receiptText = string.Empty;
            try
            {
                using (var conn = PosDatabase.OpenConnection())
                {
                    var candidates = new List<string>();
                    // A null input becomes empty. An empty or blank input adds no candidates, so
                    // both loops are skipped and the method returns false without querying.
                    var raw = (receiptNo ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        candidates.Add(raw);
                    }

                    // Adds a second spelling with spaces and colons removed and slashes turned
                    // into dashes. For example, "S 12/34" also tries "S12-34". The candidate is
                    // only added when it differs from the trimmed input.
                    var normalized = raw.Replace(" ", "").Replace(":", "").Replace("/", "-");
                    if (!string.IsNullOrWhiteSpace(normalized) && normalized != raw)
                    {
                        candidates.Add(normalized);
                    }

                    // All exact matches are tried before any partial match, so a full receipt
                    // number is never beaten by a longer number that merely contains it.
                    foreach (var candidate in candidates)
                    {
                        if (TryLoadReceiptByQuery(conn, "s.sale_no = @sale_no", candidate, out var text))
                        {
                            receiptText = text;
                            return true;
                        }
                    }

                    // The partial pass wraps each candidate in % wildcards. Because the query
                    // orders by id descending with LIMIT 1, the newest sale whose number contains
                    // the text wins.
                    foreach (var candidate in candidates)
                    {
                        if (TryLoadReceiptByQuery(conn, "s.sale_no LIKE @sale_no", "%" + candidate + "%", out var text))
                        {
                            receiptText = text;
                            return true;
                        }
                    }

                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool TryLoadReceiptByQuery(MySqlConnection conn, string whereClause, string value, out string receiptText)
        {
            receiptText = string.Empty;
            var sql = @"
SELECT s.id, s.sale_no, s.simple_order_no, s.created_at, s.subtotal, s.discount_total, s.tax_total, s.total, s.status,
       s.return_of_sale_id,
       st.code AS store_code, t.terminal_code, u.display_name, u.username
     , s.is_layby, s.layby_balance, s.layby_customer_name, s.layby_customer_phone,
       s.daily_order_stub_date, s.daily_order_stub_no
FROM sales s
LEFT JOIN stores st ON st.id = s.store_id
LEFT JOIN terminals t ON t.id = s.terminal_id
LEFT JOIN users u ON u.id = s.cashier_id
WHERE " + whereClause + @"
ORDER BY s.id DESC
LIMIT 1;";
            long saleId;
            string saleNo;
            long simpleOrderNoValue;
            DateTime createdAt;
            decimal subtotal, discount, tax, total;
            string status;
            long? returnOfSaleId;
            string storeCode, terminalCode, cashierLabel;
            bool isLayBy;
            decimal laybyBalance;
            string laybyCustomerName, laybyCustomerPhone;
            DateTime dailyOrderStubDate;
            long dailyOrderStubNo;
            // Every header column is copied into locals inside the reader block. The receipt is
            // built only after the reader is disposed, because BuildReceiptTextFromDb runs further
            // commands on the same connection, and a MySQL connection allows just one open reader
            // at a time.
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@sale_no", value);
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return false;
                    }

                    saleId = reader.GetInt64(0);
                    saleNo = reader.GetString(1);
                    simpleOrderNoValue = reader.IsDBNull(2) ? 0L : reader.GetInt64(2);
                    createdAt = reader.GetDateTime(3);
                    subtotal = reader.IsDBNull(4) ? 0m : reader.GetDecimal(4);
                    discount = reader.IsDBNull(5) ? 0m : reader.GetDecimal(5);
                    tax = reader.IsDBNull(6) ? 0m : reader.GetDecimal(6);
                    total = reader.IsDBNull(7) ? 0m : reader.GetDecimal(7);
                    status = reader.IsDBNull(8) ? "" : reader.GetString(8);
                    returnOfSaleId = reader.IsDBNull(9) ? (long?)null : reader.GetInt64(9);
                    // A missing store or terminal join falls back to the current session's codes.
                    storeCode = reader.IsDBNull(10) ? AppSession.StoreCode : reader.GetString(10);
                    terminalCode = reader.IsDBNull(11) ? AppSession.PosCode : reader.GetString(11);
                    var cashierName = reader.IsDBNull(12) ? "" : reader.GetString(12);
                    var cashierUsername = reader.IsDBNull(13) ? "" : reader.GetString(13);
                    // The cashier label prefers display_name and falls back to username when the
                    // name is blank.
                    cashierLabel = string.IsNullOrWhiteSpace(cashierName) ? cashierUsername : cashierName;
                    // Only a stored value of exactly 1 marks a lay-by, and NULL counts as not a
                    // lay-by.
                    isLayBy = !reader.IsDBNull(14) && reader.GetInt32(14) == 1;
                    laybyBalance = reader.IsDBNull(15) ? 0m : reader.GetDecimal(15);
                    laybyCustomerName = reader.IsDBNull(16) ? "" : reader.GetString(16);
                    laybyCustomerPhone = reader.IsDBNull(17) ? "" : reader.GetString(17);
                    dailyOrderStubDate = reader.IsDBNull(18) ? DateTime.MinValue : reader.GetDateTime(18);
                    dailyOrderStubNo = reader.IsDBNull(19) ? 0L : reader.GetInt64(19);
                }
            }

            // The sale counts as a return only when its status equals "return", ignoring case.
            receiptText = BuildReceiptTextFromDb(conn, saleId, saleNo, createdAt, storeCode, terminalCode, cashierLabel, simpleOrderNoValue, dailyOrderStubDate, dailyOrderStubNo, subtotal, discount, tax, total, string.Equals(status, "return", StringComparison.OrdinalIgnoreCase), isLayBy, laybyBalance, laybyCustomerName, laybyCustomerPhone, returnOfSaleId);
            return true;
        }

        /// <summary>
        /// Rebuilds a receipt from stored rows in the same layout as BuildReceiptText, running its
        /// item, tender, original-sale and web-order queries on the caller's connection one after
        /// another.
        /// </summary>
        private string BuildReceiptTextFromDb(MySqlConnection conn, long saleId, string saleNo, DateTime createdAt, string storeCode, string terminalCode, string cashierName, long simpleOrderNoValue, DateTime dailyOrderStubDate, long dailyOrderStubNo, decimal subtotal, decimal discount, decimal tax, decimal total, bool isReturn, bool isLayBy, decimal laybyBalance, string laybyCustomerName, string laybyCustomerPhone, long? returnOfSaleId)
        {
            var sb = new System.Text.StringBuilder();
            // The store name still comes from the current session, while the store and terminal
            // codes come from the sale row.
            var storeLine = string.IsNullOrWhiteSpace(AppSession.StoreName) ? storeCode : AppSession.StoreName;
            var orderNo = isReturn ? string.Empty : FormatDailyOrderStubNo(dailyOrderStubNo);
            if (string.IsNullOrWhiteSpace(orderNo) && !isReturn)
            {
                orderNo = FormatSimpleOrderNo(simpleOrderNoValue > 0L ? simpleOrderNoValue : saleId);
            }
            if (!string.IsNullOrWhiteSpace(storeLine)) sb.AppendLine(storeLine);
            sb.AppendLine("Store: " + storeCode + "  POS: " + terminalCode);
            if (!string.IsNullOrWhiteSpace(AppSession.StoreAddress))
                sb.AppendLine(AppSession.StoreAddress);
            if (!string.IsNullOrWhiteSpace(AppSession.StorePhone))
                sb.AppendLine("Tel: " + AppSession.StorePhone);
            if (!string.IsNullOrWhiteSpace(AppSession.StoreEmail))
                sb.AppendLine(AppSession.StoreEmail);
            if (!string.IsNullOrWhiteSpace(AppSession.StoreVatNumber))
                sb.AppendLine("VAT: " + AppSession.StoreVatNumber);
            if (!string.IsNullOrWhiteSpace(AppSession.StoreRegistrationNumber))
                sb.AppendLine("Reg: " + AppSession.StoreRegistrationNumber);
            // A sale with no cashier name or username prints the session's current cashier
            // instead.
            if (string.IsNullOrWhiteSpace(cashierName))
            {
                cashierName = string.IsNullOrWhiteSpace(AppSession.CashierName) ? AppSession.CashierCode : AppSession.CashierName;
            }
            sb.AppendLine("Cashier: " + cashierName);
            sb.AppendLine($"Date: {createdAt:yyyy-MM-dd HH:mm}");
            if (!isReturn)
            {
                sb.AppendLine("Order No: " + orderNo);
                if (dailyOrderStubDate != DateTime.MinValue)
                {
                    sb.AppendLine($"Order Date: {dailyOrderStubDate:dd MMM yyyy}");
                }
            }
            sb.AppendLine("Receipt Ref: " + saleNo);
            if (isReturn)
            {
                sb.AppendLine("RETURN");
            }
            if (isReturn)
            {
                AppendOriginalReturnSourceLines(sb, conn, returnOfSaleId);
            }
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
            const string itemsSql = @"
SELECT description, qty, unit_price, line_total
FROM sale_items
WHERE sale_id = @sale_id
ORDER BY id;";
            // Items print in insertion order by id, using the stored line_total rather than
            // recomputing quantity times price, and NULL fields print as empty or 0.
            using (var cmd = new MySqlCommand(itemsSql, conn))
            {
                cmd.Parameters.AddWithValue("@sale_id", saleId);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var desc = reader.IsDBNull(0) ? "" : reader.GetString(0);
                        var qty = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                        var unitPrice = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2);
                        var lineTotal = reader.IsDBNull(3) ? 0m : reader.GetDecimal(3);
                        sb.AppendLine(desc);
                        sb.AppendLine($"{qty:0.##} x {unitPrice:0.00}   {lineTotal:0.00}");
                    }
                }
            }
            sb.AppendLine(new string('-', 32));
            sb.AppendLine($"Subtotal: {subtotal:0.00}");
            if (discount > 0) sb.AppendLine($"Discount: {discount:0.00}");
            sb.AppendLine($"VAT: {tax:0.00}");
            sb.AppendLine($"Total: {total:0.00}");
            var tenderSql = @"
SELECT t.code,
       st.amount,
       COALESCE(st.tendered_amount, st.amount),
       COALESCE(st.change_amount, 0)
FROM sale_tenders st
JOIN tenders t ON t.id = st.tender_id
WHERE st.sale_id = @sale_id;";
            using (var cmd = new MySqlCommand(tenderSql, conn))
            {
                cmd.Parameters.AddWithValue("@sale_id", saleId);
                using (var reader = cmd.ExecuteReader())
                {
                    // Lay-by payments and change are summed across all tender rows before the
                    // footer lines are written, so several tenders give one Paid figure and one
                    // Change figure.
                    decimal layByPaid = 0m;
                    decimal changeTotal = 0m;
                    while (reader.Read())
                    {
                        var code = reader.IsDBNull(0) ? "" : reader.GetString(0);
                        var amount = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1);
                        var tendered = reader.IsDBNull(2) ? amount : reader.GetDecimal(2);
                        var changeAmount = reader.IsDBNull(3) ? 0m : reader.GetDecimal(3);
                        changeTotal += changeAmount;
                        // On a lay-by, tenders with code LAYBY are added to Paid instead of
                        // printed as a line. Other tenders on the same sale still print as normal
                        // lines.
                        if (isLayBy && string.Equals(code, "LAYBY", StringComparison.OrdinalIgnoreCase))
                        {
                            layByPaid += amount;
                            continue;
                        }
                        if (isReturn)
                        {
                            sb.AppendLine($"Refund: {code} {Math.Abs(amount):0.00}");
                            continue;
                        }
                        // Shows the amount handed over rather than the amount applied. For
                        // example, a cash row with amount 150 and tendered 200 prints 200.00 here,
                        // and its change of 50 goes into changeTotal.
                        sb.AppendLine($"Tender: {code} {tendered:0.00}");
                    }

                    if (isLayBy)
                    {
                        sb.AppendLine($"Paid: {layByPaid:0.00}");
                        sb.AppendLine($"Balance: {laybyBalance:0.00}");
                    }
                    else if (!isReturn && changeTotal > 0)
                    {
                        sb.AppendLine($"Change: {changeTotal:0.00}");
                    }
                }
            }
            // The web reference printed is the newest web order linked to this sale, and it is
            // skipped when it equals the printed order number.
            var webRef = TryGetWebOrderNumber(conn, saleId);
            if (!string.IsNullOrWhiteSpace(webRef) && !string.Equals(webRef, orderNo, StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine("Web Ref: " + webRef);
            }
            sb.AppendLine(new string('-', 32));
            sb.AppendLine("Thank you");
            sb.AppendLine("PrinoRia powered by Caldavel");
            return sb.ToString();
        }

        /// <summary>
        /// Adds the original sale's order number, order date and receipt number under a return. It
        /// does nothing when there is no positive original sale id or when that sale row is
        /// missing.
        /// </summary>
        private void AppendOriginalReturnSourceLines(System.Text.StringBuilder sb, MySqlConnection conn, long? returnOfSaleId)
        {
            if (sb == null || conn == null || !returnOfSaleId.HasValue || returnOfSaleId.Value <= 0L)
            {
                return;
            }

            const string sql = @"
SELECT sale_no, simple_order_no, daily_order_stub_date, daily_order_stub_no
FROM sales
WHERE id = @sale_id
LIMIT 1;";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@sale_id", returnOfSaleId.Value);
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return;
                    }

                    var originalReceiptNo = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                    var originalOrderNo = reader.IsDBNull(1) ? string.Empty : FormatSimpleOrderNo(reader.GetInt64(1));
                    var originalOrderDate = reader.IsDBNull(2) ? (DateTime?)null : reader.GetDateTime(2);
                    var originalStubNo = reader.IsDBNull(3) ? string.Empty : FormatDailyOrderStubNo(reader.GetInt64(3));
                    // A stub number wins over the simple order number. A stub of 0 formats to
                    // empty, so the simple order number is shown instead.
                    var displayOrderNo = !string.IsNullOrWhiteSpace(originalStubNo) ? originalStubNo : originalOrderNo;
                    if (!string.IsNullOrWhiteSpace(displayOrderNo))
                    {
                        sb.AppendLine("Original Order: " + displayOrderNo);
                    }
                    if (originalOrderDate.HasValue)
                    {
                        // The original order date comes from daily_order_stub_date, so it is only
                        // printed when that column is not NULL.
                        sb.AppendLine($"Original Order Date: {originalOrderDate.Value:dd MMM yyyy}");
                    }
                    if (!string.IsNullOrWhiteSpace(originalReceiptNo))
                    {
                        sb.AppendLine("Original Receipt: " + originalReceiptNo);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the order number of the newest web order tied to the sale, or an empty string
        /// when there is none or it is NULL.
        /// </summary>
        private string TryGetWebOrderNumber(MySqlConnection conn, long saleId)
        {
            const string sql = @"
SELECT order_no
FROM web_orders
WHERE sale_id = @sale_id
ORDER BY id DESC
LIMIT 1;";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@sale_id", saleId);
                var value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
            }
        }

        /// <summary>
        /// Zero or a negative id gives an empty string, which callers treat as "no number".
        /// Otherwise the id is padded to eight digits, so 42 becomes "00000042".
        /// </summary>
        private string FormatSimpleOrderNo(long id)
        {
            if (id <= 0)
            {
                return string.Empty;
            }
            return id.ToString("00000000");
        }

        /// <summary>
        /// Same rule with seven digits, so 42 becomes "0000042". An empty result makes callers fall
        /// back to the simple order number.
        /// </summary>
        private string FormatDailyOrderStubNo(long id)
        {
            if (id <= 0)
            {
                return string.Empty;
            }
            return id.ToString("0000000");
        }

        /// <summary>
        /// Adds one unit of the button's product to the sale. Clicks from anything other than a
        /// Button, or from a button whose Tag is not PluButtonData, are ignored.
        /// </summary>
        private void DemoPluButton_Click(object sender, EventArgs e)
        {
            var btn = sender as Button;
            if (btn == null)
            {
                return;
            }
            var data = btn.Tag as PluButtonData;
            if (data == null)
            {
                return;
            }
            AddSaleLine(data.Name, data.Price, data.PluId, data.StockItemId, data.GroupId, data.TaxRate, 1m, null);
        }

        /// <summary>
        /// Reloads promotions only when the cache has expired. An age at or above
        /// PromotionCacheLifetime forces a reload, and so does a negative age, which happens when
        /// the last load time is later than now.
        /// </summary>
        private void LoadPromotions(MySqlConnection conn)
        {
            if (conn == null)
            {
                return;
            }

            var now = DateTime.UtcNow;
            var age = now - _promotionsLoadedAtUtc;
            if (age >= TimeSpan.Zero && age < PromotionCacheLifetime)
            {
                return;
            }

            var rules = new List<PromoRule>();
            try
            {
                // Opens the connection only when it is not already open, and never closes it, so
                // the caller still owns it.
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                var storeId = ResolveCurrentStoreId(conn);
                const string sql = @"
SELECT id, promo_type, scope, value, group_id, plu_id,
       trigger_qty, reward_qty,
       days_mask, start_date, end_date, start_time, end_time
FROM promotions
WHERE active=1 AND (store_id=@sid OR store_id=0);";
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@sid", storeId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var rule = new PromoRule
                            {
                                Id = reader.GetInt64(0),
                                PromoType = reader.IsDBNull(1) ? "percent" : reader.GetString(1),
                                Scope = reader.IsDBNull(2) ? "all" : reader.GetString(2),
                                Value = reader.IsDBNull(3) ? 0m : reader.GetDecimal(3),
                                GroupId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                                PluId = reader.IsDBNull(5) ? (long?)null : reader.GetInt64(5),
                                TriggerQty = reader.IsDBNull(6) ? (decimal?)null : reader.GetDecimal(6),
                                RewardQty = reader.IsDBNull(7) ? (decimal?)null : reader.GetDecimal(7),
                                DaysMask = reader.IsDBNull(8) ? 127 : reader.GetInt32(8),
                                StartDate = reader.IsDBNull(9) ? (DateTime?)null : reader.GetDateTime(9),
                                EndDate = reader.IsDBNull(10) ? (DateTime?)null : reader.GetDateTime(10),
                                StartTime = reader.IsDBNull(11) ? (TimeSpan?)null : reader.GetTimeSpan(11),
                                EndTime = reader.IsDBNull(12) ? (TimeSpan?)null : reader.GetTimeSpan(12)
                            };
                            rules.Add(rule);
                        }
                    }
                }
                // The list is swapped and the timestamp updated only after every row has been
                // read. If any step throws, the catch leaves the old rules and the old load time
                // in place, so the next call tries again.
                _promoRules.Clear();
                _promoRules.AddRange(rules);
                _promotionsLoadedAtUtc = now;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes a 140 by 70 button showing the product name and its price with two decimals on a
        /// second line. The data is stored in Tag for the click handler, and null data gives a
        /// blank name and 0.00 but no working click.
        /// </summary>
        private Button CreatePluButton(PluButtonData data)
        {
            var btn = new Button();
            var name = data?.Name ?? "";
            var price = data?.Price ?? 0m;
            btn.Text = name + Environment.NewLine + "R " + price.ToString("0.00");
            btn.Width = 140;
            btn.Height = 70;
            btn.Margin = new Padding(4);
            btn.Tag = data;
            btn.Click += DemoPluButton_Click;
            return btn;
        }

        /// <summary>
        /// Disposes the form's designer component container when disposing explicitly, then hands
        /// off to the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
