/*
 * Records a stock take for one store. Load fills a grid with every stock item's SKU, name and
 * on-hand quantity; staff type counted quantities; Apply writes the difference between counted and
 * on hand as stock_take movements. Apply reads on hand back from the grid text, not from the
 * database, so each delta is measured against what was shown at load time. All inserts from one
 * Apply share a transaction, so one invalid row rolls back everything written in that run. A
 * successful Apply reloads the grid, which empties the counted column.
 */
using MySql.Data.MySqlClient;
using System;
using System.Globalization;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    internal class FrmStockTake : Form
    {
        private readonly ComboBox cmbStore = new ComboBox();
        private readonly Button btnLoad = new Button();
        private readonly Button btnApply = new Button();
        private readonly Button btnClose = new Button();
        /// <summary>
        /// The column order SKU, Name, On Hand, Counted matters because Apply reads cells by index
        /// 0, 2 and 3.
        /// </summary>
        private readonly DataGridView grid = new DataGridView();

        public FrmStockTake()
        {
            Text = "Stock Take";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(900, 560);
            MinimumSize = new System.Drawing.Size(700, 460);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(10),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var topPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 10)
            };
            // The label column sizes to its text, the store box takes the remaining width, and the
            // Load button gets a fixed 100 pixels.
            topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));

            var storeLabel = new Label { Text = "Store", AutoSize = true, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Margin = new Padding(0, 6, 10, 0) };
            cmbStore.Dock = DockStyle.Fill;
            cmbStore.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbStore.Margin = new Padding(0, 2, 10, 2);

            btnLoad.Text = "Load";
            btnLoad.Dock = DockStyle.Fill;
            btnLoad.Margin = new Padding(0);
            btnLoad.Click += (s, e) => LoadItems();

            topPanel.Controls.Add(storeLabel, 0, 0);
            topPanel.Controls.Add(cmbStore, 1, 0);
            topPanel.Controls.Add(btnLoad, 2, 0);

            grid.Dock = DockStyle.Fill;
            grid.Margin = new Padding(0);
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.RowHeadersVisible = false;
            grid.MultiSelect = false;
            grid.BackgroundColor = System.Drawing.Color.White;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            var skuCol = new DataGridViewTextBoxColumn { HeaderText = "SKU", Name = "SKU", ReadOnly = true, Width = 150, MinimumWidth = 100 };
            var nameCol = new DataGridViewTextBoxColumn
            {
                HeaderText = "Name",
                Name = "Name",
                ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 220
            };
            var onHandCol = new DataGridViewTextBoxColumn { HeaderText = "On Hand", Name = "OnHand", ReadOnly = true, Width = 110, MinimumWidth = 90 };
            onHandCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // The only editable column. A blank cell means the item was not counted.
            var countedCol = new DataGridViewTextBoxColumn { HeaderText = "Counted", Name = "Counted", Width = 110, MinimumWidth = 90 };
            countedCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns.AddRange(skuCol, nameCol, onHandCol, countedCol);

            btnApply.Text = "Apply";
            btnApply.Size = new System.Drawing.Size(100, 36);
            btnApply.Margin = new Padding(8, 0, 0, 0);
            btnApply.Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold);
            btnApply.Click += (s, e) => Apply();

            btnClose.Text = "Close";
            btnClose.Size = new System.Drawing.Size(100, 36);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += (s, e) => Close();

            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0)
            };
            footer.Controls.Add(btnClose);
            footer.Controls.Add(btnApply);

            root.Controls.Add(topPanel, 0, 0);
            root.Controls.Add(grid, 0, 1);
            root.Controls.Add(footer, 0, 2);
            Controls.Add(root);

            CancelButton = btnClose;

            LoadStores();
        }

        /// <summary>
        /// Fills the store list once at construction and selects the first store. Items are not
        /// loaded until Load is pressed. On failure the list stays empty, and Load and Apply then
        /// return at once because no store is selected.
        /// </summary>
        private void LoadStores()
        {
            cmbStore.DisplayMember = nameof(StoreItem.DisplayName);
            cmbStore.Items.Clear();
            try
            {
                using (var con = DbHelper.Open())
                {
                    foreach (var s in DbHelper.GetStores(con)) cmbStore.Items.Add(s);
                    if (cmbStore.Items.Count > 0) cmbStore.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Stock Take");
            }
        }

        private void LoadItems()
        {
            // The grid is cleared before the store check, so every Load throws away any counts
            // already entered, even when no store is selected.
            grid.Rows.Clear();
            var store = cmbStore.SelectedItem as StoreItem;
            if (store == null) return;
            try
            {
                using (var con = DbHelper.Open())
                {
                    foreach (var si in DbHelper.GetStockItemsByStore(con, store.Id))
                    {
                        // On hand is stored as two-decimal text in the current culture, and Apply
                        // parses it back with the same culture. Values finer than two decimals are
                        // therefore compared in rounded form: an on hand of 3.456 shows as 3.46,
                        // and a count of 3.46 then produces no movement. The counted cell starts
                        // as an empty string.
                        grid.Rows.Add(si.Sku, si.Name, si.OnHand.ToString("0.00"), "");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Stock Take");
            }
        }

        /// <summary>
        /// Walks every grid row and inserts one movement for each counted row whose count differs
        /// from on hand. Rows are checked one by one inside the transaction, so an invalid count on
        /// a later row rolls back movements already inserted for earlier rows, and nothing is
        /// saved.
        /// </summary>
        private void Apply()
        {
            var store = cmbStore.SelectedItem as StoreItem;
            if (store == null) return;
            try
            {
                using (var con = DbHelper.Open())
                using (var tx = con.BeginTransaction())
                {
                    for (int i = 0; i < grid.Rows.Count; i++)
                    {
                        var row = grid.Rows[i];
                        var sku = Convert.ToString(row.Cells[0].Value ?? "").Trim();
                        // A missing on-hand value defaults to "0", so it counts as zero stock.
                        var onHandText = Convert.ToString(row.Cells[2].Value ?? "0").Trim();
                        var countedText = Convert.ToString(row.Cells[3].Value ?? "").Trim();
                        // Skip blank count rows
                        if (string.IsNullOrWhiteSpace(countedText)) continue;
                        decimal onHand;
                        // An on-hand value that cannot be parsed is treated as 0, so the whole
                        // count becomes the delta.
                        if (!decimal.TryParse(onHandText, NumberStyles.Number, CultureInfo.CurrentCulture, out onHand)) onHand = 0m;
                        decimal counted;
                        if (!decimal.TryParse(countedText, NumberStyles.Number, CultureInfo.CurrentCulture, out counted))
                        {
                            MessageBox.Show("Invalid counted value for SKU: " + sku, "Stock Take");
                            tx.Rollback();
                            return;
                        }
                        // Zero is allowed, so counting an item as 0 writes a movement equal to
                        // minus its on-hand quantity.
                        if (counted < 0)
                        {
                            MessageBox.Show("Counted must be 0 or more for SKU: " + sku, "Stock Take");
                            tx.Rollback();
                            return;
                        }
                        // Example: an on hand of 12.00 with a count of 9 records a movement of -3,
                        // and a count of 15 records +3.
                        decimal delta = counted - onHand;
                        // Unchanged rows are skipped before the database lookup, so only rows that
                        // differ cost a query.
                        if (delta == 0) continue;
                        StockItem si;
                        // Looks the SKU up again in the selected store to get the stock item id
                        // the movement needs. A SKU that can no longer be found stops the whole
                        // apply.
                        if (!DbHelper.TryGetStockBySkuAndStore(con, store.Id, sku, out si))
                        {
                            MessageBox.Show("Stock item not found for SKU: " + sku, "Stock Take");
                            tx.Rollback();
                            return;
                        }
                        // Passing tx puts the insert in the open transaction, which Connector/NET
                        // requires for a command on a connection with an active transaction. The
                        // reason is always 'stock_take'.
                        using (var cmd = new MySqlCommand("INSERT INTO stock_movements (store_id, stock_item_id, qty_delta, reason)\nVALUES (@store_id, @sid, @qty, 'stock_take');", con, tx))
                        {
                            cmd.Parameters.AddWithValue("@store_id", store.Id);
                            cmd.Parameters.AddWithValue("@sid", si.Id);
                            cmd.Parameters.AddWithValue("@qty", delta);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // Commit runs only after every row has passed. If an exception leaves the
                    // using blocks first, the transaction is disposed without being committed, and
                    // its inserts are rolled back.
                    tx.Commit();
                }
                MessageBox.Show("Stock take applied", "Stock Take");
                // Reloading shows the store's stock again and empties all counted cells, so a
                // second Apply without new counts writes nothing.
                LoadItems();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Apply failed. " + ex.Message, "Stock Take");
            }
        }
    }
}
