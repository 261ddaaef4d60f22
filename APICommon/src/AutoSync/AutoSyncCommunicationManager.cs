/*
 * Wraps the AutoSync REST endpoint in three calls keyed by application instance id and profile id:
 * pushing actions (POST), pulling pending actions (PUT) and marking pulled actions consumed
 * (DELETE). Each call builds one of the serializable request classes at the end of this file and
 * sends it through ApiUtils.SendRestRequest. On a caught exception each call logs it and returns
 * false or an empty list instead of throwing. SendGetDataFromOtherDevicesRequest is a thin layer
 * over PushActions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using log4net;
using System.Runtime.Serialization.Formatters;

using APICommon.ActionTracking;
using Action = APICommon.ActionTracking.Action;

namespace APICommon.AutoSync
{
	public static class AutoSyncCommunicationManager
	{
		/// <summary>
		/// One logger, named after the declaring type, shared by every method here.
		/// </summary>
		private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		
		/// <summary>
		/// Rebuilt on each access from ApiUtils.RestServiceRootSecureUrl, so all three verbs hit
		/// the same path and differ only in HTTP method.
		/// </summary>
		private static string AutoSyncEndpoint
		{
			get
			{
				return ApiUtils.RestServiceRootSecureUrl + "/AutoSync";
			}
		}
		
		/// <summary>
		/// Returns the server's boolean answer, or false if sending throws. actionIds is read
		/// before the try block, so a null list throws out of the method instead of being logged.
		/// </summary>
		public static bool MarkActionsConsumed(string appInstanceId, int profileId, List<long> actionIds)
		{
            LogWriter.Debug("Sending MarkConsumed action for [" + actionIds.Count + "] ids");
			try
			{
				var request = new SollavanAutoSyncMarkConsumedData()
				{
					ApplicationInstanceID = appInstanceId,
					ProfileID = profileId,
					ActionIds = actionIds
				};

				bool result = ApiUtils.SendRestRequest<SollavanAutoSyncMarkConsumedData, Boolean>(AutoSyncEndpoint, "DELETE", request, true);
				return result;

			}
			catch (Exception ex)
			{
                LogWriter.Error(ErrorHandling.ExtractExceptionInfo(ex, "Failed sending MarkActionsConsumed for [" + actionIds.Count + "] actions"));
			}

			// Reached only after a caught exception.
			return false;
		}
		
		/// <summary>
		/// Returns the ids the server reports as stored; the list starts empty, so a failed call
		/// yields an empty list, not null.
		/// </summary>
		public static List<long> PushActions(string appInstanceId, int profileId, List<Action> actions)
		{
			var pushedIds = new List<long>();
			try
			{
				var request = new SollavanAutoSyncPushData()
				{
					ApplicationInstanceID = appInstanceId,
					ProfileID = profileId,
					Actions = actions

				};

                // Guarded so the per-action strings are only built when debug output is on.
                if (LogWriter.IsDebugEnabled)
                {
                    LogWriter.Debug("Pushing SollavanAutoSyncPushData: ApplicationInstanceID:[" + request.ApplicationInstanceID + "] ProfileID[" + request.ProfileID + "]");
                    foreach (Action action in request.Actions)
                    {
                        LogWriter.Debug("Action: Code[" + action.Code + "] ID[" + action.ID + "] Date[" + action.Date + "] Status[" + action.Status + "]");
                    }
                }
				pushedIds = ApiUtils.SendRestRequest<SollavanAutoSyncPushData, List<long>>(AutoSyncEndpoint, "POST", request, true);


			    if (LogWriter.IsDebugEnabled)
				{
					// Joins the ids with commas and no trailing separator; for example, ids 5 and
					// 9 give "5,9".
					string pushedIdsString = "";
					foreach (long pushedID in pushedIds)
					{
						if (pushedIdsString.Length > 0)
						{
							pushedIdsString += ",";
						}
						pushedIdsString += pushedID;
					}
					LogWriter.Debug("Pushed Ids [" + pushedIdsString + "]");
				}
				
			}
			catch (Exception ex)
			{
                LogWriter.Error(ErrorHandling.ExtractExceptionInfo(ex));
			}
			return pushedIds;
		}

		/// <summary>
		/// The two free-item counts travel in the request body; the result is the server's action
		/// list, or an empty list after a failure.
		/// </summary>
		public static List<Action> PullActions(string appInstanceId, int profileId, int playlistTracklistItemsFree, int shortlistTracklistItemsFree)
		{
			var actions = new List<Action>();
			try
			{
				
				var request = new SollavanAutoSyncPullData()
				{
					ApplicationInstanceID = appInstanceId,
					ProfileID = profileId,
					PlaylistTracklistItemsFree = playlistTracklistItemsFree,
					ShortlistTracklistItemsFree = shortlistTracklistItemsFree
				};

                actions = ApiUtils.SendRestRequest<SollavanAutoSyncPullData, List<Action>>(AutoSyncEndpoint, "PUT", request, true);

			}
			catch (Exception ex)
			{
                LogWriter.Error(ErrorHandling.ExtractExceptionInfo(ex));
			}
			
			return actions;
		}

        /// <summary>
        /// Pushes a single "GetDataFromOtherDevices" custom event cast to Action. Success means the
        /// server returned at least one pushed id; because PushActions already swallows its own
        /// errors, a failure normally shows up here as an empty id list.
        /// </summary>
        public static bool SendGetDataFromOtherDevicesRequest(string appInstanceId, int profileId)
        {
            try
            {
                var request = new ActionSyncCustomEvent("GetDataFromOtherDevices");
                var pushedIds = PushActions(appInstanceId, profileId, new List<Action>{ (Action)request});
                if (pushedIds.Count > 0)
                {
                    LogWriter.Debug("Pushed GetDataFromOtherDevices request successfully");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandling.ExtractExceptionInfo(ex));
            }

            // Reached both on an empty id list and after an exception.
            LogWriter.Error("Failed sending GetDataFromOtherDevices request");
            return false;

        }
	}

	/// <summary>
	/// Body for PushActions.
	/// </summary>
	[System.Serializable]
	public class SollavanAutoSyncPushData
	{
		public string ApplicationInstanceID { get; set; }
		public int ProfileID { get; set; }
		public List<Action> Actions { get; set; }
	}

	/// <summary>
	/// Body for PullActions.
	/// </summary>
	[System.Serializable]
	public class SollavanAutoSyncPullData
	{
		public string ApplicationInstanceID { get; set; }
		public int ProfileID { get; set; }

		public int PlaylistTracklistItemsFree { get; set; }
		public int ShortlistTracklistItemsFree { get; set; }
	}

	/// <summary>
	/// Body for MarkActionsConsumed.
	/// </summary>
	[System.Serializable]
	public class SollavanAutoSyncMarkConsumedData
	{
		public string ApplicationInstanceID { get; set; }
		public int ProfileID { get; set; }

		public List<long> ActionIds { get; set; }


	}

}
