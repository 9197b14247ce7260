/*
 * Provides the back-office reads and writes against MySQL for price lookup items, goods received
 * vouchers and the store profile. PLU saves and GRV postings each run inside one transaction on
 * the caller's connection and commit only at the end, so a thrown exception leaves none of that
 * call's writes committed. Reads open one reader at a time and close it before the next command on
 * the same connection, since MySql.Data allows only one open reader per connection. The store
 * profile combines one row from the stores table with per-store key/value settings. Each setting
 * is parsed with a fallback default, and some are clamped to a range.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal static partial class DbHelper
    {
        /// <summary>
        /// Returns true when at least one tax rate has this name, compared case-insensitively
        /// because both sides are lowered in SQL. A null or DBNull scalar means no row matched.
        /// </summary>
        private static bool TaxRateExists(MySqlConnection conn, string name)
        {
            using (var cmd = new MySqlCommand("SELECT id FROM tax_rates WHERE LOWER(name)=LOWER(@name) LIMIT 1", conn))
            {
                cmd.Parameters.AddWithValue("@name", name);
                var v = cmd.ExecuteScalar();
                return v != null && v != DBNull.Value;
            }
        }

        // ---------- PLU (Price Lookup) ----------

        public static List<PluListItem> GetPluList(MySqlConnection conn)
        {
            // Builds the grid list of all PLUs, ordered by plu_code as text, so "10" sorts before
            // "9".
            var list = new List<PluListItem>();

            // LEFT JOIN keeps PLUs that have no group or point at a missing group; their group
            // name column is NULL and becomes an empty string below.
            string sql = @"
SELECT p.id, p.plu_code, p.name, p.selling_price, g.name, p.active
FROM plu_items p
LEFT JOIN plu_groups g ON g.id = p.group_id
ORDER BY p.plu_code;";

            using var cmd = new MySqlCommand(sql, conn);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // A NULL active column counts as active (1), the same default GetPluById uses.
                list.Add(new PluListItem
                {
                    Id = r.GetInt64(0),
                    Code = r.IsDBNull(1) ? "" : r.GetString(1),
                    Name = r.IsDBNull(2) ? "" : r.GetString(2),
                    Price1 = r.IsDBNull(3) ? 0m : r.GetDecimal(3),
                    GroupName = r.IsDBNull(4) ? "" : r.GetString(4),
                    Active = r.IsDBNull(5) ? 1 : r.GetInt32(5)
                });
            }
            return list;
        }

        /// <summary>
        /// Loads one PLU in four steps: the main row, then price levels 2 and 3, the first barcode,
        /// and the stock links. It returns null when the id has no row, and it runs the later
        /// queries only for a found item.
        /// </summary>
        public static PluItem GetPluById(MySqlConnection conn, long id)
        {
            PluItem item = null;

            string sql = @"
SELECT p.id, p.plu_code, p.name, p.group_id, p.stock_item_id, p.selling_price,
       p.tax_rate_id, p.scalable, p.embedded_type, p.active
FROM plu_items p
WHERE p.id=@id
LIMIT 1;";

            // Each reader sits in its own using block so it is closed before the next command runs
            // on the same connection.
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    item = new PluItem
                    {
                        Id = r.GetInt64(0),
                        Code = r.IsDBNull(1) ? "" : r.GetString(1),
                        Name = r.IsDBNull(2) ? "" : r.GetString(2),
                        GroupId = r.IsDBNull(3) ? (long?)null : r.GetInt64(3),
                        StockItemId = r.IsDBNull(4) ? (long?)null : r.GetInt64(4),
                        Price1 = r.IsDBNull(5) ? 0m : r.GetDecimal(5),
                        TaxRateId = r.IsDBNull(6) ? (long?)null : r.GetInt64(6),
                        Scalable = (!r.IsDBNull(7) && r.GetInt32(7) == 1),
                        EmbeddedType = r.IsDBNull(8) ? "none" : r.GetString(8),
                        Active = r.IsDBNull(9) || r.GetInt32(9) == 1
                    };
                }
            }

            // Stops here so the price, barcode and link queries never run for a missing item.
            if (item == null) return null;

            // Prices (if prices_enabled)
            using (var cmdP = new MySqlCommand("SELECT price_level, price FROM plu_prices WHERE plu_id=@id AND price_level IN (2,3)", conn))
            {
                cmdP.Parameters.AddWithValue("@id", id);
                using var rp = cmdP.ExecuteReader();
                while (rp.Read())
                {
                    // A level 2 or 3 with no row leaves Price2 or Price3 at whatever the PluItem
                    // already held. Levels other than 2 and 3 are filtered out in SQL.
                    int lvl = rp.IsDBNull(0) ? 0 : rp.GetInt32(0);
                    decimal val = rp.IsDBNull(1) ? 0m : rp.GetDecimal(1);
                    if (lvl == 2) item.Price2 = val;
                    if (lvl == 3) item.Price3 = val;
                }
            }

            // Barcode (1 per item)
            using (var cmdB = new MySqlCommand("SELECT barcode FROM plu_barcodes WHERE plu_id=@id ORDER BY id LIMIT 1", conn))
            {
                cmdB.Parameters.AddWithValue("@id", id);
                var b = cmdB.ExecuteScalar();
                // Only the lowest-id barcode is read, because ORDER BY id LIMIT 1 picks it.
                // SavePlu stores at most one barcode per item.
                if (b != null && b != DBNull.Value) item.Barcode = Convert.ToString(b);
            }

            // Menu explosion links
            string sqlL = @"
SELECT l.stock_item_id, s.sku, s.name, l.sale_to_stock_ratio
FROM plu_stock_links l
JOIN stock_items s ON s.id = l.stock_item_id
WHERE l.plu_id=@id;";
            // The inner JOIN drops links whose stock item row no longer exists. A NULL ratio is
            // read as 1, so one sale maps to one stock unit.
            using (var cmdL = new MySqlCommand(sqlL, conn))
            {
                cmdL.Parameters.AddWithValue("@id", id);
                using var rl = cmdL.ExecuteReader();
                while (rl.Read())
                {
                    item.MenuExplosion.Add(new MenuExplosionLink
                    {
                        StockItemId = rl.GetInt64(0),
                        Sku = rl.IsDBNull(1) ? "" : rl.GetString(1),
                        Name = rl.IsDBNull(2) ? "" : rl.GetString(2),
                        Ratio = rl.IsDBNull(3) ? 1m : rl.GetDecimal(3)
                    });
                }
            }

            return item;
        }

        /// <summary>
        /// Suggests the next code as the largest all-digit plu_code plus one. Codes with any
        /// non-digit are ignored by the REGEXP filter. For example, with codes "7", "12" and "A5",
        /// MAX is 12 and the result is "13". With no numeric codes, MAX yields NULL and the result
        /// is "1".
        /// </summary>
        public static string GetNextPluCode(MySqlConnection conn)
        {
            // Best-effort: find max numeric plu_code; fallback to "1".
            string sql = @"SELECT MAX(CAST(plu_code AS UNSIGNED)) FROM plu_items WHERE plu_code REGEXP '^[0-9]+$'";
            using var cmd = new MySqlCommand(sql, conn);
            var v = cmd.ExecuteScalar();
            if (v == null || v == DBNull.Value) return "1";
            long max = Convert.ToInt64(v);
            return (max + 1).ToString();
        }

        /// <summary>
        /// Inserts the PLU when Id is 0 and updates it otherwise. It then replaces the level 2/3
        /// prices, the barcode and the stock links wholesale, using delete-then-insert, and returns
        /// the item's id.
        /// </summary>
        public static long SavePlu(MySqlConnection conn, PluItem item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));

            // Every statement below passes tx, so the header, prices, barcode and links commit
            // together at the end or not at all.
            using var tx = conn.BeginTransaction();
            // The store id is written only on insert; updates leave an existing PLU's store_id
            // unchanged.
            long storeId = GetDefaultStoreId(conn, tx);

            // halo is always written as 0 for new rows. A blank EmbeddedType is stored as "none".
            if (item.Id == 0)
            {
                string ins = @"
INSERT INTO plu_items (store_id, plu_code, name, group_id, stock_item_id, selling_price, tax_rate_id, halo, scalable, embedded_type, active)
VALUES (@sid, @code, @name, @gid, @stock, @price, @tax, 0, @scalable, @embed, @active);";
                using var cmd = new MySqlCommand(ins, conn, tx);
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@code", item.Code);
                cmd.Parameters.AddWithValue("@name", item.Name);
                cmd.Parameters.AddWithValue("@gid", (object)item.GroupId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@stock", (object)item.StockItemId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@price", item.Price1);
                cmd.Parameters.AddWithValue("@tax", (object)item.TaxRateId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@scalable", item.Scalable ? 1 : 0);
                cmd.Parameters.AddWithValue("@embed", string.IsNullOrWhiteSpace(item.EmbeddedType) ? "none" : item.EmbeddedType);
                cmd.Parameters.AddWithValue("@active", item.Active ? 1 : 0);
                cmd.ExecuteNonQuery();
                // The generated id is written back into the caller's object, because every later
                // step keys on item.Id.
                item.Id = cmd.LastInsertedId;
            }
            else
            {
                // plu_code is not in the SET list, so a PLU's code can only be set when it is
                // first inserted.
                string upd = @"
UPDATE plu_items
SET name=@name,
    group_id=@gid,
    stock_item_id=@stock,
    selling_price=@price,
    tax_rate_id=@tax,
    scalable=@scalable,
    embedded_type=@embed,
    active=@active
WHERE id=@id;";
                using var cmd = new MySqlCommand(upd, conn, tx);
                cmd.Parameters.AddWithValue("@id", item.Id);
                cmd.Parameters.AddWithValue("@name", item.Name);
                cmd.Parameters.AddWithValue("@gid", (object)item.GroupId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@stock", (object)item.StockItemId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@price", item.Price1);
                cmd.Parameters.AddWithValue("@tax", (object)item.TaxRateId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@scalable", item.Scalable ? 1 : 0);
                cmd.Parameters.AddWithValue("@embed", string.IsNullOrWhiteSpace(item.EmbeddedType) ? "none" : item.EmbeddedType);
                cmd.Parameters.AddWithValue("@active", item.Active ? 1 : 0);
                cmd.ExecuteNonQuery();
            }

            // Prices
            using (var del = new MySqlCommand("DELETE FROM plu_prices WHERE plu_id=@id AND price_level IN (2,3);", conn, tx))
            {
                del.Parameters.AddWithValue("@id", item.Id);
                del.ExecuteNonQuery();
            }

            // Both levels are always reinserted, even when their value is zero, so after a save
            // levels 2 and 3 each have exactly one row.
            using (var ins = new MySqlCommand("INSERT INTO plu_prices (plu_id, price_level, price) VALUES (@id, @lvl, @price);", conn, tx))
            {
                // One command is built with typed parameters and run twice, changing only the
                // level and price values between runs.
                ins.Parameters.Add("@id", MySqlDbType.Int64).Value = item.Id;
                ins.Parameters.Add("@lvl", MySqlDbType.Int32);
                ins.Parameters.Add("@price", MySqlDbType.Decimal);

                ins.Parameters["@lvl"].Value = 2;
                ins.Parameters["@price"].Value = item.Price2;
                ins.ExecuteNonQuery();

                ins.Parameters["@lvl"].Value = 3;
                ins.Parameters["@price"].Value = item.Price3;
                ins.ExecuteNonQuery();
            }

            // Barcode
            using (var del = new MySqlCommand("DELETE FROM plu_barcodes WHERE plu_id=@id;", conn, tx))
            {
                del.Parameters.AddWithValue("@id", item.Id);
                del.ExecuteNonQuery();
            }

            // A blank or whitespace barcode just leaves the item with no barcode, since its old
            // rows were already deleted above.
            if (!string.IsNullOrWhiteSpace(item.Barcode))
            {
                // Excludes this PLU's own id, so only another PLU holding the same barcode counts
                // as a clash. The exception escapes before Commit, so the earlier deletes and
                // writes in this save are not committed either.
                using (var chk = new MySqlCommand("SELECT plu_id FROM plu_barcodes WHERE barcode=@barcode AND plu_id<>@id LIMIT 1", conn, tx))
                {
                    chk.Parameters.AddWithValue("@barcode", item.Barcode);
                    chk.Parameters.AddWithValue("@id", item.Id);
                    var other = chk.ExecuteScalar();
                    if (other != null && other != DBNull.Value)
                        throw new Exception("Barcode already assigned to another PLU.");
                }

                using (var ins = new MySqlCommand("INSERT INTO plu_barcodes (plu_id, barcode) VALUES (@id, @barcode);", conn, tx))
                {
                    ins.Parameters.AddWithValue("@id", item.Id);
                    ins.Parameters.AddWithValue("@barcode", item.Barcode);
                    ins.ExecuteNonQuery();
                }
            }

            // Explosion links
            using (var del = new MySqlCommand("DELETE FROM plu_stock_links WHERE plu_id=@id;", conn, tx))
            {
                del.Parameters.AddWithValue("@id", item.Id);
                del.ExecuteNonQuery();
            }

            // A null MenuExplosion saves the item with no links. An empty list has the same
            // effect.
            if (item.MenuExplosion != null)
            {
                foreach (var link in item.MenuExplosion)
                {
                    using var ins = new MySqlCommand(@"INSERT INTO plu_stock_links (plu_id, stock_item_id, sale_to_stock_ratio)
VALUES (@id, @sid, @ratio);", conn, tx);
                    ins.Parameters.AddWithValue("@id", item.Id);
                    ins.Parameters.AddWithValue("@sid", link.StockItemId);
                    // A zero or negative ratio is stored as 1, e.g. a ratio of -2 becomes 1.
                    ins.Parameters.AddWithValue("@ratio", link.Ratio <= 0 ? 1 : link.Ratio);
                    ins.ExecuteNonQuery();
                }
            }

            // Commit happens only after every step has succeeded.
            tx.Commit();
            return item.Id;
        }

        // ---------- GRV ----------

        public static GrvResult InsertGrv(MySqlConnection conn, long? supplierId, string supplierName, string invoice, string delivery, decimal defaultVatRate, bool pricesIncludeVat, bool updateCost, List<GrvItem> items)
        {
            // Posts a goods received voucher in one transaction. It writes a header with the
            // summed totals, and for each line it writes an item row and a stock movement. When
            // updateCost is set, it also overwrites each stock item's cost_price. Any failure on
            // any line throws before Commit, so no part of the GRV is committed.
            using var tx = conn.BeginTransaction();

            long storeId = GetDefaultStoreId(conn, tx);
            // The store's VAT registration decides, further down, which unit cost is written when
            // updateCost is set.
            bool storeVatRegistered = GetStoreVatRegistered(conn, tx, storeId);

            // The header totals are plain sums of the line fields supplied by the caller and are
            // not recomputed here. They are summed before any line is checked against stock.
            decimal totalExVat = 0m;
            decimal totalVat = 0m;
            decimal totalIncVat = 0m;
            foreach (var it in items)
            {
                totalExVat += it.LineTotalExVat;
                totalVat += it.LineVatAmount;
                totalIncVat += it.LineTotalIncVat;
            }

            // The voucher number comes from the local clock to the second, in the form
            // GRV-yyyyMMdd-HHmmss, and is also the value returned to the caller.
            string grvNo = "GRV-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");

            long grvId;
            using (var cmd = new MySqlCommand(@"INSERT INTO grv_headers
(store_id, grv_no, supplier_id, supplier_name, invoice_no, delivery_note, default_vat_rate, prices_include_vat, vat_percent, subtotal_ex_vat, subtotal, vat_amount, total_inc_vat, total, update_cost)
VALUES
(@store_id, @no, @supplier_id, @sup, @inv, @del, @default_vat_rate, @prices_include_vat, @vat_percent, @sub_ex, @sub, @vat_amt, @tot_inc, @tot, @upd);", conn, tx))
            {
                cmd.Parameters.AddWithValue("@store_id", storeId);
                cmd.Parameters.AddWithValue("@no", grvNo);
                cmd.Parameters.AddWithValue("@supplier_id", (object)supplierId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@sup", supplierName);
                cmd.Parameters.AddWithValue("@inv", invoice);
                cmd.Parameters.AddWithValue("@del", delivery);
                cmd.Parameters.AddWithValue("@default_vat_rate", defaultVatRate);
                cmd.Parameters.AddWithValue("@prices_include_vat", pricesIncludeVat ? 1 : 0);
                // vat_percent stores the rate as a percentage, e.g. a defaultVatRate of 0.15 is
                // stored as 15. default_vat_rate keeps the fraction.
                cmd.Parameters.AddWithValue("@vat_percent", defaultVatRate * 100m);
                cmd.Parameters.AddWithValue("@sub_ex", totalExVat);
                cmd.Parameters.AddWithValue("@sub", totalExVat); // legacy compatibility
                cmd.Parameters.AddWithValue("@vat_amt", totalVat);
                cmd.Parameters.AddWithValue("@tot_inc", totalIncVat);
                cmd.Parameters.AddWithValue("@tot", totalIncVat); // legacy compatibility
                cmd.Parameters.AddWithValue("@upd", updateCost ? 1 : 0);
                cmd.ExecuteNonQuery();
                grvId = cmd.LastInsertedId;
            }

            // Each line is resolved to a stock item, checked, stored and moved in turn, so a
            // failure on a later line still leaves nothing committed.
            foreach (var it in items)
            {
                var stockItem = it.StockItem;
                // Uses the stock item already attached to the line if there is one; otherwise it
                // looks up by SKU in the GRV's store and throws if none is found. The resolved item, its id and a
                // fallback description are written back onto the caller's GrvItem.
                if (stockItem == null && !TryGetStockBySkuAndStore(conn, storeId, it.Sku, out stockItem))
                    throw new Exception("Stock item not found for SKU: " + it.Sku);
                it.StockItem = stockItem;
                it.StockItemId = stockItem.Id;
                it.Description = string.IsNullOrWhiteSpace(it.Description) ? stockItem.Name : it.Description;

                // Runs only for items with TrackStock equal to 1 and a negative quantity. It throws
                // when the quantity would take on-hand stock below zero. For example, with 3 on hand
                // and a quantity of -5, the result is -2 and the call throws. With -10 on hand and a
                // quantity of 4, no check runs and the receipt is booked.
                if (stockItem.TrackStock == 1 && it.Qty < 0m)
                {
                    decimal onHand = GetStockOnHand(conn, stockItem.Id, tx);
                    if (onHand + it.Qty < 0m)
                        throw new Exception("Insufficient stock for SKU: " + it.Sku);
                }

                using (var insertItem = new MySqlCommand(@"INSERT INTO grv_items
(grv_id, stock_item_id, sku, description, taxable, vat_rate, price_includes_vat, cost_input, cost_ex_vat, cost_inc_vat, qty, line_total_ex_vat, line_vat_amount, line_total_inc_vat, cost, line_total)
VALUES
(@gid, @sid, @sku, @desc, @taxable, @vat_rate, @price_includes_vat, @cost_input, @cost_ex_vat, @cost_inc_vat, @qty, @line_total_ex_vat, @line_vat_amount, @line_total_inc_vat, @cost, @total);", conn, tx))
                {
                    insertItem.Parameters.AddWithValue("@gid", grvId);
                    insertItem.Parameters.AddWithValue("@sid", stockItem.Id);
                    insertItem.Parameters.AddWithValue("@sku", it.Sku);
                    insertItem.Parameters.AddWithValue("@desc", it.Description);
                    insertItem.Parameters.AddWithValue("@taxable", it.Taxable ? 1 : 0);
                    insertItem.Parameters.AddWithValue("@vat_rate", it.VatRate);
                    insertItem.Parameters.AddWithValue("@price_includes_vat", it.PriceIncludesVat ? 1 : 0);
                    insertItem.Parameters.AddWithValue("@cost_input", it.CostInput);
                    insertItem.Parameters.AddWithValue("@cost_ex_vat", it.CostExVat);
                    insertItem.Parameters.AddWithValue("@cost_inc_vat", it.CostIncVat);
                    insertItem.Parameters.AddWithValue("@qty", it.Qty);
                    insertItem.Parameters.AddWithValue("@line_total_ex_vat", it.LineTotalExVat);
                    insertItem.Parameters.AddWithValue("@line_vat_amount", it.LineVatAmount);
                    insertItem.Parameters.AddWithValue("@line_total_inc_vat", it.LineTotalIncVat);
                    insertItem.Parameters.AddWithValue("@cost", it.CostInput);
                    insertItem.Parameters.AddWithValue("@total", it.LineTotalIncVat);
                    insertItem.ExecuteNonQuery();
                }
                // The movement's sign follows the line quantity. Zero or positive quantities are
                // recorded as transfer_in, and negative ones as transfer_out with the negative
                // delta.
                var moveReason = it.Qty >= 0m ? "transfer_in" : "transfer_out";

                using (var insertMovement = new MySqlCommand(@"INSERT INTO stock_movements (store_id, stock_item_id, qty_delta, reason)
VALUES (@store_id, @sid, @qty, @reason);", conn, tx))
                {
                    insertMovement.Parameters.AddWithValue("@store_id", storeId);
                    insertMovement.Parameters.AddWithValue("@sid", stockItem.Id);
                    insertMovement.Parameters.AddWithValue("@qty", it.Qty);
                    insertMovement.Parameters.AddWithValue("@reason", moveReason);
                    insertMovement.ExecuteNonQuery();
                }

                // Optional cost update
                if (updateCost)
                {
                    // Picks the unit cost to store. A taxable line at a VAT-registered store uses
                    // the ex-VAT cost, and a taxable line at a non-registered store uses the
                    // inc-VAT cost. A non-taxable line always uses the ex-VAT cost. For example,
                    // with ex 100 and inc 115, the stored cost is 100, 115 or 100 respectively.
                    decimal unit = it.Taxable
                        ? (storeVatRegistered ? it.CostExVat : it.CostIncVat)
                        : it.CostExVat;

                    using var upd = new MySqlCommand("UPDATE stock_items SET cost_price=@c WHERE id=@id", conn, tx);
                    upd.Parameters.AddWithValue("@c", unit);
                    upd.Parameters.AddWithValue("@id", stockItem.Id);
                    upd.ExecuteNonQuery();
                }
            }

            // Only after every line has been written does the transaction commit.
            tx.Commit();
            return new GrvResult { GrvNo = grvNo };
        }

        /// <summary>
        /// Returns null when the default store row is missing. Otherwise it fills the profile's
        /// SMS, web-order printing and online-ordering fields from per-store config keys, each read
        /// with its own fallback default.
        /// </summary>
        public static StoreProfile GetStoreProfile(MySqlConnection conn)
        {
            // Passes no transaction, so these reads run outside any transaction.
            long storeId = GetDefaultStoreId(conn, null);
            StoreProfile profile = GetStoreProfileById(conn, storeId);
            if (profile == null)
                return null;
            // Flags are true only when the stored value is exactly "1". Values such as "true" or
            // "yes" read as false.
            profile.SmsEnabled = string.Equals(GetConfigValue(conn, storeId, "sms_winsms_enabled", "0"), "1", StringComparison.OrdinalIgnoreCase);
            profile.SmsWinSmsApiKey = GetConfigValue(conn, storeId, "sms_winsms_apikey", "");
            profile.SmsWinSmsUser = GetConfigValue(conn, storeId, "sms_winsms_user", "");
            profile.SmsWinSmsPassword = GetConfigValue(conn, storeId, "sms_winsms_password", "");
            profile.SmsSummaryNumbers = GetConfigValue(conn, storeId, "sms_summary_numbers", "");
            profile.SmsOrderTemplate = GetConfigValue(conn, storeId, "sms_order_template", "Hello {customer_name}, your order number is {order_no}. Please keep this number for collection at {store_name}.");
            profile.SmsDayEndEnabled = string.Equals(GetConfigValue(conn, storeId, "sms_day_end_enabled", "0"), "1", StringComparison.OrdinalIgnoreCase);
            profile.SmsDayEndTime = GetConfigValue(conn, storeId, "sms_day_end_time", "20:00");
            profile.SmsDayEndTemplate = GetConfigValue(conn, storeId, "sms_day_end_template", "{store_name} day end {report_date}: Gross Sales R{gross_sales}; Returns R{refunds_total}; Net Sales R{net_sales}; Txns {transactions}; Cash R{cash_total}; Card R{card_total}; Expenses R{expenses_total}; Net Cash R{net_cash}.");
            profile.WebOrderPrintEnabled = string.Equals(GetConfigValue(conn, storeId, "web_order_print_enabled", "0"), "1", StringComparison.OrdinalIgnoreCase);
            profile.WebOrderPrinterName = GetConfigValue(conn, storeId, "web_order_printer_name", "");
            var widthRaw = GetConfigValue(conn, storeId, "web_order_print_paper_width", "80");
            int paperWidth;
            // Only 58 and 80 are accepted as paper widths. Any other number or unparsable text
            // becomes 80, e.g. "72" becomes 80.
            if (!int.TryParse(widthRaw, out paperWidth) || (paperWidth != 58 && paperWidth != 80))
                paperWidth = 80;
            var copiesRaw = GetConfigValue(conn, storeId, "web_order_print_copies", "1");
            int copies;
            if (!int.TryParse(copiesRaw, out copies))
                copies = 1;
            profile.WebOrderPrintPaperWidth = paperWidth;
            // Copies are clamped to the range 1 to 5, e.g. "9" becomes 5, "0" becomes 1, and "abc"
            // first falls back to 1.
            profile.WebOrderPrintCopies = Math.Max(1, Math.Min(5, copies));
            profile.OnlineOrderingEnabled = string.Equals(GetConfigValue(conn, storeId, "online_ordering_enabled", "0"), "1", StringComparison.OrdinalIgnoreCase);
            profile.OnlineOrderingTransport = GetConfigValue(conn, storeId, "online_ordering_transport", "https");
            profile.OnlineOrderingBaseUrl = GetConfigValue(conn, storeId, "online_ordering_base_url", "");
            profile.OnlineOrderingStoreExternalId = GetConfigValue(conn, storeId, "online_ordering_store_external_id", "");
            profile.OnlineOrderingKeyId = GetConfigValue(conn, storeId, "online_ordering_key_id", "");
            profile.OnlineOrderingSecretProtected = GetConfigValue(conn, storeId, "online_ordering_secret_protected", "");
            profile.OnlineOrderingAvailabilityRounding = GetConfigValue(conn, storeId, "online_ordering_availability_rounding", "floor");
            // Unlike the other flags, this one defaults to "1", so a missing key means true.
            profile.OnlineOrderingPublishAllActive = string.Equals(GetConfigValue(conn, storeId, "online_ordering_publish_all_active", "1"), "1", StringComparison.OrdinalIgnoreCase);
            profile.OnlineOrderingImageBasePath = GetConfigValue(conn, storeId, "online_ordering_image_base_path", "");
            decimal availabilityRatio;
            // Parsed with the invariant culture so the decimal point is always ".". A value that
            // fails to parse falls back to 0.5, and the result is not range-clamped.
            if (!decimal.TryParse(GetConfigValue(conn, storeId, "online_ordering_availability_ratio", "0.5"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out availabilityRatio))
                availabilityRatio = 0.5m;
            profile.OnlineOrderingAvailabilityRatio = availabilityRatio;
            int pollSeconds;
            // Falls back to 60 when the value fails to parse; it is not clamped, so zero or
            // negative values pass through.
            if (!int.TryParse(GetConfigValue(conn, storeId, "online_ordering_poll_seconds", "60"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out pollSeconds))
                pollSeconds = 60;
            profile.OnlineOrderingPollSeconds = pollSeconds;
            profile.OnlineOrderingFtpsHost = GetConfigValue(conn, storeId, "online_ordering_ftps_host", "");
            profile.OnlineOrderingFtpsUsername = GetConfigValue(conn, storeId, "online_ordering_ftps_username", "");
            profile.OnlineOrderingFtpsPasswordProtected = GetConfigValue(conn, storeId, "online_ordering_ftps_password_protected", "");
            profile.OnlineOrderingFtpsRootPath = GetConfigValue(conn, storeId, "online_ordering_ftps_root_path", "");
            int ftpsPort;
            if (!int.TryParse(GetConfigValue(conn, storeId, "online_ordering_ftps_port", "21"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out ftpsPort))
                ftpsPort = 21;
            // The port is clamped to the TCP range 1 to 65535, e.g. "70000" becomes 65535 and "0"
            // becomes 1.
            profile.OnlineOrderingFtpsPort = Math.Max(1, Math.Min(65535, ftpsPort));
            return profile;
        }

        /// <summary>
        /// Reads a single store row into a profile and returns null when the id has no row.
        /// Config-based fields are left for GetStoreProfile to fill.
        /// </summary>
        public static StoreProfile GetStoreProfileById(MySqlConnection conn, long storeId)
        {
            StoreProfile profile = null;
            // COALESCE turns a NULL vat_registered into 0 (not registered) and a NULL purchase VAT
            // rate into 0.15 at the SQL level.
            using (var cmd = new MySqlCommand(@"
SELECT id, code, name, address, phone, email, store_logo_path, vat_number, registration_number, manager_name, COALESCE(vat_registered, 0), COALESCE(default_purchase_vat_rate, 0.1500)
FROM stores
WHERE id=@id
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@id", storeId);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                        return null;
                    // Missing code and name get the fallbacks "S01" and "Main Store", and other
                    // text columns become empty strings. VatRegistered is true only when the
                    // column holds 1.
                    profile = new StoreProfile
                    {
                        Id = r.GetInt64(0),
                        Code = r.IsDBNull(1) ? "S01" : r.GetString(1),
                        Name = r.IsDBNull(2) ? "Main Store" : r.GetString(2),
                        Address = r.IsDBNull(3) ? "" : r.GetString(3),
                        Phone = r.IsDBNull(4) ? "" : r.GetString(4),
                        Email = r.IsDBNull(5) ? "" : r.GetString(5),
                        StoreLogoPath = r.IsDBNull(6) ? "" : r.GetString(6),
                        VatNumber = r.IsDBNull(7) ? "" : r.GetString(7),
                        RegistrationNumber = r.IsDBNull(8) ? "" : r.GetString(8),
                        ManagerName = r.IsDBNull(9) ? "" : r.GetString(9),
                        VatRegistered = !r.IsDBNull(10) && r.GetInt32(10) == 1,
                        DefaultPurchaseVatRate = r.IsDBNull(11) ? 0.15m : r.GetDecimal(11)
                    };
                }
            }
            if (profile == null)
                return null;
            return profile;
        }
    }
}
