using System;
using System.Collections.Generic;
using Core.SyncLogic;

namespace Core
{
    /// <summary>
    /// Fixed values of the platform the application runs on, supplied by the GUI.
    /// </summary>
    public interface IEnvironmentSettings
    {
        bool ConcurrentDatabaseCalls { get; }
        String CoverArtDirectory { get; }
        String PreloadDirectory { get; }

        List<LockedAppSetting> LockedAppSettings { get; }

        /// <summary>
        /// One of "WIN", "MAC", "MAC-AppStore", "iOS" or "ADMIN".
        /// </summary>
        String PlatformIdentifier { get; }

        String LatestVersionUrl { get; }
        String LatestPackageUrl { get; }

        String TempAppUpdateFilePath { get; }

        String ApplicationDataPath { get; }
        String ApplicationInstallPath { get; }
        String ApplicationReportPath { get; }
        String SynchPackageTempLocation { get; }

        List<SyncTransferMethod> SyncTransferMethods { get; }

        int MaxTracklistItems { get; }
        int MaxSearchResults { get; }
        int MinDiskSpaceAllowedInMB { get; }
        int ExchangeRateStaleThesholdDays { get; }
        int MaxGetLatestDays { get; }
        int MinGetLatestDays { get; }

        int AutoSyncSendHistoryBatchAmount { get; }
        int AutoSyncMaxTracksInBatchAmount { get; }
        int AutoSyncActionExpiryDays { get; }

        int AutoSyncPollIntervalSeconds { get; }
        int AutoSyncPollMaxActionsPerBatch { get; }

        /// <summary>
        /// May be null, meaning there is nothing to clean up.
        /// </summary>
        List<string> LegacyCleanupPaths { get; }
    }
}
