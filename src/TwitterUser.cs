namespace InsidersStream.Core.Twitters
{
    /// <summary>
    /// The author of a timeline status, named by the JSON keys like TwitterStatus.
    /// </summary>
    public class TwitterUser
    {
        public string id { get; set; }
        public string name { get; set; }
        public string screen_name { get; set; }
        public string location { get; set; }
        public string description { get; set; }
        public string profile_image_url { get; set; }
        public string url { get; set; }
        public bool @protected { get; set; }
        public int followers_count { get; set; }
    }
}
