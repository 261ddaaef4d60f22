/*
 * Main window of the player: it embeds a Windows Media Player ActiveX control, builds the
 * ApplicationLogic controller around it, and then turns the controller's events and several static
 * events into screen updates. Events raised off the UI thread are handled by methods that check
 * InvokeRequired and re-enter themselves through Invoke with a matching delegate, so control
 * updates run on the UI thread. The constructor must run InitializeComponent first, host the
 * player, wire every handler, and only then fill both track lists. Single-key shortcuts are caught
 * in ProcessCmdKey, and track-list rows are built from DLL_Track objects, with an image marking
 * their available formats.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using APICommon.Common;
using AxWMPLib;
using Core;
using Core.AutoSync;
using Core.InAppMessaging;

namespace LantaRel
{
    public partial class MainGUI : Form
    {
        #region Control Flags

        private const int TracklistEnsureVisibleOffset = 4;

        private readonly Color _progressBarOkColour = Color.Green;
        private readonly Color _progressBarErrorColour = Color.Red;
        private readonly Color _progressBarWarnColour = Color.Yellow;

        private readonly Color _trackHighlightColor = Color.DarkSlateGray;
        private readonly Color _trackListenedColor = Color.Gray;
        private readonly Color _trackNotListenedColor = Color.Black;
        private readonly Color _trackNotFocusedBackColor = Color.White;

        /// <summary>
        /// Created once in the constructor; most of this form's list, menu and progress updates are
        /// driven by events it raises.
        /// </summary>
        private readonly ApplicationLogic _applicationController;
        /// <summary>
        /// The player hosted in this form. ReturnFromRemoteGUI binds the controller back to it
        /// after playback has moved to the remote window.
        /// </summary>
        private readonly MediaPlayer _mediaPlayer;

        private RemoteGUI _remoteWindow;
        private SyncGUI _synchGUI;
        private ShoppingCart.MainShoppingCartUI _mainShoppingCartUI;
        private ConfigWizardGUI _configWizardUI;

        /// <summary>
        /// Only created in the constructor when the controller reports a chat user id, so it can
        /// remain null.
        /// </summary>
        private ChatGUI _chatUI;

        /// <summary>
        /// Ticks every 250 ms to swap the auto-sync button image back and forth, which makes it
        /// blink. It is created but not started in the constructor.
        /// </summary>
        private Timer CatchUpTimer { get; set; }

        #endregion

        #region Controls

        private IContainer components;
        private ContextMenuStrip PlaylistContextMenuStrip;
        private ToolStripMenuItem playToolStripMenuItem;
        private TabControl TrackListTabs;
        private TabPage PlaylistTab;
        private ColumnHeader Title;
        private ColumnHeader Artist;
        private ColumnHeader Remixer;
        private ColumnHeader Genres;
        private ColumnHeader Date;
        private TabPage ShortlistTab;
        private ColumnHeader SLTitle;
        private ColumnHeader SLArtist;
        private ColumnHeader SLRemixer;
        private ColumnHeader SLDate;
        private ColumnHeader SLCheapest;
        private Button PreviousButton;
        private Button NextButton;
        private Button LikeRemoveButton;
        private ToolStripMenuItem filterToolStripMenuItem;
        private ToolStripMenuItem filterPlaceholderToolStripMenuItem;
        private Panel JobReportingContainer;
        private ContextMenuStrip ShortlistContextMenuStrip;
        private Button SkipButton;
        private Button RemoteButton;
        private CheckBox FastListen;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem tracksToolStripMenuItem;
        private ToolStripMenuItem settingsToolStripMenuItem;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem getLatestToolStripMenuItem1;
        private ToolStripMenuItem preloadToolStripMenuItem1;
        private ToolStripMenuItem recheckPricesToolStripMenuItem1;
        private ToolStripMenuItem markAllListenedToolStripMenuItem;
        private ToolStripMenuItem clearListenedToolStripMenuItem1;
        private ToolStripMenuItem emptyPlaylistToolStripMenuItem1;
        private ToolStripMenuItem sortToolStripMenuItem;
        private ToolStripMenuItem byTitleToolStripMenuItem;
        private ToolStripMenuItem aboutToolStripMenuItem1;
        private ListViewEx PlaylistTrackList;
        private ListViewEx ShortlistTrackList;
        private Label JobNameLabel;
        private Button CancelJobButton;
        private ProgressBarEx JobProgressBar;
        private SaveFileDialog SaveUpdateFileDialog;
        private ToolStripMenuItem generalToolStripMenuItem;
        private ToolStripMenuItem filtersToolStripMenuItem1;
        private ToolStripMenuItem sourcesToolStripMenuItem1;
        private ToolStripMenuItem byArtistToolStripMenuItem;
        private ToolStripMenuItem byGenreToolStripMenuItem;
        private ToolStripMenuItem byReleaseDateToolStripMenuItem;
        private ToolStripMenuItem byTimeAddedToolStripMenuItem;
        private ToolStripMenuItem discussSollavanOnFacebookToolStripMenuItem;
        private TableLayoutPanel InterfaceLayout;
        private Panel MediaPlayerContainer;
        private ToolStripMenuItem createAppReportToolStripMenuItem;
        private ToolStripMenuItem debugModeToolStripMenuItem;
        private ToolStripMenuItem statsToolStripMenuItem;
        private ToolStripMenuItem networkToolStripMenuItem;
        private ToolStripMenuItem playlistToolStripMenuItem;
        private ToolStripMenuItem shortlistToolStripMenuItem;
        private ToolStripMenuItem searchToolStripMenuItem;
        private ToolStripMenuItem releaseNotesToolStripMenuItem;
        private ToolStripMenuItem getLatestFollowedToolStripMenuItem;
        private ToolStripMenuItem supportFAQsToolStripMenuItem;
        private ToolStripMenuItem wizardToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem exitToolStripMenuItem1;
        private ToolStripMenuItem SyncToolStripMenuItem;
        private ToolStripMenuItem SendToolStripMenuItem;
        private ToolStripMenuItem ReceiveToolStripMenuItem;
        private ToolStripMenuItem buyShortlistToolStripMenuItem;
        private ToolStripMenuItem sinceLastFetchToolStripMenuItem;
        private ToolStripMenuItem getLatestTwoDaysToolStripMenuItem;
        private ToolStripMenuItem getLatestOneWeekToolStripMenuItem;
        private ToolStripMenuItem getLatestTwoWeeksToolStripMenuItem;
        private ToolStripMenuItem getLatestOneMonthToolStripMenuItem;
        private ToolStripMenuItem sinceLastFetchToolStripMenuItem1;
        private ToolStripMenuItem getLatestFollowedTwoDaysToolStripMenuItem;
        private ToolStripMenuItem getLatestFollowedOneWeekToolStripMenuItem;
        private ToolStripMenuItem getLatestFollowedTwoWeeksToolStripMenuItem;
        private ToolStripMenuItem getLatestFollowedOneMonthToolStripMenuItem;
        private Button NextArtistButton;
        private ToolStripMenuItem getLatestThreeMonthsToolStripMenuItem;
        private ToolStripMenuItem getLatestFollowedThreeMonthsToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem autoSyncToolStripMenuItem;
        private ToolStripMenuItem syncNowToolStripMenuItem;
        private ColumnHeader PublishingLabel;
        private ToolStripMenuItem byLabelToolStripMenuItem;
        private ToolStripMenuItem tagToolStripMenuItem;
        private NotifyIcon notifyIcon;
        private ToolStripMenuItem clearPreloadsToolStripMenuItem;
        private Button NextLabelButton;
        private TableLayoutPanel tableLayoutPanel1;
        private ToolStripMenuItem accountToolStripMenuItem;
        private ToolStripMenuItem connectToFacebookToolStripMenuItem;
        private ToolStripMenuItem shareSollavanOnFacebookToolStripMenuItem;
        private ToolStripMenuItem disconnectFromFacebookToolStripMenuItem;
        private TableLayoutPanel FacebookConnectionLayoutPanel;
        private Label AccountConnectionFriendlyName;
        private PictureBox AccountConnectionAvatar;
        private ToolStripMenuItem privacyToolStripMenuItem;
        private ToolStripMenuItem termsToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator3;
        private Button FeedbackButton;
        private ToolStripMenuItem newsletterSignupToolStripMenuItem;
        private ToolStripMenuItem showToolStripMenuItem;
        private ToolStripMenuItem justStemsToolStripMenuItem;
        private ToolStripMenuItem allToolStripMenuItem;
        private ToolStripMenuItem justTracksToolStripMenuItem;
        private ColumnHeader Formats;
        private ColumnHeader SLFormats;
        private ImageList TrackTypeImageList;
        private TableLayoutPanel ShortlistLayoutPanel;
        private Button BuyShortlistButton;
        private Button RecheckPricesButton;
        private TableLayoutPanel PlaylistLayoutPanel;
        private Button RemoveBySourceButton;
        private ContextMenuStrip playlistRemoveByXContextMenuStrip;
        private ToolStripMenuItem removeByJuhnoToolStripMenuItem;
        private Button RemoveByGenreButton;
        private Button RemoveByLabelButton;
        private Button RemoveByArtistButton;
        private Button RemoveByAgeButton;
        private Button ListenOfflinePlaylistButton;
        private Button ListenOfflineShortlistButton;
        private CheckBox IgnoreArtistWhenSkippingCheckbox;
        private CheckBox IgnoreLabelWhenSkippingCheckbox;
        private ToolStripMenuItem digToolStripMenuItem;
        private ColumnHeader BPM;
        private ToolStripMenuItem byBPMToolStripMenuItem;
        private Button RemoveByBPMButton;
        private ToolStripMenuItem chatToolStripMenuItem;
        private TableLayoutPanel QuickCommandsLayoutPanel;
        private Button GetMusicButton;
        private ToolStripMenuItem whoIFollowToolStripMenuItem;
        private ColumnHeader Sources;
        private ToolStripMenuItem bySourceToolStripMenuItem;
        private ToolStripMenuItem ascendingToolStripMenuItem;
        private ToolStripMenuItem descendingToolStripMenuItem;
        private Button AutoSyncImageButton;
        private PictureBox AutoSyncLocalChangesImageBox;

        #endregion

        public MainGUI()
        {
            // Must run first: every later step uses designer-created controls such as
            // InterfaceLayout and AutoSyncImageButton.
            InitializeComponent();

            SplashScreen.UpdateStatus("Loading..");

            _mediaPlayer = new WinMediaPlayer("MainWindowsMediaPlayer", 1); 

            // ApplicationControllerAppLoadEvent is passed in so that progress messages raised
            // while the controller loads go to the splash screen.
            _applicationController = new ApplicationLogic(ApplicationControllerAppLoadEvent, new EnvironmentSettings(), _mediaPlayer, new WinAudioConverter());
            
            GUIHelper.BindToGUI(this);

            // A static event: any tagging window that tags a track reaches this form, which hands
            // the track to the controller.
            TaggingGUI.TrackTaggedEvent += TaggingGUITrackTaggedEvent;
            _applicationController.DownloadCompleteEvent += DownloadUpdateFinished;
            _applicationController.DownloadProgressEvent += UpdateGUIForDownloadUpdateProgress;
            _applicationController.NotifyUserOfUpdateEvent += NotifyUserOfUpdate;

            // Dock MediaPlayer control to container and handle init
            ((ISupportInitialize)_mediaPlayer.GetPlayerObject()).BeginInit();
            // An ActiveX control has to be added to its parent between BeginInit and EndInit. The
            // hard cast throws if the player object is not an AxWindowsMediaPlayer; the soft cast
            // below is only used for docking.
            InterfaceLayout.Controls["MediaPlayerContainer"].Controls.Add((AxWindowsMediaPlayer)_mediaPlayer.GetPlayerObject());
            var ocx = _mediaPlayer.GetPlayerObject() as AxWindowsMediaPlayer;
            if (ocx != null) ocx.Dock = DockStyle.Fill;
            ((ISupportInitialize)_mediaPlayer.GetPlayerObject()).EndInit();

            // Player position and error events go straight to the controller, not through this
            // form.
            _mediaPlayer.PositionChangedEvent += _applicationController.MediaPlayerPositionChangeHandler;
            _mediaPlayer.ErrorEvent += _applicationController.MediaPlayerErrorHandler;
            
            // BackgroundJobManager events are static, so this subscription keeps a reference to
            // this form until it is removed.
            BackgroundJobManager.UpdateGUIEvent += UpdateGUIForBackgroundJob;
            BackgroundJobManager.ShowMessageEvent += HandleGUIMessage;

            // Event handlers for application events

            _applicationController.PlayNextTrackEvent += PlayNextTrackTimerTick;

            //filter events            
            _applicationController.BindGUIFilterHandlers(UpdateGUIForFilterStart, UpdateGUIForFilterProgress, UpdateGUIForFilterFinished);

            // track list events:
            _applicationController.TrackListClearedEvent += ApplicationControllerTrackListClearedEvent;

            //playlist events
            _applicationController.TracksAddedToPlaylistEvent += UpdateGUIForPlaylistTracksAdded;
            _applicationController.UpdatePlaylistUIEvent += UpdatePlaylistGUI;
            _applicationController.UpdateShortlistUIEvent += UpdateShortlistGUI;
            // Each controller event gets its own handler. Handlers that touch controls must either
            // marshal to the UI thread themselves or call methods that do.
            _applicationController.TrackUpdateProgressEvent += UpdateGUIForPlaylistTrackUpdateProgress;
            _applicationController.TrackRemovedFromPlaylistEvent += UpdateGUIForPlaylistTrackRemoved;
            _applicationController.TracksRemovedFromPlaylistEvent += UpdateGUIForPlaylistTracksRemoved;
            _applicationController.RedrawPlaylistUIEvent += RebuildGUIPlaylist;
            _applicationController.TrackLikedEvent += UpdateGUIForTrackLiked;

            //shortlist events
            _applicationController.TrackRemovedFromShortlistEvent += UpdateGUIForShortlistTrackRemoved;

            _applicationController.PreloadProgressEvent += UpdateGUIForPreloadProgress;
            _applicationController.RecheckPricesProgressEvent += UpdateGUIForRecheckPricesProgress;

            _applicationController.CleanupProgressEvent += UpdateGUIForApplicationCleanupProgress;
            _applicationController.ApplicationExitEvent += UpdateGUIForApplicationExit;

            _applicationController.ShowMessageEvent += HandleGUIMessage;
            _applicationController.ShowNotificationMessageEvent += HandleGUINotificationMessage;

            _applicationController.OpenWebDialogEvent += HandleOpenWebDialogEvent;
            _applicationController.AccountConnectionStateChanged += ApplicationControllerAccountConnectionStateChanged;
            _applicationController.PlaylistChangedEvent += ApplicationControllerPlaylistChangedEvent;
            _applicationController.JobFrameUpdateEvent += ApplicationControllerJobFrameUpdateEvent;
            _applicationController.TrackUpdatedEvent += ApplicationControllerTrackUpdatedEvent;
            _applicationController.PreloadsChangedEvent += ApplicationControllerPreloadsChangedEvent;

            // Static events on ApplicationLogic behave like the BackgroundJobManager ones: they
            // hold this form for as long as the subscription exists.
            ApplicationLogic.UpdateJobLabelEvent += UpdateGUIJobLabel;

            // Autosync events
            ApplicationLogic.AutoSyncPollStarted += HandleAutoSyncPollStartedEvent;
            ApplicationLogic.AutoSyncPollFinished += HandleAutoSyncPollFinishedEvent;

            // Local queue change events
            ApplicationLogic.AutoSyncLocalQueueChanged += HandleAutoSyncLocalQueueChanged;

            // The interval sets the blink rate. Tick only swaps images; nothing here starts or
            // stops the timer.
            CatchUpTimer = new Timer {Interval = 250};
            CatchUpTimer.Tick += CatchUpTimerTick;

            // Update GUI labels
            RebuildGUIPlaylist();
            // Both lists are filled only after every handler is attached, so an event raised while
            // they are being filled already has a handler.
            RebuildGUIShortlist();
            UpdateTrackListGUIControls();
            UpdateSkipArtistLabelCheckboxState();

            ChatManager.MessagesInQueueEvent += HandleMessagesInQueueEvent;
            // The chat window is created at most once, and only for a user with a chat id.
            // Otherwise _chatUI stays null.
            if (!string.IsNullOrEmpty(_applicationController.GetChatUserID()) && _chatUI == null)
            {
                _chatUI = new ChatGUI(_applicationController.GetChatUserID());
            }

            // Runs last so the column widths are worked out after the playlist has rows.
            AlignPlaylistColumnsToFit();
        }

        void CatchUpTimerTick(object sender, EventArgs e)
        {
            // Compares Image references. If the button currently shows the active image it
            // switches to the in-progress one; any other value, including null, switches it to the
            // active image. Successive ticks therefore alternate.
            AutoSyncImageButton.Image = (AutoSyncImageButton.Image == AutoSyncActiveImage) ? AutoSyncInProgressImage : AutoSyncActiveImage;
        }

        private void HandleMessagesInQueueEvent(bool initialMessageLoad, int messageCount)
        {
            // Only forwards the call; ReportMessagesToRead handles moving to the UI thread.
            ReportMessagesToRead(initialMessageLoad, messageCount);
        }

        private void ReportMessagesToRead(bool initialMessageLoad, int messageCount)
        {
            if (InvokeRequired)
            {
                var d = new ReportMessagesToReadCallback(ReportMessagesToRead);
                // Invoke is synchronous, so the chat manager's thread waits until the UI thread
                // has run this call.
                Invoke(d, new object[] { initialMessageLoad, messageCount });
            }
            else
            {
                // if on initial load and chat is connected and there are some messages available, show the chat window
                // otherwise it just show the toast is there is a new message alert
                if (initialMessageLoad)
                {
                    // On the first load of messages, the chat window opens modally only when chat
                    // is connected and at least one message is unread. Messages that arrive later
                    // show only an information message.
                    if (ChatManager.Connected && ChatManager.UnreadMessageCount > 0)
                    {
                        _chatUI.ShowDialog();      
                    }
                }
                else
                {
                    GUIHelper.ShowMessage("Chat", "New chat message received", MessageType.Information, MessageButtons.OK);
                }
            }
        }

        private void ApplicationControllerAccountConnectionStateChanged()
        {
            // If the controller reports the account as connected and the configuration wizard is
            // open, the wizard is moved past its account-creation step.
            UpdateAccountConnectionLabels();

            if (_applicationController.IsConnectedToFacebook() && (_configWizardUI != null))
            {
                _configWizardUI.MovePastCreateAccountStepIfActive();
            }
        }

        private void ApplicationControllerTrackUpdatedEvent(DLL_Track track, TrackListType list)
        {
            if (InvokeRequired)
            {
                var d = new ApplicationControllerTrackUpdatedEventCallback(ApplicationControllerTrackUpdatedEvent);
                Invoke(d, new object[] { track, list });
            }
            else
            {
                // The track and list arguments are only carried through Invoke; the one visible
                // effect of a track update is a refresh of the preload menu state.
                UpdatePreloadMenuItemStatus();
            }
        }

        private void ApplicationControllerPreloadsChangedEvent()
        {
            if (InvokeRequired)
            {
                var d = new ApplicationControllerPreloadsChangedEventCallback(ApplicationControllerPreloadsChangedEvent);
                // An empty argument array matches the parameterless callback delegate.
                Invoke(d, new object[] {});
            }
            else
            {
                UpdatePreloadMenuItemStatus();
            }
        }

        private void ApplicationControllerJobFrameUpdateEvent(string message, int progress, JobActionResult actionResult, bool showCancelButton)
        {
            // All controls from Thread safe already
            if (!string.IsNullOrEmpty(message))
            {
                UpdateGUIJobLabel(message);
            }

            UpdateProgressBarColour(actionResult);
            UpdateProgressBar(progress);
            ShowCancelJobButton(showCancelButton);
        }

        private void ApplicationControllerPlaylistChangedEvent()
        {
            if (InvokeRequired)
            {
                var d = new HandleApplicationControllerPlaylistChangedEventCallback(ApplicationControllerPlaylistChangedEvent);
                Invoke(d, new object[] { });
            }
            else
            {
                // A change to the playlist can alter both the preload options and the track counts
                // in the tab headings.
                UpdatePreloadMenuItemStatus();
                UpdateTabHeadings();
            }
        }

        private void TaggingGUITrackTaggedEvent(DLL_Track trackTagged)
        {
            // Not marshalled: the tagged track goes straight to the controller on whichever thread
            // raised the event.
            _applicationController.ProcessTaggedTrack(trackTagged);
        }

        private void HandleAutoSyncPollFinishedEvent()
        {
            if (InvokeRequired)
            {
                var d = new HandleAutoSyncPollFinishedEventCallback(HandleAutoSyncPollFinishedEvent);
                Invoke(d, new object[] { });
            }
            else
            {
                // Pairs with HandleAutoSyncPollStartedEvent: sync options are disabled when a poll
                // starts and enabled again here when it finishes.
                EnableAutoSyncOptions();
                UpdateAutoSyncImageButtonState();
            }
        }

        private void HandleAutoSyncLocalQueueChanged(int count)
        {
            if (InvokeRequired)
            {
                var d = new HandleAutoSyncLocalQueueChangedCallback(HandleAutoSyncLocalQueueChanged);
                Invoke(d, new object[] { count });
            }
            else
            {
                // A count above zero shows the local-changes image; zero or less clears it.
                UpdateAutoSyncLocalChangesImageBox(count > 0);
            }
        }

        private void UpdateAutoSyncLocalChangesImageBox(bool areLocalChanges)
        {
            if (InvokeRequired)
            {
                var d = new UpdateAutoSyncLocalChangesImageBoxCallback(UpdateAutoSyncLocalChangesImageBox);
                Invoke(d, new object[] { areLocalChanges});
            }
            else
            {
                // Setting the Image to null blanks the picture box without hiding it.
                AutoSyncLocalChangesImageBox.Image = areLocalChanges ? AutoSyncLocalChangesImage : null;
            }

        }

        private void HandleAutoSyncPollStartedEvent()
        {
            if (InvokeRequired)
            {
                var d = new HandleAutoSyncPollStartedEventCallback(HandleAutoSyncPollStartedEvent);
                Invoke(d, new object[] {});
            }
            else
            {
                // The sync menu items are disabled for the length of the poll, so a second sync
                // cannot be started from the menu while one is running.
                DisableAutoSyncOptions();
                UpdateAutoSyncImageButtonState();
            }
        }

        private void DisableAutoSyncOptions()
        {
            // The item's text changes as well, so the menu shows why the item is disabled.
            syncNowToolStripMenuItem.Text = "Sync in progress";
            syncNowToolStripMenuItem.Enabled = false;
            autoSyncToolStripMenuItem.Enabled = false;
        }

        private void EnableAutoSyncOptions()
        {
            syncNowToolStripMenuItem.Text = "Sync Now";
            syncNowToolStripMenuItem.Enabled = true;
            autoSyncToolStripMenuItem.Enabled = true;
        }

        /// <summary>
        /// ProcessCmdKey sees keys before the focused control does, so these single keys act
        /// anywhere in the form. keyData includes modifier keys, so Shift+N does not match Keys.N
        /// and is passed on to the base class. Returning true consumes the key.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.N)
            {
                NextButton.PerformClick();
                return true;
            }

            if (keyData == Keys.Space)
            {
                // Space moves on to the next artist rather than pressing the focused button.
                NextArtistButton.PerformClick();
                return true;
            }

            if (keyData == Keys.P)
            {
                PreviousButton.PerformClick();
                return true;
            }

            if (keyData == Keys.S)
            {
                SkipButton.PerformClick();
                return true;
            }

            // A and R both press LikeRemoveButton, but each works only when its own list is
            // focused. With neither list focused, they fall through to the base handling.
            if (PlaylistIsFocussed() && (keyData == Keys.A))
            {
                LikeRemoveButton.PerformClick();
                return true;
            }

            if (ShortlistIsFocussed() && (keyData == Keys.R))
            {
                LikeRemoveButton.PerformClick();
                return true;
            }

            if (keyData == Keys.F)
            {
                // Toggles the check box the same way a mouse click would.
                FastListen.Checked = !FastListen.Checked;

                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void ApplicationControllerTrackListClearedEvent(ApplicationLogic l, TrackListType type)
        {
            if (InvokeRequired)
            {
                var d = new ApplicationControllerTrackListClearedEventCallback(ApplicationControllerTrackListClearedEvent);
                Invoke(d, new object[] { l, type });
            }
            else
            {
                // Clearing the playlist resets that list and the tab headings. Clearing the
                // shortlist also refreshes the controls that depend on the shortlist.
                if (type.Equals(TrackListType.Playlist))
                {
                    ClearPlaylistGUI();                    
                    UpdateTabHeadings();
                }

                if (type.Equals(TrackListType.Shortlist))
                {
                    ClearShortlistGUI();
                    UpdateTabHeadings();
                    UpdateShortlistBasedControls();
                }

                // Runs for every list type, including any that is neither playlist nor shortlist.
                UpdatePreloadMenuItemStatus();
            }
        }

        private void ApplicationControllerAppLoadEvent(ApplicationLogic l, string message)
        {
            // Raised while ApplicationLogic is being constructed, before the main form is shown,
            // so progress is shown on the splash screen.
            SplashScreen.UpdateStatus(message);
        }

        public void ReturnFromRemoteGUI(RemoteGUI remoteGUI)
        {
            //Store play state and position in MediaPlayer
            var remoteCurrentPosition = remoteGUI.MediaPlayer.GetCurrentMediaPosition();
            // Position and play state are read before anything is stopped, because stopping would
            // change them.
            var isPlayingInRemote = (remoteGUI.MediaPlayer.GetPlayState().Equals(MediaPlayerPlayState.Playing));

            FastListen.Checked = _applicationController.IsFastListenEnabled();

            // Playback is stopped only if the remote window was playing, so a paused remote
            // session leaves the controller's playback alone.
            if (isPlayingInRemote) _applicationController.StopPlaylistPlaying();

            // Rebinding must happen before playback resumes, or the playlist would keep playing
            // through the remote window's player.
            _applicationController.BindPlaylistMediaPlayer(_mediaPlayer);
            _applicationController.SetContinuousPlay(_mediaPlayer, true);

            if (isPlayingInRemote)
            {
                // The seek comes after playback starts, so it acts on the track loaded from the
                // cursor. For example, a remote track playing at 95 seconds resumes here at 95
                // seconds.
                _applicationController.PlayPlaylistFromCursor();
                _mediaPlayer.SetCurrentMediaPosition(remoteCurrentPosition);
            }

            // Volume is copied whether or not the remote window was playing.
            _mediaPlayer.SetMediaVolume(remoteGUI.MediaPlayer.GetMediaVolume());

            RebuildGUIPlaylist();            
            UpdateTabHeadings();

            // Showing the form again happens after the lists are rebuilt, so it reappears with
            // up-to-date contents.
            Visible = true;
        }

        public void SetJobLabel(string text)
        {
            if (InvokeRequired)
            {
                var d = new SetJobLabelCallback(SetJobLabel);
                Invoke(d, new object[] { text });
            }
            else
            {
                JobNameLabel.Text = text;
                // Refresh repaints at once instead of waiting for the next paint message, so the
                // label updates even during a long call on the UI thread.
                JobNameLabel.Refresh();
            }
        }

        public void ShowCancelJobButton(bool show)
        {
            if (InvokeRequired)
            {
                var d = new ShowCancelJobButtonCallback(ShowCancelJobButton);
                Invoke(d, new object[] { show });
            }
            else
            {
                CancelJobButton.Visible = show;
                // Hiding the button leaves Enabled as it is, but showing it always enables it
                // again.
                if (show) CancelJobButton.Enabled = true;
            }
        }

        private static int GetTrackTypeImageListIndex(DLL_Track track)
        {
            // Maps the format flags to an index in TrackTypeImageList: both formats give 2, track
            // only gives 0, stem only gives 1, and neither gives -1.
            var wav = track.AvailableAsTrack;
            var stem = track.AvailableAsStem;

            // The combined case is tested first; otherwise a track available in both forms would
            // match the next test and return 0.
            if (stem == true && wav == true)
                return 2;
            if (wav == true)
                return 0;
            if (stem == true)
                return 1;

            return -1;
        }

        private ListViewItem CreatePlaylistGUITrackItem(DLL_Track track)
        {
            // The first column has empty text and carries only the format image. Tag keeps the
            // source track so the row can be traced back to it. UseItemStyleForSubItems is false
            // so each cell can take its own colours.
            var i = new ListViewItem("") { UseItemStyleForSubItems = false, Tag = track };

            var imageIndex = GetTrackTypeImageListIndex(track);
            // With -1 the row gets neither an image nor a tooltip.
            if (imageIndex > -1)
            {
                i.ImageIndex = imageIndex;
                i.ToolTipText = string.Format("Available as {0}", StringHelper.BuildTrackFormatFlagString(track));
            }

            // The order of these sub-items decides which column each value lands in, so it must
            // follow the list's column order.
            i.SubItems.Add(track.Title);
            i.SubItems.Add(track.Artist);
            i.SubItems.Add(track.Remixer);
            i.SubItems.Add(track.PublishingLabel);
            i.SubItems.Add(track.GetGenresString());
            i.SubItems.Add(track.GetBpmString());
            i.SubItems.Add(track.GetSourcesNamesString());
            // ToShortDateString formats the date with the current culture's short date pattern.
            i.SubItems.Add(track.ReleaseDate.ToShortDateString());

            // Applied after all cells exist, so the style for the track's listened state covers
            // the whole row.
            DeHighlightTrackListItem(i, track.Listened);

            return i;
        }
    }
}
