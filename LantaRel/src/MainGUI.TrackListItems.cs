/*
 * Keeps the playlist and shortlist ListViews of the main form in step with the application
 * controller, and builds the playlist's right-click menu. Every ListViewItem carries its DLL_Track
 * in Tag, which the lookup, highlight and menu code read back. Public entry points check
 * InvokeRequired and, off the UI thread, call themselves again through a delegate with Invoke.
 * Cursor and redraw positions from the controller are offset by one: values of 0 or less are
 * skipped and the rest are reduced by one before indexing the ListView. The context menu is
 * rebuilt on each opening, and its buttons carry a track, the selected tracks, a filter or a URL
 * in Tag for the click handlers further down to read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using AxWMPLib;
using APICommon;

namespace LantaRel
{
	public partial class MainGUI : Form
	{

		/// <summary>
		/// Builds a shortlist row whose first column shows only the format icon, followed by title,
		/// artist, remixer, release date and cheapest price. The price must stay the last column,
		/// because UpdateSingleGUIShortlistItem rewrites SubItems[Count - 1].
		/// UseItemStyleForSubItems is false so that the per-column colours set by the highlight
		/// methods take effect.
		/// </summary>
		private ListViewItem CreateShortlistGUITrackItem(DLL_Track track)
		{
			ListViewItem trackItem = new ListViewItem("")
			{
				UseItemStyleForSubItems = false,
				Tag = track
			};

			// A result of -1 leaves the row with no icon and no tooltip.
			int imageIndex = GetTrackTypeImageListIndex(track);
			if (imageIndex > -1)
			{
				trackItem.ImageIndex = imageIndex;
				trackItem.ToolTipText = string.Format("Available as {0}", StringHelper.BuildTrackFormatFlagString(track));
			}

			trackItem.SubItems.Add(track.Title);
			trackItem.SubItems.Add(track.Artist);
			trackItem.SubItems.Add(track.Remixer);
			// ToShortDateString formats with the current culture, so the date text varies by
			// machine settings.
			trackItem.SubItems.Add(track.ReleaseDate.ToShortDateString());
			trackItem.SubItems.Add(_applicationController.GetCheapestPriceForTrackAsString(track));
			return trackItem;
		}

		public void AddTrackToShortlistGUI(DLL_Track trackToAdd)
		{
			// Off the UI thread the call is repeated on it with Invoke, which blocks the caller
			// until the row has been added.
			if (InvokeRequired)
			{
				AddTrackToShortlistGUICallback d = new AddTrackToShortlistGUICallback(AddTrackToShortlistGUI);
				Invoke(d, new object[] { trackToAdd });
			}
			else
			{
				ShortlistTrackList.Items.Add(CreateShortlistGUITrackItem(trackToAdd));
			}
		}



		/* Playlist Methods */
		public void AddTracksToPlaylistGUI(List<DLL_Track> tracksToAdd)
		{
			// Builds every row first and adds them with one AddRange call rather than adding item
			// by item.
			if (InvokeRequired)
			{
				AddTracksToPlaylistGUICallback d = new AddTracksToPlaylistGUICallback(AddTracksToPlaylistGUI);
				Invoke(d, new object[] { tracksToAdd });
			}
			else
			{
				List<ListViewItem> trackItemList = new List<ListViewItem>();
				foreach (DLL_Track track in tracksToAdd)
				{
					trackItemList.Add(CreatePlaylistGUITrackItem(track));
				}
				PlaylistTrackList.Items.AddRange(trackItemList.ToArray());
			}
		}

		public void AddTracksToPlaylist(List<DLL_Track> tracksToAdd)
		{
			if (InvokeRequired)
			{
				AddTracksToPlaylistCallback d = new AddTracksToPlaylistCallback(AddTracksToPlaylist);
				Invoke(d, new object[] { tracksToAdd });
			}
			else
			{
				// The GUI shows the list returned by the controller, not tracksToAdd, so rows
				// appear only for the tracks the controller hands back.
				AddTracksToPlaylistGUI(_applicationController.AddOrUpdateTracksToPlaylist(tracksToAdd, true));
			}
		}

		/// <summary>
		/// Has no InvokeRequired check, so it must be called on the UI thread. A track with no
		/// matching row is ignored.
		/// </summary>
		public void RemoveTrackFromPlayListGUI(DLL_Track trackToRemove)
		{
			ListViewItem itemToRemove = FindPlaylistGUIItemByTrack(trackToRemove);
			if (itemToRemove != null)
			{
				PlaylistTrackList.Items.Remove(itemToRemove);
			}
		}

		/// <summary>
		/// Each track is found by a separate linear scan, so removing m tracks from n rows costs
		/// about n×m comparisons. Tracks with no row are skipped.
		/// </summary>
		public void RemoveTracksFromPlayListGUI(List<DLL_Track> tracksToRemove)
		{
			foreach (DLL_Track track in tracksToRemove)
			{
				ListViewItem itemToRemove = FindPlaylistGUIItemByTrack(track);

				if (itemToRemove != null)
				{
					PlaylistTrackList.Items.Remove(itemToRemove);
				}
			}
		}

		public void RemoveTrackFromShortListGUI(DLL_Track trackToRemove)
		{
			ListViewItem itemToRemove = FindShortlistGUIItemByTrack(trackToRemove);
			if (itemToRemove != null)
			{
				ShortlistTrackList.Items.Remove(itemToRemove);
			}
		}

		/// <summary>
		/// Returns the first row whose Tag is a DLL_Track equal to trackToFind under
		/// DLL_Track.Equals, or null when no row matches. Rows with any other Tag are passed over.
		/// </summary>
		private ListViewItem FindPlaylistGUIItemByTrack(DLL_Track trackToFind)
		{
			foreach (ListViewItem item in PlaylistTrackList.Items)
			{
				if (item.Tag is DLL_Track && ((DLL_Track)item.Tag).Equals(trackToFind))
				{
					return item;
				}
			}
			return null;
		}

		private ListViewItem FindShortlistGUIItemByTrack(DLL_Track trackToFind)
		{
			foreach (ListViewItem item in ShortlistTrackList.Items)
			{
				if (item.Tag is DLL_Track && ((DLL_Track)item.Tag).Equals(trackToFind))
				{
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// Clears the rows before reloading the controller's whole playlist, so the view holds
		/// exactly that list in its order.
		/// </summary>
		private void AddFullListToPlaylistGUI()
		{
			PlaylistTrackList.Items.Clear();
			AddTracksToPlaylistGUI(_applicationController.GetPlaylistArray());
		}

		private void AddFullListToShortlistGUI()
		{
			ShortlistTrackList.Items.Clear();
			// Each shortlist track goes through AddTrackToShortlistGUI one at a time, unlike the
			// playlist, which is added in a single AddRange.
			foreach (DLL_Track track in _applicationController.GetShortlistArray())
			{
				AddTrackToShortlistGUI(track);
			}
		}

		public void UpdateProgressBar(int newValue)
		{
			// ensure it is within bounds
			if (newValue > JobProgressBar.Maximum)
			{
				newValue = JobProgressBar.Maximum;
			}
			if (newValue < JobProgressBar.Minimum)
			{
				newValue = JobProgressBar.Minimum;
			}

			if (InvokeRequired)
			{
				UpdateProgressBarCallback d = new UpdateProgressBarCallback(UpdateProgressBar);
				Invoke(d, new object[] { newValue });
			}
			else
			{
				JobProgressBar.Value = newValue;
				JobProgressBar.Refresh();
			}
		}

		public void SetProgressBarMaximum(int newValue)
		{
			// Only Maximum is set here; the current Value is not changed by this code.
			if (InvokeRequired)
			{
				SetProgressBarMaximumCallback d = new SetProgressBarMaximumCallback(SetProgressBarMaximum);
				Invoke(d, new object[] { newValue });
			}
			else
			{
				JobProgressBar.Maximum = newValue;
			}
		}

		public void UpdateProgressBarColour(JobActionResult actionResult)
		{
			if (InvokeRequired)
			{
				UpdateProgressBarColourCallback d = new UpdateProgressBarColourCallback(UpdateProgressBarColour);
				Invoke(d, new object[] { actionResult });
			}
			else
			{
				// Error and Warning have their own colours; any other result, including success,
				// gets the OK colour.
				switch (actionResult)
				{
					case JobActionResult.Error:
						JobProgressBar.ForeColor = _progressBarErrorColour;
						break;
					case JobActionResult.Warning:
						JobProgressBar.ForeColor = _progressBarWarnColour;
						break;
					default:
						JobProgressBar.ForeColor = _progressBarOkColour;
						break;
				}
				JobProgressBar.Refresh();
			}
		}

		public void RebuildGUIShortlist()
		{
			if (InvokeRequired)
			{
				RebuildGUIShortlistCallback d = new RebuildGUIShortlistCallback(RebuildGUIShortlist);
				Invoke(d, new object[] { });
			}
			else
			{
				AddFullListToShortlistGUI();
				UpdateShortlistGUI();
				UpdateTabHeadings();
			}
		}

		public void RebuildGUIPlaylist()
		{
			if (InvokeRequired)
			{
				RebuildGUIPlaylistCallback d = new RebuildGUIPlaylistCallback(RebuildGUIPlaylist);
				Invoke(d, new object[] { });
			}
			else
			{
				AddFullListToPlaylistGUI();
				UpdatePlaylistGUI();
				UpdateTabHeadings();
			}
		}

		public void UpdatePlaylistGUI()
		{
			if (InvokeRequired)
			{
				UpdatePlaylistGUICallback d = new UpdatePlaylistGUICallback(UpdatePlaylistGUI);
				Invoke(d, new object[] { });
			}
			else
			{
				// Each redraw entry is offset by one, so an entry of 3 unhighlights ListView row
				// 2. Entries of 0 or less are skipped.
				List<int> trackItemsToRedraw = _applicationController.GetPlaylistTrackItemsToRedraw();
				foreach (int trackItem in trackItemsToRedraw)
				{
					// itemIndex 0 is reserved for the cursor item index.
					// so we can't ever want to redraw it - it will always need redrawing!
					if (trackItem > 0)
					{
						UpdateSingleGUIPlaylistItem(trackItem - 1, UpdateTracklistItemType.UNHIGHLIGHT_ITEM);
					}
				}

				// and the new cursor track
				if (_applicationController.GetPlaylistCursor() > 0)
				{
					UpdateSingleGUIPlaylistItem(_applicationController.GetPlaylistCursor() - 1, UpdateTracklistItemType.HIGHLIGHT_ITEM);
				}

				// update the tab heading (in case a remix has been added)
				UpdateTabHeadings();
			}
		}

		/// <summary>
		/// itemIndex must be a valid row index, or the Items indexer throws. A row whose Tag is not
		/// a DLL_Track is left as it is. Unhighlighting restores the listened or not-listened
		/// colour from the track's Listened flag.
		/// </summary>
		private void UpdateSingleGUIPlaylistItem(int itemIndex, UpdateTracklistItemType updateType)
		{
			ListViewItem GUIItem = PlaylistTrackList.Items[itemIndex];
			DLL_Track itemTrack = GUIItem.Tag as DLL_Track;

			if (itemTrack != null)
			{
				if (updateType.Equals(UpdateTracklistItemType.HIGHLIGHT_ITEM))
				{
					HighlightTrackListItem(GUIItem);
					// The second EnsureVisible scrolls so that up to four rows after the cursor
					// can be seen. With 12 rows and the cursor on row 10, 14 is not below 12, so
					// only row 10 is ensured.
					PlaylistTrackList.EnsureVisible(GUIItem.Index);
					if (GUIItem.Index + 4 < PlaylistTrackList.Items.Count)
					{
						PlaylistTrackList.EnsureVisible(GUIItem.Index + 4);
					}
				}

				if (updateType.Equals(UpdateTracklistItemType.UNHIGHLIGHT_ITEM))
				{
					DeHighlightTrackListItem(GUIItem, itemTrack.Listened);
				}

			}
		}

		/// <summary>
		/// Matches rows by the StringHelper track ID instead of by position, and keeps scanning
		/// after a match, so every row with that ID is updated. BeginUpdate and EndUpdate hold back
		/// repainting until the scan ends.
		/// </summary>
		private void UpdateGUIPlaylistItem(String trackId, UpdateTracklistItemType updateType)
		{
			PlaylistTrackList.BeginUpdate();
			foreach (ListViewItem GUIItem in PlaylistTrackList.Items)
			{
				DLL_Track itemTrack = GUIItem.Tag as DLL_Track;
				if (itemTrack != null)
				{
					if (StringHelper.GetTrackID(itemTrack).Equals(trackId))
					{
						if (updateType.Equals(UpdateTracklistItemType.HIGHLIGHT_ITEM))
						{
							HighlightTrackListItem(GUIItem);
							PlaylistTrackList.EnsureVisible(GUIItem.Index);
							if (GUIItem.Index + 4 < PlaylistTrackList.Items.Count)
							{
								PlaylistTrackList.EnsureVisible(GUIItem.Index + 4);
							}
						}

						if (updateType.Equals(UpdateTracklistItemType.UNHIGHLIGHT_ITEM))
						{
							DeHighlightTrackListItem(GUIItem, itemTrack.Listened);
						}
					}
				}
			}
			PlaylistTrackList.EndUpdate();
		}

		/* Shortlist Methods */
		public void UpdateShortlistGUI()
		{
			// Uses the same offset-by-one scheme as the playlist: unhighlight the listed rows,
			// highlight the cursor row, then refresh the controls that depend on the shortlist.
			if (InvokeRequired)
			{
				UpdateShortlistGUICallback d = new UpdateShortlistGUICallback(UpdateShortlistGUI);
				Invoke(d, new object[] { });
			}
			else
			{
				List<int> trackItemsToRedraw = _applicationController.GetShortlistTrackItemsToRedraw();
				foreach (int trackItem in trackItemsToRedraw)
				{
					// itemIndex 0 is reserved for the cursor item index.
					// so we can't ever want to redraw it - it will always need redrawing!
					if (trackItem > 0)
					{
						UpdateSingleGUIShortlistItem(trackItem - 1, UpdateTracklistItemType.UNHIGHLIGHT_ITEM);
					}
				}

				// and the new cursor track
				if (_applicationController.GetShortlistCursor() > 0)
				{
					UpdateSingleGUIShortlistItem(_applicationController.GetShortlistCursor() - 1, UpdateTracklistItemType.HIGHLIGHT_ITEM);
				}

				UpdateShortlistBasedControls();
			}
		}

		/// <summary>
		/// Unlike the playlist version, there is no check on the Tag type, and unhighlighting
		/// always passes listened as false, so shortlist rows never get the listened colour. Each
		/// call also recomputes the price shown in the last column.
		/// </summary>
		private void UpdateSingleGUIShortlistItem(int itemIndex, UpdateTracklistItemType updateType)
		{
			ListViewItem GUIItem = ShortlistTrackList.Items[itemIndex];

			// if it is the cursor track then highlight it
			if (updateType.Equals(UpdateTracklistItemType.HIGHLIGHT_ITEM))
			{
				HighlightTrackListItem(GUIItem);
				ShortlistTrackList.EnsureVisible(GUIItem.Index);
				if (GUIItem.Index + 4 < ShortlistTrackList.Items.Count)
				{
					ShortlistTrackList.EnsureVisible(GUIItem.Index + 4);
				}
			}

			if (updateType.Equals(UpdateTracklistItemType.UNHIGHLIGHT_ITEM))
			{
				DeHighlightTrackListItem(GUIItem, false);
			}

			GUIItem.SubItems[GUIItem.SubItems.Count - 1].Text = _applicationController.GetCheapestPriceForTrackAsString(GUIItem.Tag as DLL_Track);
 		}

		/// <summary>
		/// Sets the row and every column to the highlight background with white text. This has a
		/// visible effect because the rows are created with UseItemStyleForSubItems false.
		/// </summary>
		private void HighlightTrackListItem(ListViewItem listItem)
		{
			listItem.BackColor = _trackHighlightColor;

			foreach (ListViewItem.ListViewSubItem subItem in listItem.SubItems)
			{
				subItem.BackColor = _trackHighlightColor;
				subItem.ForeColor = Color.White;
			}
		}

		/// <summary>
		/// A null item is ignored. listened picks the text colour for the row and for every column,
		/// on the normal unfocused background.
		/// </summary>
		private void DeHighlightTrackListItem(ListViewItem listItem, bool listened)
		{
			if (listItem != null)
			{
				listItem.BackColor = _trackNotFocusedBackColor;
				listItem.ForeColor = (listened) ? _trackListenedColor : _trackNotListenedColor;

				foreach (ListViewItem.ListViewSubItem subItem in listItem.SubItems)
				{
					subItem.BackColor = _trackNotFocusedBackColor;
					subItem.ForeColor = (listened) ? _trackListenedColor : _trackNotListenedColor;
				}
			}
		}



		/* ==================== Context Menu Events ======================= */


		// COntext menu handling


		private void PlaylistContextMenuStripOpening(object sender, CancelEventArgs e)
		{
			// When the playlist has a selection, its first item becomes the clicked item and the
			// whole selection becomes the target set, replacing whatever the casts of sender
			// produced. With no selection and no usable sender, the menu is cancelled at the end.
			ListViewItem clickedListItem = sender as ListViewItem;
			if (PlaylistTrackList.SelectedItems.Count > 0)
			{
				clickedListItem = PlaylistTrackList.SelectedItems[0];
			}

			ListView.SelectedListViewItemCollection selectedListItems = sender as ListView.SelectedListViewItemCollection;
			if (PlaylistTrackList.SelectedItems.Count > 0)
			{
				selectedListItems = PlaylistTrackList.SelectedItems;
			}

			if (clickedListItem != null)
			{
				// The menu is emptied on each opening, so buttons and tags from an earlier opening
				// are discarded.
				PlaylistContextMenuStrip.Items.Clear();
				DLL_Track clickedTrack = clickedListItem.Tag as DLL_Track;
				List<DLL_Track> selectedTracks = new List<DLL_Track>();

				// Without a selection collection, the target set falls back to the clicked track
				// alone.
				if (selectedListItems != null)
				{
					foreach (ListViewItem item in selectedListItems)
					{
						selectedTracks.Add(item.Tag as DLL_Track);
					}
				}
				else
				{
					selectedTracks.Add(clickedTrack);
				}

				// If the clicked row's Tag is not a DLL_Track, the menu shows only Cancel.
				if (clickedTrack != null)
				{
					// Share
					ToolStripButton shareMenuButton = new ToolStripButton()
					{
						Text = "Share",
						AutoSize = true,
						Tag = clickedTrack,
					};
					shareMenuButton.Click += new EventHandler(ShareMenuButtonClick);
					PlaylistContextMenuStrip.Items.Add(shareMenuButton);

					// Get More By
					ToolStripMenuItem getMoreByItem = new ToolStripMenuItem
					{
						Text = "Get more by",
					};
					PlaylistContextMenuStrip.Items.Add(getMoreByItem);

					if (!string.IsNullOrEmpty(clickedTrack.Artist))
					{
						// Artist
						ToolStripButton getMoreByArtistButton = new ToolStripButton
						{
							Text = "Artist \"" + clickedTrack.Artist + "\"",
							Tag = clickedTrack
						};
						getMoreByArtistButton.Click += new EventHandler(GetMoreByArtistMenuButtonClick);
						getMoreByItem.DropDownItems.Add(getMoreByArtistButton);
					}

					// The label entry is offered only when the label is non-empty and is neither
					// of the two literal values tested here.
					if (!string.IsNullOrEmpty(clickedTrack.PublishingLabel) && !clickedTrack.PublishingLabel.Equals("Direct from artist") && !clickedTrack.PublishingLabel.Equals("Soundcloud"))
					{
						// Label
						ToolStripButton getMoreByLabelButton = new ToolStripButton
						{
							Text = "Label \"" + clickedTrack.PublishingLabel + "\"",
							Tag = clickedTrack
						};
						getMoreByLabelButton.Click += new EventHandler(GetMoreByLabelMenuButtonClick);
						getMoreByItem.DropDownItems.Add(getMoreByLabelButton);
					}

					// dummy button
					ToolStripButton dummyButton = new ToolStripButton
					{
						Text = "DummyButton",
						Visible = false
					};
					// A hidden item is appended to the submenu. Because Visible is false, it takes
					// up no visible row.
					getMoreByItem.DropDownItems.Add(dummyButton);

					// Follow
					ToolStripMenuItem followItem = new ToolStripMenuItem
					{
						Text = "Follow",
					};
					PlaylistContextMenuStrip.Items.Add(followItem);

					// Follow entries carry include filters with the "contains" operator. A click
					// passes the filter in Tag to IncludeFilterMenuButtonClick.
					if (!string.IsNullOrEmpty(clickedTrack.Artist))
					{
						// filter for artist
						DLL_Filter artistFilter = new DLL_Filter("artist", "include", clickedTrack.Artist, "contains");

						// add follow artist
						ToolStripButton followArtistButton = new ToolStripButton
						{
							Text = "Artist \"" + clickedTrack.Artist + "\"",
							Tag = artistFilter
						};
						followArtistButton.Click += new EventHandler(IncludeFilterMenuButtonClick);
						followItem.DropDownItems.Add(followArtistButton);
					}

					if (!string.IsNullOrEmpty(clickedTrack.Remixer))
					{
						// filter for remixer
						DLL_Filter remixerFilter = new DLL_Filter("remixer", "include", clickedTrack.Remixer, "contains");

						// add follow remixer
						ToolStripButton followRemixerButton = new ToolStripButton
						{
							Text = "Remixer \"" + clickedTrack.Remixer + "\"",
							Tag = remixerFilter
						};
						followRemixerButton.Click += new EventHandler(IncludeFilterMenuButtonClick);
						followItem.DropDownItems.Add(followRemixerButton);
					}

					if (!string.IsNullOrEmpty(clickedTrack.PublishingLabel))
					{
						// filter for label
						DLL_Filter labelFilter = new DLL_Filter("label", "include", clickedTrack.PublishingLabel, "contains");

						// add follow label
						ToolStripButton followLabelButton = new ToolStripButton
						{
							Text = "Label \"" + clickedTrack.PublishingLabel + "\"",
							Tag = labelFilter
						};
						followLabelButton.Click += new EventHandler(IncludeFilterMenuButtonClick);
						followItem.DropDownItems.Add(followLabelButton);
					}

					// dummy button
					dummyButton = new ToolStripButton
					{
						Text = "DummyButton",
						Visible = false
					};
					followItem.DropDownItems.Add(dummyButton);

					// Ignore
					ToolStripMenuItem ignoreItem = new ToolStripMenuItem
					{
						Text = "Ignore",
					};
					PlaylistContextMenuStrip.Items.Add(ignoreItem);

					// Ignore entries carry exclude filters. Each caption ends with the result of
					// FilterManager.TestFilter run against the current playlist, in parentheses,
					// and that test runs again for every button on every opening.
					if (!string.IsNullOrEmpty(clickedTrack.Artist))
					{
						// filter for artist
						DLL_Filter artistFilter = new DLL_Filter("artist", "exclude", clickedTrack.Artist, "contains");

						// add ignore artist
						ToolStripButton followArtistButton = new ToolStripButton
						{
							Text = "Artist \"" + clickedTrack.Artist + "\" (" + FilterManager.TestFilter(artistFilter, _applicationController.GetPlaylistArray()) + ")",
							Tag = artistFilter
						};
						followArtistButton.Click += new EventHandler(ExcludeFilterMenuButtonClick);
						ignoreItem.DropDownItems.Add(followArtistButton);
					}

					if (!string.IsNullOrEmpty(clickedTrack.Remixer))
					{
						// filter for remixer
						DLL_Filter remixerFilter = new DLL_Filter("remixer", "exclude", clickedTrack.Remixer, "contains");

						// add ignore remixer
						ToolStripButton followRemixerButton = new ToolStripButton
						{
							Text = "Remixer \"" + clickedTrack.Remixer + "\" (" + FilterManager.TestFilter(remixerFilter, _applicationController.GetPlaylistArray()) + ")",
							Tag = remixerFilter
						};
						followRemixerButton.Click += new EventHandler(ExcludeFilterMenuButtonClick);
						ignoreItem.DropDownItems.Add(followRemixerButton);
					}

					if (!string.IsNullOrEmpty(clickedTrack.PublishingLabel))
					{
						// filter for label
						DLL_Filter labelFilter = new DLL_Filter("label", "exclude", clickedTrack.PublishingLabel, "contains");

						// add ignore label
						ToolStripButton followLabelButton = new ToolStripButton
						{
							Text = "Label \"" + clickedTrack.PublishingLabel + "\" (" + FilterManager.TestFilter(labelFilter, _applicationController.GetPlaylistArray()) + ")",
							Tag = labelFilter
						};
						followLabelButton.Click += new EventHandler(ExcludeFilterMenuButtonClick);
						ignoreItem.DropDownItems.Add(followLabelButton);
					}

					// One Ignore entry is added per genre, using the "is only" operator rather
					// than "contains".
					if (clickedTrack.Genres.Count > 0)
					{
						foreach (string genre in clickedTrack.Genres)
						{
							// filter for genre
							DLL_Filter genreFilter = new DLL_Filter("genre", "exclude", genre, "is only");

							// add ignore genre
							ToolStripButton genreLabelButton = new ToolStripButton
							{
								Text = "Genre \"" + genre + "\" (" + FilterManager.TestFilter(genreFilter, _applicationController.GetPlaylistArray()) + ")",
								Tag = genreFilter
							};
							genreLabelButton.Click += new EventHandler(ExcludeFilterMenuButtonClick);
							ignoreItem.DropDownItems.Add(genreLabelButton);
						}
					}

					// dummy button
					ignoreItem.DropDownItems.Add(dummyButton);




					// See it on submenu
					ToolStripMenuItem seeItOnItem = new ToolStripMenuItem
					{
						Text = "See it on",
					};
					PlaylistContextMenuStrip.Items.Add(seeItOnItem);

					// One button is added per track source, captioned with the source name and
					// tagged with the URL the controller builds for it.
					if (clickedTrack.Sources != null)
					{
						foreach (DLL_TrackSource source in clickedTrack.Sources)
						{
							// add see it on source
							ToolStripButton seeItOnButton = new ToolStripButton
							{
								Text = source.Source,
								Tag = _applicationController.BuildSeeItOnURL(source)
							};
							seeItOnButton.Click += new EventHandler(SeeItOnMenuButtonClick);
							seeItOnItem.DropDownItems.Add(seeItOnButton);
						}

						// dummy button
						seeItOnItem.DropDownItems.Add(dummyButton);
					}

					// Find it on submenu
					ToolStripMenuItem findItOnItem = new ToolStripMenuItem
					{
						Text = "Find it on",
						AutoSize = true
					};
					PlaylistContextMenuStrip.Items.Add(findItOnItem);

					// Buttons appear in this order: custom links 0 and 1, then each find-friendly
					// datasource, then custom links from index 2 on. With four custom links the
					// order is link0, link1, datasources, link2, link3. At least two custom links
					// must exist here, or the [0] and [1] lookups throw.
					if (clickedTrack.Sources != null)
					{
						// add the custom links
						// find on track source
						ToolStripButton findItOnButton = new ToolStripButton()
						{
							Text = _applicationController.GetCustomFindItOnLinks()[0].Label,
							Tag = _applicationController.GetCustomFindItOnLinks()[0].GetURL(clickedTrack)
						};
						findItOnButton.Click += new EventHandler(SeeItOnMenuButtonClick);
						findItOnItem.DropDownItems.Add(findItOnButton);

						// second custom link
						ToolStripButton findItOnGoogleButton = new ToolStripButton()
						{
							Text = _applicationController.GetCustomFindItOnLinks()[1].Label,
							Tag = _applicationController.GetCustomFindItOnLinks()[1].GetURL(clickedTrack)
						};
						findItOnGoogleButton.Click += new EventHandler(SeeItOnMenuButtonClick);
						findItOnItem.DropDownItems.Add(findItOnGoogleButton);

						foreach (TrackDatasource source in _applicationController.GetFindFriendlyDatasources()) // Only add Find it on for datasources where it's considered friendly
						{
							// add find it on datasource
							ToolStripButton findItOnButton2 = new ToolStripButton()
							{
								Text = source.GetName(),
								Width = 80,
								AutoSize = true,
								Tag = source.BuildFindItOnURL(clickedTrack),
							};
							findItOnButton2.Click += new EventHandler(SeeItOnMenuButtonClick);
							findItOnItem.DropDownItems.Add(findItOnButton2);
						}

						for (int i = 2; i < _applicationController.GetCustomFindItOnLinks().Length; i++)
						{
							ToolStripButton findItOnCustomButton = new ToolStripButton()
							{
								Text = _applicationController.GetCustomFindItOnLinks()[i].Label,
								Tag = _applicationController.GetCustomFindItOnLinks()[i].GetURL(clickedTrack)
							};
							findItOnCustomButton.Click += new EventHandler(SeeItOnMenuButtonClick);
							findItOnItem.DropDownItems.Add(findItOnCustomButton);
						}
					}

					// Play
					ToolStripButton playMenuButton = new ToolStripButton
					{
						Text = "Play from here",
						Tag = clickedTrack
					};
					playMenuButton.Click += new EventHandler(PlayMenuButtonClick);
					PlaylistContextMenuStrip.Items.Add(playMenuButton);

					// Mark as Not Listened
					ToolStripButton markUnlistenedMenuButton = new ToolStripButton
					{
						Text = "Mark as Not listened",
						Tag = selectedTracks
					};
					markUnlistenedMenuButton.Click += new EventHandler(MarkUnlistenedMenuButtonClick);
					PlaylistContextMenuStrip.Items.Add(markUnlistenedMenuButton);

					// Clear Offline Preview
					ToolStripButton clearPreloadMenuButton = new ToolStripButton
					{
						Text = "Clear offline preview",
						Tag = selectedTracks
					};
					clearPreloadMenuButton.Click += new EventHandler(ClearPreloadMenuButtonClick);
					// Whether Clear offline preview is enabled depends only on the clicked track,
					// even though the button acts on the whole selection.
					if (!clickedTrack.IsPreloaded())
					{
						clearPreloadMenuButton.Enabled = false;
					}
					PlaylistContextMenuStrip.Items.Add(clearPreloadMenuButton);

					// Remove
					ToolStripButton removePlaylistTrackMenuButton = new ToolStripButton
					{
						Text = "Remove",
						AutoSize = true,
						Tag = selectedTracks
					};
					removePlaylistTrackMenuButton.Click += new EventHandler(RemovePlaylistTrackMenuButtonClick);
					PlaylistContextMenuStrip.Items.Add(removePlaylistTrackMenuButton);

					// Like
					ToolStripButton LikeMenuButton = new ToolStripButton
					{
						Text = "Add to Shortlist",
						Tag = selectedTracks
					};
					LikeMenuButton.Click += new EventHandler(LikeMenuButtonClick);
					PlaylistContextMenuStrip.Items.Add(LikeMenuButton);
				}

				// cancel
				ToolStripButton cancelMenuButton = new ToolStripButton
				{
					Text = "Cancel"
				};
				PlaylistContextMenuStrip.Items.Add(cancelMenuButton);
				return;
			}

			// Reached only when there is no clicked item, so the menu does not open.
			e.Cancel = true;
			return;
		}

		// Playlist
		private void RemovePlaylistTrackMenuButtonClick(object sender, EventArgs e)
		{
			// A single track goes through the single-track removal call, and two or more through
			// the list call. A missing or empty list does nothing.
			ToolStripButton sendingButton = sender as ToolStripButton;

			if (sendingButton != null)
			{
				List<DLL_Track> clickedTracks = sendingButton.Tag as List<DLL_Track>;
				if (clickedTracks != null && clickedTracks.Count > 0)
				{
					if (clickedTracks.Count == 1)
					{
						_applicationController.RemoveTrackFromPlaylist(clickedTracks[0], true, true);
					}
					else
					{
						_applicationController.RemoveTracksFromPlaylist(clickedTracks, true, true);
					}
				}
			}
		}

		// Playlist
		private void MarkUnlistenedMenuButtonClick(object sender, EventArgs e)
		{
			ToolStripButton sendingButton = sender as ToolStripButton;

			if (sendingButton != null)
			{
				List<DLL_Track> clickedTracks = sendingButton.Tag as List<DLL_Track>;
				if (clickedTracks != null && clickedTracks.Count > 0)
				{
					// Recolouring reads each row's Listened flag, so it runs after the controller
					// call. Each row is matched by track ID rather than by position.
					_applicationController.MarkPlaylistTracksAsNotListened(clickedTracks, true);

					foreach (DLL_Track track in clickedTracks)
					{
						UpdateGUIPlaylistItem(StringHelper.GetTrackID(track), UpdateTracklistItemType.UNHIGHLIGHT_ITEM);
					}

				}
			}
		}

		// Playlist
		private void ClearPreloadMenuButtonClick(object sender, EventArgs e)
		{
			ToolStripButton sendingButton = sender as ToolStripButton;

			if (sendingButton != null)
			{
				List<DLL_Track> clickedTracks = sendingButton.Tag as List<DLL_Track>;
				if (clickedTracks != null && clickedTracks.Count > 0)
				{
					// Clears the offline preview for every track in the button's list, not just
					// the clicked one.
					_applicationController.ClearPreloads(clickedTracks);
				}
			}
		}

		// Playlist
		private void PlayMenuButtonClick(object sender, EventArgs e)
		{
			ToolStripButton sendingButton = sender as ToolStripButton;

			if (sendingButton != null)
			{
				DLL_Track clickedTrack = sendingButton.Tag as DLL_Track;
				// After playback starts, highlighting, tab headings and playback controls are
				// refreshed. The selection is cleared even if the sender was not a button.
				_applicationController.PlayFromPlaylistTrack(clickedTrack);
				UpdatePlaylistGUI();
				UpdateTabHeadings();
				UpdateTrackListGUIControls();
			}

			// clear selections
			PlaylistTrackList.SelectedItems.Clear();
		}

		// Playlist
		private void LikeMenuButtonClick(object sender, EventArgs e)
		{
			ToolStripButton sendingButton = sender as ToolStripButton;

			if (sendingButton != null)
			{
				List<DLL_Track> clickedTracks = sendingButton.Tag as List<DLL_Track>;
				if (clickedTracks != null)
				{
					// Each selected track is liked separately through the controller. A null list
					// does nothing.
					foreach (DLL_Track track in clickedTracks)
					{
						_applicationController.LikePlaylistTrack(track, true);
					}
				}
			}

			// clear selections
			PlaylistTrackList.SelectedItems.Clear();
		}

		// Playlist
		private void ExcludeFilterMenuButtonClick(object sender, EventArgs e)
		{
			// don't clear the filter if a background job is processing
			if (!BackgroundJobManager.IsProcessing(true))
			{
				// While a background job reports that it is processing, the click is ignored apart
				// from clearing the selection.
				ToolStripButton sendingButton = sender as ToolStripButton;

				if (sendingButton != null)
				{
					DLL_Filter clickedFilter = sendingButton.Tag as DLL_Filter;
					// Exclude filters are added and applied to the playlist in one controller
					// call. The rows are then rebuilt in full, because any number of tracks may
					// have been removed.
					_applicationController.AddFilterAndFilterPlaylist(clickedFilter);
					RebuildGUIPlaylist();
				}
			}

			// clear selections
			PlaylistTrackList.SelectedItems.Clear();
		}

		// Playlist
		private void IncludeFilterMenuButtonClick(object sender, EventArgs e)
		{
			// don't clear the filter if a background job is processing
			if (!BackgroundJobManager.IsProcessing(true))
			{

				ToolStripButton sendingButton = sender as ToolStripButton;

				if (sendingButton != null)
				{
					DLL_Filter clickedFilter = sendingButton.Tag as DLL_Filter;
					// Include filters are only added here, not applied to the playlist, but the
					// rows are still rebuilt in full afterwards.
					_applicationController.AddFilter(clickedFilter);
					RebuildGUIPlaylist();
				}
			}

			// clear selections
			PlaylistTrackList.SelectedItems.Clear();
		}
	}
}
