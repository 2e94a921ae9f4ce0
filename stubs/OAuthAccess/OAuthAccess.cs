// Stands in for the OAuthAccess library, which no package registry serves: a small OAuth 1.0a
// client (RFC 5849, HMAC-SHA1) with only the members that TwitterManager and AuthForm call.
// Where the environment variable TWITTER_SERVICE_URL is set, every request goes to that base
// instead of the URL's scheme, host and port, keeping path and query.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace OAuthAccess
{
    public enum HttpMethodType { GET, POST }

    public class Consumer
    {
        public Consumer(string key, string secret)
        {
            Key = key;
            Secret = secret;
        }

        public string Key { get; private set; }
        public string Secret { get; private set; }
    }

    /// <summary>
    /// What request and access tokens share.
    /// </summary>
    public abstract class TokenBase
    {
        public string Token { get; set; }
        public string TokenSecret { get; set; }
    }

    public class RequestToken : TokenBase { }

    public class AccessToken : TokenBase { }

    public class TokenResponse
    {
        public TokenBase Token { get; set; }
    }

    public class Parameter
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class OAuthResponse
    {
        public string ResponseText { get; set; }
    }

    public static class OAuthAuthorizationService
    {
        public static TokenResponse GetRequestToken(Consumer consumer, string url, string realm, HttpMethodType method)
        {
            OAuthRequest request = new OAuthRequest(consumer, null, realm);
            request.OAuthParameters["oauth_callback"] = "oob";
            return ReadToken(new RequestToken(), request.SetHttpMethod(method).SetUrl(url));
        }

        public static TokenResponse GetAccessToken(Consumer consumer, string url, string realm, RequestToken requestToken, string verifier, HttpMethodType method)
        {
            OAuthRequest request = new OAuthRequest(consumer, requestToken, realm);
            request.OAuthParameters["oauth_verifier"] = verifier;
            return ReadToken(new AccessToken(), request.SetHttpMethod(method).SetUrl(url));
        }

        private static TokenResponse ReadToken(TokenBase token, OAuthRequest request)
        {
            var reply = HttpUtility.ParseQueryString(request.CommitRequest().GetResponse().ResponseText);
            token.Token = reply["oauth_token"];
            token.TokenSecret = reply["oauth_token_secret"];
            return new TokenResponse { Token = token };
        }
    }

    public class OAuthRequest
    {
        internal readonly Dictionary<string, string> OAuthParameters = new Dictionary<string, string>();
        private readonly List<Parameter> parameters = new List<Parameter>();
        private readonly Consumer consumer;
        private readonly TokenBase token;
        private readonly string realm;
        private HttpMethodType method;
        private string url;
        private OAuthResponse response;

        internal OAuthRequest(Consumer consumer, TokenBase token, string realm)
        {
            this.consumer = consumer;
            this.token = token;
            this.realm = realm;
        }

        /// <param name="accessToken">Null before sign-in: the request then carries no oauth_token.</param>
        public static OAuthRequest Create(Consumer consumer, AccessToken accessToken)
        {
            return new OAuthRequest(consumer, accessToken, null);
        }

        public OAuthRequest SetHttpMethod(HttpMethodType method)
        {
            this.method = method;
            return this;
        }

        public OAuthRequest SetUrl(string url)
        {
            this.url = url;
            return this;
        }

        public OAuthRequest AddParameter(Parameter[] parameters)
        {
            this.parameters.AddRange(parameters);
            return this;
        }

        /// <summary>
        /// Signs and sends the request. An HTTP error status is thrown as the WebException of
        /// HttpWebRequest.
        /// </summary>
        public OAuthRequest CommitRequest()
        {
            Uri uri = new Uri(url);
            string service = Environment.GetEnvironmentVariable("TWITTER_SERVICE_URL");
            if (!String.IsNullOrEmpty(service))
            {
                uri = new Uri(new Uri(service), uri.PathAndQuery);
            }

            var oauth = new Dictionary<string, string>(OAuthParameters);
            oauth["oauth_consumer_key"] = consumer.Key;
            oauth["oauth_nonce"] = Guid.NewGuid().ToString("N");
            oauth["oauth_signature_method"] = "HMAC-SHA1";
            oauth["oauth_timestamp"] = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
            oauth["oauth_version"] = "1.0";
            if (token != null)
            {
                oauth["oauth_token"] = token.Token;
            }

            // GET values are given already percent-encoded and go into the query string as they
            // are; POST values are plain text and are encoded into the body.
            bool get = method == HttpMethodType.GET;
            string data = String.Join("&", parameters.Select(p => get ? p.Key + "=" + p.Value : Encode(p.Key) + "=" + Encode(p.Value)));
            string normalized = String.Join("&", oauth.Select(p => new[] { Encode(p.Key), Encode(p.Value) })
                .Concat(parameters.Select(p => new[] { Encode(p.Key), Encode(get ? Uri.UnescapeDataString(p.Value) : p.Value) }))
                .OrderBy(p => p[0], StringComparer.Ordinal).ThenBy(p => p[1], StringComparer.Ordinal)
                .Select(p => p[0] + "=" + p[1]));
            string signatureBase = method + "&" + Encode(uri.GetLeftPart(UriPartial.Path)) + "&" + Encode(normalized);
            string key = Encode(consumer.Secret) + "&" + Encode(token == null ? "" : token.TokenSecret);
            oauth["oauth_signature"] = Convert.ToBase64String(new HMACSHA1(Encoding.ASCII.GetBytes(key)).ComputeHash(Encoding.ASCII.GetBytes(signatureBase)));

            var request = (HttpWebRequest)WebRequest.Create(get && data != "" ? uri.AbsoluteUri + "?" + data : uri.AbsoluteUri);
            request.Method = method.ToString();
            request.Headers[HttpRequestHeader.Authorization] = "OAuth " + (realm == null ? "" : "realm=\"" + realm + "\", ")
                + String.Join(", ", oauth.Select(p => Encode(p.Key) + "=\"" + Encode(p.Value) + "\""));
            if (!get)
            {
                byte[] body = Encoding.UTF8.GetBytes(data);
                request.ContentType = "application/x-www-form-urlencoded";
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }

            using (WebResponse reply = request.GetResponse())
            using (var reader = new StreamReader(reply.GetResponseStream()))
            {
                response = new OAuthResponse { ResponseText = reader.ReadToEnd() };
            }
            return this;
        }

        public OAuthResponse GetResponse()
        {
            return response;
        }

        /// <summary>
        /// Percent-encodes all but the unreserved characters of RFC 3986, as RFC 5849 asks.
        /// </summary>
        private static string Encode(string value)
        {
            var encoded = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                char c = (char)b;
                encoded.Append(b < 128 && (Char.IsLetterOrDigit(c) || "-._~".IndexOf(c) >= 0) ? c.ToString() : "%" + b.ToString("X2"));
            }
            return encoded.ToString();
        }
    }
}
