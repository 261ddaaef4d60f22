/*
 * Wraps the SendBird chat SDK and its REST API behind one static class that holds a single user's
 * connection, bound group channel and typing state. Init stores the safe user ids, starts the SDK
 * and connects. A channel is then bound with BindToChannel or BindToMyChannel, and only after that
 * can messages be sent, history loaded or read state marked. SDK callbacks update the shared
 * static fields and re-raise results as the public events, and in background mode they also fill a
 * display queue that callers drain with TakeQueuedMessages. Two timers drive periodic
 * member-status refreshes and the automatic end of the typing notification.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Timers;
using APICommon;
using APICommon.Common;
using log4net;
using Newtonsoft.Json;
using SendBird;

namespace Core.InAppMessaging
{
    public static class ChatManager
    {
        public delegate void ChatChannelConnectionFinishedEventHandler(string channelName);

        public delegate void ChatClientConnectionFinishedEventHandler(string userId, string otherUserId);

        public delegate void MessageHistoryRequestFinishedEventHandler(List<ChatMessage> messages);

        public delegate void MessageReceivedEventHandler(ChatMessage message);

        /// <summary>
        /// initialMessageLoad is true when history results are queued and false for a single live
        /// message, and messageCount is how many were just added to the queue.
        /// </summary>
        public delegate void MessagesInQueueEventHandler(bool initialMessageLoad, int messageCount);

        /// <summary>
        /// successful is false when the SDK reports an error for the send, and the message is still
        /// passed so the caller can match it.
        /// </summary>
        public delegate void SendMessageFinishedEventHandler(ChatMessage message, bool successful);

        public delegate void StatusReceivedEventHandler(string status);

        public delegate void TypingStatusChangedEventHandler(string typingStatus);

        /// <summary>
        /// Root of the chat REST API: appSettings "SendBirdApiRoot" (the one the SDK uses), else the public one.
        /// </summary>
        public static string PlatformApiRootUrl { get; set; } = ConfigurationManager.AppSettings["SendBirdApiRoot"] ?? "https://api.sendbird.com/v3";

        /// <summary>
        /// Application id passed to SendBirdClient.Init before any connection is made.
        /// </summary>
        private const string AppID = "YOUR_SENDBIRD_APP_ID";
        /// <summary>
        /// Sent as the Api-Token header on every REST call made through SendRestRequest.
        /// </summary>
        private const string ApiToken = "YOUR_SENDBIRD_API_TOKEN";

        /// <summary>
        /// Upper bound on the length of ids produced by GetSafeUserId.
        /// </summary>
        private const int MaxIdLength = 80;

        /// <summary>
        /// MessageCharactersRemaining subtracts the message length from this, so a 1003-character
        /// message gives -3 and fails MessageContentIsValid.
        /// </summary>
        private const int MaxMessageCharacterLength = 1000;

        /// <summary>
        /// Throttle limits checked together in SendingThrottled: a send is refused once any one
        /// window already holds its limit.
        /// </summary>
        private const int MaxMessagesPerTenSeconds = 4;

        private const int MaxMessagesPerMinute = 15;

        private const int MaxMessagesPerTenMinutes = 30;

        /// <summary>
        /// Period of the status refresh after its first tick, converted to milliseconds in
        /// HandleStatusRefreshTimerElapsed.
        /// </summary>
        private const int StatusRefreshSeconds = 10;

        /// <summary>
        /// The typing timer fires this many seconds after the last SetIsTyping call and then ends
        /// the typing notification.
        /// </summary>
        private const int SendTypingStoppedAfterSeconds = 5;

        public const int DefaultMessageCount = 100;

        /// <summary>
        /// Fallback name returned by GetDisplayName when a member has no nickname.
        /// </summary>
        public const string DefaultNickname = "Sollavan User";

        /// <summary>
        /// Key under which the message and typing channel handler is added on bind and removed on
        /// disconnect.
        /// </summary>
        public const string ChannelListenerKey = "ChannelListener1";

        public const string ChatAdminUserID = "Jordan (Sollavan)";

        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Holds the safe form of the id, as returned by GetSafeUserId, and is compared against
        /// member ids to tell this user apart from others.
        /// </summary>
        private static string _userId;

        /// <summary>
        /// Tracks whether StartTyping has been sent, so repeated SetIsTyping calls do not resend
        /// it.
        /// </summary>
        private static bool _userIdIsTyping;

        /// <summary>
        /// Set by the connect, disconnect and reconnect callbacks, and read by Connected and
        /// DisconnectUser.
        /// </summary>
        private static bool _connectedToService;

        /// <summary>
        /// The channel all sends, history loads, read marks and event filters act on; null until a
        /// bind succeeds.
        /// </summary>
        private static GroupChannel _connectedToChannel;

        private static string _otherUserId;

        /// <summary>
        /// Newest send time first, because SendMessage inserts at index 0; SendingThrottled counts
        /// entries against the time windows.
        /// </summary>
        private static readonly List<DateTime> MessageSendTimes = new List<DateTime>();

        private static readonly Timer StatusRefreshTimer = new Timer();

        private static readonly Timer TypingStoppedTimer = new Timer();

        /// <summary>
        /// Messages waiting for display: single live messages are inserted at the front and history
        /// batches are appended at the end.
        /// </summary>
        private static readonly List<ChatMessage> MessageDisplayQueue = new List<ChatMessage>();

        /// <summary>
        /// While true, received messages and loaded history are also pushed into
        /// MessageDisplayQueue, in addition to raising the events.
        /// </summary>
        private static bool _backgroundMode = true;

        public static event ChatClientConnectionFinishedEventHandler ChatClientConnectionFinishedEvent;

        public static event ChatChannelConnectionFinishedEventHandler ChatChannelConnectionFinishedEvent;

        public static event MessageHistoryRequestFinishedEventHandler MessageHistoryRequestFinishedEvent;

        public static event SendMessageFinishedEventHandler SendMessageFinishedEvent;

        public static event MessageReceivedEventHandler MessageReceivedEvent;

        public static event MessagesInQueueEventHandler MessagesInQueueEvent;

        public static event StatusReceivedEventHandler StatusReceivedEvent;

        public static event TypingStatusChangedEventHandler TypingStatusChangedEvent;

        /// <summary>
        /// Wires both timers once; the status timer's interval is set later by MonitorStatus and
        /// its handler.
        /// </summary>
        static ChatManager()
        {
            StatusRefreshTimer.Elapsed += HandleStatusRefreshTimerElapsed;
            TypingStoppedTimer.Elapsed += HandleTypingStoppedTimerElapsed;
            TypingStoppedTimer.Interval = SendTypingStoppedAfterSeconds * 1000;
        }

        /// <summary>
        /// Requires both the service connection and a bound channel, so it is false during
        /// reconnection even if a channel is still held.
        /// </summary>
        public static bool Connected => _connectedToService && _connectedToChannel != null;

        public static bool ConnectedToService { get { return _connectedToService; } private set { _connectedToService = value; } }

        public static int UnreadMessageCount => _connectedToChannel == null ? 0 : _connectedToChannel.UnreadMessageCount;

        public static int QueuedMessageCount => MessageDisplayQueue.Count;

        public static int UserCountInChannel => Connected ? _connectedToChannel.MemberCount : 0;

        #region Public Methods

        /// <summary>
        /// Starting with a 1 ms interval makes the first refresh run almost at once; the elapsed
        /// handler then switches the interval to 10 000 ms for later ticks.
        /// </summary>
        public static void MonitorStatus(bool active)
        {
            if (active)
            {
                // Stopping first means that calling this again while active restarts the cycle
                // from the quick first tick.
                if (StatusRefreshTimer.Enabled)
                {
                    StatusRefreshTimer.Stop();
                }

                StatusRefreshTimer.AutoReset = true;
                StatusRefreshTimer.Interval = 1;
                StatusRefreshTimer.Start();
            }
            else
            {
                StatusRefreshTimer.Stop();
            }
        }

        /// <summary>
        /// Controls whether incoming messages and history are also queued for later retrieval.
        /// </summary>
        public static void BackgroundMode(bool inBackground)
        {
            _backgroundMode = inBackground;
        }

        public static int MessageCharactersRemaining(string message)
        {
            return MaxMessageCharacterLength - message.Length;
        }

        /// <summary>
        /// The id is converted to its safe form first, so callers can pass the raw id.
        /// </summary>
        public static bool DoesUserExist(string userId)
        {
            userId = GetSafeUserId(userId);

            try
            {
                var myUrl = PlatformApiRootUrl + $"/users/{userId}";
                var response = SendRestRequest(myUrl, "GET", "");

                // The body is parsed before the status is checked, and any exception from the
                // request or parse makes the method return false.
                var dict = JSONHelper.JSONToDictionary(response.asString);
                // Returns true only for a 200 response whose user_id field equals the safe id.
                if (response.statusCode == HttpStatusCode.OK && dict.ContainsKey("user_id") && dict["user_id"].Equals(userId))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Example: "a+b/c" becomes "a b_c", and "+abc+" becomes " abc " and then "_abc_" once both
        /// edge spaces are swapped.
        /// </summary>
        public static string GetSafeUserId(string suggestedId)
        {
            // Replace any +'s with spaces as these don't pass SendBird regex validation
            suggestedId = suggestedId.Replace('+', ' ');

            // Also replace /'s for the same reason
            suggestedId = suggestedId.Replace('/', '_');

            // Remove any characters from the front of the string in excess of the maximum (shouldn't be the case)
            if (suggestedId.Length > MaxIdLength)
            {
                LogWriter.Debug($"UserId length exceeds maximum of [{MaxIdLength}], using last characters");
                suggestedId = suggestedId.Substring(suggestedId.Length - (MaxIdLength + 1), MaxIdLength);
            }

            // If the string begins with a space swap it for an underscore
            if (suggestedId.StartsWith(" "))
            {
                suggestedId = "_" + suggestedId.Substring(1, suggestedId.Length - 1);
            }

            // If the string ends with a space swap it for an underscore
            if (suggestedId.EndsWith(" "))
            {
                suggestedId = suggestedId.Substring(0, suggestedId.Length - 1) + "_";
            }
            return suggestedId;
        }

        /// <summary>
        /// Turns every space back into '+' and every underscore into '/', so "a b_c" returns to
        /// "a+b/c".
        /// </summary>
        public static string GetOriginalIdFromSafeUserId(string safeUserId)
        {
            safeUserId = safeUserId.Replace(' ', '+');
            safeUserId = safeUserId.Replace('_', '/');

            return safeUserId;
        }

        /// <summary>
        /// Hands back the result of ObjectCopier.Clone on the queue and then empties the queue, so
        /// a message is not returned by two successive calls.
        /// </summary>
        public static List<ChatMessage> TakeQueuedMessages()
        {
            var result = ObjectCopier.Clone(MessageDisplayQueue);
            MessageDisplayQueue.Clear();
            return result;
        }

        /// <summary>
        /// Appends to the end of the queue and raises no MessagesInQueueEvent, unlike the private
        /// queue helpers.
        /// </summary>
        public static void QueueMessages(List<ChatMessage> messages)
        {
            MessageDisplayQueue.AddRange(messages);
        }

        /// <summary>
        /// StartTyping is sent only when moving from not typing to typing, but the timer is
        /// restarted on every call, so the end of typing is sent five seconds after the last call.
        /// </summary>
        public static void SetIsTyping()
        {
            if (!_userIdIsTyping && _connectedToChannel != null)
            {
                _connectedToChannel.StartTyping();
                _userIdIsTyping = true;
            }

            // Added this in as it seems the typing notification doesn't stop if you leave the client not typing for a while
            TypingStoppedTimer.Stop();
            TypingStoppedTimer.Start();
        }

        /// <summary>
        /// EndTyping is sent whenever a channel is bound, even if no StartTyping was sent, and the
        /// pending timer is cancelled.
        /// </summary>
        public static void SetNotTyping()
        {
            if (_userIdIsTyping)
            {
                _userIdIsTyping = false;
            }

            if (_connectedToChannel != null)
            {
                _connectedToChannel.EndTyping();
            }

            TypingStoppedTimer.Stop();
        }

        /// <summary>
        /// Posts a body holding only the safe user_id and returns true only on a 200 response;
        /// other codes are logged with the response text.
        /// </summary>
        public static bool CreateUser(string suggestedUserId)
        {
            try
            {
                suggestedUserId = GetSafeUserId(suggestedUserId);

                var myUrl = PlatformApiRootUrl + "/users";
                var userCreationData = new CreateUserRequestBody { user_id = suggestedUserId };

                var body = JsonConvert.SerializeObject(userCreationData);
                var response = SendRestRequest(myUrl, "POST", body);

                if (response.statusCode == HttpStatusCode.OK)
                {
                    return true;
                }

                LogWriter.Error($"Failed creating user [{suggestedUserId}] Code[{response.statusCode.ToString()}] Response[{response.asString}]");
            }
            catch (Exception e)
            {
                LogWriter.Error((ErrorHandler.ExtractExceptionInfo(e, "Failed creating chat user")));
                return false;
            }

            return false;
        }

        /// <summary>
        /// With no userId every group channel is listed, otherwise only that user's channels.
        /// </summary>
        public static List<ChatChannel> GetChannels(string userId = null)
        {
            try
            {
                string myUrl = string.IsNullOrEmpty(userId) 
                    ? $"{PlatformApiRootUrl}/group_channels" 
                    : $"{PlatformApiRootUrl}/users/{userId}/my_group_channels";

                var response = SendRestRequest(myUrl, "GET", "");

                // Three outcomes: the parsed list on 200, null on any exception, and an empty list
                // for any other status code.
                if (response.statusCode == HttpStatusCode.OK)
                {
                    var responseText = response.asString;

                    try
                    {
                        var responseObject = JsonConvert.DeserializeObject<GetChannelsResponse>(responseText);
                        return responseObject.channels;
                    }
                    catch (Exception e)
                    {
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Exception raised while trying to parse JSON GetChannels data"));
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Exception raised while trying to request GetChannels data"));
                return null;
            }

            return new List<ChatChannel>();
        }

        #endregion

        #region Automatic sequence (user id comes from SDK)

        /// <summary>
        /// Order matters: ids are stored before Connect reads them, and the reconnect handler is
        /// registered before connecting so reconnect events are caught. Empty ids leave any earlier
        /// stored values in place.
        /// </summary>
        public static void Init(string userId, string otherUserId = null)
        {
            LogWriter.Info("Initialising Chat Manager");

            SetUserId(userId);
            SetOtherUserId(otherUserId);

            var connectionHandler = new SendBirdClient.ConnectionHandler
            {
                OnReconnectFailed = HandleReconnectFailedEvent, OnReconnectStarted = HandleReconnectStartedEvent, OnReconnectSucceeded = HandleReconnectSucceededEvent
            };

            SendBirdClient.Init(AppID);
            SendBirdClient.AddConnectionHandler("ThisUserConnectionHandler", connectionHandler);

            ConnectUser();
        }

        /// <summary>
        /// The channel is named after the other user when one is set, otherwise after this user.
        /// </summary>
        public static void BindToChannel()
        {
            BindToChannel(!string.IsNullOrEmpty(_otherUserId) ? _otherUserId : _userId);
        }

        /// <summary>
        /// Empty channels are included so a channel with no messages yet can still be found; the
        /// result goes to HandleMyGroupChannelListQueryResult.
        /// </summary>
        public static void BindToMyChannel()
        {
            var query = GroupChannel.CreateMyGroupChannelListQuery();
            query.IncludeEmpty = true;
            query.Next(HandleMyGroupChannelListQueryResult);
        }

        /// <summary>
        /// Typing is ended first, while the channel is still reachable, and then the connection is
        /// closed.
        /// </summary>
        public static void Cleanup()
        {
            SetNotTyping();
            DisconnectUser();
        }

        #endregion

        #region Sending messages

        /// <summary>
        /// True means the send was issued, not that it succeeded; the outcome arrives through
        /// SendMessageFinishedEvent. The send time is recorded at issue, so a failed send still
        /// counts toward the limits.
        /// </summary>
        public static bool SendMessage(string messageContent)
        {
            if (MessageContentIsValid(messageContent) && Connected && !SendingThrottled())
            {
                SetNotTyping();
                _connectedToChannel.SendUserMessage(messageContent, HandleSendMessageResult);
                MessageSendTimes.Insert(0, DateTime.Now);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Example: with four sends in the last ten seconds, the ten-second count reaches 4 and the
        /// next send is refused. The loop stops at the first entry that brings any window to its
        /// limit.
        /// </summary>
        private static bool SendingThrottled()
        {
            var result = false;

            var messagesSentInLastTenSeconds = 0;
            var messagesSentInLastMinute = 0;
            var messagesSentInLastTenMinutes = 0;

            var now = DateTime.Now;

            foreach (var messageSendTime in MessageSendTimes)
            {
                if (messageSendTime >= now.AddSeconds(-10))
                {
                    messagesSentInLastTenSeconds++;
                }

                if (messageSendTime >= now.AddMinutes(-1))
                {
                    messagesSentInLastMinute++;
                }

                if (messageSendTime >= now.AddMinutes(-10))
                {
                    messagesSentInLastTenMinutes++;
                }

                if (messagesSentInLastTenSeconds >= MaxMessagesPerTenSeconds ||
                    messagesSentInLastMinute >= MaxMessagesPerMinute ||
                    messagesSentInLastTenMinutes >= MaxMessagesPerTenMinutes)
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// messageContent must not be null, because Trim is called on it first; whitespace-only
        /// text and text over 1000 characters are both rejected.
        /// </summary>
        public static bool MessageContentIsValid(string messageContent)
        {
            return !string.IsNullOrEmpty(messageContent.Trim()) && 
                   !(MessageCharactersRemaining(messageContent) < 0);
        }

        #endregion

        #region Reading messages

        /// <summary>
        /// Returns false without querying when not connected; otherwise the loaded messages arrive
        /// later through HandleLoadPreviousMessageListResult.
        /// </summary>
        public static bool RequestMessageHistory(int messageCount = DefaultMessageCount)
        {
            if (!Connected)
            {
                return false;
            }

            var messageListQuery = _connectedToChannel.CreatePreviousMessageListQuery();
            messageListQuery.Load(messageCount, true, HandleLoadPreviousMessageListResult);

            return true;
        }

        public static bool MarkMessagesAsRead()
        {
            if (!Connected)
            {
                return false;
            }

            _connectedToChannel.MarkAsRead();

            return true;
        }

        #endregion

        #region Users

        /// <summary>
        /// user must not be null; the check compares against the stored safe id.
        /// </summary>
        public static bool IsMe(ChatUser user)
        {
            return user.UserId.Equals(_userId);
        }

        /// <summary>
        /// Checks in order: null user, this user ("Me"), nickname, then DefaultNickname.
        /// </summary>
        public static string GetDisplayName(ChatUser user)
        {
            if (user == null) return null;

            if (user.UserId.Equals(_userId))
            {
                return "Me";
            }

            if (!string.IsNullOrEmpty(user.Nickname))
            {
                return user.Nickname;
            }

            return DefaultNickname;
        }

        #endregion

        #region Event raising

        private static void RaiseChatStatusReceivedEvent(string status)
        {
            StatusReceivedEvent?.Invoke(status);
        }

        #endregion

        #region Helper functions

        private static string GetDisplayName(User user)
        {
            return GetDisplayName(new ChatUser(user));
        }

        /// <summary>
        /// Any type other than GET goes through the body-sending path with the body encoded as
        /// UTF-8 bytes; both paths send the Api-Token header.
        /// </summary>
        private static RestResponse SendRestRequest(string url, string type, string body)
        {
            if (type.ToLower().Equals("get"))
            {
                return ApiUtils.SendGetRestRequest(url, body, "application / json, charset = utf8", new Dictionary<string, string> { { "Api-Token", ApiToken } });
            }

            return ApiUtils.SendRestRequest(url, type, Encoding.UTF8.GetBytes(body), "application / json, charset = utf8", new Dictionary<string, string> { { "Api-Token", ApiToken } });
        }

        #endregion

        #region Authorise and Connect

        private static void SetUserId(string userId)
        {
            if (!string.IsNullOrEmpty(userId))
            {
                _userId = GetSafeUserId(userId);
            }
        }

        private static void SetOtherUserId(string userId)
        {
            if (!string.IsNullOrEmpty(userId))
            {
                _otherUserId = GetSafeUserId(userId);
            }
        }

        /// <summary>
        /// Does nothing without a stored user id; the result arrives in HandleConnectionEvent.
        /// </summary>
        private static void ConnectUser()
        {
            if (!string.IsNullOrEmpty(_userId))
            {
                LogWriter.Debug($"Connecting using UserId[{_userId}]");
                SendBirdClient.Connect(_userId, HandleConnectionEvent);
            }
        }

        #endregion

        #region Channel binding and removal

        /// <summary>
        /// Reads SendBirdClient.CurrentUser, so the user must be connected before this runs. The
        /// other user is added as a member only when one is set, and the result arrives in
        /// HandleChannelCreation.
        /// </summary>
        private static void BindToChannel(string channelName)
        {
            LogWriter.Debug($"Binding to channel [{channelName}]");

            if (!string.IsNullOrEmpty(channelName))
            {
                var users = new List<string> {SendBirdClient.CurrentUser.UserId};

                if (!string.IsNullOrEmpty(_otherUserId))
                {
                    users.Add(_otherUserId);
                }

                GroupChannel.CreateChannelWithUserIds(users, true, channelName, null, null, HandleChannelCreation);
            }
        }

        #endregion

        #region Connection removal functions

        /// <summary>
        /// The channel handler is removed before disconnecting so no message or typing callbacks
        /// arrive for this key afterwards.
        /// </summary>
        private static void DisconnectUser()
        {
            if (ConnectedToService)
            {
                SendBirdClient.RemoveChannelHandler(ChannelListenerKey);
                SendBirdClient.Disconnect(HandleDisconnectionEvent);
            }
        }
        #endregion

        #region Event raising handlers

        /// <summary>
        /// Live messages go to the front of the queue, and listeners are told one message was
        /// added.
        /// </summary>
        private static void AddMessageToQueue(ChatMessage message)
        {
            MessageDisplayQueue.Insert(0, message);
            RaiseMessagesInQueueEvent(false, 1);
        }

        private static void AddMessagesToQueue(IReadOnlyCollection<ChatMessage> messages, bool initialLoad)
        {
            MessageDisplayQueue.AddRange(messages);
            RaiseMessagesInQueueEvent(initialLoad, messages.Count);
        }

        private static void RaiseChatClientConnectionFinishedEvent(string userId, string otherUserId)
        {
            ChatClientConnectionFinishedEvent?.Invoke(userId, otherUserId);
        }

        /// <summary>
        /// The message and typing handler is registered only when a channel is bound, so those
        /// callbacks can use _connectedToChannel. The public event is raised either way, with null
        /// on failure.
        /// </summary>
        private static void RaiseChatChannelConnectionFinishedEvent(string channelName)
        {
            if (_connectedToChannel != null)
            {
                var channelHandler = new SendBirdClient.ChannelHandler { OnMessageReceived = HandleMessageReceivedEvent, OnTypingStatusUpdated = HandleTypingStatusUpdatedEvent };
                SendBirdClient.AddChannelHandler(ChannelListenerKey, channelHandler);
            }
            ChatChannelConnectionFinishedEvent?.Invoke(channelName);
        }

        private static void RaiseTypingStatusChangedEvent(string typingStatus)
        {
            TypingStatusChangedEvent?.Invoke(typingStatus);
        }

        private static void RaiseMessageReceivedEvent(ChatMessage message)
        {
            MessageReceivedEvent?.Invoke(message);
        }

        private static void RaiseMessagesInQueueEvent(bool initialMessageLoad, int messageCount)
        {
            MessagesInQueueEvent?.Invoke(initialMessageLoad, messageCount);
        }

        private static void RaiseSendMessageFinishedEvent(ChatMessage message, bool successful)
        {
            SendMessageFinishedEvent?.Invoke(message, successful);
        }

        /// <summary>
        /// Work is done only if someone listens or background mode will queue the result. A null
        /// list is passed straight on as null and nothing is queued.
        /// </summary>
        private static void RaiseMessageHistoryRequestFinishedEvent(IEnumerable<BaseMessage> messages)
        {
            if (MessageHistoryRequestFinishedEvent != null || _backgroundMode)
            {
                if (messages == null)
                {
                    MessageHistoryRequestFinishedEvent?.Invoke(null);
                    return;
                }

                var chatMessages = new List<ChatMessage>();
                foreach (var message in messages)
                {
                    // The exact type check keeps only plain user messages; anything else is left
                    // out of the history.
                    if (message.GetType() == typeof(UserMessage) && message is UserMessage userMessage)
                    {
                        var messageReceiptCount = _connectedToChannel.GetReadReceipt(userMessage);
                        var chatMessage = new ChatMessage(userMessage, messageReceiptCount);
                        chatMessages.Add(chatMessage);
                    }
                }

                // In background mode the history batch is appended with initialLoad true, and the
                // event is still raised afterwards.
                if (_backgroundMode)
                {
                    AddMessagesToQueue(chatMessages, true);
                }

                MessageHistoryRequestFinishedEvent?.Invoke(chatMessages);
            }
        }

        #endregion

        #region SendBird event handlers

        /// <summary>
        /// On failure both ids are passed as null, which is how subscribers can tell a failed
        /// connect from a successful one.
        /// </summary>
        private static void HandleConnectionEvent(User user, SendBirdException e)
        {
            if (e != null)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Chat connect failed"));
                ConnectedToService = false;
                RaiseChatClientConnectionFinishedEvent(null, null);
                return;
            }


            LogWriter.Info("Chat connected to service successfully");
            LogWriter.Debug($"ChatManagerUserID[{_userId}]");
            LogWriter.Debug($"SendBirdUserID[{user.UserId}]");
            _connectedToService = true;

            RaiseChatClientConnectionFinishedEvent(_userId, _otherUserId);
        }

        /// <summary>
        /// On failure the bound channel is cleared, so Connected turns false and sends and history
        /// requests are refused.
        /// </summary>
        private static void HandleChannelCreation(GroupChannel channel, SendBirdException e)
        {
            if (e != null)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed creating channel"));
                _connectedToChannel = null;
                RaiseChatChannelConnectionFinishedEvent(null);
                return;
            }

            _connectedToChannel = channel;
            LogWriter.Info($"Channel [{_connectedToChannel.Name}] created successfully");

            RaiseChatChannelConnectionFinishedEvent(_connectedToChannel.Name);
        }

        /// <summary>
        /// A failed refresh raises a null status; otherwise a description is built from the channel
        /// members.
        /// </summary>
        private static void HandleGroupChannelRefreshEvent(SendBirdException e)
        {
            if (e != null)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Channel refresh failed"));
                RaiseChatStatusReceivedEvent(null);
                return;
            }

            string statusDescription = null;

            if (_connectedToChannel != null)
            {
                // Every member other than this user overwrites the description, so with several
                // other members the last one listed wins.
                foreach (var user in _connectedToChannel.Members)
                {
                    if (!user.UserId.Equals(_userId))
                    {
                        switch (user.ConnectionStatus)
                        {
                            case User.UserConnectionStatus.Nonavailable:
                                statusDescription = $"{GetDisplayName(user)} status is unavailable";
                                break;
                            case User.UserConnectionStatus.Online:
                                statusDescription = $"{GetDisplayName(user)} is online";
                                break;
                            case User.UserConnectionStatus.Offline:
                                // LastSeenAt is read as epoch milliseconds, converted to UTC, then
                                // to local time, and shown as time since last seen.
                                statusDescription = $"{GetDisplayName(user)} is offline [last seen {GeneralHelper.ConvertDateToTimeSinceString(
                                    GeneralHelper.ConvertEpochMillisecondsToUtcDateTime(user.LastSeenAt).ToLocalTime())}]";
                                break;
                        }
                    }
                }
            }

            // Covers a channel with no other members and statuses the switch does not handle.
            if (string.IsNullOrEmpty(statusDescription))
            {
                statusDescription = "Waiting for status";
            }

            RaiseChatStatusReceivedEvent(statusDescription);
        }

        /// <summary>
        /// Messages are matched to the bound channel by name; only user messages are turned into
        /// ChatMessage and raised, and others are dropped.
        /// </summary>
        private static void HandleMessageReceivedEvent(BaseChannel baseChannel, BaseMessage baseMessage)
        {
            if (baseChannel.Name.Equals(_connectedToChannel.Name))
            {
                LogWriter.Debug($"Message Received [{_connectedToChannel.Name}]");

                ChatMessage chatMessage;

                if (baseMessage.GetType() == typeof(UserMessage) && baseMessage is UserMessage userMessage)
                {
                    var messageReceiptCount = _connectedToChannel.GetReadReceipt(userMessage);
                    chatMessage = new ChatMessage(userMessage, messageReceiptCount);
                }
                else
                {
                    return;
                }

                // In background mode the message is also queued at the front, and
                // MessageReceivedEvent is raised in both modes.
                if (_backgroundMode)
                {
                    AddMessageToQueue(chatMessage);
                }

                RaiseMessageReceivedEvent(chatMessage);
            }
        }

        /// <summary>
        /// Matches the channel by URL, reports the first typing member who is not this user, and
        /// otherwise raises an empty string so the typing text is cleared.
        /// </summary>
        private static void HandleTypingStatusUpdatedEvent(GroupChannel groupChannel)
        {
            if (_connectedToChannel.Url.Equals(groupChannel.Url))
            {
                var members = groupChannel.TypingMembers;

                foreach (var user in members)
                {
                    // We only want to see the typing status of the other user
                    if (!user.UserId.Equals(_userId))
                    {
                        RaiseTypingStatusChangedEvent($"{GetDisplayName(new ChatUser(user))} is typing..");
                        return;
                    }
                }

                RaiseTypingStatusChangedEvent("");
            }
        }

        /// <summary>
        /// The second argument fills the place of the read-receipt count used elsewhere: member
        /// count on failure and member count minus one on success, so in a two-member channel that
        /// is 2 or 1.
        /// </summary>
        private static void HandleSendMessageResult(UserMessage message, SendBirdException e)
        {
            if (e != null)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed sending message"));
                RaiseSendMessageFinishedEvent(new ChatMessage(message, _connectedToChannel.MemberCount), false);
            }
            else
            {
                LogWriter.Debug($"Message [{message.Message}] sent successfully");
                RaiseSendMessageFinishedEvent(
                    new ChatMessage(message, _connectedToChannel.MemberCount - 1), true);
            }
        }

        /// <summary>
        /// A failed load raises the history event with null, so listeners can tell it apart from an
        /// empty list.
        /// </summary>
        private static void HandleLoadPreviousMessageListResult(List<BaseMessage> messages, SendBirdException e)
        {
            if (e != null)
            {
                LogWriter.Error($"{ErrorHandler.ExtractExceptionInfo(e, "Failed getting previous messages")}");
                RaiseMessageHistoryRequestFinishedEvent(null);
            }
            else
            {
                LogWriter.Debug($"Loaded [{messages.Count}] previous messages successfully");
                RaiseMessageHistoryRequestFinishedEvent(messages);
            }
        }

        /// <summary>
        /// Binds to the first returned channel. When the list is empty a new channel is requested
        /// and null is raised at once; the creation callback later raises the event again with the
        /// real name.
        /// </summary>
        private static void HandleMyGroupChannelListQueryResult(List<GroupChannel> channels, SendBirdException e)
        {
            if (e != null)
            {
                LogWriter.Error($"{ErrorHandler.ExtractExceptionInfo(e, "Failed getting \"my\" group channels")}");
                RaiseChatChannelConnectionFinishedEvent(null);
            }
            else
            {
                LogWriter.Debug($"Loaded [{channels.Count}] \"my\" group channels successfully");

                if (channels.Count > 0)
                {
                    _connectedToChannel = channels[0];
                    RaiseChatChannelConnectionFinishedEvent(_connectedToChannel.Name);
                    LogWriter.Debug($"Bound to channel [{_connectedToChannel.Name}]");
                    return;
                }
                else
                {
                    // No channel yet: this user's own channel is made, where support finds it
                    BindToChannel();
                }
                RaiseChatChannelConnectionFinishedEvent(null);
            }
        }

        /// <summary>
        /// Only the service flag is cleared; the bound channel object is kept.
        /// </summary>
        private static void HandleDisconnectionEvent()
        {
            LogWriter.Info("Chat disconnected");
            _connectedToService = false;
        }

        /// <summary>
        /// Starts a fresh connect with the stored id, whose result again goes through
        /// HandleConnectionEvent.
        /// </summary>
        private static void HandleReconnectFailedEvent()
        {
            ConnectUser();
        }

        /// <summary>
        /// Clearing the flag makes Connected false, so sends and history requests are refused while
        /// the SDK reconnects.
        /// </summary>
        private static void HandleReconnectStartedEvent()
        {
            _connectedToService = false;
        }

        private static void HandleReconnectSucceededEvent()
        {
            _connectedToService = true;
        }
        #endregion

        #region Timer event handlers

        /// <summary>
        /// Fires five seconds after the last SetIsTyping call, because that method restarts this
        /// timer every time.
        /// </summary>
        private static void HandleTypingStoppedTimerElapsed(object sender, ElapsedEventArgs e)
        {
            SetNotTyping();
        }

        /// <summary>
        /// Sets the steady interval on every tick, which replaces the 1 ms first interval set in
        /// MonitorStatus; the refresh result goes to HandleGroupChannelRefreshEvent.
        /// </summary>
        private static void HandleStatusRefreshTimerElapsed(object sender, ElapsedEventArgs e)
        {
            StatusRefreshTimer.Interval = StatusRefreshSeconds * 1000;

            if (_connectedToChannel != null)
            {
                _connectedToChannel.Refresh(HandleGroupChannelRefreshEvent);
            }
        }

        #endregion
    }
}
