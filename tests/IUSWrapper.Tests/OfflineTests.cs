/*
 * Checks the wrapper without a running service. It tests that IUSUtil builds an OAuth
 * Authorization header naming the consumer key, the token, the signature method and a signature.
 * It also tests that calls to a port where nothing listens come back without throwing.
 */
using System;
using IUSWrapper;
using Xunit;

// IUS_BASE_URL is process-wide, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IUSWrapper.Tests
{
    public class OfflineTests
    {
        [Fact]
        public void OAuthHeaderNamesConsumerTokenAndSignature()
        {
            string header = IUSUtil.GetOAuthHeader(new Uri("https://example.com/v1/users/me?a=1"), "GET",
                "consumer-key", "consumer-secret", "token-1", "token-secret");

            Assert.StartsWith("OAuth ", header);
            Assert.Contains("oauth_consumer_key=\"consumer-key\"", header);
            Assert.Contains("oauth_token=\"token-1\"", header);
            Assert.Contains("oauth_signature_method=\"HMAC-SHA1\"", header);
            Assert.Matches("oauth_signature=\"[^\"]+\"", header);
        }

        [Fact]
        public void TransportFailureIsSwallowed()
        {
            // Nothing listens on a port that was just free.
            Environment.SetEnvironmentVariable("IUS_BASE_URL", "http://127.0.0.1:" + ServiceTests.FreePort());
            IUSWrapperUnit unit = ServiceTests.Unit("alice-token");

            // A transport failure is expected to give a null user, and a realm object whose
            // realmId is null rather than a null realm.
            Assert.Null(unit.GetUserInfo());
            Assert.Null(unit.GetRealmInfo("1").realmId);
        }
    }
}
