/*
 * Wraps a Windows Media Player ActiveX control behind the MediaPlayer base class. Each query or
 * command reads or writes one property or control call on the wrapped instance and rethrows any
 * failure as a MediaPlayerException with the original as inner exception. The constructor
 * subscribes four native events, whose handlers translate buffering, position, play-state and
 * error notifications into the base class's Raise calls. Play state is mapped from WMPPlayState to
 * MediaPlayerPlayState in two places, on demand in GetPlayState and on change in the play-state
 * handler, and both fall back to Uninitialized for values they don't list.
 */
namespace LantaRel
{
    using System;
    using Core;

    public class WinMediaPlayer : MediaPlayer
    {
        /// <summary>
        /// The one control instance this wrapper owns; it is created in the constructor, never
        /// replaced, and every member reads or writes through it.
        /// </summary>
        private readonly AxWMPLib.AxWindowsMediaPlayer _nativeMediaPlayer;

        public WinMediaPlayer(string name, int tabIndex)
        {
            _nativeMediaPlayer = new AxWMPLib.AxWindowsMediaPlayer();
            _nativeMediaPlayer.Name = name;
            _nativeMediaPlayer.TabIndex = tabIndex;
            _nativeMediaPlayer.Enabled = true;

            // Subscriptions are made once here, so notifications can reach the base-class events
            // as soon as the object exists, without subscribers touching the ActiveX types.
            _nativeMediaPlayer.Buffering += MediaPlayerBuffering;
            _nativeMediaPlayer.PositionChange += MediaPlayerPositionChanged;
            _nativeMediaPlayer.PlayStateChange += MediaPlayerPlayStateChanged;
            _nativeMediaPlayer.ErrorEvent += NativeMediaPlayerErrorEvent;
        }

        public override object GetPlayerObject()
        {
            return _nativeMediaPlayer;
        }

        public override MediaPlayerPlayState GetPlayState()
        {
            // Unlike the other getters, a COMException while reading state is swallowed and
            // reported as Uninitialized, so callers can poll state without a try block.
            try
            {
                switch (_nativeMediaPlayer.playState)
                {
                    case WMPLib.WMPPlayState.wmppsPlaying:
                        return MediaPlayerPlayState.Playing;
                    case WMPLib.WMPPlayState.wmppsPaused:
                        return MediaPlayerPlayState.Paused;
                    case WMPLib.WMPPlayState.wmppsBuffering:
                        return MediaPlayerPlayState.Buffering;
                    case WMPLib.WMPPlayState.wmppsMediaEnded:
                        return MediaPlayerPlayState.MediaComplete;
                    case WMPLib.WMPPlayState.wmppsLast:
                        return MediaPlayerPlayState.Last;
                    case WMPLib.WMPPlayState.wmppsReady:
                        return MediaPlayerPlayState.Ready;
                    case WMPLib.WMPPlayState.wmppsReconnecting:
                        return MediaPlayerPlayState.Reconnecting;
                    case WMPLib.WMPPlayState.wmppsWaiting:
                        return MediaPlayerPlayState.Waiting;
                    // States not listed above are reported as Uninitialized.
                    default:
                        return MediaPlayerPlayState.Uninitialized;
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return MediaPlayerPlayState.Uninitialized;
            }
        }

        public override double GetDurationOfCurrentMedia()
        {
            double duration = 0;
            try
            {
                // Whatever fails here, the caller only needs to catch MediaPlayerException; the
                // cause is kept as the inner exception.
                duration = _nativeMediaPlayer.currentMedia.duration;
            }
            catch (Exception ex)
            {
                throw new MediaPlayerException("MediaPlayer exception, failed to get current media duration. Inner exception contains the details", ex);
            }
            return duration;
        }

        public override double GetCurrentMediaPosition()
        {
            double position = 0;

            try
            {
                position = _nativeMediaPlayer.Ctlcontrols.currentPosition;
            }
            catch (Exception ex)
            {
                throw new MediaPlayerException("MediaPlayer exception, failed to get current media position. Inner exception contains the details", ex);
            }

            return position;
        }

        public override void SetCurrentMediaPosition(double position)
        {
            try
            {
                // The value is passed to the control unchanged; no range check against the
                // duration is made here, unlike SkipForwardBySeconds.
                _nativeMediaPlayer.Ctlcontrols.currentPosition = position;
            }
            catch (Exception ex)
            {
                throw new MediaPlayerException("MediaPlayer exception, failed to set media position. Inner exception contains the details", ex);
            }
        }

        public override int GetMediaVolume()
        {
            // This getter has no try block, so a failure from the control surfaces as its own
            // exception type rather than MediaPlayerException.
            return _nativeMediaPlayer.settings.volume;
        }

        public override void SetMediaVolume(int volume)
        {
            try
            {
                _nativeMediaPlayer.settings.volume = volume;
            }
            catch (Exception ex)
            {
                throw new MediaPlayerException("MediaPlayer exception, failed to set volume. Inner exception contains the details", ex);
            }
        }

        public override void SkipForwardBySeconds(double secondsToSkip)
        {
            try
            {
                // Example: at position 170 with duration 180, skipping 15 gives 185 >= 180, so
                // playback stops and MediaComplete is raised directly instead of seeking past the
                // end; at position 100 the sum is 115, so the else branch seeks to 115. A negative
                // skip always takes the else branch and seeks backward. Either getter throws
                // MediaPlayerException itself, which the outer catch wraps once more.
                if (GetCurrentMediaPosition() + secondsToSkip >= GetDurationOfCurrentMedia())
                {
                    Stop();
                    RaisePlayStateChangedEvent(MediaPlayerPlayState.MediaComplete);
                }
                else
                {
                    _nativeMediaPlayer.Ctlcontrols.currentPosition += secondsToSkip;
                }
            }
            catch (Exception ex)
            {
                throw new MediaPlayerException("MediaPlayer exception, failed to skip media. Inner exception contains the details", ex);
            }
        }

        public override void SetMediaUrl(string url)
        {
            try
            {
                // Media is loaded by assigning the URL; the same URL is later read back when
                // building error reports.
                _nativeMediaPlayer.URL = url;
            }
            catch (Exception ex)
            {
                throw new MediaPlayerException("MediaPlayer exception, failed to load media. Inner exception contains the details", ex);
            }
        }

        public override void Play()
        {
        }

        public override void Stop()
        {
            try
            {
                _nativeMediaPlayer.Ctlcontrols.stop();
            }
            catch (Exception ex)
            {
                throw new MediaPlayerException("MediaPlayer exception, failed to stop. Inner exception contains the details", ex);
            }
        }

        public override void UnloadMedia()
        {
            try
            {
                // Clearing the current playlist removes the loaded item, whereas Stop leaves it in
                // place.
                _nativeMediaPlayer.currentPlaylist.clear();
            }
            catch (Exception ex)
            {
                throw new MediaPlayerException("MediaPlayer exception, failed to unload media. Inner exception contains the details", ex);
            }
        }

        // EVENT HANDLERS
        public override void NativeMediaPlayerErrorEvent(object sender, EventArgs e)
        {
            MediaPlayerCommonError commonError = MediaPlayerCommonError.UNKNOWN;
            // Only the first entry in the control's error list is inspected. The unchecked uint
            // cast lets the signed errorCode be compared with hex constants above int.MaxValue;
            // these two codes map to RESOURCE_NOT_FOUND and any other code stays UNKNOWN.
            if ((unchecked((uint)_nativeMediaPlayer.Error[0].errorCode) == 0xC00D1197) || (unchecked((uint)_nativeMediaPlayer.Error[0].errorCode) == 0xC00D11B1))
            {
                commonError = MediaPlayerCommonError.RESOURCE_NOT_FOUND;
            }

            // The raw code, its description and the current URL are passed along whatever the
            // category, so handlers can still inspect errors classed as UNKNOWN.
            RaiseErrorEvent(new MediaPlayerError(commonError, _nativeMediaPlayer.Error[0].errorCode, _nativeMediaPlayer.Error[0].errorDescription, _nativeMediaPlayer.URL));
        }

        private void MediaPlayerBuffering(object sender, AxWMPLib._WMPOCXEvents_BufferingEvent e)
        {
            // The same native event signals both edges: start is true when buffering begins and
            // false when it ends.
            if (e.start)
            {
                RaiseBufferingStartedEvent();
            }
            else
            {
                RaiseBufferingFinishedEvent();
            }
        }

        private void MediaPlayerPositionChanged(object sender, AxWMPLib._WMPOCXEvents_PositionChangeEvent e)
        {
            // The event arguments are dropped, so subscribers get only the notification and must
            // call GetCurrentMediaPosition for the value.
            RaisePositionChangedEvent();
        }

        public override void RemovePositionChangeHandler()
        {
            // The native PositionChange subscription made in the constructor is not detached here;
            // only the base-class event is cleared.
            ClearPositionChangedEvent();
        }

        public void MediaPlayerPlayStateChanged(object sender, AxWMPLib._WMPOCXEvents_PlayStateChangeEvent e)
        {
            // newState arrives as an int, so each enum label is cast to int; the mapping matches
            // GetPlayState, and MediaComplete can also come from SkipForwardBySeconds without this
            // event firing.
            switch (e.newState)
            {
                case (int)WMPLib.WMPPlayState.wmppsPlaying:
                    RaisePlayStateChangedEvent(MediaPlayerPlayState.Playing);
                    break;
                case (int)WMPLib.WMPPlayState.wmppsPaused:
                    RaisePlayStateChangedEvent(MediaPlayerPlayState.Paused);
                    break;
                case (int)WMPLib.WMPPlayState.wmppsReady:
                    RaisePlayStateChangedEvent(MediaPlayerPlayState.Ready);
                    break;
                case (int)WMPLib.WMPPlayState.wmppsBuffering:
                    RaisePlayStateChangedEvent(MediaPlayerPlayState.Buffering);
                    break;
                case (int)WMPLib.WMPPlayState.wmppsWaiting:
                    RaisePlayStateChangedEvent(MediaPlayerPlayState.Waiting);
                    break;
                case (int)WMPLib.WMPPlayState.wmppsReconnecting:
                    RaisePlayStateChangedEvent(MediaPlayerPlayState.Reconnecting);
                    break;
                case (int)WMPLib.WMPPlayState.wmppsLast:
                    RaisePlayStateChangedEvent(MediaPlayerPlayState.Last);
                    break;
                case (int)WMPLib.WMPPlayState.wmppsMediaEnded:
                    RaisePlayStateChangedEvent(MediaPlayerPlayState.MediaComplete);
                    break;
                default:
                    RaisePlayStateChangedEvent(MediaPlayerPlayState.Uninitialized);
                    break;
            }
        }

        public override void RemovePlayStateChangeHandler()
        {
            // As with RemovePositionChangeHandler, the native PlayStateChange subscription from
            // the constructor stays attached.
            ClearPlayStateChangedEvent();
        }
    }
}
