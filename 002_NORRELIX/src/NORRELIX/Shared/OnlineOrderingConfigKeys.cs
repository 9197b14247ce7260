/*
 * Names the per-store rows of the config table that set up the Online Ordering connector. Each
 * constant is a key_name value whose text the sync worker reads and parses, using its own defaults
 * when a row is missing. The two keys ending in Protected hold values that are unprotected before
 * use.
 */
namespace NORRELIX.Shared
{
    public static class OnlineOrderingConfigKeys
    {
        /// <summary>
        /// The worker's store-list SQL writes this same literal inline, so renaming it means
        /// changing both places.
        /// </summary>
        public const string Enabled = "online_ordering_enabled";
        public const string Transport = "online_ordering_transport";
        public const string BaseUrl = "online_ordering_base_url";
        public const string StoreExternalId = "online_ordering_store_external_id";
        public const string KeyId = "online_ordering_key_id";
        public const string SecretProtected = "online_ordering_secret_protected";
        public const string AvailabilityRatio = "online_ordering_availability_ratio";
        public const string AvailabilityRounding = "online_ordering_availability_rounding";
        public const string PublishAllActive = "online_ordering_publish_all_active";
        public const string ImageBasePath = "online_ordering_image_base_path";
        public const string PollSeconds = "online_ordering_poll_seconds";
        public const string FtpsHost = "online_ordering_ftps_host";
        public const string FtpsPort = "online_ordering_ftps_port";
        public const string FtpsUsername = "online_ordering_ftps_username";
        public const string FtpsPasswordProtected = "online_ordering_ftps_password_protected";
        public const string FtpsRootPath = "online_ordering_ftps_root_path";
    }
}
