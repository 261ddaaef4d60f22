/*
 * Shows the application's settings in a dialog and edits a copy of them. The constructor clones
 * the settings returned by ApplicationLogic, loads each value into its control and then clears the
 * change state. Each control's change handler writes its value into that copy, enables Ok and
 * raises one of the public category flags. Ok pushes the fast listen and player values through
 * their own ApplicationLogic setters when those flags are set, then hands the whole copy to
 * SetAndSaveApplicationSettings if any flag is set. Cancel closes the dialog and leaves the copy
 * unsaved.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Core;
using System.Globalization;
using APICommon.Common;

namespace LantaRel
{
    public partial class SettingsGUI : Form
    {
        /// <summary>
        /// Working copy of the settings. Every change handler writes here, UpdatePreviewTimeDisplay
        /// reads it, and Ok passes it to SetAndSaveApplicationSettings.
        /// </summary>
        private readonly DLL_Settings _tempSettings;
        private readonly ApplicationLogic _applicationController;
        /// <summary>
        /// Per-dialog latch, so the geo location warning appears at most once for each SettingsGUI
        /// instance.
        /// </summary>
        private bool _geoLocationChangeWarningDisplayed;
        /// <summary>
        /// Change flags by settings category. They are public, so they can be read from outside the
        /// form, and OkButtonClick uses them to choose which ApplicationLogic calls to make.
        /// </summary>
        public bool FastPreviewSettingsChanged;
        public bool PlayerSettingsChanged;
        public bool MusicFormatSettingsChanged;
        public bool GeneralSettingsChanged;
        public bool InternationalSettingsChanged;

        public SettingsGUI( ApplicationLogic applicationController )
        {
            // InitializeComponent attaches the designer's ValueChanged, CheckedChanged and
            // TextChanged handlers. Assigning control values further down can therefore run those
            // handlers, which is why the flags and the Ok button are reset at the end.
            InitializeComponent();

            _applicationController = applicationController;

            // Each combo box is bound to option objects. DisplayMember and ValueMember pick which
            // property of an option is shown in the list and which is used as its value.
            GeoLocation.DataSource = Core.CurrencyManager.GetCountryCodeChooserOptions();
            GeoLocation.DisplayMember = "Name";    //What appears in the list
            GeoLocation.ValueMember = "Value";

            Currency.DataSource = Core.CurrencyManager.GetCurrencyCodeChooserOptions();
            Currency.DisplayMember = "Name";    //What appears in the list
            Currency.ValueMember = "Value";

            BatchPreloads.DataSource = ConfigurationHelper.GetBatchPreloadChooserOptions();
            BatchPreloads.DisplayMember = "Name";    //What appears in the list
            BatchPreloads.ValueMember = "Value";

            // The clone must exist before any control value is assigned, because the handlers
            // fired by those assignments write into _tempSettings.
            _tempSettings = ObjectCopier.Clone( _applicationController.GetApplicationSettings() );

            //No need to update the global settings object until 'Ok' clicked
            PlayTimeSeconds.Value = _tempSettings.iFastPreviewSeconds;
            // NumericUpDown throws ArgumentOutOfRangeException for a value outside
            // Minimum..Maximum. Stored values must therefore lie within 10..100 for the two skip
            // percents and 0..50 for the play time.
            SkipAmountPercent.Value = _tempSettings.iFastPreviewSkipPercent;
            SkipButtonAmountPercent.Value = _tempSettings.iPlayerSkipPercent;
            DontStreamPlayback.Checked = _tempSettings.DontStreamPlayback;
            MediaPlayerSkipTracksBySameArtist.Checked = _tempSettings.bMediaPlayerSkipTracksBySameArtist;
            MediaPlayerSkipMixesOfSameTrack.Checked = _tempSettings.bMediaPlayerSkipMixesOfSameTrack;
            PreferLosslessFormat.Checked = _tempSettings.bPreferredFormatIsLossless;
            WarnWhenStreaming.Checked = _tempSettings.bWarnOnStreamingPlayback;
            ShowMessagesOnPlaybackError.Checked = _tempSettings.bShowMessageOnPlaybackErrors;
            AutoPreloadAfterGetLatest.Checked = _tempSettings.bAutoPreloadAfterGetLatest;
            // These selections happen before the SelectedIndexChanged handlers are attached, so
            // they neither set InternationalSettingsChanged nor show the geo location warning.
            GUIHelper.SelectAppropriateComboBoxOption( GeoLocation, _tempSettings.GeoLocationCountryCode );
            GUIHelper.SelectAppropriateComboBoxOption( Currency, _tempSettings.CurrencyCode );
            DeleteOriginalAfterConversion.Checked = _tempSettings.DeleteOriginalFileAfterConversion;
            RemoveFromShortlistAfterTagging.Checked = _tempSettings.RemoveFileFromShortlistAfterTagging;
            // This assignment raises MoveFilesAfterTaggingLocationTextChanged, which writes the
            // same text back into _tempSettings.
            MoveFilesAfterTaggingLocation.Text = _tempSettings.MoveFileLocationAfterTagging;
            // The stored integer is turned into invariant text so it can match an option's string
            // Value. For example, 10 becomes "10".
            GUIHelper.SelectAppropriateComboBoxOption( BatchPreloads, _tempSettings.batchPreloadAmount.ToString( CultureInfo.InvariantCulture ) );
            VoteForUnavailableTracks.Checked = _tempSettings.VoteForUnavailableTracks;
            ExcludeTracksOnCompilations.Checked = _tempSettings.ExcludeTracksOnCompilations;


            // The handlers are attached only now, so from this point every selection is treated as
            // a user edit.
            GeoLocation.SelectedIndexChanged += GeoLocationSelectedIndexChanged;
            Currency.SelectedIndexChanged += CurrencySelectedIndexChanged;
            BatchPreloads.SelectedIndexChanged += BatchPreloadsSelectedIndexChanged;

            // Undoes the Ok enabling and flag setting caused by the handlers that ran while the
            // controls were loaded, so a dialog that is only opened and closed changes nothing.
            OkButton.Enabled = false;
            FastPreviewSettingsChanged = false;
            PlayerSettingsChanged = false;
            MusicFormatSettingsChanged = false;
            GeneralSettingsChanged = false;
            InternationalSettingsChanged = false;
            UpdatePreviewTimeDisplay();
        }

        private void CancelSettingsButtonClick( object sender, EventArgs e )
        {
            Close();
        }

        private void OkButtonClick( object sender, EventArgs e )
        {
            // The dedicated setters run before the full settings object is saved, and they receive
            // the control values directly.
            if( FastPreviewSettingsChanged )
            {
                _applicationController.SetFastListenSkipDelay( (int) PlayTimeSeconds.Value );
                _applicationController.SetFastListenSkipAmount( (int) SkipAmountPercent.Value );
            }

            if ( PlayerSettingsChanged )
            {
                _applicationController.SetPlayerButtonSkipAmount( (int) SkipButtonAmountPercent.Value );
                _applicationController.SetFastListenSkipTracksBySameArtist( MediaPlayerSkipTracksBySameArtist.Checked );
                _applicationController.SetFastListenSkipMixesOfSameTrack( MediaPlayerSkipMixesOfSameTrack.Checked );
            }

            // The whole copy is saved when any category changed, so edits that only raise
            // MusicFormat, General or International reach storage through this call alone.
            if( FastPreviewSettingsChanged ||
                PlayerSettingsChanged ||
                MusicFormatSettingsChanged ||
                GeneralSettingsChanged ||
                InternationalSettingsChanged )
            {
                _applicationController.SetAndSaveApplicationSettings( _tempSettings );
            }

            Close();
        }

        /// <summary>
        /// Both labels are computed from _tempSettings, so they reflect unsaved edits. For example,
        /// an average of 12 displays as "~12 secs".
        /// </summary>
        private void UpdatePreviewTimeDisplay()
        {
            TrackPreviewTimeDisplay.Text = "~" + _applicationController.GetAverageFastListenTrackLength( _tempSettings ) + " secs";
            TotalPlaylistTimeDisplay.Text = _applicationController.GetRemainingTimeString(true, _tempSettings, false );
        }

        private void PlayTimeSecondsValueChanged( object sender, EventArgs e )
        {
            // Storing the value before refreshing lets UpdatePreviewTimeDisplay see the new play
            // time.
            _tempSettings.iFastPreviewSeconds = (int) PlayTimeSeconds.Value;
            UpdatePreviewTimeDisplay();
            OkButton.Enabled = true;
            FastPreviewSettingsChanged = true;
        }

        private void SkipAmountPercentValueChanged( object sender, EventArgs e )
        {
            _tempSettings.iFastPreviewSkipPercent = (int) SkipAmountPercent.Value;
            UpdatePreviewTimeDisplay();
            OkButton.Enabled = true;
            FastPreviewSettingsChanged = true;
        }

        private void PlayTimeSecondsValidating( object sender, CancelEventArgs e )
        {
            // Setting e.Cancel to true stops validation, so focus stays on the control until its
            // value is in range.
            e.Cancel = !NumericUpDownIsValid( PlayTimeSeconds );
        }

        private void SkipAmountPercentValidating( object sender, CancelEventArgs e )
        {
            e.Cancel = !NumericUpDownIsValid( SkipAmountPercent );
        }

        private bool NumericUpDownIsValid( NumericUpDown control )
        {
            // Tests the control's own Minimum and Maximum, so one method serves all three numeric
            // fields. For PlayTimeSeconds the message reads "between 0 and 50".
            if( control.Value < control.Minimum || control.Value > control.Maximum )
            {
                GUIHelper.ShowMessage( "Invalid value", "Please enter a value between " + control.Minimum + " and " + control.Maximum, MessageType.Warning, MessageButtons.OK );
                return false;
            }
            return true;
        }

        private void SkipButtonAmountPercentValueChanged( object sender, EventArgs e )
        {
            // No preview refresh is done here. This percent marks the player category, not the
            // fast listen category.
            _tempSettings.iPlayerSkipPercent = (int)SkipButtonAmountPercent.Value;
            OkButton.Enabled = true;
            PlayerSettingsChanged = true;
        }

        private void SkipButtonAmountPercentValidating( object sender, CancelEventArgs e )
        {
            e.Cancel = !NumericUpDownIsValid( SkipButtonAmountPercent );
        }

        private void SkipTracksBySameArtistCheckedChanged( object sender, EventArgs e )
        {
            // Although these two checkboxes sit in the Fast Listen group, they raise
            // PlayerSettingsChanged, which makes Ok call the two SetFastListenSkip setters. They
            // also refresh the preview labels.
            _tempSettings.bMediaPlayerSkipTracksBySameArtist = MediaPlayerSkipTracksBySameArtist.Checked;
            UpdatePreviewTimeDisplay();
            OkButton.Enabled = true;
            PlayerSettingsChanged = true;
        }

        private void SkipMixesOfSameTrackCheckedChanged( object sender, EventArgs e )
        {
            _tempSettings.bMediaPlayerSkipMixesOfSameTrack = MediaPlayerSkipMixesOfSameTrack.Checked;
            UpdatePreviewTimeDisplay();
            OkButton.Enabled = true;
            PlayerSettingsChanged = true;
        }

        private void PreferLosslessFormatCheckedChanged( object sender, EventArgs e )
        {
            // This option only raises MusicFormatSettingsChanged, so Ok saves it through
            // SetAndSaveApplicationSettings alone.
            _tempSettings.bPreferredFormatIsLossless = PreferLosslessFormat.Checked;
            OkButton.Enabled = true;
            MusicFormatSettingsChanged = true;
        }

        private void WarnWhenStreamingCheckedChanged( object sender, EventArgs e )
        {
            _tempSettings.bWarnOnStreamingPlayback = WarnWhenStreaming.Checked;
            OkButton.Enabled = true;
            PlayerSettingsChanged = true;
        }

        private void ShowMessagesOnPlaybackErrorCheckedChanged( object sender, EventArgs e )
        {
            _tempSettings.bShowMessageOnPlaybackErrors = ShowMessagesOnPlaybackError.Checked;
            OkButton.Enabled = true;
            PlayerSettingsChanged = true;
        }

        private void AutoPreloadAfterGetLatestCheckedChanged( object sender, EventArgs e )
        {
            _tempSettings.bAutoPreloadAfterGetLatest = AutoPreloadAfterGetLatest.Checked;
            OkButton.Enabled = true;
            GeneralSettingsChanged = true;
        }

        private void GeoLocationSelectedIndexChanged( object sender, EventArgs e )
        {
            // SelectedItem is cast with "as", so with no selection the settings are left unchanged
            // and no flag is raised.
            DropDownOption option = GeoLocation.SelectedItem as DropDownOption;
            if( option != null )
            {
                _tempSettings.GeoLocationCountryCode = option.Value;
                OkButton.Enabled = true;
                InternationalSettingsChanged = true;
            }

            // This check sits outside the null test, so the warning can appear even when no option
            // is selected. It is still shown only once per dialog.
            if( !_geoLocationChangeWarningDisplayed )
            {
                GUIHelper.ShowMessage( "Warning", "Be aware setting this to a location that doesn't match your IP location may result in unexpected prices being reported for tracks.", MessageType.Warning, MessageButtons.OK );
                _geoLocationChangeWarningDisplayed = true;
            }
        }

        private void CurrencySelectedIndexChanged( object sender, EventArgs e )
        {
            DropDownOption option = Currency.SelectedItem as DropDownOption;
            if( option != null )
            {
                _tempSettings.CurrencyCode = option.Value;
                OkButton.Enabled = true;
                InternationalSettingsChanged = true;
            }
        }

        private void BatchPreloadsSelectedIndexChanged( object sender, EventArgs e )
        {
            DropDownOption option = BatchPreloads.SelectedItem as DropDownOption;
            if( option != null )
            {
                // Option values are strings. Convert.ToInt32 turns "5" into 5 and throws
                // FormatException if the text is not numeric.
                _tempSettings.batchPreloadAmount = Convert.ToInt32( option.Value );
                OkButton.Enabled = true;
                GeneralSettingsChanged = true;
            }
        }

        private void DontStreamPlaybackCheckedChanged(object sender, EventArgs e)
        {
            _tempSettings.DontStreamPlayback = DontStreamPlayback.Checked;
            OkButton.Enabled = true;
            PlayerSettingsChanged = true;
        }

        private void VoteForUnavailableTracksCheckedChanged(object sender, EventArgs e)
        {
            _tempSettings.VoteForUnavailableTracks = VoteForUnavailableTracks.Checked;
            OkButton.Enabled = true;
            GeneralSettingsChanged = true;
        }

        private void MoveFilesDirChooserButtonClick(object sender, EventArgs e)
        {
            // The text box is updated only when the user confirms the folder dialog. Its
            // TextChanged handler then records the path and raises GeneralSettingsChanged.
            if( MoveFilesAfterTaggingBrowserDialog.ShowDialog() == DialogResult.OK )
            {
                MoveFilesAfterTaggingLocation.Text = MoveFilesAfterTaggingBrowserDialog.SelectedPath;
            }
        }

        private void DeleteOriginalAfterConversionCheckedChanged(object sender, EventArgs e)
        {
            _tempSettings.DeleteOriginalFileAfterConversion = DeleteOriginalAfterConversion.Checked;
            OkButton.Enabled = true;
            GeneralSettingsChanged = true;
        }

        private void RemoveFromShortlistAfterTaggingCheckedChanged(object sender, EventArgs e)
        {
            _tempSettings.RemoveFileFromShortlistAfterTagging = RemoveFromShortlistAfterTagging.Checked;
            OkButton.Enabled = true;
            GeneralSettingsChanged = true;
        }

        private void MoveFilesAfterTaggingLocationTextChanged(object sender, EventArgs e)
        {
            // Fires on every keystroke, so each partial path typed is written into _tempSettings.
            // Only the text present when Ok is clicked is saved.
            _tempSettings.MoveFileLocationAfterTagging = MoveFilesAfterTaggingLocation.Text;
            OkButton.Enabled = true;
            GeneralSettingsChanged = true;
        }

        private void ExcludeTracksOnCompilationsCheckedChanged(object sender, EventArgs e)
        {
            _tempSettings.ExcludeTracksOnCompilations = ExcludeTracksOnCompilations.Checked;
            OkButton.Enabled = true;
            GeneralSettingsChanged = true;
        }
    }
}
