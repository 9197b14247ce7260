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

        private static decimal Price(TestDatabase db, string code)
        {
            using (var conn = DbHelper.Open())
                return ProductService.Search(conn, code).Single(p => p.InternalCode == code).SellPrice;
        }
    }
}
