/*
 * Polls the database every five seconds and picks the active stores that need a run: either the
 * connector is enabled and the store is past its poll interval, or the store has a queued command.
 * Each picked store runs on a thread-pool thread. A store run unprotects its stored credentials,
 * claims the oldest pending command and runs either a connection test or a full sync through
 * SyncRunner. It then writes a status row and completes the command. One lock guards the shared
 * state: a flag that stops dispatch passes from overlapping, and a set of store ids that limits
 * each store to one run at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Timers;
using NORRELIX.Shared;
using PrinoRia.SyncService;
using Timer = System.Timers.Timer;
using MySql.Data.MySqlClient;

namespace NORRELIX.BackOffice.ServiceHost
{
    /// <summary>
    /// Runs the Online Ordering connector for each enabled store and executes
    /// queued administrator commands, including "Test connection".
    /// </summary>
    internal sealed class OnlineOrderingSyncWorker
    {
        /// <summary>
        /// Ticks every five seconds. A tick is only a check; how often a store actually runs comes
        /// from its poll interval, clamped to 15–3600 s in IsAutomaticCycleDue.
        /// </summary>
        private readonly Timer _timer = new Timer(5000);
        /// <summary>
        /// Guards both _dispatching and _runningStores. It is held only for short checks, never
        /// across database or network work.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Ids of stores with a run in flight. TryEnterStore adds an id before work is queued, and
        /// the work item's finally removes it, so a failed run still frees its store.
        /// </summary>
        private readonly HashSet<long> _runningStores = new HashSet<long>();
        /// <summary>
        /// True while a Dispatch pass is underway. System.Timers.Timer raises Elapsed on
        /// thread-pool threads, so a slow pass could otherwise overlap the next tick.
        /// </summary>
        private bool _dispatching;
        /// <summary>
        /// Set once the first pass has reset leftover running commands. It is read and written only
        /// inside a dispatch pass, and _dispatching allows just one pass at a time, so it needs no
        /// lock.
        /// </summary>
        private bool _staleCommandsRecovered;

        public OnlineOrderingSyncWorker()
        {
            _timer.AutoReset = true;
            _timer.Elapsed += delegate { Dispatch(); };
        }

        public void Start()
        {
            Log("Starting Online Ordering connector worker.");
            _timer.Start();
            // Runs one pass at once on the caller's thread, so stores do not wait for the first
            // five-second tick. A tick that fires at the same moment returns early because of
            // _dispatching.
            Dispatch();
        }

        public void Stop()
        {
            _timer.Stop();
            // Waits at most 35 seconds, checking every 200 ms, for in-flight store runs to finish.
            // After the deadline it returns anyway and those runs carry on. Stopping the timer
            // first means ticks queue no new runs, though a pass already inside Dispatch can still
            // add one.
            DateTime deadline = DateTime.UtcNow.AddSeconds(35);
            while (DateTime.UtcNow < deadline)
            {
                lock (_gate)
                {
                    if (_runningStores.Count == 0) break;
                }
                Thread.Sleep(200);
            }
            Log("Stopped Online Ordering connector worker.");
        }

        /// <summary>
        /// One scheduling pass: loads the store list, then decides per store whether to queue work.
        /// Every failure is logged and swallowed so the timer keeps ticking. The finally always
        /// clears _dispatching, including on the early return when the database is not configured.
        /// </summary>
        private void Dispatch()
        {
            lock (_gate)
            {
                if (_dispatching) return;
                _dispatching = true;
            }

            try
            {
                DbConfig db = DbConfig.Load();
                if (!db.IsConfigured) return;

                List<OnlineOrderingConnectorSettings> stores;
                // This connection is closed before any work is queued; every per-store check and
                // run opens its own connection.
                using (MySqlConnection connection = new MySqlConnection(db.ToConnectionString()))
                {
                    connection.Open();
                    // Recovery runs before the store list is read, so commands left as running by
                    // a stopped process become pending again and are picked up in this same pass.
                    // The flag is set only after the update succeeds, so a failed attempt is
                    // retried on the next tick.
                    if (!_staleCommandsRecovered)
                    {
                        RecoverInterruptedCommands(connection);
                        _staleCommandsRecovered = true;
                    }
                    stores = LoadRunnableStores(connection);
                }

                foreach (OnlineOrderingConnectorSettings settings in stores)
                {
                    // A pending command runs the store regardless of its poll interval, even when
                    // the connector is disabled. Example: an enabled store with no command whose
                    // last attempt was 20 s ago and PollSeconds 60 is skipped; the same store with
                    // a queued test runs now.
                    bool hasPendingCommand = HasPendingCommand(db, settings.StoreId);
                    bool automaticDue = !hasPendingCommand
                        && settings.Enabled
                        && IsAutomaticCycleDue(db, settings.StoreId, settings.PollSeconds);
                    if (!hasPendingCommand && !automaticDue)
                    {
                        continue;
                    }

                    // Skips a store whose previous run is still in flight; the next tick checks it
                    // again. The foreach variable is fresh on each pass of the loop, so each work
                    // item closes over its own settings.
                    if (!TryEnterStore(settings.StoreId)) continue;
                    ThreadPool.QueueUserWorkItem(new WaitCallback(delegate
                    {
                        try { ProcessStore(db, settings); }
                        catch (Exception ex)
                        {
                            Log("Online Ordering store worker terminated unexpectedly for "
                                + settings.StoreCode + ": " + SafeError(ex, null));
                        }
                        finally { ExitStore(settings.StoreId); }
                    }));
                }
            }
            catch (Exception ex)
            {
                Log("Online Ordering dispatch failed: " + SafeError(ex, null));
            }
            finally
            {
                lock (_gate) { _dispatching = false; }
            }
        }

        /// <summary>
        /// Turns every running command, for all stores, back to pending, clears its timestamps and
        /// result, and notes the reason in error_message.
        /// </summary>
        private static void RecoverInterruptedCommands(MySqlConnection connection)
        {
            using (
                MySqlCommand command =
                    new MySqlCommand(
                        "\n"
                        + "UPDATE online_ordering_connector_commands\n"
                        + "SET status='pending',\n"
                        + "    started_at=NULL,\n"
                        + "    completed_at=NULL,\n"
                        + "    result_message=NULL,\n"
                        + "    error_message='Recovered after the background service restarted.'\n"
                        + "WHERE status='running';",
                        connection)
            ) {
                int recovered = command.ExecuteNonQuery();
                if (recovered > 0)
                {
                    Log("Recovered " + recovered.ToString(CultureInfo.InvariantCulture)
                        + " interrupted Online Ordering command(s).");
                }
            }
        }

        /// <summary>
        /// Runs one store end to end. Each of the three early checks records a store failure and
        /// fails every pending or running command for the store. Otherwise queued commands would
        /// keep the store re-dispatched every tick with the same error. A command is claimed only
        /// after the checks pass, so one run consumes at most one command; further queued commands
        /// are picked up on later ticks.
        /// </summary>
        private void ProcessStore(DbConfig db, OnlineOrderingConnectorSettings settings)
        {
            string unprotectedSecret;
            if (!OnlineOrderingSecretProtector.TryUnprotect(settings.Secret, out unprotectedSecret))
            {
                SaveFailure(
                    db,
                    settings.StoreId,
                    "Connection secret must be re-entered on this server.");
                FailPendingCommands(
                    db,
                    settings.StoreId,
                    "Connection secret must be re-entered on this server.");
                return;
            }
            // The settings object now holds the plaintext secret, and the finally block blanks it
            // again. Settings objects are rebuilt on every pass, so this does not carry over to
            // the next run.
            settings.Secret = unprotectedSecret;

            string unprotectedFtpsPassword = string.Empty;
            // The FTPS password is unprotected only for the ftps transport (case-insensitive). For
            // other transports it stays an empty string and is passed to the connector that way.
            if (string.Equals(settings.Transport, "ftps", StringComparison.OrdinalIgnoreCase)
                && !OnlineOrderingSecretProtector.TryUnprotectValue(
                    settings.FtpsPasswordProtected, out unprotectedFtpsPassword))
            {
                SaveFailure(
                    db,
                    settings.StoreId,
                    "FTPS password must be entered again on this server.");
                FailPendingCommands(
                    db,
                    settings.StoreId,
                    "FTPS password must be entered again on this server.");
                return;
            }

            // A non-empty result from Validate is treated as a configuration error. It is stored
            // as the failure text and ends the run before any network work.
            string validation = settings.Validate(true);
            if (!string.IsNullOrEmpty(validation))
            {
                SaveFailure(db, settings.StoreId, validation);
                FailPendingCommands(db, settings.StoreId, validation);
                return;
            }

            ConnectorCommand command = null;
            try
            {
                // Claimed inside the try, so anything that fails after the claim still completes
                // the command as failed in the catch: building the config, the connector itself,
                // or SaveSuccess. A null command means an automatic cycle.
                command = ClaimNextCommand(db, settings.StoreId);
                ConnectorConfig config = ConnectorConfig.Create(
                    db.ToConnectionString(),
                    settings.StoreCode,
                    settings.StoreExternalId,
                    settings.BaseUrl,
                    settings.Transport,
                    settings.KeyId,
                    unprotectedSecret,
                    settings.AvailabilityRatio,
                    settings.AvailabilityRounding,
                    settings.PublishAllActiveProducts,
                    settings.ImageBasePath,
                    settings.PollSeconds,
                    Environment.MachineName + "-backoffice-service",
                    settings.FtpsHost,
                    settings.FtpsPort,
                    settings.FtpsUsername,
                    unprotectedFtpsPassword,
                    settings.FtpsRootPath);
                using (SyncRunner runner = new SyncRunner(config))
                {
                    // Only the type test_connection, matched ordinally and case-sensitively, runs
                    // TestConnection. Every other command type, and the automatic cycle, runs
                    // RunOnce.
                    if (command != null && string.Equals(command.Type, "test_connection", StringComparison.Ordinal))
                    {
                        runner.TestConnection();
                    }
                    else
                    {
                        runner.RunOnce();
                    }
                }
                // Written before the command is completed. If writing the status throws, the catch
                // records a failure and marks the command failed even though the sync itself
                // finished.
                SaveSuccess(db, settings.StoreId);
                if (command != null)
                {
                    // For a test, the text names the FTPS host or the base URL without trailing
                    // slashes, then appends the store code. Example for store S1 over HTTPS:
                    // "Connected to <base url> - Store S1 authenticated successfully."
                    string message = command.Type == "test_connection"
                        ? (string.Equals(
                                settings.Transport,
                                "ftps",
                                StringComparison.OrdinalIgnoreCase)
                            ? "Connected to FTPS mailbox " + settings.FtpsHost
                            : "Connected to " + settings.BaseUrl.TrimEnd('/'))
                            + " - Store " + settings.StoreCode + " authenticated successfully."
                        : "Online Ordering synchronization completed successfully.";
                    CompleteCommand(db, command.Id, true, message);
                }
            }
            catch (Exception ex)
            {
                // The plaintext secret is passed so SafeError can mask it in the stored and logged
                // text. CompleteCommand has no guard here; if it throws, the exception reaches the
                // work item's catch in Dispatch and is logged there.
                string error = SafeError(ex, unprotectedSecret);
                SaveFailure(db, settings.StoreId, error);
                if (command != null) CompleteCommand(db, command.Id, false, error);
                Log("Online Ordering store " + settings.StoreCode + " failed: " + error);
            }
            finally
            {
                // Blanks the plaintext credential values once the try finishes, on both success
                // and failure.
                settings.Secret = string.Empty;
                unprotectedSecret = string.Empty;
                unprotectedFtpsPassword = string.Empty;
            }
        }

        /// <summary>
        /// The check and the add happen under one lock, so a store is never queued twice. False
        /// means a run is already in flight.
        /// </summary>
        private bool TryEnterStore(long storeId)
        {
            lock (_gate)
            {
                if (_runningStores.Contains(storeId)) return false;
                _runningStores.Add(storeId);
                return true;
            }
        }

        private void ExitStore(long storeId)
        {
            lock (_gate) { _runningStores.Remove(storeId); }
        }

        /// <summary>
        /// Selects active stores that are enabled or have a pending command. The connector_enabled
        /// column repeats the enabled test so Dispatch can tell a command-only store apart. Rows
        /// come back in store id order.
        /// </summary>
        private static List<OnlineOrderingConnectorSettings> LoadRunnableStores(
            MySqlConnection connection)
        {
            List<OnlineOrderingConnectorSettings> stores =
                new List<OnlineOrderingConnectorSettings>();

            using (
                MySqlCommand command =
                    new MySqlCommand(
                        "\n"
                        + "SELECT s.id,\n"
                        + "       s.code,\n"
                        + "       EXISTS (\n"
                        + "         SELECT 1\n"
                        + "         FROM config c\n"
                        + "         WHERE c.store_id = s.id\n"
                        + "           AND c.key_name = 'online_ordering_enabled'\n"
                        + "           AND c.value_text = '1'\n"
                        + "       ) AS connector_enabled\n"
                        + "FROM stores s\n"
                        + "WHERE s.active = 1\n"
                        + "  AND (\n"
                        + "    EXISTS (\n"
                        + "      SELECT 1\n"
                        + "      FROM config c\n"
                        + "      WHERE c.store_id = s.id\n"
                        + "        AND c.key_name = 'online_ordering_enabled'\n"
                        + "        AND c.value_text = '1'\n"
                        + "    )\n"
                        + "    OR EXISTS (\n"
                        + "      SELECT 1\n"
                        + "      FROM online_ordering_connector_commands occ\n"
                        + "      WHERE occ.store_id = s.id\n"
                        + "        AND occ.status = 'pending'\n"
                        + "    )\n"
                        + "  )\n"
                        + "ORDER BY s.id;",
                        connection)
            ) {
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        stores.Add(new OnlineOrderingConnectorSettings
                        {
                            StoreId = reader.GetInt64(0),
                            StoreCode = reader.GetString(1),
                            Enabled = reader.GetBoolean(2),
                        });
                    }
                }
            }

            // Config values are read in a second loop because a MySqlConnection cannot run another
            // command while a data reader on it is open. Each key is its own query, fifteen per
            // store per pass.
            foreach (OnlineOrderingConnectorSettings settings in stores)
            {
                settings.BaseUrl = Config(connection, settings.StoreId,
                    OnlineOrderingConfigKeys.BaseUrl, "");
                settings.Transport = Config(
                    connection,
                    settings.StoreId,
                    OnlineOrderingConfigKeys.Transport,
                    "https");
                settings.StoreExternalId = Config(connection, settings.StoreId,
                    OnlineOrderingConfigKeys.StoreExternalId, "");
                settings.KeyId = Config(connection, settings.StoreId,
                    OnlineOrderingConfigKeys.KeyId, "");
                // Still the protected form here; ProcessStore swaps in the unprotected value.
                settings.Secret = Config(connection, settings.StoreId,
                    OnlineOrderingConfigKeys.SecretProtected, "");
                settings.AvailabilityRounding = Config(connection, settings.StoreId,
                    OnlineOrderingConfigKeys.AvailabilityRounding, "floor");
                // Only the exact text 1 turns this on. A missing row defaults to on, while a
                // stored true or yes turns it off.
                settings.PublishAllActiveProducts = Config(connection, settings.StoreId,
                    OnlineOrderingConfigKeys.PublishAllActive, "1") == "1";
                settings.ImageBasePath = Config(connection, settings.StoreId,
                    OnlineOrderingConfigKeys.ImageBasePath, "");
                settings.FtpsHost = Config(
                    connection, settings.StoreId,
                    OnlineOrderingConfigKeys.FtpsHost, "");
                settings.FtpsUsername = Config(
                    connection, settings.StoreId,
                    OnlineOrderingConfigKeys.FtpsUsername, "");
                settings.FtpsPasswordProtected = Config(
                    connection, settings.StoreId,
                    OnlineOrderingConfigKeys.FtpsPasswordProtected, "");
                settings.FtpsRootPath = Config(
                    connection, settings.StoreId,
                    OnlineOrderingConfigKeys.FtpsRootPath, "");
                int ftpsPort;
                // Parsed with the invariant culture, with a fallback when the text does not parse.
                // A stored abc becomes 21, and so does a stored empty value, because Config
                // returns the empty text rather than its fallback.
                settings.FtpsPort = int.TryParse(
                        Config(
                            connection,
                            settings.StoreId,
                            OnlineOrderingConfigKeys.FtpsPort,
                            "21"),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out ftpsPort)
                    ? ftpsPort : 21;
                decimal ratio;
                // With the invariant culture, 0.75 gives 0.75m; text that does not parse gives
                // 0.5m. No range is enforced here.
                settings.AvailabilityRatio = decimal.TryParse(
                    Config(
                        connection,
                        settings.StoreId,
                        OnlineOrderingConfigKeys.AvailabilityRatio,
                        "0.5"),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out ratio) ? ratio : 0.5m;
                int seconds;
                // Stored unclamped; the 15 to 3600 second bounds are applied only in
                // IsAutomaticCycleDue.
                settings.PollSeconds = int.TryParse(
                    Config(connection, settings.StoreId,
                        OnlineOrderingConfigKeys.PollSeconds, "60"),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds)
                    ? seconds : 60;
            }

            return stores;
        }

        /// <summary>
        /// Returns the first matching value as text. The fallback applies only when no row exists
        /// or the value is NULL, so a row holding an empty string yields the empty string.
        /// </summary>
        private static string Config(
            MySqlConnection connection,
            long storeId,
            string key,
            string fallback)
        {
            using (
                MySqlCommand command =
                    new MySqlCommand(
                        "SELECT value_text FROM config "
                        + "WHERE store_id=@store_id AND key_name=@key LIMIT 1;",
                        connection)
            ) {
                command.Parameters.AddWithValue("@store_id", storeId);
                command.Parameters.AddWithValue("@key", key);
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value
                    ? fallback
                    : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Any database error counts as no pending command, so a store with a queued command then
        /// waits for a later tick.
        /// </summary>
        private static bool HasPendingCommand(DbConfig db, long storeId)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(db.ToConnectionString()))
                using (
                    MySqlCommand command =
                        new MySqlCommand(
                            "SELECT COUNT(*) FROM online_ordering_connector_commands "
                            + "WHERE store_id=@store_id AND status='pending';",
                            connection)
                ) {
                    connection.Open();
                    command.Parameters.AddWithValue("@store_id", storeId);
                    return Convert.ToInt32(command.ExecuteScalar()) > 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The UNION branch returns 1 when the store has no status row at all, so a never-run store
        /// is due at once. Otherwise the row decides: a NULL last attempt, or one at or before the
        /// cutoff, is due. Errors count as not due.
        /// </summary>
        private static bool IsAutomaticCycleDue(
            DbConfig db, long storeId, int pollSeconds)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(db.ToConnectionString()))
                using (
                    MySqlCommand command =
                        new MySqlCommand(
                            "\n"
                            + "SELECT last_attempt_at IS NULL OR\n"
                            + "       last_attempt_at <= @due_at\n"
                            + "FROM online_ordering_connector_status\n"
                            + "WHERE store_id=@store_id\n"
                            + "UNION ALL SELECT 1\n"
                            + "WHERE NOT EXISTS (\n"
                            + "  SELECT 1 FROM online_ordering_connector_status WHERE store_id=@store_id\n"
                            + ")\n"
                            + "LIMIT 1;",
                            connection)
                ) {
                    connection.Open();
                    command.Parameters.AddWithValue("@store_id", storeId);
                    // Example: 5 becomes 15, 7200 becomes 3600, and 60 stays 60, giving a cutoff
                    // of now minus 60 s. DateTime.UtcNow matches the UTC_TIMESTAMP() used when
                    // attempts are written.
                    int boundedSeconds = Math.Max(15, Math.Min(3600, pollSeconds));
                    command.Parameters.AddWithValue(
                        "@due_at", DateTime.UtcNow.AddSeconds(-boundedSeconds));
                    object value = command.ExecuteScalar();
                    return value != null && value != DBNull.Value && Convert.ToBoolean(value);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Picks the store's oldest pending command and marks it running in one transaction. FOR
        /// UPDATE locks the selected row until commit, so another transaction cannot claim it in
        /// between. Returns null when nothing is pending; an id of 0 is read as no command.
        /// </summary>
        private static ConnectorCommand ClaimNextCommand(DbConfig db, long storeId)
        {
            using (MySqlConnection connection = new MySqlConnection(db.ToConnectionString()))
            {
                connection.Open();
                using (MySqlTransaction transaction = connection.BeginTransaction())
                {
                    long commandId = 0;
                    string commandType = null;

                    using (
                        MySqlCommand select =
                            new MySqlCommand(
                                "\n"
                                + "SELECT id, command_type\n"
                                + "FROM online_ordering_connector_commands\n"
                                + "WHERE store_id=@store_id AND status='pending'\n"
                                + "ORDER BY id\n"
                                + "LIMIT 1 FOR UPDATE;",
                                connection,
                                transaction)
                    ) {
                        select.Parameters.AddWithValue("@store_id", storeId);
                        using (MySqlDataReader reader = select.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                commandId = reader.GetInt64(0);
                                commandType = reader.GetString(1);
                            }
                        }
                    }

                    if (commandId == 0)
                    {
                        // Nothing was changed; committing just ends the transaction and releases
                        // its locks.
                        transaction.Commit();
                        return null;
                    }

                    using (
                        MySqlCommand update =
                            new MySqlCommand(
                                "\n"
                                + "UPDATE online_ordering_connector_commands\n"
                                + "SET status='running', started_at=UTC_TIMESTAMP(), error_message=NULL\n"
                                + "WHERE id=@id;",
                                connection,
                                transaction)
                    ) {
                        update.Parameters.AddWithValue("@id", commandId);
                        update.ExecuteNonQuery();
                    }

                    transaction.Commit();
                    return new ConnectorCommand
                    {
                        Id = commandId,
                        Type = commandType,
                    };
                }
            }
        }

        /// <summary>
        /// Success stores the message in result_message, cut to 500 chars, and clears
        /// error_message. Failure does the reverse with a 1000-char limit. Unlike the status
        /// writers, this lets database errors propagate.
        /// </summary>
        private static void CompleteCommand(
            DbConfig db, long commandId, bool succeeded, string message)
        {
            using (MySqlConnection connection = new MySqlConnection(db.ToConnectionString()))
            using (
                MySqlCommand command =
                    new MySqlCommand(
                        "\n"
                        + "UPDATE online_ordering_connector_commands\n"
                        + "SET status=@status, completed_at=UTC_TIMESTAMP(),\n"
                        + "    result_message=@result, error_message=@error\n"
                        + "WHERE id=@id;",
                        connection)
            ) {
                connection.Open();
                command.Parameters.AddWithValue("@id", commandId);
                command.Parameters.AddWithValue(
                    "@status", succeeded ? "succeeded" : "failed");
                command.Parameters.AddWithValue(
                    "@result", succeeded ? Trim(message, 500) : (object)DBNull.Value);
                command.Parameters.AddWithValue(
                    "@error", succeeded ? (object)DBNull.Value : Trim(message, 1000));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Fails both pending and running rows for the store, including any this process has
        /// claimed. Errors are swallowed, which leaves the commands unchanged.
        /// </summary>
        private static void FailPendingCommands(DbConfig db, long storeId, string error)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(db.ToConnectionString()))
                using (
                    MySqlCommand command =
                        new MySqlCommand(
                            "\n"
                            + "UPDATE online_ordering_connector_commands\n"
                            + "SET status='failed', completed_at=UTC_TIMESTAMP(), error_message=@error\n"
                            + "WHERE store_id=@store_id AND status IN ('pending','running');",
                            connection)
                ) {
                    connection.Open();
                    command.Parameters.AddWithValue("@store_id", storeId);
                    command.Parameters.AddWithValue("@error", Trim(error, 1000));
                    command.ExecuteNonQuery();
                }
            }
            catch { /* status update is best-effort */ }
        }

        /// <summary>
        /// Reads the most recently imported order for the store, then upserts the status row. LPAD
        /// zero-pads the order number to eight characters, so 123 is stored as 00000123.
        /// </summary>
        private static void SaveSuccess(DbConfig db, long storeId)
        {
            using (MySqlConnection connection = new MySqlConnection(db.ToConnectionString()))
            {
                connection.Open();
                string lastOrder = null;
                using (
                    MySqlCommand orderCommand =
                        new MySqlCommand(
                            "\n"
                            + "SELECT LPAD(wo.simple_order_no, 8, '0')\n"
                            + "FROM integration_order_map iom\n"
                            + "JOIN web_orders wo ON wo.id=iom.web_order_id\n"
                            + "WHERE iom.store_id=@store_id\n"
                            + "ORDER BY iom.imported_at DESC, iom.web_order_id DESC\n"
                            + "LIMIT 1;",
                            connection)
                ) {
                    orderCommand.Parameters.AddWithValue("@store_id", storeId);
                    object value = orderCommand.ExecuteScalar();
                    if (value != null && value != DBNull.Value)
                        lastOrder = Convert.ToString(value);
                }

                // When the insert hits an existing unique key, the listed columns are overwritten
                // and last_error is cleared. If no imported order exists, the column becomes NULL,
                // replacing any earlier number.
                using (
                    MySqlCommand status =
                        new MySqlCommand(
                            "\n"
                            + "INSERT INTO online_ordering_connector_status\n"
                            + "(store_id,last_attempt_at,last_success_at,last_heartbeat_at,last_error,last_imported_order_no,worker_instance_id)\n"
                            + "VALUES\n"
                            + "(@store_id,UTC_TIMESTAMP(),UTC_TIMESTAMP(),UTC_TIMESTAMP(),NULL,@last_order,@instance)\n"
                            + "ON DUPLICATE KEY UPDATE\n"
                            + "last_attempt_at=VALUES(last_attempt_at),\n"
                            + "last_success_at=VALUES(last_success_at),\n"
                            + "last_heartbeat_at=VALUES(last_heartbeat_at),\n"
                            + "last_error=NULL,\n"
                            + "last_imported_order_no=VALUES(last_imported_order_no),\n"
                            + "worker_instance_id=VALUES(worker_instance_id);",
                            connection)
                ) {
                    status.Parameters.AddWithValue("@store_id", storeId);
                    status.Parameters.AddWithValue(
                        "@last_order", string.IsNullOrEmpty(lastOrder) ? (object)DBNull.Value : lastOrder);
                    status.Parameters.AddWithValue(
                        "@instance", Environment.MachineName + "-backoffice-service");
                    status.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Records the attempt and error without touching last_success_at or
        /// last_imported_order_no, so the previous success stays visible. Errors are swallowed
        /// because the callers are failure paths that must not throw.
        /// </summary>
        private static void SaveFailure(DbConfig db, long storeId, string error)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(db.ToConnectionString()))
                using (
                    MySqlCommand status =
                        new MySqlCommand(
                            "\n"
                            + "INSERT INTO online_ordering_connector_status\n"
                            + "(store_id,last_attempt_at,last_error,worker_instance_id)\n"
                            + "VALUES (@store_id,UTC_TIMESTAMP(),@error,@instance)\n"
                            + "ON DUPLICATE KEY UPDATE\n"
                            + "last_attempt_at=VALUES(last_attempt_at),\n"
                            + "last_error=VALUES(last_error),\n"
                            + "worker_instance_id=VALUES(worker_instance_id);",
                            connection)
                ) {
                    connection.Open();
                    status.Parameters.AddWithValue("@store_id", storeId);
                    status.Parameters.AddWithValue("@error", Trim(error, 1000));
                    status.Parameters.AddWithValue(
                        "@instance", Environment.MachineName + "-backoffice-service");
                    status.ExecuteNonQuery();
                }
            }
            catch { /* status update is best-effort */ }
        }

        /// <summary>
        /// Builds a single line of at most 1000 chars. It appends the inner exception's message
        /// unless it already appears (case-insensitive), then masks the secret as [redacted]. CR
        /// and LF become spaces, and a blank result falls back to a generic text. Example: outer
        /// "Timeout" with inner "Socket reset" gives "Timeout Inner: Socket reset".
        /// </summary>
        private static string SafeError(Exception ex, string secret)
        {
            string message = ex is CloudApiException
                ? ex.Message
                : (ex == null ? "Online Ordering synchronization failed." : ex.Message);

            if (ex != null && ex.InnerException != null
                && message.IndexOf(ex.InnerException.Message, StringComparison.OrdinalIgnoreCase) < 0)
            {
                message += " Inner: " + ex.InnerException.Message;
            }

            if (!string.IsNullOrEmpty(secret))
            {
                message = message.Replace(secret, "[redacted]");
            }

            message = message.Replace("\r", " ").Replace("\n", " ").Trim();
            return Trim(string.IsNullOrWhiteSpace(message)
                ? "Online Ordering synchronization failed."
                : message, 1000);
        }

        /// <summary>
        /// Cuts by UTF-16 code units: a 1200-char value keeps its first 1000, and null becomes
        /// empty.
        /// </summary>
        private static string Trim(string value, int max)
        {
            value = value ?? string.Empty;
            return value.Length <= max ? value : value.Substring(0, max);
        }

        /// <summary>
        /// Appends one line, prefixed with a round-trip ISO 8601 UTC timestamp, to a file in the
        /// back-office config directory, creating the directory if needed.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string path = Path.Combine(
                    RuntimePaths.BackOfficeConfigDir,
                    "online-ordering-service.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path,
                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                    + " " + message + Environment.NewLine);
            }
            catch { /* logging must never stop the host */ }
        }

        /// <summary>
        /// Carries the claimed command's id and type from ClaimNextCommand to ProcessStore.
        /// </summary>
        private sealed class ConnectorCommand
        {
            public long Id;
            public string Type;
        }
    }
}
