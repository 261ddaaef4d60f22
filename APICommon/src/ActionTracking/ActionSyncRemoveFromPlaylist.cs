/*
 * Records one DLL_Track removed from a playlist, held in Data under the SyncRemoveFromPlaylist
 * code.
 */
using System;
using System.Xml.Serialization;

using APICommon.Common;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(DLL_Track))]
    public class ActionSyncRemoveFromPlaylist : Action
    {
        public ActionSyncRemoveFromPlaylist()
            : base()
        { }

        public ActionSyncRemoveFromPlaylist(DLL_Track track)
            : base(ActionCode.SyncRemoveFromPlaylist)
        {
            Data = track;
        }

        /// <summary>
        /// Rebuild form; the stored id, date and status replace what the base constructor set.
        /// </summary>
        public ActionSyncRemoveFromPlaylist(long id, DateTime date, ActionStatus status, DLL_Track track)
            : base(ActionCode.SyncRemoveFromPlaylist)
        {
            ID = id;
            Date = date;
            Status = status;
            Data = track;
        }
    }
}
