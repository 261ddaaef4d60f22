/*
 * Handles the main form's menus, buttons and checkboxes, and most handlers pass the work to
 * _applicationController. The Show menu handlers do nothing while a background job is processing.
 * Otherwise they move the check mark, clear the playlist and shortlist views, and reload the track
 * list. The six "remove by" buttons share one context menu. Each button stores a category keyword
 * in the strip's Tag and then shows the strip below itself. The strip's Opening handler reads that
 * Tag, rebuilds the items from the controller's counts, and wires each item to a handler that
 * removes the playlist tracks matching the item's Tag. Other handlers open modal dialogs, preload
 * tracks for offline listening, save skip settings and dispose designer components.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using LantaRel.Properties;
using System.Linq;


#endregion

namespace LantaRel
{
    /// <summary>
    /// The main GUI form showing a list of tracks.
    /// </summary>
    public partial class MainGUI : Form
    {
        #region Private Event Handlers

        void JustTracksToolStripMenuItemClick(object sender, EventArgs e)
        {
            // Returns early while background work is processing, so the check marks, the cleared
            // lists and the loaded view are all left as they were.
            if (BackgroundJobManager.IsProcessing(true)) return;
            UpdateShowMenuCheckedState(MusicFileTypes.JustTracks);
            // The playlist and shortlist displays are cleared before the controller loads the new
            // view of the track list.
            ClearPlaylistGUI();
            ClearShortlistGUI();
            // The filtered types go through LoadViewOfTrackListData with the chosen type, while
            // the All case below calls LoadTrackListData with no filter argument.
            _applicationController.LoadViewOfTrackListData(MusicFileTypes.JustTracks);
        }

        void JustStemsToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (BackgroundJobManager.IsProcessing(true)) return;
            UpdateShowMenuCheckedState(MusicFileTypes.JustStems);
            ClearPlaylistGUI();
            ClearShortlistGUI();
            _applicationController.LoadViewOfTrackListData(MusicFileTypes.JustStems);
        }

        void AllToolStripMenuItemClick(object sender, EventArgs e)
        {
            if (BackgroundJobManager.IsProcessing(true)) return;
            UpdateShowMenuCheckedState(MusicFileTypes.All);
            ClearPlaylistGUI();
            ClearShortlistGUI();
            _applicationController.LoadTrackListData();
        }

        /// <summary>
        /// Unchecks all three items and then checks the one matching newType. For these three
        /// values exactly one item ends up checked, and any other value leaves all three unchecked.
        /// </summary>
        void UpdateShowMenuCheckedState(MusicFileTypes newType)
        {
            justStemsToolStripMenuItem.Checked = false;
            justTracksToolStripMenuItem.Checked = false;
            allToolStripMenuItem.Checked = false;
            switch (newType)
            {
                case MusicFileTypes.All:
                    allToolStripMenuItem.Checked = true;
                    break;
                case MusicFileTypes.JustTracks:
                    justTracksToolStripMenuItem.Checked = true;
                    break;
                case MusicFileTypes.JustStems:
                    justStemsToolStripMenuItem.Checked = true;
                    break;
            }
        }

        private void BuyShortlistButtonClick(object sender, EventArgs e)
        {
            PerformBuyShortlist();
        }


        private void RecheckPricesButtonClick(object sender, EventArgs e)
        {
            PerformRecheckPrices();
        }

        private void PlaylistRemoveByXContextMenuStripOpening(object sender, CancelEventArgs e)
        {
            // Items are cleared on every opening so that the menu shows current counts and items
            // from an earlier category do not pile up.
            playlistRemoveByXContextMenuStrip.Items.Clear();
            // The Tag is set by a RemoveBy...ButtonClick handler before Show. A null or unknown
            // keyword matches no case, so the menu then holds only the separator and Cancel.
            string menuType = playlistRemoveByXContextMenuStrip.Tag as string;
            switch (menuType)
            {
                case "source":
                    // Each pair is a key and its track count. For a key "X" with count 3 the item
                    // reads "Remove tracks just from X (3)", and its Tag "X" is what
                    // SourceMenuButtonClick passes back to the controller.
                    List<KeyValuePair<string, int>> buySourceCounts = _applicationController.GetPlaylistSourcesCounts();
                    foreach (KeyValuePair<string, int> buySourceCount in buySourceCounts)
                    {
                        string text = string.Format("Remove tracks just from {0} ({1})", buySourceCount.Key,
                            buySourceCount.Value);
                        ToolStripButton sourceButton = new ToolStripButton
                        {
                            Text = text,
                            AutoSize = true,
                            Tag = buySourceCount.Key
                        };
                        sourceButton.Click += SourceMenuButtonClick;
                        playlistRemoveByXContextMenuStrip.Items.Add(sourceButton);
                    }
                    break;
                // Same pattern as the source case, with different text and a genre removal
                // handler.
                case "genre":
                    List<KeyValuePair<string, int>> buyGenreCounts = _applicationController.GetPlaylistGenreCounts();
                    foreach (KeyValuePair<string, int> buyGenreCount in buyGenreCounts)
                    {
                        string text = string.Format("Remove tracks that are only \"{0}\" ({1})", buyGenreCount.Key, buyGenreCount.Value);
                        ToolStripButton sourceButton = new ToolStripButton
                        {
                            Text = text,
                            AutoSize = true,
                            Tag = buyGenreCount.Key
                        };
                        sourceButton.Click += GenreMenuButtonClick;
                        playlistRemoveByXContextMenuStrip.Items.Add(sourceButton);
                    }
                    break;
                case "label":
                    List<KeyValuePair<string, int>> buyLabelCounts = _applicationController.GetPlaylistLabelCounts();
                    foreach (KeyValuePair<string, int> buyLabelCount in buyLabelCounts)
                    {
                        string text = string.Format("Remove tracks on {0} ({1})", buyLabelCount.Key, buyLabelCount.Value);
                        ToolStripButton sourceButton = new ToolStripButton
                        {
                            Text = text,
                            AutoSize = true,
                            Tag = buyLabelCount.Key
                        };
                        sourceButton.Click += LabelMenuButtonClick;
                        playlistRemoveByXContextMenuStrip.Items.Add(sourceButton);
                    }
                    break;
                case "artist":
                    List<KeyValuePair<string, int>> buyArtistCounts = _applicationController.GetPlaylistArtistCounts();
                    foreach (KeyValuePair<string, int> buyArtistCount in buyArtistCounts)
                    {
                        string text = string.Format("Remove tracks by \"{0}\" ({1})", buyArtistCount.Key, buyArtistCount.Value);
                        ToolStripButton sourceButton = new ToolStripButton
                        {
                            Text = text,
                            AutoSize = true,
                            Tag = buyArtistCount.Key
                        };
                        sourceButton.Click += ArtistMenuButtonClick;
                        playlistRemoveByXContextMenuStrip.Items.Add(sourceButton);
                    }
                    break;
                // For age and bpm the key goes straight after "Remove tracks", so the key text
                // itself supplies the wording of the range or period.
                case "age":
                    List<KeyValuePair<string, int>> buyDateCounts = _applicationController.GetPlaylistDateCounts();
                    foreach (KeyValuePair<string, int> buyDateCount in buyDateCounts)
                    {
                        string text = string.Format("Remove tracks {0} ({1})", buyDateCount.Key, buyDateCount.Value);
                        ToolStripButton sourceButton = new ToolStripButton
                        {
                            Text = text,
                            AutoSize = true,
                            Tag = buyDateCount.Key
                        };
                        sourceButton.Click += AgeMenuButtonClick;
                        playlistRemoveByXContextMenuStrip.Items.Add(sourceButton);
                    }
                    break;
                case "bpm":
                    List<KeyValuePair<string, int>> buyBpmCounts = _applicationController.GetPlaylistBpmCounts();
                    foreach (KeyValuePair<string, int> buyBpmCount in buyBpmCounts)
                    {
                        string text = string.Format("Remove tracks {0} ({1})", buyBpmCount.Key, buyBpmCount.Value);
                        ToolStripButton sourceButton = new ToolStripButton
                        {
                            Text = text,
                            AutoSize = true,
                            Tag = buyBpmCount.Key
                        };
                        sourceButton.Click += BpmMenuButtonClick;
                        playlistRemoveByXContextMenuStrip.Items.Add(sourceButton);
                    }
                    break;
            }
            // The separator and Cancel are always appended, even when the category produced no
            // items.
            playlistRemoveByXContextMenuStrip.Items.Add(new ToolStripSeparator());

            // Cancel gets no Click handler, so choosing it removes nothing.
            ToolStripButton cancelButton = new ToolStripButton
            {
                Text = "Cancel",
                AutoSize = true
            };
            playlistRemoveByXContextMenuStrip.Items.Add(cancelButton);
        }

        void SourceMenuButtonClick(object sender, EventArgs e)
        {
            // The cast assumes the handler is attached only to ToolStripButton items. The Tag
            // holds the key that the Opening handler stored.
            string source = ((ToolStripButton)sender).Tag as string;
            _applicationController.RemoveTracksFromPlaylistBySource(source);
        }

        /// <summary>
        /// Gets the age key from the item's Tag and passes it unchanged to the controller's age
        /// removal.
        /// </summary>
        void AgeMenuButtonClick(object sender, EventArgs e)
        {
            string age = ((ToolStripButton)sender).Tag as string;
            _applicationController.RemoveTracksFromPlaylistByAge(age);
        }

        /// <summary>
        /// Gets the bpm key from the item's Tag and passes it unchanged to the controller's bpm
        /// removal.
        /// </summary>
        void BpmMenuButtonClick(object sender, EventArgs e)
        {
            string bpm = ((ToolStripButton)sender).Tag as string;
            _applicationController.RemoveTracksFromPlaylistByBpm(bpm);
        }

        /// <summary>
        /// Gets the genre key from the item's Tag and passes it to the controller.
        /// </summary>
        void GenreMenuButtonClick(object sender, EventArgs e)
        {
            string genre = ((ToolStripButton)sender).Tag as string;
            _applicationController.RemoveTracksFromPlaylistByGenre(genre);
        }

        /// <summary>
        /// Gets the label key from the item's Tag and passes it to the controller.
        /// </summary>
        void LabelMenuButtonClick(object sender, EventArgs e)
        {
            string label = ((ToolStripButton)sender).Tag as string;
            _applicationController.RemoveTracksFromPlaylistByLabel(label);
        }

        /// <summary>
        /// Gets the artist key from the item's Tag and passes it to the controller.
        /// </summary>
        void ArtistMenuButtonClick(object sender, EventArgs e)
        {
            string artist = ((ToolStripButton)sender).Tag as string;
            _applicationController.RemoveTracksFromPlaylistByArtist(artist);
        }

        private void RemoveBySourceButtonClick(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            // The point (0, Height) in the button's own coordinates is its bottom-left corner.
            // Converting it to screen coordinates places the menu just below the button.
            Point screenCoordinates = new Point(0, button.Height);
            screenCoordinates = button.PointToScreen(screenCoordinates);
            // The button is disabled only around the Show call and is enabled again as soon as
            // Show returns.
            button.Enabled = false;

            // The Tag must be set before Show, because showing the strip raises Opening, which
            // reads the Tag to pick the category.
            playlistRemoveByXContextMenuStrip.Tag = "source";

            playlistRemoveByXContextMenuStrip.Show(screenCoordinates);

            button.Enabled = true;
        }

        /// <summary>
        /// Same steps as the source button, with the keyword "genre".
        /// </summary>
        private void RemoveByGenreButtonClick(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            Point screenCoordinates = new Point(0, button.Height);
            screenCoordinates = button.PointToScreen(screenCoordinates);
            button.Enabled = false;

            playlistRemoveByXContextMenuStrip.Tag = "genre";

            playlistRemoveByXContextMenuStrip.Show(screenCoordinates);

            button.Enabled = true;
        }

        /// <summary>
        /// Same steps as the source button, with the keyword "label".
        /// </summary>
        private void RemoveByLabelButtonClick(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            Point screenCoordinates = new Point(0, button.Height);
            screenCoordinates = button.PointToScreen(screenCoordinates);
            button.Enabled = false;

            playlistRemoveByXContextMenuStrip.Tag = "label";

            playlistRemoveByXContextMenuStrip.Show(screenCoordinates);

            button.Enabled = true;
        }

        /// <summary>
        /// Same steps as the source button, with the keyword "artist".
        /// </summary>
        private void RemoveByArtistButtonClick(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            Point screenCoordinates = new Point(0, button.Height);
            screenCoordinates = button.PointToScreen(screenCoordinates);
            button.Enabled = false;

            playlistRemoveByXContextMenuStrip.Tag = "artist";

            playlistRemoveByXContextMenuStrip.Show(screenCoordinates);

            button.Enabled = true;
        }

        /// <summary>
        /// Same steps as the source button, with the keyword "age".
        /// </summary>
        private void RemoveByAgeButtonClick(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            Point screenCoordinates = new Point(0, button.Height);
            screenCoordinates = button.PointToScreen(screenCoordinates);
            button.Enabled = false;
            playlistRemoveByXContextMenuStrip.Tag = "age";

            playlistRemoveByXContextMenuStrip.Show(screenCoordinates);

            button.Enabled = true;
        }

        /// <summary>
        /// Same steps as the source button, with the keyword "bpm".
        /// </summary>
        private void RemoveByBPMButtonClick(object sender, EventArgs e)
        {
            Button button = (Button)sender;
            Point screenCoordinates = new Point(0, button.Height);
            screenCoordinates = button.PointToScreen(screenCoordinates);
            button.Enabled = false;
            playlistRemoveByXContextMenuStrip.Tag = "bpm";

            playlistRemoveByXContextMenuStrip.Show(screenCoordinates);

            button.Enabled = true;
        }

        private void ListenOfflinePlaylistButtonClick(object sender, EventArgs e)
        {
            // Preloading of the playlist is requested only when at least one of its tracks is not
            // yet preloaded. A count of zero makes no call.
            if (_applicationController.GetPlaylistNonPreloadedTracksCount() > 0)
            {
                _applicationController.PreloadTracks(TrackListType.Playlist);
            }
        }

        private void ListenOfflineShortlistButtonClick(object sender, EventArgs e)
        {
            // Same check as the playlist handler, applied to the shortlist.
            if (_applicationController.GetShortlistNonPreloadedTracksCount() > 0)
            {
                _applicationController.PreloadTracks(TrackListType.Shortlist);
            }
        }


        private void IgnoreArtistWhenSkippingCheckboxCheckedChanged(object sender, EventArgs e)
        {
            // The checkbox value is written onto the settings object returned by the controller,
            // and then SaveApplicationSettings is called on every change.
            DLL_Settings e2 = _applicationController.GetApplicationSettings();
            e2.IgnoreArtistWhenSkipping = IgnoreArtistWhenSkippingCheckbox.Checked;
            _applicationController.SaveApplicationSettings();
        }

        private void IgnoreLabelWhenSkippingCheckboxCheckedChanged(object sender, EventArgs e)
        {
            // Same sequence as the artist checkbox, for the label flag.
            DLL_Settings e2 = _applicationController.GetApplicationSettings();
            e2.IgnoreLabelWhenSkipping = IgnoreLabelWhenSkippingCheckbox.Checked;
            _applicationController.SaveApplicationSettings();
        }

        void DigToolStripMenuItemClick(object sender, EventArgs e)
        {
            ShowDigUI();
        }

        private void ShowDigUI()
        {
            // The menu item and the Get Music button both use this method, and it does nothing
            // while background work is processing.
            if (BackgroundJobManager.IsProcessing(true)) return;
            GetMusicGUI digGUI = new GetMusicGUI(_applicationController);
            digGUI.ShowDialog();
            // The flags are read after the modal dialog closes. If both are set, the configuration
            // wizard opens and WhoIFollow does not.
            if (digGUI.OpenConfigurationWizardOnClose)
            {
                ShowConfigurationWizard(false);
            }
            else if (digGUI.OpenWhoIFollowOnClose)
            {
                ShowWhoIFollowUI();
            }
        }

        private void ShowWhoIFollowUI()
        {
            WhoIFollowGUI whoIFollowGUI = new WhoIFollowGUI(_applicationController);
            whoIFollowGUI.ShowDialog();
        }

        void ChatToolStripMenuItemClick(object sender, EventArgs e)
        {
            // The chat dialog is created once, on first use, and reused afterwards. The chat user
            // ID is fetched only at that first creation.
            if (_chatUI is null)
            {
                _chatUI = new ChatGUI(_applicationController.GetChatUserID());
            }
            _chatUI.ShowDialog();
        }

        void GetMusicButtonClick(object sender, EventArgs e)
        {
            ShowDigUI();
        }

        void WhoIFollowToolStripMenuItemClick(object sender, EventArgs e)
        {
            ShowWhoIFollowUI();
        }

        void AutoSyncImageButtonClick(object sender, EventArgs e)
        {
            // Forwards to the controller with no checks of its own, including none for background
            // processing.
            _applicationController.DoAutoSync();
        }

        #endregion

        /// <summary>
        /// Designer components are disposed only when disposing is true, and base.Dispose is always
        /// called so the form's own resources are released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
