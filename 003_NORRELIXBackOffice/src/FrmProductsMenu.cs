/*
 * Builds the pricing and product setup screen with a scrolling, wrapping panel of task buttons
 * above a footer that holds a Back button. Each task goes through AddButtonIfAllowed, which has
 * MakeButton create a button only when BackOfficePermissions grants its key. Clicking a task
 * button opens its form in a tab through TabHost, and the Back button closes this screen. One
 * resize action sets button size and spacing on every panel resize and when the form is first
 * shown.
 */
using System;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    internal class FrmProductsMenu : Form
    {
        public FrmProductsMenu()
        {
            

            Text = "Pricing & Product Setup"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true; MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(620, 520);
            MinimumSize = new System.Drawing.Size(440, 360);

            // Row 0 fills the remaining height with the button panel, and row 1 fits the footer.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0), Padding = new Padding(0) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoScroll = true,
                Margin = new Padding(0)
            };

            if (!BackOfficePermissions.HasPermission("products.view"))
            {
                AddButtonIfAllowed(panel, "Import Products", "products.import", typeof(FrmProductImportCsv).FullName, () => new FrmProductImportCsv());
                AddButtonIfAllowed(panel, "Receive Stock", "products.receive_stock", typeof(FrmReceiveStockSimple).FullName, () => new FrmReceiveStockSimple());
                AddButtonIfAllowed(panel, "Stock Count", "products.stock_count", typeof(FrmStockCountSimple).FullName, () => new FrmStockCountSimple());
            }
            // Each form is created only when its button is clicked. The type's full name is passed
            // as its key.
            AddButtonIfAllowed(panel, "Product Categories", "products.categories", typeof(FrmPluGroups).FullName, () => new FrmPluGroups());
            AddButtonIfAllowed(panel, "Tax Rates", "products.tax_rates", typeof(FrmTaxRates).FullName, () => new FrmTaxRates());
            AddButtonIfAllowed(panel, "Bulk Price Changes", "products.pricing_batch", typeof(FrmPricingBatch).FullName, () => new FrmPricingBatch());
            AddButtonIfAllowed(panel, "Promotions", "products.promotions", typeof(FrmPromotions).FullName, () => new FrmPromotions());
            AddButtonIfAllowed(panel, "Scale Programming", "products.scale_programming", typeof(FrmScaleProgramming).FullName, () => new FrmScaleProgramming());

            // Back goes through MakeButton with isBack set, so its click closes this screen. It is
            // then resized and its margin cleared so it sits at the footer's edge.
            var btnBack = MakeButton("Back", null, null, true);
            btnBack.Size = new System.Drawing.Size(110, 38);
            btnBack.Margin = new Padding(0);

            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(16, 10, 16, 10),
                Margin = new Padding(0)
            };
            footer.Controls.Add(btnBack);

            // Chooses 1 to 3 columns from the usable width, which is the panel width minus padding
            // and a reserved scroll bar width. It then gives every button that width, a height of
            // 58 pixels and a 6-pixel margin. Example: a usable width of 760 gives 3 columns and
            // (760 - 3*6*2) / 3 = 241 pixels.
            Action resizeButtons = () =>
            {
                int availableWidth = panel.ClientSize.Width - panel.Padding.Left - panel.Padding.Right - SystemInformation.VerticalScrollBarWidth;
                if (availableWidth <= 0) return;
                const int margin = 6;
                int columns = availableWidth >= 720 ? 3 : (availableWidth >= 450 ? 2 : 1);
                int buttonWidth = Math.Max(150, (availableWidth - (columns * margin * 2)) / columns);
                foreach (Control child in panel.Controls)
                {
                    if (child is Button button)
                    {
                        button.Width = buttonWidth;
                        button.Height = 58;
                        button.Margin = new Padding(margin);
                    }
                }
            };
            panel.SizeChanged += (s, e) => resizeButtons();
            root.Controls.Add(panel, 0, 0);
            root.Controls.Add(footer, 0, 1);

            Controls.Add(root);
            // Applies the sizing once the form is visible, in addition to every SizeChanged event.
            Shown += (s, e) => resizeButtons();
        }

        private Button MakeButton(string text, string key, Func<Form> formFactory, bool isBack = false)
        {
            // A plain 140x50 text button. The resize action later replaces this size.
            var b = new Button { Text = text, Width = 140, Height = 50 };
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
            // A task without permission never gets a button.
            if (!BackOfficePermissions.HasPermission(permissionKey)) return;
            parent.Controls.Add(MakeButton(text, key, formFactory));
        }
    }
}
