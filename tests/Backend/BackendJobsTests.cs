/*
 * Tests the jobs that ApplicationLogic runs through its backend: the shared AppFixture app against
 * a local server process. Each test seeds that server through its admin paths with Post and checks
 * the result in the app or in the text that ServerState returns. The app, its settings and the
 * server are shared by every test in the "App" collection. Because of that, tracks get unique
 * titles, finally blocks undo changes, and asynchronous jobs are awaited with WaitFor or events.
 * ServerUpdateSettings lets UpdateManager read its update addresses from this server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Windows.Forms;
using APICommon;
using APICommon.ActionTracking;
using APICommon.AutoSync;
using APICommon.Common;
using APICommon.InAppMessaging;
using APICommon.Login;
using Core;
using Core.AutoSync;
using LantaRel;
using Xunit;
using Action = APICommon.ActionTracking.Action;

namespace Tests.Backend
{
    /// <summary>
    /// The jobs that run through the program's own backend, played by the fixture's stand-in server.
    /// </summary>
    [Collection("App")]
    public class BackendJobsTests
    {
        private readonly AppFixture _fixture;

        public BackendJobsTests(AppFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// A GUID is appended to the title so tracks from earlier tests or runs in the shared app
        /// never match. Each track gets one Beatport price and source.
        /// </summary>
        private static DLL_Track Track(string title)
        {
            var track = new DLL_Track(title + " " + Guid.NewGuid().ToString("N"), "Backend Artist", "", "Backend Label", new[] { "Techno" }, DateTime.Today, "http://127.0.0.1/preview.mp3", null);
            track.AddPrice("Beatport", new PriceData(1.49, "£", "GBP", "mp3", "cat-1"));
            track.AddSource("Beatport", "http://127.0.0.1/track/1");
            return track;
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart (about 10 s), and then checks once more, so a
        /// condition that turns true on the last sleep still passes. It returns false on timeout so
        /// Assert.True reports the failure.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        /// <summary>
        /// WebClient.UploadString sends the body as a POST to the server's path and returns the
        /// reply text.
        /// </summary>
        private string Post(string path, string body)
        {
            using (var client = new WebClient()) return client.UploadString(_fixture.ServerRoot + path, body);
        }

        /// <summary>
        /// The server's state as one text, which the tests search for substrings.
        /// </summary>
        private string ServerState()
        {
            using (var client = new WebClient()) return client.DownloadString(_fixture.ServerRoot + "/admin/state");
        }

        [Fact]
        public void SyncNowBringsAnotherInstancesShortlistAddAndListenedMarkAndSendsThisOnesShortlistAdd()
        {
            ApplicationLogic app = _fixture.App;
            // An instance ID that differs from the app's own, so actions pushed under it reach
            // this app as another copy's changes.
            string other = "WIN_1.0.0.0_othercopy_1700000000";
            int profile = DaldaTecLoginManager.LoginWithFacebook("fb-sync", "Sync DJ", "sync@example.org", app.GetAppInstanceID(), -1);
            var liked = Track("Liked there");
            var heard = Track("Heard there");
            var mine = Track("Liked here");
            // The playlist gets an XML clone of heard, so the listened flag checked below must
            // come from the synced action and not from a shared object.
            app.AddOrUpdateTracksToPlaylist(new List<DLL_Track> { ObjectCopier.CloneViaXml(heard), mine }, false);
            AutoSyncCommunicationManager.PushActions(other, profile, new List<Action> { new ActionSyncAddToShortlist(liked), new ActionSyncMarkListened(heard) });
            // Set on every finished poll; each WaitOne below consumes one signal.
            var polled = new AutoResetEvent(false);
            AutoSyncManager.AutoSyncPollFinishedEventHandler finished = () => polled.Set();
            ApplicationLogic.AutoSyncPollFinished += finished;
            // As the Settings dialog does: AutoSync must follow the copy of the settings it saves.
            DLL_Settings original = app.GetApplicationSettings();
            // The saved copy becomes the live settings object, so the profile set on the next line
            // is the one AutoSync reads.
            app.SetAndSaveApplicationSettings(ObjectCopier.Clone(original));
            app.GetApplicationSettings().ProfileId = profile;
            try
            {
                Assert.True(app.ToggleAutoSyncState(MessageResult.No));
                // Waits up to 10 s for the first poll, which pulls the two pushed actions.
                Assert.True(polled.WaitOne(10000));
                Assert.Contains(app.GetShortlistArray(), t => t.Title == liked.Title);
                Assert.True(app.GetPlaylistArray().Single(t => t.Title == heard.Title).Listened);

                app.LikePlaylistTrack(mine, true);
                app.DoAutoSync();
                Assert.True(polled.WaitOne(10000));
                // Pulling as the other instance shows whether this app's like was sent.
                Assert.Contains(AutoSyncCommunicationManager.PullActions(other, profile, 100, 100), a => a is ActionSyncAddToShortlist && ((DLL_Track)a.Data).Title == mine.Title);
            }
            finally
            {
                // Cleanup order matters: unsubscribe first, let any running poll finish before
                // AutoSync is toggled off, then restore the original settings and remove the
                // synced tracks.
                ApplicationLogic.AutoSyncPollFinished -= finished;
                WaitFor(() => !app.AutoSyncPollInProgress());
                app.ToggleAutoSyncState();
                app.SetAndSaveApplicationSettings(original);
                app.RemoveTracksFromShortlist(app.GetShortlistArray().Where(t => t.Title == liked.Title || t.Title == mine.Title).ToList(), false, false);
            }
        }

        [Fact]
        public void AMessageQueuedAtTheServerIsShownForThisPlatformOnlyAndItsReadStateGoesBack()
        {
            ApplicationLogic app = _fixture.App;
            // Two messages are queued, one aimed at the Mac desktop and one at all platforms. Only
            // the second may reach this app.
            var forMac = new InAppMessage("mac-" + Guid.NewGuid(), DateTime.Now, TargetPlatforms.MacDesktop, null, ExpirationCriterias.Read, DisplayCriterias.Immediate, "http://127.0.0.1/mac.html", DateTime.MinValue, new List<InAppMessageActionButton>());
            var forAll = new InAppMessage("all-" + Guid.NewGuid(), DateTime.Now, TargetPlatforms.All, null, ExpirationCriterias.Read, DisplayCriterias.Immediate, "http://127.0.0.1/all.html", DateTime.MinValue, new List<InAppMessageActionButton>());
            Post("/admin/InAppMessage", SerializerHelper.SerializeToXml(forMac));
            Post("/admin/InAppMessage", SerializerHelper.SerializeToXml(forAll));

            // Housekeeping fetches the queued messages from the server.
            app.Housekeeping();
            InAppMessage shown = app.GetInAppMessage();
            Assert.Equal(forAll.MessageID, shown.MessageID);
            // Clicking OK in the message form marks the message read, and the second Housekeeping
            // sends that read state back.
            using (var form = new InAppMessageGUI(app, shown))
            {
                form.Show();
                Application.DoEvents();
                ((Button)form.Controls.Find("OkButton", true)[0]).PerformClick();
            }
            app.Housekeeping();

            Assert.Null(app.GetInAppMessage());
            // The server records the message ID, its URL and the reading instance's ID in its
            // state text.
            Assert.Contains(forAll.MessageID + " " + forAll.MessageURL + " read by [" + app.GetAppInstanceID() + "]", ServerState());
        }

        [Fact]
        public void PopularTracksAndADJChartFromTheServerFillThePlaylist()
        {
            ApplicationLogic app = _fixture.App;
            var popular = Track("Popular");
            // A shortlist add pushed by a different instance under profile 999 is what the server
            // then offers as a popular track and as that profile's chart.
            AutoSyncCommunicationManager.PushActions("WIN_1.0.0.0_charter_1700000001", 999, new List<Action> { new ActionSyncAddToShortlist(popular) });

            app.GetPopularTracks(new List<string> { "Techno" });
            Assert.True(WaitFor(() => app.GetPlaylistArray().Any(t => t.Title == popular.Title)));
            // Waits until background jobs are idle, so the removal does not overlap the fetch that
            // filled the playlist.
            Assert.True(WaitFor(() => !BackgroundJobManager.IsProcessing(false)));
            app.RemoveTracksFromPlaylist(app.GetPlaylistArray().Where(t => t.Title == popular.Title).ToList(), false, false);
            Assert.True(WaitFor(() => !BackgroundJobManager.IsProcessing(false)));

            // Picks the single chart option whose value starts with the profile prefix of the
            // pushed action.
            var chart = app.GetDJChartOptions(new List<string> { "Techno" }).Cast<KeyValuePair<string, string>>().Single(o => o.Value.StartsWith("profile-999/"));
            app.GetTracksFromChart(chart.Value);
            Assert.True(WaitFor(() => app.GetPlaylistArray().Any(t => t.Title == popular.Title)));
            Assert.True(WaitFor(() => !BackgroundJobManager.IsProcessing(false)));
        }

        [Fact]
        public void AnAppReportReachesTheServerButNotWithoutAnEmailOrAProperDescription()
        {
            ApplicationLogic app = _fixture.App;
            // An empty email and a one-word description are both refused before anything is sent.
            Assert.False(app.SufficientApplicationReportContextInfo("", "The player stops after each track"));
            Assert.False(app.SufficientApplicationReportContextInfo("dj@example.org", "Broken"));
            Assert.True(app.SufficientApplicationReportContextInfo("dj@example.org", "The player stops after each track"));

            SendCrashReportResult result = app.SendApplicationReport("dj@example.org", "The player stops after each track");

            Assert.True(result.Successful, result.Message);
            // The server's state names the received report with this prefix.
            Assert.Contains("ThApplicationReport_", ServerState());
        }

        [Fact]
        public void TheUpdateCheckFindsANewerVersionAtTheServerButNotTheSameOrAnUnreadableOne()
        {
            var settings = (IEnvironmentSettings)new ServerUpdateSettings(_fixture.ServerRoot).GetTransparentProxy();
            try
            {
                // The server is given each version in turn: a newer one is found, the app's own
                // version is not, and an unreadable one is not either.
                Post("/admin/software?version=99.0.0.0", "");
                Assert.True(new UpdateManager(null, settings).UpdateIsAvailable());
                Post("/admin/software?version=" + ApplicationLogic.GetCodeVersion(), "");
                Assert.False(new UpdateManager(null, settings).UpdateIsAvailable());
                Post("/admin/software?version=soon", "");
                Assert.False(new UpdateManager(null, settings).UpdateIsAvailable());
            }
            finally
            {
                // Restores the version the other tests expect the server to hold.
                Post("/admin/software?version=1.0.0.0", "");
            }
        }

        [Fact]
        public void TheUpdateDownloadFinishesOnlyWhenThePackageWasSaved()
        {
            ApplicationLogic app = _fixture.App;
            new UpdateManager(null, (IEnvironmentSettings)new ServerUpdateSettings(_fixture.ServerRoot).GetTransparentProxy());
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            string target = System.IO.Path.Combine(_fixture.Home, "Setup.exe");
            ((UpdateManager)typeof(ApplicationLogic).GetField("_updateManager", flags).GetValue(app)).PrepareUpdate(target);
            // The private download method is called directly, so the test waits on no background
            // thread.
            var download = typeof(ApplicationLogic).GetMethod("BackgroundDownloadUpdate", flags);
            int finished = 0;
            ApplicationLogic.DownloadCompleteEventHandler done = () => finished++;
            app.DownloadCompleteEvent += done;
            try
            {
                // No package has been posted yet, so the download must not raise
                // DownloadCompleteEvent.
                download.Invoke(app, null);
                Assert.Equal(0, finished);
                // Posting a body makes it the package that the server serves.
                Post("/admin/software?version=1.0.0.0", "installer");
                download.Invoke(app, null);
                Assert.Equal(1, finished);
                // The saved file holds exactly the posted body.
                Assert.Equal("installer", System.IO.File.ReadAllText(target));
            }
            finally
            {
                app.DownloadCompleteEvent -= done;
            }
        }

        /// <summary>
        /// The program's EnvironmentSettings with the update addresses of the fixture's server.
        /// </summary>
        private sealed class ServerUpdateSettings : RealProxy
        {
            private readonly EnvironmentSettings _settings = new EnvironmentSettings();
            private readonly string _root;

            /// <summary>
            /// Based on IEnvironmentSettings, so GetTransparentProxy yields an object that
            /// implements that interface and sends every call to Invoke.
            /// </summary>
            public ServerUpdateSettings(string root) : base(typeof(IEnvironmentSettings))
            {
                _root = root;
            }

            /// <summary>
            /// Property reads arrive as get_ methods. The two update addresses are answered with
            /// paths on this server, and every other call is forwarded by reflection to a real
            /// EnvironmentSettings.
            /// </summary>
            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                object value = call.MethodName == "get_LatestVersionUrl" ? _root + "/software/latest.txt"
                    : call.MethodName == "get_LatestPackageUrl" ? _root + "/software/Setup.exe"
                    : call.MethodBase.Invoke(_settings, call.InArgs);
                // Returns the value with no out arguments and the caller's call context.
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
