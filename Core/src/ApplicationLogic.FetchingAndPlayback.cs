/*
 * Runs the long jobs that fill the playlist from datasources or the remote API, preload track
 * previews to disk, and recheck shortlist prices, and it also steps playlist playback forward and
 * back. Each background method is started through BackgroundJobManager, reports progress through
 * events, and ends with the same ShowJobFinished, Pause, CleanupJob sequence. The fetch loops all
 * sort each track into new, already in the playlist, or already heard. They add new tracks and
 * update existing ones through AddOrUpdateTracksToPlaylist, and stop once the playlist reaches
 * MaxTracklistItems. The playback methods share the _trackFailedToPlay flag so that a track that
 * failed to play is not marked as listened on the next skip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Linq.Expressions;

using APICommon;
using APICommon.Common;
using Core.ActionTracking;
using Core.AutoSync;

namespace Core
	{
	//**************************************************************************************************************
	//**************************************************************************************************************
	//**************************************************************************************************************
	//**************************************************************************************************************	
	public partial class ApplicationLogic
		{
		//******************************************************************************************************************
		#region Event Handlers	!SUB-CLICKABLE MENU!			
		#endregion

		//****************************************************************************************************************
		#region Background methods !SUB-CLICKABLE MENU!	

		private void BackgroundGetLatestTracks(FilterMode filterMode, int daysFrom)
			{
			// Running totals across every chunk, logged once after the loop.
			int totalTracksAdded = 0;
			int totalTracksUpdated = 0;
			int totalTracksHeardBefore = 0;
			bool jobCancelled = false;
			// Raised before each phase so the outer catch can log how far one chunk got before an
			// unexpected exception.
			int debugStage = 0;
			try
				{
				double progress = 0;
				// Each datasource chunk is worth an equal share of the bar, e.g. 4 chunks give 25
				// per chunk. Progress only advances once a datasource genre has no more pages.
				double incrementAmount = (double)100 / (double)_datasourceManager.GetTotalDataChunks();

				LogWriter.Info("Getting latest tracks");

				// Exclude mode records a plain get-latest action; any other mode records the
				// followed variant.
				if( filterMode.Equals(FilterMode.Exclude) )
					{
					ActionManager.SaveGetLatestAction();
					}
				else
					{
					ActionManager.SaveGetLatestFollowedAction();
					}

				// These lists live outside the chunk loop. They are cleared only after a
				// successful add, so tracks gathered in a chunk where a stop was pending are never
				// added.
				debugStage = 1;
				List<DLL_Track> newTracksToAdd = new List<DLL_Track>();
				List<DLL_Track> tracksToUpdate = new List<DLL_Track>();

				// Cursors must be reset before ChunksToFetch and GetNextChunk are used, so every
				// fetch starts from the first chunk of each datasource.
				_datasourceManager.ResetAllCursors();
				while( _datasourceManager.ChunksToFetch() && !BackgroundJobManager.StopIsPending() )
					{
					// Read inside the try after the chunk is fetched; it stays empty for the
					// summary log if the fetch throws.
					string datasourceName = "";

					// if playlist is full stop it, no point in fetching 
					if( _playlistManager.GetTrackList().Count >= MaxTracklistItems )
						{
						ReportMaxTracksLimitReached(TrackListType.Playlist);
						break;
						}

					// Left empty when the fetch throws, so the classification loop below does
					// nothing for that chunk.
					List<DLL_Track> trackData = new List<DLL_Track>();
					bool contentFetchExceptionRaised = false;
					try
						{
						// Raw tracks are filtered by the user's filters and then, if the setting
						// is on, stripped of compilation tracks, in that order.
						List<DLL_Track> rawTrackData = _datasourceManager.GetNextChunk(filterMode, daysFrom);
						datasourceName = _datasourceManager.GetCurrentDatasourceName();
						List<DLL_Track> trackDataFiltered = _filterManager.FilterTracks(rawTrackData, filterMode, false);

						trackData = _appSettings.ExcludeTracksOnCompilations ? RemoveTracksOnCompilations(trackDataFiltered) : trackDataFiltered;
						}
					catch( ContentFetchException ex )
						{
						contentFetchExceptionRaised = true;
						LogWriter.Error("Exception raised [" + ex.Message + "]");
						}

					debugStage = 2;
					int tracksAdded = 0;
					int tracksUpdated = 0;
					int tracksHeardBefore = 0;
					// for each response track we have
					foreach (DLL_Track t in trackData)
						{
						// if track not already listened to
						if (!_trackHistoryManager.TrackInHistory(t))
							{
							// if track not already in the playlist
							if (!_playlistManager.IsTrackInList(t))
								{
								newTracksToAdd.Add(t);
								tracksAdded++;
								LogWriter.Debug("New track [" + t.Title + "] added");
								}
							else
								{
								tracksToUpdate.Add(t);
								tracksUpdated++;
								LogWriter.Debug("Existing track [" + t.Title + "] updated");
								}
							}
						else
							{
							tracksHeardBefore++;
							LogWriter.Debug("Already heard track [" + t.Title + "] skipped");
							}

						// if the job needs cancelling
						if (BackgroundJobManager.StopIsPending())
							{
							jobCancelled = true;
							break;
							}
						}
					
					// Runs even after a cancel was detected above, but the per-track stop check
					// inside ends it at once.
					debugStage = 3;
					// Some datasources (the ones that INCLUDE the follow field) are unable to return all track data from their Latest/100 genre datasource so we need to fetch
					// extended track data using their follow() method in order to see if the track fits within out parameters
					if( _datasourceManager.CurrentDatasourceRequiresFollow() )
						{
						// Only tracks queued as new are resolved; tracks that the playlist
						// contains by now are skipped.
						foreach (DLL_Track t in newTracksToAdd)
							{
							// dont resolve data for existing/heard tracks
							if( !_playlistManager.IsTrackInList(t) )
								{
								_datasourceManager.ResolveExtendedTrackDataUsingCurrentDatasource(t);
								}

							// if the job needs cancelling
							if (BackgroundJobManager.StopIsPending())
								{
								jobCancelled = true;
								break;
								}
							}
						}

					// Error if the fetch threw, Success if anything is queued for adding or
					// updating, otherwise Warning. The result is sent with this chunk's progress
					// event.
					JobActionResult jobActionResult;
					if( contentFetchExceptionRaised )
						{
						jobActionResult = JobActionResult.Error;
						}
					else
						{
						jobActionResult = (newTracksToAdd.Count + tracksToUpdate.Count) > 0 ? JobActionResult.Success : JobActionResult.Warning;
						}

					debugStage = 4;
					if (!BackgroundJobManager.StopIsPending())
						{
						if (newTracksToAdd.Count > 0 || tracksToUpdate.Count > 0 )
							{
							LogWriter.Debug("Adding new tracks" );
							// Only the returned list of new tracks is raised to the UI; the update
							// call's return value is not used.
							List<DLL_Track> newUITracks = AddOrUpdateTracksToPlaylist(newTracksToAdd, true);

							LogWriter.Debug("Updating existing tracks");
							AddOrUpdateTracksToPlaylist(tracksToUpdate, true);
							
							// Run after both add and update so the skip buffer reflects the final
							// playlist contents.
							RecalculatePlaylistSkipBuffer();

							if(LogWriter.IsDebugEnabled)
								{
								int currentTrackIndex = 0;
								foreach (DLL_Track t in newUITracks)
									{
									currentTrackIndex++;
									LogWriter.Debug("ADDING To UI Track[" + t.Title + "] " + currentTrackIndex + "/" + newUITracks.Count);
									}
								}
							
							RaiseTracksAddedToPlaylistEvent(newUITracks);

							newTracksToAdd.Clear();
							tracksToUpdate.Clear();

							// if playlist is now full stop it
							if( _playlistManager.GetTrackList().Count >= MaxTracklistItems )
								{
								ReportMaxTracksLimitReached(TrackListType.Playlist);
								break;
								}
							}
						}

					debugStage = 5;
					LogWriter.Info(String.Format("Tracks Added [{0}] Tracks Updated [{1}] Tracks Already Listened [{2}] Source[{3}]", tracksAdded, tracksUpdated, tracksHeardBefore, datasourceName));
					
					debugStage = 6;
					totalTracksAdded += tracksAdded;
					totalTracksUpdated += tracksUpdated;
					totalTracksHeardBefore += tracksHeardBefore;

					debugStage = 7;
					// if current Datasource has some more responses, don't update progress
					if (!_datasourceManager.GenreHasMore())
						{
						progress += incrementAmount;
						
						debugStage = 8;
						// Save
						SaveApplicationSettings();
						}

					debugStage = 9;
					// progress the progress bar because we have fetched something
					if (TrackUpdateProgressEvent != null)
						{
						// Progress is truncated to int, so 33.3 per chunk shows as 33, 66 and 99
						// rather than 100.
						TrackUpdateProgressEvent((int)progress, jobActionResult);
						}

					// if the job needs cancelling
					if (BackgroundJobManager.StopIsPending())
						{
						jobCancelled = true;
						LogWriter.Info("Getting latest tracks cancelled");
						}
					} // end of tracksToFetch

				}
			catch (Exception e)
				{
				// Any unexpected exception ends the whole fetch, but the cleanup and action
				// recording below still run.
				LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, String.Format("BackgroundGetLatest DebugStage[{0}]", debugStage)));
				}
			
			LogWriter.Info("New Tracks Found [" + totalTracksAdded + "] Tracks Updated [" + totalTracksUpdated + "] Tracks Already Listened [" + totalTracksHeardBefore + "]");

			// Job teardown runs whether the loop finished, broke on a full playlist, or threw.
			BackgroundJobManager.ShowJobFinished();
			BackgroundJobManager.Pause();
			BackgroundJobManager.CleanupJob();

			LogWriter.Info("Finished getting latest tracks");

			if (jobCancelled)
				{
				ActionManager.SaveGetCancelledAction();
				}
			else
				{
				ActionManager.SaveGetFinishedAction();
				}
			
			// Fetch times are recorded for auto sync after every run, cancelled or not.
			AutoSyncManager.RecordLastFetchTimesChanged( GetDatasourceManager().GetLastFetchTimes() );

			// Preload starts only after a run that was not cancelled, and only if the setting is
			// on.
			if (_appSettings.bAutoPreloadAfterGetLatest && !jobCancelled)
				{
				PreloadTracks();
				}
			}

		//***************************************************************
		private void FetchTracksFromAPI(string fetchType, FilterMode filterMode, object data)
			{
			double progress = 0;
			// Starts at 100 so that a first page with no tracks, or a failed request, ends the
			// loop after one pass.
			double incrementAmount = 100;
			// Paging offset sent to the API; it advances only while the response says more tracks
			// remain.
			int offset = 0;
			LogWriter.Info(String.Format("Getting [{0}] tracks from API", fetchType));

			if (fetchType.Equals("Popular"))
				{
				ActionManager.SaveGetPopularAction();
				}
			else if (fetchType.Equals("Chart"))
				{
				ActionManager.SaveGetChartPlaylistAction();
				}

			int totalTracksAdded = 0;
			int totalTracksUpdated = 0;
			int totalTracksHeardBefore = 0;
			bool jobCancelled = false;
			List<DLL_Track> newTracksToAdd = new List<DLL_Track>();
			List<DLL_Track> tracksToUpdate = new List<DLL_Track>();

			// Stops when progress reaches 100, when a stop is pending, or through the breaks below
			// when the playlist is full.
			while (progress < 100 && !BackgroundJobManager.StopIsPending())
				{
				// if playlist is full stop it, no point in fetching 
				if (_playlistManager.GetTrackList().Count >= MaxTracklistItems)
					{
					ReportMaxTracksLimitReached(TrackListType.Playlist);
					break;
					}

				List<DLL_Track> response = new List<DLL_Track>();
				bool noTracks = false;
				try
					{
					GetTracksResponse res;
					switch (fetchType)
						{
						case "Popular":
							res = ApiUtils.GetPopularTracks((List<string>)data, offset, ApplicationInstanceId);
							break;
						case "Chart":
							res = ApiUtils.GetChartTracks((string)data, offset, ApplicationInstanceId);
							break;
						default:
							// Any other fetch type throws here. The catch below turns that into an
							// Error result and a full-bar step that ends the loop.
							throw new NotSupportedException();
						}

					if (res.TotalTracks > 0)
						{
						response = _filterManager.FilterTracks(res.Tracks, filterMode, false);
						// Each page's share is 100 divided by the page count. E.g. 250 total
						// tracks and 50 per page give 5 pages, so each page is worth 20.
						incrementAmount = (double)100 / ((double)res.TotalTracks / ApiUtils.TracksToReturnDuringGet);
						// Offset moves on only when this page does not reach the end. E.g. offset
						// 200 with 50 tracks of 250 total leaves it unchanged.
						if (res.TotalTracks > (res.Offset + res.Tracks.Count))
							{
							offset = res.Offset + ApiUtils.TracksToReturnDuringGet;
							}
						}
					}
				catch (Exception e)
					{
					// On failure the response stays empty and incrementAmount keeps its last
					// value, so the loop still advances.
					noTracks = true;
					LogWriter.Error("Exception raised [" + e.Message + "]");
					}

				int tracksAdded = 0;
				int tracksUpdated = 0;
				int tracksHeardBefore = 0;
				// Same sorting as in the datasource fetch: heard tracks are skipped, unseen ones
				// are queued as new or as updates.
				foreach (DLL_Track t in response)
					{
					// if track not already listened to
					if (!_trackHistoryManager.TrackInHistory(t))
						{
						// if track not already in the playlist
						if (!_playlistManager.IsTrackInList(t))
							{
							newTracksToAdd.Add(t);
							tracksAdded++;
							LogWriter.Debug("New track [" + t.Title + "] added");
							}
						else
							{
							tracksToUpdate.Add(t);
							tracksUpdated++;
							LogWriter.Debug("Existing track [" + t.Title + "] updated");
							}
						}
					else
						{
						tracksHeardBefore++;
						LogWriter.Debug("Already heard track [" + t.Title + "] skipped");
						}

					// if the job needs cancelling
					if (BackgroundJobManager.StopIsPending())
						{
						jobCancelled = true;
						break;
						}
					}

				JobActionResult jobActionResult;
				if (noTracks)
					{
					jobActionResult = JobActionResult.Error;
					}
				else
					{
					// Judged on the queued lists, which may still hold tracks carried over from an
					// earlier page.
					jobActionResult = (newTracksToAdd.Count + tracksToUpdate.Count) > 0 ? JobActionResult.Success : JobActionResult.Warning;
					}

				if (!BackgroundJobManager.StopIsPending())
					{
					if (newTracksToAdd.Count > 0 || tracksToUpdate.Count > 0)
						{
						LogWriter.Debug("Adding new tracks");
						List<DLL_Track> newUITracks = AddOrUpdateTracksToPlaylist(newTracksToAdd, true);

						LogWriter.Debug("Updating existing tracks");
						AddOrUpdateTracksToPlaylist(tracksToUpdate, true);
						
						RecalculatePlaylistSkipBuffer();

						if (LogWriter.IsDebugEnabled)
							{
							int currentTrackIndex = 0;
							foreach (DLL_Track t in newUITracks)
								{
								currentTrackIndex++;
								LogWriter.Debug("ADDING To UI Track[" + t.Title + "] " + currentTrackIndex + "/" + newUITracks.Count);
								}
							}
						
						RaiseTracksAddedToPlaylistEvent(newUITracks);

						newTracksToAdd.Clear();
						tracksToUpdate.Clear();

						// if playlist is now full stop it
						if (_playlistManager.GetTrackList().Count >= MaxTracklistItems)
							{
							ReportMaxTracksLimitReached(TrackListType.Playlist);
							break;
							}
						}

					}

				LogWriter.Info("Tracks Added [" + tracksAdded + "] Tracks Updated [" + tracksUpdated + "] Tracks Already Listened [" + tracksHeardBefore + "]");
				totalTracksAdded += tracksAdded;
				totalTracksUpdated += tracksUpdated;
				totalTracksHeardBefore += tracksHeardBefore;
				
				// Progress advances on every pass, including failed and empty ones.
				progress += incrementAmount;

				// progress the progress bar because we have fetched something
				if (TrackUpdateProgressEvent != null)
					{
					TrackUpdateProgressEvent((int)progress, jobActionResult);
					}

				// if the job needs cancelling
				if (BackgroundJobManager.StopIsPending())
					{
					jobCancelled = true;
					LogWriter.Info(String.Format("Getting [{0}] tracks from API cancelled",fetchType) );
					}
				}

			LogWriter.Info("New Tracks Found [" + totalTracksAdded + "] Tracks Updated [" + totalTracksUpdated + "] Tracks Already Listened [" + totalTracksHeardBefore + "]");

			// Same teardown, action recording and optional preload as the datasource fetch, minus
			// the fetch-time recording.
			BackgroundJobManager.ShowJobFinished();
			BackgroundJobManager.Pause();
			BackgroundJobManager.CleanupJob();

			LogWriter.Info( String.Format("Finished getting [{0}] tracks from API",fetchType) );

			if (jobCancelled)
				{
				ActionManager.SaveGetCancelledAction();
				}
			else
				{
				ActionManager.SaveGetFinishedAction();
				}

			if (_appSettings.bAutoPreloadAfterGetLatest && !jobCancelled)
				{
				PreloadTracks();
				}
			}

		//***************************************************************************************
		public void PreloadTracks()
			{
			// Preloads both playlist and shortlist, because TrackListType.None selects both lists
			// in BackgroundPreloadTracks.
			LogWriter.Debug("Requesting TrackPreload job");

			// A preload request made while another job runs is only logged and dropped, not
			// queued.
			if (!BackgroundJobManager.IsProcessing(true))
				{
				BackgroundJobManager.StartJob(() => BackgroundPreloadTracks(TrackListType.None), "Preloading tracks..");
				}
			else
				{
				LogWriter.Debug("Background Job Manager reports BUSY");
				}
			}

		//---------------------------------------------------------------------------------------
		public void PreloadTracks(TrackListType listType)
			{
			LogWriter.Debug("Requesting TrackPreload job");

			if (!BackgroundJobManager.IsProcessing(true))
				{
				BackgroundJobManager.StartJob(() => BackgroundPreloadTracks(listType), "Preloading tracks..");
				}
			else
				{
				LogWriter.Debug("Background Job Manager reports BUSY");
				}
			}

		//------------------------------------------------------------------------
		internal void RaisePreloadProgressEvent(int progress, string text, JobActionResult jobActionResult, List<PreloadTrack> tracks)
			{
			if( PreloadProgressEvent != null )
				{
				PreloadProgressEvent(progress, text, jobActionResult, tracks);
				}
			}

		//------------------------------------------------------------------------
		internal void RaisePreloadFinishedEvent()
			{
			if (PreloadFinishedEvent != null)
				{
				PreloadFinishedEvent();
				}
			}

		//------------------------------------------------------------------------
		internal void RaisePlaylistChangedEvent()
			{
			if (PlaylistChangedEvent != null)
				{
				PlaylistChangedEvent();
				}
			}
		
		//------------------------------------------------------------------------
		private void BackgroundPreloadTracks(TrackListType listType)
			{
			// Without a preload directory nothing is collected or reported, and the finished event
			// is never raised.
			if (String.IsNullOrEmpty(_envSettings.PreloadDirectory))
				{
				LogWriter.Warn("NOT Preloading, no preload directory set");
				return;
				}

			LogWriter.Debug("Performing Background TrackPreload()");

			List<PreloadTrack> unPreloadedTracks = new List<PreloadTrack>();

			// Playlist tracks are gathered first, so if the batch limit applies they are preloaded
			// before shortlist-only tracks.
			if( listType.Equals(TrackListType.None) || listType.Equals(TrackListType.Playlist) )
				{
				foreach (DLL_Track track in _playlistManager.GetNonPreloadedTracks().ToArray())
					{
					unPreloadedTracks.Add( new PreloadTrack{Track=track, TrackListTypes= new List<TrackListType>{TrackListType.Playlist} } );
					}
				}

			if (listType.Equals(TrackListType.None) || listType.Equals(TrackListType.Shortlist))
				{
				foreach (DLL_Track track in _shortlistManager.GetNonPreloadedTracks().ToArray())
					{
					bool skip = false;
					// A shortlist track that is already collected from the playlist gets a second
					// list type instead of a second entry. It is downloaded once and its row is
					// updated in both lists.
					foreach(PreloadTrack preloadTrack in unPreloadedTracks)
						{
						if( preloadTrack.Track.Equals(track))
							{
							preloadTrack.TrackListTypes.Add( TrackListType.Shortlist);
							skip = true;
							break;
							}
						}

					if( !skip )
						{
						unPreloadedTracks.Add(new PreloadTrack { Track = track, TrackListTypes = new List<TrackListType> { TrackListType.Shortlist } });
						}
					}
				}

			// A batch amount of zero or less means no limit. E.g. 30 pending tracks and an amount
			// of 10 keep the first 10.
			if( _appSettings.batchPreloadAmount > 0 && unPreloadedTracks.Count > _appSettings.batchPreloadAmount )
				{
				unPreloadedTracks = unPreloadedTracks.Take(_appSettings.batchPreloadAmount).ToList();
				}

			LogWriter.Info("Preloading ["+unPreloadedTracks.Count+"] tracks");

			// An initial 0-of-N message is sent before any work, even when there is nothing to
			// preload.
			RaisePreloadProgressEvent(0, string.Format("Preloading tracks.. {0} of {1}", 0, unPreloadedTracks.Count), JobActionResult.Success, null);

			double progress = 0;
			double incrementAmount = 0;
			// With no tracks the increment stays 0, which avoids dividing by zero.
			if (unPreloadedTracks.Count > 0)
				{
				incrementAmount = (double)100 / unPreloadedTracks.Count;
				}

			bool diskFull = false;
			int preloadedCount = 0;
			foreach (PreloadTrack preloadTrack in unPreloadedTracks)
				{
				if (BackgroundJobManager.StopIsPending())
					{
					break;
					}

				// Check available space
				long freeSpaceInMB = NetworkHelper.GetDiskSpaceFromPathInMB(_envSettings.PreloadDirectory);
				if ( freeSpaceInMB <= MinDiskSpaceAllowedInMB)
					{
					LogWriter.Warn("Free space threshold of [" + MinDiskSpaceAllowedInMB + "]MB reached, Freespace on [" + _envSettings.PreloadDirectory + "] is [" + freeSpaceInMB + "]MB");
					diskFull = true;
					break;
					}
				
				// do we need to resolve the preview URL first
				bool resolveFailed = false;
				// Some preview URLs must be resolved through their datasource before download; a
				// failed resolve marks this track as an error and moves on.
				if (_datasourceManager.TrackPreviewUrlNeedsResolving(preloadTrack.Track))
					{
					LogWriter.Debug( "Resolving PreviewURL [" + preloadTrack.Track.GetPreviewURL() + "]" );
					if (!_datasourceManager.ResolveExtendedTrackData(preloadTrack.Track))
						{
						resolveFailed = true;
						LogWriter.Warn("Failed resolving PreviewURL [" + preloadTrack.Track.GetPreviewURL() + "] for Track[" + preloadTrack.Track.Title + "]");
						}
					else
						{
						LogWriter.Debug("PostResolve PreviewURL [" + preloadTrack.Track.GetPreviewURL() + "]");
						}
					}

				JobActionResult jobActionResult;
				// if URL resolved OK, or didnt need resolving
				if (!resolveFailed)
					{
					// Only a successful download updates the stored rows, once per list the track
					// belongs to, with the "Preload" tag.
					if (_playlistManager.PreloadTrack(preloadTrack.Track))
						{
						foreach(TrackListType trackListType in preloadTrack.TrackListTypes)
							{
							_dataAccessManager.UpdateTrackInList(preloadTrack.Track, trackListType, "Preload");
							}

						jobActionResult = JobActionResult.Success;
						}
					else
						{
						jobActionResult = JobActionResult.Error;
						}
					}
				else
					{
					jobActionResult = JobActionResult.Error;
					}

				// Counts every attempted track, failed or not, so the bar reaches 100 after the
				// last one.
				progress += incrementAmount;
				preloadedCount++;

				// Each progress event carries only the track just handled, with its own result.
				RaisePreloadProgressEvent((int)progress, string.Format("Preloading tracks.. {0} of {1}", preloadedCount, unPreloadedTracks.Count), jobActionResult, new List<PreloadTrack> { preloadTrack });
				}

			if (diskFull)
				{
				LogWriter.Warn("Free space threshold of [" + MinDiskSpaceAllowedInMB +"MB] reached for preload directory, preloading terminated");

				RaiseShowMessageEvent("Insufficient storage space remaining",
				"The free space threshold of "+MinDiskSpaceAllowedInMB+"MB has been reached so no more track previews can be preloaded.\n\n"+
				"Please clear up some space before trying to preload any more tracks.",
				MessageType.Warning,
				MessageButtons.OK);
				}

			BackgroundJobManager.ShowJobFinished();
			BackgroundJobManager.Pause();
			BackgroundJobManager.CleanupJob();

			// Subscribers hear about completion after job teardown, including after a disk-full or
			// cancelled stop.
			RaisePreloadFinishedEvent();

			LogWriter.Debug( "Finished Background TrackPreload()" );
			}

		//****************************************************************************************
		public void RecheckPrices()
			{
			LogWriter.Debug("Start RecheckPrices()");

			// Like preloading, a recheck request is dropped when any job is running; this job is
			// started with its own name and flag.
			if (!BackgroundJobManager.IsProcessing(true))
				{
				BackgroundJobManager.StartJob(BackgroundRecheckPrices, "RecheckPrices", "Rechecking prices..", true);
				}
			else
				{
				LogWriter.Debug("Background Job Manager reports BUSY");
				}
			}

		//******************************************************************************************
		private void BackgroundRecheckPrices()
			{
			// Iterates over a clone so the live shortlist can be changed during the loop. Each
			// update is applied both to the clone and to the matching live item found below.
			List<DLL_Track> shortlist = ObjectCopier.Clone(_shortlistManager.GetTrackList());
			List<DLL_Track> tracksToUpdate = new List<DLL_Track>();

			List<TrackDatasource> datasourceList = _datasourceManager.GetRegisteredDatasourcesForRecheckingPrices(true);

			LogWriter.Info("Rechecking prices using "+datasourceList.Count+" datasources");

			double progress = 0;
			// One increment per track and datasource pair. E.g. 2 datasources and 5 tracks give 10
			// per check.
			double incrementAmount = (double)100 / ( (double)datasourceList.Count * (double)shortlist.Count );

			int checkedTracks = 0;

			foreach (DLL_Track track in shortlist)
				{
				checkedTracks++;
				LogWriter.Info(String.Format("{0}/{1} Rechecking price on [{2}][{3}]..", checkedTracks, shortlist.Count, track.Artist, track.Title) );
				
				DLL_TrackPrice currentCheapest = _datasourceManager.GetCheapestAccuratePrice(track, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode, false);

				// Sentinel used when there is no current cheapest price or its datasource is gone,
				// so any found price beats it.
				double currentLowestAccurate = 99999;
				if( currentCheapest != null )
					{
					TrackDatasource currentDatasource = _datasourceManager.GetRegisteredDatasourceByName(currentCheapest.Source);
					if (currentDatasource != null)
						{
						// Accurate prices are built by the datasource that owns the price, using
						// the preferred format and currency, so prices from different sources can
						// be compared.
						currentLowestAccurate = currentDatasource.BuildAccuratePrice(currentCheapest, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode);

						LogWriter.Debug("CurrentCheapest[" + currentCheapest.Source + ", " + currentLowestAccurate + "]");
						}
					else
						{
						LogWriter.Warn( String.Format("Datasource[{0}] missing when rechecking prices", currentCheapest.Source) );
						}
					}

				DLL_TrackPrice cheapestPrice = null;
				TrackDatasource cheapestDatasource = null;

				// A track no longer in the live shortlist is skipped entirely, and its progress
				// share is never added.
				DLL_Track shortlistTrack = _shortlistManager.GetTrackListItemThatMatches(track);
				if (shortlistTrack != null)
					{
					// The datasource list is fetched again here rather than reusing the earlier
					// list.
					foreach (TrackDatasource datasource in _datasourceManager.GetRegisteredDatasourcesForRecheckingPrices(true))
						{
						LogWriter.Info("Checking prices at [" +datasource.GetName() +"]");
						DLL_Track foundTrack;
						try
							{
							// A fetch exception is treated the same as no match: a Warning for
							// this datasource, then the next one.
							foundTrack = datasource.SearchRecheckPricesTrackData(track, _appSettings.VoteForUnavailableTracks);
							}
						catch (ContentFetchException)
							{
							foundTrack = null;
							}
						
						JobActionResult jobActionResult = JobActionResult.Warning;
						if (foundTrack != null)
							{

							foreach (DLL_TrackPrice foundPrice in foundTrack.Prices)
								{
								track.AddPrice(foundPrice);
								shortlistTrack.AddPrice(foundPrice);

								LogWriter.Debug(String.Format("Checked [{0}] Base[{1}] Accurate[{2}]..", foundPrice.Source, foundPrice.Price, _datasourceManager.GetRegisteredDatasourceByName(foundPrice.Source).BuildAccuratePrice(foundPrice, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode) ));
								
								// Any price below the current lowest marks this datasource as
								// cheaper. The threshold is not lowered, so the last qualifying
								// price is the one logged.
								if (datasource.BuildAccuratePrice(foundPrice, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode) < currentLowestAccurate )
									{
									cheapestPrice = foundPrice;
									cheapestDatasource = datasource;
									jobActionResult = JobActionResult.Success;
									}
								}

							// Only the first source and first genre of the found track are merged
							// in.
							track.AddSource(foundTrack.Sources[0].Source, foundTrack.Sources[0].URL);
							shortlistTrack.AddSource(foundTrack.Sources[0].Source, foundTrack.Sources[0].URL);

							if( foundTrack.Genres.Count > 0 )
								{
								Utils.AddGenreToTrack(track, foundTrack.Genres[0]);
								Utils.AddGenreToTrack(shortlistTrack, foundTrack.Genres[0]);
								}

							// If current item does not have coverURL but foundTrack does, update current item
							if (!String.IsNullOrEmpty(foundTrack.CoverURL) && String.IsNullOrEmpty(shortlistTrack.CoverURL))
								{
								shortlistTrack.CoverURL = foundTrack.CoverURL;
								track.CoverURL = foundTrack.CoverURL;
								}

							// BPM is overwritten whenever the found value is positive and differs.
							if( foundTrack.Bpm > 0 && !shortlistTrack.Bpm.Equals(foundTrack.Bpm) )
								{
								shortlistTrack.Bpm = foundTrack.Bpm;
								track.Bpm = foundTrack.Bpm;
								}


							// The live item is saved after each datasource that found a match, and
							// listed once for auto sync.
							_dataAccessManager.UpdateTrackInList(shortlistTrack, TrackListType.Shortlist, "RecheckPrices");

							if (!tracksToUpdate.Contains(shortlistTrack))
								{
								tracksToUpdate.Add(shortlistTrack);
								}
							}
						else
							{
							LogWriter.Debug("Checked [" + datasource.GetName() + "] NO trackdata found");
							jobActionResult = JobActionResult.Warning;
							}

						progress += incrementAmount;

						if (RecheckPricesProgressEvent != null)
							{
							RecheckPricesProgressEvent((int)progress, jobActionResult);
							}

						// if the job needs cancelling
						if (BackgroundJobManager.StopIsPending())
							{
							break;
							}
						} // next datasource


					if (cheapestPrice != null)
						{
						LogWriter.Info("Cheaper price found ["+cheapestPrice.Source +", "+cheapestDatasource.BuildAccuratePrice(cheapestPrice, _appSettings.bPreferredFormatIsLossless, _appSettings.CurrencyCode)+"]");
						}
					else
						{
						LogWriter.Info("No cheaper price found");
						}

					// if the job needs cancelling
					if (BackgroundJobManager.StopIsPending())
						{
						break;
						}

					// Now remove any prices that do not define a format (These may be the old style spotify prices we dont need anymore)
					List<DLL_TrackPrice> pricesWithoutFormats = new List<DLL_TrackPrice>();
					foreach(DLL_TrackPrice price in track.Prices)
						{
						if (String.IsNullOrEmpty(price.Format))
							{
							pricesWithoutFormats.Add(price);
							}
						}

					// Prices without a format are dropped from the cloned track only when at least
					// one formatted price remains. If every price lacks a format, they are all
					// kept.
					if (track.Prices.Count > pricesWithoutFormats.Count)
						{
						foreach (DLL_TrackPrice price in pricesWithoutFormats)
							{
							track.Prices.Remove(price);
							}

						_dataAccessManager.UpdateTrackInList(track, TrackListType.Shortlist, "RecheckPrices");
						}
					}
				}

			// The recheck action is recorded only when not cancelled, but auto sync gets the
			// updated tracks either way.
			if (!BackgroundJobManager.StopIsPending())
				{
				ActionManager.SaveRecheckPricesAction();
				}
			
			AutoSyncManager.RecordTracksUpdatedInList(tracksToUpdate, TrackListType.Shortlist);

			BackgroundJobManager.ShowJobFinished();
			BackgroundJobManager.Pause();
			BackgroundJobManager.CleanupJob();

			LogWriter.Debug("Finished RecheckPrices()");
			}

		#endregion

		//****************************************************************************************************************
		#region Playback methods

		public void PlayPreviousPlaylistTrack()
			{
			// Going back always turns on continuous play and makes the playlist the active list.
			_playlistManager.PlayPreviousTrack();
			SetContinuousPlay(_playlistManager.GetPlayer(), true);
			SetActiveTrackList(TrackListType.Playlist);
			}

		//------------------------------------------------------------------------
		public DLL_Track GetPlayingPlaylistTrack()
			{
			return _playlistManager.GetPlayingTrack();
			}

		//------------------------------------------------------------------------
		public DLL_Track GetPlayingShortlistTrack()
			{
			return _shortlistManager.GetPlayingTrack();
			}

		//------------------------------------------------------------------------
		public void PlayNextPlaylistTrack()
			{
			LogWriter.Debug("Playing the NextPlaylistTrack");

			// A track that failed to play on the last attempt is not marked as listened, and the
			// flag is cleared so only that one skip is affected.
			bool markAsListened = true;
			if (_trackFailedToPlay)
				{
				LogWriter.Debug("Previous track failed to play so not marking it as listened");
				markAsListened = false;
				_trackFailedToPlay = false;
				}

			// The stored setting is passed as the second argument, and the value returned for the
			// key is cast to bool.
			bool dontStream = (bool)LockedAppSettingManager.GetAppSetting("DontStreamPlayback", _appSettings.DontStreamPlayback);
			// On failure the flag is set and the method calls itself to try the following track.
			// That call sees the flag and so does not mark the failed track as listened.
			if (!_playlistManager.PlayNextTrack(IsFastListenEnabled(), false, _appSettings.bMediaPlayerSkipTracksBySameArtist, _appSettings.bMediaPlayerSkipMixesOfSameTrack, dontStream, markAsListened))
				{
				_trackFailedToPlay = true;
				ShowPlaybackResolveError();
				PlayNextPlaylistTrack();
				}

			// Runs at every level of the retry, after the inner call has already finished its own
			// change.
			FinishPlaylistTrackChange();
			}

		//------------------------------------------------------------------------
		public void PlayNextArtistPlaylistTrack()
			{
			bool ignoreArtist = _appSettings.IgnoreArtistWhenSkipping;
			LogWriter.Debug(String.Format("Playing the NextArtistPlaylistTrack &Ignoring[{0}]", ignoreArtist));

			// When the setting is on, the playing track's artist is added as an exclude filter
			// before skipping, so that artist is filtered out.
			if (ignoreArtist && _playlistManager.GetPlayingTrack() != null)
				{
				string artist = _playlistManager.GetPlayingTrack().Artist;
				if (!String.IsNullOrEmpty(artist))
					{
					AddFilter(new DLL_Filter("artist", "exclude", artist, "contains"));
					}
				}

			bool markAsListened = true;
			if (_trackFailedToPlay)
				{
				LogWriter.Debug("Previous track failed to play so not marking it as listened");
				markAsListened = false;
				_trackFailedToPlay = false;
				}

			bool dontStream = (bool)LockedAppSettingManager.GetAppSetting("DontStreamPlayback", _appSettings.DontStreamPlayback);
			// Passes true where the plain skip passes the same-artist setting. A failure falls
			// back to the plain PlayNextPlaylistTrack, not to another artist skip.
			if (!_playlistManager.PlayNextTrack(true, false, true, _appSettings.bMediaPlayerSkipMixesOfSameTrack, dontStream, markAsListened))
				{
				_trackFailedToPlay = true;
				ShowPlaybackResolveError();
				PlayNextPlaylistTrack();
				}

			FinishPlaylistTrackChange();
			}

		//------------------------------------------------------------------------
		public void PlayNextLabelPlaylistTrack()
			{
			bool ignoreLabel = _appSettings.IgnoreLabelWhenSkipping;
			LogWriter.Debug(String.Format("Playing the NextLabelPlaylistTrack &Ignoring[{0}]", ignoreLabel));

			// Same as the artist skip but with the publishing label. The exclude filter is added
			// only when the label is not empty.
			if (ignoreLabel && _playlistManager.GetPlayingTrack() != null)
				{
				string label = _playlistManager.GetPlayingTrack().PublishingLabel;
				if (!String.IsNullOrEmpty(label))
					{
					AddFilter(new DLL_Filter("label", "exclude", label, "contains"));
					}
				}

			bool markAsListened = true;
			if (_trackFailedToPlay)
				{
				LogWriter.Debug("Previous track failed to play so not marking it as listened");
				markAsListened = false;
				_trackFailedToPlay = false;
				}

			bool dontStream = (bool)LockedAppSettingManager.GetAppSetting("DontStreamPlayback", _appSettings.DontStreamPlayback);
			// The second and third flags are swapped compared with the artist skip. A failure
			// falls back to the plain next track.
			if (!_playlistManager.PlayNextTrack(true, true, false, _appSettings.bMediaPlayerSkipMixesOfSameTrack, dontStream, markAsListened))
				{
				_trackFailedToPlay = true;
				ShowPlaybackResolveError();
				PlayNextPlaylistTrack();
				}

			FinishPlaylistTrackChange();
			}

		//------------------------------------------------------------------------
		private void ShowPlaybackResolveError()
			{
			// Shown only when the setting is on and the playing track's preview URL still needs
			// resolving.
			if (_appSettings.bShowMessageOnPlaybackErrors && _playlistManager.GetPlayingTrack() != null && DatasourceManager.UrlNeedsResolving(_playlistManager.GetPlayingTrack().GetPreviewURL()))
				{
				RaiseShowMessageEvent("Player Error", "The preview URL could not be resolved from it's source []. The source is a broken link.", MessageType.Error, MessageButtons.OK);
				}
			}

		//------------------------------------------------------------------------
		private void FinishPlaylistTrackChange()
			{
			// Every next-track path ends here, so continuous play and the active list are set the
			// same way each time.
			SetContinuousPlay(_playlistManager.GetPlayer(), true);
			SetActiveTrackList(TrackListType.Playlist);

			// The buffering message flag is reset only for a preloaded track that played, when the
			// streaming warning setting is on.
			if (!_trackFailedToPlay && _playlistManager.GetPlayingTrack() != null && _playlistManager.GetPlayingTrack().IsPreloaded() && (bool)LockedAppSettingManager.GetAppSetting("bWarnOnStreamingPlayback", _appSettings.bWarnOnStreamingPlayback))
				{
				_bufferingMessageShown = false;
				}
			}

		#endregion
		}
	}
