/*
 * Builds the back-office main window entirely in code: a branded header with a search box and
 * quick buttons, above a side menu and a tab workspace. Every navigation entry is filtered through
 * BackOfficePermissions while the window is constructed, so the menu buttons, quick buttons and
 * search list reflect the permissions held at that moment. All screens open through TabHost, which
 * is bound to the tab control before the startup tab is chosen. The search box is filled from a
 * label-to-action dictionary that BuildSearchActions must populate before LoadSearchList reads it.
 * A resize handler reflows the header, menu and quick-button sizes across two width thresholds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NORRELIX.SharedBranding;

namespace NORRELIX.BackOffice
{
    internal class FrmMain : Form
    {
        /// <summary>
        /// Configured here and passed to TabHost.Init in the constructor; this class reaches
        /// screens only through TabHost after that.
        /// </summary>
        private readonly TabControl tabs = new TabControl();
        private readonly ComboBox cmbSearch = new ComboBox();
        /// <summary>
        /// Maps a search label to the action that opens its screen and holds only labels whose
        /// permission was granted. The case-insensitive comparer lets typed text such as "tax
        /// rates" match "Tax Rates" exactly in RunSearch.
        /// </summary>
        private readonly Dictionary<string, Action> searchActions = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);

        public FrmMain()
        {
            Text = "PrinoRia - Back Office";

            Width = 1024;
            Height = 700;
            // The 900-pixel minimum is below the 980 threshold in applyResponsiveLayout, so the
            // very compact band can actually be reached.
            MinimumSize = new Size(900, 600);
            AutoScaleMode = AutoScaleMode.Dpi;

            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;

            // The icon is replaced only when the loader returns one; otherwise the default form
            // icon stays.
            var icon = BrandingHelper.LoadAppIconOrNull();
            if (icon != null) Icon = icon;

            var root = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1
            };
            // The header row starts at 122 pixels and applyResponsiveLayout later switches it
            // between 116 and 122; the second row takes all remaining height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 122));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Top bar
            var topBar = new Panel()
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(245, 247, 250),
                Padding = new Padding(10, 8, 10, 8)
            };

            // The branding block spans both rows on the left, the search box sits in the upper
            // right cell and the quick buttons in the lower right.
            var topLayout = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2
            };
            // The width of column 0 is overwritten by applyResponsiveLayout with 220, 235 or 250
            // pixels.
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            topLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            topLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));

            // A fixed 42-pixel logo column next to a stretching column for the title, subtitle and
            // credit row.
            var left = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 0, 12, 0)
            };
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var logo = new PictureBox()
            {
                Dock = DockStyle.Fill,
                Size = new Size(28, 28),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = BrandingHelper.LoadLogoOrNull(),
                Margin = new Padding(0, 8, 0, 0)
            };

            // Top-down with no wrapping, so the title, subtitle and credit row always stack
            // vertically.
            var textBox = new FlowLayoutPanel()
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 4, 0, 0),
                Padding = new Padding(0)
            };

            var title = new Label()
            {
                Text = "PrinoRia",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 0)
            };

            var subtitle = new Label()
            {
                Text = "Back Office",
                Font = new Font("Segoe UI", 9f),
                AutoSize = true,
                Margin = new Padding(0, 2, 0, 0)
            };

            // Keeps the small logo and the credit label together on one line.
            var subRow = new FlowLayoutPanel()
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 2, 0, 0),
                Padding = new Padding(0)
            };

            var poweredByLogo = new PictureBox()
            {
                Size = new Size(16, 16),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = BrandingHelper.LoadLogoOrNull(),
                Margin = new Padding(0, 1, 5, 0)
            };

            var poweredByLabel = new Label()
            {
                Text = "Powered by Caldavel",
                Font = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(110, 118, 128),
                AutoSize = true,
                Margin = new Padding(0, 1, 0, 0)
            };

            textBox.Controls.Add(title);
            textBox.Controls.Add(subtitle);
            subRow.Controls.Add(poweredByLogo);
            subRow.Controls.Add(poweredByLabel);
            textBox.Controls.Add(subRow);

            left.Controls.Add(logo, 0, 0);
            left.Controls.Add(textBox, 1, 0);

            cmbSearch.Dock = DockStyle.Fill;
            cmbSearch.Font = new Font("Segoe UI", 9f);
            // DropDown style allows free typing, which both the autocomplete and RunSearch depend
            // on; suggestions come from the custom source set in LoadSearchList.
            cmbSearch.DropDownStyle = ComboBoxStyle.DropDown;
            cmbSearch.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            cmbSearch.AutoCompleteSource = AutoCompleteSource.CustomSource;
            cmbSearch.Margin = new Padding(4, 3, 0, 4);
            // Only Enter calls RunSearch; picking an item from the drop-down by itself opens
            // nothing. Marking the key handled and suppressing the key press stops the Return from
            // being processed further by the combo box. Under Mono the autocomplete takes the key
            // down while it has suggestions, so there the Return's key press runs the search.
            cmbSearch.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    RunSearch();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };
            cmbSearch.KeyPress += (_, e) =>
            {
                if (e.KeyChar == (char)Keys.Return)
                {
                    RunSearch();
                    e.Handled = true;
                }
            };

            // A fixed-size strip that scrolls horizontally instead of wrapping when the buttons
            // don't fit.
            var quickPanel = new FlowLayoutPanel()
            {
                AutoSize = false,
                WrapContents = false,
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                AutoScroll = true,
                Margin = new Padding(4, 2, 0, 0),
                Padding = new Padding(0, 4, 0, 0)
            };

            // New GRV appears only with suppliers.grv, while Lock and Logout are added for every
            // user.
            AddQuickButtonIfAllowed(quickPanel, "New GRV", "suppliers.grv", () =>
                TabHost.Open<FrmGrv>("GRV", () => new FrmGrv()));
            quickPanel.Controls.Add(MakeQuickButton("Lock", LockSession));
            quickPanel.Controls.Add(MakeQuickButton("Logout", LogoutSession));

            topLayout.Controls.Add(left, 0, 0);
            // Without the row span the branding block would sit only beside the search box and
            // leave the lower left cell empty.
            topLayout.SetRowSpan(left, 2);
            topLayout.Controls.Add(cmbSearch, 1, 0);
            topLayout.Controls.Add(quickPanel, 1, 1);
            topBar.Controls.Add(topLayout);

            var content = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                RowCount = 1,
                ColumnCount = 2
            };
            // The menu column width is later set to 145, 150 or 160 by applyResponsiveLayout.
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Left menu
            var menu = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                AutoScroll = true
            };
            // Buttons are placed by hand rather than by a layout panel, so every size change
            // recomputes their width and positions.
            menu.SizeChanged += (_, __) => LayoutMenuButtons(menu);

            // Each permission flag is evaluated once, here. A button whose flag is false is never
            // created, so later permission changes don't add or remove buttons. Dashboard,
            // Debtors, Orders and Reports open through BackOfficePermissions.OpenTab with their
            // permission key. Suppliers, Stores and Admin open a sub-menu tab directly through
            // TabHost.
            AddMenuButtonIfAllowed(menu, "Dashboard", BackOfficePermissions.HasPermission("dashboard.view"), () =>
                BackOfficePermissions.OpenTab(this, "dashboard.view", typeof(FrmDashboard).FullName, "Dashboard", () => new FrmDashboard()));
            // Shown when any product or stock key is held; OpenProductsEntry then decides which
            // screen to open.
            AddMenuButtonIfAllowed(menu, "Products", BackOfficePermissions.HasAny(
                "products.view", "products.import", "products.receive_stock", "products.stock_count", "products.categories", "products.tax_rates", "products.pricing_batch", "products.promotions", "products.scale_programming",
                "stock.adjust", "stock.transfer", "stock.low_stock", "stock.movements", "stock.min_levels"), OpenProductsEntry);
            AddMenuButtonIfAllowed(menu, "Suppliers", BackOfficePermissions.HasAny("suppliers.view", "suppliers.grv"), () =>
                TabHost.Open("SuppliersMenu", "Suppliers", () => new FrmSuppliersMenu()));
            AddMenuButtonIfAllowed(menu, "Debtors", BackOfficePermissions.HasPermission("debtors.view"), () =>
                BackOfficePermissions.OpenTab(this, "debtors.view", typeof(FrmDebtors).FullName, "Debtors", () => new FrmDebtors()));
            AddMenuButtonIfAllowed(menu, "Stores", BackOfficePermissions.HasAny("stores.profile", "stores.view"), () =>
                TabHost.Open("StoresMenu", "Stores", () => new FrmStoresMenu()));
            AddMenuButtonIfAllowed(menu, "Orders", BackOfficePermissions.HasPermission("orders.view"), () =>
                BackOfficePermissions.OpenTab(this, "orders.view", typeof(FrmOrderManagement).FullName, "Orders", () => new FrmOrderManagement()));
            AddMenuButtonIfAllowed(menu, "Reports", BackOfficePermissions.HasPermission("reports.view"), () =>
                BackOfficePermissions.OpenTab(this, "reports.view", typeof(FrmReports).FullName, "Reports", () => new FrmReports()));
            AddMenuButtonIfAllowed(menu, "Admin", BackOfficePermissions.HasAny(
                "admin.users", "admin.roles", "admin.settings", "admin.license",
                "admin.audit_log", "admin.backup_restore", "admin.cash_management"), () =>
                TabHost.Open("AdminMenu", "Admin", () => new FrmAdminMenu()));

            // Width 0 is a placeholder that LayoutMenuButtons replaces. The button is added after
            // the permitted menu buttons, so it is always stacked last. Unlike Lock and Logout,
            // Exit closes without calling BackOfficeSession.RequestLogout.
            var btnExit = new Button { Text = "Exit", Width = 0, Height = 40, Margin = new Padding(3, 8, 3, 3), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            btnExit.Click += (_, __) => Close();
            menu.Controls.Add(btnExit);

            // Tabs
            tabs.Dock = DockStyle.Fill;
            tabs.Appearance = TabAppearance.FlatButtons;
            // With fixed sizing and a 1-pixel item height, the tab headers shrink to a strip one
            // pixel tall. Users therefore move between screens through the menu, search and quick
            // buttons rather than by clicking tabs.
            tabs.ItemSize = new Size(0, 1);
            tabs.SizeMode = TabSizeMode.Fixed;
            // TabHost is bound before OpenStartupTab runs at the end of the constructor and before
            // any button can be clicked, since all of those open tabs through TabHost.
            TabHost.Init(tabs);

            content.Controls.Add(menu, 0, 0);
            content.Controls.Add(tabs, 1, 0);

            LayoutMenuButtons(menu);

            // Two width bands drive all the sizes: a client width below 1100 is compact and below
            // 980 is very compact. For example, a client width of 1000 is compact only, giving a
            // 116-pixel header, a 235-pixel branding column, a 150-pixel menu and 94-pixel quick
            // buttons. At 1200 the defaults of 122, 250, 160 and 98 apply.
            Action applyResponsiveLayout = () =>
            {
                bool compactWidth = ClientSize.Width < 1100;
                bool veryCompactWidth = ClientSize.Width < 980;

                root.RowStyles[0].Height = compactWidth ? 116 : 122;
                topLayout.ColumnStyles[0].Width = veryCompactWidth ? 220 : compactWidth ? 235 : 250;
                content.ColumnStyles[0].Width = veryCompactWidth ? 145 : compactWidth ? 150 : 160;
                topBar.Padding = compactWidth ? new Padding(8, 7, 8, 7) : new Padding(10, 8, 10, 8);

                // Only Button children are resized, which overrides the 98x32 size set by
                // MakeQuickButton.
                foreach (Control control in quickPanel.Controls)
                {
                    if (!(control is Button quickButton)) continue;
                    quickButton.Width = veryCompactWidth ? 88 : compactWidth ? 94 : 98;
                    quickButton.Height = 32;
                }

                // Runs last because the menu column width may have just changed.
                LayoutMenuButtons(menu);
            };

            Resize += (_, __) => applyResponsiveLayout();
            // Applied once during construction so the starting size picks its band without waiting
            // for a resize.
            applyResponsiveLayout();

            root.Controls.Add(topBar, 0, 0);
            root.Controls.Add(content, 0, 1);

            Controls.Add(root);

            // Order matters: LoadSearchList reads the dictionary that BuildSearchActions fills,
            // and the startup tab opens only after TabHost.Init above.
            BuildSearchActions();
            LoadSearchList();
            OpenStartupTab();
        }


        /// <summary>
        /// Width 0 and the left/right anchor are placeholders, since LayoutMenuButtons sets the
        /// width and position. The click handler invokes the given action with no further
        /// permission check.
        /// </summary>
        private Button MakeMenuButton(string text, Action onClick)
        {
            var b = new Button
            {
                Text = text,
                Width = 0,
                Height = 44,
                Margin = new Padding(3, 3, 3, 8),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            b.Click += (_, __) => onClick();
            return b;
        }

        /// <summary>
        /// Starts at a fixed 98x32 size that applyResponsiveLayout later adjusts to the current
        /// width band.
        /// </summary>
        private Button MakeQuickButton(string text, Action onClick)
        {
            var b = new Button
            {
                Text = text,
                Width = 98,
                Height = 32,
                Margin = new Padding(4, 0, 4, 0)
            };
            b.Click += (_, __) => onClick();
            return b;
        }

        /// <summary>
        /// Any answer other than Yes does nothing. Otherwise it performs the same steps as
        /// LogoutSession, requesting a logout and then closing the window; only the prompt text and
        /// caption differ. The logout request comes before Close, so it is already recorded when
        /// closing begins.
        /// </summary>
        private void LockSession()
        {
            var answer = MessageBox.Show(
                this,
                "Lock Back Office and return to the login screen?",
                "Lock",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (answer != DialogResult.Yes)
                return;

            BackOfficeSession.RequestLogout();
            Close();
        }

        /// <summary>
        /// Follows the same confirm, request-logout and close sequence as LockSession.
        /// </summary>
        private void LogoutSession()
        {
            var answer = MessageBox.Show(
                this,
                "Log out of Back Office and return to the login screen?",
                "Logout",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (answer != DialogResult.Yes)
                return;

            BackOfficeSession.RequestLogout();
            Close();
        }

        /// <summary>
        /// The caller decides the permission as a bool, which lets menu entries use HasAny across
        /// several keys.
        /// </summary>
        private void AddMenuButtonIfAllowed(Control parent, string text, bool allowed, Action onClick)
        {
            if (!allowed) return;
            parent.Controls.Add(MakeMenuButton(text, onClick));
        }

        /// <summary>
        /// Checks a single permission key at call time. A denied button is not created at all,
        /// rather than shown disabled.
        /// </summary>
        private void AddQuickButtonIfAllowed(Control parent, string text, string permissionKey, Action onClick)
        {
            if (!BackOfficePermissions.HasPermission(permissionKey)) return;
            parent.Controls.Add(MakeQuickButton(text, onClick));
        }

        /// <summary>
        /// Clearing first drops labels whose permission is no longer granted if this runs again.
        /// Several labels lead to the same screen: Orders and Order Management open the same tab,
        /// and GRV History opens the Reports tab under reports.view. Unlike the menu, search
        /// entries open leaf screens directly rather than sub-menu tabs.
        /// </summary>
        private void BuildSearchActions()
        {
            searchActions.Clear();

            AddSearchAction("Dashboard", "dashboard.view",
                () => TabHost.Open<FrmDashboard>("Dashboard", () => new FrmDashboard()));
            AddSearchAction("Products", "products.view",
                () => TabHost.Open<FrmProductsSimple>("Products", () => new FrmProductsSimple()));
            AddSearchAction("Import Products", "products.import",
                () => TabHost.Open<FrmProductImportCsv>("Import Products", () => new FrmProductImportCsv()));
            AddSearchAction("Receive Stock", "products.receive_stock",
                () => TabHost.Open<FrmReceiveStockSimple>("Receive Stock", () => new FrmReceiveStockSimple()));
            AddSearchAction("Stock Count", "products.stock_count",
                () => TabHost.Open<FrmStockCountSimple>("Stock Count", () => new FrmStockCountSimple()));
            AddSearchAction("Product Categories", "products.categories",
                () => TabHost.Open<FrmPluGroups>("Product Categories", () => new FrmPluGroups()));
            AddSearchAction("Tax Rates", "products.tax_rates",
                () => TabHost.Open<FrmTaxRates>("Tax Rates", () => new FrmTaxRates()));
            AddSearchAction("Promotions", "products.promotions",
                () => TabHost.Open<FrmPromotions>("Promotions", () => new FrmPromotions()));
            AddSearchAction("Pricing Batch", "products.pricing_batch",
                () => TabHost.Open<FrmPricingBatch>("Pricing Batch", () => new FrmPricingBatch()));
            AddSearchAction("Scale Programming", "products.scale_programming",
                () => TabHost.Open<FrmScaleProgramming>("Scale Programming", () => new FrmScaleProgramming()));
            AddSearchAction("Stock Adjustment", "stock.adjust",
                () => TabHost.Open<FrmStockAdjust>("Stock Adjustment", () => new FrmStockAdjust()));
            AddSearchAction("Product Movements", "stock.movements",
                () => TabHost.Open<FrmStockMovementsStore>("Product Movements", () => new FrmStockMovementsStore()));
            AddSearchAction("Low Product Stock", "stock.low_stock",
                () => TabHost.Open<FrmLowStockReport>("Low Product Stock", () => new FrmLowStockReport()));
            AddSearchAction("Stock Transfer", "stock.transfer",
                () => TabHost.Open<FrmStockTransfer>("Stock Transfer", () => new FrmStockTransfer()));
            AddSearchAction("Min Stock Levels", "stock.min_levels",
                () => TabHost.Open<FrmMinStockBulkEdit>("Min Stock Levels", () => new FrmMinStockBulkEdit()));
            AddSearchAction("Suppliers", "suppliers.view",
                () => TabHost.Open<FrmSuppliers>("Suppliers", () => new FrmSuppliers()));
            AddSearchAction("GRV", "suppliers.grv",
                () => TabHost.Open<FrmGrv>("GRV", () => new FrmGrv()));
            AddSearchAction("GRV History", "reports.view",
                () => TabHost.Open<FrmReports>("Reports", () => new FrmReports()));
            AddSearchAction("Debtors", "debtors.view",
                () => TabHost.Open<FrmDebtors>("Debtors", () => new FrmDebtors()));
            AddSearchAction("Stores", "stores.view",
                () => TabHost.Open<FrmStores>("Stores", () => new FrmStores()));
            AddSearchAction("Store Profile", "stores.profile",
                () => TabHost.Open<FrmStoreProfile>("Store Profile", () => new FrmStoreProfile()));
            AddSearchAction("Orders", "orders.view",
                () => TabHost.Open<FrmOrderManagement>("Orders", () => new FrmOrderManagement()));
            AddSearchAction("Order Management", "orders.view",
                () => TabHost.Open<FrmOrderManagement>("Orders", () => new FrmOrderManagement()));
            AddSearchAction("Reports", "reports.view",
                () => TabHost.Open<FrmReports>("Reports", () => new FrmReports()));
            // The receipt range is computed when the factory runs, from 30 days before today up to
            // today.
            AddSearchAction("Sales Receipts", "reports.sales_receipts",
                () => TabHost.Open<FrmSalesReceipts>("Sales Receipts", () => new FrmSalesReceipts("Sales Receipts", DateTime.Today.AddDays(-30), DateTime.Today)));
            AddSearchAction("Users", "admin.users",
                () => TabHost.Open<FrmUsers>("Users", () => new FrmUsers()));
            AddSearchAction("Roles", "admin.roles",
                () => TabHost.Open<FrmRoles>("Roles", () => new FrmRoles()));
            AddSearchAction("Settings", "admin.settings",
                () => TabHost.Open<FrmSettings>("Settings", () => new FrmSettings(false, null)));
            AddSearchAction("License", "admin.license",
                () => TabHost.Open<FrmLicenseManager>("License", () => new FrmLicenseManager(false, null)));
            AddSearchAction("Audit Log", "admin.audit_log",
                () => TabHost.Open<FrmAuditLog>("Audit Log", () => new FrmAuditLog()));
            AddSearchAction("Backup & Restore", "admin.backup_restore",
                () => TabHost.Open<FrmBackupRestore>("Backup & Restore", () => new FrmBackupRestore()));
        }

        /// <summary>
        /// Labels with a missing permission are skipped. A repeated label overwrites the earlier
        /// action through the indexer rather than throwing.
        /// </summary>
        private void AddSearchAction(string label, string permissionKey, Action action)
        {
            if (!BackOfficePermissions.HasPermission(permissionKey)) return;
            searchActions[label] = action;
        }

        /// <summary>
        /// The sorted labels fill both the drop-down list and the autocomplete source. Both are
        /// replaced rather than appended to, so a second call leaves no duplicates.
        /// </summary>
        private void LoadSearchList()
        {
            cmbSearch.Items.Clear();
            var items = searchActions.Keys.OrderBy(x => x).ToArray();
            cmbSearch.Items.AddRange(items);
            var source = new AutoCompleteStringCollection();
            source.AddRange(items);
            cmbSearch.AutoCompleteCustomSource = source;
        }

        /// <summary>
        /// Blank or whitespace-only text does nothing. An exact, case-insensitive label match wins;
        /// otherwise the first key containing the text opens. Keys are scanned in the dictionary's
        /// own enumeration order, not the sorted order shown in the list, so typing "stock" may
        /// open any of several labels containing it. Text that matches nothing is silently ignored.
        /// </summary>
        private void RunSearch()
        {
            var query = (cmbSearch.Text ?? string.Empty).Trim();
            if (query.Length == 0) return;

            if (searchActions.TryGetValue(query, out var action))
            {
                action();
                return;
            }

            var partial = searchActions.Keys.FirstOrDefault(k => k.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
            if (partial != null)
                searchActions[partial]();
        }

        /// <summary>
        /// Stacks Button children top-down in the order they were added. Each is stretched to a
        /// width that leaves room for a vertical scroll bar, with a floor of 120. For example, a
        /// client width of 200 with 12-pixel padding and a 17-pixel scroll bar gives 200 - 24 - 17
        /// - 4 = 155. Each step down adds the height, the bottom margin and 5 pixels, which is 44 +
        /// 8 + 5 = 57 for a menu button; top margins are not used.
        /// </summary>
        private void LayoutMenuButtons(Panel menu)
        {
            int width = Math.Max(120, menu.ClientSize.Width - menu.Padding.Left - menu.Padding.Right - SystemInformation.VerticalScrollBarWidth - 4);
            int top = menu.Padding.Top;
            foreach (Control control in menu.Controls)
            {
                if (!(control is Button button)) continue;
                button.Width = width;
                button.Left = menu.Padding.Left;
                button.Top = top;
                top += button.Height + button.Margin.Bottom + 5;
            }
        }

        /// <summary>
        /// Opens the most complete screen allowed: the product list with products.view, the product
        /// setup menu with any other product key, and otherwise the inventory tools menu. The
        /// Products button exists only if a product or stock key was held at construction, so
        /// reaching the last branch means only stock keys applied.
        /// </summary>
        private void OpenProductsEntry()
        {
            if (BackOfficePermissions.HasPermission("products.view"))
            {
                TabHost.Open<FrmProductsSimple>("Products", () => new FrmProductsSimple());
                return;
            }

            if (BackOfficePermissions.HasAny(
                    "products.import", "products.receive_stock", "products.stock_count", "products.categories",
                    "products.tax_rates", "products.pricing_batch", "products.promotions", "products.scale_programming"))
            {
                // Uses the same tab key as OpenStartupTab but a different title.
                TabHost.Open("ProductsMenu", "Pricing & Product Setup", () => new FrmProductsMenu());
                return;
            }

            TabHost.Open("StockMenu", "Inventory Tools", () => new FrmStockMenu());
        }

        /// <summary>
        /// Tries each area in a fixed priority and opens the first one allowed: dashboard, product
        /// list, product setup menu, reports, inventory tools, suppliers, then admin. For example,
        /// a user holding only stock.transfer and suppliers.grv fails the first four checks and
        /// gets the inventory tools menu. A user holding none of these keys gets no startup tab.
        /// </summary>
        private void OpenStartupTab()
        {
            if (BackOfficePermissions.HasPermission("dashboard.view"))
            {
                TabHost.Open<FrmDashboard>("Dashboard", () => new FrmDashboard());
                return;
            }
            if (BackOfficePermissions.HasPermission("products.view"))
            {
                TabHost.Open<FrmProductsSimple>("Products", () => new FrmProductsSimple());
                return;
            }
            if (BackOfficePermissions.HasAny(
                    "products.import", "products.receive_stock", "products.stock_count", "products.categories",
                    "products.tax_rates", "products.pricing_batch", "products.promotions", "products.scale_programming"))
            {
                TabHost.Open("ProductsMenu", "Products", () => new FrmProductsMenu());
                return;
            }
            if (BackOfficePermissions.HasPermission("reports.view"))
            {
                TabHost.Open<FrmReports>("Reports", () => new FrmReports());
                return;
            }
            // products.receive_stock and products.stock_count also appear in the product setup
            // check above, so users holding them go to the product setup menu before this branch
            // is reached.
            if (BackOfficePermissions.HasAny(
                    "products.receive_stock", "products.stock_count", "stock.adjust", "stock.transfer",
                    "stock.low_stock", "stock.movements", "stock.min_levels"))
            {
                TabHost.Open("StockMenu", "Inventory Tools", () => new FrmStockMenu());
                return;
            }
            if (BackOfficePermissions.HasAny("suppliers.view", "suppliers.grv"))
            {
                TabHost.Open("SuppliersMenu", "Suppliers", () => new FrmSuppliersMenu());
                return;
            }
            if (BackOfficePermissions.HasAny(
                    "admin.users", "admin.roles", "admin.settings", "admin.license",
                    "admin.audit_log", "admin.backup_restore", "admin.cash_management"))
            {
                TabHost.Open("AdminMenu", "Admin", () => new FrmAdminMenu());
            }
        }
    }
}
