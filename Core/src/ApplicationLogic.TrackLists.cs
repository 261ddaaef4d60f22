/*
 * Exposes the playlist and shortlist to callers: fast-listen settings and timers, counts and
 * accessors, marking and clearing tracks, loading both lists in background jobs, and fetching new
 * tracks from stores and APIs into the playlist. Most calls forward to _playlistManager or
 * _shortlistManager and then raise the matching UI event. Bulk work runs through
 * BackgroundJobManager, and most entry points do nothing while a job is processing. The fields
 * _foregroundJobProgress and _foregoundJobProgressBarStep are shared: each bulk operation resets
 * them, and progress callbacks add to them. Fetched tracks pass through a fixed pipeline: history
 * removal, filtering, optional compilation stripping, then PushTracksToPlaylist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Timers;
using APICommon.Common;
using Core.ActionTracking;

namespace Core
{
    public partial class ApplicationLogic
    {
        #region Application Settings
        
        /// <summary>
        /// Reads the value from _appSettings, the same object the setters below write to, so a
        /// change is visible to any later reader of the settings.
        /// </summary>
        public int GetFastListenSkipDelay()
        {
            return _appSettings.iFastPreviewSeconds;
        }

        /// <summary>
        /// Stores the value as given, with no range check, so zero or negative values are kept.
        /// </summary>
        public void SetFastListenSkipDelay(int delaySeconds)
        {
            _appSettings.iFastPreviewSeconds = delaySeconds;
        }

        /// <summary>
        /// Only records the flag in settings; the current list is not re-filtered and playback is
        /// not changed here.
        /// </summary>
        public void SetFastListenSkipTracksBySameArtist(bool doSkip)
        {
            _appSettings.bMediaPlayerSkipTracksBySameArtist = doSkip;
        }

        public void SetFastListenSkipMixesOfSameTrack(bool doSkip)
        {
            _appSettings.bMediaPlayerSkipMixesOfSameTrack = doSkip;
        }
        #endregion

        #region Track List I/O
        /// <summary>
        /// Adds the two lists' counts, so a track on both lists is counted twice;
        /// GetCombinedNonPreloadedTracksCount counts such a track once.
        /// </summary>
        public int GetTotalNonPreloadedTracks()
        {
            return _playlistManager.GetNonPreloadedTracks().Count + _shortlistManager.GetNonPreloadedTracks().Count;
        }

        public int GetPlaylistNonPreloadedTracksCount()
        {
            return _playlistManager.GetNonPreloadedTracks().Count;
        }

        public int GetShortlistNonPreloadedTracksCount()
        {
            return _shortlistManager.GetNonPreloadedTracks().Count;
        }

        public int GetCombinedNonPreloadedTracksCount()
        {
            // Playlist entries go in unchanged, then a shortlist entry is added only when Contains
            // finds no equal item. Equality is DLL_Track's Equals, which is reference equality
            // unless the type overrides it. Example: 5 playlist tracks and 3 shortlist tracks with
            // 1 shared gives 7.
            var listenedTracks = new List<DLL_Track>();
            
            listenedTracks.AddRange(_playlistManager.GetNonPreloadedTracks());
            // Iterates over an array copy, so the shortlist manager's collection itself is not
            // enumerated.
            foreach (var nonPreloadedListenedTrack in _shortlistManager.GetNonPreloadedTracks().ToArray())
            {
                if (!listenedTracks.Contains(nonPreloadedListenedTrack))
                {
                    listenedTracks.Add(nonPreloadedListenedTrack);
                }
            }

            return listenedTracks.Count;
        }
        #endregion

        #region Track List Sorting

        /// <summary>
        /// Stores the key and then reloads both lists. LoadTrackListData also resets the view to
        /// all music file types. If a background job is busy, the reload is skipped, but the new
        /// key stays saved and is used on the next load.
        /// </summary>
        public void SortTracklistsBy(string key)
        {
            _appSettings.sSortKey = key;
            LoadTrackListData();
        }

        /// <summary>
        /// Same flow as SortTracklistsBy: the order is saved even when the reload is skipped
        /// because a job is busy.
        /// </summary>
        public void SortTracklistsByOrder(string order)
        {
            _appSettings.sSortOrder = order;
            LoadTrackListData();
        }

        public void ShowOnlyTracksOfTypeOnTracklists(string type)
        {
            LoadTrackListData();
        }
        #endregion
        #region Playlist and Shortlist Control

        /// <summary>
        /// Raises the playlist-changed event even when the input list is empty.
        /// PushTracksToPlaylist calls this twice per batch, once for new tracks and once for
        /// existing ones, and returns whatever list the manager reports as added.
        /// </summary>
        public List<DLL_Track> AddOrUpdateTracksToPlaylist(List<DLL_Track> tracksToAdd, bool recordForAutoSync)
        {
            var addedTracks = _playlistManager.AddTracksToList(tracksToAdd, recordForAutoSync);
            RaisePlaylistChangedEvent();
            return addedTracks;
        }

        public List<DLL_Track> GetPlaylistArray()
        {
            return _playlistManager.GetTrackList();
        }

        public List<DLL_Track> GetShortlistArray()
        {
            return _shortlistManager.GetTrackList();
        }

        public DLL_Track GetCurrentPlaylistTrack()
        {
            return _playlistManager.GetPlayingTrack();
        }

        public int GetPlaylistCursor()
        {
            return _playlistManager.GetCursorPosition();
        }

        public DLL_Track GetCurrentShortlistTrack()
        {
            return _shortlistManager.GetPlayingTrack();
        }

        public int GetShortlistCursor()
        {
            return _shortlistManager.GetCursorPosition();
        }

        public List<int> GetPlaylistTrackItemsToRedraw()
        {
            return _playlistManager.GetTrackListItemsToRedraw();
        }

        public List<int> GetShortlistTrackItemsToRedraw()
        {
            return _shortlistManager.GetTrackListItemsToRedraw();
        }

        /// <summary>
        /// Passes the current fast-listen flag, so the time estimate follows whether fast listen is
        /// on.
        /// </summary>
        public string GetRemainingPlaylistTimeString()
        {
            return GetRemainingTimeString(IsFastListenEnabled());
        }

        public int GetPlaylistUnlistenedTrackCount()
        {
            return _playlistManager.GetUnlistenedCount();
        }

        public int GetPlaylistTrackCount()
        {
            var trackCount = _playlistManager.GetTrackList().Count;
            return trackCount;
        }

        public int GetShortlistTrackCount()
        {
            var trackCount = _shortlistManager.GetTrackList().Count;
            return trackCount;
        }

        public void ResetPlaylistCursor()
        {
            _playlistManager.ResetCursor();
        }

        /// <summary>
        /// Returns false and changes nothing while a background job is processing. Otherwise
        /// playback is stopped and the cursor reset before listened tracks are removed, so the
        /// cursor is not left at a position in the old, longer list.
        /// </summary>
        public bool ClearListenedPlaylistTracks()
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                StopPlaylistPlaying();
                ResetPlaylistCursor();

                var tracksCleared = _playlistManager.ClearListenedTracks();
                // Only the tracks just removed are offered for preview cleanup; any that are still
                // on the shortlist keep their preloaded file.
                CleanupOldPreloads(tracksCleared, TrackListType.Playlist);

                // The skip buffer is recalculated after the list shrinks, so it matches the
                // remaining tracks.
                RecalculatePlaylistSkipBuffer();

                return true;
            }

            return false;
        }

        /// <summary>
        /// For tracks coming from the playlist the shortlist is checked; for any other source the
        /// playlist is checked. A preview file is deleted only when the track is absent from that
        /// other list. UnauthorizedAccessException is logged and the loop moves on; other
        /// exceptions leave the method and stop the loop.
        /// </summary>
        private void CleanupOldPreloads(IEnumerable<DLL_Track> tracksToClean, TrackListType sourceTrackList)
        {
            foreach (var listenedTrack in tracksToClean)
            {
                var trackInOppositeList = (sourceTrackList.Equals(TrackListType.Playlist)) ? _shortlistManager.IsTrackInList(listenedTrack) : _playlistManager.IsTrackInList(listenedTrack);

                if (!trackInOppositeList)
                {
                    try
                    {
                        listenedTrack.CleanupPreloadedPreviewFile();
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        LogWriter.Error("Failed cleaning up preloaded preview file [" +
                                        listenedTrack.PreloadedPreviewURL + "] " + ErrorHandler.ExtractExceptionInfo(e));
                    }
                }
            }
        }

        /// <summary>
        /// A null track is ignored. Unlike the not-listened path, this raises only the per-track
        /// update event, with no playlist-changed event and no notification.
        /// </summary>
        public void MarkPlaylistTrackAsListened(DLL_Track trackToMark, bool recordForAutoSync)
        {
            if (trackToMark != null)
            {
                _playlistManager.MarkTrackListened(trackToMark, true, recordForAutoSync);
                RaiseTrackUpdatedEvent(trackToMark, TrackListType.Playlist);
            }
        }

        /// <summary>
        /// Wraps the single track in a list so it shares the counting and notification logic of the
        /// bulk method.
        /// </summary>
        public void MarkPlaylistTrackAsNotListened(DLL_Track trackToMark, bool recordForAutoSync)
        {
            if (trackToMark != null)
            {
                MarkPlaylistTracksAsNotListened(new List<DLL_Track> { trackToMark }, recordForAutoSync);
            }
        }

        /// <summary>
        /// Only tracks whose Listened flag is currently true are changed and counted; others are
        /// skipped silently. The playlist-changed event and notification fire once, after the loop,
        /// and only if at least one track changed. Example: 4 tracks with 1 listened gives "1
        /// tracks marked as not listened".
        /// </summary>
        public void MarkPlaylistTracksAsNotListened(List<DLL_Track> tracksToMark, bool recordForAutoSync)
        {
            if ((tracksToMark != null) && (tracksToMark.Count > 0))
            {
                var numTracksMarked = 0;
                foreach (var trackToMark in tracksToMark)
                {
                    if (trackToMark.Listened)
                    {
                        numTracksMarked++;
                        _playlistManager.MarkTrackNotListened(trackToMark, true, recordForAutoSync);
                        RaiseTrackUpdatedEvent(trackToMark, TrackListType.Playlist);
                    }
                }

                if (numTracksMarked > 0)
                {
                    RaisePlaylistChangedEvent();
                    RaiseShowNotificationMessageEvent(NotificationMessage.General, string.Format("{0} tracks marked as not listened", numTracksMarked));
                }
            }
        }

        /// <summary>
        /// Returns false and does nothing while a job is processing. The progress step is 100
        /// divided by the unlistened count; with 50 unlistened tracks each is worth 2.0. The
        /// handler is subscribed before MarkAllAsListened, so batch reports made during the
        /// operation reach MarkPlaylistListenedProgressUpdate.
        /// </summary>
        public bool MarkAllPlaylistListened(bool recordForAutoSync)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.UpdateGUIForJobState("Marking playlist listened..", 0, false);
                _foregroundJobProgress = 0;
                _foregoundJobProgressBarStep = 100.0 / _playlistManager.GetUnlistenedCount();
                _dataAccessManager.BulkOperationProgressEvent += MarkPlaylistListenedProgressUpdate;
                _playlistManager.MarkAllAsListened(recordForAutoSync);
                // An empty label at zero progress resets the job display once the bulk call has
                // returned.
                BackgroundJobManager.UpdateGUIForJobState("", 0, false);

                RaiseRedrawPlaylistUIEvent();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Updates the background job progress
        /// </summary>
        /// <param name="numberOfTracksAdded">Increments progress by this number x the progress bar step</param>
        /// <param name="message">not used</param>
        private void MarkPlaylistListenedProgressUpdate(int numberOfTracksAdded, string message)
        {
            // Accumulates as a double and truncates to int for display. Example: a step of 2.0 and
            // a batch of 10 tracks adds 20 to the total.
            _foregroundJobProgress = _foregroundJobProgress + (_foregoundJobProgressBarStep * numberOfTracksAdded);
            BackgroundJobManager.UpdateGUIForJobState("Marking playlist listened..", (int) _foregroundJobProgress, false);
        }

        /// <summary>
        /// Playback is stopped before the list is emptied, and the skip buffer is recalculated for
        /// the empty list. Always returns true.
        /// </summary>
        public bool ClearPlaylist()
        {
            StopPlaylistPlaying();
            _playlistManager.Clear();

            RecalculatePlaylistSkipBuffer();

            if (TrackListClearedEvent != null)
            {
                TrackListClearedEvent.Invoke(this, TrackListType.Playlist);
            }

            return true;
        }

        /// <summary>
        /// Unlike ClearPlaylist, this neither stops playback nor recalculates the skip buffer.
        /// Always returns true.
        /// </summary>
        public bool ClearShortlist()
        {
            _shortlistManager.Clear();

            if (TrackListClearedEvent != null)
            {
                TrackListClearedEvent.Invoke(this, TrackListType.Shortlist);
            }

            return true;
        }

        public void StopPlaylistPlaying()
        {
            _playlistManager.StopPlaying();
        }

        public void PlayPlaylistFromCursor()
        {
            _playlistManager.PlayFromCursor();
        }

        public void BindPlaylistMediaPlayer(MediaPlayer mediaPlayer)
        {
            _playlistManager.SetPlayer(mediaPlayer);
        }

        public MediaPlayer GetPlaylistMediaPlayer()
        {
            return _playlistManager.GetPlayer();
        }

        public List<TrackDatasource> GetAllDatasources()
        {
            return _datasourceManager.GetAllRegisteredDatasources();
        }

        public List<TrackDatasource> GetFindFriendlyDatasources()
        {
            return _datasourceManager.GetFindFriendlyRegisteredDatasources();
        }
        #endregion

        #region Application Update

        /// <summary>
        /// On a failed download, shows "Failed" at 100 percent and returns without raising
        /// DownloadCompleteEvent; that event is raised only after a successful download.
        /// </summary>
        private void BackgroundDownloadUpdate()
        {
            if (!DownloadUpdate(UpdateManager.PackageUrl, _updateManager.UpdateTargetFileSystemPath))
            {
                BackgroundJobManager.UpdateGUIForJobState("Failed", 100, false);
                return;
            }

            if (DownloadCompleteEvent != null)
            {
                DownloadCompleteEvent.Invoke();
            }
        }

        /// <summary>
        /// A first request is made only to read ContentLength; its response is closed, and the file
        /// is fetched by a second request through WebClient. Any exception is logged and reported
        /// as false, so callers see success or failure only through the return value.
        /// </summary>
        private bool DownloadUpdate(string sourceUrl, string targetPath)
        {
            try
            {
                var webRequest = (HttpWebRequest)WebRequest.Create(new Uri(sourceUrl));
                var webResponse = (HttpWebResponse)webRequest.GetResponse();
                webResponse.Close();
                var contentLength = webResponse.ContentLength;
                long bytesRead = 0;

                using (var client = new WebClient())
                {
                    using (Stream stream = client.OpenRead(new Uri(sourceUrl)))
                    {
                        using (Stream output = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            int read;
                            // The buffer is sized to the expected total length, so a single Read
                            // may request the whole file at once.
                            var buffer = new Byte[contentLength];

                            // Read returning 0 marks the end of the stream and ends the loop.
                            while (stream != null && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                output.Write(buffer, 0, read);

                                bytesRead = bytesRead + read;
                                // Progress is bytes read so far against the expected length.
                                // Example: 2,500,000 of 10,000,000 bytes gives 25.
                                var progress = (int)((bytesRead / (double)buffer.Length) * 100);

                                if (DownloadProgressEvent != null)
                                {
                                    DownloadProgressEvent.Invoke(progress);
                                }
                            }

                            output.Close();
                        }

                        if (stream != null)
                        {
                            stream.Close();
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed downloading update"));
                return false;
            }
        }
        #endregion

        #region Fast Listen

        /// <summary>
        /// Sets the timer and the mode flag together. StopFastListenTimer and ResetFastListenTimer
        /// check the flag, so they do nothing while fast listen is off.
        /// </summary>
        public void EnableFastListen(bool enabled)
        {
            _fastListenTimer.Enabled = enabled;
            _fastListenModeEnabled = enabled;
        }

        public bool IsFastListenEnabled()
        {
            return _fastListenModeEnabled;
        }

        /// <summary>
        /// The interval is in milliseconds, as System.Timers.Timer defines it; it is stored without
        /// a check.
        /// </summary>
        public void UpdateFastListenInterval(double interval)
        {
            _fastListenTimer.Interval = interval;
        }

        public void EnablePlayNextTrackTimer(bool enabled)
        {
            _playNextTrackTimer.Enabled = enabled;
        }

        public void StopFastListenTimer()
        {
            if (_fastListenModeEnabled)
            {
                _fastListenTimer.Stop();
            }
        }

        /// <summary>
        /// Stop followed by Start restarts the countdown from a full interval rather than
        /// continuing the old one.
        /// </summary>
        public void ResetFastListenTimer()
        {
            if (_fastListenModeEnabled)
            {
                _fastListenTimer.Stop();
                _fastListenTimer.Start();
            }
        }

        /// <summary>
        /// The timer is stopped while the skip runs, so another tick cannot fire during a slow
        /// skip. Restarting it afterwards makes the next countdown begin only once the skip is
        /// done. iFastPreviewSkipPercent tells SkipCurrentTrack how far to skip.
        /// </summary>
        private void FastListenTimerTick(Object sender, ElapsedEventArgs e)
        {
            _fastListenTimer.Stop();
            SkipCurrentTrack(_appSettings.iFastPreviewSkipPercent);
            _fastListenTimer.Start();
        }

        /// <summary>
        /// Only forwards the tick as PlayNextTrackEvent; the timer stays as
        /// EnablePlayNextTrackTimer last set it.
        /// </summary>
        private void PlayNextTrackTimerTick(Object sender, ElapsedEventArgs e)
        {
            if (PlayNextTrackEvent != null)
            {
                PlayNextTrackEvent.Invoke();
            }
        }

        /// <summary>
        /// Disables itself first, so it fires once per enable. It then replays the track the active
        /// list's manager reports as playing; any other list type does nothing.
        /// </summary>
        private void ReplayCurrentTrackTimerTick(Object sender, ElapsedEventArgs e)
        {
            _replayCurrentTrackTimer.Enabled = false;

            switch (GetActiveTrackList())
            {
                case TrackListType.Playlist:
                    _playlistManager.PlayTrack(_playlistManager.GetPlayingTrack());
                    break;
                case TrackListType.Shortlist:
                    _shortlistManager.PlayTrack(_shortlistManager.GetPlayingTrack());
                    break;
            }
        }

        #endregion

        #region Tracklist Switching

        /// <summary>
        /// Uses the lossless preference and currency code from settings. Falls back to
        /// FormatNotAvailableLabel when there is no price or the built string is null or empty.
        /// </summary>
        public string GetCheapestPriceForTrackAsString(DLL_Track track)
        {
            var price = _datasourceManager.GetCheapestAccuratePrice(track, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode, false);

            if (price != null)
            {
                var priceString = _datasourceManager.BuildAccuratePriceString(price, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode);

                if (!string.IsNullOrEmpty(priceString))
                {
                    return priceString;
                }
            }
            
            return FormatNotAvailableLabel;
        }

        public TrackListType GetActiveTrackList()
        {
            return _activeTracklist;
        }

        /// <summary>
        /// For Playlist or Shortlist, exactly one manager ends up active. Any other value is stored
        /// in the field but leaves both managers unchanged.
        /// </summary>
        public void SetActiveTrackList(TrackListType tracklist)
        {
            _activeTracklist = tracklist;

            switch(_activeTracklist)
            {
                case TrackListType.Playlist:
                    _playlistManager.SetActive();
                    _shortlistManager.SetInactive();
                    break;
                case TrackListType.Shortlist:
                    _playlistManager.SetInactive();
                    _shortlistManager.SetActive();
                    break;
            }
        }
        #endregion

        #region Filtering

        /// <summary>
        /// Listened tracks are removed, and their preloads cleaned, before filtering, so the filter
        /// runs only over the remaining tracks. The filter set is persisted after it has been
        /// applied, and the skip buffer is then recalculated for the shorter list.
        /// </summary>
        public void AddFilterAndFilterPlaylist(DLL_Filter filterToAdd)
        {
            var tracksCleared = _playlistManager.ClearListenedTracks();
            CleanupOldPreloads(tracksCleared, TrackListType.Playlist);

            BackgroundJobManager.UpdateGUIForJobState("Filtering..", 0, false);
            _playlistManager.FilterListThenAddFilter(_filterManager, filterToAdd);
            _filterManager.Persist();
            RecalculatePlaylistSkipBuffer();
            BackgroundJobManager.UpdateGUIForJobState("", 0, false);
        }
        #endregion

        #region Getting More Tracks

        /// <summary>
        /// While the lists show only one type of file, shows a warning instead of fetching. Exclude
        /// mode is used here; GetLatestFollowedTracks uses Include. A daysFrom of -1 is passed
        /// through unchanged.
        /// </summary>
        public void GetLatestTracks(int daysFrom = -1)
        {
            if (!TrackListsAreDisplayingView())
            {
                StartBackgroundGetLatestTracks(FilterMode.Exclude, daysFrom);    
            }
            else
            {
                RaiseTracksAreInViewMessage();
            }
        }

        /// <summary>
        /// Same view check as GetLatestTracks, then fetches charts for the named stores in Exclude
        /// mode.
        /// </summary>
        public void GetStoreCharts(List<string> storeNames)
        {
            if (!TrackListsAreDisplayingView())
            {
                StartBackgroundGetStoreCharts(FilterMode.Exclude, storeNames);
            }
            else
            {
                RaiseTracksAreInViewMessage();
            }
        }

        /// <summary>
        /// Same view check, then fetches popular tracks for the given genres in Exclude mode.
        /// </summary>
        public void GetPopularTracks(List<string> genres)
        {
            if (!TrackListsAreDisplayingView())
            {
                StartBackgroundGetPopularTracks(FilterMode.Exclude, genres);
            }
            else
            {
                RaiseTracksAreInViewMessage();
            }
        }

        /// <summary>
        /// Same view check, then fetches the named chart in Exclude mode.
        /// </summary>
        public void GetTracksFromChart(string dj)
        {
            if (!TrackListsAreDisplayingView())
            {
                StartBackgroundGetTracksFromChart(FilterMode.Exclude, dj);
            }
            else
            {
                RaiseTracksAreInViewMessage();
            }
        }

        public void RaiseTracksAreInViewMessage()
        {
            RaiseShowMessageEvent("Displaying a view", "Not all tracks are being shown on the lists, switch to showing all types before trying to get more.", MessageType.Warning, MessageButtons.OK);
        }

        /// <summary>
        /// Include mode is the only difference from GetLatestTracks.
        /// </summary>
        public void GetLatestFollowedTracks(int daysFrom = -1)
        {
            if (!TrackListsAreDisplayingView())
            {
                StartBackgroundGetLatestTracks(FilterMode.Include, daysFrom);
            }
            else
            {
                RaiseTracksAreInViewMessage();
            }
        }

        /// <summary>
        /// When a job is already processing, this only logs, and the caller gets no message. The
        /// lambda captures filterMode and daysFrom for the job to run later.
        /// </summary>
        private void StartBackgroundGetLatestTracks(FilterMode filterMode, int daysFrom)
        {
            LogWriter.Debug("Getting latest tracks");
            if (!BackgroundJobManager.IsProcessing(true))
            {

                BackgroundJobManager.StartJob(() =>
                {
                    BackgroundGetLatestTracks(filterMode, daysFrom);
                }, "Getting new tracks..", true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        /// <summary>
        /// The store name list is captured by the lambda, so it is read when the job runs, not when
        /// it is queued.
        /// </summary>
        private void StartBackgroundGetStoreCharts(FilterMode filterMode, List<string> storeNames)
        {
            LogWriter.Debug("Getting latest store charts");
            if (!BackgroundJobManager.IsProcessing(true))
            {

                BackgroundJobManager.StartJob(() =>
                {
                    BackgroundGetStoreCharts(filterMode, storeNames);
                }, "Getting store charts..", true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        /// <summary>
        /// Genres are joined with commas into the job label; ["House","Techno"] gives "Getting
        /// popular House,Techno tracks..".
        /// </summary>
        private void StartBackgroundGetPopularTracks(FilterMode filterMode, IEnumerable<string> genres)
        {
            LogWriter.Debug("Getting hot right now tracks");
            if (!BackgroundJobManager.IsProcessing(true))
            {

                BackgroundJobManager.StartJob(() =>
                {
                    FetchTracksFromAPI("Popular", filterMode, genres);
                }, string.Format("Getting popular {0} tracks..", string.Join(",", genres)), true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        /// <summary>
        /// The dj string goes both into the job label and to FetchTracksFromAPI under the "Chart"
        /// source.
        /// </summary>
        private void StartBackgroundGetTracksFromChart(FilterMode filterMode, string dj)
        {
            LogWriter.Debug("Getting chart tracks");
            if (!BackgroundJobManager.IsProcessing(true))
            {

                BackgroundJobManager.StartJob(() =>
                {
                    FetchTracksFromAPI("Chart", filterMode, dj);
                }, string.Format("Getting tracks from {0} chart..", dj), true);
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }
        #endregion

        #region Store Manager integration event Raisers

        /// <summary>
        /// Each raiser checks for subscribers before invoking, so raising with no subscribers does
        /// nothing.
        /// </summary>
        internal void RaiseTracksAddedToPlaylistEvent(List<DLL_Track> tracksAdded)
        {
            if (TracksAddedToPlaylistEvent != null)
            {
                TracksAddedToPlaylistEvent.Invoke(tracksAdded);
            }
        }

        internal void RaiseTracksRemovedFromPlaylistEvent(List<DLL_Track> tracksRemoved)
        {
            if (TracksRemovedFromPlaylistEvent != null)
            {
                TracksRemovedFromPlaylistEvent.Invoke(tracksRemoved);
            }
        }

        internal void RaiseUpdatePlaylistUIEvent()
        {
            if (UpdatePlaylistUIEvent != null) UpdatePlaylistUIEvent.Invoke();
        }

        internal void RaiseUpdateShortlistUIEvent()
        {
            if (UpdateShortlistUIEvent != null) UpdateShortlistUIEvent.Invoke();
        }

        internal void RaiseRedrawPlaylistUIEvent()
        {
            if (RedrawPlaylistUIEvent != null) RedrawPlaylistUIEvent.Invoke();
        }

        internal void RaiseTrackLikedEvent(DLL_Track track)
        {
            if (TrackLikedEvent != null)
            {
                TrackLikedEvent.Invoke(track);
            }
        }

        internal void RaiseTrackUpdatedEvent(DLL_Track track, TrackListType list)
        {
            if (TrackUpdatedEvent != null)
            {
                TrackUpdatedEvent.Invoke(track, list);
            }
        }
        #endregion

        #region Track I/O

        /// <summary>
        /// Advances the shared progress by step times batch size, using the step that the
        /// background loaders set. A playlist batch raises TracksAddedToPlaylistEvent once; a
        /// shortlist batch raises TrackLikedEvent once per track. Any other list type only advances
        /// progress.
        /// </summary>
        private void TracksLoadedToTrackList(List<DLL_Track> tracksAdded, TrackListType list)
        {
            _foregroundJobProgress = _foregroundJobProgress + (_foregoundJobProgressBarStep * tracksAdded.Count);

            if (list.Equals(TrackListType.Playlist))
            {
                _playlistManager.LoadTracksToList(tracksAdded);
                RaiseTracksAddedToPlaylistEvent(tracksAdded);
                BackgroundJobManager.UpdateGUIForJobState("Loading playlist..", (int) _foregroundJobProgress, false);
            }
            else if (list.Equals(TrackListType.Shortlist))
            {
                _shortlistManager.LoadTracksToList(tracksAdded);

                foreach(var track in tracksAdded)
                {
                    RaiseTrackLikedEvent(track);
                }

                BackgroundJobManager.UpdateGUIForJobState("Loading shortlist..", (int) _foregroundJobProgress, false);
            }            
        }

        /// <summary>
        /// Resets the view to all file types before starting. When a job is busy, only a log line
        /// is written and the view stays as it was.
        /// </summary>
        public void LoadTrackListData()
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                _musicFileTypeInView = MusicFileTypes.All;
                BackgroundJobManager.StartJob(BackgroundLoadTrackListData, "");
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        /// <summary>
        /// The view type is stored before the job starts, so it is set even while the job is still
        /// queued.
        /// </summary>
        public void LoadViewOfTrackListData(MusicFileTypes typeToShow)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                _musicFileTypeInView = typeToShow;

                BackgroundJobManager.StartJob(() =>
                {
                    BackgroundLoadViewOfTrackListData(typeToShow);
                }, "");
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        /// <summary>
        /// The playlist loads before the shortlist, and each phase resets progress to 0 with its
        /// own step. Example: 200 stored playlist tracks gives 0.5 per track. If the playlist fails
        /// to load, foregroundProblem stops a second error dialog for a shortlist failure. The job
        /// is finished, paused and cleaned up in that order.
        /// </summary>
        private void BackgroundLoadTrackListData()
        {
            _playlistManager.ClearMemory();

            BackgroundJobManager.UpdateGUIForJobState("Loading playlist..", 0, false);
            _foregroundJobProgress = 0;
            _foregoundJobProgressBarStep = 100.0 / _dataAccessManager.GetTrackListCount(TrackListType.Playlist.ToString());
            bool foregroundProblem = false;

            if (_playlistManager.LoadTrackList(_appSettings.sSortKey, _appSettings.sSortOrder) == false)
            {
                foregroundProblem = true;
                RaiseShowMessageEvent("Critical problem",
                                      "There was a critical problem while loading your playlist, please send an application report from the Help menu so we can fix the problem and save your data",
                                      MessageType.Error, MessageButtons.OK);
            }

            BackgroundJobManager.UpdateGUIForJobState("", 0, false);
            // Raised between the two loads, so the playlist UI can refresh before the shortlist
            // finishes.
            RaisePlaylistChangedEvent();

            // Load shortlist........................................
            _shortlistManager.ClearMemory();

            BackgroundJobManager.UpdateGUIForJobState("Loading shortlist..", 0, false);
            _foregroundJobProgress = 0;
            _foregoundJobProgressBarStep = 100.0 / _dataAccessManager.GetTrackListCount(TrackListType.Shortlist.ToString());

            if (_shortlistManager.LoadTrackList(_appSettings.sSortKey, _appSettings.sSortOrder) == false)
            {
                if (foregroundProblem == false)
                {
                    RaiseShowMessageEvent("Critical problem",
                                      "There was a critical problem while loading your shortlist, please send an application report from the Help menu so we can fix the problem and save your data",
                                      MessageType.Error, MessageButtons.OK);
                }
            }

            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();
        }

        /// <summary>
        /// Unlike BackgroundLoadTrackListData, the LoadTrackList results are not checked, so a
        /// failed load shows no message. The playlist-changed event is raised once, after both
        /// lists have loaded.
        /// </summary>
        private void BackgroundLoadViewOfTrackListData(MusicFileTypes typeToShow)
        {
            _playlistManager.ClearMemory();

            BackgroundJobManager.UpdateGUIForJobState("Loading playlist..", 0, false);
            _foregroundJobProgress = 0;
            _foregoundJobProgressBarStep = 100.0 / _dataAccessManager.GetTrackListCount(TrackListType.Playlist.ToString());

            _playlistManager.LoadTrackList(_appSettings.sSortKey, _appSettings.sSortOrder, typeToShow);
            BackgroundJobManager.UpdateGUIForJobState("", 0, false);

            // Load shortlist........................................
            _shortlistManager.ClearMemory();

            BackgroundJobManager.UpdateGUIForJobState("Loading shortlist..", 0, false);
            _foregroundJobProgress = 0;
            _foregoundJobProgressBarStep = 100.0 / _dataAccessManager.GetTrackListCount(TrackListType.Shortlist.ToString());

            _shortlistManager.LoadTrackList(_appSettings.sSortKey, _appSettings.sSortOrder, typeToShow);
            RaisePlaylistChangedEvent();

            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();
        }

        /// <summary>
        /// The message is built from MaxTracklistItems and the list type's name.
        /// </summary>
        private void ReportMaxTracksLimitReached(TrackListType list)
        {
            RaiseShowMessageEvent("Max tracks limit reached", string.Concat("The maximum of ", MaxTracklistItems,
                                      " tracks that can be stored on the ", list.ToString(), " has been reached."), MessageType.Warning,
                                  MessageButtons.OK);
        }
        #endregion

        #region Private - marking list as listened
        /// <summary>
        /// Groups tracks by exact FromReleaseTitle. The first time a title is seen, every track in
        /// the list is scanned to count that release's tracks and distinct artists, and the
        /// decision is cached in the dictionary, where true means drop every track of that release.
        /// Kept tracks stay in their input order.
        /// </summary>
        private static List<DLL_Track> RemoveTracksOnCompilations(List<DLL_Track> tracks)
        {
            var filteredTracks = new List<DLL_Track>();
            var numReleaseDupesFound = new Dictionary<string, bool>();

            foreach (var track in tracks)
            {
                if (numReleaseDupesFound.ContainsKey(track.FromReleaseTitle))
                {
                    if (!numReleaseDupesFound[track.FromReleaseTitle])
                    {
                        filteredTracks.Add(track);
                    }
                } 
                else
                {
                    var allTracksOnRelease = new List<string>();
                    var releaseDupeCount = 0;

                    foreach (var compareTrack in tracks)
                    {
                        if (track.FromReleaseTitle.Equals(compareTrack.FromReleaseTitle))
                        {
                            // The flag is set when compareTrack's artist matches an artist already
                            // recorded. Only unmatched artists are appended, so the list holds
                            // distinct artists as judged by CompareArtists.
                            var isNewArtist = false;

                            foreach (var artist in allTracksOnRelease)
                            {
                                if (TrackComparisonManager.CompareArtists(artist, compareTrack.Artist, false))
                                {
                                    isNewArtist = true;
                                    break;
                                }
                            }

                            if (!isNewArtist)
                            {
                                allTracksOnRelease.Add(compareTrack.Artist);
                            }

                            // Counts every track with this release title, including the current
                            // one.
                            releaseDupeCount++;
                        }
                    }

                    // A release counts as a compilation when it has more than 3 tracks and more
                    // than 2 distinct artists. Example: 4 tracks by 3 artists are all dropped,
                    // while 4 tracks by 2 artists are kept.
                    if ((releaseDupeCount > 3) && 
                        (allTracksOnRelease.Count > 2))
                    {
                        numReleaseDupesFound.Add(track.FromReleaseTitle, true);
                        LogWriter.Info(string.Format("Ignored {0} tracks on compilation [{1}]", releaseDupeCount, track.FromReleaseTitle));
                    }
                    else
                    {
                        numReleaseDupesFound.Add(track.FromReleaseTitle, false);
                        filteredTracks.Add(track);
                    }
                }
            }

            return filteredTracks;
        }

        /// <summary>
        /// Each chart goes through the same steps: fetch, drop tracks in history, filter,
        /// optionally strip compilations, push to the playlist, counting what each step removes.
        /// Example: 20 fetched, 5 in history, 3 filtered out, 4 on compilations and 8 pushed, of
        /// which 6 are new, gives new 6 and existing 2.
        /// </summary>
        private void BackgroundGetStoreCharts(FilterMode filterMode, List<string> storeNames)
        {
            var totalNewTracks = 0;
            var totalListenedPreviously = 0;
            var totalFilteredOut = 0;
            var totalExcluded = 0;
            var totalExisting = 0;
            var jobCancelled = false;

            LogWriter.Info("Getting store charts tracks");

            ActionManager.SaveGetStoreChartsAction();

            var storesToUse = _datasourceManager.GetActiveDatasourcesForGetCharts(storeNames);
            var totalCharts = storesToUse.Sum(store => store.GetChartURLs().Count);
            // Integer division: with 3 charts each adds 33, so the reported progress ends at 99.
            // With no charts the value stays 100, but the loop does not run.
            var chartReadWeight = 100;

            if (totalCharts > 0)
            {
                chartReadWeight = 100 / totalCharts;    
            }

            float progress = 0;

            foreach (var store in storesToUse)
            {
                foreach (var chart in store.GetChartURLs())
                {
                    var tracks = store.GetChartTracks(chart.Key, chart.Value);
                    var tracksNew = RemoveAlreadyListened(tracks);

                    totalListenedPreviously += tracks.Count - tracksNew.Count;

                    var tracksFiltered = _filterManager.FilterTracks(tracksNew, filterMode, false);
                    
                    totalFilteredOut += tracksNew.Count - tracksFiltered.Count;

                    var tracksStripped = _appSettings.ExcludeTracksOnCompilations ? RemoveTracksOnCompilations(tracksFiltered) : tracksFiltered;
                    totalExcluded += tracksFiltered.Count - tracksStripped.Count;

                    var newTracks = PushTracksToPlaylist(tracksStripped);
                    totalNewTracks += newTracks;
                    totalExisting += tracksStripped.Count - newTracks;

                    JobActionResult result;

                    // The result depends only on whether the chart returned tracks, not on how
                    // many survived filtering.
                    if (tracks.Count > 0)
                    {
                        result = JobActionResult.Success;
                    }
                    else
                    {
                        result = JobActionResult.Warning;
                    }

                    progress += chartReadWeight;

                    if (TrackUpdateProgressEvent != null)
                    {
                        TrackUpdateProgressEvent.Invoke((int)progress, result);
                    }

                    // Stop is checked after each chart. The inner break is followed by the outer
                    // check, so the store loop stops too.
                    if (BackgroundJobManager.StopIsPending())
                    {
                        jobCancelled = true;
                        break;
                    }
                }

                if (BackgroundJobManager.StopIsPending())
                {
                    jobCancelled = true;
                    break;
                }
            }
            
            // The job is torn down on cancel as well, and the summary notification below reports
            // the totals gathered so far.
            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();

            if (jobCancelled)
            {
                ActionManager.SaveGetCancelledAction();   
            }
            else
            {
                ActionManager.SaveGetFinishedAction();
            }

            LogWriter.Info("Finished getting store charts");
            
            // Each extra clause is added only when its count is nonzero, for example "6 new tracks
            // found, 2 already on playlist, 5 already listened".
            var message = string.Format("{0} new tracks found", totalNewTracks);

            if (totalExisting > 0)
            {
                message += string.Format(", {0} already on playlist", totalExisting);
            }

            if (totalListenedPreviously > 0)
            {
                message += string.Format(", {0} already listened", totalListenedPreviously);
            }

            if (totalFilteredOut > 0)
            {
                message += string.Format(", {0} filtered out", totalFilteredOut);
            }

            if (totalExcluded > 0)
            {
                message += string.Format(", {0} excluded from compilations", totalExcluded);
            }

            RaiseShowNotificationMessageEvent(NotificationMessage.General, message);
        }

        /// <summary>
        /// Keeps input order and drops any track the history manager reports as already heard.
        /// </summary>
        private List<DLL_Track> RemoveAlreadyListened(IEnumerable<DLL_Track> tracks)
        {
            var freshTracks = new List<DLL_Track>();

            foreach (var track in tracks)
            {
                if (!_trackHistoryManager.TrackInHistory(track))
                {
                    freshTracks.Add(track);
                }
            }

            return freshTracks;
        }

        /// <summary>
        /// A track counts as new only if it is neither on the playlist nor already in toAdd, so a
        /// repeat within the same batch goes to toUpdate. Both lists go through
        /// AddOrUpdateTracksToPlaylist with recordForAutoSync true, and the skip buffer is
        /// recalculated once after both.
        /// </summary>
        private int PushTracksToPlaylist(IEnumerable<DLL_Track> tracks)
        {
            var newTrackCount = 0;
            var existingTrackCount = 0;
            var toAdd = new List<DLL_Track>();
            var toUpdate = new List<DLL_Track>();

            foreach (var track in tracks)
            {
                if (!_playlistManager.IsTrackInList(track) && !TrackComparisonManager.TrackInList(toAdd, track))
                {
                    toAdd.Add(track);
                    newTrackCount++;
                    LogWriter.Debug("New track [" + track.Title + "] added");
                }
                else
                {
                    toUpdate.Add(track);
                    existingTrackCount++;
                    LogWriter.Debug("Existing track [" + track.Title + "] updated");
                }
            }
           
            LogWriter.Debug("Adding new tracks");
            var trackInfo = AddOrUpdateTracksToPlaylist(toAdd, true);
            
            LogWriter.Debug("Updating existing tracks");
            AddOrUpdateTracksToPlaylist(toUpdate, true);

            RecalculatePlaylistSkipBuffer();

            // Only the tracks the manager returned from the add call are announced; updated tracks
            // are not.
            RaiseTracksAddedToPlaylistEvent(trackInfo);

            LogWriter.Info(string.Format("Tracks Added [{0}] Tracks Updated [{1}]", newTrackCount, existingTrackCount));
            
            // Returns the count classified as new here, not the size of the list the manager
            // returned.
            return newTrackCount;
        }
        #endregion
    }
}
