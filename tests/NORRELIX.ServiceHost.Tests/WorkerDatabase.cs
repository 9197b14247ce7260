/*
 * Test helper for the service host's workers: a scratch shop database with a unique nx002_ name on
 * the test server (NORRELIX_TEST_DB, default 127.0.0.1:3306 as root), made the way the Back Office
 * makes it (BackOfficeSchema.EnsureAll, then the SQL migrations), holding one store S01. The
 * workers read their database settings through RuntimePaths (Mono's common application data
 * folder); its root is moved to a scratch folder holding service-db.json for this database, so the
 * machine's own settings are never read or written. Dispose puts the root back and drops both.
 */
using System;
using System.IO;
using System.Reflection;
using MySql.Data.MySqlClient;
using NORRELIX.Shared;
using Xunit;

// Mono's type loader can fail when classes first load on two threads at once (MySql.Data's
// "Method has zero rva"), so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NORRELIX.ServiceHost.Tests
{
    internal sealed class WorkerDatabase : IDisposable
    {
        private static readonly FieldInfo Root = typeof(RuntimePaths).GetField("CommonAppDataRoot", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly object _savedRoot;
        private readonly string _folder;

        public string Name { get; }
        public string ConnectionString { get; }

        public static string ServerConnectionString
        {
            get
            {
                var value = Environment.GetEnvironmentVariable("NORRELIX_TEST_DB");
                return string.IsNullOrWhiteSpace(value) ? "Server=127.0.0.1;Port=3306;Uid=root;Pwd=;" : value;
            }
        }

        public WorkerDatabase(string storeName)
        {
            Name = "nx002_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Execute(ServerConnectionString, "CREATE DATABASE `" + Name + "` CHARACTER SET utf8mb4;");
            var server = new MySqlConnectionStringBuilder(ServerConnectionString);
            ConnectionString = new MySqlConnectionStringBuilder(server.ConnectionString) { Database = Name }.ConnectionString;
            using (var conn = Open())
            {
                Assembly.Load("NORRELIX.BackOffice").GetType("NORRELIX.BackOffice.BackOfficeSchema", true)
                    .GetMethod("EnsureAll", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { conn });
                SchemaMigrationRunner.ApplyPending(conn, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql", "migrations"), "legacy-bootstrap");
                using (var cmd = new MySqlCommand("INSERT INTO stores (code, name) VALUES ('S01', @name);", conn))
                {
                    cmd.Parameters.AddWithValue("@name", storeName);
                    cmd.ExecuteNonQuery();
                }
            }

            _savedRoot = Root.GetValue(null);
            _folder = Path.Combine(Path.GetTempPath(), Name + "-appdata");
            Root.SetValue(null, _folder);
            SharedDbConfigStore.SaveJson(RuntimePaths.ServiceDbJsonPath, server.Server, (int)server.Port, Name, server.UserID, server.Password);
            Assert.StartsWith(_folder, RuntimePaths.ServiceDbJsonPath);
        }

        public MySqlConnection Open()
        {
            var conn = new MySqlConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Runs SQL with @p0, @p1, ... bound to the given values; returns the first column of the
        /// first row, if any.
        /// </summary>
        public object Sql(string sql, params object[] values)
        {
            using (var conn = Open())
            using (var cmd = new MySqlCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Stores a setting of store S01 in the config table, as the Back Office's Store Profile does.
        /// </summary>
        public void SetConfig(string key, string value)
        {
            Sql("REPLACE INTO config (store_id, key_name, value_text) VALUES (1, @p0, @p1);", key, value);
        }

        private static void Execute(string connectionString, string sql)
        {
            using (var conn = new MySqlConnection(connectionString))
            using (var cmd = new MySqlCommand(sql, conn))
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            Root.SetValue(null, _savedRoot);
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
            MySqlConnection.ClearAllPools();
            Execute(ServerConnectionString, "DROP DATABASE IF EXISTS `" + Name + "`;");
        }
    }
}
