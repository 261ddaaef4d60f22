/*
 * Sets up a track data source for the iTunes search service and turns its JSON responses into
 * tracks. The constructor fills settings inherited from TrackDatasource: a search URL template
 * with placeholders, fixed USD currency, shopping-cart links, and flags that allow searching but
 * not fetching the latest tracks. BuildTrackSearchURL fills the template's term and attribute from
 * the search criteria. ExtractTrackDataFromResponse parses the response, skips or stops on release
 * dates, picks a price, normalises title and artist through TrackComparisonManager and keeps only
 * tracks with enough data. The two classes at the end hold the parsed fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using APICommon.Common;
using Newtonsoft.Json;

namespace Core {
    public class TrackDatasourceiTunes : TrackDatasource {
        public TrackDatasourceiTunes() {
            Genres = new Dictionary<string, string>();

            BaseDatasourceURLs.Add("__GenreString__");
            // __SEARCHTERM__ and __ATTRIBUTE__ stay as placeholders for BuildTrackSearchURL to
            // fill; limit=1000 caps the results per request and sort=recent asks for the newest
            // first.
            BaseSearchURL =
                "https://itunes.apple.com/search?term=__SEARCHTERM__&country=US&media=music&entity=musicTrack&attribute=__ATTRIBUTE__&limit=1000&lang=en_us&explicit=Yes&sort=recent&at=__AFFILIATEID__".Replace("__AFFILIATEID__",AffiliateId);

            IgnoreGenreWhenSearching = false;
            BaseDatasourceDomain = "http://itunes.apple.com";

            SetNameLabelAndDescription("iTunes", "iTunes", "Tracks from Apple iTunes");

            // The quoted '%2f' literals put the URL-encoded form of '/' between day, month and
            // year, so formatted dates can go into a URL as they are.
            DateFormat = "dd'%2f'MM'%2f'yyyy";
            PreviewUrlRequired = false;

            RelaxPreviewMediaRestrictions = true;

            AffiliateId = "YOUR_AFFILIATE_ID";
            AffiliateTag = "at";
            UseAffiliateTag = true;

            CanGetLatest = false;

            CanSearch = true;

            FindFriendly = false;

            CanUseShoppingCart = true;
            ViewCartURL = "www.itunes.com";
            AddToCartURL = "www.itunes.com";
            TaxRate = 0;
            LosslessWeighting = 0;
            LosslessChargeType = LosslessChargeType.Calculation;
            CurrencyNeedsSettingOnSession = false;
            CurrencyDefinitionType = CurrencyDefinitionTypes.Fixed;
            FixedCurrencyCode = "USD";
        }

        public override string BuildTrackSearchURL(SearchCriteria searchCriteria, int page, bool useVoteUrl) {
            string buildSearchTerm = searchCriteria.Title ?? "";
            // Only these four spellings of the suffix are removed, fewer than the standard-format
            // title transform strips.
            buildSearchTerm = buildSearchTerm.Replace("(Original Mix)", "");
            buildSearchTerm = buildSearchTerm.Replace("(original mix)", "");
            buildSearchTerm = buildSearchTerm.Replace("(Original mix)", "");
            buildSearchTerm = buildSearchTerm.Replace("(Original)", "");

            string searchTerm = "";
            string attribute = "";
            // Only one field is searched, with artist ahead of title and title ahead of label; for
            // example, artist "X" with title "Y" searches artistTerm for "X" alone. If all three
            // are empty, the term and attribute stay empty.
            if (string.IsNullOrEmpty(searchCriteria.Artist) == false) {
                searchTerm += searchCriteria.Artist;
                attribute = "artistTerm";
            } else if (string.IsNullOrEmpty(buildSearchTerm) == false) {
                searchTerm += buildSearchTerm;
                attribute = "songTerm";
            } else if (string.IsNullOrEmpty(searchCriteria.Label) == false) {
                searchTerm += searchCriteria.Label;
                // A label search sends an empty attribute value.
                attribute = "";
            }

            // The term is URL-encoded but the attribute is inserted unchanged; Trim only strips
            // whitespace around the finished URL.
            return BaseSearchURL.Replace("__SEARCHTERM__",
                                         StringHelper.URLEncode(searchTerm))
                                                     .Replace("__ATTRIBUTE__", attribute).Trim();
        }

        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch) {
            AppleiTunesFetchResult fetchResult = JSONHelper.ParseITunesJSON(oResponseData);
            List<DLL_Track> retTracks = new List<DLL_Track>();

            // Counts results that passed the date checks, including those later dropped for having
            // no price or too little data, and is passed on as the third argument of
            // TrackFetchResult.
            int rawKnownTracks = 0;
            foreach (var track in fetchResult.results) {

                DateTime releaseDate;
                try {
                    // A result whose date cannot be parsed is logged and skipped without being
                    // counted.
                    releaseDate = DateTime.Parse(track.releaseDate, CultureInfo.InvariantCulture);
                } catch (Exception exception) {
                    LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(exception, "[" + Name + "] Failed parsing date from [" +
                                                                                track.releaseDate + "] for track [" +
                                                                                track.artistName + "][" +
                                                                                track.trackCensoredName + "]"));
                    continue;
                }

                // Outside searches, the first result older than the threshold ends the whole loop
                // instead of being skipped, so any results after it are never read; this matches
                // the newest-first order the URL asks for.
                if (isSearch == false && releaseDate.Date < TrackReleaseDateStartThreshold.Date) {
                    LogWriter.Debug("Older track found, stopping fetch TrackRDate[" + releaseDate.Date + "] FromDate[" +
                                    TrackReleaseDateStartThreshold.Date + "] Artist[" + track.artistName + "]" );
                    break;
                }

                // Only the primary genre is kept.
                List<string> genres = new List<string> { track.primaryGenreName };
                rawKnownTracks++;

                string rawPrice = track.trackPrice;

                if (string.IsNullOrEmpty(rawPrice)) { // releases (in collection) have no trackPrice
                    rawPrice = track.collectionPrice;
                }

                // A result with neither price is dropped without any log entry, though it has
                // already been counted.
                if (rawPrice != null) {
                    PriceData iTunesPriceData = ConvertRawPriceToCurrency(rawPrice);
                    iTunesPriceData.CatNumber = track.trackId;
                    iTunesPriceData.Format = "320 MP3";
                    LogWriter.Debug("DEBUG TrackPrice[" + iTunesPriceData.CurrencyIndicator + "][" + iTunesPriceData.Price +
                                     "]");

                    // Title and artist are trimmed and then normalised, the label is set to
                    // "NOLABEL" and the remixer left empty. For example, "Song (Original Mix)"
                    // becomes "Song " with the space left in, and "A feat. B" becomes "A featuring
                    // B".
                    DLL_Track processedTrack = TrackComparisonManager.TransformRawTrackToStandardFormat(
                        new DLL_Track(track.trackCensoredName.Trim(), track.artistName.Trim(), "",
                                      "NOLABEL", genres.ToArray(),
                                      releaseDate,
                                      track.previewUrl, track.artworkUrl100));

                    // Both the price and the store link are keyed by this source's Name.
                    processedTrack.AddPrice(Name, iTunesPriceData);
                    processedTrack.AddSource(Name, track.trackViewUrl);
                    // The data check uses the store page URL from the raw result.
                    if (IsEnoughTrackData(processedTrack.Title, processedTrack.Artist, iTunesPriceData,
                            processedTrack.PreviewURL, track.trackViewUrl)) {
                        retTracks.Add(processedTrack);
                        LogWriter.Debug("EXTRACTED " + processedTrack.DumpTrackData());
                    } else {
                        LogWriter.Warn("Insufficient extracted data, " + processedTrack.DumpTrackData());
                    }
                }
            }

            return new TrackFetchResult(retTracks, null, rawKnownTracks);
        }
    }

    /// <summary>
    /// Holds the top-level result: a count and the list of entries, which starts empty.
    /// </summary>
    public class AppleiTunesFetchResult {
        public int resultCount;
        public List<AppleiTunesTrackData> results = new List<AppleiTunesTrackData>();
    }

    /// <summary>
    /// One result entry. Every field is a string, including the ID and the prices, and the prices
    /// are converted later by ConvertRawPriceToCurrency.
    /// </summary>
    public class AppleiTunesTrackData {
        public string trackId;
        public string artistName;
        public string trackCensoredName;
        public string primaryGenreName;
        public string trackViewUrl;
        public string previewUrl;
        public string artworkUrl100;
        public string artworkUrl30;
        public string releaseDate;
        public string trackPrice; // can be empty (e.g. for a release in the collection)
        public string collectionPrice; // can be empty (e.g. for a free release track)
        public string currency;
    }
}
