/*
 * Stores the database connection settings shared by the service and the local web site. Save
 * writes the same values three times: once as JSON for the service, and twice as identical PHP
 * files that return an array, one in the shared config folder and one in the web config folder.
 * SaveJson writes only the JSON form, to any path. Load reads JSON back with regular expressions
 * instead of a full parser and keeps each field's default when its key is absent, so a missing or
 * partial file gives a record that IsConfigured can reject.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace NORRELIX.Shared
{
    /// <summary>
    /// Defaults point at a local server on port 3306 with empty names, so a new record is not
    /// configured until Database and Username are set.
    /// </summary>
    internal sealed class SharedDbConfigRecord
    {
        public string Host { get; set; } = "127.0.0.1";
        public string Database { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public int Port { get; set; } = 3306;

        /// <summary>
        /// Password is not checked, so an empty password still counts as configured.
        /// </summary>
        public bool IsConfigured =>
            !string.IsNullOrWhiteSpace(Host) &&
            Port > 0 &&
            !string.IsNullOrWhiteSpace(Database) &&
            !string.IsNullOrWhiteSpace(Username);
    }

    internal static class SharedDbConfigStore
    {
        public static bool Exists()
        {
            return Exists(RuntimePaths.ServiceDbJsonPath);
        }

        public static bool Exists(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        }

        public static SharedDbConfigRecord Load()
        {
            return Load(RuntimePaths.ServiceDbJsonPath);
        }

        /// <summary>
        /// When the path is blank or missing, returns a default record without reading the disk.
        /// Read errors on a file that exists still propagate.
        /// </summary>
        public static SharedDbConfigRecord Load(string path)
        {
            SharedDbConfigRecord record = new SharedDbConfigRecord();
            if (!Exists(path))
            {
                return record;
            }

            string json = File.ReadAllText(path);
            record.Host = MatchString(json, "host", record.Host);
            record.Database = MatchString(json, "database", record.Database);
            record.Username = MatchString(json, "username", record.Username);
            record.Password = MatchString(json, "password", record.Password);
            record.Port = MatchInt(json, "port", record.Port);
            return record;
        }

        /// <summary>
        /// Creates both target folders first, because WriteAllText does not create folders. Nulls
        /// become empty strings so every key is always written, and the port is written as a bare
        /// number in both formats.
        /// </summary>
        public static void Save(string host, int port, string database, string username, string password)
        {
            Directory.CreateDirectory(RuntimePaths.SharedConfigDir);
            Directory.CreateDirectory(RuntimePaths.WebConfigDir);

            string hostValue = host ?? string.Empty;
            string databaseValue = database ?? string.Empty;
            string usernameValue = username ?? string.Empty;
            string passwordValue = password ?? string.Empty;

            string serviceJson = BuildJson(hostValue, port, databaseValue, usernameValue, passwordValue);
            // Values go into single-quoted PHP strings, so EscapePhp doubles backslashes and
            // escapes single quotes: the value it's becomes 'it\'s'.
            string phpConfig =
                "<?php\r\n" +
                "return [\r\n" +
                "    'host' => '" + EscapePhp(hostValue) + "',\r\n" +
                "    'port' => " + port + ",\r\n" +
                "    'database' => '" + EscapePhp(databaseValue) + "',\r\n" +
                "    'username' => '" + EscapePhp(usernameValue) + "',\r\n" +
                "    'password' => '" + EscapePhp(passwordValue) + "',\r\n" +
                "];\r\n";

            File.WriteAllText(RuntimePaths.ServiceDbJsonPath, serviceJson, Encoding.UTF8);
            File.WriteAllText(RuntimePaths.WebDbPhpPath, phpConfig, new UTF8Encoding(false));
            File.WriteAllText(RuntimePaths.WebConfigDbPhpPath, phpConfig, new UTF8Encoding(false));
        }

        /// <summary>
        /// Unlike Save, takes an explicit path and throws on a blank one. It creates the parent
        /// folder only when GetDirectoryName yields one; for a bare file name that result is empty.
        /// </summary>
        public static void SaveJson(string path, string host, int port, string database, string username, string password)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Database config path is required.", nameof(path));
            }

            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                Directory.CreateDirectory(folder);
            }

            string json = BuildJson(host ?? string.Empty, port, database ?? string.Empty, username ?? string.Empty, password ?? string.Empty);
            File.WriteAllText(path, json, Encoding.UTF8);
        }

        /// <summary>
        /// Fixed key order and layout, with each key quoted and followed by a colon, which is the
        /// shape MatchString and MatchInt look for.
        /// </summary>
        private static string BuildJson(string host, int port, string database, string username, string password)
        {
            return
                "{\r\n" +
                "  \"host\": \"" + EscapeJson(host) + "\",\r\n" +
                "  \"port\": " + port + ",\r\n" +
                "  \"database\": \"" + EscapeJson(database) + "\",\r\n" +
                "  \"username\": \"" + EscapeJson(username) + "\",\r\n" +
                "  \"password\": \"" + EscapeJson(password) + "\"\r\n" +
                "}\r\n";
        }

        /// <summary>
        /// Finds the first "key": "value" pair anywhere in the text, ignoring case, and lets the
        /// value contain backslash escapes. For example, "password": "a\"b" captures a\"b, and
        /// Regex.Unescape turns it into a"b.
        /// </summary>
        private static string MatchString(string json, string key, string fallback)
        {
            Match match = Regex.Match(
                json,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"(?<value>(?:\\\\.|[^\\\\\"])*)\"",
                RegexOptions.IgnoreCase);

            if (!match.Success)
            {
                return fallback;
            }

            return Regex.Unescape(match.Groups["value"].Value);
        }

        /// <summary>
        /// Accepts only unquoted digits, so "port":3307 gives 3307. A quoted "3306" or a negative
        /// number leaves the fallback, and digits too long for an int fail TryParse and also fall
        /// back.
        /// </summary>
        private static int MatchInt(string json, string key, int fallback)
        {
            Match match = Regex.Match(
                json,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*(?<value>\\d+)",
                RegexOptions.IgnoreCase);

            int parsed;
            if (!match.Success || !int.TryParse(match.Groups["value"].Value, out parsed))
            {
                return fallback;
            }

            return parsed;
        }

        /// <summary>
        /// Backslashes are replaced before quotes, so the backslash added in front of a quote is
        /// not doubled again: a"b becomes a\"b.
        /// </summary>
        private static string EscapeJson(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static string EscapePhp(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
