/*
 * Lets staff pick a stock-tracked product from a searchable list and book a receipt of goods
 * against it through ProductService.ReceiveStock. LoadItems fills the list and resets the
 * selection. UpdateSelected copies the chosen row's record into the selected field and the detail
 * boxes. Receive validates the typed figures, posts one request on its own connection and then
 * calls LoadItems again, so the figures on screen come from the latest load. The selected field is
 * the state these steps share, and it is null whenever no row is chosen or the list has just been
 * reloaded.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal class FrmReceiveStockSimple : Form
    {
        private readonly TextBox txtSearch = new TextBox();
        private readonly Button btnSearch = new Button();
        private readonly ListView lvItems = new ListView();

        private readonly Label lblProduct = new Label();
        private readonly Label lblOnHand = new Label();
        private readonly TextBox txtQty = new TextBox();
        private readonly TextBox txtCost = new TextBox();
        private readonly TextBox txtReason = new TextBox();
        private readonly Button btnReceive = new Button();

        /// <summary>
        /// Record behind the chosen row, taken from its Tag. Every reload resets it to null, and
        /// Receive refuses to run while it is null.
        /// </summary>
        private ProductRecord selected;

        public FrmReceiveStockSimple()
        {
            Text = "Receive Stock";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(980, 560);
            MinimumSize = new Size(720, 500);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(10),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var pnlSearch = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 10)
            };
            pnlSearch.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pnlSearch.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            pnlSearch.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));

            var lblSearch = new Label { Text = "Search", AutoSize = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 6, 10, 0) };
            txtSearch.Dock = DockStyle.Fill;
            txtSearch.Font = new Font("Segoe UI", 9.5f);
            txtSearch.Margin = new Padding(0, 2, 10, 2);
            // Enter in the search box reloads the list. Marking the key handled and suppressed
            // keeps it from also being processed as ordinary input.
            txtSearch.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    LoadItems();
                }
            };

            btnSearch.Text = "Search";
            btnSearch.Dock = DockStyle.Fill;
            btnSearch.Margin = new Padding(0);
            btnSearch.Click += delegate { LoadItems(); };

            pnlSearch.Controls.Add(lblSearch, 0, 0);
            pnlSearch.Controls.Add(txtSearch, 1, 0);
            pnlSearch.Controls.Add(btnSearch, 2, 0);

            lvItems.Dock = DockStyle.Fill;
            lvItems.Margin = new Padding(0);
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.MultiSelect = false;
            lvItems.Columns.Add("Code", 120);
            lvItems.Columns.Add("Name", 280);
            lvItems.Columns.Add("Barcode", 140);
            lvItems.Columns.Add("Stock", 90, HorizontalAlignment.Right);
            lvItems.Columns.Add("Cost", 90, HorizontalAlignment.Right);
            lvItems.Columns.Add("Price", 90, HorizontalAlignment.Right);
            lvItems.SelectedIndexChanged += delegate { UpdateSelected(); };
            // Double-clicking a row jumps to the quantity box with its text selected, so a typed
            // figure replaces the old one.
            lvItems.DoubleClick += delegate
            {
                if (selected != null)
                {
                    txtQty.Focus();
                    txtQty.SelectAll();
                }
            };

            // Spreads the list's visible width over the six columns. The five fixed columns get
            // compact widths below 760 pixels and wider ones above, and Name takes the rest but
            // never less than 180. Example: a target of 939 gives 120+140+90+90+90 = 530 for the
            // fixed columns, so Name gets 409. A target of 600 gives 449, so Name is held at 180
            // and the rows become wider than the view.
            Action sizeColumns = delegate
            {
                if (lvItems.Columns.Count < 6) return;
                int target = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                // Before the list has a real size the width can be zero or negative. In that case
                // the widths are left alone until the next Resize.
                if (target <= 0) return;
                int codeW = target < 760 ? 100 : 120;
                int barW = target < 760 ? 115 : 140;
                int stockW = target < 760 ? 78 : 90;
                int costW = target < 760 ? 78 : 90;
                int priceW = target < 760 ? 78 : 90;
                int nameW = Math.Max(180, target - codeW - barW - stockW - costW - priceW);
                lvItems.Columns[0].Width = codeW;
                lvItems.Columns[1].Width = nameW;
                lvItems.Columns[2].Width = barW;
                lvItems.Columns[3].Width = stockW;
                lvItems.Columns[4].Width = costW;
                lvItems.Columns[5].Width = priceW;
            };
            lvItems.Resize += delegate { sizeColumns(); };

            var pnlForm = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 10, 0, 0)
            };
            pnlForm.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            pnlForm.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            pnlForm.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var itemRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0, 0, 0, 8)
            };
            itemRow.Controls.Add(new Label { Text = "Product", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
            lblProduct.AutoSize = false;
            lblProduct.BorderStyle = BorderStyle.FixedSingle;
            lblProduct.Size = new Size(430, 28);
            lblProduct.TextAlign = ContentAlignment.MiddleLeft;
            lblProduct.AutoEllipsis = true;
            lblProduct.Margin = new Padding(0, 2, 20, 0);
            itemRow.Controls.Add(lblProduct);
            itemRow.Controls.Add(new Label { Text = "On Hand", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
            lblOnHand.AutoSize = false;
            lblOnHand.BorderStyle = BorderStyle.FixedSingle;
            lblOnHand.Size = new Size(120, 28);
            lblOnHand.TextAlign = ContentAlignment.MiddleRight;
            lblOnHand.Margin = new Padding(0, 2, 0, 0);
            itemRow.Controls.Add(lblOnHand);

            var actionRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0)
            };
            actionRow.Controls.Add(new Label { Text = "Receive Qty", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
            txtQty.Width = 110;
            txtQty.Font = new Font("Segoe UI", 9.5f);
            txtQty.TextAlign = HorizontalAlignment.Right;
            txtQty.Margin = new Padding(0, 2, 18, 0);
            actionRow.Controls.Add(txtQty);
            actionRow.Controls.Add(new Label { Text = "Cost Price", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
            txtCost.Width = 110;
            txtCost.Font = new Font("Segoe UI", 9.5f);
            txtCost.TextAlign = HorizontalAlignment.Right;
            txtCost.Margin = new Padding(0, 2, 18, 0);
            actionRow.Controls.Add(txtCost);
            actionRow.Controls.Add(new Label { Text = "Reason", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
            txtReason.Width = 210;
            // Default reason. It is passed to ReceiveStock exactly as typed, without trimming or
            // checks, so an empty reason also goes through.
            txtReason.Text = "transfer_in";
            txtReason.Font = new Font("Segoe UI", 9.5f);
            txtReason.Margin = new Padding(0, 2, 18, 0);
            actionRow.Controls.Add(txtReason);
            btnReceive.Text = "Receive";
            btnReceive.Size = new Size(110, 34);
            btnReceive.Margin = new Padding(0, 0, 8, 0);
            btnReceive.Click += delegate { Receive(); };
            actionRow.Controls.Add(btnReceive);
            // Close sets DialogResult.Cancel and calls Close, and as CancelButton it also answers
            // the Escape key.
            var btnExit = new Button { Text = "Close", Size = new Size(100, 34), DialogResult = DialogResult.Cancel, Margin = new Padding(0) };
            btnExit.Click += delegate { Close(); };
            actionRow.Controls.Add(btnExit);

            pnlForm.Controls.Add(itemRow, 0, 0);
            pnlForm.Controls.Add(actionRow, 0, 1);

            root.Controls.Add(pnlSearch, 0, 0);
            root.Controls.Add(lvItems, 0, 1);
            root.Controls.Add(pnlForm, 0, 2);
            Controls.Add(root);

            // Enter anywhere on the form clicks Search, including from the quantity and cost
            // boxes. A search reloads the list and clears the selection.
            AcceptButton = btnSearch;
            CancelButton = btnExit;
            sizeColumns();
            // The list is filled while the form is still being constructed, so a load error is
            // reported before the window appears.
            LoadItems();
            // Focus is set in Shown because controls cannot take focus until the form is visible.
            Shown += delegate
            {
                txtSearch.Focus();
                txtSearch.SelectAll();
            };
        }

        /// <summary>
        /// Rebuilds the list from ProductService.Search for the current search text. The selection,
        /// detail labels and cost box are cleared first, so after a reload Receive asks for a
        /// product again. If the query throws, the list stays empty and the error text is shown.
        /// </summary>
        private void LoadItems()
        {
            lvItems.Items.Clear();
            selected = null;
            lblProduct.Text = "";
            lblOnHand.Text = "";
            txtCost.Text = "";

            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    foreach (ProductRecord item in ProductService.Search(cn, txtSearch.Text, true))
                    {
                        // Products without TrackStock set are skipped, so they can never be
                        // selected for a receipt.
                        if (!item.TrackStock) continue;
                        var row = new ListViewItem(item.InternalCode ?? "");
                        row.SubItems.Add(item.Name ?? "");
                        row.SubItems.Add(item.Barcode ?? "");
                        row.SubItems.Add(item.StockOnHand.ToString("0.00"));
                        row.SubItems.Add(item.CostPrice.ToString("0.00"));
                        row.SubItems.Add(item.SellPrice.ToString("0.00"));
                        // The record is kept in Tag so UpdateSelected can recover it without
                        // another query. The stock and cost figures are those from this load, not
                        // a live read.
                        row.Tag = item;
                        lvItems.Items.Add(row);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Receive Stock");
            }
        }

        private void UpdateSelected()
        {
            selected = lvItems.SelectedItems.Count == 0 ? null : lvItems.SelectedItems[0].Tag as ProductRecord;
            lblProduct.Text = selected == null ? "" : selected.InternalCode + " - " + selected.Name;
            lblOnHand.Text = selected == null ? "" : selected.StockOnHand.ToString("0.00");
            // The cost box is prefilled with the current cost at two decimals, so a receipt that
            // leaves the box alone sends that value back. For example, a stored cost of 1.2345
            // shows as 1.23, and 1.23 is what Receive sends.
            txtCost.Text = selected == null ? "" : selected.CostPrice.ToString("0.00");
        }

        private void Receive()
        {
            if (selected == null)
            {
                MessageBox.Show("Select a product first.", "Receive Stock");
                return;
            }

            decimal qty;
            // NumberStyles.Number accepts a sign, thousands separators and a decimal point in the
            // current culture, but no currency symbol. The quantity must be strictly positive: 0
            // and -3 are refused, while 2.5 is accepted.
            if (!decimal.TryParse((txtQty.Text ?? "").Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out qty) || qty <= 0)
            {
                MessageBox.Show("Enter a valid receive qty greater than 0.", "Receive Stock");
                return;
            }

            // An emptied cost box sends null rather than zero. A typed zero is kept as a real
            // cost, because only negative values are refused.
            decimal? costPrice = null;
            string costText = (txtCost.Text ?? "").Trim();
            if (costText.Length > 0)
            {
                decimal parsedCost;
                if (!decimal.TryParse(costText, NumberStyles.Number, CultureInfo.CurrentCulture, out parsedCost) || parsedCost < 0)
                {
                    MessageBox.Show("Enter a valid cost price.", "Receive Stock");
                    return;
                }
                costPrice = parsedCost;
            }

            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    // ProductId comes from the record captured at selection time. The connection
                    // is disposed as soon as the call returns.
                    ProductService.ReceiveStock(cn, new ReceiveStockRequest
                    {
                        ProductId = selected.ProductId,
                        Quantity = qty,
                        CostPrice = costPrice,
                        Reason = txtReason.Text
                    });
                }

                MessageBox.Show("Stock received.", "Receive Stock");
                // After success the quantity box is cleared and the list reloaded, which also
                // clears the selection. On failure the inputs stay in place so the user can try
                // again.
                txtQty.Text = "";
                LoadItems();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Receive failed. " + ex.Message, "Receive Stock");
            }
        }
    }
}
