/*
 * Creates store configurations by key and builds buy links for a list of tracks.
 * GetStoreConfiguration returns a new instance on each call. GetBuyLinks reads each track's URL
 * for the store's Key and runs it through that store's DoUrlRewrites, but not through
 * AddAffiliateTag.
 */
using System;
using System.Collections.Generic;
using APICommon.Common;

namespace APICommon.StoreConfigurations
{
	public static class StoreConfigurationFactory
	{
		/// <summary>
		/// Matching is exact and case-sensitive; any other key, null included, falls through to the
		/// final return null, so callers must check the result.
		/// </summary>
		public static StoreConfiguration GetStoreConfiguration(string storeKey)
		{
			switch (storeKey) {
				case "AmazonMp3": return new AmazonMp3();
				case "Bandcamp": return new Bandcamp();
				case "Beatport": return new Beatport();
				case "BeatportStems": return new BeatportStems();
				case "Bleep": return new Bleep();
				case "Boomkat": return new Boomkat();
				case "DJTunes": return new DJTunes();
				case "Dubseed": return new Dubseed();
				case "iTunes": return new iTunes();
				case "JunoDownload": return new JunoDownload();
				case "JunoDownloadStems": return new JunoDownloadStems();
				case "Soundcloud": return new Soundcloud();
				case "Soundeo": return new Soundeo();
				case "TrackItDown": return new TrackItDown();
				case "Traxsource": return new TraxSource();
				case "TraxsourceStems": return new TraxSourceStems();
				case "What People Play": return new WhatPeoplePlay();
				case "WhatPeoplePlayStems": return new WhatPeoplePlayStems();
			}

			return null;
		}
		
		/// <summary>
		/// Produces one link per track, in input order, with Text fixed to Buy, while RequestMethod
		/// and PostData stay null; a track with no matching source gets an empty URL.
		/// </summary>
		public static List<TrackBuyLink> GetBuyLinks(StoreConfiguration config, bool preferredFormatIsLossless, List<DLL_Track> tracks)
		{
			List<TrackBuyLink> retVal = new List<TrackBuyLink>();
			
			foreach (DLL_Track track in tracks) {
				retVal.Add(new TrackBuyLink(){
									Artist = track.Artist,
									Title = track.Title,
									Text = "Buy",
									URL = config.DoUrlRewrites(GetStoreDataFromTrack(config.Key, track))});
			}
			
			return retVal;
		}
		
		private static string GetStoreDataFromTrack(string storeKey, DLL_Track track)
		{
			string retVal = "";
			
			// Every source is visited, so when several match the store key the last one wins.
			foreach (DLL_TrackSource trackSource in track.Sources) {
				if (trackSource.Source.Equals(storeKey)) {
					retVal = trackSource.URL;
				}
			}

			return retVal;
		}
	}
}
