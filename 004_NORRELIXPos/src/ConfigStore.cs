/*
 * Reads and writes key/value settings kept per store in the config table, with terminal-specific
 * entries stored in the same table under a prefixed key. Until PrimeCache has run, every GetValue
 * opens its own connection and queries one row. After it runs, all reads come from an in-memory
 * copy of the store's rows and never touch the database, so a key missing from that copy yields
 * the default. SetValue always writes to the database first and then patches the copy if it is
 * loaded.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    internal static class ConfigStore
    {
        /// <summary>
        /// Guards CachedValues and _cacheLoaded together, so a reader never sees the flag set while
        /// the dictionary is half filled.
        /// </summary>
        private static readonly object CacheLock = new object();
        /// <summary>
        /// Keys match case-insensitively, so "Tax_Rate" and "tax_rate" are the same cache entry.
        /// </summary>
        private static readonly Dictionary<string, string> CachedValues =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays false until the first PrimeCache. While it is false, reads go to the database and
        /// UpdateCache does nothing.
        /// </summary>
        private static bool _cacheLoaded;

        /// <summary>
        /// Loads every config row for the session's store on the caller's open connection and
        /// replaces the whole cache. The query runs before the lock is taken, so a failing query
        /// throws and leaves the previous cache in place.
        /// </summary>
        public static void PrimeCache(MySqlConnection conn)
        {
            if (conn == null)
            {
                throw new ArgumentNullException("conn");
            }

            long storeId = PosSchema.ResolveStoreIdOrFirst(conn, AppSession.StoreCode);
            // A result of 0 means no store was found, so a store row is ensured from the session's
            // code and name.
            if (storeId == 0)
            {
                storeId = PosSchema.EnsureStore(conn, AppSession.StoreCode, AppSession.StoreName);
            }

            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT key_name, value_text FROM config WHERE store_id=@sid",
                conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Rows with a NULL key are skipped. A NULL value is cached as an empty
                        // string, so it reads back as "" rather than as the caller's default.
                        if (!reader.IsDBNull(0))
                        {
                            string key = reader.GetString(0);
                            values[key] = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                        }
                    }
                }
            }

            lock (CacheLock)
            {
                CachedValues.Clear();
                foreach (KeyValuePair<string, string> pair in values)
                {
                    CachedValues[pair.Key] = pair.Value;
                }

                _cacheLoaded = true;
            }
        }

        /// <summary>
        /// Returns true whenever the cache is loaded, even if the key is absent. In that case value
        /// is null, which GetValue turns into the caller's default.
        /// </summary>
        private static bool TryReadCache(string key, out string value)
        {
            lock (CacheLock)
            {
                value = null;
                if (!_cacheLoaded)
                {
                    return false;
                }

                CachedValues.TryGetValue(key, out value);
                return true;
            }
        }

        private static void UpdateCache(string key, string value)
        {
            lock (CacheLock)
            {
                if (!_cacheLoaded)
                {
                    return;
                }

                CachedValues[key] = value ?? string.Empty;
            }
        }

        /// <summary>
        /// Takes the session's terminal code first and falls back to the saved database settings.
        /// Any error while reading the settings is swallowed and gives an empty code, which sends
        /// callers to the store-wide key. DbConfig.Load keeps "POS1" when no code is saved, so
        /// existing settings give a non-empty code unless loading them throws.
        /// </summary>
        private static string ResolveTerminalCode()
        {
            string sessionCode = (AppSession.PosCode ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(sessionCode))
            {
                return sessionCode;
            }

            try
            {
                if (DbConfig.Exists())
                {
                    string configuredCode = ((PosDatabase.GetConfiguration().PosCode) ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(configuredCode))
                    {
                        return configuredCode;
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Example: key "receipt_footer" with terminal " POS2 " becomes
        /// "terminal:POS2:receipt_footer". A blank code returns the key unchanged.
        /// </summary>
        private static string BuildTerminalKey(string key, string terminalCode)
        {
            string normalizedCode = (terminalCode ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedCode))
            {
                return key;
            }

            return "terminal:" + normalizedCode + ":" + key;
        }

        /// <summary>
        /// Any database failure, including incomplete settings, returns defaultValue instead of
        /// throwing.
        /// </summary>
        public static string GetValue(string key, string defaultValue = "")
        {
            string cachedValue;
            if (TryReadCache(key, out cachedValue))
            {
                return cachedValue ?? defaultValue;
            }

            try
            {
                using (MySqlConnection conn = PosDatabase.OpenConnection())
                {
                    long storeId = PosSchema.EnsureStore(conn, AppSession.StoreCode, AppSession.StoreName);
                    using (MySqlCommand cmd = new MySqlCommand(
                        "SELECT value_text FROM config WHERE store_id=@sid AND key_name=@key LIMIT 1",
                        conn))
                    {
                        cmd.Parameters.AddWithValue("@sid", storeId);
                        cmd.Parameters.AddWithValue("@key", key);
                        object result = cmd.ExecuteScalar();
                        if (result == null || result == DBNull.Value)
                        {
                            return defaultValue;
                        }

                        return result.ToString();
                    }
                }
            }
            catch
            {
                return defaultValue;
            }
        }

        public static string GetTerminalValue(string key, string defaultValue = "", bool allowStoreFallback = true)
        {
            string terminalCode = ResolveTerminalCode();
            if (string.IsNullOrWhiteSpace(terminalCode))
            {
                return allowStoreFallback ? GetValue(key, defaultValue) : defaultValue;
            }

            // A null default tells a missing terminal entry apart from one stored as "". An empty
            // terminal value is returned as is and does not fall back. With allowStoreFallback
            // false, a miss returns defaultValue.
            string terminalValue = GetValue(BuildTerminalKey(key, terminalCode), null);
            if (terminalValue != null)
            {
                return terminalValue;
            }

            return allowStoreFallback ? GetValue(key, defaultValue) : defaultValue;
        }

        /// <summary>
        /// Tries an update first and inserts only if no row was reported as affected. Any exception
        /// returns false, and the cache is patched only after a write succeeded.
        /// </summary>
        public static bool SetValue(string key, string value)
        {
            try
            {
                using (MySqlConnection conn = PosDatabase.OpenConnection())
                {
                    long storeId = PosSchema.EnsureStore(conn, AppSession.StoreCode, AppSession.StoreName);
                    using (MySqlCommand cmd = new MySqlCommand(
                        "UPDATE config SET value_text=@val WHERE store_id=@sid AND key_name=@key",
                        conn))
                    {
                        cmd.Parameters.AddWithValue("@sid", storeId);
                        cmd.Parameters.AddWithValue("@key", key);
                        cmd.Parameters.AddWithValue("@val", value ?? string.Empty);
                        int rows = cmd.ExecuteNonQuery();
                        if (rows > 0)
                        {
                            UpdateCache(key, value);
                            return true;
                        }
                    }

                    using (MySqlCommand cmd = new MySqlCommand(
                        "INSERT INTO config (store_id, key_name, value_text) VALUES (@sid, @key, @val)",
                        conn))
                    {
                        cmd.Parameters.AddWithValue("@sid", storeId);
                        cmd.Parameters.AddWithValue("@key", key);
                        cmd.Parameters.AddWithValue("@val", value ?? string.Empty);
                        cmd.ExecuteNonQuery();
                        UpdateCache(key, value);
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// With no resolvable terminal code, the value goes to the store-wide key that every
        /// terminal of the store reads.
        /// </summary>
        public static bool SetTerminalValue(string key, string value)
        {
            string terminalCode = ResolveTerminalCode();
            if (string.IsNullOrWhiteSpace(terminalCode))
            {
                return SetValue(key, value);
            }

            return SetValue(BuildTerminalKey(key, terminalCode), value);
        }
    }
}
