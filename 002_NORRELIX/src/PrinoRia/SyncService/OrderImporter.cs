/*
 * Imports one pending pay-on-collection order event into MySQL inside a single transaction, using
 * the connection the caller passes in. The envelope is checked first; then the inbox lookup, the
 * order-map lookup, the item checks, order numbering and all inserts share that connection and
 * transaction. A sync_inbox row keyed by event ID is written as 'processing' and later updated
 * with the final result JSON, so a replayed event returns the stored result instead of importing
 * again. An integration_order_map row per external order makes a second event for an already
 * imported order return the earlier local IDs. Rejections are committed just like imports, while
 * exceptions leave the transaction uncommitted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;
using MySql.Data.MySqlClient;

namespace PrinoRia.SyncService
{
    /// <summary>
    /// Turns one event envelope into either a new local web order with stock reservations or a
    /// recorded rejection; the only instance state is the connector configuration used to find the
    /// store.
    /// </summary>
    internal sealed class OrderImporter
    {
        /// <summary>
        /// Read only by ResolveStoreId, whose StoreCode selects the store that every inserted row
        /// belongs to.
        /// </summary>
        private readonly ConnectorConfig _config;

        public OrderImporter(ConnectorConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Malformed envelopes throw before any transaction starts; once the transaction is open,
        /// every business rejection commits an inbox row, so a retry of the same event gets the
        /// same answer.
        /// </summary>
        public ImportResult Import(
            MySqlConnection connection,
            Dictionary<string, object> envelope)
        {
            string eventId = ApiClient.GetString(envelope, "event_id");
            string externalId = ApiClient.GetString(envelope, "entity_id");
            long entityVersion = ApiClient.GetInt64(envelope, "entity_version");
            // The hash is lowercased once here, so the inbox stores it in one case and later
            // comparisons against it stay consistent.
            string payloadHash = ApiClient.GetString(envelope, "payload_sha256").ToLowerInvariant();
            Dictionary<string, object> payload = ApiClient.AsDictionary(
                envelope.ContainsKey("payload") ? envelope["payload"] : null);

            // The parsed GUID is thrown away; both IDs only have to be in a valid GUID format.
            Guid guidValue;
            if (!Guid.TryParse(eventId, out guidValue)
                || !Guid.TryParse(externalId, out guidValue)
                || entityVersion <= 0
                || payload.Count == 0)
                throw new InvalidOperationException("Pending order event envelope is invalid.");

            // The hash is taken over a canonical re-serialization of the parsed payload rather
            // than the raw text, so the sender must hash the same canonical form.
            string canonicalPayload = CanonicalJson.Serialize(payload);
            if (!string.Equals(CanonicalJson.Sha256(canonicalPayload), payloadHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Pending order payload hash does not match.");
            // Ties the payload to its envelope: an event whose entity_id names a different order
            // than its payload fails here, before anything is written.
            if (!string.Equals(
                ApiClient.GetString(payload, "external_order_id"),
                externalId,
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Pending order entity ID does not match its payload.");

            // Disposing an uncommitted MySqlTransaction rolls it back, so any exception below
            // undoes the inbox row, the counter bump and the partial inserts together.
            using (MySqlTransaction transaction = connection.BeginTransaction())
            {
                long storeId = ResolveStoreId(connection, transaction);
                // A stored result for this event ID is returned as is; if the same ID arrives with
                // a different hash, LoadInboxResult throws instead.
                ImportResult existingInbox = LoadInboxResult(connection, transaction, eventId, payloadHash);
                if (existingInbox != null)
                {
                    transaction.Commit();
                    return existingInbox;
                }

                // This row must exist before any FinishInbox call, because FinishInbox only
                // updates by event_id and never inserts.
                using (MySqlCommand insertInbox = new MySqlCommand(@"
INSERT INTO sync_inbox
(event_id, store_id, event_type, external_entity_id, entity_version, payload_sha256, status)
VALUES (@event_id, @store_id, 'public_order', @external_id, @version, @hash, 'processing');",
                    connection, transaction))
                {
                    insertInbox.Parameters.AddWithValue("@event_id", eventId);
                    insertInbox.Parameters.AddWithValue("@store_id", storeId);
                    insertInbox.Parameters.AddWithValue("@external_id", externalId);
                    insertInbox.Parameters.AddWithValue("@version", entityVersion);
                    insertInbox.Parameters.AddWithValue("@hash", payloadHash);
                    insertInbox.ExecuteNonQuery();
                }

                // A new event for an order that is already mapped creates no second order; it
                // returns the earlier local IDs, whatever the event's entity_version, tagged with
                // this event's ID.
                ImportResult existingMap = LoadExistingMap(connection, transaction, externalId);
                if (existingMap != null)
                {
                    existingMap.EventId = eventId;
                    FinishInbox(connection, transaction, eventId, existingMap);
                    transaction.Commit();
                    return existingMap;
                }

                Dictionary<string, object> payment = ApiClient.AsDictionary(
                    payload.ContainsKey("payment") ? payload["payment"] : null);
                // The test flag only changes the note prefix below; test orders are otherwise
                // imported and reserve stock like real ones.
                bool isTest = payload.ContainsKey("is_test") && Convert.ToBoolean(payload["is_test"]);
                // These are exact, case-sensitive matches, so "Collection" or "zar" is rejected.
                if (ApiClient.GetString(payload, "fulfilment_mode") != "collection"
                    || ApiClient.GetString(payment, "mode") != "pay_on_collection"
                    || ApiClient.GetString(payment, "status") != "payment_due"
                    || ApiClient.GetString(payment, "currency") != "ZAR")
                {
                    ImportResult rejected = ImportResult.Rejected(
                        eventId, externalId, "Only collection orders that are payable in store can be imported.");
                    FinishInbox(connection, transaction, eventId, rejected);
                    transaction.Commit();
                    return rejected;
                }

                // The first failing line rejects the whole order, and nothing is reserved or
                // inserted until every line passes.
                ValidationResult validation = ValidateItems(connection, transaction, storeId, payload);
                if (!validation.Accepted)
                {
                    ImportResult rejected = ImportResult.Rejected(eventId, externalId, validation.Reason);
                    FinishInbox(connection, transaction, eventId, rejected);
                    transaction.Commit();
                    return rejected;
                }

                // The payment amount must equal the sum of the validated line totals exactly; for
                // example lines of 2500 and 1299 minor units need amount_minor 3799.
                long grandTotalMinor = ApiClient.GetInt64(payment, "amount_minor");
                if (validation.TotalMinor != grandTotalMinor)
                {
                    ImportResult rejected = ImportResult.Rejected(
                        eventId, externalId, "Order total does not match its item snapshots.");
                    FinishInbox(connection, transaction, eventId, rejected);
                    transaction.Commit();
                    return rejected;
                }

                // With the four-character prefix and a 30-character limit, the public reference
                // can be at most 26 characters long.
                string publicReference = ApiClient.GetString(payload, "public_reference");
                string orderRef = "PUB-" + publicReference;
                if (publicReference.Length == 0 || orderRef.Length > 30)
                {
                    ImportResult rejected = ImportResult.Rejected(
                        eventId, externalId, "Public order reference is invalid.");
                    FinishInbox(connection, transaction, eventId, rejected);
                    transaction.Commit();
                    return rejected;
                }

                // The counter update happens inside this transaction, and the deadline rejections
                // below still commit, so a number drawn here stays used even if the order is then
                // rejected.
                long simpleOrderNo = NextSimpleOrderNo(connection, transaction, storeId);
                Dictionary<string, object> customer = ApiClient.AsDictionary(
                    payload.ContainsKey("customer") ? payload["customer"] : null);
                string customerName = ApiClient.GetString(customer, "name");
                string customerPhone = ApiClient.GetString(customer, "phone");
                DateTime collectionExpiresAt;
                // AssumeUniversal treats a value without an offset as UTC, and AdjustToUniversal
                // converts one that carries an offset, so the result can be compared with
                // DateTime.UtcNow; a value ending in +02:00 becomes two hours earlier.
                if (!DateTime.TryParse(
                    ApiClient.GetString(payload, "collection_expires_at"),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out collectionExpiresAt))
                {
                    ImportResult rejected = ImportResult.Rejected(
                        eventId, externalId, "Collection deadline is missing or invalid.");
                    FinishInbox(connection, transaction, eventId, rejected);
                    transaction.Commit();
                    return rejected;
                }
                // A deadline equal to the current instant already counts as expired.
                if (collectionExpiresAt <= DateTime.UtcNow)
                {
                    ImportResult rejected = ImportResult.Rejected(
                        eventId, externalId, "Collection deadline has already expired.");
                    FinishInbox(connection, transaction, eventId, rejected);
                    transaction.Commit();
                    return rejected;
                }
                string notes = ApiClient.GetString(payload, "notes");
                long totalMinor = grandTotalMinor;
                // The note is limited to 255 characters including its prefix, so long customer
                // notes are cut at the end.
                string orderNote = (isTest ? "[TEST PUBLIC] " : "[PUBLIC] ") + notes;
                if (orderNote.Length > 255)
                    orderNote = orderNote.Substring(0, 255);

                long localWebOrderId;
                using (MySqlCommand insertOrder = new MySqlCommand(@"
INSERT INTO web_orders
(store_id, order_no, simple_order_no, created_by, customer_name, customer_phone, notes,
 payment_mode, payment_status, collection_expires_at, status, total, created_at, updated_at)
VALUES
(@store_id, @order_no, @simple_order_no, NULL, @customer_name, @customer_phone, @notes,
 'pay_on_collection', 'payment_due', @collection_expires_at, 'new', @total, NOW(), NOW());",
                    connection, transaction))
                {
                    insertOrder.Parameters.AddWithValue("@store_id", storeId);
                    insertOrder.Parameters.AddWithValue("@order_no", orderRef);
                    insertOrder.Parameters.AddWithValue("@simple_order_no", simpleOrderNo);
                    // Blank or whitespace-only names and phone numbers are stored as NULL rather
                    // than as empty strings.
                    insertOrder.Parameters.AddWithValue("@customer_name", string.IsNullOrWhiteSpace(customerName) ? (object)DBNull.Value : customerName);
                    insertOrder.Parameters.AddWithValue("@customer_phone", string.IsNullOrWhiteSpace(customerPhone) ? (object)DBNull.Value : customerPhone);
                    insertOrder.Parameters.AddWithValue("@notes", orderNote);
                    insertOrder.Parameters.AddWithValue("@collection_expires_at", collectionExpiresAt);
                    // Money is carried in minor units and stored as decimal major units, so 3799
                    // becomes 37.99.
                    insertOrder.Parameters.AddWithValue("@total", totalMinor / 100m);
                    insertOrder.ExecuteNonQuery();
                    // The new order's ID keys the reservation, item and map rows inserted below.
                    localWebOrderId = insertOrder.LastInsertedId;
                }

                // If an insert hits an existing key, the quantity is added to the existing row and
                // the row is made active again, with its release and conversion fields cleared.
                using (MySqlCommand reserve = new MySqlCommand(@"
INSERT INTO web_order_stock_reservations
(web_order_id, stock_item_id, qty_reserved, status, reserved_at)
VALUES (@web_order_id, @stock_item_id, @qty, 'active', UTC_TIMESTAMP())
ON DUPLICATE KEY UPDATE qty_reserved = qty_reserved + VALUES(qty_reserved), status = 'active',
reserved_at = UTC_TIMESTAMP(), released_at = NULL, converted_at = NULL, release_reason = NULL;",
                    connection, transaction))
                {
                    foreach (ValidatedItem item in validation.Items)
                    {
                        // Only lines linked to a stock item that tracks stock get a reservation;
                        // untracked products are also exempt from the availability check in
                        // ValidateItems.
                        if (!item.StockItemId.HasValue || !item.TrackStock)
                            continue;
                        // One command is reused for every line, so the parameters are cleared each
                        // time before they are added again.
                        reserve.Parameters.Clear();
                        reserve.Parameters.AddWithValue("@web_order_id", localWebOrderId);
                        reserve.Parameters.AddWithValue("@stock_item_id", item.StockItemId.Value);
                        reserve.Parameters.AddWithValue("@qty", item.Quantity);
                        reserve.ExecuteNonQuery();
                    }
                }

                using (MySqlCommand insertItem = new MySqlCommand(@"
INSERT INTO web_order_items
(web_order_id, plu_id, description, qty, unit_price, line_total)
VALUES
(@web_order_id, @plu_id, @description, @qty, @unit_price, @line_total);",
                    connection, transaction))
                {
                    // Every validated line gets an item row, whether or not it reserved stock; the
                    // description comes from the local product name, not from the payload.
                    foreach (ValidatedItem item in validation.Items)
                    {
                        insertItem.Parameters.Clear();
                        insertItem.Parameters.AddWithValue("@web_order_id", localWebOrderId);
                        insertItem.Parameters.AddWithValue("@plu_id", item.LocalPluId);
                        insertItem.Parameters.AddWithValue("@description", item.Description);
                        insertItem.Parameters.AddWithValue("@qty", item.Quantity);
                        insertItem.Parameters.AddWithValue("@unit_price", item.UnitPriceMinor / 100m);
                        insertItem.Parameters.AddWithValue("@line_total", item.LineTotalMinor / 100m);
                        insertItem.ExecuteNonQuery();
                    }
                }

                // This row is what LoadExistingMap finds when a later event for the same external
                // order arrives.
                using (MySqlCommand insertMap = new MySqlCommand(@"
INSERT INTO integration_order_map
(external_order_id, store_id, public_reference, web_order_id, imported_version, imported_at)
VALUES (@external_id, @store_id, @public_reference, @web_order_id, @version, UTC_TIMESTAMP());",
                    connection, transaction))
                {
                    insertMap.Parameters.AddWithValue("@external_id", externalId);
                    insertMap.Parameters.AddWithValue("@store_id", storeId);
                    insertMap.Parameters.AddWithValue("@public_reference", publicReference);
                    insertMap.Parameters.AddWithValue("@web_order_id", localWebOrderId);
                    insertMap.Parameters.AddWithValue("@version", entityVersion);
                    insertMap.ExecuteNonQuery();
                }

                // The inbox row is marked applied with this result before commit, so a replay of
                // this event returns these same local IDs.
                ImportResult result = ImportResult.Imported(eventId, externalId, localWebOrderId, simpleOrderNo);
                FinishInbox(connection, transaction, eventId, result);
                transaction.Commit();
                return result;
            }
        }

        /// <summary>
        /// Throws when no active store has the configured code; Import calls it inside the
        /// transaction, so that failure rolls the transaction back.
        /// </summary>
        private long ResolveStoreId(MySqlConnection connection, MySqlTransaction transaction)
        {
            using (MySqlCommand command = new MySqlCommand(
                "SELECT id FROM stores WHERE code = @code AND active = 1 LIMIT 1;", connection, transaction))
            {
                command.Parameters.AddWithValue("@code", _config.StoreCode);
                object value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value)
                    throw new InvalidOperationException("Configured active store was not found.");
                return Convert.ToInt64(value);
            }
        }

        /// <summary>
        /// Returns null when the event is new; FOR UPDATE locks an existing inbox row until this
        /// transaction ends.
        /// </summary>
        private static ImportResult LoadInboxResult(
            MySqlConnection connection,
            MySqlTransaction transaction,
            string eventId,
            string payloadHash)
        {
            using (MySqlCommand command = new MySqlCommand(
                "SELECT payload_sha256, status, result_json FROM sync_inbox WHERE event_id = @event_id LIMIT 1 FOR UPDATE;",
                connection,
                transaction))
            {
                command.Parameters.AddWithValue("@event_id", eventId);
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                        return null;
                    string existingHash = reader.GetString(0);
                    if (!string.Equals(existingHash, payloadHash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Sync event ID was reused with a different payload.");
                    // A row without result_json is treated as an error rather than as a new event.
                    if (reader.IsDBNull(2))
                        throw new InvalidOperationException("Existing sync inbox event has no committed result.");
                    return ImportResult.FromJson(reader.GetString(2));
                }
            }
        }

        /// <summary>
        /// Builds the result from the existing map row and the simple order number of the web order
        /// it points to; EventId is left empty because Import fills it in.
        /// </summary>
        private static ImportResult LoadExistingMap(
            MySqlConnection connection,
            MySqlTransaction transaction,
            string externalId)
        {
            using (MySqlCommand command = new MySqlCommand(@"
SELECT web_order_id, (SELECT simple_order_no FROM web_orders WHERE id = integration_order_map.web_order_id)
FROM integration_order_map WHERE external_order_id = @external_id LIMIT 1 FOR UPDATE;",
                connection,
                transaction))
            {
                command.Parameters.AddWithValue("@external_id", externalId);
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                        return null;
                    return ImportResult.Imported(string.Empty, externalId, reader.GetInt64(0), reader.GetInt64(1));
                }
            }
        }

        /// <summary>
        /// Checks each payload line against current local data and returns either the first
        /// rejection reason or the validated lines with their summed total in minor units.
        /// </summary>
        private static ValidationResult ValidateItems(
            MySqlConnection connection,
            MySqlTransaction transaction,
            long storeId,
            Dictionary<string, object> payload)
        {
            object[] rawItems = ApiClient.AsArray(payload.ContainsKey("items") ? payload["items"] : null);
            if (rawItems.Length == 0)
                return ValidationResult.Reject("Order has no items.");

            var validated = new List<ValidatedItem>();
            long totalMinor = 0;
            var claimedByStockItem = new Dictionary<long, decimal>();
            foreach (object raw in rawItems)
            {
                Dictionary<string, object> row = ApiClient.AsDictionary(raw);
                long pluId = ApiClient.GetInt64(row, "local_plu_id");
                // Quantity is a decimal read with the invariant culture, so fractional quantities
                // such as 1.5 are allowed.
                decimal quantity = Convert.ToDecimal(row["qty"], CultureInfo.InvariantCulture);
                long unitMinor = ApiClient.GetInt64(row, "unit_price_minor");
                long lineMinor = ApiClient.GetInt64(row, "line_total_minor");
                // Zero prices and zero line totals pass here; only negative amounts, non-positive
                // IDs and non-positive quantities are rejected.
                if (pluId <= 0 || quantity <= 0 || unitMinor < 0 || lineMinor < 0)
                    return ValidationResult.Reject("Order item snapshot is invalid.");

                // Available stock is on hand minus every active reservation for the item, floored
                // at zero; a product without a stock item reads as untracked. FOR UPDATE locks the
                // selected rows until the transaction ends.
                using (MySqlCommand inventory = new MySqlCommand(@"
SELECT p.name, p.selling_price, p.active, COALESCE(s.track_stock, 0),
       GREATEST(0, COALESCE(sb.qty_on_hand, 0) - COALESCE(r.qty_reserved, 0)), s.id
FROM plu_items p
LEFT JOIN stock_items s ON s.id = p.stock_item_id
LEFT JOIN stock_balances sb ON sb.stock_item_id = s.id
LEFT JOIN (
    SELECT stock_item_id, SUM(qty_reserved) AS qty_reserved
    FROM web_order_stock_reservations
    WHERE status = 'active'
    GROUP BY stock_item_id
) r ON r.stock_item_id = s.id
WHERE p.id = @plu_id AND p.store_id = @store_id LIMIT 1 FOR UPDATE;",
                    connection,
                    transaction))
                {
                    inventory.Parameters.AddWithValue("@plu_id", pluId);
                    inventory.Parameters.AddWithValue("@store_id", storeId);
                    using (MySqlDataReader reader = inventory.ExecuteReader())
                    {
                        // No row, meaning an unknown product or one from another store, and an
                        // inactive product both give the same rejection.
                        if (!reader.Read() || !reader.GetBoolean(2))
                            return ValidationResult.Reject("Product " + pluId + " is missing or inactive.");
                        // The stored selling price is turned into minor units with half away from
                        // zero, so 12.99 becomes 1299 and 12.345 becomes 1235; the snapshot price
                        // must match exactly.
                        long expectedMinor = (long)Math.Round(
                            reader.GetDecimal(1) * 100m,
                            MidpointRounding.AwayFromZero);
                        if (expectedMinor != unitMinor)
                            return ValidationResult.Reject("Product " + pluId + " price changed before import.");
                        bool tracked = reader.GetBoolean(3);
                        decimal available = reader.GetDecimal(4);
                        decimal alreadyClaimed = 0;
                        if (!reader.IsDBNull(5))
                            claimedByStockItem.TryGetValue(reader.GetInt64(5), out alreadyClaimed);
                        // Untracked products skip the stock check even when their computed
                        // availability is zero.
                        if (tracked && quantity + alreadyClaimed > available)
                            return ValidationResult.Reject("Product " + pluId + " has insufficient local stock.");
                        // The expected line total is the unit price times the quantity, rounded
                        // half away from zero: 1299 × 1.5 = 1948.5, which gives 1949.
                        decimal expectedLine = Math.Round(
                            unitMinor * quantity,
                            MidpointRounding.AwayFromZero);
                        if ((long)expectedLine != lineMinor)
                            return ValidationResult.Reject("Product " + pluId + " line total is invalid.");
                        validated.Add(new ValidatedItem
                        {
                            LocalPluId = pluId,
                            StockItemId = reader.IsDBNull(5) ? (long?)null : reader.GetInt64(5),
                            TrackStock = tracked,
                            Description = reader.GetString(0),
                            Quantity = quantity,
                            UnitPriceMinor = unitMinor,
                            LineTotalMinor = lineMinor
                        });
                        // checked makes an overflowing total throw, so the transaction is
                        // abandoned rather than ending up with a wrapped total.
                        totalMinor = checked(totalMinor + lineMinor);
                        if (!reader.IsDBNull(5))
                            claimedByStockItem[reader.GetInt64(5)] = alreadyClaimed + quantity;
                    }
                }
            }
            return ValidationResult.Accept(validated, totalMinor);
        }

        /// <summary>
        /// Gives each store an increasing sequence: the first call creates the counter row at 1,
        /// and later calls raise it by one, so a counter at 41 returns 42.
        /// </summary>
        private static long NextSimpleOrderNo(
            MySqlConnection connection,
            MySqlTransaction transaction,
            long storeId)
        {
            // LAST_INSERT_ID(expr) stores the new value for this connection, which lets the
            // following SELECT read it without querying the counter table again.
            using (MySqlCommand command = new MySqlCommand(@"
INSERT INTO order_number_counters (store_id, last_seq)
VALUES (@store_id, LAST_INSERT_ID(1))
ON DUPLICATE KEY UPDATE last_seq = LAST_INSERT_ID(last_seq + 1);",
                connection,
                transaction))
            {
                command.Parameters.AddWithValue("@store_id", storeId);
                command.ExecuteNonQuery();
            }
            using (MySqlCommand command = new MySqlCommand("SELECT LAST_INSERT_ID();", connection, transaction))
            {
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Updates the inbox row that Import created for this event; only an "imported" result
        /// marks it applied, and every other result marks it rejected.
        /// </summary>
        private static void FinishInbox(
            MySqlConnection connection,
            MySqlTransaction transaction,
            string eventId,
            ImportResult result)
        {
            using (MySqlCommand command = new MySqlCommand(@"
UPDATE sync_inbox
SET status = @status, result_json = @result, applied_at = UTC_TIMESTAMP()
WHERE event_id = @event_id;",
                connection,
                transaction))
            {
                command.Parameters.AddWithValue("@status", result.Result == "imported" ? "applied" : "rejected");
                // The stored JSON is what LoadInboxResult later reads back through
                // ImportResult.FromJson for replays.
                command.Parameters.AddWithValue("@result", result.ToJson());
                command.Parameters.AddWithValue("@event_id", eventId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A rejection carries a reason, an empty item list and a zero total; only Accept sets
        /// Accepted to true.
        /// </summary>
        private sealed class ValidationResult
        {
            public bool Accepted;
            public string Reason;
            public List<ValidatedItem> Items;
            public long TotalMinor;

            public static ValidationResult Reject(string reason)
            {
                return new ValidationResult { Reason = reason, Items = new List<ValidatedItem>() };
            }

            public static ValidationResult Accept(List<ValidatedItem> items, long totalMinor)
            {
                return new ValidationResult { Accepted = true, Items = items, TotalMinor = totalMinor };
            }
        }

        /// <summary>
        /// One checked order line; the amounts are in minor units, and StockItemId is null when the
        /// product has no stock item.
        /// </summary>
        private sealed class ValidatedItem
        {
            public long LocalPluId;
            public long? StockItemId;
            public bool TrackStock;
            public string Description;
            public decimal Quantity;
            public long UnitPriceMinor;
            public long LineTotalMinor;
        }
    }

    /// <summary>
    /// The outcome for one event, returned to the caller and also stored as JSON in sync_inbox so
    /// replays can rebuild it.
    /// </summary>
    internal sealed class ImportResult
    {
        public string EventId;
        public string ExternalOrderId;
        public string Result;
        public string Reason;
        public long LocalWebOrderId;
        public long LocalSimpleOrderNo;

        public static ImportResult Imported(
            string eventId,
            string externalId,
            long webOrderId,
            long simpleOrderNo)
        {
            return new ImportResult
            {
                EventId = eventId,
                ExternalOrderId = externalId,
                Result = "imported",
                LocalWebOrderId = webOrderId,
                LocalSimpleOrderNo = simpleOrderNo
            };
        }

        public static ImportResult Rejected(string eventId, string externalId, string reason)
        {
            return new ImportResult
            {
                EventId = eventId,
                ExternalOrderId = externalId,
                Result = "rejected",
                Reason = reason
            };
        }

        /// <summary>
        /// The local IDs are written as null unless the result is "imported", and a blank reason is
        /// written as null.
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            return CatalogProjector.Dict(
                "event_id", EventId,
                "external_order_id", ExternalOrderId,
                "local_simple_order_no", Result == "imported" ? (object)LocalSimpleOrderNo : null,
                "local_web_order_id", Result == "imported" ? (object)LocalWebOrderId : null,
                "reason", string.IsNullOrWhiteSpace(Reason) ? null : Reason,
                "result", Result);
        }

        /// <summary>
        /// Uses the same canonical serializer as the payload hash check, so the same result always
        /// gives the same text.
        /// </summary>
        public string ToJson()
        {
            return CanonicalJson.Serialize(ToDictionary());
        }

        /// <summary>
        /// Reads back the dictionary shape that ToJson writes, using JavaScriptSerializer.
        /// </summary>
        public static ImportResult FromJson(string json)
        {
            var serializer = new JavaScriptSerializer();
            Dictionary<string, object> row = serializer.Deserialize<Dictionary<string, object>>(json);
            return new ImportResult
            {
                EventId = ApiClient.GetString(row, "event_id"),
                ExternalOrderId = ApiClient.GetString(row, "external_order_id"),
                Result = ApiClient.GetString(row, "result"),
                Reason = ApiClient.GetString(row, "reason"),
                LocalWebOrderId = ApiClient.GetInt64(row, "local_web_order_id"),
                LocalSimpleOrderNo = ApiClient.GetInt64(row, "local_simple_order_no")
            };
        }
    }
}
