/*
 * Builds a promotions list window in code, fills a details list view from the shop database and
 * reloads it after every change. LoadItems opens a connection through DbHelper, turns each
 * PromotionItem into one row through the Format helpers and keeps the item in the row's Tag. Edit
 * and Enable/Disable read that Tag back from the single selected row. Add and Edit open
 * FrmPromotionEdit as a modal dialog, passing 0 when adding and the selected item's Id when
 * editing, and reload only when it returns OK. Enable/Disable writes the flipped active flag and
 * then reloads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal class FrmPromotions : Form
    {
        /// <summary>
        /// Column order here must match the SubItems order in LoadItems and the column indexes
        /// written by sizeColumns.
        /// </summary>
        private readonly ListView lvItems = new ListView();
        private readonly Button btnAdd = new Button();
        private readonly Button btnEdit = new Button();
        private readonly Button btnToggle = new Button();
        private readonly Button btnRefresh = new Button();
        private readonly Button btnClose = new Button();

        public FrmPromotions()
        {
            Text = "Promotions";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1000, 580);
            MinimumSize = new Size(760, 480);

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(10),
                Margin = new Padding(0)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The list row takes all leftover height, while the button row is only as tall as the
            // buttons need.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            lvItems.Dock = DockStyle.Fill;
            lvItems.Margin = new Padding(0);
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            // Keeps the chosen row highlighted while focus is on a button; with MultiSelect off,
            // Edit and Enable/Disable only ever act on SelectedItems[0].
            lvItems.HideSelection = false;
            lvItems.MultiSelect = false;
            lvItems.Columns.Add("Name", 200);
            lvItems.Columns.Add("Type", 95);
            lvItems.Columns.Add("Value", 110);
            lvItems.Columns.Add("Scope", 80);
            lvItems.Columns.Add("Target", 200);
            lvItems.Columns.Add("Days", 140);
            lvItems.Columns.Add("Dates", 170);
            lvItems.Columns.Add("Times", 140);
            lvItems.Columns.Add("Active", 65, HorizontalAlignment.Center);

            lvItems.DoubleClick += delegate { EditItem(); };
            // Edit and Enable/Disable start disabled and follow the selection, so they stay off
            // until a row is picked.
            lvItems.SelectedIndexChanged += delegate
            {
                bool hasSelection = lvItems.SelectedItems.Count > 0;
                btnEdit.Enabled = hasSelection;
                btnToggle.Enabled = hasSelection;
            };

            // Gives six columns fixed widths, using a narrower set below 900 px, and fixes Active
            // at 62. Name gets 42% of what is left, and Target gets the rest. At 1400 px: 1400 -
            // 797 = 603, so Name is 253 and Target is 350. At 1000 px only 203 is left, so the 330
            // floor applies: Name is 150 and Target is 180, for a total of 1127, and the list
            // scrolls sideways.
            Action sizeColumns = delegate
            {
                // Columns 0 to 8 are written below, so sizing is skipped until all nine exist.
                if (lvItems.Columns.Count < 9) return;

                // Room for a vertical scroll bar is always reserved, whether or not one is
                // showing.
                int available = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                // The width can be zero or less, for example when the window is minimised, and
                // then the current widths are left as they are.
                if (available <= 0) return;

                int fixedMinimum = 62;
                int typeWidth = available < 900 ? 82 : 95;
                int valueWidth = available < 900 ? 95 : 110;
                int scopeWidth = available < 900 ? 70 : 80;
                int daysWidth = available < 900 ? 110 : 140;
                int datesWidth = available < 900 ? 145 : 170;
                int timesWidth = available < 900 ? 110 : 140;
                int remaining = Math.Max(330, available - typeWidth - valueWidth - scopeWidth - daysWidth - datesWidth - timesWidth - fixedMinimum);
                int nameWidth = Math.Max(150, remaining * 42 / 100);
                int targetWidth = Math.Max(180, remaining - nameWidth);

                lvItems.Columns[0].Width = nameWidth;
                lvItems.Columns[1].Width = typeWidth;
                lvItems.Columns[2].Width = valueWidth;
                lvItems.Columns[3].Width = scopeWidth;
                lvItems.Columns[4].Width = targetWidth;
                lvItems.Columns[5].Width = daysWidth;
                lvItems.Columns[6].Width = datesWidth;
                lvItems.Columns[7].Width = timesWidth;
                lvItems.Columns[8].Width = fixedMinimum;
            };
            lvItems.Resize += delegate { sizeColumns(); };

            btnAdd.Text = "Add";
            btnAdd.Size = new Size(100, 36);
            btnAdd.Margin = new Padding(8, 0, 0, 0);
            btnAdd.Click += delegate { AddItem(); };

            btnEdit.Text = "Edit";
            btnEdit.Size = new Size(100, 36);
            btnEdit.Margin = new Padding(8, 0, 0, 0);
            btnEdit.Enabled = false;
            btnEdit.Click += delegate { EditItem(); };

            btnToggle.Text = "Enable/Disable";
            btnToggle.Size = new Size(130, 36);
            btnToggle.Margin = new Padding(8, 0, 0, 0);
            btnToggle.Enabled = false;
            btnToggle.Click += delegate { ToggleItem(); };

            btnRefresh.Text = "Refresh";
            btnRefresh.Size = new Size(100, 36);
            btnRefresh.Margin = new Padding(8, 0, 0, 0);
            btnRefresh.Click += delegate { LoadItems(); };

            btnClose.Text = "Close";
            btnClose.Size = new Size(100, 36);
            btnClose.Margin = new Padding(8, 0, 0, 0);
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += delegate { Close(); };

            // In a right-to-left flow the first control added sits at the right edge, so Close
            // ends up rightmost and Add leftmost. Wrapping lets the buttons move onto a new line
            // when the window is narrow.
            FlowLayoutPanel buttonsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Margin = new Padding(0, 10, 0, 0)
            };

            buttonsPanel.Controls.Add(btnClose);
            buttonsPanel.Controls.Add(btnRefresh);
            buttonsPanel.Controls.Add(btnToggle);
            buttonsPanel.Controls.Add(btnEdit);
            buttonsPanel.Controls.Add(btnAdd);

            layout.Controls.Add(lvItems, 0, 0);
            layout.Controls.Add(buttonsPanel, 0, 1);

            Controls.Add(layout);
            // With Close set as CancelButton, Esc closes the form as well.
            CancelButton = btnClose;
            sizeColumns();

            // Data loads inside the constructor, so a database error shows its message box before
            // the form appears.
            LoadItems();
        }

        private void LoadItems()
        {
            // The list is cleared first, so a failure part way through leaves only the rows added
            // before the exception.
            lvItems.Items.Clear();
            try
            {
                using (MySqlConnection con = DbHelper.Open())
                {
                    foreach (PromotionItem item in DbHelper.GetPromotions(con))
                    {
                        ListViewItem lvi = new ListViewItem(item.Name);
                        lvi.SubItems.Add(FormatType(item));
                        lvi.SubItems.Add(FormatValue(item));
                        lvi.SubItems.Add(FormatScope(item));
                        lvi.SubItems.Add(FormatTarget(item));
                        lvi.SubItems.Add(FormatDays(item.DaysMask));
                        lvi.SubItems.Add(FormatDates(item.StartDate, item.EndDate));
                        lvi.SubItems.Add(FormatTimes(item.StartTime, item.EndTime));
                        // Only the value 1 counts as active; every other value shows No.
                        lvi.SubItems.Add(item.Active == 1 ? "Yes" : "No");
                        // The stored item is what Edit and Enable/Disable read back, so no second
                        // query is needed for the selected row.
                        lvi.Tag = item;
                        lvItems.Items.Add(lvi);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are caught and shown, and the form stays open so the user can press
                // Refresh.
                MessageBox.Show("Load failed. " + ex.Message, "Promotions");
            }
        }

        private void AddItem()
        {
            using (FrmPromotionEdit frm = new FrmPromotionEdit(0))
            {
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    LoadItems();
                }
            }
        }

        private void EditItem()
        {
            if (lvItems.SelectedItems.Count == 0) return;
            // The as cast gives null when the Tag is not a PromotionItem, and the next line then
            // ends the method quietly.
            PromotionItem item = lvItems.SelectedItems[0].Tag as PromotionItem;
            if (item == null) return;

            using (FrmPromotionEdit frm = new FrmPromotionEdit(item.Id))
            {
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    LoadItems();
                }
            }
        }

        private void ToggleItem()
        {
            if (lvItems.SelectedItems.Count == 0) return;
            PromotionItem item = lvItems.SelectedItems[0].Tag as PromotionItem;
            if (item == null) return;

            try
            {
                using (MySqlConnection con = DbHelper.Open())
                {
                    // The new state is the opposite of Active as it was read at the last load, not
                    // the value now in the database.
                    DbHelper.SetPromotionActive(con, item.Id, !(item.Active == 1));
                }
                // The list reloads after the connection has been disposed; if that load fails, it
                // shows its own message.
                LoadItems();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Update failed. " + ex.Message, "Promotions");
            }
        }

        private string FormatScope(PromotionItem item)
        {
            // The comparisons are exact and case-sensitive, so a null or unknown scope shows All.
            if (item.Scope == "group") return "Group";
            if (item.Scope == "plu") return "PLU";
            return "All";
        }

        private string FormatType(PromotionItem item)
        {
            if (item == null) return "";
            if (item.PromoType == "price") return "Price";
            if (item.PromoType == "multi_buy_price") return "Multi-Buy";
            if (item.PromoType == "buy_x_get_y_free") return "Buy X Get Y";
            // Any unrecognised or null type falls through to percent off.
            return "% Off";
        }

        private string FormatValue(PromotionItem item)
        {
            if (item == null) return "";
            if (item.PromoType == "price") return item.Value.ToString("0.00");
            // A TriggerQty of 3 and a Value of 5 give "3 for 5.00"; a missing TriggerQty shows as
            // 0.
            if (item.PromoType == "multi_buy_price") return string.Format("{0:0.##} for {1:0.00}", item.TriggerQty.GetValueOrDefault(), item.Value);
            // Quantities of 2 and 1 give "Buy 2 Get 1"; the 0.## format drops trailing zeros.
            if (item.PromoType == "buy_x_get_y_free") return string.Format("Buy {0:0.##} Get {1:0.##}", item.TriggerQty.GetValueOrDefault(), item.RewardQty.GetValueOrDefault());
            // A Value of 12.5 gives "12.5%".
            return item.Value.ToString("0.##") + "%";
        }

        private string FormatTarget(PromotionItem item)
        {
            // A missing group name shows an empty cell rather than null.
            if (item.Scope == "group") return item.GroupName ?? "";
            // Shows code and name joined by " - " when both are present, otherwise whichever one
            // exists, or an empty cell.
            if (item.Scope == "plu")
            {
                if (!string.IsNullOrWhiteSpace(item.PluCode))
                {
                    if (!string.IsNullOrWhiteSpace(item.PluName))
                    {
                        return item.PluCode + " - " + item.PluName;
                    }
                    return item.PluCode;
                }
                return item.PluName ?? "";
            }
            return "All Items";
        }

        private string FormatDays(int mask)
        {
            // 127 has bits 0 to 6 set, which covers every day. Bit 0 is Monday and bit 6 is
            // Sunday, so a mask of 5 gives "Mon,Wed". Bits above 6 are ignored, and a mask of 0
            // gives "None".
            if (mask == 127) return "All";
            string[] labels = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
            List<string> items = new List<string>();
            for (int i = 0; i < labels.Length; i++)
            {
                if ((mask & (1 << i)) != 0) items.Add(labels[i]);
            }
            return items.Count == 0 ? "None" : string.Join(",", items);
        }

        private string FormatDates(DateTime? start, DateTime? end)
        {
            if (start == null && end == null) return "Any";
            // When only one date is set, the null side formats as empty, leaving one date beside "
            // to ".
            return string.Format("{0:yyyy-MM-dd} to {1:yyyy-MM-dd}", start, end);
        }

        private string FormatTimes(TimeSpan? start, TimeSpan? end)
        {
            if (start == null && end == null) return "Any";
            // The hh specifier gives the hours part of the TimeSpan, and the colon has to be
            // escaped in a TimeSpan custom format. A null side shows as empty.
            return string.Format("{0:hh\\:mm} to {1:hh\\:mm}", start, end);
        }
    }
}
