/*
 * Exercises sync end to end against the one app the fixture shares. Each test puts marked items in
 * the playlist, shortlist, history, filters or settings and sends a package to a fresh folder. It
 * then changes that state so the import's effect can be told apart, receives and imports the
 * package with chosen write actions, asserts the result and undoes its own changes. SyncHelper is
 * used only through static members, so the direction and transfer method are set before every send
 * or receive, and Cleanup follows each. Event handlers are attached only for the calls they watch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using APICommon.Common;
using Core;
using Core.SyncLogic;
using Xunit;

namespace Tests.Sync
{
    /// <summary>
    /// xUnit runs tests of one collection one after another with the same AppFixture, so
    /// SyncHelper's static state and the app's data are never used by two of these tests at once.
    /// </summary>
    [Collection("App")]
    public class SyncTests
    {
        private readonly AppFixture _fixture;
        /// <summary>
        /// Written by the receive thread that StartNetworkReceive starts and read after joining it;
        /// xUnit makes a new class instance per test, so it starts false in each test.
        /// </summary>
        private bool _received;

        public SyncTests(AppFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Every test passes its own title prefix, because Has and the cleanup steps find tracks by
        /// title alone.
        /// </summary>
        private static DLL_Track Track(string title)
        {
            var track = new DLL_Track(title, "Sync Artist", "", "Sync Label", new[] { "House" }, new DateTime(2026, 1, 2), "http://127.0.0.1/p.mp3", null);
            track.AddPrice("Beatport", new PriceData(1.49, "£", "GBP", "mp3", "cat-1"));
            track.AddSource("Beatport", "http://127.0.0.1/track/1");
            return track;
        }

        private static bool Has(List<DLL_Track> list, string title)
        {
            return list.Exists(t => t.Title == title);
        }

        /// <summary>
        /// A GUID-named folder under the fixture's home keeps each package or missing-file path
        /// apart from every other.
        /// </summary>
        private string NewFolder()
        {
            string folder = Path.Combine(_fixture.Home, "sync-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The direction is set before the transfer method, matching the order every receive here
        /// uses too. The returned path assumes SendSync names its package SollavanExport.ths inside
        /// the given folder.
        /// </summary>
        private string Send(List<SyncDataType> types)
        {
            string folder = NewFolder();
            SyncHelper.SetSyncDirection(SyncDirection.Send);
            Assert.True(SyncHelper.SetTransferMethod(SyncTransferMethod.Filesystem));
            Assert.True(SyncHelper.SendSync(types, folder));
            SyncHelper.Cleanup();
            return Path.Combine(folder, "SollavanExport.ths");
        }

        [Fact]
        public void FileSystemSendThenReceiveReplacesOrAddsToTheListsFiltersHistoryAndSettings()
        {
            ApplicationLogic app = _fixture.App;
            DataAccessManager data = app.GetDataAccessManager();
            DLL_Track kept = Track("Sync FS Kept"), liked = Track("Sync FS Liked"), later = Track("Sync FS Later"), likedLater = Track("Sync FS Liked Later");
            var filter = new DLL_Filter("Artist", false, "Sync FS Nobody", "Track");
            DLL_Settings settings = app.GetApplicationSettings();
            int oldSeconds = settings.iFastPreviewSeconds;
            app.AddOrUpdateTracksToPlaylist(new List<DLL_Track> { kept }, false);
            app.LikePlaylistTrack(liked, false);
            data.AddTrackToHistory(kept);
            app.AddFilter(filter);
            settings.iFastPreviewSeconds = 23;
            app.SaveApplicationSettings();
            // The package takes the store settings from the database; keep them as this app has them.
            data.SaveDatasourceSettings(app.GetDatasourceSettings());
            data.SaveSupressedGenres(app.GetSupressedGenresState());
            var types = new List<SyncDataType> { SyncDataType.Playlist, SyncDataType.Shortlist, SyncDataType.History, SyncDataType.Filters, SyncDataType.Settings };
            string package = Send(types);

            Assert.True(File.Exists(package));
            // From here the state differs from the package: kept is gone, later is added, liked is
            // unliked, likedLater is liked, and so on, so each assertion below shows which write
            // action ran.
            app.RemoveTrackFromPlaylist(app.GetPlaylistArray().Find(t => t.Title == kept.Title), false, false);
            app.AddOrUpdateTracksToPlaylist(new List<DLL_Track> { later }, false);
            app.RemoveTrackFromShortlist(app.GetShortlistArray().Find(t => t.Title == liked.Title), true, false);
            app.LikePlaylistTrack(likedLater, false);
            data.RemoveTrackFromHistory(kept);
            app.RemoveFilters(new List<DLL_Filter> { app.GetFilters().Find(f => f.Value == filter.Value) });
            settings.iFastPreviewSeconds = 7;
            app.SaveApplicationSettings();

            SyncHelper.SetSyncDirection(SyncDirection.Receive);
            SyncHelper.SetTransferMethod(SyncTransferMethod.Filesystem);
            Assert.True(SyncHelper.ReceiveAndExtractSync(package));
            // Assert.Equal compares the lists in order, so the package must report exactly the
            // sent types in the sent order.
            Assert.Equal(types, SyncHelper.GetDataTypesFromSelectedPackage());
            // Overwrite on the playlist should drop later and bring back kept; Merge on the
            // shortlist should keep likedLater and add liked back, giving both.
            Assert.True(SyncHelper.ImportPackage(new List<SyncImportAction>
            {
                new SyncImportAction(SyncDataType.Playlist, SynchWriteAction.Overwrite),
                new SyncImportAction(SyncDataType.Shortlist, SynchWriteAction.Merge),
                new SyncImportAction(SyncDataType.History, SynchWriteAction.Overwrite),
                new SyncImportAction(SyncDataType.Filters, SynchWriteAction.Merge),
                new SyncImportAction(SyncDataType.Settings, SynchWriteAction.Overwrite)
            }));
            SyncHelper.Cleanup();

            Assert.True(Has(app.GetPlaylistArray(), kept.Title));
            Assert.False(Has(app.GetPlaylistArray(), later.Title));
            Assert.True(Has(app.GetShortlistArray(), liked.Title));
            Assert.True(Has(app.GetShortlistArray(), likedLater.Title));
            Assert.True(data.TrackInHistory(kept));
            Assert.Contains(app.GetFilters(), f => f.Value == filter.Value);
            Assert.Equal(23, app.GetApplicationSettings().iFastPreviewSeconds);

            // The app is shared with the other tests in the collection, so everything this test
            // added is removed and the preview seconds are put back.
            app.RemoveTrackFromPlaylist(app.GetPlaylistArray().Find(t => t.Title == kept.Title), false, false);
            app.RemoveTracksFromShortlist(app.GetShortlistArray().FindAll(t => t.Title.StartsWith("Sync FS")), false, false);
            data.RemoveTrackFromHistory(kept);
            app.RemoveFilters(app.GetFilters().FindAll(f => f.Value == filter.Value));
            settings.iFastPreviewSeconds = oldSeconds;
            app.SetAndSaveApplicationSettings(settings);
        }

        /// <summary>
        /// Same receive sequence as in the first test, but with the import actions passed in, for
        /// tests that do not check the package's types.
        /// </summary>
        private static void Receive(string package, params SyncImportAction[] actions)
        {
            SyncHelper.SetSyncDirection(SyncDirection.Receive);
            SyncHelper.SetTransferMethod(SyncTransferMethod.Filesystem);
            Assert.True(SyncHelper.ReceiveAndExtractSync(package));
            Assert.True(SyncHelper.ImportPackage(new List<SyncImportAction>(actions)));
            SyncHelper.Cleanup();
        }

        [Fact]
        public void HistoryAddedToACopyThatHasHistoryKeepsBothThenTheFollowingTypesImport()
        {
            ApplicationLogic app = _fixture.App;
            DataAccessManager data = app.GetDataAccessManager();
            DLL_Track sent = Track("Sync Add Sent"), own = Track("Sync Add Own");
            var filter = new DLL_Filter("Artist", false, "Sync Add Nobody", "Track");
            DLL_Settings settings = app.GetApplicationSettings();
            int oldSeconds = settings.iFastPreviewSeconds;
            data.AddTrackToHistory(sent);
            app.AddFilter(filter);
            settings.iFastPreviewSeconds = 29;
            app.SaveApplicationSettings();
            data.SaveDatasourceSettings(app.GetDatasourceSettings());
            data.SaveSupressedGenres(app.GetSupressedGenresState());
            string package = Send(new List<SyncDataType> { SyncDataType.History, SyncDataType.Filters, SyncDataType.Settings });
            // The row this copy adds next takes the ID the sent row had.
            data.RemoveTrackFromHistory(sent);
            data.AddTrackToHistory(own);
            app.RemoveFilters(new List<DLL_Filter> { app.GetFilters().Find(f => f.Value == filter.Value) });
            settings.iFastPreviewSeconds = 7;
            app.SaveApplicationSettings();

            // Merge on history is the case under test: sent and own end up with the same ID, and
            // both must survive the import.
            Receive(package, new SyncImportAction(SyncDataType.History, SynchWriteAction.Merge),
                new SyncImportAction(SyncDataType.Filters, SynchWriteAction.Merge),
                new SyncImportAction(SyncDataType.Settings, SynchWriteAction.Overwrite));

            Assert.True(data.TrackInHistory(sent));
            Assert.True(data.TrackInHistory(own));
            Assert.Contains(app.GetFilters(), f => f.Value == filter.Value);
            Assert.Equal(29, app.GetApplicationSettings().iFastPreviewSeconds);
            data.RemoveTrackFromHistory(sent);
            data.RemoveTrackFromHistory(own);
            app.RemoveFilters(app.GetFilters().FindAll(f => f.Value == filter.Value));
            // Settings were overwritten by the import, so the settings the app now holds are read
            // again before the old preview seconds are restored on them.
            settings = app.GetApplicationSettings();
            settings.iFastPreviewSeconds = oldSeconds;
            app.SetAndSaveApplicationSettings(settings);
        }

        [Fact]
        public void AQuickIgnoreIsInThePackageSentRightAfterIt()
        {
            ApplicationLogic app = _fixture.App;
            var filter = new DLL_Filter("Label", false, "Sync Quick Label", "Track");
            // The filter is added through the quick path and the package is sent with no other
            // save step between, so the assertion shows that path alone stores the filter where
            // sending finds it.
            app.AddFilterAndFilterPlaylist(filter);
            string package = Send(new List<SyncDataType> { SyncDataType.Filters });
            app.RemoveFilters(new List<DLL_Filter> { app.GetFilters().Find(f => f.Value == filter.Value) });

            Receive(package, new SyncImportAction(SyncDataType.Filters, SynchWriteAction.Merge));

            Assert.Contains(app.GetFilters(), f => f.Value == filter.Value);
            app.RemoveFilters(app.GetFilters().FindAll(f => f.Value == filter.Value));
        }

        [Fact]
        public void ReceivingAMissingOrDamagedPackageGivesTheCodesMessage()
        {
            var messages = new List<string>();
            // One handler serves both failure events, so messages[0] comes from the missing file
            // and messages[1] from the damaged one, in call order.
            SyncHelper.SyncHelperMessageEventHandler keep = m => messages.Add(m);
            SyncHelper.ArchiveReceiveFailed += keep;
            SyncHelper.PackageExtractionFailed += keep;
            string damaged = Path.Combine(NewFolder(), "Damaged.ths");
            File.WriteAllText(damaged, "not a zip");
            SyncHelper.SetSyncDirection(SyncDirection.Receive);
            SyncHelper.SetTransferMethod(SyncTransferMethod.Filesystem);

            // The folder was just created and is empty, so this package path does not exist.
            Assert.False(SyncHelper.ReceiveAndExtractSync(Path.Combine(NewFolder(), "SollavanExport.ths")));
            Assert.False(SyncHelper.ReceiveAndExtractSync(damaged));
            SyncHelper.Cleanup();
            SyncHelper.ArchiveReceiveFailed -= keep;
            SyncHelper.PackageExtractionFailed -= keep;

            Assert.Equal("Receive failed, unknown error", messages[0]);
            Assert.StartsWith("Extraction failed, ", messages[1]);
            // After both receives failed no package is selected, and the types come back as null
            // rather than an empty list.
            Assert.Null(SyncHelper.GetDataTypesFromSelectedPackage());
        }

        /// <summary>
        /// Starts a network receive through SyncHelper on its own thread and returns the address
        /// it says it is waiting on.
        /// </summary>
        private string StartNetworkReceive(out Thread thread)
        {
            string address = null;
            SyncHelper.SyncHelperProgressEventHandler watch = (m, p) =>
            {
                // Split on both brackets leaves the address at index 1: "Waiting for connection on
                // [x]" gives "Waiting for connection on ", "x" and "".
                if (m != null && m.StartsWith("Waiting for connection on [")) address = m.Split('[', ']')[1];
            };
            SyncHelper.SyncProgressUpdate += watch;
            SyncHelper.SetSyncDirection(SyncDirection.Receive);
            SyncHelper.SetTransferMethod(SyncTransferMethod.Network);
            // ReceiveAndExtractSync blocks while waiting for a connection, so it runs on its own
            // thread with no path, since the network method takes none.
            thread = new Thread(() => _received = SyncHelper.ReceiveAndExtractSync(null));
            thread.Start();
            // Polls at most 100 times 50 ms, about five seconds, for the waiting message.
            for (int i = 0; i < 100 && address == null; i++) Thread.Sleep(50);
            // The handler is detached before the assertion, so a failed wait does not leave it
            // attached for later tests.
            SyncHelper.SyncProgressUpdate -= watch;
            Assert.NotNull(address);
            return address;
        }

        [Fact]
        public void NetworkSendReachesTheReceivingCopyWhichImportsIt()
        {
            ApplicationLogic app = _fixture.App;
            DLL_Track sent = Track("Sync Net Sent");
            app.AddOrUpdateTracksToPlaylist(new List<DLL_Track> { sent }, false);
            string package = Send(new List<SyncDataType> { SyncDataType.Playlist });
            app.RemoveTrackFromPlaylist(app.GetPlaylistArray().Find(t => t.Title == sent.Title), false, false);

            string address = StartNetworkReceive(out Thread thread);
            // The network transfer class is looked up by name in SyncHelper's assembly and driven
            // by reflection. Its constructor takes a working folder, SetDestination takes the
            // address the receiver reported, and SendSynchArchive sends the package file wrapped
            // in a SynchArchive.
            Type network = typeof(SyncHelper).Assembly.GetType("Core.SyncLogic.TransferMethodNetwork");
            object sender = Activator.CreateInstance(network, NewFolder());
            network.GetMethod("SetDestination").Invoke(sender, new object[] { address });
            Assert.True((bool)network.GetMethod("SendSynchArchive").Invoke(sender, new object[] { new SynchArchive(package) }));
            // The join result is not checked here; _received being true shows the receive thread
            // finished with success.
            thread.Join(10000);

            Assert.True(_received);
            // The package received over the network is still selected in SyncHelper, so it is
            // imported from this thread as in a filesystem receive.
            Assert.Equal(new List<SyncDataType> { SyncDataType.Playlist }, SyncHelper.GetDataTypesFromSelectedPackage());
            Assert.True(SyncHelper.ImportPackage(new List<SyncImportAction> { new SyncImportAction(SyncDataType.Playlist, SynchWriteAction.Merge) }));
            SyncHelper.Cleanup();
            Assert.True(Has(app.GetPlaylistArray(), sent.Title));
            app.RemoveTrackFromPlaylist(app.GetPlaylistArray().Find(t => t.Title == sent.Title), false, false);
        }

        [Fact]
        public void CancelStopsANetworkReceiveWithTheCodesMessage()
        {
            string message = null;
            SyncHelper.SyncHelperMessageEventHandler keep = m => message = m;
            SyncHelper.ArchiveReceiveFailed += keep;
            StartNetworkReceive(out Thread thread);

            // Marks the running background job to stop, which ends the waiting receive. The job is
            // cleaned up only after the join, so the receive thread has finished with it first.
            BackgroundJobManager.MarkToStop();
            // True only if the receive thread returned within ten seconds of the stop request.
            bool ended = thread.Join(10000);
            BackgroundJobManager.CleanupJobNoMessage();
            SyncHelper.Cleanup();
            SyncHelper.ArchiveReceiveFailed -= keep;

            Assert.True(ended);
            Assert.False(_received);
            // The cancelled receive reports itself through ArchiveReceiveFailed with this exact
            // message, and _received stays false.
            Assert.Equal("Receive failed, Synch cancelled", message);
        }
    }
}
