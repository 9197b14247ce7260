/*
 * Applies SQL migration files from a folder to a MySQL database, once each, and records them in a
 * schema_migrations table. ApplyPending first ensures the table exists and, if it is empty, seeds
 * a baseline marker row. It then runs each .sql file in file-name order, skipping names already
 * recorded and recording each new one with the SHA-256 of its text. A recorded file whose content
 * has since changed stops the run with an exception, so applied files must not be edited. Every
 * call uses the caller's connection, which must already be open.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MySql.Data.MySqlClient;

namespace NORRELIX.Shared
{
    internal static class SchemaMigrationRunner
    {
        /// <summary>
        /// Returns how many files were newly recorded in this call. It returns 0 when the folder is
        /// blank or missing, but the table and marker are still created first. Names sort ordinally
        /// ignoring case, so 002_x.sql runs before 010_y.sql, while 10_y.sql sorts before 2_x.sql;
        /// numeric prefixes need zero padding.
        /// </summary>
        public static int ApplyPending(MySqlConnection conn, string migrationsDir, string baselineMarker)
        {
            if (conn == null)
            {
                throw new ArgumentNullException(nameof(conn));
            }

            EnsureMigrationTable(conn);
            EnsureLegacyBootstrapMarker(conn, baselineMarker);

            if (string.IsNullOrWhiteSpace(migrationsDir) || !Directory.Exists(migrationsDir))
            {
                return 0;
            }

            int appliedCount = 0;
            string[] migrationFiles = Directory.GetFiles(migrationsDir, "*.sql", SearchOption.TopDirectoryOnly)
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            foreach (string filePath in migrationFiles)
            {
                string migrationId = Path.GetFileName(filePath);
                string sql = File.ReadAllText(filePath, Encoding.UTF8);
                string checksum = ComputeSha256(sql);

                // A checksum mismatch throws out of the loop. Files applied earlier in the same
                // loop stay applied and recorded.
                if (IsAlreadyApplied(conn, migrationId, checksum))
                {
                    continue;
                }

                // A whitespace-only file is never executed but is still recorded, so it counts in
                // the result and is not revisited.
                if (!string.IsNullOrWhiteSpace(sql.Trim()))
                {
                    // MySqlScript splits the text into statements on its delimiter, so one file
                    // can hold several statements.
                    MySqlScript script = new MySqlScript(conn, sql);
                    script.Execute();
                }

                // The row is written only after Execute returns. If the script throws, nothing is
                // recorded and the file is tried again on the next run.
                RecordApplied(conn, migrationId, checksum);
                appliedCount++;
            }

            return appliedCount;
        }

        private static void EnsureMigrationTable(MySqlConnection conn)
        {
            const string sql = @"
CREATE TABLE IF NOT EXISTS schema_migrations (
  migration_id VARCHAR(190) NOT NULL PRIMARY KEY,
  checksum_sha256 CHAR(64) NULL,
  applied_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB;";

            using (MySqlCommand cmd = new MySqlCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Does anything only when the table has no rows at all. The marker is wrapped in double
        /// underscores, so a blank marker gives __legacy-bootstrap__, which cannot equal a
        /// picked-up file name because those all end in .sql. Its checksum hashes the marker text,
        /// not any SQL.
        /// </summary>
        private static void EnsureLegacyBootstrapMarker(MySqlConnection conn, string baselineMarker)
        {
            string effectiveMarker = string.IsNullOrWhiteSpace(baselineMarker)
                ? "legacy-bootstrap"
                : baselineMarker.Trim();

            using (MySqlCommand countCmd = new MySqlCommand("SELECT COUNT(*) FROM schema_migrations;", conn))
            {
                int existingCount = Convert.ToInt32(countCmd.ExecuteScalar() ?? 0);
                if (existingCount > 0)
                {
                    return;
                }
            }

            const string insertSql = @"
INSERT INTO schema_migrations (migration_id, checksum_sha256)
VALUES (@migration_id, @checksum);";

            using (MySqlCommand cmd = new MySqlCommand(insertSql, conn))
            {
                cmd.Parameters.AddWithValue("@migration_id", "__" + effectiveMarker + "__");
                cmd.Parameters.AddWithValue("@checksum", ComputeSha256(effectiveMarker));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A row with a null or blank checksum counts as applied without any comparison. The
        /// comparison ignores case because stored hashes are hex.
        /// </summary>
        private static bool IsAlreadyApplied(MySqlConnection conn, string migrationId, string checksum)
        {
            const string sql = @"
SELECT checksum_sha256
FROM schema_migrations
WHERE migration_id = @migration_id
LIMIT 1;";

            using (MySqlCommand cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@migration_id", migrationId);
                object value = cmd.ExecuteScalar();
                if (value == null)
                {
                    return false;
                }

                string existing = Convert.ToString(value) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(existing) &&
                    !string.Equals(existing, checksum, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "Migration checksum mismatch for " + migrationId +
                        ". The SQL file content changed after it was already applied.");
                }

                return true;
            }
        }

        private static void RecordApplied(MySqlConnection conn, string migrationId, string checksum)
        {
            const string sql = @"
INSERT INTO schema_migrations (migration_id, checksum_sha256)
VALUES (@migration_id, @checksum);";

            using (MySqlCommand cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@migration_id", migrationId);
                cmd.Parameters.AddWithValue("@checksum", checksum);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and writes two lowercase hex digits per byte, giving 64
        /// characters to fit the CHAR(64) column.
        /// </summary>
        private static string ComputeSha256(string input)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(input ?? string.Empty);
                byte[] hash = sha256.ComputeHash(bytes);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte item in hash)
                {
                    builder.Append(item.ToString("x2"));
                }
                return builder.ToString();
            }
        }
    }
}
