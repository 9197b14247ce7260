/*
 * Holds the shared database connection settings and moves them between memory and disk. Save
 * writes one JSON file for the desktop programs and the same values as a PHP array in two places
 * for the web side; SaveJson writes only the JSON, to a path the caller gives. Load reads a JSON
 * file back with regular expressions rather than a JSON parser and falls back to the record's
 * defaults field by field, so a missing file or missing key never throws.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using NORRELIX.SharedBranding;

namespace NORRELIX.Shared
{
    internal sealed class SharedDbConfigRecord
    {
        public string Host { get; set; } = "127.0.0.1";
        public string Database { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public int Port { get; set; } = 3306;

        /// <summary>
        /// Password may be empty, but host, database and user must be non-blank and port must be
        /// positive. A fresh record has the Host and Port defaults but an empty Database, so it
        /// reports false, which is also what Load returns for a missing file.
        /// </summary>
        public bool IsConfigured
        {
            get
            {
                return !string.IsNullOrWhiteSpace(Host)
                    && Port > 0
                    && !string.IsNullOrWhiteSpace(Database)
                    && !string.IsNullOrWhiteSpace(Username);
            }
        }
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

        public static SharedDbConfigRecord Load(string path)
        {
            var record = new SharedDbConfigRecord();
            if (!Exists(path))
                return record;

            // Each field is looked up on its own, and a key absent from the file keeps the default
            // set above; for example, no "port" key leaves 3306.
            var json = File.ReadAllText(path);
            record.Host = MatchString(json, "host", record.Host);
            record.Database = MatchString(json, "database", record.Database);
            record.Username = MatchString(json, "username", record.Username);
            record.Password = MatchString(json, "password", record.Password);
            record.Port = MatchInt(json, "port", record.Port);
            return record;
        }

        public static void Save(
            string host,
            int port,
            string database,
            string username,
            string password)
        {
            // Both target folders are created first because WriteAllText throws on a missing
            // directory.
            Directory.CreateDirectory(RuntimePaths.SharedConfigDir);
            Directory.CreateDirectory(RuntimePaths.WebConfigDir);

            // Null arguments become empty strings, so the builders and escapers never see null.
            var normalizedHost = host ?? string.Empty;
            var normalizedDatabase = database ?? string.Empty;
            var normalizedUsername = username ?? string.Empty;
            var normalizedPassword = password ?? string.Empty;

            var json = BuildJson(normalizedHost, port, normalizedDatabase, normalizedUsername, normalizedPassword);

            var php =
                "<?php\r\n" +
                "return [\r\n" +
                "    'host' => '" + EscapePhp(normalizedHost) + "',\r\n" +
                "    'port' => " + port + ",\r\n" +
                "    'database' => '" + EscapePhp(normalizedDatabase) + "',\r\n" +
                "    'username' => '" + EscapePhp(normalizedUsername) + "',\r\n" +
                "    'password' => '" + EscapePhp(normalizedPassword) + "',\r\n" +
                "];\r\n";

            // JSON is written first, then the two PHP files. If a later write throws, the files
            // already written keep the new values while the rest keep the old ones.
            File.WriteAllText(RuntimePaths.ServiceDbJsonPath, json, Encoding.UTF8);
            File.WriteAllText(RuntimePaths.WebDbPhpPath, php, new UTF8Encoding(false));
            File.WriteAllText(RuntimePaths.WebConfigDbPhpPath, php, new UTF8Encoding(false));
        }

        public static void SaveJson(
            string path,
            string host,
            int port,
            string database,
            string username,
            string password)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Database config path is required.", "path");

            // A bare file name has no directory part, so nothing is created and the file is
            // written relative to the current directory.
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            var json = BuildJson(host ?? string.Empty, port, database ?? string.Empty, username ?? string.Empty, password ?? string.Empty);
            File.WriteAllText(path, json, Encoding.UTF8);
        }

        private static string BuildJson(string host, int port, string database, string username, string password)
        {
            // Port is written unquoted as a number, which is the form MatchInt expects; the string
            // fields are escaped and quoted.
            return
                "{\r\n" +
                "  \"host\": \"" + EscapeJson(host) + "\",\r\n" +
                "  \"port\": " + port + ",\r\n" +
                "  \"database\": \"" + EscapeJson(database) + "\",\r\n" +
                "  \"username\": \"" + EscapeJson(username) + "\",\r\n" +
                "  \"password\": \"" + EscapeJson(password) + "\"\r\n" +
                "}\r\n";
        }

        private static string MatchString(string json, string key, string fallback)
        {
            // Finds the first "key": "value" pair anywhere in the text, ignoring the key's case.
            // The value may contain backslash escapes such as \" but ends at the first unescaped
            // quote, and Regex.Unescape then turns \" back into " and \\ into \.
            var match = Regex.Match(
                json,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"(?<value>(?:\\\\.|[^\\\\\"])*)\"",
                RegexOptions.IgnoreCase);
            return match.Success ? Regex.Unescape(match.Groups["value"].Value) : fallback;
        }

        private static int MatchInt(string json, string key, int fallback)
        {
            // Only unsigned digits match, so a quoted or negative port, or a number too large for
            // int such as 99999999999, makes this return the fallback.
            var match = Regex.Match(
                json,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*(?<value>\\d+)",
                RegexOptions.IgnoreCase);
            int parsed;
            return match.Success && int.TryParse(match.Groups["value"].Value, out parsed) ? parsed : fallback;
        }

        private static string EscapeJson(string value)
        {
            // Backslashes are doubled before quotes are escaped, because the other order would
            // double the backslash just added. Example: a"b\ becomes a\"b\\.
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"");
        }

        private static string EscapePhp(string value)
        {
            // The same order applies for PHP single-quoted strings: it's becomes it\'s, and a\
            // becomes a\\.
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("'", "\\'");
        }
    }
}
