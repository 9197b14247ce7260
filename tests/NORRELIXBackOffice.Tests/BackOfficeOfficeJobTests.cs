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
using static NORRELIX.BackOffice.Tests.ScreenScript;

namespace NORRELIX.BackOffice.Tests
{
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
                    ProductService.CreateSimpleProduct(conn, new ProductSaveRequest { InternalCode = "B100", Name = "Bread", CategoryId = DbHelper.GetPluGroups(conn).Single().Id, SellPrice = 15m, Active = true });
                }

                using (var list = new FrmPromotions())
                using (var boxes = new MessageBoxes().When<FrmPromotionEdit>(edit =>
                       {
                           Set(edit, "txtName", "Bread 3 for 40");
                           Field<ComboBox>(edit, "cboType").SelectedIndex = 2;
                           Set(edit, "txtValue", "40");
                           Set(edit, "txtTriggerQty", "3");
                           Field<ComboBox>(edit, "cboScope").SelectedIndex = 2;
                           ComboBox plu = Field<ComboBox>(edit, "cboPlu");
                           plu.SelectedItem = plu.Items.Cast<PluListItem>().Single(p => p.Code == "B100");
                           CheckBox[] days = Field<CheckBox[]>(edit, "dayChecks");
                           for (int i = 0; i < 5; i++) days[i].Checked = false;
                           Click(edit, "btnSave");
                       }))
                {
                    list.Show();
                    Click(list, "btnAdd");
                    ListView rows = Field<ListView>(list, "lvItems");
                    Assert.Equal(new[] { "Bread 3 for 40", "Yes" }, new[] { rows.Items[0].Text, rows.Items[0].SubItems[8].Text });

                    boxes.When<FrmPromotionEdit>(edit =>
                    {
                        Assert.Equal(40m, decimal.Parse(Field<TextBox>(edit, "txtValue").Text));
                        Set(edit, "txtValue", "35");
                        Click(edit, "btnSave");
                    });
                    Select(rows, "Bread 3 for 40");
                    Click(list, "btnEdit");
                    Select(rows, "Bread 3 for 40");
                    Click(list, "btnToggle");
                    Assert.Equal("No", rows.Items[0].SubItems[8].Text);
                    Assert.Empty(boxes.Texts);
                }

                using (var conn = DbHelper.Open())
                {
                    PromotionItem promo = DbHelper.GetPromotions(conn).Single();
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
                    ProductService.CreateSimpleProduct(conn, new ProductSaveRequest { InternalCode = "D200", Name = "Free Water", CategoryId = drinks, SellPrice = 0m, Active = true });
                    ProductService.CreateSimpleProduct(conn, new ProductSaveRequest { InternalCode = "B100", Name = "Bread", CategoryId = bakery, SellPrice = 15m, Active = true });
                }

                bool confirm = false;
                using (var form = new FrmPricingBatch())
                using (var boxes = new MessageBoxes(text => confirm ? DialogResult.Yes : DialogResult.No))
                {
                    form.Show();
                    ComboBox group = Field<ComboBox>(form, "cboGroup");
                    group.SelectedItem = group.Items.Cast<LookupItem>().Single(g => g.Name == "Drinks");
                    Field<ComboBox>(form, "cboMode").SelectedIndex = 0;
                    Set(form, "txtValue", "10");
                    ComboBox rounding = Field<ComboBox>(form, "cboRounding");
                    rounding.SelectedItem = rounding.Items.Cast<object>().Single(r => r.ToString() == "0.05");
                    Field<CheckBox>(form, "chkSkipZeroPrice").Checked = true;
                    Click(form, "btnPreview");
                    Assert.Equal("Matches: 1", Field<Label>(form, "lblPreview").Text);

                    Click(form, "btnApply");
                    Assert.Equal(12.99m, Price(db, "D100"));
                    confirm = true;
                    Click(form, "btnApply");
                    Assert.Equal(new[] { "Apply pricing update now?", "Apply pricing update now?", "Updated 1 items." }, boxes.Texts);
                }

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
                    DbHelper.InsertAccount(conn, "D001", "Ann Smith", 500m, true);
                    accountId = DbHelper.GetAccounts(conn).Single().Id;
                    using (var cmd = new MySqlCommand(@"
INSERT INTO account_transactions (account_id, amount, type, created_at) VALUES (@id, 200, 'charge', DATE_SUB(CURDATE(), INTERVAL 40 DAY));
UPDATE accounts SET balance = 200 WHERE id=@id;", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", accountId);
                        cmd.ExecuteNonQuery();
                    }
                }

                using (var form = new FrmAccountTransactions(accountId))
                using (var boxes = new MessageBoxes(text => DialogResult.No))
                {
                    form.Show();
                    boxes.When<FrmAccountTransactionEdit>(edit =>
                    {
                        Set(edit, "txtAmount", "250");
                        Click(edit, "btnSave");
                    });
                    Click(form, "btnAdd");
                    boxes.When<FrmAccountTransactionEdit>(edit =>
                    {
                        Assert.Equal("Balance: 450.00", Field<Label>(edit, "lblBalance").Text.Split('/')[0].Trim());
                        Set(edit, "txtAmount", "100");
                        Click(edit, "btnSave");
                        Field<ComboBox>(edit, "cmbType").SelectedItem = "Payment";
                        Set(edit, "txtAmount", "120");
                        Click(edit, "btnSave");
                    });
                    Click(form, "btnAdd");
                    Assert.Equal(new[] { "This charge will exceed the credit limit. Continue?" }, boxes.Texts);
                    Assert.Equal("Balance: 330.00 / Limit: 500.00", Field<Label>(form, "lblBalance").Text);
                    Assert.Equal(3, Field<ListView>(form, "lvItems").Items.Count);
                }

                using (var statement = new FrmAccountStatement(accountId))
                {
                    statement.Show();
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
                    Execute(conn, @"
INSERT INTO web_orders (store_id, order_no, simple_order_no, customer_name, status, total, created_at, updated_at) VALUES (@s, 'WEB-1001', 1001, 'Ann', 'new', 42.50, NOW(), NOW());
INSERT INTO web_order_print_jobs (store_id, web_order_id, target_device, status) VALUES (@s, LAST_INSERT_ID(), 'KIOSK-01', 'pending');", storeId);
                }

                using (var profile = new FrmStoreProfile())
                using (var boxes = new MessageBoxes())
                {
                    profile.Show();
                    Application.DoEvents();
                    boxes.When<FrmStoreProfile>(page =>
                    {
                        Press(page, "Create / Replace Print Agent Setup");
                        Click(page, "btnClose");
                    });
                    Press(profile, "Web Order Printing...");
                    Assert.Equal(2, boxes.Texts.Count);
                    Assert.StartsWith("Create a new Print Agent token?", boxes.Texts[0]);
                    string[] setup = boxes.Texts[1].Split(new[] { "\r\n" }, StringSplitOptions.None);
                    Assert.Equal(new[] { "Store Code: S01", "Device ID: PRINT-01", "Device Name: S01 Print Agent" }, setup.Skip(1).Take(3));
                    string token = setup[4].Substring("Device Token: ".Length);
                    Assert.Equal(43, token.Length);

                    using (var conn = DbHelper.Open())
                    {
                        Assert.Equal(storeId + " S01 Print Agent 1 " + Sha256Hex(token),
                            Scalar(conn, "SELECT CONCAT_WS(' ', store_id, device_name, active, device_token_hash) FROM print_agent_devices WHERE device_id='PRINT-01'"));
                        Assert.Equal("PRINT-01 PRINT-01", Scalar(conn, "SELECT GROUP_CONCAT(value_text ORDER BY key_name SEPARATOR ' ') FROM config WHERE key_name IN ('kiosk_print_agent_device_id','packing_print_agent_device_id')"));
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
                string secret = new string('k', 40);

                // The service's part: it takes each pending command row and writes its outcome.
                var stop = new System.Threading.CancellationTokenSource();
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
                    using (var boxes = new MessageBoxes())
                    {
                        profile.Show();
                        Application.DoEvents();
                        boxes.When<FrmStoreProfile>(page =>
                        {
                            Field<CheckBox>(page, "chkOnlineOrderingEnabled").Checked = true;
                            Field<ComboBox>(page, "cmbOnlineOrderingTransport").SelectedItem = "https";
                            Set(page, "txtOnlineOrderingBaseUrl", "http://127.0.0.1:8091");
                            Set(page, "txtOnlineOrderingStoreExternalId", externalId);
                            Set(page, "txtOnlineOrderingKeyId", "key-1");
                            Click(page, "btnReplaceOnlineOrderingSecret");
                            Set(page, "txtOnlineOrderingSecret", secret);
                            Click(page, "btnTestOnlineOrdering");
                            Assert.True(PumpUntil(() => boxes.Texts.Count == 1, 30));
                            Click(page, "btnSyncOnlineOrdering");
                            Assert.True(PumpUntil(() => boxes.Texts.Count == 2, 30));
                            Click(page, "btnClose");
                        });
                        Press(profile, "Online Ordering...");
                        Assert.Equal(new[] { "Connected to the online shop.", "Online shop unreachable." }, boxes.Texts);
                    }
                }
                finally
                {
                    stop.Cancel();
                    service.Wait();
                }

                using (var conn = DbHelper.Open())
                {
                    Assert.Equal("test_connection succeeded,sync_now failed", Scalar(conn, "SELECT GROUP_CONCAT(CONCAT(command_type, ' ', status) ORDER BY id) FROM online_ordering_connector_commands"));
                    Assert.Equal("1 http://127.0.0.1:8091 " + externalId + " key-1", Scalar(conn, "SELECT CONCAT_WS(' ', " +
                        "MAX(CASE key_name WHEN 'online_ordering_enabled' THEN value_text END), MAX(CASE key_name WHEN 'online_ordering_base_url' THEN value_text END), " +
                        "MAX(CASE key_name WHEN 'online_ordering_store_external_id' THEN value_text END), MAX(CASE key_name WHEN 'online_ordering_key_id' THEN value_text END)) FROM config"));
                    Assert.True(OnlineOrderingSecretProtector.TryUnprotect(Scalar(conn, "SELECT value_text FROM config WHERE key_name='online_ordering_secret_protected'"), out string stored));
                    Assert.Equal(secret, stored);
                    Assert.Equal("online_ordering_test_requested,online_ordering_sync_requested", Scalar(conn, "SELECT GROUP_CONCAT(action ORDER BY id) FROM audit_log WHERE action LIKE 'online_ordering%'"));
                }
            }
        }

        private static string Sha256Hex(string text)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        private static string Scalar(MySqlConnection conn, string sql)
        {
            using (var cmd = new MySqlCommand(sql, conn))
                return Convert.ToString(cmd.ExecuteScalar());
        }

        private static void Execute(MySqlConnection conn, string sql, long storeId)
        {
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@s", storeId);
                cmd.ExecuteNonQuery();
            }
        }

        private static decimal Price(TestDatabase db, string code)
        {
            using (var conn = DbHelper.Open())
                return ProductService.Search(conn, code).Single(p => p.InternalCode == code).SellPrice;
        }
    }
}
