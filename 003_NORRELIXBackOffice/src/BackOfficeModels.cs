/*
 * Plain data classes and enums that carry rows between DbHelper and the Back Office screens. Each
 * class holds only the members that the readers fill and the screens read; the DbHelper readers
 * decide the fallbacks for NULL columns. The DisplayName members are read by the combo boxes,
 * which bind them by name through DisplayMember.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// The default store row plus its per-store config settings (SMS, web-order printing and
    /// online ordering), as GetStoreProfile reads them and SaveStoreProfile writes them.
    /// </summary>
    internal sealed class StoreProfile
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string StoreLogoPath { get; set; }
        public string VatNumber { get; set; }
        public string RegistrationNumber { get; set; }
        public string ManagerName { get; set; }
        public bool VatRegistered { get; set; }
        public decimal DefaultPurchaseVatRate { get; set; }
        public bool SmsEnabled { get; set; }
        public string SmsWinSmsApiKey { get; set; }
        public string SmsWinSmsUser { get; set; }
        public string SmsWinSmsPassword { get; set; }
        public string SmsSummaryNumbers { get; set; }
        public string SmsOrderTemplate { get; set; }
        public bool SmsDayEndEnabled { get; set; }
        public string SmsDayEndTime { get; set; }
        public string SmsDayEndTemplate { get; set; }
        public bool WebOrderPrintEnabled { get; set; }
        public string WebOrderPrinterName { get; set; }
        public int WebOrderPrintPaperWidth { get; set; }
        public int WebOrderPrintCopies { get; set; }
        public bool OnlineOrderingEnabled { get; set; }
        public string OnlineOrderingTransport { get; set; }
        public string OnlineOrderingBaseUrl { get; set; }
        public string OnlineOrderingStoreExternalId { get; set; }
        public string OnlineOrderingKeyId { get; set; }
        public string OnlineOrderingSecretProtected { get; set; }
        public decimal OnlineOrderingAvailabilityRatio { get; set; }
        public string OnlineOrderingAvailabilityRounding { get; set; }
        public bool OnlineOrderingPublishAllActive { get; set; }
        public string OnlineOrderingImageBasePath { get; set; }
        public int OnlineOrderingPollSeconds { get; set; }
        public string OnlineOrderingFtpsHost { get; set; }
        public int OnlineOrderingFtpsPort { get; set; }
        public string OnlineOrderingFtpsUsername { get; set; }
        public string OnlineOrderingFtpsPasswordProtected { get; set; }
        public string OnlineOrderingFtpsRootPath { get; set; }
    }

    /// <summary>
    /// One stores row. The lightweight list fills only Id, Code and Name.
    /// </summary>
    internal sealed class StoreItem
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public int Active { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string StoreLogoPath { get; set; }
        public string VatNumber { get; set; }
        public string RegistrationNumber { get; set; }
        public string ManagerName { get; set; }
        public bool VatRegistered { get; set; }
        public decimal DefaultPurchaseVatRate { get; set; }

        /// <summary>
        /// Code and name as "S01 - Main Store"; the Id 0 "All Stores" entry and an entry without a
        /// code show their name alone.
        /// </summary>
        public string DisplayName
        {
            get { return Id <= 0 || string.IsNullOrWhiteSpace(Code) ? (Name ?? "") : Code + " - " + Name; }
        }
    }

    internal sealed class StockItem
    {
        public long Id { get; set; }
        public string Sku { get; set; }
        public string Name { get; set; }
        public decimal CostPrice { get; set; }
        public string Unit { get; set; }
        public int TrackStock { get; set; }
        public int Active { get; set; }
        public decimal MinStock { get; set; }
        public decimal OnHand { get; set; }

        /// <summary>
        /// On-hand text for the stock list: two decimals for a tracked item, "N/A" otherwise, as
        /// the products list shows it.
        /// </summary>
        public string OnHandDisplay
        {
            get { return TrackStock == 1 ? OnHand.ToString("0.00") : "N/A"; }
        }

        /// <summary>
        /// SKU and name as "A100 - Flour"; a placeholder without a SKU shows its name alone.
        /// </summary>
        public string DisplayName
        {
            get { return string.IsNullOrWhiteSpace(Sku) ? (Name ?? "") : Sku + " - " + Name; }
        }
    }

    internal sealed class PromotionItem
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string PromoType { get; set; }
        public string Scope { get; set; }
        public decimal Value { get; set; }
        public long? GroupId { get; set; }
        public long? PluId { get; set; }
        public decimal? TriggerQty { get; set; }
        public decimal? RewardQty { get; set; }
        public int DaysMask { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public TimeSpan? StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }
        public int Active { get; set; }
        public string GroupName { get; set; }
        public string PluCode { get; set; }
        public string PluName { get; set; }
    }

    internal sealed class AccountItem
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public string AccountNo { get; set; }
        public string Name { get; set; }
        public decimal Balance { get; set; }
        public decimal CreditLimit { get; set; }
        public int Active { get; set; }
    }

    internal sealed class AccountTxItem
    {
        public long Id { get; set; }
        public decimal Amount { get; set; }
        public string Type { get; set; }
        public DateTime CreatedAt { get; set; }
        public long? SaleId { get; set; }
        public string SaleNo { get; set; }
    }

    /// <summary>
    /// One tax_rates row. Rate is a fraction, so 0.15 is 15%.
    /// </summary>
    internal sealed class TaxRateItem
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public decimal Rate { get; set; }
        public int Active { get; set; }

        /// <summary>
        /// Name and percentage as "VAT (15%)"; the Id 0 placeholder shows its name alone.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return Id <= 0
                    ? (Name ?? "")
                    : Name + " (" + (Rate * 100m).ToString("0.##", CultureInfo.CurrentCulture) + "%)";
            }
        }
    }

    internal sealed class TaxRateSeedEntry
    {
        public string Name { get; set; }
        public decimal Rate { get; set; }
    }

    internal sealed class VatPeriodItem
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public string StoreCode { get; set; }
        public string StoreName { get; set; }
        public string PeriodCode { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public string Status { get; set; }
        public DateTime? GeneratedAt { get; set; }
        public long? GeneratedBy { get; set; }
        public DateTime? LockedAt { get; set; }
        public long? LockedBy { get; set; }
        public DateTime? SubmittedAt { get; set; }
        public long? SubmittedBy { get; set; }
        public string Notes { get; set; }
        public string SourceHash { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// One sales VAT bucket, either previewed live (Id and VatPeriodId 0) or stored in
    /// vat_sales_summary.
    /// </summary>
    internal sealed class VatSalesSummaryRow
    {
        public long Id { get; set; }
        public long VatPeriodId { get; set; }
        public long StoreId { get; set; }
        public long? TaxRateId { get; set; }
        public string TaxRateName { get; set; }
        public decimal VatRate { get; set; }
        public decimal TaxableExVat { get; set; }
        public decimal OutputVat { get; set; }
        public decimal TotalIncVat { get; set; }
        public decimal ZeroRatedExVat { get; set; }
        public decimal NonTaxableExVat { get; set; }
        public int SaleCount { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// One purchase VAT bucket, either previewed live (Id and VatPeriodId 0) or stored in
    /// vat_purchase_summary.
    /// </summary>
    internal sealed class VatPurchaseSummaryRow
    {
        public long Id { get; set; }
        public long VatPeriodId { get; set; }
        public long StoreId { get; set; }
        public long? SupplierId { get; set; }
        public string SupplierName { get; set; }
        public decimal VatRate { get; set; }
        public decimal TaxableExVat { get; set; }
        public decimal InputVat { get; set; }
        public decimal TotalIncVat { get; set; }
        public decimal ZeroRatedExVat { get; set; }
        public decimal NonTaxableExVat { get; set; }
        public int DocumentCount { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    internal sealed class VatReportRunItem
    {
        public long Id { get; set; }
        public long VatPeriodId { get; set; }
        public long StoreId { get; set; }
        public int RunNo { get; set; }
        public string RunType { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public string SourceHash { get; set; }
        public string PayloadJson { get; set; }
        public DateTime CreatedAt { get; set; }
        public long? CreatedBy { get; set; }
    }

    internal sealed class OnlineCustomerAccountItem
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public string ExternalCustomerId { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public bool Active { get; set; }
        public bool PayOnCollectionApproved { get; set; }
        public long ApprovalVersion { get; set; }
        public long? DebtorAccountId { get; set; }
        public string DebtorAccountNo { get; set; }
        public string DebtorName { get; set; }
        public DateTime? LastSyncedAt { get; set; }
    }

    internal sealed class SupplierItem
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string VatNumber { get; set; }
        public bool IsVatVendor { get; set; }
        public decimal DefaultVatRate { get; set; }
        public bool DefaultPricesIncludeVat { get; set; }
        public string Address { get; set; }
        public int Active { get; set; }

        public string DisplayName
        {
            get { return Name ?? ""; }
        }
    }

    /// <summary>
    /// One GRV line as the GRV screen builds it. InsertGrv resolves StockItem and StockItemId
    /// from the SKU when the line carries no stock item.
    /// </summary>
    internal sealed class GrvItem
    {
        public string Sku { get; set; }
        public string Description { get; set; }
        public decimal Qty { get; set; }
        public bool Taxable { get; set; }
        public decimal VatRate { get; set; }
        public bool PriceIncludesVat { get; set; }
        public decimal CostInput { get; set; }
        public decimal CostExVat { get; set; }
        public decimal CostIncVat { get; set; }
        public decimal LineTotalExVat { get; set; }
        public decimal LineVatAmount { get; set; }
        public decimal LineTotalIncVat { get; set; }
        public decimal Cost { get; set; }
        public StockItem StockItem { get; set; }
        public long StockItemId { get; set; }
    }

    internal sealed class GrvResult
    {
        public string GrvNo { get; set; }
    }

    /// <summary>
    /// The signed-in user with role names and the union of permission keys of those roles.
    /// </summary>
    internal sealed class AuthUser
    {
        public long Id { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Roles { get; set; }
        public bool IsManager { get; set; }
        public HashSet<string> Permissions { get; set; }
    }

    internal sealed class UserItem
    {
        public long Id { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public bool Active { get; set; }
        public string Roles { get; set; }
    }

    internal sealed class RoleItem
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    internal sealed class TransferItem
    {
        public string Sku { get; set; }
        public string Name { get; set; }
        public decimal Qty { get; set; }
    }

    internal sealed class PricingBatchRow
    {
        public long PluId { get; set; }
        public decimal Price1 { get; set; }
        public decimal PriceLevel { get; set; }
        public decimal Cost { get; set; }
    }

    internal sealed class ScaleExportRow
    {
        public string PluCode { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public string Barcode { get; set; }
        public string EmbeddedType { get; set; }
        public bool Scalable { get; set; }
        public decimal TaxRate { get; set; }
    }

    internal sealed class PluGroupItem
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public int Active { get; set; }
    }

    internal sealed class PluListItem
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public decimal Price1 { get; set; }
        public string GroupName { get; set; }
        public int Active { get; set; }

        /// <summary>
        /// PLU code and name as "1001 - Bread"; the placeholder without a code shows its name.
        /// </summary>
        public string DisplayName
        {
            get { return string.IsNullOrWhiteSpace(Code) ? (Name ?? "") : Code + " - " + Name; }
        }
    }

    /// <summary>
    /// An id and a name for simple pick lists such as PLU groups.
    /// </summary>
    internal sealed class LookupItem
    {
        public long Id { get; set; }
        public string Name { get; set; }

        public string DisplayName
        {
            get { return Name ?? ""; }
        }
    }

    /// <summary>
    /// Connector health for one store; fields stay null or 0 when the store has no status row.
    /// </summary>
    internal sealed class OnlineOrderingConnectorStatus
    {
        public DateTime? LastSuccessAt { get; set; }
        public DateTime? LastHeartbeatAt { get; set; }
        public string LastError { get; set; }
        public string LastImportedOrderNo { get; set; }
        public int PendingCount { get; set; }
        public int CurrentFailureCount { get; set; }
    }

    internal sealed class OnlineOrderingCommandStatus
    {
        public string Status { get; set; }
        public string ResultMessage { get; set; }
        public string ErrorMessage { get; set; }
    }

    internal enum PricingMode
    {
        IncreasePercent,
        DecreasePercent,
        CostMarkup
    }

    /// <summary>
    /// The states a checked licence payload can be in; the same payload drives the till's
    /// PosLicenseStatus.
    /// </summary>
    internal enum LicenseStatus
    {
        Invalid,
        NotYetActive,
        Active,
        Grace,
        Expired
    }
}
