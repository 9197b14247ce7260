/*
 * Lets staff enter a physical count for a stock-tracked product so that ProductService.CountStock
 * corrects the on-hand figure. LoadItems fills the list and resets the selection. UpdateSelected
 * copies the chosen row's record into selected and prefills the count with the current on-hand
 * quantity. ApplyCount validates the count, sends one request on its own connection and reloads.
 * The layout and column sizing match the receive screen, with Min and Unit columns in place of the
 * prices.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal class FrmStockCountSimple : Form
    {
        private readonly TextBox txtSearch = new TextBox();
        private readonly Button btnSearch = new Button();
        private readonly ListView lvItems = new ListView();

        private readonly Label lblProduct = new Label();
        private readonly Label lblOnHand = new Label();
        private readonly TextBox txtCounted = new TextBox();
        private readonly TextBox txtReason = new TextBox();

        /// <summary>
        /// Record behind the chosen row. Every reload resets it to null, and ApplyCount refuses to
        /// run without it.
        /// </summary>
        private ProductRecord selected;

        public FrmStockCountSimple()
        {
            Text = "Stock Count";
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
            // Enter in the search box reloads the list instead of being processed as normal input.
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
            lvItems.Columns.Add("On Hand", 90, HorizontalAlignment.Right);
            lvItems.Columns.Add("Min", 90, HorizontalAlignment.Right);
            lvItems.Columns.Add("Unit", 90);
            // Selecting or deselecting a row rewrites the count box, so a count typed before
            // changing rows is replaced.
            lvItems.SelectedIndexChanged += delegate { UpdateSelected(); };

            // Same width rule with this screen's columns. Below 760 pixels the fixed columns take
            // 100+115+78+72+70 = 435, otherwise 120+140+90+90+90 = 530, and Name takes the rest
            // with a floor of 180. Example: a target of 700 leaves 265 for Name, while a target of
            // 560 would leave 125, so Name is held at 180.
            Action sizeColumns = delegate
            {
                if (lvItems.Columns.Count < 6) return;
                int target = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                // A zero or negative width, as before the list is laid out, leaves the columns
                // unchanged until the next Resize.
                if (target <= 0) return;
                int codeW = target < 760 ? 100 : 120;
                int barW = target < 760 ? 115 : 140;
                int onHandW = target < 760 ? 78 : 90;
                int minW = target < 760 ? 72 : 90;
                int unitW = target < 760 ? 70 : 90;
                int nameW = Math.Max(180, target - codeW - barW - onHandW - minW - unitW);
                lvItems.Columns[0].Width = codeW;
                lvItems.Columns[1].Width = nameW;
                lvItems.Columns[2].Width = barW;
                lvItems.Columns[3].Width = onHandW;
                lvItems.Columns[4].Width = minW;
                lvItems.Columns[5].Width = unitW;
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
            actionRow.Controls.Add(new Label { Text = "Counted Qty", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
            txtCounted.Width = 120;
            txtCounted.TextAlign = HorizontalAlignment.Right;
            txtCounted.Font = new Font("Segoe UI", 9.5f);
            txtCounted.Margin = new Padding(0, 2, 18, 0);
            actionRow.Controls.Add(txtCounted);
            actionRow.Controls.Add(new Label { Text = "Reason", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
            txtReason.Width = 250;
            // Default reason sent with each count exactly as typed. It is neither trimmed nor
            // validated.
            txtReason.Text = "stock_take";
            txtReason.Font = new Font("Segoe UI", 9.5f);
            txtReason.Margin = new Padding(0, 2, 18, 0);
            actionRow.Controls.Add(txtReason);
            var btnApply = new Button { Text = "Apply Count", Size = new Size(120, 34), Margin = new Padding(0, 0, 8, 0) };
            btnApply.Click += delegate { ApplyCount(); };
            actionRow.Controls.Add(btnApply);
            // Close returns DialogResult.Cancel and, as CancelButton, also answers Escape.
            var btnExit = new Button { Text = "Close", Size = new Size(100, 34), DialogResult = DialogResult.Cancel, Margin = new Padding(0) };
            btnExit.Click += delegate { Close(); };
            actionRow.Controls.Add(btnExit);

            pnlForm.Controls.Add(itemRow, 0, 0);
            pnlForm.Controls.Add(actionRow, 0, 1);

            root.Controls.Add(pnlSearch, 0, 0);
            root.Controls.Add(lvItems, 0, 1);
            root.Controls.Add(pnlForm, 0, 2);
            Controls.Add(root);

            // Enter in the count or reason box runs a search rather than applying the count. The
            // search reloads the list and clears the selection.
            AcceptButton = btnSearch;
            CancelButton = btnExit;
            sizeColumns();
            // Loads during construction, so a database error is reported before the window is
            // shown.
            LoadItems();
        }

        /// <summary>
        /// Rebuilds the list for the current search text. Selection and labels are cleared first,
        /// and if the query fails the list stays empty and the error is shown.
        /// </summary>
        private void LoadItems()
        {
            lvItems.Items.Clear();
            selected = null;
            lblProduct.Text = "";
            lblOnHand.Text = "";

            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    foreach (ProductRecord item in ProductService.Search(cn, txtSearch.Text, true))
                    {
                        // Untracked products are skipped, so only items with TrackStock set can be
                        // counted.
                        if (!item.TrackStock) continue;
                        var row = new ListViewItem(item.InternalCode ?? "");
                        row.SubItems.Add(item.Name ?? "");
                        row.SubItems.Add(item.Barcode ?? "");
                        row.SubItems.Add(item.StockOnHand.ToString("0.00"));
                        // Min and on-hand values use two decimals in the current culture; for
                        // example, 3 becomes 3.00.
                        row.SubItems.Add(item.MinStock.ToString("0.00"));
                        row.SubItems.Add(item.Unit ?? "");
                        // Tag carries the loaded record, so the on-hand figure shown and prefilled
                        // is the one from this load.
                        row.Tag = item;
                        lvItems.Items.Add(row);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Stock Count");
            }
        }

        private void UpdateSelected()
        {
            selected = lvItems.SelectedItems.Count == 0 ? null : lvItems.SelectedItems[0].Tag as ProductRecord;
            lblProduct.Text = selected == null ? "" : selected.InternalCode + " - " + selected.Name;
            lblOnHand.Text = selected == null ? "" : selected.StockOnHand.ToString("0.00");
            // The count box starts at the current on-hand value at two decimals, so applying
            // without editing sends that figure back. For example, an on-hand of 4.126 prefills
            // 4.13, and that rounded figure is what gets sent if the box is left alone.
            txtCounted.Text = selected == null ? "" : selected.StockOnHand.ToString("0.00");
        }

        /// <summary>
        /// Validates the count and sends one StockCountRequest for the selected product. The
        /// message it shows depends on the delta that CountStock returns.
        /// </summary>
        private void ApplyCount()
        {
            if (selected == null)
            {
                MessageBox.Show("Select a product first.", "Stock Count");
                return;
            }

            decimal counted;
            // Zero is accepted as a count. Only unparsable or negative input, such as -1 or abc,
            // is refused.
            if (!decimal.TryParse((txtCounted.Text ?? "").Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out counted) || counted < 0)
            {
                MessageBox.Show("Enter a valid counted qty.", "Stock Count");
                return;
            }

            try
            {
                // delta is declared outside the using block so that it outlives the connection and
                // can choose the message.
                decimal delta;
                using (MySqlConnection cn = DbHelper.Open())
                {
                    delta = ProductService.CountStock(cn, new StockCountRequest
                    {
                        ProductId = selected.ProductId,
                        CountedQty = counted,
                        Reason = txtReason.Text
                    });
                }

                // A returned delta of 0 shows the no-change message. Any other value, positive or
                // negative, shows the applied message, and then the list reloads with fresh
                // figures.
                MessageBox.Show(delta == 0 ? "No stock change was needed." : "Stock count applied.", "Stock Count");
                LoadItems();
            }
            catch (Exception ex)
            {
                // On failure the list is not reloaded, and the typed count stays in place for
                // another attempt.
                MessageBox.Show("Apply failed. " + ex.Message, "Stock Count");
            }
        }
    }
}
