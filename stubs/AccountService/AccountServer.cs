// Replacement of the account service that src/IUSWrapperUnit.cs calls: a small in-memory HTTP
// service on HttpListener. The caller's Authorization header names a user of users.json beside
// this program; realms, personas and grants live only as long as the process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace AccountService
{
    public class AccountServer
    {
        /// <summary>
        /// An answer with an error status and the body that the wrapper reads.
        /// </summary>
        private class ServiceError : Exception
        {
            public HttpStatusCode StatusCode;
            public string ResponseCode;

            public ServiceError(HttpStatusCode code, string responseCode, string message) : base(message)
            {
                StatusCode = code;
                ResponseCode = responseCode;
            }
        }

        private const string REALM_API = "/v1/realms/";
        private const string GRANTS_API = "/v1/grants/";

        private HttpListener m_listener = new HttpListener();
        private JavaScriptSerializer m_jSerializer = new JavaScriptSerializer();
        // Users and their passwords, by the Authorization header that names them.
        private Dictionary<string, Dictionary<string, object>> m_users = new Dictionary<string, Dictionary<string, object>>();
        private Dictionary<string, string> m_passwords = new Dictionary<string, string>();
        private Dictionary<string, Dictionary<string, object>> m_realms = new Dictionary<string, Dictionary<string, object>>();
        private Dictionary<string, List<Dictionary<string, object>>> m_personas = new Dictionary<string, List<Dictionary<string, object>>>();
        private Dictionary<string, Dictionary<string, object>> m_grants = new Dictionary<string, Dictionary<string, object>>();
        private int m_lastId = 1000;

        /// <summary>
        /// The only argument is the prefix to serve, for example http://127.0.0.1:8080/.
        /// </summary>
        public static void Main(string[] args)
        {
            new AccountServer(args[0]).Start();
            Console.WriteLine("Account service listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public AccountServer(string prefix)
        {
            string usersFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json");
            foreach (Dictionary<string, object> entry in (IEnumerable)m_jSerializer.DeserializeObject(File.ReadAllText(usersFile)))
            {
                string authorization = "Bearer " + entry["accessToken"];
                m_users[authorization] = (Dictionary<string, object>)entry["user"];
                m_passwords[authorization] = (string)entry["password"];
            }
            m_listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            m_listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            m_listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }

                HttpListenerResponse response = context.Response;
                object answer;
                try
                {
                    answer = Dispatch(context.Request);
                }
                catch (ServiceError e)
                {
                    response.StatusCode = (int)e.StatusCode;
                    answer = new Dictionary<string, object> { { "responseCode", e.ResponseCode }, { "responseMessage", e.Message } };
                }
                catch (Exception e)
                {
                    response.StatusCode = (int)HttpStatusCode.BadRequest;
                    answer = new Dictionary<string, object> { { "responseCode", "BAD_REQUEST" }, { "responseMessage", e.Message } };
                }

                // A successful update answers with an empty body.
                byte[] body = Encoding.UTF8.GetBytes(answer == null ? string.Empty : m_jSerializer.Serialize(answer));
                response.ContentType = "application/json";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
        }

        private object Dispatch(HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"];
            // A request signed with token credentials names its user by oauth_token; the signature
            // is not checked.
            Match oauthToken = Regex.Match(authorization ?? string.Empty, "^OAuth .*oauth_token=\"([^\"]*)\"");
            if (oauthToken.Success)
            {
                authorization = "Bearer " + Uri.UnescapeDataString(oauthToken.Groups[1].Value);
            }
            if (authorization == null || !m_users.ContainsKey(authorization))
            {
                throw new ServiceError(HttpStatusCode.Unauthorized, "UNAUTHORIZED", "Missing or unknown credentials");
            }

            Dictionary<string, object> user = m_users[authorization];
            string method = request.HttpMethod;
            string path = request.Url.AbsolutePath.TrimEnd('/');

            if (path == "/v1/users/me" && method == "GET")
            {
                return user;
            }
            if (path == "/v1/users/me" && method == "PUT")
            {
                UpdateUser(user, m_passwords[authorization], ReadBody(request));
                return null;
            }
            if (path == "/v1/users/me/realms" && method == "POST")
            {
                return CreateRealm(user, ReadBody(request));
            }
            if (path == "/v1/users/me/realms" && method == "GET")
            {
                return ListRealms(user, request.QueryString["realm_type"], request.QueryString["product_id"]);
            }
            if (path + "/" == GRANTS_API && method == "POST")
            {
                return CreateGrant(ReadBody(request));
            }
            if (path.StartsWith(GRANTS_API) && method == "PUT")
            {
                UpdateGrant(path.Substring(GRANTS_API.Length), ReadBody(request));
                return null;
            }
            if (path.StartsWith(REALM_API))
            {
                // {id}, {id}/personas or {id}/grants
                string[] parts = path.Substring(REALM_API.Length).Split('/');
                string realmId = parts[0];
                string resource = string.Join("/", parts, 1, parts.Length - 1);
                Dictionary<string, object> realm = FindRealm(realmId);

                if (resource == string.Empty && method == "GET")
                {
                    return realm;
                }
                if (resource == string.Empty && method == "PUT")
                {
                    Dictionary<string, object> newRealm = ReadBody(request);
                    newRealm["realmId"] = realmId;
                    m_realms[realmId] = newRealm;
                    return null;
                }
                if (resource == "personas" && method == "GET")
                {
                    return new Dictionary<string, object> { { "persona", m_personas[realmId] } };
                }
                if (resource == "grants" && method == "GET")
                {
                    List<object> grants = new List<object>();
                    foreach (Dictionary<string, object> grant in m_grants.Values)
                    {
                        if (Equals(Field(grant, "realmId"), realmId))
                        {
                            grants.Add(grant);
                        }
                    }
                    return new Dictionary<string, object> { { "grant", grants } };
                }
            }

            throw new ServiceError(HttpStatusCode.NotFound, "NOT_FOUND", "No resource at " + method + " " + path);
        }

        /// <summary>
        /// Without the current password only displayName, fullName and address are taken. With
        /// it, every sent field but userId replaces the stored one.
        /// </summary>
        private void UpdateUser(Dictionary<string, object> user, string password, Dictionary<string, object> body)
        {
            Dictionary<string, object> sent = (Dictionary<string, object>)body["user"];
            object currentPassword = Field(body, "currentPassword");

            if (currentPassword == null)
            {
                foreach (string key in new string[] { "displayName", "fullName", "address" })
                {
                    if (sent.ContainsKey(key))
                    {
                        user[key] = sent[key];
                    }
                }
                return;
            }

            if (!Equals(currentPassword, password))
            {
                throw new ServiceError(HttpStatusCode.Forbidden, "INVALID_PASSWORD", "The current password is not correct");
            }

            foreach (KeyValuePair<string, object> field in sent)
            {
                if (field.Key != "userId")
                {
                    user[field.Key] = field.Value;
                }
            }
        }

        /// <summary>
        /// The new realm holds one persona, for the caller.
        /// </summary>
        private Dictionary<string, object> CreateRealm(Dictionary<string, object> user, Dictionary<string, object> realm)
        {
            string realmId = NewId();
            realm["realmId"] = realmId;
            m_realms[realmId] = realm;

            Dictionary<string, object> persona = new Dictionary<string, object>();
            persona["personaId"] = NewId();
            persona["realmId"] = realmId;
            persona["userId"] = user["userId"];
            persona["fullName"] = user["fullName"];
            persona["email"] = user["email"];
            m_personas[realmId] = new List<Dictionary<string, object>> { persona };

            return realm;
        }

        /// <summary>
        /// The realms where the caller has a persona, of the realm type and with a product of the
        /// product id when these are given.
        /// </summary>
        private Dictionary<string, object> ListRealms(Dictionary<string, object> user, string realmType, string productId)
        {
            List<object> realms = new List<object>();
            foreach (Dictionary<string, object> realm in m_realms.Values)
            {
                string realmId = (string)realm["realmId"];
                bool isMember = m_personas[realmId].Exists(p => Equals(p["userId"], user["userId"]));

                if (!isMember ||
                    (realmType != null && !Equals(Field(realm, "realmType"), realmType)) ||
                    (productId != null && !HasProduct(realm, productId)))
                {
                    continue;
                }

                realms.Add(new Dictionary<string, object> { { "realmId", realmId }, { "displayName", Field(realm, "displayName") } });
            }
            return new Dictionary<string, object> { { "realm", realms } };
        }

        private static bool HasProduct(Dictionary<string, object> realm, string productId)
        {
            IEnumerable products = Field(realm, "product") as IEnumerable;
            if (products != null)
            {
                foreach (Dictionary<string, object> product in products)
                {
                    if (Equals(Field(product, "productId"), productId))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private Dictionary<string, object> CreateGrant(Dictionary<string, object> grant)
        {
            string realmId = Field(grant, "realmId") as string;
            if (realmId == null || !m_realms.ContainsKey(realmId))
            {
                throw new ServiceError(HttpStatusCode.BadRequest, "INVALID_REALM", "Realm " + realmId + " does not exist");
            }

            string grantId = NewId();
            grant["grantId"] = grantId;
            m_grants[grantId] = grant;
            return grant;
        }

        private void UpdateGrant(string grantId, Dictionary<string, object> grant)
        {
            if (!m_grants.ContainsKey(grantId))
            {
                throw new ServiceError(HttpStatusCode.NotFound, "NOT_FOUND", "Grant " + grantId + " does not exist");
            }

            grant["grantId"] = grantId;
            m_grants[grantId] = grant;
        }

        private Dictionary<string, object> FindRealm(string realmId)
        {
            if (!m_realms.ContainsKey(realmId))
            {
                throw new ServiceError(HttpStatusCode.NotFound, "NOT_FOUND", "Realm " + realmId + " does not exist");
            }
            return m_realms[realmId];
        }

        private Dictionary<string, object> ReadBody(HttpListenerRequest request)
        {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return (Dictionary<string, object>)m_jSerializer.DeserializeObject(reader.ReadToEnd());
            }
        }

        private static object Field(Dictionary<string, object> values, string key)
        {
            object value;
            values.TryGetValue(key, out value);
            return value;
        }

        private string NewId()
        {
            m_lastId++;
            return m_lastId.ToString();
        }
    }
}
