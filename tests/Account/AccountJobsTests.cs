/*
 * Drives the account features of ApplicationLogic against the HTTP server held by AppFixture:
 * chat, Facebook login, share and logout, the web dialogs, the what's-new, about and stats
 * windows, debug logging and start-up checks. The constructor points the chat and Facebook roots
 * at paths under that server. Capturing subscribes to the app's message and web-dialog events only
 * while an action runs, collecting text in _messages and the last dialog spec in _dialog. Navigate
 * replays that spec in a WebDialogGUI as if its browser had reached an address, and LoginRedirect
 * uses both to build the address a login would end at.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using Core.ActionTracking;
using Core.InAppMessaging;
using Core.WebDialog;
using LantaRel;
using log4net;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using SendBird;
using Xunit;

namespace Tests.Account
{
    /// <summary>
    /// Chat, the Facebook account, the web dialogs and the Help and start-up windows.
    /// </summary>
    [Collection("App")]
    public class AccountJobsTests
    {
        private readonly AppFixture _fixture;
        /// <summary>
        /// Each entry reads "title: message". xUnit makes a new instance per test, so the list
        /// starts empty in each one.
        /// </summary>
        private readonly List<string> _messages = new List<string>();
        /// <summary>
        /// Holds the last spec the app asked to open. Each capture overwrites it, so tests read it
        /// right after the call that opened it.
        /// </summary>
        private WebDialogSpec _dialog;

        public AccountJobsTests(AppFixture fixture)
        {
            _fixture = fixture;
            // The chained assignment gives ChatManager and SendBirdClient the same /chat root.
            ChatManager.PlatformApiRootUrl = SendBirdClient.ApiRoot = fixture.ServerRoot + "/chat";
            FacebookManager.FacebookGraphUrlRoot = fixture.ServerRoot + "/facebook/";
        }

        /// <summary>
        /// Polls up to 150 times at 100 ms, about 15 seconds, then checks once more so the result
        /// reflects the last state even when the loop ran out.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 150 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        private string Post(string pathAndQuery, string contentType, byte[] body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = contentType;
                // The reply is decoded as UTF-8. WebClient throws WebException on an error status,
                // so a failing admin call fails the test.
                return System.Text.Encoding.UTF8.GetString(client.UploadData(_fixture.ServerRoot + pathAndQuery, "POST", body));
            }
        }

        private string PostJson(string path, JObject body)
        {
            return Post(path, "application/json", System.Text.Encoding.UTF8.GetBytes(body.ToString()));
        }

        /// <summary>
        /// Runs action with the app's message boxes and web dialogs captured.
        /// </summary>
        private void Capturing(System.Action action)
        {
            // Every message box is answered OK, so code that asks the user returns without
            // waiting.
            ApplicationLogic.ShowMessageEventHandler onMessage = (title, message, type, buttons) => { _messages.Add(title + ": " + message); return MessageResult.OK; };
            FacebookManager.OpenWebDialogEventHandler onDialog = spec => _dialog = spec;
            _fixture.App.ShowMessageEvent += onMessage;
            _fixture.App.OpenWebDialogEvent += onDialog;
            // The handlers are removed in finally so that a failing assertion inside action does
            // not leave them attached to the shared app, where later calls would keep filling this
            // instance's fields.
            try
            {
                action();
            }
            finally
            {
                _fixture.App.ShowMessageEvent -= onMessage;
                _fixture.App.OpenWebDialogEvent -= onDialog;
            }
        }

        /// <summary>
        /// The web dialog as the program opens it, told that its browser arrived at url; true when
        /// the dialog closed.
        /// </summary>
        private static bool Navigate(ApplicationLogic app, WebDialogSpec spec, string url)
        {
            using (var dialog = new WebDialogGUI(app, spec))
            {
                dialog.Show();
                // WebBrowserNavigated is non-public, so it is invoked through reflection with a
                // null sender and event arguments carrying url, as if the browser had reached that
                // address.
                typeof(WebDialogGUI).GetMethod("WebBrowserNavigated", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(dialog, new object[] { null, new WebBrowserNavigatedEventArgs(new Uri(url)) });
                // Visible being false after the call is taken to mean that the dialog closed.
                return !dialog.Visible;
            }
        }

        /// <summary>
        /// A Facebook account at the stand-in and the redirect address its login dialog would end at.
        /// </summary>
        private string LoginRedirect(string name, string email, byte[] picture)
        {
            // The admin endpoint creates the account from the query string and takes the picture
            // bytes as the body. A null picture sends an empty body, and a null email leaves the
            // parameter out. The JSON reply carries the token and the expiry used below.
            JObject account = JObject.Parse(Post("/facebook/admin/users?name=" + Uri.EscapeDataString(name) + (email != null ? "&email=" + Uri.EscapeDataString(email) : ""), "image/png", picture ?? new byte[0]));
            Capturing(() => _fixture.App.ConnectToFacebook());
            Assert.Equal(WebDialogActions.FacebookLogin, _dialog.Action);
            // The state value of the login URL is copied into the redirect so that it matches the
            // request the app opened.
            string state = Utils.ParseQueryString(_dialog.URL, true)["state"];
            // Token, expiry and state go in the fragment after /#, which is the shape of a token
            // login redirect.
            return FacebookManager.RedirectUrl + "/#access_token=" + account["access_token"] + "&expires_in=" + account["expires_in"] + "&state=" + state;
        }

        [Fact]
        public void AChatUserIsMadeItsMessagesAreKeptAndSupportsReplyAndTypingArrive()
        {
            // Eight random hex digits make the user new on each run, so DoesUserExist starts out
            // false.
            string userId = "WIN_1.0.0.0_chat" + Guid.NewGuid().ToString("N").Substring(0, 8) + "_1700000000";
            Assert.False(ChatManager.DoesUserExist(userId));
            Assert.True(ChatManager.CreateUser(userId));
            Assert.True(ChatManager.DoesUserExist(userId));

            var sent = new List<ChatMessage>();
            var history = new List<ChatMessage>();
            var received = new List<ChatMessage>();
            var typing = new List<string>();
            // Binding to the user's channel happens only once a connection reports a user.
            ChatManager.ChatClientConnectionFinishedEventHandler onConnected = (user, other) => { if (user != null) ChatManager.BindToMyChannel(); };
            ChatManager.SendMessageFinishedEventHandler onSent = (message, ok) => { if (ok) sent.Add(message); };
            ChatManager.MessageHistoryRequestFinishedEventHandler onHistory = messages => history.AddRange(messages ?? new List<ChatMessage>());
            ChatManager.MessageReceivedEventHandler onReceived = message => received.Add(message);
            ChatManager.TypingStatusChangedEventHandler onTyping = status => typing.Add(status);
            ChatManager.ChatClientConnectionFinishedEvent += onConnected;
            ChatManager.SendMessageFinishedEvent += onSent;
            ChatManager.MessageHistoryRequestFinishedEvent += onHistory;
            ChatManager.MessageReceivedEvent += onReceived;
            ChatManager.TypingStatusChangedEvent += onTyping;
            // ChatManager's events and connection are static, so all handlers are removed and
            // Cleanup runs in finally to keep them from outliving the test.
            try
            {
                ChatManager.Init(userId);
                Assert.True(WaitFor(() => ChatManager.Connected));
                Assert.True(ChatManager.SendMessage("Hello support"));
                Assert.True(WaitFor(() => sent.Count == 1));
                Assert.True(ChatManager.RequestMessageHistory());
                Assert.True(WaitFor(() => history.Any(m => m.MessageContent == "Hello support" && ChatManager.IsMe(m.FromUser))));
                // Draining the queue here leaves only the admin's reply in it for the Single()
                // check below.
                ChatManager.TakeQueuedMessages();

                // Posts a message from the admin user into the user's channel. The reply gives the
                // channel_url used for the typing call.
                JObject reply = JObject.Parse(PostJson("/chat/admin/messages", new JObject { ["user_id"] = userId, ["sender_id"] = ChatManager.ChatAdminUserID, ["message"] = "How can we help?" }));
                Assert.True(WaitFor(() => received.Any(m => m.MessageContent == "How can we help?")));
                Assert.Equal(1, ChatManager.UnreadMessageCount);
                Assert.Equal("How can we help?", ChatManager.TakeQueuedMessages().Single().MessageContent);
                Assert.True(ChatManager.MarkMessagesAsRead());
                // Reading is confirmed on the server side, by waiting until the channel's unread
                // count drops to zero.
                Assert.True(WaitFor(() => ChatManager.GetChannels(userId).Single().unread_message_count == 0));

                // Typing by the admin id should reach the client as the status text "<id> is
                // typing..".
                PostJson("/chat/group_channels/" + reply["channel_url"] + "/typing", new JObject { ["user_ids"] = new JArray(ChatManager.ChatAdminUserID) });
                Assert.True(WaitFor(() => typing.Contains(ChatManager.ChatAdminUserID + " is typing..")));
            }
            finally
            {
                ChatManager.ChatClientConnectionFinishedEvent -= onConnected;
                ChatManager.SendMessageFinishedEvent -= onSent;
                ChatManager.MessageHistoryRequestFinishedEvent -= onHistory;
                ChatManager.MessageReceivedEvent -= onReceived;
                ChatManager.TypingStatusChangedEvent -= onTyping;
                ChatManager.Cleanup();
            }
        }

        [Fact]
        public void AFacebookLoginFromTheRedirectConnectsSharesAndDisconnects()
        {
            ApplicationLogic app = _fixture.App;
            var png = new MemoryStream();
            // An 8 by 8 PNG is used as the profile picture, so the avatar file saved after login
            // can be compared byte for byte.
            using (var bitmap = new Bitmap(8, 8)) bitmap.Save(png, ImageFormat.Png);
            string redirect = LoginRedirect("Fay Booker", "fay@example.org", png.ToArray());

            // Navigating to the redirect completes the login, and the message box it raises is
            // captured.
            Capturing(() => Assert.True(Navigate(app, _dialog, redirect)));

            Assert.Contains("Facebook connected: Sollavan has been connected to your Facebook account", _messages);
            Assert.True(app.IsConnectedToFacebook());
            // ProfileId -1 means no profile, as the asserts after logout show, so a connected
            // account must have a non-negative id.
            Assert.True(app.GetApplicationSettings().ProfileId > -1);
            Assert.Equal("Fay Booker", app.GetAutoSyncProfileFriendlyName());
            Assert.Equal(png.ToArray(), File.ReadAllBytes(app.GetAutoSyncProfileAvatar()));

            Capturing(() => app.ShareApplicationOnFacebook());
            Assert.Equal(WebDialogActions.FacebookShare, _dialog.Action);
            Assert.StartsWith("https://www.facebook.com/dialog/feed?", _dialog.URL);

            Capturing(() => app.DisconnectFromFacebook());
            Assert.Equal(WebDialogActions.FacebookLogout, _dialog.Action);
            // Logout completes when the logout dialog reaches the bare redirect address, after
            // which the connection and profile are cleared.
            Capturing(() => Assert.True(Navigate(app, _dialog, FacebookManager.RedirectUrl + "/")));
            Assert.False(app.IsConnectedToFacebook());
            Assert.Equal(-1, app.GetApplicationSettings().ProfileId);
            Assert.Equal("Not connected", app.GetAutoSyncProfileFriendlyName());
        }

        [Theory]
        [InlineData(null, "Email address is required for a Sollavan account.")]
        [InlineData("bad-token", "Please try again.")]
        public void AFacebookLoginWithoutAnEmailOrWithABadTokenFailsWithTheCodesMessage(string badToken, string expected)
        {
            string redirect = LoginRedirect("No Mail", null, null);
            // Prefixing the token with bad-token corrupts it. With badToken null, the account just
            // has no email.
            if (badToken != null) redirect = redirect.Replace("access_token=", "access_token=" + badToken);

            // The dialog closes at the redirect address even though the login failed.
            Capturing(() => Assert.True(Navigate(_fixture.App, _dialog, redirect)));

            // The message is a fixed lead line and the reason after a newline. StartsWith lets
            // further text follow.
            Assert.Contains(_messages, m => m.StartsWith("Login failed: Facebook login failed.\n" + expected));
            Assert.False(_fixture.App.IsConnectedToFacebook());
        }

        [Fact]
        public void FeedbackAndNewsletterOpenTheWebDialogWithTheAddressPostDataAndHeaders()
        {
            // Both dialogs post the URL-encoded app instance id as a form body.
            string postData = "AppInstanceID=" + StringHelper.URLEncode(_fixture.App.GetAppInstanceID());
            Capturing(() => _fixture.App.OpenSendFeedbackDialog());
            Assert.Equal(WebDialogActions.SendFeedback, _dialog.Action);
            Assert.Equal("http://www.musicvendor.example/GetFeedback", _dialog.URL);
            Assert.Equal(postData, _dialog.PostData);
            Assert.Equal("Content-Type: application/x-www-form-urlencoded", _dialog.Headers);
            // The feedback dialog also opens at a fixed size of 700 by 403.
            using (var dialog = new WebDialogGUI(_fixture.App, _dialog)) Assert.Equal(new Size(700, 403), dialog.Size);

            Capturing(() => _fixture.App.OpenNewsletterSignupDialog());
            Assert.Equal(WebDialogActions.NewsletterSignup, _dialog.Action);
            Assert.Equal("http://www.musicvendor.example/NewsletterSignup", _dialog.URL);
            Assert.Equal(postData, _dialog.PostData);
        }

        [Fact]
        public void AnUpdateShowsTheShippedWhatsNewTextOnceAndReleaseNotesAlways()
        {
            ApplicationLogic app = _fixture.App;
            // A very low LastActiveVersion makes the app see an update, so the shipped what's-new
            // file is returned.
            app.GetApplicationSettings().LastActiveVersion = "0.0.0.1";

            string text = app.GetWhatsNewText(true, true);

            Assert.Equal(File.ReadAllText(ConfigurationHelper.WhatsNewFilePath), text);
            using (var whatsNew = new WhatsNewGUI(text, app.GetApplicationSettings().PreviousVersion))
            {
                Assert.Contains("Sollavan gathers the newest tracks", ((RichTextBox)whatsNew.Controls.Find("WhatsNewTextBox", true).Single()).Text);
                Assert.Equal("0.0.0.1", whatsNew.Controls.Find("PreviousVersionLabel", true).Single().Text);
            }
            // The first call uses up the one-time text, so repeating it gives an empty string.
            // With the second argument false, the same text comes back.
            Assert.Equal("", app.GetWhatsNewText(true, true));
            Assert.Equal(text, app.GetWhatsNewText(true, false));
        }

        [Fact]
        public void AboutShowsTheVersion()
        {
            using (var about = new AboutGUI())
            {
                Assert.Equal("Sollavan " + typeof(AboutGUI).Assembly.GetName().Version, about.Controls.Find("ProductLabel", true).Single().Text);
                Assert.Equal("End User Licence Agreement", about.Controls.Find("EULALinkLabel", true).Single().Text);
            }
        }

        [Fact]
        public void DebugModeWritesDebugLinesToTheLogFileAndOffStopsThem()
        {
            bool before = _fixture.App.DebuggingModeEnabled();
            // Each line carries a fresh GUID so that text from earlier runs cannot satisfy the
            // checks.
            string logFile = Path.Combine(ConfigurationHelper.sConfigurationPath, "logs", "sollavan.log");
            ILog log = LogManager.GetLogger(typeof(ApplicationLogic));
            string on = "debug-on-" + Guid.NewGuid(), off = "debug-off-" + Guid.NewGuid();
            try
            {
                _fixture.App.SetDebugging(true);
                log.Debug(on);
                _fixture.App.SetDebugging(false);
                // This line is logged after debugging is turned off, so it must not reach the
                // file, while the first line must.
                log.Debug(off);

                string text = File.ReadAllText(logFile);
                Assert.Contains(on, text);
                Assert.DoesNotContain(off, text);
            }
            finally
            {
                // Restores the debug mode the shared app had before, whatever the checks did.
                _fixture.App.SetDebugging(before);
            }
        }

        [Fact]
        public void StatsShowTheHistoryCountAndTheShortlistActions()
        {
            // The unique title makes the history gain a new entry. The counts are compared with
            // the helpers' own figures rather than fixed numbers.
            var track = new DLL_Track("Stats " + Guid.NewGuid().ToString("N"), "Stats Artist", "", "Stats Label", new[] { "Techno" }, DateTime.Today, "http://127.0.0.1/preview.mp3", null);
            _fixture.App.GetTrackHistoryManager().AddTrackToHistory(track);

            using (var stats = new StatsGUI())
            {
                // Showing the form runs its Load before the controls are read.
                stats.Show();
                Assert.Equal(StatsHelper.GetListenedTrackCount().ToString(), stats.Controls.Find("TracksInHistory", true).Single().Text);
                Assert.Equal(ActionManager.GetAddToShortlistActions().Count, ((DataGridView)stats.Controls.Find("AddToShortlistActionView", true).Single()).RowCount);
            }
        }

        [Fact]
        public void StartupChecksWarnOfStaleExchangeRates()
        {
            string currency = _fixture.App.GetApplicationSettings().CurrencyCode;
            // One day past the threshold, so the stored refresh date counts as stale.
            DateTime old = DateTime.Now.AddDays(-ApplicationLogic.ExchangeRateStaleThesholdDays - 1);
            using (var db = new SqliteConnection("Data Source=" + Path.Combine(ConfigurationHelper.sConfigurationPath, "iso.s3db")))
            {
                db.Open();
                // One batch copies this currency's rows into a temp table, deletes them and
                // inserts a single EUR rate dated old. The temp table exists only on this
                // connection, so the restore must run on the same db.
                var backup = new SqliteCommand("create temp table RatesBackup as select * from ExchangeRates where SourceCode = @c; delete from ExchangeRates where SourceCode = @c; insert into ExchangeRates (SourceCode, TargetCode, Rate, LastRefreshed) values (@c, 'EUR', 1.1, @d)", db);
                backup.Parameters.AddWithValue("@c", currency);
                backup.Parameters.AddWithValue("@d", DatabaseManager.DateTimeToStringForDB(old));
                backup.ExecuteNonQuery();
                try
                {
                    Capturing(() => _fixture.App.StartupChecks());
                }
                finally
                {
                    // Puts the saved rows back even when the checks throw.
                    var restore = new SqliteCommand("delete from ExchangeRates where SourceCode = @c; insert into ExchangeRates select * from RatesBackup", db);
                    restore.Parameters.AddWithValue("@c", currency);
                    restore.ExecuteNonQuery();
                }
            }
            // The warning quotes the refresh date in long date format, and it is checked after the
            // rows are restored.
            Assert.Contains(_messages, m => m.StartsWith("Warning: The exchange rates for your currency have not been refreshed since " + old.ToLongDateString()));
        }
    }
}
