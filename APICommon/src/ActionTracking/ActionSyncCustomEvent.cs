/*
 * Records a named custom event for syncing; unlike ActionCustomEvent, the caller passes the name
 * string straight into Data under the SyncCustomEvent code.
 */
using System;
using System.Xml.Serialization;

using APICommon.Common;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(DLL_Track))]
    public class ActionSyncCustomEvent : Action
    {
        public ActionSyncCustomEvent()
            : base()
        { }

        public ActionSyncCustomEvent(string name)
            : base(ActionCode.SyncCustomEvent)
        {
            Data = name;
        }

        /// <summary>
        /// Rebuild form that overwrites the base timestamp and status.
        /// </summary>
        public ActionSyncCustomEvent(long id, DateTime date, ActionStatus status, string name)
            : base(ActionCode.SyncCustomEvent)
        {
            ID = id;
            Date = date;
            Status = status;
            Data = name;
        }
    }
}
