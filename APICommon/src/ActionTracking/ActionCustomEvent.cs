/*
 * Records a custom event under the CustomEvent code, storing the event's ToString text as Data
 * rather than the CustomEvent object itself.
 */
using System;
using System.Xml.Serialization;

namespace APICommon.ActionTracking
{
    [Serializable]
    public class ActionCustomEvent : Action
    {
        public ActionCustomEvent() 
            : base()
        { }

        public ActionCustomEvent(CustomEvent customEvent)
            : base(ActionCode.CustomEvent)
        {
            // Data holds a string, which matches the string type ActionTrackingHelper uses for the
            // CustomEvent code.
            Data = customEvent.ToString();
        }

        public ActionCustomEvent(long id, DateTime date, ActionStatus status, CustomEvent customEvent)
            : base(ActionCode.CustomEvent)
        {
            ID = id;
            Date = date;
            Status = status;
            Data = customEvent.ToString();
        }
    }
}
