using System.Collections.Generic;
using System.Reflection;
using APICommon.ActionTracking;
using APICommon.Common;
using APICommon.InAppMessaging;
using log4net;

namespace Core.ActionTracking
{
    /// <summary>
    /// Saves and fetches sync action callers use to keep track of what actions need to be consumed by the server
    /// </summary>
    public static class ActionManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Every method dereferences this field, so SetDataAccessManager must be called before any
        /// other member; until then each call throws a NullReferenceException.
        /// </summary>
        private static DataAccessManager _dataAccessManager;

        /// <summary>
        /// Initialise the action manager with the given data access manager
        /// </summary>
        /// <param name="dataAccessManager">User data access manager</param>
        public static void SetDataAccessManager(DataAccessManager dataAccessManager)
        {
            // Replacing the manager later redirects all following saves and reads to the new
            // store; actions already queued in the old store stay there.
            _dataAccessManager = dataAccessManager;
        }

        /// <summary>
        /// Passes straight through to the data access layer, which decides which of the given codes
        /// older than the threshold are expired.
        /// </summary>
        public static void ExpireActions(List<ActionCode> codes, System.DateTime threshold)
        {
            _dataAccessManager.ExpireActions(codes, threshold);
        }

        #region Callable actions

        /// <summary>
        /// Saves an action to mark lots of tracks as listened to be processed later to sync with the server
        /// </summary>
        /// <param name="date">Date tracks were listened</param>
        /// <param name="tracks">Tracks that were listened</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveSyncMultiMarkListenedAction(System.DateTime date, List<DLL_Track> tracks)
        {
            // The track count is read before saving, so a null list throws here before anything is
            // written.
            LogWriter.Debug("Saving SyncMultiMarkListenedAction for [" + tracks.Count + "] tracks");
            ActionSyncMultiMarkListened action = new ActionSyncMultiMarkListened(date, tracks);
            // SaveAction returns -1 or lower on failure and the new row id otherwise, so any id of
            // zero or more counts as saved.
            int actionId = _dataAccessManager.SaveAction(action);
            if (actionId > -1)
            {
                LogWriter.Debug("Saved with ActionID [" + actionId + "]");
                return true;
            }

            LogWriter.Error("Failed saving SyncMultiMarkListenedAction for [" + tracks.Count + "] tracks");
            return false;
        }

        /// <summary>
        /// Saves an action to add lots of tracks to the users playlist to be processed later to sync with the server
        /// </summary>
        /// <param name="tracks">Tracks to add to the users playlist</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveSyncAddMultipleToPlaylistAction(List<DLL_Track> tracks)
        {
            LogWriter.Debug("Saving SyncAddMultipleToPlaylistAction for [" + tracks.Count + "] tracks");
            ActionSyncAddMultipleToPlaylist action = new ActionSyncAddMultipleToPlaylist(tracks);
            int actionId = _dataAccessManager.SaveAction(action);
            if (actionId > -1)
            {
                LogWriter.Debug("Saved with ActionID [" + actionId + "]");
                return true;
            }

            LogWriter.Error("Failed saving SyncAddMultipleToPlaylistAction for [" + tracks.Count + "] tracks");
            return false;
        }

        /// <summary>
        /// Saves an action to update the given filter GUIDS to be processed later to sync with the server
        /// </summary>
        /// <param name="filterActions">List of filter GUIDS with new values</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveSyncUpdateFiltersAction(List<SyncUpdateFiltersAction> filterActions)
        {
            LogWriter.Debug("Saving SyncUpdateFiltersAction for [" + filterActions.Count + "] filter actions");
            ActionSyncUpdateFilters action = new ActionSyncUpdateFilters(filterActions);
            int actionId = _dataAccessManager.SaveAction(action);
            if (actionId > -1)
            {
                LogWriter.Debug("Saved with ActionID [" + actionId + "]");
                return true;
            }

            LogWriter.Error("Failed saving SyncUpdateFiltersAction for [" + filterActions.Count + "] filter actions");
            return false;
        }

        /// <summary>
        /// Saves an action to add multiple tracks to shortlist to be processed later to sync with the server
        /// </summary>
        /// <param name="tracks">List of tracks for action</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveSyncUpdateMultipleToShortlistAction(List<DLL_Track> tracks)
        {
            LogWriter.Debug("Saving SyncUpdateMultipleToShortlistAction for [" + tracks.Count + "] tracks");
            ActionSyncUpdateMultipleToShortlist action = new ActionSyncUpdateMultipleToShortlist(tracks);
            int actionId = _dataAccessManager.SaveAction(action);
            if (actionId > -1)
            {
                LogWriter.Debug("Saved with ActionID [" + actionId + "]");
                return true;
            }

            LogWriter.Error("Failed saving SyncUpdateMultipleToShortlistAction for [" + tracks.Count + "] tracks");
            return false;
        }

        /// <summary>
        /// Saves an action to add a track to be processed later to sync with the server
        /// </summary>
        /// <param name="track">Track to add to shortlist</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveSyncAddToShortlistAction(DLL_Track track)
        {
            // Artist and Title are read for logging, so a null track throws here before the action
            // is built.
            LogWriter.Debug("Saving SyncAddToShortlistAction for track Artist[" + track.Artist + "] Title[" + track.Title + "]");
            ActionSyncAddToShortlist action = new ActionSyncAddToShortlist(track);
            int actionId = _dataAccessManager.SaveAction(action);
            if (actionId > -1)
            {
                LogWriter.Debug("Saved with ActionID [" + actionId + "]");
                return true;
            }

            LogWriter.Error("Failed saving SyncAddToShortlistAction for track Artist[" + track.Artist + "] Title[" + track.Title + "]");
            return false;
        }

        /// <summary>
        /// Saves an action to remove a track from playlist to be processed later to sync with the server
        /// </summary>
        /// <param name="track">Track to remove from playlist</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveSyncRemoveFromPlaylistAction(DLL_Track track)
        {
            ActionSyncRemoveFromPlaylist action = new ActionSyncRemoveFromPlaylist(track);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        /// <summary>
        /// Saves an action to remove a track from shortlist to be processed later to sync with the server
        /// </summary>
        /// <param name="track">Track to remove from shortlist</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveSyncRemoveFromShortlistAction(DLL_Track track)
        {
            ActionSyncRemoveFromShortlist action = new ActionSyncRemoveFromShortlist(track);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        /// <summary>
        /// Saves an action to mark a track as listened to be processed later to sync with the server
        /// </summary>
        /// <param name="track">Track to mark as listened</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveSyncMarkListenedAction(DLL_Track track)
        {
            LogWriter.Debug("Saving SyncMarkListenedAction for track Artist[" + track.Artist + "] Title[" + track.Title + "]");
            ActionSyncMarkListened action = new ActionSyncMarkListened(track);
            int actionId = _dataAccessManager.SaveAction(action);
            if (actionId > -1)
            {
                LogWriter.Debug("Saved with ActionID [" + actionId + "]");
                return true;
            }

            LogWriter.Error("Failed saving SyncMarkListenedAction for track Artist[" + track.Artist + "] Title[" + track.Title + "]");
            return false;
        }

        /// <summary>
        /// Saves an action to mark a track as not listened to be processed later to sync with the server
        /// </summary>
        /// <param name="track">Track to mark as not listened</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveSyncMarkNotListenedAction(DLL_Track track)
        {
            ActionSyncMarkNotListened action = new ActionSyncMarkNotListened(track);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        /// <summary>
        /// Saves an action to add history to be processed later to sync with the server
        /// </summary>
        /// <param name="history">History to upload</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveSyncAddHistoryAction(List<TrackHistoryItem> history)
        {
            ActionSyncAddHistory action = new ActionSyncAddHistory(history);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        /// <summary>
        /// Saves an action to change datasources to be processed later to sync with the server
        /// </summary>
        /// <param name="settings">DatasourceUserSettings to change</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveSyncChangeDatasourcesAction(DatasourceUserSettings settings)
        {
            ActionSyncChangeSources action = new ActionSyncChangeSources(settings);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        /// <summary>
        /// Saves an action to register a custom event
        /// </summary>
        /// <param name="name">Event name</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveSyncCustomEventAction(string name)
        {
            ActionSyncCustomEvent action = new ActionSyncCustomEvent(name);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        /// <summary>
        /// Saves an action to sync last fetch times for tracks and beatport genres to be processed later to sync with the server
        /// </summary>
        /// <param name="lastFetchTimes">Last fetch times per source or genre id</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveSyncLastFetchTimesChangedAction(SerializableDictionary<string, System.DateTime> lastFetchTimes)
        {
            // The dictionary is wrapped rather than copied into a new instance, so changes the
            // caller makes to it before the action is stored can reach the saved data.
            DatasourceFetchData data = new DatasourceFetchData { LastFetchData = lastFetchTimes };
            ActionSyncLastFetchTimesChanged action = new ActionSyncLastFetchTimesChanged(data);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        #endregion

        #region Non sync actions

        /// <summary>
        /// Saves an action to add a track to shortlist to be processed later to sync with the server
        /// </summary>
        /// <param name="track">Track to add to shortlist</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveAddToShortlistAction(DLL_Track track)
        {
            ActionAddToShortlist action = new ActionAddToShortlist(track);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        /// <summary>
        /// Saves a custom action to sync with the server to process later
        /// </summary>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveRecheckPricesAction()
        {
            // Only allow one queued of this custom event action, delete prior
            // open ones before adding more of this action code
            _dataAccessManager.CleanCustomEventActionsWithName(CustomEvent.RecheckPrices.ToString());
            // The prior clean keeps at most one open RecheckPrices action queued, so the date read
            // back by GetLastRecheckPricesAction comes from this newest save rather than from an
            // older duplicate.
            ActionCustomEvent action = new ActionCustomEvent(CustomEvent.RecheckPrices);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        /// <summary>
        /// Saves a custom action to sync with the server to process later
        /// </summary>
        /// <param name="customEvent">Event type</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveCustomEventAction(CustomEvent customEvent)
        {
            ActionCustomEvent action = new ActionCustomEvent(customEvent);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        public static bool SaveGetStoreChartsAction()
        {
            ActionCustomEvent action = new ActionCustomEvent(CustomEvent.GetStoreCharts);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        public static bool SaveGetLatestAction()
        {
            ActionCustomEvent action = new ActionCustomEvent(CustomEvent.GetLatest);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        public static bool SaveGetFinishedAction()
        {
            ActionCustomEvent action = new ActionCustomEvent(CustomEvent.GetFinished);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        public static bool SaveGetCancelledAction()
        {
            ActionCustomEvent action = new ActionCustomEvent(CustomEvent.GetCancelled);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        public static bool SaveGetLatestFollowedAction()
        {
            ActionCustomEvent action = new ActionCustomEvent(CustomEvent.GetLatestFollowed);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        public static bool SaveGetPopularAction()
        {
            ActionCustomEvent action = new ActionCustomEvent(CustomEvent.GetPopular);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        public static bool SaveGetChartPlaylistAction()
        {
            ActionCustomEvent action = new ActionCustomEvent(CustomEvent.GetChartPlaylist);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        public static bool SaveGetMoreByArtistAction()
        {
            ActionCustomEvent action = new ActionCustomEvent(CustomEvent.GetMoreByArtist);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        public static bool SaveGetMoreByLabelAction()
        {
            ActionCustomEvent action = new ActionCustomEvent(CustomEvent.GetMoreByLabel);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        public static bool SaveSearchAction()
        {
            ActionCustomEvent action = new ActionCustomEvent(CustomEvent.Search);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        public static bool SaveSearchFinishedAction()
        {
            ActionCustomEvent action = new ActionCustomEvent(CustomEvent.SearchFinished);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        public static bool SaveSearchCancelledAction()
        {
            ActionCustomEvent action = new ActionCustomEvent(CustomEvent.SearchCancelled);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        #endregion

        #region Getters

        /// <summary>
        /// Get the last time we checked for recheck prices
        /// </summary>
        /// <returns>Date of last recheck prices</returns>
        public static System.DateTime GetLastRecheckPricesAction()
        {
            ActionCustomEvent action = _dataAccessManager.GetLastCustomEventActionWithName(CustomEvent.RecheckPrices);
            // With no recheck prices action stored this returns DateTime.MinValue, so a caller
            // comparing against it treats prices as never checked and due for a recheck.
            return action?.Date ?? System.DateTime.MinValue;
        }

        /// <summary>
        /// Saves an action to register an in app message was read
        /// </summary>
        /// <param name="message">Message read</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveInAppMessageReadAction(InAppMessage message)
        {
            // A plain read is stored with a fixed action text, so reads and call to action
            // responses share one action type and differ only in that string.
            ActionInAppMessageRead action = new ActionInAppMessageRead(message, "no action needed");
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        /// <summary>
        /// Saves an action to register an in app message call to action
        /// </summary>
        /// <param name="message">Message calling to action</param>
        /// <param name="actionTaken">Action the user took after viewing the message</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveInAppMessageActionTaken(InAppMessage message, string actionTaken)
        {
            ActionInAppMessageRead action = new ActionInAppMessageRead(message, actionTaken);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        /// <summary>
        /// Saves an action to register a cart was triggered before routing to store
        /// </summary>
        /// <param name="storeName">Store being redirected to</param>
        /// <param name="tracks">List of tracks being added to the cart</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveAddToStoreCartActions(string storeName, List<DLL_Track> tracks)
        {
            ActionAddToStoreCart action = new ActionAddToStoreCart(new AddToStoreCartData(storeName, tracks));
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        /// <summary>
        /// Saves an action to register a cart was triggered before downloading as sollavan cart
        /// </summary>
        /// <param name="tracks">List of tracks being added to the cart</param>
        /// <returns>True if action was saved, false otherwise</returns>
        public static bool SaveAddToSollavanCartAction(List<DLL_Track> tracks)
        {
            ActionAddToSollavanCart action = new ActionAddToSollavanCart(tracks);
            int actionId = _dataAccessManager.SaveAction(action);
            return (actionId > -1);
        }

        /// <summary>
        /// Get a list of add to shortlist actions that are waiting to be synced with the server 
        /// </summary>
        /// <returns>List of add to shortlist actions</returns>
        public static List<ActionAddToShortlist> GetAddToShortlistActions()
        {
            List<ActionAddToShortlist> actions = new List<ActionAddToShortlist>();
            foreach (Action action in _dataAccessManager.GetActions(ActionCode.AddToShortlist, ActionStatus.Fresh))
            {
                // The cast assumes the data access layer builds ActionAddToShortlist instances for
                // this code; any other type throws InvalidCastException.
                actions.Add((ActionAddToShortlist)action);
            }
            return actions;
        }

        /// <summary>
        /// Get a list of actions that needs to be consumed on the server
        /// </summary>
        /// <returns>List of actions to send to server</returns>
        public static List<Action> GetActionsToConsumeRemotely()
        {
            LogWriter.Debug("Getting actions to consume remotely");
            List<Action> open = new List<Action>();
            // Actions are gathered one code at a time, so the returned list is grouped by code in
            // this order rather than ordered by date across codes. Only these codes and named
            // custom events are returned; other sync codes such as playlist or listened actions
            // are left for GetOldestActionsToConsumeRemotely.
            foreach (Action action in _dataAccessManager.GetActions(ActionCode.AddToShortlist, ActionStatus.Fresh))
            {
                open.Add(action);
            }
            foreach (Action action in _dataAccessManager.GetActions(ActionCode.SyncAddToShortlist, ActionStatus.Fresh))
            {
                open.Add(action);
            }
            foreach (Action action in _dataAccessManager.GetActions(ActionCode.SyncChangeSources, ActionStatus.Fresh))
            {
                open.Add(action);
            }
            foreach (Action action in _dataAccessManager.GetActions(ActionCode.SyncAddHistory, ActionStatus.Fresh))
            {
                open.Add(action);
            }
            foreach (Action action in _dataAccessManager.GetActions(ActionCode.InAppMessageRead, ActionStatus.Fresh))
            {
                open.Add(action);
            }
            foreach (Action action in _dataAccessManager.GetActions(ActionCode.CustomEvent, ActionStatus.Fresh))
            {
                // Custom event payloads are stored as the event name string; any other payload
                // type yields null here and the action is skipped rather than sent.
                string eventName = action.Data as string;
                // Only send named events, but not recheck prices actions
                if (eventName != null && !eventName.Equals(CustomEvent.RecheckPrices.ToString()))
                {
                    open.Add(action);
                }
            }
            LogWriter.Debug("Got [" + open.Count + "] actions");
            return open;
        }

        /// <summary>
        /// Get a list of the oldest actions that need to be processed on the server
        /// </summary>
        /// <param name="actionCodes">The action codes to get</param>
        /// <param name="numberToFetch">The number to fetch</param>
        /// <returns>List of actions to send to server</returns>
        public static List<Action> GetOldestActionsToConsumeRemotely(List<ActionCode> actionCodes, int numberToFetch)
        {
            LogWriter.Debug("Getting oldest actions to consume remotely");
            // The data access layer applies the limit, so the result holds at most numberToFetch
            // actions across all given codes combined, not per code. An empty code list or a limit
            // of zero depends on how the data access layer treats them.
            List<Action> open = _dataAccessManager.GetActions(actionCodes, ActionStatus.Fresh, numberToFetch);
            LogWriter.Debug("Got [" + open.Count + "] oldest actions");
            return open;
        }

        #endregion

        /// <summary>
        /// Updates an actions to consumed that exists on server
        /// </summary>
        /// <param name="actions">Actions to mark consumed</param>
        /// <returns>Number of actions marked consumed</returns>
        public static int MarkActionsConsumed(List<Action> actions)
        {
            LogWriter.Debug("Marking actions consumed Count[" + actions.Count + "]");
            // The returned count may be lower than the list size when some actions are already
            // consumed or no longer exist; callers should use the count rather than assume every
            // action was updated.
            int consumedCount = _dataAccessManager.MarkActionsConsumed(actions);
            LogWriter.Debug("No of actions marked consumed [" + consumedCount + "]");
            return consumedCount;
        }

        /// <summary>
        /// Updates an actions to consumed that exists on server
        /// </summary>
        /// <param name="actionIds">Action ids to mark consumed</param>
        /// <returns>Number of actions marked consumed</returns>
        public static int MarkActionsConsumed(List<long> actionIds)
        {
            // Every id is joined into the log line, so a large batch produces a long debug
            // message.
            LogWriter.Debug("Marking action ids consumed Count[" + actionIds.Count + "] Ids[" + string.Join(",", actionIds) + "]");
            int consumedCount = _dataAccessManager.MarkActionsConsumed(actionIds);
            LogWriter.Debug("No of actions marked consumed [" + consumedCount + "]");
            return consumedCount;
        }

        /// <summary>
        /// Updates open sync actions to consumed that exists on server
        /// </summary>
        /// <returns>Number of actions marked consumed</returns>
        public static int MarkSyncActionsConsumed()
        {
            LogWriter.Debug("Marking sync actions consumed");
            // Marks every open sync action consumed in one call, whatever was actually sent, so
            // call it only after the whole sync has been accepted by the server.
            int consumedCount = _dataAccessManager.MarkSyncActionsConsumed();
            LogWriter.Debug("No of actions marked consumed [" + consumedCount + "]");
            return consumedCount;
        }

        /// <summary>
        /// Cleans the action queue of actions that need to be removed
        /// </summary>
        public static void CleanDeadActions()
        {
            // Which actions count as dead is decided by the data access layer; this only forwards
            // the call.
            _dataAccessManager.CleanDeadActions();
        }
    }
}
