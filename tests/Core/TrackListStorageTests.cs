using System;
using System.Collections.Generic;
using System.IO;
using APICommon.Common;
using Core;
using Xunit;

namespace Tests.Core
{
    [Collection("Database")]
    public class TrackListStorageTests
    {
        [Fact]
        public void ATrackAddedToThePlaylistIsReadBackWithItsPricesAndSources()
        {
            string dbPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".s3db");
            var data = new DataAccessManager(dbPath);
            var track = new DLL_Track("Night Drive", "Anna, Ben", "Carl", "Deep Label", new[] { "House", "Deep House" }, new DateTime(2026, 11, 2), "http://127.0.0.1/p.mp3", null);
            track.AddPrice("Beatport", new PriceData(1.49, "£", "GBP", "mp3", "cat-1"));
            track.AddSource("Beatport", "http://127.0.0.1/track/1");
            List<DLL_Track> loaded = null;
            data.TracksLoadedToTracklistEvent += (tracks, type) => { if (type == TrackListType.Playlist) loaded = new List<DLL_Track>(tracks); };

            Assert.True(data.AddTrackToList(track, TrackListType.Playlist));
            Assert.True(data.LoadTrackList(TrackListType.Playlist, null, null));

            var read = Assert.Single(loaded);
            Assert.Equal("Night Drive", read.Title);
            Assert.Equal(new List<string> { "House", "Deep House" }, read.Genres);
            Assert.Equal(1.49, read.Prices[0].Price);
            Assert.Equal("cat-1", read.Prices[0].CatNumber);
            Assert.Equal("http://127.0.0.1/track/1", read.GetSourceForSourceName("Beatport").URL);
            Assert.True(File.Exists(dbPath));
        }
    }
}
