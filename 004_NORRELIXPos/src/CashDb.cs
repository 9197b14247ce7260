/*
 * Reads and writes the till's shift and cash records over a MySqlConnection the caller opens and
 * owns. A shift is resolved by finding or creating the store and terminal ids, optionally mapping
 * the cashier's username to a user id, and inserting an 'open' shifts row. Cash paid in or out is
 * logged against that shift as it runs. A ShiftSnapshot is then loaded, which combines the shift
 * row with sales totals drawn from the same store, terminal and time window. The shift is closed
 * with the expected cash, the counted cash and the variance the caller computed.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    internal static class CashDb
    {
        /// <summary>
        /// Finds the store by code, or creates it with AppSession.StoreName as its name;
        /// PosSchema.EnsureStore applies the default code and name when either is blank.
        /// </summary>
        public static long GetStoreId(MySqlConnection conn, string storeCode)
        {
            return PosSchema.EnsureStore(conn, storeCode, AppSession.StoreName);
        }

        /// <summary>
        /// Find-or-create with no transaction: a SELECT, then an INSERT only when no row matched.
        /// The code is used exactly as passed, without the trimming or default that
        /// PosSchema.EnsureTerminal applies, so " POS1" and "POS1" become different terminals.
        /// </summary>
        public static long GetOrCreateTerminalId(MySqlConnection conn, long storeId, string terminalCode)
        {
            using (MySqlCommand getCmd = new MySqlCommand(
                "SELECT id FROM terminals WHERE store_id=@sid AND terminal_code=@code LIMIT 1", conn))
            {
                getCmd.Parameters.AddWithValue("@sid", storeId);
                getCmd.Parameters.AddWithValue("@code", terminalCode);

                // ExecuteScalar gives null when no row matches, so both null and DBNull mean "not
                // found" here.
                object val = getCmd.ExecuteScalar();
                if (val != null && val != DBNull.Value) return Convert.ToInt64(val);
            }

            // A new terminal takes its code as its display name and starts active.
            using (MySqlCommand insCmd = new MySqlCommand(
                "INSERT INTO terminals (store_id, terminal_code, name, active) VALUES (@sid, @code, @name, 1);",
                conn))
            {
                insCmd.Parameters.AddWithValue("@sid", storeId);
                insCmd.Parameters.AddWithValue("@code", terminalCode);
                insCmd.Parameters.AddWithValue("@name", terminalCode);
                insCmd.ExecuteNonQuery();
                // LastInsertedId is the auto-increment id this command generated on the
                // connection.
                return insCmd.LastInsertedId;
            }
        }

        public static long? GetCashierId(MySqlConnection conn, string cashierCode)
        {
            // A blank code returns null without querying, so the shift or cash movement is stored
            // with a NULL cashier_id.
            if (string.IsNullOrWhiteSpace(cashierCode))
                return null;

            using (var cmd = new MySqlCommand(
                "SELECT id FROM users WHERE username=@u LIMIT 1",
                conn))
            {
                cmd.Parameters.AddWithValue("@u", cashierCode);
                // A username with no matching user also yields null, the same as a blank code.
                object val = cmd.ExecuteScalar();
                if (val == null || val == DBNull.Value)
                    return null;
                return Convert.ToInt64(val);
            }
        }

        /// <summary>
        /// Opens a shift stamped with the database server's NOW(), not the till's clock. The status
        /// 'open' is the value GetOpenShiftForTerminal filters on, and the new id is returned for
        /// later LoadShiftSnapshot and CloseShift calls.
        /// </summary>
        public static long InsertShift(MySqlConnection conn, long storeId, long terminalId, long? cashierId, string cashierCode, decimal openingFloat)
        {
            using (var cmd = new MySqlCommand(
                "INSERT INTO shifts (store_id, terminal_id, cashier_id, cashier_code, opened_at, opening_float, status)\n" +
                "VALUES (@sid, @tid, @cid, @ccode, NOW(), @open, 'open');",
                conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@tid", terminalId);
                // The cashier code is stored even when no user id was found, so the shift keeps
                // who opened it.
                cmd.Parameters.AddWithValue("@cid", cashierId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@ccode", cashierCode);
                cmd.Parameters.AddWithValue("@open", openingFloat);
                cmd.ExecuteNonQuery();
                return cmd.LastInsertedId;
            }
        }

        /// <summary>Latest open shift for this store + terminal.</summary>
        public static ShiftSnapshot GetOpenShiftForTerminal(MySqlConnection conn, long storeId, long terminalId)
        {
            // If more than one shift is still open on this terminal, the newest by opened_at is
            // chosen, and the higher id breaks a tie on the same timestamp.
            using (var cmd = new MySqlCommand(
@"
SELECT id, store_id, terminal_id, cashier_id, cashier_code, opened_at, closed_at, opening_float
FROM shifts
WHERE store_id = @sid
  AND terminal_id = @tid
  AND status = 'open'
ORDER BY opened_at DESC, id DESC
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@tid", terminalId);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                        return null;

                    // Only the shifts row columns are filled here; the sales and cash totals stay
                    // 0 until LoadShiftSnapshot computes them.
                    var s = new ShiftSnapshot
                    {
                        ShiftId = r.GetInt64(0),
                        StoreId = r.GetInt64(1),
                        TerminalId = r.GetInt64(2),
                        CashierId = r.IsDBNull(3) ? (long?)null : r.GetInt64(3),
                        CashierCode = r.IsDBNull(4) ? string.Empty : r.GetString(4),
                        OpenedAt = r.GetDateTime(5),
                        ClosedAt = r.IsDBNull(6) ? (DateTime?)null : r.GetDateTime(6),
                        OpeningFloat = r.IsDBNull(7) ? 0m : r.GetDecimal(7),
                    };
                    return s;
                }
            }
        }

        /// <summary>
        /// Builds the full snapshot in four queries on the same connection: the shift row, then
        /// sums per tender, then gross sales and refunds, then the cash movement totals. It returns
        /// null when the id does not exist.
        /// </summary>
        public static ShiftSnapshot LoadShiftSnapshot(MySqlConnection conn, long shiftId)
        {
            ShiftSnapshot s = null;

            using (var cmd = new MySqlCommand(@"
SELECT id, store_id, terminal_id, cashier_id, cashier_code, opened_at, closed_at, opening_float
FROM shifts
WHERE id = @id
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@id", shiftId);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                        return null;

                    s = new ShiftSnapshot
                    {
                        ShiftId = r.GetInt64(0),
                        StoreId = r.GetInt64(1),
                        TerminalId = r.GetInt64(2),
                        CashierId = r.IsDBNull(3) ? (long?)null : r.GetInt64(3),
                        CashierCode = r.IsDBNull(4) ? string.Empty : r.GetString(4),
                        OpenedAt = r.GetDateTime(5),
                        ClosedAt = r.IsDBNull(6) ? (DateTime?)null : r.GetDateTime(6),
                        OpeningFloat = r.IsDBNull(7) ? 0m : r.GetDecimal(7)
                    };
                }
            }

            // The early return inside the reader already covers a missing row; this guard keeps
            // the totals queries from running on a null snapshot.
            if (s == null)
                return null;

            // Sales are matched by store, terminal and the shift's time window, not by shift id,
            // so any completed or return sale on that terminal between open and close counts.
            // Tender codes are compared after UPPER, so 'cash' and 'Cash' both count as CASH, and
            // a sale split across two tenders adds each part to its own total.
            using (var cmd = new MySqlCommand(@"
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
                cmd.Parameters.AddWithValue("@sid", s.StoreId);
                cmd.Parameters.AddWithValue("@tid", s.TerminalId);
                cmd.Parameters.AddWithValue("@opened_at", s.OpenedAt);
                // For a shift that is still open, ClosedAt is null, so the window has no upper
                // bound and runs up to the time of the query.
                cmd.Parameters.AddWithValue("@closed_at", (object)s.ClosedAt ?? DBNull.Value);
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        s.CashSales = r.IsDBNull(0) ? 0m : r.GetDecimal(0);
                        s.CardSales = r.IsDBNull(1) ? 0m : r.GetDecimal(1);
                        s.LayBySales = r.IsDBNull(2) ? 0m : r.GetDecimal(2);
                    }
                }
            }

            // No tender join here, so each sale counts once however many tenders paid it. For
            // example, completed totals 100 and 50 and a return stored as -20 (or 20) give gross
            // 150, refunds 20 and net 130, because ABS makes refunds positive whichever sign is
            // stored.
            using (var cmd = new MySqlCommand(@"
SELECT
    COALESCE(SUM(CASE WHEN s.status = 'completed' THEN s.total ELSE 0 END), 0) AS gross_sales,
    COALESCE(SUM(CASE WHEN s.status = 'return' THEN ABS(s.total) ELSE 0 END), 0) AS refunds
FROM sales s
WHERE s.store_id = @sid
  AND s.terminal_id = @tid
  AND s.created_at >= @opened_at
  AND (@closed_at IS NULL OR s.created_at <= @closed_at)
  AND s.status IN ('completed', 'return');", conn))
            {
                cmd.Parameters.AddWithValue("@sid", s.StoreId);
                cmd.Parameters.AddWithValue("@tid", s.TerminalId);
                cmd.Parameters.AddWithValue("@opened_at", s.OpenedAt);
                cmd.Parameters.AddWithValue("@closed_at", (object)s.ClosedAt ?? DBNull.Value);
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        s.GrossSales = r.IsDBNull(0) ? 0m : r.GetDecimal(0);
                        s.Refunds = r.IsDBNull(1) ? 0m : r.GetDecimal(1);
                        s.NetSales = s.GrossSales - s.Refunds;
                    }
                }
            }

            // cash_out and safe_drop are added together as money taken out; any other move_type
            // counts in neither total.
            using (var cmd = new MySqlCommand(@"
SELECT
    COALESCE(SUM(CASE WHEN move_type = 'cash_in' THEN amount ELSE 0 END), 0) AS cash_in_total,
    COALESCE(SUM(CASE WHEN move_type IN ('cash_out', 'safe_drop') THEN amount ELSE 0 END), 0) AS cash_out_total
FROM cash_movements
WHERE shift_id = @id;", conn))
            {
                cmd.Parameters.AddWithValue("@id", s.ShiftId);
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        s.CashInTotal = r.IsDBNull(0) ? 0m : r.GetDecimal(0);
                        s.CashOutTotal = r.IsDBNull(1) ? 0m : r.GetDecimal(1);
                    }
                }
            }

            return s;
        }

        /// <summary>
        /// The expected cash, the counted cash and the variance are stored exactly as the caller
        /// passes them, with no calculation here. The shift is not checked for being open, so
        /// closing a closed shift again overwrites closed_at and the figures.
        /// </summary>
        public static void CloseShift(MySqlConnection conn, long shiftId, decimal expectedCash, decimal? closingCash, decimal? variance)
        {
            using (var cmd = new MySqlCommand(
                "UPDATE shifts\n" +
                "SET closed_at=NOW(), expected_cash=@exp, closing_cash=@close, variance=@var, status='closed'\n" +
                "WHERE id=@id;",
                conn))
            {
                cmd.Parameters.AddWithValue("@id", shiftId);
                cmd.Parameters.AddWithValue("@exp", expectedCash);
                // Null counted cash or variance is written as SQL NULL, so a shift can be closed
                // without a count.
                cmd.Parameters.AddWithValue("@close", closingCash ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@var", variance ?? (object)DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes one cash movement row. The move type string decides how LoadShiftSnapshot totals
        /// it ('cash_in' versus 'cash_out' or 'safe_drop'). A null shift id stores the movement
        /// with no shift, so no snapshot's totals will ever include it.
        /// </summary>
        public static void InsertCashMovement(MySqlConnection conn,
            long? shiftId, long storeId, long terminalId, long? cashierId, string cashierCode,
            string moveType, decimal amount, string reason)
        {
            using (var cmd = new MySqlCommand(
                "INSERT INTO cash_movements (shift_id, store_id, terminal_id, cashier_id, cashier_code, move_type, amount, reason)\n" +
                "VALUES (@shift, @sid, @tid, @cid, @ccode, @type, @amt, @reason);",
                conn))
            {
                cmd.Parameters.AddWithValue("@shift", shiftId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@tid", terminalId);
                cmd.Parameters.AddWithValue("@cid", cashierId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@ccode", cashierCode);
                cmd.Parameters.AddWithValue("@type", moveType);
                cmd.Parameters.AddWithValue("@amt", amount);
                // A null reason is stored as an empty string rather than NULL.
                cmd.Parameters.AddWithValue("@reason", reason ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Holds one shift's figures. The first group mirrors the shifts row; the second is filled
        /// only by LoadShiftSnapshot, with NetSales equal to GrossSales minus Refunds.
        /// </summary>
        internal sealed class ShiftSnapshot
        {
            public long ShiftId { get; set; }
            public long StoreId { get; set; }
            public long TerminalId { get; set; }
            public long? CashierId { get; set; }
            public string CashierCode { get; set; } = string.Empty;
            public DateTime OpenedAt { get; set; }
            public DateTime? ClosedAt { get; set; }
            public decimal OpeningFloat { get; set; }

            public decimal CashSales { get; set; }
            public decimal CardSales { get; set; }
            public decimal LayBySales { get; set; }
            public decimal GrossSales { get; set; }
            public decimal Refunds { get; set; }
            public decimal NetSales { get; set; }
            public decimal CashInTotal { get; set; }
            public decimal CashOutTotal { get; set; }
        }
    }
}
