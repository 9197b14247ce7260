/*
 * Writes a finished till sale inside a transaction that the caller owns. Every write method takes
 * the same connection and transaction, so all of them commit or roll back together. The numbering
 * helpers first claim a receipt number, an order number and a daily stub number from counter rows.
 * InsertSale then writes the header using the totals in the _last* fields and returns the new sale
 * id. Lines from _lines, return links, tenders, account charges, stock movements and web-order
 * settlement all need that id, so they come after it. TryGetAccountForSale is the exception: it
 * opens its own connection and uses no transaction.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    public partial class FrmMainPos
    {
        /// <summary>
        /// Settles the web order held in AppSession.ActiveWebOrderId against the saved sale. It
        /// does nothing when no web order is active, which makes it harmless to call for ordinary
        /// till sales.
        /// </summary>
        private void MarkWebOrderPaid(MySqlConnection conn, MySqlTransaction tx, long saleId)
        {
            if (AppSession.ActiveWebOrderId <= 0)
                return;

            // Marks the order paid and records which sale paid it. Because this runs in the sale's
            // transaction, a rollback also leaves the order unpaid.
            const string sql = @"
UPDATE web_orders
SET status='paid', payment_status='paid', sale_id=@sale_id, paid_at=NOW(), updated_at=NOW()
WHERE id=@id;";

            using (var cmd = new MySqlCommand(sql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@id", AppSession.ActiveWebOrderId);
                cmd.Parameters.AddWithValue("@sale_id", saleId);
                cmd.ExecuteNonQuery();
            }

            // Only reservations still 'active' become 'converted'. The release fields are cleared
            // so the row no longer reads as released; reservations in any other status are left as
            // they are.
            const string sqlReservations = @"
UPDATE web_order_stock_reservations
SET status='converted', converted_at=NOW(), released_at=NULL, release_reason=NULL
WHERE web_order_id=@id AND status='active';";

            using (var cmd = new MySqlCommand(sqlReservations, conn, tx))
            {
                cmd.Parameters.AddWithValue("@id", AppSession.ActiveWebOrderId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the next receipt number for this store and terminal, formatted as
        /// StoreCode-PosCode-sequence.
        /// </summary>
        private string NextReceiptNo(MySqlConnection conn, MySqlTransaction tx, long storeId, long terminalId)
        {
            // This upsert inserts a counter starting at 1 when no row matches the key, and
            // otherwise adds one to last_seq. LAST_INSERT_ID(expr) stores the new value for this
            // connection, so the SELECT below reads it back without a second query on the counter
            // table. The updated row stays locked until the transaction ends, so two terminals
            // sharing a counter row cannot get the same number.
            using (var cmd = new MySqlCommand(@"INSERT INTO receipt_counters (store_id, terminal_id, last_seq)
VALUES (@sid, @tid, LAST_INSERT_ID(1))
ON DUPLICATE KEY UPDATE last_seq = LAST_INSERT_ID(last_seq + 1);", conn, tx))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@tid", terminalId);
                cmd.ExecuteNonQuery();
            }

            int seq;
            using (var cmd = new MySqlCommand("SELECT LAST_INSERT_ID();", conn, tx))
                seq = Convert.ToInt32(cmd.ExecuteScalar());

            // The sequence is zero-padded to six digits; for example, 42 becomes "000042". Values
            // above 999999 simply print with more digits.
            return AppSession.StoreCode + "-" + AppSession.PosCode + "-" + seq.ToString("000000");
        }

        /// <summary>
        /// For a web order, reuses a positive number already stored on that order, so every call
        /// for the same order returns the same value. Otherwise it claims a new number and writes
        /// it back to the order. Without an active web order it just claims the next number.
        /// </summary>
        private long ResolveSaleSimpleOrderNo(MySqlConnection conn, MySqlTransaction tx, long storeId)
        {
            if (AppSession.ActiveWebOrderId > 0)
            {
                using (var cmd = new MySqlCommand("SELECT simple_order_no FROM web_orders WHERE id = @id LIMIT 1;", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", AppSession.ActiveWebOrderId);
                    var existing = cmd.ExecuteScalar();
                    // A NULL or non-positive stored value counts as "no number yet", and the code
                    // falls through to claim a fresh one.
                    if (existing != null && existing != DBNull.Value)
                    {
                        long stubNo = Convert.ToInt64(existing);
                        if (stubNo > 0)
                            return stubNo;
                    }
                }

                long claimed = NextSimpleOrderNo(conn, tx, storeId);
                using (var cmd = new MySqlCommand("UPDATE web_orders SET simple_order_no = @simple_order_no WHERE id = @id;", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@simple_order_no", claimed);
                    cmd.Parameters.AddWithValue("@id", AppSession.ActiveWebOrderId);
                    cmd.ExecuteNonQuery();
                }
                return claimed;
            }

            return NextSimpleOrderNo(conn, tx, storeId);
        }

        /// <summary>
        /// Same LAST_INSERT_ID upsert pattern as NextReceiptNo, but the counter is per store only,
        /// so all terminals in a store share one sequence.
        /// </summary>
        private long NextSimpleOrderNo(MySqlConnection conn, MySqlTransaction tx, long storeId)
        {
            using (var cmd = new MySqlCommand(
                @"INSERT INTO order_number_counters (store_id, last_seq)
VALUES (@sid, LAST_INSERT_ID(1))
ON DUPLICATE KEY UPDATE last_seq = LAST_INSERT_ID(last_seq + 1);", conn, tx))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.ExecuteNonQuery();
            }

            using (var cmd = new MySqlCommand("SELECT LAST_INSERT_ID();", conn, tx))
            {
                object v = cmd.ExecuteScalar();
                // If the scalar comes back null, the result is 0. InsertSale then stores NULL for
                // the order number, because it only keeps values above 0.
                return Convert.ToInt64(v ?? 0);
            }
        }

        /// <summary>
        /// Mirrors ResolveSaleSimpleOrderNo for the daily stub. A web order that already has a stub
        /// keeps both its stored number and its stored date. For example, an order stubbed on an
        /// earlier day keeps that earlier date rather than today's.
        /// </summary>
        private DailyOrderStub ResolveSaleDailyOrderStub(MySqlConnection conn, MySqlTransaction tx, long storeId)
        {
            if (AppSession.ActiveWebOrderId > 0)
            {
                using (var cmd = new MySqlCommand(
                    @"
SELECT daily_order_stub_date, daily_order_stub_no
FROM web_orders
WHERE id = @id
LIMIT 1;", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", AppSession.ActiveWebOrderId);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        // Both columns must be non-NULL and the number must be positive; otherwise
                        // a new stub is claimed and saved on the order.
                        if (rdr.Read() && !rdr.IsDBNull(0) && !rdr.IsDBNull(1))
                        {
                            long existingNo = rdr.GetInt64(1);
                            if (existingNo > 0)
                            {
                                return new DailyOrderStub
                                {
                                    BusinessDate = rdr.GetDateTime(0).Date,
                                    Number = existingNo
                                };
                            }
                        }
                    }
                }

                DailyOrderStub claimed = NextDailyOrderStub(conn, tx, storeId);
                using (var cmd = new MySqlCommand(
                    @"
UPDATE web_orders
SET daily_order_stub_date = @business_date,
    daily_order_stub_no = @daily_order_stub_no
WHERE id = @id;", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@business_date", claimed.BusinessDate);
                    cmd.Parameters.AddWithValue("@daily_order_stub_no", claimed.Number);
                    cmd.Parameters.AddWithValue("@id", AppSession.ActiveWebOrderId);
                    cmd.ExecuteNonQuery();
                }

                return claimed;
            }

            return NextDailyOrderStub(conn, tx, storeId);
        }

        /// <summary>
        /// Takes the business date from the database server's CURDATE rather than the client clock,
        /// so all terminals agree on the day. The counter is keyed by store and date, so each new
        /// date starts its own sequence at 1.
        /// </summary>
        private DailyOrderStub NextDailyOrderStub(MySqlConnection conn, MySqlTransaction tx, long storeId)
        {
            DateTime businessDate;
            using (var cmd = new MySqlCommand("SELECT CURDATE();", conn, tx))
                businessDate = Convert.ToDateTime(cmd.ExecuteScalar()).Date;

            using (var cmd = new MySqlCommand(
                @"INSERT INTO order_daily_stub_counters (store_id, business_date, last_seq)
VALUES (@sid, @business_date, LAST_INSERT_ID(1))
ON DUPLICATE KEY UPDATE last_seq = LAST_INSERT_ID(last_seq + 1);", conn, tx))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@business_date", businessDate);
                cmd.ExecuteNonQuery();
            }

            using (var cmd = new MySqlCommand("SELECT LAST_INSERT_ID();", conn, tx))
            {
                object v = cmd.ExecuteScalar();
                // As with the order number, a null scalar becomes 0, and InsertSale stores NULL
                // for a stub number of 0 or less.
                return new DailyOrderStub { BusinessDate = businessDate, Number = Convert.ToInt64(v ?? 0) };
            }
        }

        private long InsertSale(
            MySqlConnection conn,
            MySqlTransaction tx,
            long storeId,
            long terminalId,
            string saleNo,
            long simpleOrderNo,
            DailyOrderStub dailyOrderStub,
            string status,
            bool isLayBy,
            decimal laybyBalance,
            string laybyCustomerName,
            string laybyCustomerPhone,
            long? returnOfSaleId)
        {
            const string sql = @"INSERT INTO sales
(store_id, terminal_id, cashier_id, sale_no, simple_order_no, daily_order_stub_date, daily_order_stub_no, status, subtotal, discount_total, tax_total, total,
 is_layby, layby_balance, layby_customer_name, layby_customer_phone, return_of_sale_id, created_at, completed_at)
VALUES
(@sid, @tid, @cashier_id, @sale_no, @simple_order_no, @daily_order_stub_date, @daily_order_stub_no, @status, @subtotal, @discount, @tax, @total,
 @is_layby, @layby_balance, @layby_customer_name, @layby_customer_phone, @return_of_sale_id, NOW(), NOW());";

            using (var cmd = new MySqlCommand(sql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@tid", terminalId);

                // A cashier id of 0 or less is stored as NULL instead of a number.
                if (AppSession.CashierId > 0)
                    cmd.Parameters.AddWithValue("@cashier_id", AppSession.CashierId);
                else
                    cmd.Parameters.AddWithValue("@cashier_id", DBNull.Value);

                cmd.Parameters.AddWithValue("@sale_no", saleNo);
                cmd.Parameters.AddWithValue("@simple_order_no", simpleOrderNo > 0 ? (object)simpleOrderNo : DBNull.Value);
                // A null stub stores NULL for both date and number. A stub whose number is 0 or
                // less keeps its date but stores NULL for the number.
                cmd.Parameters.AddWithValue("@daily_order_stub_date", dailyOrderStub == null ? (object)DBNull.Value : dailyOrderStub.BusinessDate);
                cmd.Parameters.AddWithValue("@daily_order_stub_no", dailyOrderStub == null || dailyOrderStub.Number <= 0 ? (object)DBNull.Value : dailyOrderStub.Number);
                cmd.Parameters.AddWithValue("@status", status);
                cmd.Parameters.AddWithValue("@subtotal", _lastSubtotal);
                cmd.Parameters.AddWithValue("@discount", _lastDiscount);
                cmd.Parameters.AddWithValue("@tax", _lastVat);
                cmd.Parameters.AddWithValue("@total", _lastTotal);
                cmd.Parameters.AddWithValue("@is_layby", isLayBy ? 1 : 0);
                cmd.Parameters.AddWithValue("@layby_balance", laybyBalance);
                cmd.Parameters.AddWithValue("@layby_customer_name", string.IsNullOrWhiteSpace(laybyCustomerName) ? (object)DBNull.Value : laybyCustomerName);
                cmd.Parameters.AddWithValue("@layby_customer_phone", string.IsNullOrWhiteSpace(laybyCustomerPhone) ? (object)DBNull.Value : laybyCustomerPhone);
                // A missing return source, or one that is 0 or less, is stored as NULL, so only
                // real return sales link back to an original sale.
                cmd.Parameters.AddWithValue("@return_of_sale_id", returnOfSaleId.HasValue && returnOfSaleId.Value > 0 ? (object)returnOfSaleId.Value : DBNull.Value);
                cmd.ExecuteNonQuery();
                return cmd.LastInsertedId;
            }
        }

        /// <summary>
        /// Inserts one sale_items row per entry in _lines and returns the new row ids, in the same
        /// order, with each line's return source. InsertReturnLinks needs these to link returned
        /// lines to the original sale.
        /// </summary>
        private List<InsertedSaleItemLink> InsertSaleItems(MySqlConnection conn, MySqlTransaction tx, long saleId)
        {
            var inserted = new List<InsertedSaleItemLink>();

            foreach (var line in _lines)
            {
                const string sql = @"INSERT INTO sale_items
(sale_id, plu_id, description, qty, unit_price, discount, tax_amount, line_total, is_void)
VALUES
(@sale_id, @plu_id, @desc, @qty, @unit_price, @discount, @tax, @line_total, 0);";

                using (var cmd = new MySqlCommand(sql, conn, tx))
                {
                    // The sale-level discount is shared across lines in proportion to each line's
                    // gross value. For example, with a subtotal of 100 and a discount of 10, a
                    // line worth 25 gets 2.5. The discount is only spread when both subtotal and
                    // discount are positive.
                    decimal lineGross = line.Qty * line.UnitPrice;
                    decimal lineDiscount = 0m;
                    if (_lastSubtotal > 0m && _lastDiscount > 0m)
                        lineDiscount = _lastDiscount * (lineGross / _lastSubtotal);

                    decimal lineNet = lineGross - lineDiscount;
                    // Outside return mode, a line's net value is clamped at 0. In return mode,
                    // negative values are kept so refunds stay negative.
                    if (!_isReturnMode && lineNet < 0m)
                        lineNet = 0m;

                    // Treats the price as tax-inclusive and extracts the tax already inside it.
                    // For example, a net of 22.5 at a rate of 0.15 gives 22.5 × 0.15 / 1.15 ≈
                    // 2.93. The result is not rounded here.
                    decimal lineTax = line.TaxRate <= 0m
                        ? 0m
                        : lineNet * line.TaxRate / (1m + line.TaxRate);

                    cmd.Parameters.AddWithValue("@sale_id", saleId);

                    if (line.PluId > 0)
                        cmd.Parameters.AddWithValue("@plu_id", line.PluId);
                    else
                        cmd.Parameters.AddWithValue("@plu_id", DBNull.Value);

                    cmd.Parameters.AddWithValue("@desc", line.Name);
                    cmd.Parameters.AddWithValue("@qty", line.Qty);
                    cmd.Parameters.AddWithValue("@unit_price", line.UnitPrice);
                    cmd.Parameters.AddWithValue("@discount", lineDiscount);
                    cmd.Parameters.AddWithValue("@tax", lineTax);
                    // line_total stores the gross value (qty × unit price); the line's discount is
                    // stored in its own column.
                    cmd.Parameters.AddWithValue("@line_total", lineGross);
                    cmd.ExecuteNonQuery();

                    inserted.Add(new InsertedSaleItemLink
                    {
                        SaleItemId = cmd.LastInsertedId,
                        ReturnSourceSaleId = line.ReturnSourceSaleId,
                        ReturnSourceSaleItemId = line.ReturnSourceSaleItemId,
                        ReturnQty = Math.Abs(line.ReturnSourceQty)
                    });
                }
            }

            return inserted;
        }

        /// <summary>
        /// Writes one sale_return_links row for each returned line, tying the new line to the
        /// original sale line it refunds.
        /// </summary>
        private void InsertReturnLinks(MySqlConnection conn, MySqlTransaction tx, long returnSaleId, IEnumerable<InsertedSaleItemLink> insertedSaleItems)
        {
            foreach (var link in insertedSaleItems)
            {
                // Lines with no source sale item, or with a returned quantity of 0 or less, are
                // skipped.
                if (!link.ReturnSourceSaleItemId.HasValue || link.ReturnQty <= 0m)
                    continue;

                const string sql = @"
INSERT INTO sale_return_links
(return_sale_id, return_sale_item_id, original_sale_id, original_sale_item_id, returned_qty)
VALUES
(@return_sale_id, @return_sale_item_id, @original_sale_id, @original_sale_item_id, @returned_qty);";

                using (var cmd = new MySqlCommand(sql, conn, tx))
                {
                    cmd.Parameters.AddWithValue("@return_sale_id", returnSaleId);
                    cmd.Parameters.AddWithValue("@return_sale_item_id", link.SaleItemId);
                    // When a line carries no source sale id of its own, the form's
                    // _activeReturnSourceSaleId is used instead.
                    cmd.Parameters.AddWithValue("@original_sale_id", link.ReturnSourceSaleId ?? _activeReturnSourceSaleId);
                    cmd.Parameters.AddWithValue("@original_sale_item_id", link.ReturnSourceSaleItemId.Value);
                    cmd.Parameters.AddWithValue("@returned_qty", link.ReturnQty);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Records one payment against the sale. amount is what counts toward the sale;
        /// tenderedAmount and changeAmount record the cash handed over and given back.
        /// </summary>
        private void InsertTender(
            MySqlConnection conn,
            MySqlTransaction tx,
            long saleId,
            long tenderId,
            decimal amount,
            decimal tenderedAmount,
            decimal changeAmount)
        {
            const string sql = @"INSERT INTO sale_tenders
(sale_id, tender_id, amount, tendered_amount, change_amount)
VALUES
(@sale_id, @tender_id, @amount, @tendered_amount, @change_amount);";

            using (var cmd = new MySqlCommand(sql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@sale_id", saleId);
                cmd.Parameters.AddWithValue("@tender_id", tenderId);
                cmd.Parameters.AddWithValue("@amount", amount);
                cmd.Parameters.AddWithValue("@tendered_amount", tenderedAmount);
                cmd.Parameters.AddWithValue("@change_amount", changeAmount);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// FOR UPDATE locks the account row until the transaction ends. That lets the balance
        /// checked here match the balance InsertAccountSaleTransaction later updates, and a
        /// concurrent sale on the same account must wait. This must therefore run first, in the
        /// same transaction.
        /// </summary>
        private static void ValidateAndLockAccountSale(MySqlConnection conn, MySqlTransaction tx, long accountId, long storeId, decimal chargeAmount)
        {
            const string sql = @"
SELECT store_id, balance, credit_limit, active
FROM accounts
WHERE id=@account_id
FOR UPDATE;";

            long accountStoreId;
            decimal balance;
            decimal creditLimit;
            int active;

            using (var cmd = new MySqlCommand(sql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@account_id", accountId);
                using (var rdr = cmd.ExecuteReader())
                {
                    if (!rdr.Read())
                        throw new InvalidOperationException("Customer account not found.");

                    accountStoreId = rdr.GetInt64(0);
                    balance = rdr.IsDBNull(1) ? 0m : rdr.GetDecimal(1);
                    creditLimit = rdr.IsDBNull(2) ? 0m : rdr.GetDecimal(2);
                    // A NULL active flag reads as 0, so an account without a flag is treated as
                    // inactive.
                    active = rdr.IsDBNull(3) ? 0 : rdr.GetInt32(3);
                }
            }

            if (active != 1)
                throw new InvalidOperationException("The selected customer account is inactive.");

            if (accountStoreId != storeId)
                throw new InvalidOperationException("The selected customer account belongs to another store.");

            // A credit limit of 0 or NULL means no limit. Otherwise the new balance may reach the
            // limit but not pass it. For example, with a balance of 450 and a limit of 500, a
            // charge of 50 passes and a charge of 60 throws.
            if (creditLimit > 0m && (balance + chargeAmount) > creditLimit)
                throw new InvalidOperationException("This sale would exceed the account credit limit.");
        }

        /// <summary>
        /// Writes the account ledger row and moves the balance by the same amount, so both stay in
        /// step. The sign of amount comes from the caller. Returns are logged as 'adjustment' and
        /// everything else as 'charge'.
        /// </summary>
        private static void InsertAccountSaleTransaction(MySqlConnection conn, MySqlTransaction tx, long accountId, long saleId, decimal amount, bool isReturn)
        {
            const string txSql = @"
INSERT INTO account_transactions
(account_id, sale_id, amount, type)
VALUES
(@account_id, @sale_id, @amount, @type);";

            using (var cmd = new MySqlCommand(txSql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@account_id", accountId);
                cmd.Parameters.AddWithValue("@sale_id", saleId);
                cmd.Parameters.AddWithValue("@amount", amount);
                cmd.Parameters.AddWithValue("@type", isReturn ? "adjustment" : "charge");
                cmd.ExecuteNonQuery();
            }

            const string balanceSql = @"
UPDATE accounts
SET balance=balance + @amount
WHERE id=@account_id;";

            using (var cmd = new MySqlCommand(balanceSql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@account_id", accountId);
                cmd.Parameters.AddWithValue("@amount", amount);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Finds the account a sale was charged to, returning false for a sale id of 0 or less or
        /// when nothing is found. It opens its own connection with no transaction, so it cannot see
        /// uncommitted rows from a sale still being written. Only 'charge' rows match, so returns
        /// logged as 'adjustment' are not found.
        /// </summary>
        private static bool TryGetAccountForSale(long saleId, out long accountId, out string accountName)
        {
            accountId = 0;
            accountName = "";

            if (saleId <= 0)
                return false;

            const string sql = @"
SELECT a.id,
       CONCAT(a.account_no, ' - ', a.name)
FROM account_transactions atx
JOIN accounts a ON a.id=atx.account_id
WHERE atx.sale_id=@sale_id
  AND atx.type='charge'
LIMIT 1;";

            using (var conn = PosDatabase.OpenConnection())
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@sale_id", saleId);
                using (var rdr = cmd.ExecuteReader())
                {
                    if (!rdr.Read())
                        return false;

                    accountId = rdr.GetInt64(0);
                    accountName = rdr.IsDBNull(1) ? "" : rdr.GetString(1);
                    return true;
                }
            }
        }

        /// <summary>
        /// Posts stock changes for each sale line. A line maps either to one stock item or to
        /// several linked items scaled by a ratio. Lines that are null, have no PLU, or have a
        /// quantity of 0 are skipped.
        /// </summary>
        private void InsertStockMovements(MySqlConnection conn, MySqlTransaction tx, long storeId, long saleId)
        {
            foreach (var line in _lines)
            {
                if (line == null || line.PluId <= 0 || line.Qty == 0)
                    continue;

                string reason = line.Qty < 0 ? "return" : "sale";

                // Sales decrement stock; return lines increment it.
                decimal qtyDeltaPerUnit = -line.Qty;

                // The line's own stock item id is tried first. Failing that, the PLU's tracked
                // stock item is looked up; only if neither exists are the linked items used.
                long? stockItemId = line.StockItemId;
                if (!stockItemId.HasValue || stockItemId.Value <= 0)
                    stockItemId = GetPluStockItemId(conn, tx, line.PluId);

                if (stockItemId.HasValue && stockItemId.Value > 0)
                {
                    InsertStockMovement(conn, tx, storeId, stockItemId.Value, saleId, qtyDeltaPerUnit, reason);
                    continue;
                }

                foreach (var link in GetPluStockLinks(conn, tx, line.PluId))
                {
                    // Each linked item moves by the line quantity times its ratio. For example,
                    // selling 2 of a PLU with a ratio of 0.5 moves that stock item by -1.
                    decimal linkedQtyDelta = qtyDeltaPerUnit * link.Ratio;
                    if (linkedQtyDelta == 0)
                        continue;

                    InsertStockMovement(conn, tx, storeId, link.StockItemId, saleId, linkedQtyDelta, reason);
                }
            }
        }

        /// <summary>
        /// Appends one stock movement row; qtyDelta is negative for stock going out and positive
        /// for stock coming back.
        /// </summary>
        private void InsertStockMovement(MySqlConnection conn, MySqlTransaction tx, long storeId, long stockItemId, long saleId, decimal qtyDelta, string reason)
        {
            const string sql = @"INSERT INTO stock_movements (store_id, stock_item_id, sale_id, qty_delta, reason)
VALUES (@sid, @stock_id, @sale_id, @qty, @reason);";

            using (var cmd = new MySqlCommand(sql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@stock_id", stockItemId);
                cmd.Parameters.AddWithValue("@sale_id", saleId);
                cmd.Parameters.AddWithValue("@qty", qtyDelta);
                cmd.Parameters.AddWithValue("@reason", reason);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the PLU's direct stock item, but only when that item has track_stock set;
        /// otherwise it returns null so the caller falls back to the linked items.
        /// </summary>
        private long? GetPluStockItemId(MySqlConnection conn, MySqlTransaction tx, long pluId)
        {
            const string sql = @"
SELECT s.id
FROM plu_items p
JOIN stock_items s ON s.id = p.stock_item_id
WHERE p.id=@id AND s.track_stock = 1
LIMIT 1;";

            using (var cmd = new MySqlCommand(sql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@id", pluId);
                object v = cmd.ExecuteScalar();
                return v == null || v == DBNull.Value ? (long?)null : Convert.ToInt64(v);
            }
        }

        /// <summary>
        /// Loads every tracked stock item linked to the PLU with its ratio. The list is fully read
        /// before returning, so the reader is closed before the caller runs further commands on the
        /// same connection.
        /// </summary>
        private IEnumerable<StockLink> GetPluStockLinks(MySqlConnection conn, MySqlTransaction tx, long pluId)
        {
            var list = new List<StockLink>();

            const string sql = @"
SELECT l.stock_item_id, l.sale_to_stock_ratio
FROM plu_stock_links l
JOIN stock_items s ON s.id = l.stock_item_id
WHERE l.plu_id=@id AND s.track_stock = 1;";

            using (var cmd = new MySqlCommand(sql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@id", pluId);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        long stockItemId = rdr.GetInt64(0);
                        // A NULL or zero ratio is treated as 1, so a linked item is never given a
                        // zero movement from its ratio.
                        decimal ratio = rdr.IsDBNull(1) ? 1m : rdr.GetDecimal(1);
                        if (ratio == 0)
                            ratio = 1m;
                        list.Add(new StockLink { StockItemId = stockItemId, Ratio = ratio });
                    }
                }
            }

            return list;
        }
    }
}
