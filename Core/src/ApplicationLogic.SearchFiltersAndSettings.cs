/*
 * Runs track searches across the registered datasources, manages followed labels and other filters
 * through the filter manager, and reads and writes the user settings behind fetching, proxies,
 * cover art, storage migration and fast-listen timing. SearchForTracks records the action and
 * queues BackgroundTrackSearch on the shared BackgroundJobManager. That job queries each source in
 * turn, narrows and caps the results, adds them to the playlist and raises progress events. It
 * stops when every source is done, when the result or tracklist limit is reached, or when a stop
 * is requested. Filter edits go through FilterManager, and all of them except SetFilters and
 * RemoveAllFilters persist at once. Settings setters change the shared _appSettings object, and
 * only some of them call SaveApplicationSettings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using APICommon.Common;
using ICSharpCode.SharpZipLib.Zip;
using log4net;
using Core.SyncLogic;
using Core.AutoSync;
using Newtonsoft.Json.Linq;
using Core.ActionTracking;
using APICommon;


namespace Core
{
	public partial class ApplicationLogic
	{
        /// <summary>
        /// Returns the value of every include filter whose key is "label", in the order
        /// FilterManager gives them. Labels added through FollowPublishingLabel appear, and so does
        /// any other include label filter.
        /// </summary>
        public List<string> GetFollowedPublishingLabels()
        {
            List<string> publishingLabels = new List<string>();

            List<DLL_Filter> foundLabelFilters =  _filterManager.GetIncludeFiltersByKey("label");
            foreach(DLL_Filter labelFilter in foundLabelFilters)
            {
                publishingLabels.Add(labelFilter.Value);
            }

            return publishingLabels;
        }

        /// <summary>
        /// Adds an include filter on the label key, using the trimmed name and the match type
        /// "contains". AddFilter persists it straight away. Whitespace-only names are ignored.
        /// </summary>
        public void FollowPublishingLabel(string publishingLabelName)
        {
            if (FollowNameIsValid(publishingLabelName))
            {
                AddFilter(new DLL_Filter("label", "include", publishingLabelName.Trim(), "contains"));
            }
        }

        /// <summary>
        /// Builds the same label/include/contains filter with the trimmed name that
        /// FollowPublishingLabel adds, and hands it to RemoveFilters, which also persists the
        /// change.
        /// </summary>
        public void UnFollowPublishingLabel(string publishingLabelName)
        {
            if (FollowNameIsValid(publishingLabelName))
            {
                RemoveFilters(new List<DLL_Filter>() { new DLL_Filter("label", "include", publishingLabelName.Trim(), "contains") });
            }
        }

        public static bool FollowNameIsValid(string followName)
        {
            // Trims before testing, so a name made only of spaces counts as invalid.
            return !string.IsNullOrEmpty(followName.Trim());
        }

        /// <summary>
        /// Delegates to the datasource manager, which builds the link for the given track source.
        /// </summary>
        public string BuildSeeItOnURL(DLL_TrackSource trackSource)
        {
            return _datasourceManager.BuildSeeItOnURL(trackSource);
        }

        public CustomFindItOnLink[] GetCustomFindItOnLinks()
        {
            // ToArray hands out a new array, so callers cannot add or remove entries in the
            // underlying collection.
            return _customFindItOnLinks.ToArray();
        }

        #region Track Search
        
		/// <summary>
		/// Returns false and does nothing when a background job is already running. Otherwise it
		/// records a search action and calls DoSearchForTracks, which queues the work and returns
		/// at once. A true result means the search was started, not that it has finished.
		/// </summary>
		public bool SearchForTracks(SearchCriteria searchCriteria)
        {
			if(!BackgroundJobManager.IsProcessing(true))
            {
                ActionManager.SaveSearchAction();
                return DoSearchForTracks(searchCriteria, true);
            }

            return false;
        }

        private bool DoSearchForTracks(SearchCriteria searchCriteria, bool isTrueSearch)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                // Builds the job label from whichever criteria are set. For artist "A" and label
                // "L" it reads: Searching for artist "A" label "L"..
                string extra = "";
                if(!String.IsNullOrEmpty(searchCriteria.Artist))
                {
                    extra += " artist \"" + searchCriteria.Artist + "\"";
                }

                if (!String.IsNullOrEmpty(searchCriteria.Title))
                {
                    extra += " title \"" + searchCriteria.Title + "\"";
                }

                if (!String.IsNullOrEmpty(searchCriteria.Label))
                {
                    extra += " label \"" + searchCriteria.Label + "\"";
                }

                LogWriter.Debug("Start TrackSearch()");
                // The lambda captures searchCriteria and isTrueSearch, so the background job works
                // on the same criteria object the caller passed in.
                BackgroundJobManager.StartJob(() => BackgroundTrackSearch(searchCriteria, isTrueSearch), "Searching for" + extra + "..");
                return true;
            }
            return false;
        }

        #endregion

        #region Application Startup Checks
        public void StartupChecks()
        {
            //check exchange rate refresh date
            DateTime refreshDate = CurrencyManager.ExchangeRatesLastRefreshed(_appSettings.CurrencyCode);
            LogWriter.Info("Exchange Rates Last Refreshed [" + refreshDate + "]");
            // Warns when the last refresh plus ExchangeRateStaleThesholdDays is at or before now.
            // With a threshold of 7 days, a refresh made 7 or more days ago triggers the warning.
            // DateTime.MinValue marks rates that were never refreshed, and that case gets its own
            // wording.
            if (refreshDate.AddDays(ExchangeRateStaleThesholdDays) <= DateTime.Now)
            {
                if (refreshDate != DateTime.MinValue)
                {
                    RaiseShowMessageEvent("Warning", "The exchange rates for your currency have not been refreshed since " + refreshDate.ToLongDateString() +
                        " and need to be refreshed. The older your exchange rates become the more inaccurate prices may be.\n\nIf this problem continues please contact support at support@vendor-help.example"
                        , MessageType.Warning, MessageButtons.OK);
                }
                else
                {
                    RaiseShowMessageEvent("Warning", "The exchange rates for your currency have not yet been refreshed and need to be refreshed. The older your exchange rates become the more inaccurate prices may be.\n\nIf this problem continues please contact support at support@vendor-help.example"
                        , MessageType.Warning, MessageButtons.OK);
                }
            }
        }
        #endregion

        internal void RaisePreloadsChangedEvent()
        {
            // The null checks in these raisers let them run when nothing is subscribed. Without
            // them, invoking an event that has no handlers would throw NullReferenceException.
            if(PreloadsChangedEvent != null)
            {
                PreloadsChangedEvent();
            }            
        }

        internal void RaiseOpenWebDialogEvent(WebDialog.WebDialogSpec webDialogSpec)
        {
            if(OpenWebDialogEvent != null)
            {
                OpenWebDialogEvent(webDialogSpec);
            }
        }

        internal void RaiseShowNotificationMessageEvent(NotificationMessage messageType, string message)
        {
            if(ShowNotificationMessageEvent != null)
            {
                ShowNotificationMessageEvent(messageType, message);
            }
        }

        internal MessageResult RaiseShowMessageEvent(string title, string message, MessageType messageType, MessageButtons messageButtons)
        {
            // With no subscriber nobody can answer, so the method reports Cancel. Callers reading
            // the result see this as the user declining.
            if (ShowMessageEvent == null)
            {
                return MessageResult.Cancel;
            }
            return ShowMessageEvent(title, message, messageType, messageButtons);
        }

        #region Private - Track Search

        private void BackgroundTrackSearch(SearchCriteria searchCriteria, bool isTrueSearch)
        {
            bool cancelled = false;

            // The source list is fetched twice: here for the count used in the progress step, and
            // again below for the loop. With 4 sources each step adds 25, giving progress 25, 50,
            // 75 and 100.
            int searchableDatasourcesCount = _datasourceManager.GetRegisteredDatasourcesForSearching().Count;

            if (searchableDatasourcesCount > 0)
            {
                double percentComplete = 0;
                double stepToIncrement = 100d / searchableDatasourcesCount;
                int tracksFoundSoFar = 0;

                List<TrackDatasource> sources_lt = _datasourceManager.GetRegisteredDatasourcesForSearching();
                int sourcesProcessed = 0;
                foreach (TrackDatasource source in sources_lt)
                {
                    sourcesProcessed++;

                    // Stops before querying a source once the playlist already holds
                    // MaxTracklistItems tracks. Progress is forced to 100 so the UI completes.
                    // This path does not mark the search as cancelled.
                    if(_playlistManager.GetTrackList().Count >= MaxTracklistItems)
                    {
                        ReportMaxTracksLimitReached(TrackListType.Playlist);
                        //also need to update progress back to 100
                        RaiseSearchTracksProgressEvent(100, 0);
                        break;
                    }

                    List<DLL_Track> tracks = new List<DLL_Track>();
                    // A ContentFetchException from one source leaves tracks as the empty list. The
                    // loop still reports progress for that source and moves on. Other exception
                    // types are not caught here.
                    try
                    {
                        tracks = source.SearchTrackData(searchCriteria);
                    }
                    catch (ContentFetchException)
                    {
                        //No need to abort all datasources just because one fails
                    }

					int newTracks = 0;
                    List<DLL_Track> filteredTracks = new List<DLL_Track>();
                    foreach (DLL_Track foundTrack in tracks)
                    {
                        // Local filtering applies only when exactly one criterion is set. Each
                        // test passes automatically when its own field is empty or when any other
                        // field is set. With only Artist "abc", a track by "The ABC Band" is kept
                        // and one by "XYZ" is dropped. With Artist and Title both set, every track
                        // the source returned is kept. Matching is a case-insensitive substring
                        // test done through ToLower.
                        if ((String.IsNullOrEmpty(searchCriteria.Artist) || !String.IsNullOrEmpty(searchCriteria.Title) || !String.IsNullOrEmpty(searchCriteria.Label))
                            || foundTrack.Artist.ToLower().Contains(searchCriteria.Artist.ToLower()))
                        {
                            if ((String.IsNullOrEmpty(searchCriteria.Title) || !String.IsNullOrEmpty(searchCriteria.Artist) || !String.IsNullOrEmpty(searchCriteria.Label))
                                || foundTrack.Title.ToLower().Contains(searchCriteria.Title.ToLower()))
                            {
                                if ((String.IsNullOrEmpty(searchCriteria.Label) || !String.IsNullOrEmpty(searchCriteria.Artist) || !String.IsNullOrEmpty(searchCriteria.Title))
                                    || foundTrack.PublishingLabel.ToLower().Contains(searchCriteria.Label.ToLower()))
                                {
                                    filteredTracks.Add(foundTrack);
                                }
                            }
                        }
                    }
                    tracks = filteredTracks;


                    //Remove extra tracks if we've passed the max result limit
                    while (tracksFoundSoFar + tracks.Count > MaxSearchResults)
                    {
                        // Trims from the end until this batch fits the limit. With a limit of 100,
                        // 95 found so far and 10 in the batch, the last 5 are removed.
                        // tracks.Count shrinks on each pass, so the loop ends once the sum reaches
                        // the limit.
                        tracks.Remove(tracks[tracks.Count - 1]);
                    }

                    if (tracks.Count > 0)
                    {
                        // tracksFoundSoFar grows by the size of the list
                        // AddOrUpdateTracksToPlaylist returns, not by the batch size. The skip
                        // buffer is recalculated before listeners hear about the added tracks.
                        List<DLL_Track> newTracksList = AddOrUpdateTracksToPlaylist(tracks, true);

						newTracks = newTracksList.Count;
                        tracksFoundSoFar += newTracks;
						RecalculatePlaylistSkipBuffer();

                        RaiseTracksAddedToPlaylistEvent(newTracksList);
                    }

                    // Reaching the limit asks the job manager to stop. When StopIsPending then
                    // reports true, the loop ends. Because tracksFoundSoFar is not below the
                    // limit, the run is recorded as finished rather than cancelled.
                    if (tracksFoundSoFar >= MaxSearchResults)
                    {
                        BackgroundJobManager.MarkToStop();
                    }

                    percentComplete += stepToIncrement;
                    RaiseSearchTracksProgressEvent((int)percentComplete, newTracks);

                    // DoJobFrameUpdate receives the total source count and the number processed so
                    // far. The job frame therefore tracks completed sources separately from the
                    // search progress event.
                    DoJobFrameUpdate(null, JobProgressHelper.CalculatePercentCompleteForCurrentTask(sources_lt.Count(), sourcesProcessed), JobActionResult.Success, true);

                    // A pending stop ends the loop. It counts as a cancellation only when fewer
                    // than MaxSearchResults tracks were found, that is, when the result limit was
                    // not the reason for stopping.
                    if (BackgroundJobManager.StopIsPending())
                    {
                        if (tracksFoundSoFar < MaxSearchResults)
                        {
                            //Record as cancelled since wasnt cancelled by hitting max tracks cancel button
                            cancelled = true;
                        }

                        RaiseSearchTracksProgressEvent(100, 0);
                        break;
                    }
                }
            }
            else
            {
                //No need to actually do search as there are no sources supplying tracks
                RaiseSearchTracksProgressEvent(100, 0);
            }

            // Job cleanup runs on every path, including the no-source path and the early breaks,
            // before the outcome is recorded.
            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.CleanupJob();

            LogWriter.Debug("Finished TrackSearch()");

            // isTrueSearch chooses between the search records and the get records, so the same job
            // serves both kinds of run.
            if (cancelled)
            {
                if (isTrueSearch)
                {
                    ActionManager.SaveSearchCancelledAction();
                }
                else
                {
                    ActionManager.SaveGetCancelledAction();
                }
                
            }
            else
            {
                if (isTrueSearch)
                {
                    ActionManager.SaveSearchFinishedAction();
                }
                else
                {
                    ActionManager.SaveGetFinishedAction();
                }
                
            }
        }

        
        #endregion



        
        #region Refresh Exchange Rates
        /// <summary>
        /// Refresh the exchange rates for the current currency.
        /// </summary>
        public void RefreshExchangeRates()
        {
            CurrencyManager.RefreshExchangeRates(_appSettings.CurrencyCode, false);
        }
        #endregion

        /// <summary>
        /// Passes the stored country code to the datasources through the datasource manager.
        /// </summary>
        public void SetupGeoLocation()
        {
            _datasourceManager.SetGeoLocationOnDatasources(_appSettings.GeoLocationCountryCode);
        }
        
        public void SetupProxy()
        {
            if (_appSettings.UseProxy)
            {
                // Setup proxy server details
                try
                {
                    // The value returned by StringHelper.EnsureUrlHasHttpProtocol replaces the
                    // stored address before the Uri is built, so later saves keep that form.
                    _appSettings.ProxyAddress = StringHelper.EnsureUrlHasHttpProtocol(_appSettings.ProxyAddress);
                    Uri newUri = new Uri(_appSettings.ProxyAddress);
                    // The false argument is bypassOnLocal, so local addresses are sent through the
                    // proxy too.
                    WebProxy proxyObject = new WebProxy(newUri, false);
                    LogWriter.Info("Setting proxy URL[" + _appSettings.ProxyAddress + "]");
                    
                    // Setup proxy user name and password
                    if (_appSettings.ProxyUsername != null && !_appSettings.ProxyUsername.Equals(""))
                    {
                        proxyObject.Credentials = new System.Net.NetworkCredential(_appSettings.ProxyUsername, _appSettings.ProxyPassword);
                        // Only the password length is logged, as a row of asterisks of the same
                        // length.
                        LogWriter.Info("Adding credentials to proxy Username[" + _appSettings.ProxyUsername + "] Password[" + new String('*', _appSettings.ProxyPassword.Length) + "]");
                    }

                    // The content fetcher and the API utilities get the same proxy object, so both
                    // request paths use one setting.
                    ContentFetcher.SetProxy(proxyObject);

                    APICommon.ApiUtils.SetProxy(proxyObject);
                }
                catch (Exception e)
                {
                    // Any failure is logged and swallowed, for example a UriFormatException from
                    // the Uri constructor on a malformed address. If the failure happens before
                    // the SetProxy calls, neither is given a new proxy.
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed setting up proxy for address[" + _appSettings.ProxyAddress + "]"));
                }
            }
            else
            {
                // With the proxy turned off, null is handed to both in place of a proxy.
                ContentFetcher.SetProxy(null);
                APICommon.ApiUtils.SetProxy(null);
            }
        }

        #region Private - Download Cover Art
        /// <summary>
        /// Download the cover art for the specified DLL_Track
        /// </summary>
        /// <returns>Returns filename only of downloaded covert art</returns>
        public string DownloadCoverArt(DLL_Track track)
        {
            // Returns null when the track has no cover URL, when the directory can't be created,
            // or when any step throws. In the last case the user is also shown an error.
            if (!String.IsNullOrEmpty(track.CoverURL))
            {
                try
                {
                    if(!Utils.EnsureDirectoryExists(_envSettings.CoverArtDirectory))
                    {
                        //if doesnt exist and cant be created leave function
                        return null;
                    }

                    string filepath = Path.Combine(_envSettings.CoverArtDirectory, StringHelper.MakeCoverArtFilename(track));

                    // A file saved earlier under the same base name, with any extension the helper
                    // checks, is reused instead of being downloaded again.
                    string foundFile = Utils.FindCoverArtFileUsingDifferentExtentions(filepath);
                    if (! string.IsNullOrEmpty(foundFile))
                    {
                        return foundFile;
                    }

                    // The datasource manager performs the download and supplies the file name that
                    // is returned.
                    string downloadedFileName = _datasourceManager.DownloadCoverArt(track, filepath);

                    return downloadedFileName;
                }
                catch (Exception e)
                {
                    RaiseShowMessageEvent("Error", "Failed downloading cover art", MessageType.Error, MessageButtons.OK);
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed downloading cover art"));

                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike DownloadCoverArt, this always downloads: it fetches from overrideUrl through
        /// ContentFetcher directly and never checks for an existing file. It builds the same path
        /// from the track, so the result lands under that track's cover art name.
        /// </summary>
        public string DownloadCoverArtFromURL(DLL_Track track, string overrideUrl)
        {
            try
            {
                if (!Utils.EnsureDirectoryExists(_envSettings.CoverArtDirectory))
                {
                    //if doesnt exist and cant be created leave function
                    return null;
                }

                string filepath = Path.Combine(_envSettings.CoverArtDirectory, StringHelper.MakeCoverArtFilename(track));

                return ContentFetcher.DownloadCoverArtFromURL(overrideUrl, filepath);
            }
            catch (Exception e)
            {
                RaiseShowMessageEvent("Error", "Failed downloading cover art from specific URL", MessageType.Error, MessageButtons.OK);
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed downloading cover art from specific URL[" + overrideUrl + "]"));

                return null;
            }
        }
        #endregion

        #region Get WhatsNew Text
        /// <summary>
        /// With checkVersion false, the file is loaded whenever it exists. With checkVersion true,
        /// it is loaded only when the application has run before and either no last version is
        /// stored or the running version is greater. For a stored "1.2.0" and a running 1.3.0 the
        /// file is read; for 1.3.0 against 1.3.0 it is not. An empty string means there is no text
        /// to show.
        /// </summary>
        public string GetWhatsNewText(bool hasApplicationRunBefore, bool checkVersion)
        {
            string whatsNewText = "";

            Version thisVersion = GetCodeVersion();
            LogWriter.Debug("Checking whether current version [" + thisVersion + "] is an update");
            if (!checkVersion || hasApplicationRunBefore == true)
            {
                if (!checkVersion || _appSettings.LastActiveVersion == null || _appSettings.LastActiveVersion.Equals("")
                        || thisVersion.CompareTo((StringHelper.ConvertVersionString(_appSettings.LastActiveVersion))) > 0)
                {
                    if (checkVersion)
                    {
                        LogWriter.Debug("Version is an update so trying to get what news text from file [" + ConfigurationHelper.WhatsNewFilePath + "]");
                    }

                    if (File.Exists(ConfigurationHelper.WhatsNewFilePath))
                    {
                        LogWriter.Debug("File exists so attempting to load");
                        whatsNewText = StringHelper.LoadFileIntoString(ConfigurationHelper.WhatsNewFilePath);
                    }
                    else
                    {
                        LogWriter.Debug("File DOESNT exist so skipping load");
                    }

                }
                else
                {
                    LogWriter.Debug("Version is NOT an update");
                }
            }
            else
            {
                LogWriter.Debug("Application hasn't been run before so cannot be an update");
            }

            // This runs on every call, whichever branch was taken. The stored last version moves
            // to PreviousVersion and the running version is saved. A second checked call in the
            // same version therefore returns empty and leaves PreviousVersion equal to the current
            // version.
            _appSettings.PreviousVersion = _appSettings.LastActiveVersion;
            _appSettings.LastActiveVersion = thisVersion.ToString();
            SaveApplicationSettings();

            return whatsNewText;
        }
        #endregion

        public string GetCurrentTracklistSortKey()
        {
            return _appSettings.sSortKey;
        }

        public string GetCurrentTracklistSortOrder()
        {
            return _appSettings.sSortOrder;
        }

        /// <summary>
        /// Delegates to the storage migrator's own check.
        /// </summary>
        public bool StorageMigrationRequired()
        {
            return _storageMigrator.MigrationRequired();
        }

        public void StartBackgroundMigrateStorage()
        {
            // Starts only when no background job is running. The empty string is the job label.
            if (!BackgroundJobManager.IsProcessing(true))
            {
                BackgroundJobManager.StartJob(MigrateStorage, "");
            }
            else
            {
                LogWriter.Debug("Background Job Manager reports BUSY");
            }
        }

        private void MigrateStorage()
        {
            // Each completed migration step adds 100 divided by the total step count, so 4 steps
            // give 25 each. A total of zero gives positive infinity, because this is double
            // division.
            _foregoundJobProgressBarStep = 100d / _storageMigrator.GetTotalMigrationSteps();

            _storageMigrator.MigrateStorage();
            
            BackgroundJobManager.ShowJobFinished();
            BackgroundJobManager.Pause();
            BackgroundJobManager.CleanupJob();

            // The migration moves the stored data, so settings, fetch times, suppressed genres,
            // datasource settings, filters and the track list are all reloaded afterwards.
            // _appSettings is replaced with a new object, so any reference obtained earlier
            // through GetApplicationSettings still points at the old settings.
            _appSettings = _dataAccessManager.LoadApplicationSettings();
            _datasourceManager.ReloadLastFetchTimes();
            _datasourceManager.ReloadSupressedGenres();
            _datasourceManager.ReloadDatasourceSettings();

            _filterManager.ReloadFilters();

			LoadTrackListData();
        }


        public void SetFilters(List<DLL_Filter> filters)
        {
            // Replaces every filter by removing all of them and then adding the new ones. This
            // method does not call Persist, so the change is saved only by a later PersistFilters
            // or by another filter call that persists.
            _filterManager.RemoveFilters(true);
			_filterManager.AddFilters(filters, true);
        }

        /// <summary>
        /// Exposes the shared FilterManager to code in the same assembly.
        /// </summary>
        internal FilterManager GetFilterManager()
        {
            return _filterManager;
        }

        public void PersistFilters()
        {
            _filterManager.Persist();
        }
        #region Private - Filters
        /// <summary>
        /// Compares current and new filters on Key and Value only, using case-sensitive string
        /// equality. Current filters with no match are removed. New filters with a match go to
        /// UpdateFilters, so their other fields can change. Unmatched new filters are added. For
        /// current label:A and label:B against new label:B and artist:C, A is removed, B is updated
        /// and C is added. The groups are applied in the order remove, update, add, and each call
        /// persists.
        /// </summary>
        public void RebuildFilters(List<DLL_Filter> newFilters)
        {
            List<DLL_Filter> removeFilters = new List<DLL_Filter>();
            List<DLL_Filter> updateFilters = new List<DLL_Filter>();
            List<DLL_Filter> addFilters = new List<DLL_Filter>();

            List<DLL_Filter> currentFilters = GetFilters().ToList();
            
            //Remove
            foreach (DLL_Filter currentFilter in currentFilters)
            {
                bool found = false;
                foreach(DLL_Filter newFilter in newFilters)
                {
                    if(newFilter.Key.Equals(currentFilter.Key) && newFilter.Value.Equals(currentFilter.Value))
                    {
                        found = true;
                        break;
                    }
                }

                if(! found)
                {
                    removeFilters.Add(currentFilter);
                }
            }

            //update or add filters
            foreach (DLL_Filter newFilter in newFilters)
            {
                bool found = false;
                foreach (DLL_Filter currentFilter in currentFilters)
                {
                    if (currentFilter.Key.Equals(newFilter.Key) && currentFilter.Value.Equals(newFilter.Value))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    addFilters.Add(newFilter);
                }
                else
                {
                    updateFilters.Add(newFilter);
                }
            }
        
            if(removeFilters.Count > 0)
            {
                RemoveFilters(removeFilters);
            }

            if(updateFilters.Count > 0)
            {
                UpdateFilters(updateFilters);
            }

            if (addFilters.Count > 0)
            {
                AddFilters(addFilters);
            }
        }
        #endregion
		#region Private - Migrate Storage Location
		public void MigrateStorageProgressUpdate(int stepsCompleted)
		{
			// Adds the step size set in MigrateStorage, times the steps just completed, then shows
			// the running total truncated to int. The progress accumulates across calls, so each
			// call passes only the steps finished since the previous call.
			_foregroundJobProgress = _foregroundJobProgress + (_foregoundJobProgressBarStep * stepsCompleted);
			BackgroundJobManager.UpdateGUIForJobState("Migrating storage..", (int)_foregroundJobProgress, false);
		}
        #endregion

        internal void RaiseSearchTracksProgressEvent(int progress, int newTrackCount)
        {
            if (SearchTracksProgressEvent != null)
            {
                SearchTracksProgressEvent(progress, newTrackCount);
            }
        }


        
        
        /// <summary>
        /// Being static, this method raises a static event that is shared by every ApplicationLogic
        /// instance.
        /// </summary>
        internal static void RaiseUpdateJobLabelEvent(String message)
        {
            if (UpdateJobLabelEvent != null)
            {
                UpdateJobLabelEvent(message);
            }
        }

        #region Bind GUI Filter Handlers
        /// <summary>
        /// Each call adds the handlers again. Multicast delegates keep duplicates, so binding the
        /// same handlers twice makes them run twice per event.
        /// </summary>
        public void BindGUIFilterHandlers(FilterManager.FilterStartEventHandler filterStartHandler, FilterManager.FilterProgressEventHandler filterProgressHandler, FilterManager.FilterFinishedEventHandler filterFinishedHandler)
        {
            _filterManager.FilterStartEvent += filterStartHandler;
            _filterManager.FilterProgressEvent += filterProgressHandler;
            _filterManager.FilterFinishedEvent += filterFinishedHandler;
        }
        #endregion

        #region Get/Set ApplicationSettings
        public DLL_Settings GetApplicationSettings()
        {
            // Returns the live settings object, so callers who change its fields change the
            // application's state directly. Saving those changes still needs
            // SaveApplicationSettings.
            return _appSettings;
        }
        #endregion

        public List<DLL_Filter> GetFilters()
        {
            return _filterManager.GetFilters();
        }

        public void RemoveAllFilters()
        {
            // Unlike the single and batch edits below, no Persist follows here.
            _filterManager.RemoveFilters(true);
        }
        public void AddFilter(DLL_Filter filterToAdd)
        {
            // Each of these edits calls Persist after FilterManager applies it, so every change is
            // saved at once.
            _filterManager.AddFilter(filterToAdd, true);
            _filterManager.Persist();
        }
        public void AddFilters(List<DLL_Filter> filtersToAdd)
        {
            _filterManager.AddFilters(filtersToAdd, true);
            _filterManager.Persist();
        }
        public void UpdateFilters(List<DLL_Filter> filtersToUpdate)
        {
            _filterManager.UpdateFilters(filtersToUpdate, true);
            _filterManager.Persist();
        }
        public void RemoveFilters(List<DLL_Filter> filtersToRemove)
        {
            _filterManager.RemoveFilters(filtersToRemove, true);
            _filterManager.Persist();
        }

        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetSupressedGenresState()
        {
            return _datasourceManager.GetSupressedGenres();
        }

        public void SetDatasourceUserSettings(SerializableDictionary<string, SerializableDictionary<string, bool>> datasourceSettings, SerializableDictionary<string, SerializableDictionary<string, bool>> supressedGenresStates)
        {
            // Wraps both dictionaries into one DatasourceUserSettings and applies it to the
            // datasource manager. The same object then goes to AutoSyncManager so the change is
            // recorded for syncing.
            DatasourceUserSettings settings = new DatasourceUserSettings();
            settings.DatasourceSettings = datasourceSettings;
            settings.SuppressedGenres = supressedGenresStates;

            _datasourceManager.SetDatasourceUserSettings(settings);
            AutoSyncManager.RecordDatasourceUserSettingsChanged(settings);
        }

        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetDatasourceSettings()
        {
            return _datasourceManager.GetDatasourceSettings();
        }

        public SortedDictionary<string, string> GetAvailableDatasourceNames()
        {
            SortedDictionary<string, string> sources = new SortedDictionary<string, string>();
            // Keyed and sorted by datasource name, mapping each name to its label. Only sources
            // registered for get-latest are included. Add throws ArgumentException if two sources
            // report the same name.
            foreach (TrackDatasource source in _datasourceManager.GetRegisteredDatasourcesForGetLatest())
            {
                sources.Add(source.GetName(), source.GetLabel());
            }
            return sources;
        }
        
        public List<string> GetAvailableGenresForSpecifiedDatasources(List<string> datasourceNames)
        {
            List<string> genres = new List<string>();
            foreach (string sourceName in datasourceNames)
            {
                // Unknown names return null and are skipped. Genre keys are normalised through
                // GenreManager and de-duplicated, so two sources whose keys normalise to the same
                // value give one entry. The list is sorted at the end.
                TrackDatasource source = _datasourceManager.GetRegisteredDatasourceByName(sourceName);
                if (source != null)
                {
                    foreach (var keyValuePair in source.GetAllGenres())
                    {
                        String normalisedGenreName = GenreManager.GetNormalisedGenreKey(keyValuePair.Key);
                        if (!genres.Contains(normalisedGenreName))
                        {
                            genres.Add(normalisedGenreName);
                        }
                    }
                }
            }
            genres.Sort();

            return genres;
        }

        internal Dictionary<String, String> GetAvailableGenreDataForAllDatasources()
        {
            Dictionary<String, String> genres = new Dictionary<string, string>();
            foreach (TrackDatasource source in _datasourceManager.GetAllRegisteredDatasources())
            {
                if (source != null)
                {
                    foreach (KeyValuePair<string, string> keyValuePair in source.GetAllGenres())
                    {
                        // Unlike the method above, keys stay in their raw form. For a key shared
                        // by several sources, the value from the first source in the manager's
                        // order is kept.
                        if(! genres.ContainsKey(keyValuePair.Key))
                        {
                            genres.Add(keyValuePair.Key, keyValuePair.Value);
                        }
                    }
                }
            }

            return genres;
        }

        public Dictionary<string, TimeSpan> GetInitialFetchTimespanOptions()
        {
            // Maps the label shown to the user to its span. "Month" is a flat 30 days.
            Dictionary<string, TimeSpan> options = new Dictionary<string, TimeSpan>()
            {
                {"Day",  TimeSpan.FromDays(1)},
                {"4 Days",  TimeSpan.FromDays(4)},
                {"Week", TimeSpan.FromDays(7)},
                {"2 Weeks", TimeSpan.FromDays(14)},
                {"Month", TimeSpan.FromDays(30)}
            };

            return options;
        }

        public Dictionary<string, string> GetRecordingQualityOptions()
        {
            // Maps display text to the format codes that SetPreferredMusicFormat reads.
            Dictionary<string, string> options = new Dictionary<string, string>()
            {
                {"Lossy (mp3)", "lossy" },
                {"Lossless (aiff wav)", "lossless" }
            };

            return options;
        }

        /// <summary>
        /// A genre stays unsuppressed only when both its source and its denormalised genre name are
        /// preferred. With preferred source S and genre house, S's house is unsuppressed. S's
        /// techno, and every genre of any other source, are suppressed.
        /// </summary>
        public void SetPreferredDatasourceGenres(List<string> preferredDatasourceNames, List<string> preferredGenreNames)
        {
            LogWriter.Debug("Setting PreferredDatasourceGenres");

            //Need to convert from normalised to denormalised keys
            preferredGenreNames = GenreManager.GetDenormalisedGenreList(preferredGenreNames);

            SerializableDictionary<string, SerializableDictionary<string, bool>> supressedGenres = _datasourceManager.GetSupressedGenres();

            //loop over datasources
            foreach (string sourceName in supressedGenres.Keys)
            {
                //create a copy of the genre array to avoid collection modified whilst enumerating issue later
                string[] genres = new string[supressedGenres[sourceName].Keys.Count];
                supressedGenres[sourceName].Keys.CopyTo(genres, 0);

                //loop over genres
                foreach (string genreName in genres)
                {
                    if (!preferredDatasourceNames.Contains(sourceName) || !preferredGenreNames.Contains(genreName))
                    {
                        supressedGenres[sourceName][genreName] = true;
                    }
                    else
                    {
                        supressedGenres[sourceName][genreName] = false;
                    }
                }
            }

            SerializableDictionary<string, SerializableDictionary<string, bool>> datasourceSettings = _datasourceManager.GetDatasourceSettings();
            // Only sources that appear in the suppressed-genre map get usage settings. A source is
            // used for searching or for price rechecks only when it supports that action and is
            // preferred.
            foreach (string sourceName in supressedGenres.Keys)
            {
                LogWriter.Debug(string.Format("Setting  UseWhenSearching and UseWhenRecheckingPrices for [{0}]", sourceName));
                TrackDatasource source = _datasourceManager.GetRegisteredDatasourceByName(sourceName);
                if (source != null)
                {
                    // A new user has no saved settings, so the entry is made here.
                    if (! datasourceSettings.ContainsKey(sourceName))
                    {
                        // The new entry is stored in datasourceSettings itself, so it is part of
                        // what gets applied below.
                        datasourceSettings[sourceName] = new SerializableDictionary<string, bool>();
                    }

                    SerializableDictionary<string, bool> sourceSettings = datasourceSettings[sourceName];
                    sourceSettings["UseWhenSearching"] = source.CanSearch && preferredDatasourceNames.Contains(sourceName);
                    sourceSettings["UseWhenRecheckingPrices"] = source.CanRecheckPrices && preferredDatasourceNames.Contains(sourceName);
                }
                else
                {
                    LogWriter.Error(string.Format("Couldn't get datasource object for [{0}]", sourceName));
                }
            }

            // Applying both maps through SetDatasourceUserSettings also records the change for
            // auto sync.
            SetDatasourceUserSettings(datasourceSettings, supressedGenres);
        }

        public void SetPreferredMusicFormat(string format)
        {
            // Any value other than exactly "lossy" (case-sensitive) selects lossless. The setting
            // is saved at once.
            _appSettings.bPreferredFormatIsLossless = ! format.Equals("lossy");
            SaveApplicationSettings();
        }


        public void SetPreferredFetchTimespan(TimeSpan timespan)
        {
            _appSettings.DefaultFetchTimespan = timespan;
            
            // Casting TotalDays truncates, so 36 hours becomes 1 day. Stored last fetch times are
            // cleared before the new default day count is set, and then the settings are saved.
            int defaultFetchDays = (int)_appSettings.DefaultFetchTimespan.TotalDays;
            LogWriter.Debug("Setting initial fetch days to Days[" + defaultFetchDays + "]");
            _datasourceManager.ClearLastFetchTimes();
            _datasourceManager.SetDefaultFetchDays(defaultFetchDays);

            SaveApplicationSettings();
        }

        public void RecalculatePlaylistSkipBuffer()
        {
            // Stores the count computed with the current settings as the playlist's skip buffer.
            // The search job calls this after adding results, because new tracks change the count.
            _playlistManager.SetTrackSkipBufferCount(GetNumberOfTracksWhichWouldBeSkipped(_appSettings));
        }

        private int GetNumberOfTracksWhichWouldBeSkipped(DLL_Settings appSettingsToUse)
        {
            // Walks the playlist from the cursor and counts the tracks fast listen would skip. It
            // counts runs of consecutive tracks by the same artist as the track before, and runs
            // whose names match apart from the mix, each only when its setting is on. With both
            // settings off, the outer loop never runs and the count is 0.
            int skippedCounter = 0;
            DLL_Track previousTrack = null;
            int playlistPosition = _playlistManager.GetCursorPosition();

            //get new track of previous in tracklist by calculating what would be previous track assuming not skipping anything
			while ( playlistPosition < _playlistManager.GetTrackList().Count
                    && (appSettingsToUse.bMediaPlayerSkipTracksBySameArtist || appSettingsToUse.bMediaPlayerSkipMixesOfSameTrack))
			{
                while (previousTrack != null && playlistPosition < _playlistManager.GetTrackList().Count && appSettingsToUse.bMediaPlayerSkipTracksBySameArtist)
			    {
			        if (_playlistManager.GetTrackAtPosition(playlistPosition).Artist.Equals(previousTrack.Artist))
			        {
			            previousTrack = _playlistManager.GetTrackAtPosition(playlistPosition);
			            playlistPosition++;
			            skippedCounter++;
			        }
			        else
			        {
			            break;
			        }
			    }

                while (previousTrack != null && playlistPosition < _playlistManager.GetTrackList().Count    
                    && appSettingsToUse.bMediaPlayerSkipMixesOfSameTrack && StringHelper.TrackNamesWithoutMixMatch(previousTrack, _playlistManager.GetTrackAtPosition(playlistPosition)))
                {
                    previousTrack = _playlistManager.GetTrackAtPosition(playlistPosition);
                    playlistPosition++;
                    skippedCounter++;
                }

                // On the first pass there is no previous track, so both inner loops are skipped
                // and the track at the cursor simply becomes the previous one. For artists A, A, B
                // with same-artist skipping on: A becomes previous, the second A is skipped, and B
                // ends the run and becomes previous, so 1 is returned.
                previousTrack = _playlistManager.GetTrackAtPosition(playlistPosition);
                playlistPosition++;
			}

            return skippedCounter;
        }

        public List<object> GetDJChartOptions(List<string> genres)
        {
            //Update combo with names : id(hidden)

            List<object> options = new List<object>();
            foreach (DJChart dj in ApiUtils.GetDJChartData(genres))
            {
                    // Each entry is a KeyValuePair boxed as object, pairing display text with the
                    // chart id. A chart with DJ X, name Y and genres a and b shows as "X - Y (a,
                    // b)".
                    string text = string.Format("{0} - {1} ({2})", dj.DJ, dj.Name, String.Join(", ", dj.Genres));
                    KeyValuePair<string, string> newChart = new KeyValuePair<string, string>(text, dj.Id);
                    options.Add(newChart);
            }

            return options;
        }

        public List<UserShortlistedTrackActionData> GetMoreByArtistOptions()
        {
            // Asks the API for shortlisted-track data in the "Artist" category for this
            // application instance. The label variant below does the same for "PublishingLabel".
            return ApiUtils.GetUserShortlistedActionData("Artist", ApplicationInstanceId);
        }

        public List<UserShortlistedTrackActionData> GetMoreByPublishingLabelOptions()
        {
            return ApiUtils.GetUserShortlistedActionData("PublishingLabel", ApplicationInstanceId);
        }

        public string GetRemainingTimeString(bool fastListen)
        {
            return GetRemainingTimeString(fastListen, _appSettings, true);
        }

        public void InvalidateFastListenSkipCountBuffer()
        {
            // Clearing the flag makes the next GetRemainingTimeString call that uses the buffer
            // recompute the skip count.
            _playlistManager.TrackSkipBufferValid = false;
        }

        public string GetRemainingTimeString(bool fastListen, DLL_Settings appSettingsToUse, bool usePlaylistSkipBuffer)
        {
            double averageTime = _playlistManager.AverageNormalPreviewSeconds;
            if (fastListen)
            {
                averageTime = (double)GetAverageFastListenTrackLength(appSettingsToUse);
            }

            int tracksSkippedCount = 0;
            // With fast listen on and the buffer allowed, the cached skip count is used and
            // recomputed only when it is flagged invalid. With fast listen on but no buffer, the
            // count is computed fresh. Without fast listen, nothing is subtracted.
            if (fastListen && usePlaylistSkipBuffer != false)
            {
                if (!_playlistManager.TrackSkipBufferValid)
                {
                    _playlistManager.SetTrackSkipBufferCount(GetNumberOfTracksWhichWouldBeSkipped(appSettingsToUse));
                    _playlistManager.TrackSkipBufferValid = true;
                }

                tracksSkippedCount = _playlistManager.GetTrackSkipBufferCount();
            }
            else if (fastListen)
            {
                tracksSkippedCount = GetNumberOfTracksWhichWouldBeSkipped(appSettingsToUse);
            }
            
            // Remaining time is the average per-track time multiplied by the unlistened tracks
            // minus the skipped tracks. With 30 seconds, 10 unlistened and 2 skipped, it is 240
            // seconds and reads "~4 mins 0 secs". Days and hours are shown only when they are
            // non-zero.
            TimeSpan timeLeft = TimeSpan.FromSeconds(averageTime * (GetPlaylistUnlistenedTrackCount() - tracksSkippedCount));
            string sTimeLeft = "~";
            if (timeLeft.Days > 0)
            {
                sTimeLeft += timeLeft.Days + " days ";
            }
            if (timeLeft.Hours > 0)
            {
                sTimeLeft += timeLeft.Hours + " hrs ";
            }
            // A negative result means more tracks were counted as skipped than remain unlistened.
            // The call is retried once with the buffer off, which computes the count afresh. The
            // retry passes false, so it cannot recurse again, and a negative result then gives "0
            // mins 0 secs".
            if (timeLeft.Minutes < 0 || timeLeft.Seconds < 0)
            {
                //Cant be dver .. so if miscounted revert back to playlist mode

                if (usePlaylistSkipBuffer)
                {
                    return GetRemainingTimeString(fastListen, appSettingsToUse, false);
                }
                return "0 mins 0 secs";
            }
            return sTimeLeft + timeLeft.Minutes + " mins " + timeLeft.Seconds + " secs";
        }

        public int GetAverageFastListenTrackLength(DLL_Settings appSettingsToUse)
        {
            // This is integer division. With a skip of 20 percent, 90 / 20 is 4, plus 1 gives 5,
            // so 5 preview seconds yield 25. A skip percent of 0 throws DivideByZeroException, and
            // any percent above 90 gives 1 portion.
            int iPortionOfTrackSkipped = 90 / appSettingsToUse.iFastPreviewSkipPercent;
            iPortionOfTrackSkipped = iPortionOfTrackSkipped + 1;
            return appSettingsToUse.iFastPreviewSeconds * iPortionOfTrackSkipped;
        }
        #region Firstrun
        public bool HasApplicationRunBefore()
        {
            return _appSettings.bApplicationHasRunBefore;
        }

        public void SetApplicationRunBefore(bool hasRun)
        {
            // Changes only the in-memory settings, which are stored when SaveApplicationSettings
            // next runs. The same holds for the skip amount setters below.
            _appSettings.bApplicationHasRunBefore = hasRun;
        }
        #endregion

        public int GetPlayerButtonSkipAmount()
        {
            return _appSettings.iPlayerSkipPercent;
        }

        public void SetPlayerButtonSkipAmount(int skipPercent)
        {
            _appSettings.iPlayerSkipPercent = skipPercent;
        }


        public void SetFastListenSkipAmount(int skipPercent)
        {
            _appSettings.iFastPreviewSkipPercent = skipPercent;
        }


    }
}
