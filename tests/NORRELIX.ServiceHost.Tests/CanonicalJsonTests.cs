using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using PrinoRia.SyncService;
using Xunit;

namespace NORRELIX.ServiceHost.Tests
{
    public class CanonicalJsonTests
    {
        // Keys in ordinal order, no whitespace, numbers without trailing zeros, only the escapes
        // JSON requires. The hash was worked out apart from this code (SHA-256 of the UTF-8 text).
        private const string Expected = "{\"B\":[1,\"x\",null],\"a\":{\"y\":false,\"z\":true},\"a1\":[-1.25,3.5,2,0,9007199254740993],\"b\":\"q\\\"\\\\\\n\\t\\u0001é€\"}";
        private const string ExpectedHash = "68bbd55ab16ffc388d3ee830d88002b3c30f666dc1230bbbfd12997a96d80d48";

        [Fact]
        public void Serialize_WritesTheCanonicalForm_AndSha256HashesIt()
        {
            var built = new Dictionary<string, object>
            {
                { "b", "q\"\\\n\t\u0001é€" },
                { "a1", new object[] { -1.25m, 3.50m, 2.0m, 0.00m, 9007199254740993L } },
                { "a", new Dictionary<string, object> { { "z", true }, { "y", false } } },
                { "B", new ArrayList { 1, "x", null } }
            };
            Assert.Equal(Expected, CanonicalJson.Serialize(built));
            Assert.Equal(ExpectedHash, CanonicalJson.Sha256(CanonicalJson.Serialize(built)));

            // A payload received as JSON in another key order and number form hashes the same, as
            // the order and customer imports require.
            object received = new JavaScriptSerializer().DeserializeObject(
                "{ \"a1\": [-1.250, 3.50, 2.0, 0, 9007199254740993], \"b\": \"q\\\"\\\\\\n\\t\\u0001\\u00e9€\", \"B\": [1, \"x\", null], \"a\": {\"z\": true, \"y\": false} }");
            Assert.Equal(ExpectedHash, CanonicalJson.Sha256(CanonicalJson.Serialize(received)));
            Assert.Equal("e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", CanonicalJson.Sha256(string.Empty));
        }
    }
}
