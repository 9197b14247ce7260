/*
 * Shows one received-goods voucher in a resizable dialog: a header block with store, date,
 * supplier, invoice, delivery note, VAT and totals, and below it a read-only grid of the voucher's
 * item lines. The constructor builds the layout, and loading waits for the form's Shown event.
 * LoadData opens one connection and fetches the header by voucher number, then fetches the lines
 * by the header's Id. Loading is guarded by a flag that also disables the grid and the Close
 * button. Column widths are recomputed on every resize so the description column takes the spare
 * width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal class FrmGrvLines : Form
    {
        /// <summary>
        /// Voucher number passed by the caller, with null turned into an empty string; used only as
        /// the lookup key in LoadData.
        /// </summary>
        private readonly string _grvNo;
        /// <summary>
        /// True while LoadData is running; a nested call sees it and returns at once instead of
        /// clearing and refilling the grid a second time.
        /// </summary>
        private bool _loading;

        private readonly Label lblHeader = new Label();
        private readonly Label lblSupplier = new Label();
        private readonly Label lblInvoice = new Label();
        private readonly Label lblVat = new Label();
        private readonly Label lblTotals = new Label();
        private readonly ListView lvItems = new ListView();
        private readonly Button btnClose = new Button();

        public FrmGrvLines(string grvNo)
        {
            _grvNo = grvNo ?? string.Empty;
            Text = "GRV Details";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(900, 560);
            MinimumSize = new Size(720, 480);

            BuildLayout();
            ConfigureList();
            CancelButton = btnClose;

            // Columns are sized before the load so rows are added against the real client width;
            // deferring the load to Shown lets the window appear before the database round trip.
            Shown += delegate
            {
                SizeColumns();
                LoadData();
            };
            Resize += delegate { SizeColumns(); };
        }

        private void BuildLayout()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(10)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Header and button rows take their natural height, and the middle row with the grid
            // takes all remaining height.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var header = BuildHeader();

            btnClose.Text = "Close";
            btnClose.Size = new Size(100, 36);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            // Together with CancelButton, this lets Escape close the dialog the same way the
            // button does.
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += delegate { Close(); };

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0)
            };
            actions.Controls.Add(btnClose);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(lvItems, 0, 1);
            root.Controls.Add(actions, 0, 2);
            Controls.Add(root);
        }

        private Control BuildHeader()
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 4,
                Padding = new Padding(4),
                Margin = new Padding(0, 0, 0, 10),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 50),
                    new ColumnStyle(SizeType.Percent, 50)
                },
                RowStyles =
                {
                    new RowStyle(SizeType.AutoSize),
                    new RowStyle(SizeType.AutoSize),
                    new RowStyle(SizeType.AutoSize),
                    new RowStyle(SizeType.AutoSize)
                }
            };

            ConfigureHeaderLabel(lblHeader, true);
            ConfigureHeaderLabel(lblSupplier, false);
            ConfigureHeaderLabel(lblInvoice, false);
            ConfigureHeaderLabel(lblVat, false);
            ConfigureHeaderLabel(lblTotals, true);
            lblTotals.TextAlign = ContentAlignment.MiddleRight;

            panel.Controls.Add(lblHeader, 0, 0);
            // The first three header rows span both columns; only the last row is split, with VAT
            // on the left and totals right-aligned on the right.
            panel.SetColumnSpan(lblHeader, 2);
            panel.Controls.Add(lblSupplier, 0, 1);
            panel.SetColumnSpan(lblSupplier, 2);
            panel.Controls.Add(lblInvoice, 0, 2);
            panel.SetColumnSpan(lblInvoice, 2);
            panel.Controls.Add(lblVat, 0, 3);
            panel.Controls.Add(lblTotals, 1, 3);

            return panel;
        }

        private static void ConfigureHeaderLabel(Label label, bool emphasize)
        {
            // A fixed height with AutoEllipsis cuts long supplier or invoice text with an ellipsis
            // instead of growing the header.
            label.AutoSize = false;
            label.Dock = DockStyle.Top;
            label.Height = emphasize ? 26 : 23;
            label.AutoEllipsis = true;
            label.Margin = new Padding(0, 0, 8, 2);
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Font = new Font("Segoe UI", emphasize ? 10F : 9F, emphasize ? FontStyle.Bold : FontStyle.Regular);
        }

        private void ConfigureList()
        {
            lvItems.Dock = DockStyle.Fill;
            lvItems.Margin = new Padding(0);
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.MultiSelect = false;
            // These starting widths are overwritten by SizeColumns once the form is shown.
            lvItems.Columns.Add("SKU", 130);
            lvItems.Columns.Add("Description", 320);
            lvItems.Columns.Add("Qty", 80, HorizontalAlignment.Right);
            lvItems.Columns.Add("Cost", 90, HorizontalAlignment.Right);
            lvItems.Columns.Add("Line Total", 100, HorizontalAlignment.Right);
        }

        private void LoadData()
        {
            // The flag is set before any work so that re-entry during the load is refused.
            if (_loading) return;
            SetLoadingState(true);
            // BeginUpdate stops the grid repainting per row; the finally block always pairs it
            // with EndUpdate, even after an error.
            lvItems.BeginUpdate();
            try
            {
                lvItems.Items.Clear();
                using (var conn = DbHelper.Open())
                {
                    var header = DbHelper.GetGrvHeader(conn, _grvNo);
                    // A null header is treated as an unknown voucher: a message is shown and the
                    // dialog closes without filling the grid.
                    if (header == null)
                    {
                        MessageBox.Show("GRV not found.", "GRV Details", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        Close();
                        return;
                    }

                    // Dates show as year-month-day with 24-hour time, and every amount uses two
                    // decimals, so 15 prints as 15.00.
                    lblHeader.Text = "GRV: " + header.GrvNo + "   Store: " + header.StoreCode + "   Date: " + header.Date.ToString("yyyy-MM-dd HH:mm");
                    lblSupplier.Text = "Supplier: " + header.Supplier;
                    lblInvoice.Text = "Invoice: " + header.Invoice + "   Delivery: " + header.DeliveryNote;
                    lblVat.Text = "VAT %: " + header.VatPercent.ToString("0.00");
                    lblTotals.Text = "Subtotal: " + header.Subtotal.ToString("0.00") + "   VAT: " + header.VatAmount.ToString("0.00") + "   Total: " + header.Total.ToString("0.00");

                    // Lines are looked up by the header's Id rather than the voucher number and
                    // reuse the same open connection.
                    var lines = DbHelper.GetGrvLines(conn, header.Id);
                    foreach (var line in lines)
                    {
                        var item = new ListViewItem(line.Sku);
                        item.SubItems.Add(line.Description);
                        item.SubItems.Add(line.Qty.ToString("0.00"));
                        item.SubItems.Add(line.Cost.ToString("0.00"));
                        item.SubItems.Add(line.LineTotal.ToString("0.00"));
                        lvItems.Items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves the grid in whatever state it reached and only reports the
                // message; the dialog stays open.
                MessageBox.Show("Load failed. " + ex.Message, "GRV Details", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // The finally block re-enables the controls and resizes the columns whether the
                // load succeeded, failed or returned early.
                lvItems.EndUpdate();
                SetLoadingState(false);
                SizeColumns();
            }
        }

        private void SetLoadingState(bool loading)
        {
            // Disables the grid and Close button and shows the wait cursor while loading is true;
            // the reverse call restores them.
            _loading = loading;
            UseWaitCursor = loading;
            lvItems.Enabled = !loading;
            btnClose.Enabled = !loading;
        }

        private void SizeColumns()
        {
            // Skips sizing if the five columns have not been added yet.
            if (lvItems.Columns.Count < 5) return;
            // Usable width reserves room for a vertical scroll bar plus 4 pixels; with a 900-pixel
            // grid and a 17-pixel scroll bar that is 879.
            var usableWidth = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
            if (usableWidth <= 0) return;
            // Below 760 usable pixels every fixed column switches to a narrower width.
            var skuWidth = usableWidth < 760 ? 110 : 130;
            var qtyWidth = usableWidth < 760 ? 68 : 80;
            var costWidth = usableWidth < 760 ? 80 : 90;
            var lineTotalWidth = usableWidth < 760 ? 90 : 100;
            // Description takes what is left but never less than 180. At 879: 879 − 130 − 80 − 90
            // − 100 = 479. At 700: 700 − 110 − 68 − 80 − 90 = 352. At 400 the remainder 52 is
            // raised to 180, so the row is wider than the grid.
            var descWidth = Math.Max(180, usableWidth - skuWidth - qtyWidth - costWidth - lineTotalWidth);
            lvItems.Columns[0].Width = skuWidth;
            lvItems.Columns[1].Width = descWidth;
            lvItems.Columns[2].Width = qtyWidth;
            lvItems.Columns[3].Width = costWidth;
            lvItems.Columns[4].Width = lineTotalWidth;
        }
    }
}
