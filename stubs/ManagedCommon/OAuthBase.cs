// Replacement of the common library's OAuthBase (namespace ManagedCommon), with only the member
// that src/IUSWrapperUnit.cs calls: an OAuth 1.0a Authorization header (RFC 5849), signed with
// HMAC-SHA1.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ManagedCommon.Utils
{
    public class OAuthBase
    {
        private const string UNRESERVED = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";

        /// <summary>
        /// apiType is the HTTP method. Each call takes a fresh nonce and timestamp.
        /// </summary>
        public static string GetOAuthHeader(Uri uri, string apiType,
              string consumerKey, string consumerSecret,
              string oauthToken, string oauthSecret)
        {
            SortedDictionary<string, string> oauthParams = new SortedDictionary<string, string>(StringComparer.Ordinal);
            oauthParams["oauth_consumer_key"] = consumerKey;
            oauthParams["oauth_nonce"] = Guid.NewGuid().ToString("N");
            oauthParams["oauth_signature_method"] = "HMAC-SHA1";
            oauthParams["oauth_timestamp"] = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
            oauthParams["oauth_token"] = oauthToken;
            oauthParams["oauth_version"] = "1.0";

            // RFC 5849 3.4.1.3: the query's parameters and the oauth_ parameters, each name and
            // value encoded, sorted by name and then by value.
            List<string> pairs = new List<string>();
            foreach (KeyValuePair<string, string> p in oauthParams)
            {
                pairs.Add(Encode(p.Key) + "=" + Encode(p.Value));
            }
            foreach (string part in uri.Query.TrimStart('?').Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] nameValue = part.Split(new char[] { '=' }, 2);
                string value = nameValue.Length > 1 ? nameValue[1] : string.Empty;
                pairs.Add(Encode(Decode(nameValue[0])) + "=" + Encode(Decode(value)));
            }
            pairs.Sort(StringComparer.Ordinal);

            string baseUri = uri.Scheme.ToLowerInvariant() + "://" + uri.Host.ToLowerInvariant() +
                (uri.IsDefaultPort ? string.Empty : ":" + uri.Port) + uri.AbsolutePath;
            string baseString = apiType.ToUpperInvariant() + "&" + Encode(baseUri) + "&" + Encode(string.Join("&", pairs));

            string key = Encode(consumerSecret) + "&" + Encode(oauthSecret);
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(key)))
            {
                oauthParams["oauth_signature"] = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
            }

            List<string> headerParts = new List<string>();
            foreach (KeyValuePair<string, string> p in oauthParams)
            {
                headerParts.Add(Encode(p.Key) + "=\"" + Encode(p.Value) + "\"");
            }
            return "OAuth " + string.Join(", ", headerParts);
        }

        /// <summary>
        /// RFC 5849 3.6: every byte of the UTF-8 form but the unreserved characters becomes %XX.
        /// </summary>
        private static string Encode(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value ?? string.Empty))
            {
                if (UNRESERVED.IndexOf((char)b) >= 0)
                {
                    sb.Append((char)b);
                }
                else
                {
                    sb.Append('%').Append(b.ToString("X2"));
                }
            }
            return sb.ToString();
        }

        private static string Decode(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }
    }
}
