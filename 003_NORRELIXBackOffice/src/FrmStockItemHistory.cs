/*
 * Shows the stock movements of one item in a resizable dialog. The item, optional store and labels
 * are fixed when the form is built; only the date bounds change later. The constructor builds the
 * layout, links each date checkbox to its picker, sizes the columns and calls LoadItems once, so
 * the list is already filled before the form appears. The Load button calls LoadItems again with
 * the current checkbox and picker state. Each load opens its own connection through DbHelper and
 * rebuilds the list from scratch.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal class FrmStockItemHistory : Form
    {
        private readonly long _stockItemId;
        /// <summary>
        /// Null means no store filter; the value is passed unchanged to GetStockMovementsByItem on
        /// every load.
        /// </summary>
        private readonly long? _storeId;
        /// <summary>
        /// Used only for the store label and never in the query.
        /// </summary>
        private readonly string _storeLabel;
        private readonly string _sku;
        private readonly string _name;
        private readonly Label lblItem = new Label();
        private readonly Label lblStore = new Label();
        private readonly DateTimePicker dtFrom = new DateTimePicker();
        private readonly DateTimePicker dtTo = new DateTimePicker();
        private readonly CheckBox chkFrom = new CheckBox();
        private readonly CheckBox chkTo = new CheckBox();
        private readonly Button btnLoad = new Button();
        private readonly ListView lvItems = new ListView();
        private readonly Button btnClose = new Button();

        /// <summary>
        /// Null text arguments become empty strings, so the fields that hold them are never null
        /// after construction.
        /// </summary>
        public FrmStockItemHistory(long stockItemId, string sku, string name, long? storeId = null, string storeLabel = null)
        {
            _stockItemId = stockItemId;
            _sku = sku ?? string.Empty;
            _name = name ?? string.Empty;
            _storeId = storeId;
            _storeLabel = storeLabel ?? string.Empty;

            Text = "Stock Item History";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(860, 520);
            MinimumSize = new Size(660, 440);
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

            var topPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 3,
                Margin = new Padding(0, 0, 0, 10)
            };
            topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            topPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            topPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            topPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            lblItem.Text = "Item: " + _sku + " - " + _name;
            lblItem.Dock = DockStyle.Top;
            lblItem.AutoSize = false;
            lblItem.Height = 24;
            lblItem.AutoEllipsis = true;
            lblItem.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            lblItem.Margin = new Padding(0, 0, 0, 2);

            // A non-blank store label wins. Without one, a store id alone shows "Filtered" and no
            // id shows "All".
            lblStore.Text = !string.IsNullOrWhiteSpace(_storeLabel)
                ? "Store: " + _storeLabel
                : (_storeId.HasValue ? "Store: Filtered" : "Store: All");
            lblStore.Dock = DockStyle.Top;
            lblStore.AutoSize = false;
            lblStore.Height = 22;
            lblStore.AutoEllipsis = true;
            lblStore.Margin = new Padding(0, 0, 0, 6);

            FlowLayoutPanel filterPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0)
            };

            chkFrom.Text = "From";
            chkFrom.AutoSize = true;
            // Both checkboxes start cleared, so the load at the end of the constructor runs with
            // no date bounds.
            chkFrom.Checked = false;
            chkFrom.Margin = new Padding(0, 6, 6, 0);
            dtFrom.Width = 130;
            dtFrom.Format = DateTimePickerFormat.Custom;
            dtFrom.CustomFormat = "yyyy-MM-dd";
            dtFrom.Enabled = false;
            dtFrom.Margin = new Padding(0, 2, 18, 0);
            // Only the enabled state follows the checkbox. LoadItems reads Checked rather than
            // Enabled, so the checkbox alone decides whether the bound applies.
            chkFrom.CheckedChanged += (s, e) => dtFrom.Enabled = chkFrom.Checked;

            chkTo.Text = "To";
            chkTo.AutoSize = true;
            chkTo.Checked = false;
            chkTo.Margin = new Padding(0, 6, 6, 0);
            dtTo.Width = 130;
            dtTo.Format = DateTimePickerFormat.Custom;
            dtTo.CustomFormat = "yyyy-MM-dd";
            dtTo.Enabled = false;
            dtTo.Margin = new Padding(0, 2, 18, 0);
            chkTo.CheckedChanged += (s, e) => dtTo.Enabled = chkTo.Checked;

            btnLoad.Text = "Load";
            btnLoad.Size = new Size(90, 32);
            btnLoad.Margin = new Padding(0);
            btnLoad.Click += (s, e) => LoadItems();

            filterPanel.Controls.Add(chkFrom);
            filterPanel.Controls.Add(dtFrom);
            filterPanel.Controls.Add(chkTo);
            filterPanel.Controls.Add(dtTo);
            filterPanel.Controls.Add(btnLoad);

            topPanel.Controls.Add(lblItem, 0, 0);
            topPanel.Controls.Add(lblStore, 0, 1);
            topPanel.Controls.Add(filterPanel, 0, 2);

            lvItems.Dock = DockStyle.Fill;
            lvItems.Margin = new Padding(0);
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.Columns.Add("Date", 160);
            lvItems.Columns.Add("Store", 100);
            lvItems.Columns.Add("Qty", 90, HorizontalAlignment.Right);
            lvItems.Columns.Add("Reason", 260);
            // Picks a narrow or wide column set from the space left after the scroll bar. With a
            // 17-pixel scroll bar, a 700-pixel list leaves 679: 160+100+90, and Reason gets 329. A
            // 600-pixel list leaves 579: 135+80+75, and Reason gets 289. Reason never drops below
            // 180, so very narrow lists scroll sideways.
            Action sizeColumns = () =>
            {
                // Stops here if there are fewer than four columns, so the indexing below cannot
                // run out of range.
                if (lvItems.Columns.Count < 4) return;
                int available = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                // Skips sizing while the list has no usable width, for example before layout or
                // when minimized.
                if (available <= 0) return;
                int dateWidth = available < 650 ? 135 : 160;
                int storeWidth = available < 650 ? 80 : 100;
                int qtyWidth = available < 650 ? 75 : 90;
                int reasonWidth = Math.Max(180, available - dateWidth - storeWidth - qtyWidth);
                lvItems.Columns[0].Width = dateWidth;
                lvItems.Columns[1].Width = storeWidth;
                lvItems.Columns[2].Width = qtyWidth;
                lvItems.Columns[3].Width = reasonWidth;
            };
            // Sizes the columns again on every resize of the list, so Reason takes up any spare
            // width.
            lvItems.Resize += (s, e) => sizeColumns();

            btnClose.Text = "Close";
            btnClose.Size = new Size(100, 36);
            btnClose.Margin = new Padding(0);
            // Together with CancelButton below, this makes Esc close the form as Cancel.
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += (s, e) => Close();

            FlowLayoutPanel buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0)
            };
            buttonPanel.Controls.Add(btnClose);

            root.Controls.Add(topPanel, 0, 0);
            root.Controls.Add(lvItems, 0, 1);
            root.Controls.Add(buttonPanel, 0, 2);
            Controls.Add(root);

            CancelButton = btnClose;
            // Sizes the columns once now, because no Resize event may fire before the first paint.
            sizeColumns();
            // The query runs inside the constructor. A failure shows its message box before the
            // form is visible.
            LoadItems();
        }

        private void LoadItems()
        {
            lvItems.Items.Clear();
            // The lower bound is midnight at the start of the chosen day.
            DateTime? fromDate = chkFrom.Checked ? (DateTime?)dtFrom.Value.Date : null;
            // The upper bound is the last whole second of the chosen day, so a day D becomes D
            // 23:59:59 and movements during D are included.
            DateTime? toDate = chkTo.Checked ? dtTo.Value.Date.AddDays(1).AddSeconds(-1) : (DateTime?)null;
            try
            {
                // The connection is disposed when the using block ends, even when the query
                // throws.
                using (MySqlConnection conn = DbHelper.Open())
                {
                    var rows = DbHelper.GetStockMovementsByItem(conn, _stockItemId, _storeId, fromDate, toDate);
                    foreach (var row in rows)
                    {
                        var lvItem = new ListViewItem(row.Date.ToString("yyyy-MM-dd HH:mm"));
                        lvItem.SubItems.Add(row.StoreCode);
                        lvItem.SubItems.Add(row.Qty.ToString("0.00"));
                        lvItem.SubItems.Add(row.Reason);
                        lvItems.Items.Add(lvItem);
                    }
                }
            }
            catch (Exception ex)
            {
                // The list was cleared before the query, so after an error it holds only the rows
                // added before the exception.
                MessageBox.Show("Load failed. " + ex.Message, "Stock Item History");
            }
        }
    }
}
