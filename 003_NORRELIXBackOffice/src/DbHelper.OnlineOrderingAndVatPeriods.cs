/*
 * Saves a store's details and settings, checks that the sync tables exist, queues connector
 * commands and reads their results, reports connector health, clears cached catalog projections,
 * re-arms failed print jobs and manages VAT periods. Every method takes an open MySqlConnection
 * from the caller and runs plain statements on it without opening a transaction. If a multi-step
 * method fails partway, the earlier writes stay in place. VAT periods are read through one column
 * list that ReadVatPeriod consumes, whether looked up by id, by store and code, or as a list. The
 * fingerprint and purchase preview both treat dateTo as inclusive by querying up to the midnight
 * after it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice
{
    internal static partial class DbHelper
    {
        /// <summary>
        /// Updates the stores row first, then writes each setting through SetConfigValue. Every key
        /// always gets a value, because null strings become an empty string or a default. Numeric
        /// settings are clamped or normalised before they are turned into invariant-culture text.
        /// </summary>
        public static void SaveStoreProfile(MySqlConnection conn, StoreProfile profile)
        {
            // A null profile writes nothing and does not look up the store.
            if (profile == null)
            {
                return;
            }

            // The profile carries no store id here, so every write below targets the store that
            // GetDefaultStoreId returns.
            long storeId = GetDefaultStoreId(conn);

            const string updateStoreSql = @"
UPDATE stores SET
  code=@code,
  name=@name,
  address=@addr,
  phone=@phone,
  email=@email,
  store_logo_path=@logo,
  vat_number=@vat,
  registration_number=@reg,
  manager_name=@mgr,
  vat_registered=@vat_registered,
  default_purchase_vat_rate=@default_purchase_vat_rate
WHERE id=@id;";

            // If no stores row matches storeId, the UPDATE changes no rows but the settings below
            // are still written for that id.
            using (var cmd = new MySqlCommand(updateStoreSql, conn))
            {
                cmd.Parameters.AddWithValue("@id", storeId);
                cmd.Parameters.AddWithValue("@code", profile.Code);
                cmd.Parameters.AddWithValue("@name", profile.Name);
                cmd.Parameters.AddWithValue("@addr", profile.Address);
                cmd.Parameters.AddWithValue("@phone", profile.Phone);
                cmd.Parameters.AddWithValue("@email", profile.Email);
                cmd.Parameters.AddWithValue("@logo", profile.StoreLogoPath);
                cmd.Parameters.AddWithValue("@vat", profile.VatNumber);
                cmd.Parameters.AddWithValue("@reg", profile.RegistrationNumber);
                cmd.Parameters.AddWithValue("@mgr", profile.ManagerName);
                // The flag is stored as 1 or 0 rather than as a boolean parameter.
                cmd.Parameters.AddWithValue("@vat_registered", profile.VatRegistered ? 1 : 0);
                // A rate of zero or below is replaced by 0.15, so a zero purchase rate cannot be
                // saved from here. For example, 0 is stored as 0.15 and -1 as 0.15, while 0.14 is
                // stored as given.
                cmd.Parameters.AddWithValue("@default_purchase_vat_rate", profile.DefaultPurchaseVatRate <= 0m ? 0.15m : profile.DefaultPurchaseVatRate);
                cmd.ExecuteNonQuery();
            }

            SetConfigValue(conn, storeId, "sms_winsms_enabled", profile.SmsEnabled ? "1" : "0");
            SetConfigValue(conn, storeId, "sms_winsms_apikey", profile.SmsWinSmsApiKey ?? "");
            SetConfigValue(conn, storeId, "sms_winsms_user", profile.SmsWinSmsUser ?? "");
            SetConfigValue(conn, storeId, "sms_winsms_password", profile.SmsWinSmsPassword ?? "");
            SetConfigValue(conn, storeId, "sms_summary_numbers", profile.SmsSummaryNumbers ?? "");
            SetConfigValue(conn, storeId, "sms_order_template", profile.SmsOrderTemplate ?? "");
            SetConfigValue(conn, storeId, "sms_day_end_enabled", profile.SmsDayEndEnabled ? "1" : "0");
            // A blank or whitespace-only time falls back to "20:00". Any other value is trimmed,
            // so " 18:30 " is stored as "18:30".
            SetConfigValue(conn, storeId, "sms_day_end_time", string.IsNullOrWhiteSpace(profile.SmsDayEndTime) ? "20:00" : profile.SmsDayEndTime.Trim());
            // Only null falls back to the default template with its placeholder tokens. An empty
            // string is saved as empty, because ?? does not replace it.
            SetConfigValue(conn, storeId, "sms_day_end_template", profile.SmsDayEndTemplate ?? "{store_name} day end {report_date}: Gross Sales R{gross_sales}; Returns R{refunds_total}; Net Sales R{net_sales}; Txns {transactions}; Cash R{cash_total}; Card R{card_total}; Expenses R{expenses_total}; Net Cash R{net_cash}.");
            SetConfigValue(conn, storeId, "web_order_print_enabled", profile.WebOrderPrintEnabled ? "1" : "0");
            SetConfigValue(conn, storeId, "web_order_printer_name", profile.WebOrderPrinterName ?? "");
            // Only 58 survives as given, and every other width is stored as "80". For example, 76
            // becomes "80" and 0 becomes "80".
            SetConfigValue(conn, storeId, "web_order_print_paper_width", profile.WebOrderPrintPaperWidth == 58 ? "58" : "80");
            // Copies are clamped to the range 1 to 5: 0 is stored as "1", 3 as "3" and 9 as "5".
            SetConfigValue(conn, storeId, "web_order_print_copies", Math.Max(1, Math.Min(5, profile.WebOrderPrintCopies)).ToString(CultureInfo.InvariantCulture));
            SetConfigValue(conn, storeId, "online_ordering_enabled",
                profile.OnlineOrderingEnabled ? "1" : "0");
            // A null transport is stored as "https". An empty string is kept as empty.
            SetConfigValue(conn, storeId, "online_ordering_transport",
                profile.OnlineOrderingTransport ?? "https");
            SetConfigValue(conn, storeId, "online_ordering_base_url",
                profile.OnlineOrderingBaseUrl ?? "");
            SetConfigValue(conn, storeId, "online_ordering_store_external_id",
                profile.OnlineOrderingStoreExternalId ?? "");
            SetConfigValue(conn, storeId, "online_ordering_key_id",
                profile.OnlineOrderingKeyId ?? "");
            SetConfigValue(conn, storeId, "online_ordering_secret_protected",
                profile.OnlineOrderingSecretProtected ?? "");
            // The "0.####" format writes up to four decimals with no trailing zeros, using
            // invariant culture. For example, 0.5 becomes "0.5", 1 becomes "1" and 0.33333 becomes
            // "0.3333".
            SetConfigValue(conn, storeId, "online_ordering_availability_ratio",
                profile.OnlineOrderingAvailabilityRatio.ToString("0.####",
                    CultureInfo.InvariantCulture));
            SetConfigValue(conn, storeId, "online_ordering_availability_rounding",
                profile.OnlineOrderingAvailabilityRounding ?? "floor");
            SetConfigValue(conn, storeId, "online_ordering_publish_all_active",
                profile.OnlineOrderingPublishAllActive ? "1" : "0");
            SetConfigValue(conn, storeId, "online_ordering_image_base_path",
                profile.OnlineOrderingImageBasePath ?? "");
            // The poll interval is written as given, with no clamping, unlike the FTPS port below.
            SetConfigValue(conn, storeId, "online_ordering_poll_seconds",
                profile.OnlineOrderingPollSeconds.ToString(CultureInfo.InvariantCulture));
            SetConfigValue(conn, storeId, "online_ordering_ftps_host",
                profile.OnlineOrderingFtpsHost ?? "");
            // The port is clamped to the valid TCP range: 0 is stored as "1", 21 as "21" and 70000
            // as "65535".
            SetConfigValue(conn, storeId, "online_ordering_ftps_port",
                Math.Max(1, Math.Min(65535, profile.OnlineOrderingFtpsPort))
                    .ToString(CultureInfo.InvariantCulture));
            SetConfigValue(conn, storeId, "online_ordering_ftps_username",
                profile.OnlineOrderingFtpsUsername ?? "");
            SetConfigValue(conn, storeId, "online_ordering_ftps_password_protected",
                profile.OnlineOrderingFtpsPasswordProtected ?? "");
            SetConfigValue(conn, storeId, "online_ordering_ftps_root_path",
                profile.OnlineOrderingFtpsRootPath ?? "");
        }

        /// <summary>
        /// Returns true only when every listed table exists in the connection's current database.
        /// It runs one query per table and stops at the first table that is missing.
        /// </summary>
        public static bool HasOnlineOrderingSchema(MySqlConnection conn)
        {
            string[] tables = {
                "integration_order_map", "sync_inbox", "sync_outbox",
                "sync_catalog_projection", "sync_state", "sync_failures",
                "online_ordering_connector_status",
                "online_ordering_connector_commands"
            };
            foreach (string table in tables)
            {
                const string sql = @"
SELECT COUNT(*)
FROM information_schema.tables
WHERE table_schema=DATABASE() AND table_name=@table;";
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@table", table);
                    // The count must be exactly 1. table_schema=DATABASE() restricts the match to
                    // the schema this connection is using, so a table of the same name in another
                    // schema does not count.
                    if (Convert.ToInt32(cmd.ExecuteScalar()) != 1)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true only when a row with this id has active=1. A missing store and an inactive
        /// store both give false.
        /// </summary>
        public static bool IsActiveStore(MySqlConnection conn, long storeId)
        {
            const string sql = @"
SELECT COUNT(*)
FROM stores
WHERE id=@id AND active=1;";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@id", storeId);
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
        }

        /// <summary>
        /// Inserts a pending command row and returns its auto-increment id. Callers pass that id to
        /// GetOnlineOrderingCommandStatus to poll for the outcome.
        /// </summary>
        public static long QueueOnlineOrderingCommand(
            MySqlConnection conn, long storeId, string commandType)
        {
            // The check is an ordinal, case-sensitive comparison done before any database access.
            // Null, "Sync_Now" or any other type throws ArgumentException and inserts nothing.
            if (commandType != "test_connection" && commandType != "sync_now")
            {
                throw new ArgumentException("Unknown Online Ordering command.",
                    "commandType");
            }

            const string sql = @"
INSERT INTO online_ordering_connector_commands
(store_id,command_type,status,requested_by_user_id,requested_by_name)
VALUES (@store_id,@command_type,'pending',@user_id,@user_name);";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@store_id", storeId);
                cmd.Parameters.AddWithValue("@command_type", commandType);
                // A user id of zero or below is stored as NULL. The cast to object is needed so
                // both branches of the conditional share one type.
                cmd.Parameters.AddWithValue("@user_id",
                    BackOfficeSession.UserId > 0L
                        ? (object)BackOfficeSession.UserId
                        : DBNull.Value);
                // The name falls back from DisplayName to Username to "". Only null falls through,
                // so an empty DisplayName is stored as empty.
                cmd.Parameters.AddWithValue("@user_name",
                    BackOfficeSession.DisplayName ?? BackOfficeSession.Username ?? "");
                cmd.ExecuteNonQuery();
                // LastInsertedId is the id generated by this command's INSERT.
                return cmd.LastInsertedId;
            }
        }

        /// <summary>
        /// Removes every category row from the store's catalog projection. Returns the number of
        /// rows deleted, which is 0 when there were none.
        /// </summary>
        public static int ResetOnlineOrderingCategoryProjection(
            MySqlConnection conn, long storeId)
        {
            const string sql = @"
DELETE FROM sync_catalog_projection
WHERE store_id=@store_id AND entity_type='category';";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@store_id", storeId);
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes both product and product_image projection rows for the store in one statement,
        /// and returns how many were deleted.
        /// </summary>
        public static int ResetOnlineOrderingProductProjection(
            MySqlConnection conn, long storeId)
        {
            const string sql = @"
DELETE FROM sync_catalog_projection
WHERE store_id=@store_id
  AND entity_type IN ('product', 'product_image');";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@store_id", storeId);
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns null when no command has this id. Otherwise status is read as a string, and a
        /// NULL result or error message becomes "".
        /// </summary>
        public static OnlineOrderingCommandStatus GetOnlineOrderingCommandStatus(
            MySqlConnection conn, long commandId)
        {
            const string sql = @"
SELECT status, result_message, error_message
FROM online_ordering_connector_commands
WHERE id=@id LIMIT 1;";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@id", commandId);
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }

                    return new OnlineOrderingCommandStatus
                    {
                        Status = reader.GetString(0),
                        ResultMessage = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        ErrorMessage = reader.IsDBNull(2) ? "" : reader.GetString(2)
                    };
                }
            }
        }

        /// <summary>
        /// Combines two reads into one object. The first read takes heartbeat and error details
        /// from the store's status row. The second takes counts from sync_outbox. When the store
        /// has no status row, the timestamp and text fields keep whatever a new
        /// OnlineOrderingConnectorStatus holds, while the counts are still filled.
        /// </summary>
        public static OnlineOrderingConnectorStatus GetOnlineOrderingConnectorStatus(
            MySqlConnection conn, long storeId)
        {
            var status = new OnlineOrderingConnectorStatus();

            const string statusSql = @"
SELECT last_success_at,last_heartbeat_at,last_error,last_imported_order_no
FROM online_ordering_connector_status
WHERE store_id=@store_id LIMIT 1;";
            using (var cmd = new MySqlCommand(statusSql, conn))
            {
                cmd.Parameters.AddWithValue("@store_id", storeId);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // NULL timestamps become a null DateTime? rather than a default date.
                        status.LastSuccessAt = reader.IsDBNull(0)
                            ? (DateTime?)null
                            : reader.GetDateTime(0);
                        status.LastHeartbeatAt = reader.IsDBNull(1)
                            ? (DateTime?)null
                            : reader.GetDateTime(1);
                        status.LastError = reader.IsDBNull(2)
                            ? ""
                            : reader.GetString(2);
                        status.LastImportedOrderNo = reader.IsDBNull(3)
                            ? ""
                            : reader.GetString(3);
                    }
                }
            }

            // A failed or dead_letter row counts as a current failure only when no row with a
            // higher id exists for the same store, feed, entity type and external entity id. For
            // example, if entity X failed at id 10 and was queued again at id 12, id 10 is not
            // counted, and id 12 counts as pending while its status is pending.
            const string outboundSql = @"
SELECT
  SUM(CASE WHEN o.status='pending' THEN 1 ELSE 0 END),
  SUM(CASE
        WHEN o.status IN ('failed','dead_letter')
         AND NOT EXISTS (
             SELECT 1
             FROM sync_outbox AS later
             WHERE later.store_id = o.store_id
               AND later.feed = o.feed
               AND later.entity_type = o.entity_type
               AND later.external_entity_id = o.external_entity_id
               AND later.id > o.id
         )
        THEN 1 ELSE 0 END)
FROM sync_outbox AS o
WHERE o.store_id=@store_id;";
            using (var cmd = new MySqlCommand(outboundSql, conn))
            {
                cmd.Parameters.AddWithValue("@store_id", storeId);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // SUM over zero matching rows returns NULL, so a store with no outbox rows
                        // reports 0 for both counts.
                        status.PendingCount = reader.IsDBNull(0)
                            ? 0 : reader.GetInt32(0);
                        status.CurrentFailureCount = reader.IsDBNull(1)
                            ? 0 : reader.GetInt32(1);
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Re-arms failed web-order receipt jobs. Successful jobs
        /// remain untouched.
        /// </summary>
        public static int RetryFailedWebOrderPrintJobs(MySqlConnection conn, long storeId)
        {
            // Resets attempts to zero and clears next_attempt_at and error_text, so each re-armed
            // job starts as if new. Returns the number of jobs changed, which is 0 when none had
            // failed.
            const string sql = @"
UPDATE web_order_print_jobs
SET status='pending',
    attempts=0,
    next_attempt_at=NULL,
    error_text=NULL
WHERE store_id=@store_id
  AND status='failed';";
            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@store_id", storeId);
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Looks the period up by store and code first. An existing period is returned unchanged,
        /// even if its dates differ from dateFrom and dateTo. Otherwise it inserts an open period
        /// and reads it back.
        /// </summary>
        public static VatPeriodItem GetOrCreateVatPeriod(MySqlConnection conn,
            long storeId, DateTime dateFrom, DateTime dateTo, string periodCode,
            long? userId = null)
        {
            var existing = GetVatPeriod(conn, storeId, periodCode);
            if (existing != null)
            {
                return existing;
            }

            // A new period starts as 'open', with every audit column, notes and source_hash set to
            // NULL.
            const string sql = @"
INSERT INTO vat_periods
(store_id, period_code, date_from, date_to, status, generated_by, locked_by, submitted_by, notes, source_hash)
VALUES
(@store_id, @period_code, @date_from, @date_to, 'open', NULL, NULL, NULL, NULL, NULL);";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@store_id", storeId);
                cmd.Parameters.AddWithValue("@period_code", periodCode);
                // Time parts are dropped, so only the calendar dates are stored.
                cmd.Parameters.AddWithValue("@date_from", dateFrom.Date);
                cmd.Parameters.AddWithValue("@date_to", dateTo.Date);
                cmd.ExecuteNonQuery();
            }

            // Reading the row back by code returns the store code and name from the join and the
            // columns the database fills, such as id and created_at.
            return GetVatPeriod(conn, storeId, periodCode);
        }

        /// <summary>
        /// The inner join with stores means a period whose store row is missing is returned as
        /// null, just like an unknown id.
        /// </summary>
        public static VatPeriodItem GetVatPeriod(MySqlConnection conn, long vatPeriodId)
        {
            // ReadVatPeriod reads these columns by position. The same list and order are repeated
            // in the other two period queries and must stay in step with it.
            const string sql = @"
SELECT vp.id, vp.store_id, s.code, s.name, vp.period_code, vp.date_from, vp.date_to, vp.status,
       vp.generated_at, vp.generated_by, vp.locked_at, vp.locked_by, vp.submitted_at, vp.submitted_by,
       vp.notes, vp.source_hash, vp.created_at
FROM vat_periods vp
JOIN stores s ON s.id = vp.store_id
WHERE vp.id=@id
LIMIT 1;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@id", vatPeriodId);
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }

                    return ReadVatPeriod(reader);
                }
            }
        }

        /// <summary>
        /// Finds a period by store and code. Returns null when none exists, and returns at most one
        /// row because of LIMIT 1.
        /// </summary>
        public static VatPeriodItem GetVatPeriod(MySqlConnection conn, long storeId, string periodCode)
        {
            const string sql = @"
SELECT vp.id, vp.store_id, s.code, s.name, vp.period_code, vp.date_from, vp.date_to, vp.status,
       vp.generated_at, vp.generated_by, vp.locked_at, vp.locked_by, vp.submitted_at, vp.submitted_by,
       vp.notes, vp.source_hash, vp.created_at
FROM vat_periods vp
JOIN stores s ON s.id = vp.store_id
WHERE vp.store_id=@store_id AND vp.period_code=@period_code
LIMIT 1;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@store_id", storeId);
                cmd.Parameters.AddWithValue("@period_code", periodCode);
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }

                    return ReadVatPeriod(reader);
                }
            }
        }

        /// <summary>
        /// Lists the store's periods, optionally filtered by status. The newest date_from comes
        /// first, and ties go to the higher id.
        /// </summary>
        public static List<VatPeriodItem> GetVatPeriods(MySqlConnection conn,
            long storeId, string status = null)
        {
            var list = new List<VatPeriodItem>();
            string sql = @"
SELECT vp.id, vp.store_id, s.code, s.name, vp.period_code, vp.date_from, vp.date_to, vp.status,
       vp.generated_at, vp.generated_by, vp.locked_at, vp.locked_by, vp.submitted_at, vp.submitted_by,
       vp.notes, vp.source_hash, vp.created_at
FROM vat_periods vp
JOIN stores s ON s.id = vp.store_id
WHERE vp.store_id=@store_id";

            // A null or blank status means no filter. Otherwise the value is trimmed before
            // binding, so " locked " matches "locked".
            if (!string.IsNullOrWhiteSpace(status))
            {
                sql += " AND vp.status=@status";
            }

            sql += " ORDER BY vp.date_from DESC, vp.id DESC;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@store_id", storeId);
                if (!string.IsNullOrWhiteSpace(status))
                {
                    cmd.Parameters.AddWithValue("@status", status.Trim());
                }

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(ReadVatPeriod(reader));
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Builds a fingerprint from three aggregate queries over the date range. Each query
        /// contributes its row count, highest id, summed total and summed tax, formatted by
        /// ReadInvariant into text shaped like "sales|n|id|total|tax;", followed by sale_items and
        /// grv_headers sections. The SHA-256 of that text is returned as lower-case hex. Any change
        /// to one of those twelve aggregates changes the hash. An edit that leaves all twelve the
        /// same does not.
        /// </summary>
        public static string BuildVatPeriodSourceHash(MySqlConnection conn,
            long storeId, DateTime dateFrom, DateTime dateTo)
        {
            var from = dateFrom.Date;
            // The range is half-open, ending at the midnight after dateTo, so sales on the final
            // day are included whatever their time. A period ending on the 31st covers created_at
            // below the start of the following day.
            var to = dateTo.Date.AddDays(1);
            var sb = new StringBuilder();

            // Only 'completed' and 'return' sales are counted, so sales in any other status never
            // affect the fingerprint.
            const string salesSql = @"
SELECT COUNT(*), COALESCE(MAX(id), 0), COALESCE(SUM(total), 0), COALESCE(SUM(tax_total), 0)
FROM sales
WHERE store_id=@store_id
  AND status IN ('completed', 'return')
  AND created_at >= @from
  AND created_at < @to;";

            using (var cmd = new MySqlCommand(salesSql, conn))
            {
                cmd.Parameters.AddWithValue("@store_id", storeId);
                cmd.Parameters.AddWithValue("@from", from);
                cmd.Parameters.AddWithValue("@to", to);
                using (var reader = cmd.ExecuteReader())
                {
                    // Aggregate queries without GROUP BY always return one row, and COALESCE turns
                    // an empty range into zeros. Each section is therefore still appended, with
                    // the count and max id as 0 and the sums as zero.
                    if (reader.Read())
                    {
                        sb.Append("sales|")
                          .Append(ReadInvariant(reader, 0)).Append("|")
                          .Append(ReadInvariant(reader, 1)).Append("|")
                          .Append(ReadInvariant(reader, 2)).Append("|")
                          .Append(ReadInvariant(reader, 3)).Append(";");
                    }
                }
            }

            // Items are filtered by their parent sale's store, status and date, not by any column
            // on the item itself.
            const string saleItemsSql = @"
SELECT COUNT(*), COALESCE(MAX(si.id), 0), COALESCE(SUM(si.line_total), 0), COALESCE(SUM(si.tax_amount), 0)
FROM sale_items si
JOIN sales s ON s.id = si.sale_id
WHERE s.store_id=@store_id
  AND s.status IN ('completed', 'return')
  AND s.created_at >= @from
  AND s.created_at < @to;";

            using (var cmd = new MySqlCommand(saleItemsSql, conn))
            {
                cmd.Parameters.AddWithValue("@store_id", storeId);
                cmd.Parameters.AddWithValue("@from", from);
                cmd.Parameters.AddWithValue("@to", to);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        sb.Append("sale_items|")
                          .Append(ReadInvariant(reader, 0)).Append("|")
                          .Append(ReadInvariant(reader, 1)).Append("|")
                          .Append(ReadInvariant(reader, 2)).Append("|")
                          .Append(ReadInvariant(reader, 3)).Append(";");
                    }
                }
            }

            const string purchasesSql = @"
SELECT COUNT(*), COALESCE(MAX(id), 0), COALESCE(SUM(total_inc_vat), 0), COALESCE(SUM(vat_amount), 0)
FROM grv_headers
WHERE store_id=@store_id
  AND created_at >= @from
  AND created_at < @to;";

            using (var cmd = new MySqlCommand(purchasesSql, conn))
            {
                cmd.Parameters.AddWithValue("@store_id", storeId);
                cmd.Parameters.AddWithValue("@from", from);
                cmd.Parameters.AddWithValue("@to", to);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        sb.Append("grv_headers|")
                          .Append(ReadInvariant(reader, 0)).Append("|")
                          .Append(ReadInvariant(reader, 1)).Append("|")
                          .Append(ReadInvariant(reader, 2)).Append("|")
                          .Append(ReadInvariant(reader, 3)).Append(";");
                    }
                }
            }

            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(sb.ToString());
                var hash = sha.ComputeHash(bytes);
                var sbHash = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    // "x2" writes each byte as two lower-case hex digits, so the 32-byte digest
                    // becomes a 64-character string.
                    sbHash.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                }
                return sbHash.ToString();
            }
        }

        /// <summary>
        /// Summarises GRV lines in the date range, with one row per supplier id, resolved supplier
        /// name and VAT rate. dateTo is inclusive, in the same way as the source hash.
        /// </summary>
        public static List<VatPurchaseSummaryRow> PreviewVatPurchaseBuckets(
            MySqlConnection conn, long storeId, DateTime dateFrom, DateTime dateTo)
        {
            var list = new List<VatPurchaseSummaryRow>();
            var from = dateFrom.Date;
            var to = dateTo.Date.AddDays(1);

            // Lines are split into buckets. A taxable line with a rate above 0 adds to taxable,
            // input VAT and inclusive totals. A taxable line at rate 0 or NULL counts as
            // zero-rated. A line with taxable=0 counts as non-taxable whatever its rate. A line
            // with taxable NULL adds to no bucket. For example, a taxable line at 0.15 with 100 ex
            // VAT and 15 VAT adds 100, 15 and 115.
            const string sql = @"
SELECT
    gh.supplier_id,
    COALESCE(s.name, gh.supplier_name, '') AS supplier_name,
    COALESCE(gi.vat_rate, 0) AS vat_rate,
    SUM(CASE WHEN gi.taxable = 1 AND COALESCE(gi.vat_rate, 0) > 0 THEN COALESCE(gi.line_total_ex_vat, 0) ELSE 0 END) AS taxable_ex_vat,
    SUM(CASE WHEN gi.taxable = 1 AND COALESCE(gi.vat_rate, 0) > 0 THEN COALESCE(gi.line_vat_amount, 0) ELSE 0 END) AS input_vat,
    SUM(CASE WHEN gi.taxable = 1 AND COALESCE(gi.vat_rate, 0) > 0 THEN COALESCE(gi.line_total_inc_vat, 0) ELSE 0 END) AS total_inc_vat,
    SUM(CASE WHEN gi.taxable = 1 AND COALESCE(gi.vat_rate, 0) = 0 THEN COALESCE(gi.line_total_ex_vat, 0) ELSE 0 END) AS zero_rated_ex_vat,
    SUM(CASE WHEN gi.taxable = 0 THEN COALESCE(gi.line_total_ex_vat, 0) ELSE 0 END) AS non_taxable_ex_vat,
    COUNT(DISTINCT gh.id) AS document_count
FROM grv_headers gh
JOIN grv_items gi ON gi.grv_id = gh.id
LEFT JOIN suppliers s ON s.id = gh.supplier_id
WHERE gh.store_id = @store_id
  AND gh.created_at >= @from
  AND gh.created_at < @to
GROUP BY gh.supplier_id, COALESCE(s.name, gh.supplier_name, ''), COALESCE(gi.vat_rate, 0)
ORDER BY supplier_name, vat_rate;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@store_id", storeId);
                cmd.Parameters.AddWithValue("@from", from);
                cmd.Parameters.AddWithValue("@to", to);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(new VatPurchaseSummaryRow
                        {
                            StoreId = storeId,
                            SupplierId = reader.IsDBNull(0) ? (long?)null : reader.GetInt64(0),
                            SupplierName = reader.IsDBNull(1) ? "" : reader.GetString(1),
                            VatRate = reader.IsDBNull(2) ? 0m : reader.GetDecimal(2),
                            TaxableExVat = reader.IsDBNull(3) ? 0m : reader.GetDecimal(3),
                            InputVat = reader.IsDBNull(4) ? 0m : reader.GetDecimal(4),
                            TotalIncVat = reader.IsDBNull(5) ? 0m : reader.GetDecimal(5),
                            ZeroRatedExVat = reader.IsDBNull(6) ? 0m : reader.GetDecimal(6),
                            NonTaxableExVat = reader.IsDBNull(7) ? 0m : reader.GetDecimal(7),
                            DocumentCount = reader.IsDBNull(8) ? 0 : Convert.ToInt32(reader.GetValue(8), CultureInfo.InvariantCulture)
                        });
                    }
                }
            }

            return list;
        }
    }
}
