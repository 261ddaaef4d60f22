/*
 * Keeps this device's lists, filters, history and datasource settings in step with other devices
 * by queuing local changes as sync actions and exchanging them with a server. The Record methods
 * and SendHistory turn local edits into stored actions through SaveAction and ActionManager, and
 * each does so only while AutoSyncActive is on. PollChanges drives a session of rounds:
 * PushChangesUp sends a batch of queued actions and marks the accepted ones consumed, then
 * PullChangesDown fetches remote actions, applies each through ProcessPulledAction and reports the
 * applied IDs back. All state is static and is set by Initialise, which must run before any member
 * that reads the settings. Events tell listeners when a poll starts, finishes or fails, and when
 * the local queue size changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using APICommon;
using APICommon.ActionTracking;
using System.Web;
using APICommon.Common;
using APICommon.AutoSync;
using Core.ActionTracking;
using Action = APICommon.ActionTracking.Action;

namespace Core.AutoSync
{
    public static class AutoSyncManager
    {
        /// <summary>
        /// Codes this device pushes and counts as its outgoing queue. SyncMultiListened must stay
        /// here, because BatchMarkListenedActions turns single mark-listened actions into that code
        /// just before PushChangesUp fetches from this list.
        /// </summary>
        private static readonly List<ActionCode> AutoSyncActionsList = new List<ActionCode>() {
            ActionCode.SyncAddHistory,
            ActionCode.SyncUpdateFilters,
            ActionCode.SyncAddMultipleToPlaylist, 
            ActionCode.SyncUpdateMultipleToShortlist, 
            ActionCode.SyncChangeSources, 
            ActionCode.SyncAddToShortlist, 
            ActionCode.SyncCustomEvent, 
            ActionCode.SyncMarkListened,
            ActionCode.SyncMultiListened,
            ActionCode.SyncMarkNotListened, 
            ActionCode.SyncRemoveFromPlaylist, 
            ActionCode.SyncRemoveFromShortlist,
            ActionCode.SyncLastFetchTimesChanged
        };

        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Every event below is raised only after a null check, so it may have no subscribers;
        /// handlers run synchronously on the thread that polls or records.
        /// </summary>
        public delegate void AutoSyncPollStartedEventHandler();
        public static event AutoSyncPollStartedEventHandler AutoSyncPollStarted;

        public delegate void AutoSyncPollFinishedEventHandler();
        public static event AutoSyncPollFinishedEventHandler AutoSyncPollFinished;

        public delegate void AutoSyncPollErrorEventHandler(string message);
        public static event AutoSyncPollErrorEventHandler AutoSyncPollError;

        /// <summary>
        /// The count passed is the same capped figure as LocalQueueCount, not the full size of the
        /// stored queue.
        /// </summary>
        public delegate void AutoSyncLocalQueueChangedEventHandler(int count);
        public static event AutoSyncLocalQueueChangedEventHandler LocalQueueChanged;

        /// <summary>
        /// Set only by Initialise; any member that reads one of these before then throws
        /// NullReferenceException.
        /// </summary>
        private static ApplicationLogic _appLogic;
        private static DLL_Settings _appSettings;
        private static IEnvironmentSettings _envSettings;

        /// <summary>
        /// Held true for the whole of a PollChanges session, so an overlapping call only logs and
        /// returns.
        /// </summary>
        private static bool _pollInProgress;
        /// <summary>
        /// Catch-up mode keeps PollChanges looping while either direction moved actions.
        /// PollChanges turns it on at the start and off at the end, and Catchup(false) during a
        /// poll makes the current round the last.
        /// </summary>
        private static bool _doCatchUp;
        /// <summary>
        /// Set by ProcessCustomEvent after a GetDataFromOtherDevices request was answered, so
        /// PollChanges runs one more push and pull round whatever the counts were; PollChanges
        /// clears it at the start of the next round's check.
        /// </summary>
        private static bool _justProcessedSendAllDataRequest = false;

        public static void Initialise(ApplicationLogic appLogic, DLL_Settings appSettings, IEnvironmentSettings envSettings)
        {
            _appLogic = appLogic;
            _appSettings = appSettings;
            _envSettings = envSettings;
        }

        /// <summary>
        /// Counts through the batched fetch, so the value is capped at
        /// AutoSyncPollMaxActionsPerBatch: with a cap of 50 and 120 queued actions it reports 50.
        /// </summary>
        public static int LocalQueueCount
        {
            get { return ActionManager.GetOldestActionsToConsumeRemotely(AutoSyncActionsList, _envSettings.AutoSyncPollMaxActionsPerBatch).Count; }
        }

        /// <summary>
        /// Read from the settings object on every access, so a change to the setting applies at the
        /// next Record call or poll.
        /// </summary>
        public static bool AutoSyncActive
        {
            get { return (_appSettings.AutoSyncActive); }
        }

        public static bool PollInProgress()
        {
            return (_pollInProgress);
        }

        public static bool CatchupIsOn()
        {
            return (_doCatchUp);
        }

        public static void Catchup(bool onOrOff)
        {
            _doCatchUp = onOrOff;
        }

        /// <summary>
        /// Runs one sync session when AutoSync is on and no poll is running. The free-track counts
        /// go to the server with each pull request, and listsAreDisplayingView reaches
        /// PullChangesDown, where true blocks applying anything pulled.
        /// </summary>
        public static void PollChanges(int playlistTracksFree, int shortlistTracksFree, bool listsAreDisplayingView)
        {
            if (AutoSyncActive)
            {
                if (!_pollInProgress)
                {
                    // Catch-up starts on for every session, so the loop repeats until a round both
                    // pushes and pulls nothing.
                    Catchup(true);

                    LogWriter.Debug("Polling for changes");
                    _pollInProgress = true;
                    if (AutoSyncPollStarted != null)
                    {
                        AutoSyncPollStarted();
                    }
                    bool doNextPoll = true;
                    // Trace: round one pushes 5 and pulls 0, so the loop goes again; round two
                    // pushes 0 and pulls 0, so it breaks. A round that follows an answered
                    // GetDataFromOtherDevices request always repeats, whatever it moved.
                    do
                    {
                        int pushedActions = PushChangesUp();
                        int pulledActionsCount = PullChangesDown(playlistTracksFree, shortlistTracksFree, listsAreDisplayingView);
                        if (_justProcessedSendAllDataRequest)
                        {
                            _justProcessedSendAllDataRequest = false;
                        }
                        else if (_doCatchUp)
                        {
                            LogWriter.Debug("Catchup mode [" + _doCatchUp + "]");
                            if (pushedActions > 0 || pulledActionsCount > 0)
                            {
                                LogWriter.Debug("Changes were pushed or pulled down so looking for more to catch up");
                            }
                            else
                            {
                                LogWriter.Debug("NO changes were processed so not looking for more and switching off catchup mode");
                                break;
                            }
                        }
                        else
                        {
                            // Reached only if Catchup(false) was called while this loop ran, since
                            // catch-up is switched on above.
                            doNextPoll = false;
                        }
                    } while (doNextPoll);

                    // Both flags are reset before the finished event, so its handlers see no poll
                    // in progress and may start another.
                    _doCatchUp = false;
                    _pollInProgress = false;
                    if (AutoSyncPollFinished != null)
                    {
                        AutoSyncPollFinished();
                    }
                }
                else
                {
                    LogWriter.Debug("Poll already in progress, not running another this time");
                }
            }
        }

        /// <summary>
        /// Queries the store only when someone listens; the count is capped in the same way as
        /// LocalQueueCount.
        /// </summary>
        private static void RaiseLocalQueueChangedEvent()
        {
            if (LocalQueueChanged != null)
            {
                LocalQueueChanged(ActionManager.GetOldestActionsToConsumeRemotely(AutoSyncActionsList, _envSettings.AutoSyncPollMaxActionsPerBatch).Count);
            }
        }


        /// <summary>
        /// Returns how many actions the server accepted, which PollChanges uses to decide whether
        /// to keep catching up. Any exception is logged and reported through AutoSyncPollError
        /// instead of propagating; the return is then 0 unless the failure came after the push
        /// returned.
        /// </summary>
        private static int PushChangesUp()
        {
            LogWriter.Debug("Pushing changes up");
            int uploadCount = 0;
            try
            {
                // Folds pending single mark-listened actions into one combined action first, so
                // the fetch below sees the combined action instead of the singles.
                BatchMarkListenedActions();

                List<Action> actions = ActionManager.GetOldestActionsToConsumeRemotely(AutoSyncActionsList, _envSettings.AutoSyncPollMaxActionsPerBatch);
                LogWriter.Debug("Got [" + actions.Count + "] actions to push");
                if (actions.Count > 0)
                {
                    LogWriter.Debug("Pushing actions..");
                    // Strip data we don't want to send..
                    foreach (Action action in actions)
                    {
                        ApiUtils.StripUnnecessaryDataFromTrackObjectInAction(action);
                    }
                    // Only the IDs the server returns are marked consumed; any pushed action whose
                    // ID is missing from that list is not marked consumed here.
                    List<long> uploadedActionIDs = AutoSyncCommunicationManager.PushActions(_appSettings.ApplicationInstanceId, _appSettings.ProfileId, actions);
                    uploadCount = uploadedActionIDs.Count;
                    LogWriter.Debug("Pushed [" + uploadCount + "] actions successfully");

                    ActionManager.MarkActionsConsumed(uploadedActionIDs);
                    RaiseLocalQueueChangedEvent();
                }
            }
            catch (Exception exception)
            {
                HandleException(exception);
            }
            return (uploadCount);
        }


        /// <summary>
        /// Collapses up to AutoSyncPollMaxActionsPerBatch pending SyncMarkListened actions into one
        /// MultiMarkListened action dated with the latest of their dates, then marks the originals
        /// consumed so they are not pushed as well. With dates A &lt; C &lt; B the combined action
        /// gets B. With no pending actions nothing is recorded or consumed.
        /// </summary>
        private static void BatchMarkListenedActions()
        {
            // Get any mark listened messages
            List<Action> actions = ActionManager.GetOldestActionsToConsumeRemotely(new List<ActionCode> {
                ActionCode.SyncMarkListened
            }, _envSettings.AutoSyncPollMaxActionsPerBatch);

            List<DLL_Track> tracks = new List<DLL_Track>();
            DateTime maxDateTime = DateTime.MinValue;

            // Produce a list of just the tracks
            foreach (Action action in actions)
            {
                if (action.Code.Equals(ActionCode.SyncMarkListened))
                {
                    // Data of a SyncMarkListened action is cast to the single track it carries.
                    tracks.Add((DLL_Track)action.Data);

                    // And set the date of the combined action to be the (potentially) latest date
                    if (action.Date > maxDateTime)
                    {
                        maxDateTime = action.Date;
                    }
                }
            }

            // Recording comes before consuming, so if saving the combined action throws, the
            // originals are left unconsumed and the exception reaches the catch in PushChangesUp.
            if (tracks.Count > 0)
            {
                // Add a MultiMarkListened local 
                RecordMultiTrackMarkedListened(maxDateTime, tracks);

                // Then mark each action as consumed
                ActionManager.MarkActionsConsumed(actions);
            }

        }


        /// <summary>
        /// Returns true once the request call returns; an exception from the communication layer
        /// propagates to the caller.
        /// </summary>
        public static bool SendGetDataFromAnotherDeviceRequest()
        {
            // Send request to server and let AutoSync handle the rest
            LogWriter.Debug("Sending request to get data from another device");
            AutoSyncCommunicationManager.SendGetDataFromOtherDevicesRequest(_appSettings.ApplicationInstanceId, _appSettings.ProfileId);
            return (true);
        }


        /// <summary>
        /// Queues a full snapshot for other devices: datasource settings, unlistened playlist
        /// tracks in batched add actions, every shortlist track as its own add action, and the
        /// current filters as Add updates. Each Record call checks AutoSyncActive, so with AutoSync
        /// off nothing is queued.
        /// </summary>
        public static void CollectDataToSendToOtherDevices(DatasourceManager datasourceManager, TrackListManager playlistManager, TrackListManager shortlistManager)
        {
            LogWriter.Debug("Collecting data to send to other devices");

            LogWriter.Debug("Collecting DatasourceUserSettings");
            RecordDatasourceUserSettingsChanged(datasourceManager.GetDatasourceUserSettings());

            List<DLL_Track> unlistenedTracks = playlistManager.GetUnlistenedTracks();
            LogWriter.Debug("Collecting Playlist tracks [" + unlistenedTracks.Count + "]");
            RecordTracksAddedToList(unlistenedTracks, TrackListType.Playlist);

            List<DLL_Track> shortlistTracks = shortlistManager.GetTrackList();
            LogWriter.Debug("Collecting Shortlist tracks [" + shortlistTracks.Count + "]");
            foreach (DLL_Track track in shortlistTracks)
            {
                RecordTrackAddedToList(track, TrackListType.Shortlist);
            }

            RecordUpdateFilters(_appLogic.GetFilters(), SyncUpdateFilterActionType.Add);

            LogWriter.Debug("Finished collecting data to send to other devices");
        }


        /// <summary>
        /// The full exception detail goes only to the log; subscribers get a fixed user-facing
        /// message.
        /// </summary>
        private static void HandleException(Exception exception)
        {
            LogWriter.Error("AutoSync Exception: " + APICommon.ErrorHandling.ExtractExceptionInfo(exception));
            RaisePollError("There was a problem with AutoSync.\n\nIf this problem persists please generate a report in the help menu and send it to support.");
        }


        private static void RaisePollError(string message)
        {
            if (AutoSyncPollError != null)
            {
                AutoSyncPollError(message);
            }
        }


        /// <summary>
        /// warnIfChangesFound receives PollChanges' listsAreDisplayingView. When it is true and the
        /// server returned any actions, nothing is applied or reported consumed and 0 is returned,
        /// which lets the catch-up loop stop. Otherwise it returns the count of applied actions,
        /// which is 0 while a background job runs or after an exception.
        /// </summary>
        private static int PullChangesDown(int playlistTracksFree, int shortlistTracksFree, bool warnIfChangesFound)
        {
            if (!BackgroundJobManager.IsProcessing(false))
            {
                LogWriter.Debug("Pulling changes down");
                try
                {
                    List<Action> actions = AutoSyncCommunicationManager.PullActions(_appSettings.ApplicationInstanceId, _appSettings.ProfileId, playlistTracksFree, shortlistTracksFree);
                    LogWriter.Debug("Pulled [" + actions.Count + "] actions to process");

                    if (actions.Count > 0)
                    {
                        if (warnIfChangesFound)
                        {
                            RaisePollError("AutoSync is trying to pull updates down and not all tracks are being shown on the lists. Please switch to showing all types so AutoSync can process the updates safely.");
                            return (0);
                        }
                    }

                    // Actions are applied in the order received; one that fails is skipped and not
                    // retried in this round.
                    List<long> processedActionIDs = ProcessPulledActions(actions);
                    LogWriter.Debug("Processed [" + processedActionIDs.Count + "] of [" + actions.Count + "] pulled actions successfully");

                    // Only successfully applied IDs are reported back to the server as consumed.
                    if (processedActionIDs.Count > 0)
                    {
                        // A failed report is logged but does not change the return value, so
                        // catch-up still counts these actions as processed.
                        if (!AutoSyncCommunicationManager.MarkActionsConsumed(_appSettings.ApplicationInstanceId, _appSettings.ProfileId, processedActionIDs))
                        {
                            LogWriter.Error("Failed marking AutoSync Actions as consumed, we're going to get these messages again");
                        }
                    }

                    return (processedActionIDs.Count);
                }
                catch (Exception exception)
                {
                    HandleException(exception);
                }
            }
            else
            {
                LogWriter.Debug("Background job already running so not pulling changes down");
            }
            return(0);
        }


        /// <summary>
        /// Collects the IDs of actions whose handler returned true. An exception from a handler,
        /// such as a failed cast, ends the whole loop and reaches the catch in PullChangesDown, so
        /// none of that batch is reported consumed.
        /// </summary>
        private static List<long> ProcessPulledActions(List<Action> actions)
        {
            List<long> processedActionIDs = new List<long>();
            for (int i = 0; i < actions.Count; i++)
            {
                LogWriter.Debug("Processing Action[" + (i + 1) + "] of [" + actions.Count + "] [" + actions[i].Code + "]");
                if (ProcessPulledAction(actions[i]))
                {
                    processedActionIDs.Add(actions[i].ID);
                }
                else
                {
                    LogWriter.Error("Failed processing Action[" + actions[i].Code + "]");
                }
            }
            
            return (processedActionIDs);
        }

        /// <summary>
        /// Dispatches on Code and casts to the matching action type; a code with no case returns
        /// false, so that action is never reported consumed. SyncUpdateMultipleToShortlist is the
        /// one code routed through the list-generic handler.
        /// </summary>
        private static bool ProcessPulledAction(Action action)
        {
            switch (action.Code)
            {
                case ActionCode.SyncAddHistory:
                    return (ProcessAddHistory((ActionSyncAddHistory)action));

                case ActionCode.SyncUpdateFilters:
                    return (ProcessUpdateFilters((ActionSyncUpdateFilters)action));

                case ActionCode.SyncAddMultipleToPlaylist:
                    return (ProcessAddMultipleToPlaylist((ActionSyncAddMultipleToPlaylist)action));

                case ActionCode.SyncUpdateMultipleToShortlist:
                    return (ProcessMultiTracksUpdatedInList((ActionSyncUpdateMultipleToShortlist)action, TrackListType.Shortlist));

                case ActionCode.SyncChangeSources:
                    return (ProcessChangeSources((ActionSyncChangeSources)action));

                case ActionCode.SyncAddToShortlist:
                    return (ProcessAddToShortlist((ActionSyncAddToShortlist)action));

                case ActionCode.SyncCustomEvent:
                    return (ProcessCustomEvent((ActionSyncCustomEvent)action));

                case ActionCode.SyncMarkListened:
                    return (ProcessMarkListened((ActionSyncMarkListened)action));

                case ActionCode.SyncMultiListened:
                    return (ProcessMultiMarkListened((ActionSyncMultiMarkListened)action));

                case ActionCode.SyncMarkNotListened:
                    return (ProcessMarkNotListened((ActionSyncMarkNotListened)action));

                case ActionCode.SyncRemoveFromPlaylist:
                    return (ProcessRemoveFromPlaylist((ActionSyncRemoveFromPlaylist)action));

                case ActionCode.SyncRemoveFromShortlist:
                    return (ProcessRemoveFromShortlist((ActionSyncRemoveFromShortlist)action));

                case ActionCode.SyncLastFetchTimesChanged:
                    return (ProcessLastFetchTimesChanged((ActionSyncLastFetchTimesChanged)action));
            }
            return (false);
        }

        /// <summary>
        /// Data must be a list of history items; it is added in one call and reports success unless
        /// that call throws.
        /// </summary>
        private static bool ProcessAddHistory(ActionSyncAddHistory action)
        {
            List<TrackHistoryItem> items = (List<TrackHistoryItem>)action.Data;
            LogWriter.Debug("Adding [" + items.Count + "] tracks to history");
            _appLogic.GetDataAccessManager().AddHistoryItemsToHistory(items);
            return (true);
        }

        /// <summary>
        /// Applies each filter change in order, then persists once after the loop, so a batch costs
        /// a single write. Clear ignores the filter it carries, and an update type with no case is
        /// skipped while the action still reports success.
        /// </summary>
        private static bool ProcessUpdateFilters(ActionSyncUpdateFilters action)
        {
            List<SyncUpdateFiltersAction> updates = (List<SyncUpdateFiltersAction>)action.Data;
            LogWriter.Debug("Updating [" + updates.Count + "] filter actions");
            foreach (SyncUpdateFiltersAction update in updates)
            {
                DLL_Filter updatedFilter = update.Filter;
                SyncUpdateFilterActionType updateType = update.UpdateFilterAction;

                switch (updateType)
                {
                    case SyncUpdateFilterActionType.Add:
                        _appLogic.GetFilterManager().AddFilter(updatedFilter, false);
                        LogWriter.Debug("Added filter Key[" + updatedFilter.Key + "] Value[" + updatedFilter.Value + "] Type[" + updatedFilter.Type + "]");
                        break;
                    case SyncUpdateFilterActionType.Clear:
                        _appLogic.GetFilterManager().RemoveFilters(false);            
                        LogWriter.Debug("Cleared filters");

                        break;
                    case SyncUpdateFilterActionType.Remove:
                        _appLogic.GetFilterManager().RemoveFilter(updatedFilter.Key, updatedFilter.Value, updatedFilter.Type, false);
                        LogWriter.Debug("Removed filter Key[" + updatedFilter.Key + "] Value[" + updatedFilter.Value + "] Type[" + updatedFilter.Type + "]");
                        break;
                    case SyncUpdateFilterActionType.Update:
                        _appLogic.GetFilterManager().UpdateFilter(updatedFilter.Key, updatedFilter.Value, updatedFilter.Type, updatedFilter.Inclusive, false);
                        LogWriter.Debug("Updated filter Key[" + updatedFilter.Key + "] Value[" + updatedFilter.Value + "] Type[" + updatedFilter.Type + "]");
                        break;
                }
            }
            _appLogic.PersistFilters();
            return (true);
        }

        /// <summary>
        /// The result of adding or updating the tracks is passed straight to the playlist-added
        /// event.
        /// </summary>
        private static bool ProcessAddMultipleToPlaylist(ActionSyncAddMultipleToPlaylist action)
        {
            List<DLL_Track> tracks = (List<DLL_Track>)action.Data;
            LogWriter.Debug("Adding [" + tracks.Count + "] tracks to playlist");
            _appLogic.RaiseTracksAddedToPlaylistEvent(_appLogic.AddOrUpdateTracksToPlaylist(tracks, false));
            return (true);
        }

        /// <summary>
        /// The incoming settings replace the current ones and are persisted at once.
        /// </summary>
        private static bool ProcessChangeSources(ActionSyncChangeSources action)
        {
            DatasourceUserSettings datasourceSettings = (DatasourceUserSettings)action.Data;
            LogWriter.Debug("Adding changed datasource settings");
            _appLogic.GetDatasourceManager().SetDatasourceUserSettings(datasourceSettings);
            _appLogic.GetDatasourceManager().Persist();
            return (true);
        }

        private static bool ProcessAddToShortlist(ActionSyncAddToShortlist action)
        {
            // The incoming track is handed to LikePlaylistTrack, which is what places it on the
            // shortlist here.
            DLL_Track track = (DLL_Track)action.Data;
            LogWriter.Debug("Adding track to shortlist");

            // Now add track to shortlist
            _appLogic.LikePlaylistTrack(track, false);
            return (true);
        }

        /// <summary>
        /// Only two names are handled; any other name is logged and returns false, so that action
        /// is not reported consumed. MarkAllListened reports whatever MarkAllPlaylistListened
        /// returns.
        /// </summary>
        private static bool ProcessCustomEvent(ActionSyncCustomEvent action)
        {
            string customEventName = (string)action.Data;
            switch (customEventName)
            {
                case "MarkAllListened":
                    LogWriter.Debug("Mark all playlist tracks listened");
                    return (_appLogic.MarkAllPlaylistListened(false));

                case "GetDataFromOtherDevices":
                    LogWriter.Debug("Processing GetDataFromOtherDevices action");
                    if (_appLogic.SendAllAutoSyncDataToOtherDevices())
                    {
                        // Makes PollChanges run another round even when catch-up is off.
                        _justProcessedSendAllDataRequest = true;
                        return (true);
                    }
                    else
                    {
                        return (false);
                    }
            }
            LogWriter.Error("Unrecognised CustomEvent[" + customEventName + "]");
            return (false);
        }

        /// <summary>
        /// Matches the incoming track against the local playlist and marks the local copy. A
        /// missing match still returns true, so the action is reported consumed rather than pulled
        /// again.
        /// </summary>
        private static bool ProcessMarkListened(ActionSyncMarkListened action)
        {
            // Get matching track from playlist
            DLL_Track trackNeedingListenedTo = (DLL_Track)action.Data;
            DLL_Track matchingTrack = _appLogic.GetPlaylistManager().GetTrackListItemThatMatches(trackNeedingListenedTo);

            LogWriter.Debug("Marking track as listened");
            if (matchingTrack != null)
            {
                // Now mark track as listened
                _appLogic.MarkPlaylistTrackAsListened(matchingTrack, false);                

                // And add it into the redraw buffer before refreshing the UI
                _appLogic.GetPlaylistManager().AddTrackToRedrawBuffer(matchingTrack);
                _appLogic.RaiseUpdatePlaylistUIEvent();
            }
            else
            {
                LogWriter.Debug("No local track to mark, it's probably already been removed");
            }
            return (true);
        }

        /// <summary>
        /// Does what ProcessMarkListened does for each track, but raises the playlist UI event once
        /// after the loop instead of per track; an empty list still raises it.
        /// </summary>
        private static bool ProcessMultiMarkListened(ActionSyncMultiMarkListened action)
        {
            List<DLL_Track> tracksToMark = (List<DLL_Track>)action.Data;
            foreach (DLL_Track trackNeedingListenedTo in tracksToMark)
            {
                // Get matching track from playlist
                DLL_Track matchingTrack = _appLogic.GetPlaylistManager().GetTrackListItemThatMatches(trackNeedingListenedTo);

                LogWriter.Debug("Marking track as listened");
                if (matchingTrack != null)
                {
                    // Now mark track as listened
                    _appLogic.MarkPlaylistTrackAsListened(matchingTrack, false);

                    // And add it into the redraw buffer 
                    _appLogic.GetPlaylistManager().AddTrackToRedrawBuffer(matchingTrack);
                }
                else
                {
                    LogWriter.Debug("No local track to mark, it's probably already been removed");
                }
            }

            // Then refresh the UI
            _appLogic.RaiseUpdatePlaylistUIEvent();
            return (true);
        }

        /// <summary>
        /// Only Shortlist is handled: any other listType throws NotImplementedException before a
        /// track is touched, and that exception ends the current pull batch.
        /// </summary>
        private static bool ProcessMultiTracksUpdatedInList(ActionSyncUpdateMultipleToShortlist action, TrackListType listType)
        {
            List<DLL_Track> tracksToUpdate = (List<DLL_Track>)action.Data;

            // Get appropriate track list manager..
            TrackListManager manager;
            switch (listType)
            {
                case TrackListType.Shortlist:
                    manager = _appLogic.GetShortlistManager();
                    break;
                default:
                    throw (new NotImplementedException());
            }

            foreach (DLL_Track trackDataToUpdate in tracksToUpdate)
            {
                // Get matching track from list
                DLL_Track matchingTrack = manager.GetTrackListItemThatMatches(trackDataToUpdate);

                LogWriter.Debug("Updating track");
                if (matchingTrack != null)
                {
                    // Copy updated values to track
                    matchingTrack.OverwriteData(trackDataToUpdate);
                    // OverwriteData copies the incoming values onto the local object, which is
                    // then saved with the list type fixed to Shortlist and the source tag
                    // AutoSync.
                    _appLogic.GetDataAccessManager().UpdateTrackInList(matchingTrack, TrackListType.Shortlist, "AutoSync");

                    // And add it into the redraw buffer before refreshing the UI
                    manager.AddTrackToRedrawBuffer(matchingTrack);
                }
                else
                {
                    LogWriter.Debug("No local track to update, it's probably already been removed");
                }
            }

            // Then refresh the UI
            switch (listType)
            {
                case TrackListType.Playlist:
                    _appLogic.RaiseUpdatePlaylistUIEvent();
                    break;
                case TrackListType.Shortlist:
                    _appLogic.RaiseUpdateShortlistUIEvent();
                    break;
                default:
                    throw (new NotImplementedException());
            }

            return (true);
        }

        /// <summary>
        /// Counterpart of ProcessMarkListened that clears the listened state; a missing local track
        /// still counts as success.
        /// </summary>
        private static bool ProcessMarkNotListened(ActionSyncMarkNotListened action)
        {
            // Get matching track from playlist
            DLL_Track trackNeedingListenedTo = (DLL_Track)action.Data;
            DLL_Track matchingTrack = _appLogic.GetPlaylistManager().GetTrackListItemThatMatches(trackNeedingListenedTo);

            LogWriter.Debug("Marking track as not listened");
            if (matchingTrack != null)
            {
                // Now mark track as not listened
                _appLogic.MarkPlaylistTrackAsNotListened(matchingTrack, false);

                // And add it into the redraw buffer before refreshing the UI
                _appLogic.GetPlaylistManager().AddTrackToRedrawBuffer(matchingTrack);
                _appLogic.RaiseUpdatePlaylistUIEvent();
            }
            else
            {
                LogWriter.Debug("No local track to mark, it's probably already been removed");
            }
            return (true);
        }

        /// <summary>
        /// Removal is handed to RemoveTrackFromPlaylist with the incoming track; success is
        /// reported without checking any result.
        /// </summary>
        private static bool ProcessRemoveFromPlaylist(ActionSyncRemoveFromPlaylist action)
        {
            DLL_Track trackNeedingRemoving = (DLL_Track)action.Data; 
            LogWriter.Debug("Removing track from playlist");
            _appLogic.RemoveTrackFromPlaylist(trackNeedingRemoving, false, false);
            return (true);
        }

        /// <summary>
        /// Same as the playlist removal, except the second argument passed is true instead of
        /// false.
        /// </summary>
        private static bool ProcessRemoveFromShortlist(ActionSyncRemoveFromShortlist action)
        {
            DLL_Track trackNeedingRemoving = (DLL_Track)action.Data; 
            LogWriter.Debug("Removing track from shortlist");
            _appLogic.RemoveTrackFromShortlist(trackNeedingRemoving, true, false);
            return (true);
        }


        /// <summary>
        /// Data wraps the dictionary in DatasourceFetchData; only LastFetchData is used, and the
        /// new times are persisted at once.
        /// </summary>
        private static bool ProcessLastFetchTimesChanged(ActionSyncLastFetchTimesChanged action)
        {
            DatasourceFetchData fetchData = (DatasourceFetchData)action.Data; 
            SerializableDictionary<string, DateTime> lastFetchTimes = fetchData.LastFetchData;
            LogWriter.Debug("Updating last fetch times");
            _appLogic.GetDatasourceManager().SetLastFetchTimes(lastFetchTimes);
            _appLogic.GetDatasourceManager().Persist();
            return (true);
        }


        /// <summary>
        /// Expires stored sync actions of the listed codes dated before now minus
        /// AutoSyncActionExpiryDays days: with 7, anything older than a week goes. The
        /// queue-changed event follows so listeners see the new count.
        /// </summary>
        public static void Cleanup()
        {
            List<ActionCode> actionsForCleanup = new List<ActionCode>() {
                ActionCode.SyncAddHistory,
                ActionCode.SyncUpdateFilters,
                ActionCode.SyncAddMultipleToPlaylist, 
                ActionCode.SyncChangeSources, 
                ActionCode.SyncAddToShortlist, 
                ActionCode.SyncCustomEvent, 
                ActionCode.SyncMarkListened, 
                ActionCode.SyncMarkNotListened, 
                ActionCode.SyncRemoveFromPlaylist, 
                ActionCode.SyncRemoveFromShortlist,
                ActionCode.SyncLastFetchTimesChanged
            };

            ActionManager.ExpireActions(actionsForCleanup, DateTime.Now.AddDays(-_envSettings.AutoSyncActionExpiryDays));
            RaiseLocalQueueChangedEvent();
        }

        /// <summary>
        /// Only Shortlist is handled; any other list type throws NotImplementedException. The log
        /// line reads Artist and Title before the active check, so a null track throws even with
        /// AutoSync off.
        /// </summary>
        public static void RecordTrackAddedToList(DLL_Track track, TrackListType listType)
        {
            LogWriter.Debug("Request to record TrackAddedToList action" +
                            " AutoSyncActive[" + AutoSyncActive + "]" +
                            " List[" + listType + "]" +
                            " Artist[" + track.Artist + "]" +
                            " Title[" + track.Title + "]");
            if (AutoSyncActive)
            {
                switch (listType)
                {
                    case TrackListType.Shortlist:

                        SaveAction(DateTime.Now, AutoSyncAction.AddToShortlist, track);
                        break;
                    default:
                        throw (new NotImplementedException());
                }

                RaiseLocalQueueChangedEvent();
            }
        }

        /// <summary>
        /// Wraps every filter in an update of the same type and saves them as one action; an empty
        /// list still saves an action with no updates.
        /// </summary>
        public static void RecordUpdateFilters(List<DLL_Filter> filters, SyncUpdateFilterActionType updateType)
        {
            LogWriter.Debug("Request to record UpdateFilters action" +
                            " AutoSyncActive[" + AutoSyncActive + "]" +
                            " UpdateType[" + updateType + "]" +
                            " FilterCount[" + filters.Count + "]");
            if (AutoSyncActive)
            {
                List<SyncUpdateFiltersAction> list = new List<SyncUpdateFiltersAction>();
                foreach (DLL_Filter filter in filters)
                {
                    list.Add(new SyncUpdateFiltersAction(updateType, filter));
                }
                SaveAction(DateTime.Now, AutoSyncAction.UpdateFilters, list);
                RaiseLocalQueueChangedEvent();
            }
        }

        /// <summary>
        /// Saves the whole list as one action with no batching; only Shortlist is handled.
        /// </summary>
        public static void RecordTracksUpdatedInList(List<DLL_Track> tracks, TrackListType listType)
        {
            LogWriter.Debug("Request to record TrackUpdatedInList action" +
                            " AutoSyncActive[" + AutoSyncActive + "]" +
                            " List[" + listType + "]" +
                            " NoOfTracks[" + tracks.Count + "]");
            if (AutoSyncActive)
            {
                switch (listType)
                {
                    case TrackListType.Shortlist:

                        SaveAction(DateTime.Now, AutoSyncAction.UpdateMultipleToShortlist, tracks);
                        break;
                    default:
                        throw (new NotImplementedException());
                }

                RaiseLocalQueueChangedEvent();
            }
        }

        /// <summary>
        /// Playlist tracks are split into actions of at most AutoSyncMaxTracksInBatchAmount tracks:
        /// with 50 and 120 tracks, actions of 50, 50 and 20 are saved. Shortlist throws, and any
        /// other list type saves nothing but still raises the queue event.
        /// </summary>
        public static void RecordTracksAddedToList(List<DLL_Track> tracks, TrackListType listType)
        {
            if (AutoSyncActive)
            {
                List<DLL_Track> multipleAddList;
                switch (listType)
                {
                    case TrackListType.Playlist:
                        // Break into max sizes
                        multipleAddList = new List<DLL_Track>();
                        foreach (DLL_Track track in tracks)
                        {
                            multipleAddList.Add(track);
                            // With a limit of 0 or less every track becomes its own action, since
                            // the count is at least 1 after each add.
                            if (multipleAddList.Count >= _envSettings.AutoSyncMaxTracksInBatchAmount)
                            {
                                SaveAction(DateTime.Now, AutoSyncAction.AddMultipleToPlaylist, multipleAddList);
                                multipleAddList.Clear();
                            }
                        }
                        // Saves the remainder smaller than the limit; skipped when the track count
                        // is an exact multiple of it.
                        if (multipleAddList.Count > 0)
                        {
                            SaveAction(DateTime.Now, AutoSyncAction.AddMultipleToPlaylist, multipleAddList);
                            multipleAddList.Clear();
                        }
                        break;

                    case TrackListType.Shortlist:
                        throw new NotImplementedException();
                }

                RaiseLocalQueueChangedEvent();
            }
        }

        /// <summary>
        /// Playlist and Shortlist each save a single remove action; any other list type saves
        /// nothing but still raises the queue event.
        /// </summary>
        public static void RecordTrackRemovedFromList(DLL_Track track, TrackListType listType)
        {
            if (AutoSyncActive)
            {
                switch (listType)
                {
                    case TrackListType.Playlist:

                        SaveAction(DateTime.Now, AutoSyncAction.RemoveFromPlaylist, track);
                        break;
                    case TrackListType.Shortlist:

                        SaveAction(DateTime.Now, AutoSyncAction.RemoveFromShortlist, track);
                        break;
                }

                RaiseLocalQueueChangedEvent();
            }
        }

        public static void RecordTrackMarkedListened(DLL_Track track)
        {
            LogWriter.Debug("Request to record TrackMarkListened action" +
                            " AutoSyncActive[" + AutoSyncActive + "]" +
                            " Artist[" + track.Artist + "]" +
                            " Title[" + track.Title + "]");

            if (AutoSyncActive)
            {
                SaveAction(DateTime.Now, AutoSyncAction.MarkListened, track);
                RaiseLocalQueueChangedEvent();
            }
        }


        /// <summary>
        /// Takes an explicit date so BatchMarkListenedActions can date the combined action by its
        /// latest original rather than by now.
        /// </summary>
        public static void RecordMultiTrackMarkedListened(DateTime dateTime, List<DLL_Track> tracks)
        {
            LogWriter.Debug("Request to record MultiTrackMarkListened action" +
                            " AutoSyncActive[" + AutoSyncActive + "]" +
                            " TrackCount[" + tracks.Count + "]");

            if (AutoSyncActive)
            {
                SaveAction(dateTime, AutoSyncAction.MultiMarkListened, tracks);
                RaiseLocalQueueChangedEvent();
            }
        }


        public static void RecordTrackMarkedNotListened(DLL_Track track)
        {
            if (AutoSyncActive)
            {
                SaveAction(DateTime.Now, AutoSyncAction.MarkNotListened, track);
                RaiseLocalQueueChangedEvent();
            }
        }

        public static void RecordDatasourceUserSettingsChanged(DatasourceUserSettings datasourceSettings)
        {
            if (AutoSyncActive)
            {
                SaveAction(DateTime.Now, AutoSyncAction.ChangeSources, datasourceSettings);
                RaiseLocalQueueChangedEvent();
            }
        }

        public static void RecordLastFetchTimesChanged(SerializableDictionary<string, DateTime> lastFetchTimes)
        {
            if (AutoSyncActive)
            {
                SaveAction(DateTime.Now, AutoSyncAction.LastFetchTimesChanged, lastFetchTimes);
                RaiseLocalQueueChangedEvent();
            }
        }

        /// <summary>
        /// On the receiving device the name is matched exactly in ProcessCustomEvent, where only
        /// MarkAllListened and GetDataFromOtherDevices are handled.
        /// </summary>
        public static void RecordCustomEvent(string name)
        {
            if (AutoSyncActive)
            {
                SaveAction(DateTime.Now, AutoSyncAction.CustomEvent, name);
                RaiseLocalQueueChangedEvent();
            }
        }

        /// <summary>
        /// History is split into AddHistory actions of at most AutoSyncSendHistoryBatchAmount
        /// items: with 100 and 250 items that is 100, 100 and 50. Unlike the Record methods it
        /// raises no queue-changed event.
        /// </summary>
        public static void SendHistory(List<TrackHistoryItem> history)
        {
            if (AutoSyncActive)
            {
                // Break into max sizes
                List<TrackHistoryItem> batch = new List<TrackHistoryItem>();
                foreach (TrackHistoryItem historyItem in history)
                {
                    batch.Add(historyItem);
                    if (batch.Count >= _envSettings.AutoSyncSendHistoryBatchAmount)
                    {
                        SaveAction(DateTime.Now, AutoSyncAction.AddHistory, batch);
                        batch.Clear();
                    }
                }
                if (batch.Count > 0)
                {
                    SaveAction(DateTime.Now, AutoSyncAction.AddHistory, batch);
                    batch.Clear();
                }
            }
        }

        /// <summary>
        /// Marks every stored AutoSync action consumed in one call, then reports the new count.
        /// </summary>
        public static void ClearLocalQueue()
        {
            // Mark all AutoSync Actions as consumed
            ActionManager.MarkSyncActionsConsumed();
            RaiseLocalQueueChangedEvent();
        }

        /// <summary>
        /// Maps each AutoSyncAction to its ActionManager save call and casts data to the type that
        /// call takes, so a mismatched data type throws InvalidCastException. The date is passed on
        /// only for MultiMarkListened; every other case ignores it, and an unlisted value throws.
        /// </summary>
        private static void SaveAction(DateTime date, AutoSyncAction syncAction, object data)
        {
            LogWriter.Debug("Request to save action Action[" + syncAction + "]");
            switch (syncAction)
            {
                case Core.AutoSync.AutoSyncAction.AddMultipleToPlaylist:
                    ActionManager.SaveSyncAddMultipleToPlaylistAction((List<DLL_Track>)data);
                    break;
                case Core.AutoSync.AutoSyncAction.UpdateFilters:
                    ActionManager.SaveSyncUpdateFiltersAction((List<SyncUpdateFiltersAction>)data);
                    break;
                case Core.AutoSync.AutoSyncAction.UpdateMultipleToShortlist:
                    ActionManager.SaveSyncUpdateMultipleToShortlistAction((List<DLL_Track>)data);
                    break;
                case Core.AutoSync.AutoSyncAction.AddToShortlist:
                    ActionManager.SaveSyncAddToShortlistAction((DLL_Track)data);
                    break;
                case Core.AutoSync.AutoSyncAction.RemoveFromPlaylist:
                    ActionManager.SaveSyncRemoveFromPlaylistAction((DLL_Track)data);
                    break;
                case Core.AutoSync.AutoSyncAction.MarkListened:
                    ActionManager.SaveSyncMarkListenedAction((DLL_Track)data);
                    break;
                case Core.AutoSync.AutoSyncAction.MarkNotListened:
                    ActionManager.SaveSyncMarkNotListenedAction((DLL_Track)data);
                    break;
                case Core.AutoSync.AutoSyncAction.RemoveFromShortlist:
                    ActionManager.SaveSyncRemoveFromShortlistAction((DLL_Track)data);
                    break;
                case Core.AutoSync.AutoSyncAction.AddHistory:
                    ActionManager.SaveSyncAddHistoryAction((List<TrackHistoryItem>)data);
                    break;
                case Core.AutoSync.AutoSyncAction.ChangeSources:
                    ActionManager.SaveSyncChangeDatasourcesAction((DatasourceUserSettings)data);
                    break;
                case Core.AutoSync.AutoSyncAction.CustomEvent:
                    ActionManager.SaveSyncCustomEventAction((string)data);
                    break;
                case Core.AutoSync.AutoSyncAction.LastFetchTimesChanged:
                    ActionManager.SaveSyncLastFetchTimesChangedAction((SerializableDictionary<string, DateTime>)data);
                    break;
                case Core.AutoSync.AutoSyncAction.MultiMarkListened:
                    ActionManager.SaveSyncMultiMarkListenedAction(date, (List<DLL_Track>)data);
                    break;
                default:
                    throw new Exception("Unrecognised AutoSyncAction[" + syncAction + "] attempted to be saved");
            }
        }
    }
}
