/*
 * Find-or-create helpers for the store, terminal and tender rows. Each one trims the code and
 * substitutes a default when it is blank, looks the row up by that code, and inserts it only when
 * nothing matches, returning the id either way. Every helper has an overload without a transaction
 * that passes null, so the commands run outside any transaction; the overloads that take a
 * transaction enlist both the lookup and the insert in it.
 */
using System;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    internal static class PosSchema
    {
        public static long EnsureStore(MySqlConnection conn, string storeCode, string storeName = null)
        {
            return EnsureStore(conn, null, storeCode, storeName);
        }

        public static long EnsureStore(MySqlConnection conn, MySqlTransaction tx, string storeCode, string storeName = null)
        {
            // A blank code falls back to "S01" and a blank name to "Main Store"; the name is used
            // only when a new row is inserted and never updates an existing store.
            string code = string.IsNullOrWhiteSpace(storeCode) ? "S01" : storeCode.Trim();
            string name = string.IsNullOrWhiteSpace(storeName) ? "Main Store" : storeName.Trim();

            using (var getCmd = new MySqlCommand("SELECT id FROM stores WHERE code=@code LIMIT 1", conn, tx))
            {
                getCmd.Parameters.AddWithValue("@code", code);
                object val = getCmd.ExecuteScalar();
                if (val != null && val != DBNull.Value) return Convert.ToInt64(val);
            }

            // Lookup and insert are two separate round trips; with no transaction, two callers
            // creating the same code at once can both reach this insert.
            using (var insCmd = new MySqlCommand("INSERT INTO stores (code, name) VALUES (@code, @name)", conn, tx))
            {
                insCmd.Parameters.AddWithValue("@code", code);
                insCmd.Parameters.AddWithValue("@name", name);
                insCmd.ExecuteNonQuery();
                return insCmd.LastInsertedId;
            }
        }

        public static long ResolveStoreIdOrFirst(MySqlConnection conn, string storeCode)
        {
            return ResolveStoreIdOrFirst(conn, null, storeCode);
        }

        /// <summary>
        /// Never inserts a row. An unknown code falls back to the lowest store id, so a till with a
        /// mistyped code attaches to the first store instead of failing.
        /// </summary>
        public static long ResolveStoreIdOrFirst(MySqlConnection conn, MySqlTransaction tx, string storeCode)
        {
            string code = string.IsNullOrWhiteSpace(storeCode) ? "S01" : storeCode.Trim();

            using (var getCmd = new MySqlCommand("SELECT id FROM stores WHERE code=@code LIMIT 1", conn, tx))
            {
                getCmd.Parameters.AddWithValue("@code", code);
                object val = getCmd.ExecuteScalar();
                if (val != null && val != DBNull.Value)
                    return Convert.ToInt64(val);
            }

            using (var getFirstCmd = new MySqlCommand("SELECT id FROM stores ORDER BY id LIMIT 1", conn, tx))
            {
                object val = getFirstCmd.ExecuteScalar();
                if (val != null && val != DBNull.Value)
                    return Convert.ToInt64(val);
            }

            // 0 means the stores table is empty; callers have to treat it as "no store".
            return 0;
        }

        public static long EnsureTerminal(MySqlConnection conn, long storeId, string terminalCode)
        {
            return EnsureTerminal(conn, null, storeId, terminalCode);
        }

        /// <summary>
        /// A blank terminal code becomes "POS1". Codes are looked up within the given store, so two
        /// stores can each have a POS1 terminal.
        /// </summary>
        public static long EnsureTerminal(MySqlConnection conn, MySqlTransaction tx, long storeId, string terminalCode)
        {
            string code = string.IsNullOrWhiteSpace(terminalCode) ? "POS1" : terminalCode.Trim();

            using (var getCmd = new MySqlCommand(
                "SELECT id FROM terminals WHERE store_id=@sid AND terminal_code=@code LIMIT 1",
                conn, tx))
            {
                getCmd.Parameters.AddWithValue("@sid", storeId);
                getCmd.Parameters.AddWithValue("@code", code);
                object val = getCmd.ExecuteScalar();
                if (val != null && val != DBNull.Value) return Convert.ToInt64(val);
            }

            using (var insCmd = new MySqlCommand(
                "INSERT INTO terminals (store_id, terminal_code, name, active) VALUES (@sid, @code, @name, 1)",
                conn, tx))
            {
                insCmd.Parameters.AddWithValue("@sid", storeId);
                insCmd.Parameters.AddWithValue("@code", code);
                // The code doubles as the terminal's display name, and the terminal starts active.
                insCmd.Parameters.AddWithValue("@name", code);
                insCmd.ExecuteNonQuery();
                return insCmd.LastInsertedId;
            }
        }

        public static long EnsureTender(MySqlConnection conn, string code)
        {
            return EnsureTender(conn, null, code);
        }

        /// <summary>
        /// A blank tender code becomes "CASH"; a new tender takes its code as its name and starts
        /// active.
        /// </summary>
        public static long EnsureTender(MySqlConnection conn, MySqlTransaction tx, string code)
        {
            string c = string.IsNullOrWhiteSpace(code) ? "CASH" : code.Trim();

            using (var getCmd = new MySqlCommand("SELECT id FROM tenders WHERE code=@code LIMIT 1", conn, tx))
            {
                getCmd.Parameters.AddWithValue("@code", c);
                object val = getCmd.ExecuteScalar();
                if (val != null && val != DBNull.Value) return Convert.ToInt64(val);
            }

            using (var insCmd = new MySqlCommand(
                "INSERT INTO tenders (code, name, active) VALUES (@code, @name, 1)", conn, tx))
            {
                insCmd.Parameters.AddWithValue("@code", c);
                insCmd.Parameters.AddWithValue("@name", c);
                insCmd.ExecuteNonQuery();
                return insCmd.LastInsertedId;
            }
        }
    }
}
