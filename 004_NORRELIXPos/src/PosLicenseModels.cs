/*
 * Defines the license status values and the string constants used for licensing: product names,
 * editions, terms, scopes, modules, and the keys for the stored payload, its signature and the
 * assigned terminal codes.
 */
namespace NORRELIX.Pos
{
    internal enum PosLicenseStatus
    {
        Invalid,
        NotYetActive,
        Active,
        Grace,
        Expired
    }

    internal static class PosLicenseConstants
    {
        public const int CurrentVersion = 2;
        public const string ProductName = "PrinoRia";
        public const string LegacyProductName2 = "PrinoRia Back Office";
        public const string LegacyProductName = "NORRELIX BackOffice";
        public const string EditionStore = "store";
        public const string EditionBackOffice = "backoffice";
        public const string TermWeekly = "weekly";
        public const string TermTrial = "trial";
        public const string TermMonthly = "monthly";
        public const string TermAnnual = "annual";
        public const string TermPerpetual = "perpetual";
        public const string ScopeSingleStore = "single_store";
        public const string ScopeMultiStore = "multi_store";
        /// <summary>
        /// ModuleBackOffice holds the same text as EditionBackOffice, so the string alone does not
        /// tell whether it names a module or an edition.
        /// </summary>
        public const string ModuleBackOffice = "backoffice";
        public const string ModulePos = "pos";
        public const string ModuleAll = "all";
        public const string LicensingPortalUrl = "https://pos-licensing.example/license";
        public const string PayloadKey = "license_payload";
        public const string SignatureKey = "license_signature";
        public const string AssignedTerminalCodesKey = "license_pos_assigned_terminals";
    }
}
