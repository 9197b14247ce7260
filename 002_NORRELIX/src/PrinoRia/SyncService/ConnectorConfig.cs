/*
 * Holds the connector settings, built either from arguments by Create or from a JSON file by Load;
 * both paths end in Validate. Validate rejects missing or out-of-range values and normalizes
 * others in place: it lowercases the transport, trims the base URL and store code, resolves the
 * image path and fills defaults. Read settings only after it has run.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace PrinoRia.SyncService
{
    internal sealed class ConnectorConfig
    {
        public string DbConnectionString { get; set; }
        public string StoreCode { get; set; }
        public string StoreExternalId { get; set; }
        public string CloudBaseUrl { get; set; }
        public string Transport { get; set; }
        public string KeyId { get; set; }
        /// <summary>
        /// The private setter leaves Create and Load as the only places that assign the secret.
        /// </summary>
        public string Secret { get; private set; }
        /// <summary>
        /// Nullable so Validate can tell a setting left out of the file from an explicit zero; it
        /// must be supplied.
        /// </summary>
        public decimal? AvailabilityRatio { get; set; }
        public string AvailabilityRounding { get; set; }
        /// <summary>
        /// Nullable so an omitted value is distinguishable from false; Validate requires it to be
        /// present.
        /// </summary>
        public bool? PublishAllActiveProducts { get; set; }
        public bool AllowInsecureLocalhost { get; set; }
        public string ImageBasePath { get; set; }
        /// <summary>
        /// Validate replaces zero or less with 5 MB and rejects anything above 10 MB.
        /// </summary>
        public int MaxImageBytes { get; set; }
        public int PollSeconds { get; set; }
        public string ServiceInstanceId { get; set; }
        public string FtpsHost { get; set; }
        public int FtpsPort { get; set; }
        public string FtpsUsername { get; set; }
        public string FtpsPassword { get; set; }
        public string FtpsRootPath { get; set; }

        public static ConnectorConfig Create(
            string dbConnectionString, string storeCode, string storeExternalId, string cloudBaseUrl,
            string transport, string keyId, string secret,
            decimal availabilityRatio, string availabilityRounding, bool publishAllActiveProducts,
            string imageBasePath, int pollSeconds, string serviceInstanceId,
            string ftpsHost = "", int ftpsPort = 21, string ftpsUsername = "", string ftpsPassword = "", string ftpsRootPath = "")
        {
            Uri cloudUri;
            // A failed parse leaves cloudUri null and the localhost flag false, so Validate
            // rejects a bad URL when the transport is https.
            Uri.TryCreate(cloudBaseUrl, UriKind.Absolute, out cloudUri);
            var config = new ConnectorConfig {
                DbConnectionString = dbConnectionString, StoreCode = storeCode, StoreExternalId = storeExternalId,
                CloudBaseUrl = cloudBaseUrl, Transport = transport, KeyId = keyId, Secret = secret,
                AvailabilityRatio = availabilityRatio, AvailabilityRounding = availabilityRounding,
                PublishAllActiveProducts = publishAllActiveProducts
            };
            config.AllowInsecureLocalhost = cloudUri != null
                && string.Equals(cloudUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && (string.Equals(cloudUri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(cloudUri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(cloudUri.Host, "[::1]", StringComparison.OrdinalIgnoreCase));
            config.ImageBasePath = imageBasePath;
            config.MaxImageBytes = 5 * 1024 * 1024;
            config.PollSeconds = pollSeconds;
            config.ServiceInstanceId = serviceInstanceId;
            config.FtpsHost = ftpsHost;
            config.FtpsPort = ftpsPort;
            config.FtpsUsername = ftpsUsername;
            config.FtpsPassword = ftpsPassword;
            config.FtpsRootPath = ftpsRootPath;
            config.Validate();
            return config;
        }

        /// <summary>
        /// Throws when the path is blank or the file does not exist. Settings come from the JSON.
        /// The FTPS password is replaced from its environment variable only when that variable is
        /// set.
        /// </summary>
        public static ConnectorConfig Load(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new InvalidOperationException("Connector configuration file was not found.");
            var serializer = new JavaScriptSerializer();
            var config = serializer.Deserialize<ConnectorConfig>(File.ReadAllText(path));
            if (config == null) throw new InvalidOperationException("Connector configuration is invalid.");
            // The secret is always taken from the environment, never from the file. An unset
            // variable gives an empty string, which Validate rejects as shorter than 32
            // characters.
            config.Secret = Environment.GetEnvironmentVariable("PRINORIA_SYNC_SECRET") ?? string.Empty;
            config.FtpsPassword = Environment.GetEnvironmentVariable("PRINORIA_SYNC_FTPS_PASSWORD") ?? config.FtpsPassword;
            config.Validate();
            return config;
        }

        /// <summary>
        /// Throws InvalidOperationException at the first rule broken, and earlier normalizations
        /// may already have been applied to the instance.
        /// </summary>
        private void Validate()
        {
            if (string.IsNullOrWhiteSpace(DbConnectionString) || string.IsNullOrWhiteSpace(StoreCode) ||
                string.IsNullOrWhiteSpace(StoreExternalId) || string.IsNullOrWhiteSpace(KeyId))
                throw new InvalidOperationException("Database, store, and key ID settings are required.");
            // A blank transport defaults to https; any letter case and surrounding spaces are
            // accepted.
            Transport = string.IsNullOrWhiteSpace(Transport) ? "https" : Transport.Trim().ToLowerInvariant();
            if (Transport != "https" && Transport != "ftps") throw new InvalidOperationException("transport must be https or ftps.");
            Guid externalId;
            if (!Guid.TryParse(StoreExternalId, out externalId)) throw new InvalidOperationException("store_external_id must be a UUID.");
            // With ftps, the cloud URL is not checked. Instead a host, a port from 1 to 65535, a
            // username and a password are all required.
            if (Transport == "https")
            {
                Uri cloudUri;
                if (!Uri.TryCreate(CloudBaseUrl, UriKind.Absolute, out cloudUri)) throw new InvalidOperationException("cloud_base_url must be an absolute URL.");
                // Only scheme, host, port and path may appear in the base URL.
                if (!string.IsNullOrEmpty(cloudUri.Query) || !string.IsNullOrEmpty(cloudUri.Fragment))
                    throw new InvalidOperationException("cloud_base_url cannot contain a query string or fragment.");
                bool productionHttps = cloudUri.Scheme == Uri.UriSchemeHttps;
                // Plain http passes only with AllowInsecureLocalhost set and a loopback host. A
                // localhost URL on any port is accepted, while http to any other host is refused.
                bool localHttp = AllowInsecureLocalhost && cloudUri.Scheme == Uri.UriSchemeHttp
                    && (string.Equals(cloudUri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(cloudUri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(cloudUri.Host, "[::1]", StringComparison.OrdinalIgnoreCase));
                if (!productionHttps && !localHttp)
                    throw new InvalidOperationException("cloud_base_url must use HTTPS. Plain HTTP is permitted only for localhost with allow_insecure_localhost=true.");
                // Trailing slashes are stripped, so a base path ending in / is stored without it.
                CloudBaseUrl = CloudBaseUrl.TrimEnd('/');
            }
            else if (string.IsNullOrWhiteSpace(FtpsHost) || FtpsPort < 1 || FtpsPort > 65535 || string.IsNullOrWhiteSpace(FtpsUsername) || string.IsNullOrWhiteSpace(FtpsPassword))
                throw new InvalidOperationException("FTPS host, port, username, and password are required for the FTPS mailbox transport.");
            // Applies to both transports and counts characters, not bytes.
            if (Secret.Length < 32) throw new InvalidOperationException("PRINORIA_SYNC_SECRET must contain at least 32 characters.");
            // Both bounds are inclusive: 0 publishes zero quantity for every tracked product, and
            // 1 publishes the full sellable balance.
            if (!AvailabilityRatio.HasValue || AvailabilityRatio.Value < 0 || AvailabilityRatio.Value > 1)
                throw new InvalidOperationException("availability_ratio must be explicitly configured between 0 and 1.");
            if (!string.Equals(AvailabilityRounding, "floor", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(AvailabilityRounding, "decimal", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("availability_rounding must explicitly be floor or decimal.");
            if (!PublishAllActiveProducts.HasValue)
                throw new InvalidOperationException("publish_all_active_products must be explicitly configured.");
            // Inclusive range of 15 seconds to one hour.
            if (PollSeconds < 15 || PollSeconds > 3600) throw new InvalidOperationException("poll_seconds must be between 15 and 3600.");
            if (MaxImageBytes <= 0) MaxImageBytes = 5 * 1024 * 1024;
            if (MaxImageBytes > 10 * 1024 * 1024) throw new InvalidOperationException("max_image_bytes cannot exceed 10 MB.");
            // Resolved to an absolute path once, relative to the process's current directory when
            // not rooted.
            if (!string.IsNullOrWhiteSpace(ImageBasePath)) ImageBasePath = Path.GetFullPath(ImageBasePath.Trim());
            // Defaults to the machine name with a fixed suffix.
            if (string.IsNullOrWhiteSpace(ServiceInstanceId)) ServiceInstanceId = Environment.MachineName + "-public-ordering";
            // Trimmed after the required-field check, so LoadStore matches the trimmed code.
            StoreCode = StoreCode.Trim();
        }
    }
}
