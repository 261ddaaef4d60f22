/*
 * Defines the serializable data types the application passes around: tracks with their prices and
 * sources, DJ charts, user settings, filter rules and small summary records. DLL_Track is the
 * centre of it. DLL_Filter tests a track's artist, remixer, label or genres against a value. The
 * AddPrice and AddSource overloads merge per-source entries into a track's lists, and the
 * AvailableAs properties read the formats in its price list. DLL_Settings holds its defaults as
 * field initialisers, which the constructors override only in part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using APICommon.Common;
using APICommon.ActionTracking;


namespace APICommon.Common
{
	[System.Serializable]
    public class AddToStoreViaWebsiteCartData
    {
        public string AppId;
        public string CartId;
        public string StoreKey;
        public List<DLL_Track> Tracks;
    }
	
	[System.Serializable]
	public class UserShortlistedTrackActionData
	{
		public DateTime DateShortlisted;
		public DLL_Track ShortlistedTrack;
	}

	/// <summary>
	/// Running tally for one Key: callers bump Count and feed dates to UpdateMostRecent.
	/// </summary>
	[System.Serializable]
	public class UserShortlistedActionSummary
	{
		public DateTime MostRecent;
		public string Key;
		public int Count;

		public void IncreaseCount()
		{
			Count++;
		}

		/// <summary>
		/// Keeps the latest date seen. MostRecent starts at DateTime.MinValue, so the first real
		/// date always replaces it.
		/// </summary>
		public void UpdateMostRecent(DateTime date)
		{
			if (date > MostRecent)
			{
				MostRecent = date;
			}
		}

		

		

	}

	[System.Serializable]
	public class DatasourceFetchData
	{
		public SerializableDictionary<string, DateTime> LastFetchData;
	}

	[System.Serializable]
	public class DatasourceUserSettings
	{
		public SerializableDictionary<string, SerializableDictionary<string, bool>> SuppressedGenres;
		public SerializableDictionary<string, SerializableDictionary<string, bool>> DatasourceSettings;
	}

	[System.Serializable]
	public class DJChart
	{
		public string Id;
		public string Name;
		public string DJ;
		public List<string> Genres;
		public DateTime Date;
		public List<DLL_Track> Tracks;
		
		/// <summary>
		/// Leaves Tracks null, so AddTrack and AddTracks throw until Tracks is assigned, for
		/// example by deserialization.
		/// </summary>
		public DJChart()
		{
		}
		
		public DJChart(string id, string name, string dj, DateTime date, List<string> genres)
		{
			this.Id = id;
			this.Name = name;
			this.DJ = dj;
			this.Genres = genres;
			this.Date = date;
			this.Tracks = new List<DLL_Track>();
		}

		public void AddTracks(List<DLL_Track> tracks)
		{
			this.Tracks.AddRange(tracks);
		}

		public void AddTrack(DLL_Track track)
		{
			this.Tracks.Add(track);
		}
		
	}

	/// <summary>
	/// A filter rule. Key names the track field ("artist", "remixer", "label" or "genre"), Type the
	/// match mode ("contains", "equals" or "is only") and Value the text to compare; Inclusive
	/// decides whether matching tracks are kept or dropped.
	/// </summary>
	[Serializable]
	[XmlRoot("Filter")]
	public class DLL_Filter
	{
		private bool _inclusive;
		private string sKey;
		private string sValue;
		private string sType;

		[XmlElement("Inclusive")]
		public bool Inclusive
		{
			get { return _inclusive; }
			set { _inclusive = value; }
		}

		[XmlElement("Key")]
		public string Key
		{
			get { return sKey; }
			set { sKey = value; }
		}

		[XmlElement("Value")]
		public string Value
		{
			get { return sValue; }
			set { sValue = value; }
		}

		[XmlElement("Type")]
		public string Type
		{
			get { return sType; }
			set { sType = value; }
		}

		// Constructor
		public DLL_Filter()
		{
			this._inclusive = false;
			this.sKey = "";
			this.sValue = "";
			this.sType = "";
		}

		public DLL_Filter(string setKey, string setValue, string setType)
		{
			this._inclusive = false;
			this.sKey = setKey;
			this.sValue = setValue;
			this.sType = setType;
		}

		public DLL_Filter(string setKey, bool inclusive, string setValue, string setType)
		{
			this._inclusive = inclusive;
			this.sKey = setKey;
			this.sValue = setValue;
			this.sType = setType;
		}

		/// <summary>
		/// Unlike the bool overload, the inclusive flag comes from a word that SetAction parses.
		/// </summary>
		public DLL_Filter(string setKey, string action, string setValue, string setType)
		{
			this.SetAction(action);
			this.sKey = setKey;
			this.sValue = setValue;
			this.sType = setType;
		}

		public bool IsInclude()
		{
			return _inclusive;
		}

		public bool IsExclude()
		{
			return !_inclusive;
		}

		public string GetFilterType()
		{
			return sType;
		}

		public string GetValue()
		{
			return sValue;
		}
		
		public void SetInclusive(bool inclusive)
		{
			_inclusive = inclusive;
		}

		/// <summary>
		/// Only "include", in any letter case, gives an inclusive filter; any other word gives an
		/// exclusive one. A null action throws.
		/// </summary>
		public void SetAction(string action)
		{
			if (action.ToLower().Equals("include"))
			{
				this._inclusive = true;
			}
			else
			{
				this._inclusive = false;
			}
		}

		public void SetFilterType(string setFilterType)
		{
			this.sType = setFilterType;
		}

		public void SetValue(string setValue)
		{
			this.sValue = setValue;
		}

		/// <summary>
		/// Case-insensitive, unlike the Equals overloads and the switch in Matches, which compare
		/// keys exactly.
		/// </summary>
		public bool HasKey(string key)
		{
			if (this.sKey.ToLower().Equals(key.ToLower()))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Ordinal, case-sensitive comparison that ignores Type and Inclusive.
		/// </summary>
		public bool Equals(string thisKey, string thisValue)
		{
			if (this.sKey.Equals(thisKey) && this.sValue.Equals(thisValue))
			{
				return true;
			}
			return false;
		}

		public bool Equals(string thisKey, string thisValue, string thisType)
		{
			if (this.sKey.Equals(thisKey) && this.sValue.Equals(thisValue) && this.sType.Equals(thisType))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// An exclusive filter drops tracks that match; an inclusive one drops tracks that do not.
		/// For example, with an inclusive artist "contains daft" filter, "Daft Punk" is kept and
		/// "Justice" is excluded.
		/// </summary>
		public bool ShouldExclude(DLL_Track oTrackToCompare)
		{
			bool result = Matches(oTrackToCompare);

			if (_inclusive)
			{
				return !result;
			}
			else
			{
				return result;
			}
		}
		
		public string GetActionString()
		{
			if (IsInclude())
			{
				return "Include";
			}
			else
			{
				return "Exclude";
			}
		}

		/// <summary>
		/// Keys are matched exactly and case-sensitively, and an unknown key never matches. An
		/// exclusive filter with such a key therefore excludes nothing, while an inclusive one
		/// excludes every track.
		/// </summary>
		public bool Matches(DLL_Track oTrackToCompare)
		{
			switch (this.sKey)
			{
				case "artist":
					// only check against artist name
					if (Inspect(oTrackToCompare.Artist))
					{
						// matches artist match
						return true;
					}
					break;
				case "remixer":
					// only check against remixer name
					if (Inspect(oTrackToCompare.Remixer))
					{
						// matches remixer match
						return true;
					}
					break;
				case "label":
					// only check against label name
					if (Inspect(oTrackToCompare.PublishingLabel))
					{
						return true;
					}
					break;
				case "genre":
					// Counts how many of the track's genres pass Inspect. A null Genres list
					// throws here.
					int iCorrectMatches = 0;
					foreach (string genre in oTrackToCompare.Genres)
					{
						if (Inspect(genre))
						{
							iCorrectMatches++;
						}
					}
					// "equals" and "is only" need every genre to match. For example,
					// ["House","Tech House"] with equals "house" gives 1 of 2, so no match, while
					// "contains" "house" gives 2 > 0, so a match. An empty genre list gives 0 == 0
					// and counts as a match.
					if (this.sType.Equals("equals") || this.sType.Equals("is only"))
					{
						// if equals, then must match with every single genre(at least for this instance)
						if (iCorrectMatches == oTrackToCompare.Genres.Count)
						{
							// matched each of them
							return true;
						}
					}
					if (this.sType.Equals("contains"))
					{
						// if contains, then must match with only 1 single genre(at least for this instance)
						if (iCorrectMatches > 0)
						{
							// matched at least one of them
							return true;
						}
					}
					break;
				default:
					break;
			}
			return false;
		}

		/// <summary>
		/// A null field never matches. Both sides are lowercased, and "equals" and "is only" behave
		/// the same way; an unknown Type never matches.
		/// </summary>
		private bool Inspect(string sValueToInspect)
		{
			if (sValueToInspect != null)
			{
				switch (this.sType)
				{
					case "contains":
						if (sValueToInspect.ToLower().Contains(this.sValue.ToLower()))
						{
							return true;
						}
						break;
					case "equals":
						if (sValueToInspect.ToLower().Equals(this.sValue.ToLower()))
						{
							return true;
						}
						break;
					case "is only":
						if (sValueToInspect.ToLower().Equals(this.sValue.ToLower()))
						{
							return true;
						}
						break;
					default:
						break;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Field initialisers run before any constructor body, so the parameterised constructors
	/// replace only the values they list and the rest keep these defaults.
	/// </summary>
	[System.Serializable]
	public class DLL_Settings
	{
		public bool bApplicationHasRunBefore;
		public int iFastPreviewSeconds = 10;
		public int iFastPreviewSkipPercent = 30;
		public int iPlayerSkipPercent = 30;
		public bool bMediaPlayerSkipTracksBySameArtist;
		public bool bMediaPlayerSkipMixesOfSameTrack;
		public bool DontStreamPlayback;
		public String sSortKey = "DateTimeAdded";
		public String sSortOrder = "asc";
		public bool bWarnOnStreamingPlayback = true;
		public bool bShowMessageOnPlaybackErrors = true;
		public bool bPreferredFormatIsLossless = true;
		public bool bAutoPreloadAfterGetLatest;
		public int batchPreloadAmount;
		public bool UseProxy;
		public string ProxyAddress = "";
		public string ProxyUsername = "";
		public string ProxyPassword = "";
		/// <summary>
		/// Two days: TimeSpan(days, hours, minutes, seconds).
		/// </summary>
		public TimeSpan DefaultFetchTimespan = new TimeSpan(2, 0, 0, 0);
		public bool ExcludeTracksOnCompilations;
		public bool DeleteOriginalFileAfterConversion;
		public bool RemoveFileFromShortlistAfterTagging;
		public string MoveFileLocationAfterTagging = "";
        public string PreviousVersion { get; set; }
        public string LastActiveVersion { get; set; }
		public string ApplicationInstanceId = "";
		public int ProfileId = -1;
		public bool AutoSyncActive;
		public string LastNetworkSynchTarget = "";
		public string GeoLocationCountryCode { get; set; }
		public string CurrencyCode { get; set; }
        public bool IgnoreArtistWhenSkipping { get; set; }
        public bool IgnoreLabelWhenSkipping { get; set; }
        public bool VoteForUnavailableTracks;
        public DateTime FeedbackGiven = DateTime.MinValue;
        public string ChatUserId { get; set; }

		public DLL_Settings()
		{

		}

		public DLL_Settings(bool bApplicationHasRunBefore, int iFastPreviewSeconds, int iFastPreviewSkipPercent, int iPlayerSkipPercent)
		{
			this.bApplicationHasRunBefore = bApplicationHasRunBefore;
			this.iFastPreviewSeconds = iFastPreviewSeconds;
			this.iFastPreviewSkipPercent = iFastPreviewSkipPercent;
			this.iPlayerSkipPercent = iPlayerSkipPercent;
		}

		public DLL_Settings(bool bApplicationHasRunBefore, int iFastPreviewSeconds, int iFastPreviewSkipPercent, int iPlayerSkipPercent, bool bMediaPlayerSkipTracksBySameArtist, bool bMediaPlayerSkipMixesOfSameTrack)
		{
			this.bApplicationHasRunBefore = bApplicationHasRunBefore;
			this.iFastPreviewSeconds = iFastPreviewSeconds;
			this.iFastPreviewSkipPercent = iFastPreviewSkipPercent;
			this.iPlayerSkipPercent = iPlayerSkipPercent;
			this.bMediaPlayerSkipTracksBySameArtist = bMediaPlayerSkipTracksBySameArtist;
			this.bMediaPlayerSkipMixesOfSameTrack = bMediaPlayerSkipMixesOfSameTrack;
		}

		public DLL_Settings(bool bApplicationHasRunBefore, int iFastPreviewSeconds, int iFastPreviewSkipPercent, int iPlayerSkipPercent, bool bMediaPlayerSkipTracksBySameArtist, bool bMediaPlayerSkipMixesOfSameTrack, bool dontStreamPlayback)
		{
			this.bApplicationHasRunBefore = bApplicationHasRunBefore;
			this.iFastPreviewSeconds = iFastPreviewSeconds;
			this.iFastPreviewSkipPercent = iFastPreviewSkipPercent;
			this.iPlayerSkipPercent = iPlayerSkipPercent;
			this.bMediaPlayerSkipTracksBySameArtist = bMediaPlayerSkipTracksBySameArtist;
			this.bMediaPlayerSkipMixesOfSameTrack = bMediaPlayerSkipMixesOfSameTrack;
			this.DontStreamPlayback = dontStreamPlayback;
		}

		/// <summary>
		/// Raises iPlayerSkipPercent to at least 10 (for example, 5 becomes 10). There is no upper
		/// bound, and no other field is checked.
		/// </summary>
		public void ValidateSettings()
		{
			if (iPlayerSkipPercent < 10)
			{
				iPlayerSkipPercent = 10;
			}
		}
	}

	[System.Serializable]
	public class DLL_Track
	{
		public string Title;
		public string Artist;
		public string Remixer;
		public string PublishingLabel;
		public List<string> Genres;
		public DateTime ReleaseDate;
		public string PreviewURL;
		public string PreloadedPreviewURL;
		public List<DLL_TrackPrice> Prices;
		public string CoverURL;
		public bool Listened;
		public int Bpm;
		/// <summary>
		/// Only Sources has an initialiser. Prices and Genres stay null on a default-constructed
		/// track and after the three-argument constructor, so methods that iterate them throw until
		/// they are set.
		/// </summary>
		public List<DLL_TrackSource> Sources = new List<DLL_TrackSource>();
		public string FromReleaseTitle;

		public DLL_Track() { }

		public DLL_Track(string setTitle, string setArtist, string setPublishingLabel)
		{
			this.Title = setTitle;
			this.Artist = setArtist;
			this.PublishingLabel = setPublishingLabel;
		}

		public DLL_Track(string setTitle, string setArtist, string setRemixer, string setPublishingLabel, string[] setGenres, DateTime setReleaseDate, string setPreviewURL, string setCoverURL){
			this.Title = setTitle;
			this.Artist = setArtist;
			this.Remixer = setRemixer;
			this.PublishingLabel = setPublishingLabel;
			this.SetGenres(setGenres);
			this.ReleaseDate = setReleaseDate;
			this.PreviewURL = setPreviewURL;
			this.CoverURL = setCoverURL;
			this.Prices = new List<DLL_TrackPrice>();
		}

		public DLL_Track(string setTitle, string setArtist, string setRemixer, string setPublishingLabel, List<string> setGenres, DateTime setReleaseDate, string setPreviewURL, string setPreloadedPreviewURL, List<DLL_TrackPrice> setPrices, string setCoverURL, bool setListened, List<DLL_TrackSource> setSources)
		{
			this.Title = setTitle;
			this.Artist = setArtist;
			this.Remixer = setRemixer;
			this.PublishingLabel = setPublishingLabel;
			this.SetGenres(setGenres);
			this.ReleaseDate =	 setReleaseDate;
			this.PreviewURL = setPreviewURL;
			this.PreloadedPreviewURL = setPreloadedPreviewURL;
			this.Prices = setPrices;
			this.CoverURL = setCoverURL;
			this.Listened = setListened;
			this.Sources = setSources;
		}

        public DLL_Track(string setTitle, string setArtist, string setRemixer, string setPublishingLabel, List<string> setGenres, DateTime setReleaseDate, string setPreviewURL, string setPreloadedPreviewURL, List<DLL_TrackPrice> setPrices, string setCoverURL, bool setListened, List<DLL_TrackSource> setSources,int bpm)
            : this( setTitle,  setArtist,  setRemixer,  setPublishingLabel,  setGenres,  setReleaseDate,  setPreviewURL,  setPreloadedPreviewURL,  setPrices,  setCoverURL,  setListened,  setSources)
		{
			this.Bpm = bpm;
		}

		/// <summary>
		/// Titles are numbered from offset+1; for example, count 3 and offset 10 give "Dummy Track
		/// 11" to "Dummy Track 13". A count of 0 or less returns an empty list.
		/// </summary>
		public static List<DLL_Track> MakeDummies(int count, int offset = 0)
		{
			List<DLL_Track> dummyTracks = new List<DLL_Track>();
			for (int i = 1; i < count + 1; i++)
			{
				DLL_Track dummy = MakeDummy();
				dummy.Title = dummy.Title + " " + (i + offset);
				dummyTracks.Add(dummy);
			}
			return dummyTracks;
		}

		public static DLL_Track MakeDummy()
		{
			DLL_Track dummyTrack = new DLL_Track();
			dummyTrack.Artist = "Dummy Artist";
			dummyTrack.Title = "Dummy Track";
			dummyTrack.PublishingLabel = "Dummy Label";
			dummyTrack.PreviewURL = "http://www.dummy.com";
			dummyTrack.Prices = new List<DLL_TrackPrice>(){new DLL_TrackPrice(){CatNumber = "1", Currency = "GBP", Format = "MP3", Price = 1, Source = "Beatport"}};
			dummyTrack.Genres = new List<string>(){"Breakbeat"};
			dummyTrack.Sources = new List<DLL_TrackSource>(){new DLL_TrackSource(){Source= "Beatport", URL= "http://www.dummy.com"}};
			return dummyTrack;
		}

		/// <summary>
		/// Compares artist, title and label exactly, and treats the remixer as equal when both are
		/// null or empty or both hold the same text; prices, genres and sources are ignored. This
		/// overload does not override object.Equals, so collection lookups still use reference
		/// equality. A null Artist, Title or PublishingLabel on this track throws.
		/// </summary>
		public bool Equals(DLL_Track oTrackToCompare)
		{
			if (this.Artist.Equals(oTrackToCompare.Artist) && this.Title.Equals(oTrackToCompare.Title))
			{
				if ((!String.IsNullOrEmpty(this.Remixer) && !String.IsNullOrEmpty(oTrackToCompare.Remixer) && this.Remixer.Equals(oTrackToCompare.Remixer) ) ||  (String.IsNullOrEmpty(this.Remixer) && String.IsNullOrEmpty(oTrackToCompare.Remixer)))
				{
					if (this.PublishingLabel.Equals(oTrackToCompare.PublishingLabel))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Always builds a fresh list, so the caller's collection is not shared. Null or empty
		/// entries are skipped, and a null argument leaves an empty list.
		/// </summary>
		public void SetGenres(IEnumerable<string> genres)
		{
			this.Genres = new List<string>();
			if (genres != null)
			{
				foreach (string genre in genres)
				{
					if (!String.IsNullOrEmpty(genre))
					{
						this.Genres.Add(genre);
					}
				}
			}
		}

		/// <summary>
		/// Copies list references, so both tracks then share the same Genres, Prices and Sources
		/// lists. Bpm and FromReleaseTitle are left unchanged.
		/// </summary>
		public void OverwriteData(DLL_Track track)
		{
			this.Artist = track.Artist;
			this.CoverURL = track.CoverURL;
			this.Genres = track.Genres;
			this.Listened = track.Listened;
			this.PreloadedPreviewURL = track.PreloadedPreviewURL;
			this.PreviewURL = track.PreviewURL;
			this.Prices = track.Prices;
			this.PublishingLabel = track.PublishingLabel;
			this.ReleaseDate = track.ReleaseDate;
			this.Remixer = track.Remixer;
			this.Sources = track.Sources;
			this.Title = track.Title;
		}

		/// <summary>
		/// Needs a title, an artist, a preview URL (local or remote) and at least one price and one
		/// source; a null Prices or Sources list throws rather than returning false.
		/// </summary>
		public bool IsValid()
		{
			return (!String.IsNullOrEmpty(this.Title) && !String.IsNullOrEmpty(this.Artist)  && !String.IsNullOrEmpty(this.GetPreviewURL()) && this.Prices.Count > 0 && this.Sources.Count > 0);
		}

		public bool IsPreloaded()
		{
			return (this.PreloadedPreviewURL != null && !this.PreloadedPreviewURL.Equals(""));
		}

		/// <summary>
		/// Prefers the local preloaded file over the remote preview URL.
		/// </summary>
		public string GetPreviewURL()
		{
			if (this.IsPreloaded())
			{
				return this.PreloadedPreviewURL;
			}
			else
			{
				return this.PreviewURL;
			}
		}

		/// <summary>
		/// Deletes the local file and clears the path, so GetPreviewURL falls back to PreviewURL.
		/// Errors from File.Delete propagate.
		/// </summary>
		public void UnPreload()
		{
			if (this.IsPreloaded())
			{
				// delete the preload file
				if (File.Exists(this.PreloadedPreviewURL))
				{
					File.Delete(this.PreloadedPreviewURL);
				}
				this.PreloadedPreviewURL = null;
			}
		}

		/// <summary>
		/// Unlike UnPreload, this swallows delete errors and keeps PreloadedPreviewURL set.
		/// </summary>
		public void CleanupPreloadedPreviewFile()
		{
			if (this.IsPreloaded())
			{
				if (File.Exists(this.PreloadedPreviewURL))
				{
					try
					{
						File.Delete(this.PreloadedPreviewURL);
					}
					catch (Exception)
					{
						// couldn't delete track - its still in use. ignore anyway.
					}
				}
			}
		}

		/// <summary>
		/// Replaces the first entry with the same source whatever its format, updating only price
		/// and currency; Format and CatNumber of that entry stay as they were.
		/// </summary>
		public void AddPrice(string source, string currency, double price)
		{
			// look for previous prices with that source
			bool bAlreadyExists = false;
			foreach (DLL_TrackPrice trackPrice in this.Prices)
			{
				if (trackPrice.Source.Equals(source))
				{
					// replace with new price
					bAlreadyExists = true;
					trackPrice.Price = price;
					trackPrice.Currency = currency;
					break;
				}
			}
			if (!bAlreadyExists)
			{
				// add price as it was not previously added
				Prices.Add(new DLL_TrackPrice(source, currency, price));
			}
		}

		public void AddPrice(string source, PriceData priceToAdd)
		{
			// look for previous prices with that source
			bool bAlreadyExists = false;
			foreach (DLL_TrackPrice trackPrice in this.Prices)
			{
				if (trackPrice.Source.Equals(source))
				{
					// An entry matches on the same source and either the same format or an empty
					// one. For example, an existing Beatport "MP3" price plus a Beatport "WAV" one
					// adds a second entry, while an existing Beatport "" entry is overwritten and
					// takes the "WAV" format.
					if (trackPrice.Format.Equals(priceToAdd.Format) || trackPrice.Format.Equals(""))
					{
						// replace with new price
						bAlreadyExists = true;
						trackPrice.Price = priceToAdd.Price;
						trackPrice.Currency = priceToAdd.CurrencyCode;
						trackPrice.Format = priceToAdd.Format;
						trackPrice.CatNumber = priceToAdd.CatNumber;
						break;
					}
				}
			}
			if (!bAlreadyExists)
			{
				// add price as it was not previously added
				Prices.Add(new DLL_TrackPrice(source, priceToAdd.CurrencyCode, priceToAdd.Price, priceToAdd.Format, priceToAdd.CatNumber));
			}
		}

        /// <summary>
        /// Same matching rule as the PriceData overload. When nothing matches, the passed object
        /// itself is stored, so later changes to it show up in this track.
        /// </summary>
        public void AddPrice(DLL_TrackPrice priceToAdd)
        {
            // look for previous prices with that source
            bool bAlreadyExists = false;
            foreach (DLL_TrackPrice trackPrice in this.Prices)
            {
                if (trackPrice.Source.Equals(priceToAdd.Source))
                {
                    if (trackPrice.Format.Equals(priceToAdd.Format) || trackPrice.Format.Equals(""))
                    {
                        // replace with new price
                        bAlreadyExists = true;
                        trackPrice.Price = priceToAdd.Price;
                        trackPrice.Currency = priceToAdd.Currency;
                        trackPrice.Format = priceToAdd.Format;
                        trackPrice.CatNumber = priceToAdd.CatNumber;
                        break;
                    }
                }
            }
            if (!bAlreadyExists)
            {
                // add price as it was not previously added
                Prices.Add(priceToAdd);
            }
        }

		/// <summary>
		/// Only the URL of the first same-named source is replaced; names are compared exactly.
		/// </summary>
		public void AddSource(string source, string url)
		{
			// look for previous sources with that source
			bool bAlreadyExists = false;
			foreach (DLL_TrackSource trackSource in this.Sources)
			{
				if (trackSource.Source.Equals(source))
				{
					// replace with new url
					bAlreadyExists = true;
					trackSource.URL = url;
					break;
				}
			}
			if (!bAlreadyExists)
			{
				// add source as it was not previously added
				Sources.Add(new DLL_TrackSource(source, url));
			}
		}

		/// <summary>
		/// Exact name match; returns null when no source has that name.
		/// </summary>
		public DLL_TrackSource GetSourceForSourceName(string sourceName)
		{
			foreach (DLL_TrackSource source in this.Sources)
			{
				if (source.Source.Equals(sourceName))
				{
					return source;
				}
			}
			return null;
		}

		/// <summary>
		/// Joins the source URLs with commas. Unlike GetSourcesNamesString, it does not tolerate a
		/// null list or null entries.
		/// </summary>
		public string GetSourcesString()
		{
			string sourcesString = "";
			foreach (var source in this.Sources)
			{
				if (sourcesString.Length > 0)
				{
					sourcesString += ",";
				}
				sourcesString += source.URL;
			}
			return sourcesString;
		}

		/// <summary>
		/// Skips null sources and empty names, so the result never has empty slots between commas.
		/// </summary>
		public string GetSourcesNamesString()
		{
			string sourceNamesString = "";
			if (this.Sources != null)
			{
				foreach (var source in this.Sources)
				{
					if (source != null)
					{
						if (!string.IsNullOrEmpty(source.Source))
						{
							if (sourceNamesString.Length > 0)
							{
								sourceNamesString += ",";
							}
							sourceNamesString += source.Source;
						}
					}
				}
			}
			return sourceNamesString;
		}

		public string GetGenresString()
		{
			string genresString = "";
			foreach (string genre in this.Genres)
			{
				if (genresString.Length > 0)
				{
					genresString += ",";
				}
				genresString += genre;
			}
			return genresString;
		}

		/// <summary>
		/// A value of 0 or less means unknown and gives an empty string; positive values use
		/// invariant-culture digits.
		/// </summary>
		public string GetBpmString()
		{
			if(this.Bpm <= 0) 
				return "";
			return Bpm.ToString(CultureInfo.InvariantCulture);
		}

		public string GetPricesString()
		{
			string priceString = "";
			foreach (DLL_TrackPrice price in this.Prices)
			{
				if (priceString.Length > 0)
				{
					priceString += ",";
				}
				// Each price looks like "[Beatport,GBP,1]". The double is formatted with the
				// current culture.
				priceString += "[" + price.Source + "," + price.Currency + "," + price.Price + "]";
			}
			return priceString;
		}

		public string DumpTrackData()
		{
			// Shows the preloaded path when there is one, because it goes through GetPreviewURL;
			// MoreInfoURLs lists the source URLs.
			return "Title[" + this.Title + "] Artist[" + Artist + "] Remixer[" + Remixer + "] Label[" + PublishingLabel + "] Genres[" + GetGenresString() + "] ReleaseDate["
				+ this.ReleaseDate + "] PreviewURL[" + this.GetPreviewURL() + "] Price[" + GetPricesString() + "] CoverURL[" + this.CoverURL + "] MoreInfoURLs[" + GetSourcesString() + "]";
		}

		/// <summary>
		/// True if any price has exactly "stem-lossy" or "stem-lossless" as its format. A null
		/// Prices list gives false, but a price with a null Format throws.
		/// </summary>
		public bool AvailableAsStem
		{
			get
			{
				if (Prices != null)
				{
					foreach (DLL_TrackPrice trackPrice in this.Prices)
					{
						if (trackPrice.Format.Equals("stem-lossy") || trackPrice.Format.Equals("stem-lossless"))
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		public bool AvailableAsLossyStem
		{
			get
			{
				if (Prices != null)
				{
					foreach (DLL_TrackPrice trackPrice in this.Prices)
					{
						if (trackPrice.Format.Equals("stem-lossy"))
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		public bool AvailableAsLosslessStem
		{
			get
			{
				if (Prices != null)
				{
					foreach (DLL_TrackPrice trackPrice in this.Prices)
					{
						if (trackPrice.Format.Equals("stem-lossless"))
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Any non-stem format counts, including an empty format string.
		/// </summary>
		public bool AvailableAsTrack
		{
			get
			{
				if (Prices != null)
				{
					foreach (DLL_TrackPrice trackPrice in this.Prices)
					{
						if (!trackPrice.Format.Equals("stem-lossy") && !trackPrice.Format.Equals("stem-lossless"))
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Case-insensitive substring test, so "MP3 320" also counts.
		/// </summary>
		public bool AvailableAsLossyTrack
		{
			get
			{
				if (Prices != null)
				{
					foreach (DLL_TrackPrice trackPrice in this.Prices)
					{
						if (trackPrice.Format.ToLower().Contains("mp3"))
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Substring tests, so "aiff" counts through "aif".
		/// </summary>
		public bool AvailableAsLosslessTrack
		{
			get
			{
				if (Prices != null)
				{
					foreach (DLL_TrackPrice trackPrice in this.Prices)
					{
						if (trackPrice.Format.ToLower().Contains("wav") || trackPrice.Format.ToLower().Contains("aif"))
						{
							return true;
						}
					}
				}
				return false;
			}
		}
	}

	/// <summary>
	/// Holds only a source and an amount, with no currency or format.
	/// </summary>
	[System.Serializable]
	public class DLL_LegacyTrackPrice
	{
		public string Source;
		public double Price;

		public DLL_LegacyTrackPrice()
		{ }

		public DLL_LegacyTrackPrice(string setSource, double setPrice)
		{
			this.Source = setSource;
			this.Price = setPrice;
		}
	}
}
