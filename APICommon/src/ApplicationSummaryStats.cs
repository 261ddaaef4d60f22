using System;

namespace APICommon
{
    /// <summary>
    /// Payload of the stats responses (ProfileSummaryResponse, TrafficSummaryResponse).
    /// </summary>
    [Serializable]
    public class ApplicationSummaryStats
    {
    }

    /// <summary>
    /// An application profile as listed in ApplicationTrafficStats.
    /// </summary>
    [Serializable]
    public class ExpandedApplicationProfile : DaldaTec.ApplicationProfile
    {
    }
}
