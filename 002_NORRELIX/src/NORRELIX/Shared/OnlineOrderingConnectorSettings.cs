/*
 * Holds and checks the settings that connect a local store to online ordering over either an HTTPS
 * API or an FTPS mailbox. Validate runs its checks in a fixed order and returns the first failure
 * message, or an empty string when every check passes, so callers test for empty instead of
 * catching exceptions. Defaults are HTTPS transport, FTPS port 21, availability ratio 0.5 with
 * floor rounding, all active products published, and a 60-second poll.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using MySql.Data.MySqlClient;

namespace NORRELIX.Shared
{
    public sealed class OnlineOrderingConnectorSettings
    {
        public long StoreId { get; set; }
        public string StoreCode { get; set; }
        public bool Enabled { get; set; }
        public string Transport { get; set; } = "https";
        public string BaseUrl { get; set; }
        public string StoreExternalId { get; set; }
        public string KeyId { get; set; }
        public string Secret { get; set; }
        public string FtpsHost { get; set; }
        public int FtpsPort { get; set; } = 21;
        public string FtpsUsername { get; set; }
        public string FtpsPasswordProtected { get; set; }
        public string FtpsRootPath { get; set; }
        public string ImageBasePath { get; set; }
        public decimal AvailabilityRatio { get; set; } = 0.5m;
        public string AvailabilityRounding { get; set; } = "floor";
        public bool PublishAllActiveProducts { get; set; } = true;
        public int PollSeconds { get; set; } = 60;

        /// <summary>
        /// When requireSecret is false, only the Secret length and FTPS password checks are
        /// skipped; every other check still applies.
        /// </summary>
        public string Validate(bool requireSecret)
        {
            if (StoreId <= 0) return "An existing local store is required.";
            if (string.IsNullOrWhiteSpace(StoreCode)) return "An active local store code is required.";
            // Transport is trimmed and lower-cased before comparing, so " HTTPS " passes and null
            // counts as https.
            string normalizedTransport = (Transport ?? "https").Trim().ToLowerInvariant();
            if (normalizedTransport != "https" && normalizedTransport != "ftps") return "Connection transport must be HTTPS API or Secure FTPS mailbox.";
            if (normalizedTransport == "https")
            {
                Uri parsedBaseUrl;
                if (!Uri.TryCreate((BaseUrl ?? string.Empty).Trim(), UriKind.Absolute, out parsedBaseUrl))
                {
                    return "Website/API URL must be a valid absolute URL.";
                }
                if (!string.IsNullOrEmpty(parsedBaseUrl.Query) || !string.IsNullOrEmpty(parsedBaseUrl.Fragment))
                {
                    return "Website/API URL cannot contain a query string or fragment.";
                }
                bool localhostHttpAllowed = string.Equals(parsedBaseUrl.Host, "localhost", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(parsedBaseUrl.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(parsedBaseUrl.Host, "[::1]", StringComparison.OrdinalIgnoreCase);
                if (!string.Equals(parsedBaseUrl.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                    && (!localhostHttpAllowed || !string.Equals(parsedBaseUrl.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)))
                {
                    return "Website/API URL must use HTTPS. HTTP is allowed only for localhost development.";
                }
            }
            Guid externalId;
            // This and the next two checks apply to both transports. Secret length counts
            // characters without trimming, so 31 characters fail and 32 pass.
            if (!Guid.TryParse((StoreExternalId ?? string.Empty).Trim(), out externalId)) return "Store External ID must be the UUID provisioned by the website.";
            if (string.IsNullOrWhiteSpace(KeyId)) return "Connection Key ID is required.";
            if (requireSecret && (Secret ?? string.Empty).Length < 32) return "Connection Secret must contain at least 32 characters.";
            // FTPS-only checks run after the shared ones, so an FTPS setup with a blank key id
            // reports the key id first.
            if (normalizedTransport == "ftps")
            {
                if (string.IsNullOrWhiteSpace(FtpsHost)) return "FTPS host is required.";
                if (FtpsPort < 1 || FtpsPort > 65535) return "FTPS port must be between 1 and 65535.";
                if (string.IsNullOrWhiteSpace(FtpsUsername)) return "FTPS username is required.";
                if (requireSecret && string.IsNullOrWhiteSpace(FtpsPasswordProtected)) return "Enter and save the FTPS password.";
            }
            // Both ratio ends are allowed. Rounding is compared ignoring case but not trimmed, so
            // "Floor" passes and " floor" fails; the poll range 15 to 3600 is inclusive.
            if (AvailabilityRatio < 0m || AvailabilityRatio > 1m) return "Availability ratio must be between 0 and 1.";
            if (!string.Equals(AvailabilityRounding, "floor", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(AvailabilityRounding, "decimal", StringComparison.OrdinalIgnoreCase)) return "Availability rounding must be floor or decimal.";
            if (PollSeconds < 15 || PollSeconds > 3600) return "Poll interval must be between 15 and 3600 seconds.";
            return string.Empty;
        }

        /// <summary>
        /// The invariant culture always writes a dot. Up to four decimals are kept and trailing
        /// zeros dropped: 0.5 gives "0.5", 0.33333 gives "0.3333" and 1 gives "1".
        /// </summary>
        public string RatioText()
        {
            return AvailabilityRatio.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
