/*
 * Keeps one loaded copy of the database settings and opens MySQL connections from it. Callers
 * always receive a clone, so changing what they get never alters the cached settings.
 * InvalidateConfiguration drops the copy so the next call reloads it from disk.
 */
using System;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    internal static class PosDatabase
    {
        private static readonly object ConfigurationLock = new object();
        private static DbConfig _cachedConfiguration;

        public static DbConfig GetConfiguration()
        {
            lock (ConfigurationLock)
            {
                if (_cachedConfiguration == null)
                {
                    _cachedConfiguration = DbConfig.Load();
                }

                // The clone keeps callers' edits out of the shared cached object.
                return CloneConfiguration(_cachedConfiguration);
            }
        }

        public static MySqlConnection OpenConnection()
        {
            return OpenConnection(GetConfiguration());
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it. If Open fails, the
        /// connection is disposed here and the exception is rethrown.
        /// </summary>
        public static MySqlConnection OpenConnection(DbConfig configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            if (!configuration.IsConfigured)
            {
                throw new InvalidOperationException("POS database settings are incomplete.");
            }

            MySqlConnection conn = new MySqlConnection(configuration.ToConnectionString());
            try
            {
                conn.Open();
                return conn;
            }
            catch
            {
                conn.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Opens and at once disposes a connection to test the settings. It reports the exception
        /// message instead of throwing.
        /// </summary>
        public static bool TryOpenConnection(DbConfig configuration, out string error)
        {
            error = null;
            try
            {
                using (OpenConnection(configuration))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Pooled connections still carry the old connection string, so all pools are cleared as
        /// well. An error while clearing is ignored.
        /// </summary>
        public static void InvalidateConfiguration()
        {
            lock (ConfigurationLock)
            {
                _cachedConfiguration = null;
            }

            try
            {
                MySqlConnection.ClearAllPools();
            }
            catch
            {
            }
        }

        private static DbConfig CloneConfiguration(DbConfig source)
        {
            return new DbConfig
            {
                Host = source.Host,
                Port = source.Port,
                Database = source.Database,
                Username = source.Username,
                Password = source.Password,
                PosCode = source.PosCode
            };
        }
    }
}
