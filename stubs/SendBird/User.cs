// Stand-in for the SendBird chat .NET SDK (outside code no package registry serves here).
// User: a chat user as the REST server describes it (user_id, nickname, is_online, last_seen_at).
using Newtonsoft.Json.Linq;

namespace SendBird
{
    public class User
    {
        public enum UserConnectionStatus
        {
            Nonavailable,
            Online,
            Offline
        }

        public string UserId { get; internal set; }

        public string Nickname { get; internal set; }

        public UserConnectionStatus ConnectionStatus { get; internal set; }

        /// <summary>
        /// Epoch milliseconds; 0 when the server does not say.
        /// </summary>
        public long LastSeenAt { get; internal set; }

        internal static User FromJson(JToken json)
        {
            if (json == null || json.Type != JTokenType.Object)
            {
                return null;
            }

            var isOnline = json["is_online"];
            return new User
            {
                UserId = (string)json["user_id"],
                Nickname = (string)json["nickname"] ?? "",
                ConnectionStatus = isOnline == null || isOnline.Type == JTokenType.Null
                    ? UserConnectionStatus.Nonavailable
                    : ((bool)isOnline ? UserConnectionStatus.Online : UserConnectionStatus.Offline),
                LastSeenAt = (long?)json["last_seen_at"] ?? 0
            };
        }
    }
}
