using SendBird;
using System;

namespace Core.InAppMessaging
{
	[Serializable]
	public class ChatUser
	{
		/// <summary>
		/// member's user id
		/// </summary>
		public string UserId;

		/// <summary>
		/// member's nickname
		/// </summary>
		public string Nickname;

		public ChatUser () { }
		/// <summary>
		/// Copies only the id and nickname from the chat service's user.
		/// </summary>
		public ChatUser (User user)
		{
			UserId = user.UserId;
			Nickname = user.Nickname;
		}
	}
}
