/*
 * Sends a once-a-day sales summary by SMS. TrySendScheduledDayEndSms checks the store profile, the
 * schedule and three per-store config keys, then LoadSummary totals the day's figures into a
 * DayEndSummary. ApplyTemplate turns that summary into text, and SendWinSms sends it to each
 * recipient produced by ParseRecipients. The config keys are the only state kept between calls:
 * the attempt stamp limits rounds to one per 30 minutes, and the sent date is written only when
 * every recipient succeeds, which ends sending for that day. Callers may poll it freely, because
 * every exception is swallowed.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace NORRELIX.BackOffice
{
    /// <summary>
    /// Holds no state in memory; every call opens its own connection, so repeated polling shares
    /// nothing except the config values in the database.
    /// </summary>
    internal static class DayEndSmsService
    {
        /// <summary>
        /// Used when the profile template is blank; its placeholders must match keys replaced in
        /// ApplyTemplate, and each R is literal text placed before a two-decimal amount.
        /// </summary>
        public const string DefaultTemplate = "{store_name} day end {report_date}: Gross Sales R{gross_sales}; Returns R{refunds_total}; Net Sales R{net_sales}; Txns {transactions}; Cash R{cash_total}; Card R{card_total}; Expenses R{expenses_total}; Net Cash R{net_cash}.";

        /// <summary>
        /// Holds the yyyy-MM-dd business date of the last fully successful round; a match with
        /// today ends the call early.
        /// </summary>
        private const string LastSentDateKey = "sms_day_end_last_sent_date";
        /// <summary>
        /// Written on success next to the date; nothing in this class reads it back.
        /// </summary>
        private const string LastSentAtKey = "sms_day_end_last_sent_at";
        /// <summary>
        /// Stamped before every round, whether it succeeds or not, so that retries are throttled.
        /// </summary>
        private const string LastAttemptAtKey = "sms_day_end_last_attempt_at";

        /// <summary>
        /// Returns at the first unmet condition or runs one send round. Example: with the default
        /// 20:00 and a failed round at 20:05, calls at 20:10 and 20:30 return early, and the next
        /// round runs at 20:35 or later.
        /// </summary>
        public static void TrySendScheduledDayEndSms()
        {
            try
            {
                using (var conn = DbHelper.Open())
                {
                    var profile = DbHelper.GetStoreProfile(conn);
                    if (profile == null)
                        return;

                    var storeId = profile.Id;
                    if (storeId <= 0)
                        return;

                    if (!profile.SmsEnabled || !profile.SmsDayEndEnabled)
                        return;

                    if (string.IsNullOrWhiteSpace(profile.SmsSummaryNumbers))
                        return;

                    // Either an API key alone, or both user and password, must be present;
                    // SendWinSms prefers the key when both are set.
                    if (string.IsNullOrWhiteSpace(profile.SmsWinSmsApiKey) &&
                        (string.IsNullOrWhiteSpace(profile.SmsWinSmsUser) || string.IsNullOrWhiteSpace(profile.SmsWinSmsPassword)))
                    {
                        return;
                    }

                    var now = DateTime.Now;
                    // A blank or unparseable time falls back to 20:00.
                    if (!TryParseTime(profile.SmsDayEndTime, out var scheduledTime))
                        scheduledTime = new TimeSpan(20, 0, 0);

                    // Only the time of day is compared, so a day's summary is built only on that
                    // same calendar day, from the scheduled time until midnight.
                    if (now.TimeOfDay < scheduledTime)
                        return;

                    // The business date is the local calendar date at the moment of the check.
                    var businessDate = now.Date;
                    var dateKey = businessDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    var lastSentDate = DbHelper.GetConfigValue(conn, storeId, LastSentDateKey, "");
                    if (string.Equals(lastSentDate, dateKey, StringComparison.OrdinalIgnoreCase))
                        return;

                    var lastAttemptRaw = DbHelper.GetConfigValue(conn, storeId, LastAttemptAtKey, "");
                    // A missing or unparseable stamp lets the round proceed; the stamp is parsed
                    // with the current culture.
                    if (DateTime.TryParse(lastAttemptRaw, out var lastAttemptAt) &&
                        (now - lastAttemptAt) < TimeSpan.FromMinutes(30))
                    {
                        return;
                    }

                    // Stamped before building or sending, so an exception later in this round
                    // still counts as an attempt and holds off the next one for 30 minutes.
                    DbHelper.SetConfigValue(conn, storeId, LastAttemptAtKey, now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

                    var summary = LoadSummary(conn, storeId, businessDate, profile);
                    var rendered = ApplyTemplate(string.IsNullOrWhiteSpace(profile.SmsDayEndTemplate)
                        ? DefaultTemplate
                        : profile.SmsDayEndTemplate, summary);

                    // Recipients are parsed after the stamp is written, so a number list that
                    // normalizes to nothing still stamps an attempt but logs nothing.
                    var recipients = ParseRecipients(profile.SmsSummaryNumbers);
                    if (recipients.Count == 0)
                        return;

                    var failures = new List<string>();
                    // Each recipient gets its own request, and one failure does not stop the rest.
                    foreach (var recipient in recipients)
                    {
                        if (!SendWinSms(
                            profile.SmsWinSmsApiKey,
                            profile.SmsWinSmsUser,
                            profile.SmsWinSmsPassword,
                            recipient,
                            rendered,
                            out var providerResponse))
                        {
                            // Each entry is the number, followed by the provider reply or
                            // exception message in parentheses when there is one.
                            failures.Add(recipient + (string.IsNullOrWhiteSpace(providerResponse) ? "" : " (" + providerResponse + ")"));
                        }
                    }

                    // Only a round with no failures marks the day as sent; otherwise the next
                    // round, 30 minutes later, sends to every recipient again.
                    if (failures.Count == 0)
                    {
                        DbHelper.SetConfigValue(conn, storeId, LastSentDateKey, dateKey);
                        DbHelper.SetConfigValue(conn, storeId, LastSentAtKey, now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                        DbHelper.LogAudit(conn, "day_end_sms_sent", "date=" + dateKey + ";recipients=" + string.Join(",", recipients));
                    }
                    else
                    {
                        DbHelper.LogAudit(conn, "day_end_sms_failed", "date=" + dateKey + ";failures=" + string.Join(" | ", failures));
                    }
                }
            }
            catch
            {
                // Keep desktop app stable even if scheduled SMS delivery fails.
            }
        }

        /// <summary>
        /// Runs five queries in sequence on one connection, each limited to the half-open range
        /// from midnight to the next midnight. Each reader is disposed before the next command
        /// runs, because a MySQL connection serves one open reader at a time.
        /// </summary>
        private static DayEndSummary LoadSummary(MySqlConnection conn, long storeId, DateTime businessDate, StoreProfile profile)
        {
            var summary = new DayEndSummary
            {
                StoreId = storeId,
                StoreCode = profile?.Code ?? "",
                StoreName = profile?.Name ?? "",
                ReportDate = businessDate
            };

            var from = businessDate.Date;
            // The upper bound is exclusive: for day D the window is D 00:00 up to, but not
            // including, D+1 00:00.
            var to = from.AddDays(1);

            // Transactions counts only completed sales; returns add their absolute total to
            // refunds, so a return stored as -50.00 or 50.00 counts as 50.00 either way.
            using (var cmd = new MySqlCommand(@"
SELECT
    COUNT(CASE WHEN status = 'completed' THEN 1 END),
    COALESCE(SUM(CASE WHEN status = 'completed' THEN total ELSE 0 END), 0),
    COALESCE(SUM(CASE WHEN status = 'return' THEN ABS(total) ELSE 0 END), 0)
FROM sales
WHERE store_id=@sid
  AND created_at>=@from
  AND created_at<@to
  AND status IN ('completed','return');", conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@from", from);
                cmd.Parameters.AddWithValue("@to", to);
                using (var rd = cmd.ExecuteReader())
                {
                    if (rd.Read())
                    {
                        summary.Transactions = rd.IsDBNull(0) ? 0 : rd.GetInt32(0);
                        summary.GrossSales = rd.IsDBNull(1) ? 0m : rd.GetDecimal(1);
                        summary.RefundsTotal = rd.IsDBNull(2) ? 0m : rd.GetDecimal(2);
                        // For example, 1200.00 gross with 150.00 returned gives 1050.00.
                        summary.SalesTotal = summary.GrossSales - summary.RefundsTotal;
                    }
                }
            }

            // Tender totals cover both completed sales and returns, summed with whatever sign is
            // stored. Codes are lowercased in SQL so that the case labels below match regardless
            // of stored case.
            using (var cmd = new MySqlCommand(@"
SELECT LOWER(t.code) AS tender_code, COALESCE(SUM(st.amount), 0) AS tender_total
FROM sale_tenders st
JOIN tenders t ON t.id = st.tender_id
JOIN sales s ON s.id = st.sale_id
WHERE s.store_id=@sid
  AND s.created_at>=@from
  AND s.created_at<@to
  AND s.status IN ('completed','return')
GROUP BY LOWER(t.code);", conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@from", from);
                cmd.Parameters.AddWithValue("@to", to);
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        var code = rd.IsDBNull(0) ? "" : rd.GetString(0);
                        var total = rd.IsDBNull(1) ? 0m : rd.GetDecimal(1);
                        // Unrecognised or null codes go into OtherTotal.
                        switch (code)
                        {
                            case "cash": summary.CashTotal += total; break;
                            case "card": summary.CardTotal += total; break;
                            case "account": summary.AccountTotal += total; break;
                            case "layby": summary.LayByTotal += total; break;
                            default: summary.OtherTotal += total; break;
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
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@from", from);
                cmd.Parameters.AddWithValue("@to", to);
                var value = cmd.ExecuteScalar();
                // ExecuteScalar yields null when there is no row and DBNull for a SQL NULL; both
                // become 0.
                summary.ExpensesTotal = value == null || value == DBNull.Value
                    ? 0m
                    : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }

            using (var cmd = new MySqlCommand(@"
SELECT move_type, COALESCE(SUM(amount), 0)
FROM cash_movements
WHERE store_id=@sid
  AND created_at>=@from
  AND created_at<@to
GROUP BY move_type;", conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@from", from);
                cmd.Parameters.AddWithValue("@to", to);
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        var moveType = rd.IsDBNull(0) ? "" : rd.GetString(0);
                        var amount = rd.IsDBNull(1) ? 0m : rd.GetDecimal(1);
                        // Move types other than these three are ignored and change no total.
                        switch (moveType)
                        {
                            case "cash_in": summary.CashInTotal += amount; break;
                            case "cash_out": summary.CashOutTotal += amount; break;
                            case "safe_drop": summary.SafeDropTotal += amount; break;
                        }
                    }
                }
            }

            // Counts shifts open right now at the store, not only shifts from the report day.
            using (var cmd = new MySqlCommand("SELECT COUNT(*) FROM shifts WHERE store_id=@sid AND status='open';", conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                var value = cmd.ExecuteScalar();
                summary.OpenShifts = value == null || value == DBNull.Value
                    ? 0
                    : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }

            // Example: cash tenders 800, cash in 100, cash out 50, safe drops 300 and expenses 40
            // give 800 + 100 - 50 - 300 - 40 = 510.
            summary.NetCash = summary.CashTotal + summary.CashInTotal - summary.CashOutTotal - summary.SafeDropTotal - summary.ExpensesTotal;
            return summary;
        }

        /// <summary>
        /// Replacements run in the order shown. Unknown placeholders stay as literal text, each
        /// placeholder replaces every occurrence, and {net_sales} and {sales_total} both render
        /// SalesTotal. Inserted values are not escaped, so a store name containing, for example,
        /// {net_cash} would itself be replaced by a later step.
        /// </summary>
        private static string ApplyTemplate(string template, DayEndSummary summary)
        {
            return (template ?? DefaultTemplate)
                .Replace("{store_name}", summary.StoreName ?? "")
                .Replace("{store_code}", summary.StoreCode ?? "")
                .Replace("{report_date}", summary.ReportDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                .Replace("{transactions}", summary.Transactions.ToString(CultureInfo.InvariantCulture))
                .Replace("{gross_sales}", FormatMoney(summary.GrossSales))
                .Replace("{refunds_total}", FormatMoney(summary.RefundsTotal))
                .Replace("{net_sales}", FormatMoney(summary.SalesTotal))
                .Replace("{sales_total}", FormatMoney(summary.SalesTotal))
                .Replace("{cash_total}", FormatMoney(summary.CashTotal))
                .Replace("{card_total}", FormatMoney(summary.CardTotal))
                .Replace("{account_total}", FormatMoney(summary.AccountTotal))
                .Replace("{layby_total}", FormatMoney(summary.LayByTotal))
                .Replace("{other_total}", FormatMoney(summary.OtherTotal))
                .Replace("{expenses_total}", FormatMoney(summary.ExpensesTotal))
                .Replace("{cash_in_total}", FormatMoney(summary.CashInTotal))
                .Replace("{cash_out_total}", FormatMoney(summary.CashOutTotal))
                .Replace("{safe_drop_total}", FormatMoney(summary.SafeDropTotal))
                .Replace("{net_cash}", FormatMoney(summary.NetCash))
                .Replace("{open_shifts}", summary.OpenShifts.ToString(CultureInfo.InvariantCulture));
        }

        private static string FormatMoney(decimal value)
        {
            // Invariant culture always gives a dot separator and exactly two decimals; for
            // example, 1050.5 becomes 1050.50 and negatives keep a leading minus.
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static bool TryParseTime(string value, out TimeSpan time)
        {
            time = TimeSpan.Zero;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // Strict hh:mm such as 18:30, or bare hours such as 18, is tried first, then the
            // general TimeSpan parser, which also accepts forms such as 18:30:00.
            return TimeSpan.TryParseExact(value.Trim(), new[] { @"hh\:mm", "%h" }, CultureInfo.InvariantCulture, out time)
                   || TimeSpan.TryParse(value.Trim(), CultureInfo.InvariantCulture, out time);
        }

        private static List<string> ParseRecipients(string raw)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(raw))
                return list;

            // Separators are comma, semicolon, tab and line breaks; spaces are not, so a number
            // written with spaces stays one entry.
            foreach (var part in raw.Split(new[] { ',', ';', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var normalized = NormalizeNumber(part);
                // Duplicates are detected after normalization, so 0821234567 and +27821234567
                // collapse into one recipient.
                if (!string.IsNullOrWhiteSpace(normalized) && !list.Contains(normalized))
                    list.Add(normalized);
            }

            return list;
        }

        private static string NormalizeNumber(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // Keeps only digits; the explicit removals are also covered by the digit filter.
            var digits = new string(value.Trim().Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "")
                .Where(char.IsDigit)
                .ToArray());

            // An international 00 prefix is dropped, so 0027821234567 becomes 27821234567.
            if (digits.StartsWith("00"))
                digits = digits.Substring(2);

            // Anything already starting with 27 is kept as it is, with no length check.
            if (digits.StartsWith("27"))
                return digits;

            // A ten-digit number with a leading 0 has that 0 replaced by 27; every other form is
            // returned as bare digits.
            if (digits.Length == 10 && digits.StartsWith("0"))
                return "27" + digits.Substring(1);

            return digits;
        }

        /// <summary>
        /// Reports success when the request completes with non-blank reply text that names no
        /// failure, as the service host's day-end SMS worker judges it.
        /// </summary>
        private static bool SendWinSms(string apiKey, string username, string password, string number, string message, out string providerResponse)
        {
            providerResponse = string.Empty;

            try
            {
                var payload = new StringBuilder();
                // The API key takes precedence; user and password are sent only when no key is
                // set.
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    payload.Append("apikey=").Append(Uri.EscapeDataString(apiKey));
                }
                else
                {
                    payload.Append("User=").Append(Uri.EscapeDataString(username ?? string.Empty))
                        .Append("&Password=").Append(Uri.EscapeDataString(password ?? string.Empty));
                }

                // Every value is percent-escaped, and the single number gets a trailing semicolon
                // before escaping.
                payload.Append("&Delivery=No")
                    .Append("&Message=").Append(Uri.EscapeDataString(message ?? string.Empty))
                    .Append("&Numbers=").Append(Uri.EscapeDataString(number + ";"));

                // All parameters, including the credentials, travel in the query string of the GET
                // request made by DownloadString.
                var url = "https://api.winsms.co.za/api/batchmessage.asp?" + payload.ToString();

                using (var web = new WebClient())
                {
                    web.Encoding = Encoding.UTF8;
                    providerResponse = web.DownloadString(url) ?? string.Empty;
                    // An error reply from the provider, such as "ERROR: invalid number", is a failure.
                    string reply = providerResponse.ToLowerInvariant();
                    string[] failureWords = { "fail", "error", "invalid", "denied", "unauthor", "not enough", "insufficient", "blocked", "problem", "cannot", "unable" };
                    return !string.IsNullOrWhiteSpace(reply) && !failureWords.Any(reply.Contains);
                }
            }
            catch (Exception ex)
            {
                // Network and HTTP errors become the failure text that the caller writes to the
                // audit log.
                providerResponse = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Filled by LoadSummary and read by ApplyTemplate; the numeric fields start at zero, so
        /// queries that return no rows leave them at 0.
        /// </summary>
        private sealed class DayEndSummary
        {
            public long StoreId { get; set; }
            public string StoreCode { get; set; }
            public string StoreName { get; set; }
            public DateTime ReportDate { get; set; }
            public int Transactions { get; set; }
            public decimal GrossSales { get; set; }
            public decimal RefundsTotal { get; set; }
            /// <summary>
            /// Gross sales minus refunds; rendered for both {net_sales} and {sales_total}.
            /// </summary>
            public decimal SalesTotal { get; set; }
            public decimal CashTotal { get; set; }
            public decimal CardTotal { get; set; }
            public decimal AccountTotal { get; set; }
            public decimal LayByTotal { get; set; }
            public decimal OtherTotal { get; set; }
            public decimal ExpensesTotal { get; set; }
            public decimal CashInTotal { get; set; }
            public decimal CashOutTotal { get; set; }
            public decimal SafeDropTotal { get; set; }
            /// <summary>
            /// Cash tenders plus cash in, minus cash out, safe drops and expenses.
            /// </summary>
            public decimal NetCash { get; set; }
            public int OpenShifts { get; set; }
        }
    }
}
