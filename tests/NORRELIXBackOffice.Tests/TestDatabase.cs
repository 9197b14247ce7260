/*
 * Test helper shared by the Back Office tests: a scratch MariaDB database with a unique nx003_
 * name on the test server (NORRELIX_TEST_DB, default 127.0.0.1:3306 as root), dropped again on
 * Dispose. Open() brings the schema up the way DbHelper.Open does once per database:
 * BackOfficeSchema.EnsureAll, then the pending SQL migrations.
 */
using System;
using System.IO;
using MySql.Data.MySqlClient;
using NORRELIX.Shared;

// Mono's type loader can fail when classes first load on two threads at once (MySql.Data's
// "Method has zero rva"), so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NORRELIX.BackOffice.Tests
{
    internal sealed class TestDatabase : IDisposable
    {
        public static string ServerConnectionString
        {
            get
            {
                var value = Environment.GetEnvironmentVariable("NORRELIX_TEST_DB");
                return string.IsNullOrWhiteSpace(value) ? "Server=127.0.0.1;Port=3306;Uid=root;Pwd=;" : value;
            }
        }

        public string Name { get; }
        public string ConnectionString { get; }

        public TestDatabase()
        {
            Name = "nx003_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Execute(ServerConnectionString, "CREATE DATABASE `" + Name + "` CHARACTER SET utf8mb4;");
            ConnectionString = new MySqlConnectionStringBuilder(ServerConnectionString) { Database = Name, Pooling = false }.ConnectionString;
        }

        /// <summary>
        /// An open connection to the scratch database with the Back Office schema in place.
        /// </summary>
        public MySqlConnection Open()
        {
            var conn = OpenEmpty();
            BackOfficeSchema.EnsureAll(conn);
            SchemaMigrationRunner.ApplyPending(conn, MigrationsDirectory, "legacy-bootstrap");
            return conn;
        }

        /// <summary>
        /// An open connection to the scratch database as it is, without any schema work.
        /// </summary>
        public MySqlConnection OpenEmpty()
        {
            var conn = new MySqlConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// sql/migrations beside the test assembly, where DbHelper looks beside the exe; when the
        /// build has not copied them there, the source folder 002_NORRELIX/sql/migrations found
        /// upwards from it.
        /// </summary>
        public static string MigrationsDirectory
        {
            get
            {
                var beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql", "migrations");
                if (Directory.Exists(beside)) return beside;
                for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                {
                    var source = Path.Combine(dir.FullName, "002_NORRELIX", "sql", "migrations");
                    if (Directory.Exists(source)) return source;
                }
                return beside;
            }
        }

        public void Dispose()
        {
            Execute(ServerConnectionString, "DROP DATABASE IF EXISTS `" + Name + "`;");
        }

        private static void Execute(string connectionString, string sql)
        {
            using (var conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new MySqlCommand(sql, conn)) cmd.ExecuteNonQuery();
            }
        }
    }
}
