/*
 * Plain data holders: WPPData keeps a list of public, unvalidated WPPReleaseTrack records.
 */
using APICommon.Common;
using System.Collections.Generic;

namespace Core
{
    public class WPPData
    {
        public List<WPPReleaseTrack> releaselist = new List<WPPReleaseTrack>();
    }

    public class WPPReleaseTrack
    {
        public string track_id;
        public string name;
        public string title;
        public string price;
        public string path;
        /// <summary>
        /// Defaults to 0 when never assigned.
        /// </summary>
        public int bpm;
    }
}
