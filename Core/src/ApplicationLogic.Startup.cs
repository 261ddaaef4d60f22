using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Timers;
using log4net;
using Mono.Data.Sqlite;
using Core.AutoSync;
using APICommon.Common;
using Core.SyncLogic;
using Core.InAppMessaging;
using SendBird;
using Core.ActionTracking;
using APICommon.ActionTracking;
using Core.ShoppingCartLogic;
using System.Threading;
using Core.TrackDatasourceConfiguration;
using Timer = System.Timers.Timer;


namespace Core
{
    /// <summary>
    /// Contains all the data and methods for the business logic of the application
    /// </summary>
    public partial class ApplicationLogic
    {
        private readonly List<CustomFindItOnLink> _customFindItOnLinks = new List<CustomFindItOnLink>();

        /// <summary>
        /// An event object for when track search is updated with progress
        /// </summary>
        public event SearchTracksProgressEventHandler SearchTracksProgressEvent;

        /// <summary>
        /// An event object for raising an event to notify the user that there is an update
        /// </summary>
        public event NotifyUserOfUpdateEventHandler NotifyUserOfUpdateEvent;

        /// <summary>
        /// An event object for when the application is exited
        /// </summary>
        public event ApplicationExitEventHandler ApplicationExitEvent;

        /// <summary>
        /// An event object for when a background job changes
        /// </summary>
        public static event UpdateJobLabelEventHandler UpdateJobLabelEvent;

        public static event AutoSyncManager.AutoSyncPollStartedEventHandler AutoSyncPollStarted;
        public static event AutoSyncManager.AutoSyncPollFinishedEventHandler AutoSyncPollFinished;

        /// <summary>
        /// An event object for when the playlist UI should be updated
        /// </summary>
        public event UpdatePlaylistUIEventHandler UpdatePlaylistUIEvent;

        /// <summary>
        /// An event object for when the shortlist should be updated (slow)
        /// </summary>
        public event UpdateShortlistUIEventHandler UpdateShortlistUIEvent;

        /// <summary>
        /// An event object for when the playlist UI should be redrawn
        /// </summary>
        public event RedrawPlaylistUIEventHandler RedrawPlaylistUIEvent;

        /// <summary>
        /// An event object for when a web dialog should be opened
        /// </summary>
        public event FacebookManager.OpenWebDialogEventHandler OpenWebDialogEvent;

        /// <summary>
        /// An event object for when an account connection state changes
        /// </summary>
        public event AccountConnectionStateChangedEventHandler AccountConnectionStateChanged;

        /// <summary>
        /// An event object for when the preload list is changed
        /// </summary>
        public event PreloadsChangedEventHandler PreloadsChangedEvent;

        /// <summary>
        /// An event object for when the auto sync local queue is changed
        /// </summary>
        public static event AutoSyncLocalQueueChangedEventHandler AutoSyncLocalQueueChanged;

        /// <summary>
        /// The view starts with All file types selected.
        /// </summary>
        private MusicFileTypes _musicFileTypeInView = MusicFileTypes.All;

        public static string DetailedVersionInformation { get { return _detailedVersionInformation; } }
        public static string PlatformIdentifier { get { return _platformIdentifier; } }

        /// <summary>
        /// Constructor for the Application Logic that accepts an app load event handler
        /// </summary>
        /// <param name="loadEventHandler">The load event handler which will receive the loading events</param>
        /// <param name="environmentSettings">The environment settings that apply to this environment</param>
        /// <param name="mediaPlayer">The media player to be bound</param>
        /// <param name="audioConverter">The audio converter to be bound</param>
        public ApplicationLogic(LoadEventHandler loadEventHandler, IEnvironmentSettings environmentSettings, MediaPlayer mediaPlayer, IAudioConverter audioConverter)
        {
            //Set configuration first prior to setup
            MaxSearchResults = environmentSettings.MaxSearchResults;
            MaxTracklistItems = environmentSettings.MaxTracklistItems;
            MinDiskSpaceAllowedInMB = environmentSettings.MinDiskSpaceAllowedInMB;
            ExchangeRateStaleThesholdDays = environmentSettings.ExchangeRateStaleThesholdDays;
            MaxGetLatestDays = environmentSettings.MaxGetLatestDays;
            MinGetLatestDays = environmentSettings.MinGetLatestDays;
            AppLoadEvent += loadEventHandler;

            Setup(environmentSettings, mediaPlayer, audioConverter);
        }

        /// <summary>
        /// Sets up everything needed for the application logic to run
        /// e.g. data access manager, SollaVan application manager etc
        /// </summary>
        /// <param name="environmentSettings">The environment settings that apply to this environment</param>
        /// <param name="mediaPlayer">The media player to be bound</param>
        /// <param name="audioConverter">The audio converter to be bound</param>
        private void Setup(IEnvironmentSettings environmentSettings, MediaPlayer mediaPlayer, IAudioConverter audioConverter)
        {
            FireAppLoadEvent("Loading configuration..");
            ConfigurationHelper.SetConfigurationPath(environmentSettings.ApplicationDataPath);
            ConfigurationHelper.SetApplicationInstallPath(environmentSettings.ApplicationInstallPath);
            ConfigurationHelper.SetApplicationReportLocation(environmentSettings.ApplicationReportPath);
            _envSettings = environmentSettings;
            _platformIdentifier = BuildPlatformIdentifier();
            StatsHelper.SetAppLogic(this);
            SyncHelper.SetAppLogic(this, environmentSettings);
            ShoppingCartHelper.SetAppLogic(this);

            // Logging is only configured when an install path is given. Without it, log4net stays
            // unconfigured, so the LogWriter calls below go wherever the default configuration
            // sends them.
            if (environmentSettings.ApplicationInstallPath != null)
            {
                var loggingConfigFilePath = Path.Combine(environmentSettings.ApplicationInstallPath, "core.logging.xml");
                // LoggingPath must be set before ConfigureAndWatch so that core.logging.xml can
                // use it when it is read. ConfigureAndWatch also reloads the file whenever it
                // changes on disk.
                log4net.GlobalContext.Properties["LoggingPath"] = Path.Combine(ConfigurationHelper.sConfigurationPath, "logs");
                log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(loggingConfigFilePath));
            }
            
            LogWriter.Info("Starting Sollavan");
            LogWriter.Info($"Version [{GetCodeVersion()}]");
            
            //Remove update patch file
            if (File.Exists(_envSettings.TempAppUpdateFilePath))
            {
                LogWriter.Debug("Deleting patch file");
                try
                {
                    File.Delete(_envSettings.TempAppUpdateFilePath);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed to remove old patch file [" + _envSettings.TempAppUpdateFilePath + "]"));
                }
            }
            //Bind media player
            _boundMediaPlayer = mediaPlayer;
            _audioConverter = audioConverter;
            //Setup currency/money stuff
            CurrencyManager.Setup();
            //Setup helpers
            LogWriter.Debug("Setting up configuration helper");
            _configHelper = new ConfigurationHelper();
            LogWriter.Debug("Setting up data access manager");
            _dataAccessManager = new DataAccessManager(Path.Combine(ConfigurationHelper.sConfigurationPath, "sollavan.s3db"));
            LogWriter.Debug("Setting up facebook manager");
            _facebookManager = new FacebookManager(_dataAccessManager, _envSettings.ApplicationDataPath);
            LogWriter.Debug("Setting locked application settings");
            LockedAppSettingManager.SetLockedSettings(environmentSettings.LockedAppSettings);
            //Load existing stored configuration
            LogWriter.Debug("Loading application settings");
            // Every failure path leaves _appSettings as a fresh DLL_Settings, so the code after
            // this block can always rely on a non-null settings object.
            try
            {
                _appSettings = _dataAccessManager.LoadApplicationSettings();
                // A read that meets corruption the repair can't mend is logged, not thrown; the
                // flag it leaves sends start-up to the reset below.
                if (DatabaseManager.CorruptionFound)
                    throw new SqliteException((int)SQLiteErrorCode.Corrupt, "Corruption found while loading");
            }
            catch (SqliteException sqliteEx)
            {
                //Corrupted database discovered
                if (sqliteEx.ErrorCode.Equals(SQLiteErrorCode.Corrupt))
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(sqliteEx, "SQLite Database is corrupt, resetting database"));
                    _dataAccessManager.ResetToNewDatabase();
                    _appSettings = new DLL_Settings();
                }
                else
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(sqliteEx, "Problem with SQLite database, failed loading application settings"));
                    _appSettings = new DLL_Settings();
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed loading application settings"));
                //db may be out of sync or just empty
                _appSettings = new DLL_Settings();
            }

            LogWriter.Debug("Validating application settings");
            // Validation runs on both loaded and default settings, before any manager below reads
            // from them.
            _appSettings.ValidateSettings();

            //Setup/migrate an IAM status
            ActionManager.SetDataAccessManager(_dataAccessManager);
            InAppMessageManager.SetupManager(this, _dataAccessManager);
            AutoSyncManager.Initialise(this, _appSettings, environmentSettings);
            TrackDatasourceConfigFactory.Initialise(_dataAccessManager);

            //Setup proxy early so that later http requests are pre-configured
            SetupProxy();

            FireAppLoadEvent("Setting geo location and currency..");
            // A lookup is only attempted when no country code is stored yet. The result is saved
            // straight away, so later launches skip the lookup.
            if (_appSettings.GeoLocationCountryCode == null)
            {
                LogWriter.Debug("No Geo Location set, trying to resolve current location");
                var resultCountryCode = CurrencyManager.ResolveGeoLocation();
                LogWriter.Info($"Geo Location Resolved to [{resultCountryCode}]");
                _appSettings.GeoLocationCountryCode = resultCountryCode;
                
                //Persist changes
                SaveApplicationSettings();
            }
            else
            {
                LogWriter.Info($"Geo Location [{_appSettings.GeoLocationCountryCode}]");
            }

            //Set a default currency based on geo location for first time users
            if (_appSettings.CurrencyCode == null && _appSettings.GeoLocationCountryCode != null)
            {
                LogWriter.Debug("No currency set, setting currency based on geo location");
                var resultCurrrencyCode = CurrencyManager.ResolveGeoLocationToCurrency(_appSettings.GeoLocationCountryCode);
                LogWriter.Info($"Currency Code Resolved to [{resultCurrrencyCode}]");
                _appSettings.CurrencyCode = resultCurrrencyCode;

                //Persist changes
                SaveApplicationSettings();
            }
            else
            {
                LogWriter.Info($"Currency Code [{_appSettings.CurrencyCode}]");
            }

            FireAppLoadEvent("Refreshing exchange rates..");
            //Refresh exchange rates if the current one is stale
            RefreshExchangeRates();
            LogWriter.Debug("Refreshed exchange rates");

            //Setup server classes
            UserAgentString = MakeUserAgentString();
            RefererString = MakeRefererString();
            // The user agent, referer and instance id are set here, before the datasource list and
            // the other managers are created.
            ApplicationInstanceId = _appSettings.ApplicationInstanceId;

            _datasourceManager = new DatasourceManager(TrackDatasourceConfigFactory.CreateDatasourceList(_appSettings, GetCodeVersion()),
                                                       _dataAccessManager, _appSettings);

            _trackHistoryManager = new TrackHistoryManager(_configHelper, _dataAccessManager);
            _playlistManager = new TrackListManager(_configHelper, mediaPlayer, _trackHistoryManager, _configHelper.GetPlaylistStoragePath(), TrackListType.Playlist, _datasourceManager, _dataAccessManager, _envSettings.PreloadDirectory);
            // The shortlist gets no TrackHistoryManager, unlike the playlist above.
            _shortlistManager = new TrackListManager(_configHelper, mediaPlayer, null, _configHelper.GetShortlistStoragePath(), TrackListType.Shortlist, _datasourceManager, _dataAccessManager, _envSettings.PreloadDirectory);
            _filterManager = new FilterManager(_dataAccessManager);
            _updateManager = new UpdateManager(_configHelper, _envSettings);
            // The migrator depends on every manager created above, so it has to be built last.
            _storageMigrator = new StorageMigrator(_configHelper, _dataAccessManager, _trackHistoryManager, _playlistManager, _shortlistManager, _datasourceManager);
            LogWriter.Debug("Manager objects setup");

            //Setup GeoLocation (not only used for currency, also used for cover art lookup)
            SetupGeoLocation();

            //Event bindings for this object
            _dataAccessManager.TracksLoadedToTracklistEvent += TracksLoadedToTrackList;
            _storageMigrator.MigrationProgressEvent += MigrateStorageProgressUpdate;
            _boundMediaPlayer.BufferingStartedEvent += MediaPlayerBufferingStartedHandler;
            _boundMediaPlayer.BufferingFinishedEvent += MediaPlayerBufferingFinishedHandler;
            AutoSyncManager.AutoSyncPollStarted += HandleAutoSyncPollStartedEvent;
            AutoSyncManager.AutoSyncPollFinished += HandleAutoSyncPollFinishedEvent;
            AutoSyncManager.AutoSyncPollError += HandleAutoSyncPollErrorEvent;
            AutoSyncManager.LocalQueueChanged += HandleAutoSyncLocalQueueChanged;
            _facebookManager.OpenWebDialogEvent += RaiseOpenWebDialogEvent;
            _playlistManager.NotificationMessageEvent += RaiseShowNotificationMessageEvent;
            //Done
            LogWriter.Debug("Event bindings setup");

            //Setup timers
            _fastListenTimer = new Timer(1000 * _appSettings.iFastPreviewSeconds);
            _fastListenTimer.Elapsed += FastListenTimerTick;
            _fastListenTimer.Enabled = false;
            // Both of these 100 ms timers start disabled. They only fire once playback code
            // enables them.
            _playNextTrackTimer = new Timer(100);
            _playNextTrackTimer.Elapsed += PlayNextTrackTimerTick;
            _playNextTrackTimer.Enabled = false;
            _replayCurrentTrackTimer = new Timer(100);
            _replayCurrentTrackTimer.Elapsed += ReplayCurrentTrackTimerTick;
            _replayCurrentTrackTimer.Enabled = false;
            //we check every envSettings.AutoSyncPollIntervalSeconds seconds for an ssync..
            _autoSyncTimer = new Timer(1000 * environmentSettings.AutoSyncPollIntervalSeconds);
            _autoSyncTimer.Elapsed += AutoSyncTimerElapsed;
            _autoSyncTimer.Enabled = false;
            _housekeepingTimer = new Timer(300000); // 300000 ms = 5 minutes
            _housekeepingTimer.Elapsed += HousekeepingTimerElapsed;
            // Housekeeping is the only timer started straight away, so it ticks every five minutes
            // whether or not anything is playing.
            _housekeepingTimer.Enabled = true;

            //Recalculate track skip buffer
            RecalculatePlaylistSkipBuffer();
            LogWriter.Debug("Timers and buffer setup");

            // The search links are added in order SoundCloud, YouTube, Google, and the list keeps
            // that order. __ARTIST__ and __TITLE__ are placeholders in each query template.
            _customFindItOnLinks.Add(new CustomFindItOnLink(
                "SoundCloud",
                "http://soundcloud.com/search?q=",
                "__ARTIST__ __TITLE__" ));
            _customFindItOnLinks.Add(new CustomFindItOnLink(
                "YouTube",
                "http://www.youtube.com/results?filters=video&lclk=video&search_query=",
                "__ARTIST__ __TITLE__" ));
            _customFindItOnLinks.Add(new CustomFindItOnLink(
                "Google",
                "https://www.google.co.uk/#q=",
                "__ARTIST__ __TITLE__" ));

            //Cleanup old, dead, actions
            ActionManager.CleanDeadActions();
            AutoSyncManager.Cleanup();
            FireAppLoadEvent("Checking sources..");
            // Start-up retries the server fetch only once, so an unreachable server cannot hold up
            // loading for long.
            UpdateApplicationProfileAndFetchServerData(Retry.Once);
            // If anything happened to user id in db, reading it from prefs; a user the chat service
            // doesn't have yet is made
            if (String.IsNullOrEmpty(_appSettings.ChatUserId) && (ChatManager.DoesUserExist(ApplicationInstanceId) || ChatManager.CreateUser(ApplicationInstanceId)))
                _appSettings.ChatUserId = ChatManager.GetSafeUserId(ApplicationInstanceId);
                
            // This comes after the server fetch, so it can take account of whatever that fetch
            // updated.
            SetAutoSyncTimer(IsAutoSyncActive());

            //Collect detailed information about the application & environment
            CollectAndExposeDetailedVersionInformation();

            // The launch action is saved only once setup has otherwise completed. If an earlier
            // step throws, no launch is recorded.
            ActionManager.SaveCustomEventAction(CustomEvent.Startup);

            ValidatePreloads();
            
            LogWriter.Info("Setup complete");
        }

        #region Actions

        /// <summary>
        /// Performs a search for new tracks from the same artist
        /// </summary>
        /// <param name="artist">Name of artist to search for</param>
        public void GetMoreByArtist(string artist)
        {
            // The search is skipped if a background job is already running, so two searches never
            // run at the same time.
            if (!BackgroundJobManager.IsProcessing(true))
            {
                //Track artist search event
                ActionManager.SaveGetMoreByArtistAction();

                //Search for tracks
                DoSearchForTracks(new SearchCriteria(artist), false);
            }
        }

        /// <summary>
        /// Performs a search for new tracks from the same label
        /// </summary>
        /// <param name="publishingLabel">Publishing label to search for</param>
        public void GetMoreByPublishingLabel(string publishingLabel)
        {
            if (!BackgroundJobManager.IsProcessing(true))
            {
                //Track label search event
                ActionManager.SaveGetMoreByLabelAction();

                //Search for tracks
                DoSearchForTracks(new SearchCriteria(publishingLabel: publishingLabel), false);
            }
        }

        #endregion

        /// <summary>
        /// Performs housekeeping
        /// </summary>
        public void Housekeeping(bool calledFromShutdown=false)
        {
            // Takes a local copy of the session counter, so the branch below acts on one value
            // even if playback increments the field meanwhile.
            long playlistTracksListenedThisSession = _playlistTracksListenedThisSession;

            // A non-zero count means tracks were played since the last housekeeping run, so the
            // session is recorded as still active and the counter starts again from zero. A count
            // of zero records that the listening session has ended.
            if (playlistTracksListenedThisSession > 0)
            {
                ActionManager.SaveCustomEventAction(CustomEvent.PlaylistSessionActive);
                //Reset music counter
                _playlistTracksListenedThisSession = 0;
            }
            else
            {
                ActionManager.SaveCustomEventAction(CustomEvent.PlaylistSessionOver);
            }
            // Housekeeping runs on the five-minute timer and at shutdown, so this refresh retries
            // without limit. Start-up, by contrast, retries only once.
            UpdateApplicationProfileAndFetchServerData(Retry.Infinitely);

            // On shutdown the preload cache is trimmed by 70 percent, but only among files last
            // modified at least 20 hours ago. On the periodic tick both values are neutral (0
            // percent, -1 hours).
            var preloadCleanupPercent = calledFromShutdown ? 70 : 0;
            var minimumHoursAfterModificationPreload = calledFromShutdown ? 20 : -1;
            CleanupPreloads(preloadCleanupPercent, minimumHoursAfterModificationPreload);

            // Cover art is trimmed more gently on shutdown: 10 percent of files older than 90
            // hours. The periodic tick again passes 0 and -1.
            var coverArtCleanupPercent = calledFromShutdown ? 10 : 0;
            var minimumHoursAfterModificationCoverArt = calledFromShutdown ? 90 : -1;
            CleanupCoverArt(coverArtCleanupPercent, minimumHoursAfterModificationCoverArt);

            CleanupLegacyPaths();
        }

        private void CleanupLegacyPaths()
        {
            // A null or empty list means there is nothing to clean. Blank entries in the list are
            // skipped.
            if (_envSettings.LegacyCleanupPaths != null && _envSettings.LegacyCleanupPaths.Count > 0)
            {
                foreach (var directoryPath in _envSettings.LegacyCleanupPaths)
                {
                    if (!string.IsNullOrEmpty(directoryPath))
                    {
                        // Each directory has its own try block, so one failing path does not stop
                        // the others from being cleaned.
                        try
                        {
                            var directoryInfo = new DirectoryInfo(directoryPath);
                            if (directoryInfo.Exists)
                            {
                                //Prevent deletion of sub directories
                                foreach (var file in directoryInfo.EnumerateFiles())
                                {
                                    // The file may already have gone by the time it is reached, so
                                    // existence is checked again just before deleting.
                                    if (file.Exists)
                                    {
                                        file.Delete();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, $"Failed cleaning up legacy path {directoryPath}"));
                        }
                    }
                }
            }
        }
    }
}
