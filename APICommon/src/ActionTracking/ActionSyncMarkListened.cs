/*
 * Records one DLL_Track being marked as listened, held in Data under the SyncMarkListened code.
 */
using System;
using System.Xml.Serialization;

using APICommon.Common;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(DLL_Track))]
    public class ActionSyncMarkListened : Action
    {
        public ActionSyncMarkListened()
            : base()
        { }

        public ActionSyncMarkListened(DLL_Track track)
            : base(ActionCode.SyncMarkListened)
        {
            Data = track;
        }

        /// <summary>
        /// Rebuild form; the stored date and status replace the base timestamp and Fresh status.
        /// </summary>
        public ActionSyncMarkListened(long id, DateTime date, ActionStatus status, DLL_Track track)
            : base(ActionCode.SyncMarkListened)
        {
            ID = id;
            Date = date;
            Status = status;
            Data = track;
        }
    }
}
