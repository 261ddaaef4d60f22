/*
 * Holds one chat message, either empty or copied from a SendBird UserMessage. The send time is
 * stored twice, as a UTC DateTime and as epoch milliseconds, and each setter recomputes the other
 * so both stay in step.
 */
using System;
using SendBird;
using APICommon;

namespace Core.InAppMessaging
{
	[Serializable]
	public class ChatMessage
	{
		private DateTime _utcDateTimeSent;
		private long _utcEpochSent;

		public DateTime UtcDateTimeSent
		{
			get{ return _utcDateTimeSent; }
			set
			{
				_utcDateTimeSent = value;
				_utcEpochSent = GeneralHelper.ConvertUtcDateTimeToEpochMilliseconds(value);
			}
		}
		public long UtcEpochSent
		{
			get{ return _utcEpochSent; }
			set
			{
				_utcEpochSent = value;
				_utcDateTimeSent = GeneralHelper.ConvertEpochMillisecondsToUtcDateTime(value);
			}
		}
		public ChatMessageType Type;
		public ChatUser FromUser;

		public string MessageContent;
		/// <summary>
		/// Stays -1 unless the UserMessage constructor sets it.
		/// </summary>
		public int UnreadCount = -1;

		public ChatMessage () { }
		public ChatMessage (UserMessage message, int unreadCount)
		{
			// Set through the property so the DateTime field is filled as well.
			UtcEpochSent = message.CreatedAt;
			Type = ChatMessageType.User;
			FromUser = new ChatUser (message.Sender);
			MessageContent = message.Message;
			UnreadCount = unreadCount;
		}
	}
}
