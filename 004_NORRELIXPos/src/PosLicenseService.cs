/*
 * Decides whether this till may sell by reading a signed licence from the store's config rows,
 * verifying its RSA signature, and then running a fixed series of payload checks: version,
 * product, edition, POS module, term, scope, store allocation, start date, till slot, expiry and
 * grace. The first failing check sets an error code and message on the result and returns.
 * ValidateInstalledLicense resolves the store id, reads the payload and signature, and hands them
 * to ValidateLicense, which fills one result object that ValidatePayload completes in place. Till
 * slots are claimed by writing codes back to config, so a validation can change the database.
 * BuildSummary turns any result into display text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using MySql.Data.MySqlClient;

namespace NORRELIX.Pos
{
    internal static class PosLicenseService
    {
        /// <summary>
        /// RSA public key in the XML form that RSACryptoServiceProvider.FromXmlString reads.
        /// VerifySignature checks every licence against this key.
        /// </summary>
        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>1jPv/XBxBUn/96AOoMoIsmVewNoGoBLuIr4cqFAJV3ygD6Twr1fbfJb/4wPnt8A2qVehu9ejjyNoPMm6lDaPM60LKi2PvHczAa3XgxCJN+IDYk3fuW9AeE3Myd55eJHA/Pi1bJHvRk187jC0yL83Gdtt+mWHcL2yUs9877KtadgTpWxoMFyacjEUiJkIrRG6OSIK8LrLf1hCOPuruGUfipMu57y8iGwX41hTcpgktuUpd22j6x1+hJm/vuDpI4Nk7TxQh3DV4pz94dLKyMb5yHjTOwIDjThj6Xy7jw0yUiyO7dhcB97XOiW9i6eTfVRDTA1b9Fxnatp8yujTY+hR0w==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The store id is resolved first because both licence values are keyed by store, and the
        /// same id is passed on so that slot claims land on that store's config rows. Missing
        /// config values come back as empty strings, which ValidateLicense reports as
        /// LICENSE_MISSING.
        /// </summary>
        public static PosLicenseValidationResult ValidateInstalledLicense(MySqlConnection conn, string expectedStoreCode, string expectedTerminalCode)
        {
            long currentStoreId = ResolveCurrentStoreId(conn, expectedStoreCode);
            string payloadJson = GetConfigValue(conn, currentStoreId, "license_payload", string.Empty);
            string signature = GetConfigValue(conn, currentStoreId, "license_signature", string.Empty);
            return ValidateLicense(payloadJson, signature, expectedStoreCode, expectedTerminalCode, conn, currentStoreId);
        }

        /// <summary>
        /// With no parsed payload, only the message is shown, because the status and licence fields
        /// were never filled. Optional lines are skipped when they are blank or zero. A payload
        /// with no expiry shows as Perpetual, the grace end appears only in Grace status, and UTC
        /// times are converted to local time.
        /// </summary>
        public static string BuildSummary(PosLicenseValidationResult status)
        {
            if (status == null)
                return "No POS license information.";

            if (status.Payload == null)
                return string.IsNullOrWhiteSpace(status.Message) ? "POS license is invalid." : status.Message;

            var sb = new StringBuilder();
            sb.AppendLine($"{StatusLabel(status.Status)}.");

            if (!string.IsNullOrWhiteSpace(status.Payload.CustomerName))
                sb.AppendLine($"Customer: {status.Payload.CustomerName}");
            if (!string.IsNullOrWhiteSpace(status.TermCode))
                sb.AppendLine($"Term: {status.TermCode}");
            if (!string.IsNullOrWhiteSpace(status.Payload.StoreCode))
                sb.AppendLine($"Store: {status.Payload.StoreCode}");
            if (!string.IsNullOrWhiteSpace(status.CurrentTerminalCode))
                sb.AppendLine($"Till: {status.CurrentTerminalCode}");
            if (status.LicensedTerminalsForCurrentStore > 0)
                sb.AppendLine($"Licensed Tills For Store: {status.LicensedTerminalsForCurrentStore}");
            if (status.Payload.ExpiresUtc.HasValue)
                sb.AppendLine($"Expires: {status.Payload.ExpiresUtc.Value.ToLocalTime():yyyy-MM-dd HH:mm}");
            else
                sb.AppendLine("Expires: Perpetual");

            if (status.Status == PosLicenseStatus.Grace && status.GraceEndsUtc.HasValue)
                sb.AppendLine($"Grace Until: {status.GraceEndsUtc.Value.ToLocalTime():yyyy-MM-dd HH:mm}");

            if (!string.IsNullOrWhiteSpace(status.Message))
                sb.AppendLine(status.Message);

            // Trim removes the newline left by the last AppendLine.
            return sb.ToString().Trim();
        }

        private static PosLicenseValidationResult ValidateLicense(string payloadJson, string signature, string expectedStoreCode, string expectedTerminalCode, MySqlConnection conn, long storeId)
        {
            // The result is created before any check, so every early return still carries the
            // check time, the raw inputs and the normalized till code. A blank payload or a blank
            // signature alone is enough to count as missing.
            var result = new PosLicenseValidationResult
            {
                UtcNow = DateTime.UtcNow,
                PayloadJson = payloadJson ?? string.Empty,
                Signature = signature ?? string.Empty,
                IsMissing = string.IsNullOrWhiteSpace(payloadJson) || string.IsNullOrWhiteSpace(signature),
                CurrentTerminalCode = NormalizeTerminalCode(expectedTerminalCode)
            };

            if (result.IsMissing)
            {
                result.ErrorCode = "LICENSE_MISSING";
                result.Message = "No POS license is installed for this store. Import the license in Back Office, then try again.";
                return result;
            }

            PosLicensePayload payload;
            string canonicalPayload;
            // The payload is parsed and then written back out with the same serializer. The
            // signature is checked over that re-serialized text, not the stored JSON, so a licence
            // verifies only if it was signed over exactly this serializer's output; PayloadJson is
            // replaced by that text. Malformed JSON or dates not in the expected format become
            // PAYLOAD_INVALID, with the exception text appended.
            try
            {
                payload = ParsePayload(payloadJson);
                canonicalPayload = SerializePayload(payload);
                result.Payload = payload;
                result.PayloadJson = canonicalPayload;
            }
            catch (Exception ex)
            {
                result.ErrorCode = "PAYLOAD_INVALID";
                result.Message = "POS license payload is invalid. " + ex.Message;
                return result;
            }

            if (!VerifySignature(canonicalPayload, signature))
            {
                result.ErrorCode = "SIGNATURE_INVALID";
                result.Message = "POS license signature is invalid.";
                return result;
            }

            // Only a verified payload reaches the field checks, so every value read after this
            // point came from signed content.
            result.IsValidSignature = true;
            return ValidatePayload(payload, expectedStoreCode, expectedTerminalCode, conn, storeId, result);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure returns. Status is set only on the
        /// NotYetActive, Active, Grace and Expired paths. IsLicenseUsable stays false unless the
        /// Active or Grace branch sets it.
        /// </summary>
        private static PosLicenseValidationResult ValidatePayload(PosLicensePayload payload, string expectedStoreCode, string expectedTerminalCode, MySqlConnection conn, long storeId, PosLicenseValidationResult result)
        {
            if (payload == null)
            {
                result.ErrorCode = "PAYLOAD_MISSING";
                result.Message = "POS license payload is missing.";
                return result;
            }

            if (payload.Version != 1 && payload.Version != 2)
            {
                result.ErrorCode = "VERSION_UNSUPPORTED";
                result.Message = "POS license version is not supported.";
                return result;
            }

            if (!IsSupportedProductName(payload.Product))
            {
                result.ErrorCode = "PRODUCT_MISMATCH";
                result.Message = "License is for a different product.";
                return result;
            }

            if (!IsSupportedEdition(payload.Edition))
            {
                result.ErrorCode = "EDITION_MISMATCH";
                result.Message = "License edition is not valid for POS.";
                return result;
            }

            if (!HasModule(payload, "pos"))
            {
                result.ErrorCode = "POS_NOT_LICENSED";
                result.Message = "License does not include POS.";
                return result;
            }

            // A blank or unknown term falls back to monthly in GetEffectiveTermCode; for example,
            // TermCode "Quarterly" becomes "monthly".
            string termCode = GetEffectiveTermCode(payload);
            if (!IsSupportedTerm(termCode))
            {
                result.ErrorCode = "TERM_INVALID";
                result.Message = "License term is invalid.";
                return result;
            }

            // A blank scope counts as single_store; other text is trimmed and lowercased, so
            // "Multi_Store " passes and "chain" fails.
            string scope = GetEffectiveScope(payload);
            if (!IsSupportedScope(scope))
            {
                result.ErrorCode = "SCOPE_INVALID";
                result.Message = "License scope is invalid.";
                return result;
            }

            var licensedStores = GetEffectiveLicensedStores(payload);
            if (licensedStores.Count == 0)
            {
                result.ErrorCode = "STORE_SCOPE_EMPTY";
                result.Message = "License store allocation is missing.";
                return result;
            }

            // With a blank expected store code, FindLicensedStore returns the first licensed
            // store, so the mismatch check applies only when a code was given.
            PosLicensedStoreAllocation currentLicensedStore = FindLicensedStore(payload, expectedStoreCode);
            if (!string.IsNullOrWhiteSpace(expectedStoreCode) && currentLicensedStore == null)
            {
                result.ErrorCode = "STORE_CODE_MISMATCH";
                result.Message = "License is not valid for this store.";
                return result;
            }

            // The start date is checked before the till slot step, so a licence that is not yet
            // active never claims a slot.
            if (result.UtcNow < payload.StartsUtc)
            {
                result.Status = PosLicenseStatus.NotYetActive;
                result.ErrorCode = "NOT_YET_ACTIVE";
                result.Message = "POS license starts in the future.";
                return result;
            }

            result.TermCode = termCode;
            result.LicenseScope = scope;
            result.TotalLicensedTerminals = GetTotalLicensedTerminals(payload);
            result.LicensedStoreCount = licensedStores.Count;
            // Stays at zero when no licensed store matched.
            result.LicensedTerminalsForCurrentStore = Math.Max(0, currentLicensedStore?.LicensedPosTerminals ?? 0);

            // This step may write a new slot claim to config. On failure, the codes already
            // holding slots are still put on the result so they can be shown.
            if (!ValidateTerminalAllocation(conn, storeId, currentLicensedStore, result.CurrentTerminalCode, payload.AllowTerminalReassignment, out var terminalMessage, out var effectiveAssignedCodes))
            {
                result.ErrorCode = "TERMINAL_NOT_LICENSED";
                result.Message = terminalMessage;
                result.EffectiveAssignedTerminalCodes = effectiveAssignedCodes;
                return result;
            }

            result.EffectiveAssignedTerminalCodes = effectiveAssignedCodes;

            // A perpetual term must carry no expiry, and it skips the expiry and grace checks
            // entirely.
            if (string.Equals(termCode, "perpetual", StringComparison.OrdinalIgnoreCase))
            {
                if (payload.ExpiresUtc.HasValue)
                {
                    result.ErrorCode = "PERPETUAL_EXPIRY_INVALID";
                    result.Message = "Perpetual license must not have an expiry.";
                    return result;
                }

                result.Status = PosLicenseStatus.Active;
                result.IsLicenseUsable = true;
                result.Message = "POS is permanently licensed for this till.";
                return result;
            }

            if (!payload.ExpiresUtc.HasValue)
            {
                result.ErrorCode = "EXPIRY_MISSING";
                result.Message = "License expiry is missing.";
                return result;
            }

            // Expiry is inclusive: the licence stays Active up to and including ExpiresUtc.
            if (result.UtcNow <= payload.ExpiresUtc.Value)
            {
                result.Status = PosLicenseStatus.Active;
                result.IsLicenseUsable = true;
                result.Message = "POS is licensed for this till.";
                return result;
            }

            // Negative grace days count as zero. Example: expiry at noon on day D with GraceDays 7
            // gives a grace end at noon on day D+7. A check on D+4 returns Grace and usable; a
            // check on D+8 returns Expired. GraceEndsUtc is set even when no grace applies.
            int graceDays = Math.Max(0, payload.GraceDays);
            DateTime graceEndsUtc = payload.ExpiresUtc.Value.AddDays(graceDays);
            result.GraceEndsUtc = graceEndsUtc;
            if (graceDays > 0 && result.UtcNow <= graceEndsUtc)
            {
                result.Status = PosLicenseStatus.Grace;
                result.IsLicenseUsable = true;
                result.ErrorCode = "IN_GRACE";
                result.Message = "POS license expired. This till is running in grace period.";
                return result;
            }

            result.Status = PosLicenseStatus.Expired;
            result.ErrorCode = "EXPIRED";
            result.Message = "POS license expired for this till.";
            return result;
        }

        /// <summary>
        /// There are two modes. If the store allocation lists fixed till codes, the current till
        /// must be one of them and nothing is written. Otherwise tills claim slots first come,
        /// first served, up to LicensedPosTerminals, and the claims are kept in the store's
        /// license_pos_assigned_terminals config value.
        /// </summary>
        private static bool ValidateTerminalAllocation(MySqlConnection conn, long storeId, PosLicensedStoreAllocation licensedStore, string currentTerminalCode, bool allowTerminalReassignment, out string message, out List<string> effectiveAssignedCodes)
        {
            effectiveAssignedCodes = new List<string>();
            if (licensedStore == null)
            {
                message = "License does not include this store.";
                return false;
            }

            string normalizedTerminal = NormalizeTerminalCode(currentTerminalCode);
            if (string.IsNullOrWhiteSpace(normalizedTerminal))
            {
                message = "POS / till code is missing. Set the Till / POS Code in POS Settings first.";
                return false;
            }

            // In the fixed-code mode, the listed codes are reported as the assigned set whether or
            // not this till matches.
            var licensedCodes = NormalizeTerminalCodeList(licensedStore.LicensedTerminalCodes);
            if (licensedCodes.Count > 0)
            {
                effectiveAssignedCodes = licensedCodes;
                if (licensedCodes.Contains(normalizedTerminal, StringComparer.OrdinalIgnoreCase))
                {
                    message = null;
                    return true;
                }

                message = "This till code is not part of the licensed till allocation for this store. Use one of the issued fixed till codes or reissue the license.";
                return false;
            }

            int allowed = Math.Max(0, licensedStore.LicensedPosTerminals);
            if (allowed <= 0)
            {
                message = "No POS tills are licensed for this store. Increase the licensed till count before using POS here.";
                return false;
            }

            // Stored claims beyond the current allowance are ignored, so lowering the count drops
            // the last-listed tills. For example, stored A|B|C with allowed 2 keeps A and B, and
            // till C is refused.
            var assignedCodes = NormalizeTerminalCodeList(ReadAssignedTerminalCodes(conn, storeId)).Take(allowed).ToList();
            if (assignedCodes.Any(code => string.Equals(code, normalizedTerminal, StringComparison.OrdinalIgnoreCase)))
            {
                effectiveAssignedCodes = assignedCodes;
                message = null;
                return true;
            }

            // A free slot is claimed by appending this till and rewriting the whole list, which
            // also removes any ignored overflow codes from config.
            if (assignedCodes.Count < allowed)
            {
                assignedCodes.Add(normalizedTerminal);
                WriteAssignedTerminalCodes(conn, storeId, assignedCodes);
                effectiveAssignedCodes = assignedCodes;
                message = null;
                return true;
            }

            effectiveAssignedCodes = assignedCodes;
            // The reassignment flag only changes the wording; a full allocation refuses the till
            // either way.
            message = allowTerminalReassignment
                ? "All licensed till slots are already assigned for this store. Release or reassign a claimed till slot in Back Office before using this till code."
                : "This till is not licensed. All licensed till slots for this store are already in use.";
            return false;
        }

        /// <summary>
        /// A zero id from ResolveStoreIdOrFirst is treated as no store, and the code then falls
        /// back to EnsureStore with the session's store name.
        /// </summary>
        private static long ResolveCurrentStoreId(MySqlConnection conn, string expectedStoreCode)
        {
            long storeId = PosSchema.ResolveStoreIdOrFirst(conn, expectedStoreCode);
            if (storeId == 0)
                storeId = PosSchema.EnsureStore(conn, expectedStoreCode, AppSession.StoreName);
            return storeId;
        }

        /// <summary>
        /// Returns the default when there is no row or the value is NULL. LIMIT 1 picks a single
        /// row if several share the key.
        /// </summary>
        private static string GetConfigValue(MySqlConnection conn, long storeId, string key, string defaultValue)
        {
            using (var cmd = new MySqlCommand("SELECT value_text FROM config WHERE store_id=@sid AND key_name=@key LIMIT 1", conn))
            {
                cmd.Parameters.AddWithValue("@sid", storeId);
                cmd.Parameters.AddWithValue("@key", key);
                object value = cmd.ExecuteScalar();
                return (value == null || value == DBNull.Value) ? defaultValue : Convert.ToString(value) ?? defaultValue;
            }
        }

        /// <summary>
        /// Upsert in two steps: update first, and insert only when the update reports no affected
        /// rows. A null value is stored as an empty string.
        /// </summary>
        private static void SetConfigValue(MySqlConnection conn, long storeId, string key, string value)
        {
            using (var update = new MySqlCommand("UPDATE config SET value_text=@val WHERE store_id=@sid AND key_name=@key", conn))
            {
                update.Parameters.AddWithValue("@sid", storeId);
                update.Parameters.AddWithValue("@key", key);
                update.Parameters.AddWithValue("@val", value ?? string.Empty);
                if (update.ExecuteNonQuery() > 0)
                    return;
            }

            using (var insert = new MySqlCommand("INSERT INTO config (store_id, key_name, value_text) VALUES (@sid, @key, @val)", conn))
            {
                insert.Parameters.AddWithValue("@sid", storeId);
                insert.Parameters.AddWithValue("@key", key);
                insert.Parameters.AddWithValue("@val", value ?? string.Empty);
                insert.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Accepts pipe, comma or line-break separators and drops blanks and case-insensitive
        /// duplicates; for example, "a|B, b" reads as A and B.
        /// </summary>
        private static List<string> ReadAssignedTerminalCodes(MySqlConnection conn, long storeId)
        {
            string raw = GetConfigValue(conn, storeId, "license_pos_assigned_terminals", string.Empty);
            return (raw ?? string.Empty)
                .Split(new[] { '|', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeTerminalCode)
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static void WriteAssignedTerminalCodes(MySqlConnection conn, long storeId, IEnumerable<string> codes)
        {
            var normalized = NormalizeTerminalCodeList(codes);
            SetConfigValue(conn, storeId, "license_pos_assigned_terminals", string.Join("|", normalized));
        }

        /// <summary>
        /// Till codes are compared in trimmed upper case throughout, so " pos1 " and "POS1" are the
        /// same till.
        /// </summary>
        private static string NormalizeTerminalCode(string code)
        {
            return (code ?? string.Empty).Trim().ToUpperInvariant();
        }

        private static List<string> NormalizeTerminalCodeList(IEnumerable<string> codes)
        {
            return (codes ?? Enumerable.Empty<string>())
                .Select(NormalizeTerminalCode)
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static bool IsSupportedTerm(string termCode)
        {
            return string.Equals(termCode, "trial", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(termCode, "weekly", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(termCode, "monthly", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(termCode, "annual", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(termCode, "perpetual", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSupportedScope(string scope)
        {
            return string.Equals(scope, "single_store", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(scope, "multi_store", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSupportedProductName(string productName)
        {
            return string.Equals(productName, "PrinoRia", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(productName, "NORRELIX BackOffice", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(productName, "PrinoRia Back Office", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSupportedEdition(string edition)
        {
            return string.Equals(edition, "store", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(edition, "backoffice", StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasModule(PosLicensePayload payload, string moduleCode)
        {
            if (payload?.Modules == null || payload.Modules.Count == 0)
                return false;

            foreach (string module in payload.Modules)
            {
                if (string.Equals(module, moduleCode, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(module, "all", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lowercases before checking, and falls back to monthly for any unsupported text.
        /// </summary>
        private static string NormalizeTermCode(string termCode)
        {
            string normalized = (termCode ?? string.Empty).Trim().ToLowerInvariant();
            return IsSupportedTerm(normalized) ? normalized : "monthly";
        }

        /// <summary>
        /// TermCode takes precedence over PlanCode; with neither set, the term is monthly.
        /// </summary>
        private static string GetEffectiveTermCode(PosLicensePayload payload)
        {
            if (payload == null)
                return "monthly";
            if (!string.IsNullOrWhiteSpace(payload.TermCode))
                return NormalizeTermCode(payload.TermCode);
            if (!string.IsNullOrWhiteSpace(payload.PlanCode))
                return NormalizeTermCode(payload.PlanCode);
            return "monthly";
        }

        private static string GetEffectiveScope(PosLicensePayload payload)
        {
            if (payload == null || string.IsNullOrWhiteSpace(payload.LicenseScope))
                return "single_store";
            return payload.LicenseScope.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// A store entry with zero or negative tills gets MaxPosTerminals if that is positive,
        /// otherwise 1; for example, LicensedPosTerminals 0 with MaxPosTerminals 3 gives 3. Entries
        /// without a store code are skipped. If LicensedStores yields nothing usable, the payload's
        /// own single-store fields are used instead.
        /// </summary>
        private static List<PosLicensedStoreAllocation> GetEffectiveLicensedStores(PosLicensePayload payload)
        {
            var results = new List<PosLicensedStoreAllocation>();
            if (payload == null)
                return results;

            if (payload.LicensedStores != null && payload.LicensedStores.Count > 0)
            {
                foreach (var store in payload.LicensedStores)
                {
                    if (store == null || string.IsNullOrWhiteSpace(store.StoreCode))
                        continue;

                    int allowed = store.LicensedPosTerminals <= 0
                        ? (payload.MaxPosTerminals.HasValue && payload.MaxPosTerminals.Value > 0 ? payload.MaxPosTerminals.Value : 1)
                        : store.LicensedPosTerminals;

                    results.Add(new PosLicensedStoreAllocation
                    {
                        StoreCode = store.StoreCode,
                        StoreName = store.StoreName,
                        LicensedPosTerminals = allowed,
                        LicensedTerminalCodes = store.LicensedTerminalCodes ?? new List<string>()
                    });
                }

                if (results.Count > 0)
                    return results;
            }

            if (!string.IsNullOrWhiteSpace(payload.StoreCode))
            {
                results.Add(new PosLicensedStoreAllocation
                {
                    StoreCode = payload.StoreCode,
                    StoreName = payload.StoreName,
                    LicensedPosTerminals = payload.LicensedPosTerminals <= 0
                        ? (payload.MaxPosTerminals.HasValue && payload.MaxPosTerminals.Value > 0 ? payload.MaxPosTerminals.Value : 1)
                        : payload.LicensedPosTerminals,
                    LicensedTerminalCodes = payload.LicensedTerminalCodes ?? new List<string>()
                });
            }

            return results;
        }

        /// <summary>
        /// Only the expected code is trimmed before the case-insensitive match; stored codes are
        /// compared as they are.
        /// </summary>
        private static PosLicensedStoreAllocation FindLicensedStore(PosLicensePayload payload, string storeCode)
        {
            var licensedStores = GetEffectiveLicensedStores(payload);
            if (string.IsNullOrWhiteSpace(storeCode))
                return licensedStores.FirstOrDefault();

            return licensedStores.FirstOrDefault(store => string.Equals(store.StoreCode ?? string.Empty, storeCode.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Sums the effective per-store counts, so a store with a defaulted count adds at least 1.
        /// </summary>
        private static int GetTotalLicensedTerminals(PosLicensePayload payload)
        {
            return GetEffectiveLicensedStores(payload).Sum(store => Math.Max(0, store.LicensedPosTerminals));
        }

        private static string StatusLabel(PosLicenseStatus status)
        {
            switch (status)
            {
                case PosLicenseStatus.Active:
                    return "POS licensed";
                case PosLicenseStatus.Grace:
                    return "POS in grace period";
                case PosLicenseStatus.NotYetActive:
                    return "POS not yet licensed";
                case PosLicenseStatus.Expired:
                    return "POS license expired";
                default:
                    return "POS license invalid";
            }
        }

        private static PosLicensePayload ParsePayload(string payloadJson)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(payloadJson ?? string.Empty)))
            {
                var serializer = CreatePayloadSerializer();
                return (PosLicensePayload)serializer.ReadObject(ms);
            }
        }

        /// <summary>
        /// Checks an RSA PKCS#1 v1.5 signature with SHA-256 over the UTF-8 bytes. Any exception,
        /// such as invalid Base64, returns false instead of throwing, so the caller reports
        /// SIGNATURE_INVALID.
        /// </summary>
        private static bool VerifySignature(string payloadJson, string signature)
        {
            try
            {
                byte[] payloadBytes = Encoding.UTF8.GetBytes(payloadJson ?? string.Empty);
                byte[] signatureBytes = Convert.FromBase64String((signature ?? string.Empty).Trim());
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    return rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), signatureBytes);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parsing and re-serializing both use this configuration, so dates must use this exact
        /// format to round-trip to the signed text.
        /// </summary>
        private static DataContractJsonSerializer CreatePayloadSerializer()
        {
            return new DataContractJsonSerializer(
                typeof(PosLicensePayload),
                new DataContractJsonSerializerSettings
                {
                    DateTimeFormat = new System.Runtime.Serialization.DateTimeFormat("yyyy-MM-ddTHH:mm:ssZ"),
                    UseSimpleDictionaryFormat = true
                });
        }

        /// <summary>
        /// The output must be stable, because it is the exact text that VerifySignature checks.
        /// </summary>
        private static string SerializePayload(PosLicensePayload payload)
        {
            using (var ms = new MemoryStream())
            {
                var serializer = CreatePayloadSerializer();
                serializer.WriteObject(ms, payload);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
