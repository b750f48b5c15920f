/*
 * Wraps a REST account service (the IUS server) for reading and updating the signed-in user,
 * listing and creating realms, reading personas and creating or updating grants, with
 * JavaScriptSerializer mapping JSON to the plain field classes declared here. IUSWrapperUnit is
 * configured once by a constructor, which fixes the base server URL and the authentication mode
 * (OAuth token credentials or ready-made OAuth2 headers) and creates the shared serializer. Every
 * public call then builds a URL from that base, gets headers from GetRequestHeaders, and sends the
 * request through the static helpers in IUSUtil. User and realm writes serialize the payload,
 * strip a placeholder email object, and then re-read the resource with a GET so the result
 * reflects the server's stored state. HTTP failures that carry a response become
 * IUSWrapperException with the status and the server's message; failures with no response are
 * swallowed and the method returns its default value.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Net;
using System.Net.Sockets;
using System.IO;
using ManagedCommon.QBEnvironment;
using ManagedCommon.Utils.Tracing;

namespace IUSWrapper
{
    /// <summary>
    /// Plain data holder for a question and its answer, shaped for JSON mapping by field name.
    /// </summary>
    public class ChallengeQuestionAnswer
    {
        public string question;
        public string answer;
    }

    /// <summary>
    /// Phone entry inside User and Realm payloads; JavaScriptSerializer maps each public field to a
    /// JSON property of the same name, so renaming a field changes the wire format.
    /// </summary>
    public class Phone
    {
        public string id;
        public string type;
        public Boolean primary;
        public string phoneNumber;
    }

    /// <summary>
    /// Single email object, not an array, in User, Realm and Persona payloads; because primary is a
    /// bool, an unset Email still serializes with primary false rather than null.
    /// </summary>
    public class Email
    {
        public string type;
        public Boolean primary;
        public string address;
    }

    /// <summary>
    /// Name parts; User, NonSensitiveUserData and Persona carry these as arrays, so one person may
    /// have several.
    /// </summary>
    public class FullName
    {
        public string salutation;
        public string givenName;
        public string middleName;
        public string surName;
        public string suffix;
    }

    /// <summary>
    /// Postal address used in user and realm payloads; GetNonSensitiveDataOnly copies references to
    /// these objects, not the objects themselves.
    /// </summary>
    public class Address
    {
        public string id;
        public string type;
        public string address1;
        public string address2;
        public string address3;
        public string cityOrLocality;
        public string stateOrProvince;
        public string postalCode;
        public string country;
        public string recipientName;
        public string phone;
    }

    /// <summary>
    /// Locale and format settings held as strings; unlike the other classes its field names start
    /// with capitals, and serialization emits those names exactly as written.
    /// </summary>
    public class I18nAttribute
    {
        public string Region;
        public string Country;
        public string TimeZone;
        public string PostalCodeFormat;
        public string DateFormat;
        public string NumberFormat;
        public string PreferredLocale;
        public string AlternateLocales;
    }

    /// <summary>
    /// Shape of the /v1/users/me resource as read by GetUserInfo and sent in full by UpdateUserInfo
    /// when a current password is given.
    /// </summary>
    public class User
    {
        public string userId;
        public string username;
        public Phone[] phone;
        public Email email;
        public string[] displayName;
        public FullName[] fullName;
        public Address[] address;
    }

    /// <summary>
    /// Subset of User sent when no current password is supplied: only display names, full names and
    /// addresses, so phone, email, id and username are left out of the PUT body.
    /// </summary>
    public class NonSensitiveUserData
    {
        public string[] displayName;
        public FullName[] fullName;
        public Address[] address;
    }

    /// <summary>
    /// Consumer and access key pairs for token mode; SetOAuthToken rejects the set if any of the
    /// four is null or empty.
    /// </summary>
    public class OAuthToken
    {
        public string ConsumerKey;
        public string ConsumerSecret;
        public string AccessToken;
        public string AccessSecret;
    }

    /// <summary>
    /// Error raised by IUSWrapperUnit for failed calls. The base Exception message is not set from
    /// the description, so callers should read StatusDescription; StatusCode is
    /// HttpStatusCode.Unused when the server returned error text on a write whose HTTP status was
    /// successful.
    /// </summary>
    public class IUSWrapperException : Exception
    {
        public HttpStatusCode StatusCode;
        public string StatusDescription;

        public IUSWrapperException(HttpStatusCode code, string description)
        {
            StatusCode = code;
            StatusDescription = description;
        }
    }

    /// <summary>
    /// Static HTTP helpers shared by IUSWrapperUnit: each request gets the caller's headers plus an
    /// originating-IP header and a 10-second timeout, and the whole response body is returned as a
    /// string.
    /// </summary>
    public class IUSUtil
    {
        /// <summary>
        /// Sent as the offering-id header, and only when ExecuteGETAPI is asked to append it.
        /// </summary>
        private const string QBDT_OFFERING_ID = "Intuit.smallbusiness.qbdtwin.oauth2";

        /// <summary>
        /// Pass-through to ManagedCommon.Utils.OAuthBase.GetOAuthHeader; apiType is the HTTP method
        /// the signature is built for, and GetRequestHeaders uses the result as the Authorization
        /// header value.
        /// </summary>
        public static string GetOAuthHeader(Uri uri, string apiType,
              string consumerKey, string consumerSecret,
              string oauthToken, string oauthSecret)
        {

            return ManagedCommon.Utils.OAuthBase.GetOAuthHeader(uri, apiType, consumerKey, consumerSecret, oauthToken, oauthSecret);
        }

        /// <summary>
        /// Sends a GET and returns the body text. Returns null without sending anything when no
        /// header collection is given, but the Uri is built first, so a malformed URL still throws
        /// UriFormatException. A non-success status makes GetResponse throw WebException, which is
        /// left for the caller to translate.
        /// </summary>
        public static string ExecuteGETAPI(string apiURL, WebHeaderCollection m_oAuth2Headers, Boolean bAppendOfferingID = false)
        {
            string httpResponse = String.Empty;
            Uri baseServer = new Uri(apiURL);
            string httpMethod = "GET";

            if (m_oAuth2Headers == null)
            {
                return null;
            }

            HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(baseServer);

            // Timeout is in milliseconds: 10000 gives GetResponse 10 seconds before it throws a
            // WebException with no response, which the IUSWrapperUnit callers swallow.
            webRequest.Timeout = 10000;
            webRequest.ContentType = "*/*";
            // Copies every header from the caller's collection into the request; in OAuth2 mode
            // these are the stored headers, in token mode a freshly signed Authorization header.
            webRequest.Headers.Add(m_oAuth2Headers);
            // Add local IP address for API usage tracking
            string ip = GetLocalIPAddress();
            // If the host has no IPv4 address the header is sent with an empty value.
            webRequest.Headers.Add("intuit_originatingip", ip);
            webRequest.Method = httpMethod;

            // Only GetRealmsList passes true, so only the realm list request carries the offering
            // id.
            if (bAppendOfferingID)
            {
                webRequest.Headers.Add("intuit_offeringid", QBDT_OFFERING_ID);
            }

            // GetResponse throws WebException for 4xx and 5xx statuses, so the lines below run
            // only for a successful reply; the body is read fully before the response is closed.
            HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse;
            var sr = new System.IO.StreamReader(webResponse.GetResponseStream());
            httpResponse = sr.ReadToEnd();

            if (webResponse != null)
            {
                webResponse.Close();
            }

            return httpResponse;
        }

        /// <summary>
        /// Sends data as a UTF-8 JSON body using the method named in put_or_post (callers pass
        /// "PUT" or "POST") and returns the response body, which may be empty. Null headers and
        /// error statuses behave as in ExecuteGETAPI, but this method never adds the offering-id
        /// header.
        /// </summary>
        public static string ExecuteWriteAPI(string apiURL, string put_or_post, string data, WebHeaderCollection m_oAuth2Headers)
        {
            string httpResponse = string.Empty;
            Uri baseServer = new Uri(apiURL);

            if (m_oAuth2Headers == null)
            {
                return null;
            }

            HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(baseServer);

            webRequest.Timeout = 10000;
            webRequest.ContentType = "application/json";
            webRequest.Headers.Add(m_oAuth2Headers);
            webRequest.Method = put_or_post;
            // Add IP address header
            string ip = GetLocalIPAddress();
            webRequest.Headers.Add("intuit_originatingip", ip);

            // ContentLength is the byte count, not the character count: "é" is one char but two
            // UTF-8 bytes, so data.Length would understate the body. It has to be set before
            // GetRequestStream is called.
            byte[] requestBytes = System.Text.Encoding.UTF8.GetBytes(data);
            webRequest.ContentLength = requestBytes.Length;

            // The body has to be written and the stream closed before GetResponse, which completes
            // the request and reads the server's reply.
            Stream requestStream = webRequest.GetRequestStream();
            requestStream.Write(requestBytes, 0, requestBytes.Length);
            requestStream.Close();

            HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse;
            httpResponse = new System.IO.StreamReader(webResponse.GetResponseStream()).ReadToEnd();

            if (webResponse != null)
            {
                webResponse.Close();
            }

            return httpResponse;
        }

        /// <summary>
        /// Returns the last IPv4 address in the host's address list, or an empty string if the host
        /// has none.
        /// </summary>
        private static string GetLocalIPAddress()
        {
            string ipstr = string.Empty;
            // With a list of one IPv6 entry followed by two IPv4 entries A and B, the IPv6 entry
            // is skipped and A is overwritten, so B is returned.
            foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    ipstr = ip.ToString();
                }
            }
            return ipstr;

        }
    }

    /// <summary>
    /// Client for the IUS account endpoints. State set at construction (server URL, credentials or
    /// headers, serializer, tracing flag) is read by every call and is not changed afterwards,
    /// because the setters are private and called only from constructors, so an instance is tied to
    /// one server and one identity.
    /// </summary>
    public class IUSWrapperUnit
    {
        /// <summary>
        /// Shape of the JSON error body the server returns; only responseMessage is surfaced, as
        /// the IUSWrapperException description.
        /// </summary>
        private class updateResponse
        {
            public string responseCode;
            public string responseMessage;
        }

        /// <summary>
        /// Path fragments appended to m_strIUSServer; USER_API and REALM_API end in a slash so an
        /// id or "me" can follow directly, while GRANT_LIST_API and PERSONA_LIST_API are appended
        /// after a realm id.
        /// </summary>
        private const string USER_API = "/v1/users/";
        private const string REALM_API = "/v1/realms/";
        private const string GRANTS_API = "/v1/grants/";
        private const string GRANT_LIST_API = "/grants";
        private const string PERSONA_LIST_API = "/personas/";

        /// <summary>
        /// Set true by the one-argument token constructor, chosen by the caller in the two-argument
        /// one, and left at its default false by the header constructor.
        /// </summary>
        private bool enable_tracing;
        /// <summary>
        /// Default base URL, kept unless QBEnvironment yields a non-empty base URL for the key
        /// "IUS".
        /// </summary>
        private const string IUSServer_Production = "https://accounts.platform.intuit.com";
        private string m_strIUSServer;
        /// <summary>
        /// Non-null only in token mode after the credentials passed validation; GetRequestHeaders
        /// uses this to choose between signing each request and reusing m_oAuth2Headers.
        /// </summary>
        private OAuthToken m_authTokens;
        private WebHeaderCollection m_oAuth2Headers;
        /// <summary>
        /// Created during configuration and shared by every call for both request bodies and
        /// response parsing.
        /// </summary>
        private JavaScriptSerializer m_jSeralizer;

        /// <summary>
        /// Configures token mode. A null oauthTokens throws NullReferenceException at the emptiness
        /// check. If any credential is null or empty it returns false right after choosing the
        /// production URL, leaving m_authTokens null and skipping the environment override and
        /// serializer creation; the constructors ignore the return value.
        /// </summary>
        private bool SetOAuthToken(OAuthToken oauthTokens)
        {
            // The production URL is set first so it stands when the environment lookup below
            // yields nothing.
            m_strIUSServer = IUSServer_Production;
            if (enable_tracing)
            {
                TraceMessage.Info("IUS: Connecting to IUS Production Server");
            }

            bool bStatus = false;
            if (String.IsNullOrEmpty(oauthTokens.AccessSecret) ||
                String.IsNullOrEmpty(oauthTokens.AccessToken) ||
                String.IsNullOrEmpty(oauthTokens.ConsumerKey) ||
                String.IsNullOrEmpty(oauthTokens.ConsumerSecret))
            {
                return bStatus;
            }

            // Copies the four strings into a new object, so assigning new values to the caller's
            // OAuthToken later does not affect this wrapper.
            m_authTokens = new OAuthToken();
            m_authTokens.ConsumerKey = oauthTokens.ConsumerKey;
            m_authTokens.ConsumerSecret = oauthTokens.ConsumerSecret;
            m_authTokens.AccessToken = oauthTokens.AccessToken;
            m_authTokens.AccessSecret = oauthTokens.AccessSecret;

            if (enable_tracing)
            {
                TraceMessage.Info("IUS: OauthTokens are set");
            }

            // CreateQBEnvironment may return null; then, or when the "IUS" key has no URL, the
            // production server is kept.
            QBEnvironment qbenv = QBEnvironment.CreateQBEnvironment();
            if (qbenv != null)
            {
                string url = qbenv.ReadBaseURLForKey("IUS");
                if (!String.IsNullOrEmpty(url))
                {
                    m_strIUSServer = url;
                    if (enable_tracing)
                    {
                        TraceMessage.Info("IUS: **** IUS Server URL changed  **** : " + m_strIUSServer);
                    }
                }
            }

            m_jSeralizer = new JavaScriptSerializer();

            if (enable_tracing)
            {
                TraceMessage.Info("IUS :  IUSWrapperUnit Configured Successfully. ");
            }

            return true;
        }

        /// <summary>
        /// Configures OAuth2 mode: the collection is stored as given, with no check for null or for
        /// an Authorization entry, and every request later copies these same headers. URL selection
        /// and serializer setup follow SetOAuthToken, and this method always returns true.
        /// </summary>
        private bool SetOAuth2Headers(WebHeaderCollection oAuth2Headers)
        {
            m_strIUSServer = IUSServer_Production;
            if (enable_tracing)
            {
                TraceMessage.Info("IUS: Connecting to IUS Production Server");
            }

            m_oAuth2Headers = oAuth2Headers;

            if (enable_tracing)
            {
                TraceMessage.Info("IUS: OauthTokens are set");
            }

            QBEnvironment qbenv = QBEnvironment.CreateQBEnvironment();
            if (qbenv != null)
            {
                string url = qbenv.ReadBaseURLForKey("IUS");
                if (!String.IsNullOrEmpty(url))
                {
                    m_strIUSServer = url;
                    if (enable_tracing)
                    {
                        TraceMessage.Info("IUS: **** IUS Server URL changed  **** : " + m_strIUSServer);
                    }
                }
            }

            m_jSeralizer = new JavaScriptSerializer();

            if (enable_tracing)
            {
                TraceMessage.Info("IUS :  IUSWrapperUnit Configured Successfully. ");
            }

            return true;
        }

        /// <summary>
        /// Token-mode constructor with tracing switched on.
        /// </summary>
        public IUSWrapperUnit(OAuthToken oauthTokens)
        {
            enable_tracing = true;
            SetOAuthToken(oauthTokens);
        }

        /// <summary>
        /// OAuth2-header constructor; tracing stays off because enable_tracing is not assigned here
        /// and defaults to false.
        /// </summary>
        public IUSWrapperUnit(WebHeaderCollection oAuth2Headers)
        {
            m_oAuth2Headers = oAuth2Headers;
            SetOAuth2Headers(oAuth2Headers);
        }

        public IUSWrapperUnit(OAuthToken oauthTokens, Boolean tracing)
        {
            enable_tracing = tracing;
            SetOAuthToken(oauthTokens);
        }

        /// <summary>
        /// The caller's OAuth2 headers or, with token credentials, an OAuth Authorization header
        /// signed for this URL and method.
        /// </summary>
        private WebHeaderCollection GetRequestHeaders(string url, string httpMethod)
        {
            // A successful token setup leaves m_authTokens set, so null here means OAuth2 mode (or
            // rejected token credentials). The stored collection is then returned as is, possibly
            // null, in which case IUSUtil returns null without sending.
            if (m_authTokens == null)
            {
                return m_oAuth2Headers;
            }

            // A new collection per call, because an OAuth 1.0 signature covers the method and URL
            // and cannot be reused for a different request.
            WebHeaderCollection headers = new WebHeaderCollection();
            headers.Add("Authorization", IUSUtil.GetOAuthHeader(new Uri(url), httpMethod,
                m_authTokens.ConsumerKey, m_authTokens.ConsumerSecret, m_authTokens.AccessToken, m_authTokens.AccessSecret));
            return headers;
        }

        /// <summary>
        /// Reads the current user from /v1/users/me. On an HTTP error status it throws
        /// IUSWrapperException; on a transport failure with no response, such as a timeout or DNS
        /// failure, the WebException is dropped and null is returned, so callers must handle a null
        /// user.
        /// </summary>
        public User GetUserInfo()
        {
            User user = null;

            try
            {
                string userAPIURL = m_strIUSServer + USER_API + "me";

                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Getting user info");
                }

                string httpResponse = IUSUtil.ExecuteGETAPI(userAPIURL, GetRequestHeaders(userAPIURL, "GET"));

                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Got the user info Successfully");

                }

                user = m_jSeralizer.Deserialize<User>(httpResponse);
            }
            catch (WebException e)
            {
                // e.Response is null when no HTTP reply arrived; the using block disposes a reply
                // that did arrive before the error is rethrown as IUSWrapperException.
                using (var response = (HttpWebResponse)e.Response)
                {
                    if (response != null)
                    {
                        if (enable_tracing)
                        {
                            TraceMessage.Error("IUS Error : " + response.StatusDescription);
                        }

                        throw new IUSWrapperException(response.StatusCode, response.StatusDescription);
                    }
                }
            }

            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Exit GetUserInfo");
            }

            return user;
        }

        /// <summary>
        /// PUTs changes to /v1/users/me and returns the user as re-read afterwards. An empty body
        /// from the PUT means success; a non-empty body is taken as an error object and raised with
        /// StatusCode Unused. Error statuses raise IUSWrapperException with the server's
        /// responseMessage when a body is present, else the status description; failures with no
        /// response return null.
        /// </summary>
        public User UpdateUserInfo(User usr, string currentPassword)
        {
            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Entering UpdateUserInfo");
            }

            User newUser = null;

            try
            {
                string urlUpdateUser = m_strIUSServer + USER_API + "me";
                string data_to_post = string.Empty;

                // Without a current password only the non-sensitive fields are sent; e.g. display
                // names ["Main"] and no names or addresses give
                // {"user":{"displayName":["Main"],"fullName":null,"address":null}}.
                if (string.IsNullOrEmpty(currentPassword))
                {
                    NonSensitiveUserData nUsr = GetNonSensitiveDataOnly(usr);
                    data_to_post = m_jSeralizer.Serialize(nUsr);
                    data_to_post = "{\"user\":" + data_to_post + "}";
                }
                else
                {
                    // With a password the full User is sent, and the password is serialized on its
                    // own so quotes and backslashes in it are escaped as a JSON string.
                    data_to_post = m_jSeralizer.Serialize(usr);
                    data_to_post = "{\"user\":" + data_to_post + ",\"currentPassword\":" + m_jSeralizer.Serialize(currentPassword) + "}";
                }

                // Clean up email 
                data_to_post = CleanUpEmail(data_to_post);

                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Updating user info");
                }
                string httpResponse = IUSUtil.ExecuteWriteAPI(urlUpdateUser, "PUT", data_to_post, GetRequestHeaders(urlUpdateUser, "PUT"));

                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Updating of user Successful");
                }
                // The PUT is expected to return an empty body; any text is parsed as
                // updateResponse. This throw is not a WebException, so it leaves the method
                // instead of being caught below.
                if (!String.IsNullOrEmpty(httpResponse))
                {
                    updateResponse uResp = m_jSeralizer.Deserialize<updateResponse>(httpResponse);
                    TraceMessage.Error("IUS Error : " + uResp.responseMessage);
                    throw new IUSWrapperException(HttpStatusCode.Unused, uResp.responseMessage);
                }

                // Re-reads the user so the caller sees the stored state after the PUT, because
                // the PUT itself returns no body.
                newUser = GetUserInfo();
            }
            catch (WebException e)
            {
                using (var webresponse = (HttpWebResponse)e.Response)
                {
                    if (webresponse != null)
                    {
                        // The error body is read before the response is disposed; e.g. a 400 reply
                        // with {"responseCode":"X","responseMessage":"bad phone"} becomes
                        // IUSWrapperException(BadRequest, "bad phone").
                        string httpError = new System.IO.StreamReader(webresponse.GetResponseStream()).ReadToEnd();
                        if (!String.IsNullOrEmpty(httpError))
                        {
                            updateResponse uResp = m_jSeralizer.Deserialize<updateResponse>(httpError);
                            if (enable_tracing)
                            {
                                TraceMessage.Error("IUS Error : " + uResp.responseMessage);
                            }

                            throw new IUSWrapperException(webresponse.StatusCode, uResp.responseMessage);
                        }

                        if (enable_tracing)
                        {
                            TraceMessage.Error("IUS Error : " + webresponse.StatusDescription);
                        }

                        throw new IUSWrapperException(webresponse.StatusCode, webresponse.StatusDescription);
                    }
                }
            }

            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Exiting update user info");
            }

            return newUser;
        }

        /// <summary>
        /// Builds the reduced user for UpdateUserInfo. Each of the three arrays is copied into a
        /// new array of the same length when present and left null when absent; the Address and
        /// FullName elements are the caller's objects, not copies. A null usr throws
        /// NullReferenceException.
        /// </summary>
        private NonSensitiveUserData GetNonSensitiveDataOnly(User usr)
        {
            NonSensitiveUserData nsUser = new NonSensitiveUserData();

            // One counter serves all three loops; it is reset before the second and third, while
            // the first relies on this initial 0.
            int i = 0;
            if (usr.displayName != null)
            {
                nsUser.displayName = new string[usr.displayName.Length];

                foreach (string displayName in usr.displayName)
                {
                    nsUser.displayName[i] = displayName;
                    i++;
                }
            }

            if (usr.address != null)
            {
                nsUser.address = new Address[usr.address.Length];

                i = 0;
                foreach (Address addr in usr.address)
                {
                    nsUser.address[i] = addr;
                    i++;
                }
            }
            if (usr.fullName != null)
            {
                nsUser.fullName = new FullName[usr.fullName.Length];

                i = 0;
                foreach (FullName fName in usr.fullName)
                {
                    nsUser.fullName[i] = fName;
                    i++;
                }
            }

            return nsUser;
        }

        /// <summary>
        /// Lists the current user's realms, filtered by whichever of the four arguments are
        /// non-empty. Unlike the other reads it asks IUSUtil to add the offering-id header. Error
        /// handling follows GetUserInfo.
        /// </summary>
        public RealmsList GetRealmsList(string realm_type, string business_role, string product_id, string product_field_filter)
        {
            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Entering GetRealmsList");
            }

            RealmsList rlmList = null;
            try
            {
                string query = string.Empty;

                // Parameters are added in a fixed order and joined with &, each value appended as
                // given; e.g. realm_type "COMPANY", empty business_role, product_id "p1" and null
                // filter give "realm_type=COMPANY&product_id=p1".
                if (!String.IsNullOrEmpty(realm_type))
                {
                    query = "realm_type=" + realm_type;
                }

                if (!String.IsNullOrEmpty(business_role))
                {
                    if (!String.IsNullOrEmpty(query))
                    {
                        query = query + "&business_role=" + business_role;
                    }
                    else
                    {
                        query = "business_role=" + business_role;
                    }
                }

                if (!String.IsNullOrEmpty(product_id))
                {
                    if (!String.IsNullOrEmpty(query))
                    {
                        query = query + "&product_id=" + product_id;
                    }
                    else
                    {
                        query = "product_id=" + product_id;
                    }

                }

                if (!String.IsNullOrEmpty(product_field_filter))
                {
                    if (!String.IsNullOrEmpty(query))
                    {
                        query = query + "&product_field_filter=" + product_field_filter;
                    }
                    else
                    {
                        query = "product_field_filter=" + product_field_filter;
                    }
                }

                // The URL always ends with ?, so with no filters the request goes to
                // .../v1/users/me/realms? with an empty query.
                string URL = m_strIUSServer + USER_API + "me/realms?";

                if (!String.IsNullOrEmpty(query))
                {
                    URL += query;
                }

                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Getting Realms List");
                }
                string httpResponse = IUSUtil.ExecuteGETAPI(URL, GetRequestHeaders(URL, "GET"), true);

                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Got Realms list successfully");
                }

                // The reply is expected as an object holding a realm array, matching RealmsList.
                rlmList = m_jSeralizer.Deserialize<RealmsList>(httpResponse);
            }

            catch (WebException e)
            {
                using (var response = (HttpWebResponse)e.Response)
                {
                    if (response != null)
                    {
                        if (enable_tracing)
                        {
                            TraceMessage.Error("IUS Error : " + response.StatusDescription);
                        }

                        throw new IUSWrapperException(response.StatusCode, response.StatusDescription);
                    }
                }
            }

            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Exiting GetRealmsList");
            }

            return rlmList;

        }

        /// <summary>
        /// Reads one realm by id. realmInfo starts as an empty Realm, so a transport failure with
        /// no response returns that empty object rather than null, unlike the other reads;
        /// CreateRealm and UpdateRealm return this method's result directly.
        /// </summary>
        public Realm GetRealmInfo(string realmId)
        {
            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Entering GetRealmInfo");
            }

            Realm realmInfo = new Realm();
            try
            {
                // realmId is inserted unchanged; a null or empty id gives .../v1/realms/? and
                // names no specific realm.
                string URL = m_strIUSServer + REALM_API + realmId + "?";
                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Getting information on Realm");
                }

                string httpResponse = IUSUtil.ExecuteGETAPI(URL, GetRequestHeaders(URL, "GET"));

                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Realm information acquired");
                }

                realmInfo = m_jSeralizer.Deserialize<Realm>(httpResponse);
            }

            catch (WebException e)
            {
                using (var response = (HttpWebResponse)e.Response)
                {
                    if (response != null)
                    {
                        if (enable_tracing)
                        {
                            TraceMessage.Error("IUS Error : " + response.StatusDescription);
                        }
                        throw new IUSWrapperException(response.StatusCode, response.StatusDescription);
                    }
                }
            }

            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Exiting GetRealmInfo");
            }

            return realmInfo;
        }

        /// <summary>
        /// Reads the personas of a realm; e.g. realmId "123" requests
        /// .../v1/realms/123/personas/?qbn_role=true. Errors follow the same mapping as
        /// GetUserInfo, and a failure with no response returns null.
        /// </summary>
        public PersonaList GetPersonas(string realmId)
        {
            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Entering GetPersonas");
            }

            PersonaList personaList = null;

            try
            {
                // Add API to get Persona list with qbn_role=true
                string URL = m_strIUSServer + REALM_API + realmId + PERSONA_LIST_API + "?qbn_role=true";

                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Getting information on Personas");
                }
                string httpResponse = IUSUtil.ExecuteGETAPI(URL, GetRequestHeaders(URL, "GET"));
                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Persona information acquired");
                }
                personaList = m_jSeralizer.Deserialize<PersonaList>(httpResponse);
            }

            catch (WebException e)
            {
                using (var response = (HttpWebResponse)e.Response)
                {
                    if (response != null)
                    {
                        if (enable_tracing)
                        {
                            TraceMessage.Error("IUS Error : " + response.StatusDescription);
                        }

                        throw new IUSWrapperException(response.StatusCode, response.StatusDescription);
                    }
                }
            }
            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Exiting GetPersonas");
            }
            return personaList;
        }


        /// <summary>
        /// Reads the grants for a realm from .../v1/realms/{realmId}/grants; only realmId goes into
        /// the request. Error statuses raise IUSWrapperException with the status description, and a
        /// failure with no response returns null.
        /// </summary>
        public GrantList LookUpGrants(string offeringId, string realmId)
        {
            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Entering LookUpGrants");
            }


            GrantList grantsList = null;

            try
            {
                string URL = m_strIUSServer + REALM_API + realmId + GRANT_LIST_API;
                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Getting information on GRANTS");
                }

                string httpResponse = IUSUtil.ExecuteGETAPI(URL, GetRequestHeaders(URL, "GET"));
                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : GRANTS information acquired");
                }

                grantsList = m_jSeralizer.Deserialize<GrantList>(httpResponse);
            }

            catch (WebException e)
            {
                using (var response = (HttpWebResponse)e.Response)
                {
                    if (response != null)
                    {
                        TraceMessage.Error("IUS Error : " + response.StatusDescription);
                        throw new IUSWrapperException(response.StatusCode, response.StatusDescription);
                    }
                }
            }
            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Exiting LookUpGrants");
            }
            return grantsList;
        }

        /// <summary>
        /// POSTs a new realm under the current user and returns it as re-read by id, so the caller
        /// gets the server's stored record rather than the POST reply. The POST reply is read only
        /// for its realmId, which is then passed to GetRealmInfo. Error bodies are mapped as in
        /// UpdateUserInfo.
        /// </summary>
        public Realm CreateRealm(Realm realmData)
        {
            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Entering CreateRealm");
            }

            Realm newRealmData = null;

            try
            {
                string URL = m_strIUSServer + USER_API + "me/realms?";

                // The whole Realm is serialized, including null fields, so every public field
                // appears in the body.
                string data_to_post = m_jSeralizer.Serialize(realmData);

                // Clean up email 
                data_to_post = CleanUpEmail(data_to_post);

                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Executing Create Realm ");
                }

                string httpResponse = IUSUtil.ExecuteWriteAPI(URL, "POST", data_to_post, GetRequestHeaders(URL, "POST"));

                newRealmData = m_jSeralizer.Deserialize<Realm>(httpResponse);

                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Realm created successfully. Realm ID : " + newRealmData.realmId.ToString());
                }

                // Get Realm again to return back from IUS Server to caller.
                newRealmData = GetRealmInfo(newRealmData.realmId);
            }

            catch (WebException e)
            {
                using (var response = (HttpWebResponse)e.Response)
                {
                    if (response != null)
                    {
                        string httpError = new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd();
                        if (!String.IsNullOrEmpty(httpError))
                        {
                            updateResponse uResp = m_jSeralizer.Deserialize<updateResponse>(httpError);
                            if (enable_tracing)
                            {
                                TraceMessage.Error("IUS Error : " + uResp.responseMessage);
                            }

                            throw new IUSWrapperException(response.StatusCode, uResp.responseMessage);
                        }

                        if (enable_tracing)
                        {
                            TraceMessage.Error("IUS Error : " + response.StatusDescription);
                        }

                        throw new IUSWrapperException(response.StatusCode, response.StatusDescription);
                    }
                }
            }

            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Entering CreateRealm");
            }

            return newRealmData;
        }

        /// <summary>
        /// PUTs a realm by id and returns it re-read through GetRealmInfo. As in UpdateUserInfo, an
        /// empty PUT reply means success and any reply text is raised as an error with status
        /// Unused.
        /// </summary>
        public Realm UpdateRealm(Realm realmData)
        {
            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Entering UpdateRealm");
            }

            Realm updatedRealmData = null;

            // No request is made without a usable id: null, "" and "0" all return null, while "42"
            // targets .../v1/realms/42.
            if (String.IsNullOrEmpty(realmData.realmId) ||
                realmData.realmId == "0")
            {
                return updatedRealmData;
            }

            try
            {
                string URL = m_strIUSServer + REALM_API + realmData.realmId;
                string data_to_post = m_jSeralizer.Serialize(realmData);

                // Clean up email 
                data_to_post = CleanUpEmail(data_to_post);

                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Executing UpdateRealm");
                }

                string httpResponse = IUSUtil.ExecuteWriteAPI(URL, "PUT", data_to_post, GetRequestHeaders(URL, "PUT"));

                if (!String.IsNullOrEmpty(httpResponse))
                {
                    updateResponse uResp = m_jSeralizer.Deserialize<updateResponse>(httpResponse);
                    if (enable_tracing)
                    {
                        TraceMessage.Error("IUS Error : " + uResp.responseMessage);
                    }

                    throw new IUSWrapperException(HttpStatusCode.Unused, uResp.responseMessage);
                }

                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Update Realm succeeded to realm id " + realmData.realmId);
                }

                updatedRealmData = GetRealmInfo(realmData.realmId);
            }

            catch (WebException e)
            {
                using (var response = (HttpWebResponse)e.Response)
                {
                    if (response != null)
                    {
                        string httpError = new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd();
                        if (!String.IsNullOrEmpty(httpError))
                        {
                            updateResponse uResp = m_jSeralizer.Deserialize<updateResponse>(httpError);
                            if (enable_tracing)
                            {
                                TraceMessage.Error("IUS Error : " + uResp.responseMessage);
                            }

                            throw new IUSWrapperException(response.StatusCode, uResp.responseMessage);
                        }

                        if (enable_tracing)
                        {
                            TraceMessage.Error("IUS Error : " + response.StatusDescription);
                        }

                        throw new IUSWrapperException(response.StatusCode, response.StatusDescription);
                    }
                }
            }

            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Leaving UpdateRealm");
            }

            return updatedRealmData;
        }

        /// <summary>
        /// Replaces every exact occurrence of an all-empty email object with the JSON literal null.
        /// The match is plain text, so it applies only to that key order, those values and no
        /// spaces; e.g. ...,"email":{"address":null,"primary":false,"status":null}} becomes
        /// ...,"email":null}. Called for user and realm payloads, not for grants.
        /// </summary>
        private string CleanUpEmail(string data)
        {
            data = data.Replace("{\"address\":null,\"primary\":false,\"status\":null}", "null");
            return data;
        }

        /// <summary>
        /// POSTs a grant and returns the grant parsed from the POST reply, with no re-read. Error
        /// bodies are mapped as in CreateRealm, and a failure with no response returns null.
        /// </summary>
        public Grant CreateGrant(Grant grant)
        {
            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Entering CreateGrant");
            }

            Grant newGrant = null;

            try
            {
                // GRANTS_API already ends in a slash, so the POST goes to .../v1/grants/ with
                // nothing after it.
                string URL = m_strIUSServer + GRANTS_API;

                string data_to_post = m_jSeralizer.Serialize(grant);

                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Executing Create Grant ");
                }

                string httpResponse = IUSUtil.ExecuteWriteAPI(URL, "POST", data_to_post, GetRequestHeaders(URL, "POST"));

                newGrant = m_jSeralizer.Deserialize<Grant>(httpResponse);

                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Grant created successfully. Grant ID : " + newGrant.grantId);
                }
            }

            catch (WebException e)
            {
                using (var response = (HttpWebResponse)e.Response)
                {
                    if (response != null)
                    {
                        string httpError = new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd();

                        if (!String.IsNullOrEmpty(httpError))
                        {
                            updateResponse uResp = m_jSeralizer.Deserialize<updateResponse>(httpError);
                            if (enable_tracing)
                            {
                                TraceMessage.Error("IUS Error : " + uResp.responseMessage);
                            }

                            throw new IUSWrapperException(response.StatusCode, uResp.responseMessage);
                        }

                        if (enable_tracing)
                        {
                            TraceMessage.Error("IUS Error : " + response.StatusDescription);
                        }

                        throw new IUSWrapperException(response.StatusCode, response.StatusDescription);
                    }
                }
            }

            return newGrant;
        }

        /// <summary>
        /// PUTs a grant to /v1/grants/{grantId}. As with the other PUTs, a non-empty reply is
        /// raised as an error with status Unused, and a null, empty or "0" grantId returns null
        /// without a request.
        /// </summary>
        public Grant UpdateGrant(Grant grant)
        {
            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Entering UpdateGrant");
            }

            Grant updatedGrant = null;
            if (String.IsNullOrEmpty(grant.grantId) ||
                grant.grantId == "0")
            {
                // No grant id ?
                return updatedGrant;
            }

            try
            {
                string URL = m_strIUSServer + GRANTS_API + grant.grantId;
                string data_to_post = m_jSeralizer.Serialize(grant);

                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Executing UpdateGrant");
                }

                string httpResponse = IUSUtil.ExecuteWriteAPI(URL, "PUT", data_to_post, GetRequestHeaders(URL, "PUT"));

                if (!String.IsNullOrEmpty(httpResponse))
                {
                    updateResponse uResp = m_jSeralizer.Deserialize<updateResponse>(httpResponse);
                    if (enable_tracing)
                    {
                        TraceMessage.Error("IUS Error : " + uResp.responseMessage);
                    }

                    throw new IUSWrapperException(HttpStatusCode.Unused, uResp.responseMessage);
                }

                if (enable_tracing)
                {
                    TraceMessage.Info("IUS : Update Grant succeeded to grant id " + grant.grantId);
                }

                updatedGrant = m_jSeralizer.Deserialize<Grant>(httpResponse);
            }

            catch (WebException e)
            {
                using (var response = (HttpWebResponse)e.Response)
                {
                    if (response != null)
                    {
                        string httpError = new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd();
                        if (!String.IsNullOrEmpty(httpError))
                        {
                            updateResponse uResp = m_jSeralizer.Deserialize<updateResponse>(httpError);
                            if (enable_tracing)
                            {
                                TraceMessage.Error("IUS Error : " + uResp.responseMessage);
                            }

                            throw new IUSWrapperException(response.StatusCode, uResp.responseMessage);
                        }

                        if (enable_tracing)
                        {
                            TraceMessage.Error("IUS Error : " + response.StatusDescription);
                        }

                        throw new IUSWrapperException(response.StatusCode, response.StatusDescription);
                    }
                }
            }

            if (enable_tracing)
            {
                TraceMessage.Info("IUS : Leaving UpdateRealm");
            }

            return updatedGrant;
        }
    }

    // Realm 
    public class RealmAttributeList
    {
        /// <summary>
        /// Name/value pair; Product keeps its settings as an array of these rather than as named
        /// fields.
        /// </summary>
        public string name;
        public string value;
    }

    /// <summary>
    /// Product entry inside a Realm, identified by productId and carrying free-form attributes.
    /// </summary>
    public class Product
    {
        public string productId;
        public RealmAttributeList[] attribute;
    }

    /// <summary>
    /// Full realm record: read by GetRealmInfo and serialized whole for CreateRealm and
    /// UpdateRealm, so every public field here, null or not, goes into the request body.
    /// </summary>
    public class Realm
    {
        public string realmId;

        public string realmType;

        public string realmName;

        public string[] displayName;

        public Phone[] phone;

        public Address[] address;

        public Email email;

        public Product[] product;

        /// <summary>
        /// Typed with the nested class below; JavaScriptSerializer maps each JSON array element
        /// onto it by field name.
        /// </summary>
        public _taxIdentifier[] taxIdentifier;

        public class _taxIdentifier
        {
            public string taxIdentifierId;

            public string taxRegion;

            public string taxIdentifierType;

            public string taxIdentifierValue;
        }
    }

    /// <summary>
    /// Reply of GetRealmsList: a wrapper object whose realm array holds realm summaries.
    /// </summary>
    public class RealmsList
    {
        public RealmInfo[] realm;
    }

    /// <summary>
    /// Summary form of a realm with only id and display names; GetRealmInfo returns the full Realm.
    /// </summary>
    public class RealmInfo
    {
        public string[] displayName;

        public string realmId;
    }

    // Grant 
    public class GrantInfo
    {
        /// <summary>
        /// Grant summary as listed by LookUpGrants; unlike Grant it has no entitlement info.
        /// </summary>
        public string grantId;

        public string realmId;

        public string grantType;

        public string assetId;

        public string offeringId;

        public string status;

        public string licenseNumber;
    }

    /// <summary>
    /// Reply of LookUpGrants, wrapping the grant array.
    /// </summary>
    public class GrantList
    {
        public GrantInfo[] grant;
    }


    /// <summary>
    /// Full grant record sent by CreateGrant and UpdateGrant and parsed from their replies; grantId
    /// selects the target of UpdateGrant.
    /// </summary>
    public class Grant
    {
        public string grantId;

        public string offeringId;

        public string realmId;

        public string status;

        public string authId;

        public string grantType;

        public string versionNumber;

        public string releaseNumber;

        public string flavor;

        public string licenseNumber;

        /// <summary>
        /// Entitlements are name/value pairs held in the nested class below.
        /// </summary>
        public namevaluepair[] entitlementInfo;

        public class namevaluepair
        {
            public string name;
            public string value;
        }
    }

    // Persona API
    public class Persona
    {
        /// <summary>
        /// Persona as returned by GetPersonas; qbnRole is held as a string, while the request
        /// filters with qbn_role=true.
        /// </summary>
        public string realmId;

        public string userId;

        public string personaId;

        public string personaName;

        public string personaType;

        public string qbnRole;

        public Role[] role;

        public FullName[] fullName;

        public Email email;
    }

    /// <summary>
    /// Reply of GetPersonas, wrapping the persona array.
    /// </summary>
    public class PersonaList
    {
        public Persona[] persona;
    }

    /// <summary>
    /// Role entry in a Persona, with a type and a name.
    /// </summary>
    public class Role
    {
        public string roleType;

        public string name;
    }
}
