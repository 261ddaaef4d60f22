/*
 * Checks that each hard-coded store's parser turns one page in that store's own format into
 * exactly one track with the expected title, artist, label, genres, links and prices. The parsers
 * of the classes deriving from TrackDatasource are fed a literal JSON, XML or HTML string through
 * ExtractTrackDataFromResponse, and the returned TrackFetchResult is narrowed to its single track.
 * Stores that fetch a second document per track are subclassed so their ContentFetcher reads from
 * a per-instance temp directory. CachePage must fill that directory before the parser runs, or the
 * follow-up fetch finds nothing to answer from.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using APICommon.Common;
using Core;
using Xunit;

namespace Tests.Stores
{
    /// <summary>
    /// The hard-coded stores' parsers, each fed a page in its store's format. A store that fetches
    /// more data per track gets it from its fetcher's cache, so nothing leaves the machine.
    /// </summary>
    [Collection("App")]
    public class HardCodedStoreParserTests
    {
        /// <summary>
        /// A fresh GUID-named temp directory per test instance, and xUnit builds a new instance for
        /// each test, so pages cached by one test are never seen by another.
        /// </summary>
        private readonly string _cache = Path.Combine(Path.GetTempPath(), "lantarel-parsers-" + Guid.NewGuid().ToString("N"));

        public HardCodedStoreParserTests(AppFixture fixture)
        {
        }

        /// <summary>
        /// Puts the page in the cache that the stores' fetchers below answer from (the program's
        /// DataCache, which is internal to Core).
        /// </summary>
        private void CachePage(string url, string page)
        {
            // DataCache is internal to Core, so it is reached by reflection through the assembly
            // that holds the public ContentFetcher.
            Type cache = typeof(ContentFetcher).Assembly.GetType("Core.DataCache");
            // The cache is built on the same directory the Offline fetchers use, so
            // PutCachedData(url, page) stores exactly what they later read for that URL.
            cache.GetMethod("PutCachedData").Invoke(Activator.CreateInstance(cache, _cache), new object[] { url, page });
        }

        private static DLL_Track Single(TrackFetchResult result)
        {
            // Assert.Single fails unless the result holds exactly one track and returns it, so
            // every test also checks that the parser found nothing extra.
            return Assert.Single(result.GetTracksFound());
        }

        private static void AssertPrice(DLL_Track track, string format, double price, string currency)
        {
            // Prices are doubles parsed from text, so they are compared within 0.001 rather than
            // exactly; format and currency must match exactly.
            Assert.Contains(track.Prices, p => p.Format == format && Math.Abs(p.Price - price) < 0.001 && p.Currency == currency);
        }

        [Fact]
        public void ITunesReadsItsSearchJson()
        {
            // The JSON carries no format, so the expected "320 MP3" in the asserts comes from the
            // parser itself, while price and currency come from trackPrice and currency.
            const string json = "{\"resultCount\":1,\"results\":[{\"trackId\":\"101\",\"artistName\":\"Ada Vey\",\"trackCensoredName\":\"Glow (Dub)\",\"primaryGenreName\":\"Dance\","
                                + "\"trackViewUrl\":\"https://itunes.test/t/101\",\"previewUrl\":\"https://audio.test/101.m4a\",\"artworkUrl100\":\"https://img.test/101.jpg\","
                                + "\"releaseDate\":\"2024-03-01T08:00:00Z\",\"trackPrice\":1.29,\"currency\":\"USD\"}]}";

            DLL_Track track = Single(new TrackDatasourceiTunes().ExtractTrackDataFromResponse("https://itunes.test/search", json, false, true));

            Assert.Equal("Glow (Dub)", track.Title);
            Assert.Equal("Ada Vey", track.Artist);
            // Only the calendar date is compared, so the 08:00 time in releaseDate does not enter
            // the check.
            Assert.Equal(new DateTime(2024, 3, 1), track.ReleaseDate.Date);
            AssertPrice(track, "320 MP3", 1.29, "USD");
            // The track's one source link is the trackViewUrl of the JSON, not the preview or
            // artwork URL.
            Assert.Equal("https://itunes.test/t/101", track.Sources.Single().URL);
        }

        [Fact]
        public void AmazonReadsItsItemSearchXml()
        {
            // The XML uses a default namespace, so the parser has to read elements in that
            // namespace to find any item at all.
            const string xml = "<ItemSearchResponse xmlns=\"http://webservices.amazon.com/AWSECommerceService/2011-08-01\"><Items><TotalPages>1</TotalPages>"
                               + "<Item><ASIN>B00X</ASIN><DetailPageURL>https://amazon.test/dp/B00X</DetailPageURL><LargeImage><URL>https://img.test/B00X.jpg</URL></LargeImage>"
                               + "<ItemAttributes><Creator>Ada Vey</Creator><Label>Quiet Room</Label><ReleaseDate>2024-03-01</ReleaseDate><Genre>Dance</Genre><Title>Glow (Dub)</Title></ItemAttributes>"
                               + "<OfferSummary><LowestNewPrice><FormattedPrice>$0.99</FormattedPrice></LowestNewPrice></OfferSummary></Item></Items></ItemSearchResponse>";

            DLL_Track track = Single(new TrackDatasourceAmazon().ExtractTrackDataFromResponse("http://amazon.test/onca/xml", xml, false, true));

            // Creator becomes the artist, Label the label and LargeImage/URL the cover.
            Assert.Equal(new[] { "Glow (Dub)", "Ada Vey", "Quiet Room", "https://img.test/B00X.jpg" }, new[] { track.Title, track.Artist, track.PublishingLabel, track.CoverURL });
            // "$0.99" in FormattedPrice is read as 0.99 USD and filed as "256 MP3".
            AssertPrice(track, "256 MP3", 0.99, "USD");
            // The ASIN becomes the catalogue number of the one price.
            Assert.Equal("B00X", track.Prices.Single().CatNumber);
        }

        [Fact]
        public void TrackItDownReadsItsTrackListPage()
        {
            // The heading writes the mix as "Glow - Dub"; the asserts below expect it rewritten as
            // "Glow (Dub)", and "&pound;" in the prices to become GBP.
            const string html = "<div class=\"trackList tracks\"><div class=\"track\" data-track-id=\"777\">"
                                + "<div class=\"heading\"><a href=\"/track/glow/777.html\"><strong>Glow - Dub</strong></a><a class=\"play\" data-preview=\"abc123\">Play</a></div>"
                                + "<div class=\"body\"><a href=\"/release/77\"><img class=\"cover\" data-image-id=\"77\" src=\"https://img.test/77.jpg\"/></a>"
                                + "<div class=\"details\"><a href=\"/artist/ada\">Ada Vey</a></div><a class=\"remixerName\">Ivo Lund</a><a class=\"labelName\">Quiet Room</a>"
                                + "<a class=\"genreName\">Techno</a><span>Release Date: 2024-03-01</span><table class=\"tracklistFileFormats\">"
                                + "<tr><td class=\"formatType\">MP3 320kbs</td><td class=\"formatPrice\">&pound;1.49</td></tr>"
                                + "<tr><td class=\"formatType\">WAV</td><td class=\"formatPrice\">&pound;1.99</td></tr></table></div></div></div>"
                                + "<a class=\"next\" href=\"/genre/techno/new_releases.html?page=2\">Next</a>";

            // The response URL is passed because the relative next-page link is resolved against
            // it.
            TrackFetchResult result = new TrackDatasourceTrackItDown().ExtractTrackDataFromResponse("http://www.trackitdown.net/genre/techno/new_releases.html", html, false, true);

            DLL_Track track = Single(result);
            // The remixer, label and genre each come from their own anchor class, remixerName,
            // labelName and genreName.
            Assert.Equal(new[] { "Glow (Dub)", "Ada Vey", "Ivo Lund", "Quiet Room", "Techno" }, new[] { track.Title, track.Artist, track.Remixer, track.PublishingLabel, track.Genres.Single() });
            // The preview link is built from the data-preview value alone, not read from any href.
            Assert.Equal("https://preview-eu.trackitdown.net/preview/abc123.mp3", track.PreviewURL);
            // "MP3 320kbs" is normalised to the shared format name "320 MP3", while "WAV" keeps
            // its name.
            AssertPrice(track, "320 MP3", 1.49, "GBP");
            AssertPrice(track, "WAV", 1.99, "GBP");
            // EndsWith is used because the parser may make the relative "next" href absolute.
            Assert.EndsWith("/genre/techno/new_releases.html?page=2", result.GetNextPageUrl());
        }

        [Fact]
        public void DjTunesReadsItsTrackListAndEachTracksPlayerJson()
        {
            // The parser asks for this player URL, built from the 4242 in the play button's class,
            // so its JSON must be cached before the page is parsed.
            CachePage("http://www.djtunes.com/ajax_player/loadTrack/+id/4242", "[{\"s\":\"/previews/4242.mp3\",\"cover\":\"/covers/4242.jpg\",\"releaseTitle\":\"Glow EP\"}]");
            // The price list uses "format :: price" anchors whose ids also carry the catalogue
            // number.
            const string html = "<div class=\"trackListItem_xl\"><div class=\"info\"><div class=\"info_row_top\"><span class=\"trackName\"><a href=\"tracks/glow-dub\">Glow (Dub)</a></span></div>"
                                + "<span class=\"artistName\">Ada Vey</span></div><span class=\"lblname\"><a>Quiet Room</a></span><div class=\"tagWrapper\"><a>techno</a></div>"
                                + "<span class=\"date c5 s10\">2024-03-01</span><span class=\"playbtn\"><a class=\"btn p2___4242 p3___x\">Play</a></span>"
                                + "<ul><li><a id=\"buy_9001_2\">MP3 320 :: &pound;1.29</a></li><li><a id=\"buy_9001_4\">WAV :: &pound;2.49</a></li></ul></div>";

            // OfflineDjTunes is used because this store fetches per-track player JSON; the plain
            // class would go to the network.
            DLL_Track track = Single(new OfflineDjTunes(_cache).ExtractTrackDataFromResponse("http://www.djtunes.com/music?view=tracks&searchq=glow", html, false, true));

            // The lowercase tag "techno" is expected back as "Techno", and the release title comes
            // from the cached player JSON, not the page.
            Assert.Equal(new[] { "Glow (Dub)", "Ada Vey", "Quiet Room", "Techno", "Glow EP" }, new[] { track.Title, track.Artist, track.PublishingLabel, track.Genres.Single(), track.FromReleaseTitle });
            // The relative "s" path of the player JSON is made absolute against the store's host.
            Assert.Equal("http://www.djtunes.com/previews/4242.mp3", track.PreviewURL);
            AssertPrice(track, "320 MP3", 1.29, "GBP");
            AssertPrice(track, "WAV", 2.49, "GBP");
            // The catalogue number 9001 is taken from the buy link id "buy_9001_2".
            Assert.Equal("9001", track.Prices.First().CatNumber);
        }

        [Fact]
        public void DjTunesKeepsAnHttpsPreviewAndATrackWhosePlayerJsonHasNoReleaseTitle()
        {
            // This player JSON has an absolute https preview and no releaseTitle field.
            CachePage("http://www.djtunes.com/ajax_player/loadTrack/+id/4343", "[{\"s\":\"https://cdn.djtunes.test/4343.mp3\",\"cover\":\"/covers/4343.jpg\"}]");
            const string html = "<div class=\"trackListItem_xl\"><div class=\"info\"><div class=\"info_row_top\"><span class=\"trackName\"><a href=\"tracks/drift\">Drift</a></span></div>"
                                + "<span class=\"artistName\">Ada Vey</span></div><span class=\"lblname\"><a>Quiet Room</a></span><div class=\"tagWrapper\"><a>techno</a></div>"
                                + "<span class=\"date c5 s10\">2024-03-01</span><span class=\"playbtn\"><a class=\"btn p2___4343 p3___x\">Play</a></span>"
                                + "<ul><li><a id=\"buy_9002_2\">MP3 320 :: &pound;1.29</a></li></ul></div>";

            DLL_Track track = Single(new OfflineDjTunes(_cache).ExtractTrackDataFromResponse("http://www.djtunes.com/music?view=tracks&searchq=drift", html, false, true));

            // An absolute preview URL is kept as given, not prefixed with the store's host.
            Assert.Equal("https://cdn.djtunes.test/4343.mp3", track.PreviewURL);
            // A missing releaseTitle leaves FromReleaseTitle null instead of dropping the track,
            // which Single would catch.
            Assert.Null(track.FromReleaseTitle);
        }

        [Fact]
        public void WhatPeoplePlayReadsEachGenreOfAGenreList()
        {
            CacheWhatPeoplePlayRelease("Glow (Dub)");

            // The page's genre cell is rewritten to "Techno, House" to feed a comma-separated
            // genre list.
            DLL_Track track = Single(new OfflineWhatPeoplePlay(_cache).ExtractTrackDataFromResponse("https://www.whatpeopleplay.com/search/releases/glow/showall", WhatPeoplePlayPage.Replace(">Techno<", ">Techno, House<"), false, true));

            // The list is split at the comma and trimmed into two genres, in page order.
            Assert.Equal(new[] { "Techno", "House" }, track.Genres);
        }

        /// <summary>
        /// One release with id 55: the headline gives date and genre, the text anchors give artist,
        /// release and label, and playRelease('55') names the release whose JSON the parser then
        /// fetches.
        /// </summary>
        private const string WhatPeoplePlayPage = "<div class=\"listItem \"><div class=\"headline\"><div class=\"headline_1\">01-03-2024 release</div><div class=\"headline_3\">Techno</div></div>"
                                                  + "<div class=\"col_1\"><div class=\"col_1_topDiv\"><div class=\"img\"><a><img src=\"/images/medium/55.jpg\"/></a></div>"
                                                  + "<div class=\"text\"><a>Ada Vey</a><a>Glow EP</a><a>Quiet Room</a></div></div></div>"
                                                  + "<div class=\"col_2\"><div><p><a href=\"/release/55\">Glow EP</a></p></div></div>"
                                                  + "<div class=\"foot\"><div class=\"playaddalltoplayer\"><a onclick=\"playRelease('55');\">Play all</a></div></div></div>";

        private void CacheWhatPeoplePlayRelease(string title)
        {
            // The title is spliced into the JSON as is, so it must hold no double quote or
            // backslash.
            CachePage("https://www.whatpeopleplay.com/player/getJsonReleaseList/55/a/idrn8054",
                "{\"releaselist\":[{\"track_id\":\"5501\",\"name\":\"Ada Vey\",\"title\":\"" + title + "\",\"price\":\"1.49\",\"path\":\"/tracks/55/5501\",\"bpm\":124}]}");
        }

        [Fact]
        public void WhatPeoplePlayReadsItsReleaseListAndEachReleasesJson()
        {
            CacheWhatPeoplePlayRelease("Glow (Dub)");

            // The track itself (title, price, path, bpm) comes from the cached release JSON; the
            // page adds label, release title and genre.
            DLL_Track track = Single(new OfflineWhatPeoplePlay(_cache).ExtractTrackDataFromResponse("https://www.whatpeopleplay.com/search/releases/glow/showall", WhatPeoplePlayPage, false, true));

            Assert.Equal(new[] { "Glow (Dub)", "Ada Vey", "Quiet Room", "Glow EP" }, new[] { track.Title, track.Artist, track.PublishingLabel, track.FromReleaseTitle });
            // The preview URL is derived from the JSON path "/tracks/55/5501" rather than copied
            // from it.
            Assert.Equal("https://www.whatpeopleplay.com/trax/55/5501_000.00_000.45.mp3", track.PreviewURL);
            // The bpm is read as the JSON number 124.
            Assert.Equal(124, track.Bpm);
            // The JSON price 1.49 becomes the MP3 price in EUR; the WAV price in the next assert
            // is a different figure derived by the parser.
            AssertPrice(track, "320 MP3", 1.49, "EUR");
            AssertPrice(track, "WAV", 3.48, "EUR");
        }

        [Fact]
        public void WhatPeoplePlayStemsReadsItsReleaseListAsStems()
        {
            // The stems variant expects the marker "(plus STEM)" in the title.
            CacheWhatPeoplePlayRelease("Glow (plus STEM)");

            DLL_Track track = Single(new OfflineWhatPeoplePlayStems(_cache).ExtractTrackDataFromResponse("https://www.whatpeopleplay.com/search/releases/glow/showall", WhatPeoplePlayPage, false, true));

            // The "(plus STEM)" marker is stripped from the title.
            Assert.Equal(new[] { "Glow", "Ada Vey" }, new[] { track.Title, track.Artist });
            // Stem tracks get the formats "stem-lossy" and "stem-lossless" instead of MP3 and WAV,
            // with 1.49 kept as the lossy price.
            AssertPrice(track, "stem-lossy", 1.49, "EUR");
            AssertPrice(track, "stem-lossless", 4.78, "EUR");
        }

        /// <summary>
        /// The stores as they are, with a fetcher that answers from its cache.
        /// </summary>
        private sealed class OfflineDjTunes : TrackDatasourceDjTunesCom
        {
            /// <summary>
            /// The base constructor has already run, so this replaces its fetcher with one on the
            /// test's cache directory.
            /// </summary>
            public OfflineDjTunes(string cache) { ContentFetcher = new ContentFetcher(cache, true, Encoding.UTF8); }
        }

        private sealed class OfflineWhatPeoplePlay : TrackDatasourceWhatPeoplePlay
        {
            /// <summary>
            /// Same replacement, so the release JSON cached under _cache is what the parser reads.
            /// </summary>
            public OfflineWhatPeoplePlay(string cache) { ContentFetcher = new ContentFetcher(cache, true, Encoding.UTF8); }
        }

        private sealed class OfflineWhatPeoplePlayStems : TrackDatasourceWhatPeoplePlayStems
        {
            /// <summary>
            /// The stems store fetches the same release JSON, so it gets the same cache-backed
            /// fetcher.
            /// </summary>
            public OfflineWhatPeoplePlayStems(string cache) { ContentFetcher = new ContentFetcher(cache, true, Encoding.UTF8); }
        }
    }
}
