/*
 * Writes one audit_log row per call, tagged with the session's store, terminal and cashier, and
 * creates the store and terminal rows on first use. Every failure, including missing settings, is
 * swallowed, so logging never stops the caller.
 */
using System;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    internal static class AuditLogger
    {
        /// <summary>
        /// A blank action writes nothing. Each call opens its own connection, so the row is never
        /// part of a transaction the caller holds.
        /// </summary>
        public static void Log(string action, string details)
        {
            if (string.IsNullOrWhiteSpace(action))
            {
                return;
            }

            try
            {
                using (MySqlConnection conn = PosDatabase.OpenConnection())
                {
                    long storeId = PosSchema.EnsureStore(conn, AppSession.StoreCode, AppSession.StoreName);
                    long terminalId = EnsureTerminal(conn, storeId, AppSession.PosCode);
                    using (MySqlCommand cmd = new MySqlCommand(
                        @"
INSERT INTO audit_log
(store_id, terminal_id, store_code, terminal_code, cashier_id, cashier_code, action, details)
VALUES
(@store_id, @terminal_id, @store_code, @terminal_code, @cashier_id, @cashier_code, @action, @details);",
                        conn))
                    {
                        cmd.Parameters.AddWithValue("@store_id", storeId);
                        cmd.Parameters.AddWithValue("@terminal_id", terminalId);
                        cmd.Parameters.AddWithValue("@store_code", AppSession.StoreCode ?? "");
                        cmd.Parameters.AddWithValue("@terminal_code", AppSession.PosCode ?? "");
                        // A cashier id of 0 or less is stored as NULL, and a null code as "".
                        cmd.Parameters.AddWithValue("@cashier_id", AppSession.CashierId > 0 ? (object)AppSession.CashierId : DBNull.Value);
                        cmd.Parameters.AddWithValue("@cashier_code", AppSession.CashierCode ?? "");
                        cmd.Parameters.AddWithValue("@action", action);
                        cmd.Parameters.AddWithValue("@details", details ?? "");
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up the terminal by store and code and inserts it if absent, using the code as its
        /// name too. A blank code becomes "POS1", matching DbConfig's default. The new id comes
        /// from LastInsertedId on the same command.
        /// </summary>
        private static long EnsureTerminal(MySqlConnection conn, long storeId, string terminalCode)
        {
            string normalizedCode = string.IsNullOrWhiteSpace(terminalCode) ? "POS1" : terminalCode.Trim();
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT id FROM terminals WHERE store_id=@sid AND terminal_code=@code LIMIT 1",
                conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@code", normalizedCode);
                object result = cmd.ExecuteScalar();
                if (result != null)
                {
                    return Convert.ToInt64(result);
                }
            }

            using (MySqlCommand cmd = new MySqlCommand(
                "INSERT INTO terminals (store_id, terminal_code, name) VALUES (@sid, @code, @name)",
                conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@code", normalizedCode);
                cmd.Parameters.AddWithValue("@name", normalizedCode);
                cmd.ExecuteNonQuery();
                return cmd.LastInsertedId;
            }
        }
    }
}
