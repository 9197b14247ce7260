/*
 * Calls DbHelper directly on each test database's own connection, with no forms and no
 * machine-config scope. Covers choosing the default store, VAT snapshot generation with its run
 * log, role deletion, stock adjustments and GRV stock limits. Each test seeds only what it needs,
 * partly through Execute, which runs raw SQL with @s bound to a store id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;
using Xunit;

namespace NORRELIX.BackOffice.Tests
{
    public class DbHelperDataTests
    {
        [Fact]
        public void DefaultStore_IsTheLowestStoreId_AndAnEmptyDatabaseGetsNoStore()
        {
            using (var db = new TestDatabase())
            using (var conn = db.Open())
            {
                // With no store at all, the default id is still 1, while the profile and the store
                // list are empty.
                Assert.Equal(1L, DbHelper.GetDefaultStoreId(conn));
                Assert.Null(DbHelper.GetStoreProfile(conn));
                Assert.Empty(DbHelper.GetStores(conn));

                DbHelper.InsertStore(conn, new StoreItem { Code = "S09", Name = "First", Active = 1 });
                // S09 is inserted first and gets the lower id. The default follows the id, not the
                // code.
                DbHelper.InsertStore(conn, new StoreItem { Code = "S01", Name = "Second", Active = 1 });
                long firstId = DbHelper.GetStoresAll(conn).Single(s => s.Code == "S09").Id;
                using (var tx = conn.BeginTransaction())
                    Assert.Equal(firstId, DbHelper.GetDefaultStoreId(conn, tx));
                Assert.Equal("S09", DbHelper.GetStoreProfile(conn).Code);
            }
        }

        [Fact]
        public void GenerateVatSnapshots_StoresBucketsAndRuns_AndRegeneratingReplacesTheBuckets()
        {
            using (var db = new TestDatabase())
            using (var conn = db.Open())
            {
                DbHelper.InsertStore(conn, new StoreItem { Code = "S01", Name = "Main", Active = 1, VatRegistered = true });
                long storeId = DbHelper.GetDefaultStoreId(conn);
                DbHelper.InsertStockItem(conn, "A100", "Flour", 100m, "each", true, true);
                // One taxable line at the 0.15 rate: 2 × 100 ex VAT, 30 VAT, 230 inc VAT.
                DbHelper.InsertGrv(conn, null, "Acme", "INV1", "DN1", 0.15m, false, false, new List<GrvItem>
                {
                    new GrvItem
                    {
                        Sku = "A100", Qty = 2m, Taxable = true, VatRate = 0.15m, CostInput = 100m, CostExVat = 100m,
                        CostIncVat = 115m, LineTotalExVat = 200m, LineVatAmount = 30m, LineTotalIncVat = 230m
                    }
                });
                // LAST_INSERT_ID chains the rows: the sale gets the new terminal's id, and the
                // sale item gets the new sale's id. The sale is 115 including 15 tax.
                Execute(conn, @"
INSERT INTO terminals (store_id, terminal_code) VALUES (@s, 'POS1');
INSERT INTO sales (store_id, terminal_id, sale_no, status, tax_total, total) VALUES (@s, LAST_INSERT_ID(), '0001', 'completed', 15, 115);
INSERT INTO sale_items (sale_id, description, qty, unit_price, tax_amount, line_total) VALUES (LAST_INSERT_ID(), 'Bread', 1, 115, 15, 115);", storeId);

                var period = DbHelper.GetOrCreateVatPeriod(conn, storeId, DateTime.Today, DateTime.Today, "TEST");
                DbHelper.GenerateVatSnapshots(conn, period.Id, storeId, DateTime.Today, DateTime.Today, null);
                // The second call is recorded as a regenerate, and Assert.Single below shows its
                // buckets replace the first call's rather than adding to them.
                DbHelper.GenerateVatSnapshots(conn, period.Id, storeId, DateTime.Today, DateTime.Today, null);

                var purchase = Assert.Single(DbHelper.GetVatPurchaseSummary(conn, period.Id));
                Assert.Equal(("Acme", 0.15m, 200m, 30m, 230m, 1, storeId),
                    (purchase.SupplierName, purchase.VatRate, purchase.TaxableExVat, purchase.InputVat, purchase.TotalIncVat, purchase.DocumentCount, purchase.StoreId));
                var sales = Assert.Single(DbHelper.GetVatSalesSummary(conn, period.Id));
                // The sales bucket works back from the sale: 115 − 15 gives 100 ex VAT at 15/100 =
                // 0.15.
                Assert.Equal(("Derived VAT", 0.15m, 100m, 15m, 115m, 1),
                    (sales.TaxRateName, sales.VatRate, sales.TaxableExVat, sales.OutputVat, sales.TotalIncVat, sales.SaleCount));

                var runs = DbHelper.GetVatReportRuns(conn, period.Id);
                // Runs come back newest first, numbered in the order they happened.
                Assert.Equal(new[] { "2 regenerate success", "1 generate success" }, runs.Select(r => r.RunNo + " " + r.RunType + " " + r.Status));
                Assert.Contains("\"sales_buckets\":1", runs[0].PayloadJson);
                var stored = DbHelper.GetVatPeriod(conn, period.Id);
                Assert.Equal("generated", stored.Status);
                // The period keeps the source hash of its latest run.
                Assert.Equal(stored.SourceHash, runs[0].SourceHash);

                // A failing insert undoes the regeneration, and the failed run is still recorded.
                Execute(conn, "CREATE TRIGGER refuse_sales BEFORE INSERT ON vat_sales_summary FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'sales bucket refused';", storeId);
                Assert.Throws<MySqlException>(() => DbHelper.GenerateVatSnapshots(conn, period.Id, storeId, DateTime.Today, DateTime.Today, null));
                Execute(conn, "DROP TRIGGER refuse_sales;", storeId);
                // Run 3 is logged as failed with the database's message, even though the
                // regeneration threw.
                Assert.Equal("3 regenerate failed sales bucket refused", DbHelper.GetVatReportRuns(conn, period.Id).Select(r => r.RunNo + " " + r.RunType + " " + r.Status + " " + r.Message).First());
                // The earlier single sales bucket is still there, so the failed regeneration left
                // the old snapshot in place.
                Assert.Single(DbHelper.GetVatSalesSummary(conn, period.Id));

                DbHelper.LockVatPeriod(conn, period.Id, 1, "checked");
                // Locking the period adds run 4, which carries the note passed in.
                Assert.Equal("4 lock checked", DbHelper.GetVatReportRuns(conn, period.Id).Select(r => r.RunNo + " " + r.RunType + " " + r.Message).First());
            }
        }

        [Fact]
        public void DeleteRole_RemovesARoleThatHasPermissionsAndUsers()
        {
            using (var db = new TestDatabase())
            using (var conn = db.Open())
            {
                long roleId = DbHelper.EnsureRole(conn, "supervisor");
                // The role has permissions and a user before it is deleted, so deleting it must
                // also clear both links.
                DbHelper.SetRolePermissions(conn, roleId, BackOfficePermissions.AllKeys.Take(2));
                long userId = DbHelper.InsertUser(conn, "jo", "Jo", "4321", true);
                DbHelper.SetUserRoles(conn, userId, new[] { roleId });

                DbHelper.DeleteRole(conn, roleId);

                Assert.DoesNotContain(DbHelper.GetRoles(conn), r => r.Id == roleId);
                Assert.Empty(DbHelper.GetUserPermissionKeys(conn, userId));
                // A user left with no roles shows an empty roles string, not null.
                Assert.Equal("", DbHelper.GetUsers(conn).Single(u => u.Id == userId).Roles);
            }
        }

        [Fact]
        public void InsertStockAdjust_MovesStockInTheItemsStore_AndAnUnknownSkuSavesNothing()
        {
            using (var db = new TestDatabase())
            using (var conn = db.Open())
            {
                DbHelper.InsertStore(conn, new StoreItem { Code = "S01", Name = "Main", Active = 1 });
                DbHelper.InsertStore(conn, new StoreItem { Code = "S02", Name = "Branch", Active = 1 });
                // The adjustment looks the SKU up in the default store (S01), as the GRV does.
                long storeId = DbHelper.GetStores(conn).Single(s => s.Code == "S01").Id;
                // The item is inserted with raw SQL, straight into S01.
                Execute(conn, "INSERT INTO stock_items (store_id, sku, name, track_stock) VALUES (@s, 'A100', 'Flour', 1);", storeId);
                long itemId = DbHelper.GetStockItemsByStore(conn, storeId).Single().Id;

                // −2 then +5 on the same SKU leaves 3 on hand, as two separate adjustment
                // movements.
                DbHelper.InsertStockAdjust(conn, "damaged", new List<AdjustItem>
                {
                    new AdjustItem { Sku = "A100", Qty = -2m },
                    new AdjustItem { Sku = "A100", Qty = 5m }
                });
                // The whole batch fails on the unknown SKU, and the +1 for A100 in it is not kept
                // either: on hand stays 3 and the movement count stays 2.
                Assert.Throws<Exception>(() => DbHelper.InsertStockAdjust(conn, "count", new List<AdjustItem>
                {
                    new AdjustItem { Sku = "A100", Qty = 1m },
                    new AdjustItem { Sku = "NOPE", Qty = 1m }
                }));

                Assert.Equal(3m, DbHelper.GetStockOnHand(conn, itemId));
                Assert.Equal(2, DbHelper.GetStockMovements(conn, storeId, null, null).Count(m => m.Reason == "adjustment"));
                // The reason given to the adjustment is written into the audit details.
                using (var cmd = new MySqlCommand("SELECT details FROM audit_log WHERE action='STOCK_ADJUST';", conn))
                    Assert.Contains("REASON=damaged", Convert.ToString(cmd.ExecuteScalar()));
            }
        }

        [Fact]
        public void InsertGrv_BooksGoodsOntoStockBelowZero_AndStillRefusesAReturnBelowZero()
        {
            using (var db = new TestDatabase())
            using (var conn = db.Open())
            {
                DbHelper.InsertStore(conn, new StoreItem { Code = "S01", Name = "Main", Active = 1 });
                long storeId = DbHelper.GetStores(conn).Single().Id;
                Execute(conn, "INSERT INTO stock_items (store_id, sku, name, track_stock) VALUES (@s, 'A100', 'Flour', 1);", storeId);
                long itemId = DbHelper.GetStockItemsByStore(conn, storeId).Single().Id;
                // An adjustment may take stock below zero, here to −10.
                DbHelper.InsertStockAdjust(conn, "sold short", new List<AdjustItem> { new AdjustItem { Sku = "A100", Qty = -10m } });

                // Record.Exception returns null when nothing is thrown, and then the message
                // assert fails against null.
                var refused = Record.Exception(() => DbHelper.InsertGrv(conn, null, "Acme Mills", "CN-1", "", 0.15m, true, false, new List<GrvItem> { new GrvItem { Sku = "A100", Qty = -1m } }));
                Assert.Equal("Insufficient stock for SKU: A100", refused?.Message);
                // A positive receipt is still booked while stock is negative: −10 + 4 = −6.
                DbHelper.InsertGrv(conn, null, "Acme Mills", "INV-1", "", 0.15m, true, false, new List<GrvItem> { new GrvItem { Sku = "A100", Qty = 4m } });

                Assert.Equal(-6m, DbHelper.GetStockOnHand(conn, itemId));
            }
        }

        private static void Execute(MySqlConnection conn, string sql, long storeId)
        {
            using (var cmd = new MySqlCommand(sql, conn))
            {
                // Statements that never use @s ignore the bound value.
                cmd.Parameters.AddWithValue("@s", storeId);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
