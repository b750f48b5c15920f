/*
 * Drives IUSWrapperUnit against an AccountServer in the same process. xUnit makes a new instance
 * for each test, so the constructor starts a fresh server on a free loopback port and points
 * IUS_BASE_URL at it, and Dispose closes its listener. Realms, grants and ids therefore start
 * empty for every test. Unit gives a wrapper that sends a bearer token, which the server looks up
 * among its users. Each test checks either the returned data or the status and message of the
 * thrown IUSWrapperException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using AccountService;
using IUSWrapper;
using Xunit;

namespace IUSWrapper.Tests
{
    /// <summary>
    /// Each test runs against a new in-process replacement of the account service.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private AccountServer m_server;

        public ServiceTests()
        {
            // HttpListener needs the prefix to end in a slash, while the base URL the wrapper
            // reads is set without one.
            string baseUrl = "http://127.0.0.1:" + FreePort();
            m_server = new AccountServer(baseUrl + "/");
            m_server.Start();
            Environment.SetEnvironmentVariable("IUS_BASE_URL", baseUrl);
        }

        public void Dispose()
        {
            m_server.Stop();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port, and the listener is stopped at once so
            // the server can bind that same port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static IUSWrapperUnit Unit(string token)
        {
            WebHeaderCollection headers = new WebHeaderCollection();
            headers.Add("Authorization", "Bearer " + token);
            return new IUSWrapperUnit(headers);
        }

        [Fact]
        public void GetUserInfo()
        {
            User user = Unit("alice-token").GetUserInfo();
            // The server turns the oauth_token in the signed header into the bearer key for
            // bob-token without checking the signature, so this wrapper is answered as bob.
            OAuthToken tokens = new OAuthToken { ConsumerKey = "key", ConsumerSecret = "secret", AccessToken = "bob-token", AccessSecret = "bob-secret" };
            User signedUser = new IUSWrapperUnit(tokens, false).GetUserInfo();

            Assert.Equal("alice", user.username);
            Assert.Equal("alice@example.com", user.email.address);
            Assert.Equal("bob", signedUser.username);
        }

        [Fact]
        public void UpdateUserInfoWithoutPasswordSendsOnlyNonSensitiveFields()
        {
            IUSWrapperUnit unit = Unit("alice-token");
            User user = unit.GetUserInfo();
            user.displayName = new string[] { "Ally" };
            user.username = "mallory";

            // Without a password the server copies only displayName, fullName and address, so the
            // new username is expected not to come back.
            User updated = unit.UpdateUserInfo(user, null);

            Assert.Equal(new string[] { "Ally" }, updated.displayName);
            Assert.Equal("alice", updated.username);
        }

        [Fact]
        public void UpdateUserInfoWithPasswordSendsTheWholeUser()
        {
            IUSWrapperUnit unit = Unit("alice-token");
            User user = unit.GetUserInfo();
            user.username = "alice2";

            // With the matching password the server copies every sent field but userId, so the new
            // username is stored.
            Assert.Equal("alice2", unit.UpdateUserInfo(user, "alice-password").username);
        }

        [Fact]
        public void CreateRealmThenGetRealmInfo()
        {
            IUSWrapperUnit unit = Unit("alice-token");
            Realm created = unit.CreateRealm(new Realm { realmName = "Bakery", displayName = new string[] { "Bakery" } });

            Realm read = unit.GetRealmInfo(created.realmId);

            Assert.Equal("Bakery", read.realmName);
            Assert.Equal(created.realmId, read.realmId);
        }

        [Fact]
        public void GetRealmsListAppliesEveryFilter()
        {
            IUSWrapperUnit unit = Unit("alice-token");
            Product[] products = new Product[] { new Product { productId = "p1" } };
            Realm wanted = unit.CreateRealm(new Realm { realmType = "COMPANY", product = products });
            unit.CreateRealm(new Realm { realmType = "COMPANY" });
            unit.CreateRealm(new Realm { realmType = "ACCOUNTANT", product = products });

            // Only wanted has both type COMPANY and product p1: the second realm has no product
            // and the third has another type. The server filters on realm type and product id
            // alone.
            RealmsList list = unit.GetRealmsList("COMPANY", "owner", "p1", null);

            Assert.Equal(wanted.realmId, Assert.Single(list.realm).realmId);
        }

        [Fact]
        public void UpdateRealm()
        {
            IUSWrapperUnit unit = Unit("alice-token");
            Realm realm = unit.CreateRealm(new Realm { realmName = "Old" });
            realm.realmName = "New";

            Assert.Equal("New", unit.UpdateRealm(realm).realmName);
        }

        [Fact]
        public void UpdatesOfUnsavedRealmOrGrantSendNoRequest()
        {
            // The service answers 404 for these ids, so a request would throw.
            IUSWrapperUnit unit = Unit("alice-token");

            Assert.Null(unit.UpdateRealm(new Realm { realmId = "0" }));
            Assert.Null(unit.UpdateRealm(new Realm { realmId = "" }));
            Assert.Null(unit.UpdateGrant(new Grant()));
        }

        [Fact]
        public void GetPersonas()
        {
            IUSWrapperUnit unit = Unit("alice-token");
            Realm realm = unit.CreateRealm(new Realm { realmName = "Bakery" });

            Persona persona = Assert.Single(unit.GetPersonas(realm.realmId).persona);

            // The server's CreateRealm gives the new realm one persona copied from the caller's
            // userId, fullName and email, and 101 is the userId expected for alice.
            Assert.Equal("101", persona.userId);
            Assert.Equal("alice@example.com", persona.email.address);
        }

        [Fact]
        public void CreateGrantThenLookUpGrants()
        {
            IUSWrapperUnit unit = Unit("alice-token");
            Realm realm = unit.CreateRealm(new Realm { realmName = "Bakery" });

            // The server rejects a grant whose realm it does not hold with 400, so the realm is
            // created first.
            Grant grant = unit.CreateGrant(new Grant { realmId = realm.realmId, offeringId = "example.offering", status = "ACTIVE" });

            GrantInfo found = Assert.Single(unit.LookUpGrants("example.offering", realm.realmId).grant);
            Assert.Equal(grant.grantId, found.grantId);
            Assert.Equal("ACTIVE", found.status);
        }

        [Fact]
        public void UpdateGrant()
        {
            IUSWrapperUnit unit = Unit("alice-token");
            Realm realm = unit.CreateRealm(new Realm { realmName = "Bakery" });
            Grant grant = unit.CreateGrant(new Grant { realmId = realm.realmId, status = "ACTIVE" });
            grant.status = "CANCELLED";

            unit.UpdateGrant(grant);

            // The server's grants lookup for a realm returns every grant with that realmId, and
            // its PUT replaced the stored grant, so the single result carries the new status.
            Assert.Equal("CANCELLED", Assert.Single(unit.LookUpGrants(null, realm.realmId).grant).status);
        }

        [Fact]
        public void ReadCallsReportTheErrorStatus()
        {
            IUSWrapperException unknownUser = Assert.Throws<IUSWrapperException>(() => Unit("nobody-token").GetUserInfo());
            // Realm 999 never exists here: ids come from one counter that starts at 1000 and is
            // incremented before use, so the first id issued is 1001.
            IUSWrapperException unknownRealm = Assert.Throws<IUSWrapperException>(() => Unit("alice-token").GetRealmInfo("999"));

            Assert.Equal(HttpStatusCode.Unauthorized, unknownUser.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, unknownRealm.StatusCode);
        }

        [Fact]
        public void WriteCallsReportTheErrorStatusWithTheServiceMessage()
        {
            IUSWrapperUnit unit = Unit("alice-token");
            User user = unit.GetUserInfo();

            IUSWrapperException wrongPassword = Assert.Throws<IUSWrapperException>(() => unit.UpdateUserInfo(user, "wrong"));
            // The server answers with 400 and the responseMessage "Realm 999 does not exist",
            // which the wrapper is expected to pass on as StatusDescription.
            IUSWrapperException unknownRealm = Assert.Throws<IUSWrapperException>(() => unit.CreateGrant(new Grant { realmId = "999" }));

            Assert.Equal(HttpStatusCode.Forbidden, wrongPassword.StatusCode);
            Assert.Equal("The current password is not correct", wrongPassword.StatusDescription);
            Assert.Equal(HttpStatusCode.BadRequest, unknownRealm.StatusCode);
            Assert.Equal("Realm 999 does not exist", unknownRealm.StatusDescription);
        }
    }
}
