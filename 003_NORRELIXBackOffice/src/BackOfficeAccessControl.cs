/*
 * Declares the permission keys that guard Back Office screens, along with the grouped, labelled
 * list of them that role and user editors can show. Checks are delegated to the current
 * BackOfficeSession, so results depend on who is logged in. Demand and OpenTab build on that check
 * to show an access-denied warning, or open a screen as a tab only when allowed.
 * IsProtectedRoleName recognises three built-in role names whatever their case or surrounding
 * spaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace NORRELIX.BackOffice;

/// <summary>
/// One entry in the permission list: the stored key, the heading it is grouped under, and the text
/// shown for it.
/// </summary>
internal sealed class BackOfficePermissionDefinition
{
    public string Key { get; set; }
    public string Group { get; set; }
    public string Label { get; set; }
}

internal static class BackOfficePermissions
{
    /// <summary>
    /// Keys are dotted "area.action" strings. A constant is listed in Definitions and AllKeys only
    /// when it has an entry in the list below; declaring it alone is not enough.
    /// </summary>
    public const string DashboardView = "dashboard.view";
    public const string ProductsView = "products.view";
    public const string ProductsEdit = "products.edit";
    public const string ProductsImport = "products.import";
    public const string ProductsReceiveStock = "products.receive_stock";
    public const string ProductsStockCount = "products.stock_count";
    public const string ProductsCategories = "products.categories";
    public const string ProductsTaxRates = "products.tax_rates";
    public const string ProductsPricingBatch = "products.pricing_batch";
    public const string ProductsPromotions = "products.promotions";
    public const string ProductsScaleProgramming = "products.scale_programming";
    public const string ProductsAdvanced = "products.advanced";
    public const string StockAdjust = "stock.adjust";
    public const string StockTransfer = "stock.transfer";
    public const string StockLow = "stock.low_stock";
    public const string StockMovements = "stock.movements";
    public const string StockMinLevels = "stock.min_levels";
    public const string StockItemsAdvanced = "stock.items_advanced";
    public const string StockTakeAdvanced = "stock.take_advanced";
    public const string SuppliersView = "suppliers.view";
    public const string SuppliersGrv = "suppliers.grv";
    public const string DebtorsView = "debtors.view";
    public const string DebtorsOnlineApprovals = "debtors.online_approvals";
    public const string StoresProfile = "stores.profile";
    public const string StoresView = "stores.view";
    public const string OrdersView = "orders.view";
    public const string OrdersCancel = "orders.cancel";
    public const string ReportsView = "reports.view";
    public const string ReportsSalesReceipts = "reports.sales_receipts";
    public const string AdminUsers = "admin.users";
    public const string AdminRoles = "admin.roles";
    public const string AdminSettings = "admin.settings";
    public const string AdminLicense = "admin.license";
    public const string AdminAuditLog = "admin.audit_log";
    public const string AdminBackupRestore = "admin.backup_restore";
    public const string AdminCashManagement = "admin.cash_management";

      /// <summary>
      /// Entries are ordered and grouped by Group so they can be shown as sections; keys are
      /// expected to be unique, since nothing here removes duplicates.
      /// </summary>
      private static readonly List<BackOfficePermissionDefinition> definitions = new List<BackOfficePermissionDefinition>
    {
        new BackOfficePermissionDefinition { Key = DashboardView, Group = "Dashboard", Label = "Dashboard" },

        new BackOfficePermissionDefinition { Key = ProductsView, Group = "Products", Label = "View Products" },
        new BackOfficePermissionDefinition { Key = ProductsEdit, Group = "Products", Label = "Add / Edit Products" },
        new BackOfficePermissionDefinition { Key = ProductsImport, Group = "Products", Label = "Import Products (CSV)" },
        new BackOfficePermissionDefinition { Key = ProductsReceiveStock, Group = "Products", Label = "Receive Stock" },
        new BackOfficePermissionDefinition { Key = ProductsStockCount, Group = "Products", Label = "Stock Count" },
        new BackOfficePermissionDefinition { Key = ProductsCategories, Group = "Products", Label = "Product Categories" },
        new BackOfficePermissionDefinition { Key = ProductsTaxRates, Group = "Products", Label = "Tax Rates" },
        new BackOfficePermissionDefinition { Key = ProductsPricingBatch, Group = "Products", Label = "Pricing Batch" },
        new BackOfficePermissionDefinition { Key = ProductsPromotions, Group = "Products", Label = "Promotions" },
        new BackOfficePermissionDefinition { Key = ProductsScaleProgramming, Group = "Products", Label = "Scale Programming" },

        new BackOfficePermissionDefinition { Key = StockAdjust, Group = "Stock", Label = "Advanced Adjust" },
        new BackOfficePermissionDefinition { Key = StockTransfer, Group = "Stock", Label = "Stock Transfer" },
        new BackOfficePermissionDefinition { Key = StockLow, Group = "Stock", Label = "Low Product Stock" },
        new BackOfficePermissionDefinition { Key = StockMovements, Group = "Stock", Label = "Product Movements" },
        new BackOfficePermissionDefinition { Key = StockMinLevels, Group = "Stock", Label = "Min Stock Levels" },

        new BackOfficePermissionDefinition { Key = SuppliersView, Group = "Suppliers", Label = "Suppliers" },
        new BackOfficePermissionDefinition { Key = SuppliersGrv, Group = "Suppliers", Label = "GRV" },

        new BackOfficePermissionDefinition { Key = DebtorsView, Group = "Debtors", Label = "Debtors" },
        new BackOfficePermissionDefinition { Key = DebtorsOnlineApprovals, Group = "Debtors", Label = "Approve Online Collection Customers" },

        new BackOfficePermissionDefinition { Key = StoresProfile, Group = "Stores", Label = "Store Profile" },
        new BackOfficePermissionDefinition { Key = StoresView, Group = "Stores", Label = "Stores" },

        new BackOfficePermissionDefinition { Key = OrdersView, Group = "Orders", Label = "View Orders" },
        new BackOfficePermissionDefinition { Key = OrdersCancel, Group = "Orders", Label = "Cancel Unpaid Web Orders" },

        new BackOfficePermissionDefinition { Key = ReportsView, Group = "Reports", Label = "Reports" },
        new BackOfficePermissionDefinition { Key = ReportsSalesReceipts, Group = "Reports", Label = "Sales Receipts" },

        new BackOfficePermissionDefinition { Key = AdminUsers, Group = "Admin", Label = "Users" },
        new BackOfficePermissionDefinition { Key = AdminRoles, Group = "Admin", Label = "Roles" },
        new BackOfficePermissionDefinition { Key = AdminSettings, Group = "Admin", Label = "Settings" },
        new BackOfficePermissionDefinition { Key = AdminLicense, Group = "Admin", Label = "License" },
        new BackOfficePermissionDefinition { Key = AdminAuditLog, Group = "Admin", Label = "Audit Log" },
        new BackOfficePermissionDefinition { Key = AdminBackupRestore, Group = "Admin", Label = "Backup & Restore" },
        new BackOfficePermissionDefinition { Key = AdminCashManagement, Group = "Admin", Label = "Cash Management" }
    };

    /// <summary>
    /// Exposes the list as read-only to callers, though it is the same list instance, not a copy.
    /// </summary>
    public static IReadOnlyList<BackOfficePermissionDefinition> Definitions => definitions;

    /// <summary>
    /// Builds a new array on every access, in the same order as Definitions.
    /// </summary>
    public static IReadOnlyList<string> AllKeys => definitions.Select(x => x.Key).ToArray();

    /// <summary>
    /// The answer comes from the logged-in session, so it changes after logout and a new login.
    /// </summary>
    public static bool HasPermission(string key) => BackOfficeSession.HasPermission(key);

    /// <summary>
    /// A null or empty key list is treated as no permission, not as unrestricted; otherwise true as
    /// soon as any key is granted.
    /// </summary>
    public static bool HasAny(params string[] keys)
    {
        if (keys == null || keys.Length == 0)
            return false;

        return keys.Any(HasPermission);
    }

    /// <summary>
    /// Shows a modal warning naming the screen title when the permission is missing, so callers
    /// only need to stop when it returns false.
    /// </summary>
    public static bool Demand(IWin32Window owner, string key, string title)
    {
        if (HasPermission(key))
            return true;

        MessageBox.Show(owner, $"You do not have permission to open {title}.", "Access Denied", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>
    /// The factory is passed to TabHost only after the permission check passes. When tabKey is
    /// null, the title serves as the tab key, so two screens sharing a title and no key would share
    /// a tab key.
    /// </summary>
    public static bool OpenTab(IWin32Window owner, string key, string tabKey, string title, Func<Form> formFactory)
    {
        if (!Demand(owner, key, title))
            return false;

        TabHost.Open(tabKey ?? title, title, formFactory);
        return true;
    }

    public static bool IsProtectedRoleName(string roleName)
    {
        // Comparison ignores case and outer spaces: " Manager " becomes "manager" and matches,
        // while null becomes empty and does not.
        var value = (roleName ?? string.Empty).Trim().ToLowerInvariant();
        return value == "manager" || value == "cashier" || value == "packer";
    }
}
