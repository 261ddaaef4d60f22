/*
 * Records a list of DLL_Track items applied to the shortlist as a single action, held in Data
 * under the SyncUpdateMultipleToShortlist code.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using APICommon.Common;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(DLL_Track))]
    public class ActionSyncUpdateMultipleToShortlist : Action
    {
        public ActionSyncUpdateMultipleToShortlist()
            : base()
        { }

        public ActionSyncUpdateMultipleToShortlist(List<DLL_Track> tracks)
            : base(ActionCode.SyncUpdateMultipleToShortlist)
        {
            Data = tracks;
        }

        /// <summary>
        /// Rebuild form; the stored id, date and status replace the current time and Fresh status
        /// from the base constructor.
        /// </summary>
        public ActionSyncUpdateMultipleToShortlist(long id, DateTime date, ActionStatus status, List<DLL_Track> tracks)
            : base(ActionCode.SyncUpdateMultipleToShortlist)
        {
            ID = id;
            Date = date;
            Status = status;
            Data = tracks;
        }
    }
}
