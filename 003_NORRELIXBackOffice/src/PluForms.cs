/*
 * Two Windows Forms dialogs list and edit product category rows, and two plain data classes
 * describe products and the stock items they break down into. FrmPluGroups fills a details
 * ListView from DbHelper.GetPluGroupsAll and stores each PluGroupItem in its row's Tag. Add, Edit
 * or a double-click opens FrmPluGroupEdit modally, and the whole list is reloaded only when that
 * dialog returns OK. FrmPluGroupEdit starts blank with Active checked when given null. Otherwise
 * it copies the passed item into its controls, and on Save it either inserts or updates through
 * DbHelper. Every load and save opens its own connection and disposes it before returning.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Mutable product record with no behaviour of its own. A null GroupId, TaxRateId or
    /// StockItemId means the product has no link of that kind, and the three prices are independent
    /// decimals.
    /// </summary>
    internal class PluItem
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Barcode { get; set; }
        public decimal Price1 { get; set; }
        public decimal Price2 { get; set; }
        public decimal Price3 { get; set; }
        public long? GroupId { get; set; }
        public long? TaxRateId { get; set; }
        public long? StockItemId { get; set; }

        /// <summary>
        /// Defaults apply to any PluItem built with new, so a fresh product has EmbeddedType "none"
        /// and is active unless a caller changes it.
        /// </summary>
        public string EmbeddedType { get; set; } = "none";
        public bool Active { get; set; } = true;
        public bool Scalable { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so callers can add links or enumerate it
        /// without a null check.
        /// </summary>
        public List<MenuExplosionLink> MenuExplosion { get; set; } = new List<MenuExplosionLink>();
    }

    /// <summary>
    /// One entry in a product's MenuExplosion list: the id of a stock item, its Sku and Name
    /// carried along, and a decimal Ratio with no bounds enforced here.
    /// </summary>
    internal class MenuExplosionLink
    {
        public long StockItemId { get; set; }
        public string Sku { get; set; }
        public string Name { get; set; }
        public decimal Ratio { get; set; }
    }

    internal class FrmPluGroups : Form
    {
        private readonly ListView lvItems = new ListView();
        private readonly Button btnAdd = new Button();
        private readonly Button btnEdit = new Button();
        private readonly Button btnRefresh = new Button();

        public FrmPluGroups()
        {
            Text               = "Product Categories";
            StartPosition      = FormStartPosition.CenterParent;
            FormBorderStyle    = FormBorderStyle.Sizable;
            MaximizeBox        = true;
            MinimizeBox        = true;
            AutoScaleMode      = AutoScaleMode.Dpi;
            ClientSize         = new Size(680, 500);
            MinimumSize        = new Size(520, 400);
            Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);

            // Three rows: header and buttons size to their content, and the list takes the
            // remaining 100%, so resizing the window only grows or shrinks the list.
            var root = new TableLayoutPanel
            {
                Dock        = DockStyle.Fill,
                ColumnCount = 1,
                RowCount    = 3,
                Padding     = new Padding(12),
                Margin      = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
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
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lblTitle = new Label
            {
                Text      = "Product Categories",
                AutoSize  = true,
                Dock      = DockStyle.Top,
                Font      = new Font("Segoe UI", 15f, FontStyle.Bold, GraphicsUnit.Point),
                Margin    = new Padding(0, 0, 0, 3)
            };

            var lblDesc = new Label
            {
                Text      = "Manage PLU groups used to organise products.",
                AutoSize  = true,
                Dock      = DockStyle.Top,
                ForeColor = Color.DimGray,
                Margin    = new Padding(0)
            };

            header.Controls.Add(lblTitle, 0, 0);
            header.Controls.Add(lblDesc, 0, 1);

            lvItems.Dock = DockStyle.Fill;
            lvItems.Margin = new Padding(0);
            lvItems.View = View.Details;
            lvItems.FullRowSelect = true;
            lvItems.GridLines = true;
            lvItems.HideSelection = false;
            lvItems.MultiSelect = false;

            lvItems.Columns.Add("Name", 430);
            lvItems.Columns.Add("Active", 90, HorizontalAlignment.Center);

            // MultiSelect is false, so at most one row is selected, and Edit is enabled exactly
            // while one is.
            lvItems.SelectedIndexChanged += (s, e) =>
            {
                btnEdit.Enabled = lvItems.SelectedItems.Count > 0;
            };

            // Double-click goes through the same EditItem path as the button, which does nothing
            // when no row is selected.
            lvItems.DoubleClick += (s, e) => EditItem();

            // Keeps the Active column at 90 pixels and gives Name the rest after subtracting the
            // vertical scrollbar width and 4 pixels, but never less than 260. For example, a
            // client width of 600 with a 17-pixel scrollbar gives total 579 and Name 489. A width
            // of 300 gives total 279 and Name max(260, 189) = 260, so the columns overflow and the
            // list scrolls sideways.
            Action resizeColumns = () =>
            {
                // Guards against running before both columns exist, because Columns[1] would
                // throw.
                if (lvItems.Columns.Count < 2)
                    return;

                int total = lvItems.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                // Width can be zero or negative before layout or while minimized, and setting
                // widths then would be meaningless.
                if (total <= 0)
                    return;

                int activeWidth = 90;
                int nameWidth = Math.Max(260, total - activeWidth);
                lvItems.Columns[0].Width = nameWidth;
                lvItems.Columns[1].Width = activeWidth;
            };

            lvItems.Resize += (s, e) => resizeColumns();

            btnAdd.Text = "Add";
            btnAdd.Size = new Size(100, 40);
            btnAdd.Margin = new Padding(8, 0, 0, 0);
            btnAdd.Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point);
            btnAdd.Click += (s, e) => AddItem();

            btnEdit.Text = "Edit";
            btnEdit.Size = new Size(100, 40);
            btnEdit.Margin = new Padding(8, 0, 0, 0);
            btnEdit.Enabled = false;
            btnEdit.Click += (s, e) => EditItem();

            btnRefresh.Text = "Refresh";
            btnRefresh.Size = new Size(105, 40);
            btnRefresh.Margin = new Padding(8, 0, 0, 0);
            btnRefresh.Click += (s, e) => LoadItems();

            var btnClose = new Button
            {
                Text = "Close",
                Size = new Size(105, 40),
                Margin = new Padding(8, 0, 0, 0),
                DialogResult = DialogResult.Cancel
            };
            btnClose.Click += (s, e) => Close();

            // With RightToLeft flow the first control added sits at the far right, so the buttons
            // read Add, Edit, Refresh, Close from left to right.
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
            buttons.Controls.Add(btnRefresh);
            buttons.Controls.Add(btnEdit);
            buttons.Controls.Add(btnAdd);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(lvItems, 0, 1);
            root.Controls.Add(buttons, 0, 2);

            Controls.Add(root);

            // Enter triggers Refresh and Esc triggers Close, which also sets DialogResult Cancel.
            AcceptButton = btnRefresh;
            CancelButton = btnClose;

            // Rows are loaded in the constructor, so a load error's message box appears before the
            // form is shown. resizeColumns runs once here for the initial widths, and the Resize
            // handler covers later changes.
            LoadItems();
            resizeColumns();

            // Selecting the first row fires SelectedIndexChanged, which enables Edit, and leaves
            // keyboard focus in the list. With no rows, focus goes to Add instead.
            Shown += (s, e) =>
            {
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
        /// Clears the list and rebuilds it from the database, so any selection is lost on every
        /// reload. If reading fails partway, the rows added before the exception stay and the error
        /// is shown in a message box.
        /// </summary>
        private void LoadItems()
        {
            lvItems.Items.Clear();

            try
            {
                using (var cn = DbHelper.Open())
                {
                    foreach (var item in DbHelper.GetPluGroupsAll(cn))
                    {
                        var row = new ListViewItem(item.Name);
                        // Active is compared to 1 as an integer, so any other stored value
                        // displays as "No".
                        row.SubItems.Add(item.Active == 1 ? "Yes" : "No");
                        // Tag holds the loaded PluGroupItem, and EditItem reads it back from there
                        // to know which row to edit.
                        row.Tag = item;
                        lvItems.Items.Add(row);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed. " + ex.Message, "Product Categories");
            }
        }

        /// <summary>
        /// Only an OK result reloads the list; cancelling leaves the rows exactly as they were.
        /// </summary>
        private void AddItem()
        {
            using (var frm = new FrmPluGroupEdit())
            {
                if (frm.ShowDialog(this) == DialogResult.OK)
                    LoadItems();
            }
        }

        /// <summary>
        /// Called from both the Edit button and a double-click, so it checks again that a row is
        /// selected.
        /// </summary>
        private void EditItem()
        {
            if (lvItems.SelectedItems.Count == 0)
                return;

            // The as-cast gives null rather than throwing if a row's Tag is not a PluGroupItem,
            // and the method then simply returns.
            var item = lvItems.SelectedItems[0].Tag as PluGroupItem;
            if (item == null)
                return;

            using (var frm = new FrmPluGroupEdit(item))
            {
                if (frm.ShowDialog(this) == DialogResult.OK)
                    LoadItems();
            }
        }
    }

    /// <summary>
    /// Serves both add and edit: a null item means add mode, and this controls the title text, the
    /// blank fields and which DbHelper call Save makes.
    /// </summary>
    internal class FrmPluGroupEdit : Form
    {
        /// <summary>
        /// Only read, never modified. Its Id selects the row to update, and its Name and Active
        /// seed the controls.
        /// </summary>
        private readonly PluGroupItem _item;
        private readonly TextBox txtName = new TextBox();
        private readonly CheckBox chkActive = new CheckBox();
        private readonly Button btnSave = new Button();
        private readonly Button btnCancel = new Button();

        public FrmPluGroupEdit(PluGroupItem item = null)
        {
            _item = item;

            Text              = item == null ? "Add Product Category" : "Edit Product Category";
            StartPosition     = FormStartPosition.CenterParent;
            FormBorderStyle   = FormBorderStyle.Sizable;
            MaximizeBox       = true;
            MinimizeBox       = false;
            AutoScaleMode     = AutoScaleMode.Dpi;
            ClientSize        = new Size(520, 300);
            MinimumSize       = new Size(420, 260);
            Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);

            var root = new TableLayoutPanel
            {
                Dock        = DockStyle.Fill,
                ColumnCount = 1,
                RowCount    = 3,
                Padding     = new Padding(18),
                Margin      = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 0, 0, 12)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lblTitle = new Label
            {
                Text      = item == null ? "Add Product Category" : "Edit Product Category",
                AutoSize  = true,
                Dock      = DockStyle.Top,
                Font      = new Font("Segoe UI", 15f, FontStyle.Bold, GraphicsUnit.Point),
                Margin    = new Padding(0, 0, 0, 3)
            };

            var lblDesc = new Label
            {
                Text      = "Maintain the category name and active status.",
                AutoSize  = true,
                Dock      = DockStyle.Top,
                ForeColor = Color.DimGray,
                Margin    = new Padding(0)
            };

            header.Controls.Add(lblTitle, 0, 0);
            header.Controls.Add(lblDesc, 0, 1);

            // Two-column grid: labels get a fixed 120 pixels and the inputs take the remaining
            // width.
            var form = new TableLayoutPanel
            {
                Dock        = DockStyle.Top,
                AutoSize    = true,
                AutoSizeMode= AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount    = 2,
                Padding     = new Padding(12),
                Margin      = new Padding(0)
            };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            form.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lblName = new Label
            {
                Text      = "Name",
                AutoSize  = false,
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin    = new Padding(0, 3, 12, 8)
            };
            txtName.Dock   = DockStyle.Fill;
            txtName.Font   = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            txtName.Margin = new Padding(0, 3, 0, 8);

            var lblStatus = new Label
            {
                Text      = "Status",
                AutoSize  = false,
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin    = new Padding(0, 3, 12, 8)
            };

            chkActive.Text      = "Active";
            chkActive.AutoSize  = true;
            // Default for a new category. For an existing one, LoadItem overwrites this with the
            // stored status.
            chkActive.Checked   = true;
            chkActive.Margin    = new Padding(0, 6, 0, 8);

            form.Controls.Add(lblName, 0, 0);
            form.Controls.Add(txtName, 1, 0);
            form.Controls.Add(lblStatus, 0, 1);
            form.Controls.Add(chkActive, 1, 1);

            var group = new GroupBox
            {
                Text        = "Category Details",
                Dock        = DockStyle.Top,
                AutoSize    = true,
                AutoSizeMode= AutoSizeMode.GrowAndShrink,
                Padding     = new Padding(8),
                Margin      = new Padding(0)
            };
            group.Controls.Add(form);

            btnSave.Text      = "Save";
            btnSave.Size      = new Size(110, 40);
            btnSave.Margin    = new Padding(8, 0, 0, 0);
            btnSave.Font      = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point);
            btnSave.Click    += (s, e) => Save();

            btnCancel.Text       = "Cancel";
            btnCancel.Size       = new Size(110, 40);
            btnCancel.Margin     = new Padding(8, 0, 0, 0);
            // Setting DialogResult closes the modal dialog with Cancel, so the parent list does
            // not reload.
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Click      += (s, e) => Close();

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 14, 0, 0)
            };
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnSave);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(group, 0, 1);
            root.Controls.Add(buttons, 0, 2);

            Controls.Add(root);

            // Enter runs Save, so the empty-name check also applies to keyboard submission.
            AcceptButton = btnSave;
            CancelButton = btnCancel;

            // Must run after the controls are configured, otherwise the default chkActive.Checked
            // = true set above would replace the loaded status.
            LoadItem();

            // Selecting all the text lets the user type a new name straight over the existing one.
            Shown += (s, e) =>
            {
                txtName.Focus();
                txtName.SelectAll();
            };
        }

        /// <summary>
        /// Places an auto-sized label at an absolute position inside the parent, without using a
        /// layout panel.
        /// </summary>
        private void AddLabel(Control parent, string text, int x, int y)
        {
            var label = new Label
            {
                Text     = text,
                AutoSize = true
            };
            label.Location = new Point(x, y);
            parent.Controls.Add(label);
        }

        private void LoadItem()
        {
            if (_item == null)
                return;

            txtName.Text     = _item.Name;
            // Only a stored value of 1 checks the box. Any other value shows unchecked and is
            // written back as false if the user saves.
            chkActive.Checked = (_item.Active == 1);
        }

        /// <summary>
        /// The name is trimmed before checking and saving, so "  Drinks  " is stored as "Drinks". A
        /// blank or whitespace-only name shows a message and keeps the dialog open without touching
        /// the database.
        /// </summary>
        private void Save()
        {
            string name = (txtName.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Name is required", "Product Category");
                return;
            }

            try
            {
                using (var cn = DbHelper.Open())
                {
                    // Without an item a new row is inserted; with one, the row with _item.Id is
                    // updated with the trimmed name and the checkbox state.
                    if (_item == null)
                        DbHelper.InsertPluGroup(cn, name, chkActive.Checked);
                    else
                        DbHelper.UpdatePluGroup(cn, _item.Id, name, chkActive.Checked);
                }

                // OK is set only after the database call returns without an exception, which is
                // what tells the parent list to reload. On an exception the dialog stays open with
                // the user's input, so they can retry or cancel.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Save failed. " + ex.Message, "Product Category");
            }
        }
    }
}
