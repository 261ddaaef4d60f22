/*
 * Extracts tracks from pages where the listing is embedded, either as a JSON blob or as album
 * elements in the HTML. When the source is album-based, the album list is found from JSON or HTML,
 * and each album's track payload is run through the base class's HTML parser. That parse uses
 * either the main or the drill-down scrape config, and the results are merged. A non-album source
 * is handed whole to the base parser. Any exception is logged, and the tracks gathered up to that
 * point are returned with a null next URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Json;
using System.Text;
using APICommon;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using HtmlAgilityPack;
using static APICommon.Common.Constants;

namespace Core
{
    public class TrackDatasourceHtmlFromJsonBlob : TrackDatasourceHtml
    {
        /// <summary>
        /// Album-level paths (blob, album array, per-album track list, next page, each with a
        /// search variant); null when the parameterless constructor is used.
        /// </summary>
        protected readonly TrackDataAlbumScrapeConfig AlbumScrapeConfig;

        internal TrackDatasourceHtmlFromJsonBlob() {}

        internal TrackDatasourceHtmlFromJsonBlob(TrackDatasourceConfig configuration)
            : base(configuration)
        {
            AlbumScrapeConfig = configuration.AlbumScrapeConfig;
        }

        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch)
        {
            // Stays null unless the whole album pass completes and the next page is computed.
            string nextUrl = null;
            List<DLL_Track> displayTracks = new List<DLL_Track>();
            int totalTracks = 0;
            try
            {
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(oResponseData);
                LogWriter.Debug("HTML loaded");
                CurrentUrl = sourceUrl;
                bool olderTrackFound = false;

                LogWriter.Debug("Getting track items");

                TrackDataItemConfig nextPageUrlPath;
                string albumsJsonBlob = null;
                // The search blob path is used when searching and it is configured; otherwise the
                // normal blob path, and with neither configured the blob stays null.
                if (isSearch && AlbumScrapeConfig.SearchRootAlbumsJsonBlob != null)
                {
                    albumsJsonBlob = GetValueFromConfiguredPath(doc.DocumentNode, AlbumScrapeConfig.SearchRootAlbumsJsonBlob, "Blob");
                }
                else if (AlbumScrapeConfig.RootAlbumsJsonBlob != null)
                {
                    albumsJsonBlob = GetValueFromConfiguredPath(doc.DocumentNode, AlbumScrapeConfig.RootAlbumsJsonBlob, "Blob");
                }
                JsonValue jsondoc = null;
                if (!string.IsNullOrEmpty(albumsJsonBlob))
                {
                    jsondoc = JsonValue.Load(new MemoryStream(Encoding.UTF8.GetBytes(albumsJsonBlob)));
                }
                else
                {
                    LogWriter.Debug("No Relevant Blob Data Extracted from HTML");
                }
                if (Configuration.IsAlbumBased)
                {
                    var albumsArrayCount = 0;
                    object albums;
                    TrackDataItemConfig albumListPath;
                    TrackDataItemConfig trackListPath;
                    // The search paths are chosen only when a search album array path is set, and
                    // then all three search paths are taken together.
                    if (isSearch && AlbumScrapeConfig.SearchRootAlbumsArrayPath != null)
                    {
                        albumListPath = AlbumScrapeConfig.SearchRootAlbumsArrayPath;
                        trackListPath = AlbumScrapeConfig.SearchAlbumBasedTrackInfoUrl;
                        nextPageUrlPath = AlbumScrapeConfig.SearchRootAlbumsNextPageUrl;
                    }
                    else
                    {
                        albumListPath = AlbumScrapeConfig.RootAlbumsArrayPath;
                        trackListPath = AlbumScrapeConfig.AlbumBasedTrackInfoUrl;
                        nextPageUrlPath = AlbumScrapeConfig.RootAlbumsNextPageUrl;
                    }

                    //first, get the list of search results
                    if (albumListPath.DataType.Equals("json"))
                    {
                        // The album list is read with the array path chosen above.
                        string albumsPayload = GetValueFromConfiguredPath(jsondoc, albumListPath, "RootAlbums");
                        // A null payload is read as an empty string; a value that parses but is
                        // not an array makes the as-cast return null, and no albums are processed.
                        albums = JsonValue.Load(new MemoryStream(Encoding.UTF8.GetBytes(albumsPayload ?? ""))) as JsonArray;
                        if (albums != null)
                            //count them
                            albumsArrayCount = ((JsonArray)albums).Count;
                    }
                    else
                    {
                        //for js / html, we go straight from from doc node object
                        if (isSearch && AlbumScrapeConfig.SearchRootAlbumsArrayPath != null)
                        {
                            // For HTML and JS sources the album nodes come straight from the page;
                            // SelectNodes returns null when nothing matches, leaving no albums.
                            albums = doc.DocumentNode.SelectNodes(AlbumScrapeConfig.SearchRootAlbumsArrayPath.ElementPath);
                        }
                        else
                        {
                            albums = doc.DocumentNode.SelectNodes(AlbumScrapeConfig.RootAlbumsArrayPath.ElementPath);
                        }
                                

                        if (albums != null)
                            //count them
                            albumsArrayCount = ((HtmlNodeCollection)albums).Count;
                    }

                    if (albums != null)
                    {
                        LogWriter.Debug("Album items extracted [" + albumsArrayCount + "]");

                        //iterate albums
                        for (int i = 0; i < albumsArrayCount; i++)
                        {
                            //grab out the releaseinfo
                            string scrapeConfigLevel = "toplevel";
                            // The album's type and node are stored on the instance before its
                            // tracks are extracted, so they refer to the album being processed
                            // during the nested call.
                            AlbumItemType = albumListPath.DataType;
                            if (AlbumItemType.Equals("json"))
                            {
                                JsonValue album = ((JsonArray)albums)[i];
                                AlbumItem = album;
                                //grab out the tracks
                                albumsJsonBlob = GetValueFromConfiguredPath(album, trackListPath, "AlbumBasedRootTracks");
                            }
                            else
                            {
                                HtmlNode album = ((HtmlNodeCollection)albums)[i];
                                AlbumItem = album;
                                // The album is serialised and parsed again so it can be addressed
                                // as the root of its own document in AlbumItemRewritten.
                                var albumHtml = album.WriteTo();
                                var albumDoc = new HtmlDocument();
                                albumDoc.LoadHtml(albumHtml);
                                AlbumItemRewritten = albumDoc.DocumentNode;
                                albumsJsonBlob = GetValueFromConfiguredPath(album, trackListPath, "AlbumBasedRootTracks");
                                // Drill-down is chosen only for HTML albums, only when source,
                                // config and value are all configured, and only when the extracted
                                // text equals the value exactly (case-sensitive); JSON albums
                                // always use the top-level config.
                                if (Configuration.DrillDownMatchSource != null && Configuration.DrillDownScrapeConfig != null && Configuration.DrillDownMatchValue != null)
                                {
                                    var match = GetValueFromConfiguredPath(album, Configuration.DrillDownMatchSource, "DrillDownTest");
                                    if (match != null && match.Equals(Configuration.DrillDownMatchValue))
                                    {
                                        scrapeConfigLevel = "drilldown";
                                    }
                                }
                            }

                            // When the track-list path takes its value from a URL request,
                            // PerRequestUrl replaces the page URL for the nested extraction.
                            var sourceUrlPart = sourceUrl;
                            if (trackListPath.GetsValueFromUrlRequest())
                            {
                                sourceUrlPart = PerRequestUrl;
                            }
                            TrackFetchResult result;
                            // The album's track payload is parsed as if it were a page. The chosen
                            // config's root XPath selects rows within it, or the whole payload is
                            // one row when no root path is set.
                            if (scrapeConfigLevel.Equals("drilldown"))
                            {
                                result = ExtractTrackDataFromResponse(Configuration.DrillDownScrapeConfig, sourceUrlPart, albumsJsonBlob, ignoreGenre, isSearch);
                            }
                            else
                            {
                                result = ExtractTrackDataFromResponse(Configuration.HtmlScrapeConfig, sourceUrlPart, albumsJsonBlob, ignoreGenre, isSearch);
                            }
                            
                            // From each nested result only the tracks, the older-track flag and
                            // the raw count are used; its own next-page URL is ignored.
                            displayTracks.AddRange(result.GetTracksFound());
                            olderTrackFound = result.OlderTrackFound();
                            totalTracks += result.GetNoOfRawTracksFound();
                            // The flag is overwritten per album, and the first album that reports
                            // an older track ends the loop, so later albums are not read.
                            if (olderTrackFound)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Non-album sources hand the received page content straight to the base parser.
                    return base.ExtractTrackDataFromResponse(sourceUrl, oResponseData, ignoreGenre, isSearch);
                }
                //Find the next page
                var nextPageUrl = GetValueFromConfiguredPath(doc.DocumentNode, nextPageUrlPath, "NextPage");
                // Same limit rule as the base class: the get-latest page limit, or the configured
                // search limit when searching.
                int MaxPagesToFetch = MaxPagesToFetchOnGetLatest;
                if (isSearch)
                {
                    MaxPagesToFetch = Configuration.MaxSearchPagesToFetch;
                }
                nextUrl = BuildNextPageURL(sourceUrl, nextPageUrl, olderTrackFound, totalTracks, MaxPagesToFetch);
            }
            catch (Exception ex)
            {
                // Errors are logged rather than raised; tracks collected before the failure are
                // still returned.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, string.Format("Source[{0}] Failed extracting trackdata from response", Name)));
            }        
                
            return new TrackFetchResult(displayTracks, nextUrl, totalTracks);
        }

    }
}
