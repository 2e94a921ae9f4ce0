/*
 * Checks that TwitterResultUtil.ConvertToStatuses turns a deserialized search result list into one
 * TwitterStatus per hit, in input order, with each sender's fields moved into the status's user.
 */
using InsidersStream.Core.Twitters;
using Newtonsoft.Json;
using Xunit;

public class TwitterResultUtilTests
{
    [Fact]
    public void SearchHitsBecomeStatusesOfTheirAuthors()
    {
        string json = @"{""results"":[
            {""from_user_id"":11,""from_user"":""alice"",""id"":125209153897558017,""text"":""@bob #dnhub"",""created_at"":""Sun, 13 Dec 2026 14:31:19 +0000"",
             ""profile_image_url"":""http://a/alice.png"",""to_user_id"":12,""to_user"":""bob"",
             ""source"":""&lt;a href=&quot;http://a/?x=1&amp;y=2&quot;&gt;app&lt;/a&gt;""},
            {""from_user_id"":12,""from_user"":""bob"",""id"":125209153897558018,""text"":""#dnhub"",""source"":""web"",""to_user_id"":null}],
            ""max_id"":125209153897558018,""page"":1}";

        var statuses = TwitterResultUtil.ConvertToStatuses(JsonConvert.DeserializeObject<TwitterResultList>(json));

        Assert.Equal(2, statuses.Count);
        TwitterStatus first = statuses[0];
        // The two ids differ only in their last digit and exceed 2^53, so an exact string match
        // shows no precision was lost.
        Assert.Equal("125209153897558017", first.id);
        Assert.Equal("@bob #dnhub", first.text);
        Assert.Equal("Sun, 13 Dec 2026 14:31:19 +0000", first.created_at);
        // Expects &lt;, &gt; and &quot; decoded while &amp; stays as written.
        Assert.Equal("<a href=\"http://a/?x=1&amp;y=2\">app</a>", first.source);
        Assert.Equal("12", first.in_reply_to_user_id);
        // The hit has no reply status id, so 0 is expected.
        Assert.Equal(0, first.in_reply_to_status_id);
        Assert.Equal("bob", first.in_reply_to_screen_name);
        Assert.Equal(new[] { "11", "alice", "alice", "http://a/alice.png" }, new[] { first.user.id, first.user.name, first.user.screen_name, first.user.profile_image_url });
        Assert.Equal("bob", statuses[1].user.screen_name);
        // A JSON null to_user_id should stay null.
        Assert.Null(statuses[1].in_reply_to_user_id);
    }
}
