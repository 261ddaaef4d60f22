namespace LantaRel
{
    partial class SettingsGUI
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            this.CancelSettingsButton = new System.Windows.Forms.Button();
            this.OkButton = new System.Windows.Forms.Button();
            this.FastPreview = new System.Windows.Forms.GroupBox();
            this.MediaPlayerSkipTracksBySameArtist = new System.Windows.Forms.CheckBox();
            this.MediaPlayerSkipMixesOfSameTrack = new System.Windows.Forms.CheckBox();
            this.TotalPlaylistTimeDisplay = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.TrackPreviewTimeDisplay = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.SkipAmountPercent = new System.Windows.Forms.NumericUpDown();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.PlayTimeSeconds = new System.Windows.Forms.NumericUpDown();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.DontStreamPlayback = new System.Windows.Forms.CheckBox();
            this.ShowMessagesOnPlaybackError = new System.Windows.Forms.CheckBox();
            this.WarnWhenStreaming = new System.Windows.Forms.CheckBox();
            this.SkipButtonAmountPercent = new System.Windows.Forms.NumericUpDown();
            this.label5 = new System.Windows.Forms.Label();
            this.MusicFormatGroup = new System.Windows.Forms.GroupBox();
            this.ExcludeTracksOnCompilations = new System.Windows.Forms.CheckBox();
            this.VoteForUnavailableTracks = new System.Windows.Forms.CheckBox();
            this.label9 = new System.Windows.Forms.Label();
            this.BatchPreloads = new System.Windows.Forms.ComboBox();
            this.AutoPreloadAfterGetLatest = new System.Windows.Forms.CheckBox();
            this.PreferLosslessFormat = new System.Windows.Forms.CheckBox();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.Currency = new System.Windows.Forms.ComboBox();
            this.GeoLocation = new System.Windows.Forms.ComboBox();
            this.InternationalSettingsGroup = new System.Windows.Forms.GroupBox();
            this.TaggingConversionSettingsGroup = new System.Windows.Forms.GroupBox();
            this.MoveFilesDirChooserButton = new System.Windows.Forms.Button();
            this.label8 = new System.Windows.Forms.Label();
            this.MoveFilesAfterTaggingLocation = new System.Windows.Forms.TextBox();
            this.RemoveFromShortlistAfterTagging = new System.Windows.Forms.CheckBox();
            this.DeleteOriginalAfterConversion = new System.Windows.Forms.CheckBox();
            this.MoveFilesAfterTaggingBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.FastPreview.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.SkipAmountPercent)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.PlayTimeSeconds)).BeginInit();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.SkipButtonAmountPercent)).BeginInit();
            this.MusicFormatGroup.SuspendLayout();
            this.InternationalSettingsGroup.SuspendLayout();
            this.TaggingConversionSettingsGroup.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // CancelSettingsButton
            // 
            this.CancelSettingsButton.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.CancelSettingsButton.Location = new System.Drawing.Point(314, 535);
            this.CancelSettingsButton.Name = "CancelSettingsButton";
            this.CancelSettingsButton.Size = new System.Drawing.Size(75, 23);
            this.CancelSettingsButton.TabIndex = 0;
            this.CancelSettingsButton.Text = "Cancel";
            this.CancelSettingsButton.UseVisualStyleBackColor = true;
            this.CancelSettingsButton.Click += new System.EventHandler(this.CancelSettingsButtonClick);
            // 
            // OkButton
            // 
            this.OkButton.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.OkButton.Enabled = false;
            this.OkButton.Location = new System.Drawing.Point(411, 535);
            this.OkButton.Name = "OkButton";
            this.OkButton.Size = new System.Drawing.Size(75, 23);
            this.OkButton.TabIndex = 1;
            this.OkButton.Text = "Ok";
            this.OkButton.UseVisualStyleBackColor = true;
            this.OkButton.Click += new System.EventHandler(this.OkButtonClick);
            // 
            // FastPreview
            // 
            this.FastPreview.Controls.Add(this.MediaPlayerSkipTracksBySameArtist);
            this.FastPreview.Controls.Add(this.MediaPlayerSkipMixesOfSameTrack);
            this.FastPreview.Controls.Add(this.TotalPlaylistTimeDisplay);
            this.FastPreview.Controls.Add(this.label4);
            this.FastPreview.Controls.Add(this.TrackPreviewTimeDisplay);
            this.FastPreview.Controls.Add(this.label3);
            this.FastPreview.Controls.Add(this.SkipAmountPercent);
            this.FastPreview.Controls.Add(this.label2);
            this.FastPreview.Controls.Add(this.label1);
            this.FastPreview.Controls.Add(this.PlayTimeSeconds);
            this.FastPreview.Location = new System.Drawing.Point(1, 12);
            this.FastPreview.Name = "FastPreview";
            this.FastPreview.Size = new System.Drawing.Size(231, 302);
            this.FastPreview.TabIndex = 2;
            this.FastPreview.TabStop = false;
            this.FastPreview.Text = "Fast Listen";
            // 
            // MediaPlayerSkipTracksBySameArtist
            // 
            this.MediaPlayerSkipTracksBySameArtist.AutoSize = true;
            this.MediaPlayerSkipTracksBySameArtist.Location = new System.Drawing.Point(62, 99);
            this.MediaPlayerSkipTracksBySameArtist.Name = "MediaPlayerSkipTracksBySameArtist";
            this.MediaPlayerSkipTracksBySameArtist.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.MediaPlayerSkipTracksBySameArtist.Size = new System.Drawing.Size(154, 17);
            this.MediaPlayerSkipTracksBySameArtist.TabIndex = 2;
            this.MediaPlayerSkipTracksBySameArtist.Text = "Skip Tracks By Same Artist";
            this.MediaPlayerSkipTracksBySameArtist.UseVisualStyleBackColor = true;
            this.MediaPlayerSkipTracksBySameArtist.CheckedChanged += new System.EventHandler(this.SkipTracksBySameArtistCheckedChanged);
            // 
            // MediaPlayerSkipMixesOfSameTrack
            // 
            this.MediaPlayerSkipMixesOfSameTrack.AutoSize = true;
            this.MediaPlayerSkipMixesOfSameTrack.Location = new System.Drawing.Point(64, 123);
            this.MediaPlayerSkipMixesOfSameTrack.Name = "MediaPlayerSkipMixesOfSameTrack";
            this.MediaPlayerSkipMixesOfSameTrack.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.MediaPlayerSkipMixesOfSameTrack.Size = new System.Drawing.Size(152, 17);
            this.MediaPlayerSkipMixesOfSameTrack.TabIndex = 3;
            this.MediaPlayerSkipMixesOfSameTrack.Text = "Skip Mixes Of Same Track";
            this.MediaPlayerSkipMixesOfSameTrack.UseVisualStyleBackColor = true;
            this.MediaPlayerSkipMixesOfSameTrack.CheckedChanged += new System.EventHandler(this.SkipMixesOfSameTrackCheckedChanged);
            // 
            // TotalPlaylistTimeDisplay
            // 
            this.TotalPlaylistTimeDisplay.AutoSize = true;
            this.TotalPlaylistTimeDisplay.Location = new System.Drawing.Point(16, 228);
            this.TotalPlaylistTimeDisplay.Name = "TotalPlaylistTimeDisplay";
            this.TotalPlaylistTimeDisplay.Size = new System.Drawing.Size(14, 13);
            this.TotalPlaylistTimeDisplay.TabIndex = 7;
            this.TotalPlaylistTimeDisplay.Text = "~";
            this.TotalPlaylistTimeDisplay.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(13, 211);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(95, 13);
            this.label4.TabIndex = 6;
            this.label4.Text = "Total Playlist Time:";
            // 
            // TrackPreviewTimeDisplay
            // 
            this.TrackPreviewTimeDisplay.AutoSize = true;
            this.TrackPreviewTimeDisplay.Location = new System.Drawing.Point(16, 181);
            this.TrackPreviewTimeDisplay.Name = "TrackPreviewTimeDisplay";
            this.TrackPreviewTimeDisplay.Size = new System.Drawing.Size(14, 13);
            this.TrackPreviewTimeDisplay.TabIndex = 5;
            this.TrackPreviewTimeDisplay.Text = "~";
            this.TrackPreviewTimeDisplay.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(16, 164);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(95, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Track Listen Time:";
            // 
            // SkipAmountPercent
            // 
            this.SkipAmountPercent.Increment = new decimal(new int[] { 2, 0, 0, 0 });
            this.SkipAmountPercent.Location = new System.Drawing.Point(135, 62);
            this.SkipAmountPercent.Minimum = new decimal(new int[] { 10, 0, 0, 0 });
            this.SkipAmountPercent.Name = "SkipAmountPercent";
            this.SkipAmountPercent.Size = new System.Drawing.Size(77, 20);
            this.SkipAmountPercent.TabIndex = 3;
            this.SkipAmountPercent.Value = new decimal(new int[] { 10, 0, 0, 0 });
            this.SkipAmountPercent.ValueChanged += new System.EventHandler(this.SkipAmountPercentValueChanged);
            this.SkipAmountPercent.Validating += new System.ComponentModel.CancelEventHandler(this.SkipAmountPercentValidating);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(34, 64);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(84, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Skip Amount (%)";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(16, 30);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(102, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Play Time (seconds)";
            // 
            // PlayTimeSeconds
            // 
            this.PlayTimeSeconds.Location = new System.Drawing.Point(135, 28);
            this.PlayTimeSeconds.Maximum = new decimal(new int[] { 50, 0, 0, 0 });
            this.PlayTimeSeconds.Name = "PlayTimeSeconds";
            this.PlayTimeSeconds.Size = new System.Drawing.Size(77, 20);
            this.PlayTimeSeconds.TabIndex = 0;
            this.PlayTimeSeconds.ValueChanged += new System.EventHandler(this.PlayTimeSecondsValueChanged);
            this.PlayTimeSeconds.Validating += new System.ComponentModel.CancelEventHandler(this.PlayTimeSecondsValidating);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.DontStreamPlayback);
            this.groupBox1.Controls.Add(this.ShowMessagesOnPlaybackError);
            this.groupBox1.Controls.Add(this.WarnWhenStreaming);
            this.groupBox1.Controls.Add(this.SkipButtonAmountPercent);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Location = new System.Drawing.Point(245, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(238, 145);
            this.groupBox1.TabIndex = 3;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Player";
            // 
            // DontStreamPlayback
            // 
            this.DontStreamPlayback.AutoSize = true;
            this.DontStreamPlayback.Location = new System.Drawing.Point(53, 61);
            this.DontStreamPlayback.Margin = new System.Windows.Forms.Padding(2);
            this.DontStreamPlayback.Name = "DontStreamPlayback";
            this.DontStreamPlayback.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.DontStreamPlayback.Size = new System.Drawing.Size(174, 17);
            this.DontStreamPlayback.TabIndex = 6;
            this.DontStreamPlayback.Text = "Don't Stream From The Internet";
            this.DontStreamPlayback.UseVisualStyleBackColor = true;
            this.DontStreamPlayback.CheckedChanged += new System.EventHandler(this.DontStreamPlaybackCheckedChanged);
            // 
            // ShowMessagesOnPlaybackError
            // 
            this.ShowMessagesOnPlaybackError.AutoSize = true;
            this.ShowMessagesOnPlaybackError.Location = new System.Drawing.Point(34, 110);
            this.ShowMessagesOnPlaybackError.Name = "ShowMessagesOnPlaybackError";
            this.ShowMessagesOnPlaybackError.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.ShowMessagesOnPlaybackError.Size = new System.Drawing.Size(193, 17);
            this.ShowMessagesOnPlaybackError.TabIndex = 5;
            this.ShowMessagesOnPlaybackError.Text = "Show Messages On Playback Error";
            this.ShowMessagesOnPlaybackError.UseVisualStyleBackColor = true;
            this.ShowMessagesOnPlaybackError.CheckedChanged += new System.EventHandler(this.ShowMessagesOnPlaybackErrorCheckedChanged);
            // 
            // WarnWhenStreaming
            // 
            this.WarnWhenStreaming.AutoSize = true;
            this.WarnWhenStreaming.Location = new System.Drawing.Point(6, 86);
            this.WarnWhenStreaming.Name = "WarnWhenStreaming";
            this.WarnWhenStreaming.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.WarnWhenStreaming.Size = new System.Drawing.Size(221, 17);
            this.WarnWhenStreaming.TabIndex = 4;
            this.WarnWhenStreaming.Text = "Warn When Streaming From The Internet";
            this.WarnWhenStreaming.UseVisualStyleBackColor = true;
            this.WarnWhenStreaming.CheckedChanged += new System.EventHandler(this.WarnWhenStreamingCheckedChanged);
            // 
            // SkipButtonAmountPercent
            // 
            this.SkipButtonAmountPercent.Increment = new decimal(new int[] { 5, 0, 0, 0 });
            this.SkipButtonAmountPercent.Location = new System.Drawing.Point(146, 31);
            this.SkipButtonAmountPercent.Minimum = new decimal(new int[] { 10, 0, 0, 0 });
            this.SkipButtonAmountPercent.Name = "SkipButtonAmountPercent";
            this.SkipButtonAmountPercent.Size = new System.Drawing.Size(77, 20);
            this.SkipButtonAmountPercent.TabIndex = 1;
            this.SkipButtonAmountPercent.Value = new decimal(new int[] { 10, 0, 0, 0 });
            this.SkipButtonAmountPercent.ValueChanged += new System.EventHandler(this.SkipButtonAmountPercentValueChanged);
            this.SkipButtonAmountPercent.Validating += new System.ComponentModel.CancelEventHandler(this.SkipButtonAmountPercentValidating);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(24, 33);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(118, 13);
            this.label5.TabIndex = 0;
            this.label5.Text = "Skip Button Amount (%)";
            // 
            // MusicFormatGroup
            // 
            this.MusicFormatGroup.Controls.Add(this.ExcludeTracksOnCompilations);
            this.MusicFormatGroup.Controls.Add(this.VoteForUnavailableTracks);
            this.MusicFormatGroup.Controls.Add(this.label9);
            this.MusicFormatGroup.Controls.Add(this.BatchPreloads);
            this.MusicFormatGroup.Controls.Add(this.AutoPreloadAfterGetLatest);
            this.MusicFormatGroup.Controls.Add(this.PreferLosslessFormat);
            this.MusicFormatGroup.Location = new System.Drawing.Point(245, 162);
            this.MusicFormatGroup.Margin = new System.Windows.Forms.Padding(2);
            this.MusicFormatGroup.Name = "MusicFormatGroup";
            this.MusicFormatGroup.Padding = new System.Windows.Forms.Padding(2);
            this.MusicFormatGroup.Size = new System.Drawing.Size(238, 152);
            this.MusicFormatGroup.TabIndex = 4;
            this.MusicFormatGroup.TabStop = false;
            this.MusicFormatGroup.Text = "General";
            // 
            // ExcludeTracksOnCompilations
            // 
            this.ExcludeTracksOnCompilations.AutoSize = true;
            this.ExcludeTracksOnCompilations.Location = new System.Drawing.Point(55, 21);
            this.ExcludeTracksOnCompilations.Name = "ExcludeTracksOnCompilations";
            this.ExcludeTracksOnCompilations.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.ExcludeTracksOnCompilations.Size = new System.Drawing.Size(171, 17);
            this.ExcludeTracksOnCompilations.TabIndex = 8;
            this.ExcludeTracksOnCompilations.Text = "Ignore Tracks On Compilations";
            this.ExcludeTracksOnCompilations.UseVisualStyleBackColor = true;
            this.ExcludeTracksOnCompilations.CheckedChanged += new System.EventHandler(this.ExcludeTracksOnCompilationsCheckedChanged);
            // 
            // VoteForUnavailableTracks
            // 
            this.VoteForUnavailableTracks.AutoSize = true;
            this.VoteForUnavailableTracks.Location = new System.Drawing.Point(4, 68);
            this.VoteForUnavailableTracks.Name = "VoteForUnavailableTracks";
            this.VoteForUnavailableTracks.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.VoteForUnavailableTracks.Size = new System.Drawing.Size(222, 17);
            this.VoteForUnavailableTracks.TabIndex = 7;
            this.VoteForUnavailableTracks.Text = "Vote For Unavailable Tracks If Supported";
            this.VoteForUnavailableTracks.UseVisualStyleBackColor = true;
            this.VoteForUnavailableTracks.CheckedChanged += new System.EventHandler(this.VoteForUnavailableTracksCheckedChanged);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(8, 120);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(141, 13);
            this.label9.TabIndex = 6;
            this.label9.Text = "Batch Load Offline Previews";
            // 
            // BatchPreloads
            // 
            this.BatchPreloads.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.BatchPreloads.FormattingEnabled = true;
            this.BatchPreloads.Location = new System.Drawing.Point(154, 117);
            this.BatchPreloads.Name = "BatchPreloads";
            this.BatchPreloads.Size = new System.Drawing.Size(70, 21);
            this.BatchPreloads.TabIndex = 5;
            // 
            // AutoPreloadAfterGetLatest
            // 
            this.AutoPreloadAfterGetLatest.AutoSize = true;
            this.AutoPreloadAfterGetLatest.Location = new System.Drawing.Point(32, 92);
            this.AutoPreloadAfterGetLatest.Name = "AutoPreloadAfterGetLatest";
            this.AutoPreloadAfterGetLatest.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.AutoPreloadAfterGetLatest.Size = new System.Drawing.Size(194, 17);
            this.AutoPreloadAfterGetLatest.TabIndex = 4;
            this.AutoPreloadAfterGetLatest.Text = "Auto Offline Tracks After Get Latest";
            this.AutoPreloadAfterGetLatest.UseVisualStyleBackColor = true;
            this.AutoPreloadAfterGetLatest.CheckedChanged += new System.EventHandler(this.AutoPreloadAfterGetLatestCheckedChanged);
            // 
            // PreferLosslessFormat
            // 
            this.PreferLosslessFormat.AutoSize = true;
            this.PreferLosslessFormat.Location = new System.Drawing.Point(38, 44);
            this.PreferLosslessFormat.Name = "PreferLosslessFormat";
            this.PreferLosslessFormat.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.PreferLosslessFormat.Size = new System.Drawing.Size(188, 17);
            this.PreferLosslessFormat.TabIndex = 3;
            this.PreferLosslessFormat.Text = "Display Prices For Lossless Format";
            this.PreferLosslessFormat.UseVisualStyleBackColor = true;
            this.PreferLosslessFormat.CheckedChanged += new System.EventHandler(this.PreferLosslessFormatCheckedChanged);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(40, 46);
            this.label7.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(49, 13);
            this.label7.TabIndex = 8;
            this.label7.Text = "Currency";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(19, 20);
            this.label6.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(71, 13);
            this.label6.TabIndex = 7;
            this.label6.Text = "Geo Location";
            // 
            // Currency
            // 
            this.Currency.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.Currency.FormattingEnabled = true;
            this.Currency.Location = new System.Drawing.Point(93, 44);
            this.Currency.Margin = new System.Windows.Forms.Padding(2);
            this.Currency.Name = "Currency";
            this.Currency.Size = new System.Drawing.Size(363, 21);
            this.Currency.TabIndex = 6;
            // 
            // GeoLocation
            // 
            this.GeoLocation.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.GeoLocation.FormattingEnabled = true;
            this.GeoLocation.Location = new System.Drawing.Point(93, 17);
            this.GeoLocation.Margin = new System.Windows.Forms.Padding(2);
            this.GeoLocation.Name = "GeoLocation";
            this.GeoLocation.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.GeoLocation.Size = new System.Drawing.Size(363, 21);
            this.GeoLocation.TabIndex = 5;
            // 
            // InternationalSettingsGroup
            // 
            this.tableLayoutPanel1.SetColumnSpan(this.InternationalSettingsGroup, 2);
            this.InternationalSettingsGroup.Controls.Add(this.Currency);
            this.InternationalSettingsGroup.Controls.Add(this.label7);
            this.InternationalSettingsGroup.Controls.Add(this.label6);
            this.InternationalSettingsGroup.Controls.Add(this.GeoLocation);
            this.InternationalSettingsGroup.Dock = System.Windows.Forms.DockStyle.Fill;
            this.InternationalSettingsGroup.Location = new System.Drawing.Point(2, 324);
            this.InternationalSettingsGroup.Margin = new System.Windows.Forms.Padding(2);
            this.InternationalSettingsGroup.Name = "InternationalSettingsGroup";
            this.InternationalSettingsGroup.Padding = new System.Windows.Forms.Padding(2);
            this.InternationalSettingsGroup.Size = new System.Drawing.Size(485, 96);
            this.InternationalSettingsGroup.TabIndex = 5;
            this.InternationalSettingsGroup.TabStop = false;
            this.InternationalSettingsGroup.Text = "International";
            // 
            // TaggingConversionSettingsGroup
            // 
            this.tableLayoutPanel1.SetColumnSpan(this.TaggingConversionSettingsGroup, 2);
            this.TaggingConversionSettingsGroup.Controls.Add(this.MoveFilesDirChooserButton);
            this.TaggingConversionSettingsGroup.Controls.Add(this.label8);
            this.TaggingConversionSettingsGroup.Controls.Add(this.MoveFilesAfterTaggingLocation);
            this.TaggingConversionSettingsGroup.Controls.Add(this.RemoveFromShortlistAfterTagging);
            this.TaggingConversionSettingsGroup.Controls.Add(this.DeleteOriginalAfterConversion);
            this.TaggingConversionSettingsGroup.Dock = System.Windows.Forms.DockStyle.Fill;
            this.TaggingConversionSettingsGroup.Location = new System.Drawing.Point(2, 424);
            this.TaggingConversionSettingsGroup.Margin = new System.Windows.Forms.Padding(2);
            this.TaggingConversionSettingsGroup.Name = "TaggingConversionSettingsGroup";
            this.TaggingConversionSettingsGroup.Padding = new System.Windows.Forms.Padding(2);
            this.TaggingConversionSettingsGroup.Size = new System.Drawing.Size(485, 106);
            this.TaggingConversionSettingsGroup.TabIndex = 6;
            this.TaggingConversionSettingsGroup.TabStop = false;
            this.TaggingConversionSettingsGroup.Text = "Tagging and Conversion";
            // 
            // MoveFilesDirChooserButton
            // 
            this.MoveFilesDirChooserButton.Location = new System.Drawing.Point(439, 71);
            this.MoveFilesDirChooserButton.Margin = new System.Windows.Forms.Padding(2);
            this.MoveFilesDirChooserButton.Name = "MoveFilesDirChooserButton";
            this.MoveFilesDirChooserButton.Size = new System.Drawing.Size(26, 18);
            this.MoveFilesDirChooserButton.TabIndex = 4;
            this.MoveFilesDirChooserButton.Text = "...";
            this.MoveFilesDirChooserButton.UseVisualStyleBackColor = true;
            this.MoveFilesDirChooserButton.Click += new System.EventHandler(this.MoveFilesDirChooserButtonClick);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(16, 69);
            this.label8.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(154, 13);
            this.label8.TabIndex = 3;
            this.label8.Text = "Move Files Here After Tagging:";
            // 
            // MoveFilesAfterTaggingLocation
            // 
            this.MoveFilesAfterTaggingLocation.Location = new System.Drawing.Point(170, 71);
            this.MoveFilesAfterTaggingLocation.Margin = new System.Windows.Forms.Padding(2);
            this.MoveFilesAfterTaggingLocation.Name = "MoveFilesAfterTaggingLocation";
            this.MoveFilesAfterTaggingLocation.Size = new System.Drawing.Size(265, 20);
            this.MoveFilesAfterTaggingLocation.TabIndex = 2;
            this.MoveFilesAfterTaggingLocation.TextChanged += new System.EventHandler(this.MoveFilesAfterTaggingLocationTextChanged);
            // 
            // RemoveFromShortlistAfterTagging
            // 
            this.RemoveFromShortlistAfterTagging.AutoSize = true;
            this.RemoveFromShortlistAfterTagging.Location = new System.Drawing.Point(18, 47);
            this.RemoveFromShortlistAfterTagging.Margin = new System.Windows.Forms.Padding(2);
            this.RemoveFromShortlistAfterTagging.Name = "RemoveFromShortlistAfterTagging";
            this.RemoveFromShortlistAfterTagging.Size = new System.Drawing.Size(199, 17);
            this.RemoveFromShortlistAfterTagging.TabIndex = 1;
            this.RemoveFromShortlistAfterTagging.Text = "Remove From Shortlist After Tagging";
            this.RemoveFromShortlistAfterTagging.UseVisualStyleBackColor = true;
            this.RemoveFromShortlistAfterTagging.CheckedChanged += new System.EventHandler(this.RemoveFromShortlistAfterTaggingCheckedChanged);
            // 
            // DeleteOriginalAfterConversion
            // 
            this.DeleteOriginalAfterConversion.AutoSize = true;
            this.DeleteOriginalAfterConversion.Location = new System.Drawing.Point(18, 25);
            this.DeleteOriginalAfterConversion.Margin = new System.Windows.Forms.Padding(2);
            this.DeleteOriginalAfterConversion.Name = "DeleteOriginalAfterConversion";
            this.DeleteOriginalAfterConversion.Size = new System.Drawing.Size(195, 17);
            this.DeleteOriginalAfterConversion.TabIndex = 0;
            this.DeleteOriginalAfterConversion.Text = "Delete Original File After Conversion";
            this.DeleteOriginalAfterConversion.UseVisualStyleBackColor = true;
            this.DeleteOriginalAfterConversion.CheckedChanged += new System.EventHandler(this.DeleteOriginalAfterConversionCheckedChanged);
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 97F));
            this.tableLayoutPanel1.Controls.Add(this.CancelSettingsButton, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.InternationalSettingsGroup, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.OkButton, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this.TaggingConversionSettingsGroup, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.panel1, 0, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 4;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 110F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(489, 562);
            this.tableLayoutPanel1.TabIndex = 7;
            // 
            // panel1
            // 
            this.tableLayoutPanel1.SetColumnSpan(this.panel1, 2);
            this.panel1.Controls.Add(this.FastPreview);
            this.panel1.Controls.Add(this.MusicFormatGroup);
            this.panel1.Controls.Add(this.groupBox1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(3, 3);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(483, 316);
            this.panel1.TabIndex = 7;
            // 
            // SettingsGUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(489, 562);
            this.Controls.Add(this.tableLayoutPanel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingsGUI";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = " Settings";
            this.FastPreview.ResumeLayout(false);
            this.FastPreview.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.SkipAmountPercent)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.PlayTimeSeconds)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.SkipButtonAmountPercent)).EndInit();
            this.MusicFormatGroup.ResumeLayout(false);
            this.MusicFormatGroup.PerformLayout();
            this.InternationalSettingsGroup.ResumeLayout(false);
            this.InternationalSettingsGroup.PerformLayout();
            this.TaggingConversionSettingsGroup.ResumeLayout(false);
            this.TaggingConversionSettingsGroup.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button CancelSettingsButton;
        private System.Windows.Forms.Button OkButton;
        private System.Windows.Forms.GroupBox FastPreview;
        private System.Windows.Forms.NumericUpDown SkipAmountPercent;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.NumericUpDown PlayTimeSeconds;
        private System.Windows.Forms.Label TrackPreviewTimeDisplay;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label TotalPlaylistTimeDisplay;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.NumericUpDown SkipButtonAmountPercent;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.CheckBox MediaPlayerSkipTracksBySameArtist;
        private System.Windows.Forms.CheckBox MediaPlayerSkipMixesOfSameTrack;
        private System.Windows.Forms.GroupBox MusicFormatGroup;
        private System.Windows.Forms.CheckBox PreferLosslessFormat;
        private System.Windows.Forms.CheckBox ShowMessagesOnPlaybackError;
        private System.Windows.Forms.CheckBox WarnWhenStreaming;
        private System.Windows.Forms.CheckBox AutoPreloadAfterGetLatest;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.ComboBox Currency;
        private System.Windows.Forms.ComboBox GeoLocation;
        private System.Windows.Forms.GroupBox InternationalSettingsGroup;
        private System.Windows.Forms.CheckBox DontStreamPlayback;
        private System.Windows.Forms.GroupBox TaggingConversionSettingsGroup;
        private System.Windows.Forms.CheckBox RemoveFromShortlistAfterTagging;
        private System.Windows.Forms.CheckBox DeleteOriginalAfterConversion;
        private System.Windows.Forms.Button MoveFilesDirChooserButton;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox MoveFilesAfterTaggingLocation;
        private System.Windows.Forms.FolderBrowserDialog MoveFilesAfterTaggingBrowserDialog;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.ComboBox BatchPreloads;
        private System.Windows.Forms.CheckBox VoteForUnavailableTracks;
        private System.Windows.Forms.CheckBox ExcludeTracksOnCompilations;
    }
}
