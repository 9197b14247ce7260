/*
 * Reads and writes stock items, stock balances, stock movements and stores in MySQL. Each method
 * takes a connection that the caller has already opened, runs one parameterised command, and
 * disposes the command and its reader before returning. Readers turn NULL columns into fixed
 * fallbacks: an empty string, 0, the unit "each", or active = 1. The code lookup calls the
 * store-scoped SKU lookup first and only then queries PLU codes. Because that first reader is
 * already disposed, the second query can run on the same connection. Writers clamp or normalise
 * some values, such as minimum stock and the purchase VAT rate, before sending them.
 */
using System.Collections.Generic;
using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal static partial class DbHelper
    {
        /// <summary>
        /// Finds a stock item by SKU with no store filter, so a SKU held by several stores yields
        /// whichever single row LIMIT 1 returns. min_stock is not selected, so MinStock keeps its
        /// default on the returned item.
        /// </summary>
        public static bool TryGetStockBySku(MySqlConnection conn, string sku, out StockItem item)
        {
            // An out parameter must be assigned on every path, so the item starts as null and
            // stays null when the method returns false.
            item = null;

            using (var cmd = new MySqlCommand(
                "SELECT id, sku, name, cost_price, unit, track_stock, active " +
                "FROM stock_items WHERE sku=@sku LIMIT 1", conn))
            {
                cmd.Parameters.AddWithValue("@sku", sku);

                using (var rdr = cmd.ExecuteReader())
                {
                    // No matching row means false with item still null; a caller must check the
                    // return value before using item.
                    if (!rdr.Read())
                        return false;

                    // NULL columns fall back as follows: text becomes "", cost becomes 0, unit
                    // becomes "each", track_stock becomes 0 and active becomes 1. Only id is read
                    // without a NULL check.
                    item = new StockItem
                    {
                        Id = rdr.GetInt64(0),
                        Sku = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                        Name = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                        CostPrice = rdr.IsDBNull(3) ? 0m : rdr.GetDecimal(3),
                        Unit = rdr.IsDBNull(4) ? "each" : rdr.GetString(4),
                        TrackStock = rdr.IsDBNull(5) ? 0 : rdr.GetInt32(5),
                        Active = rdr.IsDBNull(6) ? 1 : rdr.GetInt32(6)
                    };
                    return true;
                }
            }
        }

        /// <summary>
        /// This is the same lookup restricted to one store_id, and it also reads min_stock.
        /// TryResolveStockByCode uses it as its first step.
        /// </summary>
        public static bool TryGetStockBySkuAndStore(MySqlConnection conn, long storeId, string sku, out StockItem item)
        {
            item = null;

            using (var cmd = new MySqlCommand(
                @"SELECT id, sku, name, cost_price, unit, track_stock, active, min_stock
FROM stock_items WHERE store_id=@sid AND sku=@sku LIMIT 1", conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@sku", sku);

                using (var rdr = cmd.ExecuteReader())
                {
                    if (!rdr.Read())
                        return false;

                    item = new StockItem
                    {
                        Id = rdr.GetInt64(0),
                        Sku = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                        Name = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                        CostPrice = rdr.IsDBNull(3) ? 0m : rdr.GetDecimal(3),
                        Unit = rdr.IsDBNull(4) ? "each" : rdr.GetString(4),
                        TrackStock = rdr.IsDBNull(5) ? 0 : rdr.GetInt32(5),
                        Active = rdr.IsDBNull(6) ? 1 : rdr.GetInt32(6),
                        MinStock = rdr.IsDBNull(7) ? 0m : rdr.GetDecimal(7),
                    };
                    return true;
                }
            }
        }

        /// <summary>
        /// Resolves a scanned code to a stock item.
        /// Checks stock_items first, then falls back to plu_items (for items scanned by PLU barcode).
        /// Returns true with the resolved StockItem, or false if no linked stock item was found.
        /// </summary>
        public static bool TryResolveStockByCode(MySqlConnection conn, long storeId, string code, out StockItem item, out string displayName)
        {
            // Both outs are cleared first, so a false return leaves item null. displayName is
            // empty unless the PLU step finds a row.
            item = null;
            displayName = "";

            // 1) Check stock_items by SKU directly
            StockItem found;
            // Trying the SKU first means that when a code is both a SKU and a PLU code in this
            // store, the stock_items row wins and the PLU table is never queried.
            if (TryGetStockBySkuAndStore(conn, storeId, code, out found))
            {
                item = found;
                displayName = found.Name ?? "";
                return true;
            }

            // 2) Check plu_items by PLU code barcode
            using (var cmd = new MySqlCommand(
                @"
SELECT p.name, p.stock_item_id,
       s.sku, s.name, s.cost_price, s.unit, s.track_stock, s.active, s.min_stock
FROM plu_items p
LEFT JOIN stock_items s ON s.id = p.stock_item_id
WHERE p.store_id=@sid AND p.plu_code=@code
LIMIT 1;", conn))
            {
                // The PLU row is filtered by store, but the joined stock_items row is matched only
                // by id. The LEFT JOIN keeps the PLU row even when no stock row is found.
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@code", code);

                using (var rdr = cmd.ExecuteReader())
                {
                    if (!rdr.Read())
                        return false;

                    // displayName is set before the link check, so an unlinked PLU still returns
                    // its name together with false. Callers can show the name even though there is
                    // no item.
                    displayName = rdr.IsDBNull(0) ? "" : rdr.GetString(0);

                    // If plu_items has no linked stock_items record, only the PLU name is returned
                    if (rdr.IsDBNull(1))
                        return false;

                    // Id comes from the PLU's stock_item_id column, not from s.id. If that id has
                    // no stock_items row, the joined columns are NULL. The result is Sku "", Name
                    // equal to the PLU name, and track_stock read as 1, not the 0 used by the
                    // other readers.
                    item = new StockItem
                    {
                        Id = rdr.GetInt64(1),
                        Sku = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                        Name = rdr.IsDBNull(3) ? displayName : rdr.GetString(3),
                        CostPrice = rdr.IsDBNull(4) ? 0m : rdr.GetDecimal(4),
                        Unit = rdr.IsDBNull(5) ? "each" : rdr.GetString(5),
                        TrackStock = rdr.IsDBNull(6) ? 1 : rdr.GetInt32(6),
                        Active = rdr.IsDBNull(7) ? 1 : rdr.GetInt32(7),
                        MinStock = rdr.IsDBNull(8) ? 0m : rdr.GetDecimal(8),
                    };
                    return true;
                }
            }
        }

        /// <summary>
        /// Lists every stock item in all stores, ordered by SKU. It reads on-hand quantities from
        /// stock_balances, and COALESCE gives 0 to an item that has no balance row.
        /// </summary>
        public static List<StockItem> GetStockItems(MySqlConnection conn)
        {
            var list = new List<StockItem>();

            using (var cmd = new MySqlCommand(@"
SELECT s.id, s.sku, s.name, s.cost_price, s.unit, s.track_stock, s.active, s.min_stock,
       COALESCE(sb.qty_on_hand, 0) AS on_hand
FROM stock_items s
LEFT JOIN stock_balances sb ON sb.stock_item_id = s.id
ORDER BY s.sku;", conn))
            using (var rdr = cmd.ExecuteReader())
            {
                // Each row becomes one StockItem. An empty table returns an empty list, never
                // null.
                while (rdr.Read())
                {
                    list.Add(new StockItem
                    {
                        Id = rdr.GetInt64(0),
                        Sku = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                        Name = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                        CostPrice = rdr.IsDBNull(3) ? 0m : rdr.GetDecimal(3),
                        Unit = rdr.IsDBNull(4) ? "each" : rdr.GetString(4),
                        TrackStock = rdr.IsDBNull(5) ? 0 : rdr.GetInt32(5),
                        Active = rdr.IsDBNull(6) ? 1 : rdr.GetInt32(6),
                        MinStock = rdr.IsDBNull(7) ? 0m : rdr.GetDecimal(7),
                        OnHand = rdr.IsDBNull(8) ? 0m : rdr.GetDecimal(8),
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Works like GetStockItems but is limited to one store_id. An unknown store id gives an
        /// empty list.
        /// </summary>
        public static List<StockItem> GetStockItemsByStore(MySqlConnection conn, long storeId)
        {
            var list = new List<StockItem>();

            using (var cmd = new MySqlCommand(@"
SELECT s.id, s.sku, s.name, s.cost_price, s.unit, s.track_stock, s.active, s.min_stock,
       COALESCE(sb.qty_on_hand, 0) AS on_hand
FROM stock_items s
LEFT JOIN stock_balances sb ON sb.stock_item_id = s.id
WHERE s.store_id=@sid
ORDER BY s.sku;", conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);

                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        list.Add(new StockItem
                        {
                            Id = rdr.GetInt64(0),
                            Sku = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                            Name = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                            CostPrice = rdr.IsDBNull(3) ? 0m : rdr.GetDecimal(3),
                            Unit = rdr.IsDBNull(4) ? "each" : rdr.GetString(4),
                            TrackStock = rdr.IsDBNull(5) ? 0 : rdr.GetInt32(5),
                            Active = rdr.IsDBNull(6) ? 1 : rdr.GetInt32(6),
                            MinStock = rdr.IsDBNull(7) ? 0m : rdr.GetDecimal(7),
                            OnHand = rdr.IsDBNull(8) ? 0m : rdr.GetDecimal(8),
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Returns active, tracked items in one store whose on-hand quantity is at or below
        /// min_stock. For example, min_stock 5 with 5 on hand is included, and 6 is not. An item
        /// with no balance row and min_stock 0 counts as 0 &lt;= 0, so it is included.
        /// </summary>
        public static List<StockItem> GetLowStockItems(MySqlConnection conn, long storeId)
        {
            var list = new List<StockItem>();

            using (var cmd = new MySqlCommand(@"
SELECT s.id, s.sku, s.name, s.unit, s.track_stock, s.active, s.min_stock,
       COALESCE(sb.qty_on_hand, 0) AS on_hand
FROM stock_items s
LEFT JOIN stock_balances sb ON sb.stock_item_id = s.id
WHERE s.store_id=@sid AND s.track_stock=1 AND s.active=1
  AND COALESCE(sb.qty_on_hand, 0) <= s.min_stock
ORDER BY s.sku;", conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);

                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // cost_price is not selected, so the indexes shift down from column 3 and
                        // CostPrice keeps its default. Adding a column to the SELECT means
                        // renumbering every index after it.
                        list.Add(new StockItem
                        {
                            Id = rdr.GetInt64(0),
                            Sku = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                            Name = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                            Unit = rdr.IsDBNull(3) ? "each" : rdr.GetString(3),
                            TrackStock = rdr.IsDBNull(4) ? 0 : rdr.GetInt32(4),
                            Active = rdr.IsDBNull(5) ? 1 : rdr.GetInt32(5),
                            MinStock = rdr.IsDBNull(6) ? 0m : rdr.GetDecimal(6),
                            OnHand = rdr.IsDBNull(7) ? 0m : rdr.GetDecimal(7),
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Lists a store's stock movements, newest first, with optional inclusive date bounds. A
        /// null bound leaves that side open. The inner JOIN drops movements whose stock item no
        /// longer exists.
        /// </summary>
        public static List<StockMovementRow> GetStockMovements(MySqlConnection conn, long storeId, DateTime? from, DateTime? to)
        {
            var list = new List<StockMovementRow>();

            string sql = @"
SELECT s.id, sm.created_at, s.sku, s.name, sm.qty_delta, sm.reason
FROM stock_movements sm
JOIN stock_items s ON s.id = sm.stock_item_id
WHERE sm.store_id=@sid";

            // Each filter is appended only when its bound is present, and the matching parameter
            // below is added under the same test. The SQL and the parameter list therefore always
            // agree.
            if (from != null) sql += " AND sm.created_at >= @from";
            if (to != null) sql += " AND sm.created_at <= @to";
            // sm.id breaks ties between movements with the same created_at, so rows sharing a
            // timestamp keep a stable order.
            sql += " ORDER BY sm.created_at DESC, sm.id DESC;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                // The bounds are compared as full date-times. A to value at midnight matches only
                // rows at or before that instant, not rows later in that day.
                if (from != null) cmd.Parameters.AddWithValue("@from", from.Value);
                if (to != null) cmd.Parameters.AddWithValue("@to", to.Value);

                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // A NULL created_at becomes DateTime.MinValue, so callers that display
                        // dates should treat that value as "no date".
                        list.Add(new StockMovementRow
                        {
                            StockItemId = rdr.IsDBNull(0) ? 0 : rdr.GetInt64(0),
                            Date = rdr.IsDBNull(1) ? DateTime.MinValue : rdr.GetDateTime(1),
                            Sku = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                            Name = rdr.IsDBNull(3) ? "" : rdr.GetString(3),
                            Qty = rdr.IsDBNull(4) ? 0m : rdr.GetDecimal(4),
                            Reason = rdr.IsDBNull(5) ? "" : rdr.GetString(5),
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Returns one stock item's movements across stores, labelled by store code, newest first.
        /// The inner JOIN to stores drops movements whose store row is missing.
        /// </summary>
        public static List<StockItemHistoryRow> GetStockMovementsByItem(MySqlConnection conn, long stockItemId, long? storeId, DateTime? from, DateTime? to)
        {
            var list = new List<StockItemHistoryRow>();

            string sql = @"
SELECT sm.created_at, st.code, sm.qty_delta, sm.reason
FROM stock_movements sm
JOIN stores st ON st.id = sm.store_id
WHERE sm.stock_item_id=@item";

            // A null storeId or a value of 0 or less means all stores. Only a positive id adds the
            // store filter.
            if (storeId.HasValue && storeId.Value > 0)
                sql += " AND sm.store_id=@sid";
            if (from != null) sql += " AND sm.created_at >= @from";
            if (to != null) sql += " AND sm.created_at <= @to";

            sql += " ORDER BY sm.created_at DESC, sm.id DESC;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@item", stockItemId);
                // This uses the same positive-id test as the SQL branch above, so @sid is bound
                // exactly when the query references it.
                if (storeId.HasValue && storeId.Value > 0) cmd.Parameters.AddWithValue("@sid", storeId.Value);
                if (from != null) cmd.Parameters.AddWithValue("@from", from.Value);
                if (to != null) cmd.Parameters.AddWithValue("@to", to.Value);

                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        list.Add(new StockItemHistoryRow
                        {
                            Date = rdr.IsDBNull(0) ? DateTime.MinValue : rdr.GetDateTime(0),
                            StoreCode = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                            Qty = rdr.IsDBNull(2) ? 0m : rdr.GetDecimal(2),
                            Reason = rdr.IsDBNull(3) ? "" : rdr.GetString(3),
                        });
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Sets one item's minimum stock threshold. If the id matches no row, nothing changes and
        /// no error is raised.
        /// </summary>
        public static void UpdateMinStock(MySqlConnection conn, long stockId, decimal minStock)
        {
            using (var cmd = new MySqlCommand("UPDATE stock_items SET min_stock=@min WHERE id=@id;", conn))
            {
                cmd.Parameters.AddWithValue("@id", stockId);
                // Negative thresholds are stored as 0. For example, -3 becomes 0, so a low-stock
                // threshold is never below zero.
                cmd.Parameters.AddWithValue("@min", minStock < 0 ? 0 : minStock);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts a stock item into the store that GetDefaultStoreId returns. The caller cannot
        /// choose the store, and the method creates no balance row.
        /// </summary>
        public static void InsertStockItem(MySqlConnection conn, string sku, string name, decimal cost, string unit, bool track, bool active, decimal minStock = 0m)
        {
            // The store id is fetched before the insert. That lookup and the insert run as
            // separate commands on the same connection.
            long sid = GetDefaultStoreId(conn, null);

            using (var cmd = new MySqlCommand(
                @"INSERT INTO stock_items (store_id, sku, name, cost_price, unit, track_stock, active, min_stock)
VALUES (@sid, @sku, @name, @cost, @unit, @track, @active, @min);", conn))
            {
                cmd.Parameters.AddWithValue("@sid", sid);
                cmd.Parameters.AddWithValue("@sku", sku);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@cost", cost);
                cmd.Parameters.AddWithValue("@unit", unit);
                // The booleans are written as 1 or 0, which matches the track_stock=1 and active=1
                // tests used by the low-stock and lookup queries.
                cmd.Parameters.AddWithValue("@track", track ? 1 : 0);
                cmd.Parameters.AddWithValue("@active", active ? 1 : 0);
                cmd.Parameters.AddWithValue("@min", minStock < 0 ? 0 : minStock);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Overwrites the editable fields of an item by id. SKU and store_id are left unchanged.
        /// Omitting minStock writes 0, which replaces any existing threshold.
        /// </summary>
        public static void UpdateStockItem(MySqlConnection conn, long id, string name, decimal cost, string unit, bool track, bool active, decimal minStock = 0m)
        {
            using (var cmd = new MySqlCommand(
                @"UPDATE stock_items
SET name=@name, cost_price=@cost, unit=@unit, track_stock=@track, active=@active, min_stock=@min
WHERE id=@id", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@cost", cost);
                cmd.Parameters.AddWithValue("@unit", unit);
                cmd.Parameters.AddWithValue("@track", track ? 1 : 0);
                cmd.Parameters.AddWithValue("@active", active ? 1 : 0);
                // The same clamp as UpdateMinStock applies, so a negative threshold is saved as 0.
                cmd.Parameters.AddWithValue("@min", minStock < 0 ? 0 : minStock);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Lists only items whose active column is exactly 1, across all stores, for pick lists.
        /// min_stock and on-hand are not read and stay at their defaults.
        /// </summary>
        public static List<StockItem> GetStockItemsLookup(MySqlConnection conn)
        {
            var list = new List<StockItem>();
            using (var cmd = new MySqlCommand(@"
SELECT id, sku, name, cost_price, unit, track_stock, active
FROM stock_items
WHERE active = 1
ORDER BY sku;", conn))
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    list.Add(new StockItem
                    {
                        Id = rdr.GetInt64(0),
                        Sku = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                        Name = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                        CostPrice = rdr.IsDBNull(3) ? 0m : rdr.GetDecimal(3),
                        Unit = rdr.IsDBNull(4) ? "each" : rdr.GetString(4),
                        TrackStock = rdr.IsDBNull(5) ? 0 : rdr.GetInt32(5),
                        Active = rdr.IsDBNull(6) ? 1 : rdr.GetInt32(6),
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Reads the balance for one item. Passing tx attaches the query to the caller's
        /// transaction, so it sees that transaction's uncommitted changes.
        /// </summary>
        public static decimal GetStockOnHand(MySqlConnection conn, long stockItemId, MySqlTransaction tx = null)
        {
            using (var cmd = new MySqlCommand(
                "SELECT COALESCE(qty_on_hand, 0) FROM stock_balances WHERE stock_item_id=@id;",
                conn, tx))
            {
                cmd.Parameters.AddWithValue("@id", stockItemId);
                // ExecuteScalar returns null when no balance row exists, and DBNull only if the
                // column is NULL. Both cases give 0, so an item without a balance reads as 0 on
                // hand.
                object o = cmd.ExecuteScalar();
                if (o == null || o == DBNull.Value) return 0m;
                return Convert.ToDecimal(o);
            }
        }

        /// <summary>
        /// This lightweight store list fills only id, code and name. Every other StoreItem field
        /// keeps its default.
        /// </summary>
        public static List<StoreItem> GetStores(MySqlConnection conn)
        {
            var list = new List<StoreItem>();
            using (var cmd = new MySqlCommand("SELECT id, code, name FROM stores ORDER BY code;", conn))
            using (var rdr = cmd.ExecuteReader())
                while (rdr.Read())
                    list.Add(new StoreItem
                    {
                        Id = rdr.GetInt64(0),
                        Code = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                        Name = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                    });
            return list;
        }

        /// <summary>
        /// Full store records for editing. Both VAT columns are passed through COALESCE, so a NULL
        /// in either becomes 0 or 0.1500 in the SQL itself.
        /// </summary>
        public static List<StoreItem> GetStoresAll(MySqlConnection conn)
        {
            var list = new List<StoreItem>();
            // VatRegistered is true only when the column equals exactly 1, so a stored value of 2
            // reads as false. The C# fallback to 0.1500 matches the COALESCE default.
            using (var cmd = new MySqlCommand(
                "SELECT id, code, name, active, address, phone, email, store_logo_path, vat_number, registration_number, manager_name, COALESCE(vat_registered, 0), COALESCE(default_purchase_vat_rate, 0.1500)\nFROM stores ORDER BY code;", conn))
            using (var rdr = cmd.ExecuteReader())
                while (rdr.Read())
                    list.Add(new StoreItem
                    {
                        Id = rdr.GetInt64(0),
                        Code = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                        Name = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                        Active = rdr.IsDBNull(3) ? 1 : rdr.GetInt32(3),
                        Address = rdr.IsDBNull(4) ? "" : rdr.GetString(4),
                        Phone = rdr.IsDBNull(5) ? "" : rdr.GetString(5),
                        Email = rdr.IsDBNull(6) ? "" : rdr.GetString(6),
                        StoreLogoPath = rdr.IsDBNull(7) ? "" : rdr.GetString(7),
                        VatNumber = rdr.IsDBNull(8) ? "" : rdr.GetString(8),
                        RegistrationNumber = rdr.IsDBNull(9) ? "" : rdr.GetString(9),
                        ManagerName = rdr.IsDBNull(10) ? "" : rdr.GetString(10),
                        VatRegistered = !rdr.IsDBNull(11) && rdr.GetInt32(11) == 1,
                        DefaultPurchaseVatRate = rdr.IsDBNull(12) ? 0.1500m : rdr.GetDecimal(12),
                    });
            return list;
        }

        /// <summary>
        /// A null item throws before any command is built. All other fields are sent exactly as
        /// held on the object, apart from the VAT rate and active normalisation.
        /// </summary>
        public static void InsertStore(MySqlConnection conn, StoreItem item)
        {
            if (item == null) throw new ArgumentNullException("item");
            using (var cmd = new MySqlCommand(
                "INSERT INTO stores (code, name, address, phone, email, store_logo_path, vat_number, registration_number, manager_name, vat_registered, default_purchase_vat_rate, active)\nVALUES (@code, @name, @addr, @phone, @email, @logo, @vat, @reg, @mgr, @vat_registered, @default_purchase_vat_rate, @active);", conn))
            {
                cmd.Parameters.AddWithValue("@code", item.Code);
                cmd.Parameters.AddWithValue("@name", item.Name);
                cmd.Parameters.AddWithValue("@addr", item.Address);
                cmd.Parameters.AddWithValue("@phone", item.Phone);
                cmd.Parameters.AddWithValue("@email", item.Email);
                cmd.Parameters.AddWithValue("@logo", item.StoreLogoPath);
                cmd.Parameters.AddWithValue("@vat", item.VatNumber);
                cmd.Parameters.AddWithValue("@reg", item.RegistrationNumber);
                cmd.Parameters.AddWithValue("@mgr", item.ManagerName);
                cmd.Parameters.AddWithValue("@vat_registered", item.VatRegistered ? 1 : 0);
                // A rate of zero or below is replaced by 0.15. For example, 0 is saved as 0.15, so
                // this path cannot store a zero purchase VAT rate.
                cmd.Parameters.AddWithValue("@default_purchase_vat_rate", item.DefaultPurchaseVatRate <= 0m ? 0.15m : item.DefaultPurchaseVatRate);
                // Only Active == 1 is saved as active. Any other value, such as 2 or -1, is saved
                // as 0.
                cmd.Parameters.AddWithValue("@active", item.Active == 1 ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Overwrites every column of the store with this id, including code, from the item. Fields
        /// left empty on the object are written as they are.
        /// </summary>
        public static void UpdateStore(MySqlConnection conn, StoreItem item)
        {
            if (item == null) throw new ArgumentNullException("item");
            using (var cmd = new MySqlCommand(
                "UPDATE stores\nSET code=@code,\n    name=@name,\n    address=@addr,\n    phone=@phone,\n    email=@email,\n    store_logo_path=@logo,\n    vat_number=@vat,\n    registration_number=@reg,\n    manager_name=@mgr,\n    vat_registered=@vat_registered,\n    default_purchase_vat_rate=@default_purchase_vat_rate,\n    active=@active\nWHERE id=@id;", conn))
            {
                // The id selects the row to update. An id that matches nothing updates no rows,
                // and the affected-row count is not checked.
                cmd.Parameters.AddWithValue("@id", item.Id);
                cmd.Parameters.AddWithValue("@code", item.Code);
                cmd.Parameters.AddWithValue("@name", item.Name);
                cmd.Parameters.AddWithValue("@addr", item.Address);
                cmd.Parameters.AddWithValue("@phone", item.Phone);
                cmd.Parameters.AddWithValue("@email", item.Email);
                cmd.Parameters.AddWithValue("@logo", item.StoreLogoPath);
                cmd.Parameters.AddWithValue("@vat", item.VatNumber);
                cmd.Parameters.AddWithValue("@reg", item.RegistrationNumber);
                cmd.Parameters.AddWithValue("@mgr", item.ManagerName);
                cmd.Parameters.AddWithValue("@vat_registered", item.VatRegistered ? 1 : 0);
                // The same normalisation as InsertStore applies, so editing a store with rate 0
                // saves 0.15.
                cmd.Parameters.AddWithValue("@default_purchase_vat_rate", item.DefaultPurchaseVatRate <= 0m ? 0.15m : item.DefaultPurchaseVatRate);
                cmd.Parameters.AddWithValue("@active", item.Active == 1 ? 1 : 0);
                // The command is executed with no transaction, so each update commits on its own,
                // separately from any other call.
                cmd.ExecuteNonQuery();
            }
        }
    }
}
