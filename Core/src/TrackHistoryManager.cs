/*
 * Manages listened-track history through a DataAccessManager. It adds tracks, removes them by a
 * looked-up id, checks membership, reports the count and the oldest date, and prunes entries
 * against a cutoff 180 days back. A separate legacy dictionary is loaded once from
 * ConfigurationHelper in the constructor and is only handed back through GetLegacyTrackHistory.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using APICommon.Common;
using log4net;

namespace Core
{
    public class TrackHistoryManager
    {
        private const int DaysToRetainHistory = 180;
        private readonly ConfigurationHelper _oConfHelper;
        private readonly DataAccessManager _oDataAccessManager;
        /// <summary>
        /// The constructor overwrites this initial dictionary with the result of LoadTrackHistory.
        /// </summary>
        private readonly Dictionary<string, DLL_ListenedTrack> _oLegacyListenedTracks = new Dictionary<string, DLL_ListenedTrack>();

        public TrackHistoryManager(ConfigurationHelper setConfigurationHelper, DataAccessManager setDataAccessManager)
        {
            _oConfHelper = setConfigurationHelper;
            _oDataAccessManager = setDataAccessManager;
            _oLegacyListenedTracks = _oConfHelper.LoadTrackHistory();
            ObjLogging.Debug("[" + _oLegacyListenedTracks.Count + "] tracks loaded into history from LEGACY storage");

            ObjLogging.Debug("[" + _oDataAccessManager.GetTrackHistoryCount() + "] tracks in history");
            ObjLogging.Debug("Days to retain history [" + DaysToRetainHistory + "]");
        }

        public int GetListenedTrackCount()
        {
            return _oDataAccessManager.GetTrackHistoryCount();
        }

        public Dictionary<string, DLL_ListenedTrack> GetLegacyTrackHistory()
        {
            return _oLegacyListenedTracks;
        }

        public DateTime GetOldestHistoryTrackDate()
        {
            TrackHistoryItem trackHistoryItem = _oDataAccessManager.GetOldestHistoryTrack();

            if (trackHistoryItem == null)
            {
                // Callers get DateTime.MinValue, not null, when the history is empty.
                return DateTime.MinValue;
            }

            return trackHistoryItem.DateAdded;
        }

        public bool AddTrackToHistory(DLL_Track oTrackToAdd)
        {
            var bAdded = _oDataAccessManager.AddTrackToHistory(oTrackToAdd);
            ObjLogging.Debug("Added [" + bAdded + "] track [" + oTrackToAdd.Title + "] [" + oTrackToAdd.Artist + "] to history");
            return bAdded;
        }

        public bool RemoveTrackFromHistory(DLL_Track oTrackToRemove)
        {
            var historyId = _oDataAccessManager.GetTrackHistoryId(oTrackToRemove);
            // An id of -1 or lower means the track was not found; in that case nothing is removed
            // and false is returned.
            if (historyId > -1)
            {
                var bRemoved = _oDataAccessManager.RemoveTrackFromHistoryById(historyId);
                ObjLogging.Debug("Removed [" + bRemoved + "] track [" + oTrackToRemove.Title + "] [" + oTrackToRemove.Artist + "] from history");
                return bRemoved;
            }

            return false;
        }

        public bool TrackInHistory(DLL_Track trackToCompare)
        {
            // A null track is reported as not in history without calling the data layer.
            if (trackToCompare != null)
            {
                ObjLogging.Debug("Checking history for track [" + trackToCompare.Title + "] [" + trackToCompare.Artist + "]");
                if (_oDataAccessManager.TrackInHistory(trackToCompare))
                {
                    ObjLogging.Debug("In history");
                    return true;
                }

                ObjLogging.Debug("Not in history");
            }

            return false;
        }

        public void CleanupTrackHistory()
        {
            // The cutoff is local time now minus 180 days. For example, a run at 10:00 gives 10:00
            // on the day 180 days before. CleanUpTrackHistory decides which side of the cutoff is
            // removed.
            _oDataAccessManager.CleanUpTrackHistory(DateTime.Now.AddDays(-DaysToRetainHistory));
        }

        /// <summary>
        /// Although declared last, this static readonly field is initialised before any instance
        /// constructor runs, so the constructor can already log.
        /// </summary>
        protected static readonly ILog ObjLogging = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
