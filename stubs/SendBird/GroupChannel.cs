// Stand-in for the SendBird chat .NET SDK (outside code no package registry serves here).
// BaseChannel/GroupChannel: a chat channel kept in step with the REST server's
// /group_channels/{channel_url} resource; sending and listing messages, typing and read state.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SendBird
{
    public class BaseChannel
    {
        public delegate void SendUserMessageHandler(UserMessage message, SendBirdException e);

        public string Name { get; internal set; } = "";

        public string Url { get; internal set; }

        internal string MessagesPath => $"/group_channels/{RestClient.Segment(Url)}/messages";

        /// <summary>
        /// POSTs the text to the channel's messages. On failure the handler gets the unsent message
        /// (sender, text and local time filled in) with the error.
        /// </summary>
        public void SendUserMessage(string message, SendUserMessageHandler handler)
        {
            var sender = SendBirdClient.CurrentUser;
            SendBirdClient.RunAsync(() =>
            {
                try
                {
                    if (sender == null)
                    {
                        throw new SendBirdException("Not connected");
                    }

                    var json = RestClient.Send("POST", MessagesPath, new { message_type = "MESG", user_id = sender.UserId, message });
                    var sent = (UserMessage)BaseMessage.FromJson(json);
                    if (string.IsNullOrEmpty(sent.Sender.UserId))
                    {
                        sent.Sender = sender;
                    }
                    handler?.Invoke(sent, null);
                }
                catch (Exception ex)
                {
                    var unsent = new UserMessage
                    {
                        Message = message, Sender = sender ?? new User { UserId = "", Nickname = "" },
                        ChannelUrl = Url, CreatedAt = RestClient.NowEpochMilliseconds()
                    };
                    handler?.Invoke(unsent, ex as SendBirdException ?? new SendBirdException(ex.Message, ex));
                }
            });
        }

        public PreviousMessageListQuery CreatePreviousMessageListQuery()
        {
            return new PreviousMessageListQuery(this);
        }
    }

    public class GroupChannel : BaseChannel
    {
        public delegate void GroupChannelCreateHandler(GroupChannel channel, SendBirdException e);

        public delegate void GroupChannelRefreshHandler(SendBirdException e);

        private readonly object _sync = new object();
        private readonly Dictionary<string, long> _readReceipts = new Dictionary<string, long>();
        private readonly HashSet<long> _seenMessageIds = new HashSet<long>();
        private long _lastSeenAt = -1;
        private bool _typing;
        private List<User> _othersTyping = new List<User>();

        public int UnreadMessageCount { get; private set; }

        public int MemberCount { get; private set; }

        public List<User> Members { get; private set; } = new List<User>();

        /// <summary>
        /// The other members the server last said are typing, and the current user while typing.
        /// </summary>
        public List<User> TypingMembers
        {
            get
            {
                var me = SendBirdClient.CurrentUser;
                var typing = new List<User>(_othersTyping);
                if (_typing && me != null)
                {
                    typing.Add(me);
                }
                return typing;
            }
        }

        internal string ChannelPath => $"/group_channels/{RestClient.Segment(Url)}";

        public static GroupChannelListQuery CreateMyGroupChannelListQuery()
        {
            return new GroupChannelListQuery();
        }

        /// <summary>
        /// POSTs a new channel with the given members; with isDistinct the server hands back the
        /// existing channel of the same members instead.
        /// </summary>
        public static void CreateChannelWithUserIds(List<string> userIds, bool isDistinct, string name, string coverUrl, string data, GroupChannelCreateHandler handler)
        {
            SendBirdClient.RunAsync(() =>
            {
                GroupChannel channel;
                try
                {
                    var json = RestClient.Send("POST", "/group_channels",
                        new { user_ids = userIds, is_distinct = isDistinct, name, cover_url = coverUrl, data });
                    channel = SendBirdClient.TrackChannel(json);
                }
                catch (Exception ex)
                {
                    handler?.Invoke(null, ex as SendBirdException ?? new SendBirdException(ex.Message, ex));
                    return;
                }
                handler?.Invoke(channel, null);
            });
        }

        /// <summary>
        /// Reloads name, members, counts and read receipts from the server.
        /// </summary>
        public void Refresh(GroupChannelRefreshHandler handler)
        {
            SendBirdClient.RunAsync(() =>
            {
                try
                {
                    UpdateFrom(RestClient.Send("GET", ChannelPath + "?show_member=true&show_read_receipt=true"));
                }
                catch (Exception ex)
                {
                    handler?.Invoke(ex as SendBirdException ?? new SendBirdException(ex.Message, ex));
                    return;
                }
                handler?.Invoke(null);
            });
        }

        public void StartTyping()
        {
            SetTyping(true, "POST");
        }

        public void EndTyping()
        {
            SetTyping(false, "DELETE");
        }

        private void SetTyping(bool typing, string method)
        {
            var me = SendBirdClient.CurrentUser;
            if (me == null)
            {
                return;
            }

            var changed = _typing != typing;
            _typing = typing;
            SendBirdClient.RunAsync(() => RestClient.Send(method, ChannelPath + "/typing", new { user_ids = new[] { me.UserId } }));
            if (changed)
            {
                SendBirdClient.RaiseTypingStatusUpdated(this);
            }
        }

        public void MarkAsRead()
        {
            var me = SendBirdClient.CurrentUser;
            if (me == null)
            {
                return;
            }

            lock (_sync)
            {
                UnreadMessageCount = 0;
                _readReceipts[me.UserId] = RestClient.NowEpochMilliseconds();
            }
            SendBirdClient.RunAsync(() => RestClient.Send("PUT", MessagesPath + "/mark_as_read", new { user_id = me.UserId }));
        }

        /// <summary>
        /// The number of members, other than the sender, who have not read up to this message.
        /// </summary>
        public int GetReadReceipt(UserMessage message)
        {
            lock (_sync)
            {
                return Members.Count(m => m.UserId != message.Sender?.UserId &&
                                          (!_readReceipts.TryGetValue(m.UserId ?? "", out var readAt) || readAt < message.CreatedAt));
            }
        }

        /// <summary>
        /// Takes name, members, counts, read receipts and who else is typing from the server's
        /// channel; a change in who else is typing is raised as the SDK's typing event.
        /// </summary>
        internal void UpdateFrom(JToken json)
        {
            var typingChanged = false;
            lock (_sync)
            {
                Url = (string)json["channel_url"] ?? Url;
                Name = (string)json["name"] ?? Name ?? "";
                if (json["members"] is JArray members)
                {
                    Members = members.Select(User.FromJson).Where(u => u != null).ToList();
                }
                MemberCount = (int?)json["member_count"] ?? (int?)json["joined_member_count"] ?? Members.Count;
                if (json["unread_message_count"] != null && json["unread_message_count"].Type != JTokenType.Null)
                {
                    UnreadMessageCount = (int)json["unread_message_count"];
                }
                if (json["read_receipt"] is JObject receipts)
                {
                    foreach (var receipt in receipts.Properties())
                    {
                        _readReceipts[receipt.Name] = (long)receipt.Value;
                    }
                }
                if (json["typing_members"] is JArray typingMembers)
                {
                    var me = SendBirdClient.CurrentUser?.UserId;
                    var othersTyping = typingMembers.Select(User.FromJson).Where(u => u != null && u.UserId != me).ToList();
                    typingChanged = !othersTyping.Select(u => u.UserId).SequenceEqual(_othersTyping.Select(u => u.UserId));
                    _othersTyping = othersTyping;
                }
            }
            if (typingChanged)
            {
                SendBirdClient.RaiseTypingStatusUpdated(this);
            }
        }

        /// <summary>
        /// Notes where the channel's history ends, so that polls return only what arrives later.
        /// </summary>
        internal void NoteHistoryEnd()
        {
            var latest = FetchMessages(RestClient.NowEpochMilliseconds(), 1, 0, false);
            foreach (var message in latest)
            {
                _seenMessageIds.Add(message.MessageId);
            }
            _lastSeenAt = latest.Count > 0 ? latest.Max(m => m.CreatedAt) : 0;
        }

        /// <summary>
        /// Fetches the messages that arrived since the last poll; when the history's end was not
        /// noted yet, the first poll only notes it. Messages of the current user are not returned.
        /// </summary>
        internal List<BaseMessage> PollNewMessages(string currentUserId)
        {
            var received = new List<BaseMessage>();
            if (_lastSeenAt < 0)
            {
                NoteHistoryEnd();
                return received;
            }

            foreach (var message in FetchMessages(_lastSeenAt, 0, 100, true).OrderBy(m => m.CreatedAt))
            {
                if (!_seenMessageIds.Add(message.MessageId))
                {
                    continue;
                }

                _lastSeenAt = Math.Max(_lastSeenAt, message.CreatedAt);
                if (message is UserMessage userMessage && userMessage.Sender.UserId == currentUserId)
                {
                    continue;
                }

                lock (_sync)
                {
                    UnreadMessageCount++;
                }
                received.Add(message);
            }
            return received;
        }

        internal List<BaseMessage> FetchMessages(long messageTs, int prevLimit, int nextLimit, bool include)
        {
            var json = RestClient.Send("GET", MessagesPath +
                $"?message_ts={messageTs}&prev_limit={prevLimit}&next_limit={nextLimit}&include={(include ? "true" : "false")}");
            var messages = json["messages"] as JArray ?? new JArray();
            return messages.Select(BaseMessage.FromJson).ToList();
        }
    }
}
