// Stand-in for the SendBird chat .NET SDK (outside code no package registry serves here).
// GroupChannelListQuery/PreviousMessageListQuery: paged reads of the current user's channels
// and of a channel's older messages from the REST server.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SendBird
{
    public class GroupChannelListQuery
    {
        public delegate void GroupChannelListQueryResultHandler(List<GroupChannel> channels, SendBirdException e);

        private string _token = "";
        private bool _hasNext = true;

        /// <summary>
        /// Whether channels without any message are listed too.
        /// </summary>
        public bool IncludeEmpty { get; set; }

        /// <summary>
        /// Reads the next page of /users/{user_id}/my_group_channels; after the last page the
        /// handler gets an empty list.
        /// </summary>
        public void Next(GroupChannelListQueryResultHandler handler)
        {
            var me = SendBirdClient.CurrentUser;
            SendBirdClient.RunAsync(() =>
            {
                var channels = new List<GroupChannel>();
                try
                {
                    if (me == null)
                    {
                        throw new SendBirdException("Not connected");
                    }

                    if (_hasNext)
                    {
                        var query = $"?show_empty={(IncludeEmpty ? "true" : "false")}&show_member=true&show_read_receipt=true";
                        if (!string.IsNullOrEmpty(_token))
                        {
                            query += "&token=" + Uri.EscapeDataString(_token);
                        }
                        var json = RestClient.Send("GET", $"/users/{RestClient.Segment(me.UserId)}/my_group_channels" + query);
                        foreach (var channelJson in json["channels"] as JArray ?? new JArray())
                        {
                            channels.Add(SendBirdClient.TrackChannel(channelJson));
                        }
                        _token = (string)json["next"] ?? "";
                        _hasNext = !string.IsNullOrEmpty(_token);
                    }
                }
                catch (Exception ex)
                {
                    handler?.Invoke(null, ex as SendBirdException ?? new SendBirdException(ex.Message, ex));
                    return;
                }
                handler?.Invoke(channels, null);
            });
        }
    }

    public class PreviousMessageListQuery
    {
        public delegate void MessageListQueryResultHandler(List<BaseMessage> messages, SendBirdException e);

        private readonly BaseChannel _channel;
        private long _oldestLoaded = -1;

        internal PreviousMessageListQuery(BaseChannel channel)
        {
            _channel = channel;
        }

        /// <summary>
        /// Loads up to limit messages older than the ones loaded so far (the newest ones on the
        /// first call); reverse puts the newest first.
        /// </summary>
        public void Load(int limit, bool reverse, MessageListQueryResultHandler handler)
        {
            SendBirdClient.RunAsync(() =>
            {
                List<BaseMessage> messages;
                try
                {
                    var before = _oldestLoaded < 0 ? RestClient.NowEpochMilliseconds() : _oldestLoaded;
                    var json = RestClient.Send("GET", _channel.MessagesPath +
                        $"?message_ts={before}&prev_limit={limit}&next_limit=0&include=false&reverse={(reverse ? "true" : "false")}");
                    var loaded = (json["messages"] as JArray ?? new JArray()).Select(BaseMessage.FromJson);
                    messages = (reverse ? loaded.OrderByDescending(m => m.CreatedAt) : loaded.OrderBy(m => m.CreatedAt)).ToList();
                    if (messages.Count > 0)
                    {
                        _oldestLoaded = messages.Min(m => m.CreatedAt);
                    }
                }
                catch (Exception ex)
                {
                    handler?.Invoke(null, ex as SendBirdException ?? new SendBirdException(ex.Message, ex));
                    return;
                }
                handler?.Invoke(messages, null);
            });
        }
    }
}
