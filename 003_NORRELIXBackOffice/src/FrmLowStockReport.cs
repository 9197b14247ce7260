/*
 * Shows a resizable window where a store chosen from a list filled from the database during
 * construction is loaded, by the Load button or the Enter key, into a five-column grid of its
 * low-stock items. Each grid row keeps its fetched item object in its Tag. A double-click reads
 * that item back and opens a modal history window for it, paired with the store selected in the
 * combo at that moment. The combo selection is shared state: loading and history each read it when
 * they run, so changing the store without reloading pairs the existing rows with the newly chosen
 * store.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    internal class FrmLowStockReport : Form
    {
        private readonly ComboBox cmbStore = new ComboBox();
        private readonly Button btnLoad = new Button();
        private readonly ListView lvItems = new ListView();
        private readonly Button btnClose = new Button();

        public FrmLowStockReport()
        {
            Text = "Low Stock Report";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(900, 560);
            MinimumSize = new Size(680, 460);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // Three rows: the auto-sized filter group on top, the list taking all remaining
            // height, and the auto-sized footer holding the Close button.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var filter = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            // The label and the button get fixed widths and the combo absorbs all remaining width,
            // so only the combo grows when the form is widened.
            filter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            filter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            filter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
            filter.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lbl = new Label
            {
                Text = "Store",
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                Margin = new Padding(0, 3, 12, 0)
            };
            cmbStore.Dock = DockStyle.Fill;
            cmbStore.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbStore.Margin = new Padding(0, 3, 10, 0);

            btnLoad.Text = "Load";
            btnLoad.Dock = DockStyle.Fill;
            btnLoad.Height = 36;
            btnLoad.Margin = new Padding(0);
            btnLoad.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            // Each click clears and refetches the list for whichever store is selected at that
            // moment.
            btnLoad.Click += (s, e) => LoadItems();

            filter.Controls.Add(lbl, 0, 0);
            filter.Controls.Add(cmbStore, 1, 0);
            filter.Controls.Add(btnLoad, 2, 0);

            var filterGroup = new GroupBox
            {
                Text = "Store Filter",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 10)
            };
            filterGroup.Controls.Add(filter);

            lvItems.Dock = DockStyle.Fill;
            lvItems.Margin = new Padding(0);
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.MultiSelect = false;
            lvItems.Columns.Add("SKU", 150);
            lvItems.Columns.Add("Name", 350);
            lvItems.Columns.Add("On Hand", 100, HorizontalAlignment.Right);
            lvItems.Columns.Add("Min", 100, HorizontalAlignment.Right);
            lvItems.Columns.Add("Unit", 90, HorizontalAlignment.Center);
            lvItems.DoubleClick += (s, e) => ShowItemHistory();
            // Keeps the four fixed columns at their widths and gives the Name column whatever
            // width is left, with a floor of 220.
            Action resizeColumns = () =>
            {
                // Guards the index accesses below in case columns are ever removed.
                if (lvItems.Columns.Count < 5) return;
                // Room is reserved for a vertical scroll bar even when none is shown, so adding
                // rows never pushes the last column out of view.
                int total = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                if (total <= 0) return;
                int skuW = 150;
                int onHandW = 100;
                int minW = 100;
                int unitW = 90;
                // With a total of 855 the fixed columns take 440 and Name gets 415; with a total
                // of 600 Name stays at 220, so the row is wider than the list and scrolls
                // horizontally.
                int nameW = Math.Max(220, total - skuW - onHandW - minW - unitW);
                lvItems.Columns[0].Width = skuW;
                lvItems.Columns[1].Width = nameW;
                lvItems.Columns[2].Width = onHandW;
                lvItems.Columns[3].Width = minW;
                lvItems.Columns[4].Width = unitW;
            };
            // Runs on every resize of the list; it is also called once at the end of the
            // constructor so the widths are right before the first resize happens.
            lvItems.Resize += (s, e) => resizeColumns();

            btnClose.Text = "Close";
            btnClose.Size = new Size(110, 40);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            // The DialogResult only closes a form shown modally, while the Click handler also
            // closes it when it is shown modelessly.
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

            root.Controls.Add(filterGroup, 0, 0);
            root.Controls.Add(lvItems, 0, 1);
            root.Controls.Add(footer, 0, 2);
            Controls.Add(root);

            // Enter runs Load and Escape presses Close from anywhere on the form.
            AcceptButton = btnLoad;
            CancelButton = btnClose;

            // Stores are fetched during construction, so a database error shows its message box
            // before the form appears.
            LoadStores();
            resizeColumns();
            Shown += (s, e) =>
            {
                // With no stores loaded, focus goes to Close, since the empty combo and Load can
                // do nothing.
                if (cmbStore.Items.Count > 0) cmbStore.Focus();
                else btnClose.Focus();
            };
        }

        private void LoadStores()
        {
            // DisplayMember must be set before items are added so each store shows its
            // DisplayName. Clearing first means calling this again never duplicates entries.
            cmbStore.DisplayMember = "DisplayName";
            cmbStore.Items.Clear();
            try
            {
                using (var conn = DbHelper.Open())
                {
                    foreach (var item in DbHelper.GetStores(conn))
                        cmbStore.Items.Add(item);
                    // Selecting the first store lets Load work at once; with no stores
                    // SelectedItem stays null and LoadItems does nothing.
                    if (cmbStore.Items.Count > 0)
                        cmbStore.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported and swallowed; stores added before the failure stay in
                // the combo.
                MessageBox.Show("Load failed. " + ex.Message, "Low Stock Report");
            }
        }

        private void LoadItems()
        {
            // Clearing before the null check and the query means an empty selection or a failed
            // load leaves an empty list rather than rows from the previous store.
            lvItems.Items.Clear();
            var store = cmbStore.SelectedItem as StoreItem;
            if (store == null) return;
            try
            {
                using (var conn = DbHelper.Open())
                {
                    var items = DbHelper.GetLowStockItems(conn, store.Id);
                    foreach (var it in items)
                    {
                        var lvi = new ListViewItem(it.Sku);
                        lvi.SubItems.Add(it.Name);
                        // Quantities always show two decimals, for example 3 as "3.00" and 2.5 as
                        // "2.50".
                        lvi.SubItems.Add(it.OnHand.ToString("0.00"));
                        lvi.SubItems.Add(it.MinStock.ToString("0.00"));
                        lvi.SubItems.Add(it.Unit);
                        // The Tag carries the whole item so ShowItemHistory can recover its Id
                        // without parsing the displayed text.
                        lvi.Tag = it;
                        lvItems.Items.Add(lvi);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Low Stock Report");
            }
        }

        private void ShowItemHistory()
        {
            if (lvItems.SelectedItems.Count == 0) return;
            // The as-cast yields null for any other Tag, and together with a non-positive Id that
            // means nothing opens.
            var item = lvItems.SelectedItems[0].Tag as StockItem;
            if (item == null || item.Id <= 0) return;

            // The store comes from the combo now, not from when the list was loaded; with no
            // selection both store values are passed as null.
            var store = cmbStore.SelectedItem as StoreItem;
            long? storeId = store == null ? (long?)null : store.Id;
            string storeName = store == null ? null : store.DisplayName;

            // The history window is modal with this form as owner and is disposed as soon as it
            // closes.
            using (var frm = new FrmStockItemHistory(item.Id, item.Sku, item.Name, storeId, storeName))
                frm.ShowDialog(this);
        }
    }
}
