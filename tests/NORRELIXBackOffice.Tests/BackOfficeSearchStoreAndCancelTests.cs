/*
 * Back Office jobs worked through their screens as BackOfficeJobTests does: the main window's
 * screen search typed with the keyboard, one page per screen whichever way it is opened, the GRV
 * and the stock adjustment where two stores hold the same SKU, and cancelling a web order that
 * holds stock. ScreenScript.Dialogs answers the modal message boxes and prompts.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static NORRELIX.BackOffice.Tests.BackOfficeJobTests;
using static NORRELIX.BackOffice.Tests.ScreenScript;

namespace NORRELIX.BackOffice.Tests
{
    /// <summary>
    /// xUnit runs the tests of one named collection one at a time, so these tests never run in
    /// parallel with other classes that carry the same collection name.
    /// </summary>
    [Collection("machine-db-config")]
    public class BackOfficeSearchStoreAndCancelTests
    {
        [Fact]
        public void ScreenSearch_NameAndEnterFromTheKeyboard_OpensTheScreen()
        {
            using (var db = new TestDatabase())
            using (new BackOfficeJobTests.MachineDbConfigScope(db))
            using (FrmMain main = LoginAndShowMain())
            {
                // The selected tab's Tag holds the form instance that the page shows, which is
                // what the assertion inspects.
                ComboBox search = Field<ComboBox>(main, "cmbSearch");
                // Focus comes first so the typed keys go where a user's keystrokes would go; the
                // trailing carriage return in the text becomes an Enter key press.
                search.Focus();
                Type(search, "Users\r");
                Assert.IsType<FrmUsers>(Field<TabControl>(main, "tabs").SelectedTab.Tag);
            }
            // Runs after the main form is disposed, so the session of the logged-in user does not
            // carry into the next test.
            BackOfficeSession.Clear();
        }

        [Fact]
        public void MenuButtonsAndSearch_OpenOnePagePerScreen()
        {
            using (var db = new TestDatabase())
            using (new BackOfficeJobTests.MachineDbConfigScope(db))
            using (FrmMain main = LoginAndShowMain())
            {
                TabControl tabs = Field<TabControl>(main, "tabs");
                ComboBox search = Field<ComboBox>(main, "cmbSearch");
                // RunSearch is non-public, so it is fetched by reflection and invoked after the
                // combo text is set, which stands for a search.
                MethodInfo runSearch = typeof(FrmMain).GetMethod("RunSearch", BindingFlags.Instance | BindingFlags.NonPublic);
                // Each screen is opened twice, once by its menu button and once by search. The
                // assertion expects exactly four pages in this order, so the second opening must
                // reuse the page the first one made.
                foreach (string name in new[] { "Dashboard", "Debtors", "Orders", "Reports" })
                {
                    AllControls(main).OfType<Button>().Single(b => b.Text == name).PerformClick();
                    search.Text = name;
                    runSearch.Invoke(main, null);
                    // Lets queued window messages run before the next screen is opened.
                    Application.DoEvents();
                }
                Assert.Equal(new[] { typeof(FrmDashboard), typeof(FrmDebtors), typeof(FrmOrderManagement), typeof(FrmReports) },
                    tabs.TabPages.Cast<TabPage>().Select(p => p.Tag.GetType()));
            }
            BackOfficeSession.Clear();
        }

        [Fact]
        public void GrvAndStockAdjustment_MoveTheItemOfTheirStore()
        {
            using (var db = new TestDatabase())
            using (new BackOfficeJobTests.MachineDbConfigScope(db))
            {
                // Both stores end up holding SKU C700, so the GRV and the adjustment only pass if
                // their lookups use the current store.
                long s01Item;
                using (var conn = DbHelper.Open())
                {
                    long s01 = DbHelper.GetOrCreateDefaultStoreId(conn);
                    Execute(conn, "INSERT INTO stores (code, name) VALUES ('S02', 'Second Store')", 0);
                    // S02's C700 is the older row, so a lookup without the store finds it first.
                    Execute(conn, "INSERT INTO stock_items (store_id, sku, name, cost_price) SELECT id, 'C700', 'Cake Flour 1kg (S02)', 20 FROM stores WHERE code='S02'", 0);
                    Execute(conn, "INSERT INTO stock_items (store_id, sku, name, cost_price) VALUES (" + s01 + ", 'C700', 'Cake Flour 1kg', 20)", 0);
                    // Reads S01's C700 row id, which the later checks on grv_items and
                    // stock_movements compare against.
                    s01Item = Convert.ToInt64(Scalar(conn, "SELECT id FROM stock_items WHERE store_id=" + s01));
                    DbHelper.InsertSupplier(conn, "Mill Co", "", "", "", false, 0.15m, true, "", true);
                }

                using (var grv = new FrmGrv())
                using (var dialogs = new Dialogs())
                {
                    grv.Show();
                    Application.DoEvents();
                    // Picks the first entry in the supplier combo, the supplier inserted above.
                    Field<ComboBox>(grv, "cboSupplier").SelectedIndex = 0;
                    DataGridView grid = Field<DataGridView>(grv, "grid");
                    EnterCell(grid, "SKU", "C700");
                    // Seeing the S01 name here, not the "(S02)" one, shows that the SKU lookup was
                    // limited to the store.
                    Assert.Equal("Cake Flour 1kg", grid.Rows[0].Cells["Name"].Value);
                    EnterCell(grid, "Qty", "3");
                    EnterCell(grid, "CostInput", "20");
                    Click(grv, "btnSave");
                    // Dialogs records each message box as "title: text", so this checks the first
                    // box the GRV save raised.
                    Assert.StartsWith("GRV: GRV saved.", dialogs.Messages.First());
                }

                using (var adjust = new FrmStockAdjust())
                using (var dialogs = new Dialogs())
                {
                    adjust.Show();
                    Application.DoEvents();
                    DataGridView grid = Field<DataGridView>(adjust, "grid");
                    EnterCell(grid, "SKU", "C700");
                    Assert.Equal("Cake Flour 1kg", grid.Rows[0].Cells["Name"].Value);
                    EnterCell(grid, "Qty", "-1");
                    Click(adjust, "btnSave");
                    Assert.Equal(new[] { "Stock Adjust: Adjustment saved" }, dialogs.Messages);
                }

                using (var conn = DbHelper.Open())
                {
                    // DISTINCT folds all GRV lines to one id, so this passes only if every line
                    // points at S01's item.
                    Assert.Equal(s01Item.ToString(), Scalar(conn, "SELECT GROUP_CONCAT(DISTINCT stock_item_id) FROM grv_items"));
                    // Movements come back in id order. The GRV of 3 is logged first as +3 with
                    // reason transfer_in, then the adjustment as -1, both in store 1 and both on
                    // S01's item.
                    Assert.Equal("1:" + s01Item + ":3.0000:transfer_in|1:" + s01Item + ":-1.0000:adjustment",
                        Scalar(conn, "SELECT GROUP_CONCAT(CONCAT(store_id, ':', stock_item_id, ':', qty_delta, ':', reason) ORDER BY id SEPARATOR '|') FROM stock_movements"));
                }
            }
        }

        [Fact]
        public void CancellingAWebOrder_ReleasesItsStockReservations()
        {
            using (var db = new TestDatabase())
            using (new BackOfficeJobTests.MachineDbConfigScope(db))
            using (FrmMain main = LoginAndShowMain())
            {
                long orderId;
                using (var conn = DbHelper.Open())
                {
                    // The order, its stock item and its reservation all use the default store.
                    long store = DbHelper.GetDefaultStoreId(conn);
                    Execute(conn, "INSERT INTO stock_items (store_id, sku, name) VALUES (" + store + ", 'B100', 'White Bread 700g')", 0);
                    Execute(conn, "INSERT INTO web_orders (store_id, order_no, simple_order_no, customer_name, status, payment_mode, payment_status, total, created_at, updated_at) " +
                               "VALUES (" + store + ", 'WEB-1001', 1001, 'Ann Smith', 'new', 'pay_on_collection', 'payment_due', 30, NOW(), NOW())", 0);
                    // MAX(id) is the web order inserted just above.
                    orderId = Convert.ToInt64(Scalar(conn, "SELECT MAX(id) FROM web_orders"));
                    // Adds one active reservation of quantity 2 for each row in stock_items, all
                    // tied to this order.
                    Execute(conn, "INSERT INTO web_order_stock_reservations (web_order_id, stock_item_id, qty_reserved, status, reserved_at) " +
                               "SELECT " + orderId + ", id, 2, 'active', UTC_TIMESTAMP() FROM stock_items", 0);
                }

                AllControls(main).OfType<Button>().Single(b => b.Text == "Orders").PerformClick();
                Application.DoEvents();
                // The Orders button made the Orders page the selected tab, and its Tag is the
                // order screen.
                var orders = (FrmOrderManagement)Field<TabControl>(main, "tabs").SelectedTab.Tag;
                ListView list = Field<ListView>(orders, "lvOrders");
                // Each list row's Tag is an OrderManagementRow, so the row for this order is found
                // by its WebOrderId.
                list.Items.Cast<ListViewItem>().Single(i => ((OrderManagementRow)i.Tag).WebOrderId == orderId).Selected = true;
                Application.DoEvents();
                // The reason prompt is a plain Form; the confirmation is answered Yes.
                using (var dialogs = new Dialogs(text => DialogResult.Yes).When<Form>(prompt =>
                       {
                           AllControls(prompt).OfType<TextBox>().Single().Text = "Customer phoned";
                           Press(prompt, "Continue");
                       }))
                {
                    Click(orders, "btnCancelOrder");
                    // The last message box is the one shown after the cancel finishes.
                    Assert.StartsWith("Orders: Order ", dialogs.Messages.Last());
                }

                using (var conn = DbHelper.Open())
                {
                    // Cancelling must change both the order's status and its reservation's status.
                    Assert.Equal("cancelled", Scalar(conn, "SELECT status FROM web_orders WHERE id=" + orderId));
                    Assert.Equal("released", Scalar(conn, "SELECT status FROM web_order_stock_reservations WHERE web_order_id=" + orderId));
                }
            }
            BackOfficeSession.Clear();
        }

        /// <summary>
        /// Types the value into the first row's cell and leaves it with Enter, as a user does. The
        /// row is added first: under Mono a cell typed in the new row reaches CellEndEdit before
        /// its value.
        /// </summary>
        private static void EnterCell(DataGridView grid, string column, string value)
        {
            if (grid.Rows[0].IsNewRow) grid.Rows.Add();
            // Setting CurrentCell before focusing means the typed key starts an edit in that cell
            // and not in another one.
            grid.CurrentCell = grid.Rows[0].Cells[column];
            grid.Focus();
            Type(grid, value + "\r");
        }

        /// <summary>
        /// Delivers each key as the message loop does for a key press: key down, character and key
        /// up, each offered to PreProcessControlMessage first, to the control that has the focus
        /// (a grid's cell editor once typing has started an edit).
        /// </summary>
        private static void Type(Control target, string text)
        {
            // WndProc is protected on Control, so it can only be called from here by reflection.
            MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (char c in text)
            {
                // For letters and digits the upper-case character code is the Keys value: 'u'
                // becomes 85, which is Keys.U, and '3' becomes 51, which is Keys.D3. The carriage
                // return and the minus sign have no such match, so they are mapped by hand.
                Keys key = c == '\r' ? Keys.Return : c == '-' ? Keys.OemMinus : (Keys)char.ToUpperInvariant(c);
                // 0x100, 0x102 and 0x101 are the Win32 WM_KEYDOWN, WM_CHAR and WM_KEYUP messages.
                foreach (var (msg, wParam) in new[] { (0x100, (int)key), (0x102, (int)c), (0x101, (int)key) })
                {
                    // The target is looked up again for each message, because the key-down can
                    // start a cell edit. After that, the char and key-up messages must go to the
                    // editing control.
                    Control focused = (target as DataGridView)?.EditingControl ?? target;
                    Message m = Message.Create(focused.Handle, msg, (IntPtr)wParam, IntPtr.Zero);
                    // When preprocessing handles the message, as with Enter taken as a dialog key,
                    // WndProc is skipped. The real message loop does the same.
                    if (focused.PreProcessControlMessage(ref m) != PreProcessControlState.MessageProcessed)
                        wndProc.Invoke(focused, new object[] { m });
                }
                // Lets work posted by this key run before the next key is sent.
                Application.DoEvents();
            }
        }
    }
}
