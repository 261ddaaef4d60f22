// Stand-in for the SendBird chat .NET SDK (outside code no package registry serves here).
// BaseMessage/UserMessage: channel messages as the REST server returns them from
// /group_channels/{channel_url}/messages.
using Newtonsoft.Json.Linq;

namespace SendBird
{
    public class BaseMessage
    {
        public long MessageId { get; internal set; }

        public string ChannelUrl { get; internal set; }

        /// <summary>
        /// Epoch milliseconds.
        /// </summary>
        public long CreatedAt { get; internal set; }

        /// <summary>
        /// Text messages ("MESG") become UserMessage; any other kind stays a BaseMessage.
        /// </summary>
        internal static BaseMessage FromJson(JToken json)
        {
            var type = (string)json["type"] ?? (string)json["message_type"];
            BaseMessage message = type == null || type == "MESG"
                ? new UserMessage { Message = (string)json["message"] ?? "", Sender = User.FromJson(json["user"]) ?? new User { UserId = "", Nickname = "" } }
                : new BaseMessage();
            message.MessageId = (long?)json["message_id"] ?? 0;
            message.ChannelUrl = (string)json["channel_url"];
            message.CreatedAt = (long?)json["created_at"] ?? 0;
            return message;
        }
    }

    public class UserMessage : BaseMessage
    {
        public string Message { get; internal set; }

        public User Sender { get; internal set; }
    }
}
