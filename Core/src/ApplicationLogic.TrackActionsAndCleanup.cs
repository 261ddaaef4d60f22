/*
 * Routes user actions on two track lists, the playlist and the shortlist, to their managers, and
 * raises events so the GUI follows each change. Playlist removal comes as a confirmed single
 * removal, as filters by label, artist, genre, age, BPM or source, or as a background job that
 * removes tracks in chunks of 200. Filters gather matching tracks and pass one match to the single
 * path and several to the job path. The class also tags and moves files, converts WAV to AIFF, and
 * saves or reloads settings, re-initialising AutoSync each time the settings object changes.
 * CloseApplication runs the shutdown checks and confirmations before CleanupApplication persists
 * every manager and may install an update. The Facebook methods tie a Facebook login to a profile
 * id kept in the settings, and SetDebugging switches log4net between DEBUG and WARN.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using System.Threading;
using Core.ActionTracking;
using HtmlAgilityPack;
using APICommon.Common;
using log4net.Core;
using log4net.Repository;
using Core.WebDialog;
using Core.AutoSync;
using Core.InAppMessaging;

namespace Core
{
    public partial class ApplicationLogic
    {
        #region Playlist (was 'ToListen')

        /// <summary>
        /// Marks the playlist as the active list before playback starts, so SkipCurrentTrack and
        /// other callers of GetActiveTrackList reach the playlist manager, then turns on continuous
        /// play for the playlist's player.
        /// </summary>
        public void PlayFromPlaylistTrack(DLL_Track trackToPlayFrom)
        {
            SetActiveTrackList(TrackListType.Playlist);
            _playlistManager.PlayFromTrack(trackToPlayFrom);
            SetContinuousPlay(_playlistManager.GetPlayer(), true);
        }

        #endregion
        #region Shortlist (was 'ListenedTo')

        /// <summary>
        /// Steps the shortlist back one track and turns on continuous play for its player. Only
        /// then is the shortlist marked as the active list, so code that runs during the play call
        /// still sees the list that was active before.
        /// </summary>
        public void PlayPreviousShortlistTrack()
        {
            _shortlistManager.PlayPreviousTrack();
            SetContinuousPlay(_shortlistManager.GetPlayer(), true);
            SetActiveTrackList(TrackListType.Shortlist);
        }

        public void PlayNextShortlistTrack()
        {
            // The DontStreamPlayback flag is read through LockedAppSettingManager, with the
            // current _appSettings value passed alongside the key. The other boolean arguments are
            // fixed constants here, and fast listen is passed as IsFastListenEnabled() reports it.
            _shortlistManager.PlayNextTrack(IsFastListenEnabled(), false, false, false, (bool)LockedAppSettingManager.GetAppSetting("DontStreamPlayback", _appSettings.DontStreamPlayback), false);
            SetContinuousPlay(_shortlistManager.GetPlayer(), true);
            SetActiveTrackList(TrackListType.Shortlist);
        }

        #endregion
        #region Track play

        /// <summary>
        /// Same order as the previous and next methods: start playback from the given track, enable
        /// continuous play, then mark the shortlist active.
        /// </summary>
        public void PlayFromShortlistTrack(DLL_Track trackToPlayFrom)
        {
            _shortlistManager.PlayFromTrack(trackToPlayFrom);
            SetContinuousPlay(_shortlistManager.GetPlayer(), true);
            SetActiveTrackList(TrackListType.Shortlist);
        }

        #endregion
        #region Skip

        /// <summary>
        /// _skippingCurrentTrack is true only while the manager's skip call runs, so code reached
        /// from inside that call can tell through IsSkippingCurrentTrack that the track is ending
        /// because of a skip.
        /// </summary>
        public void SkipCurrentTrack(int skipPercent)
        {
            _skippingCurrentTrack = true;
            // Any active list other than Shortlist sends the skip to the playlist manager.
            if (GetActiveTrackList().Equals(TrackListType.Shortlist))
            {
                _shortlistManager.SkipPlayingTrack(skipPercent);
            }
            else
            {
                _playlistManager.SkipPlayingTrack(skipPercent);
            }
            _skippingCurrentTrack = false;
        }

        public bool IsSkippingCurrentTrack()
        {
            return _skippingCurrentTrack;
        }

        #endregion
        #region Playlist (was ''To Listen') / shortlist (was 'ListenedTo') track add/remove

        /// <summary>
        /// Copies a playlist track into the shortlist and returns true only when trackToLike is
        /// non-null and AddTrackToList accepts it. When the manager refuses the track, nothing is
        /// logged, raised, saved as an action or queued for AutoSync, and the method returns false.
        /// </summary>
        public bool LikePlaylistTrack(DLL_Track trackToLike, bool recordForAutoSync)
        {
            if (trackToLike != null)
            {
                if (_shortlistManager.AddTrackToList(trackToLike))
                {
                    LogWriter.Debug("Liked track Artist[" + trackToLike.Artist + "] Title[" + trackToLike.Title + "]");

                    RaiseTrackLikedEvent(trackToLike);

                    // The add is saved through ActionManager on every successful like, whether or
                    // not AutoSync recording was asked for.
                    ActionManager.SaveAddToShortlistAction(trackToLike);

                    // AutoSync hears of the like only when the caller asks; the current-track path
                    // asks, and callers that already reflect a synced change can pass false.
                    if (recordForAutoSync)
                    {
                        LogWriter.Debug("Recording liked track for AutoSync Artist[" + trackToLike.Artist + "] Title[" + trackToLike.Title + "]");
                        AutoSyncManager.RecordTrackAddedToList(trackToLike, TrackListType.Shortlist);
                    }
                    RaiseShowNotificationMessageEvent(NotificationMessage.TrackAddedToShortlist, "Track added to shortlist");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Likes whatever the playlist manager reports as playing, always with AutoSync recording
        /// on. When nothing is playing, LikePlaylistTrack receives null and returns false.
        /// </summary>
        public bool LikeCurrentPlaylistTrack()
        {
            return LikePlaylistTrack(_playlistManager.GetPlayingTrack(), true);
        }

        /// <summary>
        /// With getUserConfirmation false the track is removed without a dialog. Otherwise only a
        /// Yes answer continues. The per-track event and the playlist-changed event fire only when
        /// the manager reports that it removed the track.
        /// </summary>
        public void RemoveTrackFromPlaylist(DLL_Track trackToRemove, bool getUserConfirmation, bool recordForAutoSync)
        {
            if (trackToRemove != null)
            {
                if (!getUserConfirmation || RaiseShowMessageEvent("Confirm remove", "Are you sure you want to remove \"" + trackToRemove.Title + "\" from your playlist?", MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                {
                    LogWriter.Debug("Removing track from playlist [" + trackToRemove.Title + "]");

                    if (_playlistManager.RemoveTrackFromList(trackToRemove, recordForAutoSync))
                    {
                        LogWriter.Debug("Removing track from playlist GUI [" + trackToRemove.Title + "]");

                        if (TrackRemovedFromPlaylistEvent != null)
                        {
                            TrackRemovedFromPlaylistEvent(trackToRemove);
                        }

                        RaisePlaylistChangedEvent();
                    }
                }
            }
        }

        /// <summary>
        /// The multi-track path does nothing on a null or empty list, or while
        /// BackgroundJobManager.IsProcessing(true) reports a running job. The removal itself runs
        /// as a background job; the lambda captures the caller's list object rather than a copy.
        /// </summary>
        public void RemoveTracksFromPlaylist(List<DLL_Track> tracksToRemove, bool getUserConfirmation, bool recordForAutoSync)
        {
            if (tracksToRemove != null)
            {
                if (tracksToRemove.Count > 0 && !BackgroundJobManager.IsProcessing(true))
                {
                    if (!getUserConfirmation || RaiseShowMessageEvent("Confirm remove", "Are you sure you want to remove " + tracksToRemove.Count + " tracks from your playlist?", MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                    {
                        // The job runs RemoveTracksFromPlaylistInBackground with the same list and
                        // flag captured here.
                        ThreadStart ts = new ThreadStart(() => RemoveTracksFromPlaylistInBackground(tracksToRemove, recordForAutoSync));
                        BackgroundJobManager.StartJob(ts, string.Format("Removing {0} tracks from playlist", tracksToRemove.Count), true);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the background job. Tracks are collected and handed to RemoveTracksFromList in
        /// chunks of 200 rather than one by one, while the progress bar advances per track. The job
        /// is closed with the finish, pause and cleanup calls at the end.
        /// </summary>
        private void RemoveTracksFromPlaylistInBackground(List<DLL_Track> tracksToRemove, bool recordForAutoSync)
        {
            // Built with the same format string and count as the name passed to StartJob, so the
            // GUI updates carry the job's own name.
            string JobName = string.Format("Removing {0} tracks from playlist", tracksToRemove.Count);
            #region set initial progress
            BackgroundJobManager.UpdateGUIForJobState(JobName, 0, false);    // 0%
            #endregion

            // Percent per track. With 4 tracks the increment is 25 and progress reads 25, 50, 75,
            // 100. The count is never zero here, because the caller starts no job for an empty
            // list.
            float increment = (100f / tracksToRemove.Count);
            float progress = 0;
            List<DLL_Track> tracksRemovedFromPlaylistThisIteration = new List<DLL_Track>();

            #region remove tracks
            foreach (DLL_Track currTrack in tracksToRemove)
            {
                #region remove from playlist list and tracker
                progress += increment;

                tracksRemovedFromPlaylistThisIteration.Add(currTrack);

                // Flushes each full chunk. With 450 tracks the manager is called after the 200th
                // and the 400th track inside the loop.
                if (tracksRemovedFromPlaylistThisIteration.Count >= 200)
                {
                    _playlistManager.RemoveTracksFromList(tracksRemovedFromPlaylistThisIteration, recordForAutoSync);
                    tracksRemovedFromPlaylistThisIteration.Clear();
                }

                BackgroundJobManager.UpdateGUIForJobState(JobName, (int)progress, false);
                #endregion
            }

            // Flushes the part of the last chunk left over; in the 450-track example these are the
            // last 50 tracks.
            if (tracksRemovedFromPlaylistThisIteration.Count > 0)
            {
                _playlistManager.RemoveTracksFromList(tracksRemovedFromPlaylistThisIteration, recordForAutoSync);
                tracksRemovedFromPlaylistThisIteration.Clear();
            }
            #endregion

            // The removed and changed events fire once for the whole list, after every chunk has
            // been handed over, and carry the list as requested rather than what each chunk call
            // returned.
            RaiseTracksRemovedFromPlaylistEvent(tracksToRemove);
            RaisePlaylistChangedEvent();

            // Closes the job in order: show it finished, pause, then release it through
            // CleanupJob.
            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();
        }

        /// <summary>
        /// Like the other filter methods, this compares with an exact, case-sensitive Equals. One
        /// match goes through the single-track path and more than one through the background job;
        /// both ask the user to confirm and do not record for AutoSync. No match does nothing.
        /// </summary>
        public void RemoveTracksFromPlaylistByLabel(string labelKey)
        {
            List<DLL_Track> tracksToRemove = new List<DLL_Track>();

            foreach (DLL_Track currTrack in _playlistManager.GetTrackList())
            {
                if (currTrack.PublishingLabel.Equals(labelKey))
                {
                    tracksToRemove.Add(currTrack);
                }
            }

            if (tracksToRemove.Count == 1)
            {
                RemoveTrackFromPlaylist(tracksToRemove[0], true, false);
            }
            else if (tracksToRemove.Count > 1)
            {
                RemoveTracksFromPlaylist(tracksToRemove, true, false);
            }
        }

        /// <summary>
        /// Same filter pattern as the label filter, matching on the Artist field.
        /// </summary>
        public void RemoveTracksFromPlaylistByArtist(string artistKey)
        {
            List<DLL_Track> tracksToRemove = new List<DLL_Track>();

            foreach (DLL_Track currTrack in _playlistManager.GetTrackList())
            {
                if (currTrack.Artist.Equals(artistKey))
                {
                    tracksToRemove.Add(currTrack);
                }
            }

            if (tracksToRemove.Count == 1)
            {
                RemoveTrackFromPlaylist(tracksToRemove[0], true, false);
            }
            else if (tracksToRemove.Count > 1)
            {
                RemoveTracksFromPlaylist(tracksToRemove, true, false);
            }
        }

        public void RemoveTracksFromPlaylistByGenre(string genreKey)
        {
            List<DLL_Track> tracksToRemove = new List<DLL_Track>();

            // Only tracks whose one and only genre equals the key are removed. A track with genres
            // ["House"] goes for "House", but ["House", "Techno"] stays.
            foreach (DLL_Track currTrack in _playlistManager.GetTrackList())
            {
                if (currTrack.Genres.Count == 1 && currTrack.Genres[0].Equals(genreKey))
                {
                    tracksToRemove.Add(currTrack);
                }
            }

            if (tracksToRemove.Count == 1)
            {
                RemoveTrackFromPlaylist(tracksToRemove[0], true, false);
            }
            else if (tracksToRemove.Count > 1)
            {
                RemoveTracksFromPlaylist(tracksToRemove, true, false);
            }
        }

        /// <summary>
        /// The age key must be one of the fixed phrases below; any other key matches no track.
        /// Every cutoff is measured from DateTime.Today, which is midnight, and uses strict
        /// comparisons.
        /// </summary>
        public void RemoveTracksFromPlaylistByAge(string ageKey)
        {
            List<DLL_Track> tracksToRemove = new List<DLL_Track>();
            bool removeTrack;

            foreach (DLL_Track currTrack in _playlistManager.GetTrackList())
            {
                removeTrack = false;

                switch (ageKey)
                {
                    // Strictly after today's midnight. A release date that is exactly today at
                    // 00:00 stays.
                    case "in the future":
                        if (currTrack.ReleaseDate > DateTime.Today)
                        {
                            removeTrack = true;
                        }
                        break;
                    // On the 15th the cutoff is the 8th at 00:00. A release on the 7th is removed;
                    // a release on the 8th at 00:00 stays.
                    case "older than a week":
                        if (currTrack.ReleaseDate < DateTime.Today.AddDays(-7))
                        {
                            removeTrack = true;
                        }
                        break;
                    case "older than 2 weeks":
                        if (currTrack.ReleaseDate < DateTime.Today.AddDays(-14))
                        {
                            removeTrack = true;
                        }
                        break;
                    // AddMonths keeps the day of the month where it can. On 31 March the cutoff is
                    // 28 or 29 February, depending on the year.
                    case "older than a month":
                        if (currTrack.ReleaseDate < DateTime.Today.AddMonths(-1))
                        {
                            removeTrack = true;
                        }
                        break;
                    case "older than 3 months":
                        if (currTrack.ReleaseDate < DateTime.Today.AddMonths(-3))
                        {
                            removeTrack = true;
                        }
                        break;
                    case "older than 6 months":
                        if (currTrack.ReleaseDate < DateTime.Today.AddMonths(-6))
                        {
                            removeTrack = true;
                        }
                        break;
                    default:
                        break;
                }

                if (removeTrack)
                {
                    tracksToRemove.Add(currTrack);
                }
            }

            if (tracksToRemove.Count == 1)
            {
                RemoveTrackFromPlaylist(tracksToRemove[0], true, false);
            }
            else if (tracksToRemove.Count > 1)
            {
                RemoveTracksFromPlaylist(tracksToRemove, true, false);
            }
        }

        /// <summary>
        /// The bucket names are fixed strings, and an unknown key removes nothing. The ranges are
        /// inclusive at both ends: 100 falls in "70 to 100" and 101 in "101 to 110".
        /// </summary>
        public void RemoveTracksFromPlaylistByBpm(string bpmKey)
        {
            List<DLL_Track> tracksToRemove = new List<DLL_Track>();
            bool removeTrack;

            foreach (DLL_Track currTrack in _playlistManager.GetTrackList())
            {
                removeTrack = false;

                switch (bpmKey)
                {
                    // Requires Bpm > 0, so tracks with a BPM of 0 are never removed by this
                    // bucket.
                    case "less 70 BPM":
                        if (currTrack.Bpm > 0 && currTrack.Bpm < 70)
                        {
                            removeTrack = true;
                        }
                        break;
                    case "70 to 100 BPM":
                        if (currTrack.Bpm >= 70 && currTrack.Bpm <= 100)
                        {
                            removeTrack = true;
                        }
                        break;
                    case "101 to 110 BPM":
                        if (currTrack.Bpm >= 101 && currTrack.Bpm <= 110)
                        {
                            removeTrack = true;
                        }
                        break;
                    case "111 to 120 BPM":
                        if (currTrack.Bpm >= 111 && currTrack.Bpm <= 120)
                        {
                            removeTrack = true;
                        }
                        break;
                    case "121 to 130 BPM":
                        if (currTrack.Bpm >= 121 && currTrack.Bpm <= 130)
                        {
                            removeTrack = true;
                        }
                        break;
                    case "131 to 140 BPM":
                        if (currTrack.Bpm >= 131 && currTrack.Bpm <= 140)
                        {
                            removeTrack = true;
                        }
                        break;
                    // Strictly above 140; a track at exactly 140 belongs to the "131 to 140"
                    // bucket.
                    case "over 140 BPM":
                        if (currTrack.Bpm > 140)
                        {
                            removeTrack = true;
                        }
                        break;
                    default:
                        break;
                }

                if (removeTrack)
                {
                    tracksToRemove.Add(currTrack);
                }
            }

            if (tracksToRemove.Count == 1)
            {
                RemoveTrackFromPlaylist(tracksToRemove[0], true, false);
            }
            else if (tracksToRemove.Count > 1)
            {
                RemoveTracksFromPlaylist(tracksToRemove, true, false);
            }
        }

        /// <summary>
        /// Only tracks with exactly one source are candidates, and the match is on that source's
        /// Source field. Tracks found through several sources are kept.
        /// </summary>
        public void RemoveTracksFromPlaylistBySource(string sourceKey)
        {
            List<DLL_Track> tracksToRemove = new List<DLL_Track>();

            foreach (DLL_Track currTrack in _playlistManager.GetTrackList())
            {
                if (currTrack.Sources.Count == 1 && currTrack.Sources[0].Source.Equals(sourceKey))
                {
                    tracksToRemove.Add(currTrack);
                }
            }
            if (tracksToRemove.Count == 1)
            {
                RemoveTrackFromPlaylist(tracksToRemove[0], true, false);
            }
            else if (tracksToRemove.Count > 1)
            {
                RemoveTracksFromPlaylist(tracksToRemove, true, false);
            }
        }

        /// <summary>
        /// Unlike the playlist version, this removes tracks one at a time on the calling thread. It
        /// does not check for a running background job and raises no list-changed event. The
        /// per-track event fires only for tracks the manager reports as removed.
        /// </summary>
        public void RemoveTracksFromShortlist(List<DLL_Track> tracksToRemove, bool getUserConfirmation, bool recordForAutoSync)
        {
            if (tracksToRemove != null)
            {
                if (tracksToRemove.Count > 0)
                {
                    if (!getUserConfirmation || RaiseShowMessageEvent("Confirm remove", "Are you sure you want to remove " + tracksToRemove.Count + " tracks from your shortlist?", MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                    {
                        foreach (var currTrack in tracksToRemove)
                        {
                            LogWriter.Debug("Removing track from shortlist [" + currTrack.Title + "]");
                            if (_shortlistManager.RemoveTrackFromList(currTrack, recordForAutoSync))
                            {
                                LogWriter.Debug("Removing track from shortlist GUI [" + currTrack.Title + "]");

                                if (TrackRemovedFromShortlistEvent != null)
                                {
                                    TrackRemovedFromShortlistEvent(currTrack);
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Refuses with a warning only while a background job named "RecheckPrices" is running;
        /// other jobs do not block. forceRemove skips the confirmation dialog, not that job check.
        /// </summary>
        public void RemoveTrackFromShortlist(DLL_Track trackToRemove, bool forceRemove, bool recordForAutoSync)
        {
            if (trackToRemove != null)
            {
                if (BackgroundJobManager.IsProcessing(false))
                {
                    if (BackgroundJobManager.JobName.Equals("RecheckPrices"))
                    {
                        RaiseShowMessageEvent("Warning", "Can't remove tracks from the Shortlist while rechecking prices, cancel rechecking prices before trying to remove tracks", MessageType.Warning, MessageButtons.OK);
                        return;
                    }
                }
                if (forceRemove || RaiseShowMessageEvent("Confirm remove", "Are you sure you want to remove \"" + trackToRemove.Title + "\" from your shortlist?", MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                {
                    DoRemoveTrackFromShortlist(trackToRemove, recordForAutoSync);
                }
            }
        }

        /// <summary>
        /// Removes the track with no job check and no dialog and returns the manager's result.
        /// Title is read for logging before anything else, so trackToRemove must not be null.
        /// </summary>
        internal bool DoRemoveTrackFromShortlist(DLL_Track trackToRemove, bool recordForAutoSync)
        {
            LogWriter.Debug("Removing track from shortlist [" + trackToRemove.Title + "]");

            if (_shortlistManager.RemoveTrackFromList(trackToRemove, recordForAutoSync))
            {
                LogWriter.Debug("Removing track from shortlist GUI [" + trackToRemove.Title + "]");

                if (TrackRemovedFromShortlistEvent != null)
                {
                    TrackRemovedFromShortlistEvent(trackToRemove);
                }
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Tags the file, then moves it into postTagMoveLocation when one is given; an empty
        /// location leaves the file where it is. The result is true once tagging completes without
        /// an exception. A failure to create the folder or move the file is only logged and still
        /// returns true, while an exception from tagging returns false.
        /// </summary>
        public static bool TagFile(string pathToFile, TrackTAGS tagsToSet, string postTagMoveLocation)
        {
            bool ret = false;
            try
            {
                Tagging.PrepareAndTagFile(pathToFile, tagsToSet);

                if (!string.IsNullOrEmpty(postTagMoveLocation))
                {
                    LogWriter.Debug("Moving tagged file from [" + pathToFile + "] to Directory[" + postTagMoveLocation + "]");

                    string filename = Path.GetFileName(pathToFile);
                    if (!string.IsNullOrEmpty(filename))
                    {
                        LogWriter.Debug("Target filename [" + filename + "]");

                        if (!string.IsNullOrEmpty(postTagMoveLocation))
                        {
                            // If creating the folder fails, the error is logged and the Exists
                            // check below skips the move.
                            if (!Directory.Exists(postTagMoveLocation))
                            {
                                try
                                {
                                    Directory.CreateDirectory(postTagMoveLocation);
                                }
                                catch (Exception ex)
                                {
                                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed creating directory [" + postTagMoveLocation + "] to move files after tagging"));
                                }
                            }

                            if (Directory.Exists(postTagMoveLocation))
                            {
                                string tagToMoveTo = Path.Combine(postTagMoveLocation, filename);

                                LogWriter.Debug("Target filepath [" + tagToMoveTo + "]");

                                try
                                {
                                    // File.Move throws when the destination already exists, so an
                                    // older file of the same name is deleted first.
                                    if (File.Exists(tagToMoveTo))
                                    {
                                        LogWriter.Debug("Target file exists deleting");
                                        File.Delete(tagToMoveTo);
                                    }
                                    File.Move(pathToFile, tagToMoveTo);

                                    LogWriter.Debug("File moved");
                                }
                                catch (Exception ex)
                                {
                                    LogWriter.Error("Failed moving file [" + pathToFile + "] after tagging to [" + tagToMoveTo + "] " + ErrorHandler.ExtractExceptionInfo(ex));
                                }
                            }
                        }
                    }
                }
                ret = true;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex));
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Drops the last four characters, the ".wav" extension for a usual name, and appends
        /// ".aiff". For "C:\music\a.wav" this gives "C:\music\a.aiff" before MakeFilepathSafe runs.
        /// Returns the new path, or null when the conversion throws.
        /// </summary>
        public string ConvertWavToAiff(string wavFilepath)
        {
            string aiffFilepath = wavFilepath.Substring(0, wavFilepath.Length - 4);
            aiffFilepath = StringHelper.MakeFilepathSafe(aiffFilepath + ".aiff");

            LogWriter.Debug("Converting Wav[" + wavFilepath + "] to Aiff[" + aiffFilepath + "]");
            try
            {
                _audioConverter.ConvertWavToAiff(wavFilepath, aiffFilepath);
                // The WAV is deleted only after ConvertWavToAiff returns without an exception, and
                // only when DeleteOriginalFileAfterConversion is set.
                if (_appSettings.DeleteOriginalFileAfterConversion)
                {
                    File.Delete(wavFilepath);
                }
                return aiffFilepath;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed converting file [" + wavFilepath + "] to [" + aiffFilepath + "]"));
            }
            return null;
        }

        #region Preloading
        /// <summary>
        /// Lets each list manager check the preloaded tracks it holds.
        /// </summary>
        private void ValidatePreloads()
        {
            _playlistManager.ValidatePreloadedTracks();
            _shortlistManager.ValidatePreloadedTracks();
        }
        #endregion

        #region Settings

        /// <summary>
        /// Writes the settings object held now through the data access manager.
        /// </summary>
        public void SaveApplicationSettings()
        {
            _dataAccessManager.SaveApplicationSettings(_appSettings);
        }

        /// <summary>
        /// Replaces the settings object and re-initialises AutoSync with it before saving, so
        /// AutoSync never keeps working from the settings object that was just replaced.
        /// </summary>
        public void SetAndSaveApplicationSettings(DLL_Settings applicationSettings)
        {
            _appSettings = applicationSettings;
            AutoSyncManager.Initialise(this, _appSettings, _envSettings);
            SaveApplicationSettings();
        }

        /// <summary>
        /// Reads settings back from storage and re-initialises AutoSync with them. Nothing is saved
        /// here.
        /// </summary>
        public void ReloadApplicationSettings()
        {
            _appSettings = _dataAccessManager.LoadApplicationSettings();
            AutoSyncManager.Initialise(this, _appSettings, _envSettings);
        }

        internal void ReloadLastFetchTimes()
        {
            _datasourceManager.ReloadLastFetchTimes();
        }

        internal void ReloadSupressedGenres()
        {
            _datasourceManager.ReloadSupressedGenres();
        }

        internal void ReloadDatasourceSettings()
        {
            _datasourceManager.ReloadDatasourceSettings();
        }
        #endregion

        #region CleanupApplication

        /// <summary>
        /// Returns false and keeps the app open while a background job or an AutoSync poll is
        /// running, when the user chooses to send feedback, or when the user answers No to the exit
        /// prompt. When an update is set to install on exit, both the feedback prompt and the
        /// confirmation are skipped. CleanupApplication runs only after every check has passed, and
        /// then true is returned.
        /// </summary>
        public bool CloseApplication()
        {
            #region Some things shouldn't lose data
            #region do not close while processing
            if (BackgroundJobManager.IsProcessing(false))
            {
                RaiseShowMessageEvent("Wait for job", "Please wait for background job to finish before exiting", MessageType.Warning, MessageButtons.OK);
                return false;
            }

            if (AutoSyncManager.PollInProgress())
            {
                RaiseShowMessageEvent("AutoSync", "AutoSync is running, please wait for it to finish before exiting", MessageType.Warning, MessageButtons.OK);
                return false;
            }

            #endregion
            if (!_installUpdateOnExit)
            {
                // The feedback prompt appears only when HasApplicationRunBefore and
                // FeedbackSentRecently are both false. A Yes opens the feedback dialog and cancels
                // the exit.
                if (!HasApplicationRunBefore() && !FeedbackSentRecently())
                {
                    if (RaiseShowMessageEvent("Feedback", "I pay attention to all feedback and it's very easy for you to send it anonymously.\n\nPlease leave some feedback before you leave so I can improve Sollavan?", MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
                    {
                        OpenSendFeedbackDialog();
                        return false;
                    }
                }

                // Warns about unsent changes only when AutoSync is active and its local queue
                // holds at least one item; otherwise it asks the plain exit question.
                string msg = (AutoSyncManager.AutoSyncActive && (AutoSyncManager.LocalQueueCount > 0)) ?
                             "There are local changes which haven't been synchronised, are you sure you want to shut down without synchronising first?" :
                             "Are you sure you want to exit?";
                if (RaiseShowMessageEvent("Confirm", msg, MessageType.Question, MessageButtons.YesNo) == MessageResult.No)
                {
                    return false;
                }
            }
            
            #endregion
            #region shutdown
            CleanupApplication();
            #endregion

            return true;
        }
        #region update job controls
        /// <summary>
        /// Both helpers raise their event only when a handler is attached, so cleanup also runs
        /// with no GUI listening.
        /// </summary>
        private void DoJobFrameUpdate(string message, int progress, JobActionResult jobActionResult, bool showCancelButton)
        {
            if (JobFrameUpdateEvent != null)
            {
                JobFrameUpdateEvent(message, progress, jobActionResult, showCancelButton);
            }
        }

        private void DoCleanupProgressUpdate(int progress, JobActionResult jobActionResult)
        {
            if (CleanupProgressEvent != null)
            {
                CleanupProgressEvent(progress, jobActionResult);
            }
        }
        #endregion

        /// <summary>
        /// Listened tracks are cleared from memory and from the data store first, so the playlist
        /// persisted below no longer holds them. bApplicationHasRunBefore is set before the
        /// settings are saved, so the flag is stored. The update is installed last, after
        /// everything has been persisted, and any message it returns is shown as an error.
        /// </summary>
        private void CleanupApplication()
        {
            DoJobFrameUpdate("Cleaning up..", 0, JobActionResult.Success, false);

            _playlistManager.ClearListenedTracks();
            _dataAccessManager.RemoveListenedTracksFromPlaylist();

            _appSettings.bApplicationHasRunBefore = true;
            DoCleanupProgressUpdate(10, JobActionResult.Success);
            #region persist
            DoCleanupProgressUpdate(9, JobActionResult.Success);
            DoCleanupProgressUpdate(10, JobActionResult.Success);

            _trackHistoryManager.CleanupTrackHistory();

            // Each manager writes its own state; the settings are saved after them.
            _playlistManager.Persist();
            _shortlistManager.Persist();
            _filterManager.Persist();
            _datasourceManager.Persist();

            _facebookManager.SaveState();

            _dataAccessManager.SaveApplicationSettings(_appSettings);

            DoCleanupProgressUpdate(20, JobActionResult.Success);
            #endregion
            #region credentials
            DoCleanupProgressUpdate(19, JobActionResult.Success);
            DoCleanupProgressUpdate(20, JobActionResult.Success);
            #endregion

            #region housekeeping
            // Housekeeping is skipped when an update is about to be installed.
            if (!_installUpdateOnExit)
            {
                Housekeeping(true);
            }
            #endregion

            #region Chat
            ChatManager.Cleanup();
            #endregion

            CleanupLegacyPaths();

            DoCleanupProgressUpdate(100, JobActionResult.Success);

            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();

            #region do update
            if (_installUpdateOnExit)
            {
                string exitMsg = _updateManager.InstallUpdate();
                if (!string.IsNullOrEmpty(exitMsg))
                {
                    RaiseShowMessageEvent("Update", exitMsg, MessageType.Error, MessageButtons.OK);
                }
            }
            #endregion

            LogWriter.Info("Sollavan shutdown");
        }
        #endregion

        /// <summary>
        /// Deletes files in the preload folder that no preloaded track in either list points to. It
        /// returns early when the folder is unset or missing, or while TrackListsAreDisplayingView
        /// is true. The step amount is spread evenly over the files, and an initialProgressAmount
        /// of -1 turns off progress reports. For example, a step of 10 starting at 20 over 4 files
        /// adds 2.5 per file and reports 22, 25, 27 and 30 after truncation.
        /// </summary>
        public void CleanupPreloads(double progressStepAmountToDivide, double initialProgressAmount)
        {
            if (string.IsNullOrEmpty(_envSettings.PreloadDirectory) || !Directory.Exists(_envSettings.PreloadDirectory))
            {
                return;
            }

            if (TrackListsAreDisplayingView())
            {
                return;
            }

            string[] previewFiles = Directory.GetFiles(_envSettings.PreloadDirectory);

            if (progressStepAmountToDivide > 0
                && previewFiles.Length > 0)
            {
                progressStepAmountToDivide = progressStepAmountToDivide / previewFiles.Length;
            }

            List<DLL_Track> preloadedTracks = new List<DLL_Track>();
            // The preloaded tracks of both lists are merged, so a file used by either list is
            // kept.
            preloadedTracks.AddRange(_playlistManager.GetPreloadedTracks());
            preloadedTracks.AddRange(_shortlistManager.GetPreloadedTracks());

            bool isReferenced;
            foreach (string fileInfo in previewFiles)
            {
                isReferenced = false;
                foreach (var trackInfo in preloadedTracks)
                {
                    // An exact string match between the full path from GetFiles and
                    // PreloadedPreviewURL. A path stored in any other form does not count as a
                    // reference.
                    if (trackInfo.PreloadedPreviewURL.Equals(fileInfo))
                    {
                        isReferenced = true;
                        break;
                    }
                }

                if (!isReferenced)
                {
                    #region clean up stale files
                    try
                    {
                        File.Delete(fileInfo);
                        LogWriter.Debug("Cleaned unreferenced preload file [" + fileInfo + "]");
                    }
                    catch (Exception)
                    {
                        LogWriter.Error("Failed cleaning unreferenced preload file [" + fileInfo + "]");
                    }
                    #endregion
                }

                // Any value above -1 enables reporting, so a start of 0 still reports progress.
                if (initialProgressAmount > -1)
                {
                    initialProgressAmount += progressStepAmountToDivide;
                    DoCleanupProgressUpdate((int)initialProgressAmount, JobActionResult.Success);
                }
            }
        }

        /// <summary>
        /// Same sweep as CleanupPreloads, but for the cover art folder. A file is kept when its
        /// name without extension equals MakeCoverArtFilename for any track in either list, so
        /// "x.jpg" survives if some track maps to "x".
        /// </summary>
        public void CleanupCoverArt(double progressStepAmountToDivide, double initialProgressAmount)
        {
            if (string.IsNullOrEmpty(_envSettings.CoverArtDirectory) || !Directory.Exists(_envSettings.CoverArtDirectory))
            {
                return;
            }

            if (TrackListsAreDisplayingView())
            {
                return;
            }

            string[] coverArtFiles = Directory.GetFiles(_envSettings.CoverArtDirectory);

            if (progressStepAmountToDivide > 0
                && coverArtFiles.Length > 0)
            {
                progressStepAmountToDivide = progressStepAmountToDivide / coverArtFiles.Length;
            }

            List<DLL_Track> tracksWithPotentialCoverArt = new List<DLL_Track>();
            // Every track in both lists is checked, not only those with a preload.
            tracksWithPotentialCoverArt.AddRange(_playlistManager.GetTrackList());
            tracksWithPotentialCoverArt.AddRange(_shortlistManager.GetTrackList());

            bool isReferenced;
            string coverArtKeyFromFile;
            foreach (string fileInfo in coverArtFiles)
            {
                isReferenced = false;
                coverArtKeyFromFile = Path.GetFileNameWithoutExtension(fileInfo);
                foreach (var trackInfo in tracksWithPotentialCoverArt)
                {
                    if (StringHelper.MakeCoverArtFilename(trackInfo).Equals(coverArtKeyFromFile))
                    {
                        isReferenced = true;
                        break;
                    }
                }

                if (!isReferenced)
                {
                    #region clean up stale files
                    try
                    {
                        File.Delete(fileInfo);
                        LogWriter.Debug("Cleaned unreferenced cover art file [" + fileInfo + "]");
                    }
                    catch (Exception)
                    {
                        LogWriter.Error("Failed cleaning unreferenced cover art file [" + fileInfo + "]");
                    }
                    #endregion
                }

                if (initialProgressAmount > -1)
                {
                    initialProgressAmount += progressStepAmountToDivide;
                    DoCleanupProgressUpdate((int)initialProgressAmount, JobActionResult.Success);
                }
            }
        }

        #region Facebook

        #region Urls

        /// <summary>
        /// The fan page address comes from the Facebook manager; the other pages below return
        /// values held by this class.
        /// </summary>
        public string GetFacebookSollavanFanPageUrl()
        {
            return _facebookManager.GetFanpageUrl();
        }

        public string GetSupportPageUrl()
        {
            return SupportPageURL;
        }

        public string GetPrivacyPolicyPageUrl()
        {
            return PrivacyPolicyPageURL;
        }

        public string GetTermsAndConditionsPageUrl()
        {
            return TermsAndConditionsPageURL;
        }

        public string GetEULAPageUrl()
        {
            return EULAPageURL;
        }
        #endregion

        /// <summary>
        /// Delegates to the Facebook manager, which decides whether the URL is its cancel-login
        /// address.
        /// </summary>
        public bool URLIsFacebookCancelLoginUrl(string url)
        {
            return _facebookManager.URLIsFacebookCancelLoginUrl(url);
        }

        /// <summary>
        /// Uses the Facebook identity to log in to the account service and stores the profile id it
        /// returns. Returns false when Facebook is not connected or the service returns -1. In both
        /// cases the same warning is logged, even when Facebook is connected.
        /// </summary>
        private bool DoSollavanLoginUsingFacebook()
        {
            LogWriter.Debug("Attempting Login to DaldaTec using Facebook");

            if (_facebookManager.IsConnected())
            {
                int profileId = APICommon.Login.DaldaTecLoginManager.LoginWithFacebook(_facebookManager.GetUserId(), _facebookManager.GetUsersName(), _facebookManager.GetUsersEmailAddress(), _appSettings.ApplicationInstanceId, _appSettings.ProfileId);
                if (profileId > -1)
                {
                    // A stored id of -1 means no earlier profile, so a first login never turns off
                    // AutoSync. It is switched off only when a different known profile is replaced
                    // while AutoSync is active.
                    if (_appSettings.ProfileId > -1
                        && profileId != _appSettings.ProfileId
                        && AutoSyncManager.AutoSyncActive)
                    {
                        ToggleAutoSyncState(MessageResult.Cancel);

                        RaiseShowMessageEvent("AutoSync", "You've logged in with a different profile.\n\nAutoSync has been switched off so future sync messages don't get sent to the wrong profile.\n\nPlease log back in with your original profile then switch AutoSync back on if you want to keep your devices in sync.", MessageType.Warning, MessageButtons.OK);
                    }
                    _appSettings.ProfileId = profileId;
                    return true;
                }
            }

            LogWriter.Warn("Can't log into DaldaTec using Facebook as not logged into Facebook");
            return false;
        }

        /// <summary>
        /// Opens a web dialog at the Facebook login URL. LoginToFacebook is meant to receive the
        /// response data that the dialog's FacebookLogin action produces.
        /// </summary>
        public void ConnectToFacebook()
        {
            RaiseOpenWebDialogEvent(new WebDialogSpec()
            {
                URL = _facebookManager.GetLoginUrl(),
                Action = WebDialogActions.FacebookLogin,
                Title = "Connect Sollavan to Facebook"
            });
        }

        /// <summary>
        /// Opens a logout web dialog with empty post data; PerformFacebookDisconnect then clears
        /// the local state.
        /// </summary>
        public void DisconnectFromFacebook()
        {
            RaiseOpenWebDialogEvent(new WebDialogSpec()
            {
                URL = _facebookManager.GetLogoutUrl(),
                Action = WebDialogActions.FacebookLogout,
                PostData = ""
            });
        }

        /// <summary>
        /// Returns false without clearing anything when the response does not look like a login. A
        /// Facebook login whose account login then fails clears both logins. A failed Facebook
        /// login also clears them and adds extra advice when the error code is "MissingEmail".
        /// </summary>
        public bool LoginToFacebook(string responseData)
        {
            if (_facebookManager.LoginIsLikely(responseData))
            {
                FacebookLoginResult loginResult = _facebookManager.PerformLogin(responseData);
                if (loginResult.LoginSuccessful)
                {
                    bool success = DoSollavanLoginUsingFacebook();

                    // Version information is collected whether or not the account login succeeded.
                    CollectAndExposeDetailedVersionInformation();

                    if (!success)
                    {
                        ClearFacebookAndSollavanLogin();
                    }
                    else
                    {
                        RaiseAccountConnectionStateChangedEvent();

                        RaiseShowMessageEvent("Facebook connected", "Sollavan has been connected to your Facebook account", MessageType.Information, MessageButtons.OK);
                    }
                    return success;
                }
                else
                {
                    ClearFacebookAndSollavanLogin();

                    string detailedMessage = ("MissingEmail".Equals(loginResult.ErrorCode))
                        ? "Email address is required for a Sollavan account.\n\nPlease try again and grant the appropriate permissions."
                        : "Please try again.";
                    RaiseShowMessageEvent("Login failed", string.Format("Facebook login failed.\n{0}", detailedMessage), MessageType.Warning, MessageButtons.OK);

                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Clearing resets ProfileId to -1 and switches AutoSync off if it is active, so no sync
        /// runs without a profile. It then saves the settings and tells listeners that the
        /// connection state changed.
        /// </summary>
        private void ClearFacebookAndSollavanLogin()
        {
            _facebookManager.ClearLogin();
            _appSettings.ProfileId = -1;
            if (IsAutoSyncActive())
            {
                ToggleAutoSyncState(MessageResult.Cancel);
            }
            SaveApplicationSettings();

            RaiseAccountConnectionStateChangedEvent();
        }

        private void RaiseAccountConnectionStateChangedEvent()
        {
            if (AccountConnectionStateChanged != null)
            {
                AccountConnectionStateChanged();
            }
        }

        /// <summary>
        /// Clears both logins, informs the user and always returns true.
        /// </summary>
        public bool PerformFacebookDisconnect(string navigatedUrl)
        {
            ClearFacebookAndSollavanLogin();

            RaiseShowMessageEvent("Facebook disconnect", "Sollavan has been disconnected from your Facebook account", MessageType.Information, MessageButtons.OK);

            return true;
        }

        /// <summary>
        /// Reports only the Facebook connection state. When Facebook is connected but the account
        /// service is not logged in, a login is tried as a side effect, and its result does not
        /// change the value returned.
        /// </summary>
        public bool IsConnectedToFacebook()
        {
            bool fbLoggedIn = _facebookManager.IsConnected();
            if (fbLoggedIn)
            {
                if (!APICommon.Login.DaldaTecLoginManager.IsLoggedIn)
                {
                    LogWriter.Debug("Not logged into Sollavan");
                    DoSollavanLoginUsingFacebook();
                }
            }
            return fbLoggedIn;
        }

        #region Opengraph

        /// <summary>
        /// Shares the first source's URL, so the track must have at least one source.
        /// </summary>
        public void ShareTrackOnFacebook(DLL_Track trackToShare)
        {
            if (_facebookManager.IsConnected())
            {
                _facebookManager.ShareTrackWithDialog(trackToShare.Title, trackToShare.Sources[0].URL);
            }
            else
            {
                RaiseShowMessageEvent("Share Track on Facebook", "Please connect Sollavan to your Facebook account to share tracks on your Facebook feed", MessageType.Information, MessageButtons.OK);
            }
        }

        public void ShareApplicationOnFacebook()
        {
            _facebookManager.ShareSollavanWithDialog();
        }
        #endregion
        #endregion

        #region Debugging
        public bool DebuggingModeEnabled()
        {
            return _debugModeEnabled;
        }

        /// <summary>
        /// Sets the same level as the threshold of every log4net repository and as the level of
        /// every logger that exists now. Each repository is cast to Hierarchy, so all of them must
        /// be of that type. Loggers created after this call are not set by the inner loop, but the
        /// repository threshold still applies to them.
        /// </summary>
        public void SetDebugging(bool debuggingMode)
        {
            _debugModeEnabled = debuggingMode;
            string logLevelName = "DEBUG";

            if (!_debugModeEnabled) 
            {
                logLevelName = "WARN";
            }

            foreach (ILoggerRepository repos in LogManager.GetAllRepositories())
            {
                repos.Threshold = repos.LevelMap[logLevelName];
                log4net.Repository.Hierarchy.Hierarchy hier = (log4net.Repository.Hierarchy.Hierarchy)repos;
                ILogger[] loggers = hier.GetCurrentLoggers();
                foreach (log4net.Repository.Hierarchy.Logger log in loggers)
                {
                    log.Level = hier.LevelMap[logLevelName];
                }
            }
        }
        #endregion
    }
}
