// Stand-in for the chat service (SendBird's REST API, not the real server): users, group channels,
// messages, typing and read state, kept in memory, as the SendBird SDK stand-in and ChatManager's
// own REST calls use them. Point the program's appSettings "SendBirdApiRoot" at
// http://127.0.0.1:PORT/chat. POST /chat/admin/messages posts as another user (support) into a
// user's channel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer.Chat
{
    /// <summary>
    /// Answers chat requests from in-memory users and channels. Handle splits the path after /chat
    /// into unescaped segments and routes by segment count and HTTP method to a handler, all under
    /// one lock held for the whole request. It returns false for anything it does not match, except
    /// an unknown channel URL, which gets a 404 error. Handlers read a JSON body, change the shared
    /// user dictionary and channel list, and write a JSON reply or an error in SendBird's shape.
    /// Message times are milliseconds since 1970 and strictly increase across all channels, so read
    /// receipts and unread counts can compare them directly.
    /// </summary>
    public class ChatRole : IRole
    {
        private const string Root = "/chat";

        /// <summary>
        /// A user counts as online for this long after a request that named them.
        /// </summary>
        private static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(60);

        private readonly object _sync = new object();
        private readonly Dictionary<string, ChatUser> _users = new Dictionary<string, ChatUser>();
        private readonly List<ChatChannel> _channels = new List<ChatChannel>();
        private long _nextMessageId = 1;
        private long _lastCreatedAt;

        public string[] Prefixes
        {
            get { return new[] { Root + "/" }; }
        }

        /// <summary>
        /// No Api-Token header is checked here, while SendBird's Platform API rejects requests that
        /// lack a valid one.
        /// </summary>
        public bool Handle(HttpListenerContext context, string path)
        {
            string[] segments = path.Substring(Root.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();
            string method = context.Request.HttpMethod;
            lock (_sync)
            {
                if (segments.Length >= 1 && segments[0] == "users")
                {
                    if (segments.Length == 1 && method == "POST") { CreateUser(context); return true; }
                    if (segments.Length == 2 && method == "GET") { GetUser(context, segments[1]); return true; }
                    if (segments.Length == 3 && segments[2] == "my_group_channels" && method == "GET") { MyChannels(context, segments[1]); return true; }
                }
                else if (segments.Length >= 1 && segments[0] == "group_channels")
                {
                    if (segments.Length == 1 && method == "GET") { AllChannels(context); return true; }
                    if (segments.Length == 1 && method == "POST") { CreateChannel(context); return true; }
                    ChatChannel channel = segments.Length >= 2 ? _channels.FirstOrDefault(c => c.Url == segments[1]) : null;
                    if (channel == null)
                    {
                        WriteError(context, 404, "Channel not found");
                        return true;
                    }
                    if (segments.Length == 2 && method == "GET") { WriteJson(context, ChannelJson(channel, null)); return true; }
                    if (segments.Length == 3 && segments[2] == "messages" && method == "GET") { ListMessages(context, channel); return true; }
                    if (segments.Length == 3 && segments[2] == "messages" && method == "POST") { SendMessage(context, channel); return true; }
                    if (segments.Length == 4 && segments[3] == "mark_as_read" && method == "PUT") { MarkAsRead(context, channel); return true; }
                    if (segments.Length == 3 && segments[2] == "typing" && (method == "POST" || method == "DELETE")) { Typing(context, channel, method == "POST"); return true; }
                }
                else if (segments.Length == 2 && segments[0] == "admin" && segments[1] == "messages" && method == "POST")
                {
                    PostAsUser(context);
                    return true;
                }
            }
            return false;
        }

        #region Users

        private void CreateUser(HttpListenerContext context)
        {
            JObject body = ReadJson(context);
            string userId = (string)body["user_id"];
            if (string.IsNullOrEmpty(userId))
            {
                WriteError(context, 400, "user_id is required");
                return;
            }
            if (_users.ContainsKey(userId))
            {
                WriteError(context, 400, "User [" + userId + "] already exists");
                return;
            }
            ChatUser user = AddUser(userId, (string)body["nickname"] ?? "", (string)body["profile_url"] ?? "");
            WriteJson(context, UserJson(user));
        }

        private void GetUser(HttpListenerContext context, string userId)
        {
            ChatUser user;
            if (!_users.TryGetValue(userId, out user))
            {
                WriteError(context, 404, "User [" + userId + "] not found");
                return;
            }
            user.LastSeen = DateTime.UtcNow;
            WriteJson(context, UserJson(user));
        }

        private ChatUser AddUser(string userId, string nickname, string profileUrl)
        {
            var user = new ChatUser { UserId = userId, Nickname = nickname, ProfileUrl = profileUrl };
            _users[userId] = user;
            return user;
        }

        private JObject UserJson(ChatUser user)
        {
            // Here is_online only means the user was named by a request in the last 60 seconds,
            // while SendBird reports whether the user holds a live connection.
            bool online = user.LastSeen.HasValue && DateTime.UtcNow - user.LastSeen.Value < OnlineWindow;
            return new JObject
            {
                ["user_id"] = user.UserId,
                ["nickname"] = user.Nickname,
                ["profile_url"] = user.ProfileUrl,
                ["is_online"] = online,
                ["last_seen_at"] = user.LastSeen.HasValue ? Epoch(user.LastSeen.Value) : 0
            };
        }

        #endregion

        #region Channels

        private void MyChannels(HttpListenerContext context, string userId)
        {
            ChatUser user;
            if (!_users.TryGetValue(userId, out user))
            {
                WriteError(context, 404, "User [" + userId + "] not found");
                return;
            }
            user.LastSeen = DateTime.UtcNow;
            bool showEmpty = Http.Query(context, "show_empty") == "true";
            var channels = _channels.Where(c => c.Members.Contains(userId) && (showEmpty || c.Messages.Count > 0));
            // Every matching channel comes back in one page with an empty next token, and any
            // limit query is ignored, while SendBird's list endpoints return at most limit
            // channels plus a token for the next page.
            WriteJson(context, new JObject
            {
                ["channels"] = new JArray(channels.Select(c => ChannelJson(c, userId))),
                ["next"] = ""
            });
        }

        /// <summary>
        /// Every group channel, as support lists them.
        /// </summary>
        private void AllChannels(HttpListenerContext context)
        {
            // Likewise, this returns every channel in one page with no limit or paging.
            WriteJson(context, new JObject
            {
                ["channels"] = new JArray(_channels.Select(c => ChannelJson(c, null))),
                ["next"] = ""
            });
        }

        /// <summary>
        /// A distinct channel is the existing one of the same members when there is one.
        /// </summary>
        private void CreateChannel(HttpListenerContext context)
        {
            JObject body = ReadJson(context);
            List<string> userIds = (body["user_ids"] as JArray ?? new JArray()).Select(u => (string)u).Distinct().ToList();
            string missing = userIds.FirstOrDefault(u => !_users.ContainsKey(u));
            if (userIds.Count == 0 || missing != null)
            {
                WriteError(context, 400, missing == null ? "user_ids is required" : "User [" + missing + "] not found");
                return;
            }
            bool distinct = (bool?)body["is_distinct"] ?? false;
            string name = (string)body["name"];
            ChatChannel channel = distinct
                ? _channels.FirstOrDefault(c => c.Distinct && c.Members.Count == userIds.Count && !c.Members.Except(userIds).Any())
                : null;
            if (channel == null)
            {
                channel = AddChannel(userIds, distinct, string.IsNullOrEmpty(name) ? "Group Channel" : name);
            }
            WriteJson(context, ChannelJson(channel, null));
        }

        private ChatChannel AddChannel(List<string> userIds, bool distinct, string name)
        {
            var channel = new ChatChannel
            {
                Url = "sendbird_group_channel_" + (_channels.Count + 1) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                Name = name,
                Distinct = distinct,
                Members = new List<string>(userIds)
            };
            _channels.Add(channel);
            return channel;
        }

        /// <summary>
        /// The channel with its members, read receipts and who is typing; the unread count is the
        /// one of userId when given.
        /// </summary>
        private JObject ChannelJson(ChatChannel channel, string userId)
        {
            var receipts = new JObject();
            foreach (var receipt in channel.ReadReceipts)
            {
                receipts[receipt.Key] = receipt.Value;
            }
            var json = new JObject
            {
                ["channel_url"] = channel.Url,
                ["name"] = channel.Name,
                ["is_distinct"] = channel.Distinct,
                ["member_count"] = channel.Members.Count,
                ["joined_member_count"] = channel.Members.Count,
                ["members"] = new JArray(channel.Members.Where(_users.ContainsKey).Select(m => UserJson(_users[m]))),
                ["read_receipt"] = receipts,
                ["typing_members"] = new JArray(channel.Typing.Where(_users.ContainsKey).Select(m => UserJson(_users[m])))
            };
            if (userId != null)
            {
                json["unread_message_count"] = UnreadCount(channel, userId);
            }
            return json;
        }

        private static int UnreadCount(ChatChannel channel, string userId)
        {
            long readAt;
            channel.ReadReceipts.TryGetValue(userId, out readAt);
            return channel.Messages.Count(m => m.SenderId != userId && m.CreatedAt > readAt);
        }

        #endregion

        #region Messages, typing, read state

        /// <summary>
        /// prev_limit messages before message_ts and next_limit after it (include: also those at
        /// it), oldest first or, with reverse, newest first.
        /// </summary>
        private void ListMessages(HttpListenerContext context, ChatChannel channel)
        {
            long ts = LongQuery(context, "message_ts", Epoch(DateTime.UtcNow));
            int prevLimit = (int)LongQuery(context, "prev_limit", 15);
            int nextLimit = (int)LongQuery(context, "next_limit", 0);
            bool include = Http.Query(context, "include") == "true";
            var before = channel.Messages.Where(m => include ? m.CreatedAt <= ts : m.CreatedAt < ts).OrderBy(m => m.CreatedAt);
            var after = channel.Messages.Where(m => include ? m.CreatedAt >= ts : m.CreatedAt > ts).OrderBy(m => m.CreatedAt);
            var messages = before.Skip(Math.Max(0, before.Count() - prevLimit)).Concat(after.Take(nextLimit)).Distinct();
            if (Http.Query(context, "reverse") == "true")
            {
                messages = messages.Reverse();
            }
            WriteJson(context, new JObject { ["messages"] = new JArray(messages.Select(m => MessageJson(channel, m))) });
        }

        private void SendMessage(HttpListenerContext context, ChatChannel channel)
        {
            JObject body = ReadJson(context);
            string senderId = (string)body["user_id"];
            string text = (string)body["message"];
            if (senderId == null || !_users.ContainsKey(senderId) || !channel.Members.Contains(senderId))
            {
                WriteError(context, 400, "User [" + senderId + "] is not a member of the channel");
                return;
            }
            WriteJson(context, MessageJson(channel, AddMessage(channel, senderId, text ?? "")));
        }

        /// <summary>
        /// The sender has read up to their own message.
        /// </summary>
        private ChatMessage AddMessage(ChatChannel channel, string senderId, string text)
        {
            long now = Math.Max(Epoch(DateTime.UtcNow), _lastCreatedAt + 1);
            _lastCreatedAt = now;
            var message = new ChatMessage { MessageId = _nextMessageId++, SenderId = senderId, Text = text, CreatedAt = now };
            channel.Messages.Add(message);
            channel.ReadReceipts[senderId] = now;
            _users[senderId].LastSeen = DateTime.UtcNow;
            return message;
        }

        private JObject MessageJson(ChatChannel channel, ChatMessage message)
        {
            ChatUser sender;
            _users.TryGetValue(message.SenderId, out sender);
            return new JObject
            {
                ["message_id"] = message.MessageId,
                ["type"] = "MESG",
                ["message"] = message.Text,
                ["channel_url"] = channel.Url,
                ["created_at"] = message.CreatedAt,
                ["user"] = sender != null ? UserJson(sender) : new JObject { ["user_id"] = message.SenderId, ["nickname"] = "" }
            };
        }

        private void MarkAsRead(HttpListenerContext context, ChatChannel channel)
        {
            string userId = (string)ReadJson(context)["user_id"];
            if (userId == null || !channel.Members.Contains(userId))
            {
                WriteError(context, 400, "User [" + userId + "] is not a member of the channel");
                return;
            }
            channel.ReadReceipts[userId] = Math.Max(Epoch(DateTime.UtcNow), _lastCreatedAt);
            _users[userId].LastSeen = DateTime.UtcNow;
            WriteJson(context, new JObject());
        }

        private void Typing(HttpListenerContext context, ChatChannel channel, bool typing)
        {
            foreach (string userId in (ReadJson(context)["user_ids"] as JArray ?? new JArray()).Select(u => (string)u).Where(channel.Members.Contains))
            {
                if (typing)
                {
                    channel.Typing.Add(userId);
                }
                else
                {
                    channel.Typing.Remove(userId);
                }
                _users[userId].LastSeen = DateTime.UtcNow;
            }
            WriteJson(context, new JObject());
        }

        /// <summary>
        /// Support's side: posts the message as sender_id (made a user and a member when needed) into
        /// the first channel of user_id, or into a new distinct channel of the two when user_id has
        /// none.
        /// </summary>
        private void PostAsUser(HttpListenerContext context)
        {
            JObject body = ReadJson(context);
            string userId = (string)body["user_id"];
            string senderId = (string)body["sender_id"];
            string text = (string)body["message"];
            if (string.IsNullOrEmpty(userId) || !_users.ContainsKey(userId) || string.IsNullOrEmpty(senderId) || string.IsNullOrEmpty(text))
            {
                WriteError(context, 400, "An existing user_id, a sender_id and a message are required");
                return;
            }
            if (!_users.ContainsKey(senderId))
            {
                AddUser(senderId, (string)body["sender_nickname"] ?? senderId, "");
            }
            ChatChannel channel = _channels.FirstOrDefault(c => c.Members.Contains(userId)) ??
                                  AddChannel(new List<string> { userId, senderId }, true, userId);
            if (!channel.Members.Contains(senderId))
            {
                channel.Members.Add(senderId);
            }
            channel.Typing.Remove(senderId);
            WriteJson(context, MessageJson(channel, AddMessage(channel, senderId, text)));
        }

        #endregion

        #region Helpers

        private static long Epoch(DateTime utc)
        {
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        private static long LongQuery(HttpListenerContext context, string name, long fallback)
        {
            long value;
            return long.TryParse(Http.Query(context, name), out value) ? value : fallback;
        }

        private static JObject ReadJson(HttpListenerContext context)
        {
            string text = Http.ReadText(context);
            return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
        }

        private static void WriteJson(HttpListenerContext context, JToken json)
        {
            Http.Write(context, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
        }

        /// <summary>
        /// SendBird's error body: {"error": true, "message": ..., "code": ...}.
        /// </summary>
        private static void WriteError(HttpListenerContext context, int status, string message)
        {
            var json = new JObject { ["error"] = true, ["message"] = message, ["code"] = status == 404 ? 400201 : 400100 };
            Http.Write(context, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
        }

        #endregion

        private class ChatUser
        {
            public string UserId;
            public string Nickname;
            public string ProfileUrl;
            public DateTime? LastSeen;
        }

        private class ChatChannel
        {
            public string Url;
            public string Name;
            public bool Distinct;
            public List<string> Members = new List<string>();
            public readonly List<ChatMessage> Messages = new List<ChatMessage>();
            public readonly Dictionary<string, long> ReadReceipts = new Dictionary<string, long>();
            public readonly HashSet<string> Typing = new HashSet<string>();
        }

        private class ChatMessage
        {
            public long MessageId;
            public string SenderId;
            public string Text;
            public long CreatedAt;
        }
    }
}
