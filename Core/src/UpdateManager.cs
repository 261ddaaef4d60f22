using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// Checks the published latest version against the running one, and runs the downloaded
    /// installer when the application exits.
    /// </summary>
    public class UpdateManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Where the installer of the latest version is downloaded from.
        /// </summary>
        public static string PackageUrl { get; private set; }

        private readonly string _latestVersionUrl;
        private bool _versionChecked;

        /// <summary>
        /// The file the installer is saved to, set by PrepareUpdate.
        /// </summary>
        public string UpdateTargetFileSystemPath { get; private set; }

        public UpdateManager(ConfigurationHelper configurationHelper, IEnvironmentSettings environmentSettings)
        {
            _latestVersionUrl = environmentSettings.LatestVersionUrl;
            PackageUrl = environmentSettings.LatestPackageUrl;
        }

        public bool IsVersionChecked()
        {
            return _versionChecked;
        }

        /// <summary>
        /// Reads the version text (e.g. "1.2.3.4") published at the latest-version URL and compares
        /// it with the running code's version. A failed fetch or an unreadable text counts as no
        /// update. The check is made once per run.
        /// </summary>
        public bool UpdateIsAvailable()
        {
            _versionChecked = true;
            try
            {
                string text = NetworkHelper.GetContentFromURL(_latestVersionUrl);
                string firstLine = (text ?? "").Trim().Split('\n')[0].Trim();
                Version latest;
                if (!Version.TryParse(firstLine, out latest))
                {
                    LogWriter.Warn("Unreadable latest version [" + firstLine + "] from [" + _latestVersionUrl + "]");
                    return false;
                }

                Version running = ApplicationLogic.GetCodeVersion();
                LogWriter.Info("Latest version [" + latest + "] running version [" + running + "]");
                return latest.CompareTo(running) > 0;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed checking for an update at [" + _latestVersionUrl + "]"));
                return false;
            }
        }

        /// <summary>
        /// True when the path names a file in an existing folder.
        /// </summary>
        public bool IsUpdateSaveLocationValid(string savePath)
        {
            if (string.IsNullOrEmpty(savePath) || string.IsNullOrEmpty(Path.GetFileName(savePath)))
            {
                return false;
            }
            string folder = Path.GetDirectoryName(savePath);
            return !string.IsNullOrEmpty(folder) && Directory.Exists(folder);
        }

        public void PrepareUpdate(string savePath)
        {
            UpdateTargetFileSystemPath = savePath;
        }

        /// <summary>
        /// Starts the downloaded installer. Returns a message for the user when it cannot be
        /// started, otherwise null.
        /// </summary>
        public string InstallUpdate()
        {
            if (string.IsNullOrEmpty(UpdateTargetFileSystemPath) || !File.Exists(UpdateTargetFileSystemPath))
            {
                LogWriter.Error("Update installer not found [" + UpdateTargetFileSystemPath + "]");
                return "The update could not be installed because the downloaded installer was not found. Please download the latest version from the website.";
            }

            try
            {
                LogWriter.Info("Starting update installer [" + UpdateTargetFileSystemPath + "]");
                Process.Start(new ProcessStartInfo(UpdateTargetFileSystemPath) { UseShellExecute = true });
                return null;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed starting update installer [" + UpdateTargetFileSystemPath + "]"));
                return "The update could not be started: " + e.Message;
            }
        }
    }
}
