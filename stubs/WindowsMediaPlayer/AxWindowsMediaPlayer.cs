// Stand-in for the Windows Media Player ActiveX control (AxWMPLib.AxWindowsMediaPlayer), which
// no package registry serves here. A WinForms control that behaves as the player device does for
// its callers: assigning URL opens the source (file or http(s)) and starts it, the position
// advances with the clock while playing, play-state changes, buffering and errors are raised as
// the control's events. No sound is produced.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using WMPLib;

namespace AxWMPLib
{
    public class AxWindowsMediaPlayer : Control, ISupportInitialize
    {
        private readonly Stopwatch _clock = new Stopwatch();
        private readonly Timer _timer = new Timer { Interval = 250 };
        private readonly List<IWMPErrorItem> _errors = new List<IWMPErrorItem>();
        private readonly PlayerControls _controls;
        private readonly Settings _settings = new Settings();
        private readonly Playlist _playlist;
        private readonly ErrorQueue _errorQueue;
        private string _url = "";
        private Media _media;
        private double _positionAtClockStart;
        private WMPPlayState _playState = WMPPlayState.wmppsUndefined;
        private int _openGeneration;
        private bool _buffering;

        public event _WMPOCXEvents_BufferingEventHandler Buffering;

        public event _WMPOCXEvents_PositionChangeEventHandler PositionChange;

        public event _WMPOCXEvents_PlayStateChangeEventHandler PlayStateChange;

        public event EventHandler ErrorEvent;

        public AxWindowsMediaPlayer()
        {
            _controls = new PlayerControls(this);
            _playlist = new Playlist(this);
            _errorQueue = new ErrorQueue(_errors);
            _timer.Tick += (s, e) => CheckForMediaEnd();
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.Black;
            ForeColor = Color.White;
        }

        /// <summary>
        /// Assigning a source opens it and starts playing it; an empty value unloads the media.
        /// </summary>
        public string URL
        {
            get { return _url; }
            // Every non-empty source starts playing as soon as it has opened, because this stub
            // has no autoStart setting. The real control starts playback only while
            // settings.autoStart is true, which is its default.
            set { Open(value ?? ""); }
        }

        public WMPPlayState playState => _playState;

        /// <summary>
        /// The media last assigned (its duration is 0 until it has been opened); null when none.
        /// </summary>
        public IWMPMedia currentMedia => _media;

        public IWMPControls Ctlcontrols => _controls;

        public IWMPSettings settings => _settings;

        public IWMPPlaylist currentPlaylist => _playlist;

        public IWMPError Error => _errorQueue;

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        private double Position
        {
            get
            {
                if (_media == null)
                {
                    return 0;
                }
                var position = _positionAtClockStart + _clock.Elapsed.TotalSeconds;
                return _media.duration > 0 ? Math.Min(position, _media.duration) : position;
            }
        }

        private void Open(string url)
        {
            var generation = ++_openGeneration;
            _clock.Reset();
            _positionAtClockStart = 0;
            _url = url;
            EndBuffering();

            if (url.Length == 0)
            {
                _media = null;
                _timer.Stop();
                SetPlayState(WMPPlayState.wmppsStopped);
                return;
            }

            _media = new Media();
            SetPlayState(WMPPlayState.wmppsTransitioning);
            var remote = MediaProbe.IsRemote(url);
            if (remote)
            {
                _buffering = true;
                Buffering?.Invoke(this, new _WMPOCXEvents_BufferingEvent(true));
                // Buffering is signalled once for each remote open and ends when the duration
                // probe returns. The real control signals it from how much of the stream has
                // arrived. A local file goes straight from transitioning to playing.
                SetPlayState(WMPPlayState.wmppsBuffering);
            }

            Task.Run(() =>
            {
                double duration = 0;
                MediaOpenException error = null;
                try
                {
                    // The probe accepts any source that exists and holds data, and estimates a
                    // length for formats it cannot parse. So a file the real control could not
                    // decode still plays here instead of raising an error.
                    duration = MediaProbe.GetDuration(url);
                }
                catch (MediaOpenException ex)
                {
                    error = ex;
                }
                catch (Exception ex)
                {
                    error = new MediaOpenException(MediaProbe.SourceNotFound, ex.Message);
                }
                RunOnControlThread(() => Opened(generation, duration, error));
            });
        }

        private void Opened(int generation, double duration, MediaOpenException error)
        {
            // A newer URL, a stop or a cleared playlist has replaced this source meanwhile.
            if (generation != _openGeneration)
            {
                return;
            }

            EndBuffering();
            if (error != null)
            {
                _media = null;
                _errors.Insert(0, new ErrorItem(error.ErrorCode, error.Message));
                SetPlayState(WMPPlayState.wmppsReady);
                ErrorEvent?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Open started the source at 0; a position set while it was opening is kept.
            _media.duration = duration;
            _clock.Restart();
            _timer.Start();
            SetPlayState(WMPPlayState.wmppsPlaying);
        }

        private void Stop()
        {
            if (_playState == WMPPlayState.wmppsTransitioning || _playState == WMPPlayState.wmppsBuffering)
            {
                _openGeneration++;
                EndBuffering();
            }
            _clock.Reset();
            _positionAtClockStart = 0;
            _timer.Stop();
            SetPlayState(WMPPlayState.wmppsStopped);
        }

        private void ClearPlaylist()
        {
            Stop();
            _media = null;
            _url = "";
            Invalidate();
        }

        private void Seek(double position)
        {
            if (_media == null)
            {
                return;
            }

            var oldPosition = Position;
            var newPosition = Math.Max(0, _media.duration > 0 ? Math.Min(position, _media.duration) : position);
            _positionAtClockStart = newPosition;
            if (_playState == WMPPlayState.wmppsPlaying)
            {
                _clock.Restart();
            }
            else
            {
                _clock.Reset();
            }
            PositionChange?.Invoke(this, new _WMPOCXEvents_PositionChangeEvent(oldPosition, newPosition));
            CheckForMediaEnd();
            Invalidate();
        }

        private void CheckForMediaEnd()
        {
            if (_playState == WMPPlayState.wmppsPlaying && _media != null &&
                _positionAtClockStart + _clock.Elapsed.TotalSeconds >= _media.duration)
            {
                _clock.Reset();
                _positionAtClockStart = 0;
                _timer.Stop();
                SetPlayState(WMPPlayState.wmppsMediaEnded);
                SetPlayState(WMPPlayState.wmppsStopped);
            }
            Invalidate();
        }

        private void EndBuffering()
        {
            if (_buffering)
            {
                _buffering = false;
                Buffering?.Invoke(this, new _WMPOCXEvents_BufferingEvent(false));
            }
        }

        private void SetPlayState(WMPPlayState state)
        {
            if (_playState == state)
            {
                return;
            }
            _playState = state;
            Invalidate();
            PlayStateChange?.Invoke(this, new _WMPOCXEvents_PlayStateChangeEvent((int)state));
        }

        private void RunOnControlThread(Action action)
        {
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(action);
            }
            else if (!IsDisposed)
            {
                action();
            }
        }

        /// <summary>
        /// Only a progress bar and a status line are painted here. The real control draws its own
        /// video area and transport controls.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var duration = _media?.duration ?? 0;
            if (duration > 0)
            {
                var width = (int)(ClientSize.Width * Math.Min(1, Position / duration));
                using (var brush = new SolidBrush(Color.FromArgb(60, 90, 140)))
                {
                    e.Graphics.FillRectangle(brush, 0, 0, width, ClientSize.Height);
                }
            }

            var name = _url.Length == 0 ? "" : Path.GetFileName(_url.Split('?')[0].Replace('\\', '/'));
            var text = $"{_playState.ToString().Substring(5)}  {FormatTime(Position)} / {FormatTime(duration)}  {name}";
            TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
        }

        private static string FormatTime(double seconds)
        {
            var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return $"{(int)time.TotalMinutes}:{time.Seconds:00}";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _openGeneration++;
                _timer.Dispose();
            }
            base.Dispose(disposing);
        }

        private class Media : IWMPMedia
        {
            public double duration { get; set; }
        }

        private class PlayerControls : IWMPControls
        {
            private readonly AxWindowsMediaPlayer _player;

            public PlayerControls(AxWindowsMediaPlayer player)
            {
                _player = player;
            }

            public double currentPosition
            {
                get { return _player.Position; }
                set { _player.Seek(value); }
            }

            public void stop()
            {
                _player.Stop();
            }
        }

        private class Settings : IWMPSettings
        {
            private int _volume = 50;

            public int volume
            {
                get { return _volume; }
                set { _volume = Math.Max(0, Math.Min(100, value)); }
            }
        }

        private class Playlist : IWMPPlaylist
        {
            private readonly AxWindowsMediaPlayer _player;

            public Playlist(AxWindowsMediaPlayer player)
            {
                _player = player;
            }

            public void clear()
            {
                _player.ClearPlaylist();
            }
        }

        private class ErrorItem : IWMPErrorItem
        {
            public ErrorItem(int errorCode, string errorDescription)
            {
                this.errorCode = errorCode;
                this.errorDescription = errorDescription;
            }

            public int errorCode { get; }

            public string errorDescription { get; }
        }

        /// <summary>
        /// Errors are kept newest first and are never removed. This queue offers only the indexer,
        /// not the errorCount and clearErrorQueue members of the real IWMPError.
        /// </summary>
        private class ErrorQueue : IWMPError
        {
            private readonly List<IWMPErrorItem> _items;

            public ErrorQueue(List<IWMPErrorItem> items)
            {
                _items = items;
            }

            public IWMPErrorItem this[int dwIndex] => _items[dwIndex];
        }
    }
}
