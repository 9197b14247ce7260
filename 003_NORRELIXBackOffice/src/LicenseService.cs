/*
 * Checks, requests and installs the signed store licence that the Back Office and the tills share.
 * The licence is a LicensePayload and its RSA signature, kept in the config rows license_payload
 * and license_signature of the store, the same rows the till's PosLicenseService reads. A licence
 * counts only when its payload, written back out by the payload serializer, verifies against the
 * public key below; after that the payload terms are checked in a fixed order (version, product,
 * edition, Back Office module, term, scope, store, machine, start, expiry and grace) and the first
 * failure sets the error code and message. Licence files and offline activation codes pass through
 * the same check before anything is written, so nothing unsigned or wrongly signed is installed.
 * Requests are written for the licensing desk: a JSON LicenseRequest, or an offline request code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using MySql.Data.MySqlClient;
using NORRELIX.Pos;

namespace NORRELIX.BackOffice
{
    internal static class LicenseService
    {
        /// <summary>
        /// The licensing desk's public key, the same one the till verifies against.
        /// </summary>
        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>1jPv/XBxBUn/96AOoMoIsmVewNoGoBLuIr4cqFAJV3ygD6Twr1fbfJb/4wPnt8A2qVehu9ejjyNoPMm6lDaPM60LKi2PvHczAa3XgxCJN+IDYk3fuW9AeE3Myd55eJHA/Pi1bJHvRk187jC0yL83Gdtt+mWHcL2yUs9877KtadgTpWxoMFyacjEUiJkIrRG6OSIK8LrLf1hCOPuruGUfipMu57y8iGwX41hTcpgktuUpd22j6x1+hJm/vuDpI4Nk7TxQh3DV4pz94dLKyMb5yHjTOwIDjThj6Xy7jw0yUiyO7dhcB97XOiW9i6eTfVRDTA1b9Fxnatp8yujTY+hR0w==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The last offline request made on this machine, kept so its activation can be matched.
        /// </summary>
        private const string OfflineRequestKey = "license_offline_request";

        /// <summary>
        /// Reads the licence rows of the default store only, and checks them against that store's
        /// code. Absent rows read as empty text, so an unlicensed database reports LICENSE_MISSING
        /// rather than failing. Install calls this again after writing, and both request builders
        /// use its Payload to choose between a new request and a renewal.
        /// </summary>
        public static LicenseValidationResult ValidateInstalledLicense(MySqlConnection conn)
        {
            long storeId = DbHelper.GetDefaultStoreId(conn);
            string payloadJson = DbHelper.GetConfigValue(conn, storeId, PosLicenseConstants.PayloadKey, string.Empty);
            string signature = DbHelper.GetConfigValue(conn, storeId, PosLicenseConstants.SignatureKey, string.Empty);
            return ValidateLicense(payloadJson, signature, DbHelper.GetDefaultStoreCode(conn));
        }

        /// <summary>
        /// Reads a licence file ({"payload": {...}, "signature": "..."}) and installs it only when
        /// it passes the full check; otherwise nothing is written and the refusal is returned.
        /// </summary>
        public static LicenseValidationResult InstallLicenseFile(MySqlConnection conn, string path)
        {
            // Any failure to open or parse the file lands in the catch below. This includes a
            // missing path and JSON that does not fit LicenseFile, and the caller gets
            // FILE_INVALID instead of an exception.
            LicenseFile file;
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    file = (LicenseFile)CreateSerializer(typeof(LicenseFile)).ReadObject(stream);
                }
            }
            catch (Exception ex)
            {
                // This refusal has no Payload, so BuildSummary shows only this message for it.
                return new LicenseValidationResult
                {
                    UtcNow = DateTime.UtcNow,
                    ErrorCode = "FILE_INVALID",
                    Message = "The license file could not be read. " + ex.Message
                };
            }

            // The payload object is written back out by the shared serializer, so the text that is
            // verified is the serializer's form and not the file's own bytes. A file without a
            // payload or signature passes empty or null text on, which ValidateLicense reports as
            // LICENSE_MISSING.
            string payloadJson = file?.Payload == null ? string.Empty : Serialize(file.Payload);
            LicenseValidationResult result = ValidateLicense(payloadJson, file?.Signature, DbHelper.GetDefaultStoreCode(conn));
            // The parsed file is kept only on this result. After a successful install the caller
            // gets the fresh result from Install, which does not carry it.
            result.LicenseFile = file;
            // Only Active and Grace outcomes set IsLicenseUsable. A licence that is not yet
            // active, expired, for another store or another machine, or refused for any other
            // reason, is returned without touching the database.
            if (!result.IsLicenseUsable)
                return result;

            // result.PayloadJson now holds the canonical text produced inside ValidateLicense, so
            // the rows the tills read are exactly the text whose signature was verified.
            return Install(conn, result.PayloadJson, result.Signature, result.Payload);
        }

        /// <summary>
        /// Checks an offline activation code against this machine and the signature, then installs
        /// the payload it carries. A refused code returns its error without writing anything.
        /// </summary>
        public static LicenseValidationResult InstallOfflineActivation(MySqlConnection conn, string activationCode)
        {
            // The activation check covers machine, pending request, digest and signature. It does
            // not look at term, store or dates; those are left to ValidateLicense further down.
            OfflineActivationValidationResult activation = ValidateOfflineActivationCode(conn, activationCode);
            if (!activation.IsValid)
            {
                // Only the code and message are carried over, so this refusal has no Payload and
                // BuildSummary prints just the message.
                return new LicenseValidationResult
                {
                    UtcNow = DateTime.UtcNow,
                    ErrorCode = activation.ErrorCode,
                    Message = activation.Message
                };
            }

            // The rebuilt payload goes through the same path as an installed licence: it is
            // parsed, written out again and verified a second time, then its terms are checked.
            // Store, start and expiry are therefore enforced for offline codes too.
            LicenseValidationResult result = ValidateLicense(activation.ReconstructedPayloadJson, activation.ReconstructedPayloadSignature, DbHelper.GetDefaultStoreCode(conn));
            if (!result.IsLicenseUsable)
                return result;

            return Install(conn, result.PayloadJson, result.Signature, result.Payload);
        }

        /// <summary>
        /// Builds the request that is sent to the licensing desk for a new or renewed licence. The
        /// installed licence, when one is readable, is named as the one being renewed.
        /// </summary>
        public static LicenseRequest CreateLicenseRequest(MySqlConnection conn, string customerName, string termCode, int terminalsPerStore)
        {
            // A licence names a store, so a new database gets its default store first.
            DbHelper.GetOrCreateDefaultStoreId(conn);
            // Payload is set as soon as the stored text parses. A licence that parses but fails
            // its signature or its terms still turns this into a renewal naming its LicenseId.
            LicenseValidationResult current = ValidateInstalledLicense(conn);
            // The stores asked for are the active stores in this database, not just the default
            // store.
            List<LicensedStoreAllocation> stores = LoadActiveStores(conn, terminalsPerStore);
            // For example, two active stores, terminalsPerStore 3, gives scope multi-store and
            // RequestedTerminals 6. With terminalsPerStore 0 and 2 and 0 active tills, it gives 2
            // and 1, summing to 3. No active store gives single-store, a null StoreName and 0
            // terminals.
            var request = new LicenseRequest
            {
                Version = 1,
                RequestId = Guid.NewGuid().ToString("N"),
                CreatedUtc = TrimToSeconds(DateTime.UtcNow),
                Product = PosLicenseConstants.ProductName,
                CustomerName = customerName,
                RequestType = current.Payload == null ? "new" : "renewal",
                TermCode = termCode,
                LicenseScope = stores.Count > 1 ? PosLicenseConstants.ScopeMultiStore : PosLicenseConstants.ScopeSingleStore,
                StoreCode = DbHelper.GetDefaultStoreCode(conn),
                StoreName = stores.Select(s => s.StoreName).FirstOrDefault(),
                MachineName = Environment.MachineName,
                Fingerprint = GetMachineFingerprint(),
                RequestedStores = stores,
                RequestedModules = new List<string> { PosLicenseConstants.ModuleBackOffice, PosLicenseConstants.ModulePos },
                PreviousLicenseId = current.Payload?.LicenseId,
                RequestedTerminals = stores.Sum(s => s.LicensedPosTerminals)
            };
            return request;
        }

        /// <summary>
        /// Uses the shared serializer settings, so dates come out in the same whole-second UTC form
        /// as in licence payloads.
        /// </summary>
        public static string SerializeRequest(LicenseRequest request)
        {
            return Serialize(request);
        }

        /// <summary>
        /// Makes the offline request code (the request JSON in Base64, in groups of five) and keeps
        /// the request in config so that the activation code returned for it can be matched.
        /// </summary>
        public static string CreateOfflineRequestCode(MySqlConnection conn, string termCode, int terminalsPerStore)
        {
            DbHelper.GetOrCreateDefaultStoreId(conn);
            LicenseValidationResult current = ValidateInstalledLicense(conn);
            List<LicensedStoreAllocation> stores = LoadActiveStores(conn, terminalsPerStore);
            // The full fingerprint goes into the request, and its short grouped form is added for
            // reading aloud or typing.
            string fingerprint = GetMachineFingerprint();
            // Four random bytes become OfflineNonce, so two requests with otherwise equal fields
            // still give different codes.
            var nonce = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(nonce);

            // CreatedUtc is trimmed because the serializer's date format keeps whole seconds only.
            // IssuedDayIndex counts whole UTC days from a fixed start date, with Math.Max holding
            // it at zero if the clock is set earlier.
            var request = new OfflineLicenseRequest
            {
                RequestId = Guid.NewGuid().ToString("N"),
                CreatedUtc = TrimToSeconds(DateTime.UtcNow),
                Product = PosLicenseConstants.ProductName,
                Edition = PosLicenseConstants.EditionBackOffice,
                RequestType = current.Payload == null ? "new" : "renewal",
                StoreCode = DbHelper.GetDefaultStoreCode(conn),
                StoreName = stores.Select(s => s.StoreName).FirstOrDefault(),
                MachineName = Environment.MachineName,
                Fingerprint = fingerprint,
                FingerprintShort = ShortFingerprint(fingerprint),
                TermCode = termCode,
                LicenseScope = stores.Count > 1 ? PosLicenseConstants.ScopeMultiStore : PosLicenseConstants.ScopeSingleStore,
                LicensedPosTerminals = stores.Sum(s => s.LicensedPosTerminals),
                RequestedStores = stores,
                RequestedModules = new List<string> { PosLicenseConstants.ModuleBackOffice, PosLicenseConstants.ModulePos },
                PreviousLicenseId = current.Payload?.LicenseId,
                OfflineNonce = BitConverter.ToUInt32(nonce, 0),
                IssuedDayIndex = (ushort)Math.Max(0, (DateTime.UtcNow.Date - new DateTime(2020, 1, 1)).TotalDays)
            };

            string json = Serialize(request);
            // The request is stored on the default store and replaces any earlier pending one.
            // Only the latest request's RequestId can then be matched by
            // ValidateOfflineActivationCode.
            DbHelper.SetConfigValue(conn, DbHelper.GetDefaultStoreId(conn), OfflineRequestKey, json);
            // Base64 text contains no dashes or whitespace, so NormalizeCode restores it exactly.
            // For example, "ABCDEFGHIJKL" is shown as "ABCDE-FGHIJ-KL" and normalizes back to
            // "ABCDEFGHIJKL".
            return GroupCode(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
        }

        /// <summary>
        /// An activation code is the OfflineActivationEnvelope JSON in Base64; spaces, line breaks
        /// and group dashes are ignored. The envelope must name this machine, carry the digest of
        /// the payload rebuilt from it, and a signature of that payload by the licensing desk.
        /// </summary>
        public static OfflineActivationValidationResult ValidateOfflineActivationCode(MySqlConnection conn, string activationCode)
        {
            // The code is normalized once here, and the stripped form is what gets Base64-decoded
            // below.
            var result = new OfflineActivationValidationResult
            {
                NormalizedActivationCode = NormalizeCode(activationCode)
            };

            // The pending request is loaded before any check, so even a refusal result carries it
            // for the caller to show.
            string pendingJson = DbHelper.GetConfigValue(conn, DbHelper.GetDefaultStoreId(conn), OfflineRequestKey, string.Empty);
            if (!string.IsNullOrWhiteSpace(pendingJson))
            {
                try
                {
                    result.OfflineRequest = (OfflineLicenseRequest)Deserialize(typeof(OfflineLicenseRequest), pendingJson);
                    // NormalizedRequestCode is the request code as CreateOfflineRequestCode
                    // produced it, before grouping, rebuilt from the stored JSON.
                    result.NormalizedRequestCode = NormalizeCode(Convert.ToBase64String(Encoding.UTF8.GetBytes(pendingJson)));
                }
                catch
                {
                    // An unreadable pending request is treated as none, which turns off the
                    // request-id check below.
                    result.OfflineRequest = null;
                }
            }

            // This also covers input made only of spaces, line breaks or dashes, since those are
            // stripped first.
            if (string.IsNullOrEmpty(result.NormalizedActivationCode))
            {
                result.ErrorCode = "ACTIVATION_MISSING";
                result.Message = "Enter the offline activation code.";
                return result;
            }

            OfflineActivationEnvelope envelope;
            try
            {
                // Bad Base64, bytes that are not valid JSON, or JSON that does not fit the
                // envelope all end in ACTIVATION_INVALID.
                string json = Encoding.UTF8.GetString(Convert.FromBase64String(result.NormalizedActivationCode));
                envelope = (OfflineActivationEnvelope)Deserialize(typeof(OfflineActivationEnvelope), json);
            }
            catch (Exception ex)
            {
                result.ErrorCode = "ACTIVATION_INVALID";
                result.Message = "The offline activation code could not be read. " + ex.Message;
                return result;
            }

            result.Envelope = envelope;
            string fingerprint = GetMachineFingerprint();
            // A code whose JSON is null is refused here as well. Both short fingerprints are
            // stripped of dashes and compared ignoring case, so "ab12-cd34" in the envelope
            // matches a local "AB12CD34…" with the same first 16 characters.
            if (envelope == null || !string.Equals(NormalizeCode(envelope.FingerprintShort), NormalizeCode(ShortFingerprint(fingerprint)), StringComparison.OrdinalIgnoreCase))
            {
                result.ErrorCode = "FINGERPRINT_MISMATCH";
                result.Message = "The activation code was issued for another machine.";
                return result;
            }

            // The request match is enforced only when this machine has a readable pending request
            // and the envelope names a request id. If either is absent, any code for this
            // machine's fingerprint passes this step.
            if (result.OfflineRequest != null && !string.IsNullOrWhiteSpace(envelope.RequestId) &&
                !string.Equals(envelope.RequestId, result.OfflineRequest.RequestId, StringComparison.OrdinalIgnoreCase))
            {
                result.ErrorCode = "REQUEST_MISMATCH";
                result.Message = "The activation code does not answer the last offline request made here.";
                return result;
            }

            // The payload is rebuilt field by field from the envelope, but Fingerprint comes from
            // this machine's full fingerprint and not from the envelope. The digest and signature
            // below therefore only match a payload signed for this exact machine.
            LicensePayload payload = new LicensePayload
            {
                Version = envelope.Version,
                LicenseId = envelope.LicenseId,
                Product = envelope.Product,
                Edition = envelope.Edition,
                CustomerName = envelope.CustomerName,
                TermCode = envelope.TermCode,
                LicenseScope = envelope.LicenseScope,
                RateBandCode = envelope.RateBandCode,
                DailyRateApplied = envelope.DailyRateApplied,
                PricingModel = envelope.PricingModel,
                BaseAmountApplied = envelope.BaseAmountApplied,
                IncludedTerminals = envelope.IncludedTerminals,
                AdditionalTerminalCount = envelope.AdditionalTerminalCount,
                AdditionalTerminalAmountApplied = envelope.AdditionalTerminalAmountApplied,
                CalculatedTotalAmount = envelope.CalculatedTotalAmount,
                StoreCode = envelope.StoreCode,
                StoreName = envelope.StoreName,
                LicensedPosTerminals = envelope.LicensedPosTerminals,
                LicensedTerminalCodes = envelope.LicensedTerminalCodes,
                AllowTerminalReassignment = envelope.AllowTerminalReassignment,
                LicensedStores = envelope.LicensedStores,
                PlanCode = envelope.PlanCode,
                StartsUtc = envelope.StartsUtc,
                ExpiresUtc = envelope.ExpiresUtc,
                GraceDays = envelope.GraceDays,
                IssuedUtc = envelope.IssuedUtc,
                Fingerprint = fingerprint,
                Modules = envelope.Modules,
                MaxPosTerminals = envelope.MaxPosTerminals,
                Notes = envelope.Notes
            };

            // The same serializer writes this text as elsewhere. The desk's digest and signature
            // must have been made over the identical field values and order, or the checks below
            // fail.
            string payloadJson = Serialize(payload);
            result.ReconstructedPayload = payload;
            result.ReconstructedPayloadJson = payloadJson;
            result.ReconstructedPayloadSignature = envelope.Signature;

            // Sha256Hex gives lower-case hex; the envelope's digest is trimmed and compared
            // ignoring case, and a missing digest compares as empty and fails.
            if (!string.Equals(Sha256Hex(payloadJson), (envelope.PayloadDigest ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                result.ErrorCode = "DIGEST_MISMATCH";
                result.Message = "The activation code is incomplete or was changed.";
                return result;
            }

            if (!VerifySignature(payloadJson, envelope.Signature))
            {
                result.ErrorCode = "SIGNATURE_INVALID";
                result.Message = "The activation code signature is invalid.";
                return result;
            }

            // IsValid means only that the code is authentic and meant for this machine. Whether
            // the licence is usable is decided afterwards by ValidateLicense in
            // InstallOfflineActivation.
            result.IsValid = true;
            result.Message = "Activation code accepted.";
            return result;
        }

        /// <summary>
        /// Without a parsed payload only the message is shown. With one, the status label comes
        /// first, followed by lines for the fields that are set. TermCode, scope and the counts are
        /// filled only once the start-date check has passed, so earlier refusals leave those lines
        /// out.
        /// </summary>
        public static string BuildSummary(LicenseValidationResult status)
        {
            if (status == null)
                return "No license information.";

            if (status.Payload == null)
                return string.IsNullOrWhiteSpace(status.Message) ? "License is invalid." : status.Message;

            var sb = new StringBuilder();
            sb.AppendLine(StatusLabel(status.Status) + ".");
            if (!string.IsNullOrWhiteSpace(status.Payload.CustomerName))
                sb.AppendLine("Customer: " + status.Payload.CustomerName);
            if (!string.IsNullOrWhiteSpace(status.Payload.LicenseId))
                sb.AppendLine("License: " + status.Payload.LicenseId);
            if (!string.IsNullOrWhiteSpace(status.TermCode))
                sb.AppendLine("Term: " + status.TermCode);
            if (!string.IsNullOrWhiteSpace(status.LicenseScope))
                sb.AppendLine("Scope: " + status.LicenseScope);
            if (status.LicensedStoreCount > 0)
                sb.AppendLine("Licensed Stores: " + status.LicensedStoreCount);
            if (status.TotalLicensedTerminals > 0)
                sb.AppendLine("Licensed Tills: " + status.TotalLicensedTerminals);
            sb.AppendLine("Modules: " + string.Join(", ", status.Payload.Modules ?? new List<string>()));
            // Times are shown in local time. A payload without an expiry reads as perpetual here
            // even when the licence was refused.
            sb.AppendLine(status.Payload.ExpiresUtc.HasValue
                ? "Expires: " + status.Payload.ExpiresUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : "Expires: Perpetual");
            // The grace end is printed only in Grace status, although ValidatePayload also records
            // it for expired licences.
            if (status.Status == LicenseStatus.Grace && status.GraceEndsUtc.HasValue)
                sb.AppendLine("Grace Until: " + status.GraceEndsUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            if (!string.IsNullOrWhiteSpace(status.Message))
                sb.AppendLine(status.Message);
            // Trim drops the newline left by the last AppendLine.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// SHA-256 of this machine's identity (the operating system's machine id and the machine
        /// name) as 64 upper-case hex characters.
        /// </summary>
        public static string GetMachineFingerprint()
        {
            // The prefix, the machine id and the upper-cased machine name are joined with '|' and
            // hashed, and the lower-case hex is upper-cased. With no readable machine id the
            // middle part is empty.
            return Sha256Hex("PrinoRia|" + ReadMachineId() + "|" + Environment.MachineName.ToUpperInvariant()).ToUpperInvariant();
        }

        /// <summary>
        /// For example, a fingerprint starting "A1B2C3D4E5F6A7B8" gives "A1B2-C3D4-E5F6-A7B8". A
        /// shorter value is grouped whole, and null gives an empty string.
        /// </summary>
        public static string ShortFingerprint(string fingerprint)
        {
            string value = (fingerprint ?? string.Empty).ToUpperInvariant();
            if (value.Length > 16)
                value = value.Substring(0, 16);
            return GroupCode(value, 4);
        }

        /// <summary>
        /// The checks run in a fixed order: missing text, parse, signature, then payload terms.
        /// Each refusal returns at once with the fields gathered so far.
        /// </summary>
        private static LicenseValidationResult ValidateLicense(string payloadJson, string signature, string expectedStoreCode)
        {
            var result = new LicenseValidationResult
            {
                UtcNow = DateTime.UtcNow,
                PayloadJson = payloadJson ?? string.Empty,
                Signature = signature ?? string.Empty,
                IsMissing = string.IsNullOrWhiteSpace(payloadJson) || string.IsNullOrWhiteSpace(signature)
            };

            // A blank payload or a blank signature alone is enough to count as missing.
            if (result.IsMissing)
            {
                result.ErrorCode = "LICENSE_MISSING";
                result.Message = "No Back Office license is installed. Send a license request, then install the license file or offline activation code.";
                return result;
            }

            // The signature covers the payload as this serializer writes it, so the stored text is
            // parsed and written out again before it is verified.
            LicensePayload payload;
            string canonicalPayload;
            try
            {
                // Deserialize and Serialize share the same settings, so the verified text does not
                // depend on the stored text's whitespace or field order.
                payload = (LicensePayload)Deserialize(typeof(LicensePayload), payloadJson);
                canonicalPayload = Serialize(payload);
                // Payload is stored before the signature check, so a refusal for a bad signature
                // still carries the parsed payload for BuildSummary and the request builders.
                result.Payload = payload;
                result.PayloadJson = canonicalPayload;
            }
            catch (Exception ex)
            {
                result.ErrorCode = "PAYLOAD_INVALID";
                result.Message = "License payload is invalid. " + ex.Message;
                return result;
            }

            // VerifySignature turns malformed Base64 or any crypto error into false, so all of
            // them report SIGNATURE_INVALID.
            if (!VerifySignature(canonicalPayload, signature))
            {
                result.ErrorCode = "SIGNATURE_INVALID";
                result.Message = "License signature is invalid.";
                return result;
            }

            // The same result object is passed on, so the flags and text set so far stay on it.
            result.IsValidSignature = true;
            return ValidatePayload(payload, expectedStoreCode, result);
        }

        /// <summary>
        /// The checks run in the order of the header comment, and the first failure sets the code
        /// and message and returns. IsLicenseUsable is set only in the perpetual, active and grace
        /// branches.
        /// </summary>
        private static LicenseValidationResult ValidatePayload(LicensePayload payload, string expectedStoreCode, LicenseValidationResult result)
        {
            // This is reached when the stored text parses to no object.
            if (payload == null)
            {
                result.ErrorCode = "PAYLOAD_MISSING";
                result.Message = "License payload is missing.";
                return result;
            }

            // The module flags and rate fields are recorded before any check, so they appear on
            // refusals too.
            result.IncludesPos = HasModule(payload, PosLicenseConstants.ModulePos);
            result.IncludesBackOffice = HasModule(payload, PosLicenseConstants.ModuleBackOffice);
            result.RateBandCode = payload.RateBandCode;
            result.DailyRateApplied = payload.DailyRateApplied;

            // Only versions 1 and 2 are accepted.
            if (payload.Version != 1 && payload.Version != 2)
            {
                result.ErrorCode = "VERSION_UNSUPPORTED";
                result.Message = "License version is not supported.";
                return result;
            }

            // IsOneOf trims and ignores case, so " Product " matches the product constant.
            if (!IsOneOf(payload.Product, PosLicenseConstants.ProductName, PosLicenseConstants.LegacyProductName, PosLicenseConstants.LegacyProductName2))
            {
                result.ErrorCode = "PRODUCT_MISMATCH";
                result.Message = "License is for a different product.";
                return result;
            }

            if (!IsOneOf(payload.Edition, PosLicenseConstants.EditionStore, PosLicenseConstants.EditionBackOffice))
            {
                result.ErrorCode = "EDITION_MISMATCH";
                result.Message = "License edition is not valid for Back Office.";
                return result;
            }

            // HasModule also accepts ModuleAll, so a payload listing only that module passes this
            // check.
            if (!result.IncludesBackOffice)
            {
                result.ErrorCode = "BACKOFFICE_NOT_LICENSED";
                result.Message = "License does not include Back Office.";
                return result;
            }

            // TermCode falls back to PlanCode, and NormalizeTerm turns a blank or unknown value
            // into the monthly term. A payload with neither field set is therefore checked as
            // monthly and must carry an expiry.
            string termCode = NormalizeTerm(!string.IsNullOrWhiteSpace(payload.TermCode) ? payload.TermCode : payload.PlanCode);
            // A blank scope counts as single-store. Otherwise the scope is trimmed and lower-cased
            // before it is checked and stored on the result.
            string scope = string.IsNullOrWhiteSpace(payload.LicenseScope) ? PosLicenseConstants.ScopeSingleStore : payload.LicenseScope.Trim().ToLowerInvariant();
            if (!IsOneOf(scope, PosLicenseConstants.ScopeSingleStore, PosLicenseConstants.ScopeMultiStore))
            {
                result.ErrorCode = "SCOPE_INVALID";
                result.Message = "License scope is invalid.";
                return result;
            }

            // Allocations come from LicensedStores, or from the payload's own store fields when
            // that list gives none. A payload with neither is refused here.
            List<LicensedStoreAllocation> stores = GetEffectiveLicensedStores(payload);
            if (stores.Count == 0)
            {
                result.ErrorCode = "STORE_SCOPE_EMPTY";
                result.Message = "License store allocation is missing.";
                return result;
            }

            // A blank expected code skips this check. Otherwise any allocation whose code matches,
            // after trimming and ignoring case, is enough.
            if (!string.IsNullOrWhiteSpace(expectedStoreCode) &&
                !stores.Any(s => string.Equals(s.StoreCode ?? string.Empty, expectedStoreCode.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                result.ErrorCode = "STORE_CODE_MISMATCH";
                result.Message = "License is not valid for this store.";
                return result;
            }

            // A payload without a fingerprint is valid on any machine, while one with a
            // fingerprint must equal this machine's, ignoring case.
            if (!string.IsNullOrWhiteSpace(payload.Fingerprint) &&
                !string.Equals(payload.Fingerprint.Trim(), GetMachineFingerprint(), StringComparison.OrdinalIgnoreCase))
            {
                result.ErrorCode = "FINGERPRINT_MISMATCH";
                result.Message = "License was issued for another Back Office machine.";
                return result;
            }

            // A licence that has not started yet keeps its payload but gets no term, scope or
            // counts.
            if (result.UtcNow < payload.StartsUtc)
            {
                result.Status = LicenseStatus.NotYetActive;
                result.ErrorCode = "NOT_YET_ACTIVE";
                result.Message = "License starts in the future.";
                return result;
            }

            result.TermCode = termCode;
            result.LicenseScope = scope;
            result.LicensedStoreCount = stores.Count;
            // For example, allocations of 3 and 1 tills give TotalLicensedTerminals 4 and
            // LicensedStoreCount 2.
            result.TotalLicensedTerminals = stores.Sum(s => Math.Max(0, s.LicensedPosTerminals));

            // A perpetual term is usable only when no expiry is set, and it skips the expiry and
            // grace checks.
            if (termCode == PosLicenseConstants.TermPerpetual)
            {
                if (payload.ExpiresUtc.HasValue)
                {
                    result.ErrorCode = "PERPETUAL_EXPIRY_INVALID";
                    result.Message = "Perpetual license must not have an expiry.";
                    return result;
                }

                result.Status = LicenseStatus.Active;
                result.IsLicenseUsable = true;
                result.Message = "Back Office is permanently licensed.";
                return result;
            }

            if (!payload.ExpiresUtc.HasValue)
            {
                result.ErrorCode = "EXPIRY_MISSING";
                result.Message = "License expiry is missing.";
                return result;
            }

            // The licence is still active at the exact expiry instant.
            if (result.UtcNow <= payload.ExpiresUtc.Value)
            {
                result.Status = LicenseStatus.Active;
                result.IsLicenseUsable = true;
                result.Message = "Back Office is licensed.";
                return result;
            }

            // A negative GraceDays counts as 0. For example, a licence that expired 3 days ago
            // with GraceDays 7 is in grace for 4 more days, while with GraceDays 0 it is expired
            // at once. GraceEndsUtc is kept even when the result is expired.
            int graceDays = Math.Max(0, payload.GraceDays);
            result.GraceEndsUtc = payload.ExpiresUtc.Value.AddDays(graceDays);
            if (graceDays > 0 && result.UtcNow <= result.GraceEndsUtc.Value)
            {
                result.Status = LicenseStatus.Grace;
                result.IsLicenseUsable = true;
                // A usable result can still carry an error code here, so callers decide on
                // IsLicenseUsable and not on ErrorCode.
                result.ErrorCode = "IN_GRACE";
                result.Message = "License expired. Back Office is running in its grace period.";
                return result;
            }

            result.Status = LicenseStatus.Expired;
            result.ErrorCode = "EXPIRED";
            result.Message = "License expired.";
            return result;
        }

        /// <summary>
        /// Writes the checked licence to the default store and to every licensed store of this
        /// database, so each store's tills find it in their own config rows, then reads it back.
        /// </summary>
        private static LicenseValidationResult Install(MySqlConnection conn, string payloadJson, string signature, LicensePayload payload)
        {
            // The default store is created if needed and written first, whether or not it is among
            // the licensed stores.
            var storeIds = new List<long> { DbHelper.GetOrCreateDefaultStoreId(conn) };
            foreach (LicensedStoreAllocation store in GetEffectiveLicensedStores(payload))
            {
                // Licensed store codes with no matching row are skipped. A store reached twice, or
                // the default store found again, is written only once.
                using (var cmd = new MySqlCommand("SELECT id FROM stores WHERE code=@code LIMIT 1", conn))
                {
                    cmd.Parameters.AddWithValue("@code", store.StoreCode);
                    object id = cmd.ExecuteScalar();
                    if (id != null && id != DBNull.Value && !storeIds.Contains(Convert.ToInt64(id)))
                        storeIds.Add(Convert.ToInt64(id));
                }
            }

            foreach (long storeId in storeIds)
            {
                // Each store gets the same payload text and signature, so every store's tills
                // verify identical rows.
                DbHelper.SetConfigValue(conn, storeId, PosLicenseConstants.PayloadKey, payloadJson);
                DbHelper.SetConfigValue(conn, storeId, PosLicenseConstants.SignatureKey, signature);
            }

            // The default store's rows are read back and checked again, so the returned result
            // shows what is actually stored.
            return ValidateInstalledLicense(conn);
        }

        /// <summary>
        /// Builds clean allocations for the validator and for Install, and skips entries that are
        /// null or have no store code.
        /// </summary>
        private static List<LicensedStoreAllocation> GetEffectiveLicensedStores(LicensePayload payload)
        {
            var results = new List<LicensedStoreAllocation>();
            if (payload == null)
                return results;

            // For example, MaxPosTerminals 5 turns an allocation of 0 or fewer tills into 5. With
            // MaxPosTerminals null or not positive, such an allocation becomes 1.
            int fallback = payload.MaxPosTerminals.HasValue && payload.MaxPosTerminals.Value > 0 ? payload.MaxPosTerminals.Value : 1;
            foreach (LicensedStoreAllocation store in payload.LicensedStores ?? new List<LicensedStoreAllocation>())
            {
                if (store == null || string.IsNullOrWhiteSpace(store.StoreCode))
                    continue;
                results.Add(new LicensedStoreAllocation
                {
                    StoreCode = store.StoreCode,
                    StoreName = store.StoreName,
                    LicensedPosTerminals = store.LicensedPosTerminals <= 0 ? fallback : store.LicensedPosTerminals
                });
            }

            // The payload's own store fields are used only when no list entry survives.
            if (results.Count == 0 && !string.IsNullOrWhiteSpace(payload.StoreCode))
            {
                results.Add(new LicensedStoreAllocation
                {
                    StoreCode = payload.StoreCode,
                    StoreName = payload.StoreName,
                    LicensedPosTerminals = payload.LicensedPosTerminals <= 0 ? fallback : payload.LicensedPosTerminals
                });
            }

            return results;
        }

        /// <summary>
        /// One allocation per active store, asking for the given till count, or for the store's
        /// active tills (at least one) when the count is not positive.
        /// </summary>
        private static List<LicensedStoreAllocation> LoadActiveStores(MySqlConnection conn, int terminalsPerStore)
        {
            // The stores are ordered by id, so the first allocation, whose name the requests use,
            // belongs to the lowest-id active store.
            var stores = new List<LicensedStoreAllocation>();
            using (var cmd = new MySqlCommand(@"
SELECT s.code, s.name,
       (SELECT COUNT(*) FROM terminals t WHERE t.store_id = s.id AND t.active = 1) AS tills
FROM stores s
WHERE s.active = 1
ORDER BY s.id;", conn))
            using (var rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                {
                    stores.Add(new LicensedStoreAllocation
                    {
                        StoreCode = rd.GetString(0),
                        StoreName = rd.IsDBNull(1) ? null : rd.GetString(1),
                        LicensedPosTerminals = terminalsPerStore > 0 ? terminalsPerStore : Math.Max(1, Convert.ToInt32(rd.GetValue(2)))
                    });
                }
            }
            return stores;
        }

        private static bool HasModule(LicensePayload payload, string module)
        {
            // A null payload or module list means no module. Names are compared ignoring case, and
            // ModuleAll stands for every module.
            return payload?.Modules != null && payload.Modules.Any(m =>
                string.Equals(m, module, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(m, PosLicenseConstants.ModuleAll, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A blank or unknown term counts as monthly, as on the till.
        /// </summary>
        private static string NormalizeTerm(string termCode)
        {
            // For example, " Weekly " becomes "weekly". It is kept when it matches a term constant
            // ignoring case, and otherwise the monthly constant is returned.
            string value = (termCode ?? string.Empty).Trim().ToLowerInvariant();
            return IsOneOf(value, PosLicenseConstants.TermTrial, PosLicenseConstants.TermWeekly, PosLicenseConstants.TermMonthly,
                PosLicenseConstants.TermAnnual, PosLicenseConstants.TermPerpetual)
                ? value
                : PosLicenseConstants.TermMonthly;
        }

        private static bool IsOneOf(string value, params string[] options)
        {
            // A null value is compared as empty and trimmed, while the options are compared as
            // given.
            return options.Any(o => string.Equals((value ?? string.Empty).Trim(), o, StringComparison.OrdinalIgnoreCase));
        }

        private static string StatusLabel(LicenseStatus status)
        {
            // Any status without its own case, including one never set by ValidatePayload, reads
            // as invalid.
            switch (status)
            {
                case LicenseStatus.Active:
                    return "Back Office licensed";
                case LicenseStatus.Grace:
                    return "Back Office in grace period";
                case LicenseStatus.NotYetActive:
                    return "Back Office not yet licensed";
                case LicenseStatus.Expired:
                    return "Back Office license expired";
                default:
                    return "Back Office license invalid";
            }
        }

        /// <summary>
        /// RSA PKCS#1 v1.5 with SHA-256 over the UTF-8 payload text; any failure counts as invalid.
        /// </summary>
        private static bool VerifySignature(string payloadJson, string signature)
        {
            // A null payload is verified as empty text and a null signature as empty Base64.
            // Malformed input, key loading errors and verification errors all return false.
            try
            {
                byte[] payloadBytes = Encoding.UTF8.GetBytes(payloadJson ?? string.Empty);
                byte[] signatureBytes = Convert.FromBase64String((signature ?? string.Empty).Trim());
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // The key holds only the modulus and exponent, so it can verify signatures but
                    // not make them.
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
        /// The same serializer settings as the till's, so both write a payload to the same text.
        /// </summary>
        private static DataContractJsonSerializer CreateSerializer(Type type)
        {
            // Dates are written as UTC text with whole seconds, and dictionaries as plain JSON
            // objects. Changing either setting changes the payload text and breaks every existing
            // signature.
            return new DataContractJsonSerializer(
                type,
                new DataContractJsonSerializerSettings
                {
                    DateTimeFormat = new System.Runtime.Serialization.DateTimeFormat("yyyy-MM-ddTHH:mm:ssZ"),
                    UseSimpleDictionaryFormat = true
                });
        }

        /// <summary>
        /// The contract comes from the value's runtime type, so the value must not be null; the
        /// callers shown pass only built or parsed objects.
        /// </summary>
        private static string Serialize(object value)
        {
            using (var ms = new MemoryStream())
            {
                CreateSerializer(value.GetType()).WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private static object Deserialize(Type type, string json)
        {
            // Null text is read as an empty stream.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json ?? string.Empty)))
            {
                return CreateSerializer(type).ReadObject(ms);
            }
        }

        /// <summary>
        /// This gives 64 lower-case hex characters. GetMachineFingerprint upper-cases them, while
        /// digest comparisons ignore case.
        /// </summary>
        private static string Sha256Hex(string text)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// On Windows the 64-bit registry view is read, and a missing key or value returns empty
        /// without trying the files below. Elsewhere the first machine-id file that exists is used.
        /// </summary>
        private static string ReadMachineId()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                        .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        return Convert.ToString(key?.GetValue("MachineGuid")) ?? string.Empty;
                    }
                }

                foreach (string path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(path))
                        return File.ReadAllText(path).Trim();
                }
            }
            catch
            {
                // Without a readable machine id the fingerprint rests on the machine name alone.
            }

            return string.Empty;
        }

        private static DateTime TrimToSeconds(DateTime utc)
        {
            // For example, a time of 12:00:05.750 becomes 12:00:05. The result is always marked
            // UTC, whatever kind the input had.
            return new DateTime(utc.Ticks - (utc.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
        }

        private static string NormalizeCode(string code)
        {
            // Removes every whitespace character and every dash, and turns null into an empty
            // string.
            return new string((code ?? string.Empty).Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        }

        private static string GroupCode(string code, int size = 5)
        {
            var sb = new StringBuilder();
            // The last group may be shorter, and an empty input gives an empty string. For
            // example, size 4 splits "ABCDEFGHIJ" into "ABCD-EFGH-IJ".
            for (int i = 0; i < code.Length; i += size)
            {
                if (sb.Length > 0)
                    sb.Append('-');
                sb.Append(code.Substring(i, Math.Min(size, code.Length - i)));
            }
            return sb.ToString();
        }
    }
}
