/*
 * Shows every supplier in a single-select details list and opens the add/edit dialog from it. The
 * constructor builds a two-row layout with the list above a button strip, wires the handlers,
 * sizes the columns and then calls LoadSuppliers. LoadSuppliers opens a DbHelper connection, adds
 * one row per supplier and keeps the supplier object in that row's Tag. EditSupplier reads the
 * object back from the Tag, so the dialog always starts from the last loaded data. A dialog that
 * returns OK makes the whole list reload from the database; Cancel leaves it as it was.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Supplier list for BackOffice (desktop). Server: MySQL suppliers via DbHelper.
    /// </summary>
    internal class FrmSuppliers : Form
    {
        private readonly ListView lv = new ListView();
        private readonly Button btnAdd = new Button();
        private readonly Button btnEdit = new Button();
        private readonly Button btnRefresh = new Button();

        public FrmSuppliers()
        {
            Text = "Suppliers";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(820, 500);
            MinimumSize = new Size(640, 420);

            var root = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(10),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            lv.Dock = DockStyle.Fill;
            lv.Margin = new Padding(0);
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.GridLines = true;
            lv.HideSelection = false;
            lv.MultiSelect = false;
            lv.Columns.Add("Name", 220);
            lv.Columns.Add("VAT Vendor", 90, HorizontalAlignment.Center);
            lv.Columns.Add("VAT %", 75, HorizontalAlignment.Right);
            lv.Columns.Add("Inc/Ex", 70, HorizontalAlignment.Center);
            lv.Columns.Add("Phone", 130);
            lv.Columns.Add("Email", 200);
            lv.Columns.Add("Active", 65, HorizontalAlignment.Center);
            // Double-click and the Edit button share EditSupplier, which checks the selection
            // again, so a double-click on empty space does nothing.
            lv.DoubleClick += delegate { EditSupplier(); };
            // Edit is enabled only while a row is selected; with MultiSelect off there is never
            // more than one.
            lv.SelectedIndexChanged += delegate { btnEdit.Enabled = lv.SelectedItems.Count > 0; };
            // Fixed columns shrink a little below 720 px, and the name and email columns share
            // what is left 45/55. For example, total 700 gives fixed widths 80+65+65+105+62 = 377,
            // flexible 323, name max(150, 145) = 150 and email 173, which fills exactly 700.
            Action resizeColumns = delegate {
                // The index assignments below need all seven columns to exist.
                if (lv.Columns.Count < 7)
                    return;

                // Leaves room for a vertical scroll bar plus 4 px, so the columns fit inside the
                // visible area.
                int total = lv.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
                // With no usable width there is nothing to share out, so the current widths are
                // kept.
                if (total <= 0)
                    return;

                int vatW = total < 720 ? 80 : 90;
                int rateW = total < 720 ? 65 : 75;
                int modeW = 65;
                int phoneW = total < 720 ? 105 : 130;
                int activeW = 62;
                // The flexible part never drops below 280, so on narrow lists the columns
                // overflow. At total 500: flexible 280, name 150, email 130, and the sum of 657
                // exceeds the width, giving horizontal scrolling.
                int flexible = Math.Max(280, total - vatW - rateW - modeW - phoneW - activeW);
                int nameW = Math.Max(150, flexible * 45 / 100);
                int emailW = Math.Max(130, flexible - nameW);
                lv.Columns[0].Width = nameW;
                lv.Columns[1].Width = vatW;
                lv.Columns[2].Width = rateW;
                lv.Columns[3].Width = modeW;
                lv.Columns[4].Width = phoneW;
                lv.Columns[5].Width = emailW;
                lv.Columns[6].Width = activeW;
            };
            lv.Resize += delegate { resizeColumns(); };

            btnAdd.Text = "Add";
            btnAdd.Size = new Size(100, 36);
            btnAdd.Margin = new Padding(8, 0, 0, 0);
            btnAdd.Click += delegate { AddSupplier(); };
            btnEdit.Text = "Edit";
            btnEdit.Size = new Size(100, 36);
            btnEdit.Margin = new Padding(8, 0, 0, 0);
            btnEdit.Enabled = false;
            btnEdit.Click += delegate { EditSupplier(); };
            btnRefresh.Text = "Refresh";
            btnRefresh.Size = new Size(100, 36);
            btnRefresh.Margin = new Padding(8, 0, 0, 0);
            btnRefresh.Click += delegate { LoadSuppliers(); };

            var actions = new FlowLayoutPanel {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Margin = new Padding(0, 10, 0, 0)
            };
            // With RightToLeft flow the first control added sits at the right edge, so the buttons
            // read Add, Edit, Refresh from left to right.
            actions.Controls.Add(btnRefresh);
            actions.Controls.Add(btnEdit);
            actions.Controls.Add(btnAdd);

            root.Controls.Add(lv, 0, 0);
            root.Controls.Add(actions, 0, 1);

            Controls.Add(root);
            // Sizes the columns once at start-up, before any Resize event has fired.
            resizeColumns();
            LoadSuppliers();
        }

        private void LoadSuppliers()
        {
            // The list is cleared before the query. If the load fails partway, the rows added
            // before the failure stay in the list.
            lv.Items.Clear();
            try
            {
                using (var con = DbHelper.Open())
                {
                    foreach (var supplier in DbHelper.GetSuppliers(con))
                    {
                        var item = new ListViewItem(supplier.Name);
                        item.SubItems.Add(supplier.IsVatVendor ? "Yes" : "No");
                        // The rate is held as a fraction and shown as a percent with up to two
                        // decimals and no trailing zeros: 0.15 shows as "15" and 0.125 as "12.5".
                        item.SubItems.Add((supplier.DefaultVatRate * 100m).ToString("0.##"));
                        item.SubItems.Add(supplier.DefaultPricesIncludeVat ? "Inc" : "Ex");
                        item.SubItems.Add(supplier.Phone);
                        item.SubItems.Add(supplier.Email);
                        // Active is an integer flag; only the value 1 shows as "Yes".
                        item.SubItems.Add(supplier.Active == 1 ? "Yes" : "No");
                        // The Tag is where EditSupplier gets the supplier back from.
                        item.Tag = supplier;
                        lv.Items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is reported and not rethrown, so the form stays usable and Refresh can
                // try again.
                MessageBox.Show("Load failed. " + ex.Message, "Suppliers");
            }
        }

        private void AddSupplier()
        {
            using (var supplierEdit = new FrmSupplierEdit())
            {
                // Only an OK result reloads the list; a cancelled dialog costs no database round
                // trip.
                if (supplierEdit.ShowDialog(this) == DialogResult.OK)
                {
                    LoadSuppliers();
                }
            }
        }

        private void EditSupplier()
        {
            if (lv.SelectedItems.Count == 0)
                return;

            // The `as` cast gives null for a row without a SupplierItem Tag, and the null check
            // then makes EditSupplier do nothing.
            var supplier = lv.SelectedItems[0].Tag as SupplierItem;
            if (supplier == null)
                return;

            using (var supplierEdit = new FrmSupplierEdit(supplier))
            {
                if (supplierEdit.ShowDialog(this) == DialogResult.OK)
                {
                    LoadSuppliers();
                }
            }
        }
    }
}
