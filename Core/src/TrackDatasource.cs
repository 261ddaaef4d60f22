using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Json;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using HtmlAgilityPack;
using log4net;

namespace Core {
    public abstract class TrackDatasource {
        
        protected int ChunkCursor;
        public bool ErrorsEncountered;
        public bool CanSearch = true;
        public bool CanRecheckPrices = true;
        public bool CanGetLatest = true;
        public bool CanUseShoppingCart = true;
        public bool FindFriendly = true;
        public string AffiliateTag = "";
        public string AffiliateId = "";
        public bool UseAffiliateTag = false;
        public APICommon.TrackDatasourceConfig.TrackDatasourceConfig Configuration;

        internal string GenreMoreURL = "";
        protected List<string> BaseDatasourceURLs = new List<string>();
        protected string Name = "SET ME";
        protected string Label = "SET ME";
        protected string Description = "";
        protected LosslessChargeType LosslessChargeType;

        protected string[] DatasourceEndpoints;

        protected bool UseWhenSearching = true;
        protected bool UseWhenRecheckingPrices = true;

        protected int MaxSearchPagesToFetch = 15;
        protected bool FollowRequiredForExtraData;
        protected bool IgnoreGenreWhenSearching = false;
        protected Dictionary<String, String> Genres = new Dictionary<String, String>();
        protected Dictionary<string, bool> SupressedGenres = new Dictionary<string, bool>();
        protected List<String> ActiveGenres = new List<String>();
        protected string BaseSearchURL = "";
        internal string BaseDatasourceDomain = "";
        protected string UserAgent = ApplicationLogic.UserAgentString;
        internal string PerRequestDomain = "";
        internal string PerRequestUrl = "";
        internal string CurrentUrl = "";
        protected bool UseDifferentURLsPerGenre = true;

        protected DateTime TrackReleaseDateStartThreshold;
        protected int MaxPagesToFetchOnGetLatest = 200;

        public double TaxRate = 20;
        public double LosslessWeighting = 1;

        public string DateFormat = "";
        protected bool PreviewUrlRequired = true;

        //** Per store currency support
        protected bool CurrencyNeedsSettingOnSession;
        protected CurrencyDefinitionTypes CurrencyDefinitionType;
        protected string FixedCurrencyCode = null;
        protected string UserDefinedCurrencyCode = null;
        protected string GeoLocationCountryCode = null;
        protected string DefaultCurrencyCode = null;
        protected bool RelaxPreviewMediaRestrictions = false;

        //*** Shopping Cart Styles
        protected NameValueCollection FixedSearchParameters = new NameValueCollection();

        protected string ViewCartURL = null;
        internal string AddToCartReferer = ApplicationLogic.RefererString;
        internal string AddToCartURL = null;
        internal bool AddToCartIsPost = false;
        // some stores dont' allow affilate tags in certain situations.  This is so they can be suppressed.
        internal bool AddToCartSuppressAffiliateTag = false;
        internal List<string> AddToCartCustomHeaders = null;
        // the type of data diposition to accept in responses, in any irder of importance.
        internal string AddToCartClientAccepts = null;

        protected string CartLoginURL = null;
        internal string CartPostContentType = "application/x-www-form-urlencoded; charset=UTF-8";

        internal bool CartRequiresLogin = false;
        internal string CartLoggedInString = null;

        internal bool CartIsMultiItemCapable = false;
        internal bool AddToCartInBrowser = false;

        internal bool SupressStampingViewCartURL = false;

        protected bool PreferredFormatIsLossless = false;

        protected bool StopWhenOlderTrackFound = false;

        //****
        internal int CurrentTrackNumber;
        internal int TracksThisBatch;
        internal bool IsCompilation;
        protected Dictionary<string, string> TrackDataCache = new Dictionary<string, string>();
        internal string CurrentRawPageSource;
        internal string CurrentRawContextSource;
        internal object AlbumItem;
        internal object AlbumItemRewritten;
        internal DLL_Track ActivePreviewTrack = null;

        internal string AlbumItemType = "";

        protected ContentFetcher ContentFetcher = new ContentFetcher(ConfigurationHelper.sConfigurationPath, false, Encoding.UTF8);
        protected Dictionary<string, string> GetFromUrlCache = new Dictionary<string, string>();

        protected TrackDatasource() {

            if (!string.IsNullOrEmpty(UserAgent)) {

                ContentFetcher.SetUserAgent(UserAgent);

            }

        }

        /// <summary>
        /// Maps genre key to its chart URL. Add throws on a duplicate key, so with more than one
        /// base chart URL a genre can only appear once, and a second base URL throws on the first
        /// genre.
        /// </summary>
        internal Dictionary<string, string> GetChartURLs() {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();

            // iterate through each chart page that we know about
            foreach (string sBaseChartURL in Configuration.BaseChartURLs) {

                // iterate the genres in this store
                foreach (KeyValuePair<string, string> genre in GetUnsupressedGenres()) {

                    // build URL with this genre in
                    string newUrl = sBaseChartURL;

                    // Tokens are replaced in this order; __GenreString__ and __GenreValue__ both
                    // insert the genre value.
                    if (newUrl.Contains("__GenreString__")) {
                        newUrl = newUrl.Replace("__GenreString__", genre.Value);
                    }

                    if (newUrl.Contains("__GenreKey__")) {
                        newUrl = newUrl.Replace("__GenreKey__", genre.Key);
                    }

                    if (newUrl.Contains("__GenreValue__")) {
                        newUrl = newUrl.Replace("__GenreValue__", genre.Value);
                    }

                    // add it to the list
                    dictionary.Add(genre.Key, newUrl);

                }

            }

            return dictionary;
        }

        internal List<DLL_Track> GetChartTracks(string genre, string url) {

            List<DLL_Track> tracks = new List<DLL_Track>();

            try {

                int chartPageNumber = 0;

                // while there are URLs left to process..
                while (!string.IsNullOrEmpty(url)) {

                    string pageText = "";

                    // Page numbers shown to the user are one-based; the first page shows no page
                    // suffix.
                    if (chartPageNumber > 0) {
                        pageText = ", page " + (chartPageNumber + 1);
                    }

                    // update the job display accordingly
                    ApplicationLogic.RaiseUpdateJobLabelEvent(string.Format("Getting store charts for {0} from {1}{2}..", genre, Name, pageText));

                    // get the contnet at the specified URL using the callback function.
                    TrackFetchResult trackFetchResult = GetTracksFromURL(url, false, true);

                    // add the tracks found in the response

                    if (trackFetchResult != null && trackFetchResult.GetTracksFound().Count > 0) {

                        tracks.AddRange(trackFetchResult.GetTracksFound());

                    }

                    chartPageNumber++;

                    // Chart paging continues only while paging is enabled, a next link exists, no
                    // stop is pending and the page cap is not yet reached.
                    if (trackFetchResult != null
                        && Configuration.ChartsArePaginated
                        && !string.IsNullOrEmpty(trackFetchResult.GetNextPageUrl())
                        && !BackgroundJobManager.StopIsPending()
                        && chartPageNumber < Configuration.MaxPagesToFetchOnCharts) {

                        url = trackFetchResult.GetNextPageUrl();

                    }
                    else {

                        url = null;

                    }

                }

            }
            catch (Exception e) {

                // Any failure ends the walk but keeps the tracks gathered so far.
                LogWriter.Error("[" + Name + "] URL[" + url + "] " + ErrorHandler.ExtractExceptionInfo(e));

            }

            return tracks;

        }

        internal string[] ValidateGenres(String[] genres) {

            List<string> validatedGenres = new List<string>();

            if (genres != null) {

                // iterate the genres we've been given
                foreach (string genre in genres) {

                    // iterate the genres we know the store to contain until we find a match 
                    foreach (String sourceName in Genres.Keys) {

                        // Matching ignores case, but the store's own spelling is returned. Unknown
                        // genres are dropped silently.
                        if (sourceName.ToLower().Equals(genre.ToLower())) {

                            // we've found a genre in the source that matches one provided so add it to the validated list.
                            validatedGenres.Add(sourceName);
                            break;

                        }

                    }

                }

            }

            return validatedGenres.ToArray();
        }

        public List<string> GetActiveGenres() {

            List<string> activeGenres = new List<string>();

            foreach (var genre in Genres) {

                // A genre is active unless it is in the suppression map with a value of true.
                if (!SupressedGenres.ContainsKey(genre.Key) || (SupressedGenres.ContainsKey(genre.Key) && !SupressedGenres[genre.Key])) {

                    activeGenres.Add(genre.Key);

                }

            }

            return activeGenres;

        }

        /// <summary>
        /// Generic method that will extract from an HtmlNode according to what value path is configured.
        /// </summary>
        /// <param name="htmlNode"></param>
        /// <param name="config"></param>
        /// "Artist", "Title", "Label", "CatNumber", "CoverURL", "PreviewURL", "MoreInfoURL", "Format", "PostageText", "FormatKey",  "GenreName"
        /// <param name="dataTypeName"></param>
        /// <returns></returns>
        public string GetValueFromConfiguredPath(HtmlNode htmlNode, TrackDataItemConfig config, string dataTypeName) {

            LogWriter.Debug("GetValueFromConfiguredPath:HtmlNode dataTypeName[" + dataTypeName + "]");

            string returnValue = "";

            // The context source is recorded before the node is swapped below; "scrape-html" with
            // match "context" reads from it later.
            CurrentRawContextSource = htmlNode.WriteContentTo();

            if (config != null) {
                try {

                    // These switches run in order, so the full-document flag wins and uses the
                    // owning document of whichever node was picked last.
                    if (config.UseParentAlbumItemSource) {

                        htmlNode = (HtmlNode)AlbumItem;
                    }

                    if (config.UseRewrittenParentAlbumItemSource) {

                        htmlNode = (HtmlNode)AlbumItemRewritten;

                    }

                    if (config.UseFullDocumentSource) {

                        htmlNode = htmlNode.OwnerDocument.DocumentNode;

                    }


                    // Type checks are exact and case-sensitive; an unknown type leaves the value
                    // empty for the string stage to handle.
                    if (config.Type.Equals("RawSource")) {
                        returnValue = htmlNode.WriteContentTo();
                    }

                    if (config.Type.Equals("Node")) {
                        returnValue = config.MultiValue
                                          ? GetValuesFromHtmlNode(htmlNode, config.ElementPath, dataTypeName) :
                                          GetValueFromHtmlNode(htmlNode, config.ElementPath, dataTypeName);
                    }

                    if (config.Type.Equals("Attribute")) {
                        returnValue = GetValueFromHtmlNodeAttribute(htmlNode, config.ElementPath, config.AttributeName, dataTypeName);
                    }

                    // we need to build a value from more than one part.
                    if (config.Type.Equals("MultiPath")) {

                        // iterate the paths to append together.
                        List<string> rawValues = new List<string>();

                        // Comma-separated paths are read from the same node. Example: mask "{0} -
                        // {1}" with paths "a,b" gives "A - B". Without a mask the parts are joined
                        // with nothing between them.
                        foreach (string path in config.ElementPath.Split(',')) {

                            rawValues.Add(GetValueFromHtmlNode(htmlNode, path, dataTypeName));

                        }

                        // mask with any supplied mask
                        returnValue = !string.IsNullOrEmpty(config.Mask) ? string.Format(config.Mask, rawValues.ToArray<object>()) : string.Join("", rawValues);

                    }

                    else if (!string.IsNullOrEmpty(config.Mask) && !string.IsNullOrEmpty(returnValue)) {
                        returnValue = string.Format(config.Mask, returnValue);

                    }

                    // Always runs the string stage, so fixed, other-value and URL types plus
                    // prefixes and post-processing apply to HTML-sourced values as well.
                    returnValue = GetValueFromConfiguredPath(returnValue, config, dataTypeName);
                }
                catch (Exception e) {

                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));

                }
            }

            return returnValue;
        }

        /// <summary>
        /// Extract values from JSON based on config
        /// </summary>
        /// <param name="jsonData"></param>
        /// <param name="config"></param>
        /// "Artist", "Title", "Label", "CatNumber", "CoverURL", "PreviewURL", "MoreInfoURL", "Format", "PostageText", "FormatKey",  "GenreName"
        /// <param name="dataTypeName"></param>
        /// <returns></returns>
        public string[] GetValuesFromConfiguredPath(JsonValue jsonData, TrackDataItemConfig config, string dataTypeName) {

            // Example: separator ", " splits on both ',' and ' ' on its own, because each
            // character is a separator.
            if (!string.IsNullOrEmpty(config.MultiValueSeparator)) {

                string returnValue = GetValueFromConfiguredPath(jsonData, config, dataTypeName);
                return returnValue.Split(config.MultiValueSeparator.ToCharArray());

            }

            else {

                throw new Exception("Missing MultiValueSeparator to use in conversion");

            }

        }

        /// <summary>
        /// Extract values from JSON based on config
        /// </summary>
        /// <param name="jsonData"></param>
        /// <param name="config"></param>
        /// "Artist", "Title", "Label", "CatNumber", "CoverURL", "PreviewURL", "MoreInfoURL", "Format", "PostageText", "FormatKey",  "GenreName"
        /// <param name="dataTypeName"></param>
        /// <returns></returns>
        public string GetValueFromConfiguredPath(JsonValue jsonData, TrackDataItemConfig config, string dataTypeName) {

            LogWriter.Debug("GetValueFromConfiguredPath:JsonValue dataTypeName[" + dataTypeName + "]");

            string returnValue = "";

            // if this is valid..
            if (config != null) {
                try {

                    // extract value from JSON
                    if (config.Type.Equals("RootNode")) {
                        LogWriter.Debug("RootNode");
                        returnValue = GetValueFromJsonRootNode(jsonData, config.ElementPath, dataTypeName);

                    }

                    // extract multiple values from JSON
                    if (config.Type.Equals("RootNodeArray")) {
                        LogWriter.Debug("RootNodeArray");

                        returnValue = GetValueFromJsonRootNodeArray(jsonData, config.ElementPath, config.AttributeName, config.MultiValueSeparator, dataTypeName);
                    }

                    // extract multi-level value from JSON
                    if (config.Type.Equals("Path")) {
                        LogWriter.Debug("Path");
                        returnValue = GetValueFromJsonPath(jsonData, config.ElementPath, dataTypeName);

                    }

                    // we need to build a value from more than one part.
                    if (config.Type.Equals("MultiPath")) {
                        LogWriter.Debug("MultiPath");

                        // iterate the paths to append together.
                        List<string> rawValues = new List<string>();

                        foreach (string path in config.ElementPath.Split(',')) {

                            rawValues.Add(GetValueFromJsonPath(jsonData, path, dataTypeName));

                        }

                        // mask with any supplied mask
                        returnValue = !string.IsNullOrEmpty(config.Mask) ? string.Format(config.Mask, rawValues.ToArray<object>()) : string.Join("", rawValues);

                    }

                    // otherwise mask the value if a mask was supplied
                    else if (!string.IsNullOrEmpty(config.Mask)) {
                        LogWriter.Debug("NOT MultiPath with a Mask");
                        returnValue = string.Format(config.Mask, returnValue);

                    }

                    // go through the operations that might need to be performed on the value
                    LogWriter.Debug("Process the rest");
                    returnValue = GetValueFromConfiguredPath(returnValue, config, dataTypeName);

                }
                catch (Exception e) {

                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed getting value from JSON data in configured path"));

                    LogWriter.Error(
                        string.Format("Type[{0}] ElementPath[{1}] dataTypeName[{2}] AttributeName[{3}] MultiValueSeparator[{4}] Mask[{5}]",
                            config.Type,
                            config.ElementPath,
                            dataTypeName,
                            config.AttributeName,
                            config.MultiValueSeparator,
                            config.Mask));
                }
            }

            LogWriter.Debug(string.Format("Return [{0}]", returnValue));
            return returnValue;

        }


        /// <summary>
        /// Takes a string value and performs transformations based upon what has been configured.
        /// </summary>
        /// <param name="returnValue"></param>
        /// <param name="config"></param>
        /// <param name="dataTypeName"></param>
        /// <returns></returns>
        internal string GetValueFromConfiguredPath(string returnValue, TrackDataItemConfig config, string dataTypeName) {

            LogWriter.Debug("GetValueFromConfiguredPath:string dataTypeName[" + dataTypeName + "]");

            //**
            //** Extract value (or not)
            if (config != null) {
                try {

                    // These source types overwrite anything extracted earlier, so for them the
                    // earlier stages only fill the cache key.
                    if (config.Type.Equals("FixedValue")) {

                        returnValue = GetValueFromFixedValue(config.AttributeName);

                    }

                    if (config.Type.Equals("OtherValue")) {

                        returnValue = GetValueFromOtherValue(config.AttributeName);

                    }

                    if (config.Type.Equals("CurrentURL")) {

                        returnValue = CurrentUrl;

                    }

                    if (config.Type.Equals("PerRequestURL")) {

                        returnValue = PerRequestUrl;

                    }

                    //**
                    //** Apply desired post-processing


                    // other value or not, if there's a prefix set then prepend it
                    if (!string.IsNullOrEmpty(config.Prefix)) {

                        returnValue = config.Prefix + returnValue;

                    }

                    // other value or not, if there's a suffix set then apply it.
                    if (!string.IsNullOrEmpty(config.Suffix)) {

                        returnValue = returnValue + config.Suffix;

                    }

                    if (config.AddAffiliateTag) {

                        // add the value of the affiliate tag if this setting has been toggled
                        returnValue = AddAffiliateTag(returnValue);

                    }

                    if (config.SwitchCommaSeparatedNameParts) {

                        // turn the format of a name from lastname, firstname to firstname lastname
                        returnValue = SwitchNameParts(returnValue);

                    }

                    if (config.DecodeHtmlEntities) {

                        // decode the sting of html entities
                        returnValue = StringHelper.DecodeHTMLEntities(returnValue);

                    }

                    // always make sure that there's a genre name at least.
                    if (dataTypeName.Equals("Genre") && string.IsNullOrEmpty(returnValue)) {
                        returnValue = "Unspecified";
                    }

                    // post processes.
                    if (config.PostProcessing != null && config.PostProcessing.Count > 0) {

                        returnValue = PerformPostProcessing(returnValue, config.PostProcessing);

                    }

                    // make sure it's a complete URL if configured to do so.
                    if (config.CompleteAsUrl) {

                        returnValue = EnsureURLIsComplete(returnValue);

                    }

                    // make sure it's a complete URL if configured to do so.
                    if (config.CompleteAsPerRequestUrl) {

                        returnValue = EnsureURLIsCompleteFromPerRequest(returnValue);

                    }

                    // make sure it's a complete URL if configured to do so.
                    if (config.CompleteAsCurrentPageUrl) {

                        returnValue = EnsureURLIsCompleteFromCurrentURL(returnValue);

                    }

                    // The value is trimmed before the fallback check, so whitespace-only results
                    // also get the fallback.
                    returnValue = returnValue.Trim();

                    // if there's a fallback value specified then use it if there's nothing else at this point
                    if (!string.IsNullOrEmpty(config.FallbackValue) && string.IsNullOrEmpty(returnValue)) {

                        returnValue = config.FallbackValue;

                    }

                }
                catch (Exception e) {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e));

                }
            }

            // always cache the final extracted value.
            if (!TrackDataCache.ContainsKey(dataTypeName)) {

                TrackDataCache.Add(dataTypeName, returnValue);

            }
            else {

                TrackDataCache[dataTypeName] = returnValue;

            }

            return returnValue;
        }

        /// <summary>
        /// Apply the configured post processing steps to a value.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="processes"></param>
        /// <returns></returns>
        protected string PerformPostProcessing(string source, List<PostProcess> processes) {

            // If the track is not a compilation, the steps after "if-various-artists" are skipped
            // and the value stays as built so far. The track itself is not dropped here.
            bool stopProcessingBecauseTrackIsVarious = false;

            foreach (PostProcess postProcess in processes) {

                // construct match parameters
                int zeroBasedTrackNumber = CurrentTrackNumber - 1;

                // Example: for track 3 of a batch of 10, __ZEROBASEDTRACKNUMBER__ is 2,
                // __TRACKNUMBER__ is 3 and __BATCHTRACKCOUNT__ is 10. They are substituted in
                // match, value and source alike.
                string unprocessedMatch = postProcess.Match.Replace(
                    "__ZEROBASEDTRACKNUMBER__",
                    zeroBasedTrackNumber.ToString(CultureInfo.InvariantCulture));

                unprocessedMatch = unprocessedMatch.Replace(
                    "__TRACKNUMBER__",
                    CurrentTrackNumber.ToString(CultureInfo.InvariantCulture));

                unprocessedMatch = unprocessedMatch.Replace(
                    "__BATCHTRACKCOUNT__",
                    TracksThisBatch.ToString(CultureInfo.InvariantCulture));

                // construct replacement parameters
                string unprocessedValue = postProcess.Value.Replace(
                    "__ZEROBASEDTRACKNUMBER__",
                    zeroBasedTrackNumber.ToString(CultureInfo.InvariantCulture));

                unprocessedValue = unprocessedValue.Replace(
                    "__TRACKNUMBER__",
                    CurrentTrackNumber.ToString(CultureInfo.InvariantCulture));

                unprocessedValue = unprocessedValue.Replace(
                    "__BATCHTRACKCOUNT__",
                    TracksThisBatch.ToString(CultureInfo.InvariantCulture));

                source = source.Replace(
                    "__ZEROBASEDTRACKNUMBER__",
                    zeroBasedTrackNumber.ToString(CultureInfo.InvariantCulture));

                source = source.Replace(
                    "__TRACKNUMBER__",
                    CurrentTrackNumber.ToString(CultureInfo.InvariantCulture));

                source = source.Replace(
                    "__BATCHTRACKCOUNT__",
                    TracksThisBatch.ToString(CultureInfo.InvariantCulture));
                // Step types match without regard to case. An unknown type is logged and leaves
                // the value unchanged.
                switch (postProcess.Type.ToLower()) {

                    case "capitalise":

                        // change the case so as the value is capitalised per word
                        source = StringHelper.Capitalise(source, false);
                        break;

                    case "remove-parameters-from-url":

                        // strip the query parameters from the URL
                        source = new URLStructure(source).GetBaseUrl();
                        break;

                    case "replace":

                        // replace matching string with something else.
                        source = source.Replace(unprocessedMatch, unprocessedValue);
                        break;

                    case "takebefore":

                        // get out if the specified string isn't in the returned value at all
                        int indexOfParameterBefore = source.IndexOf(unprocessedMatch, StringComparison.Ordinal);

                        // If the match is missing, the value is left as it is rather than emptied.
                        if (indexOfParameterBefore > -1) {

                            // ok, it's valid - shave off part of the returned value ready for the next step
                            int iMatchBefore = indexOfParameterBefore;

                            if (!string.IsNullOrEmpty(unprocessedValue)) {

                                // Example: "abc|def" with match "|" gives "abc", or "abc|" with
                                // value "include".
                                if (unprocessedValue.Equals("include")) {

                                    iMatchBefore += unprocessedMatch.Length;

                                }

                            }

                            source = source.Substring(0, iMatchBefore);

                        }

                        break;

                    case "takeafter":

                        // get out if the specified string isn't in the returned value at all
                        int indexOfParameterAfter = source.IndexOf(unprocessedMatch, StringComparison.Ordinal);

                        if (indexOfParameterAfter > -1) {

                            // ok, it's valid - shave off part of the returned value ready for the next step
                            int iMatchAfter = indexOfParameterAfter + unprocessedMatch.Length;

                            if (!string.IsNullOrEmpty(unprocessedValue)) {

                                // Example: "abc|def" with match "|" gives "def", or "|def" with
                                // value "include".
                                if (unprocessedValue.Equals("include")) {

                                    iMatchAfter -= unprocessedMatch.Length;

                                }

                            }
                            source = source.Substring(iMatchAfter);

                        }

                        break;

                    case "convert-timespan":

                        source = PerformTimespanConversion(unprocessedMatch, unprocessedValue, source);
                        break;

                    case "get-from-url":

                        source = PerformGetFromURL(unprocessedMatch, unprocessedValue, source, postProcess.ScrapeConfig);
                        break;

                    case "get-from-moreinfourl":

                        source = PerformGetFromMoreInfoURL(unprocessedMatch, unprocessedValue, source, postProcess.ScrapeConfig);
                        break;

                    case "math":

                        source = PerformMathsConversion(unprocessedMatch, unprocessedValue, source);
                        break;

                    case "decode-url":

                        // convert URL encoded value to a normal URL.
                        source = PerformDecodeUrl(source);
                        break;

                    case "parse-json":

                        // apply parsing to JSON data.
                        source = PerformParseJson(source, unprocessedMatch);
                        break;

                    case "add-prefix":

                        // add prefix to the value
                        if (unprocessedValue.Equals("if-not-empty") && string.IsNullOrEmpty(source)) {

                            // With "if-not-empty", nothing is added to an empty value, so a bare
                            // prefix is not produced.
                            break;

                        }
                        
                        source = unprocessedMatch + source;
                        break;

                    case "add-suffix":

                        // add suffix to the value
                        if (unprocessedValue.Equals("if-not-empty") && string.IsNullOrEmpty(source)) {

                            break;

                        }

                        source = source + unprocessedMatch;
                        break;

                    case "if-various-artists":

                        // if the track being built is a compilation or VA release then process no further.
                        if (IsCompilation) {

                            break;
                        }

                        // record that we must stop processing and ignore the track
                        stopProcessingBecauseTrackIsVarious = true;

                        break;

                    case "get-from-othervalue":

                        // put the value of the OTHER value into the return value
                        source = GetValueFromOtherValue(unprocessedMatch);
                        break;

                    case "add-from-othervalue":

                        // append the value of the OTHER value to the return value
                        source = source + GetValueFromOtherValue(unprocessedMatch);
                        break;

                    case "add-string":

                        // string to add to the back of the main value..
                        source = source + unprocessedMatch;
                        break;

                    case "scrape-html":

                        // extract using HTML
                        HtmlDocument htmlDocument = new HtmlDocument();
                        // This re-parses the raw page, or the last context node, from text. Note
                        // that GetValueFromConfiguredPath also overwrites the context source and
                        // the cache entry for "PostProcessScrapeHtml".
                        htmlDocument.LoadHtml(unprocessedMatch.Equals("context") ? CurrentRawContextSource : CurrentRawPageSource);

                        // process values using XPath ans config.
                        source = GetValueFromConfiguredPath(htmlDocument.DocumentNode,
                                                            postProcess.ScrapeConfig,
                                                            "PostProcessScrapeHtml");
                        break;

                    case "complete-as-url":

                        source = EnsureURLIsComplete(source);
                        break;

                    case "take-just-numbers":

                        source = StringHelper.ExtractNumbersFromString(source, unprocessedMatch);

                        break;

                    // Accepted as a known type on purpose but does nothing, so it is not logged as
                    // unknown.
                    case "parse-tokens":

                        break;

                    default:

                        LogWriter.Error("Unknown PostProcessingType[" + postProcess.Type + "]");
                        break;

                }

                if (stopProcessingBecauseTrackIsVarious) {
                    break;
                }

            }

            return source;
        }

        /// <summary>
        /// Performs a URL decode on the given string - given that it may have been encoded.  If it wasn't the
        /// result will just be the original.
        /// </summary>
        /// <param name="sourceToDecode"></param>
        /// <returns></returns>
        protected string PerformDecodeUrl(string sourceToDecode) {

            return StringHelper.URLDecode(sourceToDecode);

        }

        /// <summary>
        /// Perform a timespan conversion such as seconds to days
        /// </summary>
        /// <param name="inputFormat"></param>
        /// <param name="outputFormat"></param>
        /// <param name="sourceToConvert"></param>
        /// <returns></returns>
        protected string PerformTimespanConversion(string inputFormat, string outputFormat, string sourceToConvert) {

            LogWriter.Debug(string.Format("Converting InputFormat[{0}] OutputFormat[{1}] SourceToConvert[{2}]", inputFormat, outputFormat, sourceToConvert));

            string returnValue = "";

            TimeSpan timeSpan;

            switch (inputFormat.ToLower()) {

                case "seconds":

                    // Throws on anything that is not an int; the caller catches it and the whole
                    // value is lost.
                    timeSpan = new TimeSpan(0, 0, 0, int.Parse(sourceToConvert));

                    break;

                case "int-then-unit":

                    string[] intAndUnitParts = sourceToConvert.ToLower().Split(' ');

                    if (intAndUnitParts.Length == 2) {

                        string rawIntPart = intAndUnitParts[0];
                        string unitPart = intAndUnitParts[1];

                        // try to parse the int
                        int intOfTime;
                        if (int.TryParse(rawIntPart, out intOfTime)) {

                            // got the int, now find out what the timespan type is..
                            switch (unitPart){

                                case  "days":
                                    timeSpan = new TimeSpan(intOfTime, 0, 0, 0);
                                    break;

                                case "weeks":
                                    timeSpan = new TimeSpan(intOfTime * 7, 0, 0, 0);
                                    break;

                                case "months":
                                    // A month is taken as 31 days. Example: "2 months" is 62 days
                                    // back from now.
                                    timeSpan = new TimeSpan(intOfTime * 31, 0, 0, 0);
                                    break;

                                default:
                                    LogWriter.Error(string.Format("Unknown source timespan unit[{0}] in TimeSpan Conversion", unitPart));
                                    return returnValue;

                            }


                        }
                        else {

                            LogWriter.Error(string.Format("Failed parsing [int-then-unit] INT out of ValueString[{0}]", rawIntPart));
                            return returnValue;

                        }

                    }

                    else {

                        LogWriter.Error(string.Format("Failed parsing [int-then-unit] values out of Source[{0}]", sourceToConvert));
                        return returnValue;

                    }


                    break;

                default:

                    LogWriter.Error("Unknown PostProcessingConversion InputFormat[" + inputFormat + "]");
                    return returnValue;

            }

            switch (outputFormat.ToLower()) {

                case "now-backwards-to-date":

                    // ** take the timespan type value from now
                    // e.g. take 2 weeks from now.
                    DateTime timeNow = DateTime.Now;

                    // Written in invariant format ("MM/dd/yyyy HH:mm:ss"). Any other output format
                    // leaves the result empty.
                    returnValue = timeNow.Subtract(timeSpan).ToString(CultureInfo.InvariantCulture);

                    break;

            }

            LogWriter.Debug(string.Format("ConversionResult[{0}]", returnValue));

            return returnValue;

        }

        /// <summary>
        /// Perform a mathematical operation on some value.
        /// </summary>
        /// <param name="functionToPerform"></param>
        /// <param name="valueString"></param>
        /// <param name="sourceToConvert"></param>
        /// <returns></returns>
        protected string PerformMathsConversion(string functionToPerform, string valueString, string sourceToConvert) {

            LogWriter.Debug(string.Format("Maths Conversion Function[{0}] SourceToConvert[{1}]", functionToPerform, sourceToConvert));

            string returnValue = "";

            switch (functionToPerform.ToLower()) {

                case "divide":

                    // Parses in the current culture; stores using ',' as the decimal mark may
                    // misread values.
                    decimal division = decimal.Parse(sourceToConvert) / decimal.Parse(valueString);

                    returnValue = division.ToString(CultureInfo.InvariantCulture);

                    break;

                case "currency-divide":

                    PriceData rawPrice = ConvertRawPriceToCurrency(sourceToConvert);

                    // Prices of zero or that fail to parse give an empty result, not "0".
                    if (rawPrice != null && rawPrice.Price > 0) {

                        // convert string with currency in it into number and carry out divide
                        double currencyDivision = rawPrice.Price / double.Parse(valueString);

                        // The symbol is placed before the number. Example: "£2.00" divided by "2"
                        // gives "£1".
                        returnValue = rawPrice.CurrencyIndicator + currencyDivision.ToString(CultureInfo.InvariantCulture);

                    }

                    break;

                default:

                    LogWriter.Error("Unknown PostProcessingMaths functionToPerform[" + functionToPerform + "]");
                    return returnValue;

            }

            LogWriter.Debug(string.Format("ConversionResult[{0}]", returnValue));

            return returnValue;

        }

        /// <summary>
        /// Parse the first value with JSON and the second value as a data path
        /// </summary>
        /// <param name="sourceData"></param>
        /// <param name="dataElementPath"></param>
        /// <returns></returns>
        protected string PerformParseJson(string sourceData, string dataElementPath) {

            try {

                // load as JSON
                JsonValue jd = JsonValue.Load(new MemoryStream(Encoding.UTF8.GetBytes(sourceData ?? "")));

                // A dot marks a nested path; anything else is read as a root key.
                if (dataElementPath.Contains(".")) {
                    // extract value using path
                    return GetValueFromJsonPath(jd, dataElementPath, "ParseJson" + dataElementPath);

                } else {

                    // extract value from root node
                    return GetValueFromJsonRootNode(jd, dataElementPath, "ParseJson" + dataElementPath);

                }

            }
            catch (Exception e) {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, string.Format("Failed parsing from JSON string [{0}] path [{1}]", sourceData, dataElementPath)));
                return "";
            }

        }

        /// <summary>
        /// Download from an alternative URL and process the returned content as specified by
        /// </summary>
        /// <param name="inputFormat"></param>
        /// <param name="dataElementPath"></param>
        /// <param name="sourceURL"></param>
        /// <param name="scrapeConfig"></param>
        /// <returns></returns>
        protected string PerformGetFromURL(string inputFormat, string dataElementPath, string sourceURL, TrackDataItemConfig scrapeConfig) {

            if (!string.IsNullOrEmpty(sourceURL)) {

                LogWriter.Debug(string.Format("GettingFromURL InputFormat[{0}] dataElementPath[{1}] SourceUL[{2}]", inputFormat, dataElementPath, sourceURL));

                string fetchedContent;

                // Fetched bodies are cached by URL for the life of this instance, so repeated
                // lookups within a run hit the network once. Empty responses are fetched again.
                if (GetFromUrlCache.ContainsKey(sourceURL) && !string.IsNullOrEmpty(GetFromUrlCache[sourceURL])) {

                    fetchedContent = GetFromUrlCache[sourceURL];
                }

                else {

                    // The shared fetcher may be mid-download, so a fresh one is used. That fresh
                    // fetcher does not share the configured user agent or cookies.
                    if (ContentFetcher.IsDownloading) {

                        ContentFetcher tempContentFetcther = new ContentFetcher();

                        fetchedContent = tempContentFetcther.GetContent(sourceURL);
                    }

                    else {

                        fetchedContent = ContentFetcher.GetContent(sourceURL);
                    }

                    GetFromUrlCache[sourceURL] = fetchedContent;

                }

                // record the current URL for future reference if needed
                PerRequestUrl = sourceURL;

                // work out the domain of the URL we've just grabbed in case it's needed to expand further relative paths.
                PerRequestDomain = new URLStructure(sourceURL).GetDomainUrl();

                string returnValue = "";

                // post process the content further.
                switch (inputFormat.ToLower()) {

                    case "parse-json":

                        // convert string content to JSON
                        JsonValue jsonData = JsonValue.Load(new MemoryStream(Encoding.UTF8.GetBytes(fetchedContent ?? "")));

                        // extract value using path
                        if (dataElementPath.Contains(".")) {

                            returnValue = GetValueFromJsonPath(jsonData, dataElementPath, "GetFromURL" + sourceURL);

                        }
                        else
                        // extract value from root node
                        {

                            returnValue = GetValueFromJsonRootNode(jsonData, dataElementPath, "GetFromURL" + sourceURL);

                        }


                        break;

                    // convert string content to HTML
                    case "parse-html":

                        HtmlDocument contentDocument = new HtmlDocument();
                        contentDocument.LoadHtml(fetchedContent);

                        // extract value according to confi
                        returnValue = GetValueFromConfiguredPath(contentDocument.DocumentNode,
                                                                 scrapeConfig,
                                                                 "GetFromURL" + sourceURL);

                        break;

                    // convert string content to match a regex needed .. probaby uses Group(2) to extract the desired value
                    case "parse-string":

                        string parsed = StringHelper.ExtractFromStringUsingRegex(fetchedContent, dataElementPath);
                        // If the regex finds nothing, the whole page is returned instead of an
                        // empty string.
                        returnValue = parsed ?? fetchedContent;
                        break;

                    case "raw-response":

                        returnValue = fetchedContent;
                        break;

                    default:

                        LogWriter.Error("Unknown PostProcessingGetFromURL InputFormat[" + inputFormat + "]");

                        break;

                }

                LogWriter.Debug(string.Format("GetFromURL Result Length[{0}]", returnValue.Length));

                return returnValue;

            }

            else {

                return "";

            }

        }


        /// <summary>
        /// Download from an alternative URL and process the returned content as specified by
        /// </summary>
        /// <param name="inputFormat"></param>
        /// <param name="dataElementPath"></param>
        /// <param name="sourceURL"></param>
        /// <param name="scrapeConfig"></param>
        /// <returns></returns>
        protected string PerformGetFromMoreInfoURL(string inputFormat, string dataElementPath, string sourceURL, TrackDataItemConfig scrapeConfig) {

            string moreInfoUrl = string.Empty;

            // Uses the store link of the track currently being previewed. Without one, nothing is
            // fetched and "" is returned; the source argument is only logged.
            if (ActivePreviewTrack != null) {

                DLL_TrackSource datasource = ActivePreviewTrack.GetSourceForSourceName(Name);

                if (datasource != null) {
                    moreInfoUrl = datasource.URL;
                }

            }

            if (!string.IsNullOrEmpty(moreInfoUrl)) {

                LogWriter.Debug(string.Format("GettingFromURL InputFormat[{0}] dataElementPath[{1}] SourceURL[{2}]  MoreInfoURL[{3}]", inputFormat, dataElementPath, sourceURL, moreInfoUrl));

                string fetchedContent;

                if (ContentFetcher.IsDownloading) {

                    ContentFetcher tempContentFetcther = new ContentFetcher();

                    fetchedContent = tempContentFetcther.GetContent(moreInfoUrl);
                }

                else {

                    fetchedContent = ContentFetcher.GetContent(moreInfoUrl);
                }

                // record the current URL for future reference if needed
                PerRequestUrl = moreInfoUrl;

                // work out the domain of the URL we've just grabbed in case it's needed to expand further relative paths.
                PerRequestDomain = new URLStructure(moreInfoUrl).GetDomainUrl();

                string returnValue = "";

                // post process the content further.
                switch (inputFormat.ToLower()) {

                    // convert raw fetched content to match a regex and then replace parameters within it.  values in the regex are from the source fetch
                    case "replace-params-in-source":

                        string parsed = StringHelper.ExtractFromStringUsingRegex(fetchedContent, dataElementPath);
                        returnValue = parsed ?? fetchedContent;

                        break;

                    default:

                        LogWriter.Error("Unknown PostProcessingGetFromMoreInfoURL InputFormat[" + inputFormat + "]");

                        break;

                }

                LogWriter.Debug(string.Format("GetFromMoreInfoURL Result Length[{0}]", returnValue.Length));

                return returnValue;

            }

            else {

                return "";

            }

        }

        /// <summary>
        /// Take a string value and switch its parts if the form is [something] comma [something].
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        protected string SwitchNameParts(string name) {

            // detect comma
            if (name.IndexOf(",", StringComparison.Ordinal) > -1) {

                LogWriter.Debug("Switching name parts in [" + name + "]");

                // switch around so it's not in the format lastname, firstname.
                string[] parts = name.Split(',');

                // Only a single comma is switched. Example: "Smith, John" gives "John Smith".
                // Values with two or more commas are left unchanged.
                if (parts.Length == 2) {

                    name = parts[1] + " " + parts[0];
                    name = name.Trim();

                    LogWriter.Debug("Switched name parts to [" + name + "]");

                }

            }

            return name;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="otherValueKey"></param>
        /// <returns></returns>
        public string GetValueFromOtherValue(string otherValueKey) {

            // Missing and empty entries both give "", so a step cannot tell "unset" from "blank".
            if (TrackDataCache.ContainsKey(otherValueKey) && !string.IsNullOrEmpty(TrackDataCache[otherValueKey])) {

                return TrackDataCache[otherValueKey];

            }

            else {

                return "";

            }

        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetValueFromFixedValue(String fixedValue) {

            return fixedValue;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="jsonData"></param>
        /// <param name="nodeName"></param>
        /// <param name="dataTypeName"></param>
        /// <returns></returns>
        public String GetValueFromJsonRootNode(JsonValue jsonData, string nodeName, string dataTypeName) {

            try {

                // JsonValue indexers throw for a missing key or a non-object, which falls into the
                // catch and gives "".
                if (jsonData[nodeName] != null) {

                    string value = CleanJsonValue(jsonData[nodeName].ToString());
                    return value;

                }

            }
            catch (Exception e) {

                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(e, "Failed extracting value for [" + dataTypeName + "] from JsonRootNode[" + nodeName + "]"));

            }

            return "";
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string CleanJsonValue(string value) {

            if (!string.IsNullOrEmpty(value)) {

                // trim off spurious characters from non-conformant JSON.
                value = value.Replace("\\/", "/").Trim();

                // remove potential quote at front
                if (value.StartsWith("\"")) {
                    value = value.Substring(1);
                }

                // remove potential quote at back
                if (value.EndsWith("\"")) {
                    value = value.Substring(0, value.Length - 1);
                }

            }
            return value;
        }

        public string GetValueFromJsonRootNodeArray(JsonValue jsonData, string arrayName, string dataName, string separator, string dataTypeName) {

            LogWriter.Debug(string.Format("GetValueFromJsonRootNodeArray arrayName[{0}] dataName[{1}] separator[{2}] dataTypeName[{3}]", arrayName, dataName, separator, dataTypeName));

            try {

                // we expect a JSON node array, so iterate it.
                if (jsonData[arrayName] != null) {

                    List<string> values = new List<string>();

                    // The array's elements are read as the JsonValues it holds (Mono's JsonArray
                    // enumerates its values, not key/value pairs).
                    foreach (JsonValue entry in (JsonArray)jsonData[arrayName]) {

                        // Every array element must be an object; a scalar element throws and the
                        // whole result is lost.
                        JsonObject jo = (JsonObject)(entry);

                        if (jo[dataName] != null && !string.IsNullOrEmpty(CleanJsonValue(jo[dataName].ToString()))) {

                            values.Add(CleanJsonValue(jo[dataName].ToString()));

                        }

                    }

                    string returnValue = string.Join(separator, values);
                    return returnValue;

                }

            }
            catch (Exception e) {

                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(e, "Failed extracting values for [" + dataTypeName + "] from JsonRootNodeArray[" + arrayName + "]"));

            }

            return "";
        }

        public String GetValueFromJsonPath(JsonValue jsonData, string path, string dataTypeName) {

            JsonValue parent = jsonData;

            try {

                string[] nodes = path.Split('.');

                foreach (string thisNode in nodes) {

                    int childIndex = -1;
                    string nameComponent = null;

                    // do we need to work with an element as well as a name?
                    if (thisNode.Contains("[")) {
                        string[] parts = thisNode.Split('[');
                        nameComponent = parts[0];
                        // Example: "items[2]" gives name "items" and index 2. A bare number such
                        // as "0" indexes the current array directly.
                        int.TryParse(parts[1].Replace("]", ""), out childIndex);
                    }

                    else { int intPart;
                        if (int.TryParse(thisNode, out intPart)) {

                            childIndex = intPart;

                        }

                    }

                    if (childIndex > -1) {

                        if (!string.IsNullOrEmpty(nameComponent)) {

                            if (parent != null) {
                                parent = parent[nameComponent][childIndex];
                            }

                        }
                        else {

                            if (parent != null) {
                                parent = parent[childIndex];
                            }

                        }


                    }
                    else {

                        if (parent != null) {
                            parent = parent[thisNode];
                        }

                    }

                }

                string value = "";

                if (parent != null) {
                    // Objects and arrays come back as their JSON text, not as an error.
                    value = CleanJsonValue(parent.ToString());
                }

                return value;

            }
            catch (Exception e) {

                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(e, "Failed extracting NodeValue for [" + dataTypeName + "] from XPath[" + path + "]"));

                return "";

            }

        }

        /// <summary>
        /// Return all values into a string
        /// </summary>
        /// <param name="htmlNode"></param>
        /// <param name="xPath"></param>
        /// <returns></returns>
        public string GetValuesFromHtmlNode(HtmlNode htmlNode, string xPath, string dataTypeName) {

            try {

                // Multi-value matches are joined with commas and, unlike single matches, are not
                // entity-decoded.
                if (htmlNode.SelectNodes(xPath) != null) {

                    List<string> values = new List<string>();

                    foreach (HtmlNode node in htmlNode.SelectNodes(xPath)) {

                        if (!string.IsNullOrEmpty(node.InnerText)) {

                            values.Add(node.InnerText);

                        }

                    }

                    if (values.Count > 0) {

                        // join the values with commas
                        string returnValue = string.Join(",", values.ToArray());
                        return returnValue;

                    }

                }

                if (htmlNode.SelectSingleNode(xPath) != null) {



                    return StringHelper.DecodeHTMLEntities(htmlNode.SelectSingleNode(xPath).InnerText);

                }

            }
            catch (Exception e) {

                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(e, "Failed extracting NodeValue for [" + dataTypeName + "] from XPath[" + xPath + "]"));

            }

            return "";
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="htmlNode"></param>
        /// <param name="xPath"></param>
        /// <returns></returns>
        public string GetValueFromHtmlNode(HtmlNode htmlNode, string xPath, string dataTypeName) {

            try {

                if (htmlNode.SelectSingleNode(xPath) != null) {



                    HtmlNode node = htmlNode.SelectSingleNode(xPath);
                    string valueOfNode = node.InnerText;

                    return StringHelper.DecodeHTMLEntities(valueOfNode);

                }

            }
            catch (Exception e) {

                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(e, "Failed extracting NodeValue for [" + dataTypeName + "] from XPath[" + xPath + "]"));

            }

            return "";
        }

        public string GetValueFromHtmlNodeAttribute(HtmlNode htmlNode, string xPath, string attributeName, string dataTypeName) {

            List<string> attributeNames = new List<string>();

            // check for multiple names we can chose from.
            if (attributeName.IndexOf("|", StringComparison.Ordinal) > -1) {
                // Example: "data-src|src" tries data-src first and falls back to src when it is
                // missing or empty.
                attributeNames = attributeName.Split('|').ToList();
            }

            else {

                attributeNames.Add(attributeName);
            }

            try {

                if (htmlNode.SelectSingleNode(xPath) != null) {

                    // allow multiple names to try in order until we hit one that works
                    foreach (string sAttName in attributeNames) {

                        HtmlAttribute attribute = htmlNode.SelectSingleNode(xPath).Attributes[sAttName];

                        if (attribute != null && !string.IsNullOrEmpty(attribute.Value)) {

                            string value = StringHelper.DecodeHTMLEntities(attribute.Value);

                            return value;

                        }


                    }

                }

            }
            catch (Exception e) {

                LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(e, "Failed extracting AttributeValue for [" + dataTypeName + "] from XPath[" + xPath + "] AttName[" + attributeName + "]"));

            }

            return "";
        }


        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public String GetViewCartURL() {

            return AddAffiliateTag(ViewCartURL);

        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public String GetCartLoginURL() {

            return AddAffiliateTag(CartLoginURL);
        }

        /// <summary>
        /// attempts to insert the affiliate tag into the URL
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public string AddAffiliateTag(string url) {

            // A null URL passes through as null. The tag is applied only when enabled and
            // non-empty. UpdateParameter sets the parameter named by AffiliateTag to AffiliateId.
            if (url != null && UseAffiliateTag && !string.IsNullOrEmpty(AffiliateTag)) {

                URLStructure oURLStructure = Utils.GetStructureFromURL(url);

                // apply the affiliate tag
                oURLStructure.UpdateParameter(AffiliateTag, AffiliateId);
                string sAffiliateURL = oURLStructure.GetUrl();

                return sAffiliateURL;

            }
            return url;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool CanPurchase() {

            // Precedence is (cart URLs both set) OR CanUseShoppingCart. Because CanUseShoppingCart
            // defaults to true, this returns true unless that flag is cleared.
            return (!string.IsNullOrEmpty(ViewCartURL) && !string.IsNullOrEmpty(AddToCartURL) || CanUseShoppingCart);
        }

        internal virtual string GetAddTrackToCartURL(DLL_Track track, bool lossless) {

            DLL_TrackPrice gotPrice = null;

            // find format to purchase
            foreach (DLL_TrackPrice price in track.Prices) {

                if (price.Source.Equals(Name)) {
                    gotPrice = price;
                }
            }

            // Check if the store has pricing for the current track
            if (gotPrice != null && !string.IsNullOrEmpty(gotPrice.CatNumber)) {

                // Throws if AddToCartURL was never set. Only call this for stores that configure a
                // cart URL.
                string returnUrl = AddToCartURL.Replace("__CATNO__", gotPrice.CatNumber);

                returnUrl = ReplaceFormatToken(returnUrl, lossless);

                if (AddToCartSuppressAffiliateTag) {

                    return returnUrl;

                }

                return AddAffiliateTag(returnUrl);

            }
            return null;
        }

        internal virtual string ReplaceFormatToken(string url, bool lossless) {

            // Cart URLs use "wav"/"mp3". ParseTokensIntoURL uses "wav"/"mp3_192" for the same
            // token, so the two must not be swapped.
            return url.Replace("__FORMAT__", lossless ? "wav" : "mp3");

        }

        internal virtual List<string> GetAddTracksToCartCatNumberList(List<DLL_Track> tracks, bool lossless) {

            List<string> catNumbers = new List<string>();

            foreach (DLL_Track track in tracks) {

                DLL_TrackPrice gotPrice = null;

                foreach (DLL_TrackPrice price in track.Prices) {

                    // Unlike the single-track version, this matches on format as well. Tracks with
                    // no matching format price are left out silently, so the list can be shorter
                    // than the input.
                    if (price.Source.Equals(Name) && Utils.TrackFormatMatches(price.Format, lossless, true)) {
                        gotPrice = price;

                    }

                }

                if (gotPrice != null) {

                    catNumbers.Add(gotPrice.CatNumber);

                }

            }

            return catNumbers;

        }

        internal virtual string GetAddTracksToCartURL(List<DLL_Track> tracks, bool lossless) {

            return null;
        }
        public bool SupportsLosslessFormat() {

            return !LosslessChargeType.Equals(LosslessChargeType.Unavailable);

        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public String GetCurrentGenre() {
            // Returns null once the cursor passes the last genre, which the caller takes as "no
            // genre".
            if (ChunkCursor < ActiveGenres.Count)
                return ActiveGenres[ChunkCursor];
            return null;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="useWhenSearching"></param>
        public void SetUseWhenSearching(bool useWhenSearching) {

            UseWhenSearching = CanSearch && useWhenSearching;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool UseForSearching() {
            return CanSearch && UseWhenSearching;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="useWhenRecheckingPrices"></param>
        public void SetUseWhenRecheckingPrices(bool useWhenRecheckingPrices) {

            UseWhenRecheckingPrices = CanRecheckPrices && useWhenRecheckingPrices;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool UseForRecheckingPrices() {

            return CanRecheckPrices && UseWhenRecheckingPrices;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="setSupressedGenres"></param>
        public void SetSupressedGenres(Dictionary<string, bool> setSupressedGenres) {

            SupressedGenres = setSupressedGenres;

            LogWriter.Debug(SupressedGenres.Count + "/" + Genres.Count + " supressed genres set");
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool FollowRequired() {

            return FollowRequiredForExtraData;

        }

        public string GetName() {

            return Name;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sURL"></param>
        /// <returns></returns>
        public string EnsureURLIsComplete(string sURL) {

            // Prefixes only when the value does not already start with the base domain. An
            // absolute URL on another host would still be prefixed.
            if (!string.IsNullOrEmpty(sURL) && !BaseDatasourceDomain.Equals("") && !sURL.StartsWith(BaseDatasourceDomain)) {

                return BaseDatasourceDomain + sURL;

            }

            return sURL;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sURL"></param>
        /// <returns></returns>
        public string EnsureURLIsCompleteFromPerRequest(string sURL) {

            // Completes against the domain of the last get-from-url fetch, so it is only
            // meaningful after PerRequestDomain has been set during the same extraction.
            if (!string.IsNullOrEmpty(sURL) && !string.IsNullOrEmpty(PerRequestDomain) && !sURL.StartsWith(PerRequestDomain)) {

                return PerRequestDomain + sURL;

            }

            return sURL;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sURL"></param>
        /// <returns></returns>
        public string EnsureURLIsCompleteFromCurrentURL(string sURL) {

            if (!string.IsNullOrEmpty(sURL) && !string.IsNullOrEmpty(CurrentUrl) && !sURL.StartsWith(CurrentUrl)) {

                URLStructure oURLStructure = new URLStructure(CurrentUrl);

                // Relative values are joined to the current page's URL without its query string,
                // not to its domain.
                return oURLStructure.GetBaseUrl() + sURL;

            }

            return sURL;
        }
        /// <summary>
        /// 
        /// </summary>
        public void Initialise() {

            List<string> sURLs = new List<string>();
            // Genres and endpoints are rebuilt from scratch, so changes to suppressed genres take
            // effect on the next Initialise.
            ActiveGenres.Clear();

            Dictionary<string, string> unsupressedGenres = GetUnsupressedGenres();

            // iterate through each possible genre..
            foreach (KeyValuePair<string, string> genre in unsupressedGenres) {

                // In per-genre mode there is one endpoint per genre per base URL, in genre order.
                // ChunkCursor indexes both this array and ActiveGenres, which only line up when
                // there is a single base URL.
                if (UseDifferentURLsPerGenre) {
                    // go through each base URL that this datasource uses..
                    foreach (string baseDatasourceURL in BaseDatasourceURLs) {

                        // put the genre into the base URL
                        sURLs.Add(baseDatasourceURL.Replace("__GenreString__", genre.Value));

                        LogWriter.Debug("Added datasource URL for genre [" + genre + "]");
                    }
                }

                ActiveGenres.Add(genre.Key);
            }

            // if there's just one DataSource url, inject the list of active genres into it
            if (!UseDifferentURLsPerGenre) {

                foreach (String sBaseRawSourceURL in BaseDatasourceURLs) {

                    String sModifiedURL = sBaseRawSourceURL;

                    if (sModifiedURL.Contains("__GenreString__")) {
                        // Single-URL mode puts all unsuppressed genre values into one
                        // comma-separated token. Example: "house,techno".
                        string genreFilterString = StringHelper.StringListToString(unsupressedGenres.Values.ToList(), ",");
                        LogWriter.Debug("Adding GenreFilterString[" + genreFilterString + "] to Base URL[" + sModifiedURL + "]");
                        sModifiedURL = sModifiedURL.Replace("__GenreString__", genreFilterString);
                    }

                    sURLs.Add(sModifiedURL);
                    LogWriter.Debug("Not using different URLs per genre so added base datasource URL[" + sModifiedURL + "]");

                }

            }

            SetDatasourceUrls(sURLs.ToArray());

            // Resets paging, but not ChunkCursor; call ResetCursor for that.
            GenreMoreURL = "";

        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public Dictionary<String, bool> GetSupressedGenres() {

            return SupressedGenres;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public Dictionary<String, String> GetAllGenres() {

            return Genres;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public Dictionary<String, string> GetUnsupressedGenres() {

            Dictionary<String, String> unsupressedGenres = new Dictionary<String, String>();

            foreach (var Genre in Genres) {

                if (!SupressedGenres.ContainsKey(Genre.Key) || (SupressedGenres.ContainsKey(Genre.Key) && !SupressedGenres[Genre.Key])) {

                    unsupressedGenres.Add(Genre.Key, Genre.Value);

                }

            }

            LogWriter.Debug(unsupressedGenres.Count + "/" + Genres.Count + " unsupressed genres returned");

            return unsupressedGenres;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public Boolean GenreHasMore() {

            if (!string.IsNullOrEmpty(GenreMoreURL))
                return true;
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool CancelFetchingFromCurrentGenre() {

            // Null rather than "" here; both count as "no more" in GenreHasMore and
            // GetTrackDataChunk.
            GenreMoreURL = null;
            ChunkCursor++;
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public String GetLabel() {

            return Label;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetDescription() {

            return Description;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sNewName"></param>
        /// <param name="sNewLabel"></param>
        /// <param name="sNewDescription"></param>
        public void SetNameLabelAndDescription(string sNewName, string sNewLabel, string sNewDescription) {

            Name = sNewName;
            Label = sNewLabel;
            Description = sNewDescription;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="newDatasourceUrls"></param>
        public void SetDatasourceUrls(string[] newDatasourceUrls) {

            DatasourceEndpoints = newDatasourceUrls;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="datasourceUrl"></param>
        public void AddDatasourceUrl(string datasourceUrl) {

            List<string> newDatasourceEndpoints = new List<string>();
            // Throws if no endpoints have been set yet, because AddRange does not accept null.
            newDatasourceEndpoints.AddRange(DatasourceEndpoints);
            newDatasourceEndpoints.Add(datasourceUrl);
            SetDatasourceUrls(newDatasourceEndpoints.ToArray());
        }

        /// <summary>
        /// 
        /// </summary>
        public void ResetCursor() {

            ChunkCursor = 0;
            GenreMoreURL = "";

        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public String[] DatasourceURLs() {

            return DatasourceEndpoints;
        }

        protected bool IsEnoughTrackData(string title, string artist, PriceData priceData, string previewURL, string moreInfoURL) {

            // Mix text is removed before checking, so a title that is only a mix name counts as
            // missing.
            string titleToCheck = StringHelper.RemoveMixFromTrackName(title).Trim();

            // check for missing vital data
            bool notEnoughTrackData = false;

            string infoMissing = "";
            if (titleToCheck.Equals("")) {
                notEnoughTrackData = true;
                infoMissing += "Title";
            }

            if (string.IsNullOrEmpty(artist)) {
                notEnoughTrackData = true;
                infoMissing += "Artist";
            }

            if (string.IsNullOrEmpty(priceData.CurrencyCode)) {
                notEnoughTrackData = true;
                infoMissing += "CurrencyCode";
            }

            // Zero is accepted as a price; only negative values mark the price as missing.
            if (priceData.Price < 0) {
                notEnoughTrackData = true;
                infoMissing += "Price";
            }

            if (PreviewUrlRequired && string.IsNullOrEmpty(previewURL)) {
                notEnoughTrackData = true;
                infoMissing += "PreviewURL";
            }

            // The preview media check is skipped when a follow-up fetch will fill in data later.
            // Otherwise an empty preview URL also fails here, even if PreviewUrlRequired is false.
            if (!RelaxPreviewMediaRestrictions && !FollowRequired() && !StringHelper.MediaIsValidPreview(previewURL)) {
                notEnoughTrackData = true;
                infoMissing += "InvalidMediaInPreviewURL";
            }

            if (string.IsNullOrEmpty(moreInfoURL)) {
                notEnoughTrackData = true;
                infoMissing += "MoreInfoURL";
            }

            if (notEnoughTrackData) {

                LogWriter.Warn("Critical data missing [" + GetName() + "][" + infoMissing + "]");

                return false;

            }

            return true;

        }

        /// <summary>
        /// Next page validator and formatter / parser
        /// </summary>
        /// <param name="nextPageUrl"></param>
        protected string BuildNextPageURL(string sourceUrl, string nextPageUrl, bool olderTrackFound, int noOfRawTracksFound, int maxPagesToFetch) {

            // if we are to stop when an older track is found return nothing now.
            if (Configuration.StopWhenOlderTrackFound) {

                // Only checked when the store is configured for it. Otherwise older tracks on a
                // page never end pagination here.
                if (olderTrackFound) {

                    return null;

                }

            }

            // nothing found on this page
            if (noOfRawTracksFound <= 0) {

                return null;

            }

            // if we've found some after running the filter...
            if (noOfRawTracksFound > 0 && !string.IsNullOrEmpty(nextPageUrl)) {

                return BuildNextPageURL(sourceUrl, nextPageUrl, maxPagesToFetch);

            }

            return null;
        }

        /// <summary>
        /// Next page validator and formatter / parser
        /// </summary>
        /// <param name="nextPageUrl"></param>
        protected string BuildNextPageURL(string sourceUrl, string nextPageUrl, int maxPagesToFetch) {

            // strip and build from current URL using parameter technique
            if (nextPageUrl.StartsWith("currentpage:parameter=")) {

                // Everything after the last '=' is the parameter name. Example:
                // "currentpage:parameter=pg" gives "pg".
                string parameterName = nextPageUrl.Substring(nextPageUrl.LastIndexOf("=", StringComparison.Ordinal) + 1, nextPageUrl.Length - (nextPageUrl.LastIndexOf("=", StringComparison.Ordinal) + 1));

                return BuildNextPageURLUsingParameter(sourceUrl, parameterName, maxPagesToFetch);

            }

            // strip and build from current URL using pattern technique
            if (nextPageUrl.StartsWith("currentpage:pattern=")) {

                // Everything after the first '=' is the pattern, so the pattern itself may contain
                // '=' characters.
                string pattern = nextPageUrl.Substring(nextPageUrl.IndexOf("=", StringComparison.Ordinal) + 1, nextPageUrl.Length - (nextPageUrl.IndexOf("=", StringComparison.Ordinal) + 1));

                return BuildNextPageURLUsingPattern(sourceUrl, pattern, maxPagesToFetch);

            }

            // fetch next page from scraped URL
            else {

                // A scraped next-page link gets the store's fixed fetch query parameters added,
                // just as the first page did.
                string pageInfo = StringHelper.AddQueryParametersToUrl(nextPageUrl,
                                                                       Configuration.FetchUrlQueryParameters);

                LogWriter.Debug("Extracted NextPageURL [" + pageInfo + "]");
                return pageInfo;

            }

        }

        protected string BuildNextPageURLUsingParameter(string url, string parameterName, int maxPage) {

            string sNextPageURL = null;

            // take the pagination number from the URL using the defined parameter name
            URLStructure cS = Utils.GetStructureFromURL(url);

            int iCurrentPage = cS.GetCurrentPaginationPage(parameterName);

            // The check uses <=, so the page after maxPage is still built. With maxPage 5 and
            // current page 5, page 6 is returned.
            if (maxPage == 0 || iCurrentPage <= maxPage) {

                // Worked example: if the current value of "page" is 3 and maxPage is 10, the
                // parameter is rewritten to 4. With maxPage 0 there is no upper bound, and paging
                // stops only when the caller stops asking.
                cS.UpdateParameter(parameterName,
                                   (iCurrentPage + 1).ToString(CultureInfo.InvariantCulture));
                sNextPageURL = cS.GetUrl();

                LogWriter.Debug("Built NextPageURL [" + sNextPageURL + "]");

            }

            return sNextPageURL;
        }

        protected string BuildNextPageURLUsingPattern(string url, string pattern, int maxPage) {

            string sNextPageURL = null;

            // parse the regex
            string sPattern = pattern.Replace("__PAGENUMBER__", "(\\d+)");
            int iCurrentPage = -1;

            Regex rPagination = new Regex(sPattern, RegexOptions.IgnoreCase);
            Match mPagination = rPagination.Match(url);

            // get the current page number
            if (mPagination.Groups.Count > 0) {

                CaptureCollection cC = mPagination.Groups[mPagination.Groups.Count - 1].Captures;

                if (cC.Count > 0) {
                    string sCurrentPage = cC[0].ToString();
                    // This throws when the captured text is not an int. With no match the page
                    // stays at -1, passes the maxPage check and becomes 0, and Regex.Replace then
                    // has nothing to replace, so the URL comes back unchanged.
                    iCurrentPage = int.Parse(sCurrentPage);

                }

            }

            // build it into a new URL unless we're at the end of the cycle already
            if (maxPage == 0 || iCurrentPage <= maxPage) {

                iCurrentPage++;
                // The whole matched span is replaced with the pattern text holding the new number.
                // Example: pattern "page/__PAGENUMBER__" on ".../page/2" gives ".../page/3". Regex
                // special characters in the pattern are written into the URL literally.
                sNextPageURL = rPagination.Replace(url,
                                                   pattern.Replace("__PAGENUMBER__",
                                                                   iCurrentPage.ToString(
                                                                       CultureInfo.InvariantCulture)));

                LogWriter.Debug("Built NextPageURL [" + sNextPageURL + "]");
            }
            return sNextPageURL;

        }

        protected bool IsEnoughTrackData(string title, string artist, List<PriceData> priceData, string previewURL, string moreInfoURL) {

            // Only the first price is checked; an empty price list always counts as not enough
            // data.
            return priceData.Count > 0 && IsEnoughTrackData(title, artist, priceData[0], previewURL, moreInfoURL);

        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetCurrentChunkFetchURL() {
            // see if it's valid first..
            if (ChunkCursor < DatasourceEndpoints.Length)
                {
                return DatasourceEndpoints[ChunkCursor];
            }
            return null;
        }

        /// <summary>
        /// Take a track and process it's Artist and Title to produce a search URL for a datasource
        /// </summary>
        /// <param name="oTrackToFind"></param>
        /// <param name="page"></param>
        /// <param name="useVoteUrl"></param>
        /// <returns></returns>
        public string BuildTrackSearchURL(DLL_Track oTrackToFind, int page, bool useVoteUrl) {

            string sArtist = oTrackToFind.Artist;
            string sTitle = oTrackToFind.Title;

            // RecheckPricesFields is a substring test. Any field left out of it is dropped from
            // the search by setting it to null.
            if (Configuration != null && !string.IsNullOrEmpty(Configuration.RecheckPricesFields)) {

                if (!Configuration.RecheckPricesFields.Contains("artist")) {

                    sArtist = null;

                }

                if (!Configuration.RecheckPricesFields.Contains("title")) {

                    sTitle = null;

                }

            }

            // now use the defined search parameters
            SearchCriteria sC = new SearchCriteria(sArtist, sTitle);

            return BuildTrackSearchURL(sC, page, useVoteUrl);

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="dtFromDate"></param>
        /// <param name="dtToDate"></param>
        /// <returns></returns>
        public List<DLL_Track> GetTrackDataChunk(DateTime dtFromDate, DateTime dtToDate) {

            LogWriter.Debug("GetTrackDataChunk()");

            // This indexes the endpoints with no bounds check, so callers must confirm
            // ChunksToFetch first. An out-of-range cursor throws before the try block.
            string url = ParseTokensIntoURL(DatasourceEndpoints[ChunkCursor]);

            try {

                // fetch whatever URL comes next in line, starting with front page

                // use special most page URL
                if (!string.IsNullOrEmpty(GenreMoreURL)) {

                    // A pending next-page URL takes priority over the endpoint and is cleared at
                    // once, so each page URL is fetched only once.
                    url = GenreMoreURL;
                    GenreMoreURL = "";

                }

                // Date tokens are only replaced when DateFormat is set. Otherwise "__FromDate__"
                // and "__ToDate__" stay in the URL as literal text.
                if (!DateFormat.Equals("")) {

                    url = url.Replace("__FromDate__", dtFromDate.ToString(DateFormat));
                    url = url.Replace("__ToDate__", dtToDate.ToString(DateFormat));

                }

                // set the threshold for when tracks that are released before this date are no longer processed
                // (so as not to return data for charts that simply time out after 1 year etc.)
                TrackReleaseDateStartThreshold = dtFromDate;

                // this is used to add concrete cookies that this store always uses, so can be
                // embedded in the XML.
                if (Configuration != null && Configuration.FixedCookies != null && Configuration.FixedCookies.Count > 0) {

                    CookieContainer cC = ContentFetcher.GetCookieContainer();

                    foreach (KeyValuePair<string, string> cookie in Configuration.FixedCookies) {

                        string cookieName = cookie.Key;
                        // Cookie values are URL-encoded because System.Net.Cookie rejects raw
                        // commas and semicolons.
                        string cookieValue = HttpUtility.UrlEncode(cookie.Value);
                        // The cookie domain comes from the configured base domain. A relative or
                        // empty value makes Uri throw, which lands in the outer catch and skips
                        // PreSessionActions.
                        string cookieDomain = new Uri(Configuration.BaseDatasourceDomain).Host;

                        try {

                            cC.Add(new Cookie(cookieName, cookieValue, "/", cookieDomain));

                        }
                        catch (Exception e) {

                            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, string.Format("Failed adding fixed cookie Name[{0}] Value[{1}] Path[{2}] Domain[{3}]", cookieName, cookieValue, "/", cookieDomain)));

                        }



                    }

                }

                PreSessionActions();

            }
            catch (Exception e) {
                LogWriter.Error("[" + GetName() + "] URL[" + url + "] Failed in block1: " + ErrorHandler.ExtractExceptionInfo(e));
            }

            // for the first chunk only - if we need to send a currency
            // FIXED value.
            bool sessionCookiesOkay;

            // Currency is only set on the session while fetching the first chunk (cursor 0). Later
            // chunks reuse the same ContentFetcher cookies.
            if (CurrencyNeedsSettingOnSession && ChunkCursor < 1) {
                try {
                    SetCurrencyOnSession();
                    sessionCookiesOkay = true;
                }
                catch (Exception) {
                    sessionCookiesOkay = false;
                }

            }
            else {

                sessionCookiesOkay = true;

            }

            TrackFetchResult trackFetchResult = null;

            if (sessionCookiesOkay) {

                try {

                    // An exception from the fetch leaves trackFetchResult null. The code then
                    // falls through to the cursor logic and an empty list is returned.
                    trackFetchResult = GetTracksFromURL(url, false, false);
                    LogWriter.Info("Tracks Found [" + trackFetchResult.NoOfTracksFound() + "]");
                }
                catch (Exception e) {

                    LogWriter.Error("[" + GetName() + "] URL[" + url + "] Failed in block2: " + ErrorHandler.ExtractExceptionInfo(e));
                }

                try {

                    // Logged as an error because the store advertised another page but yielded
                    // nothing. The else branch below then moves on to the next chunk instead of
                    // following that link.
                    if (trackFetchResult != null && trackFetchResult.IsAnotherPageToFetch() && trackFetchResult.GetNoOfRawTracksFound() == 0) {
                        LogWriter.Error("[" + GetName() + "] Another page to fetch yet there were no tracks found on this page, next page is [" + trackFetchResult.GetNextPageUrl() + "]");
                    }

                    // if there is a next URL fetched then only update the cursor if/
                    //  when that completes
                    if (trackFetchResult != null && trackFetchResult.IsAnotherPageToFetch() && trackFetchResult.GetNoOfRawTracksFound() > 0) {

                        // The cursor is not advanced here; the next call reads GenreMoreURL first
                        // and stays on the same endpoint. The cursor only moves once a genre runs
                        // out of pages.
                        GenreMoreURL = EnsureURLIsComplete(trackFetchResult.GetNextPageUrl());

                    }
                    else {

                        // next URL wasn't present so mark it as null for a new genre
                        GenreMoreURL = "";
                        // Moving the cursor is what ends this endpoint's pages. ChunksToFetch
                        // compares it with GetTotalDataChunks.
                        ChunkCursor++;

                    }

                }
                catch (Exception e) {

                    LogWriter.Error("[" + GetName() + "] URL[" + url + "] Failed in block3: " + ErrorHandler.ExtractExceptionInfo(e));
                }

            }

            else {

                // session cookies not okay
                GenreMoreURL = "";

                // Failing to set the currency sets the cursor to the total, so ChunksToFetch
                // returns false and no more chunks of this run are fetched at the wrong currency.
                ChunkCursor = GetTotalDataChunks();

            }

            if (trackFetchResult == null) {

                return new List<DLL_Track>();

            }

            return trackFetchResult.GetTracksFound();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="trackPrice"></param>
        /// <param name="lossless"></param>
        /// <param name="targetCurrency"></param>
        /// <returns></returns>
        public Double BuildAccuratePrice(DLL_TrackPrice trackPrice, bool lossless, string targetCurrency) {

            LogWriter.Debug("BuildAccuratePrice() : Lossless[" + lossless + "]");

            // starting with free doesn't make sense, as a store should always carry ss a price it seems
            if (trackPrice == null) {
                // A missing price gets a very large sentinel, so it sorts below any real price
                // instead of looking free.
                return 999999;
            }

            // get the pre tax price
            double basePrice = trackPrice.Price;

            LogWriter.Debug("BasePrice[" + basePrice + "]");

            // some of these stores don't return the format

            if (lossless && string.IsNullOrEmpty(trackPrice.Format)) {

                if (!LosslessChargeType.Equals(LosslessChargeType.Unavailable)) {

                    // add lossless weighting
                    basePrice = AddLosslessWeighting(basePrice, trackPrice.Currency);

                }

                else {

                    // A store with no lossless option is given the same sentinel, so it never wins
                    // a lossless comparison.
                    return 999999;

                }

            }

            // add tax
            double totalPrice = AddTax(basePrice, trackPrice.Currency);

            // convert currency if we are mismatched against the one we want to end up with
            if (!trackPrice.Currency.Equals(targetCurrency)) {

                totalPrice = CurrencyManager.ConvertPriceToCurrency(
                    totalPrice,
                    trackPrice.Currency,
                    targetCurrency);

            }

            return totalPrice;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="trackPrice"></param>
        /// <param name="lossless"></param>
        /// <param name="targetCurrency"></param>
        /// <returns></returns>
        public string BuildAccuratePriceString(DLL_TrackPrice trackPrice, bool lossless, string targetCurrency) {

            double totalPrice = BuildAccuratePrice(trackPrice, lossless, targetCurrency);

            // Zero or negative totals are shown as " Free" with a leading space. Otherwise the
            // result is the symbol plus two decimals, e.g. "Shop,£1.19". F2 uses the current
            // culture's decimal separator.
            return trackPrice.Source + "," + (totalPrice > 0 ? CurrencyManager.GetCurrencySymbol(targetCurrency) + totalPrice.ToString("F2") : " Free");

        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetCurrencyCode() {

            switch (CurrencyDefinitionType) {

                case CurrencyDefinitionTypes.Fixed:

                    return FixedCurrencyCode;

                case CurrencyDefinitionTypes.UserDefined:

                    return UserDefinedCurrencyCode;

                case CurrencyDefinitionTypes.Dynamic:

                    return CurrencyCodeFromGeoLocation(GeoLocationCountryCode);

                default:

                    return null;

            }

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="geoLocationCountryCode"></param>
        public void SetGeoLocation(String geoLocationCountryCode) {

            GeoLocationCountryCode = geoLocationCountryCode;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="price"></param>
        /// <param name="currencyCode"></param>
        /// <returns></returns>
        public Double AddTax(double price, String currencyCode) {

            // add on VAT iif required
            double taxRateForThisCurrency = GetTaxRate(currencyCode);

            // A zero or negative rate returns the price untouched, so a negative configured rate
            // never lowers a price.
            if (taxRateForThisCurrency > 0) {

                // The rate is a percentage. Example: 0.99 at the default rate of 20 adds 0.198 and
                // gives 1.188.
                double taxToAdd = price * (taxRateForThisCurrency / 100);
                LogWriter.Debug("TaxToAdd[" + taxToAdd + "]");

                // create final price
                double retVal = price + taxToAdd;

                LogWriter.Debug("AccuratePrice[" + retVal + "]");

                return retVal;

            }

            return price;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="price"></param>
        /// <param name="currencyCode"></param>
        /// <returns></returns>
        public double AddLosslessWeighting(double price, string currencyCode) {

            // NO_CHARGE leaves the price as it is; the lossless copy then costs the same as the
            // lossy one.
            if (!LosslessChargeType.Equals(LosslessChargeType.None)) {

                // add lossless weighting
                double losslessWeighting = GetLosslessWeighting(currencyCode, price);

                // ADD example: base 0.99 with weighting 1 gives 1.99. SUBSTITUTE_PRICE drops the
                // base and uses the weighting alone, here 1.
                if (LosslessChargeType.Equals(LosslessChargeType.Surcharge)) {

                    // add the rate to the basePrice and bob's your uncle
                    price = price + losslessWeighting;

                }

                if (LosslessChargeType.Equals(LosslessChargeType.Absolute)) {

                    // set the price to the weighting and bob's your uncle
                    price = losslessWeighting;

                }

                // NOT_AVAILABLE yields the same sentinel as BuildAccuratePrice, so such formats
                // never win a price comparison.
                if (LosslessChargeType.Equals(LosslessChargeType.Unavailable)) {

                    // make the price crazy to make it look like it's not present as the track won't be
                    // priced from this store
                    price = 999999;

                }

                LogWriter.Debug("WithLosslessWeighting[" + price + "]");

            }

            return price;
        }


        internal virtual string GetGenreNameFromValueContainedInString(string stringToInspect) {

            foreach (KeyValuePair<string, string> genre in GetAllGenres()) {

                if (stringToInspect.ToLower().IndexOf(genre.Value.ToLower(), StringComparison.Ordinal) > -1) {

                    return genre.Key;

                }

            }

            return null;

        }

        public virtual string ParseTokensIntoURL(string url) {

            // download standard MP3s by default, if there's no tokens to parse then this is just ignored.
            string formatName = "mp3_192";

            if (PreferredFormatIsLossless) {

                formatName = "wav";

            }

            return url.Replace("__FORMAT__", formatName);

        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="sourceUrl"></param>
        /// <param name="ignoreGenre"></param>
        /// <param name="isSearch"></param>
        /// <returns></returns>
        public virtual TrackFetchResult GetTracksFromURL(String sourceUrl, bool ignoreGenre, bool isSearch) {

            LogWriter.Info("Getting [" + Name + "] track data from [" + sourceUrl + "]");

            string responseData;

            try {
                if(Configuration != null && Configuration.FetchIsPost) {
                    // POST stores send the URL's parameters as the body, chosen per store by
                    // configuration.
                    responseData = ContentFetcher.PostContentAsParameters(sourceUrl);
                }
                else {
                    responseData = ContentFetcher.GetContent(sourceUrl);
                }

            }
            catch (ContentFetchException e) {

                LogWriter.Error("[" + Name + "] URL[" + sourceUrl + "] " + ErrorHandler.ExtractExceptionInfo(e));

                // Fetch failures are rethrown so search and recheck callers can react. Any other
                // error is swallowed and parsed as an empty "<error />" document, leaving the
                // parser to return no tracks.
                throw;

            }
            catch (Exception e) {

                LogWriter.Error("[" + Name + "] URL[" + sourceUrl + "] " + ErrorHandler.ExtractExceptionInfo(e));

                ErrorsEncountered = true;
                responseData = "<error />";

            }
            // A connection error can be flagged on the fetcher without an exception, so the flag
            // is checked separately.
            if (ContentFetcher.ConnectErrorRaised) {
                ErrorsEncountered = true;
            }

            LogWriter.Debug("About to extract track data from response");

            TrackFetchResult result = ExtractTrackDataFromResponse(sourceUrl, responseData, ignoreGenre, isSearch);

            LogWriter.Debug("Extracted TrackCount[" + result.NoOfTracksFound() + "] RawTrackCount[" + result.GetNoOfRawTracksFound() + "]");

            return result;

        }

        public abstract TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, String oResponseData, bool ignoreGenre, bool isSearch);

        public virtual string BuildFindItOnURL(DLL_Track trackToFind) {

            return BuildTrackSearchURL(trackToFind, 1, false);

        }

        public virtual string BuildSeeItOnURL(string url) {

            return AddAffiliateTag(url);

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="searchCriteria"></param>
        /// <param name="page"></param>
        /// <param name="useVoteUrl"></param>
        /// <returns></returns>
        public virtual string BuildTrackSearchURL(SearchCriteria searchCriteria, int page, bool useVoteUrl) {

            string sTitle = "";

            if (!string.IsNullOrEmpty(searchCriteria.Title)) {
                // clone it in case we need it later
                sTitle = searchCriteria.Title;

                // get the mix stripped out
                sTitle = StringHelper.RemoveOriginalMixSuffixFromTrackTitle(sTitle);

            }

            if (!string.IsNullOrEmpty(BaseSearchURL)) {

                string workingURL = BaseSearchURL;

                // try to use the 'ranking' URL as it's better at finding tracks closest to the searched for terms
                if (Configuration != null) {
                    // The vote URL is only used when the caller asks for it and the store
                    // configures one. Otherwise BaseSearchURL is used.
                    if (!string.IsNullOrEmpty(Configuration.BaseVoteURL)) {
                        if (useVoteUrl) {
                            workingURL = Configuration.BaseVoteURL;
                        }
                    }
                }

                // replace URL tokens with URL encoded values of search criteria
                workingURL = workingURL.Replace("__TITLE__", StringHelper.URLEncode(sTitle)).Trim();

                if (!string.IsNullOrEmpty(searchCriteria.Artist)) {
                    workingURL = workingURL.Replace("__ARTIST__", StringHelper.URLEncode(searchCriteria.Artist)).Trim();
                }

                if (!string.IsNullOrEmpty(searchCriteria.Label)) {
                    workingURL = workingURL.Replace("__LABEL__", StringHelper.URLEncode(searchCriteria.Label)).Trim();
                }

                ////// build up a loose search term, concatenating words that are present in this order:
                // -- title, artist, label if they are present

                string sLooseSearchTerm = "";

                if (!string.IsNullOrEmpty(sTitle)) {
                    sLooseSearchTerm += sTitle;
                }

                if (!string.IsNullOrEmpty(searchCriteria.Artist)) {

                    if (sLooseSearchTerm.Length > 0) {
                        sLooseSearchTerm += " ";
                    }
                    sLooseSearchTerm += searchCriteria.Artist;
                }

                if (!string.IsNullOrEmpty(searchCriteria.Label)) {

                    if (sLooseSearchTerm.Length > 0) {
                        sLooseSearchTerm += " ";
                    }

                    sLooseSearchTerm += searchCriteria.Label;
                }

                // now url encode and replace the token with it
                workingURL = workingURL.Replace("__LOOSETERM__", StringHelper.URLEncode(sLooseSearchTerm)).Trim();

                return AddAffiliateTag(workingURL);

            }
            // A store with no search URL returns "", not null.
            return "";
        }

        /// <summary>
        /// Download the cover art of a track to the target path
        /// </summary>
        /// <param name="track"></param>
        /// <param name="targetPath"></param>
        /// <returns></returns>
        public virtual string DownloadTrackCoverArt(DLL_Track track, string targetPath) {

            return Core.ContentFetcher.DownloadCoverArtFromURL(track.CoverURL, targetPath);

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="currencyCode"></param>
        /// <returns></returns>
        public virtual double GetTaxRate(String currencyCode) {

            // if this store only charges VAT for a specific currency(s) then suppress
            // tax if it doesn't match
            if (Configuration != null && Configuration.CurrencyCodesForTaxRate != null && Configuration.CurrencyCodesForTaxRate.Count > 0) {

                // if tax isn't charged in this currency then add none
                if (!Configuration.CurrencyCodesForTaxRate.Contains(currencyCode)) {

                    return 0;

                }

                return TaxRate;

            }

            return TaxRate;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="currencyCode"></param>
        /// <param name="basePrice"></param>
        /// <returns></returns>
        public virtual double GetLosslessWeighting(String currencyCode, double basePrice) {

            return LosslessWeighting;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="oTrackToResolve"></param>
        /// <returns></returns>
        public virtual bool ResolveExtendedTrackData(DLL_Track oTrackToResolve) {
            return true;
        }


        /// <summary>
        /// 
        /// </summary>
        public virtual void SetCurrencyOnSession() {
        }

        /// <summary>
        /// 
        /// </summary>
        public virtual void PreSessionActions() {
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="geoLocationCountryCode"></param>
        /// <returns></returns>
        public virtual string CurrencyCodeFromGeoLocation(string geoLocationCountryCode) {

            return CurrencyManager.ResolveGeoLocationToCurrency(geoLocationCountryCode);

        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public virtual int GetTotalDataChunks() {

            // A store that cannot fetch latest releases reports zero chunks, so ChunksToFetch is
            // false from the start.
            return !CanGetLatest ? 0 : DatasourceEndpoints.Length;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public virtual bool ChunksToFetch() {

            LogWriter.Debug("ChunkCursor[" + ChunkCursor + "] TotalChunks[" + GetTotalDataChunks() + "]");

            // Fetching also stops once every genre is suppressed, even if endpoints remain.
            if (ChunkCursor < GetTotalDataChunks() && GetUnsupressedGenres().Count > 0)
                return true;
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="trackToFind"></param>
        /// <param name="useVoteUrl"></param>
        /// <returns></returns>
        public virtual DLL_Track SearchRecheckPricesTrackData(DLL_Track trackToFind, bool useVoteUrl) {

            bool gotMorePages = true;
            int pagesGot = 0;

            // build search URL
            string searchURL = BuildTrackSearchURL(trackToFind, 1, useVoteUrl);

            PreSessionActions();

            // set the currency on a per session basis if we need to.
            if (CurrencyNeedsSettingOnSession) {

                SetCurrencyOnSession();
            }


            LogWriter.Debug("Searching trackdata from [" + searchURL + "]..");

            // Search paging is capped by MaxSearchPagesToFetch (15 by default) and stops when a
            // background stop is requested.
            while (gotMorePages && !BackgroundJobManager.StopIsPending() && pagesGot < MaxSearchPagesToFetch) {

                TrackFetchResult result;

                try {

                    result = GetTracksFromURL(searchURL, IgnoreGenreWhenSearching, true);

                }
                catch (ContentFetchException e) {

                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, GetName() + " Failed extracting tracks from URL during Search"));
                    // Recheck rethrows fetch failures, while SearchTrackData only logs them and
                    // moves on to the next page.
                    throw;

                }


                if (result != null) {

                    // With a null result gotMorePages keeps its previous value and the same URL is
                    // fetched again, until the page cap is reached.
                    gotMorePages = result.IsAnotherPageToFetch();

                    // globally set next URL
                    searchURL = result.GetNextPageUrl();

                }

                pagesGot++;

                if (result != null) {

                    LogWriter.Debug("Page " + pagesGot + " - " + result.GetTracksFound().Count + " tracks found on page");

                    // iterate the tracks found
                    foreach (DLL_Track numberedTrackFound in result.GetTracksFound()) {

                        // return the first track that matches the one we're looking for
                        if (TrackComparisonManager.CompareStandardTrackWithPlaylistTrack(numberedTrackFound, trackToFind)) {

                            // Assumes a matched track has at least one price; Prices[0] throws
                            // otherwise.
                            LogWriter.Info("Track matched Title[" + numberedTrackFound.Title + "] Artist[" + numberedTrackFound.Artist + "] PriceData[" + numberedTrackFound.Prices[0].Currency + "][" + numberedTrackFound.Prices[0].Price + "]");

                            return numberedTrackFound;

                        }

                    }

                }

                LogWriter.Info("No tracks matched this page");

            }

            LogWriter.Info("No tracks matched at all");
            return null;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="searchCriteria"></param>
        /// <returns></returns>
        public virtual List<DLL_Track> SearchTrackData(SearchCriteria searchCriteria) {

            // kick off from the start.
            List<DLL_Track> matchingTracks = new List<DLL_Track>();

            bool gotMorePages = true;

            int pagesGot = 0;

            string searchURL = BuildTrackSearchURL(searchCriteria, 1, false);

            PreSessionActions();

            // set the currency on a per session basis if we need to.
            if (CurrencyNeedsSettingOnSession) {

                SetCurrencyOnSession();
            }


            LogWriter.Debug("Searching trackdata from [" + searchURL + "]..");

            while (gotMorePages && !BackgroundJobManager.StopIsPending() && pagesGot < MaxSearchPagesToFetch) {

                TrackFetchResult result = null;

                try {

                    result = GetTracksFromURL(searchURL, IgnoreGenreWhenSearching, true);

                }
                catch (ContentFetchException e) {

                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, GetName() + " Failed extracting tracks from URL during Search"));

                }


                if (result != null) {
                    // grab pagination info
                    gotMorePages = result.IsAnotherPageToFetch();

                    // globally set next URL
                    searchURL = result.GetNextPageUrl();

                }

                pagesGot++;

                if (result != null) {
                    LogWriter.Debug("Page " + pagesGot + " - " + result.GetTracksFound().Count + " tracks found on page");

                    // iterate the tracks found and add them to the list to return
                    foreach (DLL_Track foundTrack in result.GetTracksFound()) {

                        if (searchCriteria.LooseMatches(foundTrack)) {

                            matchingTracks.Add(foundTrack);

                        }


                    }

                }

            }

            LogWriter.Info("[" + matchingTracks.Count + "] tracks matched");

            return matchingTracks;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="rawPrice"></param>
        /// <returns></returns>
        public virtual PriceData ConvertRawPriceToCurrency(String rawPrice) {

            LogWriter.Debug("Converting PriceString[" + rawPrice + "]..");

            // A currency code is derived from the symbol; if there is none, the store's configured
            // currency is used. Example: "£0.99" maps its symbol through CurrencyManager.
            PriceData priceData = StringHelper.ParsePriceDataFromString(rawPrice);

            if (!string.IsNullOrEmpty(priceData.CurrencyIndicator)) {
                // this is the currency code
                priceData.CurrencyCode = CurrencyManager.GetCurrencyCodeFromSymbol(priceData.CurrencyIndicator);
            }

            // if there's still no currency code we need to fall back to something sensible
            if (string.IsNullOrEmpty(priceData.CurrencyCode)) {

                priceData.CurrencyCode = GetCurrencyCode();
            }

            LogWriter.Debug("Extracted Price[" + priceData.Price + "] CurrencyIndicator[" + priceData.CurrencyIndicator + "] CurrencyCode[" + priceData.CurrencyCode + "]");

            return priceData;

        }

        /// <summary>
        /// For stores where we need to build out formats, e.g. stores that don't say whether a price is
        /// for MP3 or WAV.
        /// </summary>
        /// <param name="rawPriceData"></param>
        /// <param name="catNumber"></param>
        /// <returns></returns>
        public virtual List<PriceData> CreateFormats(PriceData rawPriceData, string catNumber) {

            List<PriceData> returnFormats = new List<PriceData>();

            // if there are some formats prescribed to build out..
            if (Configuration.AvailableFormats != null && Configuration.AvailableFormats.Count > 0) {

                // iterate the prescribed formats
                foreach (ValidMusicFormat format in Configuration.AvailableFormats) {

                    // work out if this needs to be built or whether it's the one we have price data for.
                    if (format.Equals(ValidMusicFormat.MP3_128)
                        || format.Equals(ValidMusicFormat.MP3_192)
                        || format.Equals(ValidMusicFormat.MP3_320)) {

                        PriceData lossyPriceOption = new PriceData(rawPriceData.Price, rawPriceData.CurrencyIndicator, rawPriceData.CurrencyCode, Configuration.LossyFormatKey, catNumber);

                        returnFormats.Add(lossyPriceOption);

                    }

                    // add lossless
                    if (format.Equals(ValidMusicFormat.LOSSLESS)) {

                        // Lossless prices are built through AddLosslessWeighting. Example: with
                        // ADD, a raw 0.99 and weighting 1 becomes 1.99. Tax is not added here.
                        PriceData losslessPriceOption = new PriceData(AddLosslessWeighting(rawPriceData.Price, rawPriceData.CurrencyCode), rawPriceData.CurrencyIndicator, rawPriceData.CurrencyCode, Configuration.LosslessFormatKey, catNumber);

                        returnFormats.Add(losslessPriceOption);

                    }

                    // Add stem (Lossy)
                    if (format.Equals(ValidMusicFormat.StemLossy))
                    {

                        PriceData lossyStemPriceOption = new PriceData(rawPriceData.Price, rawPriceData.CurrencyIndicator, rawPriceData.CurrencyCode, Configuration.LossyStemFormatKey, catNumber);

                        returnFormats.Add(lossyStemPriceOption);

                    }

                    // add lossless stem
                    if (format.Equals(ValidMusicFormat.StemLossless))
                    {

                        // Lossless stems use the same weighting as lossless tracks.
                        PriceData losslessStemPriceOption = new PriceData(AddLosslessWeighting(rawPriceData.Price, rawPriceData.CurrencyCode), rawPriceData.CurrencyIndicator, rawPriceData.CurrencyCode, Configuration.LosslessStemFormatKey, catNumber);

                        returnFormats.Add(losslessStemPriceOption);

                    }
                }

            }

            else {

                // format is determined by DSS XML, not relying on total price to do it.
                PriceData lossyPriceOption = new PriceData(rawPriceData.Price, rawPriceData.CurrencyIndicator, rawPriceData.CurrencyCode, Configuration.LossyFormatKey, catNumber);

                returnFormats.Add(lossyPriceOption);

                // add a wave format too
                PriceData losslessPriceOption = new PriceData(AddLosslessWeighting(rawPriceData.Price, rawPriceData.CurrencyCode), rawPriceData.CurrencyIndicator, rawPriceData.CurrencyCode, Configuration.LosslessFormatKey, catNumber);

                returnFormats.Add(losslessPriceOption);

            }

            return returnFormats;
        }
        protected static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }

}
