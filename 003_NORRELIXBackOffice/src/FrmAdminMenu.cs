/*
 * Builds the administration screen with a header (title and hint), a scrolling, wrapping panel of
 * task buttons, and a footer with a Back button. AddButtonIfAllowed adds a button only when
 * BackOfficePermissions grants its key. MakeButton wires each click either to open the task's form
 * in a tab through TabHost or, for Back, to close this screen. A resize action widens the buttons
 * to fill 1 to 3 columns as the panel resizes. On first show, focus moves to the first enabled
 * task button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    internal class FrmAdminMenu : Form
    {
        public FrmAdminMenu()
        {
            Text = "Admin Menu";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(760, 520);
            MinimumSize = new Size(560, 420);
            // This is the ambient font for the labels and any control that sets none of its own.
            // The title and the buttons override it.
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            // The root has three rows: an auto-sized header, a menu panel that takes the remaining
            // height, and an auto-sized footer.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18), Margin = new Padding(0) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var header = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 2, Margin = new Padding(0, 0, 0, 14) };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var lblTitle = new Label
            {
                Text = "Administration",
                AutoSize = true,
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold, GraphicsUnit.Point),
                Margin = new Padding(0, 0, 0, 4)
            };
            var lblHint = new Label
            {
                Text = "Choose an administrative area.",
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = System.Drawing.Color.DimGray,
                Margin = new Padding(0)
            };
            header.Controls.Add(lblTitle, 0, 0);
            header.Controls.Add(lblHint, 0, 1);

            var menuPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(4),
                Margin = new Padding(0)
            };
            AddButtonIfAllowed(menuPanel, "Users", "admin.users", typeof(FrmUsers).FullName, () => new FrmUsers());
            AddButtonIfAllowed(menuPanel, "Roles", "admin.roles", typeof(FrmRoles).FullName, () => new FrmRoles());
            AddButtonIfAllowed(menuPanel, "Settings", "admin.settings", typeof(FrmSettings).FullName, () => new FrmSettings(false, null));
            AddButtonIfAllowed(menuPanel, "License", "admin.license", typeof(FrmLicenseManager).FullName, () => new FrmLicenseManager(false, null));
            AddButtonIfAllowed(menuPanel, "Audit Log", "admin.audit_log", typeof(FrmAuditLog).FullName, () => new FrmAuditLog());
            AddButtonIfAllowed(menuPanel, "Backup & Restore", "admin.backup_restore", typeof(FrmBackupRestore).FullName, () => new FrmBackupRestore());
            AddButtonIfAllowed(menuPanel, "Cash Management", "admin.cash_management", typeof(FrmCashManagement).FullName, () => new FrmCashManagement());

            // Back reuses MakeButton with isBack set, so its click closes this screen instead of
            // opening a tab. The lines below then shrink it from the 210x64 bold tile to a smaller
            // regular-font button.
            var btnBack = MakeButton("Back", null, null, true);
            btnBack.Size = new Size(120, 40);
            btnBack.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 14, 0, 0)
            };
            footer.Controls.Add(btnBack);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(menuPanel, 0, 1);
            root.Controls.Add(footer, 0, 2);
            Controls.Add(root);
            // Pressing Escape clicks Back, which closes the screen the same way.
            CancelButton = btnBack;

            // Only the width changes, and the height stays at MakeButton's 64. Example: a usable
            // width of 700 gives 2 columns and max(180, 700 / 2 - 18) = 332 pixels. From 720
            // pixels up there are 3 columns. The 18 covers the 7-pixel margins on both sides with
            // a little to spare.
            Action resizeMenuButtons = () =>
            {
                int availableWidth = menuPanel.ClientSize.Width - menuPanel.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth;
                if (availableWidth <= 0) return;
                int columns = availableWidth >= 720 ? 3 : (availableWidth >= 460 ? 2 : 1);
                int buttonWidth = Math.Max(180, (availableWidth / columns) - 18);
                foreach (Control child in menuPanel.Controls)
                {
                    if (child is Button button)
                    {
                        button.Width = buttonWidth;
                    }
                }
            };
            menuPanel.Resize += (s, e) => resizeMenuButtons();

            // Focus goes to the first enabled button in panel order, which is the first permitted
            // task. With no permitted tasks, nothing is focused here.
            Shown += (s, e) =>
            {
                resizeMenuButtons();
                Control firstButton = null;
                foreach (Control child in menuPanel.Controls)
                {
                    if (child is Button && child.Enabled)
                    {
                        firstButton = child;
                        break;
                    }
                }
                if (firstButton != null)
                {
                    firstButton.Focus();
                }
            };
        }

        /// <summary>
        /// Creates a 210x64 bold tile with a 7-pixel margin. The click checks the captured isBack
        /// flag: Back closes this screen, and any other button opens formFactory's form under key,
        /// or under the caption when key is null.
        /// </summary>
        private Button MakeButton(string text, string key, Func<Form> formFactory, bool isBack = false)
        {
            var b = new Button
            {
                Text = text,
                Size = new Size(210, 64),
                Margin = new Padding(7),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleCenter,
                UseVisualStyleBackColor = true
            };
            b.Click += (s, e) =>
            {
                if (isBack)
                {
                    TabHost.CloseFor(this);
                }
                else
                {
                    TabHost.Open(key ?? text, text, formFactory);
                }
            };
            return b;
        }

        private void AddButtonIfAllowed(Control parent, string text, string permissionKey, string key, Func<Form> formFactory)
        {
            // A task without permission gets no button at all, so it is absent rather than
            // disabled.
            if (!BackOfficePermissions.HasPermission(permissionKey)) return;
            parent.Controls.Add(MakeButton(text, key, formFactory));
        }
    }
}
