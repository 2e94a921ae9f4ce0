/*
 * Converts search results into the timeline model: one TwitterStatus with an attached TwitterUser
 * per result, kept in input order. Fields the search results lack are filled with empty strings,
 * zero or false, and from_user serves as both name and screen name.
 */
using System;
using System.Collections.Generic;

namespace InsidersStream.Core.Twitters
{
	public static class TwitterResultUtil
	{
		public static List<TwitterStatus> ConvertToStatuses(TwitterResultList list)
		{
			List<TwitterStatus> statuses = new List<TwitterStatus>();

			// An empty results list gives an empty output list; a null one throws when enumerated.
			foreach(TwitterResult result in list.results)
			{
				TwitterUser user = new TwitterUser();
				user.id = result.from_user_id;
				user.name = result.from_user;
				user.screen_name = result.from_user;
				user.location = "";
				user.description = "";
				user.profile_image_url = result.profile_image_url;
				user.url = "";
				user.@protected = false;
				user.followers_count = 0;
				
				TwitterStatus status = new TwitterStatus();
				status.created_at = result.created_at;
				status.id = result.id;
				status.text = result.text;
				// The search API returns source HTML-escaped. Only these three entities are
				// unescaped; &amp; is left as it is. A null source throws here.
				status.source = result.source.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"");
				status.truncated = false;
				// Search results carry no replied-to status id, so this is always 0, while the
				// replied-to user id and name come from to_user_id and to_user.
				status.in_reply_to_status_id = 0;
				status.in_reply_to_user_id = result.to_user_id;
				status.favorited = false;
				status.in_reply_to_screen_name = result.to_user;
				status.user = user;

				statuses.Add(status);
			}

			return statuses;
		}
	}
}
