// Stands in for the Twitter REST API v1 and its OAuth endpoints, which can't be reached here: an
// HttpListener that answers only what TwitterManager calls, with all state in memory. It checks
// the tokens that it issued but not the signatures.
// Usage: TwitterService.exe [PREFIX, default http://127.0.0.1:8090/] [HOURLY_LIMIT, default 150]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace TwitterService
{
    public class Service
    {
        private class Account
        {
            public long Id;
            public string Name;
        }

        private class Status
        {
            public long Id;
            public Account User;
            public Account ReplyTo;
            public string Text;
            public string Source;
            public DateTime Created;
        }

        /// <summary>
        /// A request token (with its PIN and, once authorized, its account) or an access token.
        /// </summary>
        private class Grant
        {
            public string Pin;
            public Account User;
            public int Calls;
            public DateTime Reset;
        }

        private const string DEFAULT_ACCOUNT = "dnhub_user";
        private const string DATE_FORMAT = "ddd MMM dd HH:mm:ss +0000 yyyy";

        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;
        private readonly int hourlyLimit;
        private readonly Random random = new Random();
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Grant> requestTokens = new Dictionary<string, Grant>();
        private readonly Dictionary<string, Grant> accessTokens = new Dictionary<string, Grant>();
        private readonly List<Status> statuses = new List<Status>();
        private long lastId = 125209153897558016;

        public Service(string prefix, int hourlyLimit)
        {
            this.prefix = prefix;
            this.hourlyLimit = hourlyLimit;
            listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            new Service(args.Length > 0 ? args[0] : "http://127.0.0.1:8090/", args.Length > 1 ? int.Parse(args[1]) : 150).Start();
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on the prefix and answers one request after another on a background thread.
        /// </summary>
        public void Start()
        {
            listener.Start();
            Console.WriteLine("listening on " + prefix);
            new Thread(() =>
            {
                while (true)
                {
                    Answer(listener.GetContext());
                }
            }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerContext context)
        {
            string body;
            try
            {
                body = Route(context.Request);
            }
            catch (HttpException e)
            {
                context.Response.StatusCode = e.GetHttpCode();
                body = JsonConvert.SerializeObject(new { error = e.Message });
            }
            Console.WriteLine("{0} {1} {2}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Response.StatusCode);
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = body.StartsWith("<") ? "text/html; charset=utf-8" : "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string Route(HttpListenerRequest request)
        {
            var query = request.QueryString;
            var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
            var oauth = Regex.Matches(request.Headers["Authorization"] ?? "", "(\\w+)=\"([^\"]*)\"").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => Uri.UnescapeDataString(m.Groups[2].Value));
            string token, verifier;
            oauth.TryGetValue("oauth_token", out token);
            oauth.TryGetValue("oauth_verifier", out verifier);
            Match destroy = Regex.Match(request.Url.AbsolutePath, @"^/1/statuses/destroy/(\d+)\.json$");
            Grant grant;

            // Every API call needs an access token that this service issued, and counts against
            // that token's hourly limit.
            Grant SignedIn()
            {
                Grant signedIn;
                if (token == null || !accessTokens.TryGetValue(token, out signedIn))
                {
                    throw new HttpException(401, "Could not authenticate you.");
                }
                if (DateTime.UtcNow >= signedIn.Reset)
                {
                    signedIn.Calls = 0;
                    signedIn.Reset = DateTime.UtcNow.AddHours(1);
                }
                if (++signedIn.Calls > hourlyLimit)
                {
                    throw new HttpException(400, "Rate limit exceeded. Clients may not make more than " + hourlyLimit + " requests per hour.");
                }
                return signedIn;
            }

            switch (request.HttpMethod + " " + (destroy.Success ? "destroy" : request.Url.AbsolutePath))
            {
                case "GET /oauth/request_token":
                    token = Guid.NewGuid().ToString("N");
                    requestTokens[token] = new Grant { Pin = random.Next(1000000, 10000000).ToString() };
                    Console.WriteLine("authorization page: {0}oauth/authorize?oauth_token={1}", prefix, token);
                    return "oauth_token=" + token + "&oauth_token_secret=" + Guid.NewGuid().ToString("N") + "&oauth_callback_confirmed=true";

                case "GET /oauth/authorize":
                    if (!requestTokens.TryGetValue(query["oauth_token"] ?? "", out grant))
                    {
                        throw new HttpException(404, "Unknown request token.");
                    }
                    string name = query["screen_name"] ?? DEFAULT_ACCOUNT;
                    if (!accounts.TryGetValue(name, out grant.User))
                    {
                        grant.User = accounts[name] = new Account { Id = 10001 + accounts.Count, Name = name };
                    }
                    return "<html><body><p>Signed in as @" + HttpUtility.HtmlEncode(name) + ". Enter this PIN in the application: <code>" + grant.Pin + "</code></p></body></html>";

                case "POST /oauth/access_token":
                    if (token == null || !requestTokens.TryGetValue(token, out grant) || grant.User == null || verifier != grant.Pin)
                    {
                        throw new HttpException(401, "Invalid request token or PIN.");
                    }
                    requestTokens.Remove(token);
                    token = Guid.NewGuid().ToString("N");
                    accessTokens[token] = new Grant { User = grant.User };
                    return "oauth_token=" + token + "&oauth_token_secret=" + Guid.NewGuid().ToString("N") + "&user_id=" + grant.User.Id + "&screen_name=" + grant.User.Name;

                case "GET /1/account/rate_limit_status.json":
                    grant = SignedIn();
                    return JsonConvert.SerializeObject(new
                    {
                        remaining_hits = hourlyLimit - grant.Calls,
                        hourly_limit = hourlyLimit,
                        reset_time_in_seconds = new DateTimeOffset(grant.Reset).ToUnixTimeSeconds(),
                        reset_time = grant.Reset.ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                    });

                case "POST /1/statuses/update.json":
                    grant = SignedIn();
                    string text = form["status"] ?? "";
                    if (text.Trim() == "" || text.Length > 140)
                    {
                        throw new HttpException(403, "Status is empty or over 140 characters.");
                    }
                    Status status = new Status { Id = ++lastId, User = grant.User, Text = text, Created = DateTime.UtcNow, Source = "<a href=\"" + prefix + "\" rel=\"nofollow\">" + oauth["oauth_consumer_key"] + "</a>" };
                    accounts.TryGetValue(Regex.Match(text, @"^@(\w+)").Groups[1].Value, out status.ReplyTo);
                    statuses.Add(status);
                    return JsonConvert.SerializeObject(ToJson(status));

                case "POST destroy":
                    grant = SignedIn();
                    Status found = statuses.FirstOrDefault(x => x.Id.ToString() == destroy.Groups[1].Value);
                    if (found == null)
                    {
                        throw new HttpException(404, "No status found with that ID.");
                    }
                    if (found.User != grant.User)
                    {
                        throw new HttpException(403, "You may not delete another user's status.");
                    }
                    statuses.Remove(found);
                    return JsonConvert.SerializeObject(ToJson(found));

                case "GET /1/statuses/user_timeline.json":
                    grant = SignedIn();
                    return JsonConvert.SerializeObject(Page(statuses.Where(x => x.User == grant.User), query["count"], query["page"]).Select(ToJson));

                case "GET /1/statuses/mentions.json":
                    grant = SignedIn();
                    return JsonConvert.SerializeObject(Page(statuses.Where(x => Holds(x.Text, "@" + grant.User.Name)), query["count"], query["page"]).Select(ToJson));

                case "GET /search.json":
                    SignedIn();
                    string q = query["q"] ?? "";
                    List<Status> hits = statuses.Where(x => Holds(x.Text, q)).ToList();
                    return JsonConvert.SerializeObject(new
                    {
                        results = Page(hits, query["rpp"], query["page"]).Select(x => new
                        {
                            from_user_id_str = x.User.Id.ToString(),
                            profile_image_url = ImageOf(x.User),
                            created_at = x.Created.ToString("ddd, dd MMM yyyy HH:mm:ss +0000", CultureInfo.InvariantCulture),
                            from_user = x.User.Name,
                            profile_image_url_https = ImageOf(x.User),
                            id_str = x.Id.ToString(),
                            to_user = x.ReplyTo?.Name,
                            text = x.Text,
                            id = x.Id,
                            from_user_id = x.User.Id,
                            to_user_id_str = x.ReplyTo?.Id.ToString(),
                            source = HttpUtility.HtmlEncode(x.Source),
                            to_user_id = x.ReplyTo?.Id,
                        }),
                        page = Number(query["page"], 1),
                        results_per_page = Number(query["rpp"], 15),
                        query = Uri.EscapeDataString(q),
                        max_id = hits.Count > 0 ? hits.Max(x => x.Id) : 0,
                        since_id = 0,
                        total = hits.Count,
                    });

                default:
                    throw new HttpException(404, "Sorry, that page does not exist");
            }
        }

        private static bool Holds(string text, string part)
        {
            return text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static int Number(string value, int fallback)
        {
            int number;
            return int.TryParse(value, out number) && number > 0 ? number : fallback;
        }

        /// <summary>
        /// Newest first, count a page; pages are 1-based.
        /// </summary>
        private static IEnumerable<Status> Page(IEnumerable<Status> found, string count, string page)
        {
            int size = Number(count, 20);
            return found.OrderByDescending(x => x.Id).Skip((Number(page, 1) - 1) * size).Take(size);
        }

        private string ImageOf(Account account)
        {
            return prefix + "profile_images/" + account.Id + "/normal.png";
        }

        private object ToJson(Status status)
        {
            return new
            {
                created_at = status.Created.ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                id = status.Id,
                text = status.Text,
                source = status.Source,
                truncated = false,
                in_reply_to_status_id = (long?)null,
                in_reply_to_user_id = status.ReplyTo?.Id,
                favorited = false,
                in_reply_to_screen_name = status.ReplyTo?.Name,
                user = new
                {
                    id = status.User.Id,
                    name = status.User.Name,
                    screen_name = status.User.Name,
                    location = "",
                    description = "",
                    profile_image_url = ImageOf(status.User),
                    url = (string)null,
                    @protected = false,
                    followers_count = 0,
                },
            };
        }
    }
}
