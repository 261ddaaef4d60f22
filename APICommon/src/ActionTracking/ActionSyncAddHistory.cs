/*
 * Records a batch of TrackHistoryItem entries for syncing under the SyncAddHistory code; the
 * XmlInclude for List<TrackHistoryItem> lets XmlSerializer write and read that list through the
 * object-typed Data property.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using APICommon.Common;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(List<TrackHistoryItem>))]
    public class ActionSyncAddHistory : Action
    {
        public ActionSyncAddHistory()
            : base()
        { }

        public ActionSyncAddHistory(List<TrackHistoryItem> tracks)
            : base(ActionCode.SyncAddHistory)
        {
            Data = tracks;
        }

        /// <summary>
        /// Rebuild form that overwrites the base timestamp and status.
        /// </summary>
        public ActionSyncAddHistory(long id, DateTime date, ActionStatus status, List<TrackHistoryItem> tracks)
            : base(ActionCode.SyncAddHistory)
        {
            ID = id;
            Date = date;
            Status = status;
            Data = tracks;
        }
    }
}
