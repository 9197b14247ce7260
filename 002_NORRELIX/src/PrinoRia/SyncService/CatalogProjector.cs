/*
 * Projects the configured store, its product groups and its products into outbox rows inside one
 * database transaction. A row is queued only when the entity's content hash differs from the one
 * last recorded. Project loads the store, then each group, then each product joined with its
 * sellable stock, and passes every entity to QueueIfChanged. QueueIfChanged compares hashes in
 * sync_catalog_projection, bumps the version and inserts a pending sync_outbox row. Product photos
 * are hashed from disk by LoadImage and queued on a separate catalog_image feed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;

namespace PrinoRia.SyncService
{
    /// <summary>
    /// Holds no state apart from the config; each Project call does one full pass and returns how
    /// many outbox rows it inserted.
    /// </summary>
    internal sealed class CatalogProjector
    {
        private readonly ConnectorConfig _config;
        public CatalogProjector(ConnectorConfig config) { _config = config; }

        /// <summary>
        /// Returns the number of outbox rows inserted in this pass, or zero when nothing changed.
        /// The connection must already be open with no transaction in progress. If any step throws,
        /// the using block disposes the uncommitted transaction, so no projection or outbox row
        /// from the pass is kept.
        /// </summary>
        public int Project(MySqlConnection connection)
        {
            using (var transaction = connection.BeginTransaction())
            {
                var store = LoadStore(connection, transaction);
                // The store uses the entity id store:<id>. A blank address, email, logo path or
                // phone becomes null, so an empty string and a missing value hash the same.
                int queued = QueueIfChanged(connection, transaction, store.Id, "store", "store:" + store.Id, Dict(
                    "address", NullIfEmpty(store.Address), "code", store.Code, "email", NullIfEmpty(store.Email),
                    "logo_url", NullIfEmpty(store.LogoPath), "name", store.Name, "phone", NullIfEmpty(store.Phone)));

                // Groups are read fully into a list before any QueueIfChanged call because the
                // reader must be closed before other commands can run on the same connection.
                var categories = new List<CategoryProjection>();
                using (var command = new MySqlCommand("SELECT id, name, active FROM plu_groups WHERE store_id = @store_id ORDER BY id;", connection, transaction))
                {
                    command.Parameters.AddWithValue("@store_id", store.Id);
                    using (var reader = command.ExecuteReader())
                        while (reader.Read()) categories.Add(new CategoryProjection { Id = reader.GetInt64(0), Name = reader.GetString(1), Active = reader.GetBoolean(2) });
                }
                foreach (var category in categories)
                    queued += QueueIfChanged(connection, transaction, store.Id, "category", "category:" + category.Id, Dict("active", category.Active, "local_group_id", category.Id, "name", category.Name));

                var products = new List<ProductProjection>();
                // Sellable stock is the balance minus all active reservations for the stock item,
                // clamped at zero. For example, 10 on hand with 4 reserved gives 6, and 3 on hand
                // with 5 reserved gives 0. A product without a stock item gets a null unit,
                // track_stock 0 and quantity 0. A null online_visible counts as visible.
                using (var command = new MySqlCommand(@"
SELECT p.id, p.plu_code, p.name, p.group_id, p.selling_price, p.scalable, p.image_path, p.active,
       s.unit, COALESCE(s.track_stock, 0),
       GREATEST(0, COALESCE(sb.qty_on_hand, 0) - COALESCE(r.qty_reserved, 0)),
       COALESCE(p.online_visible, 1)
FROM plu_items p
LEFT JOIN stock_items s ON s.id = p.stock_item_id
LEFT JOIN stock_balances sb ON sb.stock_item_id = s.id
LEFT JOIN (
    SELECT stock_item_id, SUM(qty_reserved) AS qty_reserved
    FROM web_order_stock_reservations
    WHERE status = 'active'
    GROUP BY stock_item_id
) r ON r.stock_item_id = s.id
WHERE p.store_id = @store_id
ORDER BY p.id;", connection, transaction))
                {
                    command.Parameters.AddWithValue("@store_id", store.Id);
                    // PLU code and name are read without a null check, so those columns must hold
                    // values; a missing unit falls back to each.
                    using (var reader = command.ExecuteReader())
                        while (reader.Read()) products.Add(new ProductProjection {
                            Id = reader.GetInt64(0), PluCode = reader.GetString(1), Name = reader.GetString(2), GroupId = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3),
                            Price = reader.GetDecimal(4), Scalable = reader.GetBoolean(5), ImagePath = reader.IsDBNull(6) ? null : reader.GetString(6), Active = reader.GetBoolean(7),
                            Unit = reader.IsDBNull(8) ? "each" : reader.GetString(8), TrackStock = reader.GetBoolean(9), OnHand = reader.GetDecimal(10), OnlineVisible = reader.GetBoolean(11) });
                }
                // One timestamp is shared by every product in the pass. QueueIfChanged leaves it
                // out of the change hash, so an unchanged product is not queued again just because
                // time moved on.
                var capturedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                foreach (var product in products)
                {
                    ImageProjection image = LoadImage(product.ImagePath);
                    if (image == null)
                    {
                        // With no usable image, any pending, failed or dead-letter image event for
                        // this product is retired instead of queuing anything.
                        ClearPendingImage(connection, transaction, store.Id, "product:" + product.Id);
                    }
                    else
                    {
                        // Image events reuse the entity id product:<id> but have the entity type
                        // product_image, so they keep their own projection row and version. The
                        // source path is left out of the hash, so an identical file found at a new
                        // path does not queue a new event.
                        queued += QueueIfChanged(connection, transaction, store.Id, "product_image", "product:" + product.Id, Dict(
                            "content_sha256", image.ContentSha256, "content_type", image.ContentType, "filename", image.FileName,
                            "source_path", image.SourcePath), "catalog_image");
                    }
                    // Tracked products publish on-hand times the configured ratio, never below
                    // zero; untracked products publish 0. For example, 7 on hand at ratio 0.5
                    // gives 3.5. Floor rounding turns that into 3 unless the product is scalable,
                    // in which case the fraction is kept.
                    decimal availableQuantity = product.TrackStock
                        ? Math.Max(0, product.OnHand * _config.AvailabilityRatio.Value)
                        : 0.0M;
                    if (string.Equals(_config.AvailabilityRounding, "floor", StringComparison.OrdinalIgnoreCase) && !product.Scalable)
                        availableQuantity = Math.Floor(availableQuantity);
                    // A product is public only when the config publishes active products and the
                    // product is both active and marked visible online.
                    bool publicVisible = _config.PublishAllActiveProducts.Value && product.Active && product.OnlineVisible;
                    // Price goes out in minor units, rounded half away from zero: 12.345 becomes
                    // 1234.5 and then 1235. The product carries the image hash, which ties it to
                    // the separately queued image event. Its category id uses the same
                    // category:<id> form as the group events.
                    queued += QueueIfChanged(connection, transaction, store.Id, "product", "product:" + product.Id, Dict(
                        "active", product.Active, "available_qty", availableQuantity, "captured_at", capturedAt,
                        "category_external_id", product.GroupId == null ? null : "category:" + product.GroupId.Value,
                        "currency", "ZAR", "image_path", null, "image_sha256", image == null ? null : image.ContentSha256,
                        "local_group_id", product.GroupId, "local_plu_id", product.Id, "name", product.Name,
                        "offer", null, "plu_code", product.PluCode,
                        "price_minor", (long)Math.Round(product.Price * 100.0M, 0, MidpointRounding.AwayFromZero),
                        "public_visible", publicVisible, "scalable", product.Scalable, "track_stock", product.TrackStock,
                        "unit", string.IsNullOrWhiteSpace(product.Unit) ? "each" : product.Unit));
                }
                // Commit makes the projection versions and outbox rows visible together and
                // releases the row locks taken by FOR UPDATE.
                transaction.Commit();
                return queued;
            }
        }

        /// <summary>
        /// Picks the first active store whose code equals the configured code. It throws when none
        /// exists, which aborts the whole pass before anything is written.
        /// </summary>
        private StoreProjection LoadStore(MySqlConnection connection, MySqlTransaction transaction)
        {
            using (var command = new MySqlCommand("SELECT id, code, name, address, phone, email, store_logo_path FROM stores WHERE code = @code AND active = 1 LIMIT 1;", connection, transaction))
            {
                command.Parameters.AddWithValue("@code", _config.StoreCode);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("Configured active store was not found.");
                    return new StoreProjection { Id = reader.GetInt64(0), Code = reader.GetString(1), Name = reader.GetString(2), Address = reader.IsDBNull(3) ? null : reader.GetString(3), Phone = reader.IsDBNull(4) ? null : reader.GetString(4), Email = reader.IsDBNull(5) ? null : reader.GetString(5), LogoPath = reader.IsDBNull(6) ? null : reader.GetString(6) };
                }
            }
        }

        /// <summary>
        /// Returns 1 when a new outbox row was inserted, and 0 when the content hash matches the
        /// last projected one. The hash ignores captured_at and source_path, but the stored payload
        /// and its payload hash include them. A first sighting becomes version 1, and each later
        /// change increments the stored version.
        /// </summary>
        private static int QueueIfChanged(MySqlConnection connection, MySqlTransaction transaction, long storeId, string entityType, string entityId, Dictionary<string, object> payload, string feed = "catalog")
        {
            // The copy lets the volatile keys be removed without altering the payload that is
            // serialized into the outbox.
            var comparablePayload = new Dictionary<string, object>(payload, StringComparer.Ordinal);
            comparablePayload.Remove("captured_at");
            comparablePayload.Remove("source_path");
            string sourceHash = CanonicalJson.Sha256(CanonicalJson.Serialize(comparablePayload));
            long currentVersion = 0;
            string currentHash = null;
            // FOR UPDATE locks an existing projection row until commit, so a concurrent pass
            // reading the same entity waits rather than reading the same version.
            using (var command = new MySqlCommand(@"
SELECT entity_version, source_sha256
FROM sync_catalog_projection
WHERE store_id = @store_id AND entity_type = @entity_type AND external_entity_id = @entity_id
FOR UPDATE;", connection, transaction))
            {
                command.Parameters.AddWithValue("@store_id", storeId);
                command.Parameters.AddWithValue("@entity_type", entityType);
                command.Parameters.AddWithValue("@entity_id", entityId);
                using (var reader = command.ExecuteReader()) if (reader.Read()) { currentVersion = reader.GetInt64(0); currentHash = reader.GetString(1); }
            }
            // Compared without regard to hex case. A missing projection row leaves currentHash
            // null, which never matches, so the entity is queued.
            if (string.Equals(sourceHash, currentHash, StringComparison.OrdinalIgnoreCase)) return 0;
            long version = currentVersion + 1;
            string eventId = Guid.NewGuid().ToString();
            string json = CanonicalJson.Serialize(payload);
            string jsonHash = CanonicalJson.Sha256(json);
            // Creates the projection row on first sighting and otherwise overwrites its version,
            // hash and time in place.
            using (var command = new MySqlCommand(@"
INSERT INTO sync_catalog_projection
(store_id, entity_type, external_entity_id, entity_version, source_sha256, projected_at)
VALUES (@store_id, @entity_type, @entity_id, @version, @source_hash, UTC_TIMESTAMP())
ON DUPLICATE KEY UPDATE entity_version = VALUES(entity_version), source_sha256 = VALUES(source_sha256),
projected_at = VALUES(projected_at);", connection, transaction))
            {
                command.Parameters.AddWithValue("@store_id", storeId);
                command.Parameters.AddWithValue("@entity_type", entityType);
                command.Parameters.AddWithValue("@entity_id", entityId);
                command.Parameters.AddWithValue("@version", version);
                command.Parameters.AddWithValue("@source_hash", sourceHash);
                command.ExecuteNonQuery();
            }
            // Before a new image event is queued, older image events for the same product that
            // were never delivered are marked delivered, so only the newest image remains to send.
            if (string.Equals(feed, "catalog_image", StringComparison.Ordinal))
            {
                using (var command = new MySqlCommand(@"
UPDATE sync_outbox SET status = 'delivered', delivered_at = UTC_TIMESTAMP(),
last_error = 'Superseded by a newer product image.', next_attempt_at = NULL
WHERE store_id = @store_id AND feed = 'catalog_image' AND external_entity_id = @entity_id
  AND status IN ('pending','failed','dead_letter');", connection, transaction))
                {
                    command.Parameters.AddWithValue("@store_id", storeId);
                    command.Parameters.AddWithValue("@entity_id", entityId);
                    command.ExecuteNonQuery();
                }
            }
            // Each insert gets a fresh GUID as its event id and starts as pending.
            using (var command = new MySqlCommand(@"
INSERT INTO sync_outbox
(event_id, store_id, feed, entity_type, external_entity_id, entity_version, payload_sha256, payload_json, status)
VALUES (@event_id, @store_id, @feed, @entity_type, @entity_id, @version, @hash, @payload, 'pending');", connection, transaction))
            {
                command.Parameters.AddWithValue("@event_id", eventId);
                command.Parameters.AddWithValue("@store_id", storeId);
                command.Parameters.AddWithValue("@feed", feed);
                command.Parameters.AddWithValue("@entity_type", entityType);
                command.Parameters.AddWithValue("@entity_id", entityId);
                command.Parameters.AddWithValue("@version", version);
                command.Parameters.AddWithValue("@hash", jsonHash);
                command.Parameters.AddWithValue("@payload", json);
                command.ExecuteNonQuery();
            }
            return 1;
        }

        /// <summary>
        /// Returns null for several cases, all of which the caller treats as no image: a blank
        /// path, a path that cannot be resolved, an extension other than jpg, jpeg, png or webp, a
        /// missing or empty file, a file above MaxImageBytes, or a read failure. Relative paths
        /// resolve against ImageBasePath, or against the application base directory when that is
        /// blank.
        /// </summary>
        private ImageProjection LoadImage(string configuredPath)
        {
            if (string.IsNullOrWhiteSpace(configuredPath)) return null;
            string fullPath;
            try
            {
                fullPath = Path.IsPathRooted(configuredPath)
                    ? Path.GetFullPath(configuredPath)
                    : Path.GetFullPath(Path.Combine(string.IsNullOrWhiteSpace(_config.ImageBasePath) ? AppDomain.CurrentDomain.BaseDirectory : _config.ImageBasePath, configuredPath));
            }
            catch { return null; }
            string contentType = ContentTypeForPath(fullPath);
            if (contentType == null || !File.Exists(fullPath)) return null;
            var info = new FileInfo(fullPath);
            // Size is checked from file metadata before reading, so oversized files are never
            // loaded. With the 5 MB default, a file of 5,242,881 bytes is rejected.
            if (info.Length <= 0 || info.Length > _config.MaxImageBytes) return null;
            byte[] bytes;
            try { bytes = File.ReadAllBytes(fullPath); }
            catch { return null; }
            return new ImageProjection { SourcePath = fullPath, FileName = Path.GetFileName(fullPath), ContentType = contentType, ContentSha256 = Sha256(bytes) };
        }

        /// <summary>
        /// Marks unsent image events for the product as delivered, with a note and no next attempt
        /// time, so they drop out of the retry queue. When any were retired, the stored image hash
        /// is blanked so the same image is queued again once it can be read.
        /// </summary>
        private static void ClearPendingImage(MySqlConnection connection, MySqlTransaction transaction, long storeId, string entityId)
        {
            using (var command = new MySqlCommand(@"
UPDATE sync_outbox SET status = 'delivered', delivered_at = UTC_TIMESTAMP(),
last_error = 'Product image was removed.', next_attempt_at = NULL
WHERE store_id = @store_id AND feed = 'catalog_image' AND external_entity_id = @entity_id
  AND status IN ('pending','failed','dead_letter');", connection, transaction))
            {
                command.Parameters.AddWithValue("@store_id", storeId);
                command.Parameters.AddWithValue("@entity_id", entityId);
                if (command.ExecuteNonQuery() == 0) return;
            }
            using (var command = new MySqlCommand(@"
UPDATE sync_catalog_projection SET source_sha256 = ''
WHERE store_id = @store_id AND entity_type = 'product_image' AND external_entity_id = @entity_id;", connection, transaction))
            {
                command.Parameters.AddWithValue("@store_id", storeId);
                command.Parameters.AddWithValue("@entity_id", entityId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Maps by extension only, ignoring case, so .JPG is accepted; file contents are not
        /// inspected.
        /// </summary>
        internal static string ContentTypeForPath(string path)
        {
            string extension = Path.GetExtension(path ?? string.Empty).ToLowerInvariant();
            if (extension == ".jpg" || extension == ".jpeg") return "image/jpeg";
            if (extension == ".png") return "image/png";
            if (extension == ".webp") return "image/webp";
            return null;
        }

        internal static string Sha256(byte[] bytes)
        {
            // Produces 64 lowercase hex characters with no separators.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Pairs alternating key and value arguments. Keys must be strings or the cast throws, and
        /// a repeated key keeps its last value.
        /// </summary>
        internal static Dictionary<string, object> Dict(params object[] values)
        {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            for (int i = 0; i < values.Length; i += 2) result[(string)values[i]] = values[i + 1];
            return result;
        }
        /// <summary>
        /// Returns object so the result can sit directly among Dict arguments; whitespace-only text
        /// also becomes null.
        /// </summary>
        private static object NullIfEmpty(string value) { return string.IsNullOrWhiteSpace(value) ? null : value; }

        private sealed class StoreProjection { public long Id; public string Code, Name, Address, Phone, Email, LogoPath; }
        /// <summary>
        /// OnHand already has active reservations subtracted and is never negative.
        /// </summary>
        private sealed class ProductProjection { public long Id; public string PluCode, Name, ImagePath, Unit; public long? GroupId; public decimal Price, OnHand; public bool Scalable, Active, TrackStock, OnlineVisible; }
        private sealed class ImageProjection { public string SourcePath, FileName, ContentType, ContentSha256; }

        private sealed class CategoryProjection { public long Id; public string Name; public bool Active; }
    }
}
