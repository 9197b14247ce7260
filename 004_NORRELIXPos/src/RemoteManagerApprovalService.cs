/*
 * Records requests for manager sign-off in approval_requests, each with a trail of rows in
 * approval_request_events, and reads them back as snapshots. Creating, cancelling and resolving
 * each run in one transaction, so the request change and its event are written together. Only a
 * row whose status is still 'pending' can be cancelled or resolved. Every call opens a new
 * connection, and creation also writes an audit entry after its commit and returns a freshly
 * loaded snapshot.
 */
using System;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    /// <summary>
    /// Plain copy of one request row as LoadRequest maps it. The defaults apply only to an instance
    /// built without a load.
    /// </summary>
    internal sealed class RemoteManagerApprovalSnapshot
    {
        public long Id { get; set; }
        public string ClientRequestId { get; set; } = string.Empty;
        public string ActionLabel { get; set; } = string.Empty;
        public string RequestMessage { get; set; } = string.Empty;
        public string Status { get; set; } = "pending";
        public DateTime RequestedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public DateTime? ResolvedAt { get; set; }
        /// <summary>
        /// 0 when no resolver is recorded, as with pending or cancelled requests.
        /// </summary>
        public long ResolvedById { get; set; }
        public string ResolvedByName { get; set; } = string.Empty;
        public string ResolvedNote { get; set; } = string.Empty;
    }

    internal static class RemoteManagerApprovalService
    {
        /// <summary>
        /// Requests expire 10 minutes after creation, counted on the database server's clock
        /// through NOW(); for example, requested at 14:00 gives expires_at 14:10.
        /// </summary>
        private const int DefaultExpiryMinutes = 10;

        /// <summary>
        /// The store and terminal rows are ensured inside the same transaction, so a failure before
        /// Commit rolls them back with the request when the transaction is disposed. The audit
        /// write and the reload use separate connections after the commit, so they see the
        /// committed row.
        /// </summary>
        public static RemoteManagerApprovalSnapshot CreateRequest(string actionKey, string actionLabel, string requestMessage)
        {
            using (MySqlConnection conn = PosDatabase.OpenConnection())
            using (MySqlTransaction tx = conn.BeginTransaction())
            {
                long storeId = PosSchema.EnsureStore(conn, tx, AppSession.StoreCode, AppSession.StoreName);
                long terminalId = PosSchema.EnsureTerminal(conn, tx, storeId, AppSession.PosCode);
                // The "N" format gives 32 hex characters with no hyphens.
                string clientRequestId = Guid.NewGuid().ToString("N");

                using (MySqlCommand cmd = new MySqlCommand(
                    @"
INSERT INTO approval_requests
    (client_request_id, store_id, terminal_id, cashier_id, cashier_code, action_key, action_label, request_message, request_payload, status, requested_at, expires_at)
VALUES
    (@client_request_id, @store_id, @terminal_id, @cashier_id, @cashier_code, @action_key, @action_label, @request_message, @request_payload, 'pending', NOW(), DATE_ADD(NOW(), INTERVAL @expiry_minutes MINUTE));",
                    conn,
                    tx))
                {
                    cmd.Parameters.AddWithValue("@client_request_id", clientRequestId);
                    cmd.Parameters.AddWithValue("@store_id", storeId);
                    cmd.Parameters.AddWithValue("@terminal_id", terminalId);
                    cmd.Parameters.AddWithValue("@cashier_id", AppSession.CashierId > 0 ? (object)AppSession.CashierId : DBNull.Value);
                    cmd.Parameters.AddWithValue("@cashier_code", AppSession.CashierCode ?? string.Empty);
                    cmd.Parameters.AddWithValue("@action_key", NormalizeActionKey(actionKey, actionLabel));
                    cmd.Parameters.AddWithValue("@action_label", actionLabel ?? string.Empty);
                    // A blank message is stored as NULL; any other message is trimmed.
                    cmd.Parameters.AddWithValue("@request_message", string.IsNullOrWhiteSpace(requestMessage) ? (object)DBNull.Value : requestMessage.Trim());
                    cmd.Parameters.AddWithValue("@request_payload", BuildRequestPayload());
                    cmd.Parameters.AddWithValue("@expiry_minutes", DefaultExpiryMinutes);
                    cmd.ExecuteNonQuery();

                    // The new row's id links the event row and is the key the snapshot is reloaded
                    // by.
                    long requestId = cmd.LastInsertedId;
                    InsertEvent(conn, tx, requestId, "requested", AppSession.CashierId, AppSession.CashierName, requestMessage);
                    tx.Commit();
                    AuditLogger.Log("manager_approval_requested", string.Format("action={0};request_id={1}", actionLabel, requestId));
                    return LoadRequest(requestId);
                }
            }
        }

        public static RemoteManagerApprovalSnapshot GetRequest(long requestId)
        {
            return LoadRequest(requestId);
        }

        /// <summary>
        /// Sets status 'cancelled' with the time and the trimmed note, or NULL for a blank note,
        /// and adds a 'cancelled' event as the session cashier. resolved_by stays unset, so the
        /// snapshot shows 0 and an empty name. A request that is no longer pending throws and gets
        /// no event.
        /// </summary>
        public static void CancelRequest(long requestId, string note)
        {
            using (MySqlConnection conn = PosDatabase.OpenConnection())
            using (MySqlTransaction tx = conn.BeginTransaction())
            {
                using (MySqlCommand cmd = new MySqlCommand(
                    @"
UPDATE approval_requests
SET status = 'cancelled',
    resolved_at = NOW(),
    resolved_note = @note
WHERE id = @id
  AND status = 'pending';",
                    conn,
                    tx))
                {
                    cmd.Parameters.AddWithValue("@id", requestId);
                    cmd.Parameters.AddWithValue("@note", string.IsNullOrWhiteSpace(note) ? (object)DBNull.Value : note.Trim());
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        throw new InvalidOperationException("Approval request " + requestId + " is not pending.");
                    }
                }

                InsertEvent(conn, tx, requestId, "cancelled", AppSession.CashierId, AppSession.CashierName, note);
                tx.Commit();
            }
        }

        /// <summary>
        /// The request status becomes plain 'approved', while the event type 'approved_local' lets
        /// the trail tell this path apart from other approvals with the same status.
        /// </summary>
        public static void MarkApprovedLocally(long requestId, long managerId, string managerName, string note)
        {
            UpdateResolution(requestId, "approved", managerId, managerName, note, "approved_local");
        }

        /// <summary>
        /// status is what the request row shows and eventType is what the event trail records. An
        /// actor id of 0 or less leaves resolved_by NULL. A request that is no longer pending is left
        /// as it is and gets no event.
        /// </summary>
        private static void UpdateResolution(
            long requestId,
            string status,
            long actorUserId,
            string actorName,
            string note,
            string eventType)
        {
            using (MySqlConnection conn = PosDatabase.OpenConnection())
            using (MySqlTransaction tx = conn.BeginTransaction())
            {
                using (MySqlCommand cmd = new MySqlCommand(
                    @"
UPDATE approval_requests
SET status = @status,
    resolved_at = NOW(),
    resolved_by = @resolved_by,
    resolved_note = @note
WHERE id = @id
  AND status = 'pending';",
                    conn,
                    tx))
                {
                    cmd.Parameters.AddWithValue("@id", requestId);
                    cmd.Parameters.AddWithValue("@status", status);
                    cmd.Parameters.AddWithValue("@resolved_by", actorUserId > 0 ? (object)actorUserId : DBNull.Value);
                    cmd.Parameters.AddWithValue("@note", string.IsNullOrWhiteSpace(note) ? (object)DBNull.Value : note.Trim());
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        return;
                    }
                }

                InsertEvent(conn, tx, requestId, eventType, actorUserId, actorName, note);
                tx.Commit();
            }
        }

        /// <summary>
        /// Returns null when no row has this id. The join fills the resolver's name from
        /// display_name, falls back to username when display_name is empty or NULL, and gives ""
        /// when no user matches.
        /// </summary>
        private static RemoteManagerApprovalSnapshot LoadRequest(long requestId)
        {
            using (MySqlConnection conn = PosDatabase.OpenConnection())
            using (MySqlCommand cmd = new MySqlCommand(
                @"
SELECT
    r.id,
    r.client_request_id,
    r.action_label,
    COALESCE(r.request_message, '') AS request_message,
    r.status,
    r.requested_at,
    r.expires_at,
    r.resolved_at,
    COALESCE(r.resolved_by, 0) AS resolved_by,
    COALESCE(NULLIF(u.display_name, ''), u.username, '') AS resolved_by_name,
    COALESCE(r.resolved_note, '') AS resolved_note
FROM approval_requests r
LEFT JOIN users u ON u.id = r.resolved_by
WHERE r.id = @id
LIMIT 1;",
                conn))
            {
                cmd.Parameters.AddWithValue("@id", requestId);
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }

                    RemoteManagerApprovalSnapshot snapshot = new RemoteManagerApprovalSnapshot();
                    snapshot.Id = reader.GetInt64("id");
                    snapshot.ClientRequestId = reader["client_request_id"] == null ? string.Empty : reader["client_request_id"].ToString();
                    snapshot.ActionLabel = reader["action_label"] == null ? string.Empty : reader["action_label"].ToString();
                    snapshot.RequestMessage = reader["request_message"] == null ? string.Empty : reader["request_message"].ToString();
                    snapshot.Status = reader["status"] == null ? "pending" : reader["status"].ToString();
                    snapshot.RequestedAt = reader.GetDateTime("requested_at");
                    // expires_at and resolved_at may be NULL and then map to null. requested_at is
                    // read directly.
                    snapshot.ExpiresAt = reader.IsDBNull(reader.GetOrdinal("expires_at"))
                        ? (DateTime?)null
                        : Convert.ToDateTime(reader["expires_at"]);
                    snapshot.ResolvedAt = reader.IsDBNull(reader.GetOrdinal("resolved_at"))
                        ? (DateTime?)null
                        : Convert.ToDateTime(reader["resolved_at"]);
                    // COALESCE in the query turns a NULL resolved_by into 0, so this conversion
                    // always receives a number.
                    snapshot.ResolvedById = Convert.ToInt64(reader["resolved_by"]);
                    snapshot.ResolvedByName = reader["resolved_by_name"] == null ? string.Empty : reader["resolved_by_name"].ToString();
                    snapshot.ResolvedNote = reader["resolved_note"] == null ? string.Empty : reader["resolved_note"].ToString();
                    return snapshot;
                }
            }
        }

        /// <summary>
        /// Runs on the caller's connection and transaction, so the event commits or rolls back
        /// together with the change it describes. Blank actor names or details become NULL and
        /// other text is trimmed. An actor id of 0 or less becomes NULL.
        /// </summary>
        private static void InsertEvent(
            MySqlConnection conn,
            MySqlTransaction tx,
            long requestId,
            string eventType,
            long actorUserId,
            string actorName,
            string details)
        {
            using (MySqlCommand cmd = new MySqlCommand(
                @"
INSERT INTO approval_request_events
    (approval_request_id, event_type, actor_user_id, actor_name, details)
VALUES
    (@approval_request_id, @event_type, @actor_user_id, @actor_name, @details);",
                conn,
                tx))
            {
                cmd.Parameters.AddWithValue("@approval_request_id", requestId);
                cmd.Parameters.AddWithValue("@event_type", eventType);
                cmd.Parameters.AddWithValue("@actor_user_id", actorUserId > 0 ? (object)actorUserId : DBNull.Value);
                cmd.Parameters.AddWithValue("@actor_name", string.IsNullOrWhiteSpace(actorName) ? (object)DBNull.Value : actorName.Trim());
                cmd.Parameters.AddWithValue("@details", string.IsNullOrWhiteSpace(details) ? (object)DBNull.Value : details.Trim());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds a lowercase key of ASCII letters and digits joined by single underscores, using
        /// the label when the key is blank. Example: " Void Item!" lowercases to "void item!"; the
        /// letters give "void", the space adds "_", then "item", and "!" adds a trailing "_" that
        /// Trim removes, giving "void_item". Input with no ASCII letters or digits gives
        /// "manager_approval".
        /// </summary>
        private static string NormalizeActionKey(string actionKey, string actionLabel)
        {
            string value = string.IsNullOrWhiteSpace(actionKey) ? actionLabel : actionKey;
            if (string.IsNullOrWhiteSpace(value))
            {
                return "manager_approval";
            }

            char[] chars = value.Trim().ToLowerInvariant().ToCharArray();
            char[] output = new char[chars.Length];
            int length = 0;
            foreach (char ch in chars)
            {
                // A run of other characters collapses to one underscore, and none is added before
                // the first kept character.
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                {
                    output[length++] = ch;
                }
                else if (length > 0 && output[length - 1] != '_')
                {
                    output[length++] = '_';
                }
            }

            string normalized = new string(output, 0, length).Trim('_');
            return string.IsNullOrWhiteSpace(normalized) ? "manager_approval" : normalized;
        }

        /// <summary>
        /// Builds semicolon-separated name=value pairs from the session. A null session value
        /// becomes an empty string in the concatenation.
        /// </summary>
        private static string BuildRequestPayload()
        {
            return "store=" + AppSession.StoreCode
                + ";terminal=" + AppSession.PosCode
                + ";cashier=" + AppSession.CashierCode
                + ";cashier_name=" + AppSession.CashierName;
        }
    }
}
