/*
 * Records one DLL_Track being marked as not listened, held in Data under the SyncMarkNotListened
 * code.
 */
using System;
using System.Xml.Serialization;

using APICommon.Common;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(DLL_Track))]
    public class ActionSyncMarkNotListened : Action
    {
        public ActionSyncMarkNotListened()
            : base()
        { }

        public ActionSyncMarkNotListened(DLL_Track track)
            : base(ActionCode.SyncMarkNotListened)
        {
            Data = track;
        }

        /// <summary>
        /// Rebuild form; the stored date and status replace the base timestamp and Fresh status.
        /// </summary>
        public ActionSyncMarkNotListened(long id, DateTime date, ActionStatus status, DLL_Track track)
            : base(ActionCode.SyncMarkNotListened)
        {
            ID = id;
            Date = date;
            Status = status;
            Data = track;
        }
    }
}
