/*
 * Serves the presentation layer: it assembles diagnostic version text, counts playlist tracks into
 * top-10 and range buckets, builds the user-agent, referer and web-dialog requests that go out as
 * events, and sends application reports on a background job. Autosync runs on _autoSyncTimer.
 * DoAutoSync turns it into a 1 ms one-shot, and AutoSyncTimerElapsed restores the regular
 * repeating interval after it polls, so those two methods must change together. Most methods read
 * or write the shared _appSettings (instance ID, profile ID, autosync flag) and the playlist and
 * shortlist managers. Clearing preloads writes each track to the database before raising its UI
 * event. Housekeeping pushes a profile update that reports consumed actions and queues any in-app
 * messages returned with it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using System.Web.UI.HtmlControls;
using APICommon;
using APICommon.ActionTracking;
using APICommon.Common;
using APICommon.InAppMessaging;
using Core.ActionTracking;
using Core.AutoSync;
using Core.InAppMessaging;
using Core.WebDialog;
using log4net;
using TagLib;
using File = System.IO.File;
using User=SendBird.User;
using Utils=APICommon.Common.Utils;

namespace Core
{
    #region ApplicationLogic class

    // This is the "front-end" of the application, containing the smaller, individual pieces
        // of the application, and exposing only methods and events suitable for presentation
        // logic to call and respond to.
        // 
        // I don't want individual methods here - such as one for updating a portion of the application state, grabbing 
        // some server data etc - that contain specific procedural logic, everything such that 
        // it should become obvious what the application will be updating in response to a 
        // user action.
        public partial class ApplicationLogic
        {
            #region Session Start
            //------------------------------------------------------------------
            // Processing under this region happens once at startup
            //------------------------------------------------------------------

            private void CollectAndExposeDetailedVersionInformation()
            {
                // Builds the text once and caches it in _detailedVersionInformation, so profile or
                // instance ID changes made later are not reflected until this runs again.
                _detailedVersionInformation = GetDetailedVersionInformation();
            }

            /// <summary>
            /// Returns multi-line text: the profile and instance IDs, a blank line, the version of
            /// this assembly and of the library assembly that holds GeneralHelper, then one "key:
            /// version" line per music source configuration.
            /// </summary>
            private string GetDetailedVersionInformation()
            {
                string details = "ProfileID: " + GetRemoteProfileID() + "\n";
                details = details + "InstanceID: " + GetAppInstanceID() + "\n";

                details += "\nCode version info:\n";
                details = details + "Core: " + GetCodeVersion() + "\n";
                // Reads the version of the assembly that contains GeneralHelper, which can differ
                // from the version GetCodeVersion reports for this assembly.
                System.Reflection.AssemblyName apiCommonAssemblyName = typeof(GeneralHelper).Assembly.GetName();
                details = details +"(" + apiCommonAssemblyName.Name + ") Library: " + apiCommonAssemblyName.Version + "\n";

                details += "\nMusic source config version info:\n";
                // Each entry is a configuration name with its numeric version, written in whatever
                // order the datasource manager returns them.
                foreach (KeyValuePair<string, long> pair in _datasourceManager.GetConfigurationVersionInformation())
                {
                    details += pair.Key + ": " + pair.Value + "\n";
                }

                return details;
            }

            //------------------------------------------------------------------
            // The Platform identification - not static because environment is
            // not known until class is instantiated
            //------------------------------------------------------------------
            private string BuildPlatformIdentifier()
            {
                // Combines the environment's platform identifier with the OS version, as in
                // "Desktop:Microsoft Windows NT 10.0...", before limiting the length.
                string identifier = _envSettings.PlatformIdentifier;
                // The result goes to TruncateString with a limit of 50, because the identifier is
                // embedded in the user agent, the referer and the application instance entity.
                return StringHelper.TruncateString(identifier + ":" + Environment.OSVersion, 50);
            }

            #endregion Session Start

            //------------------------------------------------------------------
            // Music Data Sources
            //------------------------------------------------------------------

            /// <summary>
            /// Get Source -> Count list for playlist, top 10 by count
            /// </summary>
            /// <returns></returns>
            public List<KeyValuePair<string, int>> GetPlaylistSourcesCounts()
            {
                // A SortedDictionary keeps keys in comparer order, so sources with equal counts
                // stay in that order after the stable OrderByDescending below.
                var rList = new SortedDictionary<string, int>();
                foreach (var track in _playlistManager.GetTrackList())
                {
                    // Only tracks with exactly one source are counted; tracks with none or several
                    // are left out entirely rather than split across sources.
                    if (track.Sources.Count == 1)
                    {
                        if (!rList.ContainsKey(track.Sources[0].Source))
                        {
                            rList.Add(track.Sources[0].Source, 0);
                        }
                        // increment count
                        rList[track.Sources[0].Source] = rList[track.Sources[0].Source] + 1;
                    }
                }
                // Sorts by count, highest first, and keeps at most 10 entries; with counts {A:3,
                // B:5, C:3} the result is B, A, C.
                return rList.OrderByDescending(pair => pair.Value).Take(10).ToList();
            }

            /// <summary>
            /// Get Date range -> Count list for playlist, day from today, week ago, etc
            /// </summary>
            /// <returns></returns>
            public List<KeyValuePair<string, int>> GetPlaylistDateCounts()
            {
                // The buckets overlap rather than partition: a track released four months ago is
                // counted in "older than a week", "2 weeks", "a month" and "3 months" alike.
                var rList = new Dictionary<string, int>()
                    {
                        { "in the future", 0},
                        { "older than a week", 0},
                        { "older than 2 weeks", 0},
                        { "older than a month", 0},
                        { "older than 3 months", 0},
                        { "older than 6 months", 0},
                    };

                foreach (var track in _playlistManager.GetTrackList())
                {
                    // Comparisons use DateTime.Today, so a release date later today still counts
                    // as future, while one earlier today falls into no bucket.
                    if (track.ReleaseDate > DateTime.Today)
                    {
                        rList["in the future"]++;
                    }
                    if (track.ReleaseDate < DateTime.Today.AddDays(-1*7))
                    {
                        rList["older than a week"]++;
                    }
                    if (track.ReleaseDate < DateTime.Today.AddDays(-1*7*2))
                    {
                        rList["older than 2 weeks"]++;
                    }
                    if (track.ReleaseDate < DateTime.Today.AddMonths(-1))
                    {
                        rList["older than a month"]++;
                    }
                    if (track.ReleaseDate < DateTime.Today.AddMonths(-3))
                    {
                        rList["older than 3 months"]++;
                    }
                    if (track.ReleaseDate < DateTime.Today.AddMonths(-6))
                    {
                        rList["older than 6 months"]++;
                    }
                }
                // Returns the buckets in the order they were added, and every bucket appears even
                // when its count is zero.
                return rList.ToList();
            }

            /// <summary>
            /// Get BPM range -> Count list for playlist
            /// </summary>
            /// <returns></returns>
            public List<KeyValuePair<string, int>> GetPlaylistBpmCounts()
            {
                // Unlike the date buckets, these ranges do not overlap: each track with a positive
                // BPM lands in exactly one of them.
                var rList = new Dictionary<string, int>()
                    {
                        { "less 70 BPM", 0},
                        { "70 to 100 BPM", 0},
                        { "101 to 110 BPM", 0},
                        { "111 to 120 BPM", 0},
                        { "121 to 130 BPM", 0},
                        { "131 to 140 BPM", 0},
                        { "over 140 BPM", 0},
                    };

                foreach (var track in _playlistManager.GetTrackList())
                {
                    // Tracks whose Bpm is zero or negative match no bucket and are not counted.
                    if (track.Bpm > 0
                        && track.Bpm < 70)
                        rList["less 70 BPM"]++;
                    if (track.Bpm >= 70
                        && track.Bpm <= 100)
                        rList["70 to 100 BPM"]++;
                    if (track.Bpm >= 101
                        && track.Bpm <= 110)
                        rList["101 to 110 BPM"]++;
                    if (track.Bpm >= 111
                        && track.Bpm <= 120)
                        rList["111 to 120 BPM"]++;
                    if (track.Bpm >= 121
                        && track.Bpm <= 130)
                        rList["121 to 130 BPM"]++;
                    if (track.Bpm >= 131
                        && track.Bpm <= 140)
                        rList["131 to 140 BPM"]++;
                    if (track.Bpm > 140)
                        rList["over 140 BPM"]++;
                }
                // All seven buckets are returned in insertion order, including empty ones.
                return rList.ToList();
            }

            /// <summary>
            /// Get Genre -> Count list for playlist, top 10 by count
            /// </summary>
            /// <returns></returns>
            public List<KeyValuePair<string, int>> GetPlaylistGenreCounts()
            {
                // Counts the same way as GetPlaylistSourcesCounts, but keyed on genre names.
                var rList = new SortedDictionary<string, int>();
                foreach (var track in _playlistManager.GetTrackList())
                {
                    // Tracks tagged with more than one genre, or with none, are excluded from the
                    // counts.
                    if (track.Genres.Count == 1)
                    {
                        if (!rList.ContainsKey(track.Genres[0]))
                        {
                            rList.Add(track.Genres[0], 0);
                        }
                        // increment count
                        rList[track.Genres[0]] = rList[track.Genres[0]] + 1;
                    }
                }
                // Equal counts keep alphabetical order because the dictionary is sorted and
                // OrderByDescending is stable.
                return rList.OrderByDescending(pair => pair.Value).Take(10).ToList();
            }

            /// <summary>
            /// Get Label -> Count list for playlist, top 10 by count
            /// </summary>
            /// <returns></returns>
            public List<KeyValuePair<string, int>> GetPlaylistLabelCounts()
            {
                // Every track counts here, whatever it holds. A null PublishingLabel would make
                // the SortedDictionary throw, since it does not accept null keys.
                var rList = new SortedDictionary<string, int>();
                foreach (var track in _playlistManager.GetTrackList())
                {
                    if (!rList.ContainsKey(track.PublishingLabel))
                    {
                        rList.Add(track.PublishingLabel, 0);
                    }
                    // increment count
                    rList[track.PublishingLabel] = rList[track.PublishingLabel] + 1;
                }
                // Keeps the ten most frequent labels, with ties broken by label order.
                return rList.OrderByDescending(pair => pair.Value).Take(10).ToList();
            }

            /// <summary>
            /// Get Artist -> Count list for playlist, top 10 by count
            /// </summary>
            /// <returns></returns>
            public List<KeyValuePair<string, int>> GetPlaylistArtistCounts()
            {
                // Counts each track once under its Artist string, exactly as written, so "Artist"
                // and "artist" are separate keys under the default comparer.
                var rList = new SortedDictionary<string, int>();
                foreach (var track in _playlistManager.GetTrackList())
                {
                    if (!rList.ContainsKey(track.Artist))
                    {
                        rList.Add(track.Artist, 0);
                    }
                    // increment count
                    rList[track.Artist] = rList[track.Artist] + 1;
                }
                // Returns the top ten artists by track count.
                return rList.OrderByDescending(pair => pair.Value).Take(10).ToList();
            }

            //------------------------------------------------------------------
            // Music types being displayed
            //------------------------------------------------------------------
            public bool TrackListsAreDisplayingView()
            {
                // True whenever the view is narrowed to a single music file type, meaning the
                // track lists show a subset rather than everything.
                return (!(_musicFileTypeInView.Equals(MusicFileTypes.All)));
            }

            public MusicFileTypes GetMusicFileTypesBeingDisplayed()
            {
                return _musicFileTypeInView;
            }

            //------------------------------------------------------------------
            // Server Communications
            //------------------------------------------------------------------
            #region Server Communication

            public string MakeUserAgentString()
            {
                // Puts the code version, the platform identifier and the application instance ID
                // into the user agent, so the server can tell installations apart.
                string userAgent =
                    String.Format("Sollavan/{0} ({1}), {2}, www.musicvendor.example",
                                  GetCodeVersion(), PlatformIdentifier, _appSettings.ApplicationInstanceId);
                return userAgent;
            }

            public string MakeRefererString()
            {
                // Carries the same three values as the user agent, as path segments of the
                // referer.
                string referer = String.Format("http://www.musicvendor.example/Application/{0}/{1}/{2}/", GetCodeVersion(), PlatformIdentifier, _appSettings.ApplicationInstanceId);
                return referer;
            }

            //------------------------------------------------------------------
            // Feedback And Support
            //------------------------------------------------------------------
            public bool FeedbackSentRecently()
            {
                // True as soon as any feedback date has been recorded; no time window is checked
                // here, so it stays true until FeedbackGiven is reset to MinValue.
                return _appSettings.FeedbackGiven != DateTime.MinValue;
            }

            public void NewFeedbackSent()
            {
                // Stores local time as the moment of the latest feedback, which is what
                // FeedbackSentRecently tests against MinValue.
                _appSettings.FeedbackGiven = DateTime.Now;
            }

            public void OpenNewsletterSignupDialog()
            {
                // Instead of opening a window itself, this method fills in a spec and raises an
                // event for the presentation layer to show.
                WebDialogSpec spec = new WebDialogSpec();
                spec.Action = WebDialogActions.NewsletterSignup;
                spec.Title = "Newsletter";
                spec.URL = "http://www.musicvendor.example/NewsletterSignup";
                // The instance ID is URL-encoded because it travels in a form-encoded POST body,
                // as declared in the header set next.
                spec.PostData = "AppInstanceID=" + StringHelper.URLEncode(_appSettings.ApplicationInstanceId);
                spec.Headers = "Content-Type: application/x-www-form-urlencoded";

                RaiseOpenWebDialogEvent(spec);
            }

            public void OpenSendFeedbackDialog()
            {
                // Generate feedback form URL
                string getFeedbackFormURL = "http://www.musicvendor.example/GetFeedback";
                // Adds an email query parameter only when the connected account supplies an
                // address, so the form can be prefilled; otherwise the bare URL is used.
                if (!string.IsNullOrEmpty(_facebookManager.GetUsersEmailAddress()))
                {
                    getFeedbackFormURL += "?EmailAddress=" + StringHelper.URLEncode(_facebookManager.GetUsersEmailAddress());
                }

                WebDialogSpec spec = new WebDialogSpec();
                spec.Action = WebDialogActions.SendFeedback;
                spec.Title = "Feedback";
                spec.URL = getFeedbackFormURL;
                // Like the newsletter dialog, it posts the instance ID form-encoded so the
                // feedback can be tied to this installation.
                spec.PostData = "AppInstanceID=" + StringHelper.URLEncode(_appSettings.ApplicationInstanceId);
                spec.Headers = "Content-Type: application/x-www-form-urlencoded";

                RaiseOpenWebDialogEvent(spec);
            }

            #endregion Server Communication

            //------------------------------------------------------------------
            // Facebook User Details
            //------------------------------------------------------------------
            public void SaveLoginState()
            {
                // Delegates persistence of the login state to the Facebook manager.
                _facebookManager.SaveState();
            }

            public string GetAutoSyncProfileFriendlyName()
            {
                // Prefers the account's display name. Without one it falls back to "Profile 42"
                // for a positive profile ID, and to "Not connected" for zero or a negative ID.
                if (!string.IsNullOrEmpty(_facebookManager.GetUsersName()))
                {
                    return _facebookManager.GetUsersName();
                }
                return _appSettings.ProfileId > 0 ? "Profile " + _appSettings.ProfileId : "Not connected";
            }

            public string GetAutoSyncProfileAvatar()
            {
                // Returns whatever avatar path the Facebook manager holds, without any fallback.
                return _facebookManager.GetUserAvatarPath();
            }

            public string GetUsersName()
            {
                return _facebookManager.GetUsersName();
            }

            public string GetUsersEmailAddress()
            {
                return _facebookManager.GetUsersEmailAddress();
            }

            //------------------------------------------------------------------
            // Error Handling And Crash Reports
            //------------------------------------------------------------------
            public bool SufficientApplicationReportContextInfo(string emailAddress, string problemDescription)
            {
                // Requires a well-formed email address first, so the length check only runs once
                // the address passes.
                if (!GeneralHelper.IsValidEmail(emailAddress))
                    return false;
                // Requires at least 10 characters: "Too slow!!" passes, while "Too slow" (8) does
                // not. A null description would throw here.
                return (problemDescription.Length >= 10);
            }

            public void SendApplicationReportAsync(string emailAddress, string description)
            {
                // While another background job is running, the request is dropped and the caller
                // gets no signal that nothing was sent.
                if (BackgroundJobManager.IsProcessing(true))
                    return;

                // Runs the send on the background job manager under the job key
                // "SendingAppReport", with a progress caption for the UI.
                BackgroundJobManager.StartJob(
                    () => PerformSendApplicationReportInBackground(emailAddress, description),
                    "SendingAppReport",
                    "Sending application report..",
                    true
                );
            }

            /// <summary>
            /// Runs on the background job. Any exception becomes a failed result, so
            /// SendAppReportFinishedEvent is always raised and the job is always cleaned up.
            /// </summary>
            private void PerformSendApplicationReportInBackground(string emailAddress, string description)
            {
                SendCrashReportResult response;
                try
                {
                    response = SendApplicationReport(emailAddress, description);
                }
                catch (Exception)
                {
                    // The exception detail is dropped, and subscribers only see this generic
                    // failure message.
                    response = new SendCrashReportResult {Message = "Failed for unspecified reason", Successful = false};
                }

                // Subscribers receive the outcome before the job manager marks the job finished.
                if (SendAppReportFinishedEvent != null)
                    SendAppReportFinishedEvent(response);

                // The job is marked finished, paused, and then cleaned up, in that order, which
                // ends the job started by SendApplicationReportAsync.
                BackgroundJobManager.ShowJobFinished();
                BackgroundJobManager.Pause();
                BackgroundJobManager.CleanupJob();
            }

            /// <summary>
            /// Builds the report archive and uploads it synchronously. This is the method the async
            /// wrapper calls, and it can also be called directly from the UI thread.
            /// </summary>
            public SendCrashReportResult SendApplicationReport(string emailAddress, string description)
            {
                string archive = Utils.CreateApplicationReport(null, "ThApplicationReport", emailAddress, description, _appSettings);
                // This default result is returned unchanged when no archive path is produced, so
                // callers see "Unknown error" rather than an exception.
                SendCrashReportResult result = new SendCrashReportResult {Message = "Unknown error", Successful = false};
                if (!string.IsNullOrEmpty(archive))
                {
                    // The upload result is kept whatever the delete below does.
                    result = Utils.SendApplicationReport(archive);
                    try
                    {
                        // The archive is removed after sending, whether the upload succeeded or
                        // not.
                        File.Delete(archive);
                    }
                    catch (Exception e)
                    {
                        // A failed delete is only logged, so it never turns a successful send into
                        // a failure.
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed deleting ApplicationReport[" + archive + "]"));
                    }
                }
                return result;
            }

            //------------------------------------------------------------------
            // Autosync
            //------------------------------------------------------------------
            public bool IsAutoSyncCatchupOn()
            {
                // Reports the catch-up flag that ToggleAutoSyncCatchup switches.
                return AutoSyncManager.CatchupIsOn();
            }

            //------------------------------------------------------------------
            // Data Access for the UI
            //------------------------------------------------------------------
            #region UI Access

            /// <summary>
            /// The UI needs the last fetch times of the data sources,
            /// So we supply a means of doing this here
            /// </summary>
            /// <returns></returns>
            internal SerializableDictionary<string, DateTime> GetDataSourceLastFetchTimes()
            {
                // Returns the datasource manager's own dictionary of last fetch times, keyed by
                // source name.
                return _datasourceManager.GetLastFetchTimes();
            }

            /// <summary>
            /// The UI has to look at the tracklists to work out what to
            /// display to the user, so we have to give it access to the data
            /// </summary>
            /// <returns></returns>
            internal TrackListManager GetPlaylistManager()
            {
                // Exposes the live manager, so the UI works on the same instance that preload
                // clearing and autosync use.
                return _playlistManager;
            }

            internal TrackListManager GetShortlistManager()
            {
                return _shortlistManager;
            }

            #endregion UI Access

            private void FireAppLoadEvent(string message)
            {
                // Checked for null first, so raising the event with no subscribers does nothing.
                if (AppLoadEvent != null)
                {
                    AppLoadEvent(this, message);
                }
            }

            //----------------------------------------------------------------
            // Properties
            //----------------------------------------------------------------

            public bool DatabaseWasReset
            {
                // Forwards the data access manager's flag for the UI, which can report a reset
                // found when the database was opened.
                get { return _dataAccessManager.DatabaseWasReset; }
            }

            public string DatabaseResetPath
            {
                get { return _dataAccessManager.DatabaseResetPath; }
            }

            #region InAppMessaging

            public string GetChatUserID()
            {
                // Returns the stored chat user ID from application settings.
                return _appSettings.ChatUserId;
            }

            public int GetUnreadChatMessagesCount()
            {
                // Reads the unread message count kept by the chat manager.
                return ChatManager.UnreadMessageCount;
            }

            #endregion

            #region Application General Housekeeping

            /// <summary>
            /// Housekeeping timer handler. It skips a tick instead of queueing it, so a skipped
            /// update waits for the next tick.
            /// </summary>
            private void HousekeepingTimerElapsed(object sender, ElapsedEventArgs e)
            {
                // Avoids sending the profile update while an autosync poll is running.
                if(AutoSyncPollInProgress())
                    return;
                // When the environment does not allow concurrent database calls, a running
                // background job also blocks this tick.
                if (!_envSettings.ConcurrentDatabaseCalls && BackgroundJobManager.IsProcessing(false))
                    return;
                // Context 2 is passed through to the server profile update, marking the call as
                // coming from housekeeping.
                UpdateApplicationProfileAndFetchServerData(2);
            }

            #endregion Application General Housekeeping

            //--------------------------------------------
            #region Clear Preloads

            public void ClearPlaylistPreloads()
            {
                // Copies the preloaded tracks into a new list, so ClearPreloads does not iterate
                // the manager's own collection while tracks are unpreloaded.
                var pTracks = new List<DLL_Track>();
                pTracks.AddRange(_playlistManager.GetPreloadedTracks());
                ClearPreloads(pTracks);
            }

            public void ClearShortlistPreloads()
            {
                var pTracks = new List<DLL_Track>();
                pTracks.AddRange(_shortlistManager.GetPreloadedTracks());
                ClearPreloads(pTracks);
            }
            public void ClearAllPreloads()
            {
                var pTracks = new List<DLL_Track>();
                // Gathers playlist and shortlist preloads into one list. A track in both lists can
                // appear twice, but the second pass finds nothing left to clear.
                pTracks.AddRange(_playlistManager.GetPreloadedTracks());
                pTracks.AddRange(_shortlistManager.GetPreloadedTracks());
                ClearPreloads(pTracks);
            }

            public void ClearPreload(DLL_Track track)
            {
                // Wraps the single track in a list so the shared path raises the same notification
                // and events.
                ClearPreloads(new List<DLL_Track>() {track});
            }

            public static void PlaylistTrackWasListened()
            {
                // Static, so it can be called without an instance; the counter is shared by every
                // ApplicationLogic.
                _playlistTracksListenedThisSession++;
            }

            /// <summary>
            /// Looks up each given track in both the playlist and the shortlist, because the same
            /// track can be preloaded in either list or in both.
            /// </summary>
            public void ClearPreloads(List<DLL_Track> tracks)
            {
                // A null or empty list returns at once, with no notification and no events.
                if (tracks != null && tracks.Count > 0)
                {
                    // The message reports how many tracks were passed in, which can be more than
                    // the number actually cleared below.
                    RaiseShowNotificationMessageEvent(NotificationMessage.General, String.Format("Clearing {0} offline previews", tracks.Count));

                    int count = 0;
                    foreach (DLL_Track track in tracks)
                    {
                        // Note, sort out playlist preloads
                        DLL_Track playlistTrack = _playlistManager.GetTrackListItemThatMatches(track);
                        // Only items that still have a preview URL are cleared, so repeated calls
                        // for the same track do nothing.
                        if (playlistTrack != null && !string.IsNullOrEmpty(playlistTrack.PreloadedPreviewURL))
                        {
                            playlistTrack.UnPreload();
                            // The database is updated before the UI hears of the change, so a
                            // handler that reloads from storage sees the unpreloaded state.
                            _dataAccessManager.UpdateTrackInList(playlistTrack, TrackListType.Playlist, "Unpreload");
                            RaiseTrackUpdatedEvent(playlistTrack, TrackListType.Playlist);
                            count++;
                        }
                        DLL_Track shortlistTrack = _shortlistManager.GetTrackListItemThatMatches(track);
                        if (shortlistTrack != null && !string.IsNullOrEmpty(shortlistTrack.PreloadedPreviewURL))
                        {
                            shortlistTrack.UnPreload();
                            _dataAccessManager.UpdateTrackInList(shortlistTrack, TrackListType.Shortlist, "Unpreload");
                            RaiseTrackUpdatedEvent(shortlistTrack, TrackListType.Shortlist);
                            // The counter goes up once per list, so a track cleared in both lists
                            // counts twice.
                            count++;
                        }
                    }
                    // The preloads-changed event fires once after the loop, and only if at least
                    // one item was actually cleared.
                    if (count > 0)
                        RaisePreloadsChangedEvent();
                }
            }


            public void ProcessTaggedTrack(DLL_Track trackTagged)
            {
                // Removal from the shortlist depends on the user setting; otherwise tagging leaves
                // the shortlist unchanged.
                if (GetApplicationSettings().RemoveFileFromShortlistAfterTagging)
                    RemoveTrackFromShortlist(trackTagged, true, true);
            }

            #endregion Clear Preloads


            #region AutoSync Code

            private static void HandleAutoSyncPollFinishedEvent()
            {
                // Static relay from the autosync manager to static subscribers, null-checked so it
                // is safe with none attached.
                if (AutoSyncPollFinished != null)
                    AutoSyncPollFinished();
            }

            private static void HandleAutoSyncPollStartedEvent()
            {
                if (AutoSyncPollStarted != null)
                    AutoSyncPollStarted();
            }

            /// <summary>
            /// Autosync errors reach the user through the same message event as other application
            /// errors.
            /// </summary>
            internal void HandleAutoSyncPollErrorEvent(string message)
            {
                // NOTE: errors performing the autosync get presented through here
                // like normal application problems
                RaiseShowMessageEvent("AutoSync", message, MessageType.Error, MessageButtons.OK);
            }

            internal void HandleAutoSyncLocalQueueChanged(int count)
            {
                // Passes the new length of the local queue to subscribers, if there are any.
                if (AutoSyncLocalQueueChanged != null)
                {
                    AutoSyncLocalQueueChanged(count);
                }
            }

            /// <summary>
            /// Runs on a timer thread. Each tick polls for changes, and a tick that follows
            /// DoAutoSync's one-shot trigger also restores the regular repeating interval.
            /// </summary>
            private void AutoSyncTimerElapsed(object sender, ElapsedEventArgs e)
            {
                // Room left in each list: with a limit of 500 and 480 playlist tracks, at most 20
                // playlist tracks may be filled by this poll.
                int pMaxPlaylistToFill = MaxTracklistItems - _playlistManager.GetTrackList().Count;
                int pMaxShortlistToFill = MaxTracklistItems - _shortlistManager.GetTrackList().Count;

                // Polls when database calls may run concurrently, or when no background job is
                // active; otherwise this tick does not poll.
                if (_envSettings.ConcurrentDatabaseCalls || !BackgroundJobManager.IsProcessing(false))
                {
                    AutoSyncManager.PollChanges(pMaxPlaylistToFill, pMaxShortlistToFill, TrackListsAreDisplayingView());
                }

                // AutoReset is false only after DoAutoSync has set the one-shot quick trigger, so
                // this branch puts the regular schedule back.
                if (_autoSyncTimer.AutoReset == false)
                {
                    _autoSyncTimer.Stop();
                    // The interval setting is in seconds and Timer.Interval in milliseconds: 300
                    // seconds becomes 300000.
                    _autoSyncTimer.Interval = _envSettings.AutoSyncPollIntervalSeconds*1000; // new interval
                    _autoSyncTimer.AutoReset = true;
                    _autoSyncTimer.Start();
                }
            }

            //-------------------------------------------------------
            // Control AutoSync behaviour externally
            //-------------------------------------------------------
            public bool AutoSyncLocalChangesExist()
            {
                // True while the autosync manager still holds queued local changes.
                return (AutoSyncManager.LocalQueueCount > 0);
            }

            /// <summary>
            /// Forces an early poll by rearming the timer rather than polling on the calling
            /// thread, so the poll runs on the timer thread under the same guards.
            /// </summary>
            public void DoAutoSync()
            {
                // If Autosync is on, and its timer is running
                if (AutoSyncManager.AutoSyncActive
                    && _autoSyncTimer.Enabled
                    && !AutoSyncManager.PollInProgress())
                {
                    // The timer is stopped before it is reconfigured, so the old interval cannot
                    // fire between these changes.
                    _autoSyncTimer.Stop();
                    _autoSyncTimer.AutoReset = false;
                    // Timer.Interval is in milliseconds, so this fires about 1 ms after Start,
                    // once. AutoSyncTimerElapsed then restores the regular interval.
                    _autoSyncTimer.Interval = 1; // as quick as possible
                    _autoSyncTimer.Start();
                }
            }

            /// <summary>
            /// Catchup mode causes automatic lookups to happen a long as there are
            /// valid source filters, meaning the playlist and shortlist stay topped up,
            /// and left in a "catchup" state until this method is called again disabling
            /// catchup mode
            /// </summary>
            private void ToggleAutoSyncCatchup()
            {
                // Switches catch-up off when it is on. Switching it on also asks for an immediate
                // poll when one can run.
                if (AutoSyncManager.CatchupIsOn())
                {
                    AutoSyncManager.Catchup(false);
                    LogWriter.Debug("Switched AutoSyncCatchup Off");
                }
                else
                {
                    AutoSyncManager.Catchup(true);
                    LogWriter.Debug("Switched AutoSyncCatchup On");

                    // If Catchup is on, and autosync and its timer are running, do an immediate fetch
                    if (AutoSyncManager.AutoSyncActive
                        && _autoSyncTimer.Enabled
                        && !AutoSyncManager.PollInProgress())
                    {
                        // DoAutoSync checks the same three conditions again, so calling it here
                        // only makes the catch-up poll start at once.
                        this.DoAutoSync();
                    }
                }
            }

            /// <summary>
            /// Flips the autosync setting and returns the resulting state. Passing a MessageResult
            /// other than Cancel answers the "pull existing data" question in advance, which skips
            /// the prompt.
            /// </summary>
            public bool ToggleAutoSyncState(MessageResult userResponse = MessageResult.Cancel)
            {
                // Get new setting, will be on if currently off and off it currently on
                bool newState = !_appSettings.AutoSyncActive;

                // Require a Facebook connection
                if (newState && _appSettings.ProfileId < 0)
                {
                    // Turning autosync on needs a connected profile; a negative ProfileId stops it
                    // and leaves the setting unchanged.
                    RaiseShowMessageEvent("Facebook Account Required for AutoSync",
                    "Please connect Sollavan to your Facebook account to use Sollavan on multiple devices", MessageType.Warning, MessageButtons.OK);
                    return _appSettings.AutoSyncActive;
                }


                if (newState)
                {
                    // Cancel stands for "not answered yet", so the user is prompted only when the
                    // caller supplied no answer.
                    if (userResponse == MessageResult.Cancel)
                    {
                        userResponse = RaiseShowMessageEvent("AutoSync",
                            "As you've just switched AutoSync on, would you like to pull the data that already exists on your other devices onto this device?",
                            MessageType.Question, MessageButtons.YesNoCancel);
                    }
                    // If the prompt is cancelled, autosync stays off and the timer below is not
                    // touched.
                    if (userResponse != MessageResult.Cancel)
                        _appSettings.AutoSyncActive = true;


                    // Option to trigger a pull of saved data from another device
                    if (userResponse == MessageResult.Yes)
                    {
                        // Yes enables autosync and also asks other devices to send their data; No
                        // enables it without that request.
                        AutoSyncManager.SendGetDataFromAnotherDeviceRequest();
                        RaiseShowNotificationMessageEvent(NotificationMessage.General,
                                                          "Waiting for data from another device, make sure your other device is switched on and AutoSync is enabled, it can take some time depending on the amount of data.");
                    }
                }
                else
                {
                    _appSettings.AutoSyncActive = false;

                    // Switching off discards queued local changes, so they are not sent if
                    // autosync is turned on again later.
                    AutoSyncManager.ClearLocalQueue();
                }

                // The timer changes state when turning off, or when turning on was confirmed; a
                // cancelled switch-on leaves it as it was.
                if (!newState || userResponse != MessageResult.Cancel)
                {
                    SetAutoSyncTimer(newState);
                }

                if (_appSettings.AutoSyncActive)
                {
                    // Starts the first poll right away after enabling, using the timer just
                    // started by SetAutoSyncTimer.
                    DoAutoSync();
                }

                return _appSettings.AutoSyncActive;
            }

            public bool SendAllAutoSyncDataToOtherDevices()
            {
                RaiseShowNotificationMessageEvent(NotificationMessage.General, "Collecting data to send to other Sollavan device");
                // Queues the data from the datasource, playlist and shortlist managers for the
                // other devices, then forces a poll to send it.
                AutoSyncManager.CollectDataToSendToOtherDevices(_datasourceManager, _playlistManager, _shortlistManager);
                DoAutoSync();
                RaiseShowNotificationMessageEvent(NotificationMessage.General, "Data collected and sent to other Sollavan device");

                // Always returns true; the outcome is only reported through the notification
                // messages.
                return true;
            }


            private void SetAutoSyncTimer(bool state)
            {
                // Turn autosync on
                if (state)
                {
                    // Stopping a running timer before Start makes the full interval count again
                    // from now.
                    if (_autoSyncTimer.Enabled)
                    {
                        _autoSyncTimer.Stop();
                    }
                    _autoSyncTimer.Start();
                }
                // Turn autosync off
                else
                {
                    // Stop on an already stopped timer has no effect, so turning off is safe to
                    // repeat.
                    _autoSyncTimer.Stop();
                }
            }

            public bool IsAutoSyncActive()
            {
                // This reads the autosync manager's flag, not the _appSettings value that
                // ToggleAutoSyncState changes.
                return AutoSyncManager.AutoSyncActive;
            }

            public bool AutoSyncPollInProgress()
            {
                return AutoSyncManager.PollInProgress();
            }

            #endregion AutoSync Code

            public string GetAppInstanceID()
            {
                return _appSettings.ApplicationInstanceId;
            }

            public string GetRemoteProfileID()
            {
                // A ProfileId of -1 is shown as "Not set". Any other value is formatted with the
                // invariant culture, so the digits are the same in every locale.
                return _appSettings.ProfileId == -1 ? "Not set" : _appSettings.ProfileId.ToString(CultureInfo.InvariantCulture);
            }

            public static Version GetCodeVersion()
            {
                // Reads the version of the assembly that contains ApplicationLogic. It is static,
                // so it works before any instance exists.
                AssemblyName appCodeAssemblyName = typeof(ApplicationLogic).Assembly.GetName();
                return appCodeAssemblyName.Version;
            }

            #region InAppMessaging

            public InAppMessage GetInAppMessage()
            {
                // Returns whatever message the in-app message manager chooses to show next.
                return InAppMessageManager.GetMessage();
            }

            /// <summary>
            /// Builds a fixed sample message in memory for testing the display; it is not queued
            /// with the message manager.
            /// </summary>
            public InAppMessage GetTestInAppMessage()
            {
                string messageID = "test";

                // Using the current time as the priority date places this message ahead of older
                // ones.
                DateTime datePriority = DateTime.Now;  // Highest priority
                // Use these targets to test messages for all platforms
                TargetPlatforms targets = TargetPlatforms.None;

                ExpirationCriterias expirationCriterias = ExpirationCriterias.Version;
                DisplayCriterias displayCriterias = DisplayCriterias.NotReadAfterDate;
                string messageMarkup = "http://www.musicvendor.example/InAppMessaging/PodcastPromo.html";
                // MinValue leaves the expiry date unset, because expiry here depends on the
                // version criterion chosen above.
                DateTime dateExpired = DateTime.MinValue;

                List<InAppMessageActionButton> actionButtons = new List<InAppMessageActionButton>();
                actionButtons.Add(new InAppMessageActionButton("See the Podcast", "www.musicvendor.example/Podcast"));
                actionButtons.Add(new InAppMessageActionButton("Subscribe", "www.musicvendor.example/Podcasts/podcast.xml"));

                // No target version is passed (null), alongside the empty target platform set.
                InAppMessage newMessage =
                    new InAppMessage(messageID, datePriority, targets, null,
                                     expirationCriterias, displayCriterias,
                                     messageMarkup, dateExpired, actionButtons);

                return newMessage;
            }

            public void MarkInAppMessageRead(InAppMessage message)
            {
                // Only the message ID is passed on, so the manager tracks read state by ID rather
                // than by the object.
                InAppMessageManager.MarkMessageRead(message.MessageID);
            }

            public void MarkInAppMessageActionTaken(InAppMessage message, string actionTaken)
            {
                // Records which action button the user chose, against the message ID.
                InAppMessageManager.MarkMessageActionTaken(message.MessageID, actionTaken);
            }

            #endregion
            #region MusicFollowing

            #region Control methods

            /// <summary>
            /// Sends this installation's profile to the server together with pending tracked
            /// actions. It returns true only when the server answered successfully with readable
            /// extra content.
            /// </summary>
            internal bool UpdateApplicationProfileAndFetchServerData(int context)
            {
                Version appVersion = GetCodeVersion();

                // This should be done in the database controller, but creating
                // the ApplicationEntity cannot currently be done from there,
                // as rebase could fail, and then the appsettings are in normalized form
                // and can't be used to recreate the ApplicationEntity
                if (!ApiUtils.ApplicationInstanceIdIsValid(_appSettings.ApplicationInstanceId))
                {
                    // An invalid or missing instance ID is replaced by one derived from a new
                    // entity holding the platform, the four-part version and a random 10-character
                    // string.
                    ApplicationInstanceEntity newAppProfile = new ApplicationInstanceEntity(
                        PlatformIdentifier,
                        appVersion.ToString(4),
                        StringHelper.RandomString(10)
                        );

                    // The ID is stored in settings first; the property assignment that follows
                    // then triggers the database rebase, as the comment there notes.
                    this._appSettings.ApplicationInstanceId = ApiUtils.GenerateApplicationInstanceIdFromEntity(newAppProfile);
                    // Now re-base the database data now the application instance has changed
                    ApplicationInstanceId = _appSettings.ApplicationInstanceId; // database rebase happens as a result of this call
                }

                // The action list is fetched before the call, so exactly the actions that were
                // sent can be marked consumed afterwards.
                List<APICommon.ActionTracking.Action> actionsPendingConsumption = ActionManager.GetActionsToConsumeRemotely();
                OperationResponse response = ApiUtils.SendApplicationProfileUpdate(
                    _appSettings.ApplicationInstanceId,
                    PlatformIdentifier,
                    appVersion,
                    _appSettings.GeoLocationCountryCode,
                    actionsPendingConsumption,
                    context);
                // Actions are marked consumed only after a successful response; after a failure
                // they are still pending and are sent on the next update.
                if (response.Success)
                {
                    LogWriter.Debug(response);
                    ActionManager.MarkActionsConsumed(actionsPendingConsumption);
    
                    // We now have more useful content in this post, so handle it.
                    // This is a serialized ProfileUpdatePiggybackResponse object
                    // if piggybacked content was present in the response
                    try
                    {
                        // The response message is treated as XML; a parse failure is caught below
                        // and returns false without logging.
                        ProfileUpdatePiggybackResponse piggyResponse = SerializerHelper.DeserializeFromXml<ProfileUpdatePiggybackResponse>(response.Message);
                        if (piggyResponse != null)
                        {
                            RemoteAppProfile = piggyResponse.RemoteAppProfile;
                            InAppMessageManager.QueueMessages(piggyResponse.InAppMessages);
                            // Success is reported only when the extra content was present and was
                            // applied to RemoteAppProfile and the message queue.
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }

                // Reached on a failed response and also when a successful response deserializes to
                // null, so both cases are logged as errors.
                LogWriter.Error(response);

                return false;
            }

            #endregion Control methods

            public DataAccessManager GetDataAccessManager()
            {
                // Exposes the shared data access manager, the same one used for preload updates.
                return _dataAccessManager;
            }

            public DatasourceManager GetDatasourceManager()
            {
                return _datasourceManager;
            }

            public TrackHistoryManager GetTrackHistoryManager()
            {
                return _trackHistoryManager;
            }


            //------------------------------------------------------------------
            // Music Following
            //------------------------------------------------------------------
            public bool IsFollowingSomething()
            {
                // Counts as following when the filter manager holds any include filter, of any key
                // and not only artists.
                return _filterManager.HasIncludeFilters();
            }

            public List<string> GetFollowedArtists()
            {
                var followedArtists = new List<string>();
                // Only Follow (include) filters: an ignored artist is not followed.
                var artistFilters = _filterManager.GetIncludeFiltersByKey("artist");
                foreach (var filter in artistFilters)
                {
                    // Each filter value is the artist text exactly as stored, which FollowArtist
                    // trims before saving.
                    followedArtists.Add(filter.Value);
                }

                return followedArtists;
            }

            public void FollowArtist(string artistName)
            {
                // Stores an include filter with "contains" matching, so following "Daft" also
                // matches tracks by artists whose names contain it.
                if (FollowNameIsValid(artistName))
                    AddFilter(new DLL_Filter("artist", "include", artistName.Trim(), "contains"));
            }

            public void UnFollowArtist(string artistName)
            {
                // Builds a filter with the same key, type, trimmed value and match mode as
                // FollowArtist, so it describes the filter that FollowArtist added.
                if (FollowNameIsValid(artistName))
                    RemoveFilters(new List<DLL_Filter>() {new DLL_Filter("artist", "include", artistName.Trim(), "contains")});
            }

            #endregion MusicFollowing
        }

        #endregion ApplicationLogic class
}
