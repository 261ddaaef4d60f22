/*
 * Writes a priced, sourced track to the shared app's playlist, reloads the playlist, and checks
 * that the genres, price, catalogue number and source come back. Loaded tracks arrive through the
 * TracksLoadedToTracklistEvent, so a handler collects them while LoadTrackList runs. The last
 * assert checks that the database file sits under the data folder the fixture sets as
 * XDG_DATA_HOME.
 */
using System;
using System.Collections.Generic;
using System.IO;
using APICommon.Common;
using Core;
using Xunit;

namespace Tests.Core
{
    [Collection("App")]
    public class TrackListStorageTests
    {
        private readonly AppFixture _fixture;

        public TrackListStorageTests(AppFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ATrackAddedToThePlaylistIsReadBackFromTheNewDatabase()
        {
            DataAccessManager data = _fixture.App.GetDataAccessManager();
            var track = new DLL_Track("Night Drive", "Anna, Ben", "Carl", "Deep Label", new[] { "House", "Deep House" }, new DateTime(2026, 11, 2), "http://127.0.0.1/p.mp3", null);
            track.AddPrice("Beatport", new PriceData(1.49, "£", "GBP", "mp3", "cat-1"));
            track.AddSource("Beatport", "http://127.0.0.1/track/1");
            List<DLL_Track> loaded = new List<DLL_Track>();
            // Only Playlist loads are kept, and the list can also hold tracks from other tests, so
            // the track is found by title below.
            DataAccessManager.TracksLoadedToTracklistEventHandler keep = (tracks, type) => { if (type == TrackListType.Playlist) loaded.AddRange(tracks); };
            data.TracksLoadedToTracklistEvent += keep;

            Assert.True(data.AddTrackToList(track, TrackListType.Playlist));
            // The load raises the event, so the handler must be subscribed before this call and
            // removed after it.
            Assert.True(data.LoadTrackList(TrackListType.Playlist, null, null));
            data.TracksLoadedToTracklistEvent -= keep;

            var read = loaded.Find(t => t.Title == "Night Drive");
            Assert.Equal(new List<string> { "House", "Deep House" }, read.Genres);
            Assert.Equal(1.49, read.Prices[0].Price);
            Assert.Equal("cat-1", read.Prices[0].CatNumber);
            Assert.Equal("http://127.0.0.1/track/1", read.GetSourceForSourceName("Beatport").URL);
            // The fixture sets XDG_DATA_HOME to Home/data, so the database is expected at that
            // folder plus the app's folder and file name.
            Assert.True(File.Exists(Path.Combine(_fixture.Home, "data", "ZENRIVEXSollavan", "sollavan.s3db")));
        }
    }
}
