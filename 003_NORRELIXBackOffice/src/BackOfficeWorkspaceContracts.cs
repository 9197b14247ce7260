/*
 * Defines plain value holders for product editing and stock movements, and JSON contracts for
 * licence files, licence requests, offline activation envelopes and licence payloads. The product
 * and stock classes have no serialisation attributes; a few properties get default values from
 * initialisers. In the licence classes, DataMember attributes fix each JSON key name and the order
 * keys are written, and LicensedStoreAllocation is nested inside requests, envelopes and payloads
 * alike. The two validation result classes bundle an outcome with the parsed objects and raw
 * strings it was based on. None of the types holds logic or shared state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Property initialisers apply when a request is built with new: stock tracking on, active,
    /// online-visible, EmbeddedType "none" and Unit "each". A caller that never sets these
    /// properties gets those values, not false or null.
    /// </summary>
    internal sealed class ProductSaveRequest
    {
        /// <summary>
        /// Both ids are nullable, unlike the ids in ProductRecord. Reading .Value while HasValue is
        /// false throws InvalidOperationException, so check first.
        /// </summary>
        public long? ProductId { get; set; }
        public long? StockItemId { get; set; }
        public string InternalCode { get; set; }
        public string Name { get; set; }
        public string Barcode { get; set; }
        public long CategoryId { get; set; }
        public long? TaxRateId { get; set; }
        public decimal SellPrice { get; set; }
        public decimal CostPrice { get; set; }
        /// <summary>
        /// ProductRecord has no OpeningStock; it reports StockOnHand instead.
        /// </summary>
        public decimal OpeningStock { get; set; }
        public decimal MinStock { get; set; }
        public bool TrackStock { get; set; } = true;
        public bool Active { get; set; } = true;
        public bool Scalable { get; set; }
        public string EmbeddedType { get; set; } = "none";
        public string Unit { get; set; } = "each";
        public string ImagePath { get; set; }
        public bool ShowOnCustomerDisplay { get; set; }
        public bool OnlineVisible { get; set; } = true;
    }

    /// <summary>
    /// The read-side shape of a product, with non-nullable ids plus category and tax rate names. No
    /// initialisers are set, so bools start false and strings null until filled. Unlike
    /// ProductSaveRequest, Active and TrackStock do not default to true here.
    /// </summary>
    internal sealed class ProductRecord
    {
        public long ProductId { get; set; }
        public long StockItemId { get; set; }
        public string InternalCode { get; set; }
        public string Name { get; set; }
        public string Barcode { get; set; }
        /// <summary>
        /// Nullable here, but ProductSaveRequest.CategoryId is not. A null must be resolved before
        /// the value is copied into a save request.
        /// </summary>
        public long? CategoryId { get; set; }
        public string CategoryName { get; set; }
        public long? TaxRateId { get; set; }
        public string TaxRateName { get; set; }
        public decimal SellPrice { get; set; }
        public decimal CostPrice { get; set; }
        /// <summary>
        /// Stock levels are decimal throughout these types, so fractional quantities can be held
        /// without floating-point rounding.
        /// </summary>
        public decimal StockOnHand { get; set; }
        public decimal MinStock { get; set; }
        public bool TrackStock { get; set; }
        public bool Active { get; set; }
        public bool Scalable { get; set; }
        public string EmbeddedType { get; set; }
        public string Unit { get; set; }
        public string ImagePath { get; set; }
        public bool ShowOnCustomerDisplay { get; set; }
        public bool OnlineVisible { get; set; }
    }

    /// <summary>
    /// CostPrice is nullable, so a receipt can leave the cost unset, which is distinct from a cost
    /// of zero.
    /// </summary>
    internal sealed class ReceiveStockRequest
    {
        public long ProductId { get; set; }
        public decimal Quantity { get; set; }
        public decimal? CostPrice { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// Holds a counted quantity, while ReceiveStockRequest holds a quantity received. Both carry a
    /// free-text Reason.
    /// </summary>
    internal sealed class StockCountRequest
    {
        public long ProductId { get; set; }
        public decimal CountedQty { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// Pairs a LicensePayload with a signature string, written under the keys "payload" then
    /// "signature". The payload is serialised through its own DataContract.
    /// </summary>
    [DataContract]
    internal sealed class LicenseFile
    {
        [DataMember(Name = "payload", Order = 1)]
        public LicensePayload Payload { get; set; }

        [DataMember(Name = "signature", Order = 2)]
        public string Signature { get; set; }
    }

    /// <summary>
    /// Members marked EmitDefaultValue = false are left out when they hold their type's default. A
    /// null string or null RequestedTerminals therefore produces no key at all. An empty
    /// RequestedStores list is still written as [], because only null counts as the default for a
    /// list.
    /// </summary>
    [DataContract]
    internal sealed class LicenseRequest
    {
        /// <summary>
        /// Version has no initialiser here, unlike OfflineLicenseRequest, so it is written as 0
        /// unless set.
        /// </summary>
        [DataMember(Name = "version", Order = 1)]
        public int Version { get; set; }

        [DataMember(Name = "request_id", Order = 2)]
        public string RequestId { get; set; }

        [DataMember(Name = "created_utc", Order = 3)]
        public DateTime CreatedUtc { get; set; }

        [DataMember(Name = "product", Order = 4)]
        public string Product { get; set; }

        [DataMember(Name = "customer_name", Order = 5)]
        public string CustomerName { get; set; }

        /// <summary>
        /// The "new" value comes from the property initialiser. DataContract deserialisation does
        /// not run initialisers or constructors, so a request read back without request_type has
        /// null here, not "new".
        /// </summary>
        [DataMember(Name = "request_type", Order = 6)]
        public string RequestType { get; set; } = "new";

        [DataMember(Name = "term_code", Order = 7, EmitDefaultValue = false)]
        public string TermCode { get; set; }

        [DataMember(Name = "requested_billing_mode", Order = 8, EmitDefaultValue = false)]
        public string RequestedBillingMode { get; set; }

        [DataMember(Name = "license_scope", Order = 9, EmitDefaultValue = false)]
        public string LicenseScope { get; set; }

        [DataMember(Name = "store_code", Order = 10, EmitDefaultValue = false)]
        public string StoreCode { get; set; }

        [DataMember(Name = "store_name", Order = 11, EmitDefaultValue = false)]
        public string StoreName { get; set; }

        [DataMember(Name = "machine_name", Order = 12)]
        public string MachineName { get; set; }

        [DataMember(Name = "fingerprint", Order = 13)]
        public string Fingerprint { get; set; }

        /// <summary>
        /// Starts as an empty list only when the object is built with new. After deserialisation, a
        /// missing key leaves the list null, so check for null before enumerating.
        /// </summary>
        [DataMember(Name = "requested_stores", Order = 14, EmitDefaultValue = false)]
        public List<LicensedStoreAllocation> RequestedStores { get; set; } = new List<LicensedStoreAllocation>();

        /// <summary>
        /// Not marked EmitDefaultValue = false, so the key is always written: null as null, empty
        /// as [].
        /// </summary>
        [DataMember(Name = "requested_modules", Order = 15)]
        public List<string> RequestedModules { get; set; } = new List<string>();

        [DataMember(Name = "previous_license_id", Order = 16, EmitDefaultValue = false)]
        public string PreviousLicenseId { get; set; }

        [DataMember(Name = "requested_plan_code", Order = 17, EmitDefaultValue = false)]
        public string RequestedPlanCode { get; set; }

        /// <summary>
        /// The default of int? is null, so only null is omitted. An explicit 0 is still written.
        /// </summary>
        [DataMember(Name = "requested_terminals", Order = 18, EmitDefaultValue = false)]
        public int? RequestedTerminals { get; set; }
    }

    /// <summary>
    /// The offline counterpart of LicenseRequest, with its own key order. It drops customer name,
    /// billing mode, plan and requested terminals. It adds edition, a short fingerprint beside the
    /// full one, a terminal count, a nonce and a day index. Version starts at 1 when built with
    /// new.
    /// </summary>
    [DataContract]
    internal sealed class OfflineLicenseRequest
    {
        [DataMember(Name = "version", Order = 1)]
        public int Version { get; set; } = 1;

        [DataMember(Name = "request_id", Order = 2)]
        public string RequestId { get; set; }

        [DataMember(Name = "created_utc", Order = 3)]
        public DateTime CreatedUtc { get; set; }

        [DataMember(Name = "product", Order = 4)]
        public string Product { get; set; }

        [DataMember(Name = "edition", Order = 5)]
        public string Edition { get; set; }

        [DataMember(Name = "request_type", Order = 6)]
        public string RequestType { get; set; }

        /// <summary>
        /// Always written here, whereas store_code is optional in LicenseRequest.
        /// </summary>
        [DataMember(Name = "store_code", Order = 7)]
        public string StoreCode { get; set; }

        [DataMember(Name = "store_name", Order = 8, EmitDefaultValue = false)]
        public string StoreName { get; set; }

        [DataMember(Name = "machine_name", Order = 9, EmitDefaultValue = false)]
        public string MachineName { get; set; }

        [DataMember(Name = "fingerprint", Order = 10)]
        public string Fingerprint { get; set; }

        [DataMember(Name = "fingerprint_short", Order = 11)]
        public string FingerprintShort { get; set; }

        [DataMember(Name = "term_code", Order = 12)]
        public string TermCode { get; set; }

        [DataMember(Name = "license_scope", Order = 13)]
        public string LicenseScope { get; set; }

        /// <summary>
        /// A plain int with no EmitDefaultValue flag, so 0 is written rather than omitted.
        /// </summary>
        [DataMember(Name = "licensed_pos_terminals", Order = 14)]
        public int LicensedPosTerminals { get; set; }

        [DataMember(Name = "requested_stores", Order = 15, EmitDefaultValue = false)]
        public List<LicensedStoreAllocation> RequestedStores { get; set; } = new List<LicensedStoreAllocation>();

        [DataMember(Name = "requested_modules", Order = 16, EmitDefaultValue = false)]
        public List<string> RequestedModules { get; set; } = new List<string>();

        [DataMember(Name = "previous_license_id", Order = 17, EmitDefaultValue = false)]
        public string PreviousLicenseId { get; set; }

        /// <summary>
        /// OfflineNonce is a uint (0 to 4,294,967,295) and IssuedDayIndex a ushort (0 to 65,535).
        /// Both are always written. A JSON number outside these ranges cannot be read into them.
        /// </summary>
        [DataMember(Name = "offline_nonce", Order = 18)]
        public uint OfflineNonce { get; set; }

        [DataMember(Name = "issued_day_index", Order = 19)]
        public ushort IssuedDayIndex { get; set; }
    }

    /// <summary>
    /// Uses the same JSON key names as LicensePayload for the licence terms, but with different
    /// Order numbers. It also adds activation_reference, request_id, fingerprint_short,
    /// payload_digest and signature, and has no billing_mode or full fingerprint key. Version
    /// starts at 1 when built with new.
    /// </summary>
    [DataContract]
    internal sealed class OfflineActivationEnvelope
    {
        [DataMember(Name = "version", Order = 1)]
        public int Version { get; set; } = 1;

        [DataMember(Name = "activation_reference", Order = 2, EmitDefaultValue = false)]
        public string ActivationReference { get; set; }

        [DataMember(Name = "request_id", Order = 3, EmitDefaultValue = false)]
        public string RequestId { get; set; }

        /// <summary>
        /// license_id, product and edition are always written, even when null.
        /// </summary>
        [DataMember(Name = "license_id", Order = 4)]
        public string LicenseId { get; set; }

        [DataMember(Name = "product", Order = 5)]
        public string Product { get; set; }

        [DataMember(Name = "edition", Order = 6)]
        public string Edition { get; set; }

        [DataMember(Name = "customer_name", Order = 7, EmitDefaultValue = false)]
        public string CustomerName { get; set; }

        [DataMember(Name = "store_code", Order = 8)]
        public string StoreCode { get; set; }

        [DataMember(Name = "store_name", Order = 9, EmitDefaultValue = false)]
        public string StoreName { get; set; }

        /// <summary>
        /// Only the short fingerprint is carried, unlike the full fingerprint in
        /// OfflineLicenseRequest and LicensePayload.
        /// </summary>
        [DataMember(Name = "fingerprint_short", Order = 10)]
        public string FingerprintShort { get; set; }

        [DataMember(Name = "term_code", Order = 11)]
        public string TermCode { get; set; }

        [DataMember(Name = "license_scope", Order = 12)]
        public string LicenseScope { get; set; }

        [DataMember(Name = "rate_band_code", Order = 13, EmitDefaultValue = false)]
        public string RateBandCode { get; set; }

        /// <summary>
        /// A zero amount equals the decimal default and is omitted. A reader therefore gets 0
        /// whether the key held zero or was absent.
        /// </summary>
        [DataMember(Name = "daily_rate_applied", Order = 14, EmitDefaultValue = false)]
        public decimal DailyRateApplied { get; set; }

        [DataMember(Name = "pricing_model", Order = 15, EmitDefaultValue = false)]
        public string PricingModel { get; set; }

        [DataMember(Name = "base_amount_applied", Order = 16, EmitDefaultValue = false)]
        public decimal BaseAmountApplied { get; set; }

        [DataMember(Name = "included_terminals", Order = 17, EmitDefaultValue = false)]
        public int IncludedTerminals { get; set; }

        [DataMember(Name = "additional_terminal_count", Order = 18, EmitDefaultValue = false)]
        public int AdditionalTerminalCount { get; set; }

        [DataMember(Name = "additional_terminal_amount_applied", Order = 19, EmitDefaultValue = false)]
        public decimal AdditionalTerminalAmountApplied { get; set; }

        [DataMember(Name = "calculated_total_amount", Order = 20, EmitDefaultValue = false)]
        public decimal CalculatedTotalAmount { get; set; }

        [DataMember(Name = "licensed_pos_terminals", Order = 21)]
        public int LicensedPosTerminals { get; set; }

        /// <summary>
        /// Lists here start empty only for objects built with new. An empty list is written as [],
        /// while a null one is omitted.
        /// </summary>
        [DataMember(Name = "licensed_terminal_codes", Order = 22, EmitDefaultValue = false)]
        public List<string> LicensedTerminalCodes { get; set; } = new List<string>();

        /// <summary>
        /// False is the default and is omitted, so only true ever appears in the JSON.
        /// </summary>
        [DataMember(Name = "allow_terminal_reassignment", Order = 23, EmitDefaultValue = false)]
        public bool AllowTerminalReassignment { get; set; }

        [DataMember(Name = "licensed_stores", Order = 24, EmitDefaultValue = false)]
        public List<LicensedStoreAllocation> LicensedStores { get; set; } = new List<LicensedStoreAllocation>();

        [DataMember(Name = "plan_code", Order = 25, EmitDefaultValue = false)]
        public string PlanCode { get; set; }

        [DataMember(Name = "starts_utc", Order = 26)]
        public DateTime StartsUtc { get; set; }

        /// <summary>
        /// Null is omitted, so an envelope without expires_utc reads back with ExpiresUtc null.
        /// StartsUtc and IssuedUtc are always written.
        /// </summary>
        [DataMember(Name = "expires_utc", Order = 27, EmitDefaultValue = false)]
        public DateTime? ExpiresUtc { get; set; }

        [DataMember(Name = "grace_days", Order = 28)]
        public int GraceDays { get; set; }

        [DataMember(Name = "issued_utc", Order = 29)]
        public DateTime IssuedUtc { get; set; }

        [DataMember(Name = "modules", Order = 30, EmitDefaultValue = false)]
        public List<string> Modules { get; set; } = new List<string>();

        [DataMember(Name = "max_pos_terminals", Order = 31, EmitDefaultValue = false)]
        public int? MaxPosTerminals { get; set; }

        [DataMember(Name = "notes", Order = 32, EmitDefaultValue = false)]
        public string Notes { get; set; }

        /// <summary>
        /// Both keys are always written, with null values emitted as null.
        /// </summary>
        [DataMember(Name = "payload_digest", Order = 33)]
        public string PayloadDigest { get; set; }

        [DataMember(Name = "signature", Order = 34)]
        public string Signature { get; set; }
    }

    /// <summary>
    /// Holds the outcome of checking an activation code: IsValid with ErrorCode and Message, two
    /// normalised code strings, and the parsed request and envelope. It also holds a LicensePayload
    /// with its JSON text and signature string. It has no serialisation attributes.
    /// </summary>
    internal sealed class OfflineActivationValidationResult
    {
        public bool IsValid { get; set; }
        public string ErrorCode { get; set; }
        public string Message { get; set; }
        public string NormalizedRequestCode { get; set; }
        public string NormalizedActivationCode { get; set; }
        public OfflineLicenseRequest OfflineRequest { get; set; }
        public OfflineActivationEnvelope Envelope { get; set; }
        public LicensePayload ReconstructedPayload { get; set; }
        public string ReconstructedPayloadJson { get; set; }
        public string ReconstructedPayloadSignature { get; set; }
    }

    /// <summary>
    /// Per-store allocation reused inside LicenseRequest, OfflineLicenseRequest,
    /// OfflineActivationEnvelope and LicensePayload. store_code and licensed_pos_terminals are
    /// always written; the name and terminal codes only when non-null.
    /// </summary>
    [DataContract]
    internal sealed class LicensedStoreAllocation
    {
        [DataMember(Name = "store_code", Order = 1)]
        public string StoreCode { get; set; }

        [DataMember(Name = "store_name", Order = 2, EmitDefaultValue = false)]
        public string StoreName { get; set; }

        [DataMember(Name = "licensed_pos_terminals", Order = 3)]
        public int LicensedPosTerminals { get; set; }

        [DataMember(Name = "licensed_terminal_codes", Order = 4, EmitDefaultValue = false)]
        public List<string> LicensedTerminalCodes { get; set; } = new List<string>();
    }

    /// <summary>
    /// Compared with OfflineActivationEnvelope, this adds billing_mode and the full fingerprint. It
    /// always writes customer_name and modules, and has no digest or signature of its own;
    /// LicenseFile pairs it with one.
    /// </summary>
    [DataContract]
    internal sealed class LicensePayload
    {
        /// <summary>
        /// Version has no initialiser, so it is written as 0 unless set. Renaming or renumbering
        /// any DataMember here changes the JSON text produced for identical values, because keys
        /// are written in Order sequence.
        /// </summary>
        [DataMember(Name = "version", Order = 1)]
        public int Version { get; set; }

        [DataMember(Name = "license_id", Order = 2)]
        public string LicenseId { get; set; }

        [DataMember(Name = "product", Order = 3)]
        public string Product { get; set; }

        [DataMember(Name = "edition", Order = 4)]
        public string Edition { get; set; }

        [DataMember(Name = "customer_name", Order = 5)]
        public string CustomerName { get; set; }

        [DataMember(Name = "term_code", Order = 6, EmitDefaultValue = false)]
        public string TermCode { get; set; }

        [DataMember(Name = "billing_mode", Order = 7, EmitDefaultValue = false)]
        public string BillingMode { get; set; }

        [DataMember(Name = "license_scope", Order = 8, EmitDefaultValue = false)]
        public string LicenseScope { get; set; }

        [DataMember(Name = "rate_band_code", Order = 9, EmitDefaultValue = false)]
        public string RateBandCode { get; set; }

        [DataMember(Name = "daily_rate_applied", Order = 10, EmitDefaultValue = false)]
        public decimal DailyRateApplied { get; set; }

        [DataMember(Name = "pricing_model", Order = 11, EmitDefaultValue = false)]
        public string PricingModel { get; set; }

        [DataMember(Name = "base_amount_applied", Order = 12, EmitDefaultValue = false)]
        public decimal BaseAmountApplied { get; set; }

        [DataMember(Name = "included_terminals", Order = 13, EmitDefaultValue = false)]
        public int IncludedTerminals { get; set; }

        [DataMember(Name = "additional_terminal_count", Order = 14, EmitDefaultValue = false)]
        public int AdditionalTerminalCount { get; set; }

        [DataMember(Name = "additional_terminal_amount_applied", Order = 15, EmitDefaultValue = false)]
        public decimal AdditionalTerminalAmountApplied { get; set; }

        [DataMember(Name = "calculated_total_amount", Order = 16, EmitDefaultValue = false)]
        public decimal CalculatedTotalAmount { get; set; }

        [DataMember(Name = "store_code", Order = 17, EmitDefaultValue = false)]
        public string StoreCode { get; set; }

        [DataMember(Name = "store_name", Order = 18, EmitDefaultValue = false)]
        public string StoreName { get; set; }

        [DataMember(Name = "licensed_pos_terminals", Order = 19, EmitDefaultValue = false)]
        public int LicensedPosTerminals { get; set; }

        [DataMember(Name = "licensed_terminal_codes", Order = 20, EmitDefaultValue = false)]
        public List<string> LicensedTerminalCodes { get; set; } = new List<string>();

        [DataMember(Name = "allow_terminal_reassignment", Order = 21, EmitDefaultValue = false)]
        public bool AllowTerminalReassignment { get; set; }

        [DataMember(Name = "licensed_stores", Order = 22, EmitDefaultValue = false)]
        public List<LicensedStoreAllocation> LicensedStores { get; set; } = new List<LicensedStoreAllocation>();

        [DataMember(Name = "plan_code", Order = 23, EmitDefaultValue = false)]
        public string PlanCode { get; set; }

        [DataMember(Name = "starts_utc", Order = 24)]
        public DateTime StartsUtc { get; set; }

        [DataMember(Name = "expires_utc", Order = 25, EmitDefaultValue = false)]
        public DateTime? ExpiresUtc { get; set; }

        [DataMember(Name = "grace_days", Order = 26)]
        public int GraceDays { get; set; }

        [DataMember(Name = "issued_utc", Order = 27)]
        public DateTime IssuedUtc { get; set; }

        [DataMember(Name = "fingerprint", Order = 28, EmitDefaultValue = false)]
        public string Fingerprint { get; set; }

        /// <summary>
        /// Always written: null as null, an empty list as []. After deserialisation, a missing key
        /// leaves Modules null, not empty.
        /// </summary>
        [DataMember(Name = "modules", Order = 29)]
        public List<string> Modules { get; set; } = new List<string>();

        [DataMember(Name = "max_pos_terminals", Order = 30, EmitDefaultValue = false)]
        public int? MaxPosTerminals { get; set; }

        [DataMember(Name = "notes", Order = 31, EmitDefaultValue = false)]
        public string Notes { get; set; }
    }

    /// <summary>
    /// Outcome of checking a licence file: the missing, signature-valid and usable flags, a
    /// LicenseStatus, a message and an error code. It also holds the file, payload, payload JSON
    /// and signature examined, plus copies of summary terms. No serialisation attributes are
    /// present.
    /// </summary>
    internal sealed class LicenseValidationResult
    {
        public bool IsMissing { get; set; }
        public bool IsValidSignature { get; set; }
        public bool IsLicenseUsable { get; set; }
        public LicenseStatus Status { get; set; }
        public string Message { get; set; }
        public string ErrorCode { get; set; }
        public LicenseFile LicenseFile { get; set; }
        public LicensePayload Payload { get; set; }
        public string PayloadJson { get; set; }
        public string Signature { get; set; }
        /// <summary>
        /// Holds the time value the result was computed against, kept beside the nullable
        /// GraceEndsUtc so both can be read together.
        /// </summary>
        public DateTime UtcNow { get; set; }
        public DateTime? GraceEndsUtc { get; set; }
        public string TermCode { get; set; }
        public string LicenseScope { get; set; }
        public string RateBandCode { get; set; }
        public decimal DailyRateApplied { get; set; }
        /// <summary>
        /// Plain ints, so an unset total or store count reads as 0 rather than as absent.
        /// </summary>
        public int TotalLicensedTerminals { get; set; }
        public int LicensedStoreCount { get; set; }
        public bool IncludesPos { get; set; }
        public bool IncludesBackOffice { get; set; }
    }
}
