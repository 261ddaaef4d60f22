/*
 * Records adding a list of DLL_Track items to the cart under the AddToSollavanCart code;
 * ActionTrackingHelper turns that whole list into one XML document for storage and restores it the
 * same way.
 */
using System;
using System.Xml.Serialization;

using APICommon.Common;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(System.Collections.Generic.List<DLL_Track>))]
    public class ActionAddToSollavanCart : Action
    {
        public ActionAddToSollavanCart() 
            : base() 
        { }

        public ActionAddToSollavanCart(System.Collections.Generic.List<DLL_Track> tracks)
            : base(ActionCode.AddToSollavanCart)
        {
            Data = tracks;
        }

        /// <summary>
        /// Rebuild form; the stored date and status replace the base constructor's current time and
        /// Fresh status.
        /// </summary>
        public ActionAddToSollavanCart(long id, DateTime date, ActionStatus status, System.Collections.Generic.List<DLL_Track> tracks)
            : base(ActionCode.AddToSollavanCart)
        {
            ID = id;
            Date = date;
            Status = status;
            Data = tracks;
        }
    }
}
