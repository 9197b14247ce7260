/*
 * The service host's two self-test switches, run as the program itself under mono. The database
 * self-test reads its settings from fixed folders under /usr/share (Mono's common application
 * data), so each run gets empty private copies of those folders in a mount namespace of its own
 * (unshare, as root); the machine's real settings are never read or touched.
 */
using System;
using System.Diagnostics;
using System.IO;
using MySql.Data.MySqlClient;
using NORRELIX.Shared;
using Xunit;

namespace NORRELIX.ServiceHost.Tests
{
    public class SelfTestTests
    {
        /// <summary>
        /// The NORRELIX_TEST_DB variable sets the server, or the default is a local root login with
        /// an empty password.
        /// </summary>
        private static string ServerConnectionString
        {
            get
            {
                var value = Environment.GetEnvironmentVariable("NORRELIX_TEST_DB");
                return string.IsNullOrWhiteSpace(value) ? "Server=127.0.0.1;Port=3306;Uid=root;Pwd=;" : value;
            }
        }

        /// <summary>
        /// The service host executable next to the test assembly.
        /// </summary>
        private static string ExePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NORRELIX.ServiceHost.exe");

        [Fact]
        public void OnlineOrderingSelfTest_Passes()
        {
            // Output holds standard output and standard error, so a failure shows everything the
            // program printed.
            var run = Run("mono", Quote(ExePath) + " --online-ordering-self-test");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("Online Ordering settings self-test passed.", run.Output);
        }

        [Fact]
        public void DatabaseSelfTest_FailsWithoutSettings_PassesWithTheBackOfficeFiles()
        {
            // The folder name, "nx002_" plus 12 hex digits, is also the database name.
            string root = Path.Combine(Path.GetTempPath(), "nx002_" + Guid.NewGuid().ToString("N").Substring(0, 12));
            string prinoRia = Path.Combine(root, "PrinoRia");
            string legacy = Path.Combine(root, "NORRELIX_BACKOFFICE");
            Directory.CreateDirectory(prinoRia);
            Directory.CreateDirectory(legacy);
            var server = new MySqlConnectionStringBuilder(ServerConnectionString);
            string database = Path.GetFileName(root);
            // The backticks quote the name as a MySQL identifier.
            Execute("CREATE DATABASE `" + database + "`;");
            try
            {
                // No settings files exist yet, so the self-test must exit with 1.
                var missing = RunIsolated(prinoRia, legacy);
                Assert.True(missing.ExitCode == 1, missing.Output);
                Assert.Contains("The shared service database configuration is missing.", missing.Output);

                // The line-based file of the Back Office's Database Settings.
                Directory.CreateDirectory(Path.Combine(prinoRia, "BackOffice"));
                // The line order is server, port, database, user, password.
                File.WriteAllLines(Path.Combine(prinoRia, "BackOffice", "dbconfig.txt"),
                    new[] { server.Server, server.Port.ToString(), database, server.UserID, server.Password });
                var fromText = RunIsolated(prinoRia, legacy);
                Assert.True(fromText.ExitCode == 0, fromText.Output);
                Assert.Contains("Database transaction self-test passed.", fromText.Output);

                // service-db.json wins over the text file; a wrong database in it fails.
                string json = Path.Combine(prinoRia, "Config", "service-db.json");
                // That database does not exist, so exit code 1 shows the JSON file was read in
                // place of the text file.
                SharedDbConfigStore.SaveJson(json, server.Server, (int)server.Port, database + "_absent", server.UserID, server.Password);
                var wrong = RunIsolated(prinoRia, legacy);
                Assert.True(wrong.ExitCode == 1, wrong.Output);
                SharedDbConfigStore.SaveJson(json, server.Server, (int)server.Port, database, server.UserID, server.Password);
                var fromJson = RunIsolated(prinoRia, legacy);
                Assert.True(fromJson.ExitCode == 0, fromJson.Output);
            }
            finally
            {
                // The finally removes the database and the folders even when an assert fails.
                Execute("DROP DATABASE IF EXISTS `" + database + "`;");
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// The mount points are created in the real /usr/share, which needs root. The bind mounts
        /// live only in the new private mount namespace and go away when the process ends.
        /// </summary>
        private static ProcessResult RunIsolated(string prinoRia, string legacy)
        {
            Directory.CreateDirectory("/usr/share/PrinoRia");
            Directory.CreateDirectory("/usr/share/NORRELIX_BACKOFFICE");
            // exec replaces the shell with mono, so the exit code returned is the self-test's own.
            const string script = "mount --bind \"$1\" /usr/share/PrinoRia && mount --bind \"$2\" /usr/share/NORRELIX_BACKOFFICE && exec mono \"$3\" --database-transaction-self-test";
            // The paths arrive as $1 to $3, after "sh" as $0, and are not pasted into the script
            // text.
            return Run("unshare", "-m --propagation private sh -c " + Quote(script) + " sh " + Quote(prinoRia) + " " + Quote(legacy) + " " + Quote(ExePath));
        }

        private static ProcessResult Run(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                // A self-test that hangs fails the test after 120 seconds instead of blocking the
                // run.
                Assert.True(process.WaitForExit(120000), "The service host did not exit.");
                return new ProcessResult { ExitCode = process.ExitCode, Output = output + error.Result };
            }
        }

        private static string Quote(string value)
        {
            // Wraps the value in single quotes for sh, with each quote inside written as '\''. For
            // example, it's becomes 'it'\''s'.
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        private static void Execute(string sql)
        {
            using (var connection = new MySqlConnection(ServerConnectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        private sealed class ProcessResult
        {
            public int ExitCode;
            public string Output;
        }
    }
}
