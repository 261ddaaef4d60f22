/*
 * Displays a one-to-one chat in a modal WinForms dialog and drives the chat connection through the
 * static ChatManager events. The connection runs as a chain: a finished client connection triggers
 * BindToMyChannel, a finished channel connection requests 100 history messages, and the history
 * result replaces the panel's contents. Any handler may run off the UI thread, so every control
 * update goes through a method that re-invokes itself on the UI thread. _chatUiVisible is set by
 * ShowDialog and cleared on closing, and it decides whether incoming history and messages are
 * rendered. _lastMessageDateRendered decides when a date header row is inserted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Core.InAppMessaging;


namespace LantaRel
{
    public class ChatGUI : Form
    {
        #region Constructors (1) 

        /// <summary>
        /// Subscribes to the static events before any connection attempt so the results of Init are
        /// caught. With an empty or null user id it shows a prompt instead of connecting. The send
        /// controls start enabled only if ChatManager is already connected.
        /// </summary>
        public ChatGUI(string userId)
        {
            _userId = userId;
            InitializeComponent();

            // Static events keep this form reachable until Dispose removes these same handlers.
            ChatManager.ChatClientConnectionFinishedEvent += HandleChatClientConnectionFinishedEvent;
            ChatManager.ChatChannelConnectionFinishedEvent += HandleChatChannelConnectionFinishedEvent;
            ChatManager.MessageHistoryRequestFinishedEvent += HandleMessageHistoryRequestFinishedEvent;
            ChatManager.SendMessageFinishedEvent += HandleSendMessageFinishedEvent;
            ChatManager.MessageReceivedEvent += HandleMessageReceivedEvent;
            ChatManager.StatusReceivedEvent += HandleStatusReceivedEvent;
            ChatManager.TypingStatusChangedEvent += HandleTypingStatusChangedEvent;
            if (!string.IsNullOrEmpty(_userId))
            {
                // Init is called only when the service is not connected; its outcome arrives later
                // through HandleChatClientConnectionFinishedEvent.
                if (!ChatManager.ConnectedToService)
                {
                    ShowSystemMessage("Connecting..");
                    // attempt to refresh connection 
                    ChatManager.Init(_userId, null);
                }
            }
            else
            {
                ShowSystemMessage("Connect Sollavan to Facebook to use the chat");
            }
            ToggleSendMessageControls(ChatManager.Connected);
        }

        #endregion Constructors 

        #region Methods (20) 

        // Public Methods (2) 

        /// <summary>
        /// Shows the chat as a modal dialog, marks all chat messages as read
        /// </summary>
        public DialogResult ShowDialog()
        {
            // This declaration hides Form.ShowDialog rather than overriding it, so these steps run
            // only when it is called through a ChatGUI reference. The flag is set first so that
            // handlers firing during the modal loop render their messages.
            _chatUiVisible = true;
            ChatManager.BackgroundMode(false);
            RefreshMessageHistoryPanel();
            ToggleSendMessageControls(ChatManager.Connected);
            ChatManager.MonitorStatus(true);
            return base.ShowDialog();
        }

        /// <summary>
        /// Refreshes message history panel and controls according to current connection status
        /// </summary>
        public void RefreshMessageHistoryPanel()
        {
            // Nothing happens when the queue is empty; queued messages are marked read once they
            // are rendered.
            if (ChatManager.QueuedMessageCount > 0)
            {
                UpdateMessageHistoryPanel(ChatManager.TakeQueuedMessages(), true);
            }
        }


        #endregion Methods 

        #region Fields (11) 

        private readonly string _userId;
    
        /// <summary>
        /// True only between ShowDialog and FormClosing.
        /// </summary>
        private bool _chatUiVisible;
        // Used to slightly optimize performance so we don't add dates all the time
        private DateTime _lastMessageDateRendered = DateTime.MinValue;

        private IContainer components;
        private TableLayoutPanel ChatLayoutPanel;
        private TextBox MessageToSend;
        private Button SendMessageButton;
        private FlowLayoutPanel MessageHistoryPanel;
        private Label OtherUserStatusLabel;
        private Label OtherUserTypingStatusLabel;



        #endregion Fields 

        #region Delegates and Events (7) 

    
    
        // Delegates (6) 

        private delegate void ClearMessageHistoryPanelCallback();


        private delegate void ClearMessageToSendControlCallback();


        private delegate void ToggleSendMessageControlsCallback(bool enabled);


        /// <summary>
        /// Mirrors UpdateMessageHistoryPanel's signature so the method can re-invoke itself through
        /// Invoke.
        /// </summary>
        private delegate void UpdateMessageHistoryPanelCallback(List<ChatMessage> messages, bool markMessagesRead = false);


        private delegate void UpdateStatusLabelCallback(string status);


        private delegate void UpdateTypingStatusLabelCallback(string status);

        #endregion Delegates and Events 

        #region Methods (20) 

        // Private Methods (20) 

        /// <summary>
        /// Clears message history panel
        /// </summary>
        private void ClearMessageHistoryPanel()
        {
            // Invoke blocks the calling thread until the UI thread has run the call again, with
            // InvokeRequired then false.
            if (InvokeRequired)
            {
                var cb = new ClearMessageHistoryPanelCallback(ClearMessageHistoryPanel);
                Invoke(cb, new object[] {});
            }
            else
            {
                MessageHistoryPanel.Controls.Clear();
                // Resetting to MinValue makes the next rendered message start with a date header.
                _lastMessageDateRendered = DateTime.MinValue;
            }
        }

        /// <summary>
        /// A null list is ignored. An empty list shows "No messages yet" and skips marking messages
        /// read. Otherwise the list is reversed in place, so its last element is added first at the
        /// top of the top-down panel.
        /// </summary>
        private void UpdateMessageHistoryPanel(List<ChatMessage> messages, bool markMessagesRead = false)
        {
            if (InvokeRequired)
            {
                var cb = new UpdateMessageHistoryPanelCallback(UpdateMessageHistoryPanel);
                Invoke(cb, messages, markMessagesRead);
            }
            else
            {
                if (messages != null)
                {
                    if (messages.Count == 0)
                    {
                        ShowSystemMessage("No messages yet");
                    }
                    else
                    {
                        messages.Reverse();

                        foreach (var message in messages)
                        {
                            var localDateTimeSent = message.UtcDateTimeSent.ToLocalTime();
                            // Only calendar dates are compared: with 10 Mar 23:50 last rendered, a
                            // message at 11 Mar 00:05 adds a header, but one at 10 Mar 08:00 does
                            // not.
                            if (localDateTimeSent.Date > _lastMessageDateRendered.Date)
                            {
                                MessageHistoryPanel.Controls.Add(CreateChatMessageDateControl(localDateTimeSent));
                            }
                            var messageControl = CreateChatMessageControl(message);
                            MessageHistoryPanel.Controls.Add(messageControl);
                            // Keeps the newest row visible as each message is appended.
                            MessageHistoryPanel.ScrollControlIntoView(messageControl);
                            _lastMessageDateRendered = localDateTimeSent;
                        }
                        if (markMessagesRead)
                        {
                            ChatManager.MarkMessagesAsRead();
                        }
                    }
                }
            }
        }


        private void ToggleSendMessageControls(bool enabled)
        {
            if (InvokeRequired)
            {
                var cb = new ToggleSendMessageControlsCallback(ToggleSendMessageControls);
                Invoke(cb, new object[] {enabled});
            }
            else
            {
                MessageToSend.Enabled = enabled;
                SendMessageButton.Enabled = enabled;
            }
        }

        private void ClearMessageToSendControl()
        {
            if (InvokeRequired)
            {
                var cb = new ClearMessageToSendControlCallback(ClearMessageToSendControl);
                Invoke(cb, new object[] {});
            }
            else
            {
                MessageToSend.Text = "";
            }
        }

        private void UpdateStatusLabel(string status)
        {
            if (InvokeRequired)
            {
                var cb = new UpdateStatusLabelCallback(UpdateStatusLabel);
                Invoke(cb, status);
            }
            else
            {
                OtherUserStatusLabel.Text = status;
            }
        }

        private void UpdateTypingStatusLabel(string status)
        {
            if (InvokeRequired)
            {
                var cb = new UpdateTypingStatusLabelCallback(UpdateTypingStatusLabel);
                Invoke(cb, status);
            }
            else
            {
                OtherUserTypingStatusLabel.Text = status;
            }
        }


        /// <summary>
        /// A null userId means the client connection yielded no user, so the channel step is
        /// skipped.
        /// </summary>
        private void HandleChatClientConnectionFinishedEvent(string userId, string otherUserId)
        {
            if (userId != null)
            {
                ShowSystemMessage("Finding channel..");
                ChatManager.BindToMyChannel();
            }
        }

        private void HandleChatChannelConnectionFinishedEvent(string channelName)
        {
            // Both a channel name and a live connection are required before history is requested.
            // Status monitoring starts here only if the dialog is open, because ShowDialog starts
            // it otherwise.
            if ((!string.IsNullOrEmpty(channelName)) && (ChatManager.Connected))
            {
                ShowSystemMessage("Getting messages..");
                ChatManager.RequestMessageHistory(100);
                if (_chatUiVisible)
                {
                    ChatManager.MonitorStatus(true);
                }
            }
        }
        
        private void HandleMessageHistoryRequestFinishedEvent(List<ChatMessage> messages)
        {
            // While the dialog is hidden the history is dropped, but the send controls are still
            // updated below.
            if ((messages != null) && (_chatUiVisible))
            {
                // Clearing first replaces progress texts such as "Getting messages.." with the
                // history.
                ClearMessageHistoryPanel();
                UpdateMessageHistoryPanel(messages, true);
            }
            ToggleSendMessageControls(ChatManager.Connected);
        }

        /// <summary>
        /// On success the sent message is appended and the input cleared. On failure an error box
        /// is shown and the typed text stays.
        /// </summary>
        private void HandleSendMessageFinishedEvent(ChatMessage message, bool successful)
        {
            if (successful)
            {
                UpdateMessageHistoryPanel(new List<ChatMessage> { message });
                ClearMessageToSendControl();
            }
            else
            {
                GUIHelper.ShowMessage("Chat", "Failed sending message", Core.MessageType.Error, Core.MessageButtons.OK);
            }
            // Re-enables the controls that HandleSendMessageButtonClick disabled, if the
            // connection is still up.
            ToggleSendMessageControls(ChatManager.Connected);
        }

        private void HandleMessageReceivedEvent(ChatMessage message)
        {
            // Messages that arrive while the dialog is hidden are not rendered here.
            if (_chatUiVisible)
            {
                UpdateMessageHistoryPanel(new List<ChatMessage> { message }, true);
            }
        }

        private void HandleTypingStatusChangedEvent(string typingStatus)
        {
            UpdateTypingStatusLabel(typingStatus);
        }

        private void HandleStatusReceivedEvent(string status)
        {
            UpdateStatusLabel(status);
        }

        private void HandleSendMessageButtonClick(object sender, EventArgs e)
        {
            // Controls are disabled only when SendMessage accepts the text, and stay disabled
            // until SendMessageFinishedEvent arrives.
            if (ChatManager.SendMessage(MessageToSend.Text))
            {
                ToggleSendMessageControls(false);
            }
        }

        private void HandleChatGUIFormClosing(object sender, FormClosingEventArgs e)
        {
            // Stops rendering by the event handlers and returns ChatManager to background mode
            // with status monitoring off.
            _chatUiVisible = false;
            ChatManager.BackgroundMode(true);
            ChatManager.MonitorStatus(false);
        }

        private void HandleMessageToSendTextChanged(object sender, EventArgs e)
        {
            // Clearing the box after a send sets empty text, which does not count as typing.
            if (!String.IsNullOrEmpty(MessageToSend.Text))
            {
                ChatManager.SetIsTyping();
            }
        }



        /// <summary>
        /// Header text uses the current culture's long date pattern.
        /// </summary>
        private static Control CreateChatMessageDateControl(DateTime date)
        {
            var messageText = date.ToLongDateString();
            var label = new Label
            {
                Text = messageText,
                Width = 300,
                AutoSize = true,
                Margin = new Padding(2, 2, 2, 5)
            };
            return label;
        }

        private static Control CreateChatMessageControl(ChatMessage message)
        {
            // Short time pattern lowercased, so "3:05 PM" becomes "3:05 pm". The result reads
            // "3:05 pm - Name: hello"; messages without FromUser, such as system messages, get no
            // name prefix.
            var time = message.UtcDateTimeSent.ToLocalTime()
                .ToString("t", CultureInfo.CurrentUICulture).ToLower();
            var from = "";
            if (message.FromUser != null)
            {
                from = String.Format("{0}: ", ChatManager.GetDisplayName(message.FromUser));
            }
            var messageText = String.Format("{0} - {1}{2}", time, from, message.MessageContent);
            var label = new Label
            {
                Text = messageText,
                Width = 300,
                AutoSize = true,
                Margin = new Padding(2, 2, 2, 5)
            };
            return label;
        }

        /// <summary>
        /// Goes through the same rendering path as real messages, so it can add a date header and
        /// moves _lastMessageDateRendered, but it is never marked read.
        /// </summary>
        private void ShowSystemMessage(string messageContent)
        {
            var systemMessage = new ChatMessage
            {
                UtcDateTimeSent = DateTime.Now,
                Type = ChatMessageType.System,
                FromUser = null,
                MessageContent = messageContent
            };
            UpdateMessageHistoryPanel(new List<ChatMessage> { systemMessage });
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Removes the same seven handlers added in the constructor so the static events no
            // longer reference this form.
            if (disposing)
            {
                ChatManager.ChatClientConnectionFinishedEvent -= HandleChatClientConnectionFinishedEvent;
                ChatManager.ChatChannelConnectionFinishedEvent -= HandleChatChannelConnectionFinishedEvent;
                ChatManager.MessageHistoryRequestFinishedEvent -= HandleMessageHistoryRequestFinishedEvent;
                ChatManager.SendMessageFinishedEvent -= HandleSendMessageFinishedEvent;
                ChatManager.MessageReceivedEvent -= HandleMessageReceivedEvent;
                ChatManager.StatusReceivedEvent -= HandleStatusReceivedEvent;
                ChatManager.TypingStatusChangedEvent -= HandleTypingStatusChangedEvent;
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Four rows: status label (30 px), history panel (70%, spanning both columns), typing
        /// label (30 px), then the input box and Send button (30%), with the button column fixed at
        /// 90 px.
        /// </summary>
        private void InitializeComponent()
        {
            ChatLayoutPanel = new TableLayoutPanel();
            MessageToSend = new TextBox();
            SendMessageButton = new Button();
            MessageHistoryPanel = new FlowLayoutPanel();
            OtherUserStatusLabel = new Label();
            OtherUserTypingStatusLabel = new Label();
            ChatLayoutPanel.SuspendLayout();
            SuspendLayout();
            ChatLayoutPanel.ColumnCount = 2;
            ChatLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            ChatLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            ChatLayoutPanel.Controls.Add(MessageToSend, 0, 3);
            ChatLayoutPanel.Controls.Add(SendMessageButton, 1, 3);
            ChatLayoutPanel.Controls.Add(MessageHistoryPanel, 0, 1);
            ChatLayoutPanel.Controls.Add(OtherUserStatusLabel, 0, 0);
            ChatLayoutPanel.Controls.Add(OtherUserTypingStatusLabel, 0, 2);
            ChatLayoutPanel.Dock = DockStyle.Fill;
            ChatLayoutPanel.Location = new Point(0, 0);
            ChatLayoutPanel.Name = "ChatLayoutPanel";
            ChatLayoutPanel.RowCount = 4;
            ChatLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            ChatLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 70F));
            ChatLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            ChatLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 30F));
            ChatLayoutPanel.Size = new Size(405, 310);
            ChatLayoutPanel.TabIndex = 0;
            MessageToSend.Dock = DockStyle.Fill;
            MessageToSend.Location = new Point(3, 238);
            MessageToSend.Multiline = true;
            MessageToSend.Name = "MessageToSend";
            MessageToSend.Size = new Size(309, 69);
            MessageToSend.TabIndex = 0;
            MessageToSend.TextChanged += HandleMessageToSendTextChanged;
            SendMessageButton.Anchor = AnchorStyles.Right;
            SendMessageButton.Location = new Point(327, 261);
            SendMessageButton.Name = "SendMessageButton";
            SendMessageButton.Size = new Size(75, 23);
            SendMessageButton.TabIndex = 1;
            SendMessageButton.Text = "Send";
            SendMessageButton.UseVisualStyleBackColor = true;
            SendMessageButton.Click += HandleSendMessageButtonClick;
            MessageHistoryPanel.AutoScroll = true;
            MessageHistoryPanel.BackColor = Color.White;
            ChatLayoutPanel.SetColumnSpan(MessageHistoryPanel, 2);
            MessageHistoryPanel.Dock = DockStyle.Fill;
            MessageHistoryPanel.FlowDirection = FlowDirection.TopDown;
            MessageHistoryPanel.Location = new Point(3, 33);
            MessageHistoryPanel.Name = "MessageHistoryPanel";
            MessageHistoryPanel.Size = new Size(399, 169);
            MessageHistoryPanel.TabIndex = 2;
            MessageHistoryPanel.WrapContents = false;
            OtherUserStatusLabel.Anchor = AnchorStyles.Left;
            OtherUserStatusLabel.AutoSize = true;
            OtherUserStatusLabel.Location = new Point(3, 8);
            OtherUserStatusLabel.Name = "OtherUserStatusLabel";
            OtherUserStatusLabel.Size = new Size(0, 13);
            OtherUserStatusLabel.TabIndex = 3;
            OtherUserTypingStatusLabel.Anchor = AnchorStyles.Left;
            OtherUserTypingStatusLabel.AutoSize = true;
            OtherUserTypingStatusLabel.Location = new Point(3, 213);
            OtherUserTypingStatusLabel.Name = "OtherUserTypingStatusLabel";
            OtherUserTypingStatusLabel.Size = new Size(0, 13);
            OtherUserTypingStatusLabel.TabIndex = 4;
            ClientSize = new Size(405, 310);
            Controls.Add(ChatLayoutPanel);
            MinimizeBox = false;
            Name = "ChatGUI";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Chat";
            FormClosing += HandleChatGUIFormClosing;
            ChatLayoutPanel.ResumeLayout(false);
            ChatLayoutPanel.PerformLayout();
            ResumeLayout(false);
        }
        #endregion Methods 
    }
}
