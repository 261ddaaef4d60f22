// Stand-in for the SendBird chat .NET SDK (outside code no package registry serves here).
// SendBirdClient: connects a user to the chat REST server (root URL from appSettings
// "SendBirdApiRoot") and, while connected, polls the known channels every 2 s so that new
// messages, and changes in who else is typing, reach the registered ChannelHandlers as the SDK's
// real-time events would.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SendBird
{
    public class SendBirdClient
    {
        public delegate void ConnectHandler(User user, SendBirdException e);

        public delegate void DisconnectHandler();

        public class ConnectionHandler
        {
            public Action OnReconnectStarted { get; set; }

            public Action OnReconnectSucceeded { get; set; }

            public Action OnReconnectFailed { get; set; }
        }

        public class ChannelHandler
        {
            public Action<BaseChannel, BaseMessage> OnMessageReceived { get; set; }

            public Action<GroupChannel> OnTypingStatusUpdated { get; set; }
        }

        private const int PollIntervalMilliseconds = 2000;

        /// <summary>
        /// Failed polls in a row (about 10 s) after which reconnecting is given up.
        /// </summary>
        private const int MaxFailedPolls = 5;

        private static readonly object Sync = new object();
        private static readonly Dictionary<string, ConnectionHandler> ConnectionHandlers = new Dictionary<string, ConnectionHandler>();
        private static readonly Dictionary<string, ChannelHandler> ChannelHandlers = new Dictionary<string, ChannelHandler>();
        private static readonly Dictionary<string, GroupChannel> Channels = new Dictionary<string, GroupChannel>();
        private static Timer _pollTimer;
        private static int _polling;
        private static int _failedPolls;

        /// <summary>
        /// Root URL of the chat REST server; appSettings "SendBirdApiRoot" or the public one.
        /// </summary>
        public static string ApiRoot { get; set; } = RestClient.ApiRootFromSettings();

        public static string AppId { get; private set; }

        public static User CurrentUser { get; private set; }

        public static void Init(string appId)
        {
            AppId = appId;
        }

        public static void AddConnectionHandler(string id, ConnectionHandler handler)
        {
            lock (Sync)
            {
                ConnectionHandlers[id] = handler;
            }
        }

        public static void AddChannelHandler(string id, ChannelHandler handler)
        {
            lock (Sync)
            {
                ChannelHandlers[id] = handler;
            }
        }

        public static void RemoveChannelHandler(string id)
        {
            lock (Sync)
            {
                ChannelHandlers.Remove(id);
            }
        }

        /// <summary>
        /// Reads the user from /users/{user_id}, creating it when the server does not know it, then
        /// starts polling.
        /// </summary>
        public static void Connect(string userId, ConnectHandler handler)
        {
            RunAsync(() =>
            {
                User user;
                try
                {
                    JToken json;
                    try
                    {
                        json = RestClient.Send("GET", "/users/" + RestClient.Segment(userId));
                    }
                    catch (SendBirdException e) when (RestClient.IsNotFound(e))
                    {
                        json = RestClient.Send("POST", "/users", new { user_id = userId, nickname = "", profile_url = "" });
                    }
                    user = User.FromJson(json) ?? throw new SendBirdException($"No user in the answer for [{userId}]");
                }
                catch (Exception ex)
                {
                    handler?.Invoke(null, ex as SendBirdException ?? new SendBirdException(ex.Message, ex));
                    return;
                }

                lock (Sync)
                {
                    CurrentUser = user;
                    _failedPolls = 0;
                    _pollTimer?.Dispose();
                    _pollTimer = new Timer(Poll, null, PollIntervalMilliseconds, PollIntervalMilliseconds);
                }
                handler?.Invoke(user, null);
            });
        }

        public static void Disconnect(DisconnectHandler handler)
        {
            StopPolling();
            lock (Sync)
            {
                CurrentUser = null;
                Channels.Clear();
            }
            handler?.Invoke();
        }

        internal static void RunAsync(Action action)
        {
            Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("SendBird stand-in: " + ex);
                }
            });
        }

        /// <summary>
        /// Returns the one channel object kept for this channel_url, updated from the JSON; a
        /// channel seen for the first time gets messages from now on.
        /// </summary>
        internal static GroupChannel TrackChannel(JToken json)
        {
            var url = (string)json["channel_url"] ?? throw new SendBirdException("No channel_url in the answer");
            GroupChannel channel;
            bool added = false;
            lock (Sync)
            {
                if (!Channels.TryGetValue(url, out channel))
                {
                    channel = new GroupChannel { Url = url };
                    Channels[url] = channel;
                    added = true;
                }
            }
            channel.UpdateFrom(json);
            if (added)
            {
                channel.NoteHistoryEnd();
            }
            return channel;
        }

        internal static void RaiseTypingStatusUpdated(GroupChannel channel)
        {
            foreach (var handler in SnapshotChannelHandlers())
            {
                Notify(() => handler.OnTypingStatusUpdated?.Invoke(channel));
            }
        }

        /// <summary>
        /// Calls one handler; what it throws is logged and does not keep the event from the others.
        /// </summary>
        private static void Notify(Action call)
        {
            try
            {
                call();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("SendBird stand-in handler: " + ex);
            }
        }

        private static List<ChannelHandler> SnapshotChannelHandlers()
        {
            lock (Sync)
            {
                return ChannelHandlers.Values.ToList();
            }
        }

        private static List<ConnectionHandler> SnapshotConnectionHandlers()
        {
            lock (Sync)
            {
                return ConnectionHandlers.Values.ToList();
            }
        }

        private static void StopPolling()
        {
            lock (Sync)
            {
                _pollTimer?.Dispose();
                _pollTimer = null;
            }
        }

        private static void Poll(object state)
        {
            // A slow server must not stack polls on top of each other.
            if (Interlocked.Exchange(ref _polling, 1) == 1)
            {
                return;
            }

            try
            {
                var me = CurrentUser;
                List<GroupChannel> channels;
                lock (Sync)
                {
                    channels = Channels.Values.ToList();
                }
                if (me == null || channels.Count == 0)
                {
                    return;
                }

                var received = new List<KeyValuePair<GroupChannel, BaseMessage>>();
                try
                {
                    foreach (var channel in channels)
                    {
                        received.AddRange(channel.PollNewMessages(me.UserId).Select(m => new KeyValuePair<GroupChannel, BaseMessage>(channel, m)));
                        // Who else is typing comes with the channel (raised by UpdateFrom when it changes).
                        channel.UpdateFrom(RestClient.Send("GET", channel.ChannelPath + "?show_member=true&show_read_receipt=true"));
                    }
                }
                catch (WebException)
                {
                    // No answer from the server: the connection counts as lost.
                    _failedPolls++;
                    if (_failedPolls == 1)
                    {
                        SnapshotConnectionHandlers().ForEach(h => h.OnReconnectStarted?.Invoke());
                    }
                    else if (_failedPolls >= MaxFailedPolls)
                    {
                        StopPolling();
                        SnapshotConnectionHandlers().ForEach(h => h.OnReconnectFailed?.Invoke());
                    }
                    return;
                }

                if (_failedPolls > 0)
                {
                    _failedPolls = 0;
                    SnapshotConnectionHandlers().ForEach(h => h.OnReconnectSucceeded?.Invoke());
                }

                foreach (var item in received)
                {
                    foreach (var handler in SnapshotChannelHandlers())
                    {
                        Notify(() => handler.OnMessageReceived?.Invoke(item.Key, item.Value));
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("SendBird stand-in poll: " + ex);
            }
            finally
            {
                Interlocked.Exchange(ref _polling, 0);
            }
        }
    }
}
