/*
 * Keeps imported web orders moving after import. ExpireUnpaidCollections closes pay-on-collection
 * orders that were neither paid nor taken to a till before their collection deadline, and releases
 * the stock they reserved. ProjectStatusChanges compares each imported order's local status with
 * the one last projected in sync_order_status_projection and queues every change as a pending
 * sync_outbox row of feed order_status, which SyncRunner then delivers. Both work in one
 * transaction on the caller's open connection and return how many orders they changed or queued.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MySql.Data.MySqlClient;

namespace PrinoRia.SyncService
{
    internal sealed class OrderLifecycleSync
    {
        /// <summary>
        /// An order qualifies while it is still open (new, in_progress or ready_for_pos, the same
        /// states the Back Office lets a user cancel), has no sale, is still payment_due and its
        /// collection_expires_at, stored in UTC, has passed. An order open on a till (in_pos) is
        /// left alone until the till lets it go.
        /// </summary>
        public int ExpireUnpaidCollections(MySqlConnection connection, long storeId)
        {
            using (var transaction = connection.BeginTransaction())
            {
                var orderIds = new List<long>();
                using (var command = new MySqlCommand(@"
SELECT id FROM web_orders
WHERE store_id = @store_id
  AND payment_mode = 'pay_on_collection' AND payment_status = 'payment_due'
  AND status IN ('new','in_progress','ready_for_pos') AND sale_id IS NULL
  AND collection_expires_at IS NOT NULL AND collection_expires_at <= UTC_TIMESTAMP()
ORDER BY id FOR UPDATE;", connection, transaction))
                {
                    command.Parameters.AddWithValue("@store_id", storeId);
                    using (var reader = command.ExecuteReader())
                        while (reader.Read()) orderIds.Add(reader.GetInt64(0));
                }

                foreach (long orderId in orderIds)
                {
                    using (var expire = new MySqlCommand(@"
UPDATE web_orders SET status = 'expired', expired_at = NOW(),
closure_reason = 'Not paid and collected before the collection deadline.', updated_at = NOW()
WHERE id = @id;", connection, transaction))
                    {
                        expire.Parameters.AddWithValue("@id", orderId);
                        expire.ExecuteNonQuery();
                    }
                    // Only active reservations are released; converted ones belong to a sale.
                    using (var release = new MySqlCommand(@"
UPDATE web_order_stock_reservations SET status = 'released', released_at = UTC_TIMESTAMP(),
release_reason = 'Order expired before collection.'
WHERE web_order_id = @id AND status = 'active';", connection, transaction))
                    {
                        release.Parameters.AddWithValue("@id", orderId);
                        release.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
                return orderIds.Count;
            }
        }

        /// <summary>
        /// Looks at every order of the store that came in through integration_order_map. An order
        /// never projected, or whose status or payment status differs from the projected one, gets
        /// the next version and one outbox row; the others are left alone.
        /// </summary>
        public int ProjectStatusChanges(MySqlConnection connection, long storeId)
        {
            using (var transaction = connection.BeginTransaction())
            {
                var changes = new List<StatusChange>();
                using (var command = new MySqlCommand(@"
SELECT m.external_order_id, w.id, w.simple_order_no, w.status, w.payment_status, w.closure_reason,
       COALESCE(p.entity_version, 0)
FROM integration_order_map m
JOIN web_orders w ON w.id = m.web_order_id
LEFT JOIN sync_order_status_projection p
  ON p.store_id = m.store_id AND p.external_order_id = m.external_order_id
WHERE m.store_id = @store_id
  AND (p.external_order_id IS NULL OR NOT (p.status <=> w.status) OR NOT (p.payment_status <=> w.payment_status))
ORDER BY w.id FOR UPDATE;", connection, transaction))
                {
                    command.Parameters.AddWithValue("@store_id", storeId);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            changes.Add(new StatusChange
                            {
                                ExternalOrderId = reader.GetString(0),
                                WebOrderId = reader.GetInt64(1),
                                SimpleOrderNo = reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2),
                                Status = reader.IsDBNull(3) ? null : reader.GetString(3),
                                PaymentStatus = reader.IsDBNull(4) ? null : reader.GetString(4),
                                Reason = reader.IsDBNull(5) ? null : reader.GetString(5),
                                Version = reader.GetInt64(6) + 1
                            });
                        }
                    }
                }

                string occurredAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                foreach (var change in changes)
                {
                    string eventId = Guid.NewGuid().ToString();
                    string json = CanonicalJson.Serialize(CatalogProjector.Dict(
                        "event_id", eventId, "external_order_id", change.ExternalOrderId,
                        "local_simple_order_no", change.SimpleOrderNo, "local_web_order_id", change.WebOrderId,
                        "occurred_at", occurredAt, "payment_status", change.PaymentStatus,
                        "reason", string.IsNullOrWhiteSpace(change.Reason) ? null : change.Reason,
                        "status", change.Status, "status_version", change.Version));
                    using (var projection = new MySqlCommand(@"
INSERT INTO sync_order_status_projection
(store_id, external_order_id, entity_version, status, payment_status, projected_at)
VALUES (@store_id, @external_id, @version, @status, @payment_status, UTC_TIMESTAMP())
ON DUPLICATE KEY UPDATE entity_version = VALUES(entity_version), status = VALUES(status),
payment_status = VALUES(payment_status), projected_at = VALUES(projected_at);", connection, transaction))
                    {
                        projection.Parameters.AddWithValue("@store_id", storeId);
                        projection.Parameters.AddWithValue("@external_id", change.ExternalOrderId);
                        projection.Parameters.AddWithValue("@version", change.Version);
                        projection.Parameters.AddWithValue("@status", (object)change.Status ?? DBNull.Value);
                        projection.Parameters.AddWithValue("@payment_status", (object)change.PaymentStatus ?? DBNull.Value);
                        projection.ExecuteNonQuery();
                    }
                    using (var outbox = new MySqlCommand(@"
INSERT INTO sync_outbox
(event_id, store_id, feed, entity_type, external_entity_id, entity_version, payload_sha256, payload_json, status)
VALUES (@event_id, @store_id, 'order_status', 'order_status', @external_id, @version, @hash, @payload, 'pending');", connection, transaction))
                    {
                        outbox.Parameters.AddWithValue("@event_id", eventId);
                        outbox.Parameters.AddWithValue("@store_id", storeId);
                        outbox.Parameters.AddWithValue("@external_id", change.ExternalOrderId);
                        outbox.Parameters.AddWithValue("@version", change.Version);
                        outbox.Parameters.AddWithValue("@hash", CanonicalJson.Sha256(json));
                        outbox.Parameters.AddWithValue("@payload", json);
                        outbox.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
                return changes.Count;
            }
        }

        private sealed class StatusChange
        {
            public string ExternalOrderId, Status, PaymentStatus, Reason;
            public long WebOrderId, Version;
            public long? SimpleOrderNo;
        }
    }
}
