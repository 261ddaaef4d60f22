using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using APICommon.Common;
using Core;
using Xunit;

namespace Tests.Tracks
{
    [Collection("App")]
    public class PlaylistJobsTests
    {
        private readonly AppFixture _fixture;
        private readonly ApplicationLogic _app;

        public PlaylistJobsTests(AppFixture fixture)
        {
            _fixture = fixture;
            _app = fixture.App;
        }

        /// <summary>
        /// Adds tracks to the playlist with a 10 second preview file each (the player stand-in reads
        /// unknown bytes at 128 kbps).
        /// </summary>
        private List<DLL_Track> AddTracks(params string[] artistLabelTitle)
        {
            var tracks = new List<DLL_Track>();
            foreach (var spec in artistLabelTitle)
            {
                var parts = spec.Split('/');
                string preview = Path.Combine(_fixture.Home, Guid.NewGuid().ToString("N") + ".mp3");
                File.WriteAllBytes(preview, new byte[160000]);
                var track = new DLL_Track(parts[2], parts[0], "", parts[1], new[] { "House" }, DateTime.Today, preview, null);
                track.AddPrice("Beatport", new PriceData(1.49, "£", "GBP", "wav", "cat-" + parts[2]));
                track.AddSource("Beatport", "http://127.0.0.1/track/" + parts[2]);
                tracks.Add(track);
            }
            _app.AddOrUpdateTracksToPlaylist(new List<DLL_Track>(tracks), false);
            return tracks;
        }

        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void PlayNextAndPreviousMoveTheCursorAndMarkThePlayedTrackListenedInHistory()
        {
            var t = AddTracks("Play A/Play L/Play One", "Play B/Play L/Play Two", "Play C/Play L/Play Three");

            _app.PlayFromPlaylistTrack(t[0]);
            Assert.Same(t[0], _app.GetCurrentPlaylistTrack());
            _app.PlayNextPlaylistTrack();
            Assert.Same(t[1], _app.GetCurrentPlaylistTrack());
            Assert.True(t[0].Listened);
            Assert.True(_app.GetDataAccessManager().TrackInHistory(t[0]));
            _app.PlayPreviousPlaylistTrack();
            Assert.Same(t[0], _app.GetCurrentPlaylistTrack());

            var ended = new ManualResetEvent(false);
            ApplicationLogic.PlayNextTrackEventHandler next = () => { _app.EnablePlayNextTrackTimer(false); ended.Set(); };
            _app.PlayNextTrackEvent += next;
            WaitFor(() => _app.GetPlaylistMediaPlayer().GetPlayState() == MediaPlayerPlayState.Playing);
            _app.SkipCurrentTrack(100);
            Assert.True(ended.WaitOne(3000));
            _app.PlayNextTrackEvent -= next;
            _app.StopPlaylistPlaying();
        }

        [Fact]
        public void APreviewThatCannotBeOpenedLeavesThePlayerReady()
        {
            var player = new LantaRel.WinMediaPlayer("ReadyPlayer", 3);
            var states = new List<MediaPlayerPlayState>();
            player.PlayStateChangedEvent += states.Add;
            player.SetMediaUrl(Path.Combine(_fixture.Home, "missing.mp3"));
            WaitFor(() => states.Contains(MediaPlayerPlayState.Ready));
        }

        [Fact]
        public void SkipActsOnTheShortlistPlayerWhenTheShortlistIsPlaying()
        {
            var t = AddTracks("Skip A/Skip L/Skip One");
            _app.LikePlaylistTrack(t[0], false);
            MediaPlayer main = _app.GetPlaylistMediaPlayer();
            _app.BindPlaylistMediaPlayer(new LantaRel.WinMediaPlayer("OtherPlayer", 2));
            try
            {
                _app.PlayFromShortlistTrack(_app.GetShortlistArray().Find(s => s.Title == "Skip One"));
                WaitFor(() => main.GetPlayState() == MediaPlayerPlayState.Playing);
                _app.SkipCurrentTrack(50);
                Assert.True(main.GetCurrentMediaPosition() >= 5);
            }
            finally
            {
                main.Stop();
                _app.BindPlaylistMediaPlayer(main);
                _app.SetActiveTrackList(TrackListType.Playlist);
            }
        }

        [Fact]
        public void NextArtistAndNextLabelSkipTheRunAndIgnoreAddsAnExcludeFilter()
        {
            var t = AddTracks("Run X/Run L1/Run One", "Run X/Run L2/Run Two", "Run Y/Run L2/Run Three", "Run Z/Run L3/Run Four");
            DLL_Settings settings = _app.GetApplicationSettings();

            _app.PlayFromPlaylistTrack(t[0]);
            settings.IgnoreArtistWhenSkipping = true;
            _app.PlayNextArtistPlaylistTrack();
            settings.IgnoreArtistWhenSkipping = false;
            Assert.Same(t[2], _app.GetCurrentPlaylistTrack());
            Assert.True(t[1].Listened);
            Assert.Contains(_app.GetFilters(), f => f.Key == "artist" && f.Value == "Run X" && !f.Inclusive);

            _app.PlayFromPlaylistTrack(t[1]);
            _app.PlayNextLabelPlaylistTrack();
            Assert.Same(t[3], _app.GetCurrentPlaylistTrack());
            _app.StopPlaylistPlaying();
        }

        [Fact]
        public void FastListenSkimsThroughThePreviewToItsEnd()
        {
            var t = AddTracks("Fast A/Fast L/Fast One");
            var ended = new ManualResetEvent(false);
            ApplicationLogic.PlayNextTrackEventHandler next = () => { _app.EnablePlayNextTrackTimer(false); ended.Set(); };
            _app.PlayNextTrackEvent += next;
            _app.PlayFromPlaylistTrack(t[0]);
            _app.UpdateFastListenInterval(200);
            _app.EnableFastListen(true);
            try
            {
                Assert.True(ended.WaitOne(5000));
            }
            finally
            {
                _app.EnableFastListen(false);
                _app.UpdateFastListenInterval(1000 * _app.GetFastListenSkipDelay());
                _app.PlayNextTrackEvent -= next;
                _app.StopPlaylistPlaying();
            }
        }

        [Fact]
        public void TheRemotePlayerBoundToThePlaylistPlaysItsTracks()
        {
            var t = AddTracks("Remote A/Remote L/Remote One", "Remote B/Remote L/Remote Two");
            MediaPlayer main = _app.GetPlaylistMediaPlayer();
            var remote = new LantaRel.RemoteGUI(_app);
            _app.BindPlaylistMediaPlayer(remote.MediaPlayer);
            try
            {
                _app.PlayFromPlaylistTrack(t[0]);
                _app.PlayNextPlaylistTrack();
                WaitFor(() => remote.MediaPlayer.GetPlayState() == MediaPlayerPlayState.Playing);
                remote.UpdateTitleBar();
                Assert.Equal("Remote B - Remote Two", remote.Text);
                _app.SkipCurrentTrack(30);
                Assert.Same(t[1], _app.GetCurrentPlaylistTrack());
                Assert.InRange(remote.MediaPlayer.GetCurrentMediaPosition(), 3, 5);
            }
            finally
            {
                _app.StopPlaylistPlaying();
                _app.BindPlaylistMediaPlayer(main);
                remote.Dispose();
            }
        }

        [Fact]
        public void AddToShortlistShowsTheTrackWithItsCheapestPrice()
        {
            var t = AddTracks("Like A/Like L/Like One");
            t[0].AddPrice("JunoDownload", new PriceData(0.49, "£", "GBP", "wav", "j-1"));
            _app.PlayFromPlaylistTrack(t[0]);
            Assert.True(_app.LikeCurrentPlaylistTrack());
            _app.StopPlaylistPlaying();

            DLL_Track liked = _app.GetShortlistArray().Find(s => s.Title == "Like One");
            Assert.Equal("JunoDownload,£0.49", _app.GetCheapestPriceForTrackAsString(liked));
        }

        private bool InPlaylist(string title)
        {
            return _app.GetPlaylistArray().Exists(p => p.Title == title);
        }

        private static void WaitForJob()
        {
            WaitFor(() => !BackgroundJobManager.IsProcessing(false));
        }

        [Fact]
        public void RemovingSelectedTracksFromThePlaylistAsksFirstAndRemovesOnYes()
        {
            var t = AddTracks("Rm A/Rm L/Rm One", "Rm B/Rm L/Rm Two", "Rm C/Rm L/Rm Three");
            MessageResult answer = MessageResult.No;
            ApplicationLogic.ShowMessageEventHandler confirm = (title, message, type, buttons) => answer;
            _app.ShowMessageEvent += confirm;
            try
            {
                _app.RemoveTracksFromPlaylist(new List<DLL_Track> { t[0], t[1] }, true, false);
                Assert.True(InPlaylist("Rm One"));
                answer = MessageResult.Yes;
                _app.RemoveTracksFromPlaylist(new List<DLL_Track> { t[0], t[1] }, true, false);
                WaitForJob();
                _app.RemoveTrackFromPlaylist(t[2], true, false);
            }
            finally
            {
                _app.ShowMessageEvent -= confirm;
            }
            Assert.False(InPlaylist("Rm One") || InPlaylist("Rm Two") || InPlaylist("Rm Three"));
        }

        [Fact]
        public void RemoveByCountsMatchWhatTheRemovalTakesAway()
        {
            var t = AddTracks("By A/By Label Q/By One", "By A/By Label Q/By Two", "By B/By Label R/By Three");
            t[0].Bpm = t[1].Bpm = 61;
            t[2].ReleaseDate = DateTime.Today.AddDays(3);
            ApplicationLogic.ShowMessageEventHandler yes = (title, message, type, buttons) => MessageResult.Yes;
            _app.ShowMessageEvent += yes;
            try
            {
                Assert.Contains(new KeyValuePair<string, int>("By Label Q", 2), _app.GetPlaylistLabelCounts());
                Assert.Contains(new KeyValuePair<string, int>("By A", 2), _app.GetPlaylistArtistCounts());
                int slow = _app.GetPlaylistBpmCounts().Find(c => c.Key == "less 70 BPM").Value;
                int future = _app.GetPlaylistDateCounts().Find(c => c.Key == "in the future").Value;
                int before = _app.GetPlaylistTrackCount();
                _app.RemoveTracksFromPlaylistByBpm("less 70 BPM");
                WaitForJob();
                _app.RemoveTracksFromPlaylistByAge("in the future");
                WaitForJob();
                Assert.Equal(before - slow - future, _app.GetPlaylistTrackCount());
                Assert.False(InPlaylist("By One") || InPlaylist("By Two") || InPlaylist("By Three"));
            }
            finally
            {
                _app.ShowMessageEvent -= yes;
            }
        }

        [Fact]
        public void RemoveFromTheShortlistTakesTheTrackOffAfterTheConfirm()
        {
            var t = AddTracks("Slr A/Slr L/Slr One");
            _app.LikePlaylistTrack(t[0], false);
            ApplicationLogic.ShowMessageEventHandler yes = (title, message, type, buttons) => MessageResult.Yes;
            _app.ShowMessageEvent += yes;
            _app.RemoveTrackFromShortlist(_app.GetShortlistArray().Find(s => s.Title == "Slr One"), false, true);
            _app.ShowMessageEvent -= yes;
            Assert.DoesNotContain(_app.GetShortlistArray(), s => s.Title == "Slr One");
        }

        [Fact]
        public void MarkAllListenedThenNotListenedThenClearListenedKeepOnlyTheUnmarkedAfterAReload()
        {
            var t = AddTracks("Mark A/Mark L/Mark One", "Mark B/Mark L/Mark Two");
            Assert.True(_app.MarkAllPlaylistListened(true));
            Assert.Equal(0, _app.GetPlaylistUnlistenedTrackCount());
            Assert.True(_app.GetDataAccessManager().TrackInHistory(t[1]));

            _app.MarkPlaylistTracksAsNotListened(new List<DLL_Track> { t[0] }, true);
            Assert.Equal(1, _app.GetPlaylistUnlistenedTrackCount());
            Assert.False(_app.GetDataAccessManager().TrackInHistory(t[0]));

            Assert.True(_app.ClearListenedPlaylistTracks());
            _app.LoadTrackListData();
            WaitForJob();
            var kept = _app.GetPlaylistArray().FindAll(p => p.Title.StartsWith("Mark "));
            Assert.Equal("Mark One", Assert.Single(kept).Title);
            Assert.False(kept[0].Listened);
        }

        [Fact]
        public void SortingAndShowingReloadTheListsFromTheDatabase()
        {
            AddTracks("Sort B/Sort L/Sort Zed", "Sort A/Sort L/Sort Alpha");
            var stem = AddTracks("Sort C/Sort L/Sort Stem")[0];
            stem.Prices.Clear();
            stem.AddPrice("Beatport", new PriceData(2.49, "£", "GBP", "stem-lossless", "s-1"));
            _app.GetDataAccessManager().UpdateTrackInList(stem, TrackListType.Playlist, "TrackListAdd");
            Func<string, int> at = title => _app.GetPlaylistArray().FindIndex(p => p.Title == title);
            DLL_Settings settings = _app.GetApplicationSettings();
            string oldKey = settings.sSortKey, oldOrder = settings.sSortOrder;

            _app.SortTracklistsBy("Title");
            WaitForJob();
            Assert.True(at("Sort Alpha") < at("Sort Zed"));
            _app.SortTracklistsByOrder("desc");
            WaitForJob();
            Assert.True(at("Sort Alpha") > at("Sort Zed"));

            int captionUpdates = 0;
            ApplicationLogic.PlaylistChangedEventHandler caption = () => captionUpdates++;
            _app.PlaylistChangedEvent += caption;
            _app.LoadViewOfTrackListData(MusicFileTypes.JustStems);
            WaitForJob();
            _app.PlaylistChangedEvent -= caption;
            Assert.True(captionUpdates > 0);
            Assert.True(_app.TrackListsAreDisplayingView());
            Assert.True(at("Sort Stem") >= 0 && at("Sort Alpha") < 0);
            _app.LoadTrackListData();
            WaitForJob();
            Assert.True(at("Sort Alpha") >= 0);
            settings.sSortKey = oldKey;
            settings.sSortOrder = oldOrder;
        }

        [Fact]
        public void EmptyingTheListsClearsThemAndTheirStore()
        {
            AddTracks("Empty A/Empty L/Empty One");
            _app.LikePlaylistTrack(_app.GetPlaylistArray().Find(p => p.Title == "Empty One"), false);
            Assert.True(_app.ClearPlaylist());
            Assert.True(_app.ClearShortlist());
            _app.LoadTrackListData();
            WaitForJob();
            Assert.Equal(0, _app.GetPlaylistTrackCount());
            Assert.Equal(0, _app.GetShortlistTrackCount());
        }

        [Fact]
        public void CancelStopsARunningJob()
        {
            bool stopped = false;
            BackgroundJobManager.StartJob(() =>
            {
                while (!BackgroundJobManager.StopIsPending()) Thread.Sleep(20);
                stopped = true;
                BackgroundJobManager.CleanupJob();
            }, "Cancellable", true);
            Assert.True(BackgroundJobManager.IsProcessing(false));
            BackgroundJobManager.MarkToStop();
            WaitForJob();
            Assert.True(stopped);
        }
    }
}
