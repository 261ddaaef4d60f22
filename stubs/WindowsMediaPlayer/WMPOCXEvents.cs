// Stand-in for the Windows Media Player ActiveX interop (AxWMPLib), which no package registry
// serves here: the event argument classes and handler delegates of AxWindowsMediaPlayer.
namespace AxWMPLib
{
    public delegate void _WMPOCXEvents_BufferingEventHandler(object sender, _WMPOCXEvents_BufferingEvent e);

    public delegate void _WMPOCXEvents_PositionChangeEventHandler(object sender, _WMPOCXEvents_PositionChangeEvent e);

    public delegate void _WMPOCXEvents_PlayStateChangeEventHandler(object sender, _WMPOCXEvents_PlayStateChangeEvent e);

    public class _WMPOCXEvents_BufferingEvent
    {
        /// <summary>
        /// True when buffering begins, false when it ends.
        /// </summary>
        public bool start;

        public _WMPOCXEvents_BufferingEvent(bool start)
        {
            this.start = start;
        }
    }

    public class _WMPOCXEvents_PositionChangeEvent
    {
        public double oldPosition;
        public double newPosition;

        public _WMPOCXEvents_PositionChangeEvent(double oldPosition, double newPosition)
        {
            this.oldPosition = oldPosition;
            this.newPosition = newPosition;
        }
    }

    public class _WMPOCXEvents_PlayStateChangeEvent
    {
        /// <summary>
        /// The new WMPLib.WMPPlayState as a number.
        /// </summary>
        public int newState;

        public _WMPOCXEvents_PlayStateChangeEvent(int newState)
        {
            this.newState = newState;
        }
    }
}
