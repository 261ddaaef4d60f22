/*
 * Field-only shapes for chat calls: a user-creation body, a channel-list request carrying a token,
 * and its response listing channels with name, URL and unread count.
 */
using System.Collections.Generic;
using System.Web;

namespace Core.InAppMessaging
{
	public class CreateUserRequestBody
	{
		public string user_id;
		public string nickname = "";
		public string profile_url = "";
		public bool issue_access_token;
	}

	public class GetChannelsRequestBody
	{
		public string token;
	}

	public class GetChannelsResponse
	{
		public List<ChatChannel> channels;
	}

	public class ChatChannel
	{
		public int unread_message_count;
		public string name;
		public string channel_url;
	}
}
