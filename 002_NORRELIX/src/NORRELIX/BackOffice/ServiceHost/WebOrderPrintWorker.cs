/*
 * Every five seconds a timer runs one cycle against the MySQL database: reload settings, open a
 * connection, apply pending migrations, reset stalled jobs, cancel jobs for cancelled orders, then
 * claim and print up to five queued jobs. Each job goes through FindNextJob, ClaimJob and
 * ProcessJob. ProcessJob reads per-store settings and the order, prints the slip, and marks the
 * job printed or failed with a 60-second retry delay. The _running flag makes a tick that finds a
 * cycle already in progress return at once. Log appends to a local file and ignores its own
 * errors.
 */
using System;
using System.Globalization;
using System.IO;
using System.Timers;
using MySql.Data.MySqlClient;
using NORRELIX.Shared;

namespace NORRELIX.BackOffice.ServiceHost
{
    internal sealed class WebOrderPrintWorker
    {
        /// <summary>
        /// The interval is 5000 ms, and Elapsed runs on a thread-pool thread rather than the
        /// caller's thread.
        /// </summary>
        private readonly Timer _timer = new Timer(5000);
        /// <summary>
        /// Set for the whole of a cycle, so a tick that arrives mid-cycle does no work.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Limits the missing-settings message to one log line per outage instead of one every five
        /// seconds; RunCycle clears it once the settings load.
        /// </summary>
        private bool _loggedMissingConfig;

        public WebOrderPrintWorker()
        {
            // With AutoReset, the timer keeps firing until Stop is called.
            _timer.AutoReset = true;
            _timer.Elapsed += delegate { TryRun(); };
        }

        public void Start()
        {
            Log("Starting web-order print worker.");
            _timer.Start();
            // Runs the first cycle at once on the calling thread instead of waiting for the first
            // tick.
            TryRun();
        }

        public void Stop()
        {
            // This only stops further ticks; a cycle already running carries on to its end.
            _timer.Stop();
            Log("Stopping web-order print worker.");
        }

        private void TryRun()
        {
            if (_running)
            {
                return;
            }

            _running = true;
            try
            {
                // Exceptions are logged and swallowed so the timer keeps firing, and finally
                // clears the flag so a failed cycle can't block every later tick.
                RunCycle();
            }
            catch (Exception ex)
            {
                Log("RunCycle failed: " + ex.Message);
            }
            finally
            {
                _running = false;
            }
        }

        private void RunCycle()
        {
            // The settings are reloaded on every cycle, so changes take effect on the next tick
            // without a restart.
            DbConfig cfg = DbConfig.Load();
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
                // Called before any job query on every cycle, using the migrations folder beside
                // the executable.
                SchemaMigrationRunner.ApplyPending(conn, GetMigrationsDirectory(), "legacy-bootstrap");
                // Recovery and cancellation run before selection, so a recovered job can be picked
                // in this same cycle and a cancelled order's job never is.
                RecoverStaleJobs(conn);
                CancelInvalidJobs(conn);

                // Handles at most five jobs per cycle, and stops early when no job is eligible or
                // a claim fails.
                for (int i = 0; i < 5; i++)
                {
                    PrintJob job = FindNextJob(conn);
                    if (job == null)
                    {
                        break;
                    }

                    // The claim only succeeds while the status is still pending or failed; if
                    // another process took the job between find and claim, no row changes and the
                    // cycle ends.
                    if (!ClaimJob(conn, job.Id))
                    {
                        break;
                    }

                    ProcessJob(conn, job);
                }
            }
        }

        /// <summary>
        /// Touches only jobs with no target device, the same set FindNextJob picks from; a job
        /// stuck in 'printing' whose started_at is eleven minutes old becomes failed and is
        /// eligible again at once.
        /// </summary>
        private static void RecoverStaleJobs(MySqlConnection conn)
        {
            const string sql = @"
UPDATE web_order_print_jobs
SET status='failed',
    next_attempt_at=NOW(),
    error_text='Recovered after the print service stopped unexpectedly.'
WHERE status='printing'
  AND (target_device IS NULL OR target_device='')
  AND started_at < DATE_SUB(NOW(), INTERVAL 10 MINUTE);";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only pending or failed jobs are cancelled; a job that is printing or already printed is
        /// left alone.
        /// </summary>
        private static void CancelInvalidJobs(MySqlConnection conn)
        {
            const string sql = @"
UPDATE web_order_print_jobs j
JOIN web_orders wo ON wo.id=j.web_order_id
SET j.status='cancelled',
    j.next_attempt_at=NULL,
    j.error_text='Order was cancelled before printing.'
WHERE j.status IN ('pending','failed')
  AND wo.status='cancelled';";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A job is eligible when its store has web_order_print_enabled set to '1', it is pending
        /// or failed, it has no target device, it has fewer than 10 attempts and its retry time has
        /// passed. The oldest request comes first, with id breaking ties.
        /// </summary>
        private static PrintJob FindNextJob(MySqlConnection conn)
        {
            const string sql = @"
SELECT j.id, j.store_id, j.web_order_id
FROM web_order_print_jobs j
JOIN config c
  ON c.store_id=j.store_id
 AND c.key_name='web_order_print_enabled'
 AND c.value_text='1'
WHERE j.status IN ('pending','failed')
  AND (j.target_device IS NULL OR j.target_device='')
  AND j.attempts < 10
  AND (j.next_attempt_at IS NULL OR j.next_attempt_at <= NOW())
ORDER BY j.requested_at, j.id
LIMIT 1;";

            using (var cmd = new MySqlCommand(sql, conn))
            using (var rdr = cmd.ExecuteReader())
            {
                if (!rdr.Read())
                {
                    return null;
                }

                return new PrintJob
                {
                    Id = rdr.GetInt64(0),
                    StoreId = rdr.GetInt64(1),
                    WebOrderId = rdr.GetInt64(2)
                };
            }
        }

        /// <summary>
        /// Attempts are counted at claim time, so a job that fails every time drops out of
        /// FindNextJob after its tenth claim. Returns true only when exactly one row changed.
        /// </summary>
        private static bool ClaimJob(MySqlConnection conn, long jobId)
        {
            const string sql = @"
UPDATE web_order_print_jobs
SET status='printing',
    attempts=attempts+1,
    started_at=NOW(),
    error_text=NULL
WHERE id=@id
  AND status IN ('pending','failed');";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@id", jobId);
                return cmd.ExecuteNonQuery() == 1;
            }
        }

        /// <summary>
        /// Any exception goes to MarkFailed and is retried after 60 seconds; this includes a
        /// missing printer, a missing order or a renderer error. ClaimJob has already counted the
        /// attempt.
        /// </summary>
        private static void ProcessJob(MySqlConnection conn, PrintJob job)
        {
            try
            {
                string printerName = GetConfigValue(conn, job.StoreId, "web_order_printer_name", string.Empty);
                if (string.IsNullOrWhiteSpace(printerName))
                {
                    throw new InvalidOperationException("Automatic web-order printing is enabled, but no Windows printer is configured.");
                }

                int paperWidth;
                // Only 58 or 80 are accepted; a value such as "72" or "abc" falls back to 80.
                if (!int.TryParse(GetConfigValue(conn, job.StoreId, "web_order_print_paper_width", "80"), out paperWidth) ||
                    (paperWidth != 58 && paperWidth != 80))
                {
                    paperWidth = 80;
                }

                int copies;
                if (!int.TryParse(GetConfigValue(conn, job.StoreId, "web_order_print_copies", "1"), out copies))
                {
                    copies = 1;
                }

                WebOrderPrintData order = LoadOrder(conn, job.WebOrderId);
                WebOrderPrintRenderer.Print(printerName, paperWidth, Math.Max(1, Math.Min(5, copies)), order);
                MarkPrinted(conn, job.Id);
                Log("Printed web order " + order.OrderNumber + " on " + printerName + ".");
            }
            catch (Exception ex)
            {
                MarkFailed(conn, job.Id, ex.Message);
                Log("Print job " + job.Id.ToString(CultureInfo.InvariantCulture) + " failed: " + ex.Message);
            }
        }

        private static WebOrderPrintData LoadOrder(MySqlConnection conn, long webOrderId)
        {
            const string orderSql = @"
SELECT s.name,
       s.code,
       wo.daily_order_stub_no,
       wo.simple_order_no,
       wo.order_no,
       wo.customer_name,
       wo.customer_phone,
       wo.notes,
       wo.created_at,
       wo.total,
       COALESCE(NULLIF(u.display_name, ''), u.username, 'Staff')
FROM web_orders wo
JOIN stores s ON s.id=wo.store_id
LEFT JOIN users u ON u.id=wo.created_by
WHERE wo.id=@id
LIMIT 1;";

            WebOrderPrintData data;
            using (var cmd = new MySqlCommand(orderSql, conn))
            {
                cmd.Parameters.AddWithValue("@id", webOrderId);
                using (var rdr = cmd.ExecuteReader())
                {
                    if (!rdr.Read())
                    {
                        throw new InvalidOperationException("The web order no longer exists.");
                    }

                    // Chooses the printed number: a positive stub number padded to seven digits
                    // (42 becomes "0000042"), otherwise a positive simple_order_no padded to nine
                    // digits, otherwise order_no as stored.
                    long stubNo = rdr.IsDBNull(2) ? 0 : rdr.GetInt64(2);
                    long receiptNo = rdr.IsDBNull(3) ? 0 : rdr.GetInt64(3);

                    data = new WebOrderPrintData
                    {
                        StoreName = rdr.IsDBNull(0) ? string.Empty : rdr.GetString(0),
                        StoreCode = rdr.IsDBNull(1) ? string.Empty : rdr.GetString(1),
                        OrderNumber = stubNo > 0
                            ? stubNo.ToString("0000000", CultureInfo.InvariantCulture)
                            : receiptNo > 0 ? receiptNo.ToString("000000000", CultureInfo.InvariantCulture) : rdr.IsDBNull(4) ? string.Empty : rdr.GetString(4),
                        Reference = rdr.IsDBNull(4) ? string.Empty : rdr.GetString(4),
                        CustomerName = rdr.IsDBNull(5) ? string.Empty : rdr.GetString(5),
                        CustomerPhone = rdr.IsDBNull(6) ? string.Empty : rdr.GetString(6),
                        Notes = rdr.IsDBNull(7) ? string.Empty : rdr.GetString(7),
                        CreatedAt = rdr.GetDateTime(8),
                        Total = rdr.GetDecimal(9),
                        CapturedBy = rdr.IsDBNull(10) ? "Staff" : rdr.GetString(10)
                    };
                }
            }

            // Lines come in id order; an order with no item rows prints with an empty line list.
            const string itemsSql = @"
SELECT description, qty, unit_price, line_total
FROM web_order_items
WHERE web_order_id=@id
ORDER BY id;";

            using (var cmd = new MySqlCommand(itemsSql, conn))
            {
                cmd.Parameters.AddWithValue("@id", webOrderId);
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        data.Lines.Add(new WebOrderPrintLine
                        {
                            Description = rdr.IsDBNull(0) ? "Item" : rdr.GetString(0),
                            Quantity = rdr.GetDecimal(1),
                            UnitPrice = rdr.GetDecimal(2),
                            LineTotal = rdr.GetDecimal(3)
                        });
                    }
                }
            }

            return data;
        }

        private static void MarkPrinted(MySqlConnection conn, long jobId)
        {
            // Matches on id alone, whatever the job's current status.
            const string sql = @"
UPDATE web_order_print_jobs
SET status='printed',
    printed_at=NOW(),
    next_attempt_at=NULL,
    error_text=NULL
WHERE id=@id;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@id", jobId);
                cmd.ExecuteNonQuery();
            }
        }

        private static void MarkFailed(MySqlConnection conn, long jobId, string error)
        {
            const string sql = @"
UPDATE web_order_print_jobs
SET status='failed',
    next_attempt_at=DATE_ADD(NOW(), INTERVAL 60 SECOND),
    error_text=@error
WHERE id=@id;";

            // A null message becomes "Unknown print error.", and longer messages are cut to their
            // first 500 characters before they are stored.
            string safeError = error ?? "Unknown print error.";
            if (safeError.Length > 500)
            {
                safeError = safeError.Substring(0, 500);
            }

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@id", jobId);
                cmd.Parameters.AddWithValue("@error", safeError);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns defaultValue only when there is no row or the value is NULL; a stored empty
        /// string comes back as empty, which ProcessJob treats as no printer configured.
        /// </summary>
        private static string GetConfigValue(MySqlConnection conn, long storeId, string key, string defaultValue)
        {
            const string sql = @"
SELECT value_text
FROM config
WHERE store_id=@store_id
  AND key_name=@key
LIMIT 1;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@store_id", storeId);
                cmd.Parameters.AddWithValue("@key", key);
                object value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value
                    ? defaultValue
                    : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static string GetMigrationsDirectory()
        {
            // Resolved against the executable's base directory, not the current working directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql", "migrations");
        }

        private static void Log(string message)
        {
            try
            {
                // Writes under CommonApplicationData in PrinoRia\Logs, creates the folder on each
                // call if it is missing, and stamps each line with local time.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrinoRia", "Logs");
                System.IO.Directory.CreateDirectory(dir);
                File.AppendAllText(
                    Path.Combine(dir, "web_order_print_service.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
            }
            catch
            {
                // Ignore file logging errors so printing can continue.
            }
        }

        /// <summary>
        /// Carries the three ids FindNextJob reads: ProcessJob uses StoreId for settings,
        /// WebOrderId to load the order and Id to mark the outcome.
        /// </summary>
        private sealed class PrintJob
        {
            public long Id { get; set; }
            public long StoreId { get; set; }
            public long WebOrderId { get; set; }
        }
    }
}
