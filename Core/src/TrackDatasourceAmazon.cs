/*
 * Reads music download listings from Amazon's ItemSearch web service and builds the links that
 * send users to it. The constructor fills in the inherited settings: genre ids, a search URL
 * template with a keyword token, cart URLs and a fixed USD currency. BuildTrackSearchURL fills
 * that template from search criteria. GetTracksFromURL signs the URL with the access key pair,
 * downloads the XML and hands it to ExtractTrackDataFromResponse, which turns each item into a
 * track and works out the next page URL. GetAddTracksToCartURL later uses the ASIN stored on each
 * extracted price to build one cart link.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml;
using APICommon.Common;

namespace Core
{
    public class TrackDatasourceAmazon : TrackDatasource
    {
        #region Declarations |--------------------------------------------------
        private const string AwsAccessKeyId = "YOUR_AWS_ACCESS_KEY_ID";
        private const string AwsSecretAccessKey = "YOUR_AWS_SECRET_ACCESS_KEY";
        #endregion Declarations |-----------------------------------------------
        #region Construction |--------------------------------------------------
        public TrackDatasourceAmazon()
        {
            // Maps each genre label to this source's id string for it.
            Genres = new Dictionary<string, string>()
               {
                   {"Disco", "624992011"},
                   {"Drum & Bass", "624993011"},
                   {"Electronica", "624994011"},
                   {"Freestyle", "624995011"},
                   {"House", "624997011"},
                   {"Rap & Hip-Hop", "625117011"},
                   {"Techno", "624998011"},
                   {"Trance", "624999011"},
                   {"Trip-Hop", "625000011"},
                   {"Turntablists", "625001011"},
                   {"World Dance", "625002011"}
               };

            AffiliateId = "your-affiliate-tag";

            BaseDatasourceURLs.Add("__GenreString__");

            // The Keywords parameter holds the __TITLE__ token that BuildTrackSearchURL replaces.
            // Sort=-releasedate asks for results ordered by release date descending, which lets
            // ExtractTrackDataFromResponse stop at the first track older than the threshold.
            BaseSearchURL = @"http://webservices.amazon.com/onca/xml?Service=AWSECommerceService&Operation=ItemSearch&SubscriptionId=YOUR_AWS_ACCESS_KEY_ID&AssociateTag=" + AffiliateId + @"&Version=2011-08-01&SearchIndex=MP3Downloads&Condition=All&Keywords=__TITLE__&ResponseGroup=Images,ItemAttributes,OfferSummary&Availability=Available&Sort=-releasedate";
            IgnoreGenreWhenSearching = false;
            BaseDatasourceDomain = @"http://www.amazon.com/MP3";

            SetNameLabelAndDescription("AmazonMp3", "Amazon Mp3", "Tracks from Amazon Mp3 Download");
            // The quoted parts are literal text, so the separators between day, month and year
            // come out already URL-encoded.
            DateFormat = "dd'%2f'MM'%2f'yyyy";
            PreviewUrlRequired = false;
            RelaxPreviewMediaRestrictions = true;

            CartRequiresLogin = true;
            CartLoginURL = "https://www.amazon.com/ap/signin?_encoding=UTF8&openid.assoc_handle=usflex&openid.claimed_id=http%3A%2F%2Fspecs.openid.net%2Fauth%2F2.0%2Fidentifier_select&openid.identity=http%3A%2F%2Fspecs.openid.net%2Fauth%2F2.0%2Fidentifier_select&openid.mode=checkid_setup&openid.ns=http%3A%2F%2Fspecs.openid.net%2Fauth%2F2.0&openid.ns.pape=http%3A%2F%2Fspecs.openid.net%2Fextensions%2Fpape%2F1.0&openid.pape.max_auth_age=0";
            ViewCartURL = "http://www.amazon.com/gp/cart/view.html/ref=gno_flyout_viewcart?ie=UTF8";
            // Ends in an ampersand so GetAddTracksToCartURL can append its asin parameters
            // directly.
            AddToCartURL = @"https://www.amazon.com/gp/dmusic/order/handle-buy-box-bm.html/?AssociateTag=" + AffiliateId + @"&";
            CartIsMultiItemCapable = true;
            AddToCartInBrowser = true;

            CanGetLatest = false;
            CanSearch = false;
            FindFriendly = true;

            TaxRate = 0d;
            LosslessWeighting = 0d;
            LosslessChargeType = APICommon.Common.LosslessChargeType.Unavailable;

            // Tax is zero, lossless is unavailable and the currency is fixed to USD rather than
            // set per session.
            CurrencyNeedsSettingOnSession = false;
            CurrencyDefinitionType = APICommon.Common.CurrencyDefinitionTypes.Fixed;
            FixedCurrencyCode = @"USD";
        }

        #endregion Construction |-----------------------------------------------
        #region Overrides |-----------------------------------------------------
        /// <summary>
        /// Builds a keyword search link from the track's title and artist. Example: title "Song
        /// (Original Mix)" and artist "DJ" give the loose term "Song  DJ", because removing the
        /// suffix leaves the space before it. That term is encoded into the keywords before the
        /// affiliate tag is added.
        /// </summary>
        public override string BuildFindItOnURL(APICommon.Common.DLL_Track trackToFind)
        {
            string baseTemplate = @"http://www.amazon.com/gp/search?ie=UTF8&camp=1789&creative=9325&index=digital-music&keywords=__LOOSETERM__&linkCode=ur2&tag=" + AffiliateId + "";

             // Clean up the traack title
             string title = trackToFind.Title;
             // Each case variant of the mix suffix is removed separately because Replace is
             // case-sensitive. Surrounding text, including the preceding space, is kept.
             title = title.Replace("(Original Mix)", "");
             title = title.Replace("(original mix)", "");
             title = title.Replace("(Original mix)", "");
             title = title.Replace("(Original)", "");

            // Start with unedited template
             string url = baseTemplate;

            // De-token what we can
            url = url.Replace("__TITLE__", StringHelper.URLEncode(title)).Trim();
            url = url.Replace("__ARTIST__", StringHelper.URLEncode(trackToFind.Artist)).Trim();

            // Handle loose term replacement
            string looseTerm = "";
            // Title first, then artist, joined by one space. If either is empty the other stands
            // alone, and if both are empty the keyword is empty.
            if (!title.Equals(""))
                looseTerm += title;

            if (trackToFind.Artist != null && !trackToFind.Artist.Equals(""))
                if (looseTerm.Length > 0)
                    looseTerm += " " + trackToFind.Artist;
                else
                    looseTerm += trackToFind.Artist;

            url = url.Replace("__LOOSETERM__", StringHelper.URLEncode(looseTerm)).Trim();

            // Add affiliate tag
            return AddAffiliateTag(url);
        }

        /// <summary>
        /// Splits the URL into protocol, host, endpoint and parameters so the request builder can
        /// sign them with the key pair. The signed URL is fetched, but sourceUrl is passed on, so
        /// next-page URLs are built from the unsigned form.
        /// </summary>
        public override TrackFetchResult GetTracksFromURL(string sourceUrl, bool ignoreGenre, bool isSearch)
        {
            LogWriter.Info("Getting [" + Name + "] track data from [" + sourceUrl + "]");

            APICommon.Common.URLStructure urlStruct = Utils.GetStructureFromURL(sourceUrl);
            RestRequestBuilder rb = new RestRequestBuilder(urlStruct.Protocol, urlStruct.Host, urlStruct.Endpoint, urlStruct.Parameters, AwsAccessKeyId, AwsSecretAccessKey);

            string signedUrl = rb.GetSignedURL();
            string rawContent = ContentFetcher.GetContent(signedUrl);
            return ExtractTrackDataFromResponse(sourceUrl, rawContent, ignoreGenre, isSearch);
        }

        /// <summary>
        /// Joins artist, cleaned title and label in that order, each followed by one space and
        /// skipped when empty, then puts the encoded term into the Keywords token. Example: artist
        /// "A", title "B (Original)" and no label give "A B  " before encoding.
        /// </summary>
        public override string BuildTrackSearchURL(SearchCriteria searchCriteria, int page, bool useVoteUrl)
        {
            // Clean up the traack title
            string cleanedUpTitle = searchCriteria.Title ?? "";
            cleanedUpTitle = cleanedUpTitle.Replace("(Original Mix)", "");
            cleanedUpTitle = cleanedUpTitle.Replace("(original mix)", "");
            cleanedUpTitle = cleanedUpTitle.Replace("(Original mix)", "");
            cleanedUpTitle = cleanedUpTitle.Replace("(Original)", "");

            string searchTerm = "";
            if (!string.IsNullOrEmpty(searchCriteria.Artist))
            {
                searchTerm = searchTerm + searchCriteria.Artist + " ";
            }

            if (!string.IsNullOrEmpty(cleanedUpTitle))
            {
                searchTerm = searchTerm + cleanedUpTitle + " ";
            }

            if (!string.IsNullOrEmpty(searchCriteria.Label))
            {
                searchTerm = searchTerm + searchCriteria.Label + " ";
            }

            return BaseSearchURL.Replace("__TITLE__", StringHelper.URLEncode(searchTerm)).Trim();
        }

        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch)
        {
            XmlDocument document = new XmlDocument();
            // With no resolver, the parser does not fetch external DTDs or entities referenced by
            // the response.
            document.XmlResolver = null;
            XmlNamespaceManager nsManager = new XmlNamespaceManager(document.NameTable);
            // Response elements live in this namespace, so every XPath below must use the ns
            // prefix to match them.
            nsManager.AddNamespace("ns", "http://webservices.amazon.com/AWSECommerceService/2011-08-01");
            document.LoadXml(oResponseData);

            LogWriter.Debug("XML loaded");

            bool fetchComplete = false;
            string nextPageUrl = null;
            List<APICommon.Common.DLL_Track> oTracks = new List<APICommon.Common.DLL_Track>();
            int numExtracted = 0;
            int maxPagesToFetch = 0;

            // Get the number of pages to search
            if (document.DocumentElement != null)
            {
                try
                {
                    // TotalPages caps pagination. If it is missing, cannot be parsed or the lookup
                    // throws, maxPagesToFetch stays 0, which skips item extraction and also
                    // prevents a next page URL.
                    XmlNode totPgs = document.DocumentElement.SelectSingleNode("/ns:ItemSearchResponse/ns:Items/ns:TotalPages", nsManager);

                    if (totPgs != null)
                    {
                        int.TryParse(totPgs.InnerText, out maxPagesToFetch);
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Error("[" + Name + "] " + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex));
                }
            }

            if (maxPagesToFetch > 0)
            {
                LogWriter.Debug("Getting track rows");
                if (document.DocumentElement != null)
                {
                    // Selects every Item anywhere in the document, and each one yields at most one
                    // track.
                    XmlNodeList offerNodes = document.SelectNodes("//ns:Item", nsManager);
                    if (offerNodes != null)
                        foreach (XmlNode offerNode in offerNodes)
                        {
                            // A pending stop request ends the loop early, and tracks already
                            // extracted are still returned.
                            if (BackgroundJobManager.StopIsPending())
                                break;

                            LogWriter.Debug("TRACK ROW[" + offerNode + "]");
                            try
                            {
                                // Artist_Name
                                string trackArtist = "";
                                XmlNode trackArtistNode = offerNode.SelectSingleNode("./ns:ItemAttributes/ns:Creator", nsManager);
                                if (trackArtistNode != null)
                                    trackArtist = StringHelper.DecodeHTMLEntities(trackArtistNode.InnerText).Trim();

                                // Release label
                                string trackLabel = "";
                                XmlNode trackLabelNode = offerNode.SelectSingleNode("./ns:ItemAttributes/ns:Label", nsManager);
                                if (trackLabelNode != null)
                                    trackLabel = StringHelper.DecodeHTMLEntities(trackLabelNode.InnerText).Trim();
                                LogWriter.Debug("Extracted PublishingLabel [" + trackLabel + "]");

                                // Release date
                                DateTime releaseDate;
                                XmlNode releaseDateNode = offerNode.SelectSingleNode("./ns:ItemAttributes/ns:ReleaseDate", nsManager);
                                // Items with no release date, or one DateTime cannot parse under
                                // invariant culture, are skipped. A parse failure is logged only
                                // when the item had an artist or label, which keeps empty items
                                // out of the error log.
                                if (releaseDateNode != null)
                                {
                                    try
                                    {
                                        releaseDate = DateTime.Parse(releaseDateNode.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    catch (Exception innerEx)
                                    {
                                        if (!trackArtist.Equals("") || !trackLabel.Equals(""))
                                        {
                                            LogWriter.Error("[" + Name + "] Failed extracting date from string [" + releaseDateNode.InnerText + "][" + APICommon.Common.ErrorHandler.ExtractExceptionInfo(innerEx) + "]");
                                        }
                                        //skip this entry
                                        continue;
                                    }
                                    LogWriter.Debug("Extracted ReleaseDate [" + releaseDate + "]");
                                }
                                else
                                {
                                    //missing release date, skip this entry
                                    continue;
                                }

                                // If this track is older than the track date threshold then we can
                                // stop processing results from here
                                if (!isSearch && releaseDate.Date < TrackReleaseDateStartThreshold.Date)
                                {
                                    // This applies only to latest fetches. With results arriving
                                    // newest first, the first item older than the threshold ends
                                    // the loop, and fetchComplete then blocks the next page URL.
                                    fetchComplete = true;
                                    LogWriter.Debug("Older track found, stopping fetch TrackRDate[" + releaseDate.Date + "] FromDate[" + TrackReleaseDateStartThreshold.Date + "] Artist[" + trackArtist + "]");
                                    break;
                                }
                                
                                // Price
                                APICommon.Common.PriceData price = new APICommon.Common.PriceData();
                                XmlNode trackPriceNode = offerNode.SelectSingleNode("./ns:OfferSummary/ns:LowestNewPrice/ns:FormattedPrice", nsManager);
                                // Without a formatted price the track keeps a default PriceData.
                                // The ASIN is stored as the catalogue number only alongside a
                                // price, and GetAddTracksToCartURL uses it as the cart item id.
                                if (trackPriceNode != null)
                                {
                                    price = ConvertRawPriceToCurrency(trackPriceNode.InnerText);
                                    // Every price from this source gets this format label, which
                                    // GetAddTracksToCartURL passes to Utils.TrackFormatMatches
                                    // when choosing a price.
                                    price.Format = "256 MP3";

                                    XmlNode catNoNode = offerNode.SelectSingleNode("./ns:ASIN", nsManager);
                                    if (catNoNode != null)
                                        price.CatNumber = catNoNode.InnerText;
                                }
                                LogWriter.Debug("Extracted Price [" + price + "]");

                                // Cover Image URL
                                string trackCoverUrl = "";
                                XmlNode trackCoverUrlNode = offerNode.SelectSingleNode("./ns:LargeImage/ns:URL", nsManager);
                                if (trackCoverUrlNode != null)
                                    trackCoverUrl = trackCoverUrlNode.InnerText;
                                LogWriter.Debug("Extracted CoverURL [" + trackCoverUrl + "]");

                                // Track Genre
                                string[] trackGenres = new[] { "Unspecified" };
                                // Only the first Genre element is read, and an item with none is
                                // tagged Unspecified.
                                XmlNode trackGenreNode = offerNode.SelectSingleNode("./ns:ItemAttributes/ns:Genre", nsManager);
                                if (trackGenreNode != null)
                                {
                                    trackGenres = new[] {trackGenreNode.InnerText};
                                }
                                LogWriter.Debug("Extracted Genre [" + trackGenres[0] + "]");

                                // Track URL
                                string trackUrl = "";
                                XmlNode trackUrlNode = offerNode.SelectSingleNode("./ns:DetailPageURL", nsManager);
                                if (trackUrlNode != null)
                                    trackUrl = trackUrlNode.InnerText;
                                LogWriter.Debug("Extracted MoreInfoURL [" + trackUrl + "]");

                                // Track Title
                                XmlNode trackTitleNode = offerNode.SelectSingleNode("./ns:ItemAttributes/ns:Title", nsManager);
                                string trackTitle = "";
                                if (trackTitleNode != null)
                                    trackTitle = trackTitleNode.InnerText.Trim();
                                LogWriter.Debug("Extracted Title [" + trackTitle + "]");

                                // The raw values are passed to TrackComparisonManager, then the
                                // price and detail page URL are added under this source's Name.
                                APICommon.Common.DLL_Track track = TrackComparisonManager.TransformRawTrackToStandardFormat(new APICommon.Common.DLL_Track(trackTitle, trackArtist, "", trackLabel, trackGenres, releaseDate, "", trackCoverUrl));
                                track.AddPrice(Name, price);
                                track.AddSource(Name, trackUrl);

                                // Validate that we have a few crucial fields in the track
                                if (IsEnoughTrackData(trackTitle, trackArtist, price, "", trackUrl))
                                {
                                    // Tracks that fail IsEnoughTrackData are logged and dropped,
                                    // and numExtracted counts only the kept ones, so it matches
                                    // oTracks.Count.
                                    oTracks.Add(track);
                                    LogWriter.Debug("EXTRACTED " + track.DumpTrackData());
                                    numExtracted++;
                                }
                                else
                                {
                                    LogWriter.Warn("Insufficient extracted data, EXTRACTED " + track.DumpTrackData());
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure in one item is logged and the loop moves on to the
                                // next item.
                                LogWriter.Error("[" + Name + "] " + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex));
                            }
                        }
                }
            }

            // Work out the starting URL for the next query related to the peristed track date
            // This allows us to pick up where we left off on subsequent get latest requests
            APICommon.Common.URLStructure urlStruct = Utils.GetStructureFromURL(sourceUrl);

            // Work out what our current pagination setting is
            int currentPage = urlStruct.GetCurrentPaginationPage("ItemPage");

            // If we have been overridden to fetch a max number of pages continue processing to
            // check how many times it would be ok to fetch
            if (MaxPagesToFetchOnGetLatest == 0 || currentPage <= MaxPagesToFetchOnGetLatest)
            {
                // A next page is offered only when all of these hold: the page cap allows it (a
                // MaxPagesToFetchOnGetLatest of 0 means no cap), fetching did not stop on an old
                // track, more pages remain, and the current page, read from the ItemPage
                // parameter, is below 10. Example: on ItemPage 3 of 7 the next URL carries
                // ItemPage=4, while on page 10 none is built.
                if (!fetchComplete && (currentPage < maxPagesToFetch) && (currentPage < 10))    // currPG<10 forces exit as amazon doesnt allow fetching past 10 pages
                {
                    // Invariant culture keeps the page number as plain digits in the URL.
                    urlStruct.UpdateParameter("ItemPage", (currentPage + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    nextPageUrl = urlStruct.GetUrl();
                    LogWriter.Debug("Extracted NextPageURL [" + nextPageUrl + "]");
                }
            }

            return new TrackFetchResult(oTracks, nextPageUrl, numExtracted);
        }

        /// <summary>
        /// Builds one cart link for all tracks that have a price from this source in the requested
        /// format, leaving out tracks without one.
        /// </summary>
        internal override string GetAddTracksToCartURL(List<APICommon.Common.DLL_Track> tracks, bool lossless)
        {
            string br = "";
            int cntr = 0;
            foreach (APICommon.Common.DLL_Track track in tracks)
            {
                APICommon.Common.DLL_TrackPrice matchingPrice = null;
                foreach (APICommon.Common.DLL_TrackPrice price in track.Prices)
                {
                    // If several prices match, the last one wins because the loop keeps
                    // overwriting matchingPrice.
                    if (price.Source.Equals(Name) && Utils.TrackFormatMatches(price.Format, lossless, true))
                    {
                        matchingPrice = price;
                    }
                }

                if (matchingPrice != null)
                {
                    if (br.Length > 0) br = br + "&";
                    // cntr grows only for added tracks, so indexes stay contiguous: two matching
                    // tracks around an unmatched one give asin.0=X&asin.1=Y.
                    br = br + "asin." + cntr + "=" + matchingPrice.CatNumber;
                    cntr++;
                }
            }
            // With no matches br is empty and the link is just AddToCartURL with the affiliate
            // tag.
            return AddAffiliateTag(AddToCartURL +  br);
        }
#endregion Overrides |--------------------------------------------------------
    }
}
