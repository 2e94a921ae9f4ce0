/*
 * Signs in to Twitter through the OAuth PIN flow and wraps six REST calls (rate-limit status,
 * post, delete, own timeline, mentions and a fixed hashtag search). Each call returns null on
 * success or a user-facing error message otherwise. Every request is signed with the shared static
 * Consumer and the AccessToken property, so AuthenticateViaOAuth must have filled that property,
 * or a caller must have assigned it, before any API method runs. Reading methods hand the raw
 * response text back through a ref parameter. All six handle failure in the same order: translate
 * the HTTP status, fall back to the exception text, then check for a markup page in place of JSON.
 */
using System;
using System.Web;
using System.Net;
using System.Windows.Forms;
using OAuthAccess;

namespace InsidersStream.Core.Twitters
{
    public class TwitterManager
    {
        /// <summary>
        /// Static, so every instance and every request share this one consumer pair; a request is
        /// signed with both it and the per-user AccessToken.
        /// </summary>
        private static readonly Consumer Consumer = new Consumer("YOUR_CONSUMER_KEY", "YOUR_CONSUMER_SECRET");

        private const string CLIENT_NAME = "TweeterEraser";
        private const string CLIENT_VERSION = "0.1";
        /// <summary>
        /// Sent as count for timeline and mentions and as rpp for search, so each page number asks
        /// for a block of this size.
        /// </summary>
        private const int RETURN_PER_PAGE = 100;
        /// <summary>
        /// Fixed q value for every GetSearchResults call, written in percent-encoded form.
        /// </summary>
        private const string TOPICS = "%23dnhub";

        /// <summary>
        /// Replaced only by a completed PIN exchange in AuthenticateViaOAuth; a cancelled or failed
        /// sign-in leaves any earlier token here as it was.
        /// </summary>
        public AccessToken AccessToken { get; set; }

        /// <summary>
        /// Access the specified form.
        /// </summary>
        /// <param name='owner'>
        /// A form to indicate access token
        /// </param>
        public bool AuthenticateViaOAuth(Form owner)
        {
            // A token whose key and secret are both non-blank counts as signed in; the user is
            // asked whether to sign in again, and answering No returns true with the current token
            // kept.
            if (AccessToken != null && !String.IsNullOrEmpty(AccessToken.Token.Trim()) && !String.IsNullOrEmpty(AccessToken.TokenSecret.Trim()))
            {
                if (MessageBox.Show("すでにログイン済みですが、再度、ログインし直しますか？\n（別アカウントでログインしたい場合も［はい］を選んでください。）", "ログインの確認", 
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                {
                    return true;
                }
            }

            // いったん、念のため上書き
            try
            {
                // The request token fetched here by GET must be set on AuthForm before the dialog
                // opens, and the same token is sent back with the PIN in the access-token
                // exchange.
                RequestToken requestToken = OAuthAuthorizationService.GetRequestToken(Consumer, "https://twitter.com/oauth/request_token", "http://twitter.com/", HttpMethodType.GET).Token as RequestToken;
                AuthForm af = new AuthForm();
                af.RequestToken = requestToken;
                // ShowDialog blocks until the form closes, so OAuth_PIN is read only after the
                // user has finished with it.
                af.ShowDialog(owner);

                // With no PIN from the form the method returns false without touching AccessToken.
                if (af.OAuth_PIN != null)
                {
                    // Exchanges request token plus PIN for the access token by POST; this is the
                    // only place AccessToken is assigned inside the class.
                    AccessToken = (AccessToken)OAuthAuthorizationService.GetAccessToken(Consumer, "https://twitter.com/oauth/access_token", "http://twitter.com/", requestToken, af.OAuth_PIN, HttpMethodType.POST).Token;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception from either token request or the dialog ends here: the message
                // goes to the console, a response attached to a WebException is closed to free its
                // connection, and sign-in reports false.
                System.Console.WriteLine(ex.Message);
                (ex as WebException)?.Response?.Close();
                return false;
            }

            // The exchange can finish without throwing and still yield a blank key or secret; that
            // token stays in AccessToken but sign-in is reported as failed.
            if (String.IsNullOrEmpty(AccessToken.Token.Trim()) || String.IsNullOrEmpty(AccessToken.TokenSecret.Trim()))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rates the limit.
        /// </summary>
        public string RateLimit(ref string doc)
        {
            // On success doc holds the response JSON and null is returned; if the request throws,
            // doc is not assigned and an error message is returned instead.
            string message;

            try
            {
                doc = OAuthRequest.Create(Consumer, AccessToken)
                    .SetHttpMethod(HttpMethodType.GET)
                    .SetUrl("https://api.twitter.com/1/account/rate_limit_status.json")
                    .CommitRequest()
                    .GetResponse().ResponseText;
            }
            catch (WebException wex)
            {
                // A WebException with a response has an HTTP status, which
                // GetHttpStatusErrorMessage turns into text while closing that response; without
                // one, for example when the connection fails, only the exception text is
                // available.
                if (wex.Response != null)
                {
                    message = GetHttpStatusErrorMessage(wex, ((HttpWebResponse)wex.Response).StatusCode);
                }
                else
                {
                    message = wex.Message;
                }
                return message;
            }
            catch (Exception ex)
            {
                // Appending an empty string keeps the return value non-null even if Message were
                // null, since callers read a null return as success.
                message = ex.Message + "";
                return message;
            }

            // A body starting with '<' is markup rather than JSON. For example, a page beginning
            // "<!DOCTYPE" yields the not-exist message, while a body beginning "{" falls through
            // to null.
            if (doc.StartsWith("<"))
            {
                return GetNotExistErrorMessage();
            }

            return null; // 正常にできたことを意味する null
        }

        /// <summary>
        /// Updates the status.
        /// </summary>
        public string UpdateStatus(string text)
        {
            // Sends text as the status parameter; the response body is kept only for the markup
            // check and is not passed back to the caller.
            string message;

            string doc;
            try
            {
                doc = OAuthRequest.Create(Consumer, AccessToken)
                    .SetHttpMethod(HttpMethodType.POST)
                    .SetUrl("https://api.twitter.com/1/statuses/update.json")
                    .AddParameter(
                    new Parameter[] {
						new Parameter(){ Key="status", Value = text }
						})
                    .CommitRequest()
                    .GetResponse().ResponseText;
            }
            catch (WebException wex)
            {
                if (wex.Response != null)
                {
                    message = GetHttpStatusErrorMessage(wex, ((HttpWebResponse)wex.Response).StatusCode);
                }
                else
                {
                    message = wex.Message;
                }
                return message;
            }
            catch (Exception ex)
            {
                message = ex.Message + "";
                return message;
            }

            if (doc.StartsWith("<"))
            {
                return GetNotExistErrorMessage();
            }

            return null; // 正常にできたことを意味する null
        }


        /// <summary>
        /// Deletes the status.
        /// </summary>
        /// <param name="id">Identifier.</param>
        public string DeleteStatus(long id)
        {
            // The id goes into the URL path, so id 42 gives .../statuses/destroy/42.json, sent as
            // a POST with no body parameters.
            string message;

            string doc;
            try
            {
                doc = OAuthRequest.Create(Consumer, AccessToken)
                    .SetHttpMethod(HttpMethodType.POST)
                    .SetUrl("https://api.twitter.com/1/statuses/destroy/" + id.ToString() + ".json")
                    .CommitRequest()
                    .GetResponse().ResponseText;
            }
            catch (WebException wex)
            {
                if (wex.Response != null)
                {
                    message = GetHttpStatusErrorMessage(wex, ((HttpWebResponse)wex.Response).StatusCode);
                }
                else
                {
                    message = wex.Message;
                }
                return message;
            }
            catch (Exception ex)
            {
                message = ex.Message + "";
                return message;
            }

            if (doc.StartsWith("<"))
            {
                return GetNotExistErrorMessage();
            }

            return null; // 正常にできたことを意味する null
        }

        /// <summary>
        /// Gets the statuses.
        /// </summary>
        /// <param name='page'>
        /// Page.
        /// </param>
        public string GetStatuses(int page, ref string doc)
        {
            // Pages below 1 are raised to 1, so 0 and -5 both fetch the first page.
            if (page < 1)
            {
                page = 1;
            }

            string message;

            try
            {
                // With count fixed at RETURN_PER_PAGE, page 2 asks for the second block of 100
                // items.
                doc = OAuthRequest.Create(Consumer, AccessToken)
                    .SetHttpMethod(HttpMethodType.GET)
                    .SetUrl("https://api.twitter.com/1/statuses/user_timeline.json")
                    .AddParameter(
                    new Parameter[] {
						new Parameter(){ Key="count", Value = RETURN_PER_PAGE.ToString()},
						new Parameter(){ Key="page", Value = page.ToString()}
						})
                        .CommitRequest()
                            .GetResponse().ResponseText;
            }
            catch (WebException wex)
            {
                if (wex.Response != null)
                {
                    message = GetHttpStatusErrorMessage(wex, ((HttpWebResponse)wex.Response).StatusCode);
                }
                else
                {
                    message = wex.Message;
                }
                return message;
            }
            catch (Exception ex)
            {
                message = ex.Message + "";
                return message;
            }

            if (doc.StartsWith("<"))
            {
                return GetNotExistErrorMessage();
            }

            return null; // 正常にできたことを意味する null
        }

        /// <summary>
        /// Gets the replies.
        /// </summary>
        /// <param name='page'>
        /// Page.
        /// </param>
        public string GetReplies(int page, ref string doc)
        {
            // Same clamping and paging as GetStatuses, aimed at the mentions endpoint.
            if (page < 1)
            {
                page = 1;
            }

            string message;

            try
            {
                doc = OAuthRequest.Create(Consumer, AccessToken)
                    .SetHttpMethod(HttpMethodType.GET)
                    .SetUrl("https://api.twitter.com/1/statuses/mentions.json")
                    .AddParameter(
                    new Parameter[] {
						new Parameter(){ Key="count", Value = RETURN_PER_PAGE.ToString()},
						new Parameter(){ Key="page", Value = page.ToString()}
						})
                        .CommitRequest()
                            .GetResponse().ResponseText;
            }
            catch (WebException wex)
            {
                if (wex.Response != null)
                {
                    message = GetHttpStatusErrorMessage(wex, ((HttpWebResponse)wex.Response).StatusCode);
                }
                else
                {
                    message = wex.Message;
                }
                return message;
            }
            catch (Exception ex)
            {
                message = ex.Message + "";
                return message;
            }

            if (doc.StartsWith("<"))
            {
                return GetNotExistErrorMessage();
            }

            return null; // 正常にできたことを意味する null
        }

        /// <summary>
        /// Gets the search results.
        /// </summary>
        /// <returns>The search results.</returns>
        /// <param name="page">Page.</param>
        public string GetSearchResults(int page, ref string doc)
        {
            if (page < 1)
            {
                page = 1;
            }

            string message;

            try
            {
                // Search uses rpp rather than count for page size and always sends TOPICS as q.
                doc = OAuthRequest.Create(Consumer, AccessToken)
                    .SetHttpMethod(HttpMethodType.GET)
                    .SetUrl("https://search.twitter.com/search.json")
                    .AddParameter(
                    new Parameter[] {
						new Parameter(){ Key="q", Value = TOPICS},
						new Parameter(){ Key="rpp", Value = RETURN_PER_PAGE.ToString()},
						new Parameter(){ Key="page", Value = page.ToString()}
						})
                        .CommitRequest()
                            .GetResponse().ResponseText;
            }
            catch (WebException wex)
            {
                if (wex.Response != null)
                {
                    message = GetHttpStatusErrorMessage(wex, ((HttpWebResponse)wex.Response).StatusCode);
                }
                else
                {
                    message = wex.Message;
                }
                return message;
            }
            catch (Exception ex)
            {
                message = ex.Message + "";
                return message;
            }

            if (doc.StartsWith("<"))
            {
                return GetNotExistErrorMessage();
            }

            return null; // 正常にできたことを意味する null
        }

        /// <summary>
        /// Gets the http status error message.
        /// </summary>
        private string GetHttpStatusErrorMessage(WebException ex, HttpStatusCode code)
        {
            // Requires a non-null ex.Response. The response is closed before the lookup, so
            // callers read the status code from it first and pass it in.
            string message;

            // The error response holds its connection until it is closed.
            ex.Response.Close();

            // Only 304, 400, 401, 403, 404, 500, 502 and 503 get Japanese explanations; any other
            // status, such as 429, falls back to the exception's own message.
            switch (code)
            {
                case HttpStatusCode.NotModified: // 304
                    message = "新しい情報はありませんでした（304 Not Modified）。";
                    break;
                case HttpStatusCode.BadRequest: // 400
                    message = "リクエストが不当なため却下されました（400 Bad Request）。「API の実行回数制限（1分間70回まで）に引っ掛かった 」「存在しない API を実行しようとした」「存在しないユーザを指定して API を呼び出した」などの理由が考えられます。";
                    break;
                case HttpStatusCode.Unauthorized: // 401
                    message = "認証に失敗しました（401 Not Authorized）。ユーザーIDもしくはパスワードが間違えているようです。";
                    break;
                case HttpStatusCode.Forbidden: // 403
                    message = "権限がありません（403 Forbidden）。「フォーロー同士ではない 、非公開設定のユーザの情報を取得しようとした」などの理由が考えられます。";
                    break;
                case HttpStatusCode.NotFound: // 404
                    message = "見つかりません（404 Not Found）。「存在しない API を実行しようとした」「存在しないユーザを指定して API を呼び出した」などの理由が考えられます。";
                    break;
                case HttpStatusCode.InternalServerError: // 500
                    message = "サーバ内部でエラーが発生しています（500 Internal Server Error）。Twitter 側で何らかの問題が発生しているようです。";
                    break;
                case HttpStatusCode.BadGateway: // 502
                    message = "サーバが無効な応答をしています（502 Bad Gateway）。Twitter のサーバが止まっている、あるいはメンテナンス中のようです。時間をおいてアクセスしてください。";
                    break;
                case HttpStatusCode.ServiceUnavailable:
                    message = "サーバが利用不能です（503 Service Unavailable）。Twitter のサーバの負荷が高くなっており、処理が停滞しているようです。";
                    break;
                default:
                    message = ex.Message;
                    break;
            }

            return message;
        }

        /// <summary>
        /// Gets the not exist error message.
        /// </summary>
        private string GetNotExistErrorMessage()
        {
            // Used when a request returned a body starting with '<'; the text says a nonexistent
            // API was probably called and a login page came back.
            return "恐らく存在しないAPIが指定されました。Twitter の login ページが返ってきているようです。";
        }

    }
}
