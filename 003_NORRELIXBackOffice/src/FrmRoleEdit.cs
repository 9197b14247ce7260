/*
 * Edits one role's name and the permissions it grants. The constructor builds one checkbox per
 * permission definition, puts them in group boxes and indexes them by key in permissionChecks, and
 * LoadRole then ticks those stored for an existing role. SaveRole reads the ticked keys back from
 * the same dictionary, creates or renames the role and writes its permission set, then closes with
 * OK so the caller reloads. A null role means add mode, and a protected default name disables the
 * name box while permissions stay editable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    class FrmRoleEdit : Form
    {
        /// <summary>
        /// Null in add mode; otherwise its Id and Name drive loading and saving.
        /// </summary>
        private readonly RoleItem role;
        private readonly TextBox txtName = new TextBox();
        private readonly FlowLayoutPanel groupsPanel = new FlowLayoutPanel();
        /// <summary>
        /// Keys that differ only in case map to one entry. A repeated key replaces the earlier
        /// checkbox here, though both boxes stay on screen.
        /// </summary>
        private readonly Dictionary<string, CheckBox> permissionChecks = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);

        public FrmRoleEdit(RoleItem role = null)
        {
            this.role = role;
            Text = role == null ? "Add Role" : "Edit Role";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(780, 660);
            MinimumSize = new Size(620, 520);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Control header = BuildHeader();
            // Must run before LoadRole, which sets only the checkboxes already in
            // permissionChecks.
            BuildPermissionGroups();
            Control footer = BuildFooter();

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(groupsPanel, 0, 1);
            root.Controls.Add(footer, 0, 2);
            Controls.Add(root);

            groupsPanel.SizeChanged += delegate { ResizePermissionGroups(); };
            // Runs inside the constructor, so a database error here is thrown to whoever creates
            // the form, before the dialog is shown.
            LoadRole();
            Shown += delegate
            {
                ResizePermissionGroups();
                // Focuses the name box when it is editable; otherwise it focuses the first
                // checkbox the dictionary yields.
                if (txtName.Enabled)
                {
                    txtName.Focus();
                    txtName.SelectAll();
                }
                else if (permissionChecks.Count > 0)
                    permissionChecks.Values.First().Focus();
            };
        }

        private Control BuildHeader()
        {
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 2,
                Padding = new Padding(14, 14, 14, 10),
                Margin = new Padding(0)
            };
            // A fixed 110-pixel label column, with the name box taking the rest of the width.
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lbl = new Label { Text = "Role Name", AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 3, 12, 6) };
            txtName.Dock = DockStyle.Fill;
            txtName.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            txtName.Margin = new Padding(0, 2, 0, 6);
            panel.Controls.Add(lbl, 0, 0);
            panel.Controls.Add(txtName, 1, 0);

            // The protected-name test uses the name as loaded, and only in edit mode.
            if (role != null && BackOfficePermissions.IsProtectedRoleName(role.Name))
            {
                txtName.Enabled = false;
                var note = new Label
                {
                    Text = "Default role names are fixed. Permissions can still be edited.",
                    AutoSize = true,
                    Dock = DockStyle.Top,
                    ForeColor = Color.DimGray,
                    Margin = new Padding(0, 0, 0, 2)
                };
                panel.Controls.Add(note, 1, 1);
            }

            return panel;
        }

        private void BuildPermissionGroups()
        {
            groupsPanel.Dock = DockStyle.Fill;
            groupsPanel.Padding = new Padding(14, 4, 14, 14);
            groupsPanel.FlowDirection = FlowDirection.TopDown;
            groupsPanel.WrapContents = false;
            groupsPanel.AutoScroll = true;
            groupsPanel.Margin = new Padding(0);

            // GroupBy keeps groups in the order they first appear, and definitions in their
            // original order within each group.
            foreach (IGrouping<string, BackOfficePermissionDefinition> group in BackOfficePermissions.Definitions.GroupBy(x => x.Group))
            {
                GroupBox box = new GroupBox
                {
                    Text = group.Key,
                    Height = 44 + group.Count() * 28,
                    Margin = new Padding(0, 0, 0, 10),
                    Padding = new Padding(10, 8, 10, 10)
                };
                FlowLayoutPanel items = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.TopDown,
                    WrapContents = false,
                    AutoScroll = false,
                    Padding = new Padding(4, 4, 4, 4),
                    Margin = new Padding(0)
                };
                foreach (BackOfficePermissionDefinition def in group)
                {
                    CheckBox chk = new CheckBox
                    {
                        Text = def.Label,
                        Tag = def.Key,
                        AutoSize = true,
                        Margin = new Padding(0, 2, 0, 4)
                    };
                    permissionChecks[def.Key] = chk;
                    items.Controls.Add(chk);
                }
                box.Controls.Add(items);
                groupsPanel.Controls.Add(box);
            }
        }

        private Control BuildFooter()
        {
            // Save has no DialogResult, so clicking it does not close the form by itself. A blank
            // name therefore leaves the dialog open.
            Button ok = new Button { Text = "Save", Size = new Size(110, 38), Margin = new Padding(8, 0, 0, 0), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            Button cancel = new Button { Text = "Cancel", Size = new Size(110, 38), Margin = new Padding(8, 0, 0, 0), DialogResult = DialogResult.Cancel };
            ok.Click += delegate { SaveRole(); };
            cancel.Click += delegate { Close(); };

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(14, 10, 14, 10),
                Margin = new Padding(0)
            };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            // Enter runs SaveRole and Escape cancels.
            AcceptButton = ok;
            CancelButton = cancel;

            return buttons;
        }

        private void ResizePermissionGroups()
        {
            // Fills the panel's inner width, leaving room for the vertical scroll bar. A 760-pixel
            // panel with a 17-pixel bar gives 760 − 14 − 14 − 17 − 4 = 711, and the width never
            // drops below 320.
            int width = groupsPanel.ClientSize.Width - groupsPanel.Padding.Left - groupsPanel.Padding.Right - SystemInformation.VerticalScrollBarWidth - 4;
            if (width < 320) width = 320;
            foreach (Control c in groupsPanel.Controls)
            {
                GroupBox g = c as GroupBox;
                if (g != null) g.Width = width;
            }
        }

        private void LoadRole()
        {
            // Add mode starts with an empty name and every box unticked.
            txtName.Text = role == null ? string.Empty : role.Name;
            if (role == null) return;
            using (var conn = DbHelper.Open())
            {
                // Each checkbox is ticked exactly when its key is in the stored set. Stored keys
                // with no matching checkbox are ignored.
                HashSet<string> perms = DbHelper.GetRolePermissions(conn, role.Id);
                foreach (KeyValuePair<string, CheckBox> item in permissionChecks)
                    item.Value.Checked = perms.Contains(item.Key);
            }
        }

        private void SaveRole()
        {
            // Names are trimmed and lowercased, so "  Supervisor " is saved as "supervisor". A
            // disabled protected name still goes through this step and is passed to UpdateRole.
            string name = (txtName.Text ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Role name is required.", "Roles", MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtName.Focus();
                return;
            }

            // Only ticked keys are collected, so unticked permissions are absent from the list
            // that is saved.
            List<string> permissions = permissionChecks.Where(x => x.Value.Checked).Select(x => x.Key).ToList();
            try
            {
                using (var conn = DbHelper.Open())
                {
                    long roleId;
                    if (role == null)
                    {
                        roleId = DbHelper.EnsureRole(conn, name);
                    }
                    else
                    {
                        roleId = role.Id;
                        DbHelper.UpdateRole(conn, roleId, name);
                    }
                    // Runs in both modes on the same connection, with the full list of ticked keys.
                    DbHelper.SetRolePermissions(conn, roleId, permissions);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save role: " + ex.Message, "Roles", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // OK is set only after every database call returns. An exception is reported and
            // leaves the dialog open.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
