/*
 * Builds the suppliers screen with a header, a scrolling, wrapping panel of task tiles, and a
 * footer that holds a Back button. AddButtonIfAllowed adds a tile through MakeButton only when
 * BackOfficePermissions grants its key. Clicking a tile opens its form in a tab through TabHost,
 * and Back closes this screen. A resize action gives all tiles a shared width in 1 to 3 columns;
 * it runs once during construction and again on every panel resize. When the form is shown, focus
 * goes to the first tile or, if no task is permitted, to Back.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    internal class FrmSuppliersMenu : Form
    {
        public FrmSuppliersMenu()
        {
            Text = "Suppliers Menu";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(700, 460);
            MinimumSize = new Size(520, 400);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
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
                Text = "Suppliers",
                AutoSize = true,
                Dock = DockStyle.Top,
                Font = new Font("Segoe UI", 17F, FontStyle.Bold, GraphicsUnit.Point),
                Margin = new Padding(0, 0, 0, 3)
            };
            var lblHint = new Label
            {
                Text = "Manage supplier records and goods received vouchers.",
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = System.Drawing.Color.DimGray,
                Margin = new Padding(0)
            };
            header.Controls.Add(lblTitle, 0, 0);
            header.Controls.Add(lblHint, 0, 1);

            var menuHost = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(8),
                Margin = new Padding(0)
            };
            AddButtonIfAllowed(menuHost, "Suppliers", "suppliers.view", typeof(FrmSuppliers).FullName, () => new FrmSuppliers());
            AddButtonIfAllowed(menuHost, "GRV", "suppliers.grv", typeof(FrmGrv).FullName, () => new FrmGrv());

            // The isBack flag makes the click close this screen instead of opening a tab.
            var btnBack = MakeButton("Back", null, null, true);
            btnBack.Size = new Size(120, 42);
            btnBack.Margin = new Padding(8, 0, 0, 0);
            // When the form is shown modally, clicking also sets the form's DialogResult to
            // Cancel, which ends the dialog.
            btnBack.DialogResult = DialogResult.Cancel;

            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0, 12, 0, 0)
            };
            footer.Controls.Add(btnBack);

            // Collects every Button in the panel. These are only the permitted tiles, because Back
            // lives in the footer. The usable width drops the padding, a scroll bar width and 8
            // more pixels. Example: a usable width of 600 gives 2 columns and max(210, 600 / 2 -
            // 16) = 284, so each tile becomes 284x72.
            Action resizeMenuButtons = () =>
            {
                var buttons = menuHost.Controls.OfType<Button>().ToArray();
                // If no task is permitted, there is nothing to size.
                if (buttons.Length == 0) return;
                int availableWidth = menuHost.ClientSize.Width - menuHost.Padding.Horizontal -
                    SystemInformation.VerticalScrollBarWidth - 8;
                if (availableWidth <= 0) return;
                int columns = availableWidth >= 680 ? 3 : (availableWidth >= 440 ? 2 : 1);
                int buttonWidth = Math.Max(210, (availableWidth / columns) - 16);
                foreach (var button in buttons) button.Size = new Size(buttonWidth, 72);
            };
            menuHost.Resize += (s, e) => resizeMenuButtons();

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(menuHost, 0, 1);
            root.Controls.Add(footer, 0, 2);
            Controls.Add(root);
            // Escape clicks Back through CancelButton.
            CancelButton = btnBack;
            // Sizes the tiles once from the panel's current size, before any Resize event has
            // fired.
            resizeMenuButtons();

            Shown += (s, e) =>
            {
                // Index 0 is the first permitted tile, because only AddButtonIfAllowed adds
                // controls to this panel.
                if (menuHost.Controls.Count > 0) menuHost.Controls[0].Focus();
                else btnBack.Focus();
            };
        }

        private Button MakeButton(string text, string key, Func<Form> formFactory, bool isBack = false)
        {
            // The default tile is 220x72 and bold, with an 8-pixel margin. The resize action
            // replaces this size.
            var b = new Button
            {
                Text = text,
                Size = new Size(220, 72),
                Margin = new Padding(8),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point)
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
            if (!BackOfficePermissions.HasPermission(permissionKey)) return;
            parent.Controls.Add(MakeButton(text, key, formFactory));
        }
    }
}
