/*
 * Records several DLL_Track items added to a playlist as a single action under the
 * SyncAddMultipleToPlaylist code, with the whole list held in Data.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using APICommon.Common;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(DLL_Track))]
    public class ActionSyncAddMultipleToPlaylist : Action
    {
        public ActionSyncAddMultipleToPlaylist()
            : base()
        { }

        public ActionSyncAddMultipleToPlaylist(List<DLL_Track> tracks)
            : base(ActionCode.SyncAddMultipleToPlaylist)
        {
            Data = tracks;
        }

        /// <summary>
        /// Rebuild form; the stored id, date and status replace what the base constructor set.
        /// </summary>
        public ActionSyncAddMultipleToPlaylist(long id, DateTime date, ActionStatus status, List<DLL_Track> tracks)
            : base(ActionCode.SyncAddMultipleToPlaylist)
        {
            ID = id;
            Date = date;
            Status = status;
            Data = tracks;
        }
    }
}
