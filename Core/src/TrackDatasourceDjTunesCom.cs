/*
 * Scrapes DJTunes listing pages into DLL_Track objects and sets up the base TrackDatasource with
 * its listing, search, cart and chart URLs. ExtractTrackDataFromResponse walks each listing item,
 * keeps tracks whose genre tag matches an active genre unless genre is ignored or this is a
 * search, and stops at the first track older than the release-date threshold. Each kept item costs
 * an extra request to a JSON endpoint for the preview URL, cover and release title. MP3 320 and
 * WAV prices are also collected, and GetNextPageUrl builds the following page link by raising the
 * page query parameter.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using HtmlAgilityPack;
using log4net;

namespace Core
{
    public class TrackDatasourceDjTunesCom : TrackDatasource
    {
        public TrackDatasourceDjTunesCom()
        {
            // Keys are the display genre names stored on tracks; values are compared, ignoring
            // case, with the tag text shown on each listing item.
            Genres = new Dictionary<string, string>
            {
                {"Chill Out", "chillout"},
                {"Dance", "dance"},
                {"Deep House", "deep house"},
                {"DJ Tools and Acapellas", "dj tools and acapellas"},
                {"Electro House", "electro house"},
                {"Electronica", "electronica"},
                {"Hardstyle", "hardstyle"},
                {"House", "house"},
                {"Lounge", "lounge"},
                {"Minimal", "minimal"},
                {"Progressive House", "progressive house"},
                {"Progressive Trance", "progressive trance"},
                {"Tech House", "tech house"},
                {"Techno", "techno"},
                {"Trance", "trance"}
            };

            SetNameLabelAndDescription("DJTunes", "DJTunes", "Tracks from DJTunes.com");

            // The listing is sorted by release date, and ExtractTrackDataFromResponse depends on
            // that order to stop at the first track older than the threshold.
            BaseDatasourceURLs.Add("http://www.djtunes.com/music/home?view=tracks&status=all&sort=release_date");
            UseDifferentURLsPerGenre = false;
            MaxPagesToFetchOnGetLatest = 100;

            CurrencyDefinitionType = APICommon.Common.CurrencyDefinitionTypes.Dynamic;
            TaxRate             = 0;
            // __LOOSETERM__ is a token in the URL that is replaced with the search term.
            BaseSearchURL       = "http://www.djtunes.com/music?view=tracks&sort=relevance&searchq=__LOOSETERM__";
            RelaxPreviewMediaRestrictions = true;
            LosslessChargeType  = APICommon.Common.LosslessChargeType.Absolute;

            ContentFetcher.SetUserAgent(ApplicationLogic.UserAgentString);

            CartRequiresLogin       = false;
            CartLoginURL            = "http://www.djtunes.com/cart";
            ViewCartURL             = "http://www.djtunes.com/cart";
            // __CATNO__ is filled from the catalogue number parsed out of each price link's id,
            // and __FORMAT__ by ReplaceFormatToken.
            AddToCartURL            = "http://www.djtunes.com/ajax_cart/buy?itemType=TRACK&itemId=__CATNO__&formatId=__FORMAT__";
            AddToCartIsPost         = true;
            AddToCartCustomHeaders  = new List<string> { "Accept-Language: en-US,en;q=0.5", "Accept-Encoding: gzip, deflate", "X-Requested-With: XMLHttpRequest" };
            AddToCartClientAccepts  = "*/*";

            Configuration = new TrackDatasourceConfig
            {
                CanGetCharts = true,
                ChartTitle = "DJ Tunes Top 100",
                BaseChartURLs = new List<string>
                {
                    "http://www.djtunes.com/charts?view=tracks&tag=__GenreString__&sort=release_date",
                },
                ChartsArePaginated = true,
                MaxPagesToFetchOnCharts = 4
            };
        }

        /// <summary>
        /// Searches by title alone, starting at page 1.
        /// </summary>
        public override string BuildFindItOnURL(DLL_Track trackToFind)
        {
            return BuildTrackSearchURL(new SearchCriteria(null, trackToFind.Title), 1, false);
        }

        /// <summary>
        /// Ignores the currency. Example: a base price of 1.39 gives 1.49, while 1.40 gives 1.99.
        /// </summary>
        public override double GetLosslessWeighting(string currencyCode, double basePrice)
        {
            double weighting = 1.99;
            if (basePrice <= 1.39)
            {
                weighting = 1.49;
            }
            return weighting;
        }

        /// <summary>
        /// Lossless requests use format id 4 and all others use 2.
        /// </summary>
        internal override string ReplaceFormatToken(string url, bool lossless)
        {
            return url.Replace("__FORMAT__", lossless ? "4" : "2");
        }

        /// <summary>
        /// Returns the trimmed, entity-decoded inner text of the first node matching the XPath
        /// relative to track. Returns null when nothing matches or extraction throws, so callers
        /// must handle null.
        /// </summary>
        private String GetNodeValue(HtmlNode track, string key)
        {
            try
            {
                HtmlNode node = track.SelectSingleNode(key);
                if (node != null)
                {
                    String value = StringHelper.DecodeHTMLEntities(node.InnerText.Trim());
                    LogWriter.Debug(key + " Value[" + value + "]");
                    return value;
                }
            }
            catch (Exception e)
            {
                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(e, "Failed extracting [" + key + "]"));
            }

            return null;
        }

        /// <summary>
        /// Returns null when the node is missing. A missing attribute makes .Value throw, which is
        /// caught and logged, so it also gives null.
        /// </summary>
        private String GetAttributeValue(HtmlNode track, string xpath, string attributeKey)
        {
            if (track.SelectSingleNode(xpath) != null)
            {
                try
                {
                    String value = StringHelper.DecodeHTMLEntities(track.SelectSingleNode(xpath).Attributes[attributeKey].Value).Trim();
                    LogWriter.Debug("Returning [" + value + "]");
                    return value;
                }
                catch (Exception e)
                {
                    LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(e, "Failed extracting [" + xpath + "]"));
                }
            }

            return null;
        }

        /// <summary>
        /// A URL without a numeric page parameter counts as page 1. Example: "...&amp;page=3"
        /// becomes "...&amp;page=4". With a limit of 100, page 100 gives null, and a limit of 0
        /// means no limit. The same limit applies to any URL passed in, search and chart pages
        /// included.
        /// </summary>
        public string GetNextPageUrl(string sourceUrl)
        {
            string nextPageUrl = null;

            NameValueCollection parameters  = StringHelper.GetNameValuePairsFromQueryStringPartOfUrl(sourceUrl);
            int pageParameterValue          = 1; // have to assume first load without parameter may be first page
            int tmpInt;
            if( (parameters.Get("page") != null) && int.TryParse(parameters.Get("page"), out tmpInt) )
            {
                pageParameterValue = tmpInt;
            }
            LogWriter.Debug("Building next page link, current page [" + pageParameterValue + "]");

            pageParameterValue += 1;
            if (MaxPagesToFetchOnGetLatest == 0 || pageParameterValue <= MaxPagesToFetchOnGetLatest)
            {
                try
                {
                    Uri sourceUri = new Uri(sourceUrl);
                    parameters.Set("page", pageParameterValue.ToString(CultureInfo.InvariantCulture));
                    // Rebuilds the link from scheme, host, port and path plus the re-serialised
                    // query, so any fragment in the source URL is dropped.
                    nextPageUrl = string.Format("{0}{1}{2}{3}", sourceUri.Scheme, Uri.SchemeDelimiter, sourceUri.Authority, sourceUri.AbsolutePath) 
                                 + "?" + StringHelper.GetQueryStringFromNameValuePairs(parameters); 

                    LogWriter.Debug("Next page link [" + nextPageUrl + "]");
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, GetName() + "Failed build next page link"));
                }
            }

            return nextPageUrl;
        }

        /// <summary>
        /// Returns the tracks kept, the next page URL or null, and trackCount. trackCount counts
        /// every item reached, including those later skipped for genre, date or thin data. An
        /// exception outside the per-field handlers ends parsing, and the tracks gathered so far
        /// are returned with no next page.
        /// </summary>
        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch)
        {
            string nextPageUrl                  = null;
            List<DLL_Track> loadedTracks        = new List<DLL_Track>();
            int trackCount                      = 0;
            HtmlDocument doc              = new HtmlDocument();

            try
            {
                doc.LoadHtml(oResponseData);
                LogWriter.Debug("HTML loaded");

                bool foundOlderTrack = false;

                HtmlNodeCollection tracks = doc.DocumentNode.SelectNodes("//div[contains(@class,'trackListItem_xl')]");
                if (tracks != null)
                {
                    LogWriter.Debug("Track Items Extracted [" + tracks.Count + "]");

                    foreach (HtmlNode track in tracks)
                    {
                        // Honours a pending stop request between items; the tracks already parsed
                        // are still returned.
                        if (BackgroundJobManager.StopIsPending())
                        {
                            break;
                        }

                        // Title
                        string title = GetNodeValue(track, "div[@class='info']/div[@class='info_row_top']/span[@class='trackName']");
                        title = StringHelper.RemoveOriginalMixSuffixFromTrackTitle(title);

                        // TrackURL
                        string trackURL = "http://www.djtunes.com/" + GetAttributeValue(track, "div[@class='info']/div[@class='info_row_top']/span[@class='trackName']/a", "href") + "/";

                        // Artist
                        string artist = GetNodeValue(track, "div[@class='info']/span[@class='artistName']");
                        string label = GetNodeValue(track, ".//span[@class='lblname']/a");

                        // Counted before the genre and date filters, so a page of only unwanted
                        // genres still leads on to the next page.
                        trackCount++;

                        // Genre
                        List<string> loadedGenreCodes   = new List<string>();
                        // Capitalise is applied before matching, but the comparison lowercases
                        // both sides, so its result only matters for the fallback genre stored
                        // below.
                        string tmpGenre                 = StringHelper.Capitalise(GetNodeValue(track, ".//div[@class='tagWrapper']/a"));
                        if (tmpGenre != null)
                        {
                            LogWriter.Debug("Genre[" + tmpGenre + "]");
                            foreach (string genrePair in ActiveGenres)
                            {
                                if (tmpGenre.ToLower().Equals(Genres[genrePair].ToLower()))
                                {
                                    loadedGenreCodes.Add(genrePair);
                                }
                            }
                        }

                        if (loadedGenreCodes.Count == 0 && !ignoreGenre && !isSearch)
                        {
                            continue; // Don't store genres we don't want
                        }

                        if (loadedGenreCodes.Count == 0)
                        {
                            // For searches, or when genre is ignored, an unmatched track keeps its
                            // raw tag, or "Unspecified" if it has none.
                            loadedGenreCodes.Add(tmpGenre ?? "Unspecified");
                        }

                        // Release Date
                        DateTime releaseDate;
                        try
                        {
                            // A missing date node gives null, and the Replace call then throws, so
                            // the item is skipped through the catch below.
                            String rawReleaseDate = GetNodeValue(track, ".//span[@class='date c5 s10']");
                            rawReleaseDate = rawReleaseDate.Replace(",", "").Trim();
                            LogWriter.Debug("RawDate[" + rawReleaseDate + "]");

                            releaseDate = DateTime.ParseExact(rawReleaseDate, "yyyy-MM-dd", new CultureInfo("en-US"));
                            LogWriter.Debug("Date[" + releaseDate.ToLongDateString() + "]");
                        }
                        catch (Exception e)
                        {
                            LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(e, "Failed extracting ReleaseDate"));
                            continue;
                        }

                        // Because the listing is sorted by release date, the first older item ends
                        // this page and also stops further paging. Searches skip this check since
                        // they are sorted by relevance.
                        if (!isSearch && releaseDate.Date < TrackReleaseDateStartThreshold.Date)
                        {
                            foundOlderTrack = true;
                            LogWriter.Debug("Older track found, stopping fetch " 
                                            + "TrackRDate[" + releaseDate.Date + "] "
                                            + "FromDate[" + TrackReleaseDateStartThreshold.Date + "] "
                                            + "Artist[" + artist + "]");
                            break;
                        }

                        // The play button's class holds the track id between "p2___" and " p3___".
                        // Example: "btn p2___123 p3___9" gives start index 9 and end index 12, so
                        // the code is "123". A missing attribute or marker throws, and the outer
                        // handler ends the page.
                        String trackReferencingId = GetAttributeValue(track, ".//span[@class='playbtn']/a", "class");
                        int startIndex  = trackReferencingId.IndexOf("p2___", StringComparison.Ordinal) + 5;
                        int endIndex    = trackReferencingId.IndexOf(" p3___", StringComparison.Ordinal);
                        String trackCode = trackReferencingId.Substring(startIndex, endIndex - startIndex);
                        LogWriter.Debug("Code[" + trackCode + "]");

                        // One HTTP request per item; null means the preview or cover could not be
                        // resolved, and those fields then stay null.
                        ResolvedDjTunesData extendedData = ResolveExtendedTrackData(trackCode);

                        string previewUrl   = extendedData != null ? extendedData.PreviewUrl : null;
                        string artworkURL   = extendedData != null ? extendedData.CoverUrl : null;
                        string releaseTitle = extendedData != null ? extendedData.ReleaseTitle : null;
                        List<PriceData> prices = new List<PriceData>();

                        // Price and URL
                        try
                        {
                            HtmlNodeCollection priceTypes = track.SelectNodes(".//ul/li");

                            if (priceTypes != null)
                            {
                                foreach (HtmlNode priceType in priceTypes)
                                {
                                    String node = GetNodeValue(priceType, "./a");
                                    // Link text looks like "<format> :: <price>"; items in any
                                    // other format are ignored.
                                    if (node.Contains("MP3 320") || node.Contains("WAV")) // Filter formats we're interested in
                                    {
                                        String[] priceInfo   = node.Split(new[] { " :: " }, StringSplitOptions.None);
                                        if (priceInfo.Length >= 2)
                                        {
                                            PriceData priceData = ConvertRawPriceToCurrency(priceInfo[1]);

                                            // The catalogue number sits between the first and
                                            // second underscore of the link id. Example:
                                            // "buy_98765_2" gives "98765". Without two underscores
                                            // CatNumber stays unset.
                                            string tempCatNo     = GetAttributeValue(priceType, "./a", "id");
                                            int lastUnderscore = tempCatNo.IndexOf('_');
                                            if (lastUnderscore > -1)
                                            {
                                                tempCatNo = tempCatNo.Substring(lastUnderscore + 1);
                                                lastUnderscore = tempCatNo.IndexOf('_');
                                                if (lastUnderscore > -1)
                                                {
                                                    priceData.CatNumber = tempCatNo.Substring(0, lastUnderscore);
                                                }
                                            }
                                                
                                            // Stored labels are "320 MP3" or "WAV", whatever the
                                            // exact text on the page.
                                            priceData.Format = priceInfo[0].Contains("MP3") ? "320 MP3" : "WAV";
                                            prices.Add(priceData);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(e, "Failed extracting Price"));
                        }

                        // Prices gathered before any price exception are kept; the track is built
                        // even when extended data or prices are missing, and IsEnoughTrackData
                        // then decides whether it is kept.
                        DLL_Track loadedTrack = new DLL_Track(title, artist, "", label, loadedGenreCodes.ToArray(), releaseDate, previewUrl, artworkURL);
                        foreach (PriceData price in prices)
                        {
                            loadedTrack.AddPrice(Name, price);
                        }
                        loadedTrack.AddSource(Name, trackURL);
                        loadedTrack.FromReleaseTitle = releaseTitle;

                        if (IsEnoughTrackData(title, artist, prices, previewUrl, trackURL))
                        {
                            loadedTracks.Add(loadedTrack);
                            LogWriter.Debug("EXTRACTED " + loadedTrack.DumpTrackData());
                        }
                        else
                        {
                            LogWriter.Warn("Insufficient extracted data, EXTRACTED " + loadedTrack.DumpTrackData());
                        }
                    }
                }
                else
                {
                    LogWriter.Debug("No Track Items Extracted from HTML");
                }

                if (!foundOlderTrack && trackCount > 0) // Dont load next page if we know trackcount is 0 since this means we may have succesfully gone past the last page in which case the next page will just load the very first page
                {
                    nextPageUrl = GetNextPageUrl(sourceUrl);
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed parsing HTML response data [" + oResponseData + "]"));
            }

            return new TrackFetchResult(loadedTracks, nextPageUrl, trackCount);
        }

        /// <summary>
        /// Requests the player JSON for the track code. Returns data only when both the preview and
        /// cover URLs are non-empty; the release title may be null. Only ContentFetchException is
        /// handled here, so other exceptions reach the outer handler in
        /// ExtractTrackDataFromResponse.
        /// </summary>
        private ResolvedDjTunesData ResolveExtendedTrackData(string code)
        {
            LogWriter.Debug("Resolving extended trackdata for [" + code + "]");

            try
            {
                string url = "http://www.djtunes.com/ajax_player/loadTrack/+id/" + code;
                LogWriter.Debug("Resolving trackdata [PreviewURL and CoverURL] from [" + url + "]");
                string json = ContentFetcher.GetContent(url);
                LogWriter.Debug("RawJSON[" + json + "]");

                // The endpoint wraps the object in an array; trimming every leading and trailing
                // bracket leaves one object for JSONToDictionary.
                json = json.Trim('[', ']');

                string previewUrl = ParsePreviewURLFromJSON(json);
                LogWriter.Debug("Resolved PreviewURL[" + previewUrl + "]");

                string coverArt = ParseCoverArtURLFromJSON(json);
                LogWriter.Debug("Resolved CoverArt[" + coverArt + "]");

                string releaseTitle = ParseReleaseTitleFromJSON(json);
                LogWriter.Debug("Resolved ReleaseTitle[" + releaseTitle + "]");

                if (previewUrl != null && !previewUrl.Equals("")
                    && coverArt != null && !coverArt.Equals(""))
                {
                    // Relative preview and cover paths are made absolute against the site domain.
                    return new ResolvedDjTunesData(StringHelper.EnsureUrlHasDomain(previewUrl, "http://www.djtunes.com"), StringHelper.EnsureUrlHasDomain(coverArt,"http://www.djtunes.com"), releaseTitle);
                }

                return null;
            }
            catch (ContentFetchException cfe)
            {
                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(cfe));
            }

            LogWriter.Error("[" + Name + "] No extended track data could be resolved");
            return null;
        }

        /// <summary>
        /// The preview URL is stored under the key "s". Each Parse method parses the JSON again on
        /// its own.
        /// </summary>
        private string ParsePreviewURLFromJSON(string json)
        {
            Dictionary<string, string> JSONValues = JSONHelper.JSONToDictionary(json);
            if (JSONValues != null)
            {
                string previewValue;
                return JSONValues.TryGetValue("s", out previewValue) ? previewValue : null;
            }

            return null;
        }

        private string ParseCoverArtURLFromJSON(string json)
        {
            Dictionary<string, string> JSONValues = JSONHelper.JSONToDictionary(json);
            if (JSONValues != null)
            {
                string coverValue;
                return JSONValues.TryGetValue("cover", out coverValue) ? coverValue : null;
            }

            return null;
        }

        private string ParseReleaseTitleFromJSON(string json)
        {
            Dictionary<string, string> JSONValues = JSONHelper.JSONToDictionary(json);
            if (JSONValues != null)
            {
                string releaseTitleValue;
                return JSONValues.TryGetValue("releaseTitle", out releaseTitleValue) ? releaseTitleValue : null;
            }

            return null;
        }

        /// <summary>
        /// Maps GB to GBP, CH to USD, countries whose continent code is EU to EUR, and everything
        /// else to USD. This differs from CurrencyManager.ResolveGeoLocationToCurrency: for example
        /// JP gives USD here but JPY there, and unknown countries default to USD here rather than
        /// GBP.
        /// </summary>
        public override string CurrencyCodeFromGeoLocation(string geoLocationCountryCode)
        {
            switch (geoLocationCountryCode)
            {
                case "GB":
                    return "GBP";
                case "CH":
                    return "USD";
            }

            string continent = CurrencyManager.ResolveCountryCodeToContinentCode(geoLocationCountryCode);

            switch (continent)
            {
                case "EU":
                    return "EUR";
            }

            return "USD";
        }
    }

    /// <summary>
    /// Result holder for ResolveExtendedTrackData; instances are only created when both the preview
    /// and cover URLs are present.
    /// </summary>
    class ResolvedDjTunesData
    {
        private string _previewUrl;
        private string _coverUrl;
        private string _releaseTitle;

        public string PreviewUrl
        {
            get { return _previewUrl; }
            set { _previewUrl = value; }
        }

        public string CoverUrl
        {
            get { return _coverUrl; }
            set { _coverUrl = value; }
        }

        public string ReleaseTitle
        {
            get { return _releaseTitle; }
            set { _releaseTitle = value; }
        }

        public ResolvedDjTunesData(string previewUrl, string coverUrl, string releaseTitle)
        {
            _previewUrl     = previewUrl;
            _coverUrl       = coverUrl;
            _releaseTitle   = releaseTitle;
        }
    }
}
