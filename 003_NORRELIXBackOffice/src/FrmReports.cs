/*
 * Builds a tabbed back-office reporting window over a MySQL database. Each tab pairs a filter bar
 * with a details list, and a load method fills that list from a DbHelper query on a connection
 * opened just for that call. Report tabs load when their Load button is pressed, except stock on
 * hand, which loads while the form is built. Double-clicking a row opens a drill-down dialog for
 * the row object kept in the item's Tag. The VAT tab runs a per-store period lifecycle (generate,
 * lock, submit, void, reopen); each state change needs a typed reason and ends with a reload that
 * reselects the period by its code. Previews and the text return export also log a run entry
 * against the period, and column widths and the VAT splitter are recomputed from current client
 * sizes whenever the form, the tab selection or the VAT panes change.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Every control is a readonly field so the build, load, drill-down and layout methods can
    /// reach the same instances. The form keeps no other state of its own: VAT actions find their
    /// period through the selected list item's Tag each time they run, and report drill-downs read
    /// the filter controls as they stand at the moment of the click.
    /// </summary>
    internal class FrmReports : Form
    {
        /// <summary>
        /// Switching pages reruns the column layout, so the page just shown gets widths computed
        /// from the current window size instead of whatever size it had when it was last visible.
        /// </summary>
        private readonly TabControl tabs = new TabControl();
        private readonly ListView lvStock = new ListView();
        /// <summary>
        /// Holds the summed value of stock-tracked items. LoadStockOnHand writes it only after
        /// every row has loaded, so a failed load leaves the previous total text in place even
        /// though the list has been cleared.
        /// </summary>
        private readonly Label lblStockTotal = new Label();

        /// <summary>
        /// Movement date range. Both pickers are read through .Value.Date, so any time of day is
        /// dropped before the dates reach the query.
        /// </summary>
        private readonly DateTimePicker dtMoveFrom = new DateTimePicker();
        private readonly DateTimePicker dtMoveTo = new DateTimePicker();
        private readonly ListView lvMoves = new ListView();

        /// <summary>
        /// GRV filters. Unlike the sales tabs, this tab filters by supplier as well as store, and
        /// its date range defaults to the last 30 days instead of 7.
        /// </summary>
        private readonly DateTimePicker dtGrvFrom = new DateTimePicker();
        private readonly DateTimePicker dtGrvTo = new DateTimePicker();
        private readonly ListView lvGrv = new ListView();
        /// <summary>
        /// Holds plain supplier name strings with "All" at index 0. LoadGrvHistory passes the
        /// selected item's text, not an id, to the query. It passes an empty string when nothing is
        /// selected.
        /// </summary>
        private readonly ComboBox cboGrvSupplier = new ComboBox();
        private readonly ComboBox cboGrvStore = new ComboBox();
        private readonly Button btnGrvPreview = new Button();
        /// <summary>
        /// Daily sales summary filters. The store combo here is also read again by
        /// ShowSalesDayReceipts when a row is double-clicked.
        /// </summary>
        private readonly DateTimePicker dtSalesFrom = new DateTimePicker();
        private readonly DateTimePicker dtSalesTo = new DateTimePicker();
        private readonly ListView lvSales = new ListView();
        private readonly ComboBox cboSalesStore = new ComboBox();
        private readonly Button btnSalesExport = new Button();

        /// <summary>
        /// Cashier report filters. ShowCashierReceipts reuses both dates and the store selection to
        /// scope the receipts dialog.
        /// </summary>
        private readonly DateTimePicker dtCashierFrom = new DateTimePicker();
        private readonly DateTimePicker dtCashierTo = new DateTimePicker();
        private readonly ListView lvCashier = new ListView();
        private readonly ComboBox cboCashierStore = new ComboBox();
        private readonly Button btnCashierExport = new Button();

        /// <summary>
        /// Till report filters. These are read the same way as the cashier ones, and
        /// ShowTerminalReceipts passes them on to the receipts dialog.
        /// </summary>
        private readonly DateTimePicker dtTerminalFrom = new DateTimePicker();
        private readonly DateTimePicker dtTerminalTo = new DateTimePicker();
        private readonly ListView lvTerminal = new ListView();
        private readonly ComboBox cboTerminalStore = new ComboBox();
        private readonly Button btnTerminalExport = new Button();

        /// <summary>
        /// Only GenerateVatPeriod reads this range. Periods already stored keep their own ranges,
        /// which lvVatPeriods shows in its Range column.
        /// </summary>
        private readonly DateTimePicker dtVatFrom = new DateTimePicker();
        private readonly DateTimePicker dtVatTo = new DateTimePicker();
        /// <summary>
        /// VAT work needs one specific store. The synthetic all-stores entry makes
        /// GetSelectedStoreId return null, and LoadVatPeriods and GenerateVatPeriod both stop on
        /// that.
        /// </summary>
        private readonly ComboBox cboVatStore = new ComboBox();
        /// <summary>
        /// Each item's Tag is the VatPeriodItem it displays. Status, id and code for every VAT
        /// action come from that object, so they reflect the last reload of the list rather than
        /// the database at the moment of the click.
        /// </summary>
        private readonly ListView lvVatPeriods = new ListView();
        private readonly ListView lvVatPurchases = new ListView();
        private readonly ListView lvVatSales = new ListView();
        private readonly ListView lvVatRuns = new ListView();
        /// <summary>
        /// A two-column field/value list filled by PopulateVatReturnSummary. Its item count is one
        /// of the inputs that enables the Export Return button.
        /// </summary>
        private readonly ListView lvVatReturnSummary = new ListView();
        /// <summary>
        /// Shows either the number of periods loaded for the chosen store or a prompt to pick a
        /// store. LoadVatPeriods resets it on every reload.
        /// </summary>
        private readonly Label lblVatSummary = new Label();
        private readonly Button btnVatRefresh = new Button();
        private readonly Button btnVatGenerate = new Button();
        private readonly Button btnVatLock = new Button();
        private readonly Button btnVatSubmit = new Button();
        private readonly Button btnVatVoid = new Button();
        private readonly Button btnVatReopen = new Button();
        private readonly Button btnVatPreview = new Button();
        private readonly Button btnVatReturnPreview = new Button();
        private readonly Button btnVatExportPurchases = new Button();
        private readonly Button btnVatExportSales = new Button();
        private readonly Button btnVatExportRuns = new Button();
        private readonly Button btnVatExportReturn = new Button();
        /// <summary>
        /// Shows the purchase, sales and net VAT totals of the selected period in bold, on the
        /// second fixed row of the VAT header.
        /// </summary>
        private readonly Label lblVatTotals = new Label();

        /// <summary>
        /// Tabs are added in a fixed order, and BuildStockTab and BuildGrvTab already query the
        /// database (stock rows and supplier names) while they run. Opening the form therefore
        /// costs those round trips before it appears. Store combos are filled once, after all tabs
        /// exist, from a single store query.
        /// </summary>
        public FrmReports()
        {
            Text = "Back Office Reports";
            ClientSize = new System.Drawing.Size(1040, 680);
            MinimumSize = new System.Drawing.Size(780, 520);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            // With DPI scaling, the pixel sizes set here and in the tab builders scale with the
            // display's DPI setting.
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;

            tabs.Dock = DockStyle.Fill;
            tabs.SelectedIndexChanged += (s, e) => ApplyResponsiveLayout();
            tabs.TabPages.Add(BuildStockTab());
            tabs.TabPages.Add(BuildMovementsTab());
            tabs.TabPages.Add(BuildGrvTab());
            tabs.TabPages.Add(BuildSalesTab());
            tabs.TabPages.Add(BuildSalesByCashierTab());
            tabs.TabPages.Add(BuildSalesByTerminalTab());
            tabs.TabPages.Add(BuildVatTab());
            Controls.Add(tabs);
            // Column widths are derived from each list's ClientSize, which is only settled once
            // the form is on screen. That is why layout runs on Shown as well as on every resize.
            Resize += (s, e) => ApplyResponsiveLayout();
            Shown += (s, e) => ApplyResponsiveLayout();
            LoadStoreFilters();
        }

        /// <summary>
        /// AutoSize together with WrapContents lets the bar grow into extra rows when the window is
        /// narrow instead of clipping its filters. The 54-pixel minimum keeps a single-row bar at a
        /// steady height. Each call returns a new panel, so no two tabs share a bar.
        /// </summary>
        private static FlowLayoutPanel CreateFilterBar()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new System.Drawing.Size(0, 54),
                Padding = new Padding(8, 8, 8, 8),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoScroll = false,
                Margin = new Padding(0)
            };
        }

        /// <summary>
        /// Shows dates only, as year-month-day. Callers read .Value.Date anyway, so the picker's
        /// time part never reaches a query. Applying this after Value has been set does not change
        /// the chosen date.
        /// </summary>
        private static void ConfigureDatePicker(DateTimePicker picker)
        {
            picker.Format = DateTimePickerFormat.Custom;
            picker.CustomFormat = "yyyy-MM-dd";
            picker.Width = 122;
            picker.Margin = new Padding(0, 3, 0, 0);
        }

        /// <summary>
        /// Builds the stock list with a Refresh button and a running total label. This is the only
        /// report tab that fills itself during construction.
        /// </summary>
        private TabPage BuildStockTab()
        {
            TabPage page = new TabPage("Stock On Hand");

            lvStock.Dock = DockStyle.Fill;
            lvStock.View = View.Details;
            lvStock.FullRowSelect = true;
            lvStock.GridLines = true;
            lvStock.Columns.Add("SKU", 120);
            lvStock.Columns.Add("Name", 280);
            lvStock.Columns.Add("On Hand", 90);
            lvStock.Columns.Add("Unit", 80);
            lvStock.Columns.Add("Cost", 80);
            // Value is shown per row and summed into the total label. For items that do not track
            // stock it displays as N/A instead.
            lvStock.Columns.Add("Value", 90);

            FlowLayoutPanel actions = CreateFilterBar();
            Button btnRefresh = new Button { Text = "Refresh", Width = 100 };
            btnRefresh.Click += (s, e) => LoadStockOnHand();

            lblStockTotal.AutoSize = true;
            lblStockTotal.Margin = new Padding(20, 8, 0, 0);

            actions.Controls.Add(btnRefresh);
            actions.Controls.Add(lblStockTotal);

            // The fill list is added before the top-docked bar. WinForms docks the last-added
            // control first, so the bar claims its strip and the list fills what is left;
            // reversing the order would let the list cover the bar. The other tabs follow the same
            // order.
            page.Controls.Add(lvStock);
            page.Controls.Add(actions);

            // Because this runs inside the constructor, a database failure here shows its message
            // box before the form appears.
            LoadStockOnHand();
            return page;
        }

        /// <summary>
        /// Builds the per-cashier report. The Export CSV button writes exactly the text shown in
        /// the list, so amounts are exported already formatted to two decimals.
        /// </summary>
        private TabPage BuildSalesByCashierTab()
        {
            TabPage page = new TabPage("Sales by Cashier");

            lvCashier.Dock = DockStyle.Fill;
            lvCashier.View = View.Details;
            lvCashier.FullRowSelect = true;
            lvCashier.GridLines = true;
            lvCashier.Columns.Add("Cashier", 220);
            lvCashier.Columns.Add("Sales", 70);
            lvCashier.Columns.Add("Gross Sales", 100);
            lvCashier.Columns.Add("Returns / Refunds", 120);
            lvCashier.Columns.Add("Net Sales", 100);
            lvCashier.Columns.Add("Cash", 100);
            lvCashier.Columns.Add("Card", 100);
            lvCashier.Columns.Add("Lay-By", 100);
            // The drill-down takes the cashier from the row, but the date range and store come
            // from this tab's controls at the moment of the double-click.
            lvCashier.DoubleClick += (s, e) => ShowCashierReceipts();

            FlowLayoutPanel bar = CreateFilterBar();
            bar.Controls.Add(new Label { Text = "From", AutoSize = true, Margin = new Padding(0, 8, 4, 0) });
            // Defaults to the last seven days ending today. Value is set before
            // ConfigureDatePicker, which only changes the display format.
            dtCashierFrom.Value = DateTime.Today.AddDays(-7);
            dtCashierTo.Value = DateTime.Today;
            ConfigureDatePicker(dtCashierFrom);
            ConfigureDatePicker(dtCashierTo);
            bar.Controls.Add(dtCashierFrom);
            bar.Controls.Add(new Label { Text = "To", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
            bar.Controls.Add(dtCashierTo);
            bar.Controls.Add(new Label { Text = "Store", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
            cboCashierStore.Width = 160;
            bar.Controls.Add(cboCashierStore);
            Button btnApply = new Button { Text = "Load", Width = 80, Margin = new Padding(12, 4, 0, 0) };
            btnApply.Click += (s, e) => LoadSalesByCashier();
            bar.Controls.Add(btnApply);
            btnCashierExport.Text = "Export CSV";
            btnCashierExport.Width = 90;
            btnCashierExport.Margin = new Padding(8, 4, 0, 0);
            btnCashierExport.Click += (s, e) => ExportListViewToCsv(lvCashier, "sales_by_cashier.csv");
            bar.Controls.Add(btnCashierExport);

            page.Controls.Add(lvCashier);
            page.Controls.Add(bar);
            return page;
        }

        /// <summary>
        /// Builds the per-till report. It mirrors the cashier tab column for column, keyed by till
        /// instead of cashier.
        /// </summary>
        private TabPage BuildSalesByTerminalTab()
        {
            TabPage page = new TabPage("Sales by Till");

            lvTerminal.Dock = DockStyle.Fill;
            lvTerminal.View = View.Details;
            lvTerminal.FullRowSelect = true;
            lvTerminal.GridLines = true;
            lvTerminal.Columns.Add("Till", 200);
            lvTerminal.Columns.Add("Sales", 70);
            lvTerminal.Columns.Add("Gross Sales", 100);
            lvTerminal.Columns.Add("Returns / Refunds", 120);
            lvTerminal.Columns.Add("Net Sales", 100);
            lvTerminal.Columns.Add("Cash", 100);
            lvTerminal.Columns.Add("Card", 100);
            lvTerminal.Columns.Add("Lay-By", 100);
            // Opens the receipts dialog filtered by the till id stored on the row's Tag object.
            lvTerminal.DoubleClick += (s, e) => ShowTerminalReceipts();

            FlowLayoutPanel bar = CreateFilterBar();
            bar.Controls.Add(new Label { Text = "From", AutoSize = true, Margin = new Padding(0, 8, 4, 0) });
            dtTerminalFrom.Value = DateTime.Today.AddDays(-7);
            dtTerminalTo.Value = DateTime.Today;
            ConfigureDatePicker(dtTerminalFrom);
            ConfigureDatePicker(dtTerminalTo);
            bar.Controls.Add(dtTerminalFrom);
            bar.Controls.Add(new Label { Text = "To", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
            bar.Controls.Add(dtTerminalTo);
            bar.Controls.Add(new Label { Text = "Store", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
            cboTerminalStore.Width = 160;
            bar.Controls.Add(cboTerminalStore);
            Button btnApply = new Button { Text = "Load", Width = 80, Margin = new Padding(12, 4, 0, 0) };
            btnApply.Click += (s, e) => LoadSalesByTerminal();
            bar.Controls.Add(btnApply);
            btnTerminalExport.Text = "Export CSV";
            btnTerminalExport.Width = 90;
            btnTerminalExport.Margin = new Padding(8, 4, 0, 0);
            btnTerminalExport.Click += (s, e) => ExportListViewToCsv(lvTerminal, "sales_by_till.csv");
            bar.Controls.Add(btnTerminalExport);

            page.Controls.Add(lvTerminal);
            page.Controls.Add(bar);
            return page;
        }

        /// <summary>
        /// Builds the movements tab. It has only a date range; there is no store or item filter.
        /// </summary>
        private TabPage BuildMovementsTab()
        {
            TabPage page = new TabPage("Stock Movements");

            lvMoves.Dock = DockStyle.Fill;
            lvMoves.View = View.Details;
            lvMoves.FullRowSelect = true;
            lvMoves.GridLines = true;
            lvMoves.Columns.Add("Date", 150);
            lvMoves.Columns.Add("SKU", 120);
            lvMoves.Columns.Add("Name", 260);
            lvMoves.Columns.Add("Qty", 80);
            lvMoves.Columns.Add("Reason", 120);
            // The drill-down opens item history only for rows whose StockItemId is positive; other
            // rows ignore the double-click.
            lvMoves.DoubleClick += (s, e) => ShowMovementItemHistory();

            FlowLayoutPanel bar = CreateFilterBar();
            bar.Controls.Add(new Label { Text = "From", AutoSize = true, Margin = new Padding(0, 8, 4, 0) });
            dtMoveFrom.Value = DateTime.Today.AddDays(-7);
            dtMoveTo.Value = DateTime.Today;
            ConfigureDatePicker(dtMoveFrom);
            ConfigureDatePicker(dtMoveTo);
            bar.Controls.Add(dtMoveFrom);
            bar.Controls.Add(new Label { Text = "To", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
            bar.Controls.Add(dtMoveTo);
            Button btnApply = new Button { Text = "Load", Width = 80, Margin = new Padding(12, 4, 0, 0) };
            btnApply.Click += (s, e) => LoadMovements();
            bar.Controls.Add(btnApply);

            page.Controls.Add(lvMoves);
            page.Controls.Add(bar);
            return page;
        }

        /// <summary>
        /// Builds the GRV tab. A double-click opens the line list for the selected GRV, while
        /// Preview shows its stored text.
        /// </summary>
        private TabPage BuildGrvTab()
        {
            TabPage page = new TabPage("GRV History");

            lvGrv.Dock = DockStyle.Fill;
            lvGrv.View = View.Details;
            lvGrv.FullRowSelect = true;
            lvGrv.GridLines = true;
            lvGrv.Columns.Add("Store", 100);
            lvGrv.Columns.Add("GRV No", 140);
            lvGrv.Columns.Add("Date", 150);
            lvGrv.Columns.Add("Supplier", 220);
            lvGrv.Columns.Add("Invoice", 120);
            lvGrv.Columns.Add("Total", 100);
            lvGrv.DoubleClick += (s, e) => ShowGrvLines();

            FlowLayoutPanel bar = CreateFilterBar();
            bar.Controls.Add(new Label { Text = "From", AutoSize = true, Margin = new Padding(0, 8, 4, 0) });
            // Goods-received history defaults to a 30-day window ending today.
            dtGrvFrom.Value = DateTime.Today.AddDays(-30);
            dtGrvTo.Value = DateTime.Today;
            ConfigureDatePicker(dtGrvFrom);
            ConfigureDatePicker(dtGrvTo);
            bar.Controls.Add(dtGrvFrom);
            bar.Controls.Add(new Label { Text = "To", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
            bar.Controls.Add(dtGrvTo);
            bar.Controls.Add(new Label { Text = "Store", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
            cboGrvStore.Width = 160;
            bar.Controls.Add(cboGrvStore);
            bar.Controls.Add(new Label { Text = "Supplier", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
            cboGrvSupplier.Width = 180;
            bar.Controls.Add(cboGrvSupplier);
            Button btnApply = new Button { Text = "Load", Width = 80, Margin = new Padding(12, 4, 0, 0) };
            btnApply.Click += (s, e) => LoadGrvHistory();
            bar.Controls.Add(btnApply);
            btnGrvPreview.Text = "Preview";
            btnGrvPreview.Width = 80;
            btnGrvPreview.Margin = new Padding(8, 4, 0, 0);
            btnGrvPreview.Click += (s, e) => ShowGrvPreview();
            bar.Controls.Add(btnGrvPreview);

            page.Controls.Add(lvGrv);
            page.Controls.Add(bar);

            // Supplier names are loaded here rather than in LoadStoreFilters, so a supplier query
            // failure is swallowed separately from the store one.
            LoadSupplierFilter();
            return page;
        }

        /// <summary>
        /// Builds the daily sales summary. Each row is one day, and a double-click opens that day's
        /// receipts.
        /// </summary>
        private TabPage BuildSalesTab()
        {
            TabPage page = new TabPage("Sales Summary");

            lvSales.Dock = DockStyle.Fill;
            lvSales.View = View.Details;
            lvSales.FullRowSelect = true;
            lvSales.GridLines = true;
            lvSales.Columns.Add("Date", 150);
            lvSales.Columns.Add("Gross Sales", 100);
            lvSales.Columns.Add("Returns / Refunds", 120);
            lvSales.Columns.Add("Net Sales", 100);
            lvSales.Columns.Add("Cash", 100);
            lvSales.Columns.Add("Card", 100);
            lvSales.Columns.Add("Lay-By", 100);
            // ShowSalesDayReceipts uses the clicked row's date as both ends of the range.
            lvSales.DoubleClick += (s, e) => ShowSalesDayReceipts();

            FlowLayoutPanel bar = CreateFilterBar();
            bar.Controls.Add(new Label { Text = "From", AutoSize = true, Margin = new Padding(0, 8, 4, 0) });
            dtSalesFrom.Value = DateTime.Today.AddDays(-7);
            dtSalesTo.Value = DateTime.Today;
            ConfigureDatePicker(dtSalesFrom);
            ConfigureDatePicker(dtSalesTo);
            bar.Controls.Add(dtSalesFrom);
            bar.Controls.Add(new Label { Text = "To", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
            bar.Controls.Add(dtSalesTo);
            bar.Controls.Add(new Label { Text = "Store", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
            cboSalesStore.Width = 160;
            bar.Controls.Add(cboSalesStore);
            Button btnApply = new Button { Text = "Load", Width = 80, Margin = new Padding(12, 4, 0, 0) };
            btnApply.Click += (s, e) => LoadSalesSummary();
            bar.Controls.Add(btnApply);
            btnSalesExport.Text = "Export CSV";
            btnSalesExport.Width = 90;
            btnSalesExport.Margin = new Padding(8, 4, 0, 0);
            btnSalesExport.Click += (s, e) => ExportListViewToCsv(lvSales, "sales_summary.csv");
            bar.Controls.Add(btnSalesExport);

            page.Controls.Add(lvSales);
            page.Controls.Add(bar);
            return page;
        }

        /// <summary>
        /// Layout from top to bottom: a filter-and-action bar, a two-line header with the summary
        /// and totals labels, then a split with the period list on the left and detail tabs on the
        /// right. The action buttons all work on the period selected in the left list.
        /// </summary>
        private TabPage BuildVatTab()
        {
            TabPage page = new TabPage("VAT Reporting");

            FlowLayoutPanel bar = CreateFilterBar();
            bar.Controls.Add(new Label { Text = "From", AutoSize = true, Margin = new Padding(0, 8, 4, 0) });
            // Defaults to the first day of the current month through today, so Generate covers the
            // month to date unless the user changes it.
            dtVatFrom.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            dtVatTo.Value = DateTime.Today;
            ConfigureDatePicker(dtVatFrom);
            ConfigureDatePicker(dtVatTo);
            bar.Controls.Add(dtVatFrom);
            bar.Controls.Add(new Label { Text = "To", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
            bar.Controls.Add(dtVatTo);
            bar.Controls.Add(new Label { Text = "Store", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
            cboVatStore.Width = 180;
            bar.Controls.Add(cboVatStore);
            btnVatRefresh.Text = "Refresh";
            btnVatRefresh.Width = 80;
            btnVatRefresh.Margin = new Padding(12, 4, 0, 0);
            btnVatRefresh.Click += (s, e) => LoadVatPeriods();
            bar.Controls.Add(btnVatRefresh);
            btnVatGenerate.Text = "Generate";
            btnVatGenerate.Width = 90;
            btnVatGenerate.Margin = new Padding(8, 4, 0, 0);
            btnVatGenerate.Click += (s, e) => GenerateVatPeriod();
            bar.Controls.Add(btnVatGenerate);
            btnVatLock.Text = "Lock";
            btnVatLock.Width = 70;
            btnVatLock.Margin = new Padding(8, 4, 0, 0);
            btnVatLock.Click += (s, e) => LockSelectedVatPeriod();
            bar.Controls.Add(btnVatLock);
            btnVatSubmit.Text = "Submit";
            btnVatSubmit.Width = 80;
            btnVatSubmit.Margin = new Padding(8, 4, 0, 0);
            btnVatSubmit.Click += (s, e) => SubmitSelectedVatPeriod();
            bar.Controls.Add(btnVatSubmit);
            btnVatVoid.Text = "Void";
            btnVatVoid.Width = 70;
            btnVatVoid.Margin = new Padding(8, 4, 0, 0);
            btnVatVoid.Click += (s, e) => VoidSelectedVatPeriod();
            bar.Controls.Add(btnVatVoid);
            btnVatReopen.Text = "Reopen";
            btnVatReopen.Width = 85;
            btnVatReopen.Margin = new Padding(8, 4, 0, 0);
            btnVatReopen.Click += (s, e) => ReopenSelectedVatPeriod();
            bar.Controls.Add(btnVatReopen);
            btnVatPreview.Text = "Preview";
            btnVatPreview.Width = 80;
            btnVatPreview.Margin = new Padding(8, 4, 0, 0);
            btnVatPreview.Click += (s, e) => PreviewSelectedVatPeriod();
            bar.Controls.Add(btnVatPreview);
            btnVatReturnPreview.Text = "Return View";
            btnVatReturnPreview.Width = 95;
            btnVatReturnPreview.Margin = new Padding(8, 4, 0, 0);
            btnVatReturnPreview.Click += (s, e) => PreviewVatReturnSummary();
            bar.Controls.Add(btnVatReturnPreview);

            // One column and two rows. Each row holds a label docked to fill it, so long text is
            // cut with an ellipsis instead of pushing the rest of the layout down.
            TableLayoutPanel head = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(10, 4, 10, 4),
                Margin = new Padding(0)
            };
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Both rows are fixed at 22 pixels, so the header height does not change with label
            // text.
            head.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
            head.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
            lblVatSummary.AutoSize = false;
            lblVatSummary.Dock = DockStyle.Fill;
            lblVatSummary.AutoEllipsis = true;
            lblVatSummary.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            lblVatSummary.Margin = new Padding(0);
            lblVatTotals.AutoSize = false;
            lblVatTotals.Dock = DockStyle.Fill;
            lblVatTotals.AutoEllipsis = true;
            lblVatTotals.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            lblVatTotals.Margin = new Padding(0);
            lblVatTotals.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            head.Controls.Add(lblVatSummary, 0, 0);
            head.Controls.Add(lblVatTotals, 0, 1);

            lvVatPeriods.Dock = DockStyle.Fill;
            lvVatPeriods.View = View.Details;
            lvVatPeriods.FullRowSelect = true;
            lvVatPeriods.GridLines = true;
            // Keeps the selected period highlighted while focus is on the action buttons, since
            // every action works on that selection.
            lvVatPeriods.HideSelection = false;
            lvVatPeriods.Columns.Add("Period", 140);
            lvVatPeriods.Columns.Add("Range", 190);
            lvVatPeriods.Columns.Add("Status", 100);
            lvVatPeriods.Columns.Add("Generated", 140);
            lvVatPeriods.Columns.Add("Locked", 140);
            lvVatPeriods.Columns.Add("Submitted", 140);
            lvVatPeriods.Columns.Add("Hash", 180);
            // Any change of selection, including its clearing when the list reloads, rebuilds the
            // detail lists and the button states.
            lvVatPeriods.SelectedIndexChanged += (s, e) => LoadSelectedVatPeriodDetails();

            lvVatPurchases.Dock = DockStyle.Fill;
            lvVatPurchases.View = View.Details;
            lvVatPurchases.FullRowSelect = true;
            lvVatPurchases.GridLines = true;
            lvVatPurchases.Columns.Add("Supplier", 220);
            lvVatPurchases.Columns.Add("VAT %", 70);
            lvVatPurchases.Columns.Add("Taxable Ex VAT", 110);
            lvVatPurchases.Columns.Add("Input VAT", 100);
            lvVatPurchases.Columns.Add("Total Inc VAT", 110);
            lvVatPurchases.Columns.Add("Zero Rated", 100);
            lvVatPurchases.Columns.Add("Non Taxable", 100);
            lvVatPurchases.Columns.Add("Docs", 60);

            lvVatSales.Dock = DockStyle.Fill;
            lvVatSales.View = View.Details;
            lvVatSales.FullRowSelect = true;
            lvVatSales.GridLines = true;
            lvVatSales.Columns.Add("Tax Bucket", 220);
            lvVatSales.Columns.Add("VAT %", 70);
            lvVatSales.Columns.Add("Taxable Ex VAT", 110);
            lvVatSales.Columns.Add("Output VAT", 100);
            lvVatSales.Columns.Add("Total Inc VAT", 110);
            lvVatSales.Columns.Add("Zero Rated", 100);
            lvVatSales.Columns.Add("Non Taxable", 100);
            lvVatSales.Columns.Add("Sales", 60);

            lvVatRuns.Dock = DockStyle.Fill;
            lvVatRuns.View = View.Details;
            lvVatRuns.FullRowSelect = true;
            lvVatRuns.GridLines = true;
            lvVatRuns.Columns.Add("Run #", 60);
            lvVatRuns.Columns.Add("Type", 90);
            lvVatRuns.Columns.Add("Status", 80);
            lvVatRuns.Columns.Add("Date", 140);
            lvVatRuns.Columns.Add("Message", 320);

            lvVatReturnSummary.Dock = DockStyle.Fill;
            lvVatReturnSummary.View = View.Details;
            lvVatReturnSummary.FullRowSelect = true;
            lvVatReturnSummary.GridLines = true;
            lvVatReturnSummary.Columns.Add("Field", 260);
            lvVatReturnSummary.Columns.Add("Value", 180);

            // Each detail list gets its own page with its own export button.
            TabControl details = new TabControl { Dock = DockStyle.Fill };
            btnVatExportPurchases.Text = "Export CSV";
            btnVatExportPurchases.Width = 90;
            btnVatExportPurchases.Click += (s, e) => ExportListViewToCsv(lvVatPurchases, "vat_purchases.csv");
            btnVatExportSales.Text = "Export CSV";
            btnVatExportSales.Width = 90;
            btnVatExportSales.Click += (s, e) => ExportListViewToCsv(lvVatSales, "vat_sales.csv");
            btnVatExportRuns.Text = "Export CSV";
            btnVatExportRuns.Width = 90;
            btnVatExportRuns.Click += (s, e) => ExportListViewToCsv(lvVatRuns, "vat_run_history.csv");
            // The return export writes a formatted text report built from fresh database reads,
            // not a CSV of the list shown beside it.
            btnVatExportReturn.Text = "Export Return";
            btnVatExportReturn.Width = 100;
            btnVatExportReturn.Click += (s, e) => ExportVatReturnSummary();
            details.TabPages.Add(BuildVatListPage("Purchases", lvVatPurchases, btnVatExportPurchases));
            details.TabPages.Add(BuildVatListPage("Sales", lvVatSales, btnVatExportSales));
            details.TabPages.Add(BuildVatListPage("Run History", lvVatRuns, btnVatExportRuns));
            details.TabPages.Add(BuildVatListPage("Return Summary", lvVatReturnSummary, btnVatExportReturn));

            // FixedPanel.Panel1 keeps the period list's width steady while the window resizes.
            // ApplyVatSplitLayout then sets that width from the split's size.
            SplitContainer split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                FixedPanel = FixedPanel.Panel1
            };
            split.Panel1.Controls.Add(lvVatPeriods);
            split.Panel2.Controls.Add(details);
            // A size change moves the splitter; moving the splitter or resizing the detail pane
            // reruns the column widths, so both panes stay fitted.
            split.SizeChanged += (s, e) => ApplyVatSplitLayout(split);
            split.SplitterMoved += (s, e) => ApplyResponsiveLayout();
            details.SizeChanged += (s, e) => ApplyResponsiveLayout();

            // Added in reverse of their top-to-bottom order so that docking places the bar first,
            // then the header, and lets the split fill the rest.
            page.Controls.Add(split);
            page.Controls.Add(head);
            page.Controls.Add(bar);
            return page;
        }

        /// <summary>
        /// Wraps one detail list in a tab page. A non-null action gets a 42-pixel, non-wrapping
        /// toolbar docked above the list; with none, the list fills the page.
        /// </summary>
        private TabPage BuildVatListPage(string title, Control content, Control toolbarAction = null)
        {
            TabPage page = new TabPage(title);
            if (toolbarAction == null)
            {
                page.Controls.Add(content);
                return page;
            }

            FlowLayoutPanel toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 42,
                Padding = new Padding(8, 6, 8, 4),
                WrapContents = false
            };
            toolbar.Controls.Add(toolbarAction);

            // The content is added before the toolbar for the same docking reason as in the report
            // tabs.
            page.Controls.Add(content);
            page.Controls.Add(toolbar);
            return page;
        }

        /// <summary>
        /// Clears the list, then rebuilds it from every stock row. Any exception, including one
        /// from opening the connection, ends in a message box, and the list keeps whatever rows
        /// were added before the failure.
        /// </summary>
        private void LoadStockOnHand()
        {
            lvStock.Items.Clear();
            decimal totalValue = 0m;
            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    List<StockOnHandRow> rows = DbHelper.GetStockOnHand(conn);
                    foreach (StockOnHandRow row in rows)
                    {
                        ListViewItem item = new ListViewItem(row.Sku);
                        item.SubItems.Add(row.Name);
                        // Untracked items (TrackStock other than 1) show N/A for quantity and
                        // value, but their cost price still shows.
                        item.SubItems.Add(row.TrackStock == 1 ? row.OnHand.ToString("0.00") : "N/A");
                        item.SubItems.Add(row.Unit);
                        item.SubItems.Add(row.CostPrice.ToString("0.00"));
                        item.SubItems.Add(row.TrackStock == 1 ? row.Value.ToString("0.00") : "N/A");
                        lvStock.Items.Add(item);
                        if (row.TrackStock == 1)
                        {
                            // Only tracked items count toward the total. For example, tracked
                            // values of 10.00 and 5.50 plus one untracked item give "Total Value:
                            // 15.50".
                            totalValue += row.Value;
                        }
                    }
                }
                lblStockTotal.Text = string.Format("Total Value: {0:0.00}", totalValue);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Stock On Hand");
            }
        }

        /// <summary>
        /// Reloads movements for the picker range. The row object goes into each item's Tag for the
        /// item-history drill-down.
        /// </summary>
        private void LoadMovements()
        {
            lvMoves.Items.Clear();
            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    List<StockMovementRow> rows = DbHelper.GetStockMovements(conn, dtMoveFrom.Value.Date, dtMoveTo.Value.Date);
                    foreach (StockMovementRow row in rows)
                    {
                        ListViewItem item = new ListViewItem(row.Date.ToString("yyyy-MM-dd HH:mm"));
                        item.SubItems.Add(row.Sku);
                        item.SubItems.Add(row.Name);
                        item.SubItems.Add(row.Qty.ToString("0.00"));
                        item.SubItems.Add(row.Reason);
                        item.Tag = row;
                        lvMoves.Items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Stock Movements");
            }
        }

        /// <summary>
        /// Reloads GRVs for the date range, supplier text and store. It stores each row in Tag for
        /// both the preview and the line drill-down.
        /// </summary>
        private void LoadGrvHistory()
        {
            lvGrv.Items.Clear();
            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    // The text is passed as is, so choosing the "All" entry sends the literal
                    // string "All" to the query.
                    string supplier = cboGrvSupplier.SelectedItem == null ? "" : cboGrvSupplier.SelectedItem.ToString();
                    // A null store id stands for the all-stores entry or for an empty combo.
                    long? storeId = GetSelectedStoreId(cboGrvStore);
                    List<GrvHistoryRow> rows = DbHelper.GetGrvHistory(conn, dtGrvFrom.Value.Date, dtGrvTo.Value.Date, supplier, storeId);
                    foreach (GrvHistoryRow row in rows)
                    {
                        // A blank store code displays as a dash so the first column is never
                        // empty.
                        ListViewItem item = new ListViewItem(string.IsNullOrWhiteSpace(row.StoreCode) ? "-" : row.StoreCode);
                        item.SubItems.Add(row.GrvNo);
                        item.SubItems.Add(row.Date.ToString("yyyy-MM-dd HH:mm"));
                        item.SubItems.Add(row.Supplier);
                        item.SubItems.Add(row.Invoice);
                        item.SubItems.Add(row.Total.ToString("0.00"));
                        item.Tag = row;
                        lvGrv.Items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "GRV History");
            }
        }

        /// <summary>
        /// Rebuilds the supplier list from active suppliers only. Any failure is swallowed. If the
        /// query fails after "All" has been added, the combo keeps that single entry with nothing
        /// selected, and LoadGrvHistory then sends an empty supplier string.
        /// </summary>
        private void LoadSupplierFilter()
        {
            try
            {
                cboGrvSupplier.Items.Clear();
                cboGrvSupplier.Items.Add("All");
                using (MySqlConnection conn = DbHelper.Open())
                {
                    List<SupplierItem> suppliers = DbHelper.GetSuppliers(conn);
                    foreach (SupplierItem supplier in suppliers)
                    {
                        // Suppliers whose Active flag is not 1 never appear, so their GRVs cannot
                        // be picked out by name here.
                        if (supplier.Active == 1)
                        {
                            cboGrvSupplier.Items.Add(supplier.Name);
                        }
                    }
                }
                // Selecting index 0 makes "All" the starting filter. This line runs only when the
                // query succeeded.
                cboGrvSupplier.SelectedIndex = 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the stored text of the selected GRV in a modal preview. It does nothing when no
        /// row is selected or the Tag is not a GRV row.
        /// </summary>
        private void ShowGrvPreview()
        {
            if (lvGrv.SelectedItems.Count == 0)
            {
                return;
            }

            GrvHistoryRow row = lvGrv.SelectedItems[0].Tag as GrvHistoryRow;
            if (row == null)
            {
                return;
            }

            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    string text;
                    // TryGetGrvText returning false is reported as "not found", while a thrown
                    // error goes to the catch block with its own message.
                    if (DbHelper.TryGetGrvText(conn, row.GrvNo, out text))
                    {
                        using (FrmTextPreview preview = new FrmTextPreview("GRV Preview", text))
                        {
                            preview.ShowDialog(this);
                        }
                    }
                    else
                    {
                        MessageBox.Show("GRV not found.", "GRV History");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Preview failed. " + ex.Message, "GRV History");
            }
        }

        /// <summary>
        /// Opens the line dialog for the selected GRV number. This drill-down has no try block
        /// around it.
        /// </summary>
        private void ShowGrvLines()
        {
            if (lvGrv.SelectedItems.Count == 0)
            {
                return;
            }

            GrvHistoryRow row = lvGrv.SelectedItems[0].Tag as GrvHistoryRow;
            if (row == null)
            {
                return;
            }

            using (FrmGrvLines dialog = new FrmGrvLines(row.GrvNo))
            {
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Opens receipts for the single day of the clicked summary row.
        /// </summary>
        private void ShowSalesDayReceipts()
        {
            if (lvSales.SelectedItems.Count == 0)
            {
                return;
            }

            SalesSummaryRow row = lvSales.SelectedItems[0].Tag as SalesSummaryRow;
            if (row == null)
            {
                return;
            }

            // The store comes from the combo as it is at the moment of the double-click, which can
            // differ from the one used when the list was loaded.
            long? storeId = GetSelectedStoreId(cboSalesStore);
            // Stripping the time makes the dialog's from and to the same calendar day.
            DateTime day = row.Date.Date;
            using (FrmSalesReceipts dialog = new FrmSalesReceipts(string.Format("Receipts for {0:yyyy-MM-dd}", day), day, day, storeId))
            {
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Opens the history of the stock item behind the clicked movement, passing its id, SKU and
        /// name.
        /// </summary>
        private void ShowMovementItemHistory()
        {
            if (lvMoves.SelectedItems.Count == 0)
            {
                return;
            }

            StockMovementRow row = lvMoves.SelectedItems[0].Tag as StockMovementRow;
            if (row == null || row.StockItemId <= 0)
            {
                return;
            }

            using (FrmStockItemHistory dialog = new FrmStockItemHistory(row.StockItemId, row.Sku, row.Name))
            {
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Reloads daily totals for the range and store. The "Net Sales" column shows the row's
        /// Total, with refunds shown separately beside gross sales.
        /// </summary>
        private void LoadSalesSummary()
        {
            lvSales.Items.Clear();
            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    long? storeId = GetSelectedStoreId(cboSalesStore);
                    List<SalesSummaryRow> rows = DbHelper.GetSalesSummary(conn, dtSalesFrom.Value.Date, dtSalesTo.Value.Date, storeId);
                    foreach (SalesSummaryRow row in rows)
                    {
                        ListViewItem item = new ListViewItem(row.Date.ToString("yyyy-MM-dd"));
                        item.SubItems.Add(row.GrossSales.ToString("0.00"));
                        item.SubItems.Add(row.Refunds.ToString("0.00"));
                        item.SubItems.Add(row.Total.ToString("0.00"));
                        item.SubItems.Add(row.Cash.ToString("0.00"));
                        item.SubItems.Add(row.Card.ToString("0.00"));
                        item.SubItems.Add(row.LayBy.ToString("0.00"));
                        item.Tag = row;
                        lvSales.Items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Sales Summary");
            }
        }

        /// <summary>
        /// Reloads per-cashier totals. SaleCount is shown as a whole number and the money columns
        /// to two decimals.
        /// </summary>
        private void LoadSalesByCashier()
        {
            lvCashier.Items.Clear();
            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    long? storeId = GetSelectedStoreId(cboCashierStore);
                    List<SalesByCashierRow> rows = DbHelper.GetSalesByCashier(conn, dtCashierFrom.Value.Date, dtCashierTo.Value.Date, storeId);
                    foreach (SalesByCashierRow row in rows)
                    {
                        // Tag keeps the row, so ShowCashierReceipts can read CashierId later
                        // without parsing the display text.
                        ListViewItem item = new ListViewItem(row.Cashier);
                        item.SubItems.Add(row.SaleCount.ToString());
                        item.SubItems.Add(row.GrossSales.ToString("0.00"));
                        item.SubItems.Add(row.Refunds.ToString("0.00"));
                        item.SubItems.Add(row.Total.ToString("0.00"));
                        item.SubItems.Add(row.Cash.ToString("0.00"));
                        item.SubItems.Add(row.Card.ToString("0.00"));
                        item.SubItems.Add(row.LayBy.ToString("0.00"));
                        item.Tag = row;
                        lvCashier.Items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Sales by Cashier");
            }
        }

        /// <summary>
        /// Reloads per-till totals in the same shape as the cashier report.
        /// </summary>
        private void LoadSalesByTerminal()
        {
            lvTerminal.Items.Clear();
            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    long? storeId = GetSelectedStoreId(cboTerminalStore);
                    List<SalesByTerminalRow> rows = DbHelper.GetSalesByTerminal(conn, dtTerminalFrom.Value.Date, dtTerminalTo.Value.Date, storeId);
                    foreach (SalesByTerminalRow row in rows)
                    {
                        ListViewItem item = new ListViewItem(row.Terminal);
                        item.SubItems.Add(row.SaleCount.ToString());
                        item.SubItems.Add(row.GrossSales.ToString("0.00"));
                        item.SubItems.Add(row.Refunds.ToString("0.00"));
                        item.SubItems.Add(row.Total.ToString("0.00"));
                        item.SubItems.Add(row.Cash.ToString("0.00"));
                        item.SubItems.Add(row.Card.ToString("0.00"));
                        item.SubItems.Add(row.LayBy.ToString("0.00"));
                        item.Tag = row;
                        lvTerminal.Items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Sales by Till");
            }
        }

        /// <summary>
        /// Fills every store filter from one query. Failures are swallowed, which leaves the combos
        /// empty; GetSelectedStoreId then returns null, so report queries run without a store
        /// filter and the VAT tab asks for a store.
        /// </summary>
        private void LoadStoreFilters()
        {
            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    List<StoreItem> stores = DbHelper.GetStores(conn);
                    // The same StoreItem instances are added to each combo, while each combo keeps
                    // its own items collection and its own selection.
                    FillStoreCombo(cboSalesStore, stores);
                    FillStoreCombo(cboCashierStore, stores);
                    FillStoreCombo(cboTerminalStore, stores);
                    FillStoreCombo(cboGrvStore, stores);
                    FillStoreCombo(cboVatStore, stores);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Puts an "All Stores" entry with Id 0 first and selects it, so every filter starts
        /// unscoped. Items display through their DisplayName member.
        /// </summary>
        private void FillStoreCombo(ComboBox combo, List<StoreItem> stores)
        {
            combo.DisplayMember = "DisplayName";
            combo.Items.Clear();
            combo.Items.Add(new StoreItem { Id = 0, Code = "ALL", Name = "All Stores" });
            foreach (StoreItem store in stores)
            {
                combo.Items.Add(store);
            }
            combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns null for no selection, for a non-StoreItem, or for any Id of zero or below. That
        /// maps the synthetic first entry to "no store filter".
        /// </summary>
        private long? GetSelectedStoreId(ComboBox combo)
        {
            StoreItem store = combo.SelectedItem as StoreItem;
            return store != null && store.Id > 0 ? store.Id : (long?)null;
        }

        /// <summary>
        /// Opens receipts for the clicked cashier over this tab's current date range and store.
        /// </summary>
        private void ShowCashierReceipts()
        {
            if (lvCashier.SelectedItems.Count == 0)
            {
                return;
            }

            SalesByCashierRow row = lvCashier.SelectedItems[0].Tag as SalesByCashierRow;
            if (row == null)
            {
                return;
            }

            long? storeId = GetSelectedStoreId(cboCashierStore);
            using (FrmSalesReceipts dialog = new FrmSalesReceipts("Receipts by Cashier", dtCashierFrom.Value.Date, dtCashierTo.Value.Date, storeId, row.CashierId))
            {
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// The null argument leaves the cashier filter unset so that only the till filter applies.
        /// </summary>
        private void ShowTerminalReceipts()
        {
            if (lvTerminal.SelectedItems.Count == 0)
            {
                return;
            }

            SalesByTerminalRow row = lvTerminal.SelectedItems[0].Tag as SalesByTerminalRow;
            if (row == null)
            {
                return;
            }

            long? storeId = GetSelectedStoreId(cboTerminalStore);
            using (FrmSalesReceipts dialog = new FrmSalesReceipts("Receipts by Till", dtTerminalFrom.Value.Date, dtTerminalTo.Value.Date, storeId, null, row.TerminalId))
            {
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Writes the list's visible text as CSV: one header line of column titles, then one line
        /// per item. An empty list, or a cancelled save dialog, writes nothing.
        /// </summary>
        private void ExportListViewToCsv(ListView listView, string defaultFileName)
        {
            if (listView.Items.Count == 0)
            {
                MessageBox.Show("Nothing to export.", "Export");
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "CSV Files (*.csv)|*.csv";
                dialog.FileName = defaultFileName;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                StringBuilder csv = new StringBuilder();
                for (int i = 0; i < listView.Columns.Count; i++)
                {
                    if (i > 0)
                    {
                        csv.Append(",");
                    }
                    csv.Append(EscapeCsv(listView.Columns[i].Text));
                }
                csv.AppendLine();

                foreach (ListViewItem item in listView.Items)
                {
                    csv.Append(EscapeCsv(item.Text));
                    // Starts at 1 because SubItems[0] is the item's own Text, which is already
                    // written.
                    for (int i = 1; i < listView.Columns.Count; i++)
                    {
                        csv.Append(",");
                        csv.Append(EscapeCsv(item.SubItems[i].Text));
                    }
                    csv.AppendLine();
                }

                // Writes with the UTF-8 encoding object, which puts a byte-order mark at the
                // start, and replaces any existing file at that path.
                try
                {
                    System.IO.File.WriteAllText(dialog.FileName, csv.ToString(), Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Export failed. " + ex.Message, "Export");
                }
            }
        }

        /// <summary>
        /// Doubles every quote and wraps the value in quotes only when it holds a comma, a quote or
        /// a line feed. For example, He said "hi", ok becomes "He said ""hi"", ok", while plain
        /// text passes through unchanged. Null becomes an empty field.
        /// </summary>
        private string EscapeCsv(string input)
        {
            if (input == null)
            {
                return "";
            }

            bool requiresQuotes = input.Contains(",") || input.Contains("\"") || input.Contains("\n");
            string escaped = input.Replace("\"", "\"\"");
            return requiresQuotes ? "\"" + escaped + "\"" : escaped;
        }

        /// <summary>
        /// Clears the period and detail lists and both labels, then lists the chosen store's
        /// periods. The early return for no store leaves everything empty with a prompt in the
        /// summary label.
        /// </summary>
        private void LoadVatPeriods()
        {
            lvVatPeriods.Items.Clear();
            lvVatPurchases.Items.Clear();
            lvVatSales.Items.Clear();
            lvVatRuns.Items.Clear();
            lblVatSummary.Text = "";
            lblVatTotals.Text = "";

            long? storeId = GetSelectedStoreId(cboVatStore);
            if (!storeId.HasValue)
            {
                lblVatSummary.Text = "Select a store for VAT reporting.";
                return;
            }

            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    List<VatPeriodItem> periods = DbHelper.GetVatPeriods(conn, storeId.Value);
                    foreach (VatPeriodItem period in periods)
                    {
                        ListViewItem item = new ListViewItem(period.PeriodCode);
                        // The Range column shows the period's stored dates, which can differ from
                        // the pickers.
                        item.SubItems.Add(string.Format("{0:yyyy-MM-dd} to {1:yyyy-MM-dd}", period.DateFrom, period.DateTo));
                        item.SubItems.Add(period.Status);
                        item.SubItems.Add(period.GeneratedAt.HasValue ? period.GeneratedAt.Value.ToString("yyyy-MM-dd HH:mm") : "");
                        item.SubItems.Add(period.LockedAt.HasValue ? period.LockedAt.Value.ToString("yyyy-MM-dd HH:mm") : "");
                        item.SubItems.Add(period.SubmittedAt.HasValue ? period.SubmittedAt.Value.ToString("yyyy-MM-dd HH:mm") : "");
                        // Only the first 16 characters of the source hash are shown. A hash
                        // shorter than 16 shows in full, and an empty or blank one shows nothing.
                        item.SubItems.Add(string.IsNullOrWhiteSpace(period.SourceHash) ? "" : period.SourceHash.Substring(0, Math.Min(16, period.SourceHash.Length)));
                        item.Tag = period;
                        lvVatPeriods.Items.Add(item);
                    }
                    // The label shows the store's numeric id, not its code or name.
                    lblVatSummary.Text = string.Format("Store {0}: {1} VAT period(s).", storeId.Value, periods.Count);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("VAT load failed. " + ex.Message, "VAT Reporting");
            }
        }

        /// <summary>
        /// Creates or fetches the period for the picked store and range, then generates its
        /// snapshots. After that the list is reloaded and the period reselected, so its details
        /// show at once.
        /// </summary>
        private void GenerateVatPeriod()
        {
            long? storeId = GetSelectedStoreId(cboVatStore);
            if (!storeId.HasValue)
            {
                MessageBox.Show("Select a store first.", "VAT Reporting");
                return;
            }

            DateTime dateFrom = dtVatFrom.Value.Date;
            DateTime dateTo = dtVatTo.Value.Date;
            // A range of a single day is allowed; only an end date earlier than the start date is
            // refused.
            if (dateTo < dateFrom)
            {
                MessageBox.Show("The VAT period end date cannot be before the start date.", "VAT Reporting");
                return;
            }

            // The code is built only from the two dates, so generating the same range again gives
            // the same code. SelectVatPeriodByCode relies on that to find the row after the
            // reload.
            string periodCode = BuildVatPeriodCode(dateFrom, dateTo);
            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    // A user id of zero or below is sent as null. The returned period's Id then
                    // keys the snapshot generation on the next line, on the same connection.
                    VatPeriodItem period = DbHelper.GetOrCreateVatPeriod(conn, storeId.Value, dateFrom, dateTo, periodCode, BackOfficeSession.UserId > 0 ? BackOfficeSession.UserId : (long?)null);
                    DbHelper.GenerateVatSnapshots(conn, period.Id, storeId.Value, dateFrom, dateTo, BackOfficeSession.UserId > 0 ? BackOfficeSession.UserId : (long?)null);
                }
                // Reloading empties the list, so the selection has to be restored by code
                // afterwards.
                LoadVatPeriods();
                SelectVatPeriodByCode(periodCode);
            }
            catch (Exception ex)
            {
                MessageBox.Show("VAT generation failed. " + ex.Message, "VAT Reporting");
            }
        }

        /// <summary>
        /// Rebuilds the purchase, sales, run and return lists for the selected period and totals
        /// them as it goes. With no period it clears everything and disables the period buttons.
        /// </summary>
        private void LoadSelectedVatPeriodDetails()
        {
            lvVatPurchases.Items.Clear();
            lvVatSales.Items.Clear();
            lvVatRuns.Items.Clear();
            lvVatReturnSummary.Items.Clear();
            lblVatTotals.Text = "";

            VatPeriodItem period = GetSelectedVatPeriod();
            if (period == null)
            {
                UpdateVatActionState(null);
                return;
            }

            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    decimal purchaseTaxable = 0m;
                    decimal purchaseVat = 0m;
                    decimal purchaseTotal = 0m;
                    List<VatPurchaseSummaryRow> purchaseSummary = DbHelper.GetVatPurchaseSummary(conn, period.Id);
                    foreach (VatPurchaseSummaryRow row in purchaseSummary)
                    {
                        ListViewItem item = new ListViewItem(string.IsNullOrWhiteSpace(row.SupplierName) ? "(No Supplier)" : row.SupplierName);
                        // Rates are stored as fractions and shown as percentages, so 0.15 displays
                        // as "15" and 0.125 as "12.5".
                        item.SubItems.Add((row.VatRate * 100m).ToString("0.##"));
                        item.SubItems.Add(row.TaxableExVat.ToString("0.00"));
                        item.SubItems.Add(row.InputVat.ToString("0.00"));
                        item.SubItems.Add(row.TotalIncVat.ToString("0.00"));
                        item.SubItems.Add(row.ZeroRatedExVat.ToString("0.00"));
                        item.SubItems.Add(row.NonTaxableExVat.ToString("0.00"));
                        item.SubItems.Add(row.DocumentCount.ToString());
                        lvVatPurchases.Items.Add(item);
                        purchaseTaxable += row.TaxableExVat;
                        purchaseVat += row.InputVat;
                        purchaseTotal += row.TotalIncVat;
                    }

                    decimal salesTaxable = 0m;
                    decimal salesVat = 0m;
                    decimal salesTotal = 0m;
                    List<VatSalesSummaryRow> salesSummary = DbHelper.GetVatSalesSummary(conn, period.Id);
                    foreach (VatSalesSummaryRow row in salesSummary)
                    {
                        ListViewItem item = new ListViewItem(string.IsNullOrWhiteSpace(row.TaxRateName) ? "(No Tax Bucket)" : row.TaxRateName);
                        item.SubItems.Add((row.VatRate * 100m).ToString("0.##"));
                        item.SubItems.Add(row.TaxableExVat.ToString("0.00"));
                        item.SubItems.Add(row.OutputVat.ToString("0.00"));
                        item.SubItems.Add(row.TotalIncVat.ToString("0.00"));
                        item.SubItems.Add(row.ZeroRatedExVat.ToString("0.00"));
                        item.SubItems.Add(row.NonTaxableExVat.ToString("0.00"));
                        item.SubItems.Add(row.SaleCount.ToString());
                        lvVatSales.Items.Add(item);
                        salesTaxable += row.TaxableExVat;
                        salesVat += row.OutputVat;
                        salesTotal += row.TotalIncVat;
                    }

                    foreach (VatReportRunItem run in DbHelper.GetVatReportRuns(conn, period.Id))
                    {
                        ListViewItem item = new ListViewItem(run.RunNo.ToString());
                        item.SubItems.Add(run.RunType);
                        item.SubItems.Add(run.Status);
                        item.SubItems.Add(run.CreatedAt.ToString("yyyy-MM-dd HH:mm"));
                        item.SubItems.Add(run.Message ?? "");
                        lvVatRuns.Items.Add(item);
                    }

                    // Gets the totals already summed above, plus the run count taken from the list
                    // that was just filled.
                    PopulateVatReturnSummary(period, purchaseTaxable, purchaseVat, purchaseTotal, salesTaxable, salesVat, salesTotal, purchaseSummary, salesSummary, lvVatRuns.Items.Count);

                    // The net figure is output VAT minus input VAT. For example, 1500.00 output
                    // and 400.00 input give "Net VAT: 1100.00"; a negative result means input
                    // exceeds output.
                    lblVatTotals.Text = string.Format(
                        "Purchases Ex VAT: {0:0.00} | Input VAT: {1:0.00} | ",
                        purchaseTaxable,
                        purchaseVat) +
                        string.Format(
                        "Sales Ex VAT: {0:0.00} | Output VAT: {1:0.00} | ",
                        salesTaxable,
                        salesVat) +
                        string.Format(
                        "Net VAT: {0:0.00}",
                        salesVat - purchaseVat);
                }
                // Runs after the lists are filled, because the export buttons depend on their item
                // counts. If loading throws, the buttons keep their previous state.
                UpdateVatActionState(period);
            }
            catch (Exception ex)
            {
                MessageBox.Show("VAT detail load failed. " + ex.Message, "VAT Reporting");
            }
        }

        /// <summary>
        /// Locks a period whose status is "generated". The reason is asked for before the status
        /// check, so a refused lock has already prompted for one.
        /// </summary>
        private void LockSelectedVatPeriod()
        {
            VatPeriodItem period = GetSelectedVatPeriod();
            if (period == null)
            {
                MessageBox.Show("Select a VAT period first.", "VAT Reporting");
                return;
            }

            string reason = PromptRequiredVatActionReason("Enter the reason for locking this VAT period.", "Lock VAT Period");
            if (reason == null)
            {
                return;
            }

            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    // The status comes from the period object loaded at the last refresh, compared
                    // without regard to case.
                    if (!string.Equals(period.Status, "generated", StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show("Only generated VAT periods can be locked.", "VAT Reporting");
                        return;
                    }

                    DbHelper.LockVatPeriod(conn, period.Id, BackOfficeSession.UserId, reason);
                }
                // Reloading shows the new status, and reselecting refreshes the details and the
                // button states.
                LoadVatPeriods();
                SelectVatPeriodByCode(period.PeriodCode);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lock failed. " + ex.Message, "VAT Reporting");
            }
        }

        /// <summary>
        /// Submits a locked period, after prompting for the reason the audit trail requires.
        /// </summary>
        private void SubmitSelectedVatPeriod()
        {
            VatPeriodItem period = GetSelectedVatPeriod();
            if (period == null)
            {
                MessageBox.Show("Select a VAT period first.", "VAT Reporting");
                return;
            }

            string reason = PromptRequiredVatActionReason("Enter the reason for submitting this VAT period.", "Submit VAT Period");
            if (reason == null)
            {
                return;
            }

            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    // Only "locked" passes, so a generated period has to be locked first.
                    if (!string.Equals(period.Status, "locked", StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show("Only locked VAT periods can be submitted.", "VAT Reporting");
                        return;
                    }

                    DbHelper.SubmitVatPeriod(conn, period.Id, BackOfficeSession.UserId, reason);
                }
                LoadVatPeriods();
                SelectVatPeriodByCode(period.PeriodCode);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Submit failed. " + ex.Message, "VAT Reporting");
            }
        }

        /// <summary>
        /// Reopens a locked or submitted period. The status is checked before any prompt, then the
        /// user must confirm and give a reason, in that order.
        /// </summary>
        private void ReopenSelectedVatPeriod()
        {
            VatPeriodItem period = GetSelectedVatPeriod();
            if (period == null)
            {
                MessageBox.Show("Select a VAT period first.", "VAT Reporting");
                return;
            }

            if (!string.Equals(period.Status, "locked", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(period.Status, "submitted", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Only locked or submitted VAT periods can be reopened.", "VAT Reporting");
                return;
            }

            // Choosing No stops here, before the reason prompt appears.
            DialogResult confirm = MessageBox.Show(
                "Reopening this VAT period will allow regeneration and changes again. Continue?",
                "Reopen VAT Period",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            string reason = PromptRequiredVatActionReason("Enter the reason for reopening this VAT period.", "Reopen Reason");
            if (reason == null)
            {
                return;
            }

            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    DbHelper.ReopenVatPeriod(conn, period.Id, BackOfficeSession.UserId, reason);
                }
                LoadVatPeriods();
                SelectVatPeriodByCode(period.PeriodCode);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Reopen failed. " + ex.Message, "VAT Reporting");
            }
        }

        /// <summary>
        /// Voids any period that is neither submitted nor already void, so generated and locked
        /// periods both qualify.
        /// </summary>
        private void VoidSelectedVatPeriod()
        {
            VatPeriodItem period = GetSelectedVatPeriod();
            if (period == null)
            {
                MessageBox.Show("Select a VAT period first.", "VAT Reporting");
                return;
            }

            // A submitted period must go through Reopen first, which makes it locked or submitted
            // no longer before a void is allowed.
            if (string.Equals(period.Status, "submitted", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Submitted VAT periods must be reopened before they can be voided.", "VAT Reporting");
                return;
            }

            if (string.Equals(period.Status, "void", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("This VAT period is already void.", "VAT Reporting");
                return;
            }

            // Confirmation comes before the reason prompt, as in Reopen.
            DialogResult confirm = MessageBox.Show(
                "Voiding this VAT period will mark it unusable for normal reporting. Continue?",
                "Void VAT Period",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            string reason = PromptRequiredVatActionReason("Enter the reason for voiding this VAT period.", "Void VAT Period");
            if (reason == null)
            {
                return;
            }

            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    DbHelper.VoidVatPeriod(conn, period.Id, BackOfficeSession.UserId, reason);
                }
                LoadVatPeriods();
                SelectVatPeriodByCode(period.PeriodCode);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Void failed. " + ex.Message, "VAT Reporting");
            }
        }

        /// <summary>
        /// Returns the trimmed reason, or null when the dialog returned null or only blanks.
        /// Callers treat null as a cancel, after the required-reason message has already been
        /// shown.
        /// </summary>
        private string PromptRequiredVatActionReason(string promptText, string caption)
        {
            string reason = PromptDialog.Show(promptText, caption);
            reason = (reason ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(reason))
            {
                MessageBox.Show("A reason is required for the audit trail.", "VAT Reporting");
                return null;
            }
            return reason;
        }

        /// <summary>
        /// Returns the first selected item's period, or null when nothing is selected or the Tag is
        /// not a period.
        /// </summary>
        private VatPeriodItem GetSelectedVatPeriod()
        {
            if (lvVatPeriods.SelectedItems.Count == 0)
            {
                return null;
            }
            return lvVatPeriods.SelectedItems[0].Tag as VatPeriodItem;
        }

        /// <summary>
        /// Builds a plain-text snapshot from fresh database reads and shows it modally. It logs a
        /// preview run only after the dialog closes, so a failure before that point logs nothing.
        /// </summary>
        private void PreviewSelectedVatPeriod()
        {
            VatPeriodItem period = GetSelectedVatPeriod();
            if (period == null)
            {
                MessageBox.Show("Select a VAT period first.", "VAT Reporting");
                return;
            }

            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    List<VatPurchaseSummaryRow> purchases = DbHelper.GetVatPurchaseSummary(conn, period.Id);
                    List<VatSalesSummaryRow> sales = DbHelper.GetVatSalesSummary(conn, period.Id);
                    List<VatReportRunItem> runs = DbHelper.GetVatReportRuns(conn, period.Id);

                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("PrinoRia VAT Snapshot");
                    sb.AppendLine("Store: " + period.StoreCode + " - " + period.StoreName);
                    sb.AppendLine("Period: " + period.PeriodCode);
                    sb.AppendLine(string.Format("Range: {0:yyyy-MM-dd} to {1:yyyy-MM-dd}", period.DateFrom, period.DateTo));
                    sb.AppendLine("Status: " + period.Status);
                    if (!string.IsNullOrWhiteSpace(period.SourceHash))
                    {
                        sb.AppendLine("Source Hash: " + period.SourceHash);
                    }
                    sb.AppendLine(new string('-', 48));
                    sb.AppendLine("PURCHASE VAT");
                    decimal purchaseTaxable = 0m;
                    decimal purchaseVat = 0m;
                    foreach (VatPurchaseSummaryRow row in purchases)
                    {
                        // Each bucket prints as two lines: a name with its rate as a percentage,
                        // then its ex-VAT, VAT and total amounts.
                        sb.AppendLine(string.Format("{0}  VAT {1:0.##}%", string.IsNullOrWhiteSpace(row.SupplierName) ? "(No Supplier)" : row.SupplierName, row.VatRate * 100m));
                        sb.AppendLine(string.Format("Ex VAT {0:0.00}   VAT {1:0.00}   Total {2:0.00}", row.TaxableExVat, row.InputVat, row.TotalIncVat));
                        purchaseTaxable += row.TaxableExVat;
                        purchaseVat += row.InputVat;
                    }
                    sb.AppendLine(new string('-', 48));
                    sb.AppendLine("SALES VAT");
                    decimal salesTaxable = 0m;
                    decimal salesVat = 0m;
                    foreach (VatSalesSummaryRow row in sales)
                    {
                        sb.AppendLine(string.Format("{0}  VAT {1:0.##}%", string.IsNullOrWhiteSpace(row.TaxRateName) ? "(No Tax Bucket)" : row.TaxRateName, row.VatRate * 100m));
                        sb.AppendLine(string.Format("Ex VAT {0:0.00}   VAT {1:0.00}   Total {2:0.00}", row.TaxableExVat, row.OutputVat, row.TotalIncVat));
                        salesTaxable += row.TaxableExVat;
                        salesVat += row.OutputVat;
                    }
                    sb.AppendLine(new string('-', 48));
                    sb.AppendLine(string.Format("Purchase Ex VAT: {0:0.00}", purchaseTaxable));
                    sb.AppendLine(string.Format("Input VAT: {0:0.00}", purchaseVat));
                    sb.AppendLine(string.Format("Sales Ex VAT: {0:0.00}", salesTaxable));
                    sb.AppendLine(string.Format("Output VAT: {0:0.00}", salesVat));
                    // The same output-minus-input calculation as the totals label, so both agree
                    // for the same snapshot rows.
                    sb.AppendLine(string.Format("Net VAT Due: {0:0.00}", salesVat - purchaseVat));
                    sb.AppendLine(new string('-', 48));
                    // This count excludes the preview run logged below, because the runs were read
                    // before it.
                    sb.AppendLine(string.Format("Run Count: {0}", runs.Count));

                    using (FrmTextPreview preview = new FrmTextPreview("VAT Preview", sb.ToString()))
                    {
                        preview.ShowDialog(this);
                    }

                    // The run is logged on the connection that stayed open while the dialog was
                    // shown. The Run History list is not reloaded here, so the new entry appears
                    // on the next selection or refresh.
                    DbHelper.AddVatReportRun(conn, period.Id, period.StoreId, "preview", "success", "Opened VAT snapshot preview.", period.SourceHash, "{\"type\":\"snapshot_preview\"}", BackOfficeSession.UserId > 0 ? BackOfficeSession.UserId : (long?)null);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Preview failed. " + ex.Message, "VAT Reporting");
            }
        }

        /// <summary>
        /// Shows the formatted return text for the selected period, then logs a preview run with
        /// its own type marker.
        /// </summary>
        private void PreviewVatReturnSummary()
        {
            VatPeriodItem period = GetSelectedVatPeriod();
            if (period == null)
            {
                MessageBox.Show("Select a VAT period first.", "VAT Reporting");
                return;
            }

            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    // The text is built before the dialog opens, so its run count excludes the run
                    // logged after the dialog closes.
                    using (FrmTextPreview preview = new FrmTextPreview("VAT Return Summary", BuildVatReturnSummaryText(conn, period)))
                    {
                        preview.ShowDialog(this);
                    }

                    DbHelper.AddVatReportRun(
                        conn,
                        period.Id,
                        period.StoreId,
                        "preview",
                        "success",
                        "Opened VAT return summary preview.",
                        period.SourceHash,
                        "{\"type\":\"vat_return_preview\"}",
                        BackOfficeSession.UserId > 0 ? BackOfficeSession.UserId : (long?)null);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Return preview failed. " + ex.Message, "VAT Reporting");
            }
        }

        /// <summary>
        /// Saves the return text to a file named after the period code, logs an export run, and
        /// then reloads the details so the new run shows in Run History.
        /// </summary>
        private void ExportVatReturnSummary()
        {
            VatPeriodItem period = GetSelectedVatPeriod();
            if (period == null)
            {
                MessageBox.Show("Select a VAT period first.", "VAT Reporting");
                return;
            }

            try
            {
                // The connection opens before the save dialog appears and stays open while the
                // user picks a file.
                using (MySqlConnection conn = DbHelper.Open())
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Filter = "Text Files (*.txt)|*.txt";
                    dialog.FileName = "vat_return_" + period.PeriodCode + ".txt";
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }

                    // The text is rebuilt from the database after the file is chosen, not copied
                    // from the Return Summary list.
                    string reportText = BuildVatReturnSummaryText(conn, period);
                    // If writing the file fails, control jumps to the catch block, so no export
                    // run is logged.
                    System.IO.File.WriteAllText(dialog.FileName, reportText, Encoding.UTF8);
                    DbHelper.AddVatReportRun(
                        conn,
                        period.Id,
                        period.StoreId,
                        "export",
                        "success",
                        "Exported VAT return summary.",
                        period.SourceHash,
                        "{\"format\":\"txt\",\"type\":\"vat_return_summary\"}",
                        BackOfficeSession.UserId > 0 ? BackOfficeSession.UserId : (long?)null);
                }
                LoadSelectedVatPeriodDetails();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Return export failed. " + ex.Message, "VAT Reporting");
            }
        }

        /// <summary>
        /// Fills the Return Summary list with the period's header fields and totals. The zero-rated
        /// and non-taxable figures are summed here from the bucket lists, because the caller passes
        /// only the taxable, VAT and inclusive totals.
        /// </summary>
        private void PopulateVatReturnSummary(
            VatPeriodItem period,
            decimal purchaseTaxable,
            decimal purchaseVat,
            decimal purchaseTotal,
            decimal salesTaxable,
            decimal salesVat,
            decimal salesTotal,
            List<VatPurchaseSummaryRow> purchases,
            List<VatSalesSummaryRow> sales,
            int runCount)
        {
            lvVatReturnSummary.Items.Clear();

            decimal purchaseZeroRated = 0m;
            decimal purchaseNonTaxable = 0m;
            foreach (VatPurchaseSummaryRow row in purchases)
            {
                purchaseZeroRated += row.ZeroRatedExVat;
                purchaseNonTaxable += row.NonTaxableExVat;
            }

            decimal salesZeroRated = 0m;
            decimal salesNonTaxable = 0m;
            foreach (VatSalesSummaryRow row in sales)
            {
                salesZeroRated += row.ZeroRatedExVat;
                salesNonTaxable += row.NonTaxableExVat;
            }

            AddVatReturnSummaryRow("Store", period.StoreCode + " - " + period.StoreName);
            AddVatReturnSummaryRow("Period Code", period.PeriodCode);
            AddVatReturnSummaryRow("Date Range", string.Format("{0:yyyy-MM-dd} to {1:yyyy-MM-dd}", period.DateFrom, period.DateTo));
            AddVatReturnSummaryRow("Status", period.Status);
            AddVatReturnSummaryRow("Taxable Sales Ex VAT", salesTaxable.ToString("0.00"));
            AddVatReturnSummaryRow("Zero Rated Sales", salesZeroRated.ToString("0.00"));
            AddVatReturnSummaryRow("Non Taxable Sales", salesNonTaxable.ToString("0.00"));
            AddVatReturnSummaryRow("Output VAT", salesVat.ToString("0.00"));
            AddVatReturnSummaryRow("Sales Inc VAT Total", salesTotal.ToString("0.00"));
            AddVatReturnSummaryRow("Taxable Purchases Ex VAT", purchaseTaxable.ToString("0.00"));
            AddVatReturnSummaryRow("Zero Rated Purchases", purchaseZeroRated.ToString("0.00"));
            AddVatReturnSummaryRow("Non Taxable Purchases", purchaseNonTaxable.ToString("0.00"));
            AddVatReturnSummaryRow("Input VAT", purchaseVat.ToString("0.00"));
            AddVatReturnSummaryRow("Purchases Inc VAT Total", purchaseTotal.ToString("0.00"));
            // A positive value is payable and a negative one is a refund. For example, 300.00
            // output and 450.00 input shows -150.00.
            AddVatReturnSummaryRow("VAT Payable / (Refund)", (salesVat - purchaseVat).ToString("0.00"));
            AddVatReturnSummaryRow("Purchase Buckets", purchases.Count.ToString());
            AddVatReturnSummaryRow("Sales Buckets", sales.Count.ToString());
            AddVatReturnSummaryRow("Run History Entries", runCount.ToString());
        }

        /// <summary>
        /// A null value shows as an empty cell, so the list always has two columns per row.
        /// </summary>
        private void AddVatReturnSummaryRow(string field, string value)
        {
            ListViewItem item = new ListViewItem(field);
            item.SubItems.Add(value ?? "");
            lvVatReturnSummary.Items.Add(item);
        }

        /// <summary>
        /// Re-reads the buckets and runs for the period and formats a fixed-width report. Used by
        /// both the return preview and the export, so the two always match for the same database
        /// state.
        /// </summary>
        private string BuildVatReturnSummaryText(MySqlConnection conn, VatPeriodItem period)
        {
            List<VatPurchaseSummaryRow> purchases = DbHelper.GetVatPurchaseSummary(conn, period.Id);
            List<VatSalesSummaryRow> sales = DbHelper.GetVatSalesSummary(conn, period.Id);
            List<VatReportRunItem> runs = DbHelper.GetVatReportRuns(conn, period.Id);

            decimal purchaseTaxable = 0m;
            decimal purchaseVat = 0m;
            decimal purchaseZeroRated = 0m;
            decimal purchaseNonTaxable = 0m;
            decimal purchaseTotal = 0m;
            foreach (VatPurchaseSummaryRow row in purchases)
            {
                purchaseTaxable += row.TaxableExVat;
                purchaseVat += row.InputVat;
                purchaseZeroRated += row.ZeroRatedExVat;
                purchaseNonTaxable += row.NonTaxableExVat;
                purchaseTotal += row.TotalIncVat;
            }

            decimal salesTaxable = 0m;
            decimal salesVat = 0m;
            decimal salesZeroRated = 0m;
            decimal salesNonTaxable = 0m;
            decimal salesTotal = 0m;
            foreach (VatSalesSummaryRow row in sales)
            {
                salesTaxable += row.TaxableExVat;
                salesVat += row.OutputVat;
                salesZeroRated += row.ZeroRatedExVat;
                salesNonTaxable += row.NonTaxableExVat;
                salesTotal += row.TotalIncVat;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("PRINORIA VAT RETURN SUMMARY");
            sb.AppendLine(new string('=', 72));
            // Labels are padded to 24 characters. "Taxable Purchases Ex VAT" is exactly 24 long,
            // so its value still lines up one space after it.
            AppendReturnLine(sb, "Store", period.StoreCode + " - " + period.StoreName);
            AppendReturnLine(sb, "Period Code", period.PeriodCode);
            AppendReturnLine(sb, "Period Range", string.Format("{0:yyyy-MM-dd} to {1:yyyy-MM-dd}", period.DateFrom, period.DateTo));
            AppendReturnLine(sb, "Status", period.Status);
            // The timestamp lines appear only when set, so a period that was never locked has no
            // Locked line.
            if (period.GeneratedAt.HasValue)
            {
                AppendReturnLine(sb, "Generated", period.GeneratedAt.Value.ToString("yyyy-MM-dd HH:mm"));
            }
            if (period.LockedAt.HasValue)
            {
                AppendReturnLine(sb, "Locked", period.LockedAt.Value.ToString("yyyy-MM-dd HH:mm"));
            }
            if (period.SubmittedAt.HasValue)
            {
                AppendReturnLine(sb, "Submitted", period.SubmittedAt.Value.ToString("yyyy-MM-dd HH:mm"));
            }
            if (!string.IsNullOrWhiteSpace(period.Notes))
            {
                AppendReturnLine(sb, "Period Notes", period.Notes);
            }
            if (!string.IsNullOrWhiteSpace(period.SourceHash))
            {
                AppendReturnLine(sb, "Source Hash", period.SourceHash);
            }

            sb.AppendLine(new string('-', 72));
            sb.AppendLine("OUTPUT VAT / SALES");
            sb.AppendLine(new string('-', 72));
            AppendReturnAmountLine(sb, "Taxable Sales Ex VAT", salesTaxable);
            AppendReturnAmountLine(sb, "Zero Rated Sales", salesZeroRated);
            AppendReturnAmountLine(sb, "Non Taxable Sales", salesNonTaxable);
            AppendReturnAmountLine(sb, "Output VAT", salesVat);
            AppendReturnAmountLine(sb, "Sales Inc VAT Total", salesTotal);

            sb.AppendLine();
            sb.AppendLine("INPUT VAT / PURCHASES");
            sb.AppendLine(new string('-', 72));
            AppendReturnAmountLine(sb, "Taxable Purchases Ex VAT", purchaseTaxable);
            AppendReturnAmountLine(sb, "Zero Rated Purchases", purchaseZeroRated);
            AppendReturnAmountLine(sb, "Non Taxable Purchases", purchaseNonTaxable);
            AppendReturnAmountLine(sb, "Input VAT", purchaseVat);
            AppendReturnAmountLine(sb, "Purchases Inc VAT Total", purchaseTotal);

            sb.AppendLine();
            sb.AppendLine("NET POSITION");
            sb.AppendLine(new string('-', 72));
            // Uses the same output-minus-input net as the on-screen totals.
            AppendReturnAmountLine(sb, "VAT Payable / (Refund)", salesVat - purchaseVat);

            sb.AppendLine();
            sb.AppendLine("AUDIT / SNAPSHOT");
            sb.AppendLine(new string('-', 72));
            AppendReturnLine(sb, "Purchase Buckets", purchases.Count.ToString());
            AppendReturnLine(sb, "Sales Buckets", sales.Count.ToString());
            AppendReturnLine(sb, "Run History Entries", runs.Count.ToString());

            sb.AppendLine();
            sb.AppendLine("Prepared By: ________________________________");
            sb.AppendLine("Reviewed By: ________________________________");
            sb.AppendLine("Date:        ________________________________");

            return sb.ToString();
        }

        /// <summary>
        /// Pads the label to 24 characters and adds one space before the value. A longer label
        /// pushes its value right, and a null label or value prints as empty.
        /// </summary>
        private static void AppendReturnLine(StringBuilder sb, string label, string value)
        {
            sb.AppendLine((label ?? string.Empty).PadRight(24) + " " + (value ?? string.Empty));
        }

        /// <summary>
        /// Uses the same 24-character label as AppendReturnLine, then a fixed prefix and the amount
        /// to two decimals. A negative net prints with a leading minus, for example -150.00.
        /// </summary>
        private static void AppendReturnAmountLine(StringBuilder sb, string label, decimal value)
        {
            sb.AppendLine((label ?? string.Empty).PadRight(24) + " R " + value.ToString("0.00"));
        }

        /// <summary>
        /// Enables each VAT button by the selected period's status, matching the checks the action
        /// methods make. For example, status "LOCKED" enables Submit, Reopen and Void and disables
        /// Lock. With no period, the hasPeriod short-circuit keeps period.Status from being read.
        /// </summary>
        private void UpdateVatActionState(VatPeriodItem period)
        {
            bool hasPeriod = period != null;
            btnVatPreview.Enabled = hasPeriod;
            btnVatReturnPreview.Enabled = hasPeriod;
            btnVatExportPurchases.Enabled = hasPeriod && lvVatPurchases.Items.Count > 0;
            btnVatExportSales.Enabled = hasPeriod && lvVatSales.Items.Count > 0;
            btnVatExportRuns.Enabled = hasPeriod && lvVatRuns.Items.Count > 0;
            btnVatExportReturn.Enabled = hasPeriod && lvVatReturnSummary.Items.Count > 0;
            btnVatLock.Enabled = hasPeriod && string.Equals(period.Status, "generated", StringComparison.OrdinalIgnoreCase);
            btnVatSubmit.Enabled = hasPeriod && string.Equals(period.Status, "locked", StringComparison.OrdinalIgnoreCase);
            btnVatVoid.Enabled = hasPeriod && !string.Equals(period.Status, "submitted", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(period.Status, "void", StringComparison.OrdinalIgnoreCase);
            btnVatReopen.Enabled = hasPeriod && (
                string.Equals(period.Status, "locked", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(period.Status, "submitted", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Selects, focuses and scrolls to the first row whose code matches without regard to case.
        /// Selecting it fires the details reload; when no row matches, nothing is selected.
        /// </summary>
        private void SelectVatPeriodByCode(string periodCode)
        {
            foreach (ListViewItem item in lvVatPeriods.Items)
            {
                if (string.Equals(item.Text, periodCode, StringComparison.OrdinalIgnoreCase))
                {
                    item.Selected = true;
                    item.Focused = true;
                    item.EnsureVisible();
                    break;
                }
            }
        }

        /// <summary>
        /// Refits the columns of every list. In each call the fill column's entry in the width list
        /// is only a placeholder, because the fill width is computed instead.
        /// </summary>
        private void ApplyResponsiveLayout()
        {
            // For lvStock, the fixed columns sum to 110+90+70+85+95 = 450. With a 1000-pixel
            // client width and a 17-pixel scroll bar, the Name column gets 1000-17-4-450 = 529.
            ResizeListViewColumns(lvStock, 1, 180, 110, 0, 90, 70, 85, 95);
            ResizeListViewColumns(lvMoves, 2, 180, 140, 110, 0, 80, 130);
            ResizeListViewColumns(lvGrv, 3, 180, 90, 125, 140, 0, 110, 95);
            ResizeListViewColumns(lvSales, 0, 140, 0, 100, 120, 100, 100, 100, 100);
            ResizeListViewColumns(lvCashier, 0, 170, 0, 70, 95, 120, 95, 95, 95, 95);
            ResizeListViewColumns(lvTerminal, 0, 160, 0, 70, 95, 120, 95, 95, 95, 95);
            ResizeListViewColumns(lvVatPurchases, 0, 150, 0, 65, 100, 90, 100, 90, 95, 55);
            ResizeListViewColumns(lvVatSales, 0, 150, 0, 65, 100, 90, 100, 90, 95, 55);
            ResizeListViewColumns(lvVatRuns, 4, 180, 55, 80, 75, 130, 0);
            ResizeVatReturnColumns();
        }

        /// <summary>
        /// Gives every column except one its fixed width, and gives that one the remaining width,
        /// never less than minimumFillWidth. It does nothing when the number of widths does not
        /// match the number of columns or when the fill index is out of range.
        /// </summary>
        private static void ResizeListViewColumns(ListView listView, int fillColumnIndex, int minimumFillWidth, params int[] fixedWidths)
        {
            if (listView == null || listView.Columns.Count == 0 || fixedWidths == null || fixedWidths.Length != listView.Columns.Count)
            {
                return;
            }

            if (fillColumnIndex < 0 || fillColumnIndex >= listView.Columns.Count)
            {
                return;
            }

            // Room is always kept for a vertical scroll bar plus 4 pixels, whether or not a scroll
            // bar is showing.
            int available = listView.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
            if (available <= 0)
            {
                return;
            }

            int fixedTotal = 0;
            for (int i = 0; i < fixedWidths.Length; i++)
            {
                if (i != fillColumnIndex)
                {
                    fixedTotal += fixedWidths[i];
                }
            }

            // When the fixed columns leave less than the minimum, the fill column still gets the
            // minimum, and the total can exceed the visible width.
            int fillWidth = Math.Max(minimumFillWidth, available - fixedTotal);
            for (int i = 0; i < listView.Columns.Count; i++)
            {
                listView.Columns[i].Width = (i == fillColumnIndex) ? fillWidth : fixedWidths[i];
            }
        }

        /// <summary>
        /// Splits the return list about 58/42 between the field and value columns, with minimums of
        /// 180 and 150.
        /// </summary>
        private void ResizeVatReturnColumns()
        {
            if (lvVatReturnSummary.Columns.Count < 2)
            {
                return;
            }

            int available = lvVatReturnSummary.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
            if (available <= 0)
            {
                return;
            }

            // For example, 400 pixels available gives 232 and 168, while 300 gives 180 and 150,
            // which together exceed the visible width.
            int fieldWidth = Math.Max(180, (int)(available * 0.58));
            int valueWidth = Math.Max(150, available - fieldWidth);
            lvVatReturnSummary.Columns[0].Width = fieldWidth;
            lvVatReturnSummary.Columns[1].Width = valueWidth;
        }

        /// <summary>
        /// Sets the period-list width to about 36% of the split, clamped to 260–360 pixels. At
        /// least 260 pixels are left for the details pane, and the splitter is not touched below
        /// 520 pixels of usable width.
        /// </summary>
        private static void ApplyVatSplitLayout(SplitContainer split)
        {
            if (split == null)
            {
                return;
            }

            int available = split.ClientSize.Width - split.SplitterWidth;
            if (available < 520)
            {
                return;
            }

            // For example, 996 usable pixels gives 358, which already lies in range; 600 gives
            // 216, which is raised to 260, and 260 is also the most that 600 allows (600-260 =
            // 340).
            int desired = (int)(available * 0.36);
            desired = Math.Max(260, Math.Min(360, desired));
            int max = available - 260;
            if (max < 180)
            {
                return;
            }

            int target = Math.Max(180, Math.Min(desired, max));
            // The splitter is assigned only when the distance actually changes.
            if (split.SplitterDistance != target)
            {
                split.SplitterDistance = target;
            }
        }

        /// <summary>
        /// Returns "VAT-" followed by the start and end dates, each as eight digits, joined by a
        /// hyphen. Equal ranges therefore always give equal codes.
        /// </summary>
        private static string BuildVatPeriodCode(DateTime from, DateTime to)
        {
            return string.Format("VAT-{0:yyyyMMdd}-{1:yyyyMMdd}", from, to);
        }

    }
}
