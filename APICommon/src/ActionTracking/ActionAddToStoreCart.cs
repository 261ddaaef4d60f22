/*
 * Records adding tracks to a named store's cart. AddToStoreCartData bundles the store name with
 * its tracks and becomes the action's Data under the AddToStoreCart code, and ActionTrackingHelper
 * serializes and restores that bundle as a single XML document.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using APICommon.Common;

namespace APICommon.ActionTracking
{
    [Serializable]
    [XmlInclude(typeof(AddToStoreCartData))]
    public class ActionAddToStoreCart : Action
    {
        public ActionAddToStoreCart() 
            : base()
        { }

        public ActionAddToStoreCart(AddToStoreCartData data)
            : base(ActionCode.AddToStoreCart)
        {
            Data = data; 
        }

        public ActionAddToStoreCart(long id, DateTime date, ActionStatus status, AddToStoreCartData data)
            : base(ActionCode.AddToStoreCart)
        {
            ID = id; 
            Date = date; 
            Status = status;
            Data = data; 
        }
    }

    /// <summary>
    /// Payload object for ActionAddToStoreCart, holding the store name and the tracks added.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(List<DLL_Track>))]
    public class AddToStoreCartData
    {
        public string StoreName { get; set; }
        public List<DLL_Track> Tracks { get; set; }

        /// <summary>
        /// Gives an empty name and an empty list, so a new instance has no null members until
        /// something sets one.
        /// </summary>
        public AddToStoreCartData()
        {
            StoreName = "";
            Tracks = new List<DLL_Track>(); 
        }

        /// <summary>
        /// Keeps the caller's list reference, and either argument may be null.
        /// </summary>
        public AddToStoreCartData(string storeName, List<DLL_Track> tracks)
        {
            StoreName = storeName;
            Tracks = tracks; 
        }
    }
}
