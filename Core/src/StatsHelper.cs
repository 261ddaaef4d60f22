/*
 * Gives callers static access to listening-history figures and datasource last-fetch times, all
 * read through the ApplicationLogic stored by SetAppLogic. GetLastFetchTimesData walks every
 * datasource fetch time, clears those older than the allowed age and turns the rest into display
 * rows. Each row's label comes from MassageLastFetchKey, which strips markers and the scheme from
 * the raw key and may append a genre name found through the datasource registered for the key's
 * domain.
 */
using System.Reflection;
using log4net;

namespace Core
{
	using System;
	using System.Collections.Generic;

	public static class StatsHelper
	{
		/// <summary>
		/// Stays null until SetAppLogic runs; the two history getters then return 0 or
		/// DateTime.MinValue instead of failing.
		/// </summary>
		private static ApplicationLogic _sollavanApp;

		private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private static Dictionary<string,string> _availableGenreData;

		internal static void SetAppLogic(ApplicationLogic appLogic)
		{
			_sollavanApp = appLogic;
		}

		public static int GetListenedTrackCount()
		{
			if (_sollavanApp == null)
				return 0;

			return _sollavanApp.GetTrackHistoryManager().GetListenedTrackCount();
		}

		public static DateTime GetOldestHistoryTrackDate()
		{
			if (_sollavanApp == null)
				return DateTime.MinValue;

			return _sollavanApp.GetTrackHistoryManager().GetOldestHistoryTrackDate();
		}

		public static void ClearAllLastFetchTimes()
		{
			_sollavanApp.GetDatasourceManager().ClearLastFetchTimes();
		}

		public static void ClearLastFetchTime(string key)
		{
			_sollavanApp.GetDatasourceManager().ClearLastFetchTime(key);
		}

	    public static List<LastFetchTimeStatData> GetLastFetchTimesData()
	    {
            var toReturn = new List<LastFetchTimeStatData>();

	        if (_sollavanApp != null)
	        {
	            _availableGenreData = _sollavanApp.GetAvailableGenreDataForAllDatasources();

                var keysToRemove = new List<string>();

                foreach (var kvp in _sollavanApp.GetDataSourceLastFetchTimes())
	            {
	                var datatSourceKey = kvp.Key;
	                var lastDataSetFetchDate = kvp.Value;

	                // Age uses local time; an entry aged exactly MaxGetLatestDays is kept, and
	                // only strictly greater ages are cleared.
	                var elapsedDays = (DateTime.Now - lastDataSetFetchDate).TotalDays;

	                if (elapsedDays > ApplicationLogic.MaxGetLatestDays)
	                {
                        keysToRemove.Add(datatSourceKey);
	                }
	                else
	                {
                        var friendlyKey = MassageLastFetchKey(datatSourceKey);

                        // Keys that massage down to an empty string produce no row, e.g. a raw key
                        // starting with '/' or made only of the removed markers.
                        if (friendlyKey.Length > 0)
                        {
                            var dataStat = new LastFetchTimeStatData(datatSourceKey, friendlyKey, lastDataSetFetchDate);

                            if (!toReturn.Contains(dataStat))
                                toReturn.Add(dataStat);
	                    }
                    }
	            }

	            // Stale keys are cleared only after the walk over the fetch-time pairs has
	            // finished, so no clearing call runs mid-enumeration.
	            foreach (var key in keysToRemove)
	            {
                    ClearLastFetchTime(key);
	            }
	        }

	        return toReturn;
	    }

        private static string MassageLastFetchKey(string rawKey)
        {
            // Each Replace removes every occurrence, not only a leading one, so a host or path
            // containing these words is altered too.
            var toReturn = rawKey.Replace("Include", "");
            toReturn = toReturn.Replace("Exclude", "");
            toReturn = toReturn.Replace("http://", "");
            toReturn = toReturn.Replace("https://", "");

            var urlPathStart = toReturn.IndexOf('/');

            if (urlPathStart > -1)
            {
                var urlPath = toReturn.Substring(urlPathStart);
                toReturn = toReturn.Substring(0, urlPathStart);

                // lookup the genre if we can determine it
                var datasource = _sollavanApp.GetDatasourceManager().GetRegisteredDatasourceByDomain(toReturn);

                if (datasource != null)
                {
                    var genreName = datasource.GetGenreNameFromValueContainedInString(urlPath);

                    if (!string.IsNullOrEmpty(genreName))
                        toReturn += " (" + genreName + ")";
                }
            }

            return toReturn;
        }

	}

    /// <summary>
    /// Immutable row holding a raw fetch-time key, its display label and the last fetch date.
    /// </summary>
    public class LastFetchTimeStatData
    {
        private readonly string _rawKey;
        private readonly string _friendlyKey;
        private readonly DateTime _lastFetchDate;


        public string RawKey { get { return _rawKey; } }
        public string FriendlyKey { get { return _friendlyKey; } }
        public DateTime LastFetchDate { get { return _lastFetchDate; } }

        public LastFetchTimeStatData(string rawKey, string friendlyKey, DateTime lastFetchDate)
        {
            _rawKey = rawKey;
            _friendlyKey = friendlyKey;
            _lastFetchDate = lastFetchDate;
        }
    }
}
