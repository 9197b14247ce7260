/*
 * Builds the whole till screen in code at run time, moving panels and labels that already exist as
 * fields into nested TableLayoutPanels and restyling them. A root table stacks a fixed-height
 * header, a workspace that takes the remaining height, and a fixed-height status row. The
 * workspace holds three columns: category buttons, the basket, and the search, keypad and action
 * area. Column splits and row heights are not fixed; local delegates recompute them from current
 * client sizes, once at the end of the method and again on Resize and Shown. _productsPanelVisible
 * is read before the first column pass because it decides whether the left column gets any width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    public partial class FrmMainPos : Form
    {
        /// <summary>
        /// Each reused container is emptied before it is refilled, so every moved control ends up
        /// with exactly one parent in the new tree, wherever the designer had placed it.
        /// </summary>
        private void ConfigureResponsivePosLayout()
        {
            // Layout stays held off until the final ResumeLayout, so the many property changes
            // below are laid out once rather than after each step.
            this.SuspendLayout();

            this.Text = "PrinoRia";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            // MinimumSize limits how small the user can drag the window. ClientSize gives the
            // normal-window size, while the window itself opens maximized.
            this.MinimumSize = new Size(900, 620);
            this.ClientSize = new Size(1280, 760);
            this.WindowState = FormWindowState.Maximized;
            // KeyPreview lets the form's KeyDown handler receive keys pressed while a child
            // control such as txtScan has focus. The F2 and F3 shortcuts named in the tooltip and
            // caption below rely on this.
            this.KeyPreview = true;
            // Removing the handler before adding it means a second call of this method still
            // leaves exactly one subscription.
            this.KeyDown -= FrmMainPos_KeyDown;
            this.KeyDown += FrmMainPos_KeyDown;
            // Must be read before any column pass, since applyMainColumns uses this flag to show
            // or hide the left panel.
            _productsPanelVisible = ReadProductsPanelPreference();
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.BackColor = Color.FromArgb(238, 241, 244);

            var rootLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.FromArgb(238, 241, 244)
            };
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Row styles are kept in locals so applyVerticalMetrics can rescale their heights
            // later. The header and status rows are fixed, and the middle 100% row takes whatever
            // height remains.
            var rootHeaderRow = new RowStyle(SizeType.Absolute, ScaleForCurrentDpi(94));
            var rootWorkspaceRow = new RowStyle(SizeType.Percent, 100F);
            var rootStatusRow = new RowStyle(SizeType.Absolute, ScaleForCurrentDpi(42));
            rootLayout.RowStyles.Add(rootHeaderRow);
            rootLayout.RowStyles.Add(rootWorkspaceRow);
            rootLayout.RowStyles.Add(rootStatusRow);

            topBar.Dock = DockStyle.Fill;
            // With Dock Fill the table cell decides the real size, so this zero, like the others
            // below on filled panels, is only a starting value that layout replaces.
            topBar.Height = 0;
            topBar.Padding = new Padding(12, 8, 12, 8);
            topBar.Margin = new Padding(0);
            topBar.BackColor = Color.White;

            topLayout.SuspendLayout();
            // topLayout is reused, so its old children and styles are cleared before the three
            // header cells are defined.
            topLayout.Controls.Clear();
            topLayout.ColumnStyles.Clear();
            topLayout.RowStyles.Clear();
            topLayout.ColumnCount = 3;
            topLayout.RowCount = 1;
            topLayout.Dock = DockStyle.Fill;
            topLayout.Margin = new Padding(0);
            topLayout.Padding = new Padding(0);
            // These starting percentages match the widest case in applyHeaderColumns, which
            // replaces them once it runs.
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27F));
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));
            topLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            brandPanel.Controls.Clear();
            brandPanel.Dock = DockStyle.Fill;
            brandPanel.Padding = new Padding(0);
            brandPanel.Margin = new Padding(0, 0, 10, 0);
            // The logo sits in a fixed 58-pixel column spanning both rows. The brand name takes
            // the upper two thirds of the right column and lblPoweredBy the lower third.
            var brandLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            brandLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58));
            brandLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            brandLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 66F));
            brandLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 34F));

            pictureBrand.Dock = DockStyle.Fill;
            pictureBrand.Width = 0;
            pictureBrand.Margin = new Padding(0, 2, 10, 2);
            pictureBrand.SizeMode = PictureBoxSizeMode.Zoom;

            lblBrand.Dock = DockStyle.Fill;
            lblBrand.AutoSize = false;
            lblBrand.AutoEllipsis = true;
            lblBrand.Padding = new Padding(0);
            lblBrand.Margin = new Padding(0);
            // Bottom alignment here and top alignment on lblPoweredBy pull the two lines together
            // at the border between their rows.
            lblBrand.TextAlign = ContentAlignment.BottomLeft;
            lblBrand.Font = new Font("Segoe UI", 16F, FontStyle.Bold, GraphicsUnit.Point);

            lblPoweredBy.Dock = DockStyle.Fill;
            lblPoweredBy.AutoSize = false;
            lblPoweredBy.Location = Point.Empty;
            lblPoweredBy.Margin = new Padding(0);
            lblPoweredBy.Padding = new Padding(0);
            lblPoweredBy.TextAlign = ContentAlignment.TopLeft;

            brandLayout.Controls.Add(pictureBrand, 0, 0);
            brandLayout.SetRowSpan(pictureBrand, 2);
            brandLayout.Controls.Add(lblBrand, 1, 0);
            brandLayout.Controls.Add(lblPoweredBy, 1, 1);
            brandPanel.Controls.Add(brandLayout);

            infoFlow.Dock = DockStyle.Fill;
            infoFlow.AutoSize = false;
            infoFlow.AutoScroll = false;
            infoFlow.FlowDirection = FlowDirection.LeftToRight;
            infoFlow.WrapContents = true;
            infoFlow.Padding = new Padding(8, 8, 8, 4);
            infoFlow.Margin = new Padding(0);
            // Only controls already inside infoFlow at this point get these margins; any added
            // later keep their own.
            foreach (Control control in infoFlow.Controls)
                control.Margin = new Padding(6, 3, 12, 3);

            saleTotalPanel.Controls.Clear();
            saleTotalPanel.Dock = DockStyle.Fill;
            saleTotalPanel.Padding = new Padding(8, 0, 0, 0);
            saleTotalPanel.Margin = new Padding(0);
            // Row 0 auto-sizes to the button strip, and row 1 gives all remaining height to the
            // sale total.
            var headerActionLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            headerActionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            headerActionLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            headerActionLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // RightToLeft flow puts the first added button at the right edge. The add order below
            // therefore yields, from right to left, Settings, Sync, the products toggle and
            // Logout, and disabling wrapping keeps them on one line.
            var headerButtonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            btnSettings.Size = new Size(74, 28);
            btnSettings.Margin = new Padding(4, 0, 0, 0);
            btnSync.Size = new Size(64, 28);
            btnSync.Margin = new Padding(4, 0, 0, 0);
            _btnProductsToggle.Size = new Size(112, 28);
            _btnProductsToggle.Margin = new Padding(4, 0, 0, 0);
            _btnProductsToggle.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold, GraphicsUnit.Point);
            _btnProductsToggle.Click += (s, e) => ToggleProductsPanel();
            _quickKeyToolTip.SetToolTip(_btnProductsToggle, "F2 shows or hides the product category buttons.");
            _btnLogout.Text = "Logout";
            _btnLogout.Size = new Size(72, 28);
            _btnLogout.Margin = new Padding(4, 0, 0, 0);
            _btnLogout.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold, GraphicsUnit.Point);
            // Logout is routed through HandleFunction by name, the same call the basket menu uses
            // for "Remove Line".
            _btnLogout.Click += (s, e) => HandleFunction("Logout");
            headerButtonPanel.Controls.Add(btnSettings);
            headerButtonPanel.Controls.Add(btnSync);
            headerButtonPanel.Controls.Add(_btnProductsToggle);
            headerButtonPanel.Controls.Add(_btnLogout);

            // The caption column auto-sizes to its text and the value column takes the rest, so
            // the amount gets all the spare width.
            var headerTotalLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            headerTotalLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            headerTotalLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            headerTotalLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            lblSaleTotalLabel.AutoSize = true;
            lblSaleTotalLabel.Dock = DockStyle.None;
            // With Dock None and Anchor Right, the caption sits against the value column and stays
            // vertically centred in its cell.
            lblSaleTotalLabel.Anchor = AnchorStyles.Right;
            lblSaleTotalLabel.Margin = new Padding(0, 0, 8, 0);
            lblSaleTotalLabel.TextAlign = ContentAlignment.MiddleRight;
            lblSaleTotalLabel.Font = new Font("Segoe UI", 17F, FontStyle.Bold, GraphicsUnit.Point);

            lblSaleTotalValue.Dock = DockStyle.Fill;
            lblSaleTotalValue.Margin = new Padding(0);
            lblSaleTotalValue.TextAlign = ContentAlignment.MiddleLeft;
            lblSaleTotalValue.Font = new Font("Segoe UI", 19F, FontStyle.Bold, GraphicsUnit.Point);

            headerTotalLayout.Controls.Add(lblSaleTotalLabel, 0, 0);
            headerTotalLayout.Controls.Add(lblSaleTotalValue, 1, 0);
            headerActionLayout.Controls.Add(headerButtonPanel, 0, 0);
            headerActionLayout.Controls.Add(headerTotalLayout, 0, 1);
            saleTotalPanel.Controls.Add(headerActionLayout);

            topLayout.Controls.Add(brandPanel, 0, 0);
            topLayout.Controls.Add(infoFlow, 1, 0);
            topLayout.Controls.Add(saleTotalPanel, 2, 0);
            topLayout.ResumeLayout(performLayout: true);

            // The widths of the three columns (category buttons, basket and right-hand tools) are
            // not set here; applyMainColumns sets them from the current width.
            var mainArea = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(10),
                BackColor = Color.FromArgb(238, 241, 244)
            };
            mainArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // Rebuilds the three column styles from the table's client width, which still includes
            // the 10-pixel padding on each side. With the panel shown, the basket share grows as
            // width falls. For example, at 1200 pixels the 1080 band applies, giving 30%, 43% and
            // 27%: roughly 354, 507 and 319 of the 1180 pixels inside the padding.
            Action applyMainColumns = () =>
            {
                int mainWidth = mainArea.ClientSize.Width;
                mainArea.ColumnStyles.Clear();
                if (!_productsPanelVisible)
                {
                    // The panel is hidden as well as given zero width, so it neither draws nor
                    // takes clicks while the products view is off.
                    leftPanel.Visible = false;
                    mainArea.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0F));
                    // With the products panel off, the basket and tools split 64/36 from 1180
                    // pixels upward and 60/40 below that.
                    if (mainWidth >= 1180)
                    {
                        mainArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64F));
                        mainArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36F));
                    }
                    else
                    {
                        mainArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
                        mainArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
                    }
                    // Returning here skips the three-way split, which applies only when the panel
                    // is shown.
                    return;
                }

                leftPanel.Visible = true;
                if (mainWidth >= 1400)
                {
                    mainArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
                    mainArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
                    mainArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26F));
                }
                else if (mainWidth >= 1080)
                {
                    mainArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
                    mainArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43F));
                    mainArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27F));
                }
                else
                {
                    mainArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26F));
                    mainArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
                    mainArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 29F));
                }
            };
            // Kept in a field so the column pass outlives this method and can be invoked again
            // later.
            _applyMainColumns = applyMainColumns;

            leftPanel.Controls.Clear();
            leftPanel.Dock = DockStyle.Fill;
            leftPanel.Width = 0;
            leftPanel.Visible = true;
            leftPanel.Padding = new Padding(8);
            leftPanel.Margin = new Padding(0, 0, 6, 0);
            leftPanel.BackColor = Color.White;
            tabCategories.Dock = DockStyle.Top;
            tabCategories.Height = 42;
            tabCategories.Margin = new Padding(0);
            tabCategories.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            pnlPluButtons.Dock = DockStyle.Fill;
            pnlPluButtons.AutoScroll = true;
            pnlPluButtons.WrapContents = true;
            pnlPluButtons.FlowDirection = FlowDirection.LeftToRight;
            pnlPluButtons.Padding = new Padding(6);
            pnlPluButtons.Margin = new Padding(0);
            // pnlPluButtons is added before tabCategories because WinForms docks in reverse
            // z-order. The later-added Top-docked tabs claim the top strip first, and the Fill
            // panel takes what is left. Swapping the two adds would put the buttons under the
            // tabs.
            leftPanel.Controls.Add(pnlPluButtons);
            leftPanel.Controls.Add(tabCategories);

            centerPanel.Controls.Clear();
            centerPanel.Dock = DockStyle.Fill;
            centerPanel.Height = 0;
            centerPanel.Padding = new Padding(8);
            centerPanel.Margin = new Padding(6);
            centerPanel.BackColor = Color.White;
            // Receipt lines take all height left after the totals row. That row starts at a scaled
            // 126 and is then held between a scaled 145 and 170 by applyVerticalMetrics.
            var basketLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            basketLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            var basketLinesRow = new RowStyle(SizeType.Percent, 100F);
            var basketTotalsRow = new RowStyle(SizeType.Absolute, ScaleForCurrentDpi(126));
            basketLayout.RowStyles.Add(basketLinesRow);
            basketLayout.RowStyles.Add(basketTotalsRow);

            lvReceipt.Dock = DockStyle.Fill;
            lvReceipt.Margin = new Padding(0, 0, 0, 8);
            lvReceipt.FullRowSelect = true;
            lvReceipt.GridLines = true;
            lvReceipt.HideSelection = false;
            lvReceipt.MultiSelect = false;
            lvReceipt.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
            // Double-click and the context menu's Edit Quantity both call
            // EditSelectedSaleLineQuantity, so both act on the same selected line.
            lvReceipt.DoubleClick += (s, e) => EditSelectedSaleLineQuantity();
            lvReceipt.KeyDown += LvReceipt_KeyDown;
            // Passing components adds the menu to the form's container, so it is disposed together
            // with the form.
            var basketContextMenu = new ContextMenuStrip(components);
            var editQuantityItem = new ToolStripMenuItem("Edit Quantity");
            var removeLineItem = new ToolStripMenuItem("Remove Line");
            editQuantityItem.Click += (s, e) => EditSelectedSaleLineQuantity();
            removeLineItem.Click += (s, e) => HandleFunction("Remove Line");
            // Enablement is checked each time the menu opens. A right-click with no line selected
            // therefore shows both items greyed out.
            basketContextMenu.Opening += (s, e) =>
            {
                bool hasLine = lvReceipt.SelectedIndices.Count > 0;
                editQuantityItem.Enabled = hasLine;
                removeLineItem.Enabled = hasLine;
            };
            basketContextMenu.Items.Add(editQuantityItem);
            basketContextMenu.Items.Add(removeLineItem);
            lvReceipt.ContextMenuStrip = basketContextMenu;
            _quickKeyToolTip.SetToolTip(lvReceipt, "Double-click a basket line to edit its quantity.");

            // Docked Right inside its cell, the totals block keeps to the basket's right edge at
            // the width set by resizeTotalsSummary instead of stretching across.
            totalsLayout.Dock = DockStyle.Right;
            totalsLayout.AutoSize = false;
            totalsLayout.Height = 0;
            totalsLayout.Margin = new Padding(0, 0, 0, 8);
            totalsLayout.Padding = new Padding(8, 4, 8, 4);
            totalsLayout.ColumnStyles.Clear();
            totalsLayout.ColumnCount = 2;
            totalsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
            totalsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
            totalsLayout.RowStyles.Clear();
            // Five equal 20% rows share the height, matching the five label-value pairs styled
            // below: subtotal, discount, VAT, change and total.
            for (int rowIndex = 0; rowIndex < 5; rowIndex++)
                totalsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
            // With AutoSize off and Dock Fill, each label covers its whole cell, so TextAlign
            // alone decides where the text sits. Captions go left and amounts go right.
            foreach (var label in new[] { lblSubtotalLabel, lblSubtotalValue, lblDiscountLabel, lblDiscountValue,
                                          lblVatLabel, lblVatValue, lblChangeLabel, lblChangeValue })
            {
                label.AutoSize = false;
                label.Dock = DockStyle.Fill;
                label.Margin = new Padding(4, 0, 4, 0);
                label.Font = new Font("Segoe UI", 11.5F, FontStyle.Regular, GraphicsUnit.Point);
            }
            foreach (var label in new[] { lblSubtotalLabel, lblDiscountLabel, lblVatLabel, lblChangeLabel })
                label.TextAlign = ContentAlignment.MiddleLeft;
            foreach (var label in new[] { lblSubtotalValue, lblDiscountValue, lblVatValue, lblChangeValue })
                label.TextAlign = ContentAlignment.MiddleRight;
            // The grand total uses larger bold fonts than the four lines above it, with the same
            // fill and alignment rules.
            lblTotalLabel.AutoSize = false;
            lblTotalLabel.Dock = DockStyle.Fill;
            lblTotalLabel.Margin = new Padding(4, 0, 4, 0);
            lblTotalLabel.TextAlign = ContentAlignment.MiddleLeft;
            lblTotalLabel.Font = new Font("Segoe UI", 14F, FontStyle.Bold, GraphicsUnit.Point);
            lblTotalValue.AutoSize = false;
            lblTotalValue.Dock = DockStyle.Fill;
            lblTotalValue.Margin = new Padding(4, 0, 4, 0);
            lblTotalValue.TextAlign = ContentAlignment.MiddleRight;
            lblTotalValue.Font = new Font("Segoe UI", 15.5F, FontStyle.Bold, GraphicsUnit.Point);

            // Caps the totals block at a scaled 380 pixels but never wider than the basket. A
            // 300-pixel basket gives 300, a 900-pixel one gives the scaled 380, and Math.Max keeps
            // the width from going negative.
            Action resizeTotalsSummary = () =>
            {
                int basketWidth = basketLayout.ClientSize.Width;
                totalsLayout.Width = Math.Min(ScaleForCurrentDpi(380), Math.Max(0, basketWidth));
            };
            basketLayout.Resize += (s, e) => resizeTotalsSummary();

            // cartMenuPanel is emptied and hidden and is not placed anywhere in the new layout.
            cartMenuPanel.Controls.Clear();
            cartMenuPanel.Visible = false;
            basketLayout.Controls.Add(lvReceipt, 0, 0);
            basketLayout.Controls.Add(totalsLayout, 0, 1);
            centerPanel.Controls.Add(basketLayout);
            // Called once directly because the Resize handler fires only on later size changes.
            resizeTotalsSummary();

            rightPanel.Controls.Clear();
            rightPanel.Dock = DockStyle.Fill;
            rightPanel.Width = 0;
            rightPanel.Padding = new Padding(8);
            rightPanel.Margin = new Padding(6, 0, 0, 0);
            rightPanel.BackColor = Color.White;

            // The search row is fixed, the keypad row starts at a scaled 300 and is later set by
            // applyVerticalMetrics, and the action area takes the rest.
            rightLayout.SuspendLayout();
            rightLayout.Controls.Clear();
            rightLayout.ColumnStyles.Clear();
            rightLayout.RowStyles.Clear();
            rightLayout.Dock = DockStyle.Fill;
            rightLayout.ColumnCount = 1;
            rightLayout.RowCount = 3;
            rightLayout.Margin = new Padding(0);
            rightLayout.Padding = new Padding(0);
            rightLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            var rightSearchRow = new RowStyle(SizeType.Absolute, ScaleForCurrentDpi(72));
            var rightKeypadRow = new RowStyle(SizeType.Absolute, ScaleForCurrentDpi(300));
            rightLayout.RowStyles.Add(rightSearchRow);
            rightLayout.RowStyles.Add(rightKeypadRow);
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            searchPanel.Controls.Clear();
            searchPanel.Dock = DockStyle.Fill;
            searchPanel.Padding = new Padding(0);
            searchPanel.Margin = new Padding(0, 0, 0, 6);
            var searchLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            searchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            searchLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            searchLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // The row above the text box auto-sizes to this caption, and txtScan fills what
            // remains of the search row.
            lblScan.Text = "F3  Search / Scan Product";
            lblScan.Dock = DockStyle.Fill;
            lblScan.AutoSize = true;
            lblScan.Location = Point.Empty;
            lblScan.Margin = new Padding(0, 0, 0, 4);
            lblScan.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            txtScan.Dock = DockStyle.Fill;
            txtScan.Width = 0;
            txtScan.Location = Point.Empty;
            txtScan.Margin = new Padding(0);
            txtScan.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Point);
            searchLayout.Controls.Add(lblScan, 0, 0);
            searchLayout.Controls.Add(txtScan, 0, 1);
            searchPanel.Controls.Add(searchLayout);

            keypadLayout.Dock = DockStyle.Fill;
            keypadLayout.Margin = new Padding(0, 0, 0, 6);
            keypadLayout.Padding = new Padding(2);
            // Only Button children get the margin and font, so any other control in the keypad
            // grid keeps its earlier styling.
            foreach (Control control in keypadLayout.Controls)
            {
                if (control is Button button)
                {
                    button.Margin = new Padding(3);
                    button.Font = new Font("Segoe UI", 11F, FontStyle.Bold, GraphicsUnit.Point);
                }
            }

            rightActions.Dock = DockStyle.Fill;
            // AutoScroll on the outer panel lets a Top-docked action grid that is taller than the
            // space be scrolled rather than clipped.
            rightActions.AutoScroll = true;
            rightActions.Padding = new Padding(2);
            rightActions.Margin = new Padding(0);
            rightActionGrid.Dock = DockStyle.Top;
            rightActionGrid.AutoSize = false;
            rightActionGrid.Margin = new Padding(0);

            rightLayout.Controls.Add(searchPanel, 0, 0);
            rightLayout.Controls.Add(keypadLayout, 0, 1);
            rightLayout.Controls.Add(rightActions, 0, 2);
            rightLayout.ResumeLayout(performLayout: true);
            rightPanel.Controls.Add(rightLayout);

            workspacePanel.Controls.Clear();
            workspacePanel.Dock = DockStyle.Fill;
            workspacePanel.Height = 0;
            workspacePanel.Padding = new Padding(8, 4, 8, 4);
            workspacePanel.Margin = new Padding(0);
            workspacePanel.BackColor = Color.White;
            lblStatusBanner.Dock = DockStyle.Fill;
            // Dock and Anchor are exclusive in WinForms, and setting Anchor after Dock clears the
            // Dock. The banner is therefore left undocked, and its placement comes from the
            // PositionStatusBanner calls wired below.
            lblStatusBanner.Anchor = AnchorStyles.None;
            lblStatusBanner.AutoSize = false;
            lblStatusBanner.Location = Point.Empty;
            lblStatusBanner.Margin = new Padding(0);
            lblStatusBanner.TextAlign = ContentAlignment.MiddleCenter;
            workspacePanel.Controls.Add(lblStatusBanner);

            mainArea.Controls.Add(leftPanel, 0, 0);
            mainArea.Controls.Add(centerPanel, 1, 0);
            mainArea.Controls.Add(rightPanel, 2, 0);

            // Clearing removes whatever sat directly on the form. rootLayout, added last, becomes
            // its only child and holds the header, workspace and status panels.
            this.Controls.Clear();
            rootLayout.Controls.Add(topBar, 0, 0);
            rootLayout.Controls.Add(mainArea, 0, 1);
            rootLayout.Controls.Add(workspacePanel, 0, 2);
            this.Controls.Add(rootLayout);

            // Widens the right header cell as the header narrows, so the buttons and sale total
            // keep room. At 1200 pixels the middle band gives 24/38/38, which is 288, 456 and 456
            // pixels.
            Action applyHeaderColumns = () =>
            {
                int headerWidth = topLayout.ClientSize.Width;
                topLayout.ColumnStyles.Clear();
                if (headerWidth >= 1400)
                {
                    topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27F));
                    topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
                    topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));
                }
                else if (headerWidth >= 1080)
                {
                    topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24F));
                    topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
                    topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
                }
                else
                {
                    topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
                    topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
                    topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
                }
            };

            // Re-applies the scaled header, status and search heights, then derives the keypad and
            // totals heights from the space actually available.
            Action applyVerticalMetrics = () =>
            {
                rootHeaderRow.Height = ScaleForCurrentDpi(94);
                rootStatusRow.Height = ScaleForCurrentDpi(42);
                rightSearchRow.Height = ScaleForCurrentDpi(72);

                // Favor a tall keypad on one-screen POS displays, while keeping enough
                // room for the action grid on laptops and landscape monitors.
                int availableRightHeight = Math.Max(0, rightLayout.ClientSize.Height - (int)rightSearchRow.Height);
                // If the scaled thresholds come out at 640, 500, 360, 300 and 220 and 450 pixels
                // remain, the third branch gives 450*55/100 = 247. That is above the 220 floor, so
                // the keypad gets 247 and the actions keep 203.
                int targetKeypadHeight = availableRightHeight >= ScaleForCurrentDpi(640)
                    ? ScaleForCurrentDpi(360)
                    : availableRightHeight >= ScaleForCurrentDpi(500)
                        ? ScaleForCurrentDpi(300)
                        : Math.Max(ScaleForCurrentDpi(220), availableRightHeight * 55 / 100);
                // The 220 floor can exceed the space on a very short panel, so this clamp keeps
                // the keypad no taller than what remains. With 150 pixels left, the keypad gets
                // 150 and the actions get none.
                rightKeypadRow.Height = Math.Min(targetKeypadHeight, Math.Max(0, availableRightHeight));

                // Totals take 24% of the centre panel height, measured against at least a scaled
                // 420, then clamped to the scaled 145-to-170 range. At unit scale, a 600-pixel
                // panel gives 144 and is raised to 145, and a 700-pixel one gives 168 and is kept.
                int targetTotalsHeight = Math.Max(ScaleForCurrentDpi(420), centerPanel.ClientSize.Height) * 24 / 100;
                basketTotalsRow.Height = Math.Min(ScaleForCurrentDpi(170), Math.Max(ScaleForCurrentDpi(145), targetTotalsHeight));
            };

            ApplyQuickKeyLabels();
            UpdateProductsToggleButton();
            // First pass over every size rule, run now so the form has a complete layout before it
            // is shown.
            applyHeaderColumns();
            applyMainColumns();
            applyVerticalMetrics();

            // The header follows its own table's width. Any workspace resize reruns the column and
            // height passes and then resizes receipt columns and buttons to the new widths.
            topLayout.Resize += (s, e) => applyHeaderColumns();
            mainArea.Resize += (s, e) =>
            {
                applyMainColumns();
                applyVerticalMetrics();
                ResizeReceiptColumns();
                ResizePluButtons();
                ResizeRightActionButtons();
            };
            lvReceipt.Resize += (s, e) => ResizeReceiptColumns();
            pnlPluButtons.Resize += (s, e) => ResizePluButtons();
            rightActions.Resize += (s, e) => ResizeRightActionButtons();
            // Form Resize repeats the height and header passes and places the banner. Main columns
            // follow through mainArea's own Resize once the docked table changes size.
            this.Resize += (s, e) =>
            {
                applyHeaderColumns();
                applyVerticalMetrics();
                ResizeReceiptColumns();
                ResizePluButtons();
                ResizeRightActionButtons();
                PositionStatusBanner();
            };
            // Shown runs every pass once more, because the maximized size the form opens at is
            // only in effect once the form is on screen.
            this.Shown += (s, e) =>
            {
                applyHeaderColumns();
                applyMainColumns();
                applyVerticalMetrics();
                ResizeReceiptColumns();
                ResizePluButtons();
                ResizeRightActionButtons();
                PositionStatusBanner();
            };

            // Direct calls before ResumeLayout size the receipt columns and buttons for the
            // initial widths.
            ResizeReceiptColumns();
            ResizePluButtons();
            ResizeRightActionButtons();
            this.ResumeLayout(performLayout: true);
        }
    }
}
