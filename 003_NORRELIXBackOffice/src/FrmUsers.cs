/*
 * Shows every staff account in a details list and lets the user add, edit, import or toggle
 * accounts, each through DbHelper on a connection opened for that single action. LoadUsers
 * rebuilds the whole list from DbHelper.GetUsers and keeps each UserItem in its row's Tag; edit
 * and toggle read their data back from that Tag. The shared _loading flag, set through
 * SetLoadingState, blocks every action and the button updates while a load is running. The add,
 * edit and import dialogs trigger a reload only when they close with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    internal class FrmUsers : Form
    {
        /// <summary>
        /// True only while LoadUsers runs. Every action checks it and returns early, and the
        /// selection handler treats the list as having no selection while it is set.
        /// </summary>
        private bool _loading;
        private readonly ListView lvUsers = new ListView();
        private readonly Button btnAdd = new Button();
        private readonly Button btnEdit = new Button();
        private readonly Button btnImport = new Button();
        private readonly Button btnDisable = new Button();
        private readonly Button btnRefresh = new Button();

        public FrmUsers()
        {
            Text = "Users";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(760, 500);
            MinimumSize = new Size(600, 420);

            BuildLayout();

            // Columns are sized and users loaded only once the form is first shown, when the list
            // has its real client width. Sizing runs again after the load finishes.
            Shown += (s, e) =>
            {
                ResizeColumns();
                LoadUsers();
            };

            // Keeps the four column widths matched to the list width whenever the form is resized.
            lvUsers.Resize += (s, e) => ResizeColumns();
        }

        private void BuildLayout()
        {
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 2;
            root.Padding = new Padding(10);
            root.Margin = new Padding(0);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            ConfigureUserList();
            Control footer = BuildFooter();

            root.Controls.Add(lvUsers, 0, 0);
            root.Controls.Add(footer, 0, 1);

            Controls.Add(root);
        }

        private void ConfigureUserList()
        {
            lvUsers.Dock = DockStyle.Fill;
            lvUsers.Margin = new Padding(0);
            lvUsers.View = View.Details;
            lvUsers.FullRowSelect = true;
            lvUsers.GridLines = true;
            lvUsers.HideSelection = false;
            lvUsers.MultiSelect = false;
            lvUsers.Columns.Add("Username", 150);
            lvUsers.Columns.Add("Display Name", 220);
            lvUsers.Columns.Add("Active", 70, HorizontalAlignment.Center);
            lvUsers.Columns.Add("Roles", 260);
            lvUsers.DoubleClick += (s, e) => EditUser();
            // While loading, Items.Clear and the automatic selection of the first row both raise
            // this event; _loading keeps Edit and Disable off until SetLoadingState(false) works
            // them out again from the final selection.
            lvUsers.SelectedIndexChanged += (s, e) =>
            {
                bool hasSelection = !_loading && lvUsers.SelectedItems.Count > 0;
                btnEdit.Enabled = hasSelection;
                btnDisable.Enabled = hasSelection;
            };
        }

        private Control BuildFooter()
        {
            btnAdd.Text = "Add";
            btnAdd.Size = new Size(100, 36);
            btnAdd.Margin = new Padding(8, 0, 0, 0);
            btnAdd.Click += (s, e) => AddUser();

            btnEdit.Text = "Edit";
            btnEdit.Size = new Size(100, 36);
            btnEdit.Margin = new Padding(8, 0, 0, 0);
            btnEdit.Enabled = false;
            btnEdit.Click += (s, e) => EditUser();

            btnImport.Text = "Import CSV";
            btnImport.Size = new Size(110, 36);
            btnImport.Margin = new Padding(8, 0, 0, 0);
            btnImport.Click += (s, e) => ImportUsers();

            btnDisable.Text = "Disable/Enable";
            btnDisable.Size = new Size(130, 36);
            btnDisable.Margin = new Padding(8, 0, 0, 0);
            btnDisable.Enabled = false;
            btnDisable.Click += (s, e) => ToggleActive();

            btnRefresh.Text = "Refresh";
            btnRefresh.Size = new Size(100, 36);
            btnRefresh.Margin = new Padding(8, 0, 0, 0);
            btnRefresh.Click += (s, e) => LoadUsers();

            // With right-to-left flow, the first control added sits at the far right, so the
            // buttons read Add, Import CSV, Edit, Disable/Enable, Refresh from left to right.
            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.AutoSize = true;
            actions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            actions.FlowDirection = FlowDirection.RightToLeft;
            actions.WrapContents = true;
            actions.Margin = new Padding(0, 10, 0, 0);
            actions.Controls.Add(btnRefresh);
            actions.Controls.Add(btnDisable);
            actions.Controls.Add(btnEdit);
            actions.Controls.Add(btnImport);
            actions.Controls.Add(btnAdd);
            return actions;
        }

        private void ResizeColumns()
        {
            if (lvUsers.Columns.Count < 4)
            {
                return;
            }

            // Example: a 700-pixel client width with a 17-pixel scroll bar gives usable 679, so
            // username is 150 and remaining is max(300, 459) = 459. Display is 459*42/100 = 192
            // and roles is 459-192 = 267.
            int usable = lvUsers.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
            if (usable <= 0)
            {
                return;
            }

            int usernameWidth = usable < 650 ? 120 : 150;
            int activeWidth = 70;
            // The minimums mean the columns can add up to more than the list width on narrow
            // forms. For usable 400 the widths are 120+150+70+150 = 490, and the list scrolls
            // horizontally.
            int remaining = Math.Max(300, usable - usernameWidth - activeWidth);
            int displayWidth = Math.Max(150, (remaining * 42) / 100);
            int rolesWidth = Math.Max(150, remaining - displayWidth);

            lvUsers.Columns[0].Width = usernameWidth;
            lvUsers.Columns[1].Width = displayWidth;
            lvUsers.Columns[2].Width = activeWidth;
            lvUsers.Columns[3].Width = rolesWidth;
        }

        private void LoadUsers()
        {
            // Stops a Refresh or a nested reload from starting a second load over one that is
            // still running.
            if (_loading)
            {
                return;
            }

            SetLoadingState(true);
            // Holds off repainting while the list is cleared and refilled. EndUpdate in finally
            // always releases it, even when the query throws.
            lvUsers.BeginUpdate();

            try
            {
                lvUsers.Items.Clear();
                using (MySql.Data.MySqlClient.MySqlConnection conn = DbHelper.Open())
                {
                    var users = DbHelper.GetUsers(conn);
                    foreach (var u in users)
                    {
                        ListViewItem item = new ListViewItem(u.Username);
                        item.SubItems.Add(u.DisplayName);
                        item.SubItems.Add(u.Active ? "Yes" : "No");
                        item.SubItems.Add(u.Roles);
                        // Each row keeps its UserItem, and EditUser and ToggleActive use it later
                        // instead of querying again.
                        item.Tag = u;
                        lvUsers.Items.Add(item);
                    }
                }

                // Selecting the first row after a load lets Edit and Disable/Enable work at once,
                // with no click needed.
                if (lvUsers.Items.Count > 0)
                {
                    lvUsers.Items[0].Selected = true;
                    lvUsers.Items[0].Focused = true;
                    lvUsers.Items[0].EnsureVisible();
                }
            }
            catch (Exception ex)
            {
                // Any rows added before the failure stay in the list. The finally block still
                // re-enables the form.
                MessageBox.Show("Load failed. " + ex.Message, "Users", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // EndUpdate must come before columns are sized. SetLoadingState(false) recomputes
                // the button states from whatever row ended up selected.
                lvUsers.EndUpdate();
                SetLoadingState(false);
                ResizeColumns();
            }
        }

        private void AddUser()
        {
            if (_loading)
            {
                return;
            }

            // A null user opens the dialog for a new account. The list reloads only if the dialog
            // returns OK.
            using (FrmUserEdit frm = new FrmUserEdit(null))
            {
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    LoadUsers();
                }
            }
        }

        private void EditUser()
        {
            if (_loading || lvUsers.SelectedItems.Count == 0)
            {
                return;
            }

            // The selected row's Tag holds the UserItem; a row without one is ignored.
            UserItem sel = lvUsers.SelectedItems[0].Tag as UserItem;
            if (sel == null)
            {
                return;
            }

            using (FrmUserEdit frm = new FrmUserEdit(sel))
            {
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    LoadUsers();
                }
            }
        }

        private void ToggleActive()
        {
            if (_loading || lvUsers.SelectedItems.Count == 0)
            {
                return;
            }

            UserItem sel = lvUsers.SelectedItems[0].Tag as UserItem;
            if (sel == null)
            {
                return;
            }

            try
            {
                using (MySql.Data.MySqlClient.MySqlConnection conn = DbHelper.Open())
                {
                    // The new state is the opposite of sel.Active as of the last load, and the
                    // display name is sent back unchanged. If the account was changed elsewhere
                    // since then, the flip uses the older value.
                    DbHelper.UpdateUser(conn, sel.Id, sel.DisplayName, string.Empty, !sel.Active);
                }
                // Reloads so the Active column and the Tag objects show the new state. A failed
                // update skips the reload and leaves the list as it was.
                LoadUsers();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Update failed. " + ex.Message, "Users", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ImportUsers()
        {
            if (_loading)
            {
                return;
            }

            using (FrmUserImportCsv frm = new FrmUserImportCsv())
            {
                // The import dialog returns OK only when at least one user was created or updated,
                // so a cancelled or empty import does not trigger a reload.
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    LoadUsers();
                }
            }
        }

        /// <summary>
        /// Edit and Disable/Enable are on only when not loading and a row is selected, which
        /// matches the rule in the selection handler.
        /// </summary>
        private void SetLoadingState(bool loading)
        {
            _loading = loading;
            UseWaitCursor = loading;
            lvUsers.Enabled = !loading;
            btnAdd.Enabled = !loading;
            btnImport.Enabled = !loading;
            btnEdit.Enabled = !loading && lvUsers.SelectedItems.Count > 0;
            btnDisable.Enabled = !loading && lvUsers.SelectedItems.Count > 0;
            btnRefresh.Enabled = !loading;
        }
    }
}
