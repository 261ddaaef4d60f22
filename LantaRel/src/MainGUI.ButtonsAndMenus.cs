using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using Core;
using System.Linq;
using APICommon.Common;
using APICommon.InAppMessaging;
using SIO = System.IO;

namespace LantaRel
{
    public partial class MainGUI : Form
    {
        #region Enums, subclasses etc...

        /// <summary>
        /// This function is being called from outside the main thread
        /// It is due to the form being focussed when shuffle plays occur for example
        /// </summary>
        /// <returns></returns>
        bool PlaylistIsFocussed()
        {
            //Invoke our actual method as the caller isn't the GUI
            if (InvokeRequired)
            {
                // Invoke blocks the calling thread until the UI thread has run this method, then
                // hands back its result as a boxed bool. That lets a background caller, such as a
                // shuffle play, get the answer synchronously.
                PlaylistIsFocussedCallback d = new PlaylistIsFocussedCallback(PlaylistIsFocussed);
                return (bool)Invoke(d, new object[] { });
            }

            // The tab is looked up by its key "PlaylistTab". If that key is renamed in the
            // designer, the lookup yields null and this always returns false unless no tab is
            // selected.
            return (TrackListTabs.SelectedTab == TrackListTabs.TabPages["PlaylistTab"]);
        }

        /// <summary>
        /// This function is being called from outside the main thread
        /// It is due to the form being focussed when shuffle plays occur for example
        /// </summary>
        /// <returns></returns>
        bool ShortlistIsFocussed()
        {
            //Invoke our actual method as the caller isn't the GUI
            if (InvokeRequired)
            {
                // Same marshalling as PlaylistIsFocussed: the caller waits for the UI thread to
                // evaluate the selected tab.
                ShortlistIsFocussedCallback d = new ShortlistIsFocussedCallback(ShortlistIsFocussed);
                return (bool)Invoke(d, new object[] { });
            }

            // Relies on the tab key "ShortlistTab". Shortlist-specific button handling depends on
            // this matching the designer.
            return (TrackListTabs.SelectedTab == TrackListTabs.TabPages["ShortlistTab"]);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns a Track object by looking at which tracklist item is selected 
        /// within the relative tracklist. Null is returned if there is no selection.
        /// </summary>
        private DLL_Track GetTrackFromSelectedTrackListItem(TrackListType trackListType)
        {
            // Only the first selected item is used, even when several are selected. Items whose
            // Tag is not a DLL_Track also yield null here.
            switch (trackListType)
            {
                case TrackListType.Playlist:
                    if (PlaylistTrackList.SelectedItems.Count > 0)
                    {
                        ListViewItem Item = PlaylistTrackList.SelectedItems[0];
                        return Item.Tag as DLL_Track;
                    }
                    break;
                case TrackListType.Shortlist:
                    if (ShortlistTrackList.SelectedItems.Count > 0)
                    {
                        ListViewItem Item = ShortlistTrackList.SelectedItems[0];
                        return Item.Tag as DLL_Track;
                    }
                    break;
            }
            return null;
        }

        #endregion

        #region Event Handlers

        private void NextPlayButtonClick(object sender, EventArgs e)
        {
            // Only allow a click if we are not already fading to a track
            if (!_applicationController.IsSkippingCurrentTrack())
            {
                // The fast-listen timer is stopped before the track change and reset after it.
                // That way a timer tick cannot fire against a half-updated cursor while the next
                // track is chosen.
                _applicationController.StopFastListenTimer();

                // Only one tab can be selected at a time, so at most one of this block and the
                // shortlist block below runs. Each check marshals to the UI thread when needed.
                if (PlaylistIsFocussed())
                {
                    // Check to see if a playlist track is currently selected
                    DLL_Track selectedTrack = GetTrackFromSelectedTrackListItem(TrackListType.Playlist);
                    if (selectedTrack != null)
                    {
                        // A selected track takes priority over simply advancing. The selection is
                        // then cleared so the next click advances normally instead of replaying
                        // the same item.
                        _applicationController.PlayFromPlaylistTrack(selectedTrack);
                        // Clear any selections
                        PlaylistTrackList.SelectedItems.Clear();

                    }
                    else
                    {
                        _applicationController.PlayNextPlaylistTrack();
                    }

                    UpdatePlaylistGUI();
                }
                if (ShortlistIsFocussed())
                {
                    // Check to see if a shortlist track is currently selected
                    DLL_Track selectedTrack = GetTrackFromSelectedTrackListItem(TrackListType.Shortlist);
                    if (selectedTrack != null)
                    {
                        _applicationController.PlayFromShortlistTrack(selectedTrack);
                        // Clear any selections
                        ShortlistTrackList.SelectedItems.Clear();

                    }
                    else
                    {
                        _applicationController.PlayNextShortlistTrack();
                    }

                    UpdateShortlistGUI();
                }

                // Restarting only after the new track is set means the fast-listen interval counts
                // from the new track.
                _applicationController.ResetFastListenTimer();
                UpdateTabHeadings();
                UpdateTrackListGUIControls();
            }
        }

        /// <summary>
        /// Unlike NextPlayButtonClick, the selection is ignored here and the tab headings are not
        /// refreshed.
        /// </summary>
        private void PreviousButtonClick(object sender, EventArgs e)
        {
            // Only allow a click if we are not already fading to a track

            if (!_applicationController.IsSkippingCurrentTrack())
            {
                _applicationController.StopFastListenTimer();

                if (PlaylistIsFocussed())
                {
                    _applicationController.PlayPreviousPlaylistTrack();
                    UpdatePlaylistGUI();
                }
                if (ShortlistIsFocussed())
                {
                    _applicationController.PlayPreviousShortlistTrack();
                    UpdateShortlistGUI();
                }

                _applicationController.ResetFastListenTimer();
                UpdateTrackListGUIControls();
            }
        }

        /// <summary>
        /// On the playlist tab this button adds to the shortlist ("Add to Shortlist"); on the
        /// shortlist tab it removes.
        /// </summary>
        private void LikeRemoveButtonClick(object sender, EventArgs e)
        {
            

            if (PlaylistIsFocussed())
            {
                if (PlaylistTrackList.SelectedItems.Count > 0)
                {
                    foreach (ListViewItem listViewItem in PlaylistTrackList.SelectedItems)
                    {
                        // Every selected item is liked one by one. With no selection, the current
                        // track is used instead.
                        _applicationController.LikePlaylistTrack(listViewItem.Tag as DLL_Track, true);
                    }
                }
                else
                {
                    _applicationController.LikeCurrentPlaylistTrack();
                }
                
               
            }
            if (ShortlistIsFocussed())
            {
                if (ShortlistTrackList.SelectedItems.Count > 0)
                {
                    List<DLL_Track> tracksToRemove = new List<DLL_Track>();

                    foreach (ListViewItem listViewItem in ShortlistTrackList.SelectedItems)
                    {
                        tracksToRemove.Add(listViewItem.Tag as DLL_Track);
                    }

                    // A single track goes through RemoveTrackFromShortlist with a false second
                    // flag. Several tracks go through the batch call with true for both flags. The
                    // context menu Remove handler keeps the same split.
                    if (tracksToRemove.Count == 1)
                    {
                        _applicationController.RemoveTrackFromShortlist(tracksToRemove[0], false, true);
                        
                    }
                    else
                    {
                        _applicationController.RemoveTracksFromShortlist(tracksToRemove, true, true);
                    }
                }
                else
                {
                    // With nothing selected, the current shortlist track is removed. The method
                    // then returns early, which skips nothing at present because this is the last
                    // step.
                    _applicationController.RemoveTrackFromShortlist(_applicationController.GetCurrentShortlistTrack(), false, true);
                    return;
                }
            }
        }

        /// <summary>
        /// Updates the tabs to display the number of tracks within each tracklist.
        /// </summary>
        public void UpdateTabHeadings()
        {
            //Invoke our actual method as the caller isn't the GUI
            if (this.InvokeRequired)
            {
                // Invoke is synchronous, so a background caller only continues once the headings
                // have been rewritten on the UI thread.
                UpdateTabHeadingsCallback d = new UpdateTabHeadingsCallback(UpdateTabHeadings);
                Invoke(d, new object[] { });
                return;
            }

            // Get the length of time until playlist ends
            string sTimeRemainingString = _applicationController.GetRemainingPlaylistTimeString();

            //Set our tab headings along with the remaining time until the playlist finishes if any tracks are left
            TrackListTabs.TabPages["PlaylistTab"].Text =
                "Playlist (" + _applicationController.GetPlaylistUnlistenedTrackCount() + "/" + _applicationController.GetPlaylistTrackCount() + ")" +
                "   " + sTimeRemainingString;

            TrackListTabs.TabPages["ShortlistTab"].Text = "Shortlist (" + _applicationController.GetShortlistTrackCount() + ")";

        }

        private void AlignPlaylistColumnsToFit()
        {
            //Invoke our actual method as the caller isn't the GUI
            if (this.InvokeRequired)
            {
                // Marshalled like the other GUI updaters. The early return stops the rest from
                // running on the wrong thread.
                AlignPlaylistColumnsToFitCallback d = new AlignPlaylistColumnsToFitCallback(AlignPlaylistColumnsToFit);
                Invoke(d, new object[] { });
                return;
            }

            // Check we have populated the columns first - this function might get called before they are setup if they are not visible yet
            if (PlaylistTrackList.Columns.Count > 0)
            {
                // Column 1 is the one stretched to fill the leftover width. Every other column
                // keeps the width it already has.
                PlaylistTrackList.Columns[1].Width = GetHorizontalSpaceAvailableForTracklist(PlaylistTrackList, 1);
            }
        }

        private void AlignShortlistColumnsToFit()
        {
            //Invoke our actual method as the caller isn't the GUI
            if (this.InvokeRequired)
            {
                AlignShortlistColumnsToFitCallback d = new AlignShortlistColumnsToFitCallback(AlignShortlistColumnsToFit);
                Invoke(d, new object[] { });
                return;
            }

            // Check we have populated the columns first - this function might get called before they are setup if they are not visible yet
            if (ShortlistTrackList.Columns.Count > 0)
            {
                // Refresh is only called for the shortlist, after the column width changes.
                ShortlistTrackList.Columns[1].Width = GetHorizontalSpaceAvailableForTracklist(ShortlistTrackList, 1);
                ShortlistTrackList.Refresh();
            }
        }

        
        /// <summary>
        /// Returns the container width minus every column except columnToResize, less a 25 pixel
        /// margin. For example, a width of 600 with other columns of 100 and 150 gives 600 - 250 -
        /// 25 = 325. The result can be negative when the other columns already fill the view.
        /// </summary>
        private int GetHorizontalSpaceAvailableForTracklist(ListView oContainer, int columnToResize)
        {
            int iSpace = oContainer.Width;
            ListView.ColumnHeaderCollection headerCollection = oContainer.Columns;

            for (int columnIndex = 0; columnIndex < headerCollection.Count; columnIndex++)
            {
                if (columnIndex != columnToResize)
                {
                    iSpace -= headerCollection[columnIndex].Width;
                }
            }

            return iSpace - 25;

        }

        /// <summary>
        /// Updates the buttons and controls displayed on the main GUI such as the Next/Play button text
        /// </summary>
        public void UpdateTrackListGUIControls()
        {
            //Invoke our actual method as the caller isn't the GUI
            if (this.InvokeRequired)
            {
                // Marshalled synchronously so the button states are set on the UI thread before a
                // background caller carries on.
                UpdateTrackListGUIControlsCallback d = new UpdateTrackListGUIControlsCallback(UpdateTrackListGUIControls);
                Invoke(d, new object[] { });
                return;
            }

            if (PlaylistIsFocussed())
            {
                LikeRemoveButton.Text = "Add to Shortlist";
                // The remote button and the skip artist/label controls show only while the
                // playlist is the active track list, not merely the focused tab.
                RemoteButton.Visible = _applicationController.GetActiveTrackList().Equals(TrackListType.Playlist);

                UpdateSkipArtistLabelButtonsVisibility(_applicationController.GetActiveTrackList().Equals(TrackListType.Playlist));

                // "Play >" with Previous/Skip disabled means no current track. Once one exists,
                // Next advances instead.
                if (_applicationController.GetCurrentPlaylistTrack() == null)
                {
                    NextButton.Text = "Play >";
                    PreviousButton.Enabled = false;
                    SkipButton.Enabled = false;

                }
                else
                {
                    NextButton.Text = "Next >>";
                    PreviousButton.Enabled = true;
                    SkipButton.Enabled = true;
                }

                // Next stays enabled whenever the list has tracks, even without a current track,
                // so that it can start playback.
                NextButton.Enabled = (_applicationController.GetPlaylistTrackCount() != 0);

                EnableSkipArtistLabelButtons(_applicationController.GetPlaylistTrackCount() != 0);

                // If anything in playlist is selected or we have a current track then the like/remove button can be used
                if (PlaylistTrackList.SelectedItems.Count == 0 &&
                    _applicationController.GetCurrentPlaylistTrack() == null)
                {
                    LikeRemoveButton.Enabled = false;
                }
                else
                {
                    LikeRemoveButton.Enabled = true;
                }

            }
            if (ShortlistIsFocussed())
            {
                LikeRemoveButton.Text = "Remove";
                // The remote player is only wired for the playlist, so it is hidden on the
                // shortlist tab together with the skip artist/label controls.
                RemoteButton.Visible = false;

                UpdateSkipArtistLabelButtonsVisibility(false);

                if (_applicationController.GetCurrentShortlistTrack() == null)
                {
                    NextButton.Text = "Play >";
                    PreviousButton.Enabled = false;
                    SkipButton.Enabled = false;

                }
                else
                {
                    NextButton.Text = "Next >>";
                    PreviousButton.Enabled = true;
                    SkipButton.Enabled = true;
                }


                NextButton.Enabled = (_applicationController.GetShortlistTrackCount() != 0);

                // If anything in shortlist is selected or we have a current track then the like/remove button can be used
                if (ShortlistTrackList.SelectedItems.Count == 0 &&
                    _applicationController.GetCurrentShortlistTrack() == null)
                {
                    LikeRemoveButton.Enabled = false;
                }
                else
                {
                    LikeRemoveButton.Enabled = true;
                }
            }

        }

        private void UpdateSkipArtistLabelButtonsVisibility(bool visible)
        {
            NextArtistButton.Visible = visible;
            IgnoreArtistWhenSkippingCheckbox.Visible = visible;
            NextLabelButton.Visible = visible;
            IgnoreLabelWhenSkippingCheckbox.Visible = visible;
        }

        private void EnableSkipArtistLabelButtons(bool enabled)
        {
            NextArtistButton.Enabled = enabled;
            IgnoreArtistWhenSkippingCheckbox.Enabled = enabled;

            NextLabelButton.Enabled = enabled;
            IgnoreLabelWhenSkippingCheckbox.Enabled = enabled;
        }

        /// <summary>
        /// Mirrors the saved settings into the checkboxes. Setting Checked may raise their
        /// CheckedChanged handlers if any are attached.
        /// </summary>
        private void UpdateSkipArtistLabelCheckboxState()
        {
            DLL_Settings settings = _applicationController.GetApplicationSettings();

            IgnoreArtistWhenSkippingCheckbox.Checked = settings.IgnoreArtistWhenSkipping;
            IgnoreLabelWhenSkippingCheckbox.Checked = settings.IgnoreLabelWhenSkipping;
        }

        /// <summary>
        /// When the shortlist context menu strip is displayed it performs a check
        /// against the type of object in the relative listview and blanks it out.
        /// We then do some checking and create things dynamically based on the
        /// selected object. The altered menu strip is then displayed on screen.
        /// </summary>
        private void ShortlistContextMenuStripOpening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The sender of the Opening event is the context menu strip rather than a list item.
            // In practice, then, this starts as null and only the shortlist selection below sets
            // it. With no selection, the menu is cancelled at the end of this method.
            ListViewItem firstSelectedTrack = sender as ListViewItem;

            // See if there are any items which have been selected in the shortlist
            if (ShortlistTrackList.SelectedItems.Count > 0)
            {
                firstSelectedTrack = ShortlistTrackList.SelectedItems[0];
            }

            // The same pattern as above: the cast of sender gives null, so the selection
            // collection is used whenever anything is selected.
            System.Windows.Forms.ListView.SelectedListViewItemCollection selectedTracks =
                sender as System.Windows.Forms.ListView.SelectedListViewItemCollection;

            // See if there are any items which have been selected in the shortlist
            if (ShortlistTrackList.SelectedItems.Count > 0)
            {
                selectedTracks = ShortlistTrackList.SelectedItems;
            }


            if (firstSelectedTrack != null)
            {
                // The menu is rebuilt from scratch on every opening, so the items always reflect
                // the current selection. Handlers are attached to new buttons each time.
                ShortlistContextMenuStrip.Items.Clear();

                // Single-track options (share, get more, follow, sources, play, tag) use only the
                // first selected track. Remove and clear-preload receive the whole selection list.
                DLL_Track track = firstSelectedTrack.Tag as DLL_Track;
                List<DLL_Track> tracks = new List<DLL_Track>();

                if (selectedTracks != null)
                {
                    foreach (ListViewItem listViewItem in selectedTracks)
                    {
                        tracks.Add(listViewItem.Tag as DLL_Track);
                    }
                }
                else
                {
                    tracks.Add(track);
                }

                ToolStripButton shareContextMenuOption = new ToolStripButton()
                {
                    Text = "Share",
                    AutoSize = true,
                    Tag = track
                };
                shareContextMenuOption.Click += ShareMenuButtonClick;
                ShortlistContextMenuStrip.Items.Add(shareContextMenuOption);

                ToolStripMenuItem getMoreMenuOption = new ToolStripMenuItem()
                {
                    Text = "Get more by",
                };

                ShortlistContextMenuStrip.Items.Add(getMoreMenuOption);

                if (track != null && !string.IsNullOrEmpty(track.Artist))
                {
                    ToolStripButton artistGetMoreOption = new ToolStripButton()
                    {
                        Text = "Artist \"" + track.Artist + "\"",
                        Tag = track
                    };
                    artistGetMoreOption.Click += GetMoreByArtistMenuButtonClick;
                    getMoreMenuOption.DropDownItems.Add(artistGetMoreOption);
                }

                // "Get more by label" is not offered for the "Direct from artist" or "Soundcloud"
                // label values. The Follow menu below still offers those labels.
                if (track != null && !string.IsNullOrEmpty(track.PublishingLabel) && !track.PublishingLabel.Equals("Direct from artist") && !track.PublishingLabel.Equals("Soundcloud"))
                {
                    ToolStripButton labelGetMoreOption = new ToolStripButton()
                    {
                        Text = "Label \"" + track.PublishingLabel + "\"",
                        Tag = track
                    };
                    labelGetMoreOption.Click += GetMoreByLabelMenuButtonClick;
                    getMoreMenuOption.DropDownItems.Add(labelGetMoreOption);
                    
                }

                // This invisible item is always added, so the "Get more by" drop-down has at least
                // one child even when the track has neither an artist nor a usable label.
                ToolStripButton getMoreOptionHangCatcher = new ToolStripButton()
                {
                    Text = "DummyButton",
                    Visible = false
                };

                getMoreMenuOption.DropDownItems.Add(getMoreOptionHangCatcher);

                // Add follow menu
                ToolStripMenuItem addToFollowMenu = new ToolStripMenuItem()
                {
                    Text = "Follow"
                };

                ShortlistContextMenuStrip.Items.Add(addToFollowMenu);

                if (track != null && !string.IsNullOrEmpty(track.Artist))
                {
                    // The filter arguments are, in order: field, include mode, the value and a
                    // "contains" match. The Tag carries the filter so that
                    // IncludeFilterMenuButtonClick can apply it.
                    DLL_Filter artistFilter = new DLL_Filter("artist", "include", track.Artist, "contains");

                    ToolStripButton artistAddToFollowOption = new ToolStripButton()
                    {
                        Text = "Artist \"" + track.Artist + "\"",
                        Tag = artistFilter
                    };
                    artistAddToFollowOption.Click += IncludeFilterMenuButtonClick;
                    addToFollowMenu.DropDownItems.Add(artistAddToFollowOption);
                }

                if (track != null && !string.IsNullOrEmpty(track.Remixer))
                {
                    DLL_Filter remixerFilter = new DLL_Filter("remixer", "include", track.Remixer, "contains");

                    ToolStripButton remixerAddToFollowOption = new ToolStripButton()
                    {
                        Text = "Remixer \"" + track.Remixer + "\"",
                        Tag = remixerFilter
                    };
                    remixerAddToFollowOption.Click += IncludeFilterMenuButtonClick;
                    addToFollowMenu.DropDownItems.Add(remixerAddToFollowOption);
                }

                if (track != null && !string.IsNullOrEmpty(track.PublishingLabel))
                {
                    DLL_Filter publishingLabelFilter = new DLL_Filter("label", "include", track.PublishingLabel, "contains");

                    ToolStripButton publishingLabelOption = new ToolStripButton()
                    {
                        Text = "Label \"" + track.PublishingLabel + "\"",
                        Tag = publishingLabelFilter
                    };
                    publishingLabelOption.Click += IncludeFilterMenuButtonClick;
                    addToFollowMenu.DropDownItems.Add(publishingLabelOption);
                }

                // A fresh invisible item is needed for the Follow menu. A ToolStripItem can only
                // belong to one owner, so the earlier one cannot be reused.
                getMoreOptionHangCatcher = new ToolStripButton()
                {
                    Text = "DummyButton",
                    Visible = false
                };

                addToFollowMenu.DropDownItems.Add(getMoreOptionHangCatcher);


                // Add source menu
                ToolStripMenuItem sourcesMenu = new ToolStripMenuItem()
                {
                    Text = "See it on",
                    AutoSize = true
                    
                };
                ShortlistContextMenuStrip.Items.Add(sourcesMenu);
                
                // One "See it on" entry per source. The Tag holds the finished URL string that
                // SeeItOnMenuButtonClick opens.
                if (track != null && track.Sources != null)
                {
                    foreach (DLL_TrackSource trackSource in track.Sources)
                    {
                        ToolStripButton toolStripButton = new ToolStripButton()
                        {
                            Text = trackSource.Source,
                            Width = 80,
                            AutoSize = true,
                            Tag = _applicationController.BuildSeeItOnURL(trackSource)
                        };
                        toolStripButton.Click += SeeItOnMenuButtonClick;
                        sourcesMenu.DropDownItems.Add(toolStripButton);    
                    }
                }

                // Add find it on menu
                ToolStripMenuItem findItOnMenu = new ToolStripMenuItem()
                {
                    Text = "Find it on",
                    AutoSize = true
                };
                ShortlistContextMenuStrip.Items.Add(findItOnMenu);

                // The menu is ordered as the first two custom links, then the find-friendly
                // datasources, then any remaining custom links from index 2. This needs at least
                // two custom links, otherwise indexing [1] throws.
                if (track != null && track.Sources != null)
                {
                    // Add the first two custom links

                    var discogsSearchTD = new ToolStripButton()
                    {
                        Text = _applicationController.GetCustomFindItOnLinks()[0].Label,
                        Tag = _applicationController.GetCustomFindItOnLinks()[0].GetURL(track)
                    };

                    discogsSearchTD.Click += SeeItOnMenuButtonClick;
                    findItOnMenu.DropDownItems.Add(discogsSearchTD);

                    var discogsMasterTD = new ToolStripButton()
                    {
                        Text = _applicationController.GetCustomFindItOnLinks()[1].Label,
                        Tag = _applicationController.GetCustomFindItOnLinks()[1].GetURL(track)
                    };

                    discogsMasterTD.Click += SeeItOnMenuButtonClick;
                    findItOnMenu.DropDownItems.Add(discogsMasterTD);
                    //Add the find friendly track datasources to the menu
                    foreach (TrackDatasource trackDatasource in _applicationController.GetFindFriendlyDatasources())
                    {
                        {
                            ToolStripButton toolStripButton = new ToolStripButton()
                            {
                                Text = trackDatasource.GetName(),
                                Width = 80,
                                AutoSize = true,
                                Tag = trackDatasource.BuildFindItOnURL(track)
                            };
                            toolStripButton.Click += SeeItOnMenuButtonClick;
                            findItOnMenu.DropDownItems.Add(toolStripButton);
                        }

                    }
                    //start after the first two custom links ( = index 2)
                    //Loop over additional customlinks in the menu
                    for (int i = 2; i < _applicationController.GetCustomFindItOnLinks().Length; i++)
                    {

                            ToolStripButton toolStripButton = new ToolStripButton()
                            {
                                Text = _applicationController.GetCustomFindItOnLinks()[i].Label,
                                Tag = _applicationController.GetCustomFindItOnLinks()[i].GetURL(track)
                            };
                            toolStripButton.Click += SeeItOnMenuButtonClick;
                            findItOnMenu.DropDownItems.Add(toolStripButton);

                    }
                }

                if (track != null)
                {
                    ToolStripButton playFromHereToolStripButton = new ToolStripButton()
                    {
                        Text = "Play from here",
                        AutoSize = true,
                        Tag = track
                    };
                    playFromHereToolStripButton.Click += ShortlistPlayMenuButtonClick;
                    ShortlistContextMenuStrip.Items.Add(playFromHereToolStripButton);

                    ToolStripButton tagFromHereToolStripButton = new ToolStripButton()
                    {
                        Text = "Tag",
                        AutoSize = true,
                        Tag = track
                    };
                    tagFromHereToolStripButton.Click += ShortlistTagMenuButtonClick;
                    ShortlistContextMenuStrip.Items.Add(tagFromHereToolStripButton);

                    // Remove carries the full list of selected tracks, so a multi-selection is
                    // removed in one action.
                    ToolStripButton removeToolStripButton = new ToolStripButton()
                    {
                        Text = "Remove",
                        AutoSize = true,
                        Tag = tracks
                    };
                    removeToolStripButton.Click += ShortlistRemoveMenuButtonClick;
                    ShortlistContextMenuStrip.Items.Add(removeToolStripButton);

                    ToolStripButton clearToolStripButton = new ToolStripButton()
                    {
                        Text = "Clear offline preview",
                        Tag = tracks
                    };
                    clearToolStripButton.Click += ClearPreloadMenuButtonClick;

                    // Clear offline preview is enabled only from the first track's preload state,
                    // although the handler receives every selected track.
                    if (!track.IsPreloaded())
                    {
                        clearToolStripButton.Enabled = false;
                    }

                    ShortlistContextMenuStrip.Items.Add(clearToolStripButton);

                    ToolStripButton cancelToolStripButton = new ToolStripButton()
                    {
                        Text = "Cancel",
                        AutoSize = true
                    };
                    cancelToolStripButton.Click += ShortlistCancelMenuButtonClick;
                    ShortlistContextMenuStrip.Items.Add(cancelToolStripButton);

                }

                // Letting the menu open only when a track item was found. Otherwise it is
                // cancelled so an empty menu never appears.
                e.Cancel = false;
                return;

            }

            e.Cancel = true;
        }

        
        private void GetMoreByLabelMenuButtonClick(object sender, EventArgs e)
        {
            ToolStripButton toolStripButton = sender as ToolStripButton;
            if (toolStripButton != null)
            {
                DLL_Track track = toolStripButton.Tag as DLL_Track;

                if (track != null && !String.IsNullOrEmpty(track.PublishingLabel))
                {
                    _applicationController.GetMoreByPublishingLabel(track.PublishingLabel);
                }
                
            }
        }

        
        private void GetMoreByArtistMenuButtonClick(object sender, EventArgs e)
        {
            ToolStripButton toolStripButton = sender as ToolStripButton;
            if (toolStripButton != null)
            {
                DLL_Track track = toolStripButton.Tag as DLL_Track;

                if (track != null && !String.IsNullOrEmpty(track.Artist))
                {
                    _applicationController.GetMoreByArtist(track.Artist);
                }
            }
        }

        /// <summary>
        /// Shares the track on Facebook
        /// </summary>
        private void ShareMenuButtonClick(object sender, EventArgs e)
        {
            // This is a direct cast, so this handler must only be attached to ToolStripButton
            // items.
            DLL_Track track = ((ToolStripButton)sender).Tag as DLL_Track;

            ShareTrackOnFacebook(track);
        }

        /// <summary>
        /// This method opens the track source URL in the user's preferred
        /// browser.
        /// </summary>
        private void SeeItOnMenuButtonClick(object sender, EventArgs e)
        {
            ToolStripButton toolStripButton = sender as ToolStripButton;

            if (toolStripButton != null)
            {
                // The Tag holds a prebuilt URL string. A Tag that is not a string passes null on
                // to OpenURLInBrowser.
                string trackSourceInformation = toolStripButton.Tag as string;

                NetworkHelper.OpenURLInBrowser(trackSourceInformation, ApplicationLogic.ApplicationInstanceId);
            }

            // Both lists are cleared because this handler is shared by menus for either list.
            ShortlistTrackList.SelectedItems.Clear();
            PlaylistTrackList.SelectedItems.Clear();
        }

        /// <summary>
        /// This method starts the track shown on the track list (Playlist/Shortlist)
        /// That has been right clicked to open a context menu with the option to play
        /// from this track which we are running in here.
        /// </summary>
        private void ShortlistPlayMenuButtonClick(object sender, EventArgs e)
        {
            ToolStripButton toolStripButton = sender as ToolStripButton;
            if (toolStripButton != null)
            {
                DLL_Track track = toolStripButton.Tag as DLL_Track;
                // The Tag track is played even if it is null after the cast.
                _applicationController.PlayFromShortlistTrack(track);
                UpdateShortlistGUI();
                UpdateTrackListGUIControls();
            }
            // Clear any selections
            ShortlistTrackList.SelectedItems.Clear();
        }

        /// <summary>
        /// This method opens the tagging dialog for the selected 
        /// track.
        /// </summary>
        private void ShortlistTagMenuButtonClick(object sender, EventArgs e)
        {
            ToolStripButton toolStripButton = sender as ToolStripButton;
            if (toolStripButton != null)
            {
                DLL_Track track = toolStripButton.Tag as DLL_Track;

                // Unlike the other track info dialogs they can only disappear when
                // the user clicks on the close or save buttons and so are shown
                // modally.
                TaggingGUI _taggingGUI = new TaggingGUI(track, _applicationController);
                // The dialog is modal, so the selection is cleared only after it closes.
                _taggingGUI.ShowDialog();
            }
            // Clear any selections
            ShortlistTrackList.SelectedItems.Clear();
        }

        /// <summary>
        /// This method removes the selected track (which can be tied to the tag of the object
        /// sent, or the selected tracks within the tracklist of the parent tab) from the
        /// shortlist.
        /// </summary>
        private void ShortlistRemoveMenuButtonClick(object sender, EventArgs e)
        {
            ToolStripButton toolStripButton = sender as ToolStripButton;
            if (toolStripButton != null)
            {
                List<DLL_Track> tracks = toolStripButton.Tag as List<DLL_Track>;

                if (tracks != null)
                {
                    // An empty list does nothing. One track and many tracks take the same two
                    // paths as LikeRemoveButtonClick.
                    if (tracks.Count > 0)
                    {
                        if (tracks.Count == 1)
                        {
                            _applicationController.RemoveTrackFromShortlist(tracks[0], false, true);

                        }
                        else
                        {
                            _applicationController.RemoveTracksFromShortlist(tracks, true, true);
                        }
                        
                    }
                }

                
            }

            // Clear any selections
            ShortlistTrackList.SelectedItems.Clear();
        }

        private void ShortlistCancelMenuButtonClick(object sender, EventArgs e)
        {
            // Nothing to do, just clear selections
            ShortlistTrackList.SelectedItems.Clear();
        }

        private void TrackListTabsSelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateTrackListGUIControls();

            // Columns are re-fitted on tab change because they may not have been laid out while
            // the tab was hidden.
            if (PlaylistIsFocussed())
            {
                AlignPlaylistColumnsToFit();
            }
            else
            {
                AlignShortlistColumnsToFit();
            }
        }

        private void PreloadToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.PreloadTracks();
        }

        private void GetLatestToolStripMenuItemClick(object sender, EventArgs e)
        {
            // The -1 argument is passed through to the controller unchanged.
            _applicationController.GetLatestTracks(-1);
        }

        private void GetLatestFollowedToolStripMenuItemClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestFollowedTracks(-1);
        }

        /// <summary>
        /// This method skips the current track.
        /// </summary>
        private void SkipButtonClick(object sender, EventArgs e)
        {
            // Only allow a click if we are not already fading to a track
            if (!_applicationController.IsSkippingCurrentTrack())
            {
                // The skip distance comes from the player-button setting rather than a fixed
                // amount.
                _applicationController.SkipCurrentTrack(_applicationController.GetPlayerButtonSkipAmount());

                _applicationController.ResetFastListenTimer();
            }
        }

        /// <summary>
        /// This method initiates the switch to display the remote GUI and toggles
        /// the playlist between the current GUI and the remote GUI player.
        /// </summary>
        private void RemoteButtonClick(object sender, EventArgs e)
        {

            // This is due to the remote gui checking the playlist active tracklist on creation
            // so we need to force it to pick the playlist
            _applicationController.SetActiveTrackList(TrackListType.Playlist);

            // Create the window instance
            _remoteWindow = new RemoteGUI(_applicationController);

            // Hide the main GUI
            this.Visible = false;

            // Record the current position (play position only likely but will be the same number)
            double mediaPosition = _mediaPlayer.GetCurrentMediaPosition();

            //record the play status as if the playlist is not playing we don't want it to start playing automatically on opening the remote gui
            bool wasPlaying = _mediaPlayer.GetPlayState().Equals(MediaPlayerPlayState.Playing);

            if (wasPlaying)
            {
                // Need to cancel playing of the playlist so we can setup a connection in the
                // remote gui to it
                _applicationController.StopPlaylistPlaying();

            }

            // Playback has to be stopped before this rebinding. The order is stop, bind, then
            // replay from the cursor and seek to the saved position.
            _applicationController.BindPlaylistMediaPlayer(_remoteWindow.MediaPlayer);

            // Now finally start playback again - this time on a binding that we can grab
            // into for playback audio only, track changes, fade in, etc...
            if (wasPlaying)
            {
                _applicationController.PlayPlaylistFromCursor();
                _remoteWindow.MediaPlayer.SetCurrentMediaPosition(mediaPosition);
            }

            // Sync volume to remote gui
            _remoteWindow.MediaPlayer.SetMediaVolume(_mediaPlayer.GetMediaVolume());

            // Enable continuous play if we want it
            _applicationController.SetContinuousPlay(_applicationController.GetPlaylistMediaPlayer(), true);

            DLL_Track currentTrack = _applicationController.GetCurrentPlaylistTrack();

            // De-Highlight track if there is a current track
            if (currentTrack != null)
            {
                // The row is drawn as not current while the remote player owns playback. The
                // Listened flag keeps its listened styling.
                DeHighlightTrackListItem(FindPlaylistGUIItemByTrack(currentTrack), currentTrack.Listened);
            }

            UpdateTabHeadings();

            // Show as a modal window and then return
            _remoteWindow.ShowDialog();

            // Process clean up code
            ReturnFromRemoteGUI(_remoteWindow);
        }

        private void FastListenCheckedChanged(object sender, EventArgs e)
        {
            if (FastListen.Checked)
            {
                // The skip-count buffer is invalidated only when fast listen is being switched on,
                // before it is enabled.
                _applicationController.InvalidateFastListenSkipCountBuffer();
            }

            _applicationController.EnableFastListen(FastListen.Checked);

            // We need to update the tab headings as we change the total playlist time when we toggle
            // fast listen mode
            UpdateTabHeadings();
        }

        private void ClearListenedToolStripMenuItemClick(object sender, EventArgs e)
        {

            // The list is rebuilt only if the controller reports that something was cleared.
            if (_applicationController.ClearListenedPlaylistTracks())
            {
                RebuildGUIPlaylist();
                UpdateTrackListGUIControls();
            }
        }


        private void CancelJobButtonClick(object sender, EventArgs e)
        {
            // Marking the job to stop is a request. The button is disabled so that the request is
            // not repeated while the job winds down.
            if (BackgroundJobManager.IsProcessing(false))
            {
                BackgroundJobManager.MarkToStop();
                CancelJobButton.Enabled = false;
            }
        }

        private void AboutToolStripMenuItemClick(object sender, EventArgs e)
        {
            AboutGUI _aboutGUI = new AboutGUI();
            _aboutGUI.ShowDialog();
        }

        private void MainGUIShown(object sender, EventArgs e)
        {
            UpdateAccountConnectionLabels();

            // force the form to refresh itself before we go off and perform checks in here - this makes the
            // main gui appear ready before we start updates etc...
            Application.DoEvents();

            // When a forced update is shown, every other startup step is skipped, including
            // loading the track lists.
            bool displayForcedUpdate = _applicationController.CheckForUpdates();

            if (!displayForcedUpdate)
            {
                // Migration returns before LoadTrackListData, the wizard, messages and
                // StartupChecks. The splash screen is closed first so the message box is not
                // hidden behind it.
                if (_applicationController.StorageMigrationRequired())
                {
                    SplashScreen.UpdateStatus("Done");
                    SplashScreen.CloseScreen();

                    GUIHelper.ShowMessage("Storage migration", "Some of your data needs to be migrated into a new format which may take some time depending on how much data there is to migrate.\n\nPlease do not switch off your computer or shutdown Sollavan until it has finished or you may lose some of your data permanently.", MessageType.Information, MessageButtons.OK);

                    _applicationController.StartBackgroundMigrateStorage();

                    return;
                }

                SplashScreen.UpdateStatus("Loading tracklists..");
                _applicationController.LoadTrackListData();
                SplashScreen.UpdateStatus("Done");

                // Load any preferences then close the splash screen
                SplashScreen.CloseScreen();

                bool hasRunBefore = _applicationController.HasApplicationRunBefore();

                // The configuration wizard runs only on first launch, before the what's-new text
                // is fetched.
                if (!hasRunBefore)
                {
                    ShowConfigurationWizard(true);
                }

                string whatsnewtext = _applicationController.GetWhatsNewText(hasRunBefore, true);

                // What's-new and the in-app message are mutually exclusive, so at most one modal
                // notice is shown per start.
                if (!string.IsNullOrEmpty(whatsnewtext))
                {
                    WhatsNewGUI _whatsNewGUI = new WhatsNewGUI(whatsnewtext, _applicationController.GetApplicationSettings().PreviousVersion);
                    _whatsNewGUI.ShowDialog();
                }
                else
                {
                    InAppMessage msg = _applicationController.GetInAppMessage();

                    // Show the application message interface if we have one available to display
                    if (msg != null)
                    {
                        InAppMessageGUI _inAppMessageGUI = new InAppMessageGUI(_applicationController, msg);
                        _inAppMessageGUI.ShowDialog();
                    }
                }

                //This gives us a chance to perform anything we need to after load and bind like opening the settings dialog
                _applicationController.StartupChecks();

                // Check the DB was reset on startup and inform the user
                if (_applicationController.DatabaseWasReset)
                {
                    GUIHelper.ShowMessage("Fatal",
                                       "The database was corrupt and has been reset, please send an application report to support from the help menu.",
                                       MessageType.Error, MessageButtons.OK);
                }

                // The local-changes indicator is shown only when auto sync is active and local
                // changes exist.
                UpdateAutoSyncLocalChangesImageBox(_applicationController.IsAutoSyncActive() &&
                                                   _applicationController.AutoSyncLocalChangesExist());

                UpdateAutoSyncImageButtonState();
            }
        }

        private void MarkAllAsListenedToolStripMenuItemClick(object sender, EventArgs e)
        {
            // Check with the user that it's OK to mark all as played
            if (GUIHelper.ShowMessageAndGetResponse("Confirm mark all as listened", "Are you sure you want to mark all your playlist as listened?", MessageType.Question, MessageButtons.YesNo) == MessageResult.Yes)
            {

                // The playlist is rebuilt only when the controller reports a change.
                if (_applicationController.MarkAllPlaylistListened(true))
                {
                    RebuildGUIPlaylist();
                }
            }
        }

        #endregion

        #region Track menu handlers

        private void PlaylistContextMenuStripClosed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            // clear selections
            PlaylistTrackList.SelectedItems.Clear();

        }

        private void ShortlistContextMenuStripClosed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            // clear selections
            ShortlistTrackList.SelectedItems.Clear();
        }

        private void TracksToolStripMenuItemDropDownOpening(object sender, EventArgs e)
        {
            // Enable preload menu if there are tracks to preload
            UpdatePreloadMenuItemStatus();

            // Make the sort menu items reflect the current execution settings
            UpdateSortMenuCheckedState();

            

            UpdateShortlistBasedControls();

            // Get latest followed is enabled only while at least one follow exists.
            getLatestFollowedToolStripMenuItem.Enabled = _applicationController.IsFollowingSomething();
           
        }

        private void UpdateShortlistBasedControls()
        {
            // The decision uses the GUI item count, not the controller's shortlist count, so it
            // follows what the list view currently shows.
            bool shortlistHasTracks = ShortlistTrackList.Items.Count > 0;

            buyShortlistToolStripMenuItem.Enabled = shortlistHasTracks;
            recheckPricesToolStripMenuItem1.Enabled = shortlistHasTracks;

            BuyShortlistButton.Enabled = shortlistHasTracks;
            RecheckPricesButton.Enabled = shortlistHasTracks;
        }

        #endregion

    }
}
