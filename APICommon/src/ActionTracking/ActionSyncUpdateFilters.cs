/*
 * Records a batch of filter changes for syncing: each SyncUpdateFiltersAction pairs a change type
 * with a DLL_Filter, and the list sits in Data under the SyncUpdateFilters code.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using APICommon.Common;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(SyncUpdateFiltersAction))]
    [XmlInclude(typeof(SyncUpdateFilterActionType))]
    public class ActionSyncUpdateFilters : Action
    {
        public ActionSyncUpdateFilters()
            : base()
        { }

        public ActionSyncUpdateFilters(List<SyncUpdateFiltersAction> updateActions)
            : base(ActionCode.SyncUpdateFilters)
        {
            Data = updateActions;
        }

        /// <summary>
        /// Rebuild form; the stored id, date and status replace the current time and Fresh status
        /// that the base constructor set.
        /// </summary>
        public ActionSyncUpdateFilters(long id, DateTime date, ActionStatus status, List<SyncUpdateFiltersAction> updateActions)
            : base(ActionCode.SyncUpdateFilters)
        {
            ID = id;
            Date = date;
            Status = status;
            Data = updateActions;
        }
    }
}
