/*
 * Polls once a minute and, after the configured day-end time, sends one text summary of today's
 * sales, returns, tenders, expenses and cash movements for the lowest-id store to each configured
 * number through the SMS gateway. Each cycle opens a fresh connection, applies pending schema
 * migrations, reads the store and its SMS settings from the config table, then checks the time
 * gate, the last-sent date and a 30-minute attempt cooldown before querying totals. The same
 * config table holds the worker's own state. The attempt time is written before sending, and the
 * sent date only after every recipient succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Timers;
using MySql.Data.MySqlClient;
using NORRELIX.Shared;

namespace NORRELIX.BackOffice.ServiceHost
{
    internal sealed class DayEndSmsWorker
    {
        /// <summary>
        /// Fallback message text; ApplyTemplate replaces each known {name} token, and unknown
        /// tokens stay as typed. It is used when the stored template is blank, and it is also the
        /// default GetConfigValue returns when no template row exists.
        /// </summary>
        private const string DefaultTemplate =
            "{store_name} day end {report_date}: Gross Sales R{gross_sales}; Returns R{refunds_total}; Net Sales R{net_sales}; Txns {transactions}; Cash R{cash_total}; Card R{card_total}; Account R{account_total}; Lay-By R{layby_total}; Other R{other_total}; Expenses R{expenses_total}; Net Cash R{net_cash}.";
        /// <summary>
        /// Progress keys stored per store beside the settings LoadSmsSettings reads. The sent date
        /// is compared as a yyyy-MM-dd string, and both timestamps are written as yyyy-MM-dd
        /// HH:mm:ss.
        /// </summary>
        private const string LastSentDateKey = "sms_day_end_last_sent_date";
        private const string LastSentAtKey = "sms_day_end_last_sent_at";
        private const string LastAttemptAtKey = "sms_day_end_last_attempt_at";

        /// <summary>
        /// Interval is 60000 ms, so a send starts at most about a minute after the scheduled time
        /// passes, unless a cycle is already running.
        /// </summary>
        private readonly Timer _timer = new Timer(60000);
        /// <summary>
        /// Set for the length of a cycle; TryRun returns at once while it is set, so a tick that
        /// arrives during a slow cycle is skipped rather than starting a second one.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Limits the missing-configuration message to one log line while the configuration stays
        /// incomplete. It is cleared once a cycle finds complete settings, so a later loss of
        /// settings is logged again.
        /// </summary>
        private bool _loggedMissingConfig;

        public DayEndSmsWorker()
        {
            _timer.AutoReset = true;
            // With AutoReset on, the timer keeps firing every minute, and each Elapsed handler
            // runs on a thread-pool thread.
            _timer.Elapsed += (s, e) => TryRun();
        }

        public void Start()
        {
            Log("Starting day-end SMS worker.");
            _timer.Start();
            // Runs one cycle at once on the caller's thread, so a start after the scheduled time
            // doesn't wait a minute for the first tick.
            TryRun();
        }

        public void Stop()
        {
            // Stops new ticks only; a cycle already running finishes on its own thread.
            _timer.Stop();
            Log("Stopping day-end SMS worker.");
        }

        private void TryRun()
        {
            if (_running) return;
            _running = true;
            try
            {
                RunCycle();
            }
            catch (Exception ex)
            {
                // Any exception, such as a failed connection, migration or query, is logged by
                // message only and swallowed, so the timer keeps firing and the next tick tries
                // again.
                Log("RunCycle failed: " + ex.Message);
            }
            finally
            {
                // Cleared in finally, so a cycle that throws doesn't block all later ones.
                _running = false;
            }
        }

        private void RunCycle()
        {
            // Loaded on every cycle. When IsConfigured is false the cycle ends before any
            // connection is opened.
            var cfg = DbConfig.Load();
            if (!cfg.IsConfigured)
            {
                if (!_loggedMissingConfig)
                {
                    Log("RunCycle skipped: database configuration is missing or incomplete. Update " + DbConfig.ConfigPath + " from Back Office Database Settings.");
                    _loggedMissingConfig = true;
                }
                return;
            }
            _loggedMissingConfig = false;

            using (var conn = new MySqlConnection(cfg.ToConnectionString()))
            {
                conn.Open();
                // Pending migrations are applied on every cycle, before any query below runs;
                // GetMigrationsDirectory supplies the folder.
                SchemaMigrationRunner.ApplyPending(conn, GetMigrationsDirectory(), "legacy-bootstrap");
                var store = LoadStoreProfile(conn);
                // With no rows in stores the cycle ends without logging anything.
                if (store == null) return;
                // Fills the SMS fields of the same StoreProfile object from config rows keyed by
                // store.Id.
                LoadSmsSettings(conn, store);

                if (!store.SmsEnabled || !store.SmsDayEndEnabled) return;
                if (string.IsNullOrWhiteSpace(store.SmsSummaryNumbers)) return;
                // Either an API key, or both a user and a password, must be present; SendWinSms
                // uses the key when both are set.
                if (string.IsNullOrWhiteSpace(store.SmsWinSmsApiKey) &&
                    (string.IsNullOrWhiteSpace(store.SmsWinSmsUser) || string.IsNullOrWhiteSpace(store.SmsWinSmsPassword))) return;

                var now = DateTime.Now;
                TimeSpan scheduled;
                // A stored time that fails to parse falls back to 20:00. A missing row already
                // defaults to "20:00" in LoadSmsSettings, so this path only covers bad stored
                // text.
                if (!TryParseTime(store.SmsDayEndTime, out scheduled))
                    scheduled = new TimeSpan(20, 0, 0);
                // Before the scheduled time nothing happens. After it, every tick until midnight
                // is eligible, so a service started late in the evening still sends that day's
                // summary. For example, with 20:00 scheduled, a tick at 19:59 returns here and a
                // tick at 20:00 goes on to the checks below.
                if (now.TimeOfDay < scheduled) return;

                var today = now.Date;
                string todayKey = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                string lastSentDate = GetConfigValue(conn, store.Id, LastSentDateKey, "");
                // Once today's date is stored as sent, the rest of the day's ticks stop here.
                // Because the key is the local calendar date, the next day is gated again by the
                // scheduled time.
                if (string.Equals(lastSentDate, todayKey, StringComparison.OrdinalIgnoreCase)) return;

                DateTime lastAttempt;
                // A missing or unparseable attempt time skips the cooldown. Otherwise each attempt
                // waits 30 minutes after the last one. For example, after an attempt at 20:00:30,
                // ticks return until the first one at or after 20:30:30.
                if (DateTime.TryParse(GetConfigValue(conn, store.Id, LastAttemptAtKey, ""), out lastAttempt))
                {
                    if (now - lastAttempt < TimeSpan.FromMinutes(30)) return;
                }

                // Stored before querying or sending, so that an exception later in the cycle still
                // triggers the 30-minute cooldown instead of a retry on every tick.
                SetConfigValue(conn, store.Id, LastAttemptAtKey, now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

                // Totals cover the whole local calendar day from midnight up to the moment of the
                // query.
                var summary = LoadSummary(conn, store, today);
                string template = string.IsNullOrWhiteSpace(store.SmsDayEndTemplate) ? DefaultTemplate : store.SmsDayEndTemplate;
                string message = ApplyTemplate(template, summary);
                var recipients = ParseRecipients(store.SmsSummaryNumbers);
                // When no number survives normalisation nothing is sent and no sent date is
                // written; the cooldown set above still applies, so this check repeats every 30
                // minutes.
                if (recipients.Count == 0) return;

                var failures = new List<string>();
                // Each recipient gets a separate request, and a failure for one doesn't stop the
                // others. A failed number is collected with the provider reply or exception text
                // for the log.
                foreach (string recipient in recipients)
                {
                    string response;
                    bool ok = SendWinSms(store.SmsWinSmsUrl, store.SmsWinSmsApiKey, store.SmsWinSmsUser, store.SmsWinSmsPassword, recipient, message, out response);
                    if (!ok)
                        failures.Add(recipient + (string.IsNullOrWhiteSpace(response) ? "" : " (" + response + ")"));
                }

                // Only a round in which every recipient succeeds marks the day as sent. If any
                // recipient fails, the next attempt after the cooldown sends to all recipients
                // again.
                if (failures.Count == 0)
                {
                    SetConfigValue(conn, store.Id, LastSentDateKey, todayKey);
                    SetConfigValue(conn, store.Id, LastSentAtKey, now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    Log("Day-end SMS sent for " + todayKey + " to " + string.Join(",", recipients));
                }
                else
                {
                    Log("Day-end SMS failed for " + todayKey + ": " + string.Join(" | ", failures));
                }
            }
        }

        private static string GetMigrationsDirectory()
        {
            // Resolved from the service's base directory rather than the process working
            // directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql", "migrations");
        }

        /// <summary>
        /// Holds the identity of the lowest-id store from the stores table, plus SMS settings that
        /// LoadSmsSettings fills in later from config rows.
        /// </summary>
        private sealed class StoreProfile
        {
            public long Id { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
            public bool SmsEnabled { get; set; }
            public string SmsWinSmsApiKey { get; set; }
            public string SmsWinSmsUser { get; set; }
            public string SmsWinSmsPassword { get; set; }
            public string SmsWinSmsUrl { get; set; }
            public string SmsSummaryNumbers { get; set; }
            public bool SmsDayEndEnabled { get; set; }
            public string SmsDayEndTime { get; set; }
            public string SmsDayEndTemplate { get; set; }
        }

        /// <summary>
        /// One day's totals for one store. LoadSummary fills every field, and ApplyTemplate exposes
        /// each of them as a token.
        /// </summary>
        private sealed class DayEndSummary
        {
            public string StoreCode { get; set; }
            public string StoreName { get; set; }
            public DateTime ReportDate { get; set; }
            public int Transactions { get; set; }
            public decimal GrossSales { get; set; }
            public decimal RefundsTotal { get; set; }
            public decimal NetSales { get; set; }
            public decimal CashTotal { get; set; }
            public decimal CardTotal { get; set; }
            public decimal AccountTotal { get; set; }
            public decimal LayByTotal { get; set; }
            public decimal OtherTotal { get; set; }
            public decimal ExpensesTotal { get; set; }
            public decimal CashInTotal { get; set; }
            public decimal CashOutTotal { get; set; }
            public decimal SafeDropTotal { get; set; }
            public decimal NetCash { get; set; }
            public int OpenShifts { get; set; }
        }

        private static StoreProfile LoadStoreProfile(MySqlConnection conn)
        {
            // Takes the row with the lowest id. A null code or name becomes an empty string.
            const string sql = @"
SELECT id, code, name
FROM stores
ORDER BY id
LIMIT 1;";
            using (var cmd = new MySqlCommand(sql, conn))
            using (var rdr = cmd.ExecuteReader())
            {
                if (!rdr.Read()) return null;
                return new StoreProfile
                {
                    Id = rdr.GetInt64(0),
                    Code = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                    Name = rdr.IsDBNull(2) ? "" : rdr.GetString(2)
                };
            }
        }

        /// <summary>
        /// Runs five queries on the caller's open connection: sales, tenders, expenses, cash
        /// movements and open shifts. The first four use the same store and day bounds.
        /// </summary>
        private static DayEndSummary LoadSummary(MySqlConnection conn, StoreProfile store, DateTime businessDate)
        {
            var summary = new DayEndSummary
            {
                StoreCode = store.Code,
                StoreName = store.Name,
                ReportDate = businessDate
            };

            // The range is half-open: a row stamped exactly at midnight belongs to the following
            // day, not the report day.
            DateTime from = businessDate.Date;
            DateTime to = from.AddDays(1);

            // Only completed sales count as transactions. Returns add the absolute value of their
            // total to refunds, whichever sign is stored. SUM over no rows is NULL, which the
            // COALESCE calls and the IsDBNull check on the count turn into zero.
            using (var cmd = new MySqlCommand(@"
SELECT
  SUM(CASE WHEN status='completed' THEN 1 ELSE 0 END),
  COALESCE(SUM(CASE WHEN status='completed' THEN total ELSE 0 END), 0),
  COALESCE(SUM(CASE WHEN status='return' THEN ABS(total) ELSE 0 END), 0)
FROM sales
WHERE store_id=@sid
  AND created_at>=@from
  AND created_at<@to
  AND status IN ('completed','return');", conn))
            {
                cmd.Parameters.AddWithValue("@sid", store.Id);
                cmd.Parameters.AddWithValue("@from", from);
                cmd.Parameters.AddWithValue("@to", to);
                using (var rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        summary.Transactions = rdr.IsDBNull(0) ? 0 : rdr.GetInt32(0);
                        summary.GrossSales = rdr.IsDBNull(1) ? 0m : rdr.GetDecimal(1);
                        summary.RefundsTotal = rdr.IsDBNull(2) ? 0m : rdr.GetDecimal(2);
                        // For example, 1500.00 of completed sales and 200.00 of returns give a net
                        // of 1300.00.
                        summary.NetSales = summary.GrossSales - summary.RefundsTotal;
                    }
                }
            }

            // Tender lines on return sales are summed together with those on completed sales,
            // using the sign as stored. Codes are lowercased in SQL so that the switch below
            // matches them whatever their stored case.
            using (var cmd = new MySqlCommand(@"
SELECT LOWER(t.code), COALESCE(SUM(st.amount), 0)
FROM sale_tenders st
JOIN tenders t ON t.id = st.tender_id
JOIN sales s ON s.id = st.sale_id
WHERE s.store_id=@sid
  AND s.created_at>=@from
  AND s.created_at<@to
  AND s.status IN ('completed','return')
GROUP BY LOWER(t.code);", conn))
            {
                cmd.Parameters.AddWithValue("@sid", store.Id);
                cmd.Parameters.AddWithValue("@from", from);
                cmd.Parameters.AddWithValue("@to", to);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        string code = rdr.IsDBNull(0) ? "" : rdr.GetString(0);
                        decimal amount = rdr.IsDBNull(1) ? 0m : rdr.GetDecimal(1);
                        // Any code other than the four named, including an empty one from a NULL,
                        // is added to OtherTotal.
                        switch (code)
                        {
                            case "cash": summary.CashTotal += amount; break;
                            case "card": summary.CardTotal += amount; break;
                            case "account": summary.AccountTotal += amount; break;
                            case "layby": summary.LayByTotal += amount; break;
                            default: summary.OtherTotal += amount; break;
                        }
                    }
                }
            }

            using (var cmd = new MySqlCommand(@"
SELECT COALESCE(SUM(amount), 0)
FROM expenses
WHERE store_id=@sid
  AND created_at>=@from
  AND created_at<@to;", conn))
            {
                cmd.Parameters.AddWithValue("@sid", store.Id);
                cmd.Parameters.AddWithValue("@from", from);
                cmd.Parameters.AddWithValue("@to", to);
                object scalar = cmd.ExecuteScalar();
                // An empty expenses table gives 0 through COALESCE. The null and DBNull checks
                // still guard the conversion.
                summary.ExpensesTotal = scalar == null || scalar == DBNull.Value ? 0m : Convert.ToDecimal(scalar, CultureInfo.InvariantCulture);
            }

            // Only the three named move types are totalled. Other types are read but dropped, and
            // the C# switch compares them case-sensitively.
            using (var cmd = new MySqlCommand(@"
SELECT move_type, COALESCE(SUM(amount), 0)
FROM cash_movements
WHERE store_id=@sid
  AND created_at>=@from
  AND created_at<@to
GROUP BY move_type;", conn))
            {
                cmd.Parameters.AddWithValue("@sid", store.Id);
                cmd.Parameters.AddWithValue("@from", from);
                cmd.Parameters.AddWithValue("@to", to);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        string moveType = rdr.IsDBNull(0) ? "" : rdr.GetString(0);
                        decimal amount = rdr.IsDBNull(1) ? 0m : rdr.GetDecimal(1);
                        switch (moveType)
                        {
                            case "cash_in": summary.CashInTotal += amount; break;
                            case "cash_out": summary.CashOutTotal += amount; break;
                            case "safe_drop": summary.SafeDropTotal += amount; break;
                        }
                    }
                }
            }

            // Counts every shift still open for the store, with no date bound.
            using (var cmd = new MySqlCommand("SELECT COUNT(*) FROM shifts WHERE store_id=@sid AND status='open';", conn))
            {
                cmd.Parameters.AddWithValue("@sid", store.Id);
                object scalar = cmd.ExecuteScalar();
                summary.OpenShifts = scalar == null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar, CultureInfo.InvariantCulture);
            }

            // Adds cash tenders and cash-in, then subtracts cash-out, safe drops and all expenses.
            // For example, 1000 + 100 − 50 − 500 − 80 gives 470.00.
            summary.NetCash = summary.CashTotal + summary.CashInTotal - summary.CashOutTotal - summary.SafeDropTotal - summary.ExpensesTotal;
            return summary;
        }

        private static void LoadSmsSettings(MySqlConnection conn, StoreProfile store)
        {
            // A flag is on only when the stored text is exactly "1"; any other value, such as
            // "true", counts as off.
            store.SmsEnabled = string.Equals(GetConfigValue(conn, store.Id, "sms_winsms_enabled", "0"), "1", StringComparison.OrdinalIgnoreCase);
            store.SmsWinSmsApiKey = GetConfigValue(conn, store.Id, "sms_winsms_apikey", "");
            store.SmsWinSmsUser = GetConfigValue(conn, store.Id, "sms_winsms_user", "");
            store.SmsWinSmsPassword = GetConfigValue(conn, store.Id, "sms_winsms_password", "");
            // The gateway address; a row pointing elsewhere (such as a local stand-in) overrides it.
            store.SmsWinSmsUrl = GetConfigValue(conn, store.Id, "sms_winsms_url", "https://api.winsms.co.za/api/batchmessage.asp");
            store.SmsSummaryNumbers = GetConfigValue(conn, store.Id, "sms_summary_numbers", "");
            store.SmsDayEndEnabled = string.Equals(GetConfigValue(conn, store.Id, "sms_day_end_enabled", "0"), "1", StringComparison.OrdinalIgnoreCase);
            store.SmsDayEndTime = GetConfigValue(conn, store.Id, "sms_day_end_time", "20:00");
            // A missing row gives DefaultTemplate. A row that is present but blank is replaced
            // with DefaultTemplate in RunCycle instead.
            store.SmsDayEndTemplate = GetConfigValue(conn, store.Id, "sms_day_end_template", DefaultTemplate);
        }

        private static string GetConfigValue(MySqlConnection conn, long storeId, string key, string defaultValue)
        {
            // Reads the first matching row and converts any non-null value to text. A missing row
            // or an SQL NULL yields defaultValue.
            using (var cmd = new MySqlCommand("SELECT value_text FROM config WHERE store_id=@sid AND key_name=@key LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@key", key);
                object value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? defaultValue : Convert.ToString(value);
            }
        }

        /// <summary>
        /// Tries an UPDATE first and inserts only when the update reports no affected rows. The
        /// first write of a key therefore creates its row, and later writes overwrite it. A null
        /// value is stored as an empty string.
        /// </summary>
        private static void SetConfigValue(MySqlConnection conn, long storeId, string key, string value)
        {
            using (var update = new MySqlCommand("UPDATE config SET value_text=@val WHERE store_id=@sid AND key_name=@key;", conn))
            {
                update.Parameters.AddWithValue("@sid", storeId);
                update.Parameters.AddWithValue("@key", key);
                update.Parameters.AddWithValue("@val", value ?? string.Empty);
                if (update.ExecuteNonQuery() > 0) return;
            }

            using (var insert = new MySqlCommand("INSERT INTO config (store_id, key_name, value_text) VALUES (@sid, @key, @val);", conn))
            {
                insert.Parameters.AddWithValue("@sid", storeId);
                insert.Parameters.AddWithValue("@key", key);
                insert.Parameters.AddWithValue("@val", value ?? string.Empty);
                insert.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Plain, case-sensitive replacement of one token at a time; tokens it doesn't know stay in
        /// the text. {sales_total} and {net_sales} both give net sales, so with NetSales 1300
        /// either token becomes "1300.00".
        /// </summary>
        private static string ApplyTemplate(string template, DayEndSummary summary)
        {
            string msg = template ?? DefaultTemplate;
            msg = msg.Replace("{store_name}", summary.StoreName ?? "");
            msg = msg.Replace("{store_code}", summary.StoreCode ?? "");
            msg = msg.Replace("{report_date}", summary.ReportDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            msg = msg.Replace("{transactions}", summary.Transactions.ToString(CultureInfo.InvariantCulture));
            msg = msg.Replace("{gross_sales}", FormatMoney(summary.GrossSales));
            msg = msg.Replace("{refunds_total}", FormatMoney(summary.RefundsTotal));
            msg = msg.Replace("{net_sales}", FormatMoney(summary.NetSales));
            msg = msg.Replace("{sales_total}", FormatMoney(summary.NetSales));
            msg = msg.Replace("{cash_total}", FormatMoney(summary.CashTotal));
            msg = msg.Replace("{card_total}", FormatMoney(summary.CardTotal));
            msg = msg.Replace("{account_total}", FormatMoney(summary.AccountTotal));
            msg = msg.Replace("{layby_total}", FormatMoney(summary.LayByTotal));
            msg = msg.Replace("{other_total}", FormatMoney(summary.OtherTotal));
            msg = msg.Replace("{expenses_total}", FormatMoney(summary.ExpensesTotal));
            msg = msg.Replace("{cash_in_total}", FormatMoney(summary.CashInTotal));
            msg = msg.Replace("{cash_out_total}", FormatMoney(summary.CashOutTotal));
            msg = msg.Replace("{safe_drop_total}", FormatMoney(summary.SafeDropTotal));
            msg = msg.Replace("{net_cash}", FormatMoney(summary.NetCash));
            msg = msg.Replace("{open_shifts}", summary.OpenShifts.ToString(CultureInfo.InvariantCulture));
            return msg;
        }

        private static string FormatMoney(decimal value)
        {
            // Two decimals with a dot and no thousands grouping, whatever the machine culture:
            // 1234.5 gives "1234.50" and -3 gives "-3.00".
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static bool TryParseTime(string value, out TimeSpan time)
        {
            time = TimeSpan.Zero;
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Tries the strict hours:minutes form first, such as "20:30", or bare hours, such as
            // "20". If that fails it falls back to general TimeSpan parsing, which also accepts
            // forms such as "20:30:15".
            return TimeSpan.TryParseExact(value.Trim(), new[] { "hh\\:mm", "%h" }, CultureInfo.InvariantCulture, out time) ||
                   TimeSpan.TryParse(value.Trim(), CultureInfo.InvariantCulture, out time);
        }

        private static List<string> ParseRecipients(string raw)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(raw)) return list;

            // Numbers may be separated by commas, semicolons, line breaks or tabs, and empty
            // pieces are dropped. Duplicates after normalisation are kept once, in first-seen
            // order, so "082 123 4567; 0821234567" yields a single entry.
            string[] parts = raw.Split(new[] { ',', ';', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string number = NormalizeNumber(part);
                if (string.IsNullOrWhiteSpace(number)) continue;
                if (!list.Contains(number)) list.Add(number);
            }
            return list;
        }

        private static string NormalizeNumber(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // Keeps only the digits, so "(082) 123-4567" becomes "0821234567".
            string number = new string(value.Trim().Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "").Where(Char.IsDigit).ToArray());
            // A leading 00 is dropped and numbers starting with 27 are returned as they are. A
            // ten-digit number with a leading 0 has that 0 replaced by 27, so 0821234567 and
            // 0027821234567 both become 27821234567. Anything else is returned as its bare digits.
            if (number.StartsWith("00")) number = number.Substring(2);
            if (number.StartsWith("27")) return number;
            if (number.Length == 10 && number.StartsWith("0")) return "27" + number.Substring(1);
            return number;
        }

        /// <summary>
        /// Sends one message to one number with a single HTTP GET, with every field URL-encoded in
        /// the query string. Any exception returns false, with the exception message as the
        /// response. Otherwise success is judged only from the reply text.
        /// </summary>
        private static bool SendWinSms(string gatewayUrl, string apiKey, string username, string password, string number, string message, out string providerResponse)
        {
            providerResponse = string.Empty;
            try
            {
                var payload = new StringBuilder();
                if (!string.IsNullOrWhiteSpace(apiKey))
                    payload.Append("apikey=").Append(Uri.EscapeDataString(apiKey));
                else
                    payload.Append("User=").Append(Uri.EscapeDataString(username ?? string.Empty))
                        .Append("&Password=").Append(Uri.EscapeDataString(password ?? string.Empty));
                payload.Append("&Delivery=No")
                    .Append("&Message=").Append(Uri.EscapeDataString(message ?? string.Empty))
                    .Append("&Numbers=").Append(Uri.EscapeDataString(number + ";"));

                string url = gatewayUrl + "?" + payload;
                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    // The reply body is kept for the failure log. A non-success HTTP status makes
                    // WebClient throw, and the catch below handles it.
                    providerResponse = client.DownloadString(url) ?? string.Empty;
                    return IsSuccessfulSmsResponse(providerResponse);
                }
            }
            catch (Exception ex)
            {
                providerResponse = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Treats any non-blank reply as success unless its lowercased text contains one of the
        /// failure words as a substring. "ERROR: invalid number" fails, while a reply such as
        /// "12345" passes.
        /// </summary>
        private static bool IsSuccessfulSmsResponse(string response)
        {
            if (string.IsNullOrWhiteSpace(response)) return false;
            string normalized = response.Trim().ToLowerInvariant();
            string[] failureIndicators = { "fail", "error", "failed", "invalid", "denied", "unauthor", "not enough", "insufficient", "blocked", "problem", "cannot", "unable" };
            foreach (string indicator in failureIndicators)
            {
                if (normalized.Contains(indicator)) return false;
            }
            return true;
        }

        private static void Log(string message)
        {
            try
            {
                // Appends one timestamped line to a file under the machine-wide application-data
                // folder, creating the folder if needed. Any failure to write is swallowed, so
                // logging never throws into a cycle.
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORRELIX_BACKOFFICE");
                Directory.CreateDirectory(logDir);
                string path = Path.Combine(logDir, "day_end_sms_service.log");
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
