/*
 * Static DbHelper methods for customer accounts, stock movement between and within stores,
 * per-store config, the default store, scale export and users with roles, each working on a
 * connection the caller passes in. Account postings, stock transfers and stock adjustments open a
 * transaction on that connection and commit only after every statement in it has run, so a throw
 * part way leaves none of their rows; the other writes run statement by statement. Statements and
 * invoices are built from account_transactions: an opening sum, then per-row running balances,
 * with GetAccountTransactionDescription turning each type and linked sale into text. The
 * default-store helpers all take the stores row with the lowest id, and PINs reach the users table
 * only as HashPin output.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal static partial class DbHelper
    {
        
        /// <summary>
        /// Lists an account's ledger newest first, with id as the tie-break when two rows share a
        /// timestamp. The LEFT JOIN keeps rows that have no sale; their SaleNo is "" and SaleId
        /// null.
        /// </summary>
        public static List<AccountTxItem> GetAccountTransactions(MySqlConnection conn, long accountId)
        {
            // An account with no transactions gives an empty list, not null.
            var list = new List<AccountTxItem>();

            var sql = @"
SELECT atx.id, atx.amount, atx.type, atx.created_at, atx.sale_id, s.sale_no
FROM account_transactions atx
LEFT JOIN sales s ON s.id = atx.sale_id
WHERE atx.account_id=@id
ORDER BY atx.created_at DESC, atx.id DESC;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@id", accountId);
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        list.Add(new AccountTxItem
                        {
                            Id = rd.GetInt64(0),
                            Amount = rd.IsDBNull(1) ? 0m : rd.GetDecimal(1),
                            Type = rd.IsDBNull(2) ? "" : rd.GetString(2),
                            CreatedAt = rd.IsDBNull(3) ? DateTime.MinValue : rd.GetDateTime(3),
                            SaleId = rd.IsDBNull(4) ? (long?)null : rd.GetInt64(4),
                            SaleNo = rd.IsDBNull(5) ? "" : rd.GetString(5)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// The same rows and mapping as GetAccountTransactions, but oldest first, which is the
        /// order a running balance has to be summed in.
        /// </summary>
        public static List<AccountTxItem> GetAccountTransactionsAsc(MySqlConnection conn, long accountId)
        {
            var list = new List<AccountTxItem>();

            string sql = @"
SELECT atx.id, atx.amount, atx.type, atx.created_at, atx.sale_id, s.sale_no
FROM account_transactions atx
LEFT JOIN sales s ON s.id = atx.sale_id
WHERE atx.account_id=@id
ORDER BY atx.created_at ASC, atx.id ASC;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@id", accountId);

                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        list.Add(new AccountTxItem
                        {
                            Id = rd.GetInt64(0),
                            Amount = rd.IsDBNull(1) ? 0m : rd.GetDecimal(1),
                            Type = rd.IsDBNull(2) ? "" : rd.GetString(2),
                            CreatedAt = rd.IsDBNull(3) ? DateTime.MinValue : rd.GetDateTime(3),
                            SaleId = rd.IsDBNull(4) ? (long?)null : rd.GetInt64(4),
                            SaleNo = rd.IsDBNull(5) ? "" : rd.GetString(5)
                        });
                    }
                }
            }

            return list;
        }
        /// <summary>
        /// Posts one signed amount: the ledger row and the matching change to accounts.balance go
        /// in one transaction. A positive amount raises the balance and a negative one lowers it.
        /// </summary>
        public static void InsertAccountTransaction(MySqlConnection conn, long accountId, string type, decimal amount)
        {
    
            // If either statement throws, the using block disposes the transaction without Commit,
            // so neither the ledger row nor the balance change is kept.
            using (var tx = conn.BeginTransaction())
            {
                using (var cmd = new MySqlCommand(
                    "INSERT INTO account_transactions (account_id, amount, type) VALUES (@id, @amt, @type);",
                    conn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", accountId);
                    cmd.Parameters.AddWithValue("@amt", amount);
                    cmd.Parameters.AddWithValue("@type", type);
                    cmd.ExecuteNonQuery();
                }

        
                // Adds the amount to the stored balance rather than recomputing it from the
                // ledger, so the two agree only while every posting goes through a path that
                // writes both.
                using (var cmd = new MySqlCommand(
                    "UPDATE accounts SET balance = balance + @amt WHERE id=@id;",
                    conn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", accountId);
                    cmd.Parameters.AddWithValue("@amt", amount);
                    cmd.ExecuteNonQuery();
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Builds a statement for a whole-day range: the opening balance is the sum of every amount
        /// before the first day, and each line inside the range carries the balance after it.
        /// </summary>
        public static AccountStatementDocument GetAccountStatementDocument(
            MySqlConnection conn,
            long accountId,
            DateTime fromDate,
            DateTime toDate)
        {
            // Only the date parts are compared, so the same day with different times is a one-day
            // statement, not an error.
            if (toDate.Date < fromDate.Date)
            {
                throw new ArgumentException("Statement end date cannot be before the start date.");
            }

            var account = GetAccountById(conn, accountId);
            if (account == null)
            {
                throw new InvalidOperationException("Account not found.");
            }

            var periodStart = fromDate.Date;
            // The end bound is midnight after the last day and the query uses < on it, so anything
            // on toDate counts. For 1 Mar to 31 Mar the range is 1 Mar 00:00 up to, but not
            // including, 1 Apr 00:00.
            var periodEnd = toDate.Date.AddDays(1);

            var doc = new AccountStatementDocument
            {
                Store = GetStoreProfileById(conn, account.StoreId),
                Account = account,
                FromDate = periodStart,
                ToDate = toDate.Date
            };

            // COALESCE turns an empty history into 0, so an account's first statement opens at 0
            // instead of failing on a NULL scalar.
            const string openingSql = @"
SELECT COALESCE(SUM(amount), 0)
FROM account_transactions
WHERE account_id=@account_id
  AND created_at < @period_start;";

            using (var cmd = new MySqlCommand(openingSql, conn))
            {
                cmd.Parameters.AddWithValue("@account_id", accountId);
                cmd.Parameters.AddWithValue("@period_start", periodStart);
                doc.OpeningBalance = Convert.ToDecimal(cmd.ExecuteScalar());
            }

            // Running balance worked through: an opening of 100 with amounts 50 and then -30 gives
            // lines at 150 and 120, and a closing balance of 120.
            var running = doc.OpeningBalance;
            const string linesSql = @"
SELECT atx.id,
       atx.created_at,
       atx.type,
       atx.amount,
       atx.sale_id,
       COALESCE(s.sale_no, ''),
       COALESCE(s.status, '')
FROM account_transactions atx
LEFT JOIN sales s ON s.id=atx.sale_id
WHERE atx.account_id=@account_id
  AND atx.created_at >= @period_start
  AND atx.created_at < @period_end
ORDER BY atx.created_at, atx.id;";

            using (var cmd = new MySqlCommand(linesSql, conn))
            {
                cmd.Parameters.AddWithValue("@account_id", accountId);
                cmd.Parameters.AddWithValue("@period_start", periodStart);
                cmd.Parameters.AddWithValue("@period_end", periodEnd);

                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        var type = rd.IsDBNull(2) ? "" : rd.GetString(2);
                        var amount = rd.IsDBNull(3) ? 0m : rd.GetDecimal(3);
                        string saleNo = rd.IsDBNull(5) ? "" : rd.GetString(5);
                        string saleStatus = rd.IsDBNull(6) ? "" : rd.GetString(6);

                        // Added before the line is built, so RunningBalance is the balance after
                        // this transaction.
                        running += amount;

                        doc.Lines.Add(new AccountStatementLine
                        {
                            TransactionId = rd.GetInt64(0),
                            CreatedAt = rd.GetDateTime(1),
                            Type = type,
                            Description = GetAccountTransactionDescription(type, saleNo, saleStatus),
                            Reference = saleNo,
                            Amount = amount,
                            RunningBalance = running,
                            SaleId = rd.IsDBNull(4) ? (long?)null : rd.GetInt64(4)
                        });
                    }
                }
            }

            // With no lines in the range the closing balance equals the opening balance.
            doc.ClosingBalance = running;
            return doc;
        }

        /// <summary>
        /// Builds the invoice for one sale charged to one account, or returns null. The lookup
        /// starts from the account's 'charge' row for that sale, so a sale that was never charged
        /// to this account gives no invoice.
        /// </summary>
        public static AccountInvoiceDocument GetAccountInvoiceDocument(MySqlConnection conn, long accountId, long saleId)
        {
            AccountInvoiceDocument doc = null;

            const string sql = @"
SELECT a.id,
       a.store_id,
       a.account_no,
       a.name,
       a.balance,
       a.credit_limit,
       a.active,
       s.sale_no,
       COALESCE(s.completed_at, s.created_at),
       t.terminal_code,
       COALESCE(u.display_name, u.username, ''),
       s.subtotal,
       s.discount_total,
       s.tax_total,
       s.total
FROM account_transactions atx
JOIN accounts a ON a.id=atx.account_id
JOIN sales s ON s.id=atx.sale_id AND s.store_id=a.store_id
JOIN terminals t ON t.id=s.terminal_id
LEFT JOIN users u ON u.id=s.cashier_id
WHERE atx.account_id=@account_id
  AND atx.sale_id=@sale_id
  AND atx.type='charge'
LIMIT 1;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@account_id", accountId);
                cmd.Parameters.AddWithValue("@sale_id", saleId);

                using (var rd = cmd.ExecuteReader())
                {
                    if (rd.Read())
                    {
                        var account = new AccountItem
                        {
                            Id = rd.GetInt64(0),
                            StoreId = rd.GetInt64(1),
                            AccountNo = rd.IsDBNull(2) ? "" : rd.GetString(2),
                            Name = rd.IsDBNull(3) ? "" : rd.GetString(3),
                            Balance = rd.IsDBNull(4) ? 0m : rd.GetDecimal(4),
                            CreditLimit = rd.IsDBNull(5) ? 0m : rd.GetDecimal(5),
                            Active = rd.IsDBNull(6) ? 1 : rd.GetInt32(6)
                        };

                        doc = new AccountInvoiceDocument
                        {
                            Account = account,
                            SaleId = saleId,
                            InvoiceNumber = rd.IsDBNull(7) ? "" : rd.GetString(7),
                            InvoiceDate = rd.GetDateTime(8),
                            TerminalCode = rd.IsDBNull(9) ? "" : rd.GetString(9),
                            CashierName = rd.IsDBNull(10) ? "" : rd.GetString(10),
                            Subtotal = rd.IsDBNull(11) ? 0m : rd.GetDecimal(11),
                            DiscountTotal = rd.IsDBNull(12) ? 0m : rd.GetDecimal(12),
                            TaxTotal = rd.IsDBNull(13) ? 0m : rd.GetDecimal(13),
                            Total = rd.IsDBNull(14) ? 0m : rd.GetDecimal(14)
                        };
                    }
                }
            }

            // Callers must handle null; the store and the lines are loaded only once a header has
            // been found.
            if (doc == null)
            {
                return null;
            }

            doc.Store = GetStoreProfileById(conn, doc.Account.StoreId);

            const string itemsSql = @"
SELECT description,
       qty,
       unit_price,
       discount,
       tax_amount,
       line_total
FROM sale_items
WHERE sale_id=@sale_id
  AND COALESCE(is_void, 0)=0
ORDER BY id;";

            using (var cmd = new MySqlCommand(itemsSql, conn))
            {
                cmd.Parameters.AddWithValue("@sale_id", saleId);

                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        doc.Lines.Add(new AccountInvoiceLine
                        {
                            Description = rd.IsDBNull(0) ? "" : rd.GetString(0),
                            Quantity = rd.IsDBNull(1) ? 0m : rd.GetDecimal(1),
                            UnitPrice = rd.IsDBNull(2) ? 0m : rd.GetDecimal(2),
                            Discount = rd.IsDBNull(3) ? 0m : rd.GetDecimal(3),
                            TaxAmount = rd.IsDBNull(4) ? 0m : rd.GetDecimal(4),
                            LineTotal = rd.IsDBNull(5) ? 0m : rd.GetDecimal(5)
                        });
                    }
                }
            }

            return doc;
        }

        /// <summary>
        /// Turns a ledger type into statement text, comparing without case. For example "charge"
        /// with sale INV12 gives "Invoice INV12", and "payment" gives "Payment received".
        /// </summary>
        private static string GetAccountTransactionDescription(string type, string saleNo, string saleStatus)
        {
            if (string.Equals(type, "charge", StringComparison.OrdinalIgnoreCase))
            {
                return string.IsNullOrWhiteSpace(saleNo) ? "Account charge" : "Invoice " + saleNo;
            }

            if (string.Equals(type, "payment", StringComparison.OrdinalIgnoreCase))
            {
                return "Payment received";
            }

            // An adjustment reads as a return only when its linked sale has status 'return'. Other
            // adjustments, and any type not matched above, fall through to "Account adjustment".
            if (string.Equals(type, "adjustment", StringComparison.OrdinalIgnoreCase)
                && string.Equals(saleStatus, "return", StringComparison.OrdinalIgnoreCase))
            {
                return string.IsNullOrWhiteSpace(saleNo) ? "Account credit / Return" : "Account credit / Return " + saleNo;
            }

            return "Account adjustment";
        }

        /// <summary>
        /// Moves stock between stores, one pair of movements per line, all in one transaction. A
        /// bad line throws, and since Commit is never reached, movements and new stock rows from
        /// earlier lines are dropped too.
        /// </summary>
        public static void TransferStock(MySqlConnection conn, long fromStoreId, long toStoreId, List<TransferItem> items)
        {
            // These checks run before the transaction opens, so a rejected request writes nothing.
            if (fromStoreId == toStoreId) throw new Exception("From and To store must be different.");
            if (items == null || items.Count == 0) throw new Exception("Add at least one item.");

            using (var tx = conn.BeginTransaction())
            {
                foreach (var line in items)
                {
                    if (string.IsNullOrWhiteSpace(line.Sku)) throw new Exception("SKU is required.");
                    if (line.Qty <= 0) throw new Exception("Quantity must be greater than 0.");

                    StockItem source;
                    string matchedBy;
                    // The source is resolved in the source store; matchedBy, when set, is appended
                    // to the error to show what the code was checked against.
                    if (!TryResolveStockByCode(conn, fromStoreId, line.Sku, out source, out matchedBy))
                    {
                        var hint = string.IsNullOrWhiteSpace(matchedBy) ? "" : " (" + matchedBy + ")";
                        throw new Exception("Source stock not found for code: " + line.Sku + hint);
                    }

                    // Only tracked items are checked against on-hand. Example: on hand 5 and a
                    // line of 7 gives 5 - 7 < 0, and the whole transfer throws; untracked items
                    // may go out in any quantity.
                    if (source.TrackStock == 1)
                    {
                        var currentQty = GetStockOnHand(conn, source.Id, tx);
                        if (currentQty - line.Qty < 0) throw new Exception("Insufficient stock for SKU: " + line.Sku);
                    }

                    StockItem destination;
                    // The destination is looked up by the resolved source SKU, not by the typed
                    // code, so a code that matched some other way still lands on the same SKU in
                    // the target store.
                    if (!TryGetStockBySkuAndStore(conn, toStoreId, source.Sku, out destination))
                    {
                        // A missing destination item is created as an active copy of the source's
                        // name, cost, unit, tracking flag and minimum stock.
                        using (var cmd = new MySqlCommand(@"INSERT INTO stock_items (store_id, sku, name, cost_price, unit, track_stock, active, min_stock)
VALUES (@sid, @sku, @name, @cost, @unit, @track, 1, @min);", conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@sid", toStoreId);
                            cmd.Parameters.AddWithValue("@sku", source.Sku);
                            cmd.Parameters.AddWithValue("@name", source.Name);
                            cmd.Parameters.AddWithValue("@cost", source.CostPrice);
                            cmd.Parameters.AddWithValue("@unit", source.Unit);
                            cmd.Parameters.AddWithValue("@track", source.TrackStock);
                            cmd.Parameters.AddWithValue("@min", source.MinStock);
                            cmd.ExecuteNonQuery();
                            // Only Id is filled on this local object, and Id is all the
                            // transfer_in movement below needs.
                            destination = new StockItem { Id = cmd.LastInsertedId };
                        }
                    }

                    // The transfer_out row carries the negated quantity against the source store,
                    // and the transfer_in row the positive quantity against the destination, so
                    // the two cancel across stores.
                    using (var cmd = new MySqlCommand(@"INSERT INTO stock_movements (store_id, stock_item_id, qty_delta, reason)
VALUES (@store_id, @sid, @qty, 'transfer_out');", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@store_id", fromStoreId);
                        cmd.Parameters.AddWithValue("@sid", source.Id);
                        cmd.Parameters.AddWithValue("@qty", -line.Qty);
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = new MySqlCommand(@"INSERT INTO stock_movements (store_id, stock_item_id, qty_delta, reason)
VALUES (@store_id, @sid, @qty, 'transfer_in');", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@store_id", toStoreId);
                        cmd.Parameters.AddWithValue("@sid", destination.Id);
                        cmd.Parameters.AddWithValue("@qty", line.Qty);
                        cmd.ExecuteNonQuery();
                    }
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Writes one 'adjustment' movement per line, signed as the line's delta, in the store the
        /// stock item belongs to. All lines commit together; an unknown SKU throws before Commit.
        /// stock_movements.reason holds only the movement kind, so the typed reason goes into the
        /// audit entry written after the commit.
        /// </summary>
        public static void InsertStockAdjust(MySqlConnection conn, string reason, List<AdjustItem> items)
        {
            // Every line goes through this one transaction; an unknown SKU throws from inside it
            // before Commit.
            using (var tx = conn.BeginTransaction())
            {
                foreach (var it in items)
                {
                    StockItem stockItem;
                    // The SKU is looked up in the default store each time round the loop, so only
                    // items of that store can be adjusted here.
                    if (!TryGetStockBySkuAndStore(conn, GetDefaultStoreId(conn, tx), it.Sku, out stockItem))
                        throw new Exception("Stock item not found for SKU: " + it.Sku);

                    // INSERT ... SELECT copies store_id from the stock_items row itself, so the
                    // movement's store always matches the item's own store.
                    using (var cmd = new MySqlCommand(@"INSERT INTO stock_movements (store_id, stock_item_id, qty_delta, reason)
SELECT store_id, id, @qty, 'adjustment' FROM stock_items WHERE id=@sid;", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@sid", stockItem.Id);
                        cmd.Parameters.AddWithValue("@qty", it.Qty);
                        cmd.ExecuteNonQuery();
                    }
                }

                tx.Commit();
            }

            // Audit text example: reason "Damaged" with A100 at -2 and B200 at 1.5 gives
            // "REASON=Damaged; A100=-2; B200=1.5". Invariant culture keeps the decimal point
            // fixed, and "0.###" drops trailing zeros. Because this runs after Commit, a failure
            // here leaves the movements in place.
            LogAudit(conn, "STOCK_ADJUST", "REASON=" + reason + "; " + string.Join("; ",
                items.ConvertAll(it => it.Sku + "=" + it.Qty.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))));
        }

        /// <summary>
        /// Reads one per-store setting. Both a missing row and a NULL value return defaultValue, so
        /// callers cannot tell the two apart.
        /// </summary>
        public static string GetConfigValue(MySqlConnection conn, long storeId, string key, string defaultValue = "")
        {
            // EnsureConfigTable is called before the read on every call.
            EnsureConfigTable(conn);
            using (var cmd = new MySqlCommand("SELECT value_text FROM config WHERE store_id=@sid AND key_name=@key LIMIT 1", conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@key", key);
                var val = cmd.ExecuteScalar();
                return val == null || val == DBNull.Value ? defaultValue : val.ToString();
            }
        }

        /// <summary>
        /// Returns the lowest store id, creating a store with code S01, named "Main Store", when
        /// the table is empty; S01 is also the code GetDefaultStoreCode falls back to.
        /// </summary>
        public static long GetOrCreateDefaultStoreId(MySqlConnection conn)
        {
            EnsureStoreProfileColumns(conn);
            using (var cmd = new MySqlCommand("SELECT id FROM stores ORDER BY id LIMIT 1", conn))
            {
                var val = cmd.ExecuteScalar();
                if (val != null && val != DBNull.Value)
                {
                    return Convert.ToInt64(val);
                }
            }

            using (var cmd = new MySqlCommand("INSERT INTO stores (code, name) VALUES ('S01', 'Main Store')", conn))
            {
                cmd.ExecuteNonQuery();
                // LastInsertedId is the auto-increment id of the row just inserted.
                return cmd.LastInsertedId;
            }
        }

        /// <summary>
        /// Runs the lookup outside any transaction by passing a null one.
        /// </summary>
        public static long GetDefaultStoreId(MySqlConnection conn)
        {
            return GetDefaultStoreId(conn, null);
        }

        /// <summary>
        /// Returns the lowest store id, the same store GetDefaultStoreCode reads. Unlike
        /// GetOrCreateDefaultStoreId it creates nothing: with no stores row it returns 1, the id of
        /// the first store in a new table, so a caller can hold an id that has no row yet.
        /// </summary>
        public static long GetDefaultStoreId(MySqlConnection conn, MySqlTransaction tx)
        {
            using (var cmd = new MySqlCommand("SELECT id FROM stores ORDER BY id LIMIT 1", conn, tx))
            {
                var val = cmd.ExecuteScalar();
                return val == null || val == DBNull.Value ? 1L : Convert.ToInt64(val);
            }
        }

        /// <summary>
        /// Code of the lowest-id store, or "S01" when no store row exists.
        /// </summary>
        public static string GetDefaultStoreCode(MySqlConnection conn)
        {
            using (var cmd = new MySqlCommand("SELECT code FROM stores ORDER BY id LIMIT 1", conn))
            {
                var val = cmd.ExecuteScalar();
                return val == null || val == DBNull.Value ? "S01" : val.ToString();
            }
        }

        /// <summary>
        /// Writes a setting with update-then-insert: the INSERT runs only when the UPDATE reports
        /// no affected rows. A null value is stored as an empty string, which GetConfigValue then
        /// returns as "" rather than its default.
        /// </summary>
        public static void SetConfigValue(MySqlConnection conn, long storeId, string key, string value)
        {
            EnsureConfigTable(conn);
            using (var cmd = new MySqlCommand("UPDATE config SET value_text=@val WHERE store_id=@sid AND key_name=@key", conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@key", key);
                cmd.Parameters.AddWithValue("@val", value ?? string.Empty);
                if (cmd.ExecuteNonQuery() > 0) return;
            }
            using (var cmd = new MySqlCommand("INSERT INTO config (store_id, key_name, value_text) VALUES (@sid, @key, @val)", conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@key", key);
                cmd.Parameters.AddWithValue("@val", value ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// One export row per active PLU of the store, ordered by PLU code.
        /// </summary>
        public static List<ScaleExportRow> GetScaleExportRows(MySqlConnection conn, long storeId)
        {
            var list = new List<ScaleExportRow>();
            const string sql = @"
SELECT p.plu_code, p.name, p.selling_price,
       COALESCE(MIN(b.barcode), '') AS barcode,
       p.embedded_type, p.scalable,
       COALESCE(tr.rate, 0) AS tax_rate
FROM plu_items p
LEFT JOIN plu_barcodes b ON b.plu_id = p.id
LEFT JOIN tax_rates tr ON tr.id = p.tax_rate_id
WHERE p.store_id=@sid AND p.active=1
GROUP BY p.id, p.plu_code, p.name, p.selling_price, p.embedded_type, p.scalable, tr.rate
ORDER BY p.plu_code;";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        list.Add(new ScaleExportRow
                        {
                            PluCode      = rd.IsDBNull(0) ? "" : rd.GetString(0),
                            Name         = rd.IsDBNull(1) ? "" : rd.GetString(1),
                            Price        = rd.IsDBNull(2) ? 0m : rd.GetDecimal(2),
                            Barcode      = rd.IsDBNull(3) ? "" : rd.GetString(3),
                            EmbeddedType = rd.IsDBNull(4) ? "none" : rd.GetString(4),
                            Scalable     = !rd.IsDBNull(5) && rd.GetInt32(5) == 1,
                            TaxRate      = rd.IsDBNull(6) ? 0m : rd.GetDecimal(6)
                        });
                    }
                }
            }
            return list;
        }

        // ── User role helpers ─────────────────────────────────────────────────

        public static HashSet<long> GetUserRoleIds(MySqlConnection conn, long userId)
        {
            // A set, so repeated user_roles rows collapse into one id.
            var set = new HashSet<long>();
            using (var cmd = new MySqlCommand("SELECT role_id FROM user_roles WHERE user_id=@uid", conn))
            {
                cmd.Parameters.AddWithValue("@uid", userId);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read()) set.Add(rd.GetInt64(0));
            }
            return set;
        }

        /// <summary>
        /// Creates a user and returns the new id. A blank PIN is stored as NULL; any other PIN is
        /// stored only as its HashPin hex.
        /// </summary>
        public static long InsertUser(MySqlConnection conn,
                                      string username, string displayName, string pin, bool active)
        {
            using (var cmd = new MySqlCommand(
                @"INSERT INTO users (username, display_name, pin_hash, active) VALUES (@u, @d, @p, @a)",
                conn))
            {
                cmd.Parameters.AddWithValue("@u", username);
                cmd.Parameters.AddWithValue("@d", displayName);
                cmd.Parameters.AddWithValue("@p", string.IsNullOrWhiteSpace(pin) ? (object)DBNull.Value : HashPin(pin));
                cmd.Parameters.AddWithValue("@a", active ? 1 : 0);
                cmd.ExecuteNonQuery();
                return cmd.LastInsertedId;
            }
        }

        public static void UpdateUser(MySqlConnection conn,
                                      long id, string displayName, string pin, bool active)
        {
            bool changePin = !string.IsNullOrWhiteSpace(pin);
            string sql = changePin
                ? "UPDATE users SET display_name=@d, pin_hash=@p, active=@a WHERE id=@id"
                : "UPDATE users SET display_name=@d, active=@a WHERE id=@id";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@d", displayName);
                if (changePin) cmd.Parameters.AddWithValue("@p", HashPin(pin));
                cmd.Parameters.AddWithValue("@a", active ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Replaces the user's roles: every existing link is deleted first, so an empty roleIds
        /// leaves the user with no roles.
        /// </summary>
        public static void SetUserRoles(MySqlConnection conn, long userId, IEnumerable<long> roleIds)
        {
            using (var del = new MySqlCommand("DELETE FROM user_roles WHERE user_id=@uid", conn))
            {
                del.Parameters.AddWithValue("@uid", userId);
                del.ExecuteNonQuery();
            }
            using (var ins = new MySqlCommand(
                @"INSERT INTO user_roles (user_id, role_id) VALUES (@uid, @rid)", conn))
            {
                // Both parameters are created once and given new values on each pass, so one
                // command serves every insert.
                ins.Parameters.Add("@uid", MySqlDbType.Int64);
                ins.Parameters.Add("@rid", MySqlDbType.Int64);
                foreach (long rid in roleIds)
                {
                    ins.Parameters["@uid"].Value = userId;
                    ins.Parameters["@rid"].Value = rid;
                    ins.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Removes the role's user and permission links before the roles row itself, so no link row
        /// is left pointing at the deleted id.
        /// </summary>
        public static void DeleteRole(MySqlConnection conn, long roleId)
        {
            using (var c = new MySqlCommand("DELETE FROM user_roles WHERE role_id=@id", conn))
            {
                c.Parameters.AddWithValue("@id", roleId);
                c.ExecuteNonQuery();
            }
            using (var c = new MySqlCommand("DELETE FROM role_permissions WHERE role_id=@id", conn))
            {
                c.Parameters.AddWithValue("@id", roleId);
                c.ExecuteNonQuery();
            }
            using (var c = new MySqlCommand("DELETE FROM roles WHERE id=@id", conn))
            {
                c.Parameters.AddWithValue("@id", roleId);
                c.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// SHA-256 of the PIN's UTF-8 bytes, written as lowercase hex: each of the 32 bytes becomes
        /// two characters, so every hash is 64 characters long.
        /// </summary>
        private static string HashPin(string pin)
        {
            using (var sha = SHA256.Create())
            {
                var b = sha.ComputeHash(Encoding.UTF8.GetBytes(pin));
                var sb = new StringBuilder();
                foreach (var x in b) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
