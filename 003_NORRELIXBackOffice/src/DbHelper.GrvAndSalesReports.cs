/*
 * Runs read-only report queries against the store database over an open MySqlConnection and maps
 * each result row into a plain row object, turning database NULLs into "", 0 or 0m. Every
 * date-ranged query uses the same half-open window, created_at >= from and created_at < to + 1
 * day. Optional filters are added as SQL fragments only when a value is given, and each fragment
 * adds exactly one matching parameter. The sales queries all pre-total each sale's tenders into
 * cash, card and lay-by before joining, and count only 'completed' and 'return' sales. Each reader
 * is disposed before its method returns, so callers can run one query after another on the same
 * connection.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal static partial class DbHelper
    {
        /// <summary>
        /// Lists GRV headers within the date window, newest first, optionally narrowed to one
        /// supplier and one store; returns an empty list when nothing matches.
        /// </summary>
        public static List<GrvHistoryRow> GetGrvHistory(MySqlConnection conn, DateTime from, DateTime to, string supplier, long? storeId = null)
        {
            var list = new List<GrvHistoryRow>();

            // A blank supplier or the literal "All" means no supplier filter, so "All" is never
            // sent to the database as a supplier name.
            var supplierClause = string.IsNullOrWhiteSpace(supplier) || supplier == "All"
                ? ""
                : " AND supplier_name = @supplier ";

            // A null, zero or negative storeId means all stores; only a positive id narrows the
            // list.
            var storeClause = (storeId.HasValue && storeId.Value > 0)
                ? " AND gh.store_id = @store_id "
                : "";

            // The LEFT JOIN keeps a GRV whose store row is missing, and COALESCE then gives it an
            // empty store code and name.
            var sql =
            @"
SELECT gh.store_id, COALESCE(s.code, ''), COALESCE(s.name, ''), gh.grv_no, gh.created_at, gh.supplier_name, gh.invoice_no, gh.total
FROM grv_headers gh
LEFT JOIN stores s ON s.id = gh.store_id
WHERE gh.created_at >= @from AND gh.created_at < @toPlus" + supplierClause + storeClause + @"
ORDER BY created_at DESC;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@from", from);
                // With to at midnight, toPlus is midnight of the next day, so the whole of the to
                // day is included by the strict < comparison; a time of day carried in to moves
                // the cutoff by the same amount.
                cmd.Parameters.AddWithValue("@toPlus", to.AddDays(1));
                // The parameter is bound only when its clause is in the SQL, so the SQL and its
                // parameters always match.
                if (!string.IsNullOrWhiteSpace(supplierClause)) cmd.Parameters.AddWithValue("@supplier", supplier);
                if (!string.IsNullOrWhiteSpace(storeClause)) cmd.Parameters.AddWithValue("@store_id", storeId.Value);

                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        list.Add(new GrvHistoryRow
                        {
                            StoreId = rd.IsDBNull(0) ? 0 : rd.GetInt64(0),
                            StoreCode = rd.IsDBNull(1) ? "" : rd.GetString(1),
                            StoreName = rd.IsDBNull(2) ? "" : rd.GetString(2),
                            GrvNo = rd.IsDBNull(3) ? "" : rd.GetString(3),
                            Date = rd.GetDateTime(4),
                            Supplier = rd.IsDBNull(5) ? "" : rd.GetString(5),
                            Invoice = rd.IsDBNull(6) ? "" : rd.GetString(6),
                            Total = rd.IsDBNull(7) ? 0m : rd.GetDecimal(7),
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Looks up one GRV header by its number and returns null when none exists; if several rows
        /// share the number, LIMIT 1 returns whichever one the database yields first. The returned
        /// Id is the key that GetGrvLines expects.
        /// </summary>
        public static GrvHeaderInfo GetGrvHeader(MySqlConnection conn, string grvNo)
        {
            var sql =
            @"
SELECT gh.id, gh.store_id, COALESCE(s.code, ''), COALESCE(s.name, ''), gh.grv_no, gh.created_at, gh.supplier_name, gh.invoice_no, gh.delivery_note, gh.vat_percent,
       gh.subtotal, gh.vat_amount, gh.total
FROM grv_headers gh
LEFT JOIN stores s ON s.id = gh.store_id
WHERE gh.grv_no=@no
LIMIT 1;";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@no", grvNo);
                using (var rd = cmd.ExecuteReader())
                {
                    // An unknown GRV number gives null rather than an exception, so callers must
                    // check for null before reading fields or loading lines.
                    if (!rd.Read()) return null;
                    return new GrvHeaderInfo
                    {
                        Id = rd.GetInt64(0),
                        StoreId = rd.IsDBNull(1) ? 0 : rd.GetInt64(1),
                        StoreCode = rd.IsDBNull(2) ? "" : rd.GetString(2),
                        StoreName = rd.IsDBNull(3) ? "" : rd.GetString(3),
                        GrvNo = rd.IsDBNull(4) ? "" : rd.GetString(4),
                        Date = rd.IsDBNull(5) ? DateTime.MinValue : rd.GetDateTime(5),
                        Supplier = rd.IsDBNull(6) ? "" : rd.GetString(6),
                        Invoice = rd.IsDBNull(7) ? "" : rd.GetString(7),
                        DeliveryNote = rd.IsDBNull(8) ? "" : rd.GetString(8),
                        VatPercent = rd.IsDBNull(9) ? 0m : rd.GetDecimal(9),
                        Subtotal = rd.IsDBNull(10) ? 0m : rd.GetDecimal(10),
                        VatAmount = rd.IsDBNull(11) ? 0m : rd.GetDecimal(11),
                        Total = rd.IsDBNull(12) ? 0m : rd.GetDecimal(12),
                    };
                }
            }
        }

        /// <summary>
        /// Loads the line items of one GRV by its header Id, not its GRV number, in ascending row
        /// id order; an id with no items gives an empty list.
        /// </summary>
        public static List<GrvLineRow> GetGrvLines(MySqlConnection conn, long grvId)
        {
            var list = new List<GrvLineRow>();
            var sql =
            @"
SELECT sku, description, qty, cost, line_total
FROM grv_items
WHERE grv_id=@id
ORDER BY id;";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@id", grvId);
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        list.Add(new GrvLineRow
                        {
                            Sku = rd.IsDBNull(0) ? "" : rd.GetString(0),
                            Description = rd.IsDBNull(1) ? "" : rd.GetString(1),
                            Qty = rd.IsDBNull(2) ? 0m : rd.GetDecimal(2),
                            Cost = rd.IsDBNull(3) ? 0m : rd.GetDecimal(3),
                            LineTotal = rd.IsDBNull(4) ? 0m : rd.GetDecimal(4),
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Produces one row per calendar day of sales in the window, newest day first, optionally
        /// for one store. Days with no completed or return sales produce no row.
        /// </summary>
        public static List<SalesSummaryRow> GetSalesSummary(MySqlConnection conn, DateTime from, DateTime to, long? storeId = null)
        {
            var list = new List<SalesSummaryRow>();
            var storeClause = (storeId.HasValue && storeId.Value > 0) ? " AND s.store_id = @store_id " : "";

            // Refunds take ABS of a return's total, so the sign stored on returns does not matter.
            // For example, completed sales of 100 and 50 and a return stored as -30 or 30 give
            // gross 150, refunds 30 and net 120. The tender subquery first collapses each sale's
            // tender rows into one row. A sale paid partly by cash and partly by card therefore
            // joins once and its total is counted once. Tenders whose code is not CASH, CARD or
            // LAYBY, or whose tender row is missing, are left out of all three columns. Cash, card
            // and lay-by add up the tenders of both completed sales and returns as stored.
            var sql =
            @"
SELECT DATE(s.created_at) AS sale_date,
       SUM(CASE WHEN s.status = 'completed' THEN s.total ELSE 0 END) AS gross_sales,
       SUM(CASE WHEN s.status = 'return' THEN ABS(s.total) ELSE 0 END) AS refunds,
       SUM(CASE WHEN s.status = 'completed' THEN s.total WHEN s.status = 'return' THEN -ABS(s.total) ELSE 0 END) AS net_sales,
       SUM(COALESCE(tot.cash, 0)) AS cash,
       SUM(COALESCE(tot.card, 0)) AS card,
       SUM(COALESCE(tot.layby, 0)) AS layby
FROM sales s
LEFT JOIN (
  SELECT st.sale_id,
         SUM(CASE WHEN t.code = 'CASH' THEN st.amount ELSE 0 END) AS cash,
         SUM(CASE WHEN t.code = 'CARD' THEN st.amount ELSE 0 END) AS card,
         SUM(CASE WHEN t.code = 'LAYBY' THEN st.amount ELSE 0 END) AS layby
  FROM sale_tenders st
  LEFT JOIN tenders t ON t.id = st.tender_id
  GROUP BY st.sale_id
) tot ON tot.sale_id = s.id
WHERE s.created_at >= @from AND s.created_at < @toPlus
  AND s.status IN ('completed', 'return')" + storeClause + @"
GROUP BY DATE(s.created_at)
ORDER BY sale_date DESC;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@from", from);
                cmd.Parameters.AddWithValue("@toPlus", to.AddDays(1));
                // storeClause is non-empty only when storeId has a positive value, so reading
                // storeId.Value here cannot hit a null.
                if (storeClause.Length > 0) cmd.Parameters.AddWithValue("@store_id", storeId.Value);

                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // DATE() drops the time of day, so Date is each sale day at midnight.
                        list.Add(new SalesSummaryRow
                        {
                            Date = rd.GetDateTime(0),
                            GrossSales = rd.IsDBNull(1) ? 0m : rd.GetDecimal(1),
                            Refunds = rd.IsDBNull(2) ? 0m : rd.GetDecimal(2),
                            Total = rd.IsDBNull(3) ? 0m : rd.GetDecimal(3),
                            Cash = rd.IsDBNull(4) ? 0m : rd.GetDecimal(4),
                            Card = rd.IsDBNull(5) ? 0m : rd.GetDecimal(5),
                            LayBy = rd.IsDBNull(6) ? 0m : rd.GetDecimal(6),
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Totals sales per cashier over the window, optionally for one store, with the highest net
        /// sales first. It uses the same gross, refund, net and tender rules as GetSalesSummary.
        /// </summary>
        public static List<SalesByCashierRow> GetSalesByCashier(MySqlConnection conn, DateTime from, DateTime to, long? storeId = null)
        {
            var list = new List<SalesByCashierRow>();
            var storeClause = (storeId.HasValue && storeId.Value > 0) ? " AND s.store_id = @store_id " : "";

            // Sales whose cashier has no users row all fall into a single group with id 0. The
            // name is the user's display name, then their username, then 'Unknown'. SaleCount
            // counts only completed sales, so a cashier who only processed returns shows 0 sales
            // but non-zero refunds.
            var sql =
            @"
SELECT COALESCE(u.id, 0) AS cashier_id,
       COALESCE(u.display_name, u.username, 'Unknown') AS cashier,
       COUNT(DISTINCT CASE WHEN s.status = 'completed' THEN s.id ELSE NULL END) AS sale_count,
       SUM(CASE WHEN s.status = 'completed' THEN s.total ELSE 0 END) AS gross_sales,
       SUM(CASE WHEN s.status = 'return' THEN ABS(s.total) ELSE 0 END) AS refunds,
       SUM(CASE WHEN s.status = 'completed' THEN s.total WHEN s.status = 'return' THEN -ABS(s.total) ELSE 0 END) AS net_sales,
       SUM(COALESCE(tot.cash, 0)) AS cash,
       SUM(COALESCE(tot.card, 0)) AS card,
       SUM(COALESCE(tot.layby, 0)) AS layby
FROM sales s
LEFT JOIN users u ON u.id = s.cashier_id
LEFT JOIN (
  SELECT st.sale_id,
         SUM(CASE WHEN t.code = 'CASH' THEN st.amount ELSE 0 END) AS cash,
         SUM(CASE WHEN t.code = 'CARD' THEN st.amount ELSE 0 END) AS card,
         SUM(CASE WHEN t.code = 'LAYBY' THEN st.amount ELSE 0 END) AS layby
  FROM sale_tenders st
  LEFT JOIN tenders t ON t.id = st.tender_id
  GROUP BY st.sale_id
) tot ON tot.sale_id = s.id
WHERE s.created_at >= @from AND s.created_at < @toPlus
  AND s.status IN ('completed','return')" + storeClause + @"
GROUP BY cashier_id, cashier
ORDER BY net_sales DESC;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@from", from);
                cmd.Parameters.AddWithValue("@toPlus", to.AddDays(1));
                if (storeClause.Length > 0) cmd.Parameters.AddWithValue("@store_id", storeId.Value);

                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        list.Add(new SalesByCashierRow
                        {
                            CashierId = rd.IsDBNull(0) ? 0 : rd.GetInt64(0),
                            Cashier = rd.IsDBNull(1) ? "" : rd.GetString(1),
                            SaleCount = rd.IsDBNull(2) ? 0 : rd.GetInt32(2),
                            GrossSales = rd.IsDBNull(3) ? 0m : rd.GetDecimal(3),
                            Refunds = rd.IsDBNull(4) ? 0m : rd.GetDecimal(4),
                            Total = rd.IsDBNull(5) ? 0m : rd.GetDecimal(5),
                            Cash = rd.IsDBNull(6) ? 0m : rd.GetDecimal(6),
                            Card = rd.IsDBNull(7) ? 0m : rd.GetDecimal(7),
                            LayBy = rd.IsDBNull(8) ? 0m : rd.GetDecimal(8),
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Totals sales per terminal over the window, optionally for one store, with the highest
        /// net sales first. It uses the same figures as GetSalesByCashier.
        /// </summary>
        public static List<SalesByTerminalRow> GetSalesByTerminal(MySqlConnection conn, DateTime from, DateTime to, long? storeId = null)
        {
            var list = new List<SalesByTerminalRow>();
            var storeClause = (storeId.HasValue && storeId.Value > 0) ? " AND s.store_id = @store_id " : "";

            // Terminals take the alias t here, so tenders use td inside the subquery. Sales with
            // no matching terminal row are grouped as id 0 'Unknown'.
            var sql =
            @"
SELECT COALESCE(t.id, 0) AS terminal_id,
       COALESCE(t.terminal_code, 'Unknown') AS terminal,
       COUNT(DISTINCT CASE WHEN s.status = 'completed' THEN s.id ELSE NULL END) AS sale_count,
       SUM(CASE WHEN s.status = 'completed' THEN s.total ELSE 0 END) AS gross_sales,
       SUM(CASE WHEN s.status = 'return' THEN ABS(s.total) ELSE 0 END) AS refunds,
       SUM(CASE WHEN s.status = 'completed' THEN s.total WHEN s.status = 'return' THEN -ABS(s.total) ELSE 0 END) AS net_sales,
       SUM(COALESCE(tot.cash, 0)) AS cash,
       SUM(COALESCE(tot.card, 0)) AS card,
       SUM(COALESCE(tot.layby, 0)) AS layby
FROM sales s
LEFT JOIN terminals t ON t.id = s.terminal_id
LEFT JOIN (
  SELECT st.sale_id,
         SUM(CASE WHEN td.code = 'CASH' THEN st.amount ELSE 0 END) AS cash,
         SUM(CASE WHEN td.code = 'CARD' THEN st.amount ELSE 0 END) AS card,
         SUM(CASE WHEN td.code = 'LAYBY' THEN st.amount ELSE 0 END) AS layby
  FROM sale_tenders st
  LEFT JOIN tenders td ON td.id = st.tender_id
  GROUP BY st.sale_id
) tot ON tot.sale_id = s.id
WHERE s.created_at >= @from AND s.created_at < @toPlus
  AND s.status IN ('completed','return')" + storeClause + @"
GROUP BY terminal_id, terminal
ORDER BY net_sales DESC;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@from", from);
                cmd.Parameters.AddWithValue("@toPlus", to.AddDays(1));
                if (storeClause.Length > 0) cmd.Parameters.AddWithValue("@store_id", storeId.Value);

                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        list.Add(new SalesByTerminalRow
                        {
                            TerminalId = rd.IsDBNull(0) ? 0 : rd.GetInt64(0),
                            Terminal = rd.IsDBNull(1) ? "" : rd.GetString(1),
                            SaleCount = rd.IsDBNull(2) ? 0 : rd.GetInt32(2),
                            GrossSales = rd.IsDBNull(3) ? 0m : rd.GetDecimal(3),
                            Refunds = rd.IsDBNull(4) ? 0m : rd.GetDecimal(4),
                            Total = rd.IsDBNull(5) ? 0m : rd.GetDecimal(5),
                            Cash = rd.IsDBNull(6) ? 0m : rd.GetDecimal(6),
                            Card = rd.IsDBNull(7) ? 0m : rd.GetDecimal(7),
                            LayBy = rd.IsDBNull(8) ? 0m : rd.GetDecimal(8),
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Lists individual completed and return sales in the window, newest first. Each of store,
        /// cashier and terminal narrows the list only when given a positive id. A non-blank
        /// receiptFilter matches any part of the receipt number.
        /// </summary>
        public static List<SalesReceiptRow> GetSalesReceipts(MySqlConnection conn, DateTime from, DateTime to, long? storeId, long? cashierId, long? terminalId, string receiptFilter = null)
        {
            var list = new List<SalesReceiptRow>();

            var storeClause = (storeId.HasValue && storeId.Value > 0) ? " AND s.store_id = @store_id " : "";
            var cashierClause = (cashierId.HasValue && cashierId.Value > 0) ? " AND s.cashier_id = @cashier_id " : "";
            var terminalClause = (terminalId.HasValue && terminalId.Value > 0) ? " AND s.terminal_id = @terminal_id " : "";
            // A null, empty or whitespace-only filter adds no receipt condition, which matches the
            // Trim applied when the parameter is bound.
            var receiptClause = !string.IsNullOrWhiteSpace(receiptFilter) ? " AND s.sale_no LIKE @receipt " : "";

            // Rows are not grouped here, so each sale appears once with its own tender split. The
            // cashier column falls back from display name to username, then to the raw cashier id,
            // then to an empty string. Sorting by id after created_at gives a fixed order for
            // sales made in the same instant.
            var sql =
            @"
SELECT s.id, s.sale_no, s.created_at, s.total,
       COALESCE(u.display_name, u.username, s.cashier_id, '') AS cashier,
       COALESCE(t.terminal_code, '') AS terminal,
       s.status,
       COALESCE(tot.cash, 0) AS cash,
       COALESCE(tot.card, 0) AS card,
       COALESCE(tot.layby, 0) AS layby
FROM sales s
LEFT JOIN users u ON u.id = s.cashier_id
LEFT JOIN terminals t ON t.id = s.terminal_id
LEFT JOIN (
  SELECT st.sale_id,
         SUM(CASE WHEN td.code = 'CASH' THEN st.amount ELSE 0 END) AS cash,
         SUM(CASE WHEN td.code = 'CARD' THEN st.amount ELSE 0 END) AS card,
         SUM(CASE WHEN td.code = 'LAYBY' THEN st.amount ELSE 0 END) AS layby
  FROM sale_tenders st
  LEFT JOIN tenders td ON td.id = st.tender_id
  GROUP BY st.sale_id
) tot ON tot.sale_id = s.id
WHERE s.created_at >= @from AND s.created_at < @toPlus
  AND s.status IN ('completed','return')" + storeClause + cashierClause + terminalClause + receiptClause + @"
ORDER BY s.created_at DESC, s.id DESC;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@from", from);
                cmd.Parameters.AddWithValue("@toPlus", to.AddDays(1));
                if (storeClause.Length > 0) cmd.Parameters.AddWithValue("@store_id", storeId.Value);
                if (cashierClause.Length > 0) cmd.Parameters.AddWithValue("@cashier_id", cashierId.Value);
                if (terminalClause.Length > 0) cmd.Parameters.AddWithValue("@terminal_id", terminalId.Value);
                // The trimmed text is wrapped in %, so " 123 " becomes %123% and matches any
                // receipt number containing 123. A % or _ typed into the filter still acts as a
                // LIKE wildcard.
                if (receiptClause.Length > 0) cmd.Parameters.AddWithValue("@receipt", "%" + receiptFilter.Trim() + "%");

                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // Total is the sale's stored total, not passed through ABS, so return rows
                        // carry whatever sign was stored; Status lets callers tell returns from
                        // completed sales.
                        list.Add(new SalesReceiptRow
                        {
                            SaleId = rd.GetInt64(0),
                            ReceiptNo = rd.IsDBNull(1) ? "" : rd.GetString(1),
                            Date = rd.IsDBNull(2) ? DateTime.MinValue : rd.GetDateTime(2),
                            Total = rd.IsDBNull(3) ? 0m : rd.GetDecimal(3),
                            Cashier = rd.IsDBNull(4) ? "" : rd.GetString(4),
                            Terminal = rd.IsDBNull(5) ? "" : rd.GetString(5),
                            Status = rd.IsDBNull(6) ? "" : rd.GetString(6),
                            Cash = rd.IsDBNull(7) ? 0m : rd.GetDecimal(7),
                            Card = rd.IsDBNull(8) ? 0m : rd.GetDecimal(8),
                            LayBy = rd.IsDBNull(9) ? 0m : rd.GetDecimal(9),
                        });
                    }
                }
            }

            return list;
        }
    }
}
