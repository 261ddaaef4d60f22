/*
 * Records that the user read an in-app message: the InAppMessage goes into Data under the
 * InAppMessageRead code, and the text of the user's chosen response sits in its own ActionTaken
 * property.
 */
using System;
using System.Xml.Serialization;

using APICommon.InAppMessaging;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(InAppMessage))]
    public class ActionInAppMessageRead : Action
    {
        /// <summary>
        /// The text of the action taken by the user
        /// </summary>
        public string ActionTaken { get; set; }

        public ActionInAppMessageRead() 
            : base()
        { }

        public ActionInAppMessageRead(InAppMessage message, string actionTaken)
            : base(ActionCode.InAppMessageRead)
        {
            Data = message;
            // ActionTrackingHelper's InAppMessageRead case converts only an InAppMessage, so
            // ActionTaken is not part of that payload.
            ActionTaken = actionTaken; 
        }

        /// <summary>
        /// Rebuild form; the stored date and status replace the base timestamp and Fresh status.
        /// </summary>
        public ActionInAppMessageRead(long id, DateTime date, ActionStatus status, InAppMessage message, string actionTaken)
            : base(ActionCode.InAppMessageRead)
        {
            ID = id;
            Date = date;
            Status = status;
            Data = message;
            ActionTaken = actionTaken; 
        }
    }
}
