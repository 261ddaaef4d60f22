/*
 * Describes one action tied to an application instance: the same date, code, status and untyped
 * Data as Action, but identified by an ApplicationInstanceID string instead of a numeric ID. The
 * XmlInclude entries let the object-typed Data hold a DLL_Track, an InAppMessage or a
 * List<DLL_Track> during XML serialization.
 */
using System;
using System.Xml.Serialization;

using APICommon.Common;
using APICommon.InAppMessaging;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(DLL_Track))]
    [XmlInclude(typeof(InAppMessage))]
    [XmlInclude(typeof(System.Collections.Generic.List<DLL_Track>))]
    public class RemoteAction
    {
        public string ApplicationInstanceID { get; set; }
        public DateTime Date { get; set; }
        public ActionCode Code { get; set; }
        public ActionStatus Status { get; set; }
        public object Data { get; set; }

        /// <summary>
        /// Parameterless form for XmlSerializer that leaves every property at its default.
        /// </summary>
        public RemoteAction()
        { }

        public RemoteAction(string applicationInstanceId, DateTime date, ActionCode code, ActionStatus status, object data)
        {
            ApplicationInstanceID = applicationInstanceId; 
            Date = date; 
            Code = code;
            Status = status; 
            Data = data;
        }
    }
}
