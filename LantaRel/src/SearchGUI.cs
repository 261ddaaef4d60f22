using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Core;

namespace LantaRel
{
    /// <summary>
    /// Searches the stores by artist, title and/or label. The search runs as a background job that
    /// adds what it finds to the playlist; this window follows its progress and the number of new
    /// tracks.
    /// </summary>
    public class SearchGUI : Form
    {
        private readonly ApplicationLogic _applicationController;
        private int _newTracksFound;

        private IContainer components;
        private Label ArtistLabel;
        private TextBox ArtistTextBox;
        private Label TitleLabel;
        private TextBox TitleTextBox;
        private Label PublishingLabelLabel;
        private TextBox PublishingLabelTextBox;
        private ProgressBarEx SearchProgressBar;
        private Label SearchStatusLabel;
        private Button SearchButton;
        private Button CloseFormButton;

        public SearchGUI(ApplicationLogic applicationController)
        {
            InitializeComponent();

            _applicationController = applicationController;
            // Unsubscribed in OnFormClosed, so a closed window stops receiving progress.
            _applicationController.SearchTracksProgressEvent += SearchTracksProgress;
            // All boxes start empty, so the button starts disabled.
            UpdateSearchButtonState(this, EventArgs.Empty);
        }

        private void UpdateSearchButtonState(object sender, EventArgs e)
        {
            // Whitespace-only fields count as empty, matching the trimmed criteria built on
            // search.
            SearchButton.Enabled = ArtistTextBox.Text.Trim().Length > 0
                                   || TitleTextBox.Text.Trim().Length > 0
                                   || PublishingLabelTextBox.Text.Trim().Length > 0;
        }

        private void SearchButtonClick(object sender, EventArgs e)
        {
            var criteria = new SearchCriteria(artist: ArtistTextBox.Text.Trim(), title: TitleTextBox.Text.Trim(), publishingLabel: PublishingLabelTextBox.Text.Trim());

            // The count and bar are reset before starting, so a previous search does not carry
            // over.
            _newTracksFound = 0;
            SearchProgressBar.Value = 0;
            // When another job is running Core says so itself and nothing starts.
            if (_applicationController.SearchForTracks(criteria))
            {
                SearchStatusLabel.Text = "Searching..";
            }
        }

        /// <summary>
        /// Raised from the search job's thread; 100 means the search has ended.
        /// </summary>
        private void SearchTracksProgress(int progress, int newTrackCount)
        {
            // Events can arrive after the form is disposed or before its handle exists.
            // BeginInvoke would throw then, so they are dropped.
            if (IsDisposed || !IsHandleCreated) return;

            if (InvokeRequired)
            {
                // BeginInvoke does not block the search thread while the UI updates.
                BeginInvoke(new Action<int, int>(SearchTracksProgress), progress, newTrackCount);
                return;
            }

            // Each event carries only the tracks added since the last one, so they are summed.
            _newTracksFound += newTrackCount;
            // The value is clamped to the bar's range: with the range 0 to 100, a value of 120
            // shows as 100. The end test below uses the raw value.
            SearchProgressBar.Value = Math.Max(SearchProgressBar.Minimum, Math.Min(SearchProgressBar.Maximum, progress));
            // Refresh forces a repaint now rather than waiting for the message loop.
            SearchProgressBar.Refresh();

            if (progress >= 100)
            {
                SearchStatusLabel.Text = string.Format("Search finished: {0} new track(s) added to the playlist.", _newTracksFound);
            }
            else
            {
                SearchStatusLabel.Text = string.Format("Searching.. {0} new track(s) added so far", _newTracksFound);
            }
        }

        private void CloseFormButtonClick(object sender, EventArgs e)
        {
            Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _applicationController.SearchTracksProgressEvent -= SearchTracksProgress;
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ArtistLabel = new Label();
            ArtistTextBox = new TextBox();
            TitleLabel = new Label();
            TitleTextBox = new TextBox();
            PublishingLabelLabel = new Label();
            PublishingLabelTextBox = new TextBox();
            SearchProgressBar = new ProgressBarEx();
            SearchStatusLabel = new Label();
            SearchButton = new Button();
            CloseFormButton = new Button();
            SuspendLayout();
            // 
            // ArtistLabel
            // 
            ArtistLabel.AutoSize = true;
            ArtistLabel.Location = new Point(15, 18);
            ArtistLabel.Name = "ArtistLabel";
            ArtistLabel.Text = "Artist:";
            // 
            // ArtistTextBox
            // 
            ArtistTextBox.Location = new Point(90, 15);
            ArtistTextBox.Name = "ArtistTextBox";
            ArtistTextBox.Size = new Size(300, 22);
            ArtistTextBox.TabIndex = 0;
            ArtistTextBox.TextChanged += UpdateSearchButtonState;
            // 
            // TitleLabel
            // 
            TitleLabel.AutoSize = true;
            TitleLabel.Location = new Point(15, 50);
            TitleLabel.Name = "TitleLabel";
            TitleLabel.Text = "Title:";
            // 
            // TitleTextBox
            // 
            TitleTextBox.Location = new Point(90, 47);
            TitleTextBox.Name = "TitleTextBox";
            TitleTextBox.Size = new Size(300, 22);
            TitleTextBox.TabIndex = 1;
            TitleTextBox.TextChanged += UpdateSearchButtonState;
            // 
            // PublishingLabelLabel
            // 
            PublishingLabelLabel.AutoSize = true;
            PublishingLabelLabel.Location = new Point(15, 82);
            PublishingLabelLabel.Name = "PublishingLabelLabel";
            PublishingLabelLabel.Text = "Label:";
            // 
            // PublishingLabelTextBox
            // 
            PublishingLabelTextBox.Location = new Point(90, 79);
            PublishingLabelTextBox.Name = "PublishingLabelTextBox";
            PublishingLabelTextBox.Size = new Size(300, 22);
            PublishingLabelTextBox.TabIndex = 2;
            PublishingLabelTextBox.TextChanged += UpdateSearchButtonState;
            // 
            // SearchProgressBar
            // 
            SearchProgressBar.ForeColor = Color.Green;
            SearchProgressBar.Location = new Point(18, 116);
            SearchProgressBar.Name = "SearchProgressBar";
            SearchProgressBar.Size = new Size(372, 16);
            // 
            // SearchStatusLabel
            // 
            SearchStatusLabel.Location = new Point(15, 138);
            SearchStatusLabel.Name = "SearchStatusLabel";
            SearchStatusLabel.Size = new Size(375, 20);
            // 
            // SearchButton
            // 
            SearchButton.Location = new Point(234, 166);
            SearchButton.Name = "SearchButton";
            SearchButton.Size = new Size(75, 27);
            SearchButton.TabIndex = 3;
            SearchButton.Text = "Search";
            SearchButton.UseVisualStyleBackColor = true;
            SearchButton.Click += SearchButtonClick;
            // 
            // CloseFormButton
            // 
            CloseFormButton.Location = new Point(315, 166);
            CloseFormButton.Name = "CloseFormButton";
            CloseFormButton.Size = new Size(75, 27);
            CloseFormButton.TabIndex = 4;
            CloseFormButton.Text = "Close";
            CloseFormButton.UseVisualStyleBackColor = true;
            CloseFormButton.Click += CloseFormButtonClick;
            // 
            // SearchGUI
            // 
            AcceptButton = SearchButton;
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = CloseFormButton;
            ClientSize = new Size(405, 205);
            Controls.Add(ArtistLabel);
            Controls.Add(ArtistTextBox);
            Controls.Add(TitleLabel);
            Controls.Add(TitleTextBox);
            Controls.Add(PublishingLabelLabel);
            Controls.Add(PublishingLabelTextBox);
            Controls.Add(SearchProgressBar);
            Controls.Add(SearchStatusLabel);
            Controls.Add(SearchButton);
            Controls.Add(CloseFormButton);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SearchGUI";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Search";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
