/*
 * Reads and writes back-office records over an open MySQL connection that the caller supplies, and
 * turns the rows into list items, a shift report object or plain-text documents. Every method runs
 * its own parameterised commands. It disposes each reader before the next command starts, because
 * a MySql.Data connection allows only one open reader at a time. GetShiftReport chains three
 * queries, and the store id, terminal id and time window from the first one scope the second. The
 * receipt and GRV methods read a header row, then its item lines, and build the text in one
 * StringBuilder. The private helpers read single store settings or map one VAT-period row, and
 * leave the query to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal static partial class DbHelper
    {
        /// <summary>
        /// Returns every cash movement of one shift, newest first, with ties on the same timestamp
        /// broken by the higher id first. An unknown shift id gives an empty list, not null.
        /// </summary>
        public static List<CashMovementRow> GetCashMovements(MySqlConnection conn, long shiftId)
        {
            var list = new List<CashMovementRow>();
            // The inner join on terminals drops movements whose terminal row is missing, while the
            // left join on users keeps movements with no matching user. The cashier name falls
            // back from display name to username to the movement's own cashier code, then to an
            // empty string.
            using (var cmd = new MySqlCommand(@"
SELECT cm.created_at, cm.move_type, cm.amount, cm.reason,
       COALESCE(u.display_name, u.username, cm.cashier_code, '') AS cashier,
       t.terminal_code
FROM cash_movements cm
JOIN terminals t ON t.id = cm.terminal_id
LEFT JOIN users u ON u.id = cm.cashier_id
WHERE cm.shift_id=@id
ORDER BY cm.created_at DESC, cm.id DESC;", conn))
            {
                cmd.Parameters.AddWithValue("@id", shiftId);

                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // NULL columns become neutral values (DateTime.MinValue, empty string,
                        // zero), so callers can bind the rows without null checks.
                        list.Add(new CashMovementRow
                        {
                            CreatedAt = rdr.IsDBNull(0) ? DateTime.MinValue : rdr.GetDateTime(0),
                            MoveType = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                            Amount = rdr.IsDBNull(2) ? 0m : rdr.GetDecimal(2),
                            Reason = rdr.IsDBNull(3) ? "" : rdr.GetString(3),
                            Cashier = rdr.IsDBNull(4) ? "" : rdr.GetString(4),
                            TerminalCode = rdr.IsDBNull(5) ? "" : rdr.GetString(5)
                        });
                    }
                }
            }

            return list;
        }
        /// <summary>
        /// Builds a shift report in three steps on the same connection and returns null when the
        /// shift id is not found. The two totals queries run only after the first query has filled
        /// info and the store and terminal ids.
        /// </summary>
        public static ShiftReportRow GetShiftReport(MySqlConnection conn, long shiftId)
        {
            ShiftReportRow info = null;
            long storeId = 0;
            long terminalId = 0;

            // 1) Base shift info
            using (var cmd = new MySqlCommand(@"
SELECT sh.id, st.code, t.terminal_code,
       COALESCE(u.display_name, u.username, sh.cashier_code, '') AS cashier,
       sh.opened_at, sh.closed_at, sh.opening_float, sh.expected_cash, sh.closing_cash, sh.variance, sh.status,
       sh.store_id, sh.terminal_id
FROM shifts sh
JOIN stores st ON st.id = sh.store_id
JOIN terminals t ON t.id = sh.terminal_id
LEFT JOIN users u ON u.id = sh.cashier_id
WHERE sh.id=@id
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@id", shiftId);

                using (var rdr = cmd.ExecuteReader())
                {
                    // Returning here skips both totals queries, so a null result means there is no
                    // shift row, not that the shift had zero sales.
                    if (!rdr.Read()) return null;

                    info = new ShiftReportRow
                    {
                        Id = rdr.GetInt64(0),
                        StoreCode = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                        TerminalCode = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                        Cashier = rdr.IsDBNull(3) ? "" : rdr.GetString(3),
                        OpenedAt = rdr.IsDBNull(4) ? DateTime.MinValue : rdr.GetDateTime(4),
                        ClosedAt = rdr.IsDBNull(5) ? (DateTime?)null : rdr.GetDateTime(5),
                        OpeningFloat = rdr.IsDBNull(6) ? 0m : rdr.GetDecimal(6),
                        ExpectedCash = rdr.IsDBNull(7) ? 0m : rdr.GetDecimal(7),
                        ClosingCash = rdr.IsDBNull(8) ? (decimal?)null : rdr.GetDecimal(8),
                        Variance = rdr.IsDBNull(9) ? (decimal?)null : rdr.GetDecimal(9),
                        Status = rdr.IsDBNull(10) ? "" : rdr.GetString(10)
                    };

                    // The store and terminal ids are not kept on the report object. They live only
                    // in these locals, which scope the sales query below.
                    storeId = rdr.GetInt64(11);
                    terminalId = rdr.GetInt64(12);
                }
            }

            // 2) Sales totals from linked sales records
            using (var totalsCmd = new MySqlCommand(@"
SELECT
    COALESCE(SUM(CASE WHEN UPPER(t.code) = 'CASH' THEN st.amount ELSE 0 END), 0) AS cash_sales,
    COALESCE(SUM(CASE WHEN UPPER(t.code) = 'CARD' THEN st.amount ELSE 0 END), 0) AS card_sales,
    COALESCE(SUM(CASE WHEN UPPER(t.code) = 'LAYBY' THEN st.amount ELSE 0 END), 0) AS layby_sales
FROM sales s
JOIN sale_tenders st ON st.sale_id = s.id
JOIN tenders t ON t.id = st.tender_id
WHERE s.store_id = @sid
  AND s.terminal_id = @tid
  AND s.created_at >= @opened_at
  AND (@closed_at IS NULL OR s.created_at <= @closed_at)
  AND s.status IN ('completed', 'return');", conn))
            {
                // A sale counts toward the shift when it has the same store and terminal, falls
                // inside the open-to-close window and has status completed or return. Tender codes
                // compare case-insensitively through UPPER, and tenders other than cash, card and
                // layby are left out. A split sale paid with 50 cash and 30 card adds 50 to
                // CashSales and 30 to CardSales.
                totalsCmd.Parameters.AddWithValue("@sid", storeId);
                totalsCmd.Parameters.AddWithValue("@tid", terminalId);
                totalsCmd.Parameters.AddWithValue("@opened_at", info.OpenedAt);
                // Casting the nullable to object yields null for a shift that is still open.
                // DBNull is then sent, so the @closed_at IS NULL test passes and the window runs
                // from opening with no upper bound.
                totalsCmd.Parameters.AddWithValue("@closed_at", (object)info.ClosedAt ?? DBNull.Value);

                using (var rdr = totalsCmd.ExecuteReader())
                {
                    // An aggregate query with COALESCE always returns one row, with zero where
                    // nothing matched; the IsDBNull checks are a further guard on that row.
                    if (rdr.Read())
                    {
                        info.CashSales = rdr.IsDBNull(0) ? 0m : rdr.GetDecimal(0);
                        info.CardSales = rdr.IsDBNull(1) ? 0m : rdr.GetDecimal(1);
                        info.LayBySales = rdr.IsDBNull(2) ? 0m : rdr.GetDecimal(2);
                    }
                }
            }

            // 3) Cash movements summary
            using (var cmCmd = new MySqlCommand(@"
SELECT
    COALESCE(SUM(CASE WHEN move_type = 'cash_in' THEN amount ELSE 0 END), 0) AS cash_in_total,
    COALESCE(SUM(CASE WHEN move_type IN ('cash_out', 'safe_drop') THEN amount ELSE 0 END), 0) AS cash_out_total
FROM cash_movements
WHERE shift_id = @id;", conn))
            {
                // Cash-ins are summed on their own, while cash-outs and safe drops share one
                // total; other move types are not counted. Expected cash and variance are taken
                // from the shift row as stored, not worked out from these sums.
                cmCmd.Parameters.AddWithValue("@id", shiftId);

                using (var rdr = cmCmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        info.CashInTotal = rdr.IsDBNull(0) ? 0m : rdr.GetDecimal(0);
                        info.CashOutTotal = rdr.IsDBNull(1) ? 0m : rdr.GetDecimal(1);
                    }
                }
            }

            return info;
        }

        /// <summary>
        /// Builds a plain-text receipt for one sale. It returns false with the text left empty when
        /// the sale id has no row, and otherwise returns true with the full text.
        /// </summary>
        public static bool TryGetSaleReceiptText(MySqlConnection conn, long saleId, out string text)
        {
            text = string.Empty;

            string saleNo;
            DateTime createdAt;
            string storeCode;
            string terminalCode;
            string cashier;
            decimal subtotal, discount, tax, total;

            using (var cmd = new MySqlCommand(@"
SELECT s.sale_no, s.created_at, st.code, t.terminal_code,
       COALESCE(u.display_name, u.username, '') AS cashier,
       s.subtotal, s.discount_total, s.tax_total, s.total
FROM sales s
JOIN stores st ON st.id = s.store_id
JOIN terminals t ON t.id = s.terminal_id
LEFT JOIN users u ON u.id = s.cashier_id
WHERE s.id=@id
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@id", saleId);

                using (var rdr = cmd.ExecuteReader())
                {
                    // Returning before the item query means a missing sale never yields a partial
                    // receipt.
                    if (!rdr.Read()) return false;

                    saleNo = rdr.IsDBNull(0) ? "" : rdr.GetString(0);
                    createdAt = rdr.IsDBNull(1) ? DateTime.MinValue : rdr.GetDateTime(1);
                    storeCode = rdr.IsDBNull(2) ? "" : rdr.GetString(2);
                    terminalCode = rdr.IsDBNull(3) ? "" : rdr.GetString(3);
                    cashier = rdr.IsDBNull(4) ? "" : rdr.GetString(4);
                    subtotal = rdr.IsDBNull(5) ? 0m : rdr.GetDecimal(5);
                    discount = rdr.IsDBNull(6) ? 0m : rdr.GetDecimal(6);
                    tax = rdr.IsDBNull(7) ? 0m : rdr.GetDecimal(7);
                    total = rdr.IsDBNull(8) ? 0m : rdr.GetDecimal(8);
                }
            }

            // The text opens with a fixed title line, and 32-dash lines frame the item block. The
            // cashier line is skipped when the name is blank.
            var sb = new StringBuilder();
            sb.AppendLine("PrinoRia Back Office");
            sb.AppendLine("Store: " + storeCode + "  POS: " + terminalCode);
            if (!string.IsNullOrWhiteSpace(cashier)) sb.AppendLine("Cashier: " + cashier);
            sb.AppendLine(string.Format("Date: {0:yyyy-MM-dd HH:mm}", createdAt));
            sb.AppendLine("Receipt: " + saleNo);
            sb.AppendLine(new string('-', 32));

            using (var itemsCmd = new MySqlCommand(@"
SELECT description, qty, unit_price, line_total
FROM sale_items
WHERE sale_id=@id
ORDER BY id;", conn))
            {
                itemsCmd.Parameters.AddWithValue("@id", saleId);

                using (var rdr = itemsCmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        var desc = rdr.IsDBNull(0) ? "" : rdr.GetString(0);
                        var qty = rdr.IsDBNull(1) ? 0m : rdr.GetDecimal(1);
                        var price = rdr.IsDBNull(2) ? 0m : rdr.GetDecimal(2);
                        var line = rdr.IsDBNull(3) ? 0m : rdr.GetDecimal(3);

                        sb.AppendLine(desc);
                        sb.AppendLine(string.Format("{0:0.##} x {1:0.00}   {2:0.00}", qty, price, line));
                    }
                }
            }

            sb.AppendLine(new string('-', 32));
            sb.AppendLine(string.Format("Subtotal: {0:0.00}", subtotal));
            // Discount and tax lines appear only when they are non-zero. Subtotal and total always
            // print, and both come from the sale row as stored rather than being summed from the
            // items.
            if (discount != 0m) sb.AppendLine(string.Format("Discount: {0:0.00}", discount));
            if (tax != 0m) sb.AppendLine(string.Format("Tax: {0:0.00}", tax));
            sb.AppendLine(string.Format("Total: {0:0.00}", total));

            text = sb.ToString();
            return true;
        }

        /// <summary>
        /// Builds a plain-text goods-received note found by its GRV number. It returns false with
        /// empty text when no header matches, and otherwise returns true.
        /// </summary>
        public static bool TryGetGrvText(MySqlConnection conn, string grvNo, out string text)
        {
            text = string.Empty;

            long grvId;
            string supplier;
            string invoice;
            string delivery;
            DateTime createdAt;

            decimal vatPercent;
            decimal subtotal;
            decimal vatAmount;
            decimal grvTotal;

            using (var cmd = new MySqlCommand(@"
SELECT id, supplier_name, invoice_no, delivery_note, created_at, vat_percent, subtotal, vat_amount, total
FROM grv_headers
WHERE grv_no = @no
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@no", grvNo);

                using (var rdr = cmd.ExecuteReader())
                {
                    if (!rdr.Read()) return false;

                    // The header id, not the GRV number, links the item rows queried below.
                    grvId = rdr.GetInt64(0);
                    supplier = rdr.IsDBNull(1) ? "" : rdr.GetString(1);
                    invoice = rdr.IsDBNull(2) ? "" : rdr.GetString(2);
                    delivery = rdr.IsDBNull(3) ? "" : rdr.GetString(3);
                    createdAt = rdr.GetDateTime(4);

                    vatPercent = rdr.IsDBNull(5) ? 0m : rdr.GetDecimal(5);
                    subtotal = rdr.IsDBNull(6) ? 0m : rdr.GetDecimal(6);
                    vatAmount = rdr.IsDBNull(7) ? 0m : rdr.GetDecimal(7);
                    grvTotal = rdr.IsDBNull(8) ? 0m : rdr.GetDecimal(8);
                }
            }

            var sb = new StringBuilder();
            sb.AppendLine("PrinoRia Back Office");
            sb.AppendLine("GRV");
            // The number printed is the argument passed in, not a column read back from the row.
            sb.AppendLine("GRV No: " + grvNo);
            sb.AppendLine(string.Format("Date: {0:yyyy-MM-dd HH:mm}", createdAt));
            sb.AppendLine("Supplier: " + supplier);
            sb.AppendLine("Invoice: " + invoice);
            sb.AppendLine("Delivery Note: " + delivery);
            sb.AppendLine(new string('-', 32));

            using (var itemsCmd = new MySqlCommand(@"
SELECT sku, description, qty, cost, line_total
FROM grv_items
WHERE grv_id = @id
ORDER BY id;", conn))
            {
                itemsCmd.Parameters.AddWithValue("@id", grvId);

                using (var rdr = itemsCmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        var sku = rdr.IsDBNull(0) ? "" : rdr.GetString(0);
                        var desc = rdr.IsDBNull(1) ? "" : rdr.GetString(1);
                        var qty = rdr.IsDBNull(2) ? 0m : rdr.GetDecimal(2);
                        var cost = rdr.IsDBNull(3) ? 0m : rdr.GetDecimal(3);
                        var line = rdr.IsDBNull(4) ? 0m : rdr.GetDecimal(4);

                        // Each line shows the SKU and description, then quantity, unit cost and
                        // line total in the same layout as receipt items.
                        sb.AppendLine(sku + " " + desc);
                        sb.AppendLine(string.Format("{0:0.##} x {1:0.00}   {2:0.00}", qty, cost, line));
                    }
                }
            }

            sb.AppendLine(new string('-', 32));
            sb.AppendLine(string.Format("Subtotal: {0:0.00}", subtotal));
            // Unlike the receipt's tax line, this VAT line always prints, even at zero. A
            // vat_percent of 15.00 shows as "VAT (15%)" because 0.## drops the trailing zeros.
            sb.AppendLine(string.Format("VAT ({0:0.##}%): {1:0.00}", vatPercent, vatAmount));
            sb.AppendLine(string.Format("Total: {0:0.00}", grvTotal));

            text = sb.ToString();
            return true;
        }

        // -------------------- Suppliers --------------------

        public static List<SupplierItem> GetSuppliers(MySqlConnection conn)
        {
            // Loads all suppliers sorted by name, inactive ones included.
            var list = new List<SupplierItem>();
            using (var cmd = new MySqlCommand(
                "SELECT id, name, phone, email, vat_number, is_vat_vendor, default_vat_rate, default_prices_include_vat, address, active " +
                "FROM suppliers ORDER BY name", conn))
            {
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // NULL columns get defaults: not a VAT vendor, a VAT rate of 0.15, prices
                        // including VAT, and Active set to 1. The two flags count as true only
                        // when they equal exactly 1, so a stored 2 reads as false.
                        list.Add(new SupplierItem
                        {
                            Id = rdr.GetInt64(0),
                            Name = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                            Phone = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                            Email = rdr.IsDBNull(3) ? "" : rdr.GetString(3),
                            VatNumber = rdr.IsDBNull(4) ? "" : rdr.GetString(4),
                            IsVatVendor = !rdr.IsDBNull(5) && rdr.GetInt32(5) == 1,
                            DefaultVatRate = rdr.IsDBNull(6) ? 0.15m : rdr.GetDecimal(6),
                            DefaultPricesIncludeVat = rdr.IsDBNull(7) || rdr.GetInt32(7) == 1,
                            Address = rdr.IsDBNull(8) ? "" : rdr.GetString(8),
                            Active = rdr.IsDBNull(9) ? 1 : rdr.GetInt32(9)
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Adds one supplier row. The booleans are stored as 1 or 0, which matches how GetSuppliers
        /// reads them back, and the rate is stored as given with no range check.
        /// </summary>
        public static void InsertSupplier(MySqlConnection conn, string name, string phone, string email, string vatNumber, bool isVatVendor, decimal defaultVatRate, bool defaultPricesIncludeVat, string address, bool active)
        {
            using (var cmd = new MySqlCommand(
                "INSERT INTO suppliers (name, phone, email, vat_number, is_vat_vendor, default_vat_rate, default_prices_include_vat, address, active)\n" +
                "VALUES (@name, @phone, @email, @vat_number, @is_vat_vendor, @default_vat_rate, @default_prices_include_vat, @address, @active);", conn))
            {
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@phone", phone);
                cmd.Parameters.AddWithValue("@email", email);
                cmd.Parameters.AddWithValue("@vat_number", vatNumber);
                cmd.Parameters.AddWithValue("@is_vat_vendor", isVatVendor ? 1 : 0);
                cmd.Parameters.AddWithValue("@default_vat_rate", defaultVatRate);
                cmd.Parameters.AddWithValue("@default_prices_include_vat", defaultPricesIncludeVat ? 1 : 0);
                cmd.Parameters.AddWithValue("@address", address);
                cmd.Parameters.AddWithValue("@active", active ? 1 : 0);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Overwrites every editable column of the supplier with the given id. An unknown id
        /// changes nothing and raises no error, because the row count from ExecuteNonQuery is not
        /// looked at.
        /// </summary>
        public static void UpdateSupplier(MySqlConnection conn, long id, string name, string phone, string email, string vatNumber, bool isVatVendor, decimal defaultVatRate, bool defaultPricesIncludeVat, string address, bool active)
        {
            using (var cmd = new MySqlCommand(
                "UPDATE suppliers\n" +
                "SET name=@name, phone=@phone, email=@email, vat_number=@vat_number, is_vat_vendor=@is_vat_vendor, default_vat_rate=@default_vat_rate, default_prices_include_vat=@default_prices_include_vat, address=@address, active=@active\n" +
                "WHERE id=@id;", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@phone", phone);
                cmd.Parameters.AddWithValue("@email", email);
                cmd.Parameters.AddWithValue("@vat_number", vatNumber);
                cmd.Parameters.AddWithValue("@is_vat_vendor", isVatVendor ? 1 : 0);
                cmd.Parameters.AddWithValue("@default_vat_rate", defaultVatRate);
                cmd.Parameters.AddWithValue("@default_prices_include_vat", defaultPricesIncludeVat ? 1 : 0);
                cmd.Parameters.AddWithValue("@address", address);
                cmd.Parameters.AddWithValue("@active", active ? 1 : 0);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the store's VAT-registered flag inside the caller's transaction, so it sees that
        /// transaction's uncommitted changes. A missing store row makes ExecuteScalar return null,
        /// and a NULL column becomes 0 through COALESCE. Both give false, as does any value other
        /// than 1.
        /// </summary>
        private static bool GetStoreVatRegistered(MySqlConnection conn, MySqlTransaction tx, long storeId)
        {
            using (var cmd = new MySqlCommand(
                "SELECT COALESCE(vat_registered, 0) FROM stores WHERE id=@id LIMIT 1;",
                conn,
                tx))
            {
                cmd.Parameters.AddWithValue("@id", storeId);
                var result = cmd.ExecuteScalar();
                return result != null && result != DBNull.Value && Convert.ToInt32(result) == 1;
            }
        }

        /// <summary>
        /// Uses the same lookup and the same result rules as GetStoreVatRegistered, but attaches no
        /// transaction to the command.
        /// </summary>
        private static bool TryGetStoreVatRegistered(MySqlConnection conn, long storeId)
        {
            using (var cmd = new MySqlCommand(
                "SELECT COALESCE(vat_registered, 0) FROM stores WHERE id=@id LIMIT 1;",
                conn))
            {
                cmd.Parameters.AddWithValue("@id", storeId);
                var result = cmd.ExecuteScalar();
                return result != null && result != DBNull.Value && Convert.ToInt32(result) == 1;
            }
        }

        /// <summary>
        /// Returns the store's default purchase VAT rate. A NULL column is replaced by 0.1500 in
        /// SQL and a missing store row by 0.15m here, so both cases give 0.15.
        /// </summary>
        private static decimal TryGetStoreDefaultPurchaseVatRate(MySqlConnection conn, long storeId)
        {
            using (var cmd = new MySqlCommand(
                "SELECT COALESCE(default_purchase_vat_rate, 0.1500) FROM stores WHERE id=@id LIMIT 1;",
                conn))
            {
                cmd.Parameters.AddWithValue("@id", storeId);
                var result = cmd.ExecuteScalar();
                return result == null || result == DBNull.Value ? 0.15m : Convert.ToDecimal(result);
            }
        }

        /// <summary>
        /// Maps one VAT-period row by ordinal, so the query must select these 17 columns in exactly
        /// this order. The id, store id and both dates are read without null checks and must be
        /// present. The generated, locked and submitted times and user ids stay null when unset.
        /// </summary>
        private static VatPeriodItem ReadVatPeriod(MySqlDataReader rdr)
        {
            return new VatPeriodItem
            {
                Id = rdr.GetInt64(0),
                StoreId = rdr.GetInt64(1),
                StoreCode = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                StoreName = rdr.IsDBNull(3) ? "" : rdr.GetString(3),
                PeriodCode = rdr.IsDBNull(4) ? "" : rdr.GetString(4),
                DateFrom = rdr.GetDateTime(5),
                DateTo = rdr.GetDateTime(6),
                Status = rdr.IsDBNull(7) ? "" : rdr.GetString(7),
                GeneratedAt = rdr.IsDBNull(8) ? (DateTime?)null : rdr.GetDateTime(8),
                GeneratedBy = rdr.IsDBNull(9) ? (long?)null : rdr.GetInt64(9),
                LockedAt = rdr.IsDBNull(10) ? (DateTime?)null : rdr.GetDateTime(10),
                LockedBy = rdr.IsDBNull(11) ? (long?)null : rdr.GetInt64(11),
                SubmittedAt = rdr.IsDBNull(12) ? (DateTime?)null : rdr.GetDateTime(12),
                SubmittedBy = rdr.IsDBNull(13) ? (long?)null : rdr.GetInt64(13),
                Notes = rdr.IsDBNull(14) ? "" : rdr.GetString(14),
                SourceHash = rdr.IsDBNull(15) ? "" : rdr.GetString(15),
                CreatedAt = rdr.IsDBNull(16) ? DateTime.MinValue : rdr.GetDateTime(16)
            };
        }

        /// <summary>
        /// Returns a column as text formatted with the invariant culture, so a decimal 1234.5
        /// becomes "1234.5" whatever the machine's locale. NULL becomes an empty string.
        /// </summary>
        private static string ReadInvariant(MySqlDataReader rdr, int ordinal)
        {
            if (rdr.IsDBNull(ordinal))
            {
                return "";
            }

            return Convert.ToString(rdr.GetValue(ordinal), CultureInfo.InvariantCulture) ?? "";
        }
    }
}
