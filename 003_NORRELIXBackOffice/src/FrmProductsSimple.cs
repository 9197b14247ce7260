/*
 * Shows a searchable product list and opens the dialogs and tabs for changing products and stock.
 * The constructor builds a three-row layout with a search bar, the list and a wrapping button
 * strip, wires every event, and shows or hides buttons by permission. It ends by sizing the
 * columns and loading the first results. LoadItems is the only way rows are filled. It runs on
 * search, Enter and Refresh, and after dialogs that may change data. Each row keeps its
 * ProductRecord in Tag, and EditSelected reads the product id from there. Permission is checked
 * twice: button visibility is set once when the form is built, and Demand runs again when an
 * action runs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
namespace NORRELIX.BackOffice
{
    internal class FrmProductsSimple : Form
    {
        private readonly TextBox txtSearch = new TextBox();
        private readonly Button btnSearch = new Button();
        private readonly Button btnAdd = new Button();
        private readonly Button btnEdit = new Button();
        private readonly Button btnImport = new Button();
        private readonly Button btnRefresh = new Button();
        private readonly Button btnReceiveStock = new Button();
        private readonly Button btnStockCount = new Button();
        private readonly Button btnCategories = new Button();
        private readonly Button btnPricingSetup = new Button();
        private readonly Button btnInventoryTools = new Button();
        private readonly ListView lvItems = new ListView();

        public FrmProductsSimple()
        {
            Text = "Products";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1040, 600);
            MinimumSize = new Size(760, 500);

            // The first and last rows size to their content and the middle row takes the remaining
            // 100 percent, so resizing the form only grows or shrinks the product list.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 3;
            root.Padding = new Padding(10);
            root.Margin = new Padding(0);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            TableLayoutPanel searchBar = new TableLayoutPanel();
            searchBar.Dock = DockStyle.Top;
            searchBar.AutoSize = true;
            searchBar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            searchBar.ColumnCount = 3;
            searchBar.RowCount = 1;
            searchBar.Margin = new Padding(0, 0, 0, 10);
            // The label column fits its text, the text box stretches, and the Search button keeps
            // a fixed 100 pixels.
            searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));

            Label lblSearch = new Label();
            lblSearch.Text = "Search";
            lblSearch.AutoSize = true;
            lblSearch.Dock = DockStyle.Fill;
            lblSearch.TextAlign = ContentAlignment.MiddleLeft;
            lblSearch.Margin = new Padding(0, 6, 10, 0);
            searchBar.Controls.Add(lblSearch, 0, 0);

            txtSearch.Dock = DockStyle.Fill;
            txtSearch.Font = new Font("Segoe UI", 9.5F);
            txtSearch.Margin = new Padding(0, 2, 10, 2);
            // Enter in the search box runs the same search as the button. SuppressKeyPress stops
            // the key from also being passed on to the text box as a key press.
            txtSearch.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    LoadItems();
                }
            };
            searchBar.Controls.Add(txtSearch, 1, 0);

            btnSearch.Text = "Search";
            btnSearch.Dock = DockStyle.Fill;
            btnSearch.Margin = new Padding(0, 0, 0, 0);
            btnSearch.Click += delegate(object s, EventArgs e) { LoadItems(); };
            searchBar.Controls.Add(btnSearch, 2, 0);
            root.Controls.Add(searchBar, 0, 0);

            lvItems.Dock = DockStyle.Fill;
            lvItems.Margin = new Padding(0);
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.MultiSelect = false;
            lvItems.Columns.Add("Code", 110);
            lvItems.Columns.Add("Name", 250);
            lvItems.Columns.Add("Barcode", 140);
            lvItems.Columns.Add("Category", 140);
            lvItems.Columns.Add("Price", 80, HorizontalAlignment.Right);
            lvItems.Columns.Add("Stock", 80, HorizontalAlignment.Right);
            lvItems.Columns.Add("Min", 80, HorizontalAlignment.Right);
            lvItems.Columns.Add("Track", 60, HorizontalAlignment.Center);
            lvItems.Columns.Add("Display", 70, HorizontalAlignment.Center);
            lvItems.Columns.Add("Online", 70, HorizontalAlignment.Center);
            lvItems.Columns.Add("Active", 60, HorizontalAlignment.Center);
            lvItems.DoubleClick += delegate(object s, EventArgs e) { EditSelected(); };
            lvItems.SelectedIndexChanged += delegate(object s, EventArgs e)
            {
                // Edit is enabled only when the user may edit, shown by the button's visibility,
                // and a row is selected. It starts disabled, so no selection means no edit.
                btnEdit.Enabled = btnEdit.Visible && lvItems.SelectedItems.Count > 0;
            };
            // Fits the 11 columns to the list width. The name column gets what is left after the
            // others, and it is never narrower than 170. Below 900 pixels the other columns use
            // the compact widths, which add up to 783, so the name stays at 170 there, because 899
            // - 783 = 116. The wide widths add up to 876, so the name only grows past 170 once
            // 1046 pixels are available. At 1000 it is 170 and the list scrolls sideways by 46.
            Action sizeColumns = delegate()
            {
                // The widths below are set by index 0 to 10, so they need all 11 columns to exist.
                if (lvItems.Columns.Count < 11)
                {
                    return;
                }
                // The vertical scroll bar width and a small margin are held back, so a full list
                // does not also need a horizontal scroll bar.
                int available = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                // The width can be zero or negative before the control has been laid out or while
                // it is very small. In that case the current widths are kept.
                if (available <= 0)
                {
                    return;
                }
                bool compact = available < 900;
                int code = compact ? 95 : 110;
                int barcode = compact ? 115 : 140;
                int category = compact ? 115 : 140;
                int price = compact ? 72 : 80;
                int stock = compact ? 72 : 80;
                int min = compact ? 68 : 80;
                int track = 58;
                int display = 65;
                int online = 65;
                int active = 58;
                int name = Math.Max(170, available - code - barcode - category - price - stock - min - track - display - online - active);

                lvItems.Columns[0].Width = code;
                lvItems.Columns[1].Width = name;
                lvItems.Columns[2].Width = barcode;
                lvItems.Columns[3].Width = category;
                lvItems.Columns[4].Width = price;
                lvItems.Columns[5].Width = stock;
                lvItems.Columns[6].Width = min;
                lvItems.Columns[7].Width = track;
                lvItems.Columns[8].Width = display;
                lvItems.Columns[9].Width = online;
                lvItems.Columns[10].Width = active;
            };
            // Every resize works the widths out again, so they follow the window rather than
            // staying as first set.
            lvItems.Resize += delegate(object s, EventArgs e) { sizeColumns(); };
            root.Controls.Add(lvItems, 0, 1);

            btnAdd.Text = "Add Product";
            btnAdd.Size = new Size(110, 36);
            btnAdd.Margin = new Padding(6);
            btnAdd.Click += delegate(object s, EventArgs e) { AddItem(); };

            btnEdit.Text = "Edit Product";
            btnEdit.Size = new Size(110, 36);
            btnEdit.Margin = new Padding(6);
            btnEdit.Enabled = false;
            btnEdit.Click += delegate(object s, EventArgs e) { EditSelected(); };

            btnImport.Text = "Import CSV";
            btnImport.Size = new Size(105, 36);
            btnImport.Margin = new Padding(6);
            btnImport.Click += delegate(object s, EventArgs e) { ImportProducts(); };

            btnRefresh.Text = "Refresh";
            btnRefresh.Size = new Size(95, 36);
            btnRefresh.Margin = new Padding(6);
            btnRefresh.Click += delegate(object s, EventArgs e) { LoadItems(); };

            btnReceiveStock.Text = "Receive Stock";
            btnReceiveStock.Size = new Size(115, 36);
            btnReceiveStock.Margin = new Padding(6);
            btnReceiveStock.Click += delegate(object s, EventArgs e)
            {
                using (FrmReceiveStockSimple dialog = new FrmReceiveStockSimple())
                {
                    dialog.ShowDialog(this);
                }
                // The list reloads after the dialog closes, whatever its result, so changed stock
                // quantities show up.
                LoadItems();
            };

            btnStockCount.Text = "Stock Count";
            btnStockCount.Size = new Size(110, 36);
            btnStockCount.Margin = new Padding(6);
            btnStockCount.Click += delegate(object s, EventArgs e)
            {
                using (FrmStockCountSimple dialog = new FrmStockCountSimple())
                {
                    dialog.ShowDialog(this);
                }
                LoadItems();
            };

            btnCategories.Text = "Categories";
            btnCategories.Size = new Size(105, 36);
            btnCategories.Margin = new Padding(6);
            btnCategories.Click += delegate(object s, EventArgs e)
            {
                // If Demand returns false the dialog is not opened and the list is not reloaded.
                if (!BackOfficePermissions.Demand(this, "products.categories", "Product Categories"))
                {
                    return;
                }
                using (FrmPluGroups dialog = new FrmPluGroups())
                {
                    dialog.ShowDialog(this);
                }
                LoadItems();
            };

            btnPricingSetup.Text = "Pricing & Promotions";
            btnPricingSetup.Size = new Size(145, 36);
            btnPricingSetup.Margin = new Padding(6);
            btnPricingSetup.Click += delegate(object s, EventArgs e)
            {
                // Passes a factory delegate rather than a built form, with a key and a title. The
                // list is not reloaded here, because the call does not wait for the tab to close.
                TabHost.Open("ProductsMenu", "Pricing & Product Setup", delegate() { return new FrmProductsMenu(); });
            };

            btnInventoryTools.Text = "Inventory Tools";
            btnInventoryTools.Size = new Size(125, 36);
            btnInventoryTools.Margin = new Padding(6);
            btnInventoryTools.Click += delegate(object s, EventArgs e)
            {
                TabHost.Open("StockMenu", "Inventory Tools", delegate() { return new FrmStockMenu(); });
            };

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            buttons.AutoSize = true;
            buttons.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttons.FlowDirection = FlowDirection.LeftToRight;
            buttons.WrapContents = true;
            buttons.Margin = new Padding(0, 10, 0, 0);
            buttons.Controls.Add(btnAdd);
            buttons.Controls.Add(btnEdit);
            buttons.Controls.Add(btnImport);
            buttons.Controls.Add(btnReceiveStock);
            buttons.Controls.Add(btnStockCount);
            buttons.Controls.Add(btnCategories);
            buttons.Controls.Add(btnPricingSetup);
            buttons.Controls.Add(btnInventoryTools);
            buttons.Controls.Add(btnRefresh);
            root.Controls.Add(buttons, 0, 2);

            // Visibility is worked out once here, so permission changes while the form is open are
            // not picked up until it is opened again.
            btnAdd.Visible = BackOfficePermissions.HasPermission("products.edit");
            btnEdit.Visible = BackOfficePermissions.HasPermission("products.edit");
            btnImport.Visible = BackOfficePermissions.HasPermission("products.import");
            btnReceiveStock.Visible = BackOfficePermissions.HasPermission("products.receive_stock");
            btnStockCount.Visible = BackOfficePermissions.HasPermission("products.stock_count");
            btnCategories.Visible = BackOfficePermissions.HasPermission("products.categories");
            // The button appears if the user holds any one of these permissions. The tools inside
            // may still refuse the ones the user lacks.
            btnPricingSetup.Visible = BackOfficePermissions.HasAny(new string[]
            {
                "products.categories",
                "products.tax_rates",
                "products.pricing_batch",
                "products.promotions",
                "products.scale_programming"
            });
            btnInventoryTools.Visible = BackOfficePermissions.HasAny(new string[]
            {
                "stock.adjust",
                "stock.transfer",
                "stock.low_stock",
                "stock.movements",
                "stock.min_levels"
            });

            // Makes Enter anywhere on the form, not only in the search box, click Search.
            AcceptButton = btnSearch;
            // Run once before the first resize. If the list has no width yet it returns early, and
            // the Resize handler sets the widths later.
            sizeColumns();
            LoadItems();
            // Focus is set in Shown because a control cannot take focus before the form is
            // visible. SelectAll lets typing replace any earlier text.
            Shown += delegate(object s, EventArgs e)
            {
                txtSearch.Focus();
                txtSearch.SelectAll();
            };
        }

        private void LoadItems()
        {
            // Cleared before the query, so a failed load leaves an empty list or only the rows
            // added before the error, never stale rows.
            lvItems.Items.Clear();
            try
            {
                // Opens a fresh connection for each load, and using closes it even when Search
                // throws.
                using (MySqlConnection conn = DbHelper.Open())
                {
                    foreach (ProductRecord p in ProductService.Search(conn, txtSearch.Text, false))
                    {
                        // Null text fields become empty strings so every row has all 11 cells in
                        // column order.
                        ListViewItem item = new ListViewItem(p.InternalCode ?? "");
                        item.SubItems.Add(p.Name ?? "");
                        item.SubItems.Add(p.Barcode ?? "");
                        item.SubItems.Add(p.CategoryName ?? "");
                        item.SubItems.Add(p.SellPrice.ToString("0.00"));
                        // Stock shows N/A for items that do not track stock, but their minimum is
                        // still shown as a number.
                        item.SubItems.Add(p.TrackStock ? p.StockOnHand.ToString("0.00") : "N/A");
                        item.SubItems.Add(p.MinStock.ToString("0.00"));
                        item.SubItems.Add(p.TrackStock ? "Yes" : "No");
                        item.SubItems.Add(p.ShowOnCustomerDisplay ? "Yes" : "No");
                        item.SubItems.Add(p.OnlineVisible ? "Yes" : "No");
                        item.SubItems.Add(p.Active ? "Yes" : "No");
                        // Stored so EditSelected can get the product id without another query.
                        item.Tag = p;
                        // Low stock is marked orange only for tracked items with a positive
                        // minimum. For example, stock 3 or 5 against minimum 5 is orange, stock 6
                        // is not, and a minimum of 0 never marks a row.
                        if (p.TrackStock && p.MinStock > 0 && p.StockOnHand <= p.MinStock)
                        {
                            item.ForeColor = Color.DarkOrange;
                        }
                        lvItems.Items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error in connecting, querying or building rows is shown in a message box,
                // and the form stays open.
                MessageBox.Show("Load failed. " + ex.Message, "Products");
            }
        }

        private void AddItem()
        {
            // Checked again here even though the button is hidden without permission, so the
            // action cannot run by any other route.
            if (!BackOfficePermissions.Demand(this, "products.edit", "Add Product"))
            {
                return;
            }
            // The add path passes 0 where EditSelected passes the selected product's id.
            using (FrmProductEditSimple dialog = new FrmProductEditSimple(0L))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Reloads only on OK, so a cancelled dialog leaves the list as it was.
                    LoadItems();
                }
            }
        }

        private void EditSelected()
        {
            // Double-clicking a row reaches this method even when the Edit button is hidden, so
            // this Demand is the check that guards that route.
            if (!BackOfficePermissions.Demand(this, "products.edit", "Edit Product"))
            {
                return;
            }
            if (lvItems.SelectedItems.Count == 0)
            {
                return;
            }
            // The as cast gives null if a row's Tag is not a ProductRecord, and that case is
            // skipped quietly.
            ProductRecord p = lvItems.SelectedItems[0].Tag as ProductRecord;
            if (p == null)
            {
                return;
            }
            using (FrmProductEditSimple dialog = new FrmProductEditSimple(p.ProductId))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The selection is lost on reload, because LoadItems rebuilds every row.
                    LoadItems();
                }
            }
        }

        private void ImportProducts()
        {
            if (!BackOfficePermissions.Demand(this, "products.import", "Import Products"))
            {
                return;
            }
            using (FrmProductImportCsv dialog = new FrmProductImportCsv())
            {
                // Reloads only when the import dialog reports OK, so rows imported before a cancel
                // appear only after the next refresh.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    LoadItems();
                }
            }
        }
    }
}
