namespace InsidersStream.Core.Twitters
{
    /// <summary>
    /// One timeline status. Property names match the JSON keys exactly so that Newtonsoft.Json can
    /// bind them by name.
    /// </summary>
    public class TwitterStatus
    {
        public string created_at { get; set; }
        public string id { get; set; }
        public string text { get; set; }
        public string source { get; set; }
        public bool truncated { get; set; }
        /// <summary>
        /// Null in the service's JSON where the status replies to none.
        /// </summary>
        public long? in_reply_to_status_id { get; set; }
        public string in_reply_to_user_id { get; set; }
        public bool favorited { get; set; }
        public string in_reply_to_screen_name { get; set; }
        public TwitterUser user { get; set; }
    }
}
