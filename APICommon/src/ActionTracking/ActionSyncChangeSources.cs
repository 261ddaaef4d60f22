/*
 * Records a change to the user's data source settings, holding a DatasourceUserSettings object in
 * Data under the SyncChangeSources code.
 */
using System;
using System.Xml.Serialization;

using APICommon.Common;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(DatasourceUserSettings))]
    public class ActionSyncChangeSources : Action
    {
        public ActionSyncChangeSources()
            : base()
        { }

        public ActionSyncChangeSources(DatasourceUserSettings settings)
            : base(ActionCode.SyncChangeSources)
        {
            Data = settings;
        }

        /// <summary>
        /// Rebuild form; the stored date and status replace the base timestamp and Fresh status.
        /// </summary>
        public ActionSyncChangeSources(long id, DateTime date, ActionStatus status, DatasourceUserSettings settings)
            : base(ActionCode.SyncChangeSources)
        {
            ID = id;
            Date = date;
            Status = status;
            Data = settings;
        }
    }
}
