using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LantaRel
{
    partial class MainGUI
    {
        /// <summary>
        /// Updates the preload menu item.
        /// </summary>
        public void UpdatePreloadMenuItemStatus()
        {
            if (InvokeRequired)
            {
                var updatePreloadMenuItemCallback = new UpdatePreloadMenuItemStatusCallback(UpdatePreloadMenuItemStatus);
                Invoke(updatePreloadMenuItemCallback, new object[] { });
            }
            else
            {
            int playlistNeedingLoad = _applicationController.GetPlaylistNonPreloadedTracksCount();
            int shortlistNeedingLoad = _applicationController.GetShortlistNonPreloadedTracksCount();
            int combinedNeedingLoad = _applicationController.GetCombinedNonPreloadedTracksCount();

            ListenOfflinePlaylistButton.Text = "Listen Offline (" + playlistNeedingLoad + ")";
            ListenOfflineShortlistButton.Text = "Listen Offline (" + shortlistNeedingLoad + ")";
            preloadToolStripMenuItem1.Text = "Listen &Offline (" + combinedNeedingLoad + " to load)";
            }
        }

        /// <summary>
        /// Updates the sort menu checked state.
        /// </summary>
        public void UpdateSortMenuCheckedState()
        {
            byTitleToolStripMenuItem.Checked = false;
            byArtistToolStripMenuItem.Checked = false;
            byLabelToolStripMenuItem.Checked = false;
            byGenreToolStripMenuItem.Checked = false;
            byReleaseDateToolStripMenuItem.Checked = false;
            byTimeAddedToolStripMenuItem.Checked = false;
            byBPMToolStripMenuItem.Checked = false;
            bySourceToolStripMenuItem.Checked = false;

            switch (_applicationController.GetCurrentTracklistSortKey())
            {
                case "Title":
                    byTitleToolStripMenuItem.Checked = true;
                    break;
                case "Artist":
                    byArtistToolStripMenuItem.Checked = true;
                    break;
                case "PublishingLabel":
                    byLabelToolStripMenuItem.Checked = true;
                    break;
                case "Genres":
                    byGenreToolStripMenuItem.Checked = true;
                    break;
                case "ReleaseDate":
                    byReleaseDateToolStripMenuItem.Checked = true;
                    break;
                case "DateTimeAdded":
                    byTimeAddedToolStripMenuItem.Checked = true;
                    break;
                case "BPM":
                    byBPMToolStripMenuItem.Checked = true;
                    break;
                case "Sources":
                    bySourceToolStripMenuItem.Checked = true;
                    break;
            }

            ascendingToolStripMenuItem.Checked = _applicationController.GetCurrentTracklistSortOrder().Equals("asc");
            descendingToolStripMenuItem.Checked = _applicationController.GetCurrentTracklistSortOrder().Equals("desc");
        }
        
        /// <summary>
        /// Recheck prices toolstrip menu item click
        /// </summary>
        private void RecheckPricesToolStripMenuItemClick(object sender, EventArgs e)
        {
            PerformRecheckPrices();
        }

        /// <summary>
        /// Performs the recheck prices.
        /// </summary>
        private void PerformRecheckPrices()
        {
            _applicationController.RecheckPrices();
        }
        
        /// <summary>
        /// Trigged when someone clicks on a track in the track list.
        /// </summary>
        private void TrackListSelectedIndexChanged(Object sender, EventArgs e)
        {
            UpdateTrackListGUIControls();
        }

        /// <summary>
        /// User has selected to exit the application
        /// </summary>
        public void ExitApplication()
        {
            Application.Exit();
        }

        /// <summary>
        /// Handles closing the main form, as the user may be the application or
        /// Windows. Note we dont need to cleanup events in this form as the
        /// garbage collector will collect the Graphical User Interface after use
        /// </summary>
        private void MainGUIClosing(object sender, FormClosingEventArgs e)
        {
            if (!_applicationController.CloseApplication())
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Plays the next track.
        /// </summary>
        private void PlayNextTrackTimerTick()
        {
            _applicationController.EnablePlayNextTrackTimer(false);
            if (_applicationController.GetActiveTrackList().Equals(Core.TrackListType.Playlist))
            {
                _applicationController.PlayNextPlaylistTrack();
                UpdatePlaylistGUI();
            }
            if (_applicationController.GetActiveTrackList().Equals(Core.TrackListType.Shortlist))
            {
                _applicationController.PlayNextShortlistTrack();
                UpdateShortlistGUI();
            }
            
            if (_remoteWindow == null || !_remoteWindow.Visible)
            {
                UpdateTabHeadings();
                UpdateTrackListGUIControls();
            }
            else
            {
                _remoteWindow.UpdateTitleBar();
            }
        }

        /// <summary>
        /// Notifies the user of an update.
        /// </summary>
        private void NotifyUserOfUpdate()
        {
            SplashScreen.CloseScreen();
            GUIHelper.ShowMessage("New version available","A new version of Sollavan is available, Sollavan will download the update and will need to restart to apply the changes",Core.MessageType.Information,Core.MessageButtons.OK);
        }

        /// <summary>
        /// Handles downloading updates finishing.
        /// </summary>
        private void DownloadUpdateFinished()
        {
            Core.BackgroundJobManager.ShowJobFinished();
            Core.BackgroundJobManager.Pause();
            Core.BackgroundJobManager.CleanupJob();
            _applicationController.InstallUpdate();
        }

        /// <summary>
        /// General toolstrip menu item click.
        /// </summary>
        private void GeneralToolStripMenuItemClick(object sender, EventArgs e)
        {
            SettingsGUI settingsGUI = new SettingsGUI(_applicationController);
            settingsGUI.ShowDialog();
            if ( settingsGUI.FastPreviewSettingsChanged || settingsGUI.PlayerSettingsChanged )
            {
                _applicationController.RecalculatePlaylistSkipBuffer();
                _applicationController.UpdateFastListenInterval(_applicationController.GetFastListenSkipDelay() * 1000);
                UpdateTabHeadings();
            }
            if ( settingsGUI.InternationalSettingsChanged )
            {
                _applicationController.SetupGeoLocation();
                _applicationController.RefreshExchangeRates();
            }
            if ( settingsGUI.MusicFormatSettingsChanged || settingsGUI.InternationalSettingsChanged )
            {
                RebuildGUIShortlist();
            }
        }

        /// <summary>
        /// Filters toolstrip menu item click.
        /// </summary>
        private void FiltersToolStripMenuItemClick(object sender, EventArgs e)
        {
            FiltersGUI filterGUI = new FiltersGUI(_applicationController);
            filterGUI.ShowDialog();
        }

        /// <summary>
        /// Sources toolstrip menu item click.
        /// </summary>
        private void SourcesToolStripMenuItemClick(object sender, EventArgs e)
        {
            SourcesGUI sourcesGUI = new SourcesGUI(_applicationController);
            sourcesGUI.ShowDialog();
        }

        /// <summary>
        /// Clears the playlist GUI.
        /// </summary>
        private void ClearPlaylistGUI()
        {
            if (InvokeRequired)
            {
                var clearPlaylistGUICallback = new ClearPlaylistGUICallback(ClearPlaylistGUI);
                Invoke(clearPlaylistGUICallback, new object[] { });
            }
            else
            {
            PlaylistTrackList.Items.Clear();
            }
        }

        /// <summary>
        /// Clears the shortlist GUI.
        /// </summary>
        private void ClearShortlistGUI()
        {
            if (InvokeRequired)
            {
                var clearShortlistGUICallback = new ClearShortlistGUICallback(ClearShortlistGUI);
                Invoke(clearShortlistGUICallback, new object[] { });
            }
            else
            {
            ShortlistTrackList.Items.Clear();
        }
        }

        /// <summary>
        /// By title toolstrip menu item click.
        /// </summary>
        private void ByTitleToolStripMenuItemClick(object sender, EventArgs e)
        {
            if ( !Core.BackgroundJobManager.IsProcessing(true) )
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("Title");
            }
        }

        /// <summary>
        /// By artist toolstrip menu item click.
        /// </summary>
        private void ByArtistToolStripMenuItemClick(object sender, EventArgs e)
        {
            if ( !Core.BackgroundJobManager.IsProcessing(true) )
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("Artist");
            }
        }

        /// <summary>
        /// By label toolstrip menu item click.
        /// </summary>
        private void ByLabelToolStripMenuItemClick(object sender, EventArgs e)
        {
            if ( !Core.BackgroundJobManager.IsProcessing(true) )
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("PublishingLabel");
            }
        }

        /// <summary>
        /// By genre toolstrip menu item click.
        /// </summary>
        private void ByGenreToolStripMenuItemClick(object sender, EventArgs e)
        {
            if ( !Core.BackgroundJobManager.IsProcessing(true) )
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("Genres");
            }
        }

        /// <summary>
        /// By release date toolstrip menu item click.
        /// </summary>
        private void ByReleaseDateToolStripMenuItemClick(object sender, EventArgs e)
        {
            if ( !Core.BackgroundJobManager.IsProcessing(true) )
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("ReleaseDate");
            }
        }

        /// <summary>
        /// By time added toolstrip menu item click.
        /// </summary>
        private void ByTimeAddedToolStripMenuItemClick(object sender, EventArgs e)
        {
            if ( !Core.BackgroundJobManager.IsProcessing(true) )
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("DateTimeAdded");
            }
        }

        /// <summary>
        /// By BPM toolstrip menu item click.
        /// </summary>
        private void ByBPMToolStripMenuItemClick(object sender, EventArgs e)
        {
            if ( !Core.BackgroundJobManager.IsProcessing(true) )
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("BPM");
            }
        }

        /// <summary>
        /// By source toolstrip menu item click.
        /// </summary>
        private void BySourceToolStripMenuItemClick(object sender, EventArgs e)
        {
            if ( !Core.BackgroundJobManager.IsProcessing(true) )
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsBy("Sources");
            }
        }

        /// <summary>
        /// Ascending toolstrip menu item click.
        /// </summary>
        private void AscendingToolStripMenuItemClick(object sender, EventArgs e)
        {
            if ( !Core.BackgroundJobManager.IsProcessing(true) )
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsByOrder("asc");
            }
        }

        /// <summary>
        /// Descending toolstrip menu item click.
        /// </summary>
        private void DescendingToolStripMenuItemClick(object sender, EventArgs e)
        {
            if ( !Core.BackgroundJobManager.IsProcessing(true) )
            {
                ClearPlaylistGUI();
                ClearShortlistGUI();
                _applicationController.SortTracklistsByOrder("desc");
            }
        }

        /// <summary>
        /// Shares the track on facebook.
        /// </summary>
        private void ShareTrackOnFacebook(APICommon.Common.DLL_Track trackToShare)
        {
            _applicationController.ShareTrackOnFacebook(trackToShare);
        }

        /// <summary>
        /// Updates the account connection labels.
        /// </summary>
        private void UpdateAccountConnectionLabels()
        {
            if (InvokeRequired)
            {
                var updateAccountConnectionLabelsCallback = new UpdateAccountConnectionLabelsCallback(UpdateAccountConnectionLabels);
                Invoke(updateAccountConnectionLabelsCallback, new object[] { });
            }
            else
            {
            string ircProfileFriendlyName =  _applicationController.GetAutoSyncProfileFriendlyName();
            AccountConnectionFriendlyName.Text = ircProfileFriendlyName;
            string ircProfileAvatar = _applicationController.GetAutoSyncProfileAvatar();
            if (!string.IsNullOrEmpty(ircProfileAvatar) && System.IO.File.Exists(ircProfileAvatar))
            {
                System.IO.FileStream ircProfileAvatarFileStream = new System.IO.FileStream(ircProfileAvatar, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                AccountConnectionAvatar.Image = System.Drawing.Image.FromStream(ircProfileAvatarFileStream);
                ircProfileAvatarFileStream.Close();
            }
            else
            {
                AccountConnectionAvatar.Image = null;
            }
            }
        }

        /// <summary>
        /// Discuss sollavan on facebook toolstrip menu item click.
        /// </summary>
        private void DiscussSollavanOnFacebookToolStripMenuItemClick(object sender,EventArgs e)
        {
            Core.NetworkHelper.OpenURLInBrowser(_applicationController.GetFacebookSollavanFanPageUrl());
        }

        /// <summary>
        /// Playlist track list double click.
        /// </summary>
        private void PlaylistTrackListDoubleClick(object sender, EventArgs e)
        {
            if (PlaylistTrackList.SelectedItems.Count > 0)
            {
                APICommon.Common.DLL_Track selectedTrack = (APICommon.Common.DLL_Track)PlaylistTrackList.SelectedItems[0].Tag;
                _applicationController.PlayFromPlaylistTrack(selectedTrack);
                UpdatePlaylistGUI();
                UpdateTrackListGUIControls();
            }
            PlaylistTrackList.SelectedItems.Clear();
        }

        /// <summary>
        /// Shortlist track list double click.
        /// </summary>
        private void ShortlistTrackListDoubleClick(object sender,EventArgs e)
        {
            if ( ShortlistTrackList.SelectedItems.Count > 0 )
            {
                APICommon.Common.DLL_Track selectedTrack = (APICommon.Common.DLL_Track)ShortlistTrackList.SelectedItems[0].Tag;
                _applicationController.PlayFromShortlistTrack(selectedTrack);
                UpdateShortlistGUI();
                UpdateTrackListGUIControls();
            }
            ShortlistTrackList.SelectedItems.Clear();
        }

        /// <summary>
        /// Main gui size changed.
        /// </summary>
        private void MainGUISizeChanged(object sender,EventArgs e)
        {
            AlignPlaylistColumnsToFit();
            AlignShortlistColumnsToFit();
            if (!WindowState.Equals(FormWindowState.Minimized))
            {
                EnsurePlayingTrackIsVisible();
            }
        }

        /// <summary>
        /// Create app report toolstrip menu item click.
        /// </summary>
        private void CreateAppReportToolStripMenuItemClick(object sender,EventArgs e)
        {
            if ( !Core.BackgroundJobManager.IsProcessing(true) )
            {
                SendAppReportGUI appReportGUI = new SendAppReportGUI(_applicationController);
                appReportGUI.ShowDialog();
            }
        }

        /// <summary>
        /// Debug mode toolstrip menu item click.
        /// </summary>
        private void DebugModeToolStripMenuItemClick(object sender,EventArgs e)
        {
            _applicationController.SetDebugging(!_applicationController.DebuggingModeEnabled());
        }

        /// <summary>
        /// Asks the user for input.
        /// </summary>
        public Core.MessageResult HandleGUIMessage( string title, string message, Core.MessageType messageType, Core.MessageButtons messageButtons )
        {
            if (InvokeRequired)
            {
                var handleGUIMessageCallback = new HandleGUIMessageCallback(HandleGUIMessage);
                return (Core.MessageResult)Invoke(handleGUIMessageCallback, new object[] { title,message,messageType,messageButtons });
            }
            return GUIHelper.ShowMessageAndGetResponse(title, message, messageType, messageButtons);
        }

        /// <summary>
        /// Handles the open web dialog event.
        /// </summary>
        public void HandleOpenWebDialogEvent(Core.WebDialog.WebDialogSpec webDialogSpec)
        {
            if (InvokeRequired)     
            {
                var handleOpenDialogEventCallback = new HandleOpenDialogEventCallback(HandleOpenWebDialogEvent);
                Invoke(handleOpenDialogEventCallback, new object[] { webDialogSpec });
                return;
            }

            WebDialogGUI webDialog = new WebDialogGUI(_applicationController,webDialogSpec);
            webDialog.ShowDialog();
        }

        /// <summary>
        /// Info messages that don't require any user interaction
        /// </summary>
        /// <param name="messageType"></param>
        /// <param name="message"></param>
        public void HandleGUINotificationMessage(Core.NotificationMessage messageType, string message)
        {
            if (InvokeRequired)
            {
                var handleGUINotificationMessageCallback = new HandleGUINotificationMessageCallback(HandleGUINotificationMessage);
                Invoke(handleGUINotificationMessageCallback, new object[] { messageType, message });
                return;
            }
            ShowNotificationMessage(message);
        }

        /// <summary>
        /// Shows a notification message using the system notificaiton bar
        /// </summary>
        /// <param name="message"></param>
        private void ShowNotificationMessage(string message)
        {
            try
            {
            string notifyItemMessage = message;
            if (message.Length > 63)
            {
                notifyItemMessage = message.Substring(0, 63);
            }

            notifyIcon.Icon = new System.Drawing.Icon(System.IO.Path.GetFullPath(@"Resources\Sollavan.ico"));
            notifyIcon.Text = notifyItemMessage;
            notifyIcon.Visible = true;
            notifyIcon.BalloonTipTitle = "Sollavan";
            notifyIcon.BalloonTipText = message;

            notifyIcon.ShowBalloonTip(100);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Exits the application.
        /// </summary>
        public void UpdateGUIForApplicationExit()
        {
            // Raised from the update download's job thread: Mono's Application.Exit holds its
            // forms lock while the closing handlers run, so a message box shown on the GUI thread
            // during cleanup would wait on it for ever.
            if (InvokeRequired)
            {
                Invoke(new UpdateGUIForApplicationExitCallback(UpdateGUIForApplicationExit));
                return;
            }
            ExitApplication();
        }

        /// <summary>
        /// Updates the GUI with the progress of the application cleanup
        /// progress. This should be a value between 0 and 100.
        /// </summary>
        /// <param name="progress"></param>
        public void UpdateGUIForApplicationCleanupProgress(int progress, Core.JobActionResult actionResult)
        {
            Application.DoEvents();
            UpdateProgressBarColour(actionResult);
            UpdateProgressBar(progress);
        }

        /// <summary>
        /// Updates the GUI when a playlist track has been removed
        /// </summary>
        /// <param name="trackRemoved"></param>
        public void UpdateGUIForPlaylistTrackRemoved(APICommon.Common.DLL_Track trackRemoved)
        {
            if (InvokeRequired)
            {
                var updateGUIForPlaylistTrackRemovedCallback = new UpdateGUIForPlaylistTrackRemovedCallback(UpdateGUIForPlaylistTrackRemoved);
                Invoke(updateGUIForPlaylistTrackRemovedCallback, new object[] { trackRemoved });
            }
            else
            {
            RemoveTrackFromPlayListGUI(trackRemoved);
            UpdatePlaylistGUI();
            UpdateTabHeadings();
            }
        }


        /// <summary>
        /// Updates the GUI when a playlist tracks have been removed
        /// </summary>
        /// <param name="tracksRemoved"></param>
        public void UpdateGUIForPlaylistTracksRemoved(List<APICommon.Common.DLL_Track> tracksRemoved)
        {
            if (InvokeRequired)
            {
                var updateGUIForPlaylistTracksRemovedCallback = new UpdateGUIForPlaylistTracksRemovedCallback(UpdateGUIForPlaylistTracksRemoved);
                Invoke(updateGUIForPlaylistTracksRemovedCallback, new object[] { tracksRemoved });
            }
            else
            {
            RemoveTracksFromPlayListGUI(tracksRemoved);
            UpdatePlaylistGUI();
            UpdateTabHeadings();
            }
        }

        /// <summary>
        /// Updates the GUI when a shortlist track has been removed
        /// </summary>
        /// <param name="trackRemoved"></param>
        public void UpdateGUIForShortlistTrackRemoved(APICommon.Common.DLL_Track trackRemoved)
        {
            if (InvokeRequired)
            {
                var updateGUIForShortlistTrackRemovedCallback = new UpdateGUIForShortlistTrackRemovedCallback(UpdateGUIForShortlistTrackRemoved);
                Invoke(updateGUIForShortlistTrackRemovedCallback, new object[] { trackRemoved });
            }
            else
            {
            RemoveTrackFromShortListGUI(trackRemoved);
            UpdateShortlistGUI();
            UpdateTabHeadings();
            UpdateShortlistBasedControls();
            UpdatePreloadMenuItemStatus();
        }
        }

        /// <summary>
        /// Updates the GUI when a track has been liked and is added to the shortlist
        /// </summary>
        /// <param name="trackLiked"></param>
        public void UpdateGUIForTrackLiked(APICommon.Common.DLL_Track trackLiked)
        {
            if (trackLiked != null)
            {
                if (InvokeRequired)
                {
                    var updateGUIForTrackLikedCallback = new UpdateGUIForTrackLikedCallback(UpdateGUIForTrackLiked);
                    Invoke(updateGUIForTrackLikedCallback, new object[] { trackLiked });
                }
                else
                {
                    AddTrackToShortlistGUI(trackLiked);
                    UpdateTabHeadings();
                    AlignShortlistColumnsToFit();
                    UpdateShortlistBasedControls();
                    UpdatePreloadMenuItemStatus();
                }
            }
        }

        /// <summary>
        /// Updates the GUI when the recheck prices progressing is reported
        /// </summary>
        /// <param name="progress"></param>
        public void UpdateGUIForRecheckPricesProgress(int progress, Core.JobActionResult actionResult)
        {
            UpdateProgressBarColour(actionResult);
            UpdateProgressBar(progress);

            if ( actionResult.Equals(Core.JobActionResult.Success) )
            {
                RebuildGUIShortlist();
            }

        }

        /// <summary>
        /// Updates the GUI for preload progress.
        /// </summary>
        /// <param name="progress">Progress.</param>
        /// <param name="text">Text.</param>
        public void UpdateGUIForPreloadProgress(int progress, string text, Core.JobActionResult actionResult, List<Core.PreloadTrack> tracks)
        {
          UpdateProgressBarColour(actionResult);
          UpdateProgressBar(progress);
            SetJobLabel(text);
            UpdatePreloadMenuItemStatus();
        }
        
        /// <summary>
        /// Updates the GUI when the playlist track update progress is reortted
        /// </summary>
        /// <param name="progress"></param>
        public void UpdateGUIForPlaylistTrackUpdateProgress(int progress, Core.JobActionResult actionResult)
        {
            UpdateProgressBarColour(actionResult);
            UpdateProgressBar(progress);
        }

        /// <summary>
        /// Updates the job label.
        /// </summary>
        public void UpdateGUIJobLabel(string jobLabel)
        {
            SetJobLabel(jobLabel);
        }

        /// <summary>
        /// Updates the GUI when a track has been added to the playlist
        /// </summary>
        /// <param name="tracksAdded"></param>
        public void UpdateGUIForPlaylistTracksAdded(List<APICommon.Common.DLL_Track> tracksAdded)
        {
            AddTracksToPlaylistGUI(tracksAdded);
            UpdateTabHeadings();
            UpdateTrackListGUIControls();
            AlignPlaylistColumnsToFit();
        }

        /// <summary>
        /// Updates the GUI when a filter search is about to be performed
        /// </summary>
        public void UpdateGUIForFilterStart( int totalTrackCount )
        {
            SetProgressBarMaximum(totalTrackCount);
            UpdateProgressBarColour(Core.JobActionResult.Success);
            UpdateProgressBar(0);
        }

        /// <summary>
        /// Updates the progress bar for a filter.
        /// </summary>
        /// <param name="progressValue">Progress value.</param>
        public void UpdateGUIForFilterProgress( int progressValue )
        {
            UpdateProgressBar(progressValue);
        }

        /// <summary>
        /// Updates the GUI when a filter search has ended.
        /// </summary>
        public void UpdateGUIForFilterFinished()
        {
            Core.BackgroundJobManager.Pause();
            
            UpdateProgressBar(0);
            SetProgressBarMaximum(100);
        }
					
        /// <summary>
		/// Updates the gui for download update progress.
		/// </summary>
        /// <param name="progressAmount"></param>
        private void UpdateGUIForDownloadUpdateProgress(int progressAmount)
        {
            UpdateProgressBar(progressAmount);
        }

        /// <summary>
        /// Updates the GUI when a background job has taken place.
        /// </summary>
        /// <param name="jobMessage"></param>
        /// <param name="progressAmount"></param>
        /// <param name="showCancelJobButton"></param>
        public void UpdateGUIForBackgroundJob(string jobMessage,int progressAmount,bool showCancelJobButton)
        {
            SetJobLabel(jobMessage);
            UpdateProgressBar(progressAmount);
            ShowCancelJobButton(showCancelJobButton);
        }

        /// <summary>
        /// Help toolstrip menu item drop down opening.
        /// </summary>
        private void HelpToolStripMenuItemDropDownOpening(object sender,EventArgs e)
        {
            debugModeToolStripMenuItem.Checked = _applicationController.DebuggingModeEnabled();
            chatToolStripMenuItem.Text = string.Format("Chat ({0})",_applicationController.GetUnreadChatMessagesCount());
            chatToolStripMenuItem.Visible = !string.IsNullOrEmpty(_applicationController.GetChatUserID());
        }

        /// <summary>
        /// Network toolstrip menu item click.
        /// </summary>
        private void NetworkToolStripMenuItemClick(object sender,EventArgs e)
        {
            NetworkSettingsGUI networkSettingsGUI = new NetworkSettingsGUI(_applicationController);
            networkSettingsGUI.ShowDialog();
            if ( networkSettingsGUI.NetworkSettingsChanged )
            {
                _applicationController.SetupProxy();
            }
        }

        /// <summary>
        /// Playlist toolstriup menu item click.
        /// </summary>
        private void PlaylistToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!Core.BackgroundJobManager.IsProcessing(true) && GUIHelper.ShowMessageAndGetResponse("Confirm clear all", "Are you sure you want to empty your playlist?", Core.MessageType.Question, Core.MessageButtons.YesNo).Equals(Core.MessageResult.Yes))
            {
                _applicationController.ClearPlaylist();
            }
        }

        /// <summary>
        /// Shortlist toolstrip menu item click.
        /// </summary>
        private void ShortlistToolStripMenuItemClick(object sender,EventArgs e)
        {
            if ( !Core.BackgroundJobManager.IsProcessing(true) && GUIHelper.ShowMessageAndGetResponse("Confirm clear all","Are you sure you want to empty your shortlist?",Core.MessageType.Question,Core.MessageButtons.YesNo).Equals(Core.MessageResult.Yes)  )
            {
                _applicationController.ClearShortlist();
            }
        }

        /// <summary>
        /// Search toolstrip menu item click.
        /// </summary>
        private void SearchToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (!_applicationController.TrackListsAreDisplayingView())
            {
                SearchGUI searchGUI = new SearchGUI(_applicationController);
                searchGUI.ShowDialog();
            }
            else
            {
                _applicationController.RaiseTracksAreInViewMessage();
            }
        }

        /// <summary>
        /// Release notes toolstrip menu item click.
        /// </summary>
        private void ReleaseNotesToolStripMenuItemClick(object sender,EventArgs e)
        {
            string whatsNewText = _applicationController.GetWhatsNewText(true,false);
            if ( !whatsNewText.Equals("") )
            {
                WhatsNewGUI whatsNewGUI = new WhatsNewGUI(whatsNewText,_applicationController.GetApplicationSettings().PreviousVersion);
                whatsNewGUI.ShowDialog();
            }
            else
            {
                GUIHelper.ShowMessage("Not found","No What's New text found, wait for the next update when it should get updated.",Core.MessageType.Error,Core.MessageButtons.OK);
            }
        }

        /// <summary>
		/// Support FaQs toolstrip menu item click.
		/// </summary>
        private void SupportFaQsToolStripMenuItemClick(object sender, EventArgs e)
        {
            Core.NetworkHelper.OpenURLInBrowser(_applicationController.GetSupportPageUrl());
        }

        /// <summary>
        /// Wizard toolstrip menu item click.
        /// </summary>
        private void WizardToolStripMenuItemClick(object sender,EventArgs e)
        {
            ShowConfigurationWizard(false);
        }
        
        /// <summary>
        /// Shows the configuration wizard.
        /// </summary>
        /// <param name="showFirstUseTabs"></param>
        private void ShowConfigurationWizard(bool showFirstUseTabs)
        {
            _configWizardUI = new ConfigWizardGUI(_applicationController,showFirstUseTabs);
            _configWizardUI.ShowDialog();
            if ( _configWizardUI.OpenDigUIOnClose )
            {
                ShowDigUI();
            }            
        }

        /// <summary>
        /// Exit toolstrip menu item click.
        /// </summary>
        private void ExitToolStripMenuItemClick(object sender, EventArgs e)
        {
            ExitApplication();
        }

        /// <summary>
        /// Send toolstrip menu item click.
        /// </summary>
        private void SendToolStripMenuItemClick(object sender,EventArgs e)
        {
            if ( !Core.BackgroundJobManager.IsProcessing(true) )
            {
                if ( _synchGUI == null )
                {
                    _synchGUI = new SyncGUI();
                }
                _synchGUI.SetDirection(Core.SyncLogic.SyncDirection.Send);
                _synchGUI.ShowDialog();
            }
        }

        /// <summary>
        /// Receive toolstrip menu item click.
        /// </summary>
        private void ReceiveToolStripMenuItemClick(object sender,EventArgs e)
        {
            if (!_applicationController.TrackListsAreDisplayingView())
            {
                if (!Core.BackgroundJobManager.IsProcessing(true))
                {
                    if (_synchGUI == null)
                    {
                        _synchGUI = new SyncGUI();
                    }
                    _synchGUI.SetDirection(Core.SyncLogic.SyncDirection.Receive);
                    _synchGUI.ShowDialog();
                }
            }
            else
            {
                _applicationController.RaiseTracksAreInViewMessage();
            }
        }

        /// <summary>
        /// Buys the shortlist.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BuyToolStripMenuItemClick(object sender, EventArgs e)
        {
            PerformBuyShortlist();
        }

        /// <summary>
        /// Performs the buy shortlist.
        /// </summary>
        private void PerformBuyShortlist()
        {
            if ( !Core.BackgroundJobManager.IsProcessing(true) )
            {
                _mainShoppingCartUI = new ShoppingCart.MainShoppingCartUI();
                _mainShoppingCartUI.ShowDialog();
            }
        }

        /// <summary>
        /// Gets the latest two days toolstrip menu item click.
        /// </summary>
        private void GetLatestTwoDaysToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestTracks(2);
        }

        /// <summary>
        /// Gets the latest one week toolstrip menu item click.
        /// </summary>
        private void GetLatestOneWeekToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestTracks(7);
        }

        /// <summary>
		/// Gets the latest two weeks toolstrip menu item click.
		/// </summary>
        private void GetLatestTwoWeeksToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestTracks(14);
        }

        /// <summary>
		/// Gets the latest one month toolstrip menu item click.
		/// </summary>
        private void GetLatestOneMonthToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestTracks(30);
        }

        /// <summary>
		/// Gets the latest three months toolstrip menu item click.
		/// </summary>
        private void GetLatestThreeMonthsToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestTracks(90);
        }

        /// <summary>
		/// Gets the latest followed two days toolstrip menu item click.
		/// </summary>
        private void GetLatestFollowedTwoDaysToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestFollowedTracks(2);
        }

        /// <summary>
		/// Gets the latest followed one week toolstrip menu item click.
		/// </summary>
        private void GetLatestFollowedOneWeekToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestFollowedTracks(7);
        }

        /// <summary>
		/// Gets the latest followed two weeks toolstrip menu item click.
		/// </summary>
        private void GetLatestFollowedTwoWeeksToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestFollowedTracks(14);
        }

        /// <summary>
		/// Gets the latest followed one month toolstrip menu item click.
		/// </summary>
        private void GetLatestFollowedOneMonthToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestFollowedTracks(30);
        }

        /// <summary>
		/// Gets the latest followed three months toolstrip menu item click.
		/// </summary>
        private void GetLatestFollowedThreeMonthsToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestFollowedTracks(90);
        }

        /// <summary>
        /// Stats toolstrip menu item click.
        /// </summary>
        private void StatsToolStripMenuItemClick(object sender, EventArgs e)
        {
            StatsGUI statsGUI = new StatsGUI();
            statsGUI.ShowDialog();
        }

        /// <summary>
        /// Skips to next artist.
        /// </summary>
        private void NextArtistButtonClick(object sender, EventArgs e)
        {
            SkipToNextArtist();
        }

        /// <summary>
        /// Skips to next artist.
        /// </summary>
        private void SkipToNextArtist()
        {
            if ( !_applicationController.IsSkippingCurrentTrack() && PlaylistIsFocussed() )
            { 
            _applicationController.StopFastListenTimer();
            PlaylistTrackList.SelectedItems.Clear();
            _applicationController.PlayNextArtistPlaylistTrack();
            UpdatePlaylistGUI();
            _applicationController.ResetFastListenTimer();
            UpdateTabHeadings();
            UpdateTrackListGUIControls();
            }
        }

        /// <summary>
        /// Ensures the playing track is visible.
        /// </summary>
        private void EnsurePlayingTrackIsVisible()
        {
            try
            {
                if ( _applicationController != null && PlaylistIsFocussed() )
            {
                int focussedTrack = _applicationController.GetPlaylistCursor();
                if ( focussedTrack > 0 )
                {
                    int findIndex = focussedTrack - 4;
                                if (findIndex < 0)
                                {
                    findIndex = 0;
                                }

                                if (findIndex > PlaylistTrackList.Items.Count)
                                {
                    findIndex = PlaylistTrackList.Items.Count - 1;
                                }
                    PlaylistTrackList.EnsureVisible(findIndex);
                        }
                    }

                    if ( _applicationController != null && ShortlistIsFocussed() )
                    {
                        int focussedTrack = _applicationController.GetShortlistCursor();
                        int findIndex = focussedTrack - 4;
                                if (findIndex < 0)
                                {
                            findIndex = 0;
                                }

                                if (findIndex > ShortlistTrackList.Items.Count)
                                {
                            findIndex = ShortlistTrackList.Items.Count - 1;
                                }
                        ShortlistTrackList.EnsureVisible(findIndex);
                    }
                }
                           
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Syncs toolstrip menu item click.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AutoSyncToolStripMenuItemClick(object sender, EventArgs e)
        {
            ToolStripMenuItem toggledItem = sender as ToolStripMenuItem;

            if (toggledItem != null)
            {
                toggledItem.Checked = _applicationController.ToggleAutoSyncState(Core.MessageResult.Cancel);
                UpdateAutoSyncImageButtonState();
            }
        }

        /// <summary>
        /// Updates the autosync button state.
        /// </summary>
        private void UpdateAutoSyncImageButtonState()
        {
            if (InvokeRequired)
            {
                var updateAutoSyncImageButtonStateCallback = new UpdateAutoSyncImageButtonStateCallback(UpdateAutoSyncImageButtonState);
                Invoke(updateAutoSyncImageButtonStateCallback, new object[] { });
            }
            else
            {
            if (CatchUpTimer.Enabled)
            {
                CatchUpTimer.Stop();
                }
            AutoSyncImageButton.Image = _applicationController.AutoSyncPollInProgress() ? AutoSyncInProgressImage : AutoSyncActiveImage;
            AutoSyncImageButton.Visible = _applicationController.IsAutoSyncActive();
            AutoSyncImageButton.Enabled = _applicationController.IsAutoSyncActive();
            
            if (_applicationController.IsAutoSyncCatchupOn() && !CatchUpTimer.Enabled )
            {
                CatchUpTimer.Start();
            }
        }
        }

        /// <summary>
        /// Syncs toolstrip menu item drop down opening.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SyncToolStripMenuItemDropDownOpening(object sender, EventArgs e)
        {
            autoSyncToolStripMenuItem.Checked = _applicationController.IsAutoSyncActive();
            syncNowToolStripMenuItem.Enabled = _applicationController.IsAutoSyncActive() && !_applicationController.AutoSyncPollInProgress();
        }

        /// <summary>
        /// Syncs the now toolstrip menu item click.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SyncNowToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.DoAutoSync();
        }

        /// <summary>
        /// Tag track toolstrip menu item click.
        /// </summary>
        private void TagToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (ShortlistIsFocussed() && ShortlistTrackList.SelectedItems.Count > 0)
            {
                ListViewItem selectedListViewItem = ShortlistTrackList.SelectedItems[0];
                if (selectedListViewItem != null)
                {
                    APICommon.Common.DLL_Track selectedTrack = selectedListViewItem.Tag as APICommon.Common.DLL_Track;

                    if (selectedTrack != null)
                    {
            TaggingGUI taggingGUI = new TaggingGUI(selectedTrack, _applicationController);
            taggingGUI.ShowDialog();
        }
        }
        }
            else
            {
                GUIHelper.ShowMessage("Tagging", "Please select a track in the shortlist to tag", Core.MessageType.Warning, Core.MessageButtons.OK);
            }
        }

        /// <summary>
        /// Clears all preloads.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClearPreloadsToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (GUIHelper.ShowMessageAndGetResponse("Confirm clear offline previews", "Are you sure you want to clear all your loaded offline previews?", Core.MessageType.Question, Core.MessageButtons.YesNo).Equals(Core.MessageResult.Yes))
            {
                _applicationController.ClearAllPreloads();
            }
        }

        /// <summary>
        /// Skips to the next label.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NextLabelButtonClick(object sender, EventArgs e)
        {
            SkipToNextLabel();
        }

        /// <summary>
        /// Skips to the next lable.
        /// </summary>
        private void SkipToNextLabel()
        {
            if (!_applicationController.IsSkippingCurrentTrack() && PlaylistIsFocussed())
            { 
            _applicationController.StopFastListenTimer();
            PlaylistTrackList.SelectedItems.Clear();
            _applicationController.PlayNextLabelPlaylistTrack();
            UpdatePlaylistGUI();
            _applicationController.ResetFastListenTimer();
            UpdateTabHeadings();
            UpdateTrackListGUIControls();
        }
             
        }

        /// <summary>
        /// Connects to facebook toolstrip menu item click.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConnectToFacebookToolStripMenuItemClick(object sender,EventArgs e)
        {
            if (!_applicationController.IsConnectedToFacebook())
            {
                _applicationController.ConnectToFacebook();
            }
        }

        /// <summary>
        /// Shares the sollavan on facebook toolstrip menu item click.
        /// </summary>
        private void ShareSollavanOnFacebookToolStripMenuItemClick(object sender,EventArgs e)
        {   
            _applicationController.ShareApplicationOnFacebook();
        }

        /// <summary>
        /// Disconnects from facebook toolstrip menu item click.
        /// </summary>
        private void DisconnectFromFacebookToolStripMenuItemClick(object sender,EventArgs e)
        {
            if (_applicationController.IsConnectedToFacebook())
            {
                _applicationController.DisconnectFromFacebook();
            }
        }

        /// <summary>
        /// Connect menu item drop down opening.
        /// </summary>
        private void AccountToolStripMenuItemDropDownOpening(object sender,EventArgs e)
        {
            connectToFacebookToolStripMenuItem.Enabled = !_applicationController.IsConnectedToFacebook();
            shareSollavanOnFacebookToolStripMenuItem.Enabled = _applicationController.IsConnectedToFacebook();
            disconnectFromFacebookToolStripMenuItem.Enabled = _applicationController.IsConnectedToFacebook();
        }

        /// <summary>
        /// Privacy toolstrip menu item click.
        /// </summary>
        private void PrivacyToolStripMenuItemClick(object sender,EventArgs e)
        {
            Core.NetworkHelper.OpenURLInBrowser(_applicationController.GetPrivacyPolicyPageUrl());
            
        }

        /// <summary>
        /// Terms toolstrip menu item click.
        /// </summary>
        private void TermsToolStripMenuItemClick(object sender,EventArgs e)
        {
            Core.NetworkHelper.OpenURLInBrowser(_applicationController.GetTermsAndConditionsPageUrl());
            
        }

        /// <summary>
		/// Feedback button click.
		/// </summary>
        private void FeedbackButtonClick(object sender, EventArgs e)
        {
            _applicationController.OpenSendFeedbackDialog();
        }

        /// <summary>
        /// Raised by a newsletter signup button
        /// </summary>
        private void NewsletterSignupToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.OpenNewsletterSignupDialog();
        }
    }
}
