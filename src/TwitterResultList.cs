/*
 * Models a search response envelope: the results list plus paging and query fields, named like the
 * JSON keys, with trailing comments giving sample values. ConvertToStatuses reads only results.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace InsidersStream.Core.Twitters
{
    public class TwitterResultList
    {
        public List<TwitterResult> results { get; set; }
        public long since_id { get; set; } // 0
        public long max_id { get; set; } // 125209153897558017
        public long previous_page { get; set; } // 0
        public string refresh_url { get; set; } // "?since_id=125209153897558016&q=%23twitter"
        public long results_per_page { get; set; } // 2
        public long total { get; set; } // 0 /// 実は、全ての直近1万件のツイートの count になってしまっている
        public string next_page { get; set; } // "?page=2&max_id=125209153897558016&rpp=2&q=%23twitter"
        public double completed_in { get; set; } // 0.03
        public long page { get; set; } // 1
        public string query { get; set; }

    }
}
