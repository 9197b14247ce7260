/*
 * Builds the schema on an empty database the way the Back Office does: the code-made tables first,
 * then the SQL migration files copied beside the test binaries. Checks that a second pass applies
 * nothing, that the till's verifier rejects the tables alone, and that stock on hand follows
 * movements separately for each store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using NORRELIX.Pos;
using NORRELIX.Shared;
using Xunit;

namespace NORRELIX.BackOffice.Tests
{
    /// <summary>
    /// The schema the Back Office makes on start (BackOfficeSchema.EnsureAll, then the SQL
    /// migrations from sql/migrations beside the exe), as the till and the online ordering screens
    /// find it.
    /// </summary>
    public class SchemaMigrationTests
    {
        /// <summary>
        /// The migrations folder under the test run's base directory.
        /// </summary>
        private static string BesideExe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql", "migrations");

        [Fact]
        public void Schema_MadeFromEmpty_ThenAgainOverItself()
        {
            // The build copies the migrations beside the exe, where DbHelper looks for them.
            var files = Directory.GetFiles(BesideExe, "*.sql").Select(Path.GetFileName).ToList();
            Assert.Contains("016_public_ordering_integration.sql", files);
            // At least these two files must have been copied; otherwise the counts below would
            // pass on a missing set.
            Assert.Contains(files, f => f.StartsWith("020_", StringComparison.Ordinal));

            using (var db = new TestDatabase())
            using (var conn = db.OpenEmpty())
            {
                BackOfficeSchema.EnsureAll(conn);
                Assert.False(DbHelper.HasOnlineOrderingSchema(conn));
                // On fresh tables every file is pending, so the applied count equals the number of
                // files.
                Assert.Equal(files.Count, SchemaMigrationRunner.ApplyPending(conn, BesideExe, "legacy-bootstrap"));
                Assert.True(DbHelper.HasOnlineOrderingSchema(conn));

                BackOfficeSchema.EnsureAll(conn);
                // Running both steps again changes nothing and applies no migration.
                Assert.Equal(0, SchemaMigrationRunner.ApplyPending(conn, BesideExe, "legacy-bootstrap"));

                // A migration recorded without a checksum counts as applied and is not run again.
                using (var cmd = new MySqlCommand("UPDATE schema_migrations SET checksum_sha256 = NULL WHERE migration_id = '016_public_ordering_integration.sql';", conn))
                    Assert.Equal(1, cmd.ExecuteNonQuery());
                Assert.Equal(0, SchemaMigrationRunner.ApplyPending(conn, BesideExe, "legacy-bootstrap"));
            }
        }

        [Fact]
        public void TillSchemaVerifier_RefusesTheTablesAlone_AndPassesOnceMigrated()
        {
            using (var db = new TestDatabase())
            using (var conn = db.OpenEmpty())
            {
                BackOfficeSchema.EnsureAll(conn);
                string error;
                // The code-made tables lack sales.simple_order_no, which the migrations add.
                Assert.False(PosSchemaVerifier.TryValidate(conn, out error));
                Assert.Contains("sales.simple_order_no", error);

                SchemaMigrationRunner.ApplyPending(conn, BesideExe, "legacy-bootstrap");
                // The verifier's error text is passed as the assert message, so a failure shows
                // what is missing.
                Assert.True(PosSchemaVerifier.TryValidate(conn, out error), error);
            }
        }

        [Fact]
        public void StockOnHand_FollowsMovements_PerStore()
        {
            using (var db = new TestDatabase())
            using (var conn = db.Open())
            {
                DbHelper.InsertStore(conn, new StoreItem { Code = "S01", Name = "Main", Active = 1 });
                DbHelper.InsertStore(conn, new StoreItem { Code = "S02", Name = "Branch", Active = 1 });
                var stores = DbHelper.GetStoresAll(conn);
                long main = stores.Single(s => s.Code == "S01").Id, branch = stores.Single(s => s.Code == "S02").Id;
                // The item is created in S01 and starts with nothing on hand.
                DbHelper.InsertStockItem(conn, "A100", "Flour", 10m, "each", true, true);
                long itemId = DbHelper.GetStockItemsByStore(conn, main).Single().Id;
                Assert.Equal(0m, DbHelper.GetStockOnHand(conn, itemId));

                // 10 then −2.5 gives 7.5.
                DbHelper.InsertStockAdjust(conn, "count", new List<AdjustItem>
                {
                    new AdjustItem { Sku = "A100", Qty = 10m },
                    new AdjustItem { Sku = "A100", Qty = -2.5m }
                });
                Assert.Equal(7.5m, DbHelper.GetStockOnHand(conn, itemId));

                // 7.5 − 3 leaves 4.5 in S01, and the branch gets its own row holding 3.
                DbHelper.TransferStock(conn, main, branch, new List<TransferItem> { new TransferItem { Sku = "A100", Qty = 3m } });
                Assert.Equal(4.5m, DbHelper.GetStockOnHand(conn, itemId));
                Assert.Equal(3m, DbHelper.GetStockItemsByStore(conn, branch).Single().OnHand);
                // The transfer checks the source's on-hand total before moving anything.
                Assert.ThrowsAny<Exception>(() => DbHelper.TransferStock(conn, main, branch,
                    new List<TransferItem> { new TransferItem { Sku = "A100", Qty = 5m } }));
                // After the refused move of 5 against 4.5, S01 still holds 4.5.
                Assert.Equal(4.5m, DbHelper.GetStockItemsByStore(conn, main).Single().OnHand);
            }
        }
    }
}
