/*
 * Records one DLL_Track removed from the shortlist, held in Data under the SyncRemoveFromShortlist
 * code.
 */
using System;
using System.Xml.Serialization;

using APICommon.Common;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(DLL_Track))]
    public class ActionSyncRemoveFromShortlist : Action
    {
        public ActionSyncRemoveFromShortlist()
            : base()
        { }

        public ActionSyncRemoveFromShortlist(DLL_Track track)
            : base(ActionCode.SyncRemoveFromShortlist)
        {
            Data = track;
        }

        /// <summary>
        /// Rebuild form; the stored id, date and status replace what the base constructor set.
        /// </summary>
        public ActionSyncRemoveFromShortlist(long id, DateTime date, ActionStatus status, DLL_Track track)
            : base(ActionCode.SyncRemoveFromShortlist)
        {
            ID = id;
            Date = date;
            Status = status;
            Data = track;
        }
    }
}
