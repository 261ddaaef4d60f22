/*
 * Records several tracks marked as listened in a single action, with the List<DLL_Track> in Data
 * under the SyncMultiListened code. Unlike the other action types, even its parameterless
 * constructor sets the code.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using APICommon.Common;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(DLL_Track))]
    public class ActionSyncMultiMarkListened : Action
    {
        public ActionSyncMultiMarkListened()
            : base(ActionCode.SyncMultiListened)
        { }

        public ActionSyncMultiMarkListened(List<DLL_Track> tracks)
            : base(ActionCode.SyncMultiListened)
        {
            Data = tracks; 
        }

        /// <summary>
        /// Keeps ID 0 and Fresh status from the base but replaces the current-time stamp with the
        /// given date.
        /// </summary>
        public ActionSyncMultiMarkListened(DateTime date, List<DLL_Track> tracks)
            : base(ActionCode.SyncMultiListened)
        {
            Date = date;
            Data = tracks;
        }

        /// <summary>
        /// Full rebuild form with stored id, date and status.
        /// </summary>
        public ActionSyncMultiMarkListened(long id, DateTime date, ActionStatus status, List<DLL_Track> tracks)
            : base(ActionCode.SyncMultiListened)
        {
            ID = id;
            Date = date;
            Status = status;
            Data = tracks;
        }
    }
}
