/*
 * Reads and writes the back-office tables for PLU groups, promotions, tax rates and batch price
 * changes. Every method takes an already open MySqlConnection that the caller owns. Group and
 * promotion lists and inserts are scoped to the store id returned by GetDefaultStoreId, while the
 * tax rate queries have no store column and so are shared by all stores. Batch pricing follows one
 * path: GetPricingBatchRows loads the candidate items, TryComputeNewPrice decides each new price,
 * PreviewPricingBatch only counts the results, and ApplyPricingBatch writes them inside one
 * transaction. Null database values are mapped to fixed fallbacks on read, and unset optional
 * fields are sent as DBNull on write.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;

namespace NORRELIX.BackOffice
{
    internal static partial class DbHelper
    {
        // -----------------------------
        // PLU GROUPS
        // -----------------------------

        public static List<LookupItem> GetPluGroups(MySqlConnection conn)
        {
            var list = new List<LookupItem>();

            // Only groups of the store id returned by GetDefaultStoreId are listed, and only
            // active ones, so inactive groups never appear in this lookup; GetPluGroupsAll returns
            // them too.
            var storeId = GetDefaultStoreId(conn, null);
            const string sql = "SELECT id, name FROM plu_groups WHERE store_id=@sid AND active=1 ORDER BY name";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // A null name becomes an empty string, so Name is never null on the
                        // returned items.
                        list.Add(new LookupItem
                        {
                            Id = rdr.GetInt64(0),
                            Name = rdr.IsDBNull(1) ? "" : rdr.GetString(1)
                        });
                    }
                }
            }

            return list;
        }

        public static List<PluGroupItem> GetPluGroupsAll(MySqlConnection conn)
        {
            // Passing null makes the overload below fall back to GetDefaultStoreId.
            return GetPluGroupsAll(conn, null);
        }

        public static List<PluGroupItem> GetPluGroupsAll(MySqlConnection conn, long? storeId)
        {
            var list = new List<PluGroupItem>();

            // A null, zero or negative storeId falls back to GetDefaultStoreId, so storeId 0 and
            // storeId null return the same list.
            var sid = (storeId.HasValue && storeId.Value > 0) ? storeId.Value : GetDefaultStoreId(conn, null);
            // Unlike GetPluGroups there is no active filter, so inactive groups are included and
            // the Active field tells them apart.
            const string sql = "SELECT id, name, active FROM plu_groups WHERE store_id=@sid ORDER BY name";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@sid", sid);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // A null active column reads as 1, so a group with no flag shows as
                        // active.
                        list.Add(new PluGroupItem
                        {
                            Id = rdr.GetInt64(0),
                            Name = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                            Active = rdr.IsDBNull(2) ? 1 : rdr.GetInt32(2)
                        });
                    }
                }
            }

            return list;
        }


        // -----------------------------
        // PROMOTIONS
        // -----------------------------

        public static List<PromotionItem> GetPromotions(MySqlConnection conn)
        {
            var list = new List<PromotionItem>();

            var storeId = GetDefaultStoreId(conn, null);
            // Active promotions sort first, then by name. The LEFT JOINs keep promotions that have
            // no group or no PLU, or whose linked row is gone, and their GroupName, PluCode and
            // PluName then come back empty.
            const string sql = @"
SELECT p.id, p.name, p.promo_type, p.scope, p.value, p.group_id, p.plu_id,
       p.trigger_qty, p.reward_qty,
       p.days_mask, p.start_date, p.end_date, p.start_time, p.end_time, p.active,
       g.name AS group_name, i.plu_code, i.name AS plu_name
FROM promotions p
LEFT JOIN plu_groups g ON g.id = p.group_id
LEFT JOIN plu_items i ON i.id = p.plu_id
WHERE p.store_id=@sid
ORDER BY p.active DESC, p.name;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // Nulls fall back to promo type "percent", scope "all", value 0, days mask
                        // 127 and active 1. The ids, quantities, dates and times stay null, so the
                        // caller can tell an unset field from a set one.
                        list.Add(new PromotionItem
                        {
                            Id = rdr.GetInt64(0),
                            Name = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                            PromoType = rdr.IsDBNull(2) ? "percent" : rdr.GetString(2),
                            Scope = rdr.IsDBNull(3) ? "all" : rdr.GetString(3),
                            Value = rdr.IsDBNull(4) ? 0m : rdr.GetDecimal(4),
                            GroupId = rdr.IsDBNull(5) ? (long?)null : rdr.GetInt64(5),
                            PluId = rdr.IsDBNull(6) ? (long?)null : rdr.GetInt64(6),
                            TriggerQty = rdr.IsDBNull(7) ? (decimal?)null : rdr.GetDecimal(7),
                            RewardQty = rdr.IsDBNull(8) ? (decimal?)null : rdr.GetDecimal(8),
                            DaysMask = rdr.IsDBNull(9) ? 127 : rdr.GetInt32(9),
                            StartDate = rdr.IsDBNull(10) ? (DateTime?)null : rdr.GetDateTime(10),
                            EndDate = rdr.IsDBNull(11) ? (DateTime?)null : rdr.GetDateTime(11),
                            StartTime = rdr.IsDBNull(12) ? (TimeSpan?)null : rdr.GetTimeSpan(12),
                            EndTime = rdr.IsDBNull(13) ? (TimeSpan?)null : rdr.GetTimeSpan(13),
                            Active = rdr.IsDBNull(14) ? 1 : rdr.GetInt32(14),
                            GroupName = rdr.IsDBNull(15) ? "" : rdr.GetString(15),
                            PluCode = rdr.IsDBNull(16) ? "" : rdr.GetString(16),
                            PluName = rdr.IsDBNull(17) ? "" : rdr.GetString(17)
                        });
                    }
                }
            }

            return list;
        }

        public static PromotionItem GetPromotionById(MySqlConnection conn, long id)
        {
            // Matches on id alone with no store filter and joins neither groups nor items, so
            // GroupName, PluCode and PluName are left unset on the returned item.
            const string sql = @"
SELECT p.id, p.name, p.promo_type, p.scope, p.value, p.group_id, p.plu_id,
       p.trigger_qty, p.reward_qty,
       p.days_mask, p.start_date, p.end_date, p.start_time, p.end_time, p.active
FROM promotions p
WHERE p.id=@id
LIMIT 1;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                using (var rdr = cmd.ExecuteReader())
                {
                    // Returns null when no promotion has this id.
                    if (!rdr.Read()) return null;

                    // Uses the same null fallbacks as GetPromotions, so an item read here and one
                    // read there agree on every shared field.
                    return new PromotionItem
                    {
                        Id = rdr.GetInt64(0),
                        Name = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                        PromoType = rdr.IsDBNull(2) ? "percent" : rdr.GetString(2),
                        Scope = rdr.IsDBNull(3) ? "all" : rdr.GetString(3),
                        Value = rdr.IsDBNull(4) ? 0m : rdr.GetDecimal(4),
                        GroupId = rdr.IsDBNull(5) ? (long?)null : rdr.GetInt64(5),
                        PluId = rdr.IsDBNull(6) ? (long?)null : rdr.GetInt64(6),
                        TriggerQty = rdr.IsDBNull(7) ? (decimal?)null : rdr.GetDecimal(7),
                        RewardQty = rdr.IsDBNull(8) ? (decimal?)null : rdr.GetDecimal(8),
                        DaysMask = rdr.IsDBNull(9) ? 127 : rdr.GetInt32(9),
                        StartDate = rdr.IsDBNull(10) ? (DateTime?)null : rdr.GetDateTime(10),
                        EndDate = rdr.IsDBNull(11) ? (DateTime?)null : rdr.GetDateTime(11),
                        StartTime = rdr.IsDBNull(12) ? (TimeSpan?)null : rdr.GetTimeSpan(12),
                        EndTime = rdr.IsDBNull(13) ? (TimeSpan?)null : rdr.GetTimeSpan(13),
                        Active = rdr.IsDBNull(14) ? 1 : rdr.GetInt32(14)
                    };
                }
            }
        }

        public static void InsertPromotion(MySqlConnection conn, PromotionItem item)
        {
            // The new promotion is always stored under the GetDefaultStoreId store, whatever store
            // the caller has in mind.
            var storeId = GetDefaultStoreId(conn, null);
            const string sql = @"
INSERT INTO promotions (store_id, name, promo_type, scope, value, group_id, plu_id, trigger_qty, reward_qty, days_mask, start_date, end_date, start_time, end_time, active)
VALUES (@sid, @name, @type, @scope, @value, @gid, @pid, @trigger_qty, @reward_qty, @days, @sd, @ed, @st, @et, @active);";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@name", item.Name);
                cmd.Parameters.AddWithValue("@type", item.PromoType);
                cmd.Parameters.AddWithValue("@scope", item.Scope);
                cmd.Parameters.AddWithValue("@value", item.Value);
                // Each nullable field is written as DBNull when unset, so a null GroupId or PluId
                // stores NULL and reads back as null through GetPromotions.
                cmd.Parameters.AddWithValue("@gid", (object)item.GroupId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@pid", (object)item.PluId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@trigger_qty", (object)item.TriggerQty ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@reward_qty", (object)item.RewardQty ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@days", item.DaysMask);
                cmd.Parameters.AddWithValue("@sd", (object)item.StartDate ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ed", (object)item.EndDate ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@st", (object)item.StartTime ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@et", (object)item.EndTime ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@active", item.Active);

                cmd.ExecuteNonQuery();
            }
        }

        public static void UpdatePromotion(MySqlConnection conn, PromotionItem item)
        {
            // Matches on id only and leaves store_id untouched, so a promotion keeps the store it
            // was inserted under. The affected row count is not checked, so an unknown id updates
            // nothing and raises no error.
            const string sql = @"
UPDATE promotions
SET name=@name,
    promo_type=@type,
    scope=@scope,
    value=@value,
    group_id=@gid,
    plu_id=@pid,
    trigger_qty=@trigger_qty,
    reward_qty=@reward_qty,
    days_mask=@days,
    start_date=@sd,
    end_date=@ed,
    start_time=@st,
    end_time=@et,
    active=@active
WHERE id=@id;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                // Every column is overwritten, so the caller must pass a fully loaded item, for
                // example one from GetPromotionById; an unset StartDate here clears the stored
                // date.
                cmd.Parameters.AddWithValue("@id", item.Id);
                cmd.Parameters.AddWithValue("@name", item.Name);
                cmd.Parameters.AddWithValue("@type", item.PromoType);
                cmd.Parameters.AddWithValue("@scope", item.Scope);
                cmd.Parameters.AddWithValue("@value", item.Value);
                cmd.Parameters.AddWithValue("@gid", (object)item.GroupId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@pid", (object)item.PluId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@trigger_qty", (object)item.TriggerQty ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@reward_qty", (object)item.RewardQty ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@days", item.DaysMask);
                cmd.Parameters.AddWithValue("@sd", (object)item.StartDate ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ed", (object)item.EndDate ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@st", (object)item.StartTime ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@et", (object)item.EndTime ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@active", item.Active);

                cmd.ExecuteNonQuery();
            }
        }

        public static void SetPromotionActive(MySqlConnection conn, long id, bool active)
        {
            const string sql = "UPDATE promotions SET active=@active WHERE id=@id;";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                // The bool is stored as 1 or 0, matching the int Active values the read methods
                // return.
                cmd.Parameters.AddWithValue("@active", active ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }


        // -----------------------------
        // PRICING BATCH ENGINE
        // -----------------------------

        private static List<PricingBatchRow> GetPricingBatchRows(MySqlConnection conn, long? storeId, long? groupId, string search, int level)
        {
            var list = new List<PricingBatchRow>();

            // Each filter is a fixed SQL fragment added only when its value is usable, and the
            // values themselves go in as parameters. A null or non-positive storeId or groupId
            // drops that filter, so here, unlike the group and promotion methods, no store id
            // means items from every store.
            var storeFilter = (storeId.HasValue && storeId.Value > 0) ? " AND p.store_id=@sid " : string.Empty;
            var groupFilter = (groupId.HasValue && groupId.Value > 0) ? " AND p.group_id=@gid " : string.Empty;
            // Blank search text adds no filter. Otherwise the trimmed text is wrapped in % and
            // matched against code or name, so "cola" finds "Diet Cola 500".
            var searchFilter = string.IsNullOrWhiteSpace(search) ? string.Empty : " AND (p.plu_code LIKE @q OR p.name LIKE @q) ";

            // The plu_prices join is limited to the requested level, and an item with no price at
            // that level still appears with a null level price. Cost comes from the linked stock
            // item and is 0 when there is none.
            const string sql = @"
SELECT p.id,
       p.selling_price,
       pp.price,
       COALESCE(s.cost_price, 0) AS cost_price
FROM plu_items p
LEFT JOIN plu_prices pp ON pp.plu_id = p.id AND pp.price_level = @level
LEFT JOIN stock_items s ON s.id = p.stock_item_id
WHERE p.active=1";

            using (var cmd = new MySqlCommand(sql + storeFilter + groupFilter + searchFilter + @"
ORDER BY p.plu_code;", conn))
            {
                // @level is always bound, also for level 1, where the joined level price is read
                // but TryComputeNewPrice uses selling_price instead.
                cmd.Parameters.AddWithValue("@level", level);
                if (storeFilter.Length > 0) cmd.Parameters.AddWithValue("@sid", storeId.Value);
                if (groupFilter.Length > 0) cmd.Parameters.AddWithValue("@gid", groupId.Value);
                if (searchFilter.Length > 0) cmd.Parameters.AddWithValue("@q", "%" + search.Trim() + "%");

                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // Missing prices and costs read as 0, which is what the skipZeroPrice and
                        // skipZeroCost checks in TryComputeNewPrice test for.
                        list.Add(new PricingBatchRow
                        {
                            PluId = rdr.GetInt64(0),
                            Price1 = rdr.IsDBNull(1) ? 0m : rdr.GetDecimal(1),
                            PriceLevel = rdr.IsDBNull(2) ? 0m : rdr.GetDecimal(2),
                            Cost = rdr.IsDBNull(3) ? 0m : rdr.GetDecimal(3)
                        });
                    }
                }
            }

            return list;
        }

        public static int PreviewPricingBatch(
            MySqlConnection conn,
            long? storeId,
            long? groupId,
            string search,
            int level,
            PricingMode mode,
            decimal value,
            decimal rounding,
            bool skipZeroPrice,
            bool skipZeroCost)
        {
            // Runs the same query and calculation as ApplyPricingBatch without writing, so for
            // unchanged data the count equals what Apply returns. Every item that passes the skip
            // rules is counted, including items whose price would come out the same.
            var rows = GetPricingBatchRows(conn, storeId, groupId, search, level);
            int count = 0;
            foreach (var r in rows)
            {
                decimal newPrice;
                if (TryComputeNewPrice(r, level, mode, value, rounding, skipZeroPrice, skipZeroCost, out newPrice))
                    count++;
            }
            return count;
        }

        public static int ApplyPricingBatch(
            MySqlConnection conn,
            long? storeId,
            long? groupId,
            string search,
            int level,
            PricingMode mode,
            decimal value,
            decimal rounding,
            bool skipZeroPrice,
            bool skipZeroCost)
        {
            // All rows are loaded into a list and the reader is closed before any update runs,
            // because MySQL Connector/NET allows only one open reader per connection and the loop
            // issues more commands on this connection.
            var rows = GetPricingBatchRows(conn, storeId, groupId, search, level);
            int updated = 0;

            // Every command below is bound to tx. If any statement throws, Commit is never reached
            // and disposing the transaction rolls back all updates made so far, so a batch is
            // applied in full or not at all.
            using (var tx = conn.BeginTransaction())
            {
                foreach (var r in rows)
                {
                    decimal newPrice;
                    if (!TryComputeNewPrice(r, level, mode, value, rounding, skipZeroPrice, skipZeroCost, out newPrice))
                        continue;

                    // For level 1 the new price replaces selling_price; any other level goes to
                    // plu_prices.
                    if (level == 1)
                    {
                        // Primary price stored on the PLU itself.
                        using (var cmd = new MySqlCommand("UPDATE plu_items SET selling_price=@price WHERE id=@id;", conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@price", newPrice);
                            cmd.Parameters.AddWithValue("@id", r.PluId);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // Delete then insert to update price level.
                        using (var cmd = new MySqlCommand("DELETE FROM plu_prices WHERE plu_id=@id AND price_level=@lvl;", conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@id", r.PluId);
                            cmd.Parameters.AddWithValue("@lvl", level);
                            cmd.ExecuteNonQuery();
                        }

                        // The insert runs whether or not a row was deleted, so an item with no
                        // price at this level gains one. For example, with skipZeroPrice off, a 10
                        // percent increase on a missing level price computes 0 × 1.10 and inserts
                        // a row with price 0.
                        using (var cmd = new MySqlCommand("INSERT INTO plu_prices (plu_id, price_level, price) VALUES (@id, @lvl, @price);", conn, tx))
                        {
                            cmd.Parameters.AddWithValue("@id", r.PluId);
                            cmd.Parameters.AddWithValue("@lvl", level);
                            cmd.Parameters.AddWithValue("@price", newPrice);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // Counts items written, not database rows affected, so an id that no longer
                    // matches in the level-1 update still counts.
                    updated++;
                }

                tx.Commit();
            }

            return updated;
        }

        private static bool TryComputeNewPrice(PricingBatchRow row, int level, PricingMode mode, decimal value, decimal rounding, bool skipZeroPrice, bool skipZeroCost, out decimal newPrice)
        {
            newPrice = 0m;

            // Level 1 works from selling_price and any other level from the plu_prices price,
            // which is 0 when the item has no row at that level.
            var currentPrice = (level == 1) ? row.Price1 : row.PriceLevel;

            // In markup mode the current price is ignored and only skipZeroCost applies, while the
            // percent modes check only skipZeroPrice. value is a percentage: cost 10.00 with value
            // 30 gives 10.00 × 1.30 = 13.00.
            if (mode == PricingMode.CostMarkup)
            {
                if (skipZeroCost && row.Cost <= 0) return false;
                newPrice = row.Cost * (1m + (value / 100m));
            }
            else
            {
                if (skipZeroPrice && currentPrice <= 0) return false;
                // Any mode other than DecreasePercent is treated as an increase here. Example:
                // price 12.99 with DecreasePercent and value 20 gives 12.99 × 0.80 = 10.392.
                var factor = (mode == PricingMode.DecreasePercent) ? (1m - (value / 100m)) : (1m + (value / 100m));
                newPrice = currentPrice * factor;
            }

            // A decrease above 100 percent, or a negative value, can give a negative price, which
            // is clamped to 0. For example, a 150 percent decrease on 8.00 gives -4.00 and becomes
            // 0.
            if (newPrice < 0) newPrice = 0;

            // Rounding (always applied if rounding > 0)
            if (rounding > 0)
            {
                // Rounds to the nearest multiple of rounding, with halves going up. 10.392 with
                // rounding 0.05 is 207.84 steps, which rounds to 208, giving 10.40. 10.375 is
                // exactly 207.5 steps and also becomes 10.40. A rounding of 0 or less keeps every
                // decimal the multiplication produced.
                newPrice = Math.Round(newPrice / rounding, 0, MidpointRounding.AwayFromZero) * rounding;
            }

            // Returns true for every item that passed the skip checks, even when the new price
            // equals the current one.
            return true;
        }


        // -----------------------------
        // IMPORT HELPERS
        // -----------------------------

        public static void InsertPluGroup(MySqlConnection conn, string name, bool active)
        {
            // Like InsertPromotion, the new group always goes under the GetDefaultStoreId store.
            var storeId = GetDefaultStoreId(conn, null);
            const string sql = @"INSERT INTO plu_groups (store_id, name, active)
VALUES (@sid, @name, @active);";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@active", active ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        public static void UpdatePluGroup(MySqlConnection conn, long id, string name, bool active)
        {
            // Matches on id alone, so the group keeps its store. An unknown id changes nothing and
            // raises no error.
            const string sql = "UPDATE plu_groups SET name=@name, active=@active WHERE id=@id;";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@active", active ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        public static List<TaxRateItem> GetTaxRates(MySqlConnection conn)
        {
            var list = new List<TaxRateItem>();

            // These tax queries have no store column, so every store gets the same list. Only
            // active rates are read, and Active is not set on these items.
            const string sql = "SELECT id, name, rate FROM tax_rates WHERE active=1 ORDER BY name";
            using (var cmd = new MySqlCommand(sql, conn))
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    list.Add(new TaxRateItem
                    {
                        Id = rdr.GetInt64(0),
                        Name = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                        Rate = rdr.IsDBNull(2) ? 0m : rdr.GetDecimal(2)
                    });
                }
            }

            return list;
        }

        public static List<TaxRateItem> GetTaxRatesAll(MySqlConnection conn)
        {
            var list = new List<TaxRateItem>();

            // Includes inactive rates, and a null active column reads as 1.
            const string sql = "SELECT id, name, rate, active FROM tax_rates ORDER BY name";
            using (var cmd = new MySqlCommand(sql, conn))
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    list.Add(new TaxRateItem
                    {
                        Id = rdr.GetInt64(0),
                        Name = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                        Rate = rdr.IsDBNull(2) ? 0m : rdr.GetDecimal(2),
                        Active = rdr.IsDBNull(3) ? 1 : rdr.GetInt32(3)
                    });
                }
            }

            return list;
        }

        public static void InsertTaxRate(MySqlConnection conn, string name, decimal rate, bool active)
        {
            // No duplicate-name check is made here; SeedDefaultTaxRates checks through
            // TaxRateExists before calling this.
            const string sql = @"INSERT INTO tax_rates (name, rate, active)
VALUES (@name, @rate, @active);";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@rate", rate);
                cmd.Parameters.AddWithValue("@active", active ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        public static void UpdateTaxRate(MySqlConnection conn, long id, string name, decimal rate, bool active)
        {
            const string sql = "UPDATE tax_rates SET name=@name, rate=@rate, active=@active WHERE id=@id;";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@rate", rate);
                cmd.Parameters.AddWithValue("@active", active ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        public static int SeedDefaultTaxRates(MySqlConnection conn)
        {
            // The seed rates are written exactly as listed, in whatever unit the rate column
            // holds.
            var defaults = new List<TaxRateSeedEntry>
            {
                new TaxRateSeedEntry { Name = "VAT", Rate = 0.15m },
                new TaxRateSeedEntry { Name = "Zero-rated", Rate = 0.00m }
            };

            return SeedDefaultTaxRates(conn, defaults);
        }

        public static int SeedDefaultTaxRates(MySqlConnection conn, List<TaxRateSeedEntry> entries)
        {
            // A null or empty list inserts nothing and returns 0.
            if (entries == null || entries.Count == 0)
                return 0;

            int inserted = 0;

            // Each entry runs its own statements outside any transaction, so if one insert fails,
            // the rates inserted before it stay.
            foreach (var e in entries)
            {
                if (e == null)
                    continue;

                // Names are trimmed before the existence check and the insert, so " VAT " is
                // checked and stored as "VAT". Null entries and blank names are skipped.
                var name = (e.Name ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                // An entry whose trimmed name TaxRateExists reports is skipped, so running the
                // seed again adds nothing that TaxRateExists already finds.
                if (TaxRateExists(conn, name))
                    continue;

                // Seeded rates are always active, and a negative rate is stored as 0. The return
                // value counts only rows inserted in this call: 1 when "VAT" is already found and
                // only "Zero-rated" is new.
                InsertTaxRate(conn, name, e.Rate < 0m ? 0m : e.Rate, true);
                inserted++;
            }

            return inserted;
        }
    }
}
