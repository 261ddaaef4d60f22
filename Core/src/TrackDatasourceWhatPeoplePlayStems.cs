/*
 * Reads WhatPeoplePlay stem listings through the same row-then-JSON pipeline as
 * TrackDatasourceWhatPeoplePlay, inheriting its paging, JSON lookup and HTML helpers. The
 * extraction override strips '(plus STEM)' from artist names and stores no release title. It
 * prices each entry as 'stem-lossy' and 'stem-lossless', but only when the price converts.
 * GetAddTrackToCartURL selects between those two formats, and search and price recheck are
 * switched off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using APICommon.Common;
using HtmlAgilityPack;
using Common = APICommon.Common;

namespace Core
{
	/**************************************************************************/
	public class TrackDatasourceWhatPeoplePlayStems : TrackDatasourceWhatPeoplePlay
	{
		/// <summary>
		/// Swaps the inherited listing URL for the stems one, so GetNextPageUrl pages through
		/// '…/items/50/page/N' on the stems path. The rest of the parent's setup, such as EUR
		/// currency and the add-to-cart URL, is kept.
		/// </summary>
		public TrackDatasourceWhatPeoplePlayStems() : base()
		{
			SetNameLabelAndDescription("WhatPeoplePlayStems", "What People Play Stems", "Stem tracks from WhatPeoplePlay.com");
			BaseDatasourceURLs.Clear();
			BaseDatasourceURLs.Add(
				"https://www.whatpeopleplay.com/stems/null/id/all/order/releasedate/items/50/");

			LosslessChargeType = Common.LosslessChargeType.Surcharge;
			// Replaces the parent's 1.99 for stem-lossless prices derived through
			// AddLosslessWeighting.
			LosslessWeighting = 3.29;
			
			// Stems can't be searched for or price rechecked
			CanSearch = false;
			CanRecheckPrices = false;
		}

		/// <summary>
		/// Mirrors the parent's selection but keys on 'stem-lossless': lossless picks that entry,
		/// and otherwise any other format of this source is taken, with the last match winning. Its
		/// catalogue number, e.g. 'w123' when lossless, fills __CATNO__, and the method returns
		/// null when nothing matches or the number is empty.
		/// </summary>
		internal override string GetAddTrackToCartURL(Common.DLL_Track track, bool lossless)
		{
			Common.DLL_TrackPrice matchingPriceData = null;
			foreach (Common.DLL_TrackPrice DLL_TrackPrice in track.Prices)
			{
				if (DLL_TrackPrice.Source.Equals(Name))
				{
					if(DLL_TrackPrice.Format.Equals("stem-lossless") && lossless != false || (!DLL_TrackPrice.Format.Equals("stem-lossless") && !lossless))
					{
						matchingPriceData = DLL_TrackPrice;
					}
				}
			}

			if(matchingPriceData != null)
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
		/// Uses the same row handling and paging as the parent override, including counting both
		/// genre-filtered rows and every JSON entry in noOfRawTracks.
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
			if (trackBoxTrackInfos != null)
			{
				// Navigate each "track infobox" and extract track(s) information they represent
				foreach (HtmlNode trackRawInfo in trackBoxTrackInfos)
				{
					#region "GetRawData"
					// A pending stop ends the row loop; paging is still decided from what was
					// counted so far.
					if (BackgroundJobManager.StopIsPending()) break;

					// extract the store link...
					var sTrackLink = GetAttributeValue(trackRawInfo, "./div[@class='col_2']/div/p/a", "href");
					if (sTrackLink != null)
					{
						sTrackLink = BaseDatasourceDomain + sTrackLink;
					}

					// extract the artist
					var sArtist = GetHtmlNodeValue(trackRawInfo, "./div[@class='col_1']/div[@class='col_1_topDiv']/div[@class='text']/a[3]");

					// extract genres
					var genres = new List<string>();
					string sGenres = GetHtmlNodeValue(trackRawInfo, "./div[@class='headline']/div[@class='headline_3']") ?? "Unspecified";

					foreach (string sGenre in Array.ConvertAll(sGenres.Split(','), g => g.Trim()))
					{
						if (isSearch)
						{
							genres.Add(sGenre);
						}
						else if (this.ActiveGenres.Contains(sGenre))
						{
							genres.Add(sGenre);
						}
					}

					// Counting skipped rows keeps later pages requested even when a page holds no
					// active genre.
					if(genres.Count == 0)
					{
						noOfRawTracks++;
						continue;
					}

					// extract release date
					DateTime? releaseDate = null;
					string sReleaseDate = GetHtmlNodeValue(trackRawInfo, "./div[@class='headline']/div[@class='headline_1']");
					if (sReleaseDate != null)
					{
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

					// In listing mode the first row older than the threshold ends parsing and
					// suppresses the next page URL.
					if (!isSearch && ((DateTime) releaseDate).Date < this.TrackReleaseDateStartThreshold.Date)
					{
						olderTrackFound = true;
						LogWriter.Debug("Older track found, stopping fetch TrackRDate[" + ((DateTime) releaseDate).Date + "] FromDate[" + this.TrackReleaseDateStartThreshold.Date + "]");
						break;
					}

					// extract cover image
					LogWriter.Debug("Extracting CoverURL");
					var coverURL = GetAttributeValue(trackRawInfo, "./div[@class='col_1']/div[@class='col_1_topDiv']/div[@class='img']/a/img", "src");
					if (coverURL != null)
					{
						coverURL = BaseDatasourceDomain + coverURL.Replace("/medium/", "/large/");
					}
					LogWriter.Debug("CoverURL[" + coverURL + "]");

					var expectedHREPAttr = "href";
					var expectedHREFPrefix = "javascript:playRelease(";
					var expectedHREFSuffix = ");";
					
					if(isSearch)
					{
						expectedHREPAttr = "onclick";
						expectedHREFPrefix = "playRelease('";
						expectedHREFSuffix = "');";
					}

					// extract player link to fetch track data from again
					var playHref = GetAttributeValue(trackRawInfo, "./div[@class='foot']/div[@class='playaddalltoplayer']/a[1]", expectedHREPAttr);
					// A missing play link gives null here and is skipped below.
					playHref = playHref?.Replace(expectedHREFPrefix, "").Replace(expectedHREFSuffix, "");

					// Listing rows yield the number from 'javascript:playRelease(123);' and search
					// rows from "playRelease('123');"; anything not numeric skips the row
					// uncounted.
					if(! StringHelper.StringIsNumber(playHref))
					{
						LogWriter.Warn("Failed to extract catalogue number");
						continue;
					}
					#endregion

					// A null JSON result, from a failed fetch or parse, adds nothing for this row.
					var trackData = ResolveExtendedTrackData(playHref);
					if(trackData != null)
					{
						foreach (var releasTrack in trackData.releaselist)
						{
							#region "Fix extracted Track Data"

							string trackTitle = releasTrack.name.Trim();
							// Example: 'X (plus STEM)' becomes 'X'; the JSON 'name' field again
							// supplies the track title.
							string artistName = releasTrack.title.Replace("(plus STEM)", "").Trim();
							int bpm = releasTrack.bpm;
							string playerLink = (BaseDatasourceDomain + releasTrack.path + "_000.00_000.45.mp3").Replace("/tracks/", "/trax/");
							LogWriter.Debug("PreviewURL[" + playerLink + "]");

							var priceDatas = new List<Common.PriceData>();

							#region "Price data"

							// When conversion yields null, no prices are added; the track is still
							// built and counted, and IsEnoughTrackData receives the empty list.
							var pData = ConvertRawPriceToCurrency("€" + releasTrack.price);
							// Both stem entries share the converted currency; the lossless one
							// gets a 'w'-prefixed catalogue number ('123' gives 'w123') and a
							// price from AddLosslessWeighting.
							if (pData != null)
							{
								// Lossy stems
								var p = new Common.PriceData(pData.Price, pData.CurrencyIndicator, pData.CurrencyCode, "stem-lossy", releasTrack.track_id);
								priceDatas.Add(p);

								// Lossless stems
								p = new Common.PriceData(AddLosslessWeighting(pData.Price, pData.CurrencyCode), pData.CurrencyIndicator, pData.CurrencyCode, "stem-lossless", "w" + releasTrack.track_id);
								priceDatas.Add(p);
							}
							#endregion

							#endregion

							noOfRawTracks++;

							var trackItem = TrackComparisonManager.TransformRawTrackToStandardFormat(new Common.DLL_Track(
								artistName, trackTitle, "", sArtist, genres.ToArray(), releaseDate.GetValueOrDefault(), playerLink, coverURL));

							foreach (var priceData in priceDatas)
							{
								trackItem.AddPrice(this.Name, priceData);
							}

							// Add Buy link to track
							trackItem.AddSource(this.Name, sTrackLink);
							// Unlike the parent, no FromReleaseTitle is set here.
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
		#endregion
	}
}
