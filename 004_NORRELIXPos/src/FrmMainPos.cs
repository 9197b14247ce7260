/*
 * Sets up the till's main checkout window entirely in its constructor. The designer controls are
 * built first, then the responsive layout is applied, a customer display coordinator is created
 * for this form, branding is loaded, the header and receipt are refreshed, and product groups are
 * read from the database. A one-second Forms timer drives the clock, and the scan field, Enter
 * button and keypad buttons get their handlers. The customer display starts only once the window
 * is shown, and it is disposed together with the timer when the form closes.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using NORRELIX.SharedBranding;

namespace NORRELIX.Pos
{
    public partial class FrmMainPos : Form
    {
        // -------------------------
        // Runtime State
        // -------------------------
        private readonly List<SaleLine> _lines = new List<SaleLine>();
        /// <summary>
        /// Return mode starts off, with no source sale (id 0) and empty receipt and order numbers
        /// in the return-source fields below.
        /// </summary>
        private bool _isReturnMode = false;
        private decimal _discountAmount = 0m;
        private decimal _discountPercent = 0m;
        private decimal _lastSubtotal = 0m;
        private decimal _lastDiscount = 0m;
        private decimal _lastVat = 0m;
        private decimal _lastTotal = 0m;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so UpdateTime can update labels
        /// directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer _clockTimer = new System.Windows.Forms.Timer();
        private readonly List<PromoRule> _promoRules = new List<PromoRule>();
        private readonly Button _btnProductsToggle = new Button();
        private readonly Button _btnLogout = new Button();
        private readonly ToolTip _quickKeyToolTip = new ToolTip();
        private bool _productsPanelVisible = true;
        /// <summary>
        /// Readonly, so the constructor is its only assignment; it is created after the layout is
        /// configured.
        /// </summary>
        private readonly CustomerDisplayCoordinator _customerDisplay;
        private Action _applyMainColumns;
        private long _activeReturnSourceSaleId = 0;
        private string _activeReturnSourceReceiptNo = string.Empty;
        private string _activeReturnSourceSimpleOrderNo = string.Empty;
        private DateTime _promotionsLoadedAtUtc = DateTime.MinValue;
        private long _resolvedStoreId = 0;

        private System.ComponentModel.IContainer components;
        private Panel topBar;
        private Label lblStore;
        private Label lblPos;
        private Label lblCashier;
        private Label lblTime;
        private Label lblDb;
        private Label lblMode;
        private Label lblHeld;
        private Button btnSync;
        private Button btnSettings;
        private TableLayoutPanel topLayout;
        private Panel brandPanel;
        private PictureBox pictureBrand;
        private Label lblBrand;
        private Label lblPoweredBy;
        private FlowLayoutPanel infoFlow;
        private Panel saleTotalPanel;
        private Label lblSaleTotalLabel;
        private Label lblSaleTotalValue;
        private Panel leftPanel;
        private TabControl tabCategories;
        private FlowLayoutPanel pnlPluButtons;
        private Panel centerPanel;
        private ListView lvReceipt;
        private Panel contentPanel;
        private Panel workspacePanel;
        private Panel cartTotalsPanel;
        private FlowLayoutPanel cartMenuPanel;
        private Label lblStatusBanner;
        private Panel rightPanel;
        private TableLayoutPanel rightLayout;
        private TableLayoutPanel totalsLayout;
        private Label lblSubtotalLabel;
        private Label lblSubtotalValue;
        private Label lblDiscountLabel;
        private Label lblDiscountValue;
        private Label lblVatLabel;
        private Label lblVatValue;
        private Label lblTotalLabel;
        private Label lblTotalValue;
        private Label lblChangeLabel;
        private Label lblChangeValue;
        private TableLayoutPanel keypadLayout;
        private Panel searchPanel;
        private Label lblScan;
        private TextBox txtScan;
        private Panel rightActions;
        private TableLayoutPanel rightActionGrid;
        private Button btnPay;
        private Button btnProductSearch;
        private Button btnWebOrders;
        private Button btnPriceChange;
        private Button btnQuickDiscount;
        private Button btnSuspendSale;
        private Button btnVoidSale;
        private Button btnTillFunctions;
        private Button btnKeyEnter;
        private Panel bottomBar;
        private Button btnMenu;
        private ContextMenuStrip menuFunctions;

        public FrmMainPos()
        {
            // Must run first, because every later step uses controls it creates, such as
            // pictureBrand, txtScan and keypadLayout.
            InitializeComponent();
            ConfigureResponsivePosLayout();
            // The coordinator gets this form but is not started here; Start waits for the Shown
            // event.
            _customerDisplay = CustomerDisplayCoordinator.Create(this);
            pictureBrand.Image = BrandingHelper.LoadLogoOrNull();
            var icon = BrandingHelper.LoadAppIconOrNull();
            // A null icon leaves the form's default icon in place, while a null logo simply leaves
            // the PictureBox empty.
            if (icon != null) this.Icon = icon;
            PositionStatusBanner();
            UpdateHeader();
            UpdateReceipt();
            LoadPluGroupsFromDb();

            // start clock
            _clockTimer.Interval = 1000;
            _clockTimer.Tick += (s, e) => UpdateTime();
            _clockTimer.Start();

            // Enter on scan field adds product
            if (txtScan != null) txtScan.KeyDown += TxtScan_KeyDown;
            // The Enter key gets its own handler here, which is why the keypad loop below skips
            // it.
            if (btnKeyEnter != null) btnKeyEnter.Click += BtnKeyEnter_Click;
            // wire keypad clicks
            if (keypadLayout != null)
            {
                foreach (var c in keypadLayout.Controls)
                {
                    // Without the b != btnKeyEnter check, one Enter click would run both
                    // BtnKeyEnter_Click and KeypadButton_Click.
                    if (c is Button b && b != btnKeyEnter) b.Click += KeypadButton_Click;
                }
            }

            // A control can take focus only once its form is visible, so focusing the scan field
            // and starting the display wait for Shown.
            Shown += (s, e) =>
            {
                _customerDisplay.Start();
                // Sends the display its first state right after it starts, passing null as the
                // argument.
                PublishCustomerDisplayState(null);
                FocusScanField();
            };

            FormClosed += (s, e) =>
            {
                // Stopping before disposing ensures no further Tick calls UpdateTime on a closed
                // form.
                _clockTimer.Stop();
                _clockTimer.Dispose();
                _customerDisplay.Dispose();
            };
        }
    }
}
