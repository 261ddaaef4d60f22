/*
 * Wraps a list of ExpandedApplicationProfile records; the parameterless constructor starts with an
 * empty list, and the other keeps the caller's list reference.
 */
using System.Collections.Generic;
using System.Xml.Serialization;


namespace APICommon
{
    public class ApplicationTrafficStats
    {
        public List<ExpandedApplicationProfile> Profiles { get; set; }

        public ApplicationTrafficStats()
        {
            Profiles = new List<ExpandedApplicationProfile>();
        }

        public ApplicationTrafficStats(List<ExpandedApplicationProfile> profiles)
        {
            Profiles = profiles;
        }
    }
}
