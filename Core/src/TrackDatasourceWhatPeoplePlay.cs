/*
 * Scrapes WhatPeoplePlay listing and search result pages into standard track records and builds
 * add-to-cart links for them. ExtractTrackDataFromResponse parses each list row with
 * HtmlAgilityPack and reads a release number from the row's play link. It then fetches a JSON
 * release list for each row through ResolveExtendedTrackData and turns every JSON entry into a
 * track priced in two formats. Paging ends at a row older than the date threshold or at a page
 * with no counted rows; otherwise GetNextPageUrl bumps the page segment. Searching posts form
 * parameters page by page through GetTracksFromSearchURL, which feeds the same extractor with
 * isSearch set.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Collections.Specialized;
using System.Globalization;
using APICommon.Common;
using HtmlAgilityPack;
using Common = APICommon.Common;

namespace Core
{
	/**************************************************************************/
	public class TrackDatasourceWhatPeoplePlay : TrackDatasource
	{
		/// <summary>
		/// One listing URL serves all genres; genre selection happens later, when each row's genres
		/// are filtered against ActiveGenres.
		/// </summary>
		public TrackDatasourceWhatPeoplePlay() : base()
		{
			Genres = new Dictionary<string, string> { 
			{"Acid","Acid"},
		{"Alternative/Indie Rock","Alternative/Indie Rock"},
		{"Ambient","Ambient"},
		{"Breaks","Breaks"},
		{"Chicago/Detroit","Chicago/Detroit"},
		{"Chill Out / Lounge","Chill Out / Lounge"},
		{"Classics","Classics"},
		{"Country/Folk","Country/Folk"},
		{"Deep House","Deep House"},
		{"Detroit Techno","Detroit Techno"},
		{"Drum+Bass","Drum+Bass"},
		{"Dubstep/Breaks","Dubstep/Breaks"},
		{"Electro","Electro"},
		{"Electro House","Electro House"},
		{"Electronica","Electronica"},
		{"Hard Techno","Hard Techno"},
		{"HipHop","HipHop"},
		{"House","House"},
		{"IndieDance/Alternative","IndieDance/Alternative"},
		{"Italo/Cosmic","Italo/Cosmic"},
		{"Juke/Booty/Ghettotech","Juke/Booty/Ghettotech"},
		{"Minimal","Minimal"},
		{"Nu Disco / Soul","Nu Disco / Soul"},
		{"Progressive","Progressive"},
		{"Reggae/ Dub","Reggae/ Dub"},
		{"Soul+Funk","Soul+Funk"},
		{"TechHouse","TechHouse"},
		{"Techno","Techno"},
		{"UK Funky/ Garage","UK Funky/ Garage"},
		{"80s Pop/ Wave","80s Pop/ Wave"}
			};
			SetNameLabelAndDescription("What People Play", "What People Play", "Tracks from WhatPeoplePlay.com");
			BaseDatasourceDomain = "https://www.whatpeopleplay.com";
			// GetNextPageUrl appends 'page/N' straight onto this URL, so the trailing slash
			// matters: '…/items/50/' becomes '…/items/50/page/2'.
			BaseDatasourceURLs.Add("https://www.whatpeopleplay.com/genres/null/id/all/order/releasedate/items/50/");
			UseDifferentURLsPerGenre = false;
			FixedCurrencyCode = "EUR";
			CurrencyNeedsSettingOnSession = false;
			CurrencyDefinitionType = Common.CurrencyDefinitionTypes.Fixed;
			TaxRate = 0.00;
			RelaxPreviewMediaRestrictions = true;
			BaseSearchURL = "https://www.whatpeopleplay.com/search/releases/__LOOSETERM__/showall";

			// Cart
			LosslessChargeType = Common.LosslessChargeType.Surcharge;
			LosslessWeighting = 1.99;
			CartRequiresLogin = false;
			CartLoginURL = "https://www.whatpeopleplay.com/profile/login/";
			ViewCartURL = "https://www.whatpeopleplay.com/profile/cart/";
			// __CATNO__ receives the chosen price's catalogue number, e.g. '123' for the MP3 entry
			// or 'w123' for the WAV entry built during extraction.
			AddToCartURL = "https://www.whatpeopleplay.com/ajax/addToCart/__CATNO__";
			AddToCartIsPost = true;
		}

		/// <summary>
		/// Picks this source's price whose format fits the request: the 'WAV' entry when lossless
		/// is true, any non-WAV entry when false. If several entries match, the last one in Prices
		/// wins. Returns null when nothing matches or the catalogue number is empty.
		/// </summary>
		internal override string GetAddTrackToCartURL(Common.DLL_Track track, bool lossless)
		{
			Common.DLL_TrackPrice matchingPriceData = null;
			foreach (Common.DLL_TrackPrice DLL_TrackPrice in track.Prices)
			{
				if (DLL_TrackPrice.Source.Equals(Name))
				{
					// Because && binds tighter than ||, this reads as (WAV and lossless) or (not
					// WAV and not lossless).
					if(DLL_TrackPrice.Format.Equals("WAV") && lossless != false || (!DLL_TrackPrice.Format.Equals("WAV") && !lossless))
					{
						matchingPriceData = DLL_TrackPrice;
					}
				}
			}

			if (matchingPriceData != null)
			{
				if (!String.IsNullOrEmpty(matchingPriceData.CatNumber))
				{
					var atcURL = AddToCartURL.Replace("__CATNO__", matchingPriceData.CatNumber);
					atcURL = this.ReplaceFormatToken(atcURL, lossless);
					return this.AddAffiliateTag(atcURL);
				}
			}

			return null;
		}

		#region "Private Methods"

		/// <summary>
		/// Returns one page's tracks with the next URL and a raw count. The raw count includes rows
		/// dropped for genre as well as every JSON entry turned into a track, so a page whose rows
		/// all fall outside the active genres still leads on to the next page. Rows skipped for a
		/// bad date or play link are not counted.
		/// </summary>
		public override TrackFetchResult ExtractTrackDataFromResponse(string sourceUrl, string oResponseData, bool ignoreGenre, bool isSearch)
		{
			#region "LoadHtml"
			var htmlDoc = new HtmlDocument();
			htmlDoc.LoadHtml(oResponseData);
			LogWriter.Debug("HTML loaded");
			#endregion

			#region "Declarations"

			var tracksFound = new List<Common.DLL_Track>();
			bool olderTrackFound = false;
			int noOfRawTracks = 0;
			#endregion

			#region "Find track information"

			// Find all of the "track boxes" on the page
			HtmlNodeCollection trackBoxTrackInfos = htmlDoc.DocumentNode.SelectNodes(".//div[@class='listItem ' or @class='listItem listItem_bgCol']");
			// SelectNodes returns null rather than an empty collection when nothing matches, for
			// example on the '<error />' body from GetTracksFromSearchURL.
			if (trackBoxTrackInfos != null)
			{
				// Navigate each "track infobox" and extract track(s) information they represent
				foreach (HtmlNode trackRawInfo in trackBoxTrackInfos)
				{
					#region "GetRawData"
					if (BackgroundJobManager.StopIsPending()) break;

					// extract the store link...
					var sTrackLink = GetAttributeValue(trackRawInfo, "./div[@class='col_2']/div/p/a", "href");
					if (sTrackLink != null)
					{
						sTrackLink = BaseDatasourceDomain + sTrackLink;
					}

					// extract the artist
					var sArtist = GetHtmlNodeValue(trackRawInfo, "./div[@class='col_1']/div[@class='col_1_topDiv']/div[@class='text']/a[3]");

					// extract the release label
					var sReleaseLabel = GetHtmlNodeValue(trackRawInfo, "./div[@class='col_1']/div[@class='col_1_topDiv']/div[@class='text']/a[2]");

					// extract genres
					var genres = new List<string>();
					string sGenres = GetHtmlNodeValue(trackRawInfo, "./div[@class='headline']/div[@class='headline_3']") ?? "Unspecified";

					// The genre cell is split on commas and each part is trimmed, so "House, Techno"
					// yields "House" and "Techno".
					foreach (string sGenre in Array.ConvertAll(sGenres.Split(','), g => g.Trim()))
					{
						// Search mode keeps every genre; listing mode keeps only active ones.
						// Example: 'House, Acid' with only House active yields just 'House'.
						if (isSearch)
						{
							genres.Add(sGenre);
						}
						else if (this.ActiveGenres.Contains(sGenre))
						{
							genres.Add(sGenre);
						}
					}

					if(genres.Count == 0)
					{
						// Counted although skipped, so paging continues past pages holding no
						// wanted genre.
						noOfRawTracks++;
						continue;
					}

					// extract release date
					DateTime? releaseDate = null;
					string sReleaseDate = GetHtmlNodeValue(trackRawInfo, "./div[@class='headline']/div[@class='headline_1']");
					if (sReleaseDate != null)
					{
						// Only the first ten characters, the length of a dd-MM-yyyy value, are
						// parsed; Utils picks the format, with dd-MM-yyyy as fallback.
						sReleaseDate = sReleaseDate.Substring(0, 10);
						string dtFormat = Utils.GetFormatFromDateString(sReleaseDate, "-") ?? "dd-MM-yyyy";
						try
						{
							releaseDate = DateTime.ParseExact(sReleaseDate, dtFormat, CultureInfo.InvariantCulture.DateTimeFormat);
							LogWriter.Debug("RDate[" + releaseDate + "]");
						}
						catch (Exception ee)
						{
							LogWriter.Warn("[" + Name + "] Failed parsing release date from [" + sReleaseDate + "] using format [" + dtFormat + "], Jumping to next");
							continue;
						}
					}
					else
					{
						LogWriter.Debug("Jumping to next");
						continue;
					}

					// In listing mode the first row older than the threshold stops parsing: later
					// rows on the page are not read, and because olderTrackFound is set, no next
					// page URL is produced. Search mode ignores the threshold.
					if (!isSearch && ((DateTime)releaseDate).Date < this.TrackReleaseDateStartThreshold.Date)
					{
						olderTrackFound = true;
						LogWriter.Debug("Older track found, stopping fetch TrackRDate[" + ((DateTime)releaseDate).Date + "] FromDate[" + this.TrackReleaseDateStartThreshold.Date + "]");
						break;
					}

					// extract cover image
					LogWriter.Debug("Extracting CoverURL");
					var coverURL = GetAttributeValue(trackRawInfo, "./div[@class='col_1']/div[@class='col_1_topDiv']/div[@class='img']/a/img", "src");
					if (coverURL != null)
					{
						// Example: src '/img/medium/a.jpg' becomes BaseDatasourceDomain +
						// '/img/large/a.jpg'.
						coverURL = BaseDatasourceDomain + coverURL.Replace("/medium/", "/large/");
					}
					LogWriter.Debug("CoverURL[" + coverURL + "]");

					var expectedHREPAttr = "href";
					var expectedHREFPrefix = "javascript:playRelease(";
					var expectedHREFSuffix = ");";

					// Search rows carry the release number in a quoted onclick and listing rows in
					// an unquoted javascript href; stripping the matching prefix and suffix leaves
					// only the number, e.g. "playRelease('123');" gives '123'.
					if (isSearch)
					{
						expectedHREPAttr = "onclick";
						expectedHREFPrefix = "playRelease('";
						expectedHREFSuffix = "');";
					}

					// extract player link to fetch track data from again
					var playHref = GetAttributeValue(trackRawInfo, "./div[@class='foot']/div[@class='playaddalltoplayer']/a[1]", expectedHREPAttr);
					// A row without the play link gives null here and is skipped below.
					playHref = playHref?.Replace(expectedHREFPrefix, "").Replace(expectedHREFSuffix, "");

					// A missing or non-numeric play link skips the row without counting it.
					if (!StringHelper.StringIsNumber(playHref))
					{
						LogWriter.Warn("Failed to extract catalogue number");
						continue;
					}
					#endregion

					// One extra request per row; a null result adds nothing for this row.
					var trackData = ResolveExtendedTrackData(playHref);

					if (trackData != null)
					{
						foreach (var releasTrack in trackData.releaselist)
						{
							#region "FixData"
							// The JSON 'name' field supplies the track title and 'title' supplies
							// the artist name.
							string trackTitle = releasTrack.name.Trim();
							string artistName = releasTrack.title.Trim();
							int bpm = releasTrack.bpm;
							// Example: path '/tracks/ab/1' gives BaseDatasourceDomain +
							// '/trax/ab/1_000.00_000.45.mp3'.
							string playerLink = (BaseDatasourceDomain + releasTrack.path + "_000.00_000.45.mp3").Replace("/tracks/", "/trax/");
							LogWriter.Debug("PreviewURL[" + playerLink + "]");

							var priceDatas = new List<Common.PriceData>();

							#region "Lossy"

							LogWriter.Debug("RawPrice[" + releasTrack.price + "]");
							var pData = ConvertRawPriceToCurrency("€" + releasTrack.price);
							pData.Format = "320 MP3";
							pData.CatNumber = releasTrack.track_id;
							priceDatas.Add(pData);

							#endregion

							#region "Lossless"

							// The WAV entry starts as a copy of the MP3 entry, takes a
							// 'w'-prefixed catalogue number ('123' becomes 'w123') and gets its
							// price from AddLosslessWeighting; GetAddTrackToCartURL later tells
							// the two apart by the 'WAV' format string.
							var pData2 = new Common.PriceData(pData);
							pData2.Format = "WAV";
							pData2.Price = AddLosslessWeighting(pData.Price, pData.CurrencyCode);
							pData2.CatNumber = "w" + pData.CatNumber;
							priceDatas.Add(pData2);

							#endregion
							#endregion

							// Counted before the completeness check, so tracks dropped below still
							// keep paging going.
							noOfRawTracks++;

							var trackItem = TrackComparisonManager.TransformRawTrackToStandardFormat(new Common.DLL_Track(
								artistName, trackTitle, "", sArtist, genres.ToArray(), releaseDate.GetValueOrDefault(), playerLink, coverURL));

							foreach (var priceData in priceDatas)
							{
								trackItem.AddPrice(this.Name, priceData);
							}

							// Add Buy link to track
							trackItem.AddSource(this.Name, sTrackLink);
							trackItem.FromReleaseTitle = sReleaseLabel;
							trackItem.Bpm = bpm;

							if (IsEnoughTrackData(artistName, trackTitle, priceDatas, playerLink, sTrackLink))
							{
								tracksFound.Add(trackItem);
								LogWriter.Debug("EXTRACTED " + trackItem.DumpTrackData());
							}
							else
							{
								LogWriter.Warn("Insufficient extracted data, " + trackItem.DumpTrackData());
							}
						}
					}
				}
			}
			else
			{
				LogWriter.Debug("Missing Info Cells or basic track data");
			}
			#endregion

			#region "Return results"

			string nextUrlToFetch = null;
			LogWriter.Debug("More pages? OlderTrackFound[" + olderTrackFound + "] noOfRawTracks[" + noOfRawTracks + "]");
			if (!olderTrackFound && noOfRawTracks > 0)
			{
				nextUrlToFetch = GetNextPageUrl(sourceUrl);
			}

			return new TrackFetchResult(tracksFound, nextUrlToFetch, noOfRawTracks);
			#endregion
		}

		#region "Specific extractions"

		/// <summary>
		/// Fetches the JSON release list for one release number and deserialises it into WPPData.
		/// Any exception while fetching, parsing or reading releaselist is logged and turned into
		/// null, so the caller skips the row instead of failing the page.
		/// </summary>
		protected WPPData ResolveExtendedTrackData(string catNumber)
		{
			try
			{
				var link = String.Format("https://www.whatpeopleplay.com/player/getJsonReleaseList/{0}/a/idrn8054", catNumber);

				LogWriter.Debug("Resolving trackdata from [" + link + "]");
				var jsonData = this.ContentFetcher.GetContent(link);
				LogWriter.Debug("RawJSON Length[" + jsonData.Length + "]");
				WPPData rootInfo = JSONHelper.ParseAndCastJson<WPPData>(jsonData);
				LogWriter.Debug("JSON loaded Tracks[" + rootInfo.releaselist.Count + "]");
				return rootInfo;
			}
			catch (Exception ee)
			{
				LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ee));
			}

			LogWriter.Error("[" + Name + "] No extended track data could be resolved");
			return null;
		}

		#endregion

		#endregion

		#region "Protected Methods"

		/// <summary>
		/// Finds the first 'page' in the URL, parses the text after the next slash, and returns
		/// everything before 'page' plus 'page/' and that number plus one. Example:
		/// '…/items/50/page/2' becomes '…/items/50/page/3'. A URL without 'page' gets 'page/2'
		/// appended, and an unparsable number also yields 'page/2'.
		/// </summary>
		public string GetNextPageUrl(string sourceUrl)
		{
			string sNextUrl;
			int currPage = 1;

			// Extract last used page number from url
			var iFoundPageIndex = sourceUrl.IndexOf("page", StringComparison.Ordinal);
			if (iFoundPageIndex > -1)
			{
				string sSubUrl = sourceUrl.Substring(iFoundPageIndex);
				string sPageNo = sSubUrl.Substring(sSubUrl.IndexOf("/", StringComparison.Ordinal) + 1);
				int iCurrPageNo;
				if (Int32.TryParse(sPageNo, out iCurrPageNo))
				{
					currPage = iCurrPageNo;
				}
			}

			LogWriter.Debug("Building next page link, current page [" + currPage + "]");
			currPage++;

			if (iFoundPageIndex == -1)
			{
				// no page numner found, just append page number to end url
				sNextUrl = sourceUrl + "page/" + currPage;
			}
			else
			{
				// replace found page number with the one expected
				sNextUrl = sourceUrl.Substring(0, iFoundPageIndex) + "page/" + currPage;
			}

			return sNextUrl;
		}

		#region "Search"

		/// <summary>
		/// Fetches at most ten search pages, numbering them from the loop counter rather than from
		/// the URL the extractor returns, and keeps only tracks that LooseMatches accepts. A
		/// ContentFetchException is logged and rethrown. The loop ends once a page's result reports
		/// no further page; a null result leaves that flag unchanged.
		/// </summary>
		public override List<Common.DLL_Track> SearchTrackData(SearchCriteria searchCriteria)
		{
			var standardTracks = new List<Common.DLL_Track>();
			var thereAreMorePagesToFetch = true;
			var noOfPagesFetches = 0;

			PreSessionActions();
			if (CurrencyNeedsSettingOnSession)
			{
				SetCurrencyOnSession();
			}

			LogWriter.Debug("Searching trackdata from [" + Name + "]..");
			// If we want to search large catalogues, increase the loop count
			while (thereAreMorePagesToFetch && !BackgroundJobManager.StopIsPending() && noOfPagesFetches < 10)
			{
				var thisSearchUrl = BuildTrackSearchURL(searchCriteria, noOfPagesFetches + 1, false);
				var searchParameters = BuildTrackSearchParameters(searchCriteria);

				TrackFetchResult fetchResult;
				try
				{
					fetchResult = GetTracksFromSearchURL(thisSearchUrl, searchParameters, IgnoreGenreWhenSearching, true);
				}
				catch (ContentFetchException ex)
				{
					LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, GetName() + " Failed extracting tracks from URL during Search"));
					throw;
				}

				if (fetchResult != null)
				{
					thereAreMorePagesToFetch = fetchResult.IsAnotherPageToFetch();
				}

				noOfPagesFetches++;

				if (fetchResult != null)
				{
					LogWriter.Debug("Page " + noOfPagesFetches + " - " + fetchResult.GetTracksFound().Count + " tracks found on page");
					foreach (var p in fetchResult.GetTracksFound())
					{
						if (searchCriteria.LooseMatches(p))
						{
							LogWriter.Info("Track matched Title[" + p.Title + "] Artist[" + p.Artist + "] PriceData[" + p.Prices[0].Currency + "][" + p.Prices[0].Price + "]");
							standardTracks.Add(p);
						}
					}
				}
			}

			LogWriter.Info("[" + standardTracks.Count + "] tracks matched");
			return standardTracks;
		}

		/// <summary>
		/// Runs a full search from an empty string and the wanted track's title, then returns the
		/// first result that CompareStandardTrackWithPlaylistTrack accepts, or null.
		/// </summary>
		public override Common.DLL_Track SearchRecheckPricesTrackData(Common.DLL_Track trackToFind, bool useVoteUrl)
		{
			var foundTracks = SearchTrackData(new SearchCriteria("", trackToFind.Title));

			foreach (var p in foundTracks)
			{
				if (TrackComparisonManager.CompareStandardTrackWithPlaylistTrack(p, trackToFind))
				{
					LogWriter.Info("Track EXACT matched Title[" + p.Title + "] Artist[" + p.Artist + "] PriceData[" + p.Prices[0].Currency + "][" + p.Prices[0].Price + "]");
					return p;
				}
			}

			LogWriter.Info("No EXACT tracks matched");
			return null;
		}

		/// <summary>
		/// Page 1 uses the base URL unchanged. Later pages append
		/// '/tunes/&lt;term&gt;/datum/desc/&lt;page&gt;', where the term is the title, else the
		/// artist, else left out; for example, title 'foo' on page 3 gives base +
		/// '/tunes/foo/datum/desc/3'.
		/// </summary>
		public override string BuildTrackSearchURL(SearchCriteria searchCriteria, int page, bool useVoteUrl)
		{
			var sURL = base.BuildTrackSearchURL(searchCriteria, page, useVoteUrl);

			if (page > 1)
			{
				sURL += "/tunes";
				if (searchCriteria.Title != null && !searchCriteria.Title.Equals(""))
				{
					sURL += "/" + searchCriteria.Title;
				}
				else if (searchCriteria.Artist != null && !searchCriteria.Artist.Equals(""))
				{
					sURL += "/" + searchCriteria.Artist;
				}

				sURL += "/datum/desc/" + page;
			}

			return sURL;
		}

		/// <summary>
		/// Copies FixedSearchParameters, then adds title, artist and label under the one 'search'
		/// key; NameValueCollection.Add keeps each as a further value rather than replacing. Titles
		/// first lose '(Original Mix)' variants, so 'Song (Original Mix)' is sent as 'Song'.
		/// </summary>
		private NameValueCollection BuildTrackSearchParameters(SearchCriteria searchCriteria)
		{
			NameValueCollection parameters = new NameValueCollection { FixedSearchParameters };

			if (!string.IsNullOrEmpty(searchCriteria.Title))
			{
				string trackTitle = searchCriteria.Title;
				trackTitle = trackTitle.Replace("(Original Mix)", "");
				trackTitle = trackTitle.Replace("(original mix)", "");
				trackTitle = trackTitle.Replace("(Original mix)", "");
				trackTitle = trackTitle.Replace("(Original)", "");
				parameters.Add("search", trackTitle.Trim());
			}

			if (!string.IsNullOrEmpty(searchCriteria.Artist))
			{
				parameters.Add("search", searchCriteria.Artist.Trim());
			}

			if (!string.IsNullOrEmpty(searchCriteria.Label))
			{
				parameters.Add("search", searchCriteria.Label.Trim());
			}

			return parameters;
		}

		/// <summary>
		/// A ContentFetchException propagates to the caller. Any other failure sets
		/// ErrorsEncountered and substitutes '&lt;error /&gt;', which holds no list rows, so the
		/// result has no tracks and no next page URL.
		/// </summary>
		public TrackFetchResult GetTracksFromSearchURL(string searchUrl, NameValueCollection searchParameters, bool ignoreGenre, bool isSearch)
		{
			LogWriter.Info("Getting search track data from [" + Name + "] [" + searchUrl + "]");

			string oResponse;
			try
			{
				oResponse = this.ContentFetcher.PostContent(searchUrl, searchParameters);
			}
			catch (ContentFetchException ex)
			{
				LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ex));
				throw;
			}
			catch (Exception ee)
			{
				LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ee));
				ErrorsEncountered = true;
				oResponse = "<error />";
			}

			if (this.ContentFetcher.ConnectErrorRaised)
			{
				ErrorsEncountered = true;
			}

			return ExtractTrackDataFromResponse(searchUrl, oResponse, ignoreGenre, isSearch);
		}
		#endregion

		#region "Basic html and attribute resolves"

		/// <summary>
		/// Returns the trimmed, entity-decoded inner text of the first node matching xpath under
		/// the row. It returns null when no node matches or extraction throws, and callers treat
		/// null as absent.
		/// </summary>
		protected string GetHtmlNodeValue(HtmlNode track, string xpath)
		{
			// Find specific node
			if (track.SelectSingleNode(xpath) != null)
			{
				try
				{
					string sValue = StringHelper.DecodeHTMLEntities(track.SelectSingleNode(xpath).InnerText).Trim();
					LogWriter.Debug("Returning [" + sValue + "]");
					return sValue;
				}
				catch (Exception ee)
				{
					LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ee, "Failed extracting [" + xpath + "]"));
				}
			}
			return null;
		}

		/// <summary>
		/// Works like GetHtmlNodeValue but reads a named attribute, returning null when either the
		/// node or the attribute is missing.
		/// </summary>
		protected string GetAttributeValue(HtmlNode track, string xpath, string attributeKey)
		{
			// Find specific node
			if (track.SelectSingleNode(xpath) != null)
			{
				try
				{
					// Find specific node attribute
					HtmlAttribute attrib = track.SelectSingleNode(xpath).Attributes[attributeKey];
					// Return if found
					if (attrib != null)
					{
						string sValue = StringHelper.DecodeHTMLEntities(attrib.Value).Trim();
						LogWriter.Debug("Returning [" + sValue + "]");
						return sValue;
					}
				}
				catch (Exception ee)
				{
					LogWriter.Error("[" + Name + "] " + ErrorHandler.ExtractExceptionInfo(ee, "Failed extracting [" + xpath + "]"));
				}
			}
			return null;
		}
		#endregion
		#endregion
	}
}
