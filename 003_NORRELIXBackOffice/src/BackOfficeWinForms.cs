/*
 * Builds two back-office windows in code. The receipts window takes a fixed period and optional
 * store, cashier and till filters when it is constructed. Each load queries sales through
 * DbHelper, with the receipt text box as an extra filter, and keeps each row object in its list
 * item's Tag. Preview fetches receipt text through that Tag, and CSV export writes the visible
 * cells. The stores menu adds one button per screen the user may open, each opening a tab through
 * TabHost, plus a Back button, and widens the buttons to fit the panel.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal class FrmSalesReceipts : Form
    {
        /// <summary>
        /// These filters are fixed for the life of the window and are passed to the query on every
        /// load, nulls included. Only the receipt text changes between loads.
        /// </summary>
        private readonly long? _storeId;
        private readonly long? _cashierId;
        private readonly long? _terminalId;
        private readonly DateTime _from;
        private readonly DateTime _to;
        private readonly ListView lvItems = new ListView();
        private readonly Button btnPreview = new Button();
        private readonly Button btnClose = new Button();
        private readonly TextBox txtReceipt = new TextBox();
        private readonly Button btnSearch = new Button();
        private readonly Button btnExport = new Button();

        public FrmSalesReceipts(string title, DateTime from, DateTime to, long? storeId = null, long? cashierId = null, long? terminalId = null)
        {
            _from = from;
            _to = to;
            _storeId = storeId;
            _cashierId = cashierId;
            _terminalId = terminalId;

            Text = title; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true; MinimizeBox = true; AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(980,580); MinimumSize = new Size(760,460);

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(10), Margin = new Padding(0) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var searchBar = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 4, RowCount = 1, Margin = new Padding(0,0,0,10) };
            searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,100));
            searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,110));

            var lblSearch = new Label { Text = "Receipt", AutoSize = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0,6,10,0) };
            txtReceipt.Dock = DockStyle.Fill; txtReceipt.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular); txtReceipt.Margin = new Padding(0,2,10,2);
            // Enter reloads the list here and is marked handled and suppressed, so the key press
            // goes no further.
            txtReceipt.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.Handled = true; e.SuppressKeyPress = true; LoadItems(); } };

            btnSearch.Text = "Search"; btnSearch.Dock = DockStyle.Fill; btnSearch.Margin = new Padding(0,0,8,0);
            btnSearch.Click += (_, __) => LoadItems();

            btnExport.Text = "Export CSV"; btnExport.Dock = DockStyle.Fill; btnExport.Margin = new Padding(0);
            btnExport.Click += (_, __) => ExportListViewToCsv(lvItems, "sales_receipts.csv");

            searchBar.Controls.Add(lblSearch,0,0);
            searchBar.Controls.Add(txtReceipt,1,0);
            searchBar.Controls.Add(btnSearch,2,0);
            searchBar.Controls.Add(btnExport,3,0);

            lvItems.Dock = DockStyle.Fill; lvItems.Margin = new Padding(0); lvItems.View = View.Details; lvItems.FullRowSelect = true; lvItems.GridLines = true; lvItems.HideSelection = false; lvItems.MultiSelect = false;
            lvItems.Columns.Add("Receipt",150);
            lvItems.Columns.Add("Date",145);
            lvItems.Columns.Add("Cashier",150);
            lvItems.Columns.Add("Till",100);
            lvItems.Columns.Add("Status",90);
            lvItems.Columns.Add("Total",90,HorizontalAlignment.Right);
            lvItems.Columns.Add("Cash",90,HorizontalAlignment.Right);
            lvItems.Columns.Add("Card",90,HorizontalAlignment.Right);
            lvItems.Columns.Add("Lay-By",90,HorizontalAlignment.Right);
            lvItems.DoubleClick += (_, __) => PreviewReceipt();
            // Preview stays enabled only while a row is selected. It starts disabled.
            lvItems.SelectedIndexChanged += (_, __) => btnPreview.Enabled = lvItems.SelectedItems.Count > 0;

            // Fits the nine columns to the list width. Below 850 pixels the fixed columns shrink,
            // and Cashier takes whatever is left, never under 120. Example: w = 1000 gives
            // 150+145+100+90+4*90 = 845, so Cashier gets 155. At w = 800 the fixed columns take
            // 705, so Cashier gets the 120 minimum and the row is wider than the view.
            Action resizeColumns = () =>
            {
                // The width assignments below index columns 0 to 8, so all nine must exist.
                if (lvItems.Columns.Count < 9) return;
                // Room for a vertical scroll bar and a small margin is always subtracted, whether
                // or not a scroll bar is showing.
                int w = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4; if (w <= 0) return;
                int receipt = w < 850 ? 125 : 150;
                int date = w < 850 ? 125 : 145;
                int till = w < 850 ? 80 : 100;
                int status = w < 850 ? 75 : 90;
                int money = w < 850 ? 75 : 90;
                int cashier = Math.Max(120, w - receipt - date - till - status - money * 4);
                lvItems.Columns[0].Width = receipt; lvItems.Columns[1].Width = date; lvItems.Columns[2].Width = cashier; lvItems.Columns[3].Width = till; lvItems.Columns[4].Width = status; lvItems.Columns[5].Width = money; lvItems.Columns[6].Width = money; lvItems.Columns[7].Width = money; lvItems.Columns[8].Width = money;
            };
            lvItems.Resize += (_, __) => resizeColumns();

            btnPreview.Text = "Preview"; btnPreview.Size = new Size(100,36); btnPreview.Margin = new Padding(8,0,0,0); btnPreview.Enabled = false;
            btnPreview.Click += (_, __) => PreviewReceipt();

            btnClose.Text = "Close"; btnClose.Size = new Size(100,36); btnClose.Margin = new Padding(8,0,0,0);
            // The Cancel result together with CancelButton makes Escape close the window. The
            // Click handler also calls Close directly.
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += (_, __) => Close();

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0,10,0,0) };
            // With right-to-left flow, Close is added first and sits at the far right, with
            // Preview to its left.
            bottom.Controls.Add(btnClose); bottom.Controls.Add(btnPreview);

            root.Controls.Add(searchBar,0,0); root.Controls.Add(lvItems,0,1); root.Controls.Add(bottom,0,2);
            Controls.Add(root);
            AcceptButton = btnSearch; CancelButton = btnClose;
            // Columns are sized and the first load runs inside the constructor, so a database
            // error shows its message box before the window appears.
            resizeColumns(); LoadItems();
            Shown += (_, __) => { txtReceipt.Focus(); txtReceipt.SelectAll(); };
        }

        /// <summary>
        /// Reloads the list from scratch. Old rows are cleared first, so a failed query leaves the
        /// list empty and reports the error in a message box instead of throwing. The trimmed
        /// receipt text is passed even when it is empty.
        /// </summary>
        private void LoadItems()
        {
            lvItems.Items.Clear();
            try
            {
                using (var connection = DbHelper.Open())
                {
                    string receiptText = (txtReceipt.Text ?? string.Empty).Trim();
                    foreach (var row in DbHelper.GetSalesReceipts(connection, _from, _to, _storeId, _cashierId, _terminalId, receiptText))
                    {
                        var item = new ListViewItem(row.ReceiptNo);
                        item.SubItems.Add(row.Date.ToString("yyyy-MM-dd HH:mm"));
                        // Null text fields show as empty cells. The money columns are printed with
                        // two decimals, so 12.5 appears as 12.50.
                        item.SubItems.Add(row.Cashier != null ? row.Cashier : "");
                        item.SubItems.Add(row.Terminal != null ? row.Terminal : "");
                        item.SubItems.Add(row.Status != null ? row.Status : "");
                        item.SubItems.Add(row.Total.ToString("0.00"));
                        item.SubItems.Add(row.Cash.ToString("0.00"));
                        item.SubItems.Add(row.Card.ToString("0.00"));
                        item.SubItems.Add(row.LayBy.ToString("0.00"));
                        // The row object is kept in Tag so that preview can read its SaleId
                        // without another lookup.
                        item.Tag = row;
                        lvItems.Items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Receipts");
            }
        }

        /// <summary>
        /// Writes what the list shows rather than the underlying rows: one header line of column
        /// titles, then each item's text and sub-item cells, all escaped. Cancelling the save
        /// dialog writes nothing. It reads SubItems[c] for every column, so each item must have one
        /// sub-item per column, as LoadItems adds.
        /// </summary>
        private void ExportListViewToCsv(ListView listView, string defaultFileName)
        {
            if (listView.Items.Count == 0)
            {
                MessageBox.Show("Nothing to export.", "Export");
                return;
            }

            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "CSV Files (*.csv)|*.csv";
                dialog.FileName = defaultFileName;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                var sb = new StringBuilder();
                for (int c = 0; c < listView.Columns.Count; c++)
                {
                    if (c > 0)
                    {
                        sb.Append(",");
                    }

                    sb.Append(EscapeCsv(listView.Columns[c].Text));
                }
                sb.AppendLine();

                foreach (ListViewItem item in listView.Items)
                {
                    sb.Append(EscapeCsv(item.Text));
                    for (int c = 1; c < listView.Columns.Count; c++)
                    {
                        sb.Append(",");
                        sb.Append(EscapeCsv(item.SubItems[c].Text));
                    }

                    sb.AppendLine();
                }

                // Overwrites any existing file at the chosen path. A write error is reported.
                try
                {
                    File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Export failed. " + ex.Message, "Export");
                }
            }
        }

        /// <summary>
        /// Quotes a cell only when it holds a comma, a quote or a line feed, and doubles any inner
        /// quotes. For example, say "hi" becomes "say ""hi""".
        /// </summary>
        private string EscapeCsv(string input)
        {
            if (input == null)
            {
                return "";
            }

            bool needQuotes = input.Contains(",") || input.Contains("\"") || input.Contains("\n");
            string value = input.Replace("\"", "\"\"");
            return needQuotes ? "\"" + value + "\"" : value;
        }

        /// <summary>
        /// Uses the first selected item's Tag and ignores items that carry no SalesReceiptRow. The
        /// receipt text is fetched fresh on each preview, and a lookup that finds nothing shows a
        /// message instead of an empty preview.
        /// </summary>
        private void PreviewReceipt()
        {
            if (lvItems.SelectedItems.Count == 0)
            {
                return;
            }

            var row = lvItems.SelectedItems[0].Tag as SalesReceiptRow;
            if (row == null) return;

            try
            {
                using (var connection = DbHelper.Open())
                {
                    if (DbHelper.TryGetSaleReceiptText(connection, row.SaleId, out string text))
                    {
                        using (var dialog = new FrmTextPreview("Receipt Preview", text))
                        {
                            dialog.ShowDialog(this);
                        }
                    }
                    else
                    {
                        MessageBox.Show("Receipt not found.", "Receipts");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Preview failed. " + ex.Message, "Receipts");
            }
        }
    }

    /// <summary>
    /// The buttons that appear are decided once, when the form is built, from the session's
    /// permissions.
    /// </summary>
    internal class FrmStoresMenu : Form
    {
        public FrmStoresMenu()
        {
            Text = "Stores Menu";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(560, 340);
            MinimumSize = new Size(420, 280);

            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(18),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoScroll = true
            };
            // The permission key only decides whether a button is shown. The form's full type name
            // is the key passed to TabHost.Open.
            AddButtonIfAllowed(panel, "Store Profile", "stores.profile", typeof(FrmStoreProfile).FullName, () => new FrmStoreProfile());
            AddButtonIfAllowed(panel, "Stores", "stores.view", typeof(FrmStores).FullName, () => new FrmStores());
            // Back is always added, last, with no key or factory.
            panel.Controls.Add(MakeButton("Back", null, null, true));
            // Button widths are recalculated whenever the panel resizes, and once more when the
            // form is shown.
            panel.SizeChanged += (_, __) => ResizeMenuButtons(panel);
            Controls.Add(panel);
            Shown += (_, __) => ResizeMenuButtons(panel);
        }

        /// <summary>
        /// Back closes this form's tab through TabHost. Any other button opens a tab keyed by key,
        /// or by its caption when key is null.
        /// </summary>
        private Button MakeButton(string text, string key, Func<Form> formFactory, bool isBack = false)
        {
            var button = new Button { Text = text, Width = 160, Height = 56, Margin = new Padding(6), Font = new Font("Segoe UI", 9.5f, FontStyle.Regular) };
            button.Click += (_, __) =>
            {
                if (isBack)
                {
                    TabHost.CloseFor(this);
                    return;
                }

                TabHost.Open(key ?? text, text, formFactory);
            };
            return button;
        }

        private void AddButtonIfAllowed(Control parent, string text, string permissionKey, string key, Func<Form> formFactory)
        {
            if (!BackOfficePermissions.HasPermission(permissionKey))
            {
                return;
            }

            parent.Controls.Add(MakeButton(text, key, formFactory));
        }

        /// <summary>
        /// Lays buttons out in two columns when 390 pixels or more are available, otherwise in one
        /// full-width column, never narrower than 150. Example: a 560-pixel panel with 18 padding
        /// on each side and a 17-pixel scroll bar leaves 507, so buttons are (507 - 28) / 2 = 239
        /// wide.
        /// </summary>
        private static void ResizeMenuButtons(FlowLayoutPanel panel)
        {
            int availableWidth = panel.ClientSize.Width - panel.Padding.Left - panel.Padding.Right - SystemInformation.VerticalScrollBarWidth;
            if (availableWidth <= 0) return;

            int buttonWidth = availableWidth >= 390 ? Math.Max(150, (availableWidth - 28) / 2) : Math.Max(150, availableWidth - 12);
            foreach (Control control in panel.Controls)
            {
                if (control is Button button)
                {
                    button.Width = buttonWidth;
                }
            }
        }
    }
}
