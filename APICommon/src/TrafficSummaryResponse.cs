/*
 * Operation response that carries application traffic statistics alongside the base success flag,
 * message and error code.
 */
using System.Xml.Serialization;

namespace APICommon
{
    [XmlInclude(typeof(ApplicationSummaryStats))]
    public class TrafficSummaryResponse : OperationResponse
    {
        public ApplicationTrafficStats Stats { get; set; }

        public TrafficSummaryResponse()
        {
            // The parameterless constructor, which XmlSerializer needs, gives Stats a non-null
            // default.
            this.Stats = new ApplicationTrafficStats();
        }

        public TrafficSummaryResponse(bool success, string message, OperationResponseError errorCode, ApplicationTrafficStats stats)
            : base(success, message, errorCode)
        {
            this.Stats = stats;
        }
    }
}
