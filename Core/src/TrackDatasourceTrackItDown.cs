/*
 * Configures a TrackDatasource subclass for one online music store and turns the store's
 * track-list HTML into DLL_Track objects. The constructor stores, in inherited members, a genre
 * map, URL templates with placeholder tokens, pricing and currency settings, and a chart
 * configuration. ExtractTrackDataFromResponse walks each track row and pulls out its fields. It
 * converts prices through ConvertRawPriceToCurrency, reads the artist through GetHtmlNodeValue,
 * and returns a TrackFetchResult holding the accepted tracks and the next-page link. The currency
 * members map a geolocation to one of four supported codes, send the chosen code to the site
 * session, and give a lossless weighting for each currency.
 */
using System;
using System.Globalization;
using APICommon;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using HtmlAgilityPack;

namespace Core
{
    /// <summary>
    /// TrackDataSource for Trackitdown.net site
    /// </summary>
    public class TrackDatasourceTrackItDown : TrackDatasource
    {
        /// <summary>
        /// The Genres keys are display names and the values are slug strings. The listing and chart
        /// URL templates carry a __GenreString__ placeholder.
        /// </summary>
        public TrackDatasourceTrackItDown()
        {
            Genres = new System.Collections.Generic.Dictionary<string, string> {
                {"Breaks", "breaks"},
                {"Deep / Tech House", "tech_house_minimal"},
                {"Drum and Bass", "drum_and_bass"},
                {"Dubstep", "dubstep"},
                {"Hard Dance", "hard_dance"},
                {"Hardcore", "hardcore"},
                {"Hardstyle", "hardstyle"},
                {"House / Electro", "house"},
                {"Sample Packs", "sample_packs"},
                {"Techno", "techno"},
                {"Trance", "trance"}
            };
            BaseDatasourceURLs.Add("http://www.trackitdown.net/genre/__GenreString__/new_releases.html");
            BaseSearchURL = "https://www.trackitdown.net/search/keyword?q=__LOOSETERM__";
            IgnoreGenreWhenSearching = false;
            BaseDatasourceDomain = "http://www.TrackItDown.net";
            SetNameLabelAndDescription("TrackItDown", "Trackitdown", "Tracks from Trackitdown.net");
            // Sets the user agent on ContentFetcher during construction, before any request this
            // instance makes through it.
            ContentFetcher.SetUserAgent(ApplicationLogic.UserAgentString);
            DateFormat = "yyyy-MM-dd";
            TaxRate = 0.00;
            // This is the fallback that GetLosslessWeighting returns for a currency without its
            // own entry.
            LosslessWeighting = 0.2f;
            LosslessChargeType = LosslessChargeType.Surcharge;
            // Pairs with the SetCurrencyOnSession override below, which sends the chosen currency
            // to the site.
            CurrencyNeedsSettingOnSession = true;
            CurrencyDefinitionType = CurrencyDefinitionTypes.Dynamic;
            DefaultCurrencyCode = "GBP";
            CartRequiresLogin = false;
            CartLoginURL = "https://www.trackitdown.net/basket/";
            ViewCartURL = "https://www.trackitdown.net/basket/";
            // __CATNO__ and __FORMAT__ are placeholders, and ReplaceFormatToken fills the format
            // one. The CatNumber stored on each price comes from the row's data-track-id
            // attribute.
            AddToCartURL = "https://www.trackitdown.net/basket/add/__CATNO__.json?format=__FORMAT__";

            // Charts come from a single URL template with a genre placeholder and are paginated,
            // with at most five pages fetched.
            Configuration = new TrackDatasourceConfig
            {
                CanGetCharts = true,
                ChartTitle = "TrackItDown Top 100",
                BaseChartURLs = new System.Collections.Generic.List<string> {"https://www.trackitdown.net/chart/tracks?genreName=__GenreString__&tagFilter="},
                ChartsArePaginated = true,
                MaxPagesToFetchOnCharts = 5
            };
            
            
        }


        internal override string ReplaceFormatToken(string url, bool lossless)
        {
            // For example, format=__FORMAT__ becomes format=WAV for a lossless request and
            // format=320MP3 otherwise.
            return url.Replace("__FORMAT__", lossless ? "WAV" : "320MP3");
        }

        public override string CurrencyCodeFromGeoLocation(string geoLocationCountryCode)
        {
            // The geolocation is resolved through CurrencyManager. Only GBP, EUR, USD and AUD are
            // kept; any other code falls back to DefaultCurrencyCode, which the constructor sets
            // to GBP.
            string currencyCode = CurrencyManager.ResolveGeoLocationToCurrency(geoLocationCountryCode);
            if (currencyCode.Equals("GBP") || currencyCode.Equals("EUR") || currencyCode.Equals("USD") || currencyCode.Equals("AUD"))
            {
                return currencyCode;
            }

            return DefaultCurrencyCode;
        }

        public override void SetCurrencyOnSession()
        {
            LogWriter.Debug("SETTING CURRENCY [" + GetCurrencyCode() + "]");
            try
            {
                // The response body is only logged. Success is judged only by the fetch not
                // throwing, and a ContentFetchException is logged and then rethrown to the caller.
                var sResp = ContentFetcher.GetContent("http://www.trackitdown.net/basket/change_currency?currency=" + GetCurrencyCode());
                LogWriter.Debug("Response[" + sResp + "]");
            }
            catch (ContentFetchException ex)
            {
                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed setting currency on session"));
                throw;
            }
        }

        public override double GetLosslessWeighting(string currencyCode, double basePrice)
        {
            // Returns a fixed weighting per currency and ignores basePrice. The values are float
            // literals widened to double. For example, EUR gives 0.34, while an unlisted code such
            // as JPY logs a warning and returns LosslessWeighting, which is 0.2 unless changed.
            switch (currencyCode)
            {
                case "GBP":
                    return 0.26f;
                case "USD":
                    return 0.44f;
                case "AUD":
                    return 0.43f;
                case "EUR":
                    return 0.34f;
            }

            LogWriter.Warn("No lossless weighting found for currency [" + currencyCode + "], returning default [" + LosslessWeighting + "]");
            return LosslessWeighting;
        }
        
        public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch)
        {
            HtmlDocument oHtmlDoc = new HtmlDocument();
            // ElementsFlags is a static HtmlAgilityPack setting for the whole process. Removing
            // form makes form elements parse with their children nested inside, so track markup
            // inside a form stays reachable by the XPath queries below.
            HtmlNode.ElementsFlags.Remove("form");
            oHtmlDoc.LoadHtml(oResponseData);
            LogWriter.Debug("HTML loaded");

            string sNextPageURL = null;
            var oTracks = new System.Collections.Generic.List<DLL_Track>();
            // Set when a listing that is not a search reaches a track older than
            // TrackReleaseDateStartThreshold. It ends the row loop and suppresses the next-page
            // link.
            bool bOlderTrackFound = false;
            // Counts only the tracks that IsEnoughTrackData accepts, so it always equals
            // oTracks.Count.
            int iNoOfTracks = 0;

            // The container must carry both the trackList and tracks classes. If it is missing,
            // the node is null and the SelectNodes call below throws. That exception is caught and
            // logged, and the page yields no tracks.
            HtmlNode oTrackContainer = oHtmlDoc.DocumentNode.SelectSingleNode(".//div[contains(@class,'trackList') and contains(@class, 'tracks')]");
            HtmlNodeCollection oTrackRows = null;
            try
            {
                // This is a substring test on the class attribute. Matches without both a heading
                // child and a body child are skipped further down.
                oTrackRows = oTrackContainer.SelectNodes(".//div[contains(@class,'track')]");
            }
            catch (Exception ex)
            {
                LogWriter.Error("[TrackItDown] " + APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, "No track rows found"));
            }

            if (oTrackRows != null)
            {
                for (int i = 0; i < oTrackRows.Count; i++)
                {
                    // Checked before each row, so a pending background stop ends parsing early.
                    // The tracks parsed so far are still returned, together with a next-page link
                    // if the page has one.
                    if (BackgroundJobManager.StopIsPending())
                    {
                        break;
                    }


                    HtmlNode oTrackRow = oTrackRows[i];

                    HtmlNode oHeadingRow = oTrackRow.SelectSingleNode(".//div[@class='heading']");
                    HtmlNode oBodyRow = oTrackRow.SelectSingleNode(".//div[@class='body']");

                    // Rows missing either the heading div or the body div are skipped without
                    // logging an error.
                    if (oHeadingRow != null)
                    {
                        LogWriter.Debug("HEADING ROW[" + oHeadingRow.InnerHtml + "]");
                        if (oBodyRow != null)
                        {
                            LogWriter.Debug("BODY ROW[" + oBodyRow.InnerHtml + "]");


                            var sTitle = "";
                            try
                            {
                                if (oHeadingRow.SelectSingleNode(".//a/strong") != null)
                                {
                                    sTitle = StringHelper.DecodeHTMLEntities(oHeadingRow.SelectSingleNode(".//a/strong").InnerText);
                                    // Splits at the last " - " and brackets the text after it; the
                                    // +3 is the separator's length. For example, "Artist - Track -
                                    // ABC123" becomes "Artist - Track (ABC123)". Text without the
                                    // separator is only trimmed.
                                    if (sTitle.LastIndexOf(" - ", StringComparison.Ordinal) > -1)
                                    {
                                        var sArtistWCatNum = sTitle.Substring(0, sTitle.LastIndexOf(" - ", StringComparison.Ordinal));
                                        var sCatNum = sTitle.Substring(sTitle.LastIndexOf(" - ", StringComparison.Ordinal) + 3,
                                            sTitle.Length - (sTitle.LastIndexOf(" - ", StringComparison.Ordinal) + 3));
                                        sTitle = sArtistWCatNum + " (" + sCatNum + ")";
                                    }
                                    sTitle = sTitle.Trim();
                                    LogWriter.Debug("DEBUG Title[" + sTitle + "]");
                                }
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting title"));
                            }

                            var sURLNextPage = "";
                            try
                            {
                                if (oHeadingRow.SelectSingleNode(".//a") != null)
                                {
                                    HtmlAttributeCollection oAttribMoreInfo = oHeadingRow.SelectSingleNode(".//a").Attributes;
                                    // Takes the first attribute of the first link, whatever that
                                    // attribute's name is, as a site-relative path and prefixes it
                                    // with the site host.
                                    sURLNextPage = "http://www.trackitdown.net" + oAttribMoreInfo[0].Value;
                                    LogWriter.Debug("DEBUG MoreInfo[" + sURLNextPage + "]");
                                }
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting more info URL"));
                            }

                            // Unlike the other fields, a missing artist node gives null rather
                            // than an empty string. The date-failure check below allows for this
                            // by using IsNullOrEmpty.
                            var sArtist = GetHtmlNodeValue(oBodyRow, ".//div[@class='details']/a");

                            var sRemixer = "";
                            try
                            {
                                if (oBodyRow.SelectSingleNode(".//a[@class='remixerName']") != null)
                                {
                                    sRemixer = StringHelper.DecodeHTMLEntities(
                                        oBodyRow.SelectSingleNode(".//a[@class='remixerName']").InnerText).Trim();
                                    LogWriter.Debug("DEBUG Remixer[" + sRemixer + "]");
                                }
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting publishing label"));
                            }

                            var sLabel = "";
                            try
                            {
                                if (oBodyRow.SelectSingleNode(".//a[@class='labelName']") != null)
                                {
                                    sLabel = StringHelper.DecodeHTMLEntities(
                                        oBodyRow.SelectSingleNode(".//a[@class='labelName']").InnerText).Trim();
                                    LogWriter.Debug("DEBUG Label[" + sLabel + "]");
                                }
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting publishing label"));
                            }

                            var sReleaseTitle = "";
                            try
                            {
                                // Stores the cover image id, not a title, with a prefix. For
                                // example, id 123 becomes TrackItDownImageId:123. A missing
                                // data-image-id attribute throws on .Value; the catch below
                                // handles it and the value stays empty.
                                if (oBodyRow.SelectSingleNode(".//img[@class='cover']") != null)
                                {
                                    HtmlAttributeCollection attributeCollection = oBodyRow.SelectSingleNode(".//img[@class='cover']").Attributes;
                                    sReleaseTitle = attributeCollection["data-image-id"].Value;
                                    if (!string.IsNullOrEmpty(sReleaseTitle))
                                    {
                                        sReleaseTitle = string.Format("TrackItDownImageId:{0}", sReleaseTitle);
                                    }
                                    LogWriter.Debug("DEBUG sReleaseTitle[" + sReleaseTitle + "]");
                                }
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting sReleaseTitle"));
                            }

                            // Starts as an empty array, so a track without a genre link still gets
                            // a non-null genre list.
                            string[] aGenres = new string[] { };
                            try
                            {
                               
                                if (oBodyRow.SelectSingleNode(".//a[@class='genreName']") != null)
                                {
                                    var genreName = StringHelper.DecodeHTMLEntities(oBodyRow.SelectSingleNode(".//a[@class='genreName']").InnerText); 
                                    aGenres = new[] { genreName };
                                    LogWriter.Debug("DEBUG Genre[" + genreName + "]");
                                }
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting genre"));
                            }

                            DateTime dRDate;
                            try
                            {
                                // Finds the date by text position: the 10 characters starting 14
                                // after the marker, that is 13 marker characters plus one
                                // separator. For example, "Release Date: 2015-06-01" gives
                                // 2015-06-01, parsed with the invariant culture. A missing marker
                                // leaves "NOT FOUND", which fails to parse.
                                var iR = oBodyRow.InnerHtml.IndexOf("Release Date:", StringComparison.Ordinal);
                                var sDate = "NOT FOUND";
                                if (iR > -1)
                                {
                                    sDate = oBodyRow.InnerHtml.Substring(iR + 14, 10);
                                }

                                LogWriter.Debug("DEBUG Raw RDate[" + sDate + "]");
                                dRDate = DateTime.Parse(sDate, CultureInfo.InvariantCulture);
                                LogWriter.Debug("DEBUG RDate[" + dRDate + "]");
                            }
                            catch (Exception ex)
                            {
                                // A date failure drops the row. The error is logged only when a
                                // title, an artist or a label was found, so rows with none of
                                // these are skipped quietly.
                                if (!sTitle.Equals("") || !string.IsNullOrEmpty(sArtist) || !sLabel.Equals(""))
                                {
                                    LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, GetName() + "Failed extracting date from string [" + oBodyRow.InnerHtml + "]"));
                                }
                                continue;
                            }

                            // Outside search, the first row older than the threshold ends the
                            // whole loop, not just that row. This relies on the listing running
                            // newest first.
                            if (!isSearch && dRDate.Date < TrackReleaseDateStartThreshold.Date)
                            {
                                bOlderTrackFound = true;
                                LogWriter.Debug("Older track found, stopping fetch TrackRDate[" + dRDate.Date + "] FromDate[" + TrackReleaseDateStartThreshold.Date + "] Title[" + sTitle + "]");
                                break;
                            }



                            var sPreviewURL = "";
                            try
                            {
                                // Takes the second link's second attribute as a file id and
                                // formats it into the preview host's .mp3 path. For example, 987
                                // gives a path ending /preview/987.mp3.
                                if (oHeadingRow.SelectSingleNode(".//a[2]") != null)
                                {
                                    HtmlAttributeCollection oAttribPreviewURL = oHeadingRow.SelectSingleNode(".//a[2]").Attributes;
                                    sPreviewURL = oAttribPreviewURL[1].Value;
                                    if (!string.IsNullOrEmpty(sPreviewURL))
                                    {
                                        sPreviewURL = string.Format("https://preview-eu.trackitdown.net/preview/{0}.mp3",
                                            sPreviewURL);
                                    }
                                    LogWriter.Debug("DEBUG PreviewURL[" + sPreviewURL + "]");
                                }
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting preview URL"));
                            }

                            //Extract prices
                            var aPrices = new System.Collections.Generic.List<PriceData>();
                            try
                            {
                                HtmlNodeCollection oPriceRows = oBodyRow.SelectNodes(".//table[@class='tracklistFileFormats']/tr");

                                // A row with no format table is dropped entirely by the continue
                                // in the else branch, before the cover URL or the track object is
                                // built.
                                if (oPriceRows != null)
                                {
                                    LogWriter.Debug("Price nodes found [" + oPriceRows.Count + "]");

                                    var catNum = "";
                                    // The row's data-track-id attribute is copied into the
                                    // CatNumber of every price from this row. It stays empty when
                                    // the attribute is absent.
                                    if (oTrackRow.Attributes["data-track-id"] !=null)
                                    {
                                        catNum = oTrackRow.Attributes["data-track-id"].Value;
                                    }

                                    foreach (HtmlNode oPriceRow in oPriceRows)
                                    {
                                        HtmlNode oPriceFormatTab = oPriceRow.SelectSingleNode(".//td[@class='formatType']");
                                        HtmlNode oPriceTab = oPriceRow.SelectSingleNode(".//td[@class='formatPrice']");
                                        if (oPriceFormatTab != null && oPriceTab != null)
                                        {
                                            var sPriceFormatTab = StringHelper.DecodeHTMLEntities(oPriceFormatTab.InnerText);
                                            var sPriceTab = StringHelper.DecodeHTMLEntities(oPriceTab.InnerText);
                                            LogWriter.Debug("RawPrice FormatType[" + sPriceFormatTab + "] FormatPrice[" + sPriceTab + "]");

                                            // The ordinal, case-sensitive tests require both MP3
                                            // and 320kbs in the format text for the MP3 price. WAV
                                            // is tested separately, so one table row could yield
                                            // both entries. Any other format is ignored.
                                            if (sPriceFormatTab.IndexOf("MP3", StringComparison.Ordinal) > -1 && sPriceFormatTab.IndexOf("320kbs", StringComparison.Ordinal) > -1)
                                            {
                                                // If this conversion throws, the outer catch keeps
                                                // the prices already added and the track is still
                                                // built.
                                                PriceData oPD = ConvertRawPriceToCurrency(sPriceTab);
                                                oPD.Format = "320 MP3";
                                                oPD.CatNumber = catNum;
                                                aPrices.Add(oPD);
                                            }
                                            if (sPriceFormatTab.IndexOf("WAV", StringComparison.Ordinal) > -1)
                                            {
                                                PriceData oPD = ConvertRawPriceToCurrency(sPriceTab);
                                                oPD.Format = "WAV";
                                                oPD.CatNumber = catNum;
                                                aPrices.Add(oPD);
                                            }
                                        }
                                    }
                                } else
                                {
                                    LogWriter.Debug("Name["+Name+"] No prices found for track");
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting price data"));
                            }


                            //COVER URL
                            var cltUrl = "";
                            try
                            {
                                if (oBodyRow.SelectSingleNode(".//a/img") != null)
                                {
                                    HtmlAttributeCollection attributeCollection = oBodyRow.SelectSingleNode(".//a/img").Attributes;
                                    // The src value of the first image inside a link in the body
                                    // is stored exactly as written.
                                    cltUrl = attributeCollection["src"].Value;
                                    LogWriter.Debug("DEBUG CoverURL[" + cltUrl + "]");
                                }
                            }
                            catch (Exception ex)
                            {
                                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting Cover URL"));
                            }

                            // The raw fields are normalised by TrackComparisonManager. Prices and
                            // the detail source are attached afterwards, keyed by this
                            // datasource's Name.
                            DLL_Track oTrack = TrackComparisonManager.TransformRawTrackToStandardFormat(new DLL_Track(sTitle, sArtist, sRemixer, sLabel, aGenres, dRDate, sPreviewURL, cltUrl));
                            foreach (PriceData oPriceData in aPrices)
                            {
                                oTrack.AddPrice(Name, oPriceData);
                            }

                            oTrack.AddSource(Name, sURLNextPage);

                            oTrack.FromReleaseTitle = sReleaseTitle;

                            // The check receives the raw title and artist rather than the
                            // normalised track, plus the prices, preview URL and detail URL.
                            // Rejected rows are only logged as a warning.
                            if (IsEnoughTrackData(sTitle, sArtist, aPrices, sPreviewURL, sURLNextPage))
                            {
                                oTracks.Add(oTrack);
                                LogWriter.Debug("EXTRACTED " + oTrack.DumpTrackData());
                                iNoOfTracks++;
                            }
                            else
                            {
                                LogWriter.Warn("Insufficient extracted data, EXTRACTED " + oTrack.DumpTrackData());
                            }
                        }
                    }


                }
            }

            // Searches the whole page rather than the track container. The link is ignored when an
            // older track ended the scan; otherwise its href is entity-decoded (&amp; becomes &)
            // and then completed by EnsureURLIsComplete.
            HtmlNode oNextButton = oHtmlDoc.DocumentNode.SelectSingleNode(".//a[@class='next']");
            if (!bOlderTrackFound && oNextButton != null)
            {
                HtmlAttributeCollection oNextLinkAttributes = oNextButton.Attributes;
                sNextPageURL = EnsureURLIsComplete(StringHelper.DecodeHTMLEntities(oNextLinkAttributes["href"].Value));
            }

            // Passes the accepted count as the raw count, so both counts are the same for this
            // source.
            return new TrackFetchResult(oTracks, sNextPageURL, iNoOfTracks);
        }

        /// <summary>
        /// Converts a raw value extracted from the site into the correct currency value
        /// </summary>
        /// <param name="sRawPrice"></param>
        /// <returns></returns>
        public override PriceData ConvertRawPriceToCurrency(string sRawPrice)
        {
            LogWriter.Debug("Converting PriceString[" + sRawPrice + "]..");
            
            // The parsed indicator is still a symbol at this point.
            var oPD = StringHelper.ParsePriceDataFromString(sRawPrice);
            
            // A "$" is rewritten to USD before the lookup. Any other indicator goes to
            // CurrencyManager unchanged.
            if (oPD.CurrencyIndicator.Equals("$"))
            {
                oPD.CurrencyIndicator = "USD";
            }

            // A null lookup result falls back to the currency chosen for the session by
            // GetCurrencyCode.
            oPD.CurrencyCode = CurrencyManager.GetCurrencyCodeFromSymbol(oPD.CurrencyIndicator) ?? GetCurrencyCode();

            LogWriter.Debug("Extracted Price[" + oPD.Price + "] CurrencyIndicator[" + oPD.CurrencyIndicator + "] CurrencyCode[" + oPD.CurrencyCode + "]");

            return oPD;
        }

        /// <summary>
        /// Gets value from html node - returns null if no node found
        /// </summary>
        /// <param name="track"></param>
        /// <param name="xpath"></param>
        /// <returns></returns>
        protected string GetHtmlNodeValue(HtmlNode track, string xpath)
        {
            // The XPath runs twice, once as a test and once to read. A null node, no match or a
            // decode failure all give null, so callers must accept null. A found node gives its
            // decoded inner text, trimmed.
            if (track != null && track.SelectSingleNode(xpath) != null)
            {
                try
                {
                    string sValue = StringHelper.DecodeHTMLEntities(track.SelectSingleNode(xpath).InnerText).Trim();
                    LogWriter.Debug("Returning [" + sValue + "]");
                    return sValue;
                }
                catch (Exception ex)
                {
                    LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting [" + xpath + "]"));
                }
            }

            return null;
        }
    }
}
