// Stand-in for the Windows Media Player type library interop (WMPLib), which no package registry
// serves here: the play states and the object model of the player that LantaRel's
// WinMediaPlayer reads, implemented by AxWMPLib.AxWindowsMediaPlayer in this assembly.
namespace WMPLib
{
    /// <summary>
    /// Player states, with the numbers the player reports in PlayStateChange.
    /// </summary>
    public enum WMPPlayState
    {
        wmppsUndefined = 0,
        wmppsStopped = 1,
        wmppsPaused = 2,
        wmppsPlaying = 3,
        wmppsBuffering = 6,
        wmppsWaiting = 7,
        wmppsMediaEnded = 8,
        wmppsTransitioning = 9,
        wmppsReady = 10,
        wmppsReconnecting = 11,
        wmppsLast = 12
    }

    public interface IWMPMedia
    {
        /// <summary>
        /// Length in seconds; 0 until the media has been opened.
        /// </summary>
        double duration { get; }
    }

    public interface IWMPControls
    {
        /// <summary>
        /// Seconds from the start of the current media.
        /// </summary>
        double currentPosition { get; set; }

        void stop();
    }

    public interface IWMPSettings
    {
        /// <summary>
        /// 0 to 100.
        /// </summary>
        int volume { get; set; }
    }

    public interface IWMPPlaylist
    {
        void clear();
    }

    public interface IWMPErrorItem
    {
        int errorCode { get; }

        string errorDescription { get; }
    }

    /// <summary>
    /// The player's error queue, newest first.
    /// </summary>
    public interface IWMPError
    {
        IWMPErrorItem this[int dwIndex] { get; }
    }
}
