/*
 * Reads and writes VAT period data and stock reports over an already open MySQL connection. Sales
 * buckets are calculated live from sale lines. GenerateVatSnapshots combines them with purchase
 * buckets and a source hash, replaces the stored snapshot rows, and marks the period generated in
 * one transaction, with a report run logged inside it. Lock, submit, reopen and void all go
 * through UpdateVatPeriodStatus, which checks that the transition is allowed and then writes the
 * status change and an audit run together. The public overloads that take no transaction each
 * begin and commit their own, while the stock queries stand apart from the VAT flow.
 */
#nullable disable
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace NORRELIX.BackOffice
{
    static partial class DbHelper
    {
        /// <summary>
        /// Groups the store's non-void sale lines in the date range into VAT buckets without
        /// writing anything. GenerateVatSnapshots calls this and stores the rows, and a caller can
        /// also call it on its own to preview them.
        /// </summary>
        public static List<VatSalesSummaryRow> PreviewVatSalesBuckets(MySqlConnection conn, long storeId, DateTime dateFrom, DateTime dateTo)
        {
            var rows = new List<VatSalesSummaryRow>();
            // The range is widened to whole days and the end is exclusive. For example, dateFrom 1
            // Mar 14:30 and dateTo 31 Mar 09:00 become the range from 1 Mar 00:00 up to but not
            // including 1 Apr 00:00, so the whole last day is counted.
            var from = dateFrom.Date;
            var toExclusive = dateTo.Date.AddDays(1);

            // A taxed line gets its rate from its own amounts: line_total 120 and tax_amount 20
            // give 20 / (120 - 20) = 0.2000. Untaxed lines fall back to the product's rate, or 0.
            // ABS makes a negative return line land in the same bucket as the sale, while the sums
            // keep their signs so returns net off. Because GROUP BY repeats the derived rate,
            // lines whose rounding differs split into separate buckets. Zero-rated means no tax on
            // a product that has a rate id. Non-taxable means no tax and no rate id.
            const string sql = @"
SELECT
    tr.id AS tax_rate_id,
    COALESCE(tr.name, CASE WHEN ABS(COALESCE(si.tax_amount, 0)) > 0 THEN 'Derived VAT' ELSE 'Non Taxable' END) AS tax_rate_name,
    CASE
        WHEN ABS(COALESCE(si.tax_amount, 0)) > 0
         AND (ABS(COALESCE(si.line_total, 0)) - ABS(COALESCE(si.tax_amount, 0))) > 0
            THEN ROUND(ABS(si.tax_amount) / (ABS(si.line_total) - ABS(si.tax_amount)), 4)
        ELSE COALESCE(tr.rate, 0)
    END AS vat_rate,
    SUM(CASE
            WHEN ABS(COALESCE(si.tax_amount, 0)) > 0
                THEN COALESCE(si.line_total, 0) - COALESCE(si.tax_amount, 0)
            ELSE 0
        END) AS taxable_ex_vat,
    SUM(COALESCE(si.tax_amount, 0)) AS output_vat,
    SUM(COALESCE(si.line_total, 0)) AS total_inc_vat,
    SUM(CASE
            WHEN COALESCE(si.tax_amount, 0) = 0 AND COALESCE(tr.rate, 0) = 0 AND COALESCE(p.tax_rate_id, 0) > 0
                THEN COALESCE(si.line_total, 0)
            ELSE 0
        END) AS zero_rated_ex_vat,
    SUM(CASE
            WHEN COALESCE(si.tax_amount, 0) = 0 AND COALESCE(p.tax_rate_id, 0) = 0
                THEN COALESCE(si.line_total, 0)
            ELSE 0
        END) AS non_taxable_ex_vat,
    COUNT(DISTINCT s.id) AS sale_count
FROM sales s
JOIN sale_items si ON si.sale_id = s.id
LEFT JOIN plu_items p ON p.id = si.plu_id
LEFT JOIN tax_rates tr ON tr.id = p.tax_rate_id
WHERE s.store_id = @store_id
  AND s.status IN ('completed', 'return')
  AND s.created_at >= @from
  AND s.created_at < @to
  AND COALESCE(si.is_void, 0) = 0
GROUP BY
    tr.id,
    COALESCE(tr.name, CASE WHEN ABS(COALESCE(si.tax_amount, 0)) > 0 THEN 'Derived VAT' ELSE 'Non Taxable' END),
    CASE
        WHEN ABS(COALESCE(si.tax_amount, 0)) > 0
         AND (ABS(COALESCE(si.line_total, 0)) - ABS(COALESCE(si.tax_amount, 0))) > 0
            THEN ROUND(ABS(si.tax_amount) / (ABS(si.line_total) - ABS(si.tax_amount)), 4)
        ELSE COALESCE(tr.rate, 0)
    END
ORDER BY tax_rate_name, vat_rate;";

            // Dates are passed as typed parameters, so the boundaries compare as datetimes and not
            // as formatted text.
            using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@store_id", storeId);
            cmd.Parameters.AddWithValue("@from", from);
            cmd.Parameters.AddWithValue("@to", toExclusive);

            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                // Id and VatPeriodId are left at their defaults because preview rows are not
                // stored yet. COUNT(DISTINCT) comes back as a 64-bit value, hence Convert.ToInt32.
                // A sale whose lines fall in two buckets is counted in each of them.
                rows.Add(new VatSalesSummaryRow
                {
                    StoreId = storeId,
                    TaxRateId = rdr.IsDBNull(0) ? (long?)null : rdr.GetInt64(0),
                    TaxRateName = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                    VatRate = rdr.IsDBNull(2) ? 0m : rdr.GetDecimal(2),
                    TaxableExVat = rdr.IsDBNull(3) ? 0m : rdr.GetDecimal(3),
                    OutputVat = rdr.IsDBNull(4) ? 0m : rdr.GetDecimal(4),
                    TotalIncVat = rdr.IsDBNull(5) ? 0m : rdr.GetDecimal(5),
                    ZeroRatedExVat = rdr.IsDBNull(6) ? 0m : rdr.GetDecimal(6),
                    NonTaxableExVat = rdr.IsDBNull(7) ? 0m : rdr.GetDecimal(7),
                    SaleCount = rdr.IsDBNull(8) ? 0 : Convert.ToInt32(rdr.GetValue(8), CultureInfo.InvariantCulture)
                });
            }

            // The list is empty when the range has no qualifying sales, and generation still goes
            // ahead with zero sales buckets.
            return rows;
        }

        /// <summary>
        /// Rebuilds a period's stored purchase and sales buckets from live data and sets the period
        /// to generated. Either all of it commits or none of it does.
        /// </summary>
        public static void GenerateVatSnapshots(
            MySqlConnection conn,
            long vatPeriodId,
            long storeId,
            DateTime dateFrom,
            DateTime dateTo,
            long? userId)
        {
            // The status checks below read the period before the transaction starts, and a missing
            // id stops everything before any data is read.
            var period = GetVatPeriod(conn, vatPeriodId);
            if (period == null) throw new InvalidOperationException("VAT period not found.");
            // Regeneration is refused once a period is locked or submitted. ReopenVatPeriod has to
            // set it back to generated first.
            if (string.Equals(period.Status, "locked", StringComparison.OrdinalIgnoreCase)
                || string.Equals(period.Status, "submitted", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("This VAT period is locked or submitted. Reopen it explicitly before regenerating.");
            }

            // A void period is final for regeneration. No transition out of void is offered here
            // either.
            if (string.Equals(period.Status, "void", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("This VAT period is void and cannot be regenerated.");
            }

            // The hash and both previews are read outside the transaction, from the same store and
            // date range. The hash is then stored on the period and on the run.
            var sourceHash = BuildVatPeriodSourceHash(conn, storeId, dateFrom, dateTo);
            var purchaseRows = PreviewVatPurchaseBuckets(conn, storeId, dateFrom, dateTo);
            var salesRows = PreviewVatSalesBuckets(conn, storeId, dateFrom, dateTo);
            // A period already in generated status logs the run as a regenerate. Any other status
            // that gets this far logs it as generate.
            var runType = period != null && string.Equals(period.Status, "generated", StringComparison.OrdinalIgnoreCase)
                ? "regenerate"
                : "generate";

            // BeginTransaction on this connection means no other transaction can be open on it at
            // the time of the call.
            using var tx = conn.BeginTransaction();
            try
            {
                // The old buckets are deleted first so that a rerun replaces the snapshot rather
                // than adding duplicate rows next to it.
                ClearVatSnapshots(conn, tx, vatPeriodId);
                InsertVatPurchaseSummaryRows(conn, tx, vatPeriodId, storeId, purchaseRows);
                InsertVatSalesSummaryRows(conn, tx, vatPeriodId, storeId, salesRows);

                const string updateSql = @"
UPDATE vat_periods
SET status='generated',
    generated_at=NOW(),
    generated_by=@generated_by,
    source_hash=@source_hash
WHERE id=@id;";

                using (var cmd = new MySqlCommand(updateSql, conn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", vatPeriodId);
                    // A missing user id is written as NULL in generated_by.
                    cmd.Parameters.AddWithValue("@generated_by", userId.HasValue ? (object)userId.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@source_hash", sourceHash);
                    cmd.ExecuteNonQuery();
                }

                // The success run is written inside the same transaction, so it exists only if the
                // snapshots and the status update commit with it.
                AddVatReportRun(
                    conn,
                    tx,
                    vatPeriodId,
                    storeId,
                    runType,
                    "success",
                    $"Generated {purchaseRows.Count} purchase bucket(s) and {salesRows.Count} sales bucket(s).",
                    sourceHash,
                    BuildVatRunPayloadJson(purchaseRows.Count, salesRows.Count),
                    userId);

                tx.Commit();
            }
            catch (Exception ex)
            {
                // The rollback undoes the clear, the inserts and the status update. The failed run
                // is then written in its own transaction, so that it stays.
                tx.Rollback();

                // The failed-run insert is wrapped in its own try so that an error while logging
                // cannot replace the exception that caused the failure.
                try
                {
                    AddVatReportRun(
                        conn,
                        vatPeriodId,
                        storeId,
                        runType,
                        "failed",
                        ex.Message,
                        sourceHash,
                        null,
                        userId);
                }
                catch
                {
                    // Do not mask the original generation failure.
                }

                // The bare throw keeps the original exception and its stack trace.
                throw;
            }
        }

        /// <summary>
        /// This overload runs the clear in its own short transaction and commits it straight away.
        /// </summary>
        public static void ClearVatSnapshots(MySqlConnection conn, long vatPeriodId)
        {
            using var tx = conn.BeginTransaction();
            ClearVatSnapshots(conn, tx, vatPeriodId);
            tx.Commit();
        }

        /// <summary>
        /// Deletes the period's stored purchase and sales buckets inside the caller's transaction.
        /// Report runs are kept, since they are the period's audit trail.
        /// </summary>
        public static void ClearVatSnapshots(MySqlConnection conn, MySqlTransaction tx, long vatPeriodId)
        {
            using (var cmd = new MySqlCommand("DELETE FROM vat_purchase_summary WHERE vat_period_id=@id;", conn, tx))
            {
                cmd.Parameters.AddWithValue("@id", vatPeriodId);
                cmd.ExecuteNonQuery();
            }

            using (var cmd = new MySqlCommand("DELETE FROM vat_sales_summary WHERE vat_period_id=@id;", conn, tx))
            {
                cmd.Parameters.AddWithValue("@id", vatPeriodId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// This overload inserts the purchase rows in its own transaction. The rows are stored
        /// against the given period and store ids.
        /// </summary>
        public static void InsertVatPurchaseSummaryRows(MySqlConnection conn, long vatPeriodId, long storeId, IEnumerable<VatPurchaseSummaryRow> rows)
        {
            using var tx = conn.BeginTransaction();
            InsertVatPurchaseSummaryRows(conn, tx, vatPeriodId, storeId, rows);
            tx.Commit();
        }

        /// <summary>
        /// Stores each purchase bucket against the given period and store ids, whatever ids the
        /// row objects carry; created_at is left to the table.
        /// </summary>
        public static void InsertVatPurchaseSummaryRows(MySqlConnection conn, MySqlTransaction tx, long vatPeriodId, long storeId, IEnumerable<VatPurchaseSummaryRow> rows)
        {
            const string sql = @"
INSERT INTO vat_purchase_summary
(vat_period_id, store_id, supplier_id, supplier_name, vat_rate, taxable_ex_vat, input_vat, total_inc_vat,
 zero_rated_ex_vat, non_taxable_ex_vat, document_count)
VALUES
(@vat_period_id, @store_id, @supplier_id, @supplier_name, @vat_rate, @taxable_ex_vat, @input_vat, @total_inc_vat,
 @zero_rated_ex_vat, @non_taxable_ex_vat, @document_count);";
            foreach (var row in rows ?? Array.Empty<VatPurchaseSummaryRow>())
            {
                using var cmd = new MySqlCommand(sql, conn, tx);
                cmd.Parameters.AddWithValue("@vat_period_id", vatPeriodId);
                cmd.Parameters.AddWithValue("@store_id", storeId);
                cmd.Parameters.AddWithValue("@supplier_id", row.SupplierId.HasValue ? (object)row.SupplierId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@supplier_name", row.SupplierName ?? "");
                cmd.Parameters.AddWithValue("@vat_rate", row.VatRate);
                cmd.Parameters.AddWithValue("@taxable_ex_vat", row.TaxableExVat);
                cmd.Parameters.AddWithValue("@input_vat", row.InputVat);
                cmd.Parameters.AddWithValue("@total_inc_vat", row.TotalIncVat);
                cmd.Parameters.AddWithValue("@zero_rated_ex_vat", row.ZeroRatedExVat);
                cmd.Parameters.AddWithValue("@non_taxable_ex_vat", row.NonTaxableExVat);
                cmd.Parameters.AddWithValue("@document_count", row.DocumentCount);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// This overload inserts the sales rows in its own transaction, the same way as the
        /// purchase overload above.
        /// </summary>
        public static void InsertVatSalesSummaryRows(MySqlConnection conn, long vatPeriodId, long storeId, IEnumerable<VatSalesSummaryRow> rows)
        {
            using var tx = conn.BeginTransaction();
            InsertVatSalesSummaryRows(conn, tx, vatPeriodId, storeId, rows);
            tx.Commit();
        }

        /// <summary>
        /// Stores each sales bucket against the given period and store ids, in the same way as the
        /// purchase rows.
        /// </summary>
        public static void InsertVatSalesSummaryRows(MySqlConnection conn, MySqlTransaction tx, long vatPeriodId, long storeId, IEnumerable<VatSalesSummaryRow> rows)
        {
            const string sql = @"
INSERT INTO vat_sales_summary
(vat_period_id, store_id, tax_rate_id, tax_rate_name, vat_rate, taxable_ex_vat, output_vat, total_inc_vat,
 zero_rated_ex_vat, non_taxable_ex_vat, sale_count)
VALUES
(@vat_period_id, @store_id, @tax_rate_id, @tax_rate_name, @vat_rate, @taxable_ex_vat, @output_vat, @total_inc_vat,
 @zero_rated_ex_vat, @non_taxable_ex_vat, @sale_count);";
            foreach (var row in rows ?? Array.Empty<VatSalesSummaryRow>())
            {
                using var cmd = new MySqlCommand(sql, conn, tx);
                cmd.Parameters.AddWithValue("@vat_period_id", vatPeriodId);
                cmd.Parameters.AddWithValue("@store_id", storeId);
                cmd.Parameters.AddWithValue("@tax_rate_id", row.TaxRateId.HasValue ? (object)row.TaxRateId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@tax_rate_name", row.TaxRateName ?? "");
                cmd.Parameters.AddWithValue("@vat_rate", row.VatRate);
                cmd.Parameters.AddWithValue("@taxable_ex_vat", row.TaxableExVat);
                cmd.Parameters.AddWithValue("@output_vat", row.OutputVat);
                cmd.Parameters.AddWithValue("@total_inc_vat", row.TotalIncVat);
                cmd.Parameters.AddWithValue("@zero_rated_ex_vat", row.ZeroRatedExVat);
                cmd.Parameters.AddWithValue("@non_taxable_ex_vat", row.NonTaxableExVat);
                cmd.Parameters.AddWithValue("@sale_count", row.SaleCount);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the stored purchase buckets for a period, ordered by supplier name and then rate.
        /// A NULL supplier becomes an empty name, NULL amounts become 0, and a NULL created_at
        /// becomes DateTime.MinValue.
        /// </summary>
        public static List<VatPurchaseSummaryRow> GetVatPurchaseSummary(MySqlConnection conn, long vatPeriodId)
        {
            var rows = new List<VatPurchaseSummaryRow>();
            const string sql = @"
SELECT id, vat_period_id, store_id, supplier_id, supplier_name, vat_rate, taxable_ex_vat, input_vat, total_inc_vat,
       zero_rated_ex_vat, non_taxable_ex_vat, document_count, created_at
FROM vat_purchase_summary
WHERE vat_period_id=@id
ORDER BY supplier_name, vat_rate;";
            using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", vatPeriodId);
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
                rows.Add(new VatPurchaseSummaryRow
                {
                    Id = rdr.GetInt64(0),
                    VatPeriodId = rdr.GetInt64(1),
                    StoreId = rdr.GetInt64(2),
                    SupplierId = rdr.IsDBNull(3) ? (long?)null : rdr.GetInt64(3),
                    SupplierName = rdr.IsDBNull(4) ? "" : rdr.GetString(4),
                    VatRate = rdr.IsDBNull(5) ? 0m : rdr.GetDecimal(5),
                    TaxableExVat = rdr.IsDBNull(6) ? 0m : rdr.GetDecimal(6),
                    InputVat = rdr.IsDBNull(7) ? 0m : rdr.GetDecimal(7),
                    TotalIncVat = rdr.IsDBNull(8) ? 0m : rdr.GetDecimal(8),
                    ZeroRatedExVat = rdr.IsDBNull(9) ? 0m : rdr.GetDecimal(9),
                    NonTaxableExVat = rdr.IsDBNull(10) ? 0m : rdr.GetDecimal(10),
                    DocumentCount = rdr.IsDBNull(11) ? 0 : rdr.GetInt32(11),
                    CreatedAt = rdr.IsDBNull(12) ? DateTime.MinValue : rdr.GetDateTime(12)
                });
            return rows;
        }

        /// <summary>
        /// Reads the stored sales buckets, mapping them the same way as the purchase reader. These
        /// are the rows written by generation, not a live recalculation.
        /// </summary>
        public static List<VatSalesSummaryRow> GetVatSalesSummary(MySqlConnection conn, long vatPeriodId)
        {
            var rows = new List<VatSalesSummaryRow>();
            const string sql = @"
SELECT id, vat_period_id, store_id, tax_rate_id, tax_rate_name, vat_rate, taxable_ex_vat, output_vat, total_inc_vat,
       zero_rated_ex_vat, non_taxable_ex_vat, sale_count, created_at
FROM vat_sales_summary
WHERE vat_period_id=@id
ORDER BY tax_rate_name, vat_rate;";
            using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", vatPeriodId);
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
                rows.Add(new VatSalesSummaryRow
                {
                    Id = rdr.GetInt64(0),
                    VatPeriodId = rdr.GetInt64(1),
                    StoreId = rdr.GetInt64(2),
                    TaxRateId = rdr.IsDBNull(3) ? (long?)null : rdr.GetInt64(3),
                    TaxRateName = rdr.IsDBNull(4) ? "" : rdr.GetString(4),
                    VatRate = rdr.IsDBNull(5) ? 0m : rdr.GetDecimal(5),
                    TaxableExVat = rdr.IsDBNull(6) ? 0m : rdr.GetDecimal(6),
                    OutputVat = rdr.IsDBNull(7) ? 0m : rdr.GetDecimal(7),
                    TotalIncVat = rdr.IsDBNull(8) ? 0m : rdr.GetDecimal(8),
                    ZeroRatedExVat = rdr.IsDBNull(9) ? 0m : rdr.GetDecimal(9),
                    NonTaxableExVat = rdr.IsDBNull(10) ? 0m : rdr.GetDecimal(10),
                    SaleCount = rdr.IsDBNull(11) ? 0 : rdr.GetInt32(11),
                    CreatedAt = rdr.IsDBNull(12) ? DateTime.MinValue : rdr.GetDateTime(12)
                });
            return rows;
        }

        /// <summary>
        /// Returns the audit trail newest first: highest run_no first, with id breaking ties. NULL
        /// text columns come back as empty strings.
        /// </summary>
        public static List<VatReportRunItem> GetVatReportRuns(MySqlConnection conn, long vatPeriodId)
        {
            var rows = new List<VatReportRunItem>();
            const string sql = @"
SELECT id, vat_period_id, store_id, run_no, run_type, status, message, source_hash, payload_json, created_at, created_by
FROM vat_report_runs
WHERE vat_period_id=@id
ORDER BY run_no DESC, id DESC;";
            using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", vatPeriodId);
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
                rows.Add(new VatReportRunItem
                {
                    Id = rdr.GetInt64(0),
                    VatPeriodId = rdr.GetInt64(1),
                    StoreId = rdr.GetInt64(2),
                    RunNo = rdr.GetInt32(3),
                    RunType = rdr.IsDBNull(4) ? "" : rdr.GetString(4),
                    Status = rdr.IsDBNull(5) ? "" : rdr.GetString(5),
                    Message = rdr.IsDBNull(6) ? "" : rdr.GetString(6),
                    SourceHash = rdr.IsDBNull(7) ? "" : rdr.GetString(7),
                    PayloadJson = rdr.IsDBNull(8) ? "" : rdr.GetString(8),
                    CreatedAt = rdr.IsDBNull(9) ? DateTime.MinValue : rdr.GetDateTime(9),
                    CreatedBy = rdr.IsDBNull(10) ? (long?)null : rdr.GetInt64(10)
                });
            return rows;
        }

        /// <summary>
        /// This overload logs a run in its own transaction. Inside generation and status changes,
        /// the transactional overload is used instead so that the log commits with the change.
        /// </summary>
        public static void AddVatReportRun(MySqlConnection conn, long vatPeriodId, long storeId, string runType, string status, string message, string sourceHash, string payloadJson, long? userId)
        {
            using var tx = conn.BeginTransaction();
            AddVatReportRun(conn, tx, vatPeriodId, storeId, runType, status, message, sourceHash, payloadJson, userId);
            tx.Commit();
        }

        /// <summary>
        /// Logs one run inside the caller's transaction. Runs are numbered per period: the new
        /// run_no is one above the period's highest, so the first run of a period is 1. Null text
        /// and a missing user are stored as NULL.
        /// </summary>
        public static void AddVatReportRun(MySqlConnection conn, MySqlTransaction tx, long vatPeriodId, long storeId, string runType, string status, string message, string sourceHash, string payloadJson, long? userId)
        {
            int runNo;
            using (var cmd = new MySqlCommand("SELECT COALESCE(MAX(run_no), 0) + 1 FROM vat_report_runs WHERE vat_period_id=@id;", conn, tx))
            {
                cmd.Parameters.AddWithValue("@id", vatPeriodId);
                runNo = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }

            const string sql = @"
INSERT INTO vat_report_runs
(vat_period_id, store_id, run_no, run_type, status, message, source_hash, payload_json, created_by)
VALUES
(@vat_period_id, @store_id, @run_no, @run_type, @status, @message, @source_hash, @payload_json, @created_by);";
            using var insert = new MySqlCommand(sql, conn, tx);
            insert.Parameters.AddWithValue("@vat_period_id", vatPeriodId);
            insert.Parameters.AddWithValue("@store_id", storeId);
            insert.Parameters.AddWithValue("@run_no", runNo);
            insert.Parameters.AddWithValue("@run_type", runType);
            insert.Parameters.AddWithValue("@status", status);
            insert.Parameters.AddWithValue("@message", (object)message ?? DBNull.Value);
            insert.Parameters.AddWithValue("@source_hash", (object)sourceHash ?? DBNull.Value);
            insert.Parameters.AddWithValue("@payload_json", (object)payloadJson ?? DBNull.Value);
            insert.Parameters.AddWithValue("@created_by", userId.HasValue ? (object)userId.Value : DBNull.Value);
            insert.ExecuteNonQuery();
        }

        /// <summary>
        /// The payload stored with a successful generation: the bucket counts, for example
        /// {"purchase_buckets":2,"sales_buckets":3}.
        /// </summary>
        static string BuildVatRunPayloadJson(int purchaseBucketCount, int salesBucketCount)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{{\"purchase_buckets\":{0},\"sales_buckets\":{1}}}",
                purchaseBucketCount, salesBucketCount);
        }

        /// <summary>
        /// Lock is allowed only from generated (see ValidateVatPeriodTransition). It stamps
        /// locked_at and locked_by.
        /// </summary>
        public static void LockVatPeriod(MySqlConnection conn, long vatPeriodId, long userId, string notes = null)
        {
            UpdateVatPeriodStatus(conn, vatPeriodId, "locked", userId, notes, "lock");
        }

        /// <summary>
        /// Submit is allowed only from locked. It stamps submitted_at and submitted_by.
        /// </summary>
        public static void SubmitVatPeriod(MySqlConnection conn, long vatPeriodId, long userId, string notes = null)
        {
            UpdateVatPeriodStatus(conn, vatPeriodId, "submitted", userId, notes, "submit");
        }

        /// <summary>
        /// Reopen moves a locked or submitted period back to generated. This is the only way to
        /// regenerate or void a submitted period.
        /// </summary>
        public static void ReopenVatPeriod(MySqlConnection conn, long vatPeriodId, long userId, string notes = null)
        {
            UpdateVatPeriodStatus(conn, vatPeriodId, "generated", userId, notes, "reopen");
        }

        /// <summary>
        /// Void takes the notes without a default. It is refused only when the period is currently
        /// submitted.
        /// </summary>
        public static void VoidVatPeriod(MySqlConnection conn, long vatPeriodId, long userId, string notes)
        {
            UpdateVatPeriodStatus(conn, vatPeriodId, "void", userId, notes, "void");
        }

        /// <summary>
        /// Applies one status change and logs it as a run of the given runType, both in one
        /// transaction.
        /// </summary>
        static void UpdateVatPeriodStatus(MySqlConnection conn, long vatPeriodId, string status, long userId, string notes, string runType)
        {
            var current = GetVatPeriod(conn, vatPeriodId);
            if (current == null)
                throw new InvalidOperationException("VAT period not found.");

            using var tx = conn.BeginTransaction();
            string sql;
            // The SQL is chosen before validation, so an unsupported target status throws here
            // before the transition rules are checked.
            switch (status)
            {
                // Reopening clears the lock and submit stamps but keeps generated_at, source_hash
                // and the stored buckets.
                case "generated":
                    sql = @"UPDATE vat_periods
SET status='generated',
    locked_at=NULL,
    locked_by=NULL,
    submitted_at=NULL,
    submitted_by=NULL,
    notes=@notes
WHERE id=@id;";
                    break;
                case "locked":
                    sql = @"UPDATE vat_periods SET status='locked', locked_at=NOW(), locked_by=@user_id, notes=@notes WHERE id=@id;";
                    break;
                case "submitted":
                    sql = @"UPDATE vat_periods SET status='submitted', submitted_at=NOW(), submitted_by=@user_id, notes=@notes WHERE id=@id;";
                    break;
                // Void changes only the status and the notes. Any lock stamps stay as they were.
                case "void":
                    sql = @"UPDATE vat_periods SET status='void', notes=@notes WHERE id=@id;";
                    break;
                default:
                    throw new InvalidOperationException("Unsupported VAT period status.");
            }

            // If validation throws, the transaction is disposed without a commit, so nothing is
            // written.
            ValidateVatPeriodTransition(current.Status, status);

            using (var cmd = new MySqlCommand(sql, conn, tx))
            {
                cmd.Parameters.AddWithValue("@id", vatPeriodId);
                // @user_id is bound every time, even though the generated and void statements do
                // not reference it.
                cmd.Parameters.AddWithValue("@user_id", userId);
                // Blank notes are stored as NULL and other notes are trimmed. The notes column is
                // overwritten on every status change, including with NULL.
                cmd.Parameters.AddWithValue("@notes", string.IsNullOrWhiteSpace(notes) ? (object)DBNull.Value : notes.Trim());
                cmd.ExecuteNonQuery();
            }

            // The run reuses the period's stored source hash and records the notes as given,
            // untrimmed, as its message.
            AddVatReportRun(conn, tx, vatPeriodId, current.StoreId, runType, "success", notes, current.SourceHash, null, userId);
            tx.Commit();
        }

        /// <summary>
        /// Comparisons ignore case and surrounding spaces, so a stored "Locked " counts as
        /// "locked". The allowed moves are generated→locked→submitted, back to generated from
        /// locked or submitted, and void from any status except submitted, including void itself.
        /// Any other target passes unchecked.
        /// </summary>
        static void ValidateVatPeriodTransition(string currentStatus, string targetStatus)
        {
            currentStatus = (currentStatus ?? string.Empty).Trim().ToLowerInvariant();
            targetStatus = (targetStatus ?? string.Empty).Trim().ToLowerInvariant();

            switch (targetStatus)
            {
                case "generated":
                    if (currentStatus != "locked" && currentStatus != "submitted")
                        throw new InvalidOperationException("Only locked or submitted VAT periods can be reopened.");
                    break;
                case "locked":
                    if (currentStatus != "generated")
                        throw new InvalidOperationException("Only generated VAT periods can be locked.");
                    break;
                case "submitted":
                    if (currentStatus != "locked")
                        throw new InvalidOperationException("Only locked VAT periods can be submitted.");
                    break;
                case "void":
                    if (currentStatus == "submitted")
                        throw new InvalidOperationException("Submitted VAT periods must be reopened before they can be voided.");
                    break;
            }
        }

        /// <summary>
        /// Lists every stock item, including items with no balance row, which show 0 on hand. The
        /// rows are sorted by SKU.
        /// </summary>
        public static List<StockOnHandRow> GetStockOnHand(MySqlConnection conn)
        {
            var rows = new List<StockOnHandRow>();
            const string sql = @"
SELECT s.sku, s.name, s.unit, s.track_stock, s.cost_price,
       COALESCE(b.qty_on_hand, 0) AS on_hand
FROM stock_items s
LEFT JOIN stock_balances b ON b.stock_item_id = s.id
ORDER BY s.sku;";
            using var cmd = new MySqlCommand(sql, conn);
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                rows.Add(new StockOnHandRow
                {
                    Sku = rdr.IsDBNull(0) ? "" : rdr.GetString(0),
                    Name = rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                    Unit = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                    TrackStock = rdr.IsDBNull(3) ? 0 : rdr.GetInt32(3),
                    CostPrice = rdr.IsDBNull(4) ? 0m : rdr.GetDecimal(4),
                    OnHand = rdr.IsDBNull(5) ? 0m : rdr.GetDecimal(5),
                });
            }
            return rows;
        }

        /// <summary>
        /// Lists stock movements with their item details, newest first.
        /// </summary>
        public static List<StockMovementRow> GetStockMovements(MySqlConnection conn, DateTime from, DateTime to)
        {
            var rows = new List<StockMovementRow>();
            const string sql = @"
SELECT s.id, m.created_at, s.sku, s.name, m.qty_delta, m.reason
FROM stock_movements m
JOIN stock_items s ON s.id = m.stock_item_id
WHERE m.created_at >= @from AND m.created_at < @toPlus
ORDER BY m.created_at DESC;";
            using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@from", from);
            // The end date is made exclusive one day later, so to = 31 Mar 00:00 includes all of
            // 31 Mar. Unlike the VAT preview, the start is used as given, so any time of day on
            // from is kept.
            cmd.Parameters.AddWithValue("@toPlus", to.AddDays(1));
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                rows.Add(new StockMovementRow
                {
                    StockItemId = rdr.IsDBNull(0) ? 0L : rdr.GetInt64(0),
                    Date = rdr.IsDBNull(1) ? DateTime.MinValue : rdr.GetDateTime(1),
                    Sku = rdr.IsDBNull(2) ? "" : rdr.GetString(2),
                    Name = rdr.IsDBNull(3) ? "" : rdr.GetString(3),
                    Qty = rdr.IsDBNull(4) ? 0m : rdr.GetDecimal(4),
                    Reason = rdr.IsDBNull(5) ? "" : rdr.GetString(5),
                });
            }
            return rows;
        }

    }
}
