/*
 * Runs the application's background store jobs (latest tracks, followed artists and labels,
 * charts, search, more by artist or label, price recheck, previews, cover art) against a local
 * catalogue served by StoreServer. Each test writes catalogue rows with Row, starts a job through
 * ApplicationLogic and blocks in WaitForJob until the job thread ends, then reads the playlist or
 * shortlist. The constructor swaps the app's registered stores for those StoreServer builds,
 * restricted to two names and set to Techno, and Dispose removes the tracks those stores added and
 * restores the saved stores and settings. Because the app is shared through the "App" collection,
 * every test leaves it as it found it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using APICommon.Common;
using Core;
using Xunit;

namespace Tests.Stores
{
    /// <summary>
    /// The store jobs against the stand-in stores: the app's stores are those the factory builds
    /// when the backend serves the repository's store configs, with Techno chosen in both.
    /// </summary>
    [Collection("App")]
    public class StoreJobsTests : IClassFixture<StoreServer>, IDisposable
    {
        /// <summary>
        /// The shared application from AppFixture; its playlist, settings and registered stores
        /// outlive this test class.
        /// </summary>
        private readonly ApplicationLogic _app;
        private readonly StoreServer _store;
        /// <summary>
        /// A copy of the app's registered stores taken before the swap, put back in Dispose.
        /// </summary>
        private readonly List<TrackDatasource> _ownStores;
        /// <summary>
        /// XML deep copies of the suppressed-genre state and store settings, so later changes to
        /// the live objects do not alter what Dispose restores.
        /// </summary>
        private readonly SerializableDictionary<string, SerializableDictionary<string, bool>> _ownGenres, _ownSettings;

        public StoreJobsTests(AppFixture fixture, StoreServer store)
        {
            _app = fixture.App;
            _store = store;
            // The returned list is changed in place below, so ToList first keeps a separate copy
            // for Dispose.
            List<TrackDatasource> registered = _app.GetDatasourceManager().GetAllRegisteredDatasources();
            _ownStores = registered.ToList();
            _ownGenres = ObjectCopier.CloneViaXml(_app.GetSupressedGenresState());
            _ownSettings = ObjectCopier.CloneViaXml(_app.GetDatasourceSettings());
            List<TrackDatasource> fromServer = store.CreateDatasourceList(_app);
            // Clearing and refilling this same list is what swaps the app's stores.
            registered.Clear();
            // Only these two stores are kept, so every job below queries exactly two stores; the
            // progress asserts of 50 then 100 rest on that count.
            registered.AddRange(fromServer.Where(d => d.GetName() == "Beatport" || d.GetName() == "JunoDownload"));
            // All genres are first marked suppressed, so after ChooseGenres only the genres passed
            // in are unsuppressed.
            _app.GetDatasourceManager().SetNewGenresToSupressed();
            ChooseGenres("Techno");
        }

        /// <summary>
        /// As the configuration wizard does: the two stores with these genres.
        /// </summary>
        private void ChooseGenres(params string[] genres)
        {
            // The store names must match GetName of the registered stores; genres absent from a
            // store are not added here.
            _app.SetPreferredDatasourceGenres(new List<string> { "Beatport", "JunoDownload" }, genres.ToList());
        }

        private static void WaitForJob(Action start)
        {
            // start must launch the background job before returning, or ActiveJob is still null
            // and the assert fails.
            start();
            Thread job = BackgroundJobManager.ActiveJob;
            Assert.NotNull(job);
            // Join waits up to 60 seconds and returns false on timeout, so a hung job fails the
            // test instead of blocking it.
            Assert.True(job.Join(60000));
        }

        private List<DLL_Track> Playlist(string artist)
        {
            // Tests filter by artist because the shared playlist may hold tracks from other tests
            // or sources.
            return _app.GetPlaylistArray().Where(t => t.Artist == artist).ToList();
        }

        public void Dispose()
        {
            // Only tracks with a source under this server's root are removed, so tracks the app
            // held before the tests stay.
            List<DLL_Track> added = _app.GetPlaylistArray().Where(t => t.Sources.Any(s => s.URL != null && s.URL.StartsWith(_store.Root))).ToList();
            // Removal runs as a background job too, so it is waited for before the stores are
            // swapped back.
            if (added.Count > 0) WaitForJob(() => _app.RemoveTracksFromPlaylist(added, false, false));
            List<TrackDatasource> registered = _app.GetDatasourceManager().GetAllRegisteredDatasources();
            registered.Clear();
            registered.AddRange(_ownStores);
            // Restores the saved store settings and genre choices from the XML copies taken in the
            // constructor.
            _app.SetDatasourceUserSettings(_ownSettings, _ownGenres);
        }

        /// <summary>
        /// A catalogue row: the track's stores, title (mix "Original Mix"), artist, label, genre,
        /// days since release, price and currency, chart position and remixer.
        /// </summary>
        private static string Row(int id, string stores, string title, string artist, string label, string genre, int daysAgo, double price,
                                  string currency = "GBP", int chart = 0, string remixer = "")
        {
            // One tab-separated row; for example Row(3001, "*", …, 2, 1.50) writes date "today-2"
            // and price "1.5", because the invariant culture always writes a dot. Format list,
            // BPM, preview and cover files are the same for every row.
            return string.Join("\t", id, stores, title, "Original Mix", artist, remixer, label, genre, "today-" + daysAgo,
                price.ToString(System.Globalization.CultureInfo.InvariantCulture), currency, "MP3, WAV", 128, "preview-a.mp3", "cover-a.png", chart);
        }

        private List<string> Titles(Func<DLL_Track, bool> which)
        {
            // Titles are trimmed and sorted so asserts depend on neither surrounding whitespace
            // nor the order stores answered in.
            return _app.GetPlaylistArray().Where(which).Select(t => t.Title.Trim()).OrderBy(t => t).ToList();
        }

        /// <summary>
        /// With a 7-day span and Techno chosen: 3001 and 3002 are in range, 3003 is 40 days old,
        /// 3004 is in the listening history and 3005 is House, so only two titles are kept.
        /// </summary>
        [Fact]
        public void GetLatestAddsTheChosenGenresTracksOfTheTimespanWithPricesAndSourcesButNotHeardOnes()
        {
            // "*" offers a row from every store; 3002 is offered only by the first store.
            _store.WriteCatalogue(
                Row(3001, "*", "Storm Gate", "Vela Strand", "Basalt Tone", "Techno", 2, 1.50),
                Row(3002, "Beatport", "Rust Field", "Vela Strand", "Basalt Tone", "Techno", 4, 2.00),
                Row(3003, "*", "Far Signal", "Vela Strand", "Basalt Tone", "Techno", 40, 1.50),
                Row(3004, "*", "Heard Before", "Vela Strand", "Basalt Tone", "Techno", 1, 1.50),
                Row(3005, "*", "Other Floor", "Vela Strand", "Basalt Tone", "House", 1, 1.50));
            // Putting the track in the history is what should keep it out of the job's results.
            _app.GetDataAccessManager().AddTrackToHistory(new DLL_Track("Heard Before", "Vela Strand", "", "Basalt Tone", new[] { "Techno" }, DateTime.Today, "", ""));
            var progress = new List<int>();
            // The handler records only the percentage; the second argument is not used.
            ApplicationLogic.TrackUpdateProgressEventHandler onProgress = (p, r) => progress.Add(p);
            _app.TrackUpdateProgressEvent += onProgress;

            WaitForJob(() => _app.GetLatestTracks(7));
            _app.TrackUpdateProgressEvent -= onProgress;

            Assert.Equal(new[] { "Rust Field", "Storm Gate" }, Titles(t => t.Artist == "Vela Strand"));
            DLL_Track storm = Playlist("Vela Strand").Single(t => t.Title.StartsWith("Storm Gate"));
            // A row offered by both stores ends up as one track with both sources, not two tracks.
            Assert.Equal(new[] { "Beatport", "JunoDownload" }, storm.Sources.Select(s => s.Source).OrderBy(s => s));
            // The price of each store is kept with its source name and currency.
            Assert.Contains(storm.Prices, p => p.Source == "JunoDownload" && p.Price == 1.50 && p.Currency == "GBP");
            // One progress report per store: one of two done gives 50, two of two gives 100.
            Assert.Equal(new[] { 50, 100 }, progress);
        }

        [Fact]
        public void CancellingGetLatestStopsBeforeTheNextStore()
        {
            _store.WriteCatalogue(
                Row(3101, "Beatport", "Early Stop", "Cato Brenn", "Basalt Tone", "Techno", 2, 1.50),
                Row(3102, "JunoDownload", "Never Reached", "Cato Brenn", "Basalt Tone", "Techno", 2, 1.50));
            // The handler asks the job to stop on the first progress report, which comes after the
            // first store has finished.
            ApplicationLogic.TrackUpdateProgressEventHandler cancel = (p, r) => BackgroundJobManager.MarkToStop();
            _app.TrackUpdateProgressEvent += cancel;

            WaitForJob(() => _app.GetLatestTracks(7));
            _app.TrackUpdateProgressEvent -= cancel;

            // The first store's track was added before the stop, and the second store was never
            // queried.
            Assert.Equal(new[] { "Early Stop" }, Titles(t => t.Artist == "Cato Brenn"));
        }

        [Fact]
        public void GetLatestFollowedAddsOnlyFollowedArtistsAndLabels()
        {
            _store.WriteCatalogue(
                Row(3201, "*", "Kept By Artist", "Runa Vey", "Mill Lane", "Techno", 2, 1.50),
                Row(3202, "*", "Kept By Label", "Sol Hadden", "Quarry Sound", "Techno", 2, 1.50),
                Row(3203, "*", "Not Followed", "Sol Hadden", "Mill Lane", "Techno", 2, 1.50));
            // Follows are added before the job and removed in the finally block, so a failed job
            // still leaves the shared app's follow lists unchanged.
            _app.FollowArtist("Runa Vey");
            _app.FollowPublishingLabel("Quarry Sound");
            try
            {
                WaitForJob(() => _app.GetLatestFollowedTracks(7));
            }
            finally
            {
                _app.UnFollowArtist("Runa Vey");
                _app.UnFollowPublishingLabel("Quarry Sound");
            }

            // 3201 matches by artist and 3202 by label; 3203 has neither the followed artist nor
            // the followed label, so it is left out.
            Assert.Equal(new[] { "Kept By Artist", "Kept By Label" }, Titles(t => t.Artist == "Runa Vey" || t.Artist == "Sol Hadden"));
        }

        [Fact]
        public void StoreChartsAddTheChartedTracksOfTheChosenStores()
        {
            // 3301 is charted but 30 days old, 3302 is recent but uncharted (chart 0), and 3303 is
            // charted only in the store not asked for.
            _store.WriteCatalogue(
                Row(3301, "*", "Chart Topper", "Ines Waldt", "Mill Lane", "Techno", 30, 1.50, chart: 1),
                Row(3302, "*", "Not Charted", "Ines Waldt", "Mill Lane", "Techno", 2, 1.50),
                Row(3303, "JunoDownload", "Juno Chart Only", "Ines Waldt", "Mill Lane", "Techno", 2, 1.50, chart: 2));

            WaitForJob(() => _app.GetStoreCharts(new List<string> { "Beatport" }));

            // The 30-day-old chart track is kept, so charts are not cut to a time span.
            Assert.Equal(new[] { "Chart Topper" }, Titles(t => t.Artist == "Ines Waldt"));
            // Only the asked store's source is attached, although 3301 is offered by both.
            Assert.Equal(new[] { "Beatport" }, Playlist("Ines Waldt").Single().Sources.Select(s => s.Source));
        }

        [Fact]
        public void SearchFindsAnArtistsOrATitlesTracksInEveryStoreWithProgress()
        {
            // 3401 and 3402 are each in one store only and in genres not chosen, 3403 names the
            // searched artist only as remixer, and 3404 shares 3401's title under another artist.
            _store.WriteCatalogue(
                Row(3401, "Beatport", "Copper Sky", "Nadia Fenn", "Ember Press", "House", 50, 1.50),
                Row(3402, "JunoDownload", "Lantern", "Nadia Fenn", "Ember Press", "Trance", 3, 1.50),
                Row(3403, "*", "Remixed Only", "Oskar Bly", "Ember Press", "House", 3, 1.50, remixer: "Nadia Fenn"),
                Row(3404, "*", "Copper Sky", "Oskar Bly", "Ember Press", "House", 3, 1.50));
            var progress = new List<int>();
            ApplicationLogic.SearchTracksProgressEventHandler onProgress = (p, n) => progress.Add(p);
            _app.SearchTracksProgressEvent += onProgress;

            // The artist search finds tracks from both stores whatever their genre or age.
            WaitForJob(() => _app.SearchForTracks(new SearchCriteria(artist: "Nadia Fenn")));
            Assert.Equal(new[] { "Copper Sky", "Lantern" }, Titles(t => t.Artist == "Nadia Fenn"));
            Assert.Equal(new[] { 50, 100 }, progress);

            // The title search adds 3404, which is why "Copper Sky" appears twice, once per
            // artist.
            WaitForJob(() => _app.SearchForTracks(new SearchCriteria(title: "Copper Sky")));
            _app.SearchTracksProgressEvent -= onProgress;
            // 3403 never appears, because searching by artist does not match a remixer.
            Assert.Equal(new[] { "Copper Sky", "Copper Sky", "Lantern" }, Titles(t => t.Artist == "Nadia Fenn" || t.Artist == "Oskar Bly"));
        }

        [Fact]
        public void SearchWindowOffersNoSearchForAnEmptyTerm()
        {
            // The window is built and queried without being shown, so this needs no background
            // job.
            using (var search = new LantaRel.SearchGUI(_app))
            {
                // Controls.Find searches nested containers too, so the button is found wherever it
                // sits in the form.
                var button = (System.Windows.Forms.Button)search.Controls.Find("SearchButton", true).Single();
                Assert.False(button.Enabled);
                search.Controls.Find("ArtistTextBox", true).Single().Text = "Nadia Fenn";
                Assert.True(button.Enabled);
                // A term of only spaces counts as empty and disables the button again.
                search.Controls.Find("ArtistTextBox", true).Single().Text = "   ";
                Assert.False(button.Enabled);
            }
        }

        [Fact]
        public void GetMoreByArtistAndByLabelAddTheirTracks()
        {
            // 3501 is 60 days old and House, and 3502 is only in the second store, so neither
            // genre, age nor store limits these lookups.
            _store.WriteCatalogue(
                Row(3501, "*", "Same Hand", "Pell Arno", "Tin Roof", "House", 60, 1.50),
                Row(3502, "JunoDownload", "Same Shelf", "Edda Lund", "Tin Roof", "Techno", 5, 1.50),
                Row(3503, "*", "Elsewhere", "Edda Lund", "Far Label", "Techno", 5, 1.50));

            // Only the artist's own track is added; 3502 and 3503 share neither the artist nor the
            // label yet.
            WaitForJob(() => _app.GetMoreByArtist("Pell Arno"));
            Assert.Equal(new[] { "Same Hand" }, Titles(t => t.Artist == "Pell Arno" || t.Artist == "Edda Lund"));

            // The label lookup adds 3502 from the same label, while 3503 on another label stays
            // out.
            WaitForJob(() => _app.GetMoreByPublishingLabel("Tin Roof"));
            Assert.Equal(new[] { "Same Hand", "Same Shelf" }, Titles(t => t.Artist == "Pell Arno" || t.Artist == "Edda Lund"));
        }

        [Fact]
        public void RecheckPricesShowsTheStoresNewPriceAsCheapest()
        {
            _store.WriteCatalogue(Row(3601, "JunoDownload", "Price Drop", "Tove Marr", "Tin Roof", "Techno", 5, 1.50));
            // With lossless not preferred, the cheapest price shown is the MP3 price from the
            // catalogue.
            _app.GetApplicationSettings().bPreferredFormatIsLossless = false;
            WaitForJob(() => _app.GetMoreByArtist("Tove Marr"));
            DLL_Track track = Playlist("Tove Marr").Single();
            // Liking the track moves it to the shortlist, whose prices RecheckPrices updates.
            _app.LikePlaylistTrack(track, false);
            DLL_Track shortlisted = _app.GetShortlistArray().Single(t => t.Artist == "Tove Marr");
            string symbol = CurrencyManager.GetCurrencySymbol("GBP");
            // The string is the store name, a comma, the currency symbol and the price with two
            // decimals.
            Assert.Equal("JunoDownload," + symbol + "1.50", _app.GetCheapestPriceForTrackAsString(shortlisted));

            // The same id is rewritten with a lower price, so the recheck finds the track again at
            // 0.99.
            _store.WriteCatalogue(Row(3601, "JunoDownload", "Price Drop", "Tove Marr", "Tin Roof", "Techno", 5, 0.99));
            try
            {
                WaitForJob(() => _app.RecheckPrices());
                Assert.Equal("JunoDownload," + symbol + "0.99", _app.GetCheapestPriceForTrackAsString(_app.GetShortlistArray().Single(t => t.Artist == "Tove Marr")));
            }
            finally
            {
                // Cleanup runs even if the recheck fails, removing the track and setting the
                // format preference back.
                _app.RemoveTrackFromShortlist(shortlisted, true, false);
                _app.GetApplicationSettings().bPreferredFormatIsLossless = true;
            }
        }

        [Fact]
        public void PricesConvertToTheChosenCurrencyWithTheStoredRate()
        {
            string target = _app.GetApplicationSettings().CurrencyCode;
            // The row's currency is picked to differ from the app's, so a conversion always has to
            // happen.
            string source = target == "EUR" ? "GBP" : "EUR";
            _store.WriteCatalogue(Row(3701, "JunoDownload", "Abroad", "Umi Sato", "Tin Roof", "Techno", 5, 2.00, source));

            WaitForJob(() => _app.GetMoreByArtist("Umi Sato"));
            // The format preference is set after the lookup and before reading the cheapest price,
            // which is what makes the MP3 price the one shown.
            _app.GetApplicationSettings().bPreferredFormatIsLossless = false;

            double rate;
            // The expected rate is read from the same iso.s3db ExchangeRates table under the
            // configuration path, so the test holds whatever rates it stores.
            using (var db = new Mono.Data.Sqlite.SqliteConnection("URI=file:" + System.IO.Path.Combine(ConfigurationHelper.sConfigurationPath, "iso.s3db")))
            {
                db.Open();
                var query = db.CreateCommand();
                query.CommandText = "select Rate from ExchangeRates where SourceCode = @s and TargetCode = @t";
                query.Parameters.AddWithValue("@s", source);
                query.Parameters.AddWithValue("@t", target);
                // ExecuteScalar returns the first column of the first row; the conversion uses the
                // invariant culture.
                rate = Convert.ToDouble(query.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
            }
            string cheapest = _app.GetCheapestPriceForTrackAsString(Playlist("Umi Sato").Single());
            _app.GetApplicationSettings().bPreferredFormatIsLossless = true;
            // For a rate of 1.17, the expected text is the symbol followed by "2.34" (2.00 × 1.17,
            // two decimals).
            Assert.Equal("JunoDownload," + CurrencyManager.GetCurrencySymbol(target) + (2.00 * rate).ToString("F2"), cheapest);
        }

        [Fact]
        public void ListenOfflineDownloadsPreviewsIntoThePreloadFolderAndClearingRemovesThem()
        {
            _store.WriteCatalogue(Row(3801, "JunoDownload", "Offline", "Wren Abe", "Tin Roof", "Techno", 5, 1.50));
            WaitForJob(() => _app.GetMoreByArtist("Wren Abe"));
            DLL_Track track = Playlist("Wren Abe").Single();

            // Preloading the playlist downloads each preview into the preload directory and
            // records the local path on the track.
            WaitForJob(() => _app.PreloadTracks(TrackListType.Playlist));
            string preload = track.PreloadedPreviewURL;
            Assert.StartsWith(new LantaRel.EnvironmentSettings().PreloadDirectory, preload);
            // The downloaded file must hold the same bytes as the preview file next to the
            // catalogue.
            Assert.Equal(System.IO.File.ReadAllBytes(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_store.Catalogue), "preview-a.mp3")), System.IO.File.ReadAllBytes(preload));

            // Clearing deletes the preloaded files and empties each track's preload path.
            _app.ClearAllPreloads();
            Assert.False(System.IO.File.Exists(preload));
            Assert.True(string.IsNullOrEmpty(track.PreloadedPreviewURL));
        }

        [Fact]
        public void CoverArtIsDownloadedOnceAndThenServedFromTheCache()
        {
            _store.WriteCatalogue(Row(3901, "Beatport", "Sleeve", "Yara Holt", "Tin Roof", "Techno", 5, 1.50));
            WaitForJob(() => _app.GetMoreByArtist("Yara Holt"));
            DLL_Track track = Playlist("Yara Holt").Single();

            string cover = _app.DownloadCoverArt(track);
            Assert.Equal(System.IO.File.ReadAllBytes(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_store.Catalogue), "cover-a.png")), System.IO.File.ReadAllBytes(cover));

            // An empty catalogue means the store no longer offers the track, yet the same cached
            // path comes back.
            _store.WriteCatalogue();
            Assert.Equal(cover, _app.DownloadCoverArt(track));
        }

        [Fact]
        public void ServerConfigsRepointTheStoresAndKeepTheirOwnClasses()
        {
            // Raised versions make the server's store configs count as newer than the ones the app
            // holds, so CreateDatasourceList applies them.
            _store.RaiseConfigVersions();
            List<TrackDatasource> stores = _store.CreateDatasourceList(_app);

            TrackDatasource beatport = stores.Single(d => d.GetName() == "Beatport");
            TrackDatasource juno = stores.Single(d => d.GetName() == "JunoDownload");
            // The first store is built as the generic JSON class, while the second keeps its own
            // class but with the server's configuration.
            Assert.IsType<TrackDatasourceJson>(beatport);
            Assert.IsType<TrackDatasourceJunoDownload>(juno);
            // Both stores' domains and search URLs point under this server's root instead of the
            // stores' own hosts.
            Assert.Equal(_store.Root + "/store/Beatport", beatport.Configuration.BaseDatasourceDomain);
            Assert.StartsWith(_store.Root + "/store/JunoDownload/", juno.Configuration.BaseSearchURL);
        }
    }
}
