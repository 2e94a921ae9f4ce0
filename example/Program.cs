using System;
using System.Collections.Generic;
using InsidersStream.Core.Twitters;
using Newtonsoft.Json;

namespace InsidersStream.Example
{
    /// <summary>
    /// Reads one command a line and runs it through one TwitterManager.
    /// </summary>
    public static class Program
    {
        private const string USAGE = "commands: login | post TEXT | delete ID | timeline [PAGE] | mentions [PAGE] | search [PAGE] | limit";

        [STAThread]
        public static void Main()
        {
            TwitterManager manager = new TwitterManager();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, 2);
                string argument = words.Length > 1 ? words[1] : "";
                string doc = null;
                string output;
                int page = 0;
                long id;
                if (words[0] == "login")
                {
                    Console.WriteLine(manager.AuthenticateViaOAuth(null) ? "signed in" : "sign-in failed");
                    continue;
                }
                else if (words[0] == "post")
                {
                    output = manager.UpdateStatus(argument) ?? "posted";
                }
                else if (words[0] == "delete" && long.TryParse(argument, out id))
                {
                    output = manager.DeleteStatus(id) ?? "deleted";
                }
                else if (words[0] == "limit")
                {
                    output = manager.RateLimit(ref doc) ?? doc;
                }
                else if ((words[0] == "timeline" || words[0] == "mentions" || words[0] == "search") && (argument == "" || int.TryParse(argument, out page)))
                {
                    output = words[0] == "timeline" ? manager.GetStatuses(page, ref doc)
                        : words[0] == "mentions" ? manager.GetReplies(page, ref doc)
                        : manager.GetSearchResults(page, ref doc);
                    if (output == null)
                    {
                        List<TwitterStatus> statuses = words[0] == "search"
                            ? TwitterResultUtil.ConvertToStatuses(JsonConvert.DeserializeObject<TwitterResultList>(doc))
                            : JsonConvert.DeserializeObject<List<TwitterStatus>>(doc);
                        foreach (TwitterStatus status in statuses)
                        {
                            Console.WriteLine("{0} @{1}: {2}{3}", status.id, status.user.screen_name, status.text, words[0] == "search" ? "  via " + status.source : "");
                        }
                        continue;
                    }
                }
                else
                {
                    output = USAGE;
                }
                Console.WriteLine(output);
            }
        }
    }
}
