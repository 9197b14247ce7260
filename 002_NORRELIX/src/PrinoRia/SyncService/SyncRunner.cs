/*
 * Runs one synchronisation cycle between the local MySQL till database and the online ordering
 * side. The transport is chosen once at construction: either a web API client or an FTPS mailbox.
 * RunOnce opens a single connection, checks that the integration tables exist, and resolves the
 * configured store. It then runs fixed steps in order: expire unpaid collections, project and
 * drain catalogue images and events, import orders and customer accounts, send customer approvals,
 * project and send order status changes, and post a heartbeat. Outbound work is read from outbox
 * tables in id order, and each row is marked either delivered or failed with a delayed retry.
 * Exceptions are not caught at cycle level, so a step that throws ends the cycle.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Web.Script.Serialization;
using MySql.Data.MySqlClient;

namespace PrinoRia.SyncService
{
    /// <summary>
    /// Holds exactly one transport, _api or _mailbox, and never both. Most methods branch on
    /// whether _mailbox is null, and Dispose releases whichever one exists.
    /// </summary>
    internal sealed class SyncRunner : IDisposable
    {
        /// <summary>
        /// Reported as service_version in every heartbeat.
        /// </summary>
        private const string ServiceVersion = "0.2.0";
        /// <summary>
        /// Images are read 20 rows per pass because each row sends a whole file as base64 in its
        /// own request. Catalogue events are read 100 per pass and, over the API, sent together in
        /// one post.
        /// </summary>
        private const int CatalogImageBatchSize = 20;
        private const int CatalogBatchSize = 100;
        /// <summary>
        /// Caps both drain loops. Per cycle this allows at most 100 passes of 20 images (2,000
        /// rows) and 100 passes of 100 catalogue events (10,000 rows); anything left over waits for
        /// the next cycle.
        /// </summary>
        private const int MaximumCatalogDrainPasses = 100;
        private readonly ConnectorConfig _config;
        private readonly ApiClient _api;
        private readonly FtpsMailbox _mailbox;
        private readonly CatalogProjector _catalog;
        private readonly OrderImporter _orders;
        private readonly OrderLifecycleSync _orderLifecycle;
        /// <summary>
        /// Raises the deserializer's length limit to 10 × 1024 × 1024 characters, so that large
        /// stored payload_json values can still be parsed before sending.
        /// </summary>
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer { MaxJsonLength = 10485760 };

        /// <summary>
        /// The transport test ignores case, so "FTPS" also selects the mailbox. Any other value,
        /// including null, selects the API client.
        /// </summary>
        public SyncRunner(ConnectorConfig config)
        {
            _config = config;
            if (string.Equals(config.Transport, "ftps", StringComparison.OrdinalIgnoreCase))
            {
                _mailbox = new FtpsMailbox(config);
            }
            else
            {
                _api = new ApiClient(config);
            }
            _catalog = new CatalogProjector(config);
            _orders = new OrderImporter(config);
            _orderLifecycle = new OrderLifecycleSync();
        }

        /// <summary>
        /// Every step shares one open connection, which the using block closes even when a step
        /// throws. If a step throws, the steps after it and the log line are skipped for this
        /// cycle.
        /// </summary>
        public void RunOnce()
        {
            using (var connection = new MySqlConnection(_config.DbConnectionString))
            {
                connection.Open();
                // Runs before any other query, so a database without the integration migration
                // fails here with a clear message rather than partway through the cycle.
                EnsureIntegrationSchema(connection);
                long storeId = ResolveStoreId(connection);
                // Expiry runs before any projection or delivery, so orders expired in this cycle
                // are already in their new state when status changes are projected further down.
                int expiredOrders = _orderLifecycle.ExpireUnpaidCollections(connection, storeId);
                int catalogQueued = _catalog.Project(connection);
                // Images are drained before catalogue events because the catalogue query skips any
                // product that still has an undelivered image row. Draining images first lets
                // those products go out in the same cycle.
                int images = DrainCatalogImages(connection);
                int catalogDelivered = DrainCatalog(connection);
                int handled = ImportOrders(connection);
                int customersImported = ImportCustomerAccounts(connection);
                int approvalsDelivered = DeliverCustomerApprovals(connection);
                // Projection runs after expiry and order import, so any status changes those steps
                // made are already in the database when it reads them.
                int statusesQueued = _orderLifecycle.ProjectStatusChanges(connection, storeId);
                int statusesDelivered = DeliverOrderStatuses(connection);
                // Sent last, so its pending count reflects what is still undelivered after this
                // cycle's delivery steps.
                SendHeartbeat(connection);
                Log("cycle complete: catalog_queued=" + catalogQueued +
                    "; images_delivered=" + images + "; catalog_delivered=" + catalogDelivered +
                    "; orders_handled=" + handled +
                    "; customers_imported=" + customersImported + "; approvals_delivered=" + approvalsDelivered +
                    "; orders_expired=" + expiredOrders + "; statuses_queued=" + statusesQueued +
                    "; statuses_delivered=" + statusesDelivered);
            }
        }

        /// <summary>
        /// Checks the database connection and the integration tables first. It then tests the
        /// transport: the mailbox has its own test, and over the API a real heartbeat post serves
        /// as the connectivity check.
        /// </summary>
        public void TestConnection()
        {
            using (var connection = new MySqlConnection(_config.DbConnectionString))
            {
                connection.Open();
                EnsureIntegrationSchema(connection);
                if (_mailbox != null)
                {
                    _mailbox.TestConnection();
                }
                else
                {
                    SendHeartbeat(connection);
                }
            }
        }

        /// <summary>
        /// Repeats image delivery until a pass delivers nothing or the pass cap is reached. Failed
        /// rows get a next attempt 60 seconds ahead, so they drop out of the following pass; a pass
        /// where every row fails therefore returns 0 and ends the loop.
        /// </summary>
        private int DrainCatalogImages(MySqlConnection connection)
        {
            int total = 0;
            for (int pass = 0; pass < MaximumCatalogDrainPasses; pass++)
            {
                int delivered = DeliverCatalogImages(connection);
                total += delivered;
                if (delivered == 0)
                {
                    break;
                }
            }
            return total;
        }

        /// <summary>
        /// Same loop as for images. In mailbox mode DeliverCatalog returns the number of rows
        /// attempted rather than delivered. The loop still ends, because failed rows are pushed 60
        /// seconds ahead and are not read again in this cycle.
        /// </summary>
        private int DrainCatalog(MySqlConnection connection)
        {
            int total = 0;
            for (int pass = 0; pass < MaximumCatalogDrainPasses; pass++)
            {
                int delivered = DeliverCatalog(connection);
                total += delivered;
                if (delivered == 0)
                {
                    break;
                }
            }
            return total;
        }

        /// <summary>
        /// Each listed table must exist in the database the connection is currently using
        /// (DATABASE()). The first one missing throws, and the cycle stops before any sync work.
        /// </summary>
        private static void EnsureIntegrationSchema(MySqlConnection connection)
        {
            foreach (string table in new[] { "integration_order_map", "sync_inbox", "sync_outbox", "sync_catalog_projection", "sync_order_status_projection", "sync_state", "sync_failures", "web_order_stock_reservations", "online_customer_accounts", "online_customer_approval_outbox" })
            {
                using (var command = new MySqlCommand("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = @table;", connection))
                {
                    command.Parameters.AddWithValue("@table", table);
                    // The table name is bound as a parameter and matched exactly, so the count is
                    // 1 when the table exists and 0 when it does not.
                    if (Convert.ToInt32(command.ExecuteScalar()) != 1)
                    {
                        throw new InvalidOperationException("Local integration migration 016_public_ordering_integration.sql has not been applied.");
                    }
                }
            }
        }

        private int DeliverCatalog(MySqlConnection connection)
        {
            long storeId = ResolveStoreId(connection);
            var rows = new List<OutboxRow>();
            // Product and store values cannot syntactically depend on a
            // not-yet-delivered image event.  Do not consume their create version
            // before the current image version is delivered and acknowledged.
            const string pendingCatalogSql = @"
SELECT id, event_id, entity_type, external_entity_id, entity_version, payload_sha256, payload_json
FROM sync_outbox o
WHERE o.store_id = @store_id
  AND o.feed = 'catalog' AND o.status IN ('pending','failed')
  AND (o.next_attempt_at IS NULL OR o.next_attempt_at <= UTC_TIMESTAMP())
  AND NOT EXISTS (
    SELECT 1 FROM sync_outbox image_event
    WHERE image_event.store_id = o.store_id
      AND image_event.feed = 'catalog_image'
      AND image_event.external_entity_id = o.external_entity_id
      AND image_event.status <> 'delivered'
  )
ORDER BY o.id LIMIT ";
            const string pendingCatalogTail = ";";
            // Only the LIMIT is concatenated, and it comes from a constant; the store id is passed
            // as a parameter. The NOT EXISTS also blocks a product whose image row is
            // dead-lettered, because any status other than 'delivered' counts.
            using (var command = new MySqlCommand(pendingCatalogSql + CatalogBatchSize + pendingCatalogTail, connection))
            {
                command.Parameters.AddWithValue("@store_id", storeId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new OutboxRow
                        {
                            Id = reader.GetInt64(0),
                            EventId = Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture),
                            EntityType = reader.GetString(2),
                            EntityId = reader.GetString(3),
                            Version = reader.GetInt64(4),
                            PayloadHash = reader.GetString(5),
                            PayloadJson = reader.GetString(6)
                        });
                    }
                }
            }
            // An empty batch returns 0 without any transport call, which is the condition that
            // stops DrainCatalog.
            if (rows.Count == 0)
            {
                return 0;
            }

            var events = new List<object>();
            foreach (var row in rows)
            {
                // The stored payload_json is parsed back into objects, so the event carries a
                // nested JSON object instead of a quoted string. occurred_at is stamped at send
                // time, not at the time the row was queued.
                events.Add(CatalogProjector.Dict(
                    "entity_id", row.EntityId,
                    "entity_type", row.EntityType,
                    "entity_version", row.Version,
                    "event_id", row.EventId,
                    "occurred_at", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    "payload", _serializer.DeserializeObject(row.PayloadJson),
                    "payload_sha256", row.PayloadHash,
                    "schema_version", 1,
                    "store_id", _config.StoreExternalId));
            }

            // Mailbox mode publishes each event as its own file. Failures are isolated per row, so
            // one bad event does not stop the others in the batch.
            if (_mailbox != null)
            {
                for (int index = 0; index < rows.Count; index++)
                {
                    var row = rows[index];
                    try
                    {
                        _mailbox.PublishCatalogEvent(events[index], row.EventId);
                        MarkOutboxDelivered(connection, row.Id);
                    }
                    catch (Exception exception)
                    {
                        MarkOutboxFailure(connection, row, exception.Message);
                    }
                }
                // Returns the batch size even when some rows failed.
                return rows.Count;
            }

            Dictionary<string, object> response;
            try
            {
                // API mode sends the whole batch in one request and matches results back by
                // event_id.
                response = _api.Post("/api/v1/store-sync/catalog/events", CatalogProjector.Dict("events", events));
            }
            catch (Exception exception)
            {
                // When the request itself fails, every row in the batch is marked failed and the
                // exception is rethrown. This ends DrainCatalog and the rest of the cycle.
                foreach (var row in rows)
                {
                    MarkOutboxFailure(connection, row, exception.Message);
                }
                throw;
            }

            object[] responses = ApiClient.AsArray(response.ContainsKey("events") ? response["events"] : null);
            // The lookup ignores case. If the response repeats an event_id, the later entry
            // replaces the earlier one.
            var byEventId = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            foreach (object item in responses)
            {
                var value = ApiClient.AsDictionary(item);
                byEventId[ApiClient.GetString(value, "event_id")] = value;
            }

            int delivered = 0;
            foreach (var row in rows)
            {
                Dictionary<string, object> eventResult;
                if (!byEventId.TryGetValue(row.EventId, out eventResult))
                {
                    // A row the response did not mention is treated as a failure and retried
                    // later, not assumed delivered.
                    MarkOutboxFailure(connection, row, "Cloud response omitted the event result.");
                    continue;
                }
                string result = ApiClient.GetString(eventResult, "result");
                // "duplicate" and "stale" mean the cloud already has this version or a newer one,
                // so they close the row just like "applied". Any other result, including an empty
                // one, falls through to failure.
                if (result == "applied" || result == "duplicate" || result == "stale")
                {
                    using (var update = new MySqlCommand(@"
UPDATE sync_outbox SET status = 'delivered', attempt_count = attempt_count + 1,
delivered_at = UTC_TIMESTAMP(), last_error = NULL, next_attempt_at = NULL WHERE id = @id;", connection))
                    {
                        update.Parameters.AddWithValue("@id", row.Id);
                        update.ExecuteNonQuery();
                    }
                    delivered++;
                }
                else
                {
                    // Uses the cloud's error message when one is given and a generic text
                    // otherwise. MarkOutboxFailure then trims it to 1000 characters.
                    Dictionary<string, object> error = eventResult.ContainsKey("error")
                        ? ApiClient.AsDictionary(eventResult["error"])
                        : null;
                    MarkOutboxFailure(connection, row,
                        error == null ? "Cloud rejected catalogue event." : ApiClient.GetString(error, "message"));
                }
            }
            return delivered;
        }

        /// <summary>
        /// Sends one product image per queued row. Each row's payload names a local file, its
        /// expected SHA-256 and its content type. The file is re-read and re-checked at send time
        /// before its bytes are uploaded.
        /// </summary>
        private int DeliverCatalogImages(MySqlConnection connection)
        {
            long storeId = ResolveStoreId(connection);
            var rows = new List<OutboxRow>();
            using (var command = new MySqlCommand(@"
SELECT id, event_id, entity_type, external_entity_id, entity_version, payload_sha256, payload_json
FROM sync_outbox
WHERE store_id = @store_id
  AND feed = 'catalog_image' AND status IN ('pending','failed')
  AND (next_attempt_at IS NULL OR next_attempt_at <= UTC_TIMESTAMP())
ORDER BY id LIMIT " + CatalogImageBatchSize + ";", connection))
            {
                command.Parameters.AddWithValue("@store_id", storeId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new OutboxRow
                        {
                            Id = reader.GetInt64(0),
                            EventId = Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture),
                            EntityType = reader.GetString(2),
                            EntityId = reader.GetString(3),
                            Version = reader.GetInt64(4),
                            PayloadHash = reader.GetString(5),
                            PayloadJson = reader.GetString(6)
                        });
                    }
                }
            }

            int delivered = 0;
            foreach (var row in rows)
            {
                try
                {
                    var payload = ApiClient.AsDictionary(_serializer.DeserializeObject(row.PayloadJson));
                    string path = ApiClient.GetString(payload, "source_path");
                    string expectedHash = ApiClient.GetString(payload, "content_sha256").ToLowerInvariant();
                    string contentType = ApiClient.GetString(payload, "content_type").ToLowerInvariant();
                    // Each check throws into the per-row catch, which marks only that row failed
                    // and moves on to the next.
                    if (!System.IO.File.Exists(path))
                    {
                        throw new InvalidOperationException("Configured product image file was not found.");
                    }
                    byte[] bytes = System.IO.File.ReadAllBytes(path);
                    // Both an empty file and a file larger than the configured MaxImageBytes are
                    // refused.
                    if (bytes.Length == 0 || bytes.Length > _config.MaxImageBytes)
                    {
                        throw new InvalidOperationException("Configured product image file size is invalid.");
                    }
                    // The file is hashed again now. A mismatch means it was edited after being
                    // queued, so the queued row cannot be delivered as described.
                    if (!string.Equals(CatalogProjector.Sha256(bytes), expectedHash, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Product image changed after it was queued; it will be re-projected.");
                    }
                    // The type derived from the file's current path must equal the type recorded
                    // when the row was queued.
                    if (!string.Equals(CatalogProjector.ContentTypeForPath(path), contentType, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Product image type changed after it was queued.");
                    }
                    // The body carries the file as base64 together with its type and bare file
                    // name. The upload is keyed by the content hash in both transports.
                    var request = CatalogProjector.Dict(
                        "content_base64", Convert.ToBase64String(bytes),
                        "content_type", contentType,
                        "filename", System.IO.Path.GetFileName(path));
                    if (_mailbox != null)
                    {
                        _mailbox.PublishCatalogImage(expectedHash, request);
                    }
                    else
                    {
                        _api.Post("/api/v1/store-sync/catalog/images/" + Uri.EscapeDataString(expectedHash), request);
                    }
                    // Marked delivered only after the publish or post returned without throwing.
                    MarkOutboxDelivered(connection, row.Id);
                    delivered++;
                }
                catch (Exception exception)
                {
                    MarkOutboxFailure(connection, row, exception.Message);
                }
            }
            return delivered;
        }

        /// <summary>
        /// Records a failed delivery on any sync_outbox row and schedules a retry 60 seconds later.
        /// A blank message is replaced with a default, and a long one is cut to 1000 characters to
        /// fit last_error.
        /// </summary>
        private static void MarkOutboxFailure(MySqlConnection connection, OutboxRow row, string message)
        {
            string safeMessage = string.IsNullOrWhiteSpace(message) ? "Catalogue delivery failed." : message;
            if (safeMessage.Length > 1000)
            {
                safeMessage = safeMessage.Substring(0, 1000);
            }
            // MySQL applies SET assignments left to right, so the CASE sees the count before it is
            // incremented. Example: a row with 9 earlier attempts fails again, becomes
            // dead_letter, and ends with attempt_count 10. The select queries only read 'pending'
            // and 'failed', so a dead-lettered row is never retried.
            using (var update = new MySqlCommand(@"
UPDATE sync_outbox
SET status = CASE WHEN attempt_count >= 9 THEN 'dead_letter' ELSE 'failed' END,
    attempt_count = attempt_count + 1,
    next_attempt_at = DATE_ADD(UTC_TIMESTAMP(), INTERVAL 60 SECOND),
    last_error = @error
WHERE id = @id;", connection))
            {
                update.Parameters.AddWithValue("@error", safeMessage);
                update.Parameters.AddWithValue("@id", row.Id);
                update.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Closes a row as delivered: it counts the attempt, clears the error and retry time, and
        /// stamps delivered_at. The catalogue API path runs the same update inline.
        /// </summary>
        private static void MarkOutboxDelivered(MySqlConnection connection, long id)
        {
            using (var update = new MySqlCommand(@"
UPDATE sync_outbox SET status = 'delivered', attempt_count = attempt_count + 1,
delivered_at = UTC_TIMESTAMP(), last_error = NULL, next_attempt_at = NULL WHERE id = @id;", connection))
            {
                update.Parameters.AddWithValue("@id", id);
                update.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Mailbox mode takes up to 50 order files and acknowledges each one after importing it.
        /// API mode pages through pending orders from the stored cursor instead. Both return the
        /// number of orders handled, whatever each import's result.
        /// </summary>
        private int ImportOrders(MySqlConnection connection)
        {
            if (_mailbox != null)
            {
                int imported = 0;
                foreach (var message in _mailbox.ReceiveOrders(50))
                {
                    ImportResult result = _orders.Import(connection, message.Event);
                    _mailbox.PublishAcknowledgement(result, message.FileName);
                    imported++;
                }
                return imported;
            }

            long storeId = ResolveStoreId(connection);
            // Missing cursor state comes back as "0", so the first run starts from the beginning
            // of the feed.
            string cursor = LoadCursor(connection, storeId, "orders");
            var envelope = _api.Get("/api/v1/store-sync/orders/pending?cursor=" + Uri.EscapeDataString(cursor) + "&limit=50");
            object[] events = ApiClient.AsArray(envelope.ContainsKey("events") ? envelope["events"] : null);
            int handled = 0;
            foreach (object item in events)
            {
                var evt = ApiClient.AsDictionary(item);
                // Each event carries the cursor that follows it. It is read before the import but
                // saved only once that event has been imported and acknowledged.
                string nextCursor = ApiClient.GetString(evt, "cursor");
                ImportResult result = _orders.Import(connection, evt);
                // The local order identifiers are sent only when the result is "imported";
                // otherwise they are null. A blank reason is also sent as null.
                _api.Post("/api/v1/store-sync/orders/" + Uri.EscapeDataString(result.ExternalOrderId) + "/acknowledge",
                    CatalogProjector.Dict(
                        "event_id", result.EventId,
                        "local_simple_order_no", result.Result == "imported" ? (object)result.LocalSimpleOrderNo : null,
                        "local_version", 1,
                        "local_web_order_id", result.Result == "imported" ? (object)result.LocalWebOrderId : null,
                        "reason", string.IsNullOrWhiteSpace(result.Reason) ? null : result.Reason,
                        "result", result.Result));
                // Saving after the acknowledgement means a failed import or acknowledgement leaves
                // the cursor on the previous event. The same event is then fetched again next
                // cycle.
                SaveCursor(connection, storeId, "orders", nextCursor, null);
                cursor = nextCursor;
                handled++;
            }
            return handled;
        }

        /// <summary>
        /// Imports online customer accounts, which arrive only through the mailbox; API mode
        /// returns 0. Each message is validated and hash-checked, then recorded in the inbox and
        /// upserted into online_customer_accounts in one transaction. It is acknowledged only after
        /// that transaction commits.
        /// </summary>
        private int ImportCustomerAccounts(MySqlConnection connection)
        {
            if (_mailbox == null)
            {
                return 0;
            }
            int imported = 0;
            foreach (var message in _mailbox.ReceiveCustomers(100))
            {
                var evt = message.Event;
                string eventId = ApiClient.GetString(evt, "event_id");
                string externalId = ApiClient.GetString(evt, "entity_id");
                long version = ApiClient.GetInt64(evt, "entity_version");
                var payload = ApiClient.AsDictionary(evt.ContainsKey("payload") ? evt["payload"] : null);
                Guid ignoredGuid;
                // Both ids must parse as GUIDs, the version must be positive and the payload
                // non-empty. Any invalid message is logged and skipped, so the remaining messages
                // and the rest of the cycle still run.
                if (!Guid.TryParse(eventId, out ignoredGuid) || !Guid.TryParse(externalId, out ignoredGuid) || version <= 0 || payload.Count == 0)
                {
                    Log("Online customer message is invalid: " + message.FileName);
                    continue;
                }
                string hash = ApiClient.GetString(evt, "payload_sha256");
                // The hash is recomputed over a canonical serialisation of the payload and
                // compared case-insensitively with payload_sha256.
                if (!string.Equals(hash, CanonicalJson.Sha256(CanonicalJson.Serialize(payload)), StringComparison.OrdinalIgnoreCase))
                {
                    Log("Online customer payload hash does not match: " + message.FileName);
                    continue;
                }
                // The inbox record and the account upsert commit together, so neither is kept
                // without the other.
                using (var transaction = connection.BeginTransaction())
                {
                    long storeId = ResolveStoreId(connection);
                    // INSERT IGNORE lets a redelivered event go through without error instead of
                    // failing the transaction.
                    using (var inbox = new MySqlCommand(@"
INSERT IGNORE INTO sync_inbox
(event_id,store_id,event_type,external_entity_id,entity_version,payload_sha256,status,applied_at)
VALUES (@event_id,@store_id,'online_customer',@external_id,@version,@hash,'applied',UTC_TIMESTAMP());", connection, transaction))
                    {
                        inbox.Parameters.AddWithValue("@event_id", eventId);
                        inbox.Parameters.AddWithValue("@store_id", storeId);
                        inbox.Parameters.AddWithValue("@external_id", externalId);
                        inbox.Parameters.AddWithValue("@version", version);
                        inbox.Parameters.AddWithValue("@hash", hash);
                        inbox.ExecuteNonQuery();
                    }
                    // Inserts the account, or on a duplicate key overwrites its details, flags and
                    // approval_version with this message's values.
                    using (var insert = new MySqlCommand(@"
INSERT INTO online_customer_accounts
(store_id,external_customer_id,display_name,email,phone,active,pay_on_collection_approved,approval_version,remote_updated_at,last_synced_at)
VALUES (@store_id,@external_id,@name,@email,@phone,@active,@approved,@version,UTC_TIMESTAMP(),UTC_TIMESTAMP())
ON DUPLICATE KEY UPDATE
 display_name=VALUES(display_name), email=VALUES(email), phone=VALUES(phone), active=VALUES(active),
 pay_on_collection_approved=VALUES(pay_on_collection_approved), approval_version=VALUES(approval_version),
 remote_updated_at=UTC_TIMESTAMP(), last_synced_at=UTC_TIMESTAMP();", connection, transaction))
                    {
                        insert.Parameters.AddWithValue("@store_id", storeId);
                        insert.Parameters.AddWithValue("@external_id", externalId);
                        insert.Parameters.AddWithValue("@name", ApiClient.GetString(payload, "display_name"));
                        insert.Parameters.AddWithValue("@email", ApiClient.GetString(payload, "email"));
                        insert.Parameters.AddWithValue("@phone", ApiClient.GetString(payload, "phone"));
                        // A flag that is missing from the payload is stored as 0.
                        insert.Parameters.AddWithValue("@active", payload.ContainsKey("active") && Convert.ToBoolean(payload["active"]) ? 1 : 0);
                        insert.Parameters.AddWithValue("@approved", payload.ContainsKey("pay_on_collection_approved") && Convert.ToBoolean(payload["pay_on_collection_approved"]) ? 1 : 0);
                        insert.Parameters.AddWithValue("@version", version);
                        insert.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
                // Because this comes after Commit, a failure before commit leaves the message
                // unacknowledged.
                _mailbox.PublishCustomerAcknowledgement(eventId, externalId, message.FileName);
                imported++;
            }
            return imported;
        }

        /// <summary>
        /// Publishes locally made pay-on-collection decisions back through the mailbox; API mode
        /// returns 0. Each row is published on its own and then marked delivered, or on failure
        /// marked for a retry.
        /// </summary>
        private int DeliverCustomerApprovals(MySqlConnection connection)
        {
            if (_mailbox == null)
            {
                return 0;
            }
            long storeId = ResolveStoreId(connection);
            var rows = new List<OutboxRow>();
            using (var command = new MySqlCommand(@"
SELECT id,event_id,external_customer_id,pay_on_collection_approved,debtor_account_id,requested_by_name
FROM online_customer_approval_outbox
WHERE store_id=@store_id AND status IN ('pending','failed')
  AND (next_attempt_at IS NULL OR next_attempt_at<=UTC_TIMESTAMP())
ORDER BY id LIMIT 100;", connection))
            {
                command.Parameters.AddWithValue("@store_id", storeId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // OutboxRow fields are reused with other meanings here. Version holds the
                        // approval flag, PayloadJson holds the debtor account id as text or null,
                        // and EntityType holds the requester's name, defaulting to "Back Office".
                        rows.Add(new OutboxRow
                        {
                            Id = reader.GetInt64(0),
                            EventId = reader.GetString(1),
                            EntityId = reader.GetString(2),
                            Version = reader.GetInt64(3),
                            PayloadJson = reader.IsDBNull(4) ? null : reader.GetInt64(4).ToString(CultureInfo.InvariantCulture),
                            EntityType = reader.IsDBNull(5) ? "Back Office" : reader.GetString(5)
                        });
                    }
                }
            }

            int delivered = 0;
            foreach (var row in rows)
            {
                try
                {
                    // Approval is sent as true only when the stored flag is exactly 1.
                    var payload = CatalogProjector.Dict(
                        "external_customer_id", row.EntityId,
                        "pay_on_collection_approved", row.Version == 1,
                        "debtor_account_id", row.PayloadJson,
                        "approved_by", row.EntityType);
                    _mailbox.PublishCustomerApproval(payload, row.EventId);
                    using (var mark = new MySqlCommand(@"
UPDATE online_customer_approval_outbox SET status='delivered',attempt_count=attempt_count+1,
delivered_at=UTC_TIMESTAMP(),last_error=NULL,next_attempt_at=NULL WHERE id=@id;", connection))
                    {
                        mark.Parameters.AddWithValue("@id", row.Id);
                        mark.ExecuteNonQuery();
                    }
                    delivered++;
                }
                catch (Exception exception)
                {
                    // This table backs off for 5 minutes per failure. It checks the incremented
                    // count, so the 10th failure turns the row into dead_letter, the same
                    // threshold as sync_outbox.
                    using (var mark = new MySqlCommand(@"
UPDATE online_customer_approval_outbox SET status=IF(attempt_count+1>=10,'dead_letter','failed'),
attempt_count=attempt_count+1,last_error=@error,next_attempt_at=DATE_ADD(UTC_TIMESTAMP(), INTERVAL 5 MINUTE) WHERE id=@id;", connection))
                    {
                        mark.Parameters.AddWithValue("@id", row.Id);
                        mark.Parameters.AddWithValue("@error", exception.Message);
                        mark.ExecuteNonQuery();
                    }
                }
            }
            return delivered;
        }

        /// <summary>
        /// Sends queued order status changes one row at a time, using the shared outbox helpers for
        /// the 60-second retry and the dead-letter rule. Over the API, each change is posted to the
        /// path of its own order's external id.
        /// </summary>
        private int DeliverOrderStatuses(MySqlConnection connection)
        {
            long storeId = ResolveStoreId(connection);
            var rows = new List<OutboxRow>();
            using (var command = new MySqlCommand(@"
SELECT id,event_id,entity_type,external_entity_id,entity_version,payload_sha256,payload_json
FROM sync_outbox WHERE store_id=@store_id AND feed='order_status'
AND status IN ('pending','failed') AND (next_attempt_at IS NULL OR next_attempt_at<=UTC_TIMESTAMP())
ORDER BY id LIMIT 100;", connection))
            {
                command.Parameters.AddWithValue("@store_id", storeId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new OutboxRow{
                            Id=reader.GetInt64(0), EventId=reader.GetString(1), EntityType=reader.GetString(2),
                            EntityId=reader.GetString(3), Version=reader.GetInt64(4), PayloadHash=reader.GetString(5), PayloadJson=reader.GetString(6)
                        });
                    }
                }
            }
            int delivered = 0;
            foreach (var row in rows)
            {
                try
                {
                    // Parsed so the change is sent as a JSON object. Unreadable JSON fails only
                    // this row.
                    object payload = _serializer.DeserializeObject(row.PayloadJson);
                    if (_mailbox != null)
                    {
                        _mailbox.PublishOrderStatus(payload, row.EventId);
                    }
                    else
                    {
                        _api.Post("/api/v1/store-sync/orders/" + Uri.EscapeDataString(row.EntityId) + "/status", payload);
                    }
                    MarkOutboxDelivered(connection, row.Id);
                    delivered++;
                }
                catch (Exception exception)
                {
                    MarkOutboxFailure(connection, row, exception.Message);
                }
            }
            return delivered;
        }

        /// <summary>
        /// Reports liveness with the undelivered outbox count, the order cursor, the machine name,
        /// the expected migration name and the service identity.
        /// </summary>
        private void SendHeartbeat(MySqlConnection connection)
        {
            long storeId = ResolveStoreId(connection);
            string cursor = LoadCursor(connection, storeId, "orders");
            long pending;
            // Counts only 'pending' and 'failed' rows in the three outbound feeds, so
            // dead-lettered rows are not included in catalog_pending.
            using (var command = new MySqlCommand("SELECT COUNT(*) FROM sync_outbox WHERE store_id=@store_id AND feed IN ('catalog','catalog_image','order_status') AND status IN ('pending','failed');", connection))
            {
                command.Parameters.AddWithValue("@store_id", storeId);
                pending = Convert.ToInt64(command.ExecuteScalar());
            }
            var request = CatalogProjector.Dict(
                "catalog_pending", pending,
                "details", CatalogProjector.Dict("host", Environment.MachineName),
                "local_schema_version", "016_public_ordering_integration.sql",
                "order_cursor", cursor,
                "service_instance_id", _config.ServiceInstanceId,
                "service_version", ServiceVersion);
            if (_mailbox != null)
            {
                _mailbox.PublishHeartbeat(request);
            }
            else
            {
                _api.Post("/api/v1/store-sync/heartbeat", request);
            }
        }

        /// <summary>
        /// Looks up the active store whose code matches the configured StoreCode. This runs again
        /// in each step rather than being cached. It throws when no active store matches, which
        /// stops whichever step called it.
        /// </summary>
        private long ResolveStoreId(MySqlConnection connection)
        {
            using (var command = new MySqlCommand(
                "SELECT id FROM stores WHERE code = @code AND active = 1 LIMIT 1;", connection))
            {
                command.Parameters.AddWithValue("@code", _config.StoreCode);
                object value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value)
                {
                    throw new InvalidOperationException("Configured active store was not found.");
                }
                return Convert.ToInt64(value);
            }
        }

        /// <summary>
        /// Reads a feed's stored cursor. It returns "0" when there is no row or the value is NULL.
        /// </summary>
        private static string LoadCursor(MySqlConnection connection, long storeId, string feed)
        {
            using (var command = new MySqlCommand(
                "SELECT cursor_value FROM sync_state WHERE store_id = @store_id AND feed = @feed LIMIT 1;", connection))
            {
                command.Parameters.AddWithValue("@store_id", storeId);
                command.Parameters.AddWithValue("@feed", feed);
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? "0" : Convert.ToString(value);
            }
        }

        /// <summary>
        /// Upserts one feed's cursor row. Each save stamps both last_attempt_at and last_success_at
        /// with the current time, and a blank error is stored as NULL.
        /// </summary>
        private void SaveCursor(MySqlConnection connection, long storeId, string feed, string cursor, string error)
        {
            using (var command = new MySqlCommand(@"
INSERT INTO sync_state
(store_id, feed, cursor_value, last_attempt_at, last_success_at, service_instance_id, last_error)
VALUES (@store_id, @feed, @cursor, UTC_TIMESTAMP(), UTC_TIMESTAMP(), @instance, @error)
ON DUPLICATE KEY UPDATE cursor_value = VALUES(cursor_value), last_attempt_at = VALUES(last_attempt_at),
last_success_at = VALUES(last_success_at), service_instance_id = VALUES(service_instance_id), last_error = VALUES(last_error);", connection))
            {
                command.Parameters.AddWithValue("@store_id", storeId);
                command.Parameters.AddWithValue("@feed", feed);
                command.Parameters.AddWithValue("@cursor", cursor);
                command.Parameters.AddWithValue("@instance", _config.ServiceInstanceId);
                command.Parameters.AddWithValue("@error", string.IsNullOrWhiteSpace(error) ? (object)DBNull.Value : error);
                command.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Writes to the console, prefixed with a UTC round-trip timestamp.
        /// </summary>
        private static void Log(string message)
        {
            Console.WriteLine(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + message);
        }

        /// <summary>
        /// Only one transport is ever created, so one of these checks always skips.
        /// </summary>
        public void Dispose()
        {
            if (_api != null)
            {
                _api.Dispose();
            }
            if (_mailbox != null)
            {
                _mailbox.Dispose();
            }
        }

        /// <summary>
        /// Row buffer filled by the select loops before any sending, so the reader is closed before
        /// the update commands run. The approval outbox gives some fields different meanings.
        /// </summary>
        private sealed class OutboxRow
        {
            public long Id;
            public string EventId;
            public string EntityType;
            public string EntityId;
            public long Version;
            public string PayloadHash;
            public string PayloadJson;
        }
    }
}
