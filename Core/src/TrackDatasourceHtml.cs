/*
 * Turns one fetched listing page into tracks, driven by a scrape configuration of per-field paths.
 * Each row node picked by the root XPath is read field by field through GetValueFromConfiguredPath
 * and filtered on title, release date, catalogue number and price. Rows that pass become DLL_Track
 * objects with their formats and source. After the rows, the next page URL is worked out from the
 * page's own link and the paging limits. Per-page and per-row state (current URL, raw source,
 * caches, the more-info document) lives on the instance, so each page overwrites what the one
 * before left. Cover art can be resolved lazily from a more-info page, and cart URLs are built
 * from the configured add-to-cart template.
 */
using System;
using System.Collections.Generic;
using System.Json;
using APICommon;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using HtmlAgilityPack;
using static APICommon.Common.Constants;

namespace Core
{
    public class TrackDatasourceHtml : TrackDatasource
    {
        /// <summary>
        /// Scrape paths used by the four-argument ExtractTrackDataFromResponse and by the cover-art
        /// lookup in DownloadTrackCoverArt; it is readonly and assigned only in the configuration
        /// constructor.
        /// </summary>
        protected readonly TrackDataHtmlScrapeConfig HTMLScrapeConfig;

        /// <summary>
        /// Root node of the track's more-info page; reset to null for every row, filled by
        /// CacheMoreInfoPageContent and read by GetValueFromMoreInfoHtmlNodeAttribute and
        /// DownloadTrackCoverArt.
        /// </summary>
        protected HtmlNode TrackMoreInfoDocument;

        /// <summary>
        /// Leaves every setting unassigned, including HTMLScrapeConfig, which stays null because
        /// only the other constructor writes it.
        /// </summary>
        internal TrackDatasourceHtml() { }

        /// <summary>
        /// Copies the datasource settings from the configuration into the instance; nothing here
        /// validates them.
        /// </summary>
        internal TrackDatasourceHtml(TrackDatasourceConfig configuration)
        {
            Configuration = configuration;
            Genres = configuration.AvailableGenres;
            // Appends to the existing list instead of replacing it, so any URLs already held stay
            // in front of the configured ones.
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
            FindFriendly = configuration.FindFriendly;
            MaxSearchPagesToFetch = configuration.MaxSearchPagesToFetch;
            UserAgent = configuration.UserAgent;
            FollowRequiredForExtraData = configuration.FollowRequiredForExtraData;
            // Only a non-empty agent is pushed to ContentFetcher; otherwise the fetcher keeps
            // whatever agent it already uses.
            if (!string.IsNullOrEmpty(configuration.UserAgent))
            {
                ContentFetcher.SetUserAgent(configuration.UserAgent);
            }
        }

        /// <summary>
        /// Uses the datasource's own scrape config; the overload below lets callers such as the
        /// album-based subclass supply a different one.
        /// </summary>
        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch)
        {
            return ExtractTrackDataFromResponse(HTMLScrapeConfig, sourceUrl, oResponseData, ignoreGenre, isSearch);
        }

        public TrackFetchResult ExtractTrackDataFromResponse(TrackDataHtmlScrapeConfig scrapeConfig, string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch)
        {
            // Stored on the instance so other members can read the page and URL while rows are
            // extracted; a nested call from a subclass overwrites them with the album payload.
            CurrentRawPageSource = oResponseData;
            CurrentUrl = sourceUrl;
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(oResponseData);
            LogWriter.Debug("HTML loaded");
            bool olderTrackFound = false;
            List<DLL_Track> displayTracks = new List<DLL_Track>();
            int totalTracks = 0;
            // The URL cache is emptied once per page, while TrackDataCache is emptied once per row
            // further down.
            GetFromUrlCache.Clear();
            // iterate trackRowNodes
            LogWriter.Debug("Getting track items");
            // Without a root XPath, "." selects the document node itself, so the whole input is
            // treated as a single row, which suits a payload holding one track.
            HtmlNodeCollection tracks = doc.DocumentNode.SelectNodes(!string.IsNullOrEmpty(scrapeConfig.RootTracksElementXPath) ? scrapeConfig.RootTracksElementXPath : ".");
            if (tracks != null)
            {
                LogWriter.Debug("Track items extracted [" + tracks.Count + "]");
                // Progress counters: CurrentTrackNumber runs from 1 up to TracksThisBatch as rows
                // are visited.
                CurrentTrackNumber = 0;
                TracksThisBatch = tracks.Count;
                foreach (HtmlNode trackRowNode in tracks)
                {
                    CurrentTrackNumber++;
                    LogWriter.Debug(string.Format("Extracting track number [{0}]", CurrentTrackNumber));
                    // A pending stop ends the row loop early, but the next-page URL is still
                    // computed from what was gathered.
                    if (BackgroundJobManager.StopIsPending())
                    {
                        break;
                    }

                    // Clears per-row state so a previous row's more-info page or cached values are
                    // not reused for this one.
                    TrackMoreInfoDocument = null;
                    TrackDataCache.Clear();

                    //SEARCH FOR NEW TRACK ELEMENT
                    IsCompilation = false;
                    // The compilation flag is reset for each row and set only when the identifier
                    // text, trimmed and lower-cased, is "various artists" or "v/a"; for example "
                    // V/A " sets it.
                    if (scrapeConfig.VariousArtistsIdentifier != null)
                    {
                        string variousArtistsFlag = GetValueFromConfiguredPath(trackRowNode, scrapeConfig.VariousArtistsIdentifier, "VariousArtistsIdentifier");
                        if (variousArtistsFlag != null && (variousArtistsFlag.Trim().ToLower().Equals("various artists") || variousArtistsFlag.Trim().ToLower().Equals("v/a")))
                        {
                            IsCompilation = true;
                        }
                    }

                    // Title is required: rows without one are skipped with a warning. A mix name
                    // is appended in brackets, so "Song" with "Extended Mix" becomes "Song
                    // (Extended Mix)".
                    string title = GetValueFromConfiguredPath(trackRowNode, scrapeConfig.Title, "Title");
                    var mixname = GetValueFromConfiguredPath(trackRowNode, scrapeConfig.MixName, "MixName");
                    if (!string.IsNullOrEmpty(title))
                    {
                        if (!string.IsNullOrEmpty(mixname))
                        {
                            //compilation tracks on Juno don't have mix names. if we don't check, we'll add a closing bracket without an opening bracket and it'll never match
                            title = title + " (" + mixname + ")";
                        }
                    }
                    else
                    {
                        LogWriter.Warn("[" + Name + "] Failed extracting Title");
                        continue;
                    }
                    string dataSourceUrl = GetValueFromConfiguredPath(trackRowNode, scrapeConfig.MoreInfoUrl, "MoreInfo");
                    string artist = GetValueFromConfiguredPath(trackRowNode, scrapeConfig.Artist, "Artist");
                    string remixer = GetValueFromConfiguredPath(trackRowNode, scrapeConfig.Remixer, "Remixer");
                    string publishingLabel = GetValueFromConfiguredPath(trackRowNode, scrapeConfig.PublishingLabel, "Label");
                    var fromReleaseTitle = GetValueFromConfiguredPath(trackRowNode, scrapeConfig.FromReleaseTitle, "ReleaseTitle");
                    // Genres come either from the genre currently being fetched or from a
                    // comma-separated field; the split does not trim, so "House, Techno" yields
                    // "House" and " Techno".
                    string[] genres = {};
                    //depending on the site, genre may come from other sources
                    if (Configuration.GetGenreFromCurrent)
                    {
                        genres = new[] { GetCurrentGenre() };
                    }
                    else
                    {
                        var genresString = GetValueFromConfiguredPath(trackRowNode, scrapeConfig.Genres, "Genre");
                        if (!string.IsNullOrEmpty(genresString))
                        {
                            genres = genresString.Split(',');
                        }
                    }
                    // Validation may remove every entry; an empty result then falls back to the
                    // configured fallback genre, or to "Unspecified" when none is set.
                    if (Configuration.ValidateGenres)
                    {
                        genres = ValidateGenres(genres);
                    }
                    if (genres.Length == 0)
                    {
                        genres = !string.IsNullOrEmpty(Configuration.FallbackGenre) ? new[] { Configuration.FallbackGenre } : new[] { "Unspecified" };
                    }
                    DateTime rDate;
                    //try to parse the release date
                    string rDateRaw = GetValueFromConfiguredPath(trackRowNode, scrapeConfig.ReleaseDate, "ReleaseDate");
                    // The date format on the ReleaseDate item wins over the datasource-wide
                    // DateFormat; with neither, the generic parser is used, and DateTime.MinValue
                    // marks a failed parse.
                    string dateformat = DateFormat;
                    if (!string.IsNullOrEmpty(scrapeConfig.ReleaseDate.DateFormat))
                        dateformat = scrapeConfig.ReleaseDate.DateFormat;
                    rDate = !string.IsNullOrEmpty(dateformat) ? StringHelper.ConvertStringToDateUsingFormat(rDateRaw, dateformat) : StringHelper.ConvertStringToDate(rDateRaw);
                    // Only a date that passes all three checks leads to a track. An unparsed date
                    // or, when configured, a future date drops the row. On a normal fetch, a date
                    // older than the start threshold drops the row and sets olderTrackFound for
                    // paging. The loop still goes on to later rows.
                    if (rDate.Equals(DateTime.MinValue))
                    {
                        LogWriter.Warn("[" + Name + "] Failed parsing extracted ReleaseDate [" + rDateRaw + "] into DateTime object");
                    }
                    else if (Configuration.StopWhenReleaseDateInFuture && rDate.Date > DateTime.Today)
                    {
                        LogWriter.Debug(string.Format("Release date in the future, TrackRDate[{0}] Today[{1}] Artist[{2}], stopping data extraction for this track", rDate.Date, DateTime.Today, artist));
                    }
                    else if (!isSearch && rDate.Date < TrackReleaseDateStartThreshold.Date)
                    {
                        olderTrackFound = true;
                        LogWriter.Debug("Older track found, TrackRDate[" + rDate.Date + "] FromDate[" + TrackReleaseDateStartThreshold.Date + "] Artist[" + artist + "], stopping data extraction for this track");
                    }
                    else
                    {
                        // Extract the catalogue number
                        var catNo = GetValueFromConfiguredPath(trackRowNode, scrapeConfig.CatalogueNumber, "CatNumber");
                        // Only a null catalogue number skips the row; an empty string is passed on
                        // to the formats.
                        if (catNo == null)
                        {
                            LogWriter.Error("[" + Name + "] Failed extracting CatNumber for track Title[" + title + "] Artist[" + artist + "]");
                            continue;
                        }

                        // Get the preview URL value
                        string previewUrl = GetValueFromConfiguredPath(trackRowNode, scrapeConfig.PreviewUrl, "PreviewURL");

                        //get the BPM
                        var BPM = 0;
                        // BPM stays 0 when no BPM path is configured, the value is empty, or
                        // int.Parse rejects it (for example "128.5"); the parse error is logged
                        // and the row carries on.
                        if (scrapeConfig.Bpm != null)
                            try
                            {
                                var rawBpm = GetValueFromConfiguredPath(trackRowNode, scrapeConfig.Bpm, "BPM");
                                if (!string.IsNullOrEmpty(rawBpm))
                                    BPM = int.Parse(rawBpm);
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting BPM"));
                            }

                        // Get the price string from HTML and convert to get Price, and Format
                        string rawPriceStr = "";
                        // A failed extraction or conversion leaves PriceData null; a null or
                        // negative price drops the row with a warning, while a price of 0 is kept.
                        PriceData PriceData = null;
                        try
                        {
                            rawPriceStr = GetValueFromConfiguredPath(trackRowNode, scrapeConfig.Price, "Price");
                            PriceData = ConvertRawPriceToCurrency(rawPriceStr);
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting Price"));
                        }
                        if (PriceData == null || PriceData.Price < 0.0)
                        {
                            if (PriceData == null)
                            {
                                LogWriter.Warn(string.Format("No price data extracted from RawPriceString[{0}] Price[NULL]", rawPriceStr));
                            }
                            else
                            {
                                LogWriter.Warn(string.Format("No price data extracted from RawPriceString[{0}] Price[{1}]", rawPriceStr, PriceData.Price));
                            }
                        }
                        else
                        {
                            // Expands the single converted price into the list of format prices,
                            // each carrying the row's catalogue number.
                            List<PriceData> pricelist = CreateFormats(PriceData, catNo);

                            // Get the cover art URL value
                            string coverUrl = GetValueFromConfiguredPath(trackRowNode, scrapeConfig.CoverUrl, "CoverUrl");

                            // Create the track instance and add to the list
                            DLL_Track track = TrackComparisonManager.TransformRawTrackToStandardFormat(new DLL_Track(title, artist, remixer, publishingLabel, genres, rDate, previewUrl, coverUrl));
                            track.FromReleaseTitle = fromReleaseTitle;

                            foreach (var price in pricelist)
                            {
                                track.AddPrice(Name, price);
                            }
                            track.AddSource(Name, dataSourceUrl);

                            track.Bpm = BPM;

                            // The track is built before this check but only added when it holds
                            // enough data; totalTracks counts only added tracks, and that count
                            // feeds the next-page decision.
                            if (IsEnoughTrackData(title, artist, pricelist, previewUrl, dataSourceUrl))
                            {
                                displayTracks.Add(track);
                                LogWriter.Debug("EXTRACTED " + track.DumpTrackData());
                                totalTracks++;
                            }
                            else
                            {
                                LogWriter.Warn(string.Format("Insufficient extracted track data, SourceURL [{0}] EXTRACTED: {1}", sourceUrl, track.DumpTrackData()));
                            }
                        }
                    }
                }
            }
            else
            {
                LogWriter.Debug("No Relevant Rows Extracted from HTML");
            }
            //Find the next page
            var nextPageUrl = GetValueFromConfiguredPath(doc.DocumentNode, scrapeConfig.NextPageUrl, "NextPage");
            // Paging limit: the get-latest limit on normal fetches, the configured search limit
            // when searching.
            int MaxPagesToFetch = MaxPagesToFetchOnGetLatest;
            if (isSearch)
            {
                MaxPagesToFetch = Configuration.MaxSearchPagesToFetch;
            }
            // Combines the page's own next link with the older-track flag, the number of added
            // tracks and the page limit to decide the URL to fetch next.
            var nextUrl = BuildNextPageURL(sourceUrl, nextPageUrl, olderTrackFound, totalTracks, MaxPagesToFetch);
            return new TrackFetchResult(displayTracks, nextUrl, totalTracks);
        }

        /// <summary>
        /// Fetches the more-info page, parses it and replaces TrackMoreInfoDocument with its root,
        /// so later lookups read from this page.
        /// </summary>
        private void CacheMoreInfoPageContent(string moreInfoUrl)
        {
            //open another URL to find the cover image 
            string html2 = ContentFetcher.GetContent(moreInfoUrl);
            //load in HTML AgilityPack
            HtmlDocument doc2 = new HtmlDocument();
            doc2.LoadHtml(html2);
            TrackMoreInfoDocument = doc2.DocumentNode;
        }

        /// <summary>
        /// Reads from TrackMoreInfoDocument, so it only finds data after CacheMoreInfoPageContent
        /// has loaded a page for the current track; otherwise the node passed on is null.
        /// </summary>
        public string GetValueFromMoreInfoHtmlNodeAttribute(string xPath, string attributeName, string dataTypeName)
        {
            return GetValueFromHtmlNodeAttribute(TrackMoreInfoDocument, xPath, attributeName, dataTypeName);
        }

        /// <summary>
        /// A cover URL with the "FETCH:" marker names a more-info page. The marker is stripped,
        /// that page is loaded, and the CoverUrl post-scrape path is applied to it. For example
        /// "FETCH:/release/1" loads "/release/1". The found URL is written back to the track, so a
        /// later call downloads it directly.
        /// </summary>
        public override string DownloadTrackCoverArt(DLL_Track track, string targetPath)
        {
            if (track.CoverURL.Contains("FETCH:"))
            {
                string MoreInfoUrl = track.CoverURL.Replace("FETCH:", "");
                CacheMoreInfoPageContent(MoreInfoUrl);
                track.CoverURL = GetValueFromConfiguredPath(TrackMoreInfoDocument, HTMLScrapeConfig.CoverUrl.PostScrapeAction, "CoverURLFetch");
            }
            return Core.ContentFetcher.DownloadCoverArtFromURL(track.CoverURL, targetPath);
        }

        /// <summary>
        /// With a multi-item cart, every query parameter of the template is repeated per track
        /// under an indexed key. __CATNO__ and __FORMAT__ are filled from the track's first price.
        /// For example "id=__CATNO__&amp;f=__FORMAT__" with tracks (11, MP3) and (22, WAV) gives
        /// "id[0]=11&amp;f[0]=MP3&amp;id[1]=22&amp;f[1]=WAV". Otherwise the template is returned
        /// with no placeholders replaced.
        /// </summary>
        internal override string GetAddTracksToCartURL(List<DLL_Track> tracks, bool lossless)
        {
            string url;
            if (CartIsMultiItemCapable)
            {
                URLStructure struc = Utils.GetStructureFromURL(AddToCartURL);
                string originalQueryStr = struc.GetQueryString();
                System.Collections.Specialized.NameValueCollection nvc = Utils.ParseQueryString(originalQueryStr, true);
                string newQueryStr = "";
                for (int i = 0; i < tracks.Count; i++)
                {
                    foreach (string key in nvc.AllKeys)
                    {
                        string value = nvc[key];
                        value = value.Replace("__CATNO__", tracks[i].Prices[0].CatNumber);
                        value = value.Replace("__FORMAT__", tracks[i].Prices[0].Format);
                        if (!string.IsNullOrEmpty(newQueryStr))
                        {
                            newQueryStr += "&";
                        }
                        newQueryStr += key + "[" + i + "]=" + value;
                    }
                }
                url = struc.GetBaseUrl() + "?" + newQueryStr;
            }
            else
            {
                url = AddToCartURL;
            }
            // The affiliate tag is added unless the configuration suppresses it for cart URLs.
            if (AddToCartSuppressAffiliateTag) return url;
            return AddAffiliateTag(url);
        }
    }

}
