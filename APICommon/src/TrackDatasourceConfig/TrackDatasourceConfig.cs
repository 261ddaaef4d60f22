/*
 * Defines the serializable settings tree for one track datasource. TrackDatasourceConfig is the
 * root: it holds feature flags and page limits with their defaults, request URLs and headers,
 * pricing, format and currency settings, cart and affiliate values, and up to three scrape
 * sections. Each scrape section maps a track or album field to a TrackDataItemConfig that says
 * where the value is found and how it is transformed. Items nest through PostScrapeAction,
 * DelayedScrape and the ScrapeConfig of their PostProcess steps. Only GetsValueFromUrlRequest and
 * GetCodeVersionRequired hold logic; the rest is plain data.
 */
namespace APICommon.TrackDatasourceConfig
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using APICommon.Common;

    /// <summary>
    /// One step in an item's PostProcessing list: Type names the step, Match and Value carry its
    /// string data, and ScrapeConfig can nest a further item config.
    /// </summary>
    [Serializable]
    public class PostProcess
    {
        /// <summary>
        /// GetsValueFromUrlRequest compares this with the exact, case-sensitive text get-from-url
        /// and calls Equals on it, so every step in a list it scans needs a non-null Type.
        /// </summary>
        public string Type { get; set; }

        public string Match { get; set; }

        public string Value { get; set; }

        public TrackDataItemConfig ScrapeConfig { get; set; }

        /// <summary>
        /// Declaring the other constructors removes the implicit parameterless one, and
        /// XmlSerializer needs a public parameterless constructor to create instances.
        /// </summary>
        public PostProcess()
        {
        }

        public PostProcess(string type, string match, string value)
        {
            this.Type = type;
            this.Match = match;
            this.Value = value;
        }

        public PostProcess(string type, string match, string value, TrackDataItemConfig scrapeConfig)
        {
            this.Type = type;
            this.Match = match;
            this.Value = value;
            this.ScrapeConfig = scrapeConfig;
        }
    }

    /// <summary>
    /// Every item here has a Search-prefixed twin of the same type, four pairs in all; the twins
    /// are separate properties, so configuring one never fills the other.
    /// </summary>
    [Serializable]
    public class TrackDataAlbumScrapeConfig
    {
        public TrackDataItemConfig RootAlbumsJsonBlob { get; set; }

        public TrackDataItemConfig RootAlbumsArrayPath { get; set; }

        public TrackDataItemConfig RootAlbumsNextPageUrl { get; set; }

        //; create dupes of attributes for use by search method (since attributes merged inside code)
        public TrackDataItemConfig SearchRootAlbumsJsonBlob { get; set; }

        public TrackDataItemConfig SearchRootAlbumsArrayPath { get; set; }

        public TrackDataItemConfig SearchRootAlbumsNextPageUrl { get; set; }
        
        public TrackDataItemConfig AlbumBasedTrackInfoUrl { get; set; }

        public TrackDataItemConfig SearchAlbumBasedTrackInfoUrl { get; set; }
    }

    /// <summary>
    /// Each track attribute gets its own item config; RootTracksElementXPath is the only raw
    /// string, and StopMarkers holds any number of items.
    /// </summary>
    [Serializable]
    public class TrackDataHtmlScrapeConfig
    {
        public string RootTracksElementXPath { get; set; }

        public TrackDataItemConfig EmbeddedSourceData { get; set; }   // needed for bleep

        public TrackDataItemConfig RootTracksPath { get; set; }

        public TrackDataItemConfig VariousArtistsIdentifier { get; set; }

        public TrackDataItemConfig NextPageUrl { get; set; }

        public TrackDataItemConfig Title { get; set; }

        public TrackDataItemConfig MixName { get; set; }

        public TrackDataItemConfig MoreInfoUrl { get; set; }

        public TrackDataItemConfig Artist { get; set; }

        public TrackDataItemConfig Remixer { get; set; }

        public TrackDataItemConfig PublishingLabel { get; set; }

        public TrackDataItemConfig Genres { get; set; }

        public TrackDataItemConfig ReleaseDate { get; set; }

        public TrackDataItemConfig CatalogueNumber { get; set; }

        public TrackDataItemConfig PreviewUrl { get; set; }

        public TrackDataItemConfig Price { get; set; }

        public TrackDataItemConfig CoverUrl { get; set; }

        public TrackDataItemConfig Bpm { get; set; }

        public TrackDataItemConfig FromReleaseTitle { get; set; }

        public List<TrackDataItemConfig> StopMarkers { get; set; }
    }

    /// <summary>
    /// Describes where one value is found and how it becomes its final form. PostScrapeAction,
    /// DelayedScrape and each PostProcess.ScrapeConfig hold further item configs, so one field's
    /// configuration can be a tree of items.
    /// </summary>
    [Serializable]
    public class TrackDataItemConfig
    {
        // validity to be enforced in-code
        public string DataType { get; set; }

        public string Type { get; set; }

        // of defined type
        public string Mask { get; set; }

        public string ElementPath { get; set; }

        public string AttributeName { get; set; }

        // attribute value prefixes
        public string Prefix { get; set; }

        public string Suffix { get; set; }

        public string FallbackValue { get; set; }

        // post processing is based somewhat on IOC, to facilitate extensibility in this approach to scraping the data
        public List<PostProcess> PostProcessing { get; set; }

        // urls for stores are frequently relative. 
        // this field must also be processed if true, regardless of preprocessing in any method above.
        public bool CompleteAsUrl { get; set; }

        // this field must also be processed if true, regardless of preprocessing in any method above.
        public bool CompleteAsPerRequestUrl { get; set; }

        // this field must also be processed if true, regardless of preprocessing in any method above.
        public bool CompleteAsCurrentPageUrl { get; set; }

        /// <summary>
        /// This is separate from the datasource-level UseAffiliateTag and AffiliateTag on
        /// TrackDatasourceConfig; setting one does not set the other.
        /// </summary>
        public bool AddAffiliateTag { get; set; }

        // urls can also contain encoded html entities.
        public bool DecodeHtmlEntities { get; set; }

        // for names
        public bool SwitchCommaSeparatedNameParts { get; set; }

        // to pull multiple interesting values from the same element
        public bool MultiValue { get; set; }

        // optional delmiter for multiple values to be added to a single string (vs list)
        public string MultiValueSeparator { get; set; }

        // some fields need to scrape a second field to get their value (e.g. complete url after scrape, url itself needs scraping)
        public TrackDataItemConfig PostScrapeAction { get; set; }

        // don't scrape a value "for real", use the parent's value from the ALBUM based datasource case.
        public bool UseParentAlbumItemSource { get; set; }

        // same as condition above but use the datasource's Full URl (since it has been derived from the source, not identically scraped)
        public bool UseRewrittenParentAlbumItemSource { get; set; }

        // Used to Mask and Stamp a datetime value in a paritcular date format
        public string DateFormat { get; set; }

        /// <summary>
        /// Like PostScrapeAction, this has the same type as its parent, and nothing here limits how
        /// deep the nesting goes.
        /// </summary>
        public TrackDataItemConfig DelayedScrape { get; set; }

        public string StopMatch { get; set; }

        public bool UseFullDocumentSource { get; set; }

        /// <summary>
        /// Scans only this item's own PostProcessing list and returns true at the first step whose
        /// Type equals get-from-url exactly; a null list, an empty list or no match gives false.
        /// Nested items in PostScrapeAction, DelayedScrape or a step's ScrapeConfig are not
        /// searched. Example: Types x then get-from-url return true on the second step, while x and
        /// Get-From-Url return false.
        /// </summary>
        public bool GetsValueFromUrlRequest()
        {
            if (this.PostProcessing != null)
            {
                foreach (var postProcess in this.PostProcessing)
                {
                    if (postProcess.Type.Equals("get-from-url"))
                        return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Field initializers set the defaults that a new or deserialized object keeps when a value is
    /// never assigned or its XML element is absent. _canSearch, _canRecheckPrices, _canGetLatest,
    /// _canUseShoppingCart, _findFriendly and _useDifferentURLsPerGenre start true, search pages
    /// start at 15 and chart pages at 1; the other backing fields start false or null. Each backing
    /// field sits behind a plain get/set property with no validation.
    /// </summary>
    [Serializable]
    public class TrackDatasourceConfig
    {
        // defaults
        private bool _canSearch = true;

        private bool _canRecheckPrices = true;

        private bool _canGetLatest = true;

        private bool _canGetCharts;

        private bool _canUseShoppingCart = true;

        private bool _findFriendly = true;

        /// <summary>
        /// Defaults to 15 pages, and the setter stores any value, zero or negative included.
        /// </summary>
        private int _maxSearchPagesToFetch = 15;

        private bool _useDifferentURLsPerGenre = true;

        private bool _chartsArePaginated;

        /// <summary>
        /// Starts at 1 and, like the search limit, is stored without range checks.
        /// </summary>
        private int _maxPagesToFetchOnCharts = 1;

        private bool _stopWhenOlderTrackFound;

        private bool _supressStampingViewCartURL;

        private bool _addToCartSuppressAffiliateTag;

        private string _cartLoggedInString;

        private string _addToCartReferer;

        private string _addToCartClientAccepts;

        public string Name { get; set; }

        public string Label { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// A plain number with no comparison logic here, unlike CodeVersionRequired, which
        /// GetCodeVersionRequired parses.
        /// </summary>
        public long ConfigurationVersion { get; set; }

        public string CodeVersionRequired { get; set; }

        public SerializableDictionary<string, string> AvailableGenres { get; set; }

        public bool CanSearch
        {
            get { return this._canSearch; }
            set { this._canSearch = value; }
        }

        public bool CanRecheckPrices
        {
            get { return this._canRecheckPrices; }
            set { this._canRecheckPrices = value; }
        }

        public bool CanGetLatest
        {
            get { return this._canGetLatest; }
            set { this._canGetLatest = value; }
        }

        public bool CanGetCharts
        {
            get { return this._canGetCharts; }
            set { this._canGetCharts = value; }
        }

        public bool ChartsArePaginated
        {
            get { return this._chartsArePaginated; }
            set { this._chartsArePaginated = value; }
        }

        public bool CanUseShoppingCart
        {
            get { return this._canUseShoppingCart; }
            set { this._canUseShoppingCart = value; }
        }

        public bool FindFriendly
        {
            get { return this._findFriendly; }
            set { this._findFriendly = value; }
        }

        public int MaxSearchPagesToFetch
        {
            get { return this._maxSearchPagesToFetch; }
            set { this._maxSearchPagesToFetch = value; }
        }

        public bool StopWhenOlderTrackFound
        {
            get { return this._stopWhenOlderTrackFound; }
            set { this._stopWhenOlderTrackFound = value; }
        }

        public bool StopWhenReleaseDateInFuture { get; set; }

        /// <summary>
        /// It has no initializer, so this and the other list properties stay null until assigned.
        /// </summary>
        public List<string> BaseDatasourceURLs { get; set; }

        public List<string> BaseChartURLs { get; set; }

        public bool FetchIsPost { get; set; }

        public bool IsAlbumBased { get; set; }

        public string FetchUrlQueryParameters { get; set; }

        public string BaseSearchURL { get; set; }

        public string BaseVoteURL { get; set; }

        public string RecheckPricesFields { get; set; }

        public bool IgnoreGenreWhenSearching { get; set; }

        public bool FollowRequiredForExtraData { get; set; }

        public bool ContinueWhenNoRawTracksFound { get; set; }

        public bool GetGenreFromCurrent { get; set; }

        public bool ValidateGenres { get; set; }

        public long MaxPreviewBytes { get; set; }    // hack around inability to supply sample intervals

        public string PreviewDomain { get; set; }    // for getting primer pages

        public string FallbackGenre { get; set; }

        public List<KeyValuePair<string, string>> FixedCookies { get; set; }

        public string UserAgent { get; set; }

        public bool UseDifferentURLsPerGenre
        {
            get { return this._useDifferentURLsPerGenre; }
            set { this._useDifferentURLsPerGenre = value; }
        }

        public string BaseDatasourceDomain { get; set; }

        public bool RelaxPreviewMediaRestrictions { get; set; }

        public bool TimeSensitivePreviews { get; set; }

        public string DateFormat { get; set; }

        public double TaxRate { get; set; }

        public List<string> CurrencyCodesForTaxRate { get; set; }

        public double LosslessWeighting { get; set; }

        public LosslessChargeType LosslessChargeType { get; set; }

        public string LossyFormatKey { get; set; }

        public string LosslessFormatKey { get; set; }

        public string LossyStemFormatKey { get; set; }

        public string LosslessStemFormatKey { get; set; }

        public List<ValidMusicFormat> AvailableFormats { get; set; }

        public bool CurrencyNeedsSettingOnSession { get; set; }

        public CurrencyDefinitionTypes CurrencyDefinitionType { get; set; }

        public string FixedCurrencyCode { get; set; }

        /// <summary>
        /// These share names with members of StoreConfiguration, but the two classes are
        /// unconnected; setting these values does not reach any StoreConfiguration, whose
        /// subclasses ignore assignments anyway.
        /// </summary>
        public bool CartRequiresLogin { get; set; }

        public bool CartIsMultiItemCapable { get; set; }

        public string CartLoginURL { get; set; }

        public string ViewCartURL { get; set; }

        public string AddToCartURL { get; set; }

        public bool AddToCartIsPost { get; set; }

        public string ChartTitle { get; set; }

        public string CartPostContentType { get; set; }

        public List<string> AddToCartCustomHeaders { get; set; }

        public int MaxPagesToFetchOnCharts
        {
            get { return this._maxPagesToFetchOnCharts; }
            set { this._maxPagesToFetchOnCharts = value; }
        }

        public bool SupressStampingViewCartURL
        {
            get { return this._supressStampingViewCartURL; }
            set { this._supressStampingViewCartURL = value; }
        }

        public bool AddToCartSuppressAffiliateTag
        {
            get { return this._addToCartSuppressAffiliateTag; }
            set { this._addToCartSuppressAffiliateTag = value; }
        }

        public string CartLoggedInString
        {
            get { return this._cartLoggedInString; }
            set { this._cartLoggedInString = value; }
        }

        public string AddToCartReferer
        {
            get { return this._addToCartReferer; }
            set { this._addToCartReferer = value; }
        }

        public string AddToCartClientAccepts
        {
            get { return this._addToCartClientAccepts; }
            set { this._addToCartClientAccepts = value; }
        }

        /// <summary>
        /// An auto-property with no initializer, so it starts false like the other plain bools
        /// here.
        /// </summary>
        public bool AddToCartInBrowser
        {
            get;
            set;
        }

        public string AffiliateId { get; set; }

        public string AffiliateTag { get; set; }

        public bool UseAffiliateTag { get; set; }

        public TrackDataItemConfig DrillDownMatchSource { get; set; }

        public string DrillDownMatchValue { get; set; }

        public TrackDataHtmlScrapeConfig HtmlScrapeConfig { get; set; }

        /// <summary>
        /// Uses the same scrape type as HtmlScrapeConfig, so every track field available there can
        /// also be configured for the drill-down.
        /// </summary>
        public TrackDataHtmlScrapeConfig DrillDownScrapeConfig { get; set; }

        public TrackDataAlbumScrapeConfig AlbumScrapeConfig { get; set; }

        /// <summary>
        /// Parses CodeVersionRequired with System.Version's string constructor, which needs two to
        /// four dot-separated numeric parts, such as 2.1 or 2.1.0.5. Null throws
        /// ArgumentNullException; a single part such as 2, or bad text, throws ArgumentException,
        /// FormatException or OverflowException. A new Version is built on each call.
        /// </summary>
        public System.Version GetCodeVersionRequired()
        {
            return new System.Version(this.CodeVersionRequired);
        }
    }
}
