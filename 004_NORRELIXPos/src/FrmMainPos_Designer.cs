/*
 * Builds the till screen's controls and routes each action button and menu item, by its Tag, to
 * shared click handlers.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace NORRELIX.Pos
{
    partial class FrmMainPos
    {
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            this.topBar = new Panel();
            this.lblStore = new Label();
            this.lblPos = new Label();
            this.lblCashier = new Label();
            this.lblTime = new Label();
            this.lblDb = new Label();
            this.lblMode = new Label();
            this.lblHeld = new Label();
            this.btnSync = new Button();
            this.btnSettings = new Button();
            this.topLayout = new TableLayoutPanel();
            this.brandPanel = new Panel();
            this.pictureBrand = new PictureBox();
            this.lblBrand = new Label();
            this.lblPoweredBy = new Label();
            this.infoFlow = new FlowLayoutPanel();
            this.saleTotalPanel = new Panel();
            this.lblSaleTotalLabel = new Label();
            this.lblSaleTotalValue = new Label();

            this.leftPanel = new Panel();
            this.tabCategories = new TabControl();
            this.pnlPluButtons = new FlowLayoutPanel();

            this.centerPanel = new Panel();
            this.lvReceipt = new ListView();
            this.contentPanel = new Panel();
            this.workspacePanel = new Panel();
            this.cartTotalsPanel = new Panel();
            this.cartMenuPanel = new FlowLayoutPanel();
            this.lblStatusBanner = new Label();

            this.rightPanel = new Panel();
            this.rightLayout = new TableLayoutPanel();
            this.totalsLayout = new TableLayoutPanel();
            this.lblSubtotalLabel = new Label();
            this.lblSubtotalValue = new Label();
            this.lblDiscountLabel = new Label();
            this.lblDiscountValue = new Label();
            this.lblVatLabel = new Label();
            this.lblVatValue = new Label();
            this.lblTotalLabel = new Label();
            this.lblTotalValue = new Label();
            this.lblChangeLabel = new Label();
            this.lblChangeValue = new Label();
            this.keypadLayout = new TableLayoutPanel();
            this.searchPanel = new Panel();
            this.lblScan = new Label();
            this.txtScan = new TextBox();
            this.rightActions = new Panel();
            this.rightActionGrid = new TableLayoutPanel();
            this.btnPay = new Button();
            this.btnProductSearch = new Button();
            this.btnWebOrders = new Button();
            this.btnPriceChange = new Button();
            this.btnQuickDiscount = new Button();
            this.btnSuspendSale = new Button();
            this.btnVoidSale = new Button();
            this.btnTillFunctions = new Button();
            this.btnKeyEnter = new Button();

            this.bottomBar = new Panel();
            this.btnMenu = new Button();
            this.menuFunctions = new ContextMenuStrip(this.components);

            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1000, 680);
            this.MinimumSize = new Size(900, 620);
            this.Text = "PrinoRia";
            this.StartPosition = FormStartPosition.CenterScreen;

            // Top bar layout
            this.topBar.Dock = DockStyle.Top;
            this.topBar.Height = 96;
            this.topBar.Padding = new Padding(8, 2, 8, 6);
            this.topBar.BackColor = Color.White;

            this.topLayout.Dock = DockStyle.Fill;
            this.topLayout.ColumnCount = 3;
            this.topLayout.RowCount = 1;
            this.topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230F));
            this.topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300F));

            this.brandPanel = new Panel();
            this.brandPanel.Dock = DockStyle.Fill;
            this.brandPanel.Padding = new Padding(0, 0, 8, 6);

            this.pictureBrand.Dock = DockStyle.Left;
            this.pictureBrand.Width = 34;
            this.pictureBrand.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBrand.TabStop = false;
            this.pictureBrand.Margin = new Padding(0, 6, 0, 6);
            this.lblBrand.AutoSize = false;
            this.lblBrand.Dock = DockStyle.Fill;
            this.lblBrand.AutoEllipsis = true;
            this.lblBrand.Text = "PrinoRia";
            this.lblBrand.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            this.lblBrand.Padding = new Padding(6, 6, 0, 14);
            this.lblBrand.TextAlign = ContentAlignment.TopLeft;
            this.lblPoweredBy.AutoSize = true;
            this.lblPoweredBy.Text = "Powered by Caldavel";
            this.lblPoweredBy.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular);
            this.lblPoweredBy.ForeColor = Color.FromArgb(110, 118, 128);
            this.lblPoweredBy.Location = new Point(42, 38);
            this.lblPoweredBy.BackColor = Color.Transparent;
            this.brandPanel.Controls.Add(this.lblPoweredBy);
            this.brandPanel.Controls.Add(this.lblBrand);
            this.brandPanel.Controls.Add(this.pictureBrand);

            this.infoFlow = new FlowLayoutPanel();
            this.infoFlow.Dock = DockStyle.Left;
            this.infoFlow.FlowDirection = FlowDirection.TopDown;
            this.infoFlow.WrapContents = false;
            this.infoFlow.AutoScroll = false;
            this.infoFlow.Padding = new Padding(14, 0, 0, 0);
            this.infoFlow.AutoSize = true;
            this.infoFlow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.lblStore.AutoSize = true;
            this.lblStore.Text = "Store: S01";
            this.lblStore.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.lblPos.AutoSize = true;
            this.lblPos.Text = "POS: POS1";
            this.lblCashier.AutoSize = true;
            this.lblCashier.Text = "Cashier: ---";
            this.lblTime.AutoSize = true;
            this.lblTime.Text = "Time: --:--";
            this.lblDb.AutoSize = true;
            this.lblDb.Text = "DB: Connected";
            this.lblMode.AutoSize = true;
            this.lblMode.Text = "MODE: SALE";
            this.lblMode.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.lblMode.Visible = false;
            this.lblHeld.AutoSize = true;
            this.lblHeld.Text = "Held: 0";
            this.lblHeld.Visible = false;
            this.infoFlow.Controls.Add(this.lblStore);
            this.infoFlow.Controls.Add(this.lblPos);
            this.infoFlow.Controls.Add(this.lblCashier);
            this.infoFlow.Controls.Add(this.lblTime);
            this.infoFlow.Controls.Add(this.lblDb);
            this.infoFlow.Controls.Add(this.lblMode);
            this.infoFlow.Controls.Add(this.lblHeld);

            this.saleTotalPanel = new Panel();
            this.saleTotalPanel.Dock = DockStyle.Fill;
            this.saleTotalPanel.Padding = new Padding(0);

            TableLayoutPanel saleTotalInner = new TableLayoutPanel();
            saleTotalInner.Dock = DockStyle.Fill;
            saleTotalInner.ColumnCount = 2;
            saleTotalInner.RowCount = 1;
            saleTotalInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            saleTotalInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            saleTotalInner.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            saleTotalInner.Margin = new Padding(0);
            saleTotalInner.Padding = new Padding(0);

            this.lblSaleTotalLabel.Text = "Sale Total:";
            this.lblSaleTotalLabel.AutoSize = false;
            this.lblSaleTotalLabel.Dock = DockStyle.Fill;
            this.lblSaleTotalLabel.Margin = new Padding(0, 0, 6, 0);
            this.lblSaleTotalLabel.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            this.lblSaleTotalLabel.TextAlign = ContentAlignment.MiddleRight;
            this.lblSaleTotalValue.Text = "0.00";
            this.lblSaleTotalValue.AutoSize = false;
            this.lblSaleTotalValue.Dock = DockStyle.Fill;
            this.lblSaleTotalValue.Margin = new Padding(0);
            this.lblSaleTotalValue.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            this.lblSaleTotalValue.TextAlign = ContentAlignment.MiddleLeft;

            this.btnSync.Text = "Sync";
            this.btnSync.Width = 66;
            this.btnSync.Height = 24;
            this.btnSync.Margin = new Padding(3, 2, 3, 2);
            this.btnSync.Click += new System.EventHandler(this.btnSync_Click);
            this.btnSettings.Text = "Settings";
            this.btnSettings.Width = 74;
            this.btnSettings.Height = 24;
            this.btnSettings.Margin = new Padding(3, 2, 0, 2);
            this.btnSettings.Click += new System.EventHandler(this.btnSettings_Click);

            FlowLayoutPanel topActionFlow = new FlowLayoutPanel();
            topActionFlow.Dock = DockStyle.Fill;
            topActionFlow.AutoSize = false;
            topActionFlow.WrapContents = false;
            topActionFlow.Padding = new Padding(0);
            topActionFlow.Margin = new Padding(0);
            topActionFlow.FlowDirection = FlowDirection.RightToLeft;
            topActionFlow.Controls.Add(this.btnSettings);
            topActionFlow.Controls.Add(this.btnSync);

            saleTotalInner.Controls.Add(this.lblSaleTotalLabel, 0, 0);
            saleTotalInner.Controls.Add(this.lblSaleTotalValue, 1, 0);
            this.saleTotalPanel.Controls.Add(saleTotalInner);

            TableLayoutPanel rightTopStack = new TableLayoutPanel();
            rightTopStack.Dock = DockStyle.Fill;
            rightTopStack.ColumnCount = 1;
            rightTopStack.RowCount = 2;
            rightTopStack.Margin = new Padding(0);
            rightTopStack.Padding = new Padding(0);
            rightTopStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            rightTopStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            Panel topActionCell = new Panel();
            topActionCell.Dock = DockStyle.Fill;
            topActionCell.Margin = new Padding(0);
            topActionCell.Padding = new Padding(0);
            topActionCell.Controls.Add(topActionFlow);

            this.topLayout.Controls.Add(this.brandPanel, 0, 0);
            this.topLayout.Controls.Add(this.infoFlow, 1, 0);
            rightTopStack.Controls.Add(topActionCell, 0, 0);
            rightTopStack.Controls.Add(this.saleTotalPanel, 0, 1);
            this.topLayout.Controls.Add(rightTopStack, 2, 0);
            this.topBar.Controls.Add(this.topLayout);

            // Left panel (categories + PLU buttons)
            this.leftPanel.Dock = DockStyle.Left;
            this.leftPanel.Width = 0;
            this.leftPanel.Padding = new Padding(0);
            this.leftPanel.BackColor = Color.White;
            this.leftPanel.Visible = false;

            this.tabCategories.Dock = DockStyle.Top;
            this.tabCategories.Height = 140;
            this.tabCategories.TabPages.Add("General");
            this.tabCategories.TabPages.Add("Food");
            this.tabCategories.TabPages.Add("Drinks");

            this.pnlPluButtons.Dock = DockStyle.Fill;
            this.pnlPluButtons.AutoScroll = true;
            this.pnlPluButtons.Padding = new Padding(4);

            this.leftPanel.Controls.Add(this.pnlPluButtons);
            this.leftPanel.Controls.Add(this.tabCategories);

            // Center receipt area
            this.centerPanel.Dock = DockStyle.Top;
            this.centerPanel.Height = 230;
            this.centerPanel.Padding = new Padding(8);
            this.centerPanel.BackColor = Color.White;

            this.lvReceipt.Dock = DockStyle.Fill;
            this.lvReceipt.View = View.Details;
            this.lvReceipt.FullRowSelect = true;
            this.lvReceipt.GridLines = true;
            this.lvReceipt.Font = new Font("Segoe UI", 10F);
            this.lvReceipt.Columns.Add("Description", 280);
            this.lvReceipt.Columns.Add("Price", 70);
            this.lvReceipt.Columns.Add("Qty", 50);
            this.lvReceipt.Columns.Add("Sub Total", 80);

            this.centerPanel.Controls.Add(this.lvReceipt);

            // Totals below the receipt list
            this.cartTotalsPanel.Dock = DockStyle.Top;
            this.cartTotalsPanel.Height = 250;
            this.cartTotalsPanel.Padding = new Padding(8, 4, 8, 8);
            this.cartTotalsPanel.BackColor = Color.White;
            this.cartTotalsPanel.Controls.Add(this.cartMenuPanel);
            this.cartTotalsPanel.Controls.Add(this.totalsLayout);
            this.cartMenuPanel.Dock = DockStyle.Bottom;
            this.cartMenuPanel.FlowDirection = FlowDirection.LeftToRight;
            this.cartMenuPanel.WrapContents = true;
            this.cartMenuPanel.AutoScroll = true;
            this.cartMenuPanel.Padding = new Padding(0, 6, 0, 0);
            this.cartMenuPanel.Height = 125;

            this.contentPanel.Dock = DockStyle.Fill;
            this.contentPanel.Padding = new Padding(0);
            this.contentPanel.BackColor = Color.WhiteSmoke;

            // Status banner strip
            this.workspacePanel.Dock = DockStyle.Bottom;
            this.workspacePanel.Height = 44;
            this.workspacePanel.Padding = new Padding(8);
            this.workspacePanel.BackColor = Color.WhiteSmoke;
            this.workspacePanel.Resize += new System.EventHandler(this.workspacePanel_Resize);

            this.lblStatusBanner.Anchor = AnchorStyles.Bottom;
            this.lblStatusBanner.AutoSize = false;
            this.lblStatusBanner.Width = 420;
            this.lblStatusBanner.Height = 26;
            this.lblStatusBanner.Left = 80;
            this.lblStatusBanner.Top = 8;
            this.lblStatusBanner.TextAlign = ContentAlignment.MiddleCenter;
            this.lblStatusBanner.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            this.lblStatusBanner.ForeColor = Color.FromArgb(70, 80, 90);
            this.lblStatusBanner.Text = "";
            this.workspacePanel.Controls.Add(this.lblStatusBanner);
            this.contentPanel.Controls.Add(this.workspacePanel);
            this.contentPanel.Controls.Add(this.cartTotalsPanel);
            this.contentPanel.Controls.Add(this.centerPanel);

            // Right panel (search + keypad + action buttons)
            this.rightPanel.Dock = DockStyle.Right;
            this.rightPanel.Width = 300;
            this.rightPanel.Padding = new Padding(6);
            this.rightPanel.BackColor = Color.White;

            this.rightLayout.Dock = DockStyle.Fill;
            this.rightLayout.RowCount = 3;
            this.rightLayout.ColumnCount = 1;
            this.rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            this.rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 220F));
            this.rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            this.totalsLayout.Dock = DockStyle.Top;
            this.totalsLayout.ColumnCount = 2;
            this.totalsLayout.RowCount = 5;
            this.totalsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            this.totalsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            this.totalsLayout.Height = 110;

            this.lblSubtotalLabel.Text = "Subtotal";
            this.lblSubtotalLabel.Font = new Font("Segoe UI", 9.5F);
            this.lblSubtotalValue.Text = "0.00";
            this.lblSubtotalValue.Font = new Font("Segoe UI", 9.5F);
            this.lblDiscountLabel.Text = "Discount";
            this.lblDiscountLabel.Font = new Font("Segoe UI", 9.5F);
            this.lblDiscountValue.Text = "0.00";
            this.lblDiscountValue.Font = new Font("Segoe UI", 9.5F);
            this.lblVatLabel.Text = "VAT";
            this.lblVatLabel.Font = new Font("Segoe UI", 9.5F);
            this.lblVatValue.Text = "0.00";
            this.lblVatValue.Font = new Font("Segoe UI", 9.5F);
            this.lblTotalLabel.Text = "Total";
            this.lblTotalLabel.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            this.lblTotalValue.Text = "0.00";
            this.lblTotalValue.Font = new Font("Segoe UI", 12.5F, FontStyle.Bold);
            this.lblChangeLabel.Text = "Change";
            this.lblChangeLabel.Font = new Font("Segoe UI", 9.5F);
            this.lblChangeValue.Text = "0.00";
            this.lblChangeValue.Font = new Font("Segoe UI", 9.5F);

            this.lblSubtotalValue.TextAlign = ContentAlignment.MiddleRight;
            this.lblDiscountValue.TextAlign = ContentAlignment.MiddleRight;
            this.lblVatValue.TextAlign = ContentAlignment.MiddleRight;
            this.lblTotalValue.TextAlign = ContentAlignment.MiddleRight;
            this.lblChangeValue.TextAlign = ContentAlignment.MiddleRight;

            this.totalsLayout.Controls.Add(this.lblSubtotalLabel, 0, 0);
            this.totalsLayout.Controls.Add(this.lblSubtotalValue, 1, 0);
            this.totalsLayout.Controls.Add(this.lblDiscountLabel, 0, 1);
            this.totalsLayout.Controls.Add(this.lblDiscountValue, 1, 1);
            this.totalsLayout.Controls.Add(this.lblVatLabel, 0, 2);
            this.totalsLayout.Controls.Add(this.lblVatValue, 1, 2);
            this.totalsLayout.Controls.Add(this.lblTotalLabel, 0, 3);
            this.totalsLayout.Controls.Add(this.lblTotalValue, 1, 3);
            this.totalsLayout.Controls.Add(this.lblChangeLabel, 0, 4);
            this.totalsLayout.Controls.Add(this.lblChangeValue, 1, 4);

            this.searchPanel.Dock = DockStyle.Fill;
            this.searchPanel.Padding = new Padding(4, 8, 4, 4);
            this.lblScan.AutoSize = true;
            this.lblScan.Text = "Barcode / Stock Code / Description";
            this.lblScan.Font = new Font("Segoe UI", 11F);
            this.lblScan.Location = new Point(4, 2);
            this.txtScan.Width = 280;
            this.txtScan.Location = new Point(4, 24);
            this.txtScan.Font = new Font("Segoe UI", 12F);
            this.txtScan.Height = 34;
            this.searchPanel.Controls.Add(this.lblScan);
            this.searchPanel.Controls.Add(this.txtScan);

            this.keypadLayout.Dock = DockStyle.Fill;
            this.keypadLayout.ColumnCount = 3;
            this.keypadLayout.RowCount = 5;
            for (int i = 0; i < 3; i++) this.keypadLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            for (int i = 0; i < 5; i++) this.keypadLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));

            string[] keys = new string[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "Clear", "0", "." };
            for (int i = 0; i < keys.Length; i++)
            {
                Button btn = new Button();
                btn.Text = keys[i];
                btn.Dock = DockStyle.Fill;
                btn.Margin = new Padding(2);
                btn.FlatStyle = FlatStyle.Flat;
                btn.BackColor = Color.FromArgb(82, 92, 101);
                btn.ForeColor = Color.White;
                btn.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
                this.keypadLayout.Controls.Add(btn, i % 3, i / 3);
            }
            this.btnKeyEnter.Text = "Enter";
            this.btnKeyEnter.Dock = DockStyle.Fill;
            this.btnKeyEnter.Margin = new Padding(2);
            this.btnKeyEnter.FlatStyle = FlatStyle.Flat;
            this.btnKeyEnter.BackColor = Color.FromArgb(82, 92, 101);
            this.btnKeyEnter.ForeColor = Color.White;
            this.btnKeyEnter.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.keypadLayout.Controls.Add(this.btnKeyEnter, 0, 4);
            this.keypadLayout.SetColumnSpan(this.btnKeyEnter, 3);

            this.rightActions.Dock = DockStyle.Fill;
            this.rightActions.Padding = new Padding(4, 0, 4, 4);
            this.rightActions.BackColor = Color.Transparent;

            Action<Button> style = delegate(Button b)
            {
                b.Dock = DockStyle.Fill;
                b.Height = 42;
                b.Margin = new Padding(3);
                b.FlatStyle = FlatStyle.Flat;
                b.BackColor = Color.FromArgb(70, 80, 90);
                b.ForeColor = Color.White;
                b.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                b.Click += this.FunctionButton_Click;
            };

            this.rightActionGrid.Dock = DockStyle.Top;
            this.rightActionGrid.AutoSize = false;
            this.rightActionGrid.ColumnCount = 2;
            this.rightActionGrid.RowCount = 6;
            this.rightActionGrid.Margin = new Padding(0);
            this.rightActionGrid.Padding = new Padding(0);
            this.rightActionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.rightActionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.rightActionGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            this.rightActionGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            this.rightActionGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            this.rightActionGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            this.rightActionGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            this.rightActionGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));

            this.btnPay.Text = "Pay";
            this.btnPay.Tag = "Tender";
            style(this.btnPay);

            this.btnProductSearch.Text = "Price Check";
            this.btnProductSearch.Tag = "Price Check";
            style(this.btnProductSearch);

            this.btnWebOrders.Text = "Web Orders";
            this.btnWebOrders.Tag = "Web Orders";
            style(this.btnWebOrders);

            this.btnPriceChange.Text = "Price Change";
            this.btnPriceChange.Tag = "Override";
            style(this.btnPriceChange);

            this.btnQuickDiscount.Text = "Discount";
            this.btnQuickDiscount.Tag = "Discount";
            style(this.btnQuickDiscount);

            this.btnSuspendSale.Text = "Suspend Sale";
            this.btnSuspendSale.Tag = "Hold";
            style(this.btnSuspendSale);

            Button btnRecall = new Button();
            btnRecall.Text = "Recall";
            btnRecall.Tag = "Recall";
            style(btnRecall);

            Button btnCancelSale = new Button();
            btnCancelSale.Text = "Cancel Sale";
            btnCancelSale.Tag = "Cancel Sale";
            style(btnCancelSale);

            Button btnVoid = new Button();
            btnVoid.Text = "Remove Line";
            btnVoid.Tag = "Void";
            style(btnVoid);

            this.btnTillFunctions.Text = "Till Functions";
            this.btnTillFunctions.Tag = "Till Functions";
            style(this.btnTillFunctions);

            this.rightActionGrid.Controls.Add(this.btnPay, 0, 0);
            this.rightActionGrid.SetColumnSpan(this.btnPay, 2);
            this.rightActionGrid.Controls.Add(btnVoid, 0, 1);
            this.rightActionGrid.Controls.Add(btnCancelSale, 1, 1);
            this.rightActionGrid.Controls.Add(this.btnProductSearch, 0, 2);
            this.rightActionGrid.Controls.Add(this.btnSuspendSale, 1, 2);
            this.rightActionGrid.Controls.Add(btnRecall, 0, 3);
            this.rightActionGrid.Controls.Add(this.btnQuickDiscount, 1, 3);
            this.rightActionGrid.Controls.Add(this.btnWebOrders, 0, 4);
            this.rightActionGrid.Controls.Add(this.btnTillFunctions, 1, 4);
            this.rightActionGrid.Controls.Add(this.btnPriceChange, 0, 5);
            this.rightActions.Controls.Add(this.rightActionGrid);

            this.rightLayout.Controls.Add(this.searchPanel, 0, 0);
            this.rightLayout.Controls.Add(this.keypadLayout, 0, 1);
            this.rightLayout.Controls.Add(this.rightActions, 0, 2);
            this.rightPanel.Controls.Add(this.rightLayout);

            // Bottom bar (menu)
            this.bottomBar.Dock = DockStyle.Bottom;
            this.bottomBar.Height = 0;
            this.bottomBar.Padding = new Padding(8);
            this.bottomBar.BackColor = Color.White;
            this.bottomBar.Visible = false;

            this.btnMenu.Text = "Menu";
            this.btnMenu.Width = 140;
            this.btnMenu.Height = 44;
            this.btnMenu.FlatStyle = FlatStyle.Flat;
            this.btnMenu.BackColor = Color.FromArgb(70, 80, 90);
            this.btnMenu.ForeColor = Color.White;
            this.btnMenu.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.btnMenu.Location = new Point(8, 8);
            this.btnMenu.Click += new System.EventHandler(this.btnMenu_Click);

            string[] menuItems = new string[] { "Return", "Account", "Expense", "Cash In/Out", "Journal", "X Report", "Z Report", "Reports", "Receipt On/Off", "Receipt Copy", "Receipt Search", "Lay-By Payment", "Packing Status", "Back Office", "Open Drawer", "Logout" };
            foreach (string item in menuItems)
            {
                ToolStripMenuItem mi = new ToolStripMenuItem(item);
                mi.Tag = item;
                mi.Click += new System.EventHandler(this.MenuItem_Click);
                this.menuFunctions.Items.Add(mi);
            }

            this.bottomBar.Controls.Add(this.btnMenu);
            this.Controls.Add(this.contentPanel);
            this.Controls.Add(this.rightPanel);
            this.Controls.Add(this.leftPanel);
            this.Controls.Add(this.bottomBar);
            this.Controls.Add(this.topBar);
        }
    }
}
