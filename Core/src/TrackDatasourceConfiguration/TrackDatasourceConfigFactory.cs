/*
 * Builds the list of track datasources the application scrapes. Each configured one is paired with
 * a TrackDatasourceConfig that tells a generic scraper where to fetch pages and which HTML or JSON
 * items give title, artist, price, preview and the other fields. CreateDatasourceList constructs
 * the datasources, and each configured one pulls its config through GetTrackDatasourceConfig,
 * which keeps the stored copy unless the coded default has a higher ConfigurationVersion. It then
 * reports the local versions to TrackDatasourceConfigManager, saves any newer configs that come
 * back, and rebuilds the matching datasources with them. Initialise must run first, because both
 * stages read and write through the shared static _dataAccessManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using log4net;

namespace Core.TrackDatasourceConfiguration
{
    /// <summary>
    /// Static, so one data access manager serves the whole process. The per-store default builders
    /// are private and are reached only through GetTrackDatasourceConfig, by name.
    /// </summary>
    public static class TrackDatasourceConfigFactory
    {
        /// <summary>
        /// Set by Initialise and read both by GetTrackDatasourceConfig and by the update loop in
        /// CreateDatasourceList. Until Initialise has run, either path dereferences null.
        /// </summary>
        private static DataAccessManager _dataAccessManager;

        /// <summary>
        /// Returns the datasources in the order listed below, with their configs already checked
        /// against storage and against the remote config service. appSettings supplies the instance
        /// ID and appVersion supplies the version string; both travel in the request for newer
        /// configs.
        /// </summary>
        public static List<TrackDatasource> CreateDatasourceList(DLL_Settings appSettings, Version appVersion)
        { 
            // Each configured entry calls GetTrackDatasourceConfig while the list is built, so
            // storage is read, and possibly written, once per named config before any remote
            // check. The Stems entries are separate names with their own stored versions. Entries
            // built without a config argument get whatever setup their own constructors give.
            List<TrackDatasource> trackDatasources = new List<TrackDatasource>
            {
                new TrackDatasourceAmazon(), 
                new TrackDatasourceHtmlFromJsonBlob(GetTrackDatasourceConfig("Bandcamp")), 
                new TrackDatasourceJson(GetTrackDatasourceConfig("Beatport")), 
                new TrackDatasourceJson(GetTrackDatasourceConfig("BeatportStems")),               
                new TrackDatasourceHtmlFromJsonBlob(GetTrackDatasourceConfig("Bleep")),
                new TrackDatasourceHtmlFromJsonBlob(GetTrackDatasourceConfig("Boomkat")),
                new TrackDatasourceDjTunesCom(),
                new TrackDatasourceJson(GetTrackDatasourceConfig("Dubseed")), 
                new TrackDatasourceiTunes(), 
                new TrackDatasourceJunoDownload(GetTrackDatasourceConfig("JunoDownload")), 
                new TrackDatasourceJunoDownload(GetTrackDatasourceConfig("JunoDownloadStems")), 
                new TrackDatasourceJson(GetTrackDatasourceConfig("Soundcloud")), 
                new TrackDatasourceHtml(GetTrackDatasourceConfig("Soundeo")),
                new TrackDatasourceTrackItDown(),
                new TrackDatasourceHtml(GetTrackDatasourceConfig("Traxsource")),
                new TrackDatasourceHtml(GetTrackDatasourceConfig("TraxsourceStems")), 
                new TrackDatasourceWhatPeoplePlay(),
                new TrackDatasourceWhatPeoplePlayStems()
            };

            
            // The request body: which instance and build is asking, plus a name-to-version map of
            // the configs it currently holds.
            var localConfigInfo = new LocalTrackDatasourceConfigInfo
                {
                    ApplicationInstanceID = appSettings.ApplicationInstanceId,
                    ApplicationVersion = appVersion.ToString(),
                    ConfigVersions = new SerializableDictionary<string, long>()
                };

            foreach (var ds in trackDatasources)
            {
                // Record the local config in a structure that will be passed up
                // to APIs to compare against the latest remote version available.
                if (ds.Configuration != null && ds.Configuration.ConfigurationVersion > 0)
                {
                    // Keyed by the config's Name. A datasource with no config, or with a version
                    // of 0 or less, is left out of the map. For example, a Beatport config at
                    // version 13 adds the pair Beatport → 13.
                    localConfigInfo.ConfigVersions.Add(ds.Configuration.Name, ds.Configuration.ConfigurationVersion);
                }
            }

            // Now get the latest from the APIs and update our local datasources
            // as needed.
            List<TrackDatasourceConfig> newConfigs = TrackDatasourceConfigManager.GetNewTrackDatasourceConfigurations(localConfigInfo);

            // Each returned config is persisted before the in-memory list changes. The next start
            // therefore loads it from storage via GetTrackDatasourceConfig, even if no datasource
            // is rebuilt from it here. That method keeps a stored config whose version is at least
            // the coded default's, so a remote config stays in use until a default with a higher
            // version is coded.
            foreach (var newConfig in newConfigs)
            {
                _dataAccessManager.SaveTrackDatasourceConfig(newConfig);

                // Every entry whose GetName() equals the new config's Name is replaced, not just
                // the first one. string.Equals(string) is an ordinal, case-sensitive comparison,
                // so "beatport" would not match "Beatport".
                for (int c = 0; c < trackDatasources.Count; c++)
                {
                    if (trackDatasources[c].GetName().Equals(newConfig.Name))
                    {
                        // The store is rebuilt as its own class with the new configuration; a
                        // hard-coded class that takes no configuration keeps its own setup.
                        ConstructorInfo withConfig = trackDatasources[c].GetType().GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(TrackDatasourceConfig) }, null);
                        // The lookup also finds non-public constructors and requires exactly one
                        // TrackDatasourceConfig parameter. When one is found, the entry becomes a
                        // new instance of the same runtime type built from newConfig, and any
                        // state the old instance held is dropped. If that constructor throws,
                        // ConstructorInfo.Invoke wraps the exception in TargetInvocationException,
                        // and nothing here catches it.
                        if (withConfig != null) trackDatasources[c] = (TrackDatasource)withConfig.Invoke(new object[] { newConfig });
                    }
                }
            }

            // Entries that had no matching new config, or whose type has no config constructor,
            // come back exactly as first built.
            return trackDatasources;
        }

        /// <summary>
        /// Must be called before CreateDatasourceList. A later call swaps the manager used by every
        /// later load and save, because the field is static.
        /// </summary>
        public static void Initialise(DataAccessManager dataAccessManager)
        {
            _dataAccessManager = dataAccessManager;
        }

        /// <summary>
        /// Resolves the config for one store name. It builds the coded default, loads the stored
        /// copy, and keeps the stored one unless that copy is missing or has a lower version. A
        /// name not in the switch returns null before storage is touched.
        /// </summary>
        private static TrackDatasourceConfig GetTrackDatasourceConfig(string name)
        {
            TrackDatasourceConfig defaultConfigToCheck;

            // Each case string is also the key passed to LoadTrackDatasourceConfig. In the shown
            // code it matches both the Name its builder sets and the string CreateDatasourceList
            // passes. Adding a store means adding a case here and keeping all three spellings
            // identical.
            switch (name)
            {
                case "Bandcamp":
                    defaultConfigToCheck = CreateDefaultBandcampConfig();
                    break;
                case "Beatport":
                    defaultConfigToCheck = CreateDefaultBeatportConfig();
                    break;
                case "BeatportStems":
                    defaultConfigToCheck = CreateDefaultBeatportStemsConfig();
                    break;
                case "Bleep":
                    defaultConfigToCheck = CreateDefaultBleepConfig();
                    break;
                case "Boomkat":
                    defaultConfigToCheck = CreateDefaultBoomkatConfig();
                    break;
                case "Dubseed":
                    defaultConfigToCheck = CreateDefaultDubseedConfig();
                    break;
                case "JunoDownload":
                    defaultConfigToCheck = CreateDefaultJunoConfig();
                    break;
                case "JunoDownloadStems":
                    defaultConfigToCheck = CreateDefaultJunoStemsConfig();
                    break;
                case "Soundcloud":
                    defaultConfigToCheck = CreateDefaultSoundcloudConfig();
                    break;
                case "Soundeo":
                    defaultConfigToCheck = CreateDefaultSoundeoConfig();
                    break;
                case "Traxsource":
                    defaultConfigToCheck = CreateDefaultTraxsourceConfig();
                    break;
                case "TraxsourceStems":
                    defaultConfigToCheck = CreateDefaultTraxsourceStemsConfig();
                    break;
                // An unlisted name gives the datasource constructor a null config.
                // CreateDatasourceList then leaves that datasource out of the version map, because
                // its Configuration check fails.
                default:
                    return null;
            }

            // Runs after the default has been built, so the builder's work happens on every call
            // even when the stored copy wins.
            var loadedConfig = _dataAccessManager.LoadTrackDatasourceConfig(name);

            // Example: stored Beatport at version 12 and coded default at 13, so the default
            // replaces it and is saved. Stored at 13 or 20, so the stored copy is returned
            // unchanged. Equal versions keep the stored copy.
            if (loadedConfig == null || defaultConfigToCheck.ConfigurationVersion > loadedConfig.ConfigurationVersion)
            {
                loadedConfig = defaultConfigToCheck;
                // After this save, storage holds the same version as the coded default. Later
                // starts skip this branch until a builder's ConfigurationVersion is raised again.
                _dataAccessManager.SaveTrackDatasourceConfig(loadedConfig);
            }
            


            return loadedConfig;
        }

        /// <summary>
        /// Each helper returns a new TrackDataItemConfig. Callers then set PostProcessing and flags
        /// on the returned item, so one instance must not be shared between two fields, or those
        /// settings would apply to both.
        /// </summary>
        private static TrackDataItemConfig CreateRawSourceScrapeItem()
        {
            // Sets no ElementPath, so nothing inside the source is selected. The configs use this
            // item as a whole-response JSON blob and as the base of delayed preview scrapes.
            return new TrackDataItemConfig {DataType = "text", Type = "RawSource"};
        }

        private static TrackDataItemConfig CreateDoNothingScrapeItem()
        {
            // Carries no path either. Bandcamp's delayed preview puts all of its work in the
            // PostProcessing chain attached to one of these.
            return new TrackDataItemConfig { DataType = "text", Type = "DoNothing" };
        }

        private static TrackDataItemConfig CreateHtmlNodeScrapeItem(string xpath)
        {
            // ElementPath is an XPath. Paths starting with "." are relative to the current track
            // or album node, and "//" paths search the whole document; the configs below use both
            // forms.
            return new TrackDataItemConfig { DataType = "html", ElementPath = xpath, Type = "Node" };
        }

        private static TrackDataItemConfig CreateJsonRootNodeScrapeItem(string nodeName)
        {
            // ElementPath here names a field of the current JSON element, as in "name" or "bpm"
            // for a track object.
            return new TrackDataItemConfig { DataType = "json", ElementPath = nodeName, Type = "RootNode" };
        }

        private static TrackDataItemConfig CreateJsonRootNodeArrayScrapeItem(string arrayName, string dataItem)
        {
            // Pairs an array name in ElementPath with the field read from each element, given in
            // AttributeName. An example is the "artists" array with "name", whose values are then
            // joined by MultiValueSeparator.
            return new TrackDataItemConfig {DataType = "json", ElementPath = arrayName, AttributeName = dataItem, Type = "RootNodeArray"};
        }

        private static TrackDataItemConfig CreateJsonPathScrapeItem(string path)
        {
            // A dotted JSON path such as "label.name" or "preview.mp3.url", followed field by
            // field from the current element.
            return new TrackDataItemConfig { DataType = "json", ElementPath = path, Type = "Path" };
        }

        private static TrackDataItemConfig CreateJsonMultiPathScrapeItem(string paths)
        {
            // ElementPath holds several comma-separated JSON paths, as in the album URL where each
            // path fills one {n} placeholder of the item's Mask.
            return new TrackDataItemConfig { DataType = "json", ElementPath = paths, Type = "MultiPath" };
        }

        private static TrackDataItemConfig CreateHtmlAttributeScrapeItem(string xpath, string attributeName)
        {
            // AttributeName is the attribute read from the node the XPath selects. The Juno cover
            // item passes two names joined by "|".
            return new TrackDataItemConfig { DataType = "html", ElementPath = xpath, AttributeName = attributeName, Type = "Attribute" };
        }

        private static TrackDataItemConfig CreateCurrentUrlScrapeItem()
        {
            // Carries only a Type, with no DataType or path, so no node of the document is
            // selected.
            return new TrackDataItemConfig { Type = "CurrentURL" };
        }

        private static TrackDataItemConfig CreatePerRequestUrlScrapeItem()
        {
            // Like the current-URL item, this sets only Type. The drill-down configs pair it with
            // a "remove-parameters-from-url" step.
            return new TrackDataItemConfig { Type = "PerRequestURL" };
        }

        private static TrackDataItemConfig CreateOtherValueItem(string valueName)
        {
            // AttributeName names another value rather than a path. The configs pass "CatNumber"
            // so that preview and info URLs are built from the scraped catalogue ID.
            return new TrackDataItemConfig { AttributeName = valueName, Type = "OtherValue" };
        }

        private static TrackDataItemConfig CreateFixedValueItem(string value)
        {
            // AttributeName holds either the literal value, such as "0.50" or "Direct from
            // artist", or a directive such as "currentpage:parameter=p" used by next-page items.
            return new TrackDataItemConfig { AttributeName = value, Type = "FixedValue" };
        }

        /// <summary>
        /// Album-based config. Album entries come from a JSON listing, each album page is fetched,
        /// and tracks are read from that page's track table. A second set, DrillDownScrapeConfig,
        /// reads single-track pages. DrillDownMatchSource reads the class attribute of the current
        /// node and compares it with "searchresult track", the track variant of the two
        /// search-result classes selected further down.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultBandcampConfig()
        {
            // ConfigurationVersion is the number GetTrackDatasourceConfig compares with the stored
            // copy. Raise it whenever this default changes; otherwise installs already holding
            // version 3 or higher keep their stored config.
            var result = new TrackDatasourceConfig
            {
                ConfigurationVersion = 3,
                CodeVersionRequired = "1.20.1.0",
                AvailableGenres = new SerializableDictionary<string, string>
                {
                    {"Beats", "beats"},
                    {"Breaks", "breaks"},
                    {"Chillwave", "chillwave"},
                    {"Chiptune", "chiptune"},
                    {"Dance", "dance"},
                    {"Downtempo", "downtempo"},
                    {"Drum & bass", "drum-bass"},
                    {"Dub", "dub"},
                    {"Dubstep", "dubstep"},
                    {"Edm", "edm"},
                    {"Electro", "electro"},
                    {"Electronica", "electronica"},
                    {"Footwork", "footwork"},
                    {"Garage", "garage"},
                    {"Glitch", "glitch"},
                    {"House", "house"},
                    {"Idm", "idm"},
                    {"Instrumental", "instrumental"},
                    {"Juke", "juke"},
                    {"Techno", "techno"},
                    {"Trance", "trance"},
                    {"Vaporwave", "vaporwave"},
                    {"Witch house", "witch-house"}
                },
                Name = "Bandcamp",
                Label = "Bandcamp",
                Description = "Tracks from Bandcamp",
                // Take first row from JSON data blob, cycle through "items" to get tracks and information
                AlbumScrapeConfig = new TrackDataAlbumScrapeConfig(),
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                {
                    RootTracksElementXPath = "//table[@id='track_table']/tr[@itemprop='tracks']",
                    NextPageUrl = null,    // No equivalent for albums.
                },
                DrillDownScrapeConfig = new TrackDataHtmlScrapeConfig(),
                DrillDownMatchSource = CreateHtmlAttributeScrapeItem(".", "class"),
                DrillDownMatchValue = "searchresult track"
            };

            // The t= parameter takes the genre value through __GenreString__, and p=0 is the page
            // parameter that RootAlbumsNextPageUrl names below.
            result.BaseDatasourceURLs = new List<string> {"https://bandcamp.com/api/discover/3/get_web?g=electronic&s=new&p=0&gn=0&f=digital&t=__GenreString__&lo=true&lo_action_url=https%3A%2F%2Fbandcamp.com"};
            // __LOOSETERM__ is the search-term slot used by every BaseSearchURL in this file that
            // is not empty.
            result.BaseSearchURL = "https://bandcamp.com/search?q=__LOOSETERM__";
            result.IgnoreGenreWhenSearching = false;
            result.FallbackGenre = "Electronic";
            result.ValidateGenres = true;
            result.MaxPreviewBytes = 3000000;
            result.StopWhenReleaseDateInFuture = true;
            result.BaseDatasourceDomain = "https://bandcamp.com";
            result.PreviewDomain = "bandcamp.com";
            result.IsAlbumBased = true;
            result.ContinueWhenNoRawTracksFound = true;
            result.UserAgent = ApplicationLogic.UserAgentString;
            result.DateFormat = "yyyyMMdd";
            result.TaxRate = 0.0;
            // Surcharge with weighting 0.75 is shared by several configs here. Juno uses Absolute
            // with 1.99 instead, and the stems configs use None with 0.
            result.LosslessWeighting = 0.75;
            result.LosslessChargeType = LosslessChargeType.Surcharge;
            result.LossyFormatKey = "320 MP3";
            result.LosslessFormatKey = "WAV";
            result.CurrencyNeedsSettingOnSession = false;
            result.CurrencyDefinitionType = CurrencyDefinitionTypes.Fixed;
            result.FixedCurrencyCode = "USD";
            
            // Bandcamp has a single mp3/128kbps preview.
            result.RelaxPreviewMediaRestrictions = true;
            result.CanUseShoppingCart = true; // Can buy directly from Bandcamp

            // The listing response is taken whole as a JSON blob. Its "items" array gives one
            // album per element, and paging moves the p query parameter already present in the
            // base URL.
            result.AlbumScrapeConfig.RootAlbumsJsonBlob = CreateRawSourceScrapeItem();
            result.AlbumScrapeConfig.RootAlbumsArrayPath = CreateJsonPathScrapeItem("items");
            result.AlbumScrapeConfig.RootAlbumsNextPageUrl = CreateFixedValueItem("currentpage:parameter=p");

            // Search results come back as HTML instead. The blob is the data-blob attribute of the
            // pagedata div, album and track results are the li nodes, and the "next" link's href
            // is completed against the current page URL.
            result.AlbumScrapeConfig.SearchRootAlbumsJsonBlob = CreateHtmlAttributeScrapeItem("//div[@id='pagedata']", "data-blob");
            result.AlbumScrapeConfig.SearchRootAlbumsArrayPath = CreateHtmlNodeScrapeItem("//ul[@class='result-items']/li[@class='searchresult album' or @class='searchresult track']");
            result.AlbumScrapeConfig.SearchRootAlbumsNextPageUrl = CreateHtmlAttributeScrapeItem("//div[@class='pager']/a[contains(text(),'next')]", "href");
            result.AlbumScrapeConfig.SearchRootAlbumsNextPageUrl.CompleteAsCurrentPageUrl = true;
            // Bandcamp track based URL, for searching and getting track artist/album information
            result.AlbumScrapeConfig.AlbumBasedTrackInfoUrl = CreateJsonMultiPathScrapeItem("url_hints.subdomain,url_hints.slug");
            result.AlbumScrapeConfig.AlbumBasedTrackInfoUrl.Mask = "https://{0}.bandcamp.com/album/{1}";
            result.AlbumScrapeConfig.AlbumBasedTrackInfoUrl.PostProcessing = new List<PostProcess> { new PostProcess("get-from-url", "raw-response", "") };
            
            // Search rows already contain the album link, so no Mask is needed, and only the fetch
            // step is kept.
            result.AlbumScrapeConfig.SearchAlbumBasedTrackInfoUrl = CreateHtmlAttributeScrapeItem(".//div[@class='itemurl']/a", "href");
            result.AlbumScrapeConfig.SearchAlbumBasedTrackInfoUrl.PostProcessing = new List<PostProcess> { new PostProcess("get-from-url", "raw-response", "") };
            // Default 'HtmlScrapeConfig' values here are those that only need to be set once per album based TrackInfo scrape.
            result.HtmlScrapeConfig.VariousArtistsIdentifier = CreateHtmlNodeScrapeItem("//span[@itemprop='byArtist']/a");
            // The title XPath is absolute, and UseFullDocumentSource marks it to be read against
            // the whole fetched page rather than a single track row.
            result.HtmlScrapeConfig.FromReleaseTitle = CreateHtmlNodeScrapeItem("//h2[@class='trackTitle' and @itemprop='name']");
            result.HtmlScrapeConfig.FromReleaseTitle.UseFullDocumentSource = true;

            result.HtmlScrapeConfig.Title = CreateHtmlNodeScrapeItem(".//div[@class='title']//span[@itemprop='name']");
            result.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;
            // The steps run in list order: the various-artists check first, then "takeafter" with
            // " - ". For a row whose name reads "Artist - Title", only the part after the
            // separator is kept.
            result.HtmlScrapeConfig.Title.PostProcessing = new List<PostProcess>
            {
                new PostProcess("if-various-artists", "", ""),
                new PostProcess("takeafter", " - ", "")
            };

            // The row link is relative and is completed against the per-request URL. PreviewUrl
            // below reads the same link.
            result.HtmlScrapeConfig.MoreInfoUrl = CreateHtmlAttributeScrapeItem(".//div[@class='title']/a", "href");
            result.HtmlScrapeConfig.MoreInfoUrl.CompleteAsPerRequestUrl = true;

            result.HtmlScrapeConfig.Artist = CreateHtmlNodeScrapeItem("//span[@itemprop='byArtist']/a");
            result.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
            // Three steps: the various-artists check, a re-scrape of the row's name span from the
            // "context" source, and "takebefore" with " - ". This mirrors the Title chain, so
            // artist and title come from the two sides of one string.
            result.HtmlScrapeConfig.Artist.PostProcessing = new List<PostProcess>
            {
                new PostProcess("if-various-artists", "", ""),
                new PostProcess("scrape-html", "context", "", CreateHtmlNodeScrapeItem(".//div[@class='title']//span[@itemprop='name']")),
                new PostProcess("takebefore", " - ", "")
            };

            // A good date is returned for every track, not just the first:
            // <meta itemprop="track_num" content="1">
            // <meta itemprop="datePublished" content="2017-03-13T13:05:15Z">
            result.HtmlScrapeConfig.PublishingLabel = CreateFixedValueItem("Direct from artist");
            result.HtmlScrapeConfig.ReleaseDate = CreateHtmlAttributeScrapeItem("//meta[@itemprop='datePublished']", "content");

            // An absolute XPath, so every track on an album page gets the same cover link.
            result.HtmlScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem("//a[@class='popupImage']", "href");


            // The XPath "/" selects the document root, so the chain works on the full page text.
            // It cuts from "trackinfo:" to "]," keeping both markers, then rewrites them so the
            // fragment reads {"trackinfo": [ ... ]} and parses as JSON. __ZEROBASEDTRACKNUMBER__
            // then picks the current track's entry; the third track reads trackinfo[2].track_id.
            result.HtmlScrapeConfig.CatalogueNumber = CreateHtmlNodeScrapeItem("/");
            result.HtmlScrapeConfig.CatalogueNumber.PostProcessing = new List<PostProcess>
            {
                new PostProcess("takeafter", "trackinfo:", "include"),
                new PostProcess("takebefore", "],", "include"),
                new PostProcess("replace", "trackinfo:", "{\"trackinfo\":"),
                new PostProcess("replace", "],", "]}"),
                new PostProcess("parse-json", "trackinfo[__ZEROBASEDTRACKNUMBER__].track_id", "")
            };
            // The stored preview value is the track link. With TimeSensitivePreviews set, the
            // DelayedScrape chain turns it into the audio URL: fetch the page, cut and wrap
            // trackinfo as CatalogueNumber does, read trackinfo[0].file.mp3-128, then turn each
            // escaped \/ into /.
            result.HtmlScrapeConfig.PreviewUrl = CreateHtmlAttributeScrapeItem(".//div[@class='title']/a", "href");
            result.HtmlScrapeConfig.PreviewUrl.CompleteAsPerRequestUrl = true;
            result.TimeSensitivePreviews = true;
            result.HtmlScrapeConfig.PreviewUrl.DelayedScrape = CreateDoNothingScrapeItem();
            result.HtmlScrapeConfig.PreviewUrl.DelayedScrape.PostProcessing = new List<PostProcess>
            {
                new PostProcess("get-from-url", "raw-response", ""),
                new PostProcess("takeafter", "trackinfo:", "include"),
                new PostProcess("takebefore", "],", "include"),
                new PostProcess("replace", "trackinfo:", "{\"trackinfo\":"),
                new PostProcess("replace", "],", "]}"),
                // This is a json structure that contains 'file', which is an array that usually contains [mp3-128]
                new PostProcess("parse-json", "trackinfo[0].file.mp3-128", ""),
                new PostProcess("replace", "\\/", "/")
            };

            // FallbackValue supplies "$1" when the buy-item span yields nothing. The divide step
            // below splits the album price across the batch; for example, $10 with five tracks
            // gives $2 each.
            result.HtmlScrapeConfig.Price = CreateHtmlNodeScrapeItem("//li[@class='buyItem']/h4/span[1]");
            result.HtmlScrapeConfig.Price.FallbackValue = "$1";
            result.HtmlScrapeConfig.Price.DecodeHtmlEntities = true;
            // Note that 'BATCHTRACKCOUNT' is a specific keyword because it's the track count for batches (downloads from the track datasource).
            result.HtmlScrapeConfig.Price.PostProcessing = new List<PostProcess> { new PostProcess("math", "currency-divide", "__BATCHTRACKCOUNT__") };

            // MultiValue keeps every matching tag link instead of just the first, and
            // ValidateGenres is set on this config.
            result.HtmlScrapeConfig.Genres = CreateHtmlNodeScrapeItem("//div[contains(@class,'tralbum-tags')]/a");
            result.HtmlScrapeConfig.Genres.MultiValue = true;

            // Mirrors HtmlScrapeConfig for a page that holds one track, so several paths point at
            // the page heading instead of a table row.
            result.DrillDownScrapeConfig.VariousArtistsIdentifier = CreateHtmlNodeScrapeItem("//span[@itemprop='byArtist']/a");

            result.DrillDownScrapeConfig.Title = CreateHtmlNodeScrapeItem(".//h2[@class='trackTitle']");
            result.DrillDownScrapeConfig.Title.DecodeHtmlEntities = true;
            result.DrillDownScrapeConfig.Title.PostProcessing = new List<PostProcess>
            {
                new PostProcess("if-various-artists", "", ""),
                new PostProcess("takeafter", " - ", "")
            };

            // On a single-track page, the page URL itself serves as both MoreInfoUrl and
            // PreviewUrl, with its query parameters removed.
            result.DrillDownScrapeConfig.MoreInfoUrl = CreatePerRequestUrlScrapeItem();
            result.DrillDownScrapeConfig.MoreInfoUrl.PostProcessing = new List<PostProcess> { new PostProcess("remove-parameters-from-url", "", "") };

            result.DrillDownScrapeConfig.Artist = CreateHtmlNodeScrapeItem("//span[@itemprop='byArtist']/a");
            result.DrillDownScrapeConfig.Artist.DecodeHtmlEntities = true;
            // Unlike the album version, this re-scrape passes an empty source argument and reads
            // the page's h2 title before "takebefore" with " - ".
            result.DrillDownScrapeConfig.Artist.PostProcessing = new List<PostProcess>
            {
                new PostProcess("if-various-artists", "", ""),
                new PostProcess("scrape-html", "", "", CreateHtmlNodeScrapeItem(".//h2[@class='trackTitle']")),
                new PostProcess("takebefore", " - ", "")
            };

            // A good date is returned for every track, not just the first:
            // <meta itemprop="track_num" content="1">
            // <meta itemprop="datePublished" content="2017-03-13T13:05:15Z">
            result.DrillDownScrapeConfig.PublishingLabel = CreateFixedValueItem("Direct from artist");
            result.DrillDownScrapeConfig.ReleaseDate = CreateHtmlAttributeScrapeItem("//meta[@itemprop='datePublished']", "content");

            result.DrillDownScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem("//a[@class='popupImage']", "href");


            // Same cut-and-wrap chain as the album table. Here the zero-based track number indexes
            // the trackinfo array of the single-track page.
            result.DrillDownScrapeConfig.CatalogueNumber = CreateHtmlNodeScrapeItem("/");
            result.DrillDownScrapeConfig.CatalogueNumber.PostProcessing = new List<PostProcess>
            {
                new PostProcess("takeafter", "trackinfo:", "include"),
                new PostProcess("takebefore", "],", "include"),
                new PostProcess("replace", "trackinfo:", "{\"trackinfo\":"),
                new PostProcess("replace", "],", "]}"),
                new PostProcess("parse-json", "trackinfo[__ZEROBASEDTRACKNUMBER__].track_id", "")
            };

            result.DrillDownScrapeConfig.PreviewUrl = CreatePerRequestUrlScrapeItem();
            
            result.DrillDownScrapeConfig.PreviewUrl.PostProcessing = new List<PostProcess> { new PostProcess("remove-parameters-from-url", "", "") };

            result.DrillDownScrapeConfig.Price = CreateHtmlNodeScrapeItem("//li[@class='buyItem']/h4/span[1]");
            result.DrillDownScrapeConfig.Price.FallbackValue = "$1";
            result.DrillDownScrapeConfig.Price.DecodeHtmlEntities = true;
            // Note that 'BATCHTRACKCOUNT' is a specific keyword because it's the track count for batches (downloads from the track datasource).
            result.DrillDownScrapeConfig.Price.PostProcessing = new List<PostProcess> { new PostProcess("math", "currency-divide", "__BATCHTRACKCOUNT__") };

            // Unlike the album version, this item does not set MultiValue.
            result.DrillDownScrapeConfig.Genres = CreateHtmlNodeScrapeItem("//div[contains(@class,'tralbum-tags')]/a");

            return result;
        }

        /// <summary>
        /// Track-based JSON config. The page's embedded JavaScript object is cut out and parsed,
        /// its "tracks" array gives one track per element, and paging sets the page query
        /// parameter. BeatportStems starts from a fresh copy of this default.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultBeatportConfig()
        {
            var result = new TrackDatasourceConfig
            {
                ConfigurationVersion = 13,
                CodeVersionRequired = "1.21.0.0",
                AvailableGenres = new SerializableDictionary<string, string>
                {
                    {"Breaks", "Breaks/9"},
                    {"Chill Out", "chill-out/10"},
                    {"DJ Tools", "dj-tools/16"},
                    {"Deep House", "deep-house/12"},
                    {"Drum and Bass", "drum-and-bass/1"},
                    {"Dubstep", "dubstep/18"},
                    {"Electro House", "electro-house/17"},
                    {"Electronica", "electronica/3"},
                    {"Funk / R&B", "funk-r-and-b/40"},
                    {"Glitch Hop", "glitch-hop/49"},
                    {"Hard Dance", "hard-dance/8"},
                    {"Hardcore / Hard Techno", "hardcore-hard-techno/2"},
                    {"Hip-Hop", "hip-hop/38"},
                    {"House", "house/5"},
                    {"Indie Dance/Nu Disco", "indie-dance-nu-disco/37"},
                    {"Minimal", "minimal/14"},
                    {"Pop / Rock", "pop-rock/39"},
                    {"Progressive House", "progressive-house/15"},
                    {"Psy Trance", "psy-trance/13"},
                    {"Reggae / Dub", "reggae-dub/41"},
                    {"Tech House", "tech-house/11"},
                    {"Techno", "techno/6"},
                    {"Trance", "trance/7"}
                },
                Name = "Beatport",
                Label = "Beatport",
                Description = "Tracks from Beatport",
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                {
                    RootTracksElementXPath = null,  // The root element of the tracks list is a JSON object
                    RootTracksPath = CreateJsonRootNodeScrapeItem("tracks"),
                    NextPageUrl = CreateFixedValueItem("currentpage:parameter=page"),
                }
            };

            // The cut runs from just after "window.Playables = " up to "};". The closing brace is
            // lost along with the semicolon, so "add-suffix" puts "}" back. For example,
            // window.Playables = {"tracks":[…]}; becomes {"tracks":[…] and then {"tracks":[…]}.
            var embeddedSourceData = CreateRawSourceScrapeItem();
            embeddedSourceData.PostProcessing = new List<PostProcess>
            {
                new PostProcess("takeafter", "window.Playables = ", ""),
                new PostProcess("takebefore", "};", ""),
                new PostProcess("add-suffix", "}", "")
            };
            result.HtmlScrapeConfig.EmbeddedSourceData = embeddedSourceData;

            // Listing and search both ask for 150 results per page sorted newest first. Charts use
            // their own top-100 URL with the same genre slot.
            result.BaseDatasourceURLs = new List<string> { "http://www.beatport.com/genre/__GenreString__/tracks?sort=release-desc&per-page=150" };
            result.BaseChartURLs = new List<string> { "https://www.beatport.com/genre/__GenreString__/top-100" };
            result.BaseSearchURL = "https://www.beatport.com/search/tracks?q=__LOOSETERM__&sort=release-desc&per-page=150";
            result.IgnoreGenreWhenSearching = false;
            result.BaseDatasourceDomain = "http://www.beatport.com";
            result.UserAgent = ApplicationLogic.UserAgentString;
            result.DateFormat = "yyyy-MM-dd";
            // Vary tax rate by currency code... e.g. 20% VAT (on top of prices?) is charged for UK customers...
            result.TaxRate = 20.0;
            result.CurrencyCodesForTaxRate = new List<string> { "GBP", "EUR"};
            result.LosslessWeighting = 0.75;
            result.LosslessChargeType = LosslessChargeType.Surcharge;
            result.LossyFormatKey = "320 MP3";
            result.LosslessFormatKey = "WAV";
            result.CurrencyNeedsSettingOnSession = false;
            result.CurrencyDefinitionType = CurrencyDefinitionTypes.Dynamic;
            result.CartRequiresLogin = true;
            result.CartIsMultiItemCapable = true;
            result.CartLoginURL = "http://www.beatport.com/cart";
            result.ViewCartURL = "https://www.beatport.com/cart";
            // Adding to the cart is a JSON POST to the cart API. It carries the content type,
            // custom headers, referer and Accept value set around it, and is sent outside the
            // browser because AddToCartInBrowser is false.
            result.AddToCartURL = "https://www.beatport.com/api/cart";
            result.AddToCartIsPost = true;
            result.SupressStampingViewCartURL = true;
            result.CartPostContentType = "application/json; charset=UTF-8";
            result.AddToCartCustomHeaders = new List<string> {
                "X-Requested-With: XMLHttpRequest",
                "Accept-Language: en-US,en;q=0.5",
                "Accept-Encoding: gzip, deflate, br",
                "Pragma: no-cache",
                "Cache-Control: no-cache"
            };
            result.AddToCartReferer = "https://www.beatport.com/api/cart";
            result.AddToCartClientAccepts = "application/json, text/javascript, */*; q=0.01";
            result.AddToCartInBrowser = false;
            // The shopping cart doesn't report that a login is needed when a cookie is provided...
            result.CartLoggedInString = "!NOT!Log in / Sign up";
            
            // The Beatport search doesn't allow limiting track ages.
            result.StopWhenOlderTrackFound = true;
            // Fail-safe to stop always running... can set in configs and investigate if needed...
            result.MaxSearchPagesToFetch = 50;
            // Beatport has a Top 100 chart.
            result.CanGetCharts = true;
            result.ChartTitle = "Beatport Top 100";

            // Paths are read per element of the "tracks" array. RootNode items read one field of
            // that element, and Path items follow dotted fields such as release.name.
            result.HtmlScrapeConfig.Title = CreateJsonRootNodeScrapeItem("name");
            result.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;

            result.HtmlScrapeConfig.FromReleaseTitle = CreateJsonPathScrapeItem("release.name");

            result.HtmlScrapeConfig.MixName = CreateJsonRootNodeScrapeItem("mix");
            result.HtmlScrapeConfig.MixName.DecodeHtmlEntities = true;

            result.HtmlScrapeConfig.MoreInfoUrl = CreateJsonRootNodeScrapeItem("slug");
            // The link is built in list order: slug, then "/", then the "CatNumber" value, then
            // the prefix in front. A slug my-track with id 123 ends as track/my-track/123 under
            // the prefix.
            result.HtmlScrapeConfig.MoreInfoUrl.PostProcessing = new List<PostProcess>
            {
                new PostProcess("add-string", "/", ""),
                new PostProcess("add-from-othervalue", "CatNumber", ""),
                new PostProcess("add-prefix", "https://www.beatport.com/track/", "")
            };

            // Artists and remixers are JSON arrays. Each element's name is taken and the names are
            // joined with ",".
            result.HtmlScrapeConfig.Artist = CreateJsonRootNodeArrayScrapeItem("artists", "name");
            result.HtmlScrapeConfig.Artist.MultiValueSeparator = ",";
            result.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;

            result.HtmlScrapeConfig.Remixer = CreateJsonRootNodeArrayScrapeItem("remixers", "name");
            result.HtmlScrapeConfig.Remixer.MultiValueSeparator = ",";
            result.HtmlScrapeConfig.Remixer.DecodeHtmlEntities = true;

            result.HtmlScrapeConfig.PublishingLabel = CreateJsonPathScrapeItem("label.name");

            // Genres use the same array-and-field form, marked MultiValue so every genre name is
            // kept.
            result.HtmlScrapeConfig.Genres = CreateJsonRootNodeArrayScrapeItem("genres", "name");
            result.HtmlScrapeConfig.Genres.MultiValue = true;
            result.HtmlScrapeConfig.Genres.MultiValueSeparator = ",";

            result.HtmlScrapeConfig.ReleaseDate = CreateJsonPathScrapeItem("date.published");

            // The numeric id serves as the catalogue number and feeds the "CatNumber" step of
            // MoreInfoUrl above.
            result.HtmlScrapeConfig.CatalogueNumber = CreateJsonRootNodeScrapeItem("id");

            result.HtmlScrapeConfig.PreviewUrl = CreateJsonPathScrapeItem("preview.mp3.url");

            result.HtmlScrapeConfig.Price = CreateJsonPathScrapeItem("price.display");

            result.HtmlScrapeConfig.CoverUrl = CreateJsonPathScrapeItem("images.large.url");

            result.HtmlScrapeConfig.Bpm = CreateJsonRootNodeScrapeItem("bpm");

            return result;
        }
        
        /// <summary>
        /// Starts from a full Beatport default and overrides only what differs: name, listing URL,
        /// search, charts and price recheck, stem formats and the JSON array name. Its version 8 is
        /// compared only with a stored BeatportStems copy. An edit to CreateDefaultBeatportConfig
        /// reaches installs that already hold a stems copy only if this number is raised as well.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultBeatportStemsConfig()
        {
            // CreateDefaultBeatportConfig builds a new object on each call, so these overrides do
            // not alter the Beatport config itself.
            TrackDatasourceConfig result = CreateDefaultBeatportConfig();

            result.ConfigurationVersion = 8;
            result.Name = "BeatportStems";
            result.Label = "Beatport Stems";
            result.Description = "Stem tracks from Beatport";
            result.BaseDatasourceURLs = new List<string> { "http://www.beatport.com/genre/__GenreString__/stems?sort=release-desc&per-page=150" };
            result.BaseSearchURL = "";
            result.CanSearch = false;
            result.CanGetCharts = false;
            result.CanRecheckPrices = false;
            result.AvailableFormats = new List<APICommon.TrackDatasourceConfig.ValidMusicFormat> { APICommon.TrackDatasourceConfig.ValidMusicFormat.StemLossy, APICommon.TrackDatasourceConfig.ValidMusicFormat.StemLossless };
            result.LossyStemFormatKey = "stem-lossy";
            result.LosslessStemFormatKey = "stem-lossless";
            // Zero weighting with LosslessChargeType.None is what all three stems configs here
            // set.
            result.LosslessWeighting = 0;
            result.LosslessChargeType = LosslessChargeType.None;

            // Stems arrive under a "stems" array instead of "tracks". Every item path inside each
            // element is inherited unchanged.
            result.HtmlScrapeConfig.RootTracksPath = CreateJsonRootNodeScrapeItem("stems");

            return result;
        }

        /// <summary>
        /// Album-based HTML config. A genre listing page gives release li nodes, each release page
        /// is fetched, and that page's track li nodes supply the track items. DrillDownScrapeConfig
        /// is left null.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultBleepConfig()
        {
            var result = new TrackDatasourceConfig
            {
                ConfigurationVersion = 3,
                CodeVersionRequired = "1.20.1.0",
                AvailableGenres = new SerializableDictionary<string, string>
                {
                    {"Alternative and Indie", "alternative-indie"},
                    {"Ambient and Modern Classical", "ambient-modern-classical"},
                    {"Bass", "bass"},
                    {"Beats", "beats"},
                    {"Braindance and Breakcore", "braindance-breakcore"},
                    {"Dancefloor and Techno", "dancefloor-techno"},
                    {"Disco", "disco"},
                    {"Drone and Metal", "drone-metal"},
                    {"Drum & Bass", "drum-bass-jungle"},
                    {"Dub, Reggae and Dancehall", "dub-reggae"},
                    {"Dubstep", "dubstep"},
                    {"Dub Techno", "dub-techno"},
                    {"Early Electronics", "early-electronics"},
                    {"Electro and Acid", "electro-acid"},
                    {"Electronic and Electronica", "electronic-electronica"},
                    {"Experimental House and Techno", "experimental-house-techno"},
                    {"Experimental and Noise", "experimental-noise"},
                    {"Experimental Pop and New Wave", "synth-pop"},
                    {"Footwork", "footwork"},
                    {"Grime and Weightless", "grime"},
                    {"Hip Hop", "hip-hop"},
                    {"House", "house"},
                    {"Industrial Techno", "industrial-techno"},
                    {"Jazz", "jazz"},
                    {"Krautrock", "krautrock"},
                    {"Kuduro / Cumbia / Gqom / Hybrid", "global-hybrid"},
                    {"Library and Soundtracks", "library-soundtracks"},
                    {"Minimal Wave and Post-punk", "minimal-wave-post-punk"},
                    {"New Age", "new-age"},
                    {"Soul, Funk and RnB", "soul-funk-rnb"},
                    {"World", "world"}
                },
                Name = "Bleep",
                Label = "Bleep",
                Description = "Tracks from Bleep",
                // Default TrackDataAlbumScrapeConfig values here are those that need to be set for albums (e.g. when scraping root tracks or chart content)
                AlbumScrapeConfig = new TrackDataAlbumScrapeConfig(),
                // Default TrackDataHtmlScrapeConfig values here are those that need to be set whenever scraping root tracks or chart content.
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                {
                    RootTracksElementXPath = "//li[@data-type='Track']",
                    NextPageUrl = null,    // No equivalent for albums.
                },
                DrillDownScrapeConfig = null,   // Not applicable here because root tracks have album metadata.
                DrillDownMatchSource = CreateHtmlAttributeScrapeItem("//div[@class='search-header clearfix']", "class"),
                DrillDownMatchValue = "search-header clearfix"
            };

            result.BaseDatasourceURLs = new List<string>
                                            {
                                                // Be careful changing this... __GenreString__ is replaced by 'GetNextUrl'
                                                // so strings like 'query' will break the scraping process.
                                                "https://bleep.com/stream/__GenreString__/page/1?_select-all-formats=&_format-digital=&format-digital=true&_format-vinyl=&_format-cd=&_format-cassette="
                                            };
            result.BaseSearchURL = "https://bleep.com/search/query?q=__LOOSETERM__";
            result.RecheckPricesFields = "title";
            result.IgnoreGenreWhenSearching = false;
            result.BaseDatasourceDomain = "https://bleep.com";
            result.IsAlbumBased = true;
            result.UseDifferentURLsPerGenre = true;
            result.UserAgent = ApplicationLogic.UserAgentString;
            // One fractional-second digit is expected after the seconds.
            result.DateFormat = "yyyy-MM-dd HH:mm:ss.f";
            result.TaxRate = 0.0;
            result.LosslessWeighting = 0.46;
            result.LosslessChargeType = LosslessChargeType.Surcharge;
            result.LossyFormatKey = "320 MP3";
            result.LosslessFormatKey = "WAV";
            result.CurrencyNeedsSettingOnSession = false;
            result.CurrencyDefinitionType = CurrencyDefinitionTypes.Dynamic;
            result.CanUseShoppingCart = true;
            result.MaxPreviewBytes = 3000000; // Some tracks are up to 3Mb, and we limit to reject too big ones, but also reduces bandwidth used...
            result.PreviewDomain = "cloudfront.net";

            // Sometimes previews are supplied as m4a files? Previews are 96kbpm
            result.RelaxPreviewMediaRestrictions = true;
            result.TimeSensitivePreviews = true;

            // Releases are the ReleaseProduct li nodes. Paging rewrites the /page/N path segment,
            // which the base URL starts at /page/1.
            result.AlbumScrapeConfig.RootAlbumsArrayPath = CreateHtmlNodeScrapeItem("//li[@data-type='ReleaseProduct']");
            result.AlbumScrapeConfig.RootAlbumsNextPageUrl = CreateFixedValueItem("currentpage:pattern=/page/__PAGENUMBER__");

            // The release link is both flagged CompleteAsUrl and given a leading "complete-as-url"
            // step before the fetch. The fetched release page becomes the source for the track
            // items.
            result.AlbumScrapeConfig.AlbumBasedTrackInfoUrl = CreateHtmlAttributeScrapeItem(".//dd[@class='release-title']/a", "href");
            result.AlbumScrapeConfig.AlbumBasedTrackInfoUrl.CompleteAsUrl = true;
            result.AlbumScrapeConfig.AlbumBasedTrackInfoUrl.PostProcessing = new List<PostProcess>
            {
                new PostProcess("complete-as-url", "", ""),
                new PostProcess("get-from-url", "raw-response", "")
            };
            // Default 'HtmlScrapeConfig' values here are those that only need to be set once per album based TrackInfo scrape.
            result.HtmlScrapeConfig.Title = CreateHtmlNodeScrapeItem(".//span[@itemprop='name']");
            result.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;

            // Absolute XPath, read against the whole release page because UseFullDocumentSource is
            // set.
            result.HtmlScrapeConfig.FromReleaseTitle = CreateHtmlNodeScrapeItem("//dd[@class='release-title' and @itemprop='name']");
            result.HtmlScrapeConfig.FromReleaseTitle.UseFullDocumentSource = true;

            // Takes its value from the current URL rather than from page content.
            result.HtmlScrapeConfig.MoreInfoUrl = CreateCurrentUrlScrapeItem();

            result.HtmlScrapeConfig.Artist = CreateHtmlNodeScrapeItem(".//a[@itemprop='byArtist']");
            result.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;

            // Default TrackDataHtmlScrapeConfig values here are those that cannot come from track metadata.
            result.HtmlScrapeConfig.PublishingLabel = CreateHtmlNodeScrapeItem("//dd[@class='label']/a");
            result.HtmlScrapeConfig.ReleaseDate = CreateHtmlAttributeScrapeItem("//meta[@property='music:release_date']", "content");
            result.HtmlScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem("//img[@itemprop='image']", "src");

            // Read from the track node itself ("."), whose data-id attribute identifies the track.
            result.HtmlScrapeConfig.CatalogueNumber = CreateHtmlAttributeScrapeItem(".", "data-id");

            // The release's data-id fills {0} in the Mask. An id of 555 gives a path ending
            // 555-1-__TRACKNUMBER__ before the track-number token is filled in. "resolve-mask"
            // builds the URL, and the DelayedScrape later fetches it and keeps the raw response as
            // the preview value.
            result.HtmlScrapeConfig.PreviewUrl = CreateHtmlAttributeScrapeItem(".//a[@data-type='ReleaseProduct']", "data-id");
            result.HtmlScrapeConfig.PreviewUrl.Mask = "https://bleep.com/player/resolve/{0}-1-__TRACKNUMBER__";
            result.HtmlScrapeConfig.PreviewUrl.PostProcessing = new List<PostProcess> { new PostProcess("resolve-mask", "", "") };
            result.HtmlScrapeConfig.PreviewUrl.DelayedScrape = CreateRawSourceScrapeItem();
            result.HtmlScrapeConfig.PreviewUrl.DelayedScrape.PostProcessing = new List<PostProcess> { new PostProcess("get-from-url", "raw-response", "") };

            // Price comes from the first entry of the product-formats list.
            result.HtmlScrapeConfig.Price = CreateHtmlNodeScrapeItem(".//ul[contains(@class, 'product-formats')]/li[1]/a");

            result.HtmlScrapeConfig.Genres = CreateHtmlNodeScrapeItem("//ul[@class='tag-list']/li/a");
            result.HtmlScrapeConfig.Genres.MultiValue = true;


            result.ValidateGenres = true;

            return result;
        }

        /// <summary>
        /// Album-based HTML config. The new-releases listing gives product divs, and each product's
        /// tracklist is fetched by its ID. Track items read the tracklist anchors' data attributes,
        /// while label, date, cover and genre are read from the listing's product node.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultBoomkatConfig()
        {
            var result = new TrackDatasourceConfig
            {
                ConfigurationVersion = 2,
                CodeVersionRequired = "1.20.1.0",
                AvailableGenres = new SerializableDictionary<string, string>
                {
                    {"Basic Channel / Dub Techno", "62"},
                    {"Beats / Hip Hop", "54"},
                    {"Dark Ambient / Drone / Metal", "57"},
                    {"Disco / Boogie / Funk", "45"},
                    {"Dub / Reggae", "55"},
                    {"Early Electronic / Soundtracks", "51"},
                    {"Electronic", "46"},
                    {"Extreme / Noise / Computer Music", "56"},
                    {"Folk / Roots", "60"},
                    {"Grime / Fwd", "52"},
                    {"Indie / Alternative", "49"},
                    {"Industrial / Wave / Electro", "47"},
                    {"Jazz / Fusion", "58"},
                    {"Jungle / Footwork", "50"},
                    {"Modern Classical / Ambient", "44"},
                    {"Techno / House", "48"},
                    {"World", "53"}
                },
                Name = "Boomkat",
                Label = "Boomkat",
                Description = "Tracks from Boomkat",
                // Default TrackDataAlbumScrapeConfig values here are those that need to be set for albums (e.g. when scraping root tracks or chart content)
                AlbumScrapeConfig = new TrackDataAlbumScrapeConfig(),
                // Default TrackDataHtmlScrapeConfig values here are those that need to be set whenever scraping root tracks or chart content.
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                {
                    RootTracksElementXPath = "//div[contains(@class,' track ')]", // Note need to stop elements that match 'this track' (unavailable tracks) as well as e.g. 'track drm_unencumbered'
                    NextPageUrl = null,    // No equivalent for albums.
                },
                DrillDownScrapeConfig = null,   // Not applicable here because root tracks have album metadata.
                DrillDownMatchSource = CreateHtmlAttributeScrapeItem("//div[@class='search-header clearfix']", "class"),
                DrillDownMatchValue = "search-header clearfix"
            };

            // The URL has no __GenreString__ slot, so one listing URL serves all genres, and
            // UseDifferentURLsPerGenre is false below.
            result.BaseDatasourceURLs = new List<string> { "https://boomkat.com/new-releases?per_page=100&q[format]=Download&q[status]=in-stock" };
            result.BaseSearchURL = "https://boomkat.com/products?per_page=100&q[keywords]=__LOOSETERM__";
            result.IgnoreGenreWhenSearching = false;
            result.BaseDatasourceDomain = "https://boomkat.com";
            result.IsAlbumBased = true;
            // NOTE: For Boomkat changing the genre in the URL also changes the genre on the underlying tracks so they need to be byt genre because we can't work out which genre to set from track metadata...

            // The Boomkat PerRequest price from 'PricesGBP' is only available from the 'fullitemdetails' page, which would involve
            // another page request per track - not ideal. Boomkat only dispalys one price per track anyway...
            result.RecheckPricesFields = "artist";    
            result.UseDifferentURLsPerGenre = false;
            result.UserAgent = ApplicationLogic.UserAgentString;
            // Full month names, as in "dd MMMM yyyy".
            result.DateFormat = "dd MMMM yyyy";
            result.TaxRate = 0.0;
            result.LosslessWeighting = 0.104;
            result.LosslessChargeType = LosslessChargeType.Surcharge;
            result.LossyFormatKey = "320 MP3";
            result.LosslessFormatKey = "WAV";
            result.CurrencyNeedsSettingOnSession = false;
            result.CurrencyDefinitionType = CurrencyDefinitionTypes.Fixed;
            result.FixedCurrencyCode = "GBP";
            // 'Three clicks' to the shopping cart... and no login needed as yet.
            result.CanUseShoppingCart = true;

            // Paging follows the next link's href, completed to an absolute URL, rather than a
            // page-number directive.
            result.AlbumScrapeConfig.RootAlbumsArrayPath = CreateHtmlNodeScrapeItem("//div[@class='listing2__product']");
            result.AlbumScrapeConfig.RootAlbumsNextPageUrl = CreateHtmlAttributeScrapeItem("//span[@class='next']/a", "href");
            result.AlbumScrapeConfig.RootAlbumsNextPageUrl.CompleteAsUrl = true;

            // The tracklist ID fills {0} in the Mask, and the built URL is fetched for its raw
            // response.
            result.AlbumScrapeConfig.AlbumBasedTrackInfoUrl = CreateHtmlAttributeScrapeItem(".//div[@class='actions']/a", "data-tracklist-id");
            result.AlbumScrapeConfig.AlbumBasedTrackInfoUrl.Mask = "https://boomkat.com/tracklist/{0}";
            result.AlbumScrapeConfig.AlbumBasedTrackInfoUrl.PostProcessing = new List<PostProcess> { new PostProcess("get-from-url", "raw-response", "") };
            // Default 'HtmlScrapeConfig' values here are those that only need to be set once per album based TrackInfo scrape.
            result.HtmlScrapeConfig.Title = CreateHtmlAttributeScrapeItem(".//a", "data-name");
            result.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;

            result.HtmlScrapeConfig.FromReleaseTitle = CreateHtmlNodeScrapeItem("//span[@class='album-title']");
            // Flagged to read from the rewritten parent album source. The items below that set
            // UseParentAlbumItemSource read the listing's product node instead of the tracklist
            // anchor.
            result.HtmlScrapeConfig.FromReleaseTitle.UseRewrittenParentAlbumItemSource = true;

            result.HtmlScrapeConfig.MoreInfoUrl = CreateHtmlAttributeScrapeItem(".//a", "data-product-url");
            result.HtmlScrapeConfig.MoreInfoUrl.CompleteAsUrl = true;

            result.HtmlScrapeConfig.Artist = CreateHtmlAttributeScrapeItem(".//a", "data-artist");
            result.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
            
            // Default TrackDataHtmlScrapeConfig values here are those that cannot come from track metadata.
            result.HtmlScrapeConfig.PublishingLabel = CreateHtmlNodeScrapeItem(".//span[@class='catnum']/following-sibling::span/a");
            result.HtmlScrapeConfig.PublishingLabel.UseParentAlbumItemSource = true;

            // Walks up to the parent div, then to a preceding sibling div whose class contains
            // date-header, which holds the date text.
            result.HtmlScrapeConfig.ReleaseDate = CreateHtmlNodeScrapeItem("./parent::div/preceding-sibling::div[contains(@class,'date-header')]");
            result.HtmlScrapeConfig.ReleaseDate.UseParentAlbumItemSource = true;

            result.HtmlScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem(".//div[@class='img']/a/img", "src");
            result.HtmlScrapeConfig.CoverUrl.UseParentAlbumItemSource = true;
            
            result.HtmlScrapeConfig.CatalogueNumber = CreateHtmlAttributeScrapeItem(".//a", "data-audio-player-track");

            result.HtmlScrapeConfig.PreviewUrl = CreateHtmlAttributeScrapeItem(".//a", "data-audio-url");
                                                                              
            result.HtmlScrapeConfig.Price = CreateHtmlAttributeScrapeItem(".//a", "data-format_mp3_price");

            result.HtmlScrapeConfig.Genres = CreateHtmlNodeScrapeItem(".//span[@class='genre']/a");
            result.HtmlScrapeConfig.Genres.UseParentAlbumItemSource = true;
            // Genre text from the parent product node is run through "capitalise".
            result.HtmlScrapeConfig.Genres.PostProcessing = new List<PostProcess> { new PostProcess("capitalise", "", "") };

            // Taken after every HtmlScrapeConfig item above has been set, so the drill-down config
            // starts from all of them, and only its ReleaseDate is then replaced.
            result.DrillDownScrapeConfig = ObjectCopier.Clone(result.HtmlScrapeConfig);
            // Must be URL compatible [e.g. .../track-title-by-artist-1702293] as it's the URL containing this info.
            result.DrillDownScrapeConfig.ReleaseDate = CreateHtmlAttributeScrapeItem(".//a[@class='full-product-details']", "href");
            // The href is completed, fetched and parsed as HTML for the data-release-date
            // attribute. This item's own DateFormat, yyyy-MM-dd, is set alongside the config-level
            // dd MMMM yyyy.
            result.DrillDownScrapeConfig.ReleaseDate.UseParentAlbumItemSource = true;
            result.DrillDownScrapeConfig.ReleaseDate.CompleteAsUrl = true;
            result.DrillDownScrapeConfig.ReleaseDate.DateFormat = "yyyy-MM-dd";
            result.DrillDownScrapeConfig.ReleaseDate.PostProcessing = new List<PostProcess> { new PostProcess("get-from-url", "parse-html", "", CreateHtmlAttributeScrapeItem(".//a[@data-release-date]", "data-release-date")) };
            return result;
        }

        /// <summary>
        /// JSON config over a single compilation endpoint. Track items read fields of each project,
        /// the release date is derived from an age in seconds, and preview and info URLs are built
        /// from the project ID. Search, price recheck and cart use are switched off.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultDubseedConfig()
        {
            var result = new TrackDatasourceConfig
            {
                ConfigurationVersion = 1,
                CodeVersionRequired = "1.9.1.1",
                Name = "Dubseed",
                Label = "Dubseed",
                Description = "Tracks from Dubseed",
                AvailableGenres = new SerializableDictionary<string, string>
                {
                    { "Electronic", "1" },
                    { "House", "2" },
                    { "Hip-Hop/Rap", "3" },
                    { "Trance", "4" },
                    { "Instrumental", "5" },
                    { "Other", "6" },
                    { "Downtempo", "7" },
                    { "Trap", "8" },
                    { "Breakbeat", "9" },
                    { "Drum and Bass", "10" },
                    { "Electroacoustic", "11" }
                },
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                {
                    RootTracksElementXPath = "//div[@class='full-project ng-scope']",
                    NextPageUrl = null,
                }
            };

            // A fixed URL with no genre slot. The genre map above is still supplied, and Genres
            // below is read from each track.
            result.BaseDatasourceURLs = new List<string> { "https://www.dubseed.com/player/projects/compilation/2" };
            result.BaseSearchURL = "";
            result.IgnoreGenreWhenSearching = false;    // Can't find any other way to get genres... :(
            result.GetGenreFromCurrent = false;
            result.UseDifferentURLsPerGenre = false;
            result.BaseDatasourceDomain = "https://www.dubseed.com/";
            result.UserAgent = ApplicationLogic.UserAgentString;
            // In a .NET custom format, quoted text is literal, so the expected text carries %2f,
            // the URL encoding of "/", between day, month and year.
            result.DateFormat = "dd'%2f'MM'%2f'yyyy";
            result.UseAffiliateTag = false;
            result.TaxRate = 0.0;
            result.LosslessWeighting = 0;
            result.LosslessChargeType = LosslessChargeType.None;
            // Only StemLossless is listed, while the lossy, lossless and stem format keys are all
            // set.
            result.AvailableFormats = new List<APICommon.TrackDatasourceConfig.ValidMusicFormat> { APICommon.TrackDatasourceConfig.ValidMusicFormat.StemLossless };
            result.LossyFormatKey = "mp3";
            result.LosslessFormatKey = "wav";
            result.LossyStemFormatKey = "stem-lossy";
            result.LosslessStemFormatKey = "stem-lossless";
            result.CurrencyNeedsSettingOnSession = false;
            result.CurrencyDefinitionType = CurrencyDefinitionTypes.Fixed;
            result.FixedCurrencyCode = "USD";
            result.CartRequiresLogin = true;
            result.CartLoggedInString = "Profile";
            result.CartLoginURL = "https://www.dubseed.com/users/sign_in";
            result.ViewCartURL = "https://www.dubseed.com/cart";
            // __CATNO__ is where the catalogue ID goes in the add-to-cart path.
            result.AddToCartURL = "https://www.dubseed.com/projects/__CATNO__/addtocart";
            result.AddToCartIsPost = false;
            result.AddToCartSuppressAffiliateTag = true;
            result.AddToCartCustomHeaders = new List<string> { "Accept-Language: en-US,en;q=0.5", "Accept-Encoding: gzip, deflate, br" };
            result.AddToCartClientAccepts = "application/json, text/plain, */*";
            result.AddToCartReferer = ApplicationLogic.RefererString;
            result.SupressStampingViewCartURL = true;
            result.AddToCartInBrowser = false;
            result.CartIsMultiItemCapable = false;
            // Can't actually do these things
            result.CanSearch = false;
            result.MaxSearchPagesToFetch = 2;
            result.CanRecheckPrices = false;
            result.CanGetLatest = true;
            result.CanUseShoppingCart = false;
            result.FindFriendly = false;

            result.HtmlScrapeConfig.Artist = CreateJsonPathScrapeItem("user.name");
            result.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
            // Removes the "By " that precedes the name in user.name.
            result.HtmlScrapeConfig.Artist.PostProcessing = new List<PostProcess> { new PostProcess("replace", "By ", "") };  // Could be 'Various Artists' - multiple authors...

            result.HtmlScrapeConfig.Title = CreateJsonRootNodeScrapeItem("track_name");
            result.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;    // 'Everything & Nothing', 'Sh&t'

            // The "CatNumber" value with Prefix in front. This depends on CatalogueNumber below
            // being scraped from id.
            result.HtmlScrapeConfig.MoreInfoUrl = CreateOtherValueItem("CatNumber");
            result.HtmlScrapeConfig.MoreInfoUrl.Prefix = "https://www.dubseed.com/project/";
            
            result.HtmlScrapeConfig.PublishingLabel = CreateFixedValueItem("Unknown");

            result.HtmlScrapeConfig.Genres = CreateJsonPathScrapeItem("genre.name");

            result.HtmlScrapeConfig.ReleaseDate = CreateJsonRootNodeScrapeItem("age");
            // "age" is a count of seconds that the step counts back from now. An age of 86400
            // gives a date one day before the scrape.
            result.HtmlScrapeConfig.ReleaseDate.PostProcessing = new List<PostProcess> { new PostProcess("convert-timespan", "seconds", "now-backwards-to-date") };

            result.HtmlScrapeConfig.CatalogueNumber = CreateJsonRootNodeScrapeItem("id");
            
            // The "CatNumber" value goes after the prefix and is completed to a full URL. The
            // project JSON is fetched, tracks.0.wave_url_mp3 is read, and "takebefore" with "?"
            // cuts off any query string.
            result.HtmlScrapeConfig.PreviewUrl = CreateOtherValueItem("CatNumber");
            result.HtmlScrapeConfig.PreviewUrl.Prefix = "/player/project/";
            result.HtmlScrapeConfig.PreviewUrl.CompleteAsUrl = true;
            result.HtmlScrapeConfig.PreviewUrl.PostProcessing = new List<PostProcess>
            {
                new PostProcess("get-from-url", "parse-json", "tracks.0.wave_url_mp3"),
                new PostProcess("takebefore", "?", "")
            };

            result.HtmlScrapeConfig.CoverUrl = CreateJsonRootNodeScrapeItem("jacket_url");

            result.HtmlScrapeConfig.Price = CreateJsonRootNodeScrapeItem("price");
            // Price arrives as a whole number and is divided by 100, so 199 becomes 1.99.
            result.HtmlScrapeConfig.Price.PostProcessing = new List<PostProcess> { new PostProcess("math", "divide", "100") };

            return result;
        }

        /// <summary>
        /// Track-listing HTML config. Each productlist widget container is one track, paging
        /// follows the right-arrow link, and most fields are read relative to that container.
        /// Charts and URL-based cart adding are set up. JunoDownloadStems starts from a fresh copy
        /// of this default.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultJunoConfig()
        {
            var result = new TrackDatasourceConfig
            {
                ConfigurationVersion = 8,
                CodeVersionRequired = "1.21.0.0",
                AvailableGenres = new SerializableDictionary<string, string>
                {
                    {"Ambient/Drone", "ambient-drone"},
                    {"Balearic/Downtempo", "downtempo"},
                    {"Bass", "bass"},
                    {"Breakbeat", "breakbeat"},
                    {"Broken Beat/Nu Jazz", "broken-beat"},
                    {"Classics/Ska", "reggae-classics"},
                    {"Coldwave/Synth", "coldwave-synth"},
                    {"Dancehall/Ragga", "dancehall-reggae"},
                    {"Disco/Nu-Disco", "disco"},
                    {"DJ Tools", "dj-tools"},
                    {"Drum And Bass", "drumandbass"},
                    {"Dubstep", "dubstep"},
                    {"Deep Dubstep", "deep-dubstep"},
                    {"Deep House", "deep-house"},
                    {"Dirty Dubstep/Trap/Grime", "dirty-heavy-dubstep"},
                    {"Dub", "dub-reggae"},
                    {"EDM", "edm"},
                    {"Electro", "electro"},
                    {"Electro House", "electro-house"},
                    {"Euro Dance/Pop Dance", "dance-pop"},
                    {"Experimental/Electronic", "experimental-electronic"},
                    {"Footwork/Juke", "footwork-juke"},
                    {"Funk Soul & Jazz", "funk-soul-jazz"},
                    {"Funk", "funk-reissues"},
                    {"Funky/Club House", "funky-club-house"},
                    {"Gabba", "gabba"},
                    {"Hardcore/style", "hardcore"},
                    {"Hard House", "hard-house"},
                    {"Hardstyle", "hardstyle"},
                    {"Hard Techno", "hard-techno"},
                    {"Hard Trance", "hard-trance"},
                    {"Hip Hop/R&B", "hip-hop"},
                    {"House", "house"},
                    {"Indie", "indie"},
                    {"Industrial/Noise", "industrial-noise"},
                    {"International", "international"},
                    {"Jazz", "jazz"},
                    {"Leftfield", "leftfield"},
                    {"Minimal/Tech House", "minimal-tech-house"},
                    {"Pop", "pop"},
                    {"Pop Trance", "pop-trance"},
                    {"Progressive House", "progressive-house"},
                    {"Psy/Goa Trance", "psy-goa-trance"},
                    {"Reggae", "reggae"},
                    {"Rock", "rock"},
                    {"Roots/Lovers Rock", "roots-reggae"},
                    {"Scouse House", "scouse-house"},
                    {"Soul", "soul"},
                    {"Soundtracks", "soundtrack"},
                    {"Techno", "techno-music"},
                    {"Trance", "trance-music"},
                    {"UK Garage", "4x4-garage"},
                    {"UK Hardcore", "uk-hardcore"},
                    {"Uplifting Trance", "uplifting-trance"},
                    {"50s/60s", "50s-60s-rocknroll-rhythmandblues"}
                },
                Name = "JunoDownload",
                Label = "Juno Download",
                Description = "Tracks from Juno Download",
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                {
                    RootTracksElementXPath = "//div[@class='productlist_widget_container']",
                    NextPageUrl = CreateHtmlAttributeScrapeItem(".//div[@class='product_pagin']/a[@class='pl_rightarrow']", "href")
                }
            };

            // The genre value is spliced between the domain and /eight-weeks/tracks/. The query
            // string matches FetchUrlQueryParameters below.
            result.BaseDatasourceURLs = new List<string> { "http://www.junodownload.com/" + "__GenreString__" + "/eight-weeks/tracks/?torder=date_down&items_per_page=500&track_sale_format=mp3_192" };
            result.BaseChartURLs = new List<string> { "https://www.junodownload.com/__GenreString__/charts/bestsellers/this-week/tracks/?items_per_page=100&track_sale_format=mp3_192" };
            result.BaseSearchURL = "http://www.junodownload.com/search/?q[all][0]=__LOOSETERM__&solrorder=&submit-search=SEARCH&list_view=tracks&torder=date_down&items_per_page=500&track_sale_format=mp3_192";
            result.FetchUrlQueryParameters = "torder=date_down&items_per_page=500&track_sale_format=mp3_192";
            result.IgnoreGenreWhenSearching = false;
            result.GetGenreFromCurrent = true;
            result.BaseDatasourceDomain = "http://www.junodownload.com";
            result.UserAgent = ApplicationLogic.UserAgentString;
            // Abbreviated month name and two-digit year.
            result.DateFormat = "dd MMM yy";
            // AffiliateTag "ref" and AffiliateId go together. UseAffiliateTag turns them on, and
            // MoreInfoUrl sets AddAffiliateTag further down.
            result.AffiliateId = "YOUR_JUNO_AFFILIATE_ID";
            result.AffiliateTag = "ref";
            result.UseAffiliateTag = true;
            result.TaxRate = 0.0;
            // Absolute charge type with weighting 1.99, where most configs here use Surcharge with
            // a fraction.
            result.LosslessWeighting = 1.99;
            result.LosslessChargeType = LosslessChargeType.Absolute;
            result.LossyFormatKey = "mp3_192";
            result.LosslessFormatKey = "wav";
            result.CurrencyNeedsSettingOnSession = false;
            result.CurrencyDefinitionType = CurrencyDefinitionTypes.Dynamic;
            result.CartRequiresLogin = false;
            result.CartLoginURL = "http://www.junodownload.com/cart/";
            result.ViewCartURL = "http://www.junodownload.com/cart/";
            // __CATNO__ and __FORMAT__ are the slots in this add URL. The format keys set above
            // are mp3_192 and wav.
            result.AddToCartURL = "http://www.junodownload.com/cart/add/__CATNO__/?track_sale_format=__FORMAT__";
            result.CanGetCharts = true;
            result.ChartTitle = "Juno Top 100 Bestsellers";

            // The next-page href contains HTML entities such as &amp;, which must be decoded
            // before the URL is requested.
            result.HtmlScrapeConfig.NextPageUrl.DecodeHtmlEntities = true;

            result.HtmlScrapeConfig.Title = CreateHtmlNodeScrapeItem(".//div[@class='productlist_widget_product_title']/span[@class='jq_highlight pwttext']/a");
            result.HtmlScrapeConfig.FromReleaseTitle = CreateHtmlNodeScrapeItem(".//div[@class='productlist_widget_product_from_release']/span/a");
            result.HtmlScrapeConfig.MoreInfoUrl = CreateHtmlAttributeScrapeItem(".//div[@class='productlist_widget_product_title']/span[@class='jq_highlight pwttext']/a", "href");
            result.HtmlScrapeConfig.MoreInfoUrl.CompleteAsUrl = true;
            result.HtmlScrapeConfig.MoreInfoUrl.AddAffiliateTag = true;
            result.HtmlScrapeConfig.Artist = CreateHtmlNodeScrapeItem(".//div[@class='productlist_widget_product_artists']/span[@class='jq_highlight pwttext']/a");
            result.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
            // Artist text is flagged so that comma-separated name parts are switched around.
            result.HtmlScrapeConfig.Artist.SwitchCommaSeparatedNameParts = true;

            result.HtmlScrapeConfig.PublishingLabel = CreateHtmlNodeScrapeItem(".//div[@class='productlist_widget_product_label']/span[@class='jq_highlight pwttext']/a");
            result.HtmlScrapeConfig.PublishingLabel.DecodeHtmlEntities = true;
            result.HtmlScrapeConfig.ReleaseDate = CreateHtmlNodeScrapeItem(".//div[@class='productlist_widget_product_preview_buy_tracks']/span");

            result.HtmlScrapeConfig.CatalogueNumber = CreateHtmlAttributeScrapeItem(".//div[@class='productlist_widget_buy_tracks']/a", "name");
            // The anchor name loses "buy_" and has "-" turned into "/", so buy_123-4 becomes
            // 123/4.
            result.HtmlScrapeConfig.CatalogueNumber.PostProcessing = new List<PostProcess>
            {
                new PostProcess("replace", "buy_", ""),
                new PostProcess("replace", "-", "/")
            };

            result.HtmlScrapeConfig.PreviewUrl = CreateHtmlAttributeScrapeItem(".//div[@class='productlist_preview']/a", "href");

            result.HtmlScrapeConfig.Price = CreateHtmlNodeScrapeItem(".//div[@class='productlist_widget_price_tracks']");
            // Removes "from" out of the price text, so "from £1.49" becomes " £1.49".
            result.HtmlScrapeConfig.Price.PostProcessing = new List<PostProcess> { new PostProcess("replace", "from", "") };

            // Two attribute names joined by "|". The chain then swaps /75/ for /150/ and drops
            // -TN, so a path ending .com/75/X-TN.jpg becomes .com/150/X.jpg.
            result.HtmlScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem(".//div[@class='productlist_widget_product_image productimage']/a/img", "rel|src");
            result.HtmlScrapeConfig.CoverUrl.PostProcessing = new List<PostProcess>
            {
                new PostProcess("replace", ".com/75/", ".com/150/"),
                new PostProcess("replace", "-TN.jpg", ".jpg")
            };

            result.HtmlScrapeConfig.Bpm = CreateHtmlNodeScrapeItem(".//span[@class='bpm-value']");
            // "take-just-numbers" with "from-start" is applied to the BPM text.
            result.HtmlScrapeConfig.Bpm.PostProcessing = new List<PostProcess> { new PostProcess("take-just-numbers", "from-start", "") };

            return result;
        }

        /// <summary>
        /// Reuses a fresh Juno default and changes the listing to the stems path, the formats and
        /// the charge type, and turns off search, charts and price recheck. The affiliate and cart
        /// settings are inherited. Version 5 is compared only with a stored JunoDownloadStems copy,
        /// so Juno edits reach installs that already hold one only when this number rises too.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultJunoStemsConfig()
        {
            TrackDatasourceConfig result = CreateDefaultJunoConfig();

            result.ConfigurationVersion = 5;
            result.Name = "JunoDownloadStems";
            result.Label = "Juno Download Stems";
            result.Description = "Stem tracks from Juno Download";
            result.BaseDatasourceURLs = new List<string> { "http://www.junodownload.com/" + "__GenreString__" + "/stems/tracks/?torder=date_down&items_per_page=500&track_sale_format=mp3_192" };
            result.BaseSearchURL = "";
            result.CanSearch = false;
            result.CanGetCharts = false;
            result.CanRecheckPrices = false;
            result.AvailableFormats = new List<APICommon.TrackDatasourceConfig.ValidMusicFormat> { APICommon.TrackDatasourceConfig.ValidMusicFormat.StemLossy, APICommon.TrackDatasourceConfig.ValidMusicFormat.StemLossless };
            result.LossyStemFormatKey = "stem-lossy";
            result.LosslessStemFormatKey = "stem-lossless";
            result.LosslessWeighting = 0;
            result.LosslessChargeType = LosslessChargeType.None;

            return result;
        }

        /// <summary>
        /// API-based JSON config. The tracks endpoint returns a "collection" array and a next_href
        /// link used for paging. Previews are resolved through a second JSON request, the price is
        /// fixed at 0, and a stop marker on the downloadable field ends scraping.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultSoundcloudConfig()
        {
            // Declared once, so the listing, search and preview-stream URLs all carry the same
            // value.
            var clientId = "YOUR_SOUNDCLOUD_CLIENT_ID";
            var result = new TrackDatasourceConfig
            {
                ConfigurationVersion = 2,
                CodeVersionRequired = "1.16.1.0",
                Name = "Soundcloud",
                Label = "Soundcloud",
                Description = "Tracks from Soundcloud",
                AvailableGenres = new SerializableDictionary<string, string>
                {
                    {"Ambient", "Ambient"},
                    {"Downtempo", "Downtempo"},
                    {"Bass", "Bass"},
                    {"Breakbeat", "Breakbeat"},
                    {"Disco", "Disco"},
                    {"DJ Tools", "DJ Tools"},
                    {"Drum And Bass", "Drum And Bass"},
                    {"Dubstep", "Dubstep"},
                    {"Deep House", "Deep House"},
                    {"EDM", "EDM"},
                    {"Electro", "Electro"},
                    {"Electronic", "Electronic"},
                    {"Funk", "Funk"},
                    {"Gabba", "Gabba"},
                    {"Garage", "Garage"},
                    {"Goa Trance", "Goa Trance"},
                    {"Hardcore", "Hardcore"},
                    {"Hard House", "Hard House"},
                    {"Hip Hop", "Hip Hop"},
                    {"House", "House"},
                    {"Indie", "Indie"},
                    {"Jazz", "Jazz"},
                    {"Leftfield", "Leftfield"},
                    {"Tech House", "Tech House"},
                    {"Pop", "Pop"},
                    {"Progressive House", "Progressive House"},
                    {"Reggae", "Reggae"},
                    {"Rock", "Rock"},
                    {"Soul", "Soul"},
                    {"Techno", "Techno"},
                    {"Trance", "Trance"}
                },
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                {
                    RootTracksElementXPath = null, // All data is in a JSON record
                    RootTracksPath = CreateJsonRootNodeScrapeItem("collection"),
                    NextPageUrl = CreateJsonRootNodeScrapeItem("next_href"),   // In some cases this URL is HTML-coded...
                }
            };

            // The genre goes in genres=, results are ordered by created_at, and up to 200 come per
            // request.
            result.BaseDatasourceURLs = new List<string> { "https://api.soundcloud.com/tracks?client_id=" + clientId + "&app_version=1482419121&genres=__GenreString__&order=created_at&limit=200&linked_partitioning=1" };
            result.BaseSearchURL = "https://api.soundcloud.com/tracks?q=__LOOSETERM__&client_id=" + clientId + "&app_version=1482419121&order=created_at&limit=200&linked_partitioning=1";
            result.IgnoreGenreWhenSearching = false;
            result.GetGenreFromCurrent = false;
            result.StopWhenOlderTrackFound = false; // Not always sorted by date
            result.BaseDatasourceDomain = "https://api.soundcloud.com/";
            result.UserAgent = ApplicationLogic.UserAgentString;
            result.DateFormat = "yyyy/MM/dd";
            result.CartRequiresLogin = false;
            result.CartLoginURL = "";
            result.ViewCartURL = "";
            result.AddToCartURL = "";
            result.CanUseShoppingCart = true;
            result.FixedCurrencyCode = "GBP";

            // The URL is then made up from "next_href" - In some cases this URL is HTML-coded...
            result.HtmlScrapeConfig.NextPageUrl.PostProcessing = new List<PostProcess> { new PostProcess("replace", "\\/", "/") };

            result.HtmlScrapeConfig.Artist = CreateJsonPathScrapeItem("user.username");

            result.HtmlScrapeConfig.Title = CreateJsonRootNodeScrapeItem("title");

            result.HtmlScrapeConfig.MoreInfoUrl = CreateJsonRootNodeScrapeItem("permalink_url");
            // JSON-escaped slashes are restored, so \/ becomes /. NextPageUrl, ReleaseDate, the
            // preview URL and CoverUrl use the same step.
            result.HtmlScrapeConfig.MoreInfoUrl.PostProcessing = new List<PostProcess> { new PostProcess("replace", "\\/", "/") };

            result.HtmlScrapeConfig.PublishingLabel = CreateFixedValueItem("Soundcloud");

            result.HtmlScrapeConfig.Genres = CreateJsonRootNodeScrapeItem("genre");

            result.HtmlScrapeConfig.ReleaseDate = CreateJsonRootNodeScrapeItem("created_at");
            // After unescaping, the date text is read with the yyyy/MM/dd DateFormat above.
            result.HtmlScrapeConfig.ReleaseDate.PostProcessing = new List<PostProcess> { new PostProcess("replace", "\\/", "/") };

            result.HtmlScrapeConfig.CatalogueNumber = CreateJsonRootNodeScrapeItem("id");

            // Built from the "CatNumber" value: the prefix goes in front and the streams query,
            // carrying clientId, goes after. The DelayedScrape then fetches that JSON and reads
            // preview_mp3_128_url.
            result.HtmlScrapeConfig.PreviewUrl = CreateOtherValueItem("CatNumber");
            result.HtmlScrapeConfig.PreviewUrl.PostProcessing = new List<PostProcess>
            {
                new PostProcess("add-prefix", "https://api.soundcloud.com/i1/tracks/", ""),
                new PostProcess("add-suffix", "/streams?format=json&client_id=" + clientId + "&app_version=1482419121", "")
            };
            result.HtmlScrapeConfig.PreviewUrl.DelayedScrape = CreateRawSourceScrapeItem();
            result.HtmlScrapeConfig.PreviewUrl.DelayedScrape.PostProcessing = new List<PostProcess>
            {
                new PostProcess("get-from-url", "parse-json", "preview_mp3_128_url"),
                new PostProcess("replace", "\\/", "/")
            };
            
            // Only Lossy is offered, with "mp3" as its format key.
            result.AvailableFormats = new List<APICommon.TrackDatasourceConfig.ValidMusicFormat> { APICommon.TrackDatasourceConfig.ValidMusicFormat.Lossy };
            result.LossyFormatKey = "mp3";
            result.TimeSensitivePreviews = true;
            result.RelaxPreviewMediaRestrictions = true;
            result.PreviewDomain = "https://api.soundcloud.com";

            result.HtmlScrapeConfig.CoverUrl = CreateJsonRootNodeScrapeItem("artwork_url");
            result.HtmlScrapeConfig.CoverUrl.PostProcessing = new List<PostProcess> { new PostProcess("replace", "\\/", "/") };

            // A fixed price of "0" for every track.
            result.HtmlScrapeConfig.Price = CreateFixedValueItem("0");

            result.HtmlScrapeConfig.Bpm = CreateJsonRootNodeScrapeItem("bpm");
            
            // Stop when a track is not downloadable.
            var stopMarker = CreateJsonRootNodeScrapeItem("downloadable");
            // StopMatch is the text the downloadable field is compared against.
            stopMarker.StopMatch = "false";
            result.HtmlScrapeConfig.StopMarkers = new List<TrackDataItemConfig> { stopMarker };

            return result;
        }

        /// <summary>
        /// HTML track-list config. Each trackitem div is a track, paging follows the link after the
        /// active pagination item, and artist and title are split from one link text. Adding to the
        /// cart is a POST to a favourites endpoint, and BPM needs a second page fetch per track.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultSoundeoConfig()
        {
            var result = new TrackDatasourceConfig
            {
                ConfigurationVersion = 7,
                CodeVersionRequired = "1.20.1.0",
                Name = "Soundeo",
                Label = "Soundeo",
                Description = "Tracks from Soundeo",
                AvailableGenres = new SerializableDictionary<string, string>
                {
                    {"Breaks", "9"},
                    {"Chill Out", "10"},
                    {"Deep House", "12"},
                    {"DJ Tools", "16"},
                    {"Drum & Bass", "1"},
                    {"Dubstep", "18"},
                    {"Electro House", "17"},
                    {"Electronica", "3"},
                    {"Funk / R&B", "40"},
                    {"Glitch Hop", "49"},
                    {"Hard Dance", "8"},
                    {"Hardcore / Hard Techno", "2"},
                    {"Hip-Hop", "38"},
                    {"House", "5"},
                    {"Indie Dance / Nu Disco", "37"},
                    {"Minimal", "14"},
                    {"Pop / Rock", "39"},
                    {"Progressive House", "15"},
                    {"Psy-Trance", "13"},
                    {"Reggae / Dub", "41"},
                    {"Tech House", "11"},
                    {"Techno", "6"},
                    {"Trance", "7"},
                    {"Vocal", "46"},
                    {"World", "43"}
                },
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                {
                    RootTracksElementXPath = "//div[@class='trackitem']",
                    NextPageUrl = CreateHtmlAttributeScrapeItem(".//div[@class='pagination']/ul/li[@class='active']/following-sibling::li/a", "href")
                }
            };

            // Soundeo seems to show just 25 results in each page and the 'next' button uses URL encoding for 'index' parameter
            result.BaseDatasourceURLs = new List<string> {"https://soundeo.com/list/tracks?availableFilter=1&artistFilter=&labelFilter=&genreFilter=__GenreString__&timeFilter=0&bpmFilter=0,260&keyFilter=&modeFilter=1"};
            // Search restricts results with availableFilter=1. BaseVoteURL uses the same query
            // with availableFilter=0.
            result.BaseSearchURL = "https://soundeo.com/search?q=__LOOSETERM__&availableFilter=1";
            result.BaseVoteURL = "https://soundeo.com/search?q=__LOOSETERM__&availableFilter=0";
            result.IgnoreGenreWhenSearching = false;
            result.GetGenreFromCurrent = false;
            result.UseDifferentURLsPerGenre = false;
            result.BaseDatasourceDomain = "https://soundeo.com";
            // A fixed browser user-agent string, where the other configs use
            // ApplicationLogic.UserAgentString.
            result.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:49.0) Gecko/20100101 Firefox/49.0";
            result.DateFormat = "yyyy-MM-dd";
            result.AffiliateId = "YOUR_SOUNDEO_AFFILIATE_ID";
            result.AffiliateTag = "i";
            result.UseAffiliateTag = true;
            result.TaxRate = 0.0;
            result.LosslessWeighting = 0; 
            result.LosslessChargeType = LosslessChargeType.None;
            result.LossyFormatKey = "mp3";
            result.LosslessFormatKey = "wav";
            result.CurrencyNeedsSettingOnSession = false;
            result.CurrencyDefinitionType = CurrencyDefinitionTypes.Fixed;
            result.FixedCurrencyCode = "USD";
            result.CartRequiresLogin = true;
            result.CartLoggedInString = "top-menu-logout";
            result.CartLoginURL = "https://soundeo.com/account/favorites";
            result.ViewCartURL = "https://soundeo.com/account/favorites";
            // __CATNO__ fills the track ID into the favourites path that serves as the add-to-cart
            // action.
            result.AddToCartURL = "https://soundeo.com/tracks/favor/__CATNO__";
            result.AddToCartIsPost = true;
            result.AddToCartSuppressAffiliateTag = true;
            result.AddToCartCustomHeaders = new List<string>
            {
                "Accept-Language: en-US,en;q=0.5", 
                "X-Requested-With: XMLHttpRequest", 
                "Accept-Encoding: gzip, deflate"
            };
            result.AddToCartClientAccepts = "application/json, text/javascript, */*; q=0.01";
            result.AddToCartReferer = ApplicationLogic.RefererString;
            result.SupressStampingViewCartURL = true;
            result.AddToCartInBrowser = false;
            result.CartIsMultiItemCapable = false;
            result.CanSearch = true;
            result.MaxSearchPagesToFetch = 2;
            result.CanRecheckPrices = true;
            result.CanGetLatest = true;
            result.FindFriendly = true;

            // The next-page href is both completed as a URL and entity-decoded before it is
            // requested.
            result.HtmlScrapeConfig.NextPageUrl.CompleteAsUrl = true;
            result.HtmlScrapeConfig.NextPageUrl.DecodeHtmlEntities = true;

            result.HtmlScrapeConfig.Artist = CreateHtmlNodeScrapeItem(".//div[@class='info']/strong/a");
            result.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;
            // Artist and Title below read the same link text. Artist keeps the part before "-" and
            // Title the part after.
            result.HtmlScrapeConfig.Artist.PostProcessing = new List<PostProcess> { new PostProcess("takebefore", "-", "") };

            result.HtmlScrapeConfig.Title = CreateHtmlNodeScrapeItem(".//div[@class='info']/strong/a");
            result.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;
            result.HtmlScrapeConfig.Title.PostProcessing = new List<PostProcess> { new PostProcess("takeafter", "-", "") };

            result.HtmlScrapeConfig.FromReleaseTitle = CreateHtmlNodeScrapeItem(".//div[@class='info']/span/a");

            result.HtmlScrapeConfig.MoreInfoUrl = CreateHtmlAttributeScrapeItem(".//div[@class='info']/strong/a", "href");
            result.HtmlScrapeConfig.MoreInfoUrl.CompleteAsUrl = true;
            result.HtmlScrapeConfig.MoreInfoUrl.AddAffiliateTag = true;

            result.HtmlScrapeConfig.PublishingLabel = CreateHtmlNodeScrapeItem(".//div[@class='info']/span/a[2]");
            result.HtmlScrapeConfig.PublishingLabel.DecodeHtmlEntities = true;

            result.HtmlScrapeConfig.Genres = CreateHtmlNodeScrapeItem(".//div[@class='info']/span/a[3]");
            result.HtmlScrapeConfig.Genres.DecodeHtmlEntities = true;

            // The release date is the text node after the second i element in the info span.
            result.HtmlScrapeConfig.ReleaseDate = CreateHtmlNodeScrapeItem(".//div[@class='info']/span/i[2]/following-sibling::text()");

            result.HtmlScrapeConfig.CatalogueNumber = CreateHtmlAttributeScrapeItem(".//button", "data-track-id");

            result.HtmlScrapeConfig.PreviewUrl = CreateHtmlAttributeScrapeItem(".//button", "data-track-url");

            result.HtmlScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem(".//a[2]/img", "src");
            // The "http:" prefix is put before the src value, and "-30." is replaced by "-300." in
            // the file name.
            result.HtmlScrapeConfig.CoverUrl.Prefix = "http:";
            result.HtmlScrapeConfig.CoverUrl.PostProcessing = new List<PostProcess> { new PostProcess("replace", "-30.", "-300.") };

            // A fixed price of "0.50" for every track.
            result.HtmlScrapeConfig.Price = CreateFixedValueItem("0.50");

            // Bit ugly because the BPM isn't on the preview pages, as we're using the GET version rather than the browser clicked POST one.
            result.HtmlScrapeConfig.Bpm = CreateHtmlAttributeScrapeItem(".//div[@class='info']/strong/a", "href");
            // The info link is completed, that page is fetched and parsed as HTML, and BPM is read
            // from a fixed table cell.
            result.HtmlScrapeConfig.Bpm.PostProcessing = new List<PostProcess>
            {
                new PostProcess("complete-as-url", "", ""),
                new PostProcess("get-from-url", "parse-html", "", CreateHtmlNodeScrapeItem(".//div[@class='info']/table/tbody/tr[3]/td[4]/a"))
            };

            return result;
        }

        /// <summary>
        /// HTML track-list config. Each div carrying data-trid is a track, paging sets the page
        /// query parameter, and the release title and BPM each need a fetch of the track page.
        /// Previews come from a playlist script resolved later by a regex.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultTraxsourceConfig()
        {
            var result = new TrackDatasourceConfig
            {
                ConfigurationVersion = 4,
                CodeVersionRequired = "1.21.0.0",
                Name = "Traxsource",
                Label = "Traxsource",
                Description = "Tracks from Traxsource",
                AvailableGenres = new SerializableDictionary<string, string>
                {
                    { "Accapella", "7" },
                    { "Afro / Latin / Brazilian", "23" },
                    { "Afro House", "27" },
                    { "Beats", "9" },
                    { "Broken Beat / Nu-Jazz", "2" },
                    { "Classic House", "12" },
                    { "Deep House", "13" },
                    { "DJ Tools", "8" },
                    { "Efx", "10" },
                    { "Electro House", "11" },
                    { "Electronica", "5" },
                    { "House", "4" },
                    { "Jackin House", "15" },
                    { "Leftfield", "14" },
                    { "Lounge / Chill Out", "1" },
                    { "Minimal", "16" },
                    { "Nu Disco / Indie Dance", "17" },
                    { "Progressive House", "19" },
                    { "R&B / Hip Hop", "6" },
                    { "Soul / Funk / Disco", "3" },
                    { "Soulful House", "24" },
                    { "Sounds, Samples & Loops", "21" },
                    { "Tech House", "18" },
                    { "Techno", "20" }
                },
                HtmlScrapeConfig = new TrackDataHtmlScrapeConfig
                {
                    RootTracksElementXPath = "//div[@data-trid]",
                    NextPageUrl = CreateFixedValueItem("currentpage:parameter=page")
                }
            };

            // 100 results per page ordered by release date, with the genre in gf=.
            result.BaseDatasourceURLs = new List<string> { "https://www.traxsource.com/just-added?cn=tracks&ipp=100&ob=r_date&gf=__GenreString__" };
            // Chart URLs use both halves of an AvailableGenres pair: __GenreValue__ and
            // __GenreKey__.
            result.BaseChartURLs = new List<string> { "https://www.traxsource.com/genre/__GenreValue__/__GenreKey__/top/tracks" };
            result.BaseSearchURL = "https://www.traxsource.com/scripts/search.php?term=__LOOSETERM__&rpc=1";
            result.IgnoreGenreWhenSearching = false;
            result.UseDifferentURLsPerGenre = false;
            result.BaseDatasourceDomain = "https://www.traxsource.com";
            result.FollowRequiredForExtraData = true;
            result.UserAgent = ApplicationLogic.UserAgentString;
            result.DateFormat = "yyyy-MM-dd";
            result.TaxRate = 0.0;
            result.LosslessWeighting = 0.75;   
            result.LosslessChargeType = LosslessChargeType.Surcharge;
            result.LossyFormatKey = "mp3";
            result.LosslessFormatKey = "wav";
            result.CurrencyNeedsSettingOnSession = false;
            result.CurrencyDefinitionType = CurrencyDefinitionTypes.Fixed;
            result.FixedCurrencyCode = "USD";
            result.CartRequiresLogin = true;
            // The escaped quotes make this match the literal markup class="user-dropdown".
            result.CartLoggedInString = "class=\"user-dropdown\"";
            result.CartLoginURL = "https://traxsource.com";
            result.ViewCartURL = "https://traxsource.com/cart";
            // Three slots are filled here: __TITLEID__, __CATNO__ and __FORMAT__.
            result.AddToCartURL = "https://traxsource.com/scripts/shopcart.php?act=sc_add&title_id=__TITLEID__&track_id=__CATNO__&bitrate=__FORMAT__";
            result.CanSearch = true;
            result.MaxSearchPagesToFetch = 2;
            result.CanRecheckPrices = true;
            result.CanGetLatest = true;
            result.FindFriendly = true;
            result.CanGetCharts = true;
            result.ChartTitle = "Traxsource Top 100";

            result.HtmlScrapeConfig.Artist = CreateHtmlNodeScrapeItem(".//a[contains(@class,'com-artists')]");
            result.HtmlScrapeConfig.Artist.DecodeHtmlEntities = true;

            result.HtmlScrapeConfig.Title = CreateHtmlNodeScrapeItem(".//div[contains(@class,'title')]/a");
            result.HtmlScrapeConfig.Title.DecodeHtmlEntities = true;

            result.HtmlScrapeConfig.FromReleaseTitle = CreateHtmlAttributeScrapeItem(".//div[contains(@class,'title')]/a", "href");
            // The track link is completed, that page is fetched, and the release title is read
            // from its tr-info block.
            result.HtmlScrapeConfig.FromReleaseTitle.PostProcessing = new List<PostProcess>
            {
                new PostProcess("complete-as-url", "", ""),
                new PostProcess("get-from-url", "parse-html", "", CreateHtmlNodeScrapeItem(".//div[@class='tr-info']/div[contains(@class,'ttl-info')]/a"))
            };

            result.HtmlScrapeConfig.MoreInfoUrl = CreateHtmlAttributeScrapeItem(".//div[contains(@class,'title')]/a", "href");
            // This calls the TD.CompleteAsUrl function, which adds the base datasource URL to this if needed...
            result.HtmlScrapeConfig.MoreInfoUrl.CompleteAsUrl = true;
            result.HtmlScrapeConfig.MoreInfoUrl.AddAffiliateTag = true;

            result.HtmlScrapeConfig.PublishingLabel = CreateHtmlNodeScrapeItem(".//div[contains(@class,'label')]/a");
            result.HtmlScrapeConfig.PublishingLabel.DecodeHtmlEntities = true;

            result.HtmlScrapeConfig.Genres = CreateHtmlNodeScrapeItem(".//div[contains(@class,'genre')]/a");
            result.HtmlScrapeConfig.Genres.DecodeHtmlEntities = true;

            result.HtmlScrapeConfig.ReleaseDate = CreateHtmlNodeScrapeItem(".//div[contains(@class,'r-date')]");

            // Read from the root node itself, using the same data-trid attribute that
            // RootTracksElementXPath selects on.
            result.HtmlScrapeConfig.CatalogueNumber = CreateHtmlAttributeScrapeItem(".", "data-trid");

            // The "CatNumber" value is appended to the playlist-script prefix. The DelayedScrape
            // fetches it and applies the regex mp3: "(.+?)", whose lazy group captures the text
            // inside the first pair of quotes.
            result.HtmlScrapeConfig.PreviewUrl = CreateOtherValueItem("CatNumber");
            result.HtmlScrapeConfig.PreviewUrl.PostProcessing = new List<PostProcess> { new PostProcess("add-prefix", "https://w-static.traxsource.com/scripts/playlist.php?tracks=", "") };
            result.HtmlScrapeConfig.PreviewUrl.DelayedScrape = CreateRawSourceScrapeItem();
            result.HtmlScrapeConfig.PreviewUrl.DelayedScrape.PostProcessing = new List<PostProcess> { new PostProcess("get-from-url", "parse-string", "mp3: \"(.+?)\"") };

            result.TimeSensitivePreviews = true;
            result.PreviewDomain = "w-static.traxsource.com";

            // The 52x52 thumbnail path is swapped for the files/images path, and X.jpg becomes
            // X_large.jpg.
            result.HtmlScrapeConfig.CoverUrl = CreateHtmlAttributeScrapeItem(".//div[contains(@class, 'thumb')]/img", "src");
            // Replace the image location with the large image location and file name that appends '_large' before the .jpg suffix
            result.HtmlScrapeConfig.CoverUrl.PostProcessing = new List<PostProcess>
            {
                new PostProcess("replace", "https://geo-static.traxsource.com/scripts/image.php/52x52/", "https://geo-static.traxsource.com/files/images/"),
                new PostProcess("replace", ".jpg", "_large.jpg")
            };

            result.HtmlScrapeConfig.Price = CreateHtmlNodeScrapeItem(".//span[@class='price']");
            result.HtmlScrapeConfig.Price.DecodeHtmlEntities = true;    // Contains a £ or $

            // Bit ugly because the BPM isn't on the preview pages, as we're using the GET version rather than the browser clicked POST one.
            result.HtmlScrapeConfig.Bpm = CreateHtmlAttributeScrapeItem(".//div[contains(@class,'title')]/a", "href");
            // Same pattern as FromReleaseTitle: the track link is completed and fetched, and BPM
            // is read from a fixed cell of the second details table.
            result.HtmlScrapeConfig.Bpm.PostProcessing = new List<PostProcess>
            {
                new PostProcess("complete-as-url", "", ""),
                new PostProcess("get-from-url", "parse-html", "", CreateHtmlNodeScrapeItem(".//div[@class='tr-details']/table[2]/tr[2]/td[6]"))
            };

            return result;
        }

        /// <summary>
        /// Starts from a fresh Traxsource default, fixes the listing URL and stem formats, and
        /// turns off search, price recheck and charts. The listing URL has no __GenreString__ slot,
        /// so the genre choice does not change what is fetched. Version 3 is compared only with a
        /// stored TraxsourceStems copy.
        /// </summary>
        private static TrackDatasourceConfig CreateDefaultTraxsourceStemsConfig()
        {
            TrackDatasourceConfig result = CreateDefaultTraxsourceConfig();

            result.ConfigurationVersion = 3;
            result.Name = "TraxsourceStems";
            result.Label = "Traxsource Stems";
            result.Description = "Stem tracks from Traxsource";
            result.BaseDatasourceURLs = new List<string> { "https://www.traxsource.com/just-added?cn=tracks&ipp=100&ob=r_date&gf=28" };
            result.CanSearch = false;
            result.CanRecheckPrices = false;
            result.CanGetCharts = false;
            result.AvailableFormats = new List<APICommon.TrackDatasourceConfig.ValidMusicFormat> { APICommon.TrackDatasourceConfig.ValidMusicFormat.StemLossy, APICommon.TrackDatasourceConfig.ValidMusicFormat.StemLossless };
            result.LossyStemFormatKey = "stem-lossy";
            result.LosslessStemFormatKey = "stem-lossless";
            result.LosslessWeighting = 0;
            result.LosslessChargeType = LosslessChargeType.None;

            return result;
        }
    }
}
