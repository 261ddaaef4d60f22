/*
 * Operation response that carries application summary statistics alongside the base success flag,
 * message and error code.
 */
using System.Xml.Serialization;

namespace APICommon
{
    [XmlInclude(typeof(ApplicationSummaryStats))]
    public class ProfileSummaryResponse : OperationResponse
    {
        public ApplicationSummaryStats Stats { get; set; }

        public ProfileSummaryResponse()
        {
            // The parameterless constructor, which XmlSerializer needs, gives Stats a non-null
            // default.
            this.Stats = new ApplicationSummaryStats();
        }

        public ProfileSummaryResponse(bool success, string message, OperationResponseError errorCode, ApplicationSummaryStats stats)
            : base(success, message, errorCode)
        {
            this.Stats = stats;
        }
    }
}
