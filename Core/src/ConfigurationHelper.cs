using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// Knows the application's folders, and reads and removes the files that versions before the
    /// SQLite database kept in the configuration folder (binary-serialized objects).
    /// </summary>
    public class ConfigurationHelper
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string LegacyPlaylistFileName = "playlist.dat";
        private const string LegacyShortlistFileName = "shortlist.dat";
        private const string LegacyTrackHistoryFileName = "trackhistory.dat";
        private const string LegacySettingsFileName = "settings.dat";
        private const string LegacyLastFetchTimesFileName = "lastfetchtimes.dat";
        private const string LegacySupressedGenresFileName = "supressedgenres.dat";
        private const string LegacyFiltersFileName = "filters.dat";
        private const string WhatsNewFileName = "WhatsNew.rtf";

        /// <summary>
        /// The user's data folder: database, logs and legacy files.
        /// </summary>
        public static string sConfigurationPath;

        /// <summary>
        /// The folder the program runs from, holding the files shipped with it.
        /// </summary>
        public static string sApplicationInstallPath;

        public static string sApplicationReportLocation;

        /// <summary>
        /// The release notes shipped with this version, as RTF.
        /// </summary>
        public static string WhatsNewFilePath
        {
            get { return Path.Combine(sApplicationInstallPath ?? "", WhatsNewFileName); }
        }

        /// <summary>
        /// Creates the folder when missing. The application report also takes its logs and
        /// database from here.
        /// </summary>
        public static void SetConfigurationPath(string configurationPath)
        {
            sConfigurationPath = configurationPath;
            if (!string.IsNullOrEmpty(configurationPath) && !Directory.Exists(configurationPath))
            {
                Directory.CreateDirectory(configurationPath);
            }
            Utils.ApplicationDataPath = configurationPath;
        }

        public static void SetApplicationInstallPath(string applicationInstallPath)
        {
            sApplicationInstallPath = applicationInstallPath;
        }

        /// <summary>
        /// Where application report archives are written.
        /// </summary>
        public static void SetApplicationReportLocation(string applicationReportLocation)
        {
            sApplicationReportLocation = applicationReportLocation;
            Utils.ApplicationReportLocation = applicationReportLocation;
        }

        /// <summary>
        /// The choices for how many tracks one batch preload takes; "0" is all of them.
        /// </summary>
        public static List<DropDownOption> GetBatchPreloadChooserOptions()
        {
            var options = new List<DropDownOption> { new DropDownOption { Name = "All", Value = "0" } };
            foreach (int amount in new[] { 10, 20, 50, 100, 200 })
            {
                options.Add(new DropDownOption { Name = amount.ToString(), Value = amount.ToString() });
            }
            return options;
        }

        public string GetPlaylistStoragePath()
        {
            return LegacyPath(LegacyPlaylistFileName);
        }

        public string GetShortlistStoragePath()
        {
            return LegacyPath(LegacyShortlistFileName);
        }

        /// <summary>
        /// The legacy track list stored at path, keyed as it was saved; empty when there is none or
        /// it cannot be read.
        /// </summary>
        public Dictionary<string, DLL_Track> LoadLegacyTrackList(string path)
        {
            return LoadLegacy<Dictionary<string, DLL_Track>>(path) ?? new Dictionary<string, DLL_Track>();
        }

        /// <summary>
        /// The legacy listening history; empty when there is none or it cannot be read.
        /// </summary>
        public Dictionary<string, DLL_ListenedTrack> LoadTrackHistory()
        {
            return LoadLegacy<Dictionary<string, DLL_ListenedTrack>>(LegacyPath(LegacyTrackHistoryFileName)) ?? new Dictionary<string, DLL_ListenedTrack>();
        }

        public bool LegacyPlaylistExists()
        {
            return File.Exists(LegacyPath(LegacyPlaylistFileName));
        }

        public bool LegacyShortlistExists()
        {
            return File.Exists(LegacyPath(LegacyShortlistFileName));
        }

        public bool LegacyTrackHistoryExists()
        {
            return File.Exists(LegacyPath(LegacyTrackHistoryFileName));
        }

        public bool LegacySettingsExists()
        {
            return File.Exists(LegacyPath(LegacySettingsFileName));
        }

        public bool LegacyLastFetchTimesExists()
        {
            return File.Exists(LegacyPath(LegacyLastFetchTimesFileName));
        }

        public bool LegacySupressedGenresExists()
        {
            return File.Exists(LegacyPath(LegacySupressedGenresFileName));
        }

        public bool LegacyFiltersExists()
        {
            return File.Exists(LegacyPath(LegacyFiltersFileName));
        }

        /// <summary>
        /// The legacy settings, or new default settings when the file cannot be read.
        /// </summary>
        public DLL_Settings GetLegacyApplicationSettings()
        {
            return LoadLegacy<DLL_Settings>(LegacyPath(LegacySettingsFileName)) ?? new DLL_Settings();
        }

        public SerializableDictionary<string, DateTime> GetLegacyLastFetchTimes()
        {
            return LoadLegacy<SerializableDictionary<string, DateTime>>(LegacyPath(LegacyLastFetchTimesFileName)) ?? new SerializableDictionary<string, DateTime>();
        }

        public SerializableDictionary<string, SerializableDictionary<string, bool>> GetLegacySupressedGenres()
        {
            return LoadLegacy<SerializableDictionary<string, SerializableDictionary<string, bool>>>(LegacyPath(LegacySupressedGenresFileName))
                   ?? new SerializableDictionary<string, SerializableDictionary<string, bool>>();
        }

        public List<DLL_Filter> GetLegacyFilters()
        {
            return LoadLegacy<List<DLL_Filter>>(LegacyPath(LegacyFiltersFileName)) ?? new List<DLL_Filter>();
        }

        public void RemoveLegacyPlaylist()
        {
            RemoveLegacy(LegacyPlaylistFileName);
        }

        public void RemoveLegacyShortlist()
        {
            RemoveLegacy(LegacyShortlistFileName);
        }

        public void RemoveLegacyTrackHistory()
        {
            RemoveLegacy(LegacyTrackHistoryFileName);
        }

        public void RemoveLegacySettings()
        {
            RemoveLegacy(LegacySettingsFileName);
        }

        public void RemoveLegacyLastFetchTimes()
        {
            RemoveLegacy(LegacyLastFetchTimesFileName);
        }

        public void RemoveLegacySupressedGenres()
        {
            RemoveLegacy(LegacySupressedGenresFileName);
        }

        public void RemoveLegacyFilters()
        {
            RemoveLegacy(LegacyFiltersFileName);
        }

        private static string LegacyPath(string fileName)
        {
            return Path.Combine(sConfigurationPath ?? "", fileName);
        }

        /// <summary>
        /// Null when the file is missing or does not hold a T.
        /// </summary>
        private static T LoadLegacy<T>(string path) where T : class
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            LogWriter.Debug("Loading legacy file [" + path + "]");
            return SerializerHelper.Deserialize<T>(path);
        }

        private static void RemoveLegacy(string fileName)
        {
            string path = LegacyPath(fileName);
            if (File.Exists(path))
            {
                File.Delete(path);
                LogWriter.Info("Removed legacy file [" + path + "]");
            }
        }
    }
}
