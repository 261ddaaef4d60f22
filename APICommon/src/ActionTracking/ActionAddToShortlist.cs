/*
 * Records adding one DLL_Track to the shortlist, carried in Data under the AddToShortlist code;
 * the parameterless constructor serves XmlSerializer and leaves Code at its default.
 */
using System;
using System.Xml.Serialization;

using APICommon.Common;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(DLL_Track))]
    public class ActionAddToShortlist : Action
    {
        public ActionAddToShortlist() 
            : base()
        { }

        public ActionAddToShortlist(DLL_Track track)
            : base(ActionCode.AddToShortlist)
        {
            Data = track;
        }

        /// <summary>
        /// Rebuild form that swaps the base timestamp and Fresh status for stored values.
        /// </summary>
        public ActionAddToShortlist(long id, DateTime date, ActionStatus status, DLL_Track track)
            : base(ActionCode.AddToShortlist)
        {
            ID = id;
            Date = date;
            Status = status;
            Data = track;
        }
    }
}
