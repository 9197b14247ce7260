/*
 * Looks up store items by exact PLU code, exact barcode or part of the name, and lists up to 50
 * matches with price, stock on hand and group, without touching the ticket. Enter or the Search
 * button runs one synchronous query on a new connection. The list and status label are then
 * filled, and the finally block always restores the inputs and focus. Column widths are recomputed
 * on resize and after each search.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    /// <summary>
    /// Price check / item lookup: scan or type a barcode, PLU code, or part of the name,
    /// see the price, on-hand quantity, and group. Doesn't add anything to the ticket.
    /// </summary>
    internal class FrmPriceCheck : Form
    {
        private readonly TextBox txtLookup = new TextBox();
        private readonly Button btnSearch = new Button();
        private readonly ListView lvResults = new ListView();
        private readonly Label lblStatus = new Label();

        public FrmPriceCheck()
        {
            Text = "Price Check";
            ClientSize = new System.Drawing.Size(900, 560);
            MinimumSize = new System.Drawing.Size(700, 440);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Font;
            Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));

            var searchRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 2,
                Margin = new Padding(0, 0, 0, 10)
            };
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
            searchRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            searchRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var label = new Label
            {
                Text = "Scan barcode or enter PLU / item name",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Font = new System.Drawing.Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point),
                Margin = new Padding(0, 0, 0, 6)
            };
            searchRow.Controls.Add(label, 0, 0);
            searchRow.SetColumnSpan(label, 2);

            txtLookup.Dock = DockStyle.Fill;
            txtLookup.Font = new System.Drawing.Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Point);
            txtLookup.Margin = new Padding(0, 0, 8, 0);
            txtLookup.KeyDown += TxtLookup_KeyDown;
            searchRow.Controls.Add(txtLookup, 0, 1);

            btnSearch.Text = "Search";
            btnSearch.Dock = DockStyle.Fill;
            btnSearch.Height = 32;
            btnSearch.Margin = new Padding(0);
            btnSearch.Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            btnSearch.Click += (s, e) => Search();
            searchRow.Controls.Add(btnSearch, 1, 1);

            lvResults.Dock = DockStyle.Fill;
            lvResults.Margin = new Padding(0);
            lvResults.View = View.Details;
            lvResults.FullRowSelect = true;
            lvResults.GridLines = true;
            lvResults.HideSelection = false;
            lvResults.MultiSelect = false;
            lvResults.UseCompatibleStateImageBehavior = false;
            lvResults.Font = new System.Drawing.Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
            lvResults.Columns.Add("PLU", 90, HorizontalAlignment.Left);
            lvResults.Columns.Add("Barcode", 140, HorizontalAlignment.Left);
            lvResults.Columns.Add("Name", 280, HorizontalAlignment.Left);
            lvResults.Columns.Add("Price", 90, HorizontalAlignment.Right);
            lvResults.Columns.Add("On Hand", 90, HorizontalAlignment.Right);
            lvResults.Columns.Add("Group", 160, HorizontalAlignment.Left);
            lvResults.Resize += (s, e) => ResizeResultColumns();

            var statusPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 6, 0, 0),
                Padding = new Padding(2, 4, 2, 0)
            };
            lblStatus.Text = "Ready";
            lblStatus.AutoEllipsis = true;
            lblStatus.Dock = DockStyle.Fill;
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            statusPanel.Controls.Add(lblStatus);

            layout.Controls.Add(searchRow, 0, 0);
            layout.Controls.Add(lvResults, 0, 1);
            layout.Controls.Add(statusPanel, 0, 2);

            Controls.Add(layout);
            AcceptButton = btnSearch;
            Shown += (s, e) =>
            {
                ResizeResultColumns();
                txtLookup.Focus();
            };
        }

        /// <summary>
        /// Enter in the lookup box runs the search and is marked handled and suppressed, so the key
        /// goes no further as a keypress.
        /// </summary>
        private void TxtLookup_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                Search();
            }
        }

        private void Search()
        {
            // Trimming means a scanner's trailing spaces or a padded entry still match exactly on
            // PLU or barcode.
            string q = (txtLookup.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(q))
            {
                lblStatus.Text = "Enter a barcode, PLU, or item name.";
                txtLookup.Focus();
                return;
            }

            // Inputs are locked and the list is cleared before the query, so a failed search
            // leaves an empty list rather than stale results.
            SetLoadingState(true);
            lvResults.BeginUpdate();
            lvResults.Items.Clear();
            try
            {
                using (var con = PosDatabase.OpenConnection())
                {
                    // The id returned here scopes both the item rows and the stock balances to the
                    // current store.
                    long sid = PosSchema.EnsureStore(con, AppSession.StoreCode, AppSession.StoreName);
                    // One item can reach stock in two ways: directly through stock_item_id, or,
                    // only when that is null, through plu_stock_links. The balance join uses
                    // whichever is present. MAX collapses multiple link or balance rows into one
                    // figure, and COALESCE turns no balance into 0. Because barcode is in GROUP
                    // BY, an item with two barcodes appears as two rows, and each counts toward
                    // the 50-row limit.
                    const string sql = @"
SELECT p.plu_code,
       b.barcode,
       p.name,
       p.selling_price,
       g.name AS group_name,
       COALESCE(MAX(sb.qty_on_hand), 0) AS on_hand,
       MAX(COALESCE(sid.track_stock, sil.track_stock, 0)) AS track_stock
FROM plu_items p
LEFT JOIN plu_barcodes b ON b.plu_id = p.id
LEFT JOIN plu_groups g ON g.id = p.group_id
LEFT JOIN stock_items sid ON sid.id = p.stock_item_id
LEFT JOIN plu_stock_links l ON l.plu_id = p.id AND p.stock_item_id IS NULL
LEFT JOIN stock_items sil ON sil.id = l.stock_item_id
LEFT JOIN stock_balances sb ON sb.store_id = @sid
  AND sb.stock_item_id = COALESCE(p.stock_item_id, l.stock_item_id)
WHERE p.store_id = @sid AND p.active = 1
  AND (p.plu_code = @code OR b.barcode = @code OR p.name LIKE @like)
GROUP BY p.id, p.plu_code, b.barcode, p.name, p.selling_price, g.name
ORDER BY p.name
LIMIT 50;";
                    using (var cmd = new MySqlCommand(sql, con))
                    {
                        cmd.Parameters.AddWithValue("@sid", sid);
                        cmd.Parameters.AddWithValue("@code", q);
                        // The same text serves as the exact code and as a contains pattern. For
                        // example, "cola" becomes @code "cola" and @like "%cola%".
                        cmd.Parameters.AddWithValue("@like", "%" + q + "%");
                        using (var r = cmd.ExecuteReader())
                        {
                            int count = 0;
                            while (r.Read())
                            {
                                string plu = r.IsDBNull(0) ? "" : r.GetString(0);
                                string barcode = r.IsDBNull(1) ? "" : r.GetString(1);
                                string name = r.IsDBNull(2) ? "" : r.GetString(2);
                                decimal price = r.IsDBNull(3) ? 0m : r.GetDecimal(3);
                                string group = r.IsDBNull(4) ? "" : r.GetString(4);
                                decimal onHand = r.IsDBNull(5) ? 0m : r.GetDecimal(5);
                                // track_stock can be 0, from the COALESCE fallback or the data,
                                // and then the stock figure is not shown.
                                int trackStock = r.IsDBNull(6) ? 0 : r.GetInt32(6);
                                var it = new ListViewItem(plu);
                                it.SubItems.Add(barcode);
                                it.SubItems.Add(name);
                                it.SubItems.Add(price.ToString("0.00"));
                                // Quantity is shown only for stock-tracked items. Otherwise "N/A"
                                // appears, even if a balance row exists.
                                it.SubItems.Add(trackStock == 1 ? onHand.ToString("0.00") : "N/A");
                                it.SubItems.Add(group);
                                lvResults.Items.Add(it);
                                count++;
                            }
                            // Exactly 50 rows means the LIMIT may have cut off more matches, so
                            // the status says the list is capped.
                            if (count == 0)
                                lblStatus.Text = "No results.";
                            else if (count == 50)
                                lblStatus.Text = "50 items shown (maximum 50 results).";
                            else
                                lblStatus.Text = count + " item(s).";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether connection, SQL or read, ends up here with the same status
                // text, and the message box shows the exception text.
                lblStatus.Text = "Database unavailable.";
                MessageBox.Show("Price check failed. " + ex.Message, "Price Check",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs on success and failure alike. It pairs with BeginUpdate, re-enables the
                // inputs and returns focus so the next scan goes into the box.
                lvResults.EndUpdate();
                ResizeResultColumns();
                SetLoadingState(false);
                txtLookup.Focus();
            }
        }

        /// <summary>
        /// Also sets the "Searching..." status. Turning loading off leaves the label alone, so the
        /// result or error text set by Search stays visible.
        /// </summary>
        private void SetLoadingState(bool loading)
        {
            btnSearch.Enabled = !loading;
            txtLookup.Enabled = !loading;
            UseWaitCursor = loading;
            if (loading)
                lblStatus.Text = "Searching...";
        }

        private void ResizeResultColumns()
        {
            // Skips resizing until all six columns exist and the list has a real width, for
            // example before it is shown or while minimized.
            if (lvResults.Columns.Count != 6 || lvResults.ClientSize.Width <= 0)
                return;

            int scrollBar = SystemInformation.VerticalScrollBarWidth;
            int available = lvResults.ClientSize.Width - scrollBar - 8;
            int pluWidth = 90;
            int barcodeWidth = 140;
            int priceWidth = 90;
            int onHandWidth = 90;
            // PLU, Barcode, Price and On Hand keep fixed widths, and the rest is split 62/38
            // between Name and Group. With 840 px available, remaining is 430, so Name gets 266
            // and Group 164. With 600 px, remaining is 190 and the minimums give 180 and 120, so
            // the list scrolls sideways.
            int remaining = available - pluWidth - barcodeWidth - priceWidth - onHandWidth;
            int nameWidth = Math.Max(180, (int)(remaining * 0.62));
            int groupWidth = Math.Max(120, remaining - nameWidth);

            lvResults.Columns[0].Width = pluWidth;
            lvResults.Columns[1].Width = barcodeWidth;
            lvResults.Columns[2].Width = nameWidth;
            lvResults.Columns[3].Width = priceWidth;
            lvResults.Columns[4].Width = onHandWidth;
            lvResults.Columns[5].Width = groupWidth;
        }
    }
}
