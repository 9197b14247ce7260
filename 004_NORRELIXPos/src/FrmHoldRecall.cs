/*
 * Lists the sales parked in the session's held-sales collection and lets the cashier recall one or
 * delete it. The list is rebuilt from that collection on open and after each delete, and every row
 * carries its HeldSale in its Tag. Load, a double-click or Enter on a selected row stores that
 * hold in SelectedHold and closes with OK. Delete asks first, then removes the hold from the
 * collection itself.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    /// <summary>
    /// Lists held sales and lets the cashier recall (load) one back into the current ticket.
    /// </summary>
    internal class FrmHoldRecall : Form
    {
        /// <summary>
        /// Set only by LoadSelected, right before the form closes with OK; it stays null after
        /// Close or Escape.
        /// </summary>
        public HeldSale SelectedHold { get; private set; }

        private readonly ListView lvHolds = new ListView();
        private readonly Button btnLoad = new Button();
        private readonly Button btnDelete = new Button();
        private readonly Button btnClose = new Button();

        public FrmHoldRecall()
        {
            Text = "Recall Held Sale";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(620, 420);
            MinimumSize = new System.Drawing.Size(500, 340);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(10),
                Margin = new Padding(0)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            lvHolds.Dock = DockStyle.Fill;
            lvHolds.Margin = new Padding(0);
            lvHolds.View = View.Details;
            lvHolds.FullRowSelect = true;
            lvHolds.GridLines = true;
            lvHolds.HideSelection = false;
            lvHolds.MultiSelect = false;
            lvHolds.Columns.Add("Ref", 160);
            lvHolds.Columns.Add("Items", 70, HorizontalAlignment.Right);
            lvHolds.Columns.Add("Total", 100, HorizontalAlignment.Right);
            lvHolds.Columns.Add("Time", 180);
            lvHolds.DoubleClick += (s, e) => LoadSelected();
            // Load and Delete are enabled only while a row is selected. Since Load is also the
            // AcceptButton, Enter does nothing until a row is picked.
            lvHolds.SelectedIndexChanged += (s, e) =>
            {
                bool has = lvHolds.SelectedItems.Count > 0;
                btnLoad.Enabled = has;
                btnDelete.Enabled = has;
            };

            // Fixed widths for Items, Total and Time, with the rest going to Ref. A narrow set is
            // used below 520 px. For example, a usable width of 599 gives 70+100+180 and Ref 249,
            // while 480 gives 60+85+145 and Ref 190. Ref never drops below 150, so a very narrow
            // list scrolls sideways.
            Action resizeColumns = () =>
            {
                // Guards the column indexing below.
                if (lvHolds.Columns.Count < 4) return;
                int width = lvHolds.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                if (width <= 0) return;
                int itemWidth = width < 520 ? 60 : 70;
                int totalWidth = width < 520 ? 85 : 100;
                int timeWidth = width < 520 ? 145 : 180;
                int refWidth = Math.Max(150, width - itemWidth - totalWidth - timeWidth);
                lvHolds.Columns[0].Width = refWidth;
                lvHolds.Columns[1].Width = itemWidth;
                lvHolds.Columns[2].Width = totalWidth;
                lvHolds.Columns[3].Width = timeWidth;
            };
            lvHolds.Resize += (s, e) => resizeColumns();

            btnLoad.Text = "Load";
            btnLoad.Size = new System.Drawing.Size(100, 38);
            btnLoad.Margin = new Padding(8, 0, 0, 0);
            btnLoad.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            btnLoad.Enabled = false;
            btnLoad.Click += (s, e) => LoadSelected();
            btnDelete.Text = "Delete";
            btnDelete.Size = new System.Drawing.Size(100, 38);
            btnDelete.Margin = new Padding(8, 0, 0, 0);
            btnDelete.Enabled = false;
            btnDelete.Click += (s, e) => DeleteSelected();
            btnClose.Text = "Close";
            btnClose.Size = new System.Drawing.Size(100, 38);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += (s, e) => Close();

            // With RightToLeft flow, the first control added sits at the far right, so the row
            // reads Load, Delete, Close from left to right.
            var buttonRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Margin = new Padding(0, 10, 0, 0)
            };
            buttonRow.Controls.Add(btnClose);
            buttonRow.Controls.Add(btnDelete);
            buttonRow.Controls.Add(btnLoad);

            layout.Controls.Add(lvHolds, 0, 0);
            layout.Controls.Add(buttonRow, 0, 1);

            Controls.Add(layout);

            AcceptButton = btnLoad;
            CancelButton = btnClose;
            resizeColumns();
            LoadList();
            // Selecting and focusing the first row lets the cashier press Enter at once to recall
            // the newest-listed hold. With no holds, Close gets focus instead.
            Shown += (s, e) =>
            {
                if (lvHolds.Items.Count > 0)
                {
                    lvHolds.Items[0].Selected = true;
                    lvHolds.Items[0].Focused = true;
                    lvHolds.Items[0].EnsureVisible();
                    lvHolds.Focus();
                }
                else
                {
                    btnClose.Focus();
                }
            };
        }

        private void LoadList()
        {
            lvHolds.Items.Clear();
            foreach (var h in AppSession.HeldSales)
            {
                // Uses absolute quantities, so a line of 3 and a return line of -2 count as 5
                // items. The "0" format shows fractional quantities as whole numbers.
                decimal itemCount = h.Lines.Sum(l => Math.Abs(l.Qty));
                // Only a null Reference falls back to HoldId. An empty reference still shows as
                // blank.
                var it = new ListViewItem(h.Reference ?? h.HoldId);
                it.SubItems.Add(itemCount.ToString("0"));
                it.SubItems.Add(h.Total.ToString("0.00"));
                it.SubItems.Add(h.CreatedAt.ToString("yyyy-MM-dd HH:mm"));
                it.Tag = h;
                lvHolds.Items.Add(it);
            }
        }

        private void LoadSelected()
        {
            if (lvHolds.SelectedItems.Count == 0) return;
            // The row's Tag holds the HeldSale placed there by LoadList. Any other Tag is ignored.
            var hold = lvHolds.SelectedItems[0].Tag as HeldSale;
            if (hold == null) return;
            SelectedHold = hold;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void DeleteSelected()
        {
            if (lvHolds.SelectedItems.Count == 0) return;
            var hold = lvHolds.SelectedItems[0].Tag as HeldSale;
            if (hold == null) return;
            if (MessageBox.Show("Delete selected held sale?", "Hold", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // Removes the hold from the shared session collection, not just from the view, so it
            // is gone for every later recall. The list is then rebuilt to match.
            AppSession.HeldSales.Remove(hold);
            LoadList();
        }
    }
}
