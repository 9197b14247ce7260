/*
 * Runs a fixed set of checks and throws InvalidOperationException at the first failure, which
 * Program turns into exit code 1. Validate returns an empty string when it accepts settings and a
 * message when it rejects them. Each negative case starts from fresh valid settings and changes
 * one field, so a rejection can only come from that field. The checks end with a DPAPI round trip
 * of a 32-character secret and a check that malformed protected input is refused.
 */
using System;

namespace NORRELIX.Shared
{
    public static class OnlineOrderingConnectorSettingsSelfTest
    {
        public static void Run()
        {
            OnlineOrderingConnectorSettings valid = CreateValidSettings();
            AssertEmpty(valid.Validate(true), "Valid HTTPS settings were rejected.");

            // Reusing the object is sound here because it has just passed and only BaseUrl
            // changes.
            valid.BaseUrl = "http://example.com";
            AssertNotEmpty(valid.Validate(true), "Non-local HTTP URL was accepted.");

            OnlineOrderingConnectorSettings query = CreateValidSettings();
            query.BaseUrl = "https://example.com/api?unsafe=1";
            AssertNotEmpty(query.Validate(true), "URL query string was accepted.");

            OnlineOrderingConnectorSettings ratio = CreateValidSettings();
            // 1.01 sits just above the ratio limit of 1 named in the message.
            ratio.AvailabilityRatio = 1.01m;
            AssertNotEmpty(ratio.Validate(true), "Availability ratio above 1 was accepted.");

            OnlineOrderingConnectorSettings poll = CreateValidSettings();
            // 14 is one below the 15-second minimum, while the base uses 60.
            poll.PollSeconds = 14;
            AssertNotEmpty(poll.Validate(true), "Poll interval below 15 seconds was accepted.");

            // This 32-character secret is exactly TryUnprotect's minimum length, so the round trip
            // also hits that boundary.
            string protectedValue = OnlineOrderingSecretProtector.Protect("0123456789abcdef0123456789abcdef");
            string roundTrip;
            // The ordinal comparison requires the decrypted text to match character for character.
            if (string.IsNullOrWhiteSpace(protectedValue) || !OnlineOrderingSecretProtector.TryUnprotect(protectedValue, out roundTrip) || !string.Equals("0123456789abcdef0123456789abcdef", roundTrip, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("DPAPI LocalMachine secret round-trip failed.");
            }

            string ignored;
            // This takes the FormatException path in TryUnprotectValue.
            if (OnlineOrderingSecretProtector.TryUnprotect("not-valid-base64", out ignored))
            {
                throw new InvalidOperationException("Invalid protected secret was accepted.");
            }
        }

        private static OnlineOrderingConnectorSettings CreateValidSettings()
        {
            // Every case starts from these values, which are meant to pass Validate, and the
            // Secret matches the round-trip value.
            return new OnlineOrderingConnectorSettings
            {
                StoreId = 1,
                StoreCode = "S01",
                Enabled = true,
                BaseUrl = "https://orders.example.com",
                StoreExternalId = "28b5d1ca-e3ed-48a7-b889-fd14000d1ac4",
                KeyId = "store-s01-key-1",
                Secret = "0123456789abcdef0123456789abcdef",
                AvailabilityRatio = 0.5m,
                AvailabilityRounding = "floor",
                PublishAllActiveProducts = true,
                PollSeconds = 60
            };
        }

        private static void AssertEmpty(string value, string message)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // Appending Validate's message shows which rule rejected the valid settings.
                throw new InvalidOperationException(message + " " + value);
            }
        }

        private static void AssertNotEmpty(string value, string message)
        {
            if (string.IsNullOrEmpty(value)) throw new InvalidOperationException(message);
        }
    }
}
