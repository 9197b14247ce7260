/*
 * Test helper: a scratch shop database with a unique nx004_ name on the test server
 * (NORRELIX_TEST_DB, default 127.0.0.1:3306 as root), made the way the Back Office makes it
 * (BackOfficeSchema.EnsureAll, then the SQL migrations), holding one store, till POS1, a cashier
 * (PIN 1111), a manager (PIN 9999) and one stocked product (PLU 1001, White Bread at 15.00 incl.
 * 15% VAT). The till is pointed at it in place of saved settings. Dropped again on Dispose.
 */
using System;
using System.IO;
using System.Reflection;
using MySql.Data.MySqlClient;
using Xunit;

namespace NORRELIX.Pos.Tests
{
    /// <summary>
    /// The constructor sets a static field of PosDatabase. If two instances are alive at once, the
    /// till talks to whichever was made last.
    /// </summary>
    public sealed class TillDatabase : IDisposable
    {
        /// <summary>
        /// These must match the plain PINs hashed with SHA2 in the seed SQL below. Changing one
        /// means changing both.
        /// </summary>
        public const string CashierPin = "1111";
        public const string ManagerPin = "9999";

        public string Name { get; }
        public string ConnectionString { get; }

        /// <summary>
        /// A non-blank NORRELIX_TEST_DB replaces the whole server connection string. Unset or blank
        /// falls back to a local server as root with an empty password.
        /// </summary>
        public static string ServerConnectionString
        {
            get
            {
                var value = Environment.GetEnvironmentVariable("NORRELIX_TEST_DB");
                return string.IsNullOrWhiteSpace(value) ? "Server=127.0.0.1;Port=3306;Uid=root;Pwd=;" : value;
            }
        }

        public TillDatabase()
        {
            // The 32-hex-digit Guid is cut to 12 digits, giving an 18-character name. It is quoted
            // with backticks in the CREATE and DROP statements.
            Name = "nx004_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Execute(ServerConnectionString, "CREATE DATABASE `" + Name + "` CHARACTER SET utf8mb4;");
            var server = new MySqlConnectionStringBuilder(ServerConnectionString);
            // All server options are kept and only the database is added. Pooling stays on, which
            // is why Dispose clears the pools before dropping the database.
            ConnectionString = new MySqlConnectionStringBuilder(server.ConnectionString) { Database = Name }.ConnectionString;

            using (var conn = Open())
            {
                // The Back Office assembly is loaded by name and its schema methods are found by
                // reflection, whether public or not. GetType with true throws if a type is absent,
                // and a failure inside Invoke surfaces wrapped in TargetInvocationException.
                var backOffice = Assembly.Load("NORRELIX.BackOffice");
                backOffice.GetType("NORRELIX.BackOffice.BackOfficeSchema", true)
                    .GetMethod("EnsureAll", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { conn });
                // The migrations are read only from sql/migrations beside the test assembly; no
                // parent folders are searched here.
                backOffice.GetType("NORRELIX.Shared.SchemaMigrationRunner", true)
                    .GetMethod("ApplyPending", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { conn, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql", "migrations"), "legacy-bootstrap" });
                // All of the seed runs as one multi-statement command. It relies on a fresh
                // database numbering rows from 1: store 1, tax rate 1, group 1 and stock item 1
                // are referred to by those ids. The user_roles insert adds nothing unless the
                // schema already holds roles named cashier and manager. The 50-unit movement is
                // the starting stock that the tests count down from.
                Execute(conn, @"
INSERT INTO stores (code, name, address, phone, vat_number) VALUES ('S01', 'NORRELIX Test Store', '1 Main Road', '011 000 0000', '4000000000');
INSERT INTO users (username, display_name, pin_hash, active) VALUES
  ('cashier1', 'Cara Cashier', SHA2('1111', 256), 1), ('manager1', 'Mo Manager', SHA2('9999', 256), 1);
INSERT INTO user_roles (user_id, role_id)
  SELECT u.id, r.id FROM users u JOIN roles r
  ON (u.username = 'cashier1' AND r.name = 'cashier') OR (u.username = 'manager1' AND r.name = 'manager');
INSERT INTO tax_rates (name, rate, active) VALUES ('VAT 15%', 0.15, 1);
INSERT INTO plu_groups (store_id, name, active) VALUES (1, 'Bakery', 1);
INSERT INTO stock_items (store_id, sku, name, track_stock) VALUES (1, 'BRD', 'White Bread', 1);
INSERT INTO stock_movements (store_id, stock_item_id, qty_delta, reason) VALUES (1, 1, 50, 'adjustment');
INSERT INTO plu_items (store_id, plu_code, name, group_id, stock_item_id, selling_price, tax_rate_id, active)
  VALUES (1, '1001', 'White Bread', 1, 1, 15.00, 1, 1);");
            }

            // In place of the settings file Program.cs would have loaded (PosDatabase caches it).
            typeof(PosDatabase).GetField("_cachedConfiguration", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new DbConfig
                {
                    Host = server.Server,
                    Port = (int)server.Port,
                    Database = Name,
                    Username = server.UserID,
                    Password = server.Password,
                    PosCode = "POS1"
                });
        }

        /// <summary>
        /// Each call opens a new connection, which the caller must dispose.
        /// </summary>
        public MySqlConnection Open()
        {
            var conn = new MySqlConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// ExecuteScalar gives the first column of the first row. It returns null when there are no
        /// rows and DBNull when the value is NULL.
        /// </summary>
        public object Scalar(string sql)
        {
            using (var conn = Open())
            using (var cmd = new MySqlCommand(sql, conn))
                return cmd.ExecuteScalar();
        }

        /// <summary>
        /// This uses its own connection, closed again before returning, so it does not share a
        /// session with the till.
        /// </summary>
        public void Execute(string sql)
        {
            using (var conn = Open())
                Execute(conn, sql);
        }

        /// <summary>
        /// Stores a setting of till POS1 the way ConfigStore.SetTerminalValue keeps it.
        /// </summary>
        public void SetTerminalValue(string key, string value)
        {
            // The row is stored under store 1 with the key prefixed terminal:POS1:. REPLACE
            // overwrites an existing row only where a unique key matches; otherwise it inserts.
            using (var conn = Open())
            using (var cmd = new MySqlCommand(
                "REPLACE INTO config (store_id, key_name, value_text) VALUES (1, @k, @v);", conn))
            {
                cmd.Parameters.AddWithValue("@k", "terminal:POS1:" + key);
                cmd.Parameters.AddWithValue("@v", value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Used for CREATE and DROP, which must run on a connection that is not tied to the scratch
        /// database.
        /// </summary>
        private static void Execute(string connectionString, string sql)
        {
            using (var conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                Execute(conn, sql);
            }
        }

        /// <summary>
        /// The caller keeps ownership of conn. Only the command is disposed here.
        /// </summary>
        private static void Execute(MySqlConnection conn, string sql)
        {
            using (var cmd = new MySqlCommand(sql, conn))
                cmd.ExecuteNonQuery();
        }

        public void Dispose()
        {
            // This closes idle pooled connections left over from Open, Scalar and the till, so
            // that none stay attached to the database being dropped. It clears every pool in the
            // process, not just this database's.
            MySqlConnection.ClearAllPools();
            // IF EXISTS keeps Dispose from failing when the database is already gone.
            Execute(ServerConnectionString, "DROP DATABASE IF EXISTS `" + Name + "`;");
        }
    }
}
