/*
 * Supplies the application's fixed settings through IEnvironmentSettings: filesystem locations
 * built from the temp folder, the user's special folders and the running assembly, the update
 * download addresses, and numeric limits for tracklists, search, disk space and automatic sync.
 * Each path field is computed once, when an instance is created, so its getter returns the same
 * string for the life of that instance. Only the two update URL getters do any work when called,
 * reading the application configuration with constant fallbacks. Every other getter just returns a
 * field or constant.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using Core;
using Core.SyncLogic;

namespace LantaRel
{
    public class EnvironmentSettings : IEnvironmentSettings
    {
        /// <summary>
        /// Both temp-folder paths sit under the current user's temp directory, for example
        /// %TEMP%\Setup.exe and %TEMP%\CoverArtCache. Nothing here creates that file or directory.
        /// </summary>
        private readonly String _tempAppUpdateFilePath = Path.Combine(Path.GetTempPath(), "Setup.exe");
        private readonly String _coverArtDirectory = Path.Combine(Path.GetTempPath(), "CoverArtCache");
        /// <summary>
        /// Resolves to Documents\Sollavan\Preload for the current user, for example
        /// C:\Users\name\Documents\Sollavan\Preload.
        /// </summary>
        private readonly String _preloadDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "Sollavan",
            "Preload");
        /// <summary>
        /// Starts empty, and nothing in this class adds to it. The getter hands out this same list
        /// instance, so an entry one caller adds is seen by every other caller.
        /// </summary>
        private readonly List<LockedAppSetting> _lockedAppSettings = new List<LockedAppSetting>();
        /// <summary>
        /// A const can be used in this field initializer even though it is declared further down.
        /// The result is the local application data folder joined with the technical identifier.
        /// </summary>
        private readonly string _applicationDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _technicalApplicationIdentifier);
        /// <summary>
        /// The directory that holds the executing assembly, which is not necessarily the process's
        /// working directory.
        /// </summary>
        private readonly string _applicationInstallPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private readonly String _applicationReportPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        private readonly String _synchPackageTempLocation = Path.GetTempPath();
        /// <summary>
        /// Network is listed before Filesystem. As with LockedAppSettings, the getter returns this
        /// same list instance each time.
        /// </summary>
        private readonly List<SyncTransferMethod> _syncTransferMethods =
            new List<SyncTransferMethod>
            {
                SyncTransferMethod.Network,
                SyncTransferMethod.Filesystem,
            };

        private const string _platformIdentifier = "WIN";
        private const string _latestVersionUrl = "https://www.musicstore.example/software/windows/latest.txt";
        private const string _latestPackageUrl = "https://www.musicstore.example/software/windows/full/Sollavan.exe";

        private const string _technicalApplicationIdentifier = "ZENRIVEXSollavan";
        private const string _friendlyApplicationIdentifier = "Sollavan";

        private const int _maxTracklistItems = 30000;
        private const int _maxSearchResults = 10000;
        private const int _minDiskSpaceAllowedInMB = 500;
        private const int _exchangeRateStaleThesholdDays = 60;

        private const int _maxGetLatestDays = 90;
        /// <summary>
        /// With the maximum above, these describe a day range of 1 to 90. Nothing in this class
        /// clamps any value to that range.
        /// </summary>
        private const int _minGetLatestDays = 1;

        private const int _sendHistoryBatchAmount = 500;
        private const int _maxTracksInBatchAmount = 250;
        private const int _actionExpiryDays = 60;
        private const int _autoSyncPollIntervalSeconds = 60;
        private const int _autoSyncPollMaxActionsPerBatch = 50;

        private const bool _concurrentDatabaseCalls = true;
        private List<string> _legacyCleanupPaths;
        #region IEnvironmentSettings Members

        public bool ConcurrentDatabaseCalls { get { return _concurrentDatabaseCalls; } }
        public String CoverArtDirectory { get { return _coverArtDirectory; } }
        public String PreloadDirectory { get { return _preloadDirectory; } }

        public List<LockedAppSetting> LockedAppSettings { get { return _lockedAppSettings; } }

        public String PlatformIdentifier { get { return _platformIdentifier; } }
        
        /// <summary>
        /// The application config is read on every access, so a LatestVersionUrl or
        /// LatestPackageUrl appSettings entry overrides the constant. A missing key yields null,
        /// and the constant is used instead.
        /// </summary>
        public String LatestVersionUrl { get { return ConfigurationManager.AppSettings["LatestVersionUrl"] ?? _latestVersionUrl; } }
        public String LatestPackageUrl { get { return ConfigurationManager.AppSettings["LatestPackageUrl"] ?? _latestPackageUrl; } }
        
        public String TempAppUpdateFilePath { get { return _tempAppUpdateFilePath; } }
        
        public String ApplicationDataPath { get { return _applicationDataPath; } }
        public String ApplicationInstallPath { get { return _applicationInstallPath; } }
        public string ApplicationReportPath { get { return _applicationReportPath; } }
        public String SynchPackageTempLocation { get { return _synchPackageTempLocation; } }

        public List<SyncTransferMethod> SyncTransferMethods { get { return _syncTransferMethods; } }

        public int MaxTracklistItems { get { return _maxTracklistItems; } }
        public int MaxSearchResults { get { return _maxSearchResults; } }
        public int MinDiskSpaceAllowedInMB { get { return _minDiskSpaceAllowedInMB; } }
        public int ExchangeRateStaleThesholdDays { get { return _exchangeRateStaleThesholdDays; } }
        public int MaxGetLatestDays { get { return _maxGetLatestDays; } }
        public int MinGetLatestDays { get { return _minGetLatestDays; } }

        public int AutoSyncSendHistoryBatchAmount { get { return _sendHistoryBatchAmount; } }
        public int AutoSyncMaxTracksInBatchAmount { get { return _maxTracksInBatchAmount; } }
        public int AutoSyncActionExpiryDays { get { return _actionExpiryDays; } }

        public int AutoSyncPollIntervalSeconds { get { return _autoSyncPollIntervalSeconds; } }
        public int AutoSyncPollMaxActionsPerBatch { get { return _autoSyncPollMaxActionsPerBatch; } }


        public List<string> LegacyCleanupPaths { get { return _legacyCleanupPaths; } }

        #endregion
    }
}
