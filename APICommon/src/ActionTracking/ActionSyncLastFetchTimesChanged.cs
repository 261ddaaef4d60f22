/*
 * Records that last fetch times changed, keeping the DatasourceFetchData object in Data under the
 * SyncLastFetchTimesChanged code.
 */
using System;
using System.Xml.Serialization;

using APICommon.Common;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(DatasourceFetchData))]
    public class ActionSyncLastFetchTimesChanged : Action
    {
        public ActionSyncLastFetchTimesChanged()
            : base()
        { }

        public ActionSyncLastFetchTimesChanged(DatasourceFetchData lastFetchTimes)
            : base(ActionCode.SyncLastFetchTimesChanged)
        {
            Data = lastFetchTimes;
        }

        /// <summary>
        /// Rebuild form; the stored id, date and status replace the current time and Fresh status
        /// that the base constructor set.
        /// </summary>
        public ActionSyncLastFetchTimesChanged(long id, DateTime date, ActionStatus status, DatasourceFetchData lastFetchTimes)
            : base(ActionCode.SyncLastFetchTimesChanged)
        {
            ID = id;
            Date = date;
            Status = status;
            Data = lastFetchTimes;
        }
    }
}
