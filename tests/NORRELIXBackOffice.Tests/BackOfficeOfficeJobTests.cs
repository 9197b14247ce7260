/*
 * One test per Back Office office job, worked through its screen as a user would: promotions, bulk
 * price changes, debtor transactions and statements, Store Profile's print-agent setup, Online
 * Ordering's command rows, the sales reports and Cash Management's Z report. Each checks what the
 * job leaves behind (rows, prices, balances, report figures). They share the machine-db-config
 * collection with BackOfficeJobTests, since they move RuntimePaths' root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using NORRELIX.Shared;
using Xunit;
using static NORRELIX.BackOffice.Tests.BackOfficeJobTests;
using static NORRELIX.BackOffice.Tests.ScreenScript;

namespace NORRELIX.BackOffice.Tests
{
    /// <summary>
    /// These tests move RuntimePaths' root as well, so they share the collection that keeps such
    /// tests from running at the same time.
    /// </summary>
    [Collection("machine-db-config")]
    public class BackOfficeOfficeJobTests
    {
        [Fact]
        public void Promotions_AddEditAndDisable_SaveThePromotion()
        {
            using (var db = new TestDatabase())
            using (new BackOfficeJobTests.MachineDbConfigScope(db))
            {
                using (var conn = DbHelper.Open())
                {
                    DbHelper.InsertStore(conn, new StoreItem { Code = "S01", Name = "Main", Active = 1 });
                    DbHelper.InsertPluGroup(conn, "Bakery", true);
                    // The product the promotion will target by PLU; its code B100 is picked from
                    // the edit form's PLU list.
                    ProductService.CreateSimpleProduct(conn, new ProductSaveRequest { InternalCode = "B100", Name = "Bread", CategoryId = DbHelper.GetPluGroups(conn).Single().Id, SellPrice = 15m, Active = true });
                }

                // The handler registered for FrmPromotionEdit fills in and saves the new promotion
                // when the Add button opens that form.
                using (var list = new FrmPromotions())
                using (var dialogs = new Dialogs().When<FrmPromotionEdit>(edit =>
                       {
                           Set(edit, "txtName", "Bread 3 for 40");
                           // Type index 2 is saved as multi_buy_price, and scope index 2 (set a
                           // few lines below) as plu, as the final check shows.
                           Field<ComboBox>(edit, "cboType").SelectedIndex = 2;
                           Set(edit, "txtValue", "40");
                           Set(edit, "txtTriggerQty", "3");
                           Field<ComboBox>(edit, "cboScope").SelectedIndex = 2;
                           ComboBox plu = Field<ComboBox>(edit, "cboPlu");
                           plu.SelectedItem = plu.Items.Cast<PluListItem>().Single(p => p.Code == "B100");
                           CheckBox[] days = Field<CheckBox[]>(edit, "dayChecks");
                           // The first five day boxes are unchecked; the stored mask is 96 = 32 +
                           // 64, so the two boxes left checked stand for bits 5 and 6.
                           for (int i = 0; i < 5; i++) days[i].Checked = false;
                           Click(edit, "btnSave");
                       }))
                {
                    list.Show();
                    Click(list, "btnAdd");
                    ListView rows = Field<ListView>(list, "lvItems");
                    // Column 8 of the list shows whether the promotion is active; a new promotion
                    // starts as active.
                    Assert.Equal(new[] { "Bread 3 for 40", "Yes" }, new[] { rows.Items[0].Text, rows.Items[0].SubItems[8].Text });

                    // The handler is replaced before Edit is pressed: the edit form must show the
                    // saved value 40, which is then changed to 35.
                    dialogs.When<FrmPromotionEdit>(edit =>
                    {
                        Assert.Equal(40m, decimal.Parse(Field<TextBox>(edit, "txtValue").Text));
                        Set(edit, "txtValue", "35");
                        Click(edit, "btnSave");
                    });
                    Select(rows, "Bread 3 for 40");
                    Click(list, "btnEdit");
                    Select(rows, "Bread 3 for 40");
                    // Toggle flips the selected promotion to inactive, and the final check reads
                    // it back as Active 0.
                    Click(list, "btnToggle");
                    Assert.Equal("No", rows.Items[0].SubItems[8].Text);
                    // No message box was shown at any point during the add, edit and toggle.
                    Assert.Empty(dialogs.Texts);
                }

                using (var conn = DbHelper.Open())
                {
                    PromotionItem promo = DbHelper.GetPromotions(conn).Single();
                    // The saved row combines the last edit (35), the trigger quantity of 3, the
                    // PLU scope and the day mask of 96.
                    Assert.Equal(("multi_buy_price", "plu", 35m, 3m, "B100", 96, 0),
                        (promo.PromoType, promo.Scope, promo.Value, promo.TriggerQty.Value, promo.PluCode, promo.DaysMask, promo.Active));
                }
            }
        }

        [Fact]
        public void BulkPriceChange_PreviewsThenRaisesTheChosenCategorysPrices()
        {
            using (var db = new TestDatabase())
            using (new BackOfficeJobTests.MachineDbConfigScope(db))
            {
                using (var conn = DbHelper.Open())
                {
                    DbHelper.InsertStore(conn, new StoreItem { Code = "S01", Name = "Main", Active = 1 });
                    DbHelper.InsertPluGroup(conn, "Drinks", true);
                    DbHelper.InsertPluGroup(conn, "Bakery", true);
                    List<LookupItem> groups = DbHelper.GetPluGroups(conn);
                    long drinks = groups.Single(g => g.Name == "Drinks").Id, bakery = groups.Single(g => g.Name == "Bakery").Id;
                    ProductService.CreateSimpleProduct(conn, new ProductSaveRequest { InternalCode = "D100", Name = "Cola", CategoryId = drinks, SellPrice = 12.99m, Active = true });
                    // A zero-priced item in the same category; the skip-zero option must leave it
                    // out of the change.
                    ProductService.CreateSimpleProduct(conn, new ProductSaveRequest { InternalCode = "D200", Name = "Free Water", CategoryId = drinks, SellPrice = 0m, Active = true });
                    ProductService.CreateSimpleProduct(conn, new ProductSaveRequest { InternalCode = "B100", Name = "Bread", CategoryId = bakery, SellPrice = 15m, Active = true });
                }

                bool confirm = false;
                using (var form = new FrmPricingBatch())
                using (var dialogs = new Dialogs(text => confirm ? DialogResult.Yes : DialogResult.No))
                {
                    form.Show();
                    ComboBox group = Field<ComboBox>(form, "cboGroup");
                    group.SelectedItem = group.Items.Cast<LookupItem>().Single(g => g.Name == "Drinks");
                    // Mode index 0 is IncreasePercent, as the audit log entry checked at the end
                    // shows.
                    Field<ComboBox>(form, "cboMode").SelectedIndex = 0;
                    Set(form, "txtValue", "10");
                    ComboBox rounding = Field<ComboBox>(form, "cboRounding");
                    rounding.SelectedItem = rounding.Items.Cast<object>().Single(r => r.ToString() == "0.05");
                    Field<CheckBox>(form, "chkSkipZeroPrice").Checked = true;
                    Click(form, "btnPreview");
                    // Two Drinks products exist, but the zero-priced one is skipped, so the
                    // preview finds 1 match.
                    Assert.Equal("Matches: 1", Field<Label>(form, "lblPreview").Text);

                    Click(form, "btnApply");
                    Assert.Equal(12.99m, Price(db, "D100"));
                    confirm = true;
                    Click(form, "btnApply");
                    // Both presses of Apply ask for confirmation; only the second, answered Yes,
                    // updates the price and reports it.
                    Assert.Equal(new[] { "Apply pricing update now?", "Apply pricing update now?", "Updated 1 items." }, dialogs.Texts);
                }

                // 12.99 raised by 10% is 14.289, which rounds to the nearest 0.05 as 14.30; the
                // free item stays at 0 and the Bakery item at 15.
                Assert.Equal((14.30m, 0m, 15m), (Price(db, "D100"), Price(db, "D200"), Price(db, "B100")));
                using (var conn = DbHelper.Open())
                using (var cmd = new MySqlCommand("SELECT details FROM audit_log WHERE action='price_batch';", conn))
                    Assert.Contains("category=Drinks; level=1; mode=IncreasePercent; value=10; rounding=0.05", Convert.ToString(cmd.ExecuteScalar()));
            }
        }

        [Fact]
        public void DebtorTransactionsAndStatement_KeepTheBalanceAndRunningBalances()
        {
            using (var db = new TestDatabase())
            using (new BackOfficeJobTests.MachineDbConfigScope(db))
            {
                long accountId;
                using (var conn = DbHelper.Open())
                {
                    DbHelper.InsertStore(conn, new StoreItem { Code = "S01", Name = "Main", Active = 1 });
                    // Credit limit 500.
                    DbHelper.InsertAccount(conn, "D001", "Ann Smith", 500m, true);
                    accountId = DbHelper.GetAccounts(conn).Single().Id;
                    // An older charge of 200 with the balance set to match; it falls before the
                    // statement's period, so the statement shows it as the opening balance and
                    // doesn't list it.
                    using (var cmd = new MySqlCommand(@"
INSERT INTO account_transactions (account_id, amount, type, created_at) VALUES (@id, 200, 'charge', DATE_SUB(CURDATE(), INTERVAL 40 DAY));
UPDATE accounts SET balance = 200 WHERE id=@id;", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", accountId);
                        cmd.ExecuteNonQuery();
                    }
                }

                using (var form = new FrmAccountTransactions(accountId))
                using (var dialogs = new Dialogs(text => DialogResult.No))
                {
                    form.Show();
                    dialogs.When<FrmAccountTransactionEdit>(edit =>
                    {
                        // A charge of 250 takes the balance from 200 to 450, still within the
                        // limit, so no question is asked.
                        Set(edit, "txtAmount", "250");
                        Click(edit, "btnSave");
                    });
                    Click(form, "btnAdd");
                    dialogs.When<FrmAccountTransactionEdit>(edit =>
                    {
                        Assert.Equal("Balance: 450.00", Field<Label>(edit, "lblBalance").Text.Split('/')[0].Trim());
                        // A charge of 100 would take 450 to 550, over the 500 limit; the question
                        // is answered No, so nothing is saved and the form stays open.
                        Set(edit, "txtAmount", "100");
                        Click(edit, "btnSave");
                        // Switching to Payment and saving 120 takes the balance from 450 down to
                        // 330.
                        Field<ComboBox>(edit, "cmbType").SelectedItem = "Payment";
                        Set(edit, "txtAmount", "120");
                        Click(edit, "btnSave");
                    });
                    Click(form, "btnAdd");
                    // The refused charge caused the only message box that was shown.
                    Assert.Equal(new[] { "This charge will exceed the credit limit. Continue?" }, dialogs.Texts);
                    Assert.Equal("Balance: 330.00 / Limit: 500.00", Field<Label>(form, "lblBalance").Text);
                    // Three rows: the older charge, the charge of 250 and the payment of 120.
                    Assert.Equal(3, Field<ListView>(form, "lvItems").Items.Count);
                }

                using (var statement = new FrmAccountStatement(accountId))
                {
                    statement.Show();
                    // Running balances go from the opening 200: 200 + 250 = 450, then 450 - 120 =
                    // 330.
                    Assert.Equal(new[] { "250.00 450.00", "-120.00 330.00" },
                        Field<ListView>(statement, "lvItems").Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text + " " + i.SubItems[3].Text));
                    string balances = Field<Label>(statement, "lblBalance").Text;
                    Assert.StartsWith("Opening: R 200.00  |  Closing: R 330.00  |  Current Account Balance: R 330.00", balances);
                }
            }
        }

        [Fact]
        public void StoreProfile_PrintAgentSetup_StoresTheTokensHashAndTargetsWaitingJobs()
        {
            using (var db = new TestDatabase())
            using (new BackOfficeJobTests.MachineDbConfigScope(db))
            {
                long storeId;
                using (var conn = DbHelper.Open())
                {
                    DbHelper.InsertStore(conn, new StoreItem { Code = "S01", Name = "Main", Active = 1 });
                    storeId = DbHelper.GetDefaultStoreId(conn);
                    // A waiting print job addressed to another device; setting up the agent must
                    // move it to the new device.
                    Execute(conn, @"
INSERT INTO web_orders (store_id, order_no, simple_order_no, customer_name, status, total, created_at, updated_at) VALUES (@s, 'WEB-1001', 1001, 'Ann', 'new', 42.50, NOW(), NOW());
INSERT INTO web_order_print_jobs (store_id, web_order_id, target_device, status) VALUES (@s, LAST_INSERT_ID(), 'KIOSK-01', 'pending');", storeId);
                }

                using (var profile = new FrmStoreProfile())
                using (var dialogs = new Dialogs())
                {
                    profile.Show();
                    Application.DoEvents();
                    // The Web Order Printing page opens as another FrmStoreProfile; its handler
                    // creates the agent setup and then closes the page.
                    dialogs.When<FrmStoreProfile>(page =>
                    {
                        Press(page, "Create / Replace Print Agent Setup");
                        Click(page, "btnClose");
                    });
                    Press(profile, "Web Order Printing...");
                    // Two messages: the confirmation question and the setup text that carries the
                    // new token.
                    Assert.Equal(2, dialogs.Texts.Count);
                    Assert.StartsWith("Create a new Print Agent token?", dialogs.Texts[0]);
                    // The setup text is split on CRLF; its first line is a heading, the next three
                    // give the device, and the fifth line carries the token.
                    string[] setup = dialogs.Texts[1].Split(new[] { "\r\n" }, StringSplitOptions.None);
                    Assert.Equal(new[] { "Store Code: S01", "Device ID: PRINT-01", "Device Name: S01 Print Agent" }, setup.Skip(1).Take(3));
                    string token = setup[4].Substring("Device Token: ".Length);
                    Assert.Equal(43, token.Length);

                    using (var conn = DbHelper.Open())
                    {
                        // The database keeps the SHA-256 hex of the token, not the token itself;
                        // CONCAT_WS joins the store id, device name, active flag and hash with
                        // spaces.
                        Assert.Equal(storeId + " S01 Print Agent 1 " + Sha256Hex(token),
                            Scalar(conn, "SELECT CONCAT_WS(' ', store_id, device_name, active, device_token_hash) FROM print_agent_devices WHERE device_id='PRINT-01'"));
                        // Both the kiosk and the packing agent device settings now name the new
                        // device; ordering by key_name fixes the order of the two values.
                        Assert.Equal("PRINT-01 PRINT-01", Scalar(conn, "SELECT GROUP_CONCAT(value_text ORDER BY key_name SEPARATOR ' ') FROM config WHERE key_name IN ('kiosk_print_agent_device_id','packing_print_agent_device_id')"));
                        // The job that was waiting for KIOSK-01 is now addressed to the new
                        // device.
                        Assert.Equal("PRINT-01", Scalar(conn, "SELECT target_device FROM web_order_print_jobs"));
                    }
                }
            }
        }

        [Fact]
        public void OnlineOrdering_TestConnectionAndSyncNow_QueueCommandsAndShowTheServicesAnswer()
        {
            using (var db = new TestDatabase())
            using (new BackOfficeJobTests.MachineDbConfigScope(db))
            {
                using (var conn = DbHelper.Open())
                    DbHelper.InsertStore(conn, new StoreItem { Code = "S01", Name = "Main", Active = 1 });
                string externalId = Guid.NewGuid().ToString();
                // A 40-character secret; the test later checks that it can be read back from its
                // protected form.
                string secret = new string('k', 40);

                // The service's part: it takes each pending command row and writes its outcome.
                var stop = new System.Threading.CancellationTokenSource();
                // Polls every 200 ms on its own connection until cancelled; the 0 given as @s is
                // not used by this SQL.
                System.Threading.Tasks.Task service = System.Threading.Tasks.Task.Run(() =>
                {
                    using (var conn = db.OpenEmpty())
                        while (!stop.IsCancellationRequested)
                        {
                            Execute(conn, @"
UPDATE online_ordering_connector_commands SET status='succeeded', result_message='Connected to the online shop.', completed_at=NOW() WHERE status='pending' AND command_type='test_connection';
UPDATE online_ordering_connector_commands SET status='failed', error_message='Online shop unreachable.', completed_at=NOW() WHERE status='pending' AND command_type='sync_now';", 0);
                            System.Threading.Thread.Sleep(200);
                        }
                });
                try
                {
                    using (var profile = new FrmStoreProfile())
                    using (var dialogs = new Dialogs())
                    {
                        profile.Show();
                        Application.DoEvents();
                        dialogs.When<FrmStoreProfile>(page =>
                        {
                            Field<CheckBox>(page, "chkOnlineOrderingEnabled").Checked = true;
                            Field<ComboBox>(page, "cmbOnlineOrderingTransport").SelectedItem = "https";
                            Set(page, "txtOnlineOrderingBaseUrl", "http://127.0.0.1:8091");
                            Set(page, "txtOnlineOrderingStoreExternalId", externalId);
                            Set(page, "txtOnlineOrderingKeyId", "key-1");
                            Click(page, "btnReplaceOnlineOrderingSecret");
                            Set(page, "txtOnlineOrderingSecret", secret);
                            Click(page, "btnTestOnlineOrdering");
                            // The answer comes from the background task, so the screen is pumped
                            // until its message box has been shown, with 30 as PumpUntil's limit.
                            Assert.True(PumpUntil(() => dialogs.Texts.Count == 1, 30));
                            Click(page, "btnSyncOnlineOrdering");
                            Assert.True(PumpUntil(() => dialogs.Texts.Count == 2, 30));
                            Click(page, "btnClose");
                        });
                        Press(profile, "Online Ordering...");
                        Assert.Equal(new[] { "Connected to the online shop.", "Online shop unreachable." }, dialogs.Texts);
                    }
                }
                finally
                {
                    // Stops the polling task and waits for it, so its connection is closed before
                    // the scratch database is dropped, even if an assert above failed.
                    stop.Cancel();
                    service.Wait();
                }

                using (var conn = DbHelper.Open())
                {
                    // One command row per button press, in the order pressed, each with the
                    // outcome the background task wrote.
                    Assert.Equal("test_connection succeeded,sync_now failed", Scalar(conn, "SELECT GROUP_CONCAT(CONCAT(command_type, ' ', status) ORDER BY id) FROM online_ordering_connector_commands"));
                    // Turns the config rows into a single line, so the enabled flag, base URL,
                    // external id and key id are checked together.
                    Assert.Equal("1 http://127.0.0.1:8091 " + externalId + " key-1", Scalar(conn, "SELECT CONCAT_WS(' ', " +
                        "MAX(CASE key_name WHEN 'online_ordering_enabled' THEN value_text END), MAX(CASE key_name WHEN 'online_ordering_base_url' THEN value_text END), " +
                        "MAX(CASE key_name WHEN 'online_ordering_store_external_id' THEN value_text END), MAX(CASE key_name WHEN 'online_ordering_key_id' THEN value_text END)) FROM config"));
                    // The secret is stored only in its protected form; TryUnprotect must recover
                    // the exact text that was typed.
                    Assert.True(OnlineOrderingSecretProtector.TryUnprotect(Scalar(conn, "SELECT value_text FROM config WHERE key_name='online_ordering_secret_protected'"), out string stored));
                    Assert.Equal(secret, stored);
                    Assert.Equal("online_ordering_test_requested,online_ordering_sync_requested", Scalar(conn, "SELECT GROUP_CONCAT(action ORDER BY id) FROM audit_log WHERE action LIKE 'online_ordering%'"));
                }
            }
        }

        [Fact]
        public void SalesSummaryAndSalesByCashier_TotalTheStoresSalesRefundsAndTenders()
        {
            using (var db = new TestDatabase())
            using (new BackOfficeJobTests.MachineDbConfigScope(db))
            {
                SeedTillDay(db);

                using (var reports = new FrmReports())
                using (var dialogs = new Dialogs())
                {
                    reports.Show();
                    Application.DoEvents();
                    // Both reports are limited to store S01, so the S02 sale of 500 is left out.
                    SelectStore(Field<ComboBox>(reports, "cboSalesStore"), "S01");
                    SelectStore(Field<ComboBox>(reports, "cboCashierStore"), "S01");
                    foreach (string tab in new[] { "Sales Summary", "Sales by Cashier" })
                    {
                        TabControl tabs = Field<TabControl>(reports, "tabs");
                        tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == tab);
                        Press(tabs.SelectedTab, "Load");
                    }
                    Assert.Empty(dialogs.Texts);

                    // Today in S01: sales 100+80+45+60 = 285, refund 20, net 265, cash 100+50-20 =
                    // 130, card 30+60 = 90, lay-by 45; the void sale of 999 is left out. Yesterday
                    // has the single cash sale of 40.
                    Assert.Equal(new[]
                    {
                        DateTime.Today.ToString("yyyy-MM-dd") + " 285.00 20.00 265.00 130.00 90.00 45.00",
                        DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") + " 40.00 0.00 40.00 40.00 0.00 0.00"
                    }, Rows(Field<ListView>(reports, "lvSales")));
                    // The first cashier has four sales over the two days, 100+80+45+40 = 265, of
                    // which cash 190, card 30 and lay-by 45; the second has one sale of 60 (card)
                    // and a cash refund of 20, so net 40 and cash -20.
                    Assert.Equal(new[]
                    {
                        "Jane Smith 4 265.00 0.00 265.00 190.00 30.00 45.00",
                        "Mike Jones 1 60.00 20.00 40.00 -20.00 60.00 0.00"
                    }, Rows(Field<ListView>(reports, "lvCashier")));
                }
            }
        }

        [Fact]
        public void CashManagement_ZReport_ShowsAClosedShiftsTendersAndCash_AndRefusesAnOpenShift()
        {
            using (var db = new TestDatabase())
            using (new BackOfficeJobTests.MachineDbConfigScope(db))
            {
                SeedTillDay(db);

                string report = null;
                using (var cash = new FrmCashManagement())
                using (var dialogs = new Dialogs().When<FrmTextPreview>(preview =>
                       {
                           report = preview.Text + "\n" + Field<RichTextBox>(preview, "rtb").Text;
                           Click(preview, "btnClose");
                       }))
                {
                    cash.Show();
                    Click(cash, "btnLoad");
                    ListView shifts = Field<ListView>(cash, "lvShifts");
                    // Sorting keeps the check independent of the order in which the screen lists
                    // the shifts.
                    Assert.Equal(new[] { "open", "closed" }, shifts.Items.Cast<ListViewItem>().Select(i => i.Text).OrderByDescending(t => t));

                    Select(shifts, "open");
                    Click(cash, "btnPrintZ");
                    // A Z report of an open shift is refused with a message, and no preview opens.
                    Assert.Equal(new[] { "Select a closed shift to print its Z report." }, dialogs.Texts);
                    Assert.Null(report);

                    Select(shifts, "closed");
                    Click(cash, "btnPrintZ");
                }

                string day = DateTime.Today.ToString("yyyy-MM-dd");
                // Cash sales of 150 are the shift's two cash tenders (100 + 50); cash out of 120
                // is the cash out of 20 plus the safe drop of 100; 200 + 150 + 50 - 120 = 280
                // expected cash, and 275 counted gives -5.
                Assert.Equal(string.Join("\n", "Z Report - S01 / POS1", "Z Report", "Store: S01", "POS: POS1", "Cashier: Jane Smith",
                    "Opened: " + day + " 09:00", "Closed: " + day + " 17:00", "Opening Float: 200.00", "Cash Sales: 150.00", "Card Sales: 30.00",
                    "Lay-By Payments: 45.00", "Cash In: 50.00", "Cash Out: 120.00", "Expected Cash: 280.00", "Counted Cash: 275.00", "Variance: -5.00"),
                    report.Replace("\r\n", "\n"));
            }
        }

        /// <summary>
        /// A till day as the till writes it: store S01 with tills POS1 (Jane) and POS2 (Mike), store
        /// S02 with one sale, tenders, a closed shift with cash movements on POS1 and an open one on POS2.
        /// </summary>
        private static void SeedTillDay(TestDatabase db)
        {
            using (var conn = DbHelper.Open())
            {
                DbHelper.InsertStore(conn, new StoreItem { Code = "S01", Name = "Main", Active = 1 });
                DbHelper.InsertStore(conn, new StoreItem { Code = "S02", Name = "Branch", Active = 1 });
                DbHelper.InsertUser(conn, "jane", "Jane Smith", "4321", true);
                DbHelper.InsertUser(conn, "mike", "Mike Jones", "5678", true);
            }
            // Allow User Variables lets MySql.Data pass the @ session variables of the seeding SQL
            // to the server instead of treating them as missing parameters.
            using (var conn = new MySqlConnection(db.ConnectionString + ";Allow User Variables=true"))
            {
                conn.Open();
                // Sale 0000 is dated twelve hours before today, so it lands on yesterday and falls
                // outside the closed shift, which runs from 09:00 to 17:00 today.
                Execute(conn, @"
SET @s1 := (SELECT id FROM stores WHERE code='S01'); SET @s2 := (SELECT id FROM stores WHERE code='S02');
INSERT INTO terminals (store_id, terminal_code) VALUES (@s1, 'POS1'); SET @p1 := LAST_INSERT_ID();
INSERT INTO terminals (store_id, terminal_code) VALUES (@s1, 'POS2'); SET @p2 := LAST_INSERT_ID();
INSERT INTO terminals (store_id, terminal_code) VALUES (@s2, 'POS1'); SET @b1 := LAST_INSERT_ID();
INSERT IGNORE INTO tenders (code, name) VALUES ('CASH', 'Cash'), ('CARD', 'Card'), ('LAYBY', 'Lay-By');
SET @cash := (SELECT id FROM tenders WHERE code='CASH'); SET @card := (SELECT id FROM tenders WHERE code='CARD'); SET @layby := (SELECT id FROM tenders WHERE code='LAYBY');
SET @today := CURDATE(); SET @jane := (SELECT id FROM users WHERE username='jane'); SET @mike := (SELECT id FROM users WHERE username='mike');
INSERT INTO sales (store_id, terminal_id, cashier_id, sale_no, status, total, created_at) VALUES (@s1, @p1, @jane, '0001', 'completed', 100, @today + INTERVAL 10 HOUR);
INSERT INTO sale_tenders (sale_id, tender_id, amount) VALUES (LAST_INSERT_ID(), @cash, 100);
INSERT INTO sales (store_id, terminal_id, cashier_id, sale_no, status, total, created_at) VALUES (@s1, @p1, @jane, '0002', 'completed', 80, @today + INTERVAL 10.5 HOUR);
SET @sale := LAST_INSERT_ID(); INSERT INTO sale_tenders (sale_id, tender_id, amount) VALUES (@sale, @cash, 50), (@sale, @card, 30);
INSERT INTO sales (store_id, terminal_id, cashier_id, sale_no, status, total, is_layby, created_at) VALUES (@s1, @p1, @jane, '0003', 'completed', 45, 1, @today + INTERVAL 11 HOUR);
INSERT INTO sale_tenders (sale_id, tender_id, amount) VALUES (LAST_INSERT_ID(), @layby, 45);
INSERT INTO sales (store_id, terminal_id, cashier_id, sale_no, status, total, created_at) VALUES (@s1, @p1, @jane, '0004', 'void', 999, @today + INTERVAL 12 HOUR);
INSERT INTO sales (store_id, terminal_id, cashier_id, sale_no, status, total, created_at) VALUES (@s1, @p1, @jane, '0000', 'completed', 40, @today - INTERVAL 12 HOUR);
INSERT INTO sale_tenders (sale_id, tender_id, amount) VALUES (LAST_INSERT_ID(), @cash, 40);
INSERT INTO sales (store_id, terminal_id, cashier_id, sale_no, status, total, created_at) VALUES (@s1, @p2, @mike, '0001', 'completed', 60, @today + INTERVAL 13 HOUR);
INSERT INTO sale_tenders (sale_id, tender_id, amount) VALUES (LAST_INSERT_ID(), @card, 60);
INSERT INTO sales (store_id, terminal_id, cashier_id, sale_no, status, total, created_at) VALUES (@s1, @p2, @mike, '0002', 'return', -20, @today + INTERVAL 14 HOUR);
INSERT INTO sale_tenders (sale_id, tender_id, amount) VALUES (LAST_INSERT_ID(), @cash, -20);
INSERT INTO sales (store_id, terminal_id, cashier_id, sale_no, status, total, created_at) VALUES (@s2, @b1, @mike, '0001', 'completed', 500, @today + INTERVAL 10 HOUR);
INSERT INTO sale_tenders (sale_id, tender_id, amount) VALUES (LAST_INSERT_ID(), @cash, 500);
INSERT INTO shifts (store_id, terminal_id, cashier_id, opened_at, closed_at, opening_float, expected_cash, closing_cash, variance, status)
VALUES (@s1, @p1, @jane, @today + INTERVAL 9 HOUR, @today + INTERVAL 17 HOUR, 200, 280, 275, -5, 'closed');
SET @shift := LAST_INSERT_ID();
INSERT INTO cash_movements (shift_id, store_id, terminal_id, cashier_id, move_type, amount) VALUES
  (@shift, @s1, @p1, @jane, 'cash_in', 50), (@shift, @s1, @p1, @jane, 'cash_out', 20), (@shift, @s1, @p1, @jane, 'safe_drop', 100);
INSERT INTO shifts (store_id, terminal_id, cashier_id, opened_at, opening_float, status) VALUES (@s1, @p2, @mike, @today + INTERVAL 12 HOUR, 100, 'open');", 0);
            }
        }

        private static void SelectStore(ComboBox combo, string code)
        {
            // Single throws if the list holds no store with the code, or more than one.
            combo.SelectedItem = combo.Items.Cast<StoreItem>().Single(s => s.Code == code);
        }

        private static IEnumerable<string> Rows(ListView list)
        {
            // The first subitem is the row's own text, so each row becomes all of its columns
            // joined with single spaces.
            return list.Items.Cast<ListViewItem>().Select(i => string.Join(" ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text)));
        }

        private static string Sha256Hex(string text)
        {
            // Lower-case hex of the UTF-8 bytes' SHA-256, the form in which the token hash is
            // compared with the stored value.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        private static decimal Price(TestDatabase db, string code)
        {
            // Search may return more than the one product, so the result is filtered to the exact
            // internal code before its price is read.
            using (var conn = DbHelper.Open())
                return ProductService.Search(conn, code).Single(p => p.InternalCode == code).SellPrice;
        }
    }
}
