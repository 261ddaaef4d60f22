using System;
using System.Collections.Generic;
using System.IO;
using Core.AutoSync;
using log4net;
using Core.SyncLogic;
using APICommon.Common;

namespace Core
{
    public class TrackListManager
    {
        protected static readonly ILog LogWriter = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #region "variable declaration"

        private readonly Dictionary<string, DLL_Track> _legacyTrackList = new Dictionary<string, DLL_Track>();
        private readonly ConfigurationHelper _confHelper;
        private readonly TrackHistoryManager _trackHistoryManager;
        private MediaPlayer _mediaPlayer;
        private readonly DatasourceManager _datasourceManager;
        private readonly DataAccessManager _dataAccessManager;
        private List<DLL_Track> _trackList = new List<DLL_Track>();
        private readonly Dictionary<string, DLL_Track> _trackListIndex = new Dictionary<string, DLL_Track>(); //KEY Comparison Track Display VALUE DLL_Track List Object
        private readonly List<Int32> _trackListRedrawBuffer = new List<Int32>();
        private int _trackSkipBufferCount;
        public bool TrackSkipBufferValid;
        private int _trackListCursor;
        private readonly string _storagePath;
        private readonly string _preloadRoot;
        private readonly TrackListType _listType;
        private DLL_Track _lastListenedTrack = null;
        private DLL_Track _lastPlayedTrack = null;
        private bool _isActive;

        #endregion

        #region Delegate Handling

        public delegate void ProgressEventHandler(TrackListManager sender, string message, int percentComplete);

        public event ProgressEventHandler ProgressUpdate;

        public delegate void NotificationMessageEventHandler(NotificationMessage messageType, string message);

        public event NotificationMessageEventHandler NotificationMessageEvent;

        internal void RaiseNotificationMessageEvent(NotificationMessage messageType, string message)
        {
            //raise event
            if (NotificationMessageEvent != null)
            {
                NotificationMessageEvent(messageType, message);
            }
        }
        #endregion

        /// <summary>
        /// Constructor needs storage path and preload path for tracks
        /// </summary>
        /// <param name="setConfigurationHelper"></param>
        /// <param name="setPlayer"></param>
        /// <param name="setTrackHistoryManager"></param>
        /// <param name="setStoragePath"></param>
        /// <param name="setListType"></param>
        /// <param name="setDatasourceManager"></param>
        /// <param name="setDataAccessManager"></param>
        /// <param name="preloadRoot"></param>
        public TrackListManager(ConfigurationHelper setConfigurationHelper, MediaPlayer setPlayer, TrackHistoryManager setTrackHistoryManager, string setStoragePath, TrackListType setListType, DatasourceManager setDatasourceManager, DataAccessManager setDataAccessManager, string preloadRoot)
        {
            _confHelper = setConfigurationHelper;
            _mediaPlayer = setPlayer; //the media player to invoke play on, passed in from view
            _trackHistoryManager = setTrackHistoryManager;
            _datasourceManager = setDatasourceManager;
            _dataAccessManager = setDataAccessManager;
            _listType = setListType;
            _storagePath = setStoragePath;
            _preloadRoot = preloadRoot;
            _legacyTrackList = _confHelper.LoadLegacyTrackList(_storagePath);
        }

        internal void SetActive()
        {
            _isActive = true;
        }

        internal void SetInactive()
        {
            _isActive = false;
        }

        public int AverageNormalPreviewSeconds = 120;

        /// <summary>
        /// Reloads the stored list for this list type through the data access layer and returns its
        /// result. The in-memory list and index are filled separately, through SetTrackList or the
        /// Load methods.
        /// </summary>
        public bool LoadTrackList(string sortKey, string sortOrder)
        {
            return _dataAccessManager.LoadTrackList(_listType, sortKey, sortOrder);
        }

        public void LoadTrackList(String sortKey, String sortOrder, MusicFileTypes typesToLoad)
        {
            _dataAccessManager.LoadTrackList(_listType, sortKey, sortOrder, typesToLoad);
        }

        /// <summary>
        /// Number of unlistened tracks the fast-listen skip loops may still skip.
        /// DecrementTrackSkipBufferCount lowers it once for each track it marks listened, and never
        /// below zero.
        /// </summary>
        public int GetTrackSkipBufferCount()
        {
            return _trackSkipBufferCount;
        }

        public void SetTrackSkipBufferCount(int iNewCount)
        {
            _trackSkipBufferCount = iNewCount;
        }

        /// <summary>
        /// Jumps the playing track forward by a share of its total length, not to an absolute
        /// position. For example, 25 on a 300-second preview skips forward 75 seconds from where it
        /// is. It does nothing unless the player is in the Playing state.
        /// </summary>
        public void SkipPlayingTrack(int iSkipPercent)
        {
            if (((MediaPlayerPlayState)_mediaPlayer.GetPlayState()).Equals(MediaPlayerPlayState.Playing))
            {
                // Duration and position default to 0 when the player throws. A zero duration then
                // gives a zero-second skip rather than a failure.
                double dMediaDuration = 0;
                try
                {
                    dMediaDuration = _mediaPlayer.GetDurationOfCurrentMedia();
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Couldnt get duration of current media"));
                }
                // The current position is read only for the debug log. The skip amount does not
                // depend on it.
                double dCurrentPosition = 0;
                try
                {
                    dCurrentPosition = _mediaPlayer.GetCurrentMediaPosition();
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Couldnt get cursor position of current media"));
                }

                //work out seconds to skip
                double dSkipToSeconds = 0;
                // Guards against an unknown or zero duration, so the skip stays at 0 seconds.
                if (dMediaDuration > 0)
                {
                    // Dividing by 100d forces floating point. With integer division, any percent
                    // below 100 would become 0.
                    dSkipToSeconds = dMediaDuration * (iSkipPercent / 100d);
                }
                LogWriter.Debug("Skipping current track forward by [" + dSkipToSeconds + "] seconds, " +
                                            "CurrentPosition[" + dCurrentPosition + "] " +
                                            "MediaDuration[" + dMediaDuration + "]");
                //skip to
                try
                {
                    _mediaPlayer.SkipForwardBySeconds(dSkipToSeconds);
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed skipping forward [" + dSkipToSeconds + "] seconds in track"));
                }
            }
        }

        public MediaPlayer GetPlayer()
        {
            return _mediaPlayer;
        }

        public void SetPlayer(MediaPlayer setPlayer)
        {
            _mediaPlayer = setPlayer;
        }

        public Dictionary<string, DLL_Track> GetLegacyTrackList()
        {
            return _legacyTrackList;
        }

        /// <summary>
        /// Returns the live list rather than a copy. Cursor positions are 1-based indexes into this
        /// list, so callers that reorder or edit it shift what the cursor points at.
        /// </summary>
        public List<DLL_Track> GetTrackList()
        {
            return _trackList;
        }

        public List<DLL_Track> GetUnlistenedTracks()
        {
            List<DLL_Track> tracksNotListened = new List<DLL_Track>();
            foreach (DLL_Track track in _trackList)
            {
                if (!track.Listened)
                {
                    tracksNotListened.Add(track);
                }
            }
            return tracksNotListened;
        }

        /// <summary>
        /// Replaces the list and rebuilds the comparison index from it. The list and the index must
        /// always describe the same tracks, because duplicate checks and lookups use only the
        /// index.
        /// </summary>
        public void SetTrackList(List<DLL_Track> newTrackList)
        {
            _trackList = newTrackList;
            ClearIndex();
            AddTracksToIndex(newTrackList);
        }

        /// <summary>
        /// The index key is the comparison key, not object identity. When two tracks share a key,
        /// the first one indexed stays and later ones are not indexed.
        /// </summary>
        private void AddTrackToIndex(DLL_Track track)
        {
            String indexKey = TrackComparisonManager.BuildComparisonTrackKey(track);
            if (!_trackListIndex.ContainsKey(indexKey))
            {
                _trackListIndex.Add(indexKey, track);
            }
        }

        private void AddTracksToIndex(IEnumerable<DLL_Track> tracks)
        {
            foreach (DLL_Track track in tracks)
            {
                AddTrackToIndex(track);
            }
        }

        /// <summary>
        /// Removal goes by comparison key. It drops whichever track holds that key, which may be a
        /// different object that matches the one passed in.
        /// </summary>
        private void RemoveTrackFromIndex(DLL_Track track)
        {
            String indexKey = TrackComparisonManager.BuildComparisonTrackKey(track);
            if (_trackListIndex.ContainsKey(indexKey))
            {
                _trackListIndex.Remove(indexKey);
            }
        }

        private void ClearIndex()
        {
            _trackListIndex.Clear();
        }

        /// <summary>
        /// Iterates over a snapshot (ToArray), so a concurrent change to the list cannot break the
        /// enumeration. Null entries are skipped.
        /// </summary>
        public List<DLL_Track> GetNonPreloadedTracks()
        {
            List<DLL_Track> nonPreloadedTracks = new List<DLL_Track>();

            List<DLL_Track> trackList = GetTrackList();
            if (trackList != null && trackList.Count > 0)
            {
                foreach (DLL_Track track in trackList.ToArray())
                {
                    if (track != null)
                    {
                        if (!track.IsPreloaded())
                        {
                            nonPreloadedTracks.Add(track);
                        }
                    }
                }
            }

            return nonPreloadedTracks;
        }

        /// <summary>
        /// Same snapshot and null rules as GetNonPreloadedTracks, with the opposite preload test.
        /// </summary>
        public List<DLL_Track> GetPreloadedTracks()
        {
            List<DLL_Track> preloadedTracks = new List<DLL_Track>();

            List<DLL_Track> trackList = GetTrackList();
            if (trackList != null && trackList.Count > 0)
            {
                foreach (DLL_Track track in trackList.ToArray())
                {
                    if (track != null)
                    {
                        if (track.IsPreloaded())
                        {
                            preloadedTracks.Add(track);
                        }
                    }
                }
            }

            return preloadedTracks;
        }

        /// <summary>
        /// Returns the stored track that has the same comparison key, or null when none matches.
        /// The result may be a different object from the argument.
        /// </summary>
        public DLL_Track GetTrackListItemThatMatches(DLL_Track oTrackToMatch)
        {
            String comparisonTrackKey = TrackComparisonManager.BuildComparisonTrackKey(oTrackToMatch);
            if (!_trackListIndex.ContainsKey(comparisonTrackKey))
            {
                return null;
            }

            return _trackListIndex[comparisonTrackKey];
        }

        /// <summary>
        /// Matches by comparison key through the index, not by reference, so another copy of a
        /// listed track also counts as present.
        /// </summary>
        public bool IsTrackInList(DLL_Track oTrackToCompare)
        {
            String comparisonTrackKey = TrackComparisonManager.BuildComparisonTrackKey(oTrackToCompare);
            return _trackListIndex.ContainsKey(comparisonTrackKey);
        }

        /// <summary>
        /// Playback is stopped and the cursor reset before tracks are removed, so no cursor
        /// position points into the shifted list. Removal is collected first and applied
        /// afterwards, because removing inside the foreach over the live list would throw.
        /// </summary>
        public void FilterListThenAddFilter(FilterManager oFilterManager, DLL_Filter newFilter)
        {
            //stop play and reset cursor, cheeky in view but were about to remove from list
            StopPlaying();
            ResetCursor();

            List<DLL_Track> tracksToRemove = new List<DLL_Track>();
            foreach (DLL_Track track in GetTrackList())
            {
                if (!oFilterManager.TrackPassesThroughFilter(track, newFilter))
                {
                    tracksToRemove.Add(track);
                }
            }

            foreach (DLL_Track track in tracksToRemove)
            {
                RemoveTrackFromList(track, true);
            }

            // The filter is registered only after the list has been pruned by it.
            oFilterManager.AddFilter(newFilter, true);
        }

        /// <summary>
        /// Clears listened tracks only when a history manager is present, so nothing is dropped
        /// from a list that keeps no history.
        /// </summary>
        public void Persist()
        {
            if (_trackHistoryManager != null)
            {
                ClearListenedTracks();
            }
        }

        /// <summary>
        /// Removes listened tracks from memory, the index and storage. The preloaded ones are
        /// returned, not deleted here, so the caller can clean up their preview files. This method
        /// does not touch those files.
        /// </summary>
        public List<DLL_Track> ClearListenedTracks()
        {
            List<DLL_Track> preloadedTracksThatNeedCleaning = new List<DLL_Track>();
            List<DLL_Track> tracksToClear = new List<DLL_Track>();
            // Listened tracks are gathered first and removed in a second pass, because removing
            // inside a foreach over the same list would throw.
            foreach (DLL_Track track in _trackList)
            {
                if (track.Listened)
                {
                    tracksToClear.Add(track);
                }
            }

            if (tracksToClear.Count > 0)
            {
                RaiseNotificationMessageEvent(NotificationMessage.General, String.Format("Clearing {0} listened tracks", tracksToClear.Count));
            }

            foreach (DLL_Track track in tracksToClear)
            {
                if (track.IsPreloaded())
                {
                    preloadedTracksThatNeedCleaning.Add(track);
                }
                _trackList.Remove(track);
                RemoveTrackFromIndex(track);
            }

            // Storage is cleared by its own listened flag, as a separate step from the in-memory
            // removal above.
            _dataAccessManager.RemoveListenedTracksFromPlaylist();

            return preloadedTracksThatNeedCleaning;
        }

        /// <summary>
        /// Clears storage first and then memory. ClearMemory alone leaves the stored list
        /// untouched.
        /// </summary>
        public void Clear()
        {
            _dataAccessManager.ClearTrackList(_listType);
            ClearMemory();
        }

        public void ClearMemory()
        {
            // The list, the index and the cursor are cleared together, so none of them keeps
            // pointing at removed tracks.
            _trackList.Clear();
            ClearIndex();
            ResetCursor();
        }

        /// <summary>
        /// Only tracks that were unlistened are added to history, so tracks already marked are not
        /// recorded twice.
        /// </summary>
        public void MarkAllAsListened(bool recordForAutoSync)
        {
            List<DLL_Track> tracksMarkedListened = new List<DLL_Track>();
            foreach (DLL_Track track in GetTrackList())
            {
                if (!track.Listened)
                {
                    tracksMarkedListened.Add(track);
                    track.Listened = true;
                }
            }

            // History is written for the changed tracks, then every stored playlist track is
            // flagged listened in one call.
            _dataAccessManager.AddTracksToHistory(tracksMarkedListened);
            _dataAccessManager.MarkAllPlaylistTracksListened();

            if (recordForAutoSync)
            {
                AutoSyncManager.RecordCustomEvent("MarkAllListened");
            }
        }

        /// <summary>
        /// The history entry, the sync record and the storage update happen only on the transition
        /// from unlistened to listened. Calling this again on a listened track does none of them.
        /// </summary>
        public void MarkTrackListened(DLL_Track oTrackToMark, bool persistToStorage, bool recordForAutoSync)
        {
            if (!oTrackToMark.Listened)
            {
                LogWriter.Debug("Marking track listened " +
                    "Artist[" + oTrackToMark.Artist + "] " +
                    "Title[" + oTrackToMark.Title + "] " +
                    "RecordForAutoSync[" + recordForAutoSync + "]");

                if (_trackHistoryManager != null)
                {
                    _trackHistoryManager.AddTrackToHistory(oTrackToMark);
                }

                oTrackToMark.Listened = true;

                if (recordForAutoSync)
                {
                    AutoSyncManager.RecordTrackMarkedListened(oTrackToMark);
                }

                if (persistToStorage)
                {
                    _dataAccessManager.UpdateTrackInList(oTrackToMark, _listType, "MarkListened");
                }
            }
            // This step sits outside the transition check. For playlists, the listened
            // notification runs on every call, even when the track was already listened.
            if (_listType.Equals(TrackListType.Playlist))
            {
                ApplicationLogic.PlaylistTrackWasListened();
            }
        }

        /// <summary>
        /// Unlike MarkTrackListened, this always sets the flag and does not check the previous
        /// state. History is removed only when persisting and a history manager is present.
        /// </summary>
        public void MarkTrackNotListened(DLL_Track oTrackToMark, bool persistToStorage, bool recordForAutoSync)
        {
            oTrackToMark.Listened = false;
            if (recordForAutoSync)
            {
                AutoSyncManager.RecordTrackMarkedNotListened(oTrackToMark);
            }
            if (persistToStorage)
            {
                _dataAccessManager.UpdateTrackInList(oTrackToMark, _listType, "MarkNotListened");
                if (_trackHistoryManager != null)
                {
                    _trackHistoryManager.RemoveTrackFromHistory(oTrackToMark);
                }
            }
        }

        /// <summary>
        /// Removes one track from memory, the index and storage. It moves the cursor so it keeps
        /// pointing at the same track, and restarts play when the removed track was the one
        /// playing.
        /// </summary>
        public bool RemoveTrackFromList(DLL_Track oTrackToRemove, bool recordForAutoSync)
        {
            LogWriter.Debug("Removing track [" + oTrackToRemove.Title + "]");
            if (recordForAutoSync)
            {
                AutoSyncManager.RecordTrackRemovedFromList(oTrackToRemove, _listType);
            }

            // Computed before removal, because removal shifts every later position down by one.
            // For example, with the cursor at 5, removing position 2 leaves the playing track at
            // 4.
            bool bDecrementCursor = GetCursorPositionOfTrack(oTrackToRemove) < _trackListCursor;
            bool bTrackWasPlaying = false;
            DLL_Track oPlayingTrack = GetPlayingTrack();
            if (oPlayingTrack != null)
            {
                if (oPlayingTrack.Equals(oTrackToRemove))
                {
                    StopPlaying();
                    bTrackWasPlaying = true;
                }
            }

            // List.Remove uses the track's own equality. When that finds nothing, the stored track
            // with the same comparison key is removed instead.
            if (!_trackList.Remove(oTrackToRemove))
            {
                DLL_Track trackListItemThatMatches = GetTrackListItemThatMatches(oTrackToRemove);

                _trackList.Remove(trackListItemThatMatches);
            }

            RemoveTrackFromIndex(oTrackToRemove);

            _dataAccessManager.RemoveTrackFromList(oTrackToRemove, _listType);

            if (bDecrementCursor)
            {
                _trackListCursor--;
            }

            // The cursor already points at the track that followed the removed one, so playing
            // from the cursor moves on to it.
            if (bTrackWasPlaying)
            {
                PlayFromCursor();
            }

            // The preview file is cleaned up last, after the track has left the list. Only
            // access-denied errors are caught and logged here.
            if (oTrackToRemove.IsPreloaded())
            {
                try
                {
                    oTrackToRemove.CleanupPreloadedPreviewFile();
                }
                catch (UnauthorizedAccessException unauthorizedAccessException)
                {
                    LogWriter.Error("Failed cleaning up preloaded preview file [" + oTrackToRemove.PreloadedPreviewURL + "] " + ErrorHandler.ExtractExceptionInfo(unauthorizedAccessException));
                }
            }

            return true;
        }

        /// <summary>
        /// Bulk removal stops playback first and resets the cursor to 0 afterwards, instead of
        /// adjusting it for each track. Sync records are written only after all tracks are removed.
        /// </summary>
        public bool RemoveTracksFromList(List<DLL_Track> tracksToRemove, bool recordForAutoSync)
        {
            LogWriter.Debug("Removing tracks Count[" + tracksToRemove.Count + "]");
            //cheeky in view but we musnt be playing when we try to manipulate list
            StopPlaying();

            foreach (DLL_Track track in tracksToRemove)
            {
                if (!_trackList.Remove(track))
                {
                    DLL_Track trackListItemThatMatches = GetTrackListItemThatMatches(track);

                    _trackList.Remove(trackListItemThatMatches);
                }
                RemoveTrackFromIndex(track);
                _dataAccessManager.RemoveTrackFromList(track, _listType);
            }

            //will effectivey start list again at first track, only apt really for playlist
            ResetCursor();

            if (recordForAutoSync)
            {
                foreach (DLL_Track track in tracksToRemove)
                {
                    AutoSyncManager.RecordTrackRemovedFromList(track, _listType);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true only when a new track was added. It returns false both when the list is
        /// full and when the track was merged into an existing match.
        /// </summary>
        public bool AddTrackToList(DLL_Track oTrackToAdd)
        {
            LogWriter.Debug("Adding track to List[" + _listType + "] " +
                "Artist[" + oTrackToAdd.Artist + "] " +
                "Title[" + oTrackToAdd.Title + "]");
            DLL_Track oFoundDuplicate = GetTrackListItemThatMatches(oTrackToAdd);

            if (oFoundDuplicate == null)
            {
                // New tracks are refused once the list holds MaxTracklistItems. Duplicates are
                // still merged below regardless of size.
                if (_trackList.Count < ApplicationLogic.MaxTracklistItems)
                {
                    _trackList.Add(oTrackToAdd);
                    AddTrackToIndex(oTrackToAdd);
                    _dataAccessManager.AddTrackToList(oTrackToAdd, _listType);
                    return true;
                }

                LogWriter.Warn("Track [" + oTrackToAdd.Title + "] not added to [" + _listType + "], maximum tracks in list reached [" + _trackList.Count + "]");
                return false;
            }

            //Genre appending, for the trackSkipBuffer
            if (oTrackToAdd.Genres.Count > 0)
            {
                Utils.AddGenreToTrack(oFoundDuplicate, oTrackToAdd.Genres[0]);
            }

            //Track Price appending
            oFoundDuplicate.AddPrice(
                    oTrackToAdd.Prices[0].Source,
                    oTrackToAdd.Prices[0].Currency,
                    oTrackToAdd.Prices[0].Price
                );
            //Append source to list
            oFoundDuplicate.AddSource(oTrackToAdd.Sources[0].Source, oTrackToAdd.Sources[0].URL);

            _dataAccessManager.UpdateTrackInList(oFoundDuplicate, _listType, "TrackListAdd");

            return false;
        }

        /// <summary>
        /// Same merge rules as AddTrackToList, but in memory only. Nothing is written to storage
        /// and the list size limit is not checked.
        /// </summary>
        public void LoadTrackToList(DLL_Track oTrackToAdd)
        {
            DLL_Track oFoundDuplicate = GetTrackListItemThatMatches(oTrackToAdd);

            if (oFoundDuplicate == null)
            {
                _trackList.Add(oTrackToAdd);
                AddTrackToIndex(oTrackToAdd);
            }
            else
            {
                //Genre appending, for the trackSkipBuffer
                Utils.AddGenreToTrack(oFoundDuplicate, oTrackToAdd.Genres[0]);

                //Track Price appending
                oFoundDuplicate.AddPrice(
                        oTrackToAdd.Prices[0].Source,
                        oTrackToAdd.Prices[0].Currency,
                        oTrackToAdd.Prices[0].Price
                    );

                //Append source to list
                oFoundDuplicate.AddSource(oTrackToAdd.Sources[0].Source, oTrackToAdd.Sources[0].URL);
            }
        }

        /// <summary>
        /// Returns only the tracks newly added. Merged duplicates and invalid tracks are left out.
        /// The incoming list is trimmed in place to fit.
        /// </summary>
        public List<DLL_Track> AddTracksToList(List<DLL_Track> oTracksToAdd, bool trackInAutoSync)
        {
            List<DLL_Track> addedTracks = new List<DLL_Track>();

            if (oTracksToAdd.Count > 0)
            {

                List<DLL_Track> newTracks = new List<DLL_Track>();
                List<DLL_Track> updatedTracks = new List<DLL_Track>();

                // Drops tracks from the end of the incoming list until the total fits. For
                // example, with a limit of 100, 95 stored and 10 incoming, the last 5 incoming are
                // removed. Duplicates still count toward this total.
                while (oTracksToAdd.Count + _trackList.Count > ApplicationLogic.MaxTracklistItems)
                {
                    oTracksToAdd.Remove(oTracksToAdd[oTracksToAdd.Count - 1]);
                }

                //Not for bulk import
                if (trackInAutoSync)
                {
                    // The sync record covers the trimmed incoming list, including tracks later
                    // merged or found invalid.
                    AutoSyncManager.RecordTracksAddedToList(oTracksToAdd, _listType);
                }
                for (int i = 0; i < oTracksToAdd.Count; i++)
                {
                    DLL_Track newTrack = oTracksToAdd[i];
                    DLL_Track oDuplicateTrack = GetTrackListItemThatMatches(newTrack);
                    if (newTrack.Genres.Count == 0)
                    {
                        newTrack.Genres.Add("Unspecified");
                    }
                    if (oDuplicateTrack == null)
                    {
                        // Invalid new tracks are dropped without a log entry. Invalid duplicates
                        // are still merged below.
                        if (newTrack.IsValid())
                        {
                            if (LogWriter.IsDebugEnabled)
                            {
                                LogWriter.Debug("ADDING To Playlist Track[" + newTrack.Title + "] " + (i + 1) + "/" + oTracksToAdd.Count);
                            }

                            _trackList.Add(newTrack);
                            AddTrackToIndex(newTrack);
                            newTracks.Add(newTrack);
                            addedTracks.Add(newTrack);
                        }
                    }
                    else
                    {
                        if (LogWriter.IsDebugEnabled)
                        {
                            LogWriter.Debug("UPDATING(Genre/Price/BPM) Track[" + newTrack.Title + "] " + (i + 1) + "/" + oTracksToAdd.Count);
                        }

                        //Genre appending, for the trackSkipBuffer
                        Utils.AddGenreToTrack(oDuplicateTrack, newTrack.Genres[0]);

                        //Track Price appending
                        foreach (DLL_TrackPrice itemPrice in newTrack.Prices)
                        {
                            oDuplicateTrack.AddPrice(itemPrice);
                        }

                        //Append source to list
                        oDuplicateTrack.AddSource(newTrack.Sources[0].Source, newTrack.Sources[0].URL);

                        //BPM
                        if (newTrack.Bpm > 0 && !oDuplicateTrack.Bpm.Equals(newTrack.Bpm))
                        {
                            oDuplicateTrack.Bpm = newTrack.Bpm;
                        }

                        updatedTracks.Add(oDuplicateTrack);
                    }

                    // Cancelling mid-loop throws after in-memory changes have been made. Storage
                    // writes happen only after the loop, so tracks added or merged before the
                    // throw stay in memory but are not persisted.
                    if (BackgroundJobManager.StopIsPending() && SyncManager.SynchInProgress)
                    {
                        throw new Core.SyncLogic.SyncException("Synch cancelled");
                    }

                    if (ProgressUpdate != null)
                    {
                        ProgressUpdate(this, _listType + ": " + (i + 1) + " of " + oTracksToAdd.Count, JobProgressHelper.CalculatePercentCompleteForCurrentTask(oTracksToAdd.Count, (i + 1)));
                    }
                }

                // Storage is written in two batches after the loop: one call for new tracks and
                // one for merged tracks.
                if (newTracks.Count > 0)
                {
                    _dataAccessManager.AddTracksToList(newTracks, _listType);
                }
                if (updatedTracks.Count > 0)
                {
                    _dataAccessManager.UpdateTracksInList(updatedTracks, _listType);
                }
            }

            return addedTracks;
        }

        /// <summary>
        /// Bulk load from storage: it adds every valid track without a duplicate check and without
        /// writing back. The index keeps the first track for each key. The local addedTracks list
        /// is not returned.
        /// </summary>
        public void LoadTracksToList(List<DLL_Track> oTracksToAdd)
        {
            List<DLL_Track> addedTracks = new List<DLL_Track>();
            LogWriter.Debug("Loading [" + oTracksToAdd.Count + "] tracks to list");
            int tracksLoaded = 0;
            int invalidTracks = 0;

            foreach (DLL_Track newTrack in oTracksToAdd)
            {
                if (newTrack.IsValid())
                {
                    tracksLoaded++;
                    _trackList.Add(newTrack);
                    AddTrackToIndex(newTrack);
                    addedTracks.Add(newTrack);
                }
                else
                {
                    invalidTracks++;
                }
            }

            LogWriter.Debug("TracksLoaded[" + tracksLoaded + "] TracksInvalid[" + invalidTracks + "]");
        }

        public void StopPlaying()
        {
            _mediaPlayer.Stop();
        }

        /// <summary>
        /// Cursor 0 means no track is selected.
        /// </summary>
        public void ResetCursor()
        {
            _trackListCursor = 0;
            // Only unload if it is the active Tracklist, otherwise it can stop the media player in the background
            if (_isActive)
            {
                _mediaPlayer.UnloadMedia();
            }
        }

        /// <summary>
        /// Records the old cursor position for redraw before jumping. If the track is not found its
        /// position is 0, and PlayFromCursor then resets rather than plays.
        /// </summary>
        public void PlayFromTrack(DLL_Track oTrackToPlay)
        {
            _trackListRedrawBuffer.Add(_trackListCursor);

            _trackListCursor = GetCursorPositionOfTrack(oTrackToPlay);
            PlayFromCursor();
        }

        public int GetCursorPosition()
        {
            return _trackListCursor;
        }

        /// <summary>
        /// Returns a 1-based position, or 0 when no track matches. Matching uses the playlist
        /// comparison, not reference equality.
        /// </summary>
        private int GetCursorPositionOfTrack(DLL_Track oTrackToFind)
        {
            for (int iPosition = 0; iPosition < _trackList.Count; iPosition++)
            {
                if (TrackComparisonManager.CompareStandardTrackWithPlaylistTrack(_trackList[iPosition], oTrackToFind))
                {
                    return iPosition + 1;
                }
            }

            return 0;
        }

        public DLL_Track GetPlayingTrack()
        {
            if (_trackListCursor > 0)
            {
                return GetTrackAtPosition(_trackListCursor);
            }
            return null;
        }

        /// <summary>
        /// Takes a 1-based position. It returns null for 0, for negative values and for positions
        /// past the end, so a cursor of 0 or past the end yields no track.
        /// </summary>
        public DLL_Track GetTrackAtPosition(int iPosition)
        {
            if (iPosition > 0 && iPosition <= GetTrackList().Count)
            {
                return GetTrackList()[iPosition - 1];
            }
            return null;
        }

        public void PreloadAllTracks()
        {
            List<DLL_Track> nonPreloadedTracks = GetNonPreloadedTracks();

            LogWriter.Debug("PRELOADING " + nonPreloadedTracks.Count + " TRACKS");
            foreach (DLL_Track track in nonPreloadedTracks)
            {
                PreloadTrack(track);
            }
            LogWriter.Debug("FINISHED PRELOADING");
        }

        private int GetPreloadedTrackCount()
        {
            int iPreloadedCount = 0;
            foreach (DLL_Track track in GetTrackList())
            {
                if (track.IsPreloaded())
                {
                    iPreloadedCount++;
                }
            }
            return iPreloadedCount;
        }

        /// <summary>
        /// Clears the preload path of any preloaded track whose file is missing, so playback falls
        /// back to streaming instead of pointing at a file that is gone.
        /// </summary>
        public void ValidatePreloadedTracks()
        {
            LogWriter.Debug("VALIDATING [" + GetPreloadedTrackCount() + "] PRELOADED TRACKS");
            foreach (DLL_Track track in GetPreloadedTracks().ToArray())
            {
                if (string.IsNullOrEmpty(track.PreloadedPreviewURL) ||
                    !System.IO.File.Exists(track.PreloadedPreviewURL))
                {
                    LogWriter.Debug("TRACK [" + track.Title + "] " +
                    "Path[" + track.PreloadedPreviewURL + "] " +
                    "NOT PRELOADED CORRECTLY, preload FLUSHED");

                    track.PreloadedPreviewURL = null;
                }
            }
            LogWriter.Debug("FINISHED VALIDATING PRELOADED");
        }

        /// <summary>
        /// Returns false without throwing when no preload directory is set or the download fails.
        /// Only a successful download sets PreloadedPreviewURL.
        /// </summary>
        public bool PreloadTrack(DLL_Track oTrackToPreload)
        {
            if (string.IsNullOrEmpty(_preloadRoot))
            {
                LogWriter.Warn("NOT Preloading, No Preload Directory Set for [" + oTrackToPreload.Title + "][" + oTrackToPreload.GetPreviewURL() + "]");
                return false;
            }

            LogWriter.Debug("Preloading [" + oTrackToPreload.Title + "][" + oTrackToPreload.GetPreviewURL() + "]");
            //lets get extended data if needed for previewurl
            if (_datasourceManager.TrackPreviewUrlNeedsResolving(oTrackToPreload))
            {
                LogWriter.Debug("Resolving PreviewURL..");
                _datasourceManager.ResolveExtendedTrackData(oTrackToPreload);
                LogWriter.Debug("PostResolve preloading [" + oTrackToPreload.GetPreviewURL() + "]..");
            }

            //preload dirname must exist
            if (!Directory.Exists(_preloadRoot))
            {
                Directory.CreateDirectory(_preloadRoot);
            }

            string sPreviewURL;
            if (_datasourceManager.TrackPreviewUrlNeedsSession(oTrackToPreload))
            {
                LogWriter.Debug("PreviewURL needs session [" + oTrackToPreload.GetPreviewURL() + "] Track[" + oTrackToPreload.Title + "]");
                sPreviewURL = DatasourceManager.GetSessionPreviewUrl(oTrackToPreload.GetPreviewURL());
                LogWriter.Debug("PreviewURL with session [" + sPreviewURL + "]");
            }
            else
            {
                sPreviewURL = oTrackToPreload.GetPreviewURL();
            }

            //Handling for time sensitive preview urls

            TrackDatasource dataSource = _datasourceManager.GetDatasourceFromPreviewURL(sPreviewURL);
            if (dataSource != null)
            {

                if (dataSource.Configuration != null)
                {
                    if (dataSource.Configuration.TimeSensitivePreviews)
                    {
                        //For scraped URL we must get a fresh scrape using the method that searches
                        //the DLL_Track for the scraped VALUE property.
                        dataSource.ActivePreviewTrack = oTrackToPreload;
                        sPreviewURL = dataSource.GetValueFromConfiguredPath(sPreviewURL, dataSource.Configuration.HtmlScrapeConfig.PreviewUrl.DelayedScrape, "DelayedPreviewUrlScrape");
                    }
                }
            }
            string sUniqueFilename = Utils.MakeUniqueSafePreloadPreviewFilepath(_preloadRoot, oTrackToPreload, sPreviewURL);

            // Download the Web resource and save it into the current filesystem folder.
            try
            {
                WebClientEx myWebClient = new WebClientEx();
                myWebClient.Headers["User-Agent"] = "Windows-Media-Player 11.0.5721.5145";

                myWebClient.DownloadFile(sPreviewURL, sUniqueFilename);

                //Check if file needs truncating
                long lMaxPreviewSize = _datasourceManager.GetMaxPreviewSizeFromPreviewURL(sPreviewURL);
                if (lMaxPreviewSize > 0)
                {
                    System.IO.FileInfo fiFile = new System.IO.FileInfo(sUniqueFilename);
                    if (fiFile.Length > lMaxPreviewSize)
                    {
                        Utils.TruncateFile(fiFile.FullName, lMaxPreviewSize);
                    }
                }

                // Set only after download and truncation succeed. A failure keeps the track marked
                // as not preloaded.
                oTrackToPreload.PreloadedPreviewURL = sUniqueFilename;
                LogWriter.Debug("Preloaded to [" + oTrackToPreload.GetPreviewURL() + "]");
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Preload Track[" + oTrackToPreload.Title + "]Source[" + sPreviewURL + "]Target[" + sUniqueFilename + "] FAILED"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// The previous listened track is marked before playing the next. When the cursor points at
        /// no track, the cursor is reset and false is returned.
        /// </summary>
        public bool PlayFromCursor()
        {
            DLL_Track oTrackToPlay = GetTrackAtPosition(_trackListCursor);
            SetLastListenedTrackToListened();
            if (oTrackToPlay != null)
            {
                return PlayTrack(oTrackToPlay);
            }
            ResetCursor();
            return false;
        }

        private void SetLastListenedTrackToListened()
        {
            if (_lastListenedTrack != null)
            {
                MarkTrackListened(_lastListenedTrack, true, true);
            }
        }

        public int GetUnlistenedCount()
        {
            int iCount = 0;
            foreach (DLL_Track track in GetTrackList().ToArray())
            {
                if (!track.Listened)
                {
                    iCount++;
                }
            }
            return iCount;
        }

        /// <summary>
        /// Returns true only when the player accepts the URL. A resolve failure abandons play, but
        /// the preload check still runs first.
        /// </summary>
        public bool PlayTrack(DLL_Track trackToPlay)
        {
            LogWriter.Debug(String.Format("Playing Track Cursor[{0}] Artist[{1}] Title[{2}]", _trackListCursor, trackToPlay.Artist, trackToPlay.Title));
            //lets check for errors
            bool bAbandonPlay = false;
            if (_datasourceManager.TrackPreviewUrlNeedsResolving(trackToPlay))
            {
                LogWriter.Debug("PreviewURL needs resolving [" + trackToPlay.GetPreviewURL() + "] Track[" + trackToPlay.Title + "]");
                if (_datasourceManager.ResolveExtendedTrackData(trackToPlay))
                {
                    LogWriter.Debug("Resolved [" + trackToPlay.GetPreviewURL() + "] Track[" + trackToPlay.Title + "]");
                }
                else
                {
                    LogWriter.Error("Failed resolving PreviewURL[" + trackToPlay.GetPreviewURL() + "]");
                    bAbandonPlay = true;
                }
            }

            //do preload checks
            if (trackToPlay.IsPreloaded())
            {
                string previewURL = trackToPlay.GetPreviewURL();
                LogWriter.Debug(String.Format("Track Preloaded[{0}]", previewURL));
                if (!File.Exists(previewURL))
                {
                    LogWriter.Warn(String.Format("Preloaded file not found @[{0}]", previewURL));
                    trackToPlay.UnPreload();
                }
            }
            //now run through main play logic
            if (!bAbandonPlay)
            {
                string previewUrl;
                if (_datasourceManager.TrackPreviewUrlNeedsSession(trackToPlay))
                {
                    LogWriter.Debug("PreviewURL needs session [" + trackToPlay.GetPreviewURL() + "] Track[" + trackToPlay.Title + "]");
                    previewUrl = DatasourceManager.GetSessionPreviewUrl(trackToPlay.GetPreviewURL());
                    LogWriter.Debug("PreviewURL with session [" + previewUrl + "]");
                }
                else
                {
                    previewUrl = trackToPlay.GetPreviewURL();
                }
                TrackDatasource dataSource = _datasourceManager.GetDatasourceFromPreviewURL(previewUrl);
                if (dataSource != null)
                {
                    if (dataSource.Configuration != null)
                    {
                        if (dataSource.Configuration.TimeSensitivePreviews)
                        {
                            //For scraped URL we must get a fresh scrape using the method that searches
                            //the DLL_Track for the scraped VALUE property.
                            dataSource.ActivePreviewTrack = trackToPlay;
                            previewUrl = dataSource.GetValueFromConfiguredPath(previewUrl, dataSource.Configuration.HtmlScrapeConfig.PreviewUrl.DelayedScrape, "DelayedPreviewUrlScrape");
                        }
                    }
                }
                if (!String.IsNullOrEmpty(previewUrl))
                {
                    LogWriter.Debug(String.Format("Playing Track previewURL[{0}]", previewUrl));
                    // Tries up to 5 times, pausing 50 between attempts, and logs only after the
                    // last failure. Success returns from inside the try, which ends the loop.
                    int iMaxAttempts = 5;
                    int iAttempt = 0;
                    bool bPlayed = false;
                    while (iAttempt < iMaxAttempts  && !bPlayed)
                    {
                        try
                        {
                            iAttempt++;

                            _mediaPlayer.SetMediaUrl(previewUrl);
                            _mediaPlayer.Play();
							bPlayed = true;
							return true;
                        }
                        catch (MediaPlayerException e)
                        {
                            if (iAttempt < iMaxAttempts)
                            {
                                BackgroundJobManager.Pause(50);
                            }
                            else
                            {
                                LogWriter.Error("MediaPlayer exception, [" + e.Message + "][" + (e.InnerException != null ? e.InnerException.Message : "") + "]");
                            }                            
                        }
                    }
                }
                else
                {
                    LogWriter.Warn(String.Format("Null or empty previewURL for Track Artist[{0}] Title[{1}]", trackToPlay.Artist, trackToPlay.Title));
                }
                return false;
            }
            return false;
        }

        private void DecrementTrackSkipBufferCount()
        {
            if (_trackSkipBufferCount > 0)
            {
                _trackSkipBufferCount--;
            }
        }

        /// <summary>
        /// Advances the cursor past skipped tracks and plays the next one. Tracks skipped by label,
        /// artist or mix are marked listened and count down the skip buffer. When the list runs
        /// out, it marks the last listened track and resets. It returns false only when playing the
        /// chosen track fails.
        /// </summary>
        public bool PlayNextTrack(bool bFastListenMode, bool bSkipTracksBySameLabel, bool bSkipTracksBySameArtist, bool bSkipMixesOfSameTrack, bool dontStream, bool markLastTrackAsListened)
        {
            if (LogWriter.IsDebugEnabled)
            {
                LogWriter.Debug("PlayNextTrack " +
                                            "FastListenMode[" + bFastListenMode + "] " +
                                            "SkipBySameArtist[" + bSkipTracksBySameArtist + "] " +
                                            "SkipMixesOfSameTrack[" + bSkipMixesOfSameTrack + "] " +
                                            "DontStream[" + dontStream + "] " +
                                            "MarkLastTrackAsListened[" + markLastTrackAsListened + "]");
            }

            // A cursor of 0, meaning none yet, is allowed and starts the list at position 1.
            if (_trackListCursor > -1 && _trackListCursor <= GetTrackList().Count)
            {
                // Kept so the number of positions moved can be reported. A move of 1 is a normal
                // advance, and more than 1 means tracks were skipped.
                int iPreFilterCursor = _trackListCursor;

                //Copy old played track
                if (_trackListCursor > 0)
                {
                    //Log before we increment
                    _lastPlayedTrack = GetTrackAtPosition(_trackListCursor);

                    LogWriter.Debug("Recorded played track at position [" + _trackListCursor + "] as LastPlayedTrack");

                    // Only a track played with this flag is marked listened later, when the next
                    // play starts or the list ends.
                    if (markLastTrackAsListened)
                    {
                        _lastListenedTrack = _lastPlayedTrack;
                        LogWriter.Debug("Recorded track as last listened");
                    }
                    else
                    {
                        _lastListenedTrack = null;
                    }
                }
                else
                {
                    _lastPlayedTrack = null;
                }

                //Perform Preset Track Filtering
                /* * Why not apply the filter logic here? 1. Propagation, we update other forms using
                 * onTrackLoad synch methods, 2. Better to keep main track playback in one place. */

                _trackListRedrawBuffer.Add(_trackListCursor);
                _trackListCursor++;

                if (LogWriter.IsDebugEnabled)
                {
                    if (_trackListCursor <= GetTrackList().Count)
                    {
                        LogWriter.Debug("Incremented cursor to [" + _trackListCursor + "/" + GetTrackList().Count + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)));
                    }
                }

                //PlayNextTrack Label Skip
                if (LogWriter.IsDebugEnabled &&
                    bSkipTracksBySameLabel &&
                    bFastListenMode)
                {
                    LogWriter.Debug("PlayNextTrack Label Skip Active");
                    if (_lastPlayedTrack != null)
                    {
                        LogWriter.Debug("Cursor[" + _trackListCursor + "] " +
                            "TracklistCount[" + GetTrackList().Count + "] " +
                            "LabelAtCursor[" + GetTrackAtPosition(_trackListCursor)?.PublishingLabel + "] " +
                            "LastPlayedTrackLabel[" + _lastPlayedTrack.PublishingLabel + "]");
                    }
                    else
                    {
                        LogWriter.Debug("Last played track is NULL");
                    }
                }
                // Compares each following track with the last played one, not with the previous
                // skipped track, so a whole run of the same label is passed.
                while (bFastListenMode &&
                    _lastPlayedTrack != null &&
                    _trackListCursor <= GetTrackList().Count &&
                    bSkipTracksBySameLabel &&
                    StringHelper.StringsLooselyMatch(GetTrackAtPosition(_trackListCursor).PublishingLabel, _lastPlayedTrack.PublishingLabel))
                {
                    if (LogWriter.IsDebugEnabled)
                    {
                        LogWriter.Debug("Skipping [" + _trackListCursor + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)) + " [LABEL SAME]");
                    }

                    if (!GetTrackAtPosition(_trackListCursor).Listened)
                    {
                        DecrementTrackSkipBufferCount();
                        MarkTrackListened(GetTrackAtPosition(_trackListCursor), true, true);
                    }

                    _trackListRedrawBuffer.Add(_trackListCursor);
                    _trackListCursor++;
                }

                //PlayNextTrack Artist Skip
                if (LogWriter.IsDebugEnabled && bSkipTracksBySameArtist && bFastListenMode)
                {
                    LogWriter.Debug("PlayNextTrack Artist Skip Active");
                    if (_lastPlayedTrack != null)
                    {
                        LogWriter.Debug("Cursor[" + _trackListCursor + "] " +
                            "TracklistCount[" + GetTrackList().Count + "] " +
                            "ArtistAtCursor[" + GetTrackAtPosition(_trackListCursor)?.Artist + "] " +
                            "LastPlayedTrackArtist[" + _lastPlayedTrack.Artist + "]");
                    }
                    else
                    {
                        LogWriter.Debug("Last played track is NULL");
                    }
                }
                // The artist skip starts where the label skip stopped, using the same last played
                // track.
                while (bFastListenMode &&
                    _lastPlayedTrack != null &&
                    _trackListCursor <= GetTrackList().Count &&
                    bSkipTracksBySameArtist &&
                    StringHelper.StringsLooselyMatch(GetTrackAtPosition(_trackListCursor).Artist, _lastPlayedTrack.Artist))
                {
                    if (LogWriter.IsDebugEnabled)
                    {
                        LogWriter.Debug("Skipping [" + _trackListCursor + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)) + " [ARTIST SAME]");
                    }

                    if (!GetTrackAtPosition(_trackListCursor).Listened)
                    {
                        DecrementTrackSkipBufferCount();
                        MarkTrackListened(GetTrackAtPosition(_trackListCursor), true, true);
                    }

                    _trackListRedrawBuffer.Add(_trackListCursor);
                    _trackListCursor++;
                }

                //PlayNextTrack Same Mix Skip
                if (LogWriter.IsDebugEnabled && bSkipMixesOfSameTrack && bFastListenMode)
                {
                    LogWriter.Debug("PlayNextTrack MixOfSameTrack Skip Active");
                    if (_lastListenedTrack != null)
                    {
                        LogWriter.Debug("Cursor[" + _trackListCursor + "] " +
                            "TracklistCount[" + GetTrackList().Count + "] " +
                            "TrackNameWithoutMixAtCursor[" + (_trackListCursor <= GetTrackList().Count ? StringHelper.RemoveMixFromTrackName(GetTrackAtPosition(_trackListCursor).Title) : null) + "] " +
                            "LastPlayedTrackNameWithoutMix[" + StringHelper.RemoveMixFromTrackName(_lastListenedTrack.Title) + "]");
                    }
                    else
                    {
                        LogWriter.Debug("Last listened track is NULL");
                    }
                }
                // The mix check compares against the last listened track, not the last played one.
                // It is inactive when the previous track was not to be marked listened.
                while (bFastListenMode &&
                    _lastListenedTrack != null &&
                    _trackListCursor <= GetTrackList().Count &&
                    bSkipMixesOfSameTrack &&
                    StringHelper.TrackNamesWithoutMixMatch(_lastListenedTrack, GetTrackAtPosition(_trackListCursor)))
                {
                    if (LogWriter.IsDebugEnabled)
                    {
                        LogWriter.Debug("Skipping [" + _trackListCursor + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)) + " [MIX OF SAME TRACK]");
                    }

                    if (!GetTrackAtPosition(_trackListCursor).Listened)
                    {
                        DecrementTrackSkipBufferCount();
                        MarkTrackListened(GetTrackAtPosition(_trackListCursor), true, true);
                    }

                    _trackListRedrawBuffer.Add(_trackListCursor);
                    _trackListCursor++;
                }

                //skip any tracks already listened to
                bool bSkipping;
                // Repeats until neither rule moves the cursor. A track reached by skipping one
                // that is not preloaded may itself be listened, so the listened check must run
                // again.
                do
                {
                    bSkipping = false;
                    while (bFastListenMode &&
                        _trackListCursor <= GetTrackList().Count &&
                        GetTrackAtPosition(_trackListCursor).Listened)
                    {
                        //Used to process unlistened tracks in the fastlisten shortlist (for scheduled tasks)
                        //So we need to process these tracks below..
                        if (_listType.Equals(TrackListType.Shortlist))
                        {
                            break;
                        }

                        if (LogWriter.IsDebugEnabled)
                        {
                            LogWriter.Debug("Skipping [" + _trackListCursor + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)) + " as already listened to");
                        }
                        _trackListCursor++;
                    }

                    //Stream / DontStream skip filter, does not apply to previously skipped tracks
                    while (_trackListCursor <= GetTrackList().Count &&
                        dontStream &&
                        !GetTrackAtPosition(_trackListCursor).IsPreloaded())
                    {
                        if (LogWriter.IsDebugEnabled)
                        {
                            LogWriter.Debug("Skipping [" + _trackListCursor + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)) + " as not preloaded and streaming is disabled");
                        }
                        _trackListCursor++;
                        bSkipping = true;
                    }
                } while (bSkipping);

                //is this the end
                if (_trackListCursor <= GetTrackList().Count)
                {
                    if (LogWriter.IsDebugEnabled)
                    {
                        LogWriter.Debug("Playing track [" + _trackListCursor + "/" + GetTrackList().Count + "] " + DebugLogDumpSummaryTrackData(GetTrackAtPosition(_trackListCursor)));
                    }

                    // A difference of exactly 1 is the normal advance, so no skip notice is raised
                    // for it.
                    if (_trackListCursor - iPreFilterCursor > 1)
                    {
                        RaiseNotificationMessageEvent(NotificationMessage.PlaylistTracksSkipped, String.Format("{0} tracks skipped on playlist", (_trackListCursor - iPreFilterCursor)));
                    }

                    return PlayFromCursor();
                }

                // Skips that ran to the end of the list are still reported before the reset.
                if (_trackListCursor - iPreFilterCursor > 1)
                {
                    RaiseNotificationMessageEvent(NotificationMessage.PlaylistTracksSkipped, String.Format("{0} tracks skipped on playlist", (_trackListCursor - iPreFilterCursor)));
                }

                LogWriter.Debug("End of track list reached, resetting cursor and stopping play");
                SetLastListenedTrackToListened();
                ResetCursor();
                return true;
            }

            // Any cursor outside 0 to Count unloads the media and resets. This counts as handled
            // and returns true.
            LogWriter.Debug("Tracklist cursor [" + _trackListCursor + "] out of range [" + GetTrackList().Count + "]");
            _mediaPlayer.UnloadMedia();
            SetLastListenedTrackToListened();
            ResetCursor();
            return true;
        }

        private static String DebugLogDumpSummaryTrackData(DLL_Track track)
        {
            return "Artist[" + track.Artist + "] Title[" + track.Title + "]";
        }

        /// <summary>
        /// A track that is not found is recorded as position 0.
        /// </summary>
        internal void AddTrackToRedrawBuffer(DLL_Track track)
        {
            _trackListRedrawBuffer.Add(GetCursorPositionOfTrack(track));
        }

        /// <summary>
        /// Returns a copy and clears the buffer, so each position is handed out once. Positions can
        /// repeat within one batch.
        /// </summary>
        public List<Int32> GetTrackListItemsToRedraw()
        {
            List<Int32> refreshBuffer = new List<int>(_trackListRedrawBuffer);
            _trackListRedrawBuffer.Clear();
            return refreshBuffer;
        }

        /// <summary>
        /// Does nothing at position 1 or 0. Unlike PlayNextTrack, it does not update the last
        /// listened track, so moving back does not mark the current track as listened.
        /// </summary>
        public void PlayPreviousTrack()
        {
            if (_trackListCursor > 1)
            {
                _lastPlayedTrack = GetTrackAtPosition(_trackListCursor);
                _trackListRedrawBuffer.Add(_trackListCursor);
                _trackListCursor--;
                PlayFromCursor();
            }
        }
    }
}
