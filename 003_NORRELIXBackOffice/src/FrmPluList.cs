/*
 * Lists price-lookup items from the MySQL database in a five-column grid and opens an edit dialog
 * to add or change them. LoadItems is the single path that fills the grid. It runs in the
 * constructor, on Refresh, and after any dialog that closes with OK, and it always rebuilds every
 * row from scratch. Each row keeps its source PluListItem in Tag, and the edit path reads the id
 * from there. A resize handler recomputes column widths so the Name and Group columns share the
 * spare width. When the form is shown, the first row is selected so Edit becomes enabled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal class FrmPluList : Form
    {
        private readonly ListView lvItems = new ListView();
        private readonly Button btnAdd = new Button();
        private readonly Button btnEdit = new Button();
        private readonly Button btnRefresh = new Button();

        public FrmPluList()
        {
            Text = "PLU Maintenance";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(960, 600);
            MinimumSize = new Size(700, 480);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(12),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 0, 0, 10)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lblTitle = new Label
            {
                Text = "PLU Maintenance",
                AutoSize = true,
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 15F, FontStyle.Bold, GraphicsUnit.Point),
                Margin = new Padding(0, 0, 0, 3)
            };
            var lblHint = new Label
            {
                Text = "Manage PLU codes, prices, categories and active status.",
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = Color.DimGray,
                Margin = new Padding(0)
            };
            header.Controls.Add(lblTitle, 0, 0);
            header.Controls.Add(lblHint, 0, 1);

            lvItems.Dock = DockStyle.Fill;
            lvItems.Margin = new Padding(0);
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.MultiSelect = false;
            lvItems.Columns.Add("Code", 140);
            lvItems.Columns.Add("Name", 330);
            lvItems.Columns.Add("Price 1", 100, HorizontalAlignment.Right);
            lvItems.Columns.Add("Group", 220);
            lvItems.Columns.Add("Active", 80, HorizontalAlignment.Center);
            // Edit is enabled only while a row is selected, and selecting a row from code also
            // raises this event.
            lvItems.SelectedIndexChanged += (s, e) => { btnEdit.Enabled = lvItems.SelectedItems.Count > 0; };
            lvItems.DoubleClick += (s, e) => { EditItem(); };
            // Code, Price and Active keep fixed widths, and the spare width is split 58/42 between
            // Name and Group. Example with a 936-pixel client width and a 17-pixel scroll bar:
            // usable = 915, flex = 915 - 320 = 595, Name = (int)(595 × 0.58) = 345, Group = 250,
            // total 915. Below a usable width of 740, flex stays at 420, so the columns overflow
            // and the list scrolls sideways.
            Action resizeColumns = () =>
            {
                // Guards the index accesses below in case the handler fires before all five
                // columns exist.
                if (lvItems.Columns.Count < 5)
                {
                    return;
                }
                int usable = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                // Skips the zero-width or negative case, such as a minimized window.
                if (usable <= 0)
                {
                    return;
                }
                int codeWidth = 140;
                int priceWidth = 100;
                int activeWidth = 80;
                // Name also has a 240-pixel floor and Group a 180-pixel floor, so narrow windows
                // never squeeze them below readable widths.
                int flex = Math.Max(420, usable - codeWidth - priceWidth - activeWidth);
                int nameWidth = Math.Max(240, (int)(flex * 0.58));
                int groupWidth = Math.Max(180, flex - nameWidth);
                lvItems.Columns[0].Width = codeWidth;
                lvItems.Columns[1].Width = nameWidth;
                lvItems.Columns[2].Width = priceWidth;
                lvItems.Columns[3].Width = groupWidth;
                lvItems.Columns[4].Width = activeWidth;
            };
            lvItems.Resize += (s, e) => { resizeColumns(); };

            btnAdd.Text = "Add";
            btnAdd.Size = new Size(100, 40);
            btnAdd.Margin = new Padding(8, 0, 0, 0);
            btnAdd.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            btnAdd.Click += (s, e) => { AddItem(); };

            btnEdit.Text = "Edit";
            btnEdit.Size = new Size(100, 40);
            btnEdit.Margin = new Padding(8, 0, 0, 0);
            btnEdit.Enabled = false;
            btnEdit.Click += (s, e) => { EditItem(); };

            btnRefresh.Text = "Refresh";
            btnRefresh.Size = new Size(105, 40);
            btnRefresh.Margin = new Padding(8, 0, 0, 0);
            btnRefresh.Click += (s, e) => { LoadItems(); };

            var btnClose = new Button
            {
                Text = "Close",
                Size = new Size(105, 40),
                Margin = new Padding(8, 0, 0, 0),
                DialogResult = DialogResult.Cancel
            };
            btnClose.Click += (s, e) => { Close(); };

            var buttonsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 10, 0, 0)
            };
            // Right-to-left flow places Close rightmost, then Refresh, Edit and Add, with Add
            // leftmost.
            buttonsPanel.Controls.Add(btnClose);
            buttonsPanel.Controls.Add(btnRefresh);
            buttonsPanel.Controls.Add(btnEdit);
            buttonsPanel.Controls.Add(btnAdd);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(lvItems, 0, 1);
            root.Controls.Add(buttonsPanel, 0, 2);

            Controls.Add(root);
            // Enter reloads the list and Escape closes the form.
            AcceptButton = btnRefresh;
            CancelButton = btnClose;

            // Fills the grid before the first layout. resizeColumns is called directly because a
            // Resize event is not guaranteed to have run yet.
            LoadItems();
            resizeColumns();
            Shown += (s, e) =>
            {
                // An empty list sends focus to Add instead, since Edit has nothing to act on.
                if (lvItems.Items.Count > 0)
                {
                    lvItems.Items[0].Selected = true;
                    lvItems.Items[0].Focused = true;
                    lvItems.Items[0].EnsureVisible();
                    lvItems.Focus();
                }
                else
                {
                    btnAdd.Focus();
                }
            };
        }

        /// <summary>
        /// Clears the rows before querying, so a failed load leaves an empty grid and a message box
        /// rather than stale rows. The connection is disposed when the loop ends, so the whole list
        /// is read while it is open.
        /// </summary>
        private void LoadItems()
        {
            lvItems.Items.Clear();
            try
            {
                using (MySqlConnection cn = DbHelper.Open())
                {
                    foreach (var it in DbHelper.GetPluList(cn))
                    {
                        var li = new ListViewItem(it.Code);
                        li.SubItems.Add(it.Name);
                        // Always two decimals, for example 12.5 shows as "12.50".
                        li.SubItems.Add(it.Price1.ToString("0.00"));
                        li.SubItems.Add(it.GroupName);
                        // Only the value 1 shows as "Yes", and any other value shows as "No".
                        li.SubItems.Add(it.Active == 1 ? "Yes" : "No");
                        // EditItem reads the record back from Tag, so the id never has to be
                        // parsed from the visible text.
                        li.Tag = it;
                        lvItems.Items.Add(li);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "PLU Maintenance");
            }
        }

        private void AddItem()
        {
            // Opens the edit dialog with id 0, and the list reloads only if the dialog returns OK.
            using (var frm = new FrmPluEdit(0L))
            {
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    LoadItems();
                }
            }
        }

        private void EditItem()
        {
            if (lvItems.SelectedItems.Count == 0)
            {
                return;
            }
            // The as-cast returns null rather than throwing when Tag holds something else, and
            // that case is ignored.
            var selected = lvItems.SelectedItems[0].Tag as PluListItem;
            if (selected == null)
            {
                return;
            }
            using (var frm = new FrmPluEdit(selected.Id))
            {
                // The reload clears all rows, so the current selection is lost and Edit is
                // disabled again until a row is picked.
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    LoadItems();
                }
            }
        }
    }
}
