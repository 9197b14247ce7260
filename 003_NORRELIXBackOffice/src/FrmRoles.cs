/*
 * Lists the back-office roles and sends add, edit and delete requests from that list, and also
 * supplies a modal text prompt. FrmRoles reloads every role from the database when it is first
 * shown, when Refresh is clicked and whenever a dialog returns OK. Each RoleItem is stored in its
 * list item's Tag, so edit and delete read its Id and Name back without a second query. Add and
 * edit open FrmRoleEdit modally, and delete asks for confirmation before removing the row and
 * reloading. PromptDialog builds a throwaway form on each call and returns what was typed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    class FrmRoles : Form
    {
        /// <summary>
        /// A single-column list, where each item's Tag holds the RoleItem it was built from.
        /// </summary>
        private readonly ListView lvRoles = new ListView();
        private readonly Button btnAdd = new Button();
        /// <summary>
        /// Edit and Delete are fields because the list's selection handler switches them on and
        /// off.
        /// </summary>
        private readonly Button btnEdit = new Button();
        private readonly Button btnDelete = new Button();
        private readonly Button btnRefresh = new Button();

        public FrmRoles()
        {
            Text = "Roles";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(520, 420);
            MinimumSize = new Size(420, 340);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(10),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The list row takes all leftover height, while the footer row sizes to fit its
            // buttons.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            ConfigureRoleList();
            Control footer = BuildFooter();

            root.Controls.Add(lvRoles, 0, 0);
            root.Controls.Add(footer, 0, 1);
            Controls.Add(root);

            // Loading waits for Shown so the first query runs once the window is visible. The
            // column is then sized against the list's final docked width.
            Shown += delegate { ResizeRoleColumn(); LoadRoles(); };
            // Keeps the single column filling the list as the form is resized.
            lvRoles.Resize += delegate { ResizeRoleColumn(); };
        }

        private void ConfigureRoleList()
        {
            lvRoles.Dock = DockStyle.Fill;
            lvRoles.Margin = new Padding(0);
            lvRoles.View = View.Details;
            lvRoles.FullRowSelect = true;
            lvRoles.GridLines = true;
            lvRoles.HideSelection = false;
            lvRoles.MultiSelect = false;
            lvRoles.Columns.Add("Role", 340);
            lvRoles.DoubleClick += delegate { EditRole(); };
            // This runs on deselection as well, so clearing the selection disables Edit and Delete
            // again.
            lvRoles.SelectedIndexChanged += delegate
            {
                bool selected = lvRoles.SelectedItems.Count > 0;
                btnEdit.Enabled = selected;
                btnDelete.Enabled = selected;
            };
        }

        private Control BuildFooter()
        {
            btnAdd.Text = "Add";
            btnAdd.Size = new Size(95, 36);
            btnAdd.Margin = new Padding(8, 0, 0, 0);
            btnAdd.Click += delegate { AddRole(); };

            btnEdit.Text = "Edit";
            btnEdit.Size = new Size(95, 36);
            btnEdit.Margin = new Padding(8, 0, 0, 0);
            btnEdit.Enabled = false;
            btnEdit.Click += delegate { EditRole(); };

            btnDelete.Text = "Delete";
            btnDelete.Size = new Size(95, 36);
            btnDelete.Margin = new Padding(8, 0, 0, 0);
            btnDelete.Enabled = false;
            btnDelete.Click += delegate { DeleteRole(); };

            btnRefresh.Text = "Refresh";
            btnRefresh.Size = new Size(95, 36);
            btnRefresh.Margin = new Padding(8, 0, 0, 0);
            btnRefresh.Click += delegate { LoadRoles(); };

            // With right-to-left flow the first control sits at the right edge, so the buttons
            // read Add, Edit, Delete, Refresh from left to right. Each button takes 95 + 8 = 103
            // pixels, 412 for all four, so they wrap to a second row once the padded footer gets
            // narrower than that.
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Margin = new Padding(0, 10, 0, 0),
                Controls = { btnRefresh, btnDelete, btnEdit, btnAdd }
            };
        }

        /// <summary>
        /// Fits the column to the list's client width, minus room for a vertical scroll bar and a
        /// 4-pixel gap, so overflowing rows don't add a horizontal bar. For example, 500 − 17 − 4
        /// gives 479, and the width never drops below 180.
        /// </summary>
        private void ResizeRoleColumn()
        {
            if (lvRoles.Columns.Count == 0) return;
            int width = lvRoles.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
            lvRoles.Columns[0].Width = Math.Max(180, width);
        }

        /// <summary>
        /// Rebuilds the list from scratch. BeginUpdate stops redrawing while rows are cleared and
        /// re-added, and the finally block restores painting and resizes the column even if the
        /// query throws.
        /// </summary>
        private void LoadRoles()
        {
            lvRoles.BeginUpdate();
            try
            {
                lvRoles.Items.Clear();
                // Each load opens its own connection, which is disposed as soon as the rows are
                // read.
                using (var conn = DbHelper.Open())
                {
                    foreach (var r in DbHelper.GetRoles(conn))
                    {
                        var item = new ListViewItem(r.Name);
                        item.Tag = r;
                        lvRoles.Items.Add(item);
                    }
                }
                // Selecting the first row fires the selection handler and enables Edit and Delete.
                // The selection from before the reload is not kept.
                if (lvRoles.Items.Count > 0)
                {
                    lvRoles.Items[0].Selected = true;
                    lvRoles.Items[0].Focused = true;
                }
            }
            catch (Exception ex)
            {
                // The error is shown rather than rethrown, so the form stays open with whatever
                // rows were added before the failure.
                MessageBox.Show("Load failed. " + ex.Message, "Roles", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                lvRoles.EndUpdate();
                ResizeRoleColumn();
            }
        }

        private void AddRole()
        {
            using (var dlg = new FrmRoleEdit())
            {
                // The list is reloaded only when the editor returns OK, so a cancelled dialog runs
                // no query.
                if (dlg.ShowDialog(this) == DialogResult.OK) LoadRoles();
            }
        }

        private void EditRole()
        {
            if (lvRoles.SelectedItems.Count == 0) return;
            // The cast yields null for an item whose Tag is not a RoleItem, and nothing happens
            // then.
            var role = lvRoles.SelectedItems[0].Tag as RoleItem;
            if (role == null) return;
            using (var dlg = new FrmRoleEdit(role))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) LoadRoles();
            }
        }

        private void DeleteRole()
        {
            if (lvRoles.SelectedItems.Count == 0) return;
            var role = lvRoles.SelectedItems[0].Tag as RoleItem;
            if (role == null) return;
            // An exact, case-sensitive comparison against the names as loaded, checked before any
            // confirmation is asked.
            if (role.Name == "cashier" || role.Name == "manager")
            {
                MessageBox.Show("Default roles cannot be deleted.", "Roles", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Only an explicit Yes continues. No or closing the box leaves the role untouched.
            if (MessageBox.Show("Delete selected role?", "Roles", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            try
            {
                // The deleting connection is disposed before LoadRoles opens its own. If the
                // delete throws, no reload happens and the warning below is shown.
                using (var conn = DbHelper.Open()) DbHelper.DeleteRole(conn, role.Id);
                LoadRoles();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Delete failed. " + ex.Message, "Roles", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    static class PromptDialog
    {
        /// <summary>
        /// On OK it returns the text exactly as typed, untrimmed. On Cancel or when the window is
        /// closed it returns an empty string, so a caller sees the same result as an empty entry.
        /// </summary>
        public static string Show(string text, string caption)
        {
            using (var f = new Form())
            {
                f.Text = caption;
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.ShowInTaskbar = false;
                f.AutoScaleMode = AutoScaleMode.Dpi;
                f.ClientSize = new Size(420, 165);
                f.MinimumSize = new Size(360, 150);

                TableLayoutPanel root = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 3,
                    Padding = new Padding(14),
                    Margin = new Padding(0)
                };
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // The label and button rows size to their content, and the input row takes the
                // remaining height.
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                var label = new Label { Text = text, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 8) };
                var input = new TextBox { Dock = DockStyle.Top, Font = new Font("Segoe UI", 9.5f), Margin = new Padding(0) };
                // Because the buttons carry a DialogResult, clicking either one closes the modal
                // form with that result.
                var ok = new Button { Text = "OK", Size = new Size(90, 34), DialogResult = DialogResult.OK, Margin = new Padding(8, 0, 0, 0) };
                var cancel = new Button { Text = "Cancel", Size = new Size(90, 34), DialogResult = DialogResult.Cancel, Margin = new Padding(8, 0, 0, 0) };

                FlowLayoutPanel buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = false,
                    Margin = new Padding(0, 10, 0, 0)
                };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);

                root.Controls.Add(label, 0, 0);
                root.Controls.Add(input, 0, 1);
                root.Controls.Add(buttons, 0, 2);

                f.Controls.Add(root);
                // Enter triggers OK and Escape triggers Cancel.
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                f.Shown += delegate { input.Focus(); input.SelectAll(); };
                // The form has no owner window. input.Text is read before the using block disposes
                // the form.
                return f.ShowDialog() == DialogResult.OK ? input.Text : string.Empty;
            }
        }
    }
}
