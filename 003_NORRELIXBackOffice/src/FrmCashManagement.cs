/*
 * Two Windows Forms screens for till shifts: one lists shifts for a date range and store, the
 * other lists one shift's cash movements. The main form fills its store list from
 * DbHelper.GetStores when it is built, but loads shifts only when Load is pressed. LoadShifts
 * stores each ShiftRow in its list item's Tag, and the Movements and Z report actions read that
 * Tag back from the single selected item. Each database call opens its own connection in a using
 * block, so no connection is shared between calls or kept between them. The Z report is fetched
 * again by shift id and formatted as plain text for FrmTextPreview.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Main cash screen. The three regions are the filter box, the shift list and the button row,
    /// and all are built in code in the constructor.
    /// </summary>
    internal class FrmCashManagement : Form
    {
        /// <summary>
        /// Holds StoreItem objects. Index 0 is always the "All Stores" entry with Id 0, which
        /// LoadShifts turns into no store filter.
        /// </summary>
        private readonly ComboBox cboStore = new ComboBox();
        private readonly DateTimePicker dtFrom = new DateTimePicker();
        private readonly DateTimePicker dtTo = new DateTimePicker();
        /// <summary>
        /// Columns are added in the same order that LoadShifts adds sub-items and that
        /// resizeColumns sets widths by index (0 to 9). Any change must keep all three in step.
        /// </summary>
        private readonly ListView lvShifts = new ListView();
        private readonly Button btnLoad = new Button();
        /// <summary>
        /// Both action buttons start disabled and are enabled only by the list's
        /// SelectedIndexChanged handler.
        /// </summary>
        private readonly Button btnMovements = new Button();
        private readonly Button btnPrintZ = new Button();
        private readonly Button btnClose = new Button();

        /// <summary>
        /// The constructor builds the whole layout, then reads stores from the database, so opening
        /// this form makes a database call. If that call fails, the form still opens through the
        /// fallback in LoadStores.
        /// </summary>
        public FrmCashManagement()
        {
            Text = "Cash Management";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1040, 640);
            MinimumSize = new Size(780, 500);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // The root grid has one column and three rows. The filter row and button row size to
            // their content, and the list row takes all remaining height.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 3;
            root.Padding = new Padding(12);
            root.Margin = new Padding(0);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            GroupBox gb = new GroupBox();
            gb.Text = "Shift Filters";
            gb.Dock = DockStyle.Top;
            gb.AutoSize = true;
            gb.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            gb.Padding = new Padding(8);
            gb.Margin = new Padding(0, 0, 0, 10);

            // The filter grid has labels in row 0 and inputs in row 1. Its column widths are
            // 30/30/40 percent, with the widest for the store combo.
            TableLayoutPanel filterGrid = new TableLayoutPanel();
            filterGrid.Dock = DockStyle.Top;
            filterGrid.AutoSize = true;
            filterGrid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            filterGrid.ColumnCount = 3;
            filterGrid.RowCount = 2;
            filterGrid.Padding = new Padding(12);
            filterGrid.Margin = new Padding(0);
            filterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            filterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            filterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            filterGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            filterGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Label lblFrom = new Label();
            lblFrom.Text = "From";
            lblFrom.AutoSize = true;
            lblFrom.Dock = DockStyle.Top;
            lblFrom.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            lblFrom.Margin = new Padding(0, 0, 10, 0);
            Label lblTo = new Label();
            lblTo.Text = "To";
            lblTo.AutoSize = true;
            lblTo.Dock = DockStyle.Top;
            lblTo.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            lblTo.Margin = new Padding(0, 0, 10, 0);
            Label lblStore = new Label();
            lblStore.Text = "Store";
            lblStore.AutoSize = true;
            lblStore.Dock = DockStyle.Top;
            lblStore.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            lblStore.Margin = new Padding(0, 0, 0, 0);

            // The default range runs from seven days before today to today. For example, if today
            // is the 10th, From shows the 3rd.
            dtFrom.Value = DateTime.Today.AddDays(-7);
            dtFrom.Format = DateTimePickerFormat.Short;
            dtFrom.Dock = DockStyle.Fill;
            dtFrom.Margin = new Padding(0, 4, 10, 0);
            dtTo.Value = DateTime.Today;
            dtTo.Format = DateTimePickerFormat.Short;
            dtTo.Dock = DockStyle.Fill;
            dtTo.Margin = new Padding(0, 4, 10, 0);
            cboStore.Dock = DockStyle.Fill;
            // DropDownList blocks typed text, so SelectedItem is either one of the StoreItem
            // objects added by LoadStores or null.
            cboStore.DropDownStyle = ComboBoxStyle.DropDownList;
            cboStore.Margin = new Padding(0, 4, 0, 0);

            filterGrid.Controls.Add(lblFrom, 0, 0);
            filterGrid.Controls.Add(lblTo, 1, 0);
            filterGrid.Controls.Add(lblStore, 2, 0);
            filterGrid.Controls.Add(dtFrom, 0, 1);
            filterGrid.Controls.Add(dtTo, 1, 1);
            filterGrid.Controls.Add(cboStore, 2, 1);
            gb.Controls.Add(filterGrid);

            lvShifts.Dock = DockStyle.Fill;
            lvShifts.Margin = new Padding(0);
            lvShifts.View = View.Details;
            lvShifts.FullRowSelect = true;
            lvShifts.GridLines = true;
            // With HideSelection off, the chosen shift stays highlighted while focus moves to the
            // buttons.
            lvShifts.HideSelection = false;
            // Single selection is what lets ShowMovements and PrintSelectedZReport read only
            // SelectedItems[0].
            lvShifts.MultiSelect = false;
            lvShifts.Columns.Add("Status", 80);
            lvShifts.Columns.Add("Opened", 150);
            lvShifts.Columns.Add("Closed", 150);
            lvShifts.Columns.Add("Store", 85);
            lvShifts.Columns.Add("Till", 85);
            lvShifts.Columns.Add("Cashier", 170);
            lvShifts.Columns.Add("Opening", 90, HorizontalAlignment.Right);
            lvShifts.Columns.Add("Expected", 90, HorizontalAlignment.Right);
            lvShifts.Columns.Add("Closing", 90, HorizontalAlignment.Right);
            lvShifts.Columns.Add("Variance", 90, HorizontalAlignment.Right);
            // Double-clicking a row does the same as the Movements button.
            lvShifts.DoubleClick += delegate
            {
                ShowMovements();
            };
            // Any selection enables both buttons. Print Z Report still refuses shifts that are not
            // closed, in PrintSelectedZReport.
            lvShifts.SelectedIndexChanged += delegate
            {
                bool selected = lvShifts.SelectedItems.Count > 0;
                btnMovements.Enabled = selected;
                btnPrintZ.Enabled = selected;
            };

            // Fixed widths go to every column except Cashier, which takes what is left, with a
            // minimum of 145. With totalWidth 1200: 80+145+145+80+80 = 530, plus 4×90 = 360, and
            // 1200−890 leaves 310 for Cashier. With totalWidth 900, money columns are 82 each and
            // 900−858 = 42, so Cashier is raised to 145 and the list scrolls sideways.
            Action resizeColumns = delegate
            {
                // This guards the fixed indexes 0 to 9 below in case the column set is changed.
                if (lvShifts.Columns.Count < 10)
                    return;

                // Room for a vertical scrollbar plus 4 pixels is always reserved, whether or not
                // the scrollbar is showing.
                int totalWidth = lvShifts.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                // The width can be zero or negative before layout or while the form is minimized.
                // Widths are left as they are then.
                if (totalWidth <= 0)
                    return;

                int statusWidth = 80;
                int openedWidth = 145;
                int closedWidth = 145;
                int storeWidth = 80;
                int tillWidth = 80;
                // Below 980 usable pixels, each of the four money columns drops from 90 to 82,
                // which frees 32 pixels for Cashier.
                int moneyWidth = totalWidth < 980 ? 82 : 90;
                int cashierWidth = Math.Max(145, totalWidth - statusWidth - openedWidth - closedWidth - storeWidth - tillWidth - (moneyWidth * 4));

                lvShifts.Columns[0].Width = statusWidth;
                lvShifts.Columns[1].Width = openedWidth;
                lvShifts.Columns[2].Width = closedWidth;
                lvShifts.Columns[3].Width = storeWidth;
                lvShifts.Columns[4].Width = tillWidth;
                lvShifts.Columns[5].Width = cashierWidth;
                lvShifts.Columns[6].Width = moneyWidth;
                lvShifts.Columns[7].Width = moneyWidth;
                lvShifts.Columns[8].Width = moneyWidth;
                lvShifts.Columns[9].Width = moneyWidth;
            };
            // Column widths are recalculated on every resize of the list, for example when the
            // window is maximized.
            lvShifts.Resize += delegate
            {
                resizeColumns();
            };

            btnLoad.Text = "Load";
            btnLoad.Size = new Size(110, 40);
            btnLoad.Margin = new Padding(8, 0, 0, 0);
            btnLoad.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            btnLoad.Click += delegate
            {
                LoadShifts();
            };
            btnMovements.Text = "Movements";
            btnMovements.Size = new Size(125, 40);
            btnMovements.Margin = new Padding(8, 0, 0, 0);
            btnMovements.Enabled = false;
            btnMovements.Click += delegate
            {
                ShowMovements();
            };
            btnPrintZ.Text = "Print Z Report";
            btnPrintZ.Size = new Size(140, 40);
            btnPrintZ.Margin = new Padding(8, 0, 0, 0);
            btnPrintZ.Enabled = false;
            btnPrintZ.Click += delegate
            {
                PrintSelectedZReport();
            };
            btnClose.Text = "Close";
            btnClose.Size = new Size(110, 40);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            // DialogResult closes the form when it is shown modally. The Close() call in the
            // handler also closes it when it is shown modelessly.
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += delegate
            {
                Close();
            };

            // RightToLeft flow puts the first control added at the far right. The buttons
            // therefore read Load, Movements, Print Z Report, Close from left to right.
            FlowLayoutPanel bottom = new FlowLayoutPanel();
            bottom.Dock = DockStyle.Fill;
            bottom.AutoSize = true;
            bottom.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            bottom.FlowDirection = FlowDirection.RightToLeft;
            bottom.WrapContents = false;
            bottom.Margin = new Padding(0, 10, 0, 0);
            bottom.Controls.Add(btnClose);
            bottom.Controls.Add(btnPrintZ);
            bottom.Controls.Add(btnMovements);
            bottom.Controls.Add(btnLoad);

            root.Controls.Add(gb, 0, 0);
            root.Controls.Add(lvShifts, 0, 1);
            root.Controls.Add(bottom, 0, 2);
            Controls.Add(root);

            // Enter runs Load and Escape runs Close.
            AcceptButton = btnLoad;
            CancelButton = btnClose;

            // Stores must be loaded before the user can pick a filter. Shifts are not loaded until
            // Load is pressed.
            LoadStores();
            // This sets the first widths, and the Resize handler keeps them up to date after that.
            resizeColumns();
            Shown += delegate
            {
                dtFrom.Focus();
            };
        }

        /// <summary>
        /// Fills the store combo and always ends with index 0 selected. Clearing the items first
        /// means a repeated call does not add duplicate entries.
        /// </summary>
        private void LoadStores()
        {
            // Each StoreItem is shown by its DisplayName property.
            cboStore.DisplayMember = "DisplayName";
            cboStore.Items.Clear();

            try
            {
                using (var conn = DbHelper.Open())
                {
                    List<StoreItem> stores = DbHelper.GetStores(conn);
                    // The synthetic "All Stores" entry is added first, so it is index 0 and
                    // appears above the real stores.
                    cboStore.Items.Add(new StoreItem { Id = 0, Code = "ALL", Name = "All Stores" });
                    foreach (StoreItem item in stores)
                        cboStore.Items.Add(item);
                }

                cboStore.SelectedIndex = 0;
            }
            catch
            {
                // Any failure, whether opening the connection or reading stores, shows no message.
                // It adds the "All Stores" entry and selects it, so the screen still opens and
                // Load searches without a store filter.
                cboStore.Items.Add(new StoreItem { Id = 0, Code = "ALL", Name = "All Stores" });
                cboStore.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Replaces the list contents with the shifts for the current filters. If an error occurs,
        /// rows already added stay in the list and the message reports the exception text.
        /// </summary>
        private void LoadShifts()
        {
            lvShifts.Items.Clear();
            try
            {
                using (var conn = DbHelper.Open())
                {
                    // A null storeId means every store. "All Stores" (Id 0), or no selection at
                    // all, gives null, while a store with Id 3 gives 3.
                    long? storeId = null;
                    StoreItem selected = cboStore.SelectedItem as StoreItem;
                    if (selected != null && selected.Id > 0)
                        storeId = selected.Id;

                    // Only the date parts are passed, so both bounds are midnight of the picked
                    // days and any time of day on the pickers is dropped.
                    foreach (ShiftRow row in DbHelper.GetShifts(conn, dtFrom.Value.Date, dtTo.Value.Date, storeId))
                    {
                        // The Status text fills the first column, and the sub-items follow in
                        // column order.
                        ListViewItem item = new ListViewItem(row.Status);
                        item.SubItems.Add(row.OpenedAt.ToString("yyyy-MM-dd HH:mm"));
                        // A shift that is still open has no close time, counted cash or variance,
                        // so those cells are left blank here and in the two money cells below.
                        item.SubItems.Add(row.ClosedAt.HasValue ? row.ClosedAt.Value.ToString("yyyy-MM-dd HH:mm") : "");
                        item.SubItems.Add(row.StoreCode);
                        item.SubItems.Add(row.TerminalCode);
                        item.SubItems.Add(row.Cashier);
                        // "0.00" formats with two decimals in the current culture. For example,
                        // 12.5 becomes "12.50".
                        item.SubItems.Add(row.OpeningFloat.ToString("0.00"));
                        item.SubItems.Add(row.ExpectedCash.ToString("0.00"));
                        item.SubItems.Add(row.ClosingCash.HasValue ? row.ClosingCash.Value.ToString("0.00") : "");
                        item.SubItems.Add(row.Variance.HasValue ? row.Variance.Value.ToString("0.00") : "");
                        // The Tag keeps the whole ShiftRow, which is the only way the Movements
                        // and Z report actions get the shift id and status.
                        item.Tag = row;
                        lvShifts.Items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Cash Management");
            }
        }

        /// <summary>
        /// Opens the movements dialog for the selected shift as a modal child of this form. The
        /// using block disposes the dialog once it closes.
        /// </summary>
        private void ShowMovements()
        {
            if (lvShifts.SelectedItems.Count == 0)
                return;

            ShiftRow row = lvShifts.SelectedItems[0].Tag as ShiftRow;
            if (row == null)
                return;

            // Only the id is used for loading data. The store, till and cashier values only feed
            // the dialog's header text.
            using (FrmCashMovements dlg = new FrmCashMovements(row.Id, row.StoreCode, row.TerminalCode, row.Cashier))
                dlg.ShowDialog(this);
        }

        /// <summary>
        /// Previews the Z report for the selected shift, but only if its status is "closed". The
        /// comparison ignores case, so "Closed" passes and "open" shows an information message
        /// instead.
        /// </summary>
        private void PrintSelectedZReport()
        {
            if (lvShifts.SelectedItems.Count == 0)
                return;

            ShiftRow row = lvShifts.SelectedItems[0].Tag as ShiftRow;
            if (row == null)
                return;

            if (!string.Equals(row.Status, "closed", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Select a closed shift to print its Z report.", "Cash Management", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                using (MySql.Data.MySqlClient.MySqlConnection conn = DbHelper.Open())
                {
                    // The report is read again by shift id instead of built from the list row,
                    // because it needs totals the list does not hold, such as cash and card sales
                    // and cash in and out.
                    ShiftReportRow report = DbHelper.GetShiftReport(conn, row.Id);
                    // A null result means no report came back for that id, so the user gets a
                    // warning and no preview.
                    if (report == null)
                    {
                        MessageBox.Show("Selected shift could not be loaded.", "Cash Management", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // The title joins the store and terminal codes, for example "Z Report - S01 /
                    // T02".
                    using (FrmTextPreview dlg = new FrmTextPreview("Z Report - " + report.StoreCode + " / " + report.TerminalCode, BuildShiftSummaryText(report)))
                        dlg.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not load the Z report. " + ex.Message, "Cash Management", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the report as one line per field. Close time, counted cash and variance lines are
        /// left out when those values are null. All money is formatted with two decimals, so 1234.5
        /// prints as "Cash Sales: 1234.50". TrimEnd removes the line break after the last line.
        /// </summary>
        private static string BuildShiftSummaryText(ShiftReportRow report)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Z Report");
            sb.AppendLine("Store: " + report.StoreCode);
            sb.AppendLine("POS: " + report.TerminalCode);
            sb.AppendLine("Cashier: " + report.Cashier);
            sb.AppendLine(string.Format("Opened: {0:yyyy-MM-dd HH:mm}", report.OpenedAt));
            if (report.ClosedAt.HasValue)
                sb.AppendLine(string.Format("Closed: {0:yyyy-MM-dd HH:mm}", report.ClosedAt.Value));
            sb.AppendLine(string.Format("Opening Float: {0:0.00}", report.OpeningFloat));
            sb.AppendLine(string.Format("Cash Sales: {0:0.00}", report.CashSales));
            sb.AppendLine(string.Format("Card Sales: {0:0.00}", report.CardSales));
            sb.AppendLine(string.Format("Lay-By Payments: {0:0.00}", report.LayBySales));
            sb.AppendLine(string.Format("Cash In: {0:0.00}", report.CashInTotal));
            sb.AppendLine(string.Format("Cash Out: {0:0.00}", report.CashOutTotal));
            sb.AppendLine(string.Format("Expected Cash: {0:0.00}", report.ExpectedCash));
            if (report.ClosingCash.HasValue)
                sb.AppendLine(string.Format("Counted Cash: {0:0.00}", report.ClosingCash.Value));
            if (report.Variance.HasValue)
                sb.AppendLine(string.Format("Variance: {0:0.00}", report.Variance.Value));
            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>
    /// Modal list of the cash movements for one shift. Its rows are loaded during construction, so
    /// the query runs before ShowDialog.
    /// </summary>
    internal class FrmCashMovements : Form
    {
        /// <summary>
        /// The only value used to query. The other constructor arguments are shown in the header
        /// and not stored.
        /// </summary>
        private readonly long _shiftId;
        private readonly ListView lvItems = new ListView();
        private readonly Label lblHeader = new Label();
        private readonly Button btnClose = new Button();

        public FrmCashMovements(long shiftId, string storeCode, string terminalCode, string cashier)
        {
            _shiftId = shiftId;
            Text = "Cash Movements";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(820, 500);
            MinimumSize = new Size(660, 420);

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

            // The header is set once from the constructor arguments and is not refreshed from the
            // database.
            lblHeader.Text = "Store: " + storeCode + "   Till: " + terminalCode + "   Cashier: " + cashier;
            lblHeader.Dock = DockStyle.Top;
            // A fixed 30-pixel height with AutoEllipsis cuts long text with "..." instead of
            // wrapping it and pushing the list down.
            lblHeader.AutoSize = false;
            lblHeader.Height = 30;
            lblHeader.AutoEllipsis = true;
            lblHeader.TextAlign = ContentAlignment.MiddleLeft;
            lblHeader.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
            lblHeader.Margin = new Padding(0, 0, 0, 10);

            lvItems.Dock = DockStyle.Fill;
            lvItems.Margin = new Padding(0);
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.MultiSelect = false;
            lvItems.Columns.Add("Date", 150);
            lvItems.Columns.Add("Type", 120);
            lvItems.Columns.Add("Amount", 100, HorizontalAlignment.Right);
            lvItems.Columns.Add("Reason", 260);
            lvItems.Columns.Add("Cashier", 140);

            // Below 700 usable pixels, all the fixed columns shrink, and Reason takes the rest
            // with a minimum of 180. At 650: 130+100+85+110 = 425, leaving Reason 225. At 900:
            // 150+120+100+140 = 510, leaving Reason 390. At 500, Reason is raised from 75 to 180
            // and the list scrolls sideways.
            Action resizeColumns = delegate
            {
                // This guards the fixed indexes 0 to 4 below.
                if (lvItems.Columns.Count < 5)
                    return;

                // Room for a scrollbar plus 4 pixels is always reserved, as in the shift list.
                int totalWidth = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                if (totalWidth <= 0)
                    return;

                int dateWidth = totalWidth < 700 ? 130 : 150;
                int typeWidth = totalWidth < 700 ? 100 : 120;
                int amountWidth = totalWidth < 700 ? 85 : 100;
                int cashierWidth = totalWidth < 700 ? 110 : 140;
                int reasonWidth = Math.Max(180, totalWidth - dateWidth - typeWidth - amountWidth - cashierWidth);

                lvItems.Columns[0].Width = dateWidth;
                lvItems.Columns[1].Width = typeWidth;
                lvItems.Columns[2].Width = amountWidth;
                lvItems.Columns[3].Width = reasonWidth;
                lvItems.Columns[4].Width = cashierWidth;
            };
            lvItems.Resize += delegate
            {
                resizeColumns();
            };

            btnClose.Text = "Close";
            btnClose.Size = new Size(100, 36);
            btnClose.Margin = new Padding(0);
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += delegate
            {
                Close();
            };

            FlowLayoutPanel bottom = new FlowLayoutPanel();
            bottom.Dock = DockStyle.Fill;
            bottom.AutoSize = true;
            bottom.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            bottom.FlowDirection = FlowDirection.RightToLeft;
            bottom.WrapContents = false;
            bottom.Margin = new Padding(0, 10, 0, 0);
            bottom.Controls.Add(btnClose);

            root.Controls.Add(lblHeader, 0, 0);
            root.Controls.Add(lvItems, 0, 1);
            root.Controls.Add(bottom, 0, 2);
            Controls.Add(root);

            CancelButton = btnClose;
            // Widths are set before the rows are added, and Resize keeps them up to date after
            // that.
            resizeColumns();
            LoadItems();
        }

        /// <summary>
        /// Fills the list in the order DbHelper.GetCashMovements returns rows. Items have no Tag,
        /// because this list is display only. On failure, rows added so far remain and an error
        /// message appears.
        /// </summary>
        private void LoadItems()
        {
            lvItems.Items.Clear();
            try
            {
                using (var conn = DbHelper.Open())
                {
                    foreach (CashMovementRow row in DbHelper.GetCashMovements(conn, _shiftId))
                    {
                        ListViewItem item = new ListViewItem(row.CreatedAt.ToString("yyyy-MM-dd HH:mm"));
                        item.SubItems.Add(FormatType(row.MoveType));
                        item.SubItems.Add(row.Amount.ToString("0.00"));
                        item.SubItems.Add(row.Reason);
                        item.SubItems.Add(row.Cashier);
                        lvItems.Items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Cash Movements");
            }
        }

        /// <summary>
        /// Maps the three known codes to readable labels. The match is exact and case-sensitive, so
        /// "CASH_IN" or any unknown code is shown unchanged, and null becomes an empty cell.
        /// </summary>
        private string FormatType(string type)
        {
            if (type == "cash_in")
                return "Cash In";
            if (type == "cash_out")
                return "Cash Out";
            if (type == "safe_drop")
                return "Safe Drop";
            return type ?? string.Empty;
        }
    }
}
