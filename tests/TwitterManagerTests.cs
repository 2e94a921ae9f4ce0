using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using InsidersStream.Core.Twitters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Each job through TwitterManager against the stand-in service, started in-process; accounts
/// sign in through the real AuthForm, answered from a Windows Forms timer.
/// </summary>
public class TwitterManagerTests
{
    private static readonly string ServiceUrl = Start(150);

    public TwitterManagerTests()
    {
        Environment.SetEnvironmentVariable("TWITTER_SERVICE_URL", ServiceUrl);
    }

    private static string FreePrefix()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return "http://127.0.0.1:" + port + "/";
    }

    private static string Start(int hourlyLimit)
    {
        string prefix = FreePrefix();
        new TwitterService.Service(prefix, hourlyLimit).Start();
        return prefix;
    }

    /// <summary>
    /// Runs the sign-in while a timer answers its dialog: with the PIN of the stand-in's
    /// authorization page for screenName, or with Cancel where screenName is null.
    /// </summary>
    private static bool SignIn(TwitterManager manager, string screenName)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            AuthForm form = Application.OpenForms.OfType<AuthForm>().FirstOrDefault();
            if (form == null)
            {
                return;
            }
            timer.Stop();
            if (screenName == null)
            {
                form.CancelButton.PerformClick();
                return;
            }
            string page = new WebClient().DownloadString(Environment.GetEnvironmentVariable("TWITTER_SERVICE_URL") + "oauth/authorize?oauth_token=" + form.RequestToken.Token + "&screen_name=" + screenName);
            form.Controls.OfType<TextBox>().Single().Text = Regex.Match(page, @"<code>(\d+)</code>").Groups[1].Value;
            form.AcceptButton.PerformClick();
        };
        timer.Start();
        try
        {
            return manager.AuthenticateViaOAuth(null);
        }
        finally
        {
            timer.Dispose();
        }
    }

    private static TwitterManager SignedIn(string screenName)
    {
        var manager = new TwitterManager();
        Assert.True(SignIn(manager, screenName));
        return manager;
    }

    private static List<TwitterStatus> Timeline(TwitterManager manager)
    {
        string doc = null;
        Assert.Null(manager.GetStatuses(1, ref doc));
        return JsonConvert.DeserializeObject<List<TwitterStatus>>(doc);
    }

    [Fact]
    public void SignInTakesThePinAndFailsWithoutOne()
    {
        TwitterManager manager = SignedIn("signer");
        string doc = null;
        Assert.Null(manager.RateLimit(ref doc));

        var cancelled = new TwitterManager();
        Assert.False(SignIn(cancelled, null));
        Assert.Null(cancelled.AccessToken);
    }

    [Fact]
    public void PostedStatusesComeBackNewestFirst()
    {
        TwitterManager manager = SignedIn("poster");
        string first = "first", second = "second";
        Assert.Null(manager.UpdateStatus(first));
        Assert.Null(manager.UpdateStatus(second));

        string page1 = null, page0 = null;
        Assert.Null(manager.GetStatuses(1, ref page1));
        Assert.Null(manager.GetStatuses(0, ref page0));
        Assert.Equal(new[] { second, first }, JsonConvert.DeserializeObject<List<TwitterStatus>>(page1).Select(s => s.text));
        Assert.Equal(page1, page0);
    }

    [Fact]
    public void DeletedStatusLeavesTheTimelineAndIsThenNotFound()
    {
        TwitterManager manager = SignedIn("deleter");
        Assert.Null(manager.UpdateStatus("doomed"));
        long id = long.Parse(Timeline(manager).Single().id);

        Assert.Null(manager.DeleteStatus(id));
        Assert.Empty(Timeline(manager));
        Assert.Contains("（404 Not Found）", manager.DeleteStatus(id));
    }

    [Fact]
    public void MentionReachesTheNamedAccountOnly()
    {
        TwitterManager author = SignedIn("author");
        TwitterManager named = SignedIn("named");
        string text = "@named hello";
        Assert.Null(author.UpdateStatus(text));

        string doc = null;
        Assert.Null(named.GetReplies(1, ref doc));
        Assert.Contains(JsonConvert.DeserializeObject<List<TwitterStatus>>(doc), s => s.text == text && s.user.screen_name == "author");
        Assert.DoesNotContain(Timeline(named), s => s.text == text);
    }

    [Fact]
    public void SearchFindsTheHashtagOnly()
    {
        TwitterManager manager = SignedIn("searcher");
        string tagged = "about #dnhub", plain = "dnhub without its tag";
        Assert.Null(manager.UpdateStatus(tagged));
        Assert.Null(manager.UpdateStatus(plain));

        string doc = null;
        Assert.Null(manager.GetSearchResults(1, ref doc));
        List<TwitterStatus> found = TwitterResultUtil.ConvertToStatuses(JsonConvert.DeserializeObject<TwitterResultList>(doc));
        TwitterStatus hit = found.Single(s => s.text == tagged);
        Assert.StartsWith("<a href=\"", hit.source);
        Assert.DoesNotContain(found, s => s.text == plain);
    }

    [Fact]
    public void RemainingHitsFallWithEachCall()
    {
        TwitterManager manager = SignedIn("counter");
        string before = null, after = null;
        Assert.Null(manager.RateLimit(ref before));
        Assert.Null(manager.UpdateStatus("one call"));
        Assert.Null(manager.RateLimit(ref after));
        Assert.Equal((int)JObject.Parse(before)["remaining_hits"] - 2, (int)JObject.Parse(after)["remaining_hits"]);
    }

    [Fact]
    public void RefusedCallsGiveTheirStatusMessage()
    {
        string doc = null;
        Assert.Contains("（401 Not Authorized）", new TwitterManager().GetStatuses(1, ref doc));

        Environment.SetEnvironmentVariable("TWITTER_SERVICE_URL", Start(2));
        TwitterManager manager = SignedIn("limited");
        Assert.Null(manager.RateLimit(ref doc));
        Assert.Null(manager.RateLimit(ref doc));
        Assert.Contains("（400 Bad Request）", manager.RateLimit(ref doc));
    }

    [Fact]
    public void FailuresWithoutAStatusStillGiveAMessage()
    {
        string doc = null;
        Environment.SetEnvironmentVariable("TWITTER_SERVICE_URL", FreePrefix());
        Assert.False(String.IsNullOrEmpty(new TwitterManager().GetReplies(1, ref doc)));

        string prefix = FreePrefix();
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        ThreadPool.QueueUserWorkItem(_ =>
        {
            HttpListenerContext context = listener.GetContext();
            byte[] page = Encoding.UTF8.GetBytes("<html><body>login</body></html>");
            context.Response.OutputStream.Write(page, 0, page.Length);
            context.Response.Close();
        });
        Environment.SetEnvironmentVariable("TWITTER_SERVICE_URL", prefix);
        Assert.Contains("login ページ", new TwitterManager().GetReplies(1, ref doc));
        listener.Close();
    }
}
