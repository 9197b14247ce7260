/*
 * Builds the audit log window, where a filter strip of date range, store and action drives a query
 * through DbHelper and the returned rows fill a six-column list view. The constructor lays out the
 * controls, fills the store combo, runs a first load with the default filters and sizes the
 * columns, so the list already holds rows when the form appears. Load re-reads the database each
 * time it is pressed, and Export CSV writes whatever the list view currently shows, so an export
 * always matches the last load and not the current filter settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{

    // =============================================================
    //                        AUDIT LOG LIST
    // =============================================================

    internal class FrmAuditLog : Form
    {
        private readonly DateTimePicker dtFrom = new DateTimePicker();
        private readonly DateTimePicker dtTo = new DateTimePicker();
        private readonly ComboBox cboStore = new ComboBox();
        private readonly ComboBox cboAction = new ComboBox();
        private readonly Button btnLoad = new Button();
        private readonly Button btnExport = new Button();
        private readonly ListView lvItems = new ListView();

        public FrmAuditLog()
        {
            Text = "Audit Log";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1020, 660);
            MinimumSize = new Size(760, 500);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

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

            var filterLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4,
                RowCount = 2,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            filterLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            filterLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            filterLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            filterLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            filterLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            filterLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // The range opens on the past seven days; for example, if today is the 10th, the From
            // picker starts on the 3rd and the To picker on the 10th.
            dtFrom.Value = DateTime.Today.AddDays(-7);
            dtFrom.Format = DateTimePickerFormat.Short;
            dtFrom.Dock = DockStyle.Fill;
            dtFrom.Margin = new Padding(0, 4, 10, 0);

            dtTo.Value = DateTime.Today;
            dtTo.Format = DateTimePickerFormat.Short;
            dtTo.Dock = DockStyle.Fill;
            dtTo.Margin = new Padding(0, 4, 10, 0);

            cboStore.Dock = DockStyle.Fill;
            cboStore.DropDownStyle = ComboBoxStyle.DropDownList;
            cboStore.Margin = new Padding(0, 4, 10, 0);

            cboAction.Dock = DockStyle.Fill;
            cboAction.DropDownStyle = ComboBoxStyle.DropDownList;
            cboAction.Margin = new Padding(0, 4, 0, 0);
            // These strings are passed as they are to the query as the action filter, apart from
            // the first entry, which stands for no action filter.
            cboAction.Items.AddRange(new object[]
            {
                "ALL",
                "discount",
                "price_override",
                "price_change",
                "price_batch",
                "void_line",
                "return_mode_on",
                "return_mode_off",
                "sale_return",
                "cash_in",
                "cash_out",
                "safe_drop",
                "manager_approval"
            });
            cboAction.SelectedIndex = 0;

            // Column headers go in row 0 and the matching inputs in row 1, so each label sits
            // above its control in the same column; the last column gets no right margin so the
            // strip ends flush.
            string[] headers = { "From", "To", "Store", "Action" };
            for (int col = 0; col < headers.Length; col++)
            {
                filterLayout.Controls.Add(new Label
                {
                    Text = headers[col],
                    AutoSize = true,
                    Dock = DockStyle.Top,
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                    Margin = new Padding(0, 0, col == 3 ? 0 : 10, 0)
                }, col, 0);
            }

            filterLayout.Controls.Add(dtFrom, 0, 1);
            filterLayout.Controls.Add(dtTo, 1, 1);
            filterLayout.Controls.Add(cboStore, 2, 1);
            filterLayout.Controls.Add(cboAction, 3, 1);

            var filterGroup = new GroupBox
            {
                Text = "Filters",
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                Margin = new Padding(0, 0, 0, 10)
            };
            filterGroup.Controls.Add(filterLayout);

            lvItems.Dock = DockStyle.Fill;
            lvItems.Margin = new Padding(0);
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.MultiSelect = false;
            lvItems.Columns.Add("Date", 155);
            lvItems.Columns.Add("Store", 100);
            lvItems.Columns.Add("Till", 90);
            lvItems.Columns.Add("Cashier", 160);
            lvItems.Columns.Add("Action", 145);
            lvItems.Columns.Add("Details", 340);

            // The first five columns keep fixed widths and the Details column takes whatever is
            // left, never going below 220 pixels. For example, with a client width of 1000 and a
            // 17-pixel scroll bar, total is 979, the fixed columns use 650 and Details gets 329.
            // At a client width of 800 it would get 129, so the 220 floor applies and the list
            // scrolls sideways instead.
            Action resizeColumns = () =>
            {
                // This guard keeps the index writes below from going out of range if the columns
                // have not been added yet.
                if (lvItems.Columns.Count < 6) return;
                int total = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                if (total <= 0) return;

                int dateWidth = 155;
                int storeWidth = 100;
                int tillWidth = 90;
                int cashierWidth = 160;
                int actionWidth = 145;
                int detailsWidth = Math.Max(220, total - dateWidth - storeWidth - tillWidth - cashierWidth - actionWidth);

                lvItems.Columns[0].Width = dateWidth;
                lvItems.Columns[1].Width = storeWidth;
                lvItems.Columns[2].Width = tillWidth;
                lvItems.Columns[3].Width = cashierWidth;
                lvItems.Columns[4].Width = actionWidth;
                lvItems.Columns[5].Width = detailsWidth;
            };
            lvItems.Resize += (s, e) => resizeColumns();

            btnLoad.Text = "Load";
            btnLoad.Size = new Size(110, 40);
            btnLoad.Margin = new Padding(8, 0, 0, 0);
            btnLoad.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            btnLoad.Click += delegate { LoadItems(); };

            btnExport.Text = "Export CSV";
            btnExport.Size = new Size(120, 40);
            btnExport.Margin = new Padding(8, 0, 0, 0);
            btnExport.Click += delegate { ExportListViewToCsv(lvItems, "audit_log.csv"); };

            var btnClose = new Button();
            btnClose.Text = "Close";
            btnClose.Size = new Size(110, 40);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += delegate { Close(); };

            // With right-to-left flow the first button added sits furthest right, so the buttons
            // read Load, Export CSV, Close from left to right.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0)
            };
            buttons.Controls.Add(btnClose);
            buttons.Controls.Add(btnExport);
            buttons.Controls.Add(btnLoad);

            root.Controls.Add(filterGroup, 0, 0);
            root.Controls.Add(lvItems, 0, 1);
            root.Controls.Add(buttons, 0, 2);
            Controls.Add(root);

            // Enter runs Load and Esc closes the form from anywhere in the window.
            AcceptButton = btnLoad;
            CancelButton = btnClose;

            // Stores must be loaded before LoadItems so that GetSelectedStoreId sees the All
            // Stores entry selected; the initial load then covers every store.
            LoadStoreFilters();
            LoadItems();
            resizeColumns();
            // Row selection waits until the form is shown because the list view's handle and
            // layout are in place only by then. Focus then goes to the From picker so that the
            // user can change the range and press Enter.
            Shown += delegate
            {
                if (lvItems.Items.Count > 0)
                {
                    lvItems.Items[0].Selected = true;
                    lvItems.Items[0].Focused = true;
                    lvItems.Items[0].EnsureVisible();
                }

                dtFrom.Focus();
            };
        }

        /// <summary>
        /// Puts a synthetic All Stores entry with Id 0 first, followed by every store from the
        /// database, and selects it. Any exception, from opening the connection onward, is
        /// swallowed with no message.
        /// </summary>
        private void LoadStoreFilters()
        {
            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    List<StoreItem> stores = DbHelper.GetStores(conn);
                    cboStore.DisplayMember = "DisplayName";
                    cboStore.Items.Clear();
                    cboStore.Items.Add(new StoreItem { Id = 0, Code = "ALL", Name = "All Stores" });
                    foreach (StoreItem store in stores) cboStore.Items.Add(store);
                    cboStore.SelectedIndex = 0;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null, meaning no store filter, for the All Stores entry, for any entry with an
        /// Id of zero or less, or when nothing is selected.
        /// </summary>
        private long? GetSelectedStoreId()
        {
            StoreItem store = cboStore.SelectedItem as StoreItem;
            return store != null && store.Id > 0 ? store.Id : (long?)null;
        }

        /// <summary>
        /// The list is cleared before the query runs, so a failed load leaves it empty and shows
        /// the error text in a message box.
        /// </summary>
        private void LoadItems()
        {
            lvItems.Items.Clear();
            try
            {
                using (MySqlConnection conn = DbHelper.Open())
                {
                    long? storeId = GetSelectedStoreId();
                    // The fallback to ALL covers the case where nothing is selected in the action
                    // combo.
                    string action = cboAction.SelectedItem as string ?? "ALL";
                    // Only the date part of each picker is sent, so the time of day on the picker
                    // controls has no effect on the range.
                    foreach (AuditLogRow row in DbHelper.GetAuditLogs(conn, dtFrom.Value.Date, dtTo.Value.Date, storeId, action))
                    {
                        // The six cells are added in the same order as the columns, which the CSV
                        // export relies on when it reads SubItems by column index.
                        ListViewItem item = new ListViewItem(row.Date.ToString("yyyy-MM-dd HH:mm"));
                        item.SubItems.Add(row.Store);
                        item.SubItems.Add(row.Terminal);
                        item.SubItems.Add(row.Cashier);
                        item.SubItems.Add(row.Action);
                        item.SubItems.Add(row.Details);
                        lvItems.Items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Audit Log");
            }
        }

        /// <summary>
        /// Writes one header line from the column titles, then one line per item, reading the first
        /// cell from item.Text and the rest from SubItems by column index. An empty list stops
        /// before the dialog opens, and cancelling the dialog writes nothing.
        /// </summary>
        private void ExportListViewToCsv(ListView listView, string defaultFileName)
        {
            if (listView.Items.Count == 0)
            {
                MessageBox.Show("Nothing to export.", "Export");
                return;
            }

            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "CSV Files (*.csv)|*.csv";
                sfd.FileName = defaultFileName;
                if (sfd.ShowDialog(this) != DialogResult.OK) return;

                StringBuilder sb = new StringBuilder();

                // Header
                for (int i = 0; i < listView.Columns.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append(EscapeCsv(listView.Columns[i].Text));
                }
                sb.AppendLine();

                // Rows
                foreach (ListViewItem item in listView.Items)
                {
                    sb.Append(EscapeCsv(item.Text));
                    for (int i = 1; i < listView.Columns.Count; i++)
                    {
                        sb.Append(",");
                        sb.Append(EscapeCsv(item.SubItems[i].Text));
                    }
                    sb.AppendLine();
                }

                // The whole file is built in memory and written in one call, replacing any
                // existing file; Encoding.UTF8 also writes a byte order mark at the start.
                try
                {
                    File.WriteAllText(sfd.FileName, sb.ToString(), Encoding.UTF8);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    MessageBox.Show("Export failed. " + ex.Message, "Export");
                }
            }
        }

        // Helper for CSV escaping
        private string EscapeCsv(string input)
        {
            // A value is wrapped in quotes only when it contains a comma, a quote or a line feed,
            // and inner quotes are doubled. For example, say "hi", ok becomes "say ""hi"", ok".
            if (input == null) return "";
            bool mustQuote = input.Contains(",") || input.Contains("\"") || input.Contains("\n");
            string escaped = input.Replace("\"", "\"\"");
            return mustQuote ? "\"" + escaped + "\"" : escaped;
        }
    }
}
