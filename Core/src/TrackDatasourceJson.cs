/*
 * Scrapes track listings from a JSON response for one configured data source. Each array element
 * becomes a normalised track with per-format prices, and the class also builds the source's
 * add-to-cart route and cover-art download. The constructor copies the data source configuration
 * onto the inherited properties, and ExtractTrackDataFromResponse then reads each field through
 * the paths in HTMLScrapeConfig. Rows lacking a title, catalogue number, parseable release date or
 * price are skipped, and the response's next-page value becomes the next URL to fetch.
 * DownloadTrackCoverArt can load a track's more-info page into _trackMoreInfoDocument when the
 * scraped cover value points there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Json;
using System.Linq;
using System.Text;
using HtmlAgilityPack;
using APICommon.Common;
using Core;

namespace Core
{
    public class TrackDatasourceJson : TrackDatasource
    {
        

        #region Scraping Config

        /// <summary>
        /// Paths for every scraped field, the embedded data, the root track array, the stop markers
        /// and the next-page link. It is set once, from the configuration in the constructor.
        /// </summary>
        protected readonly APICommon.TrackDatasourceConfig.TrackDataHtmlScrapeConfig HTMLScrapeConfig;

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves Configuration and HTMLScrapeConfig unset. The extraction and cart methods read
        /// them, so those methods need an instance built from a configuration.
        /// </summary>
        internal TrackDatasourceJson() { }

        internal TrackDatasourceJson(APICommon.TrackDatasourceConfig.TrackDatasourceConfig configuration)
        {
            Configuration = configuration;
            Genres = configuration.AvailableGenres;

            // Configured URLs are appended to the existing list rather than replacing it.
            BaseDatasourceURLs.AddRange(configuration.BaseDatasourceURLs);
            BaseSearchURL = configuration.BaseSearchURL;
            IgnoreGenreWhenSearching = configuration.IgnoreGenreWhenSearching;
            BaseDatasourceDomain = configuration.BaseDatasourceDomain;

            SetNameLabelAndDescription(configuration.Name, configuration.Label, configuration.Description);

            RelaxPreviewMediaRestrictions = configuration.RelaxPreviewMediaRestrictions;
            DateFormat = configuration.DateFormat;

            TaxRate = configuration.TaxRate;
            LosslessWeighting = configuration.LosslessWeighting;

            LosslessChargeType = configuration.LosslessChargeType;
            CurrencyNeedsSettingOnSession = configuration.CurrencyNeedsSettingOnSession;
            CurrencyDefinitionType = configuration.CurrencyDefinitionType;

            //ShoppingCart
            CartRequiresLogin = configuration.CartRequiresLogin;
            CartLoggedInString = configuration.CartLoggedInString;
            CartIsMultiItemCapable = configuration.CartIsMultiItemCapable;
            CartLoginURL = configuration.CartLoginURL;
            ViewCartURL = configuration.ViewCartURL;
            AddToCartURL = configuration.AddToCartURL;
            AddToCartIsPost = configuration.AddToCartIsPost;
            CartPostContentType = configuration.CartPostContentType;
            AddToCartCustomHeaders = configuration.AddToCartCustomHeaders;

            AddToCartInBrowser = configuration.AddToCartInBrowser;
            AddToCartClientAccepts = configuration.AddToCartClientAccepts;
            AddToCartReferer = configuration.AddToCartReferer;
            SupressStampingViewCartURL = configuration.SupressStampingViewCartURL;
            AddToCartSuppressAffiliateTag = configuration.AddToCartSuppressAffiliateTag;

            HTMLScrapeConfig = configuration.HtmlScrapeConfig;
            AffiliateId = configuration.AffiliateId;
            AffiliateTag = configuration.AffiliateTag;
            UseAffiliateTag = configuration.UseAffiliateTag;
            FixedCurrencyCode = configuration.FixedCurrencyCode;
            UseDifferentURLsPerGenre = configuration.UseDifferentURLsPerGenre;
            CanSearch = configuration.CanSearch;
            CanRecheckPrices = configuration.CanRecheckPrices;
            CanGetLatest = configuration.CanGetLatest;
            CanUseShoppingCart = configuration.CanUseShoppingCart;
            FindFriendly = configuration.FindFriendly;
            MaxSearchPagesToFetch = configuration.MaxSearchPagesToFetch;


            UserAgent = configuration.UserAgent;

            // A user agent is passed to ContentFetcher only when one is configured; otherwise
            // ContentFetcher keeps its current one.
            if (!string.IsNullOrEmpty(configuration.UserAgent)) ContentFetcher.SetUserAgent(configuration.UserAgent);
        }

        #endregion

        #region Extraction Methods

        /// <summary>
        /// Parses one page of a listing or search response. It returns the tracks kept, the next
        /// page URL from BuildNextPageURL, and the number of rows visited. isSearch lifts the
        /// release-date cutoff and switches to the search page limit; ignoreGenre is only logged
        /// here.
        /// </summary>
        public override TrackFetchResult ExtractTrackDataFromResponse(
            string sourceUrl, string responseData, bool ignoreGenre, bool isSearch)
        {
            //==========================
            LogWriter.Debug($"ExtractTrackDataFromResponse SourceURL[{sourceUrl}] responseData.length[{responseData.Length}] ignoreGenre[{ignoreGenre}] isSearch[{isSearch}]");
            //==========================
            var embeddedDataSource = responseData;
            // When configured, the JSON is first cut out of a larger response, and everything
            // below parses that extract instead of the raw response.
            if (HTMLScrapeConfig.EmbeddedSourceData != null)
            {
                LogWriter.Debug($"Extracting source from embedded data");
                embeddedDataSource = GetValueFromConfiguredPath(responseData, HTMLScrapeConfig.EmbeddedSourceData, "Embedded Source Data");

            }
            LogWriter.Debug($"Loading JsonValue");
            JsonValue jsonData;
            try
            {
                // A null extract is parsed as an empty string.
                jsonData = JsonValue.Load(new MemoryStream(Encoding.UTF8.GetBytes(embeddedDataSource ?? "")));
            }
            catch (Exception ex)
            {

                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, $"[{Name}] Failed loading json value from ResponseLength[{embeddedDataSource.Length}] of URL[{sourceUrl}]"));
                jsonData = JsonValue.Load(new MemoryStream(Encoding.UTF8.GetBytes("")));

            }

            JsonArray trackArrayData;
            // Without a root path, the parsed document itself must be the array. With one, the
            // value at that path is read as text and parsed again. Anything that is not an array
            // leaves trackArrayData null, which leads to the no-rows branch.
            if (HTMLScrapeConfig.RootTracksPath == null)
            {
                LogWriter.Debug($"Loading Track Items from root data");
                trackArrayData = jsonData as JsonArray;
            }
            else
            {
                LogWriter.Debug($"Loading Track Items from extracted path data JsonData[{jsonData.JsonType}]");
                var trackData = GetValueFromConfiguredPath(jsonData, HTMLScrapeConfig.RootTracksPath, "RootTracks");
                LogWriter.Debug($"Got some track data");
               
                try
                {
                    trackArrayData = JsonValue.Load(new MemoryStream(Encoding.UTF8.GetBytes(trackData ?? ""))) as JsonArray;
                }
                catch (Exception ex)
                {

                    LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, $"[{Name}] Failed loading json value from trackData"));

                    trackArrayData = JsonValue.Load(new MemoryStream(Encoding.UTF8.GetBytes(""))) as JsonArray;

                }

            }

            // reachedOldRelease tells BuildNextPageURL that rows older than the start threshold
            // were seen. trackCount counts every row visited, including skipped ones.
            var reachedOldRelease = false;
            var extractedTrackData = new List<DLL_Track>();
            var trackCount = 0;

            // Cleared once per response, unlike the per-row caches reset inside the loop.
            GetFromUrlCache.Clear();

            LogWriter.Debug($"Getting track items");
            if (trackArrayData != null)
            {
                LogWriter.Debug($"Track items extracted [{trackArrayData.Count}]");
                for (var i = 0; i < trackArrayData.Count; i++)
                {

                    var trackRow = trackArrayData[i];
                    // A pending stop ends the loop early, but tracks already extracted are still
                    // returned along with a next-page URL.
                    if (BackgroundJobManager.StopIsPending()) break;
                    // Both the more-info page and TrackDataCache start empty for each row, so
                    // nothing cached for the previous row carries over.
                    _trackMoreInfoDocument = null;
                    TrackDataCache.Clear();

                    trackCount++;
                    //==========================
                    //Check stop markers
                    if (HTMLScrapeConfig.StopMarkers != null && HTMLScrapeConfig.StopMarkers.Count > 0)
                    {
                        // A row is skipped if its value at any stop-marker path equals that
                        // marker's StopMatch. The loop goes on with the next row, and the skipped
                        // row still counts in trackCount.
                        var triggeredStop = false;
                        foreach (var trackDataItemConfig in HTMLScrapeConfig.StopMarkers)
                        {
                            var stopMatchHit = GetValueFromConfiguredPath(trackRow, trackDataItemConfig, "StopMarker");
                            if (stopMatchHit.Equals(trackDataItemConfig.StopMatch))
                            {
                                triggeredStop = true;
                                break;
                            }
                        }
                        if (triggeredStop) continue;
                    }

                    //==========================
                    //Get Data
                    var rawTrackTitle = GetValueFromConfiguredPath(trackRow, HTMLScrapeConfig.Title, "Title");
                    var rawMixName = GetValueFromConfiguredPath(trackRow, HTMLScrapeConfig.MixName, "MixName");

                    // The mix name is appended in parentheses unless it already has them. For
                    // example, "Song" with "Extended Mix" gives "Song (Extended Mix)", and with
                    // "(Dub)" gives "Song (Dub)". A row without a title is skipped.
                    if (!string.IsNullOrEmpty(rawTrackTitle))
                    {
                        if (!string.IsNullOrEmpty(rawMixName))
                        {
                            rawTrackTitle += " ";
                            if (!rawMixName.StartsWith("("))
                            {
                                rawTrackTitle += "(";
                            }
                            rawTrackTitle += rawMixName;
                            if (!rawMixName.EndsWith(")"))
                            {
                                rawTrackTitle += ")";
                            }
                        }
                    }
                    else
                    {
                        LogWriter.Warn("[" + Name + "] Failed extracting Title");
                        continue;
                    }


                    var rawArtist = GetValueFromConfiguredPath(trackRow, HTMLScrapeConfig.Artist, "Artist");

                    var rawCatalogueNumber = GetValueFromConfiguredPath(trackRow, HTMLScrapeConfig.CatalogueNumber, "CatNumber");
                    // A missing catalogue number is only logged here. The row is dropped only if
                    // the lookup after reading the more-info URL also returns nothing.
                    if (string.IsNullOrEmpty(rawCatalogueNumber))
                        LogWriter.Warn($"[{Name}] Failed extracting CatNumber for track Title[{rawTrackTitle}] Artist[{rawArtist}] deferring till after getting the more info url just incase");

                    var rawMoreInfoUrl = GetValueFromConfiguredPath(trackRow, HTMLScrapeConfig.MoreInfoUrl, "MoreInfo");

                    //==============
                    //If we've not got the catno yet but we should have it now we've got the More Info link then lets go get it
                    if (string.IsNullOrEmpty(rawCatalogueNumber))
                    {
                        // Repeats the configured catalogue lookup. A row still without one is
                        // skipped, since every price entry below carries the catalogue number.
                        rawCatalogueNumber = GetValueFromConfiguredPath(trackRow, HTMLScrapeConfig.CatalogueNumber,
                            "CatNumber");
                        if (string.IsNullOrEmpty(rawCatalogueNumber))
                        {
                            LogWriter.Error($"[{Name}] Failed extracting CatNumber on deferred attempt");
                            continue;
                        }
                    }

                    //==============
                    var rawRemixer = GetValueFromConfiguredPath(trackRow, HTMLScrapeConfig.Remixer, "Remixer");

                    var rawLabel = GetValueFromConfiguredPath(trackRow, HTMLScrapeConfig.PublishingLabel, "Label");

                    var fromReleaseTitle = GetValueFromConfiguredPath(trackRow, HTMLScrapeConfig.FromReleaseTitle, "ReleaseTitle");

                    string[] rawGenres;
                    // With GetGenreFromCurrent, every row gets the genre currently being fetched
                    // instead of a scraped one. Otherwise, a multi-value path yields all of the
                    // row's genres and a single-value path yields a one-element array.
                    if (Configuration.GetGenreFromCurrent)
                    {
                        rawGenres = new[] { GetCurrentGenre() };
                    }
                    else
                    {
                        if (HTMLScrapeConfig.Genres.MultiValue)
                        {
                            rawGenres = GetValuesFromConfiguredPath(trackRow, HTMLScrapeConfig.Genres, "Genre");
                        }
                        else
                        {
                            rawGenres = new[] { GetValueFromConfiguredPath(trackRow, HTMLScrapeConfig.Genres, "Genre") };
                        }
                    }


                    var rawReleaseDate = GetValueFromConfiguredPath(trackRow, HTMLScrapeConfig.ReleaseDate, "ReleaseDate");

                    // ConvertStringToDate returning DateTime.MinValue marks an unparseable date,
                    // and such rows are skipped.
                    var releaseDate = StringHelper.ConvertStringToDate(rawReleaseDate);

                    if (releaseDate.Equals(DateTime.MinValue))
                    {
                        LogWriter.Warn("[" + Name + "] Failed parsing extracted ReleaseDate [" + rawReleaseDate + "] into DateTime object");
                        continue;
                    }

                    // Outside searches, rows released before the threshold date are flagged and
                    // skipped. The loop still goes on, so newer rows later in the array are kept.
                    // Dates are compared without the time of day.
                    if (!isSearch && releaseDate.Date < TrackReleaseDateStartThreshold.Date)
                    {
                        reachedOldRelease = true;
                        LogWriter.Debug($"Older track found, TrackRDate[{releaseDate.Date}] FromDate[{TrackReleaseDateStartThreshold.Date}] Artist[{rawArtist}], stopping data extraction for this track");
                        continue;
                    }

                    var rawPreviewUrl =
                        GetValueFromConfiguredPath(trackRow, HTMLScrapeConfig.PreviewUrl, "PreviewURL");


                    // BPM is optional: a missing path, an empty value or an unparseable one leaves
                    // 0. A parse failure is logged without skipping the row.
                    var bpm = 0;
                    if (HTMLScrapeConfig.Bpm != null)
                    {
                        try
                        {
                            var rawBpm = GetValueFromConfiguredPath(trackRow, HTMLScrapeConfig.Bpm, "BPM");
                            if (!string.IsNullOrEmpty(rawBpm))
                                bpm = int.Parse(rawBpm);
                        }
                        catch (Exception ex)
                        {

                            LogWriter.Error("[" + Name + "] " + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting BPM"));
                        }
                    }

                    var rawPriceStr = "";
                    PriceData thisPrice = null;
                    // Failures in reading or converting the price are logged and leave thisPrice
                    // null.
                    try
                    {
                        rawPriceStr = GetValueFromConfiguredPath(trackRow, HTMLScrapeConfig.Price, "Price");

                        thisPrice = ConvertRawPriceToCurrency(rawPriceStr);
                    }
                    catch (Exception ex)
                    {

                        LogWriter.Error("[" + Name + "] " + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting Price"));
                    }
                    // Rows with no price or a negative price are skipped; a price of exactly 0
                    // passes.
                    if (thisPrice == null || thisPrice.Price < 0.0)
                    {
                        if (thisPrice == null)
                        {
                            LogWriter.Warn($"No price data extracted from RawPriceString[{rawPriceStr}] Price[NULL]");
                        }
                        else
                        {
                            LogWriter.Warn($"No price data extracted from RawPriceString[{rawPriceStr}] Price[{thisPrice.Price}]");
                        }
                        continue;
                    }


                    var priceData = new List<PriceData>();
                    // Each configured format adds one price entry carrying the catalogue number.
                    // Wav, Aiff and Lossy each add the base price under LossyFormatKey, and
                    // FlacAiff adds the lossless-weighted price under LosslessFormatKey. StemLossy
                    // adds the base price under LossyStemFormatKey, and StemLossless adds the
                    // weighted price under LosslessStemFormatKey. Other formats add nothing.
                    if (Configuration.AvailableFormats != null && Configuration.AvailableFormats.Count > 0)
                    {
                        foreach (var format in Configuration.AvailableFormats)
                        {
                            if (format.Equals(APICommon.TrackDatasourceConfig.ValidMusicFormat.Wav) || format.Equals(APICommon.TrackDatasourceConfig.ValidMusicFormat.Aiff) || format.Equals(APICommon.TrackDatasourceConfig.ValidMusicFormat.Lossy))
                            {
                                var priceDataMp3Wav = new PriceData(thisPrice.Price, thisPrice.CurrencyIndicator, thisPrice.CurrencyCode, Configuration.LossyFormatKey, rawCatalogueNumber);
                                priceData.Add(priceDataMp3Wav);
                            }

                            if (format.Equals(APICommon.TrackDatasourceConfig.ValidMusicFormat.FlacAiff))
                            {
                                var priceDataFlacAiff = new PriceData(AddLosslessWeighting(thisPrice.Price, thisPrice.CurrencyCode), thisPrice.CurrencyIndicator, thisPrice.CurrencyCode, Configuration.LosslessFormatKey, rawCatalogueNumber);
                                priceData.Add(priceDataFlacAiff);
                            }

                            if (format.Equals(APICommon.TrackDatasourceConfig.ValidMusicFormat.StemLossy))
                            {
                                var priceDataHiresAiff = new PriceData(thisPrice.Price, thisPrice.CurrencyIndicator, thisPrice.CurrencyCode, Configuration.LossyStemFormatKey, rawCatalogueNumber);
                                priceData.Add(priceDataHiresAiff);
                            }

                            if (format.Equals(APICommon.TrackDatasourceConfig.ValidMusicFormat.StemLossless))
                            {
                                var priceDataHiresAiff = new PriceData(AddLosslessWeighting(thisPrice.Price, thisPrice.CurrencyCode), thisPrice.CurrencyIndicator, thisPrice.CurrencyCode, Configuration.LosslessStemFormatKey, rawCatalogueNumber);
                                priceData.Add(priceDataHiresAiff);
                            }


                        }
                    }
                    else
                    {
                        // With no formats configured, every track gets one lossy entry at the base
                        // price and one lossless entry passed through AddLosslessWeighting.
                        var priceDataMp3Wav = new PriceData(thisPrice.Price, thisPrice.CurrencyIndicator,
                            thisPrice.CurrencyCode, Configuration.LossyFormatKey, rawCatalogueNumber);
                        priceData.Add(priceDataMp3Wav);

                        var priceDataFlacAiff = new PriceData(AddLosslessWeighting(thisPrice.Price, thisPrice.CurrencyCode),
                            thisPrice.CurrencyIndicator, thisPrice.CurrencyCode, Configuration.LosslessFormatKey, rawCatalogueNumber);
                        priceData.Add(priceDataFlacAiff);
                    }

                    var rawCoverUrl =
                        GetValueFromConfiguredPath(trackRow, HTMLScrapeConfig.CoverUrl, "CoverUrl");

                    // TrackComparisonManager normalises the raw fields first. Prices, the
                    // more-info source and the BPM are then attached under this data source's
                    // Name.
                    var track = TrackComparisonManager.TransformRawTrackToStandardFormat(new DLL_Track(rawTrackTitle, rawArtist, rawRemixer, rawLabel, rawGenres, releaseDate, rawPreviewUrl, rawCoverUrl));
                    track.FromReleaseTitle = fromReleaseTitle;
                    foreach (var priceDataItem in priceData)
                    {
                        track.AddPrice(Name, priceDataItem);
                    }

                    track.AddSource(Name, rawMoreInfoUrl);
                    track.Bpm = bpm;
                    // A track that fails IsEnoughTrackData is logged and dropped, though it still
                    // counted in trackCount.
                    if (IsEnoughTrackData(rawTrackTitle, rawArtist, priceData, rawPreviewUrl, rawMoreInfoUrl))
                    {
                        extractedTrackData.Add(track);
                        LogWriter.Debug("EXTRACTED " + track.DumpTrackData());
                    }
                    else
                    {
                        LogWriter.Warn("Insufficient extracted data, EXTRACTED " + track.DumpTrackData());
                    }
                }
            }
            else
            {
                LogWriter.Debug("No Relevant Rows Extracted from HTML");

            }

            // The next-page value is read from the whole parsed document, not from a row.
            var nextPage = GetValueFromConfiguredPath(jsonData, HTMLScrapeConfig.NextPageUrl, "NextPage");

            // Listing fetches use MaxPagesToFetchOnGetLatest, and searches use the configured
            // search page limit.
            var maxPagesToFetch = MaxPagesToFetchOnGetLatest;
            if (isSearch) maxPagesToFetch = Configuration.MaxSearchPagesToFetch;

            var nextPageUrl = BuildNextPageURL(sourceUrl, nextPage, reachedOldRelease, trackCount, maxPagesToFetch);

            return new TrackFetchResult(extractedTrackData, nextPageUrl, trackCount);
        }
        /// <summary>
        /// Parsed more-info page for the current row or cover lookup. It stays null until
        /// CacheMoreInfoPageContent fills it and is reset for each row during extraction.
        /// </summary>
        protected HtmlAgilityPack.HtmlNode _trackMoreInfoDocument;

        /// <summary>
        /// Fetches the page and replaces _trackMoreInfoDocument with its root node. Reads through
        /// GetValueFromMoreInfoHtmlNodeAttribute see this page until the next fetch or row reset.
        /// </summary>
        private void CacheMoreInfoPageContent(string moreInfoUrl)
        {
            var content = ContentFetcher.GetContent(moreInfoUrl);

            var htmlDoc = new HtmlAgilityPack.HtmlDocument();
            htmlDoc.LoadHtml(content);
            _trackMoreInfoDocument = htmlDoc.DocumentNode;
        }

        /// <summary>
        /// Reads an attribute from whichever more-info page was cached last.
        /// </summary>
        public string GetValueFromMoreInfoHtmlNodeAttribute(string xPath, string attributeName, string dataTypeName)
        {
            return GetValueFromHtmlNodeAttribute(_trackMoreInfoDocument, xPath, attributeName, dataTypeName);
        }


        #endregion

        #region Overridable Methods

        /// <summary>
        /// Download cover art for track and return downloaded file path
        /// </summary>
        /// <param name="targetPath">where on the disk we want the file to end up</param>
        /// <param name="track">Track object that contains fields including cover url</param>
        /// <returns>File path of downloaded Cover Art, String.Empty if not downloaded/not found</returns>
        public override string DownloadTrackCoverArt(DLL_Track track, string targetPath)
        {

            // A cover value containing "FETCH:" holds a more-info page address rather than an
            // image. The marker is removed, that page is loaded, and the real cover URL is read
            // from it through the CoverUrl PostScrapeAction path. Because track.CoverURL is
            // overwritten, a later call downloads directly without fetching the page again.
            if (track.CoverURL.Contains("FETCH:"))
            {
                //We've got a more info link stored with the coverart, need to go there to get actual track art
                var fetchPage = track.CoverURL.Replace("FETCH:", "");
                CacheMoreInfoPageContent(fetchPage);
                track.CoverURL = GetValueFromConfiguredPath(_trackMoreInfoDocument, HTMLScrapeConfig.CoverUrl.PostScrapeAction, "CoverURLFetch");
            }

            return Core.ContentFetcher.DownloadCoverArtFromURL(track.CoverURL, targetPath);
        }

        /// <summary>
        /// Creates from the configured add to cart url and track data sufficient routes for the client to increment the shopping cart
        /// </summary>
        /// <param name="tracks">tracks to add to cart</param>
        /// <param name="lossless">whether it's the lossless prices should be used</param>
        /// <returns>The add to cart url</returns>
        internal override string GetAddTracksToCartURL(List<DLL_Track> tracks, bool lossless)
        {
            string basicRoute;
            // Multi-item carts repeat every query parameter of AddToCartURL once per track, with
            // an index suffix, filling __CATNO__ and __FORMAT__ from the track's first price. For
            // example, "id=__CATNO__&f=__FORMAT__" with two tracks becomes
            // "id[0]=CAT1&f[0]=mp3&id[1]=CAT2&f[1]=mp3". Each track needs at least one price.
            if (CartIsMultiItemCapable)
            {
                //This will take add to cart url and format it with as many track options as we have
                //actually selected
                var addToCartUrlStructure = Utils.GetStructureFromURL(AddToCartURL);
                var queryString = addToCartUrlStructure.GetQueryString();

                var queryStringDict = Utils.ParseQueryString(queryString, true);

                var queryStringWithTrackData = "";
                for (var x = 0; x < tracks.Count; x++)
                {
                    foreach (var paramKey in queryStringDict.AllKeys)
                    {
                        //If this datasource is capable of multi item 'tricks' then we know the
                        //queryStringValue will be a string.format string that we can put prices into
                        var paramVal = queryStringDict[paramKey];
                        paramVal = paramVal.Replace("__CATNO__", tracks[x].Prices[0].CatNumber);
                        paramVal = paramVal.Replace("__FORMAT__", tracks[x].Prices[0].Format);

                        if (!string.IsNullOrEmpty(queryStringWithTrackData))
                        {
                            queryStringWithTrackData += "&";
                        }


                        queryStringWithTrackData += paramKey + "[" + x + "]=" + paramVal;
                    }
                }
                basicRoute = $"{addToCartUrlStructure.GetBaseUrl()}?{queryStringWithTrackData}";

            }
            else
            {

                // Single-item carts use AddToCartURL as it is, with no track data substituted.
                basicRoute = AddToCartURL;

            }

            // The affiliate tag is added to either route unless AddToCartSuppressAffiliateTag is
            // set.
            return (AddToCartSuppressAffiliateTag ? basicRoute : AddAffiliateTag(basicRoute));
        }

        #endregion
    }
}
