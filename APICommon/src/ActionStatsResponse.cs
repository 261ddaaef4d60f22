/*
 * Adds an ActionStats payload to OperationResponse; the XmlInclude attributes let XmlSerializer
 * handle the object-typed Data values found inside its RemoteAction list.
 */
using System;
using System.Xml.Serialization;

using APICommon.ActionTracking;
using APICommon.Common;

namespace APICommon
{
    [Serializable]
    [XmlInclude(typeof(ActionStats))]
    [XmlInclude(typeof(AddToStoreCartData))]
    [XmlInclude(typeof(DLL_Track))]
    public class ActionStatsResponse : OperationResponse
    {
        public ActionStats Stats { get; set; }

        public ActionStatsResponse()
        {
            // Keeps the base not-initialised failure state but gives a default instance non-null
            // Stats.
            Stats = new ActionStats();
        }

        public ActionStatsResponse(bool success, string message, OperationResponseError errorCode, ActionStats stats)
            : base(success, message, errorCode)
        {
            // The inherited AsXml writes only the three base fields, not Stats.
            Stats = stats; 
        }
    }
}
