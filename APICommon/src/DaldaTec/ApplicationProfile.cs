/*
 * Summarises one application instance: its identity, platform, version, first and last use, use
 * count, location code, a context number and its list of Action records. The using alias makes
 * Action refer to the tracking type rather than System.Action. Both full constructors store the
 * version as a four-part string and leave the usage dates and count at their defaults for the
 * caller to fill in, and GetVersion parses that string back.
 */
using System;
using System.Collections.Generic;

using System.Xml.Serialization;

using APICommon.ActionTracking;
using Action = APICommon.ActionTracking.Action;

namespace DaldaTec
{
    public class ApplicationProfile
    {
        public string ApplicationInstanceID { get; set; }
        public string Platform { get; set; } 
        public string Version { get; set; } 
        public DateTime FirstUsed { get; set; }
        public DateTime LastUsed { get; set; }
        public int NoOfTimesUsed { get; set; }

        public string GeoLocationCode { get; set; }

        public int ProfileContext { get; set; }

        /// <summary>
        /// Public field rather than property; ToString reads Actions.Count, and reports 0 for a null
        /// list.
        /// </summary>
        public List<Action> Actions;

        /// <summary>
        /// Leaves every member at its default, so Actions is null.
        /// </summary>
        public ApplicationProfile()
        { }

        public ApplicationProfile(string applicationInstanceId, string platform, Version version, string geoLocationCode, List<Action> actions)
        {
            ApplicationInstanceID = applicationInstanceId;
            Platform = platform;
            Version = version.ToString(4);
            GeoLocationCode = geoLocationCode;
            Actions = actions;
        }

        /// <summary>
        /// Same as the constructor above, plus ProfileContext, which otherwise stays 0.
        /// </summary>
        public ApplicationProfile(string applicationInstanceId, string platform, Version version, string geoLocationCode, List<Action> actions, int profileContext)
        {
            ApplicationInstanceID = applicationInstanceId;
            Platform = platform;
            Version = version.ToString(4);
            GeoLocationCode = geoLocationCode;
            Actions = actions;
            ProfileContext = profileContext;
        }

        public Version GetVersion()
        {
            // Parses the stored string, which throws if Version is null or malformed.
            return new Version(Version);
        }

        public override string ToString()
        {
            return "ApplicationInstanceID[" + ApplicationInstanceID + "] : Platform[" + Platform + "] : Version[" + Version + "] FirstUsed[" + FirstUsed + "] : LastUsed[" + LastUsed + "] : NoOfTimesUsed[" + NoOfTimesUsed + "] : GeoLocationCode[" + GeoLocationCode + "] : Actions[" + (Actions == null ? 0 : Actions.Count) + "]";
        }
    }
}
