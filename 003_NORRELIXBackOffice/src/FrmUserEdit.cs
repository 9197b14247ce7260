/*
 * Adds or edits one staff account: username, display name, PIN, active flag and the roles it holds.
 * A null user means add mode, where username and PIN are required. In edit mode the username is
 * fixed, because UpdateUser changes only the display name, PIN and active flag, and a blank PIN
 * keeps the current one. The role list is filled from DbHelper.GetRoles and ticked from the user's
 * current roles; Save writes the user and then replaces its roles with the ticked ones, and closes
 * with OK so FrmUsers reloads its list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    internal sealed class FrmUserEdit : Form
    {
        /// <summary>
        /// Null in add mode. Otherwise the edit paths read its Id, Username, DisplayName and
        /// Active.
        /// </summary>
        private readonly UserItem _user;
        private readonly TextBox txtUsername = new TextBox { Name = "txtUsername" };
        private readonly TextBox txtDisplayName = new TextBox { Name = "txtDisplayName" };
        private readonly TextBox txtPin = new TextBox { Name = "txtPin" };
        private readonly CheckBox chkActive = new CheckBox { Name = "chkActive" };
        private readonly CheckedListBox clbRoles = new CheckedListBox { Name = "clbRoles" };
        private readonly Button btnSave = new Button { Name = "btnSave" };
        private readonly Button btnCancel = new Button { Name = "btnCancel" };

        public FrmUserEdit(UserItem user)
        {
            _user = user;
            Text = user == null ? "Add User" : "Edit User";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(520, 520);
            MinimumSize = new Size(440, 440);

            // Column 0 is a fixed 120-pixel label column. The seven rows are username, display
            // name, PIN, PIN hint, Active, the roles list (which takes the spare height) and the
            // buttons.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 7,
                Padding = new Padding(14),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 5; i++)
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            foreach (TextBox box in new[] { txtUsername, txtDisplayName, txtPin })
            {
                box.Dock = DockStyle.Fill;
                box.Margin = new Padding(0, 3, 0, 8);
                box.Font = new Font("Segoe UI", 9.5F);
            }
            txtUsername.MaxLength = 100;
            txtDisplayName.MaxLength = 120;
            txtPin.MaxLength = 100;
            // The PIN is masked as it is typed.
            txtPin.UseSystemPasswordChar = true;

            chkActive.Text = "Active";
            chkActive.AutoSize = true;
            // New users are active by default; LoadUser overwrites this in edit mode.
            chkActive.Checked = true;
            chkActive.Margin = new Padding(0, 3, 0, 8);

            clbRoles.Dock = DockStyle.Fill;
            clbRoles.CheckOnClick = true;
            clbRoles.IntegralHeight = false;
            // Each RoleItem is listed by its Name property. The checked items are cast back to
            // RoleItem in SaveUser.
            clbRoles.DisplayMember = "Name";
            clbRoles.Margin = new Padding(0, 3, 0, 0);

            var pinHint = new Label
            {
                Text = user == null ? "Required for a new user." : "Leave blank to keep the current PIN.",
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(0, 0, 0, 8)
            };

            AddRow(root, 0, "Username", txtUsername);
            AddRow(root, 1, "Display Name", txtDisplayName);
            AddRow(root, 2, "PIN", txtPin);
            root.Controls.Add(pinHint, 1, 3);
            root.Controls.Add(chkActive, 1, 4);
            AddRow(root, 5, "Roles", clbRoles);

            btnSave.Text = "Save";
            btnSave.Size = new Size(110, 38);
            btnSave.Margin = new Padding(8, 0, 0, 0);
            btnSave.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnSave.Click += (s, e) => SaveUser();

            btnCancel.Text = "Cancel";
            btnCancel.Size = new Size(110, 38);
            btnCancel.Margin = new Padding(8, 0, 0, 0);
            // The Click handler and DialogResult both close the form with Cancel. CancelButton
            // below also maps Esc to this button.
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Click += (s, e) => Close();

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 12, 0, 0)
            };
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnSave);
            root.Controls.Add(buttons, 0, 6);
            root.SetColumnSpan(buttons, 2);

            Controls.Add(root);
            // Enter in a single-line box runs SaveUser as if Save were clicked.
            AcceptButton = btnSave;
            CancelButton = btnCancel;

            // Runs inside the constructor with no try block, so a database error while reading
            // roles propagates to the code creating the form.
            LoadUser();
            Shown += (s, e) =>
            {
                // Focuses the username in add mode. In edit mode LoadUser has disabled the
                // username box, so the display name gets focus instead.
                Control first = txtUsername.Enabled ? (Control)txtUsername : txtDisplayName;
                first.Focus();
            };
        }

        private static void AddRow(TableLayoutPanel root, int row, string label, Control input)
        {
            root.Controls.Add(new Label
            {
                Text = label,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                Margin = new Padding(0, 6, 12, 8)
            }, 0, row);
            root.Controls.Add(input, 1, row);
        }

        /// <summary>
        /// Reads the role list and, in edit mode, the user's role ids over one connection, then
        /// adds every role ticked by membership; in add mode the set is empty, so nothing is
        /// ticked. The PIN box is never filled, so it starts blank in both modes.
        /// </summary>
        private void LoadUser()
        {
            HashSet<long> userRoles = new HashSet<long>();
            using (var conn = DbHelper.Open())
            {
                List<RoleItem> roles = DbHelper.GetRoles(conn);
                if (_user != null)
                    userRoles = DbHelper.GetUserRoleIds(conn, _user.Id);

                foreach (RoleItem role in roles)
                    clbRoles.Items.Add(role, userRoles.Contains(role.Id));
            }

            if (_user == null)
                return;

            txtUsername.Text = _user.Username;
            txtUsername.Enabled = false;
            txtDisplayName.Text = _user.DisplayName;
            chkActive.Checked = _user.Active;
        }

        private void SaveUser()
        {
            string username = (txtUsername.Text ?? string.Empty).Trim();
            string displayName = (txtDisplayName.Text ?? string.Empty).Trim();
            // The PIN is trimmed, so surrounding spaces never become part of it. In edit mode a
            // blank PIN is passed to UpdateUser as an empty string.
            string pin = (txtPin.Text ?? string.Empty).Trim();

            if (_user == null && string.IsNullOrWhiteSpace(username))
            {
                MessageBox.Show(this, "Username is required.", "Users", MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtUsername.Focus();
                return;
            }

            if (_user == null && string.IsNullOrWhiteSpace(pin))
            {
                MessageBox.Show(this, "A PIN is required for a new user.", "Users", MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtPin.Focus();
                return;
            }

            // A blank display name becomes the username. For example, adding user till1 with no
            // display name stores till1 in both fields.
            if (string.IsNullOrWhiteSpace(displayName))
                displayName = _user == null ? username : _user.Username;

            // The ticked role ids are read before the connection opens. With nothing ticked the
            // list is empty, and SetUserRoles still runs with it.
            List<long> roleIds = clbRoles.CheckedItems.Cast<RoleItem>().Select(r => r.Id).ToList();
            try
            {
                using (var conn = DbHelper.Open())
                {
                    long userId;
                    if (_user == null)
                    {
                        userId = DbHelper.InsertUser(conn, username, displayName, pin, chkActive.Checked);
                    }
                    else
                    {
                        userId = _user.Id;
                        DbHelper.UpdateUser(conn, userId, displayName, pin, chkActive.Checked);
                    }

                    // Runs after the user write, on the same connection, using the id returned by
                    // InsertUser in add mode or the existing id in edit mode.
                    DbHelper.SetUserRoles(conn, userId, roleIds);
                }
            }
            catch (Exception ex)
            {
                // On failure the form stays open with all entries kept, so the save can be
                // retried; only success closes it with OK.
                MessageBox.Show(this, "Save failed. " + ex.Message, "Users", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
