using System;
using System.Collections.Generic;
using System.Net;
using APICommon.Common;
using APICommon.InAppMessaging;

namespace APICommon
{
    /// <summary>
    /// What the backend answers to an uploaded report or cart.
    /// </summary>
    [Serializable]
    public class SendCrashReportResult
    {
        public bool Successful { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// One page of the backend's popular or chart tracks; Offset is the index of the first track.
    /// </summary>
    [Serializable]
    public class GetTracksResponse
    {
        public int TotalTracks { get; set; }
        public int Offset { get; set; }
        public List<DLL_Track> Tracks { get; set; }
    }

    /// <summary>
    /// Carried, as XML, in the Message of a successful application profile update.
    /// </summary>
    [Serializable]
    public class ProfileUpdatePiggybackResponse
    {
        public DaldaTec.ApplicationProfile RemoteAppProfile { get; set; }
        public List<InAppMessage> InAppMessages { get; set; }
    }

    /// <summary>
    /// The status and body text of a raw REST call.
    /// </summary>
    public class RestResponse
    {
        public HttpStatusCode statusCode;
        public string asString;
    }
}
