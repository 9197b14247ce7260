/*
 * Maintains catalogue products, each stored as a plu_items row tied to one stock_items row through
 * a single plu_stock_links row with ratio 1, plus at most one written plu_barcodes row. Both reads
 * share one column list, which MapProductRecord turns into ProductRecord objects. Writes validate
 * the request first. Inside a transaction they then check category, barcode, code and SKU
 * uniqueness, and write the stock item, product, barcode and link in that order. Receiving and
 * counting stock never set a quantity directly; each appends a stock_movements row. Each change
 * commits before DbHelper.LogAudit runs, so a failing audit write cannot roll the change back.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Holds no state. Every method works on the open connection it is given, and each write method
    /// opens its own transaction on that connection with BeginTransaction.
    /// </summary>
    internal static class ProductService
    {
        /// <summary>
        /// Maps free-text reasons onto the fixed movement reasons written by this code: sale,
        /// return, adjustment, stock_take, transfer_in and transfer_out. A blank reason takes the
        /// fallback. Any unrecognised value also returns the fallback unchanged, so in that case
        /// the result is whatever the caller passed.
        /// </summary>
        private static string NormalizeStockMovementReason(string reason, string fallback)
        {
            string normalized = String.IsNullOrWhiteSpace(reason) ? fallback : reason.Trim();
            // Matching ignores case and padding: " Goods Received " becomes key "goods received"
            // and maps to transfer_in, and "STOCK COUNT" maps to stock_take. The null guard only
            // matters when reason is blank and fallback is null; that case reaches the default
            // branch.
            string key = (normalized ?? String.Empty).Trim().ToLowerInvariant();

            switch (key)
            {
                case "sale":
                case "return":
                case "adjustment":
                case "stock_take":
                case "transfer_in":
                case "transfer_out":
                    // Canonical names come back trimmed and lower-cased, so " Sale" gives "sale".
                    return normalized.Trim().ToLowerInvariant();
                case "opening_balance":
                case "opening balance":
                case "opening_stock":
                case "opening stock":
                    // Opening-balance aliases are recorded as adjustments, the same reason
                    // CreateSimpleProduct writes for opening stock.
                    return "adjustment";
                case "receive_stock":
                case "receive stock":
                case "receive":
                case "goods_received":
                case "goods received":
                    return "transfer_in";
                case "stock_count":
                case "stock count":
                    return "stock_take";
                default:
                    // "damaged" or any other unknown text ends here and is replaced by the
                    // fallback; ReceiveStock, for example, turns it into transfer_in.
                    return fallback;
            }
        }

        /// <summary>
        /// Loads one product by plu_items id, whatever its store or active flag, and returns null
        /// when no row matches. Because of the left joins, a product with no stock item, category
        /// or tax rate still loads, giving stock_item_id 0, cost 0, stock 0, unit 'each' and blank
        /// names after mapping.
        /// </summary>
        public static ProductRecord GetByProductId(MySqlConnection conn, long pluId)
        {
            // Keep this column order identical to the one in Search, because MapProductRecord
            // reads by ordinal. The barcode is the product's lowest-id barcode. Stock on hand is
            // read from stock_balances, not summed from stock_movements.
            const string sql = @"
SELECT
    p.id AS plu_id,
    COALESCE(s.id, 0) AS stock_item_id,
    p.plu_code,
    p.name,
    (SELECT barcode FROM plu_barcodes WHERE plu_id = p.id ORDER BY id LIMIT 1) AS barcode,
    p.group_id,
    g.name AS group_name,
    p.tax_rate_id,
    tr.name AS tax_name,
    p.selling_price,
    COALESCE(s.cost_price, 0) AS cost_price,
    COALESCE((SELECT sb.qty_on_hand FROM stock_balances sb WHERE sb.stock_item_id = s.id), 0) AS stock_on_hand,
    COALESCE(s.min_stock, 0) AS min_stock,
    COALESCE(s.track_stock, 0) AS track_stock,
    p.active,
    p.scalable,
    p.embedded_type,
    COALESCE(s.unit, 'each') AS unit,
    p.image_path,
    COALESCE(p.show_on_customer_display, 0) AS show_on_customer_display,
    COALESCE(p.online_visible, 1) AS online_visible
FROM plu_items p
LEFT JOIN stock_items s ON s.id = p.stock_item_id
LEFT JOIN plu_groups g ON g.id = p.group_id
LEFT JOIN tax_rates tr ON tr.id = p.tax_rate_id
WHERE p.id = @id
LIMIT 1;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@id", pluId);
                using (var rdr = cmd.ExecuteReader())
                {
                    if (!rdr.Read()) return null;
                    return MapProductRecord(rdr);
                }
            }
        }

        /// <summary>
        /// Lists the products of the default store (the lowest-id active store), optionally active
        /// ones only, ordered by name and then code. A null or blank search returns every product
        /// of that store. Otherwise the trimmed text is matched as a substring of the code, the
        /// name, the stock SKU or any of the product's barcodes.
        /// </summary>
        public static List<ProductRecord> Search(MySqlConnection conn, string search, bool activeOnly = false)
        {
            var list = new List<ProductRecord>();
            long storeId = GetDefaultStoreId(conn, null);
            string q = (search ?? String.Empty).Trim();
            // For example, search " 500 " becomes q "500" and like "%500%", which matches code
            // "P500" or barcode "6001500".
            string like = "%" + q + "%";

            // @q = '' short-circuits the text filter, so an empty search needs no separate SQL;
            // @activeOnly is passed as 0 or 1 for the same reason. Keep the SELECT list in step
            // with GetByProductId.
            const string sql = @"
SELECT
    p.id AS plu_id,
    COALESCE(s.id, 0) AS stock_item_id,
    p.plu_code,
    p.name,
    (SELECT barcode FROM plu_barcodes WHERE plu_id = p.id ORDER BY id LIMIT 1) AS barcode,
    p.group_id,
    g.name AS group_name,
    p.tax_rate_id,
    tr.name AS tax_name,
    p.selling_price,
    COALESCE(s.cost_price, 0) AS cost_price,
    COALESCE((SELECT sb.qty_on_hand FROM stock_balances sb WHERE sb.stock_item_id = s.id), 0) AS stock_on_hand,
    COALESCE(s.min_stock, 0) AS min_stock,
    COALESCE(s.track_stock, 0) AS track_stock,
    p.active,
    p.scalable,
    p.embedded_type,
    COALESCE(s.unit, 'each') AS unit,
    p.image_path,
    COALESCE(p.show_on_customer_display, 0) AS show_on_customer_display,
    COALESCE(p.online_visible, 1) AS online_visible
FROM plu_items p
LEFT JOIN stock_items s ON s.id = p.stock_item_id
LEFT JOIN plu_groups g ON g.id = p.group_id
LEFT JOIN tax_rates tr ON tr.id = p.tax_rate_id
WHERE p.store_id = @sid
  AND (@activeOnly = 0 OR p.active = 1)
  AND (
        @q = '' OR
        p.plu_code LIKE @like OR
        p.name LIKE @like OR
        COALESCE(s.sku, '') LIKE @like OR
        EXISTS (SELECT 1 FROM plu_barcodes b WHERE b.plu_id = p.id AND b.barcode LIKE @like)
      )
ORDER BY p.name, p.plu_code;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@activeOnly", activeOnly ? 1 : 0);
                cmd.Parameters.AddWithValue("@q", q);
                cmd.Parameters.AddWithValue("@like", like);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        list.Add(MapProductRecord(rdr));
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Creates a product with its own new stock item and a 1:1 link, and returns the new
        /// plu_items id. All inserts share one transaction. An exception before Commit leaves the
        /// using block, which disposes the transaction without committing, so no partial product
        /// remains.
        /// </summary>
        public static long CreateSimpleProduct(MySqlConnection conn, ProductSaveRequest req)
        {
            // Runs before the transaction opens, so invalid input fails without touching the
            // database.
            ValidateRequest(req, true);

            using (var tx = conn.BeginTransaction())
            {
                long storeId = GetDefaultStoreId(conn, tx);
                // A blank internal code takes the next generated code from DbHelper. The same code
                // becomes both plu_code and the stock item SKU, which is why both uniqueness
                // checks below use it.
                string code = String.IsNullOrWhiteSpace(req.InternalCode) ? DbHelper.GetNextPluCode(conn) : req.InternalCode.Trim();
                string unit = NormalizeUnit(req.Unit);
                string embedded = NormalizeEmbeddedType(req.EmbeddedType);

                // These checks run inside the transaction before any insert, and each throws with
                // a user-facing message. Barcodes must be unique across all products, while code
                // and SKU need only be unique within this store.
                EnsureCategoryExists(conn, tx, storeId, req.CategoryId);
                EnsureBarcodeUnique(conn, tx, req.Barcode, null);
                EnsureProductCodeUnique(conn, tx, storeId, code, null);
                EnsureSkuUnique(conn, tx, storeId, code, null);

                // The stock item is inserted first because plu_items stores its id. LastInsertedId
                // is the auto-increment value produced by this insert on this connection.
                long stockItemId;
                using (var cmd = new MySqlCommand(@"
INSERT INTO stock_items (store_id, sku, name, cost_price, unit, track_stock, active, min_stock)
VALUES (@sid, @sku, @name, @cost, @unit, @track, @active, @min);", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@sid", storeId);
                    cmd.Parameters.AddWithValue("@sku", code);
                    cmd.Parameters.AddWithValue("@name", req.Name.Trim());
                    cmd.Parameters.AddWithValue("@cost", req.CostPrice);
                    cmd.Parameters.AddWithValue("@unit", unit);
                    cmd.Parameters.AddWithValue("@track", req.TrackStock ? 1 : 0);
                    cmd.Parameters.AddWithValue("@active", req.Active ? 1 : 0);
                    cmd.Parameters.AddWithValue("@min", req.MinStock < 0 ? 0 : req.MinStock);
                    cmd.ExecuteNonQuery();
                    stockItemId = cmd.LastInsertedId;
                }

                long pluId;
                // halo is always written as 0. The tax rate may be null, and a blank image path is
                // stored as NULL rather than as empty text.
                using (var cmd = new MySqlCommand(@"
INSERT INTO plu_items
    (store_id, plu_code, name, group_id, stock_item_id, selling_price, tax_rate_id, halo, scalable, embedded_type, image_path, show_on_customer_display, online_visible, active)
VALUES
    (@sid, @code, @name, @gid, @stock, @price, @tax, 0, @scalable, @embed, @image, @show, @online, @active);", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@sid", storeId);
                    cmd.Parameters.AddWithValue("@code", code);
                    cmd.Parameters.AddWithValue("@name", req.Name.Trim());
                    cmd.Parameters.AddWithValue("@gid", req.CategoryId);
                    cmd.Parameters.AddWithValue("@stock", stockItemId);
                    cmd.Parameters.AddWithValue("@price", req.SellPrice);
                    cmd.Parameters.AddWithValue("@tax", (object)req.TaxRateId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@scalable", req.Scalable ? 1 : 0);
                    cmd.Parameters.AddWithValue("@embed", embedded);
                    cmd.Parameters.AddWithValue("@image", String.IsNullOrWhiteSpace(req.ImagePath) ? (object)DBNull.Value : req.ImagePath.Trim());
                    cmd.Parameters.AddWithValue("@show", req.ShowOnCustomerDisplay ? 1 : 0);
                    cmd.Parameters.AddWithValue("@online", req.OnlineVisible ? 1 : 0);
                    cmd.Parameters.AddWithValue("@active", req.Active ? 1 : 0);
                    cmd.ExecuteNonQuery();
                    pluId = cmd.LastInsertedId;
                }

                // A blank barcode adds no row, so a product can exist without one. The value
                // stored is trimmed, matching the trimmed value EnsureBarcodeUnique checked.
                if (!String.IsNullOrWhiteSpace(req.Barcode))
                {
                    using (var cmd = new MySqlCommand("INSERT INTO plu_barcodes (plu_id, barcode) VALUES (@id, @barcode);", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@id", pluId);
                        cmd.Parameters.AddWithValue("@barcode", req.Barcode.Trim());
                        cmd.ExecuteNonQuery();
                    }
                }

                // One link with ratio 1 is exactly what EnsureSimpleProductMapping accepts as a
                // simple mapping, so products made here can later be updated through
                // UpdateSimpleProduct.
                using (var cmd = new MySqlCommand(@"
INSERT INTO plu_stock_links (plu_id, stock_item_id, sale_to_stock_ratio)
VALUES (@pluId, @stockId, 1.000000);", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@pluId", pluId);
                    cmd.Parameters.AddWithValue("@stockId", stockItemId);
                    cmd.ExecuteNonQuery();
                }

                // Opening stock becomes a movement only when stock is tracked and the amount is
                // not zero. A negative amount is allowed for tracked items and is written as a
                // negative delta: -5 gives qty_delta -5 with reason adjustment.
                if (req.TrackStock && req.OpeningStock != 0)
                {
                    using (var cmd = new MySqlCommand(@"
INSERT INTO stock_movements (store_id, stock_item_id, qty_delta, reason)
VALUES (@sid, @stockId, @qty, 'adjustment');", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@sid", storeId);
                        cmd.Parameters.AddWithValue("@stockId", stockItemId);
                        cmd.Parameters.AddWithValue("@qty", req.OpeningStock);
                        cmd.ExecuteNonQuery();
                    }
                }

                tx.Commit();
                DbHelper.LogAudit(conn, "PRODUCT_CREATE", String.Format("PLU={0}; STOCK={1}; CODE={2}; NAME={3}", pluId, stockItemId, code, req.Name));
                return pluId;
            }
        }

        /// <summary>
        /// Rewrites an existing product and its stock item from the request while keeping the 1:1
        /// structure; the request must carry ProductId. Unlike create, the store comes from the
        /// product row and a blank internal code keeps the current code. A missing stock item is
        /// recreated.
        /// </summary>
        public static void UpdateSimpleProduct(MySqlConnection conn, ProductSaveRequest req)
        {
            // With isCreate false, OpeningStock is left untouched, and an update never writes an
            // opening movement.
            ValidateRequest(req, false);
            if (!req.ProductId.HasValue || req.ProductId.Value <= 0)
                throw new Exception("Product id is required.");

            using (var tx = conn.BeginTransaction())
            {
                var identity = GetIdentity(conn, tx, req.ProductId.Value);
                if (identity == null)
                    throw new Exception("Product not found.");

                // This must run before the barcode and link rows are deleted below. It rejects
                // products with several links or a ratio other than 1, whose links the
                // delete-and-reinsert would otherwise replace with a single 1:1 link. It may also
                // fill identity.StockItemId from the single link when plu_items has none.
                EnsureSimpleProductMapping(conn, tx, identity);

                long storeId = identity.StoreId;
                string code = String.IsNullOrWhiteSpace(req.InternalCode) ? identity.PluCode : req.InternalCode.Trim();
                string unit = NormalizeUnit(req.Unit);
                string embedded = NormalizeEmbeddedType(req.EmbeddedType);
                // 0 here means the product records no stock item and no link supplied one.
                long stockItemId = identity.StockItemId;

                EnsureCategoryExists(conn, tx, storeId, req.CategoryId);
                // The product's own id is excluded, so re-saving it with its existing barcode or
                // code passes; a barcode or code held by any other product still throws.
                EnsureBarcodeUnique(conn, tx, req.Barcode, req.ProductId.Value);
                EnsureProductCodeUnique(conn, tx, storeId, code, req.ProductId.Value);

                // A recorded id whose stock_items row no longer exists is treated like a missing
                // one, and a new stock item is created with the current code as SKU.
                if (stockItemId > 0 && StockItemExists(conn, tx, stockItemId))
                {
                    EnsureSkuUnique(conn, tx, storeId, code, stockItemId);
                }
                else
                {
                    // CreateStockItem inserts the row with the request's values. The UPDATE below
                    // then writes the same values, so both branches leave the row in the same
                    // state.
                    stockItemId = CreateStockItem(conn, tx, storeId, code, req.Name.Trim(), req.CostPrice, unit, req.TrackStock, req.Active, req.MinStock);
                }

                // Every stock item field is overwritten, including sku, so changing the internal
                // code renames the SKU as well. track_stock can be switched off here, after which
                // ReceiveStock and CountStock refuse the product.
                using (var cmd = new MySqlCommand(@"
UPDATE stock_items
SET sku=@sku,
    name=@name,
    cost_price=@cost,
    unit=@unit,
    track_stock=@track,
    active=@active,
    min_stock=@min
WHERE id=@id;", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", stockItemId);
                    cmd.Parameters.AddWithValue("@sku", code);
                    cmd.Parameters.AddWithValue("@name", req.Name.Trim());
                    cmd.Parameters.AddWithValue("@cost", req.CostPrice);
                    cmd.Parameters.AddWithValue("@unit", unit);
                    cmd.Parameters.AddWithValue("@track", req.TrackStock ? 1 : 0);
                    cmd.Parameters.AddWithValue("@active", req.Active ? 1 : 0);
                    cmd.Parameters.AddWithValue("@min", req.MinStock < 0 ? 0 : req.MinStock);
                    cmd.ExecuteNonQuery();
                }

                // stock_item_id is rewritten too, which repairs a product whose id was 0 or
                // pointed at a stock item that no longer exists.
                using (var cmd = new MySqlCommand(@"
UPDATE plu_items
SET plu_code=@code,
    name=@name,
    group_id=@gid,
    stock_item_id=@stock,
    selling_price=@price,
    tax_rate_id=@tax,
    scalable=@scalable,
    embedded_type=@embed,
    image_path=@image,
    show_on_customer_display=@show,
    online_visible=@online,
    active=@active
WHERE id=@id;", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", req.ProductId.Value);
                    cmd.Parameters.AddWithValue("@code", code);
                    cmd.Parameters.AddWithValue("@name", req.Name.Trim());
                    cmd.Parameters.AddWithValue("@gid", req.CategoryId);
                    cmd.Parameters.AddWithValue("@stock", stockItemId);
                    cmd.Parameters.AddWithValue("@price", req.SellPrice);
                    cmd.Parameters.AddWithValue("@tax", (object)req.TaxRateId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@scalable", req.Scalable ? 1 : 0);
                    cmd.Parameters.AddWithValue("@embed", embedded);
                    cmd.Parameters.AddWithValue("@image", String.IsNullOrWhiteSpace(req.ImagePath) ? (object)DBNull.Value : req.ImagePath.Trim());
                    cmd.Parameters.AddWithValue("@show", req.ShowOnCustomerDisplay ? 1 : 0);
                    cmd.Parameters.AddWithValue("@online", req.OnlineVisible ? 1 : 0);
                    cmd.Parameters.AddWithValue("@active", req.Active ? 1 : 0);
                    cmd.ExecuteNonQuery();
                }

                // Barcodes are replaced, not merged. Every existing barcode of the product is
                // removed and at most one is inserted, so a product that had several keeps only
                // the request's barcode, or none when it is blank.
                using (var cmd = new MySqlCommand("DELETE FROM plu_barcodes WHERE plu_id=@id;", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", req.ProductId.Value);
                    cmd.ExecuteNonQuery();
                }

                if (!String.IsNullOrWhiteSpace(req.Barcode))
                {
                    using (var cmd = new MySqlCommand("INSERT INTO plu_barcodes (plu_id, barcode) VALUES (@id, @barcode);", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@id", req.ProductId.Value);
                        cmd.Parameters.AddWithValue("@barcode", req.Barcode.Trim());
                        cmd.ExecuteNonQuery();
                    }
                }

                // The link is rebuilt the same way, always as one row with ratio 1 to the current
                // stock item. EnsureSimpleProductMapping has already ensured the old links were
                // absent or equivalent.
                using (var cmd = new MySqlCommand("DELETE FROM plu_stock_links WHERE plu_id=@id;", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", req.ProductId.Value);
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = new MySqlCommand(@"
INSERT INTO plu_stock_links (plu_id, stock_item_id, sale_to_stock_ratio)
VALUES (@pluId, @stockId, 1.000000);", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@pluId", req.ProductId.Value);
                    cmd.Parameters.AddWithValue("@stockId", stockItemId);
                    cmd.ExecuteNonQuery();
                }

                tx.Commit();
                DbHelper.LogAudit(conn, "PRODUCT_UPDATE", String.Format("PLU={0}; STOCK={1}; CODE={2}; NAME={3}", req.ProductId.Value, stockItemId, code, req.Name));
            }
        }

        /// <summary>
        /// Adds a positive stock movement for a product's stock item and can update its cost price
        /// in the same transaction. Only tracked stock items are accepted, and the quantity must be
        /// above zero.
        /// </summary>
        public static void ReceiveStock(MySqlConnection conn, ReceiveStockRequest req)
        {
            if (req == null) throw new ArgumentNullException("req");
            if (req.ProductId <= 0) throw new Exception("Product is required.");
            if (req.Quantity <= 0) throw new Exception("Receive qty must be greater than 0.");
            // The cost is optional: null leaves cost_price as it is, and 0 is allowed.
            if (req.CostPrice.HasValue && req.CostPrice.Value < 0) throw new Exception("Cost price must be 0 or more.");

            using (var tx = conn.BeginTransaction())
            {
                var identity = GetIdentity(conn, tx, req.ProductId);
                if (identity == null || identity.StockItemId <= 0)
                    throw new Exception("Product stock item not found.");
                // Tracking is read from the stock item row inside the transaction, not from the
                // product row.
                if (!GetTrackStockForStockItem(conn, tx, identity.StockItemId))
                    throw new Exception("This product does not track stock.");

                // Blank or unknown reasons become transfer_in. A known reason such as "return" is
                // kept, and the quantity is still written as a positive delta.
                string reason = NormalizeStockMovementReason(req.Reason, "transfer_in");
                // The movement's store comes from the stock item row, not from the default store
                // that create and search use.
                long storeId = GetStoreIdForStockItem(conn, tx, identity.StockItemId);

                if (req.CostPrice.HasValue)
                {
                    // The new cost replaces the old one outright; it is not averaged with stock
                    // already on hand.
                    using (var cmd = new MySqlCommand("UPDATE stock_items SET cost_price=@cost WHERE id=@id;", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@id", identity.StockItemId);
                        cmd.Parameters.AddWithValue("@cost", req.CostPrice.Value);
                        cmd.ExecuteNonQuery();
                    }
                }

                using (var cmd = new MySqlCommand(@"
INSERT INTO stock_movements (store_id, stock_item_id, qty_delta, reason)
VALUES (@storeId, @stockId, @qty, @reason);", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@storeId", storeId);
                    cmd.Parameters.AddWithValue("@stockId", identity.StockItemId);
                    cmd.Parameters.AddWithValue("@qty", req.Quantity);
                    cmd.Parameters.AddWithValue("@reason", reason);
                    cmd.ExecuteNonQuery();
                }

                tx.Commit();
                // The format {2:0.###} prints up to three decimals and drops trailing zeros, so
                // 12.500 prints as 12.5.
                DbHelper.LogAudit(conn, "PRODUCT_RECEIVE_STOCK", String.Format("PLU={0}; STOCK={1}; QTY={2:0.###}; REASON={3}", req.ProductId, identity.StockItemId, req.Quantity, reason));
            }
        }

        /// <summary>
        /// Records a count by writing the difference between the counted and current quantities as
        /// one movement, and returns that difference. The counted quantity must be 0 or more.
        /// </summary>
        public static decimal CountStock(MySqlConnection conn, StockCountRequest req)
        {
            if (req == null) throw new ArgumentNullException("req");
            if (req.ProductId <= 0) throw new Exception("Product is required.");
            if (req.CountedQty < 0) throw new Exception("Counted qty must be 0 or more.");

            using (var tx = conn.BeginTransaction())
            {
                var identity = GetIdentity(conn, tx, req.ProductId);
                if (identity == null || identity.StockItemId <= 0)
                    throw new Exception("Product stock item not found.");
                if (!GetTrackStockForStockItem(conn, tx, identity.StockItemId))
                    throw new Exception("This product does not track stock.");

                // Read through the transaction, so the delta is taken against the stock on hand as
                // seen inside it.
                decimal current = DbHelper.GetStockOnHand(conn, identity.StockItemId, tx);
                // For example, 10 on hand and 7 counted gives delta -3; 0 on hand and 4 counted
                // gives +4.
                decimal delta = req.CountedQty - current;
                // A matching count writes nothing: the empty transaction is committed, no audit
                // entry is logged, and 0 is returned.
                if (delta == 0)
                {
                    tx.Commit();
                    return 0;
                }

                // The fallback is stock_take; "stock count" and "stock_count" also map to it.
                string reason = NormalizeStockMovementReason(req.Reason, "stock_take");
                long storeId = GetStoreIdForStockItem(conn, tx, identity.StockItemId);

                using (var cmd = new MySqlCommand(@"
INSERT INTO stock_movements (store_id, stock_item_id, qty_delta, reason)
VALUES (@storeId, @stockId, @qty, @reason);", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@storeId", storeId);
                    cmd.Parameters.AddWithValue("@stockId", identity.StockItemId);
                    cmd.Parameters.AddWithValue("@qty", delta);
                    cmd.Parameters.AddWithValue("@reason", reason);
                    cmd.ExecuteNonQuery();
                }

                tx.Commit();
                DbHelper.LogAudit(conn, "PRODUCT_STOCK_COUNT", String.Format("PLU={0}; STOCK={1}; COUNTED={2:0.###}; DELTA={3:0.###}; REASON={4}", req.ProductId, identity.StockItemId, req.CountedQty, delta, reason));
                return delta;
            }
        }

        /// <summary>
        /// Ordinals 0 to 20 follow the SELECT list shared by GetByProductId and Search, so
        /// reordering that list breaks this mapping. NULLs become empty text, zero or false, except
        /// that embedded type becomes "none", unit becomes "each" and OnlineVisible becomes true.
        /// Flags are true only when the stored value is exactly 1.
        /// </summary>
        private static ProductRecord MapProductRecord(MySqlDataReader rdr)
        {
            var r = new ProductRecord
            {
                ProductId = rdr.GetInt64(0),
                StockItemId = rdr.IsDBNull(1) ? 0 : rdr.GetInt64(1),
                InternalCode = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                Name = rdr.IsDBNull(3) ? "" : rdr.GetString(3),
                Barcode = rdr.IsDBNull(4) ? "" : rdr.GetString(4),
                CategoryId = rdr.IsDBNull(5) ? (long?)null : rdr.GetInt64(5),
                CategoryName = rdr.IsDBNull(6) ? "" : rdr.GetString(6),
                TaxRateId = rdr.IsDBNull(7) ? (long?)null : rdr.GetInt64(7),
                TaxRateName = rdr.IsDBNull(8) ? "" : rdr.GetString(8),
                SellPrice = rdr.IsDBNull(9) ? 0 : rdr.GetDecimal(9),
                CostPrice = rdr.IsDBNull(10) ? 0 : rdr.GetDecimal(10),
                StockOnHand = rdr.IsDBNull(11) ? 0 : rdr.GetDecimal(11),
                MinStock = rdr.IsDBNull(12) ? 0 : rdr.GetDecimal(12),
                TrackStock = !rdr.IsDBNull(13) && rdr.GetInt32(13) == 1,
                Active = !rdr.IsDBNull(14) && rdr.GetInt32(14) == 1,
                Scalable = !rdr.IsDBNull(15) && rdr.GetInt32(15) == 1,
                EmbeddedType = rdr.IsDBNull(16) ? "none" : rdr.GetString(16),
                Unit = rdr.IsDBNull(17) ? "each" : rdr.GetString(17),
                ImagePath = rdr.IsDBNull(18) ? "" : rdr.GetString(18),
                ShowOnCustomerDisplay = !rdr.IsDBNull(19) && rdr.GetInt32(19) == 1,
                OnlineVisible = rdr.IsDBNull(20) || rdr.GetInt32(20) == 1
            };
            return r;
        }

        /// <summary>
        /// Shared by create and update, it throws on the first broken rule. Prices and min stock
        /// must be 0 or more, the name must not be blank, and the category id must be positive.
        /// Whether that category exists is checked later, inside the transaction.
        /// </summary>
        private static void ValidateRequest(ProductSaveRequest req, bool isCreate)
        {
            if (req == null) throw new ArgumentNullException("req");
            if (String.IsNullOrWhiteSpace(req.Name))
                throw new Exception("Product name is required.");
            if (req.SellPrice < 0)
                throw new Exception("Sell price must be 0 or more.");
            if (req.CostPrice < 0)
                throw new Exception("Cost price must be 0 or more.");
            if (req.MinStock < 0)
                throw new Exception("Min stock must be 0 or more.");
            if (isCreate && req.OpeningStock < 0 && !req.TrackStock)
                req.OpeningStock = 0; // ignore negative if not tracked
            if (req.CategoryId <= 0)
                throw new Exception("Category is required.");
        }

        /// <summary>
        /// Null or blank becomes "each". Any other value is kept trimmed with its case unchanged,
        /// so " KG " becomes "KG".
        /// </summary>
        private static string NormalizeUnit(string unit)
        {
            string u = (unit ?? String.Empty).Trim();
            return String.IsNullOrWhiteSpace(u) ? "each" : u;
        }

        /// <summary>
        /// Only "price" and "weight" survive, lower-cased; null, blank and any other value become
        /// "none". For example, "Weight " gives "weight" and "volume" gives "none".
        /// </summary>
        private static string NormalizeEmbeddedType(string embeddedType)
        {
            string e = (embeddedType ?? "none").Trim().ToLowerInvariant();
            if (e != "price" && e != "weight")
                e = "none";
            return e;
        }

        /// <summary>
        /// A category counts only if it belongs to the given store, so an id from another store
        /// fails with "Category not found."
        /// </summary>
        private static void EnsureCategoryExists(MySqlConnection conn, MySqlTransaction tx, long storeId, long categoryId)
        {
            using (var cmd = new MySqlCommand("SELECT id FROM plu_groups WHERE id=@id AND store_id=@sid LIMIT 1;", conn, tx))
            {
                cmd.Parameters.AddWithValue("@id", categoryId);
                cmd.Parameters.AddWithValue("@sid", storeId);
                object o = cmd.ExecuteScalar();
                if (o == null || o == DBNull.Value)
                    throw new Exception("Category not found.");
            }
        }

        /// <summary>
        /// Blank barcodes are skipped. With excludePluId null, any existing row conflicts; with an
        /// id, that product's own rows are ignored. The check spans all stores.
        /// </summary>
        private static void EnsureBarcodeUnique(MySqlConnection conn, MySqlTransaction tx, string barcode, long? excludePluId)
        {
            string b = (barcode ?? String.Empty).Trim();
            if (b.Length == 0) return;
            // @excludeId IS NULL lets one statement serve both create and update.
            using (var cmd = new MySqlCommand("SELECT plu_id FROM plu_barcodes WHERE barcode=@barcode AND (@excludeId IS NULL OR plu_id<>@excludeId) LIMIT 1;", conn, tx))
            {
                cmd.Parameters.AddWithValue("@barcode", b);
                cmd.Parameters.AddWithValue("@excludeId", (object)excludePluId ?? DBNull.Value);
                object o = cmd.ExecuteScalar();
                if (o != null && o != DBNull.Value)
                    throw new Exception("Barcode already assigned to another product.");
            }
        }

        /// <summary>
        /// A code need only be unique within one store; the product being updated is excluded by
        /// its id.
        /// </summary>
        private static void EnsureProductCodeUnique(MySqlConnection conn, MySqlTransaction tx, long storeId, string code, long? excludePluId)
        {
            using (var cmd = new MySqlCommand("SELECT id FROM plu_items WHERE store_id=@sid AND plu_code=@code AND (@excludeId IS NULL OR id<>@excludeId) LIMIT 1;", conn, tx))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@code", code);
                cmd.Parameters.AddWithValue("@excludeId", (object)excludePluId ?? DBNull.Value);
                object o = cmd.ExecuteScalar();
                if (o != null && o != DBNull.Value)
                    throw new Exception("Internal code already exists.");
            }
        }

        /// <summary>
        /// Same pattern for SKUs within one store, excluding the stock item being updated.
        /// </summary>
        private static void EnsureSkuUnique(MySqlConnection conn, MySqlTransaction tx, long storeId, string sku, long? excludeStockItemId)
        {
            using (var cmd = new MySqlCommand("SELECT id FROM stock_items WHERE store_id=@sid AND sku=@sku AND (@excludeId IS NULL OR id<>@excludeId) LIMIT 1;", conn, tx))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@sku", sku);
                cmd.Parameters.AddWithValue("@excludeId", (object)excludeStockItemId ?? DBNull.Value);
                object o = cmd.ExecuteScalar();
                if (o != null && o != DBNull.Value)
                    throw new Exception("Internal code already exists in stock.");
            }
        }

        /// <summary>
        /// Ids of 0 or below return false without running a query.
        /// </summary>
        private static bool StockItemExists(MySqlConnection conn, MySqlTransaction tx, long stockItemId)
        {
            if (stockItemId <= 0) return false;
            using (var cmd = new MySqlCommand("SELECT id FROM stock_items WHERE id=@id LIMIT 1;", conn, tx))
            {
                cmd.Parameters.AddWithValue("@id", stockItemId);
                object o = cmd.ExecuteScalar();
                return !(o == null || o == DBNull.Value);
            }
        }

        /// <summary>
        /// UpdateSimpleProduct calls this when a product has no usable stock item. It first checks
        /// the SKU against every stock item in the store, then inserts the row and returns its id.
        /// </summary>
        private static long CreateStockItem(MySqlConnection conn, MySqlTransaction tx, long storeId, string sku, string name, decimal costPrice, string unit, bool trackStock, bool active, decimal minStock)
        {
            EnsureSkuUnique(conn, tx, storeId, sku, null);
            using (var cmd = new MySqlCommand(@"
INSERT INTO stock_items (store_id, sku, name, cost_price, unit, track_stock, active, min_stock)
VALUES (@sid, @sku, @name, @cost, @unit, @track, @active, @min);", conn, tx))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@sku", sku);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@cost", costPrice);
                cmd.Parameters.AddWithValue("@unit", unit);
                cmd.Parameters.AddWithValue("@track", trackStock ? 1 : 0);
                cmd.Parameters.AddWithValue("@active", active ? 1 : 0);
                cmd.Parameters.AddWithValue("@min", minStock < 0 ? 0 : minStock);
                cmd.ExecuteNonQuery();
                return cmd.LastInsertedId;
            }
        }

        /// <summary>
        /// Holds the minimal product fields the write paths need: ids, store and current code.
        /// EnsureSimpleProductMapping may change StockItemId on it, and UpdateSimpleProduct then
        /// uses the changed value.
        /// </summary>
        private sealed class ProductIdentity
        {
            public long PluId { get; set; }
            public long StoreId { get; set; }
            public long StockItemId { get; set; }
            public string PluCode { get; set; }
        }

        /// <summary>
        /// Reads the product row inside the caller's transaction. It returns null for an unknown id
        /// and sets StockItemId to 0 when the column is NULL.
        /// </summary>
        private static ProductIdentity GetIdentity(MySqlConnection conn, MySqlTransaction tx, long pluId)
        {
            const string sql = @"SELECT id, store_id, stock_item_id, plu_code FROM plu_items WHERE id=@id LIMIT 1;";
            using (var cmd = new MySqlCommand(sql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@id", pluId);
                using (var rdr = cmd.ExecuteReader())
                {
                    if (!rdr.Read()) return null;
                    return new ProductIdentity
                    {
                        PluId = rdr.GetInt64(0),
                        StoreId = rdr.GetInt64(1),
                        StockItemId = rdr.IsDBNull(2) ? 0 : rdr.GetInt64(2),
                        PluCode = rdr.IsDBNull(3) ? "" : rdr.GetString(3),
                    };
                }
            }
        }

        /// <summary>
        /// Accepts a product for the simple edit path only when its links describe one stock item
        /// at ratio 1. With no links, the product is accepted unchanged. With one link at ratio 1,
        /// the product is accepted when the link matches plu_items.stock_item_id, and the linked
        /// stock item is adopted when that column is 0. Anything else throws.
        /// </summary>
        private static void EnsureSimpleProductMapping(MySqlConnection conn, MySqlTransaction tx, ProductIdentity identity)
        {
            int linkCount = 0;
            long mappedStockItemId = 0;
            decimal mappedRatio = 0m;

            const string sql = @"
SELECT stock_item_id, sale_to_stock_ratio
FROM plu_stock_links
WHERE plu_id=@id
ORDER BY stock_item_id;";

            using (var cmd = new MySqlCommand(sql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@id", identity.PluId);
                using (var rdr = cmd.ExecuteReader())
                {
                    // All rows are counted, but only the first one, with the lowest stock_item_id,
                    // is kept. That is enough, since more than one link rejects the product
                    // anyway.
                    while (rdr.Read())
                    {
                        linkCount++;
                        if (linkCount == 1)
                        {
                            mappedStockItemId = rdr.GetInt64(0);
                            mappedRatio = rdr.GetDecimal(1);
                        }
                    }
                }
            }

            if (linkCount == 0)
            {
                return;
            }

            // The ratio is compared with a tolerance of 0.000001, so 1.000000 passes while 1.5 or
            // 6 fails.
            bool simpleMapping = linkCount == 1 &&
                                 Math.Abs(mappedRatio - 1m) < 0.000001m;

            // For example, stock_item_id 0 on the product with one link to stock item 42 at ratio
            // 1 sets StockItemId to 42.
            if (simpleMapping && identity.StockItemId <= 0)
            {
                identity.StockItemId = mappedStockItemId;
                return;
            }

            if (simpleMapping && mappedStockItemId == identity.StockItemId)
            {
                return;
            }

            // Reached for two or more links, for a ratio other than 1, or for one 1:1 link to a
            // stock item other than the one the product records.
            throw new Exception("This product uses an advanced stock mapping and cannot be changed in the simplified Products screen. Contact support to convert it to a standard one-product/one-stock-item mapping.");
        }

        /// <summary>
        /// Picks the lowest-id active store and throws when none is active. Search and
        /// CreateSimpleProduct scope to this store, while updates and stock changes use the store
        /// recorded on the rows.
        /// </summary>
        private static long GetDefaultStoreId(MySqlConnection conn, MySqlTransaction tx)
        {
            using (var cmd = new MySqlCommand("SELECT id FROM stores WHERE active=1 ORDER BY id LIMIT 1;", conn, tx))
            {
                object o = cmd.ExecuteScalar();
                if (o == null || o == DBNull.Value)
                    throw new Exception("No active store found.");
                return Convert.ToInt64(o);
            }
        }

        /// <summary>
        /// Throws when the stock item row is missing; callers have already found a non-zero stock
        /// item id on the product.
        /// </summary>
        private static long GetStoreIdForStockItem(MySqlConnection conn, MySqlTransaction tx, long stockItemId)
        {
            using (var cmd = new MySqlCommand("SELECT store_id FROM stock_items WHERE id=@id LIMIT 1;", conn, tx))
            {
                cmd.Parameters.AddWithValue("@id", stockItemId);
                object o = cmd.ExecuteScalar();
                if (o == null || o == DBNull.Value)
                    throw new Exception("Store not found for product.");
                return Convert.ToInt64(o);
            }
        }

        /// <summary>
        /// A missing row, NULL or any value other than 1 counts as not tracked, and callers then
        /// report that the product does not track stock.
        /// </summary>
        private static bool GetTrackStockForStockItem(MySqlConnection conn, MySqlTransaction tx, long stockItemId)
        {
            using (var cmd = new MySqlCommand("SELECT COALESCE(track_stock, 0) FROM stock_items WHERE id=@id LIMIT 1;", conn, tx))
            {
                cmd.Parameters.AddWithValue("@id", stockItemId);
                object o = cmd.ExecuteScalar();
                if (o == null || o == DBNull.Value)
                    return false;
                return Convert.ToInt32(o) == 1;
            }
        }
    }
}
