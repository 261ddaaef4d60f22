using System;

namespace Core
{
    /// <summary>
    /// Platform preview player. The GUI supplies the implementation (WinMediaPlayer wraps the
    /// Windows Media Player control) and turns the native control's events into the events below
    /// through the protected Raise methods.
    /// </summary>
    public abstract class MediaPlayer
    {
        public delegate void PlayStateChangedEventHandler(MediaPlayerPlayState state);
        public event PlayStateChangedEventHandler PlayStateChangedEvent;

        public delegate void PositionChangedEventHandler();
        public event PositionChangedEventHandler PositionChangedEvent;

        public delegate void BufferingStartedEventHandler();
        public event BufferingStartedEventHandler BufferingStartedEvent;

        public delegate void BufferingFinishedEventHandler();
        public event BufferingFinishedEventHandler BufferingFinishedEvent;

        public delegate void ErrorEventHandler(MediaPlayerError error);
        public event ErrorEventHandler ErrorEvent;

        /// <summary>
        /// The native player control, for the GUI to place on a form.
        /// </summary>
        public abstract object GetPlayerObject();

        public abstract MediaPlayerPlayState GetPlayState();

        public abstract double GetDurationOfCurrentMedia();

        public abstract double GetCurrentMediaPosition();

        public abstract void SetCurrentMediaPosition(double position);

        public abstract int GetMediaVolume();

        public abstract void SetMediaVolume(int volume);

        public abstract void SkipForwardBySeconds(double secondsToSkip);

        public abstract void SetMediaUrl(string url);

        public abstract void Play();

        public abstract void Stop();

        public abstract void UnloadMedia();

        /// <summary>
        /// Handler for the native control's error event; implementations raise ErrorEvent.
        /// </summary>
        public abstract void NativeMediaPlayerErrorEvent(object sender, EventArgs e);

        /// <summary>
        /// Removes every subscriber of PositionChangedEvent.
        /// </summary>
        public abstract void RemovePositionChangeHandler();

        /// <summary>
        /// Removes every subscriber of PlayStateChangedEvent.
        /// </summary>
        public abstract void RemovePlayStateChangeHandler();

        protected void RaisePlayStateChangedEvent(MediaPlayerPlayState state)
        {
            PlayStateChangedEventHandler handler = PlayStateChangedEvent;
            if (handler != null)
            {
                handler(state);
            }
        }

        protected void RaisePositionChangedEvent()
        {
            PositionChangedEventHandler handler = PositionChangedEvent;
            if (handler != null)
            {
                handler();
            }
        }

        protected void RaiseBufferingStartedEvent()
        {
            BufferingStartedEventHandler handler = BufferingStartedEvent;
            if (handler != null)
            {
                handler();
            }
        }

        protected void RaiseBufferingFinishedEvent()
        {
            BufferingFinishedEventHandler handler = BufferingFinishedEvent;
            if (handler != null)
            {
                handler();
            }
        }

        protected void RaiseErrorEvent(MediaPlayerError error)
        {
            ErrorEventHandler handler = ErrorEvent;
            if (handler != null)
            {
                handler(error);
            }
        }

        protected void ClearPositionChangedEvent()
        {
            PositionChangedEvent = null;
        }

        protected void ClearPlayStateChangedEvent()
        {
            PlayStateChangedEvent = null;
        }
    }

    /// <summary>
    /// Play states reported by a MediaPlayer. Uninitialized also covers native states with no
    /// counterpart here, such as stopped.
    /// </summary>
    public enum MediaPlayerPlayState
    {
        Uninitialized,
        Playing,
        Paused,
        Buffering,
        Waiting,
        Reconnecting,
        Ready,
        MediaComplete,
        Last
    }

    /// <summary>
    /// Platform-independent classification of a player error.
    /// </summary>
    public enum MediaPlayerCommonError
    {
        UNKNOWN,
        RESOURCE_NOT_FOUND
    }

    /// <summary>
    /// A playback error: its common classification, the native error code and message, and the
    /// URL that was playing.
    /// </summary>
    public class MediaPlayerError
    {
        public readonly MediaPlayerCommonError commonError;
        public readonly int errorCode;
        public readonly string errorMessage;
        public readonly string sourceURL;

        public MediaPlayerError(MediaPlayerCommonError commonError, int errorCode, string errorMessage, string sourceURL)
        {
            this.commonError = commonError;
            this.errorCode = errorCode;
            this.errorMessage = errorMessage;
            this.sourceURL = sourceURL;
        }
    }

    /// <summary>
    /// Thrown by a MediaPlayer when the native player fails; the native exception is the inner
    /// exception.
    /// </summary>
    public class MediaPlayerException : Exception
    {
        public MediaPlayerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
