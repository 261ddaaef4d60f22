/*
 * Handles application updates and reacts to media player events for the playlist and shortlist.
 * CheckForUpdates runs only while the update manager reports the version as unchecked; when an
 * update exists it notifies subscribers, clears any old update file, prepares the update and
 * starts a background download job. InstallUpdate only sets a flag and raises the exit event. The
 * media player handlers share state: _trackFailedToPlay marks the current track as not cleanly
 * played, _fastListenModeEnabled decides whether the fast listen timer is stopped or advanced, and
 * timers carry out replays and skips. SetContinuousPlay must be called to wire the play state and
 * position handlers onto a player.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using APICommon;
using APICommon.Common;
using HtmlAgilityPack;
using ErrorHandling = APICommon.ErrorHandling;
using HtmlDocument = HtmlAgilityPack.HtmlDocument;
using HtmlNode = HtmlAgilityPack.HtmlNode;
using Timer = System.Timers.Timer;

#endregion

namespace Core
{
    public partial class ApplicationLogic
    {
        #region Private Members

        /// <summary>
        /// One logger, keyed by the declaring type, shared by every instance of this partial class.
        /// </summary>
        private static readonly log4net.ILog LogWriter =
            log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Static Members

        /// <summary>
        /// These two fields hold placeholder text until real version and platform values are
        /// assigned.
        /// </summary>
        private static string _detailedVersionInformation = "Version information not yet collected";
        private static string _platformIdentifier = "Platform information not yet collected";


        #endregion

        #region Public Functions

        /// <summary>
        /// Returns true only when an update was found. The result stays false when the version was
        /// already checked, when no update exists, or when an exception is thrown before retVal is
        /// set. An exception thrown after retVal is set (during the file delete, PrepareUpdate or
        /// StartJob) still returns true, with the GUI showing "Failed".
        /// </summary>
        public bool CheckForUpdates()
        {
            var retVal = false;

            try
            {
                // The whole check is skipped once the update manager reports the version as
                // checked, so a repeated call returns false and only runs CleanupJob.
                if (!_updateManager.IsVersionChecked())
                {
                    //Initialise the UI                    
                    BackgroundJobManager.UpdateGUIForJobState("Checking for updates..", 0, false);

                    //Check for update
                    if (_updateManager.UpdateIsAvailable())
                    {
                        retVal = true;

                        LogWriter.Debug("App needs updating");

                        // The event may have no subscribers, so it is raised only when non-null.
                        if (NotifyUserOfUpdateEvent != null)
                        {
                            NotifyUserOfUpdateEvent();
                        }

                        var savePath = _envSettings.TempAppUpdateFilePath;

                        LogWriter.Debug("Path to save update file[" + savePath + "]");

                        //Remove any existing update file
                        if (_updateManager.IsUpdateSaveLocationValid(savePath))
                        {
                            if (File.Exists(savePath))
                            {
                                File.Delete(savePath);
                            }
                        }
                        
                        // PrepareUpdate is given the save path before the download job starts, so
                        // BackgroundDownloadUpdate runs against a prepared update.
                        _updateManager.PrepareUpdate(savePath);

                        BackgroundJobManager.StartJob(BackgroundDownloadUpdate, "Downloading update..", false);
                    }
                    else
                    {
                        BackgroundJobManager.UpdateGUIForJobState("done", 100, false);
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are shown at 100 percent so the progress display ends in a finished
                // state rather than stalling.
                BackgroundJobManager.UpdateGUIForJobState("Failed", 100, false);
                LogWriter.Error(ErrorHandling.ExtractExceptionInfo(e, "Update failed"));
            }

            // Runs after both the success and failure paths, including the case where no check was
            // needed.
            BackgroundJobManager.CleanupJob();

            return retVal;
        }


        /// <summary>
        /// The flag is set before ApplicationExitEvent is raised, so exit handling can already see
        /// that an install was requested. With no subscriber, only the flag changes.
        /// </summary>
        public void InstallUpdate()
        {
            _installUpdateOnExit = true;            
            if (ApplicationExitEvent != null)
            {
                ApplicationExitEvent();
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Connected only through SetContinuousPlay. Most states are only logged; Buffering,
        /// Playing and MediaComplete also act.
        /// </summary>
        private void MediaPlayerPlayStateChangeHandler(MediaPlayerPlayState state)
        {
            switch (state)
            {
                case MediaPlayerPlayState.Buffering:
                    LogWriter.Debug("MediaPlayer StateChange[Buffering]");
                    // _bufferingMessageShown is set before the setting is checked. The message is
                    // therefore considered once at most, even when the setting suppresses it.
                    if (!_bufferingMessageShown)
                    {
                        _bufferingMessageShown = true;
                        // The setting is read through LockedAppSettingManager by key, and the
                        // current _appSettings value is passed along with the key.
                        if (
                            (Boolean)
                                LockedAppSettingManager.GetAppSetting("bWarnOnStreamingPlayback",
                                    _appSettings.bWarnOnStreamingPlayback))
                        {
                            RaiseShowMessageEvent("Buffering",
                                "Playing preview from a server on the internet. If you experience playback problems then you can get much better playback performance by using the Preload option available in the Tracks menu.",
                                MessageType.Information, MessageButtons.OK);
                        }
                    }
                    break;
                case MediaPlayerPlayState.Waiting:
                    LogWriter.Debug("MediaPlayer StateChange[Waiting]");
                    break;
                case MediaPlayerPlayState.Reconnecting:
                    LogWriter.Debug("MediaPlayer StateChange[Reconnecting");
                    break;
                case MediaPlayerPlayState.Last:
                    LogWriter.Debug("MediaPlayer StateChange[Last");
                    break;
                case MediaPlayerPlayState.Playing:
                    LogWriter.Debug("MediaPlayer StateChange[Playing]");
                    // Reaching Playing restarts fast listen timing from this point.
                    ResetFastListenTimer();
                    break;
                case MediaPlayerPlayState.MediaComplete: //MediaEnded
                    LogWriter.Debug("MediaPlayer StateChange[Ended]");
                    // The end of a track enables a timer instead of starting the next track here,
                    // so the switch happens on the timer's event.
                    EnablePlayNextTrackTimer(true);
                    break;
                default:
                    LogWriter.Debug("MediaPlayer StateChange Default: ActualState[" + state + "]");
                    break;
            }
        }

        #endregion

        #region Deal with player buffering and listen agressors

        /// <summary>
        /// Each position change restarts the fast listen timer.
        /// </summary>
        public void MediaPlayerPositionChangeHandler()
        {
            //Note the listen if in fast listen mode otherwise it will never go past 30 seconds
            ResetFastListenTimer();
        }

        #endregion

        /// <summary>
        /// Buffering on the playlist sets _trackFailedToPlay so the track is not removed as
        /// listened. Shortlist buffering leaves the flag alone.
        /// </summary>
        public void MediaPlayerBufferingStartedHandler()
        {
            LogWriter.Debug("Buffering started");
            //On the Playlist? Prevent the track from being removed while buffering so we don't unexpectedly skip to 
            //the next track
            if (_activeTracklist.Equals(TrackListType.Playlist))
            {
                LogWriter.Debug("On playlist so lock the current track's listen flag");
                _trackFailedToPlay = true;
            }

            if (_fastListenModeEnabled)
            {
                // Stopping the timer keeps buffering time from counting toward fast listen.
                StopFastListenTimer();
            }
        }

        /// <summary>
        /// Clears the playlist flag set when buffering started. The timer is reset whether or not
        /// fast listen mode is enabled.
        /// </summary>
        public void MediaPlayerBufferingFinishedHandler()
        {
            LogWriter.Debug("Buffering finished");
            //On the Playlist? Unlock the listen flag so that the track can be removed after it has finished playing
            if (_activeTracklist.Equals(TrackListType.Playlist))
            {
                LogWriter.Debug("On playlist so unlock the current track's listen flag");
                _trackFailedToPlay = false;
            }

            ResetFastListenTimer();
        }

        /// <summary>
        /// Asks the manager of the active list for its playing track. Any list type other than
        /// Playlist or Shortlist gives null, so callers must handle null.
        /// </summary>
        public DLL_Track GetPlayingTrack()
        {
            switch (GetActiveTrackList())
            {
                case TrackListType.Playlist:
                    return _playlistManager.GetPlayingTrack();
                case TrackListType.Shortlist:
                    return _shortlistManager.GetPlayingTrack();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Every error ends with _trackFailedToPlay set. In fast listen mode the next track is then
        /// queued through the timer.
        /// </summary>
        public void MediaPlayerErrorHandler(MediaPlayerError error)
        {
            if (error.commonError == MediaPlayerCommonError.RESOURCE_NOT_FOUND)
            {
                //Did this track preload?
                var playingTrack = GetPlayingTrack();

                // A preloaded track that fails with RESOURCE_NOT_FOUND is unpreloaded and replayed
                // by the timer, so the second attempt plays remotely. The user message below is
                // still shown even though a retry is under way.
                if ((playingTrack != null && playingTrack.IsPreloaded()))
                {
                    LogWriter.Error("MediaPlayer error, failed playing preloaded preview [" + error.sourceURL +
                                    "] Message[" + error.errorMessage +
                                    "], trying to recover by clearing and playing remotely");
                    playingTrack.UnPreload();
                    _replayCurrentTrackTimer.Enabled = true;
                }

                if (_appSettings.bShowMessageOnPlaybackErrors)
                {
                    RaiseShowMessageEvent("Player Error",
                        "Failed playing preview at " + error.sourceURL +
                        "\n\nYou could try preloading the track but this is usually due to a corrupt or missing preview file.",
                        MessageType.Error, MessageButtons.OK);
                }

                LogWriter.Error("MediaPlayer error, failed playing preview [" + error.sourceURL + "] Message[" +
                                error.errorMessage + "]");
            }
            else
            {
                if (_appSettings.bShowMessageOnPlaybackErrors)
                {
                    // These two specific error codes get a hint about needing an internet
                    // connection. Every other code is shown with its number and message.
                    if (error.errorCode == -1072885352 || error.errorCode == -1072885581)
                    {
                        RaiseShowMessageEvent("Player Error",
                            error.errorMessage + ".\n\nYou must be connected to the internet to play remote previews.",
                            MessageType.Error, MessageButtons.OK);
                    }
                    else
                    {
                        RaiseShowMessageEvent("Player Error",
                            "Error [" + error.errorCode + "]\n [" + error.errorMessage +
                            "]\n\nIf this problem persists please contact support@support-desk.example", MessageType.Error,
                            MessageButtons.OK);
                    }
                }

                LogWriter.Error("MediaPlayer error, ErrorCode[" + error.errorCode + "] Message[" + error.errorMessage +
                                "] URL[" + error.sourceURL + "]");
            }
            
            // Set on both branches, so a failed track stays marked whatever the error type.
            _trackFailedToPlay = true;



            // Outside fast listen mode the player stays on the failed track.
            if (_fastListenModeEnabled)
            {
                //Play next track
                _playNextTrackTimer.Enabled = true;
            }



        }

        /// <summary>
        /// Existing play state and position handlers are removed first, so repeated calls do not
        /// attach the handlers twice. Passing false leaves the player with neither handler.
        /// </summary>
        public void SetContinuousPlay(MediaPlayer mediaPlayer, bool playContinuously)
        {
            //Cleanup any old event handlers
            mediaPlayer.RemovePlayStateChangeHandler();
            mediaPlayer.RemovePositionChangeHandler();

            if (playContinuously)
            {
                //Then add the play state change handler
                mediaPlayer.PlayStateChangedEvent += MediaPlayerPlayStateChangeHandler;
                mediaPlayer.PositionChangedEvent += MediaPlayerPositionChangeHandler;
            }
        }

        #region Public Delegates

        /// <summary>
        /// Signatures for the events ApplicationLogic raises to its UI and other listeners.
        /// Progress delegates pass an int progress value and, where present, a JobActionResult.
        /// </summary>
        public delegate void AccountConnectionStateChangedEventHandler();

        public delegate void ApplicationExitEventHandler();

        public delegate void AutoSyncLocalQueueChangedEventHandler(int count);

        public delegate void CleanupProgressEventHandler(int progress, JobActionResult actionResult);

        public delegate void DownloadCompleteEventHandler();

        public delegate void DownloadProgressEventHandler(int progress);

        public delegate void JobFrameUpdateEventHandler(string message, int progress, JobActionResult actionResult,
            bool showCancelButton);

        public delegate void LoadEventHandler(ApplicationLogic l, string message);

        public delegate void NotifyUserOfUpdateEventHandler();

        public delegate void PlayNextTrackEventHandler();

        public delegate void PlaylistChangedEventHandler();

        public delegate void PreloadFinishedEventHandler();

        public delegate void PreloadProgressEventHandler(int progress, string text, JobActionResult jobActionResult,
            List<PreloadTrack> tracks);

        public delegate void PreloadsChangedEventHandler();

        public delegate void RecheckPricesProgressEventHandler(int progress, JobActionResult jobActionResult);

        public delegate void RedrawPlaylistUIEventHandler();

        public delegate void SearchTracksProgressEventHandler(int progress, int newTrackCount);

        public delegate void SendAppReportFinishedEventHandler(SendCrashReportResult result);

        /// <summary>
        /// ShowMessageEventHandler is the only delegate here that returns a value: the
        /// MessageResult for the button the user chose.
        /// </summary>
        public delegate MessageResult ShowMessageEventHandler(string title, string message, MessageType messageType,
            MessageButtons messageButtons);

        public delegate void ShowNotificationMessageEventHandler(NotificationMessage messageType, string message);

        public delegate void TrackLikedEventHandler(DLL_Track track);

        public delegate void TrackListClearedEventHandler(ApplicationLogic l, TrackListType type);

        public delegate void TrackRemovedFromPlaylistEventHandler(DLL_Track track);

        public delegate void TrackRemovedFromShortlistEventHandler(DLL_Track track);

        public delegate void TrackUpdateProgressEventHandler(int progress, JobActionResult jobActionResult);

        public delegate void TrackUpdatedEventHandler(DLL_Track track, TrackListType list);

        public delegate void TracksAddedToPlaylistEventHandler(List<DLL_Track> tracksAdded);

        public delegate void TracksRemovedFromPlaylistEventHandler(List<DLL_Track> tracks);

        public delegate void UpdateJobLabelEventHandler(string message);

        public delegate void UpdatePlaylistUIEventHandler();

        public delegate void UpdateShortlistUIEventHandler();

        #endregion
    }
}
