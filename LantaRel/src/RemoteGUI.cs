using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using APICommon.Common;
using AxWMPLib;
using Core;

namespace LantaRel
{
    /// <summary>
    /// Small playlist player shown instead of the main window. It has its own media player, which
    /// the main window binds to the playlist before showing this window and takes back after it
    /// closes.
    /// </summary>
    public class RemoteGUI : Form
    {
        private readonly ApplicationLogic _applicationController;

        private IContainer components;
        private Panel MediaPlayerContainer;
        private FlowLayoutPanel ButtonsLayoutPanel;
        private Button PreviousButton;
        private Button SkipButton;
        private Button NextArtistButton;
        private Button NextButton;
        private Button LikeButton;
        private CheckBox FastListen;
        private Button MainWindowButton;

        public MediaPlayer MediaPlayer { get; private set; }

        public RemoteGUI(ApplicationLogic applicationController)
        {
            InitializeComponent();

            _applicationController = applicationController;

            // The ActiveX control is added to its panel between BeginInit and EndInit, as the
            // forms designer does, so it is placed in this form before its initialisation
            // completes.
            MediaPlayer = new WinMediaPlayer("RemoteWindowsMediaPlayer", 0);
            var ocx = (AxWindowsMediaPlayer)MediaPlayer.GetPlayerObject();
            ((ISupportInitialize)ocx).BeginInit();
            MediaPlayerContainer.Controls.Add(ocx);
            ocx.Dock = DockStyle.Fill;
            ((ISupportInitialize)ocx).EndInit();

            // Errors from this player go to the same application logic handler as any other player
            // error.
            MediaPlayer.ErrorEvent += _applicationController.MediaPlayerErrorHandler;

            // The initial state is set before subscribing, so opening the window does not fire
            // FastListenCheckedChanged, which would invalidate the skip count buffer and re-enable
            // fast listen.
            FastListen.Checked = _applicationController.IsFastListenEnabled();
            FastListen.CheckedChanged += FastListenCheckedChanged;

            UpdateTitleBar();
        }

        /// <summary>
        /// Shows the current playlist track in the title bar.
        /// </summary>
        public void UpdateTitleBar()
        {
            // Invoke blocks the calling thread until the UI thread has updated the title. Before
            // the handle exists, as in the constructor, InvokeRequired is false and the update
            // runs directly.
            if (InvokeRequired)
            {
                Invoke(new Action(UpdateTitleBar));
                return;
            }

            DLL_Track track = _applicationController.GetCurrentPlaylistTrack();
            // With no current track the title falls back to the same text the window starts with.
            Text = track != null ? string.Format("{0} - {1}", track.Artist, track.Title) : "Sollavan Remote";
        }

        /// <summary>
        /// Runs a track change the way the main window's buttons do: not while a skip fades, and
        /// with the fast listen timer stopped until the new track is set.
        /// </summary>
        private void ChangeTrack(Action change)
        {
            // Track changes are ignored while a skip is in progress.
            if (_applicationController.IsSkippingCurrentTrack()) return;

            // The fast listen timer is stopped so it cannot fire during the change, and reset only
            // after the new track is set.
            _applicationController.StopFastListenTimer();
            change();
            _applicationController.ResetFastListenTimer();
            UpdateTitleBar();
        }

        private void PreviousButtonClick(object sender, EventArgs e)
        {
            ChangeTrack(_applicationController.PlayPreviousPlaylistTrack);
        }

        private void NextButtonClick(object sender, EventArgs e)
        {
            ChangeTrack(_applicationController.PlayNextPlaylistTrack);
        }

        private void NextArtistButtonClick(object sender, EventArgs e)
        {
            ChangeTrack(_applicationController.PlayNextArtistPlaylistTrack);
        }

        private void SkipButtonClick(object sender, EventArgs e)
        {
            if (_applicationController.IsSkippingCurrentTrack()) return;

            // Unlike ChangeTrack, this neither stops the timer first nor refreshes the title bar.
            _applicationController.SkipCurrentTrack(_applicationController.GetPlayerButtonSkipAmount());
            _applicationController.ResetFastListenTimer();
        }

        private void LikeButtonClick(object sender, EventArgs e)
        {
            _applicationController.LikeCurrentPlaylistTrack();
        }

        private void FastListenCheckedChanged(object sender, EventArgs e)
        {
            if (FastListen.Checked)
            {
                // The buffer is invalidated only when fast listen is turned on, and before it is
                // enabled.
                _applicationController.InvalidateFastListenSkipCountBuffer();
            }

            _applicationController.EnableFastListen(FastListen.Checked);
        }

        private void MainWindowButtonClick(object sender, EventArgs e)
        {
            // Closing is the way back; the main window takes the player back once this form has
            // closed.
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Every button starts at 90x30; LikeButton and MainWindowButton are widened afterwards.
        /// </summary>
        private static Button MakeButton(string name, string text, EventHandler click)
        {
            var button = new Button { Name = name, Text = text, Size = new Size(90, 30), UseVisualStyleBackColor = true };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// ButtonsLayoutPanel is added before MediaPlayerContainer because docking lays out the
        /// last added control first. The player panel takes its 64 pixels at the top, and the Fill
        /// panel gets the remaining 86 of the 150.
        /// </summary>
        private void InitializeComponent()
        {
            MediaPlayerContainer = new Panel();
            ButtonsLayoutPanel = new FlowLayoutPanel();
            PreviousButton = MakeButton("PreviousButton", "<< Previous", PreviousButtonClick);
            SkipButton = MakeButton("SkipButton", "Skip >", SkipButtonClick);
            NextArtistButton = MakeButton("NextArtistButton", "Artist >>", NextArtistButtonClick);
            NextButton = MakeButton("NextButton", "Next >>", NextButtonClick);
            LikeButton = MakeButton("LikeButton", "Add to Shortlist", LikeButtonClick);
            LikeButton.Width = 120;
            FastListen = new CheckBox();
            MainWindowButton = MakeButton("MainWindowButton", "Main Window", MainWindowButtonClick);
            MainWindowButton.Width = 100;
            ButtonsLayoutPanel.SuspendLayout();
            SuspendLayout();
            // 
            // MediaPlayerContainer
            // 
            MediaPlayerContainer.Dock = DockStyle.Top;
            MediaPlayerContainer.Name = "MediaPlayerContainer";
            MediaPlayerContainer.Size = new Size(500, 64);
            // 
            // FastListen
            // 
            FastListen.Appearance = Appearance.Button;
            FastListen.Name = "FastListen";
            FastListen.Size = new Size(90, 30);
            FastListen.Text = "Fast Listen";
            FastListen.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // ButtonsLayoutPanel
            // 
            ButtonsLayoutPanel.Controls.Add(PreviousButton);
            ButtonsLayoutPanel.Controls.Add(SkipButton);
            ButtonsLayoutPanel.Controls.Add(NextArtistButton);
            ButtonsLayoutPanel.Controls.Add(NextButton);
            ButtonsLayoutPanel.Controls.Add(LikeButton);
            ButtonsLayoutPanel.Controls.Add(FastListen);
            ButtonsLayoutPanel.Controls.Add(MainWindowButton);
            ButtonsLayoutPanel.Dock = DockStyle.Fill;
            ButtonsLayoutPanel.Name = "ButtonsLayoutPanel";
            ButtonsLayoutPanel.Padding = new Padding(4);
            // 
            // RemoteGUI
            // 
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(500, 150);
            Controls.Add(ButtonsLayoutPanel);
            Controls.Add(MediaPlayerContainer);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            MaximizeBox = false;
            Name = "RemoteGUI";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Sollavan Remote";
            ButtonsLayoutPanel.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
