using System;

namespace APICommon.Common
{
    /// <summary>
    /// An entry of the legacy (pre-database) track history, read once by
    /// ConfigurationHelper.LoadTrackHistory. The legacy history holds no title or artist, so it
    /// cannot be migrated and is only discarded.
    /// </summary>
    [Serializable]
    public class DLL_ListenedTrack
    {
    }
}
