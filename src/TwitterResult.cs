/*
 * Holds one search hit as plain strings. Property names match the JSON keys so Json.NET can bind
 * them by name, and TwitterResultUtil maps each hit onto a TwitterStatus and TwitterUser.
 */
using Newtonsoft.Json;

namespace InsidersStream.Core.Twitters
{
    public class TwitterResult
    {
        public string from_user_id_str { get; set; }
        public string profile_image_url { get; set; }
        public string created_at { get; set; }
        public string from_user { get; set; }
        public string profile_image_url_https { get; set; }
        public string id_str { get; set; }
        public string to_user { get; set; }
        public string text { get; set; }
        public string id { get; set; }
        public string from_user_id { get; set; }
        public string metadata { get; set; }
        public string to_user_id_str { get; set; }
        public string geo { get; set; }
        public string source{ get; set; }
        public string to_user_id { get; set; }
    }
}
