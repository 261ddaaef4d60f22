/*
 * Builds sync packages from the running application and applies them back to it. CreatePackage
 * empties a temporary folder and fills it with a package database file, copied preview files and a
 * Manifest.xml, then returns a SynchPackage describing that folder. ExtractPackage unzips an
 * archive into the same folder, reads the manifest back into a SynchPackage and checks its storage
 * version and disk space. ImportPackage opens that package database and applies each requested
 * data type to the live application. Because both CreatePackage and ExtractPackage delete and
 * reuse one folder, an instance holds only one package at a time. Cancellation is polled through
 * BackgroundJobManager.StopIsPending and ends the job with a SyncException.
 */
namespace Core.SyncLogic
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Xml;
    using APICommon.Common;
    using ICSharpCode.SharpZipLib.Zip;
    using log4net;
    using Utils = APICommon.Common.Utils;

    /// <summary>
    /// Manages construction and ingestion of synch packages
    /// </summary>
    internal class PackageImportExportManager
    {
        #region constants

        /// <summary>
        /// Used as the temp subfolder name, the base name of the package database file and the
        /// manifest root element; the XPath queries in ExtractPackage spell the root name out
        /// literally, so the two must change together.
        /// </summary>
        public const string PackageName = "SollavanExport";

        #endregion

        #region static fields

        /// <summary>
        /// One logger per declaring type, shared by all instances.
        /// </summary>
        private static readonly ILog LogWriter = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region public fields

        public const string ArchiveExtension = ".ths";

        /// <summary>
        /// Written to the manifest's storageVersion attribute; ExtractPackage rejects any package
        /// whose version is not exactly equal to this value.
        /// </summary>
        public static Version CurrentStorageVersion = new Version(1, 0);

        #endregion

        /// <summary>
        /// Handler for plain status text, such as "Playlist preload: 3 of 10".
        /// </summary>
        public delegate void SynchManagerMessageEventHandler(string message);

        /// <summary>
        /// Handler for status text paired with a whole-job percentage.
        /// </summary>
        public delegate void SynchManagerProgressEventHandler(string message, int percentComplete);

        /// <summary>
        /// Written at the package root by CreatePackage and read from the same place by
        /// ExtractPackage.
        /// </summary>
        public const string ManifestFilename = "Manifest.xml";
        /// <summary>
        /// Raised with a percentage that has already been mapped through _jobProgressHelper, so
        /// subscribers see whole-job progress rather than stage progress.
        /// </summary>
        public event SynchManagerProgressEventHandler SynchProgressUpdate;
        /// <summary>
        /// Raised for text-only updates; the preload loops only count and report when something is
        /// subscribed.
        /// </summary>
        public event SynchManagerMessageEventHandler SynchMessageUpdate;

        #region fields

        /// <summary>
        /// Holds the current progress window. SetupFlags picks the window that stage-level
        /// percentages are mapped into by GetTotalProgressComplete, and each method resets it to
        /// (0, 100) before it reports whole-job values itself.
        /// </summary>
        private readonly JobProgressHelper _jobProgressHelper = new JobProgressHelper();
        /// <summary>
        /// Source of the live lists, data access, filter, datasource and settings state that is
        /// exported and imported.
        /// </summary>
        private readonly ApplicationLogic _sollavanApp;
        /// <summary>
        /// Working folder shared by packaging and extraction, and deleted at the start of each.
        /// </summary>
        private readonly string _tempPackageRootDirectory;
        /// <summary>
        /// May be null or empty; in that case ImportPreload copies nothing and ExtractPackage
        /// leaves it out of the disk-space sum.
        /// </summary>
        private readonly string _preloadDirectory;
        /// <summary>
        /// Collector filled by TracksLoadedToTrackList while the package database loads a list;
        /// ImportPackage replaces it before every load so each load starts from an empty list.
        /// </summary>
        private List<DLL_Track> _newTracks;

        #endregion

        #region constructor and destructor

        /// <summary>
        /// Setup a new package manager
        /// </summary>
        /// <param name="sollavanApp">core</param>
        /// <param name="packageTempLocation">temp root</param>
        /// <param name="preloadDirectory">optional preload directory </param>
        public PackageImportExportManager(ApplicationLogic sollavanApp, string packageTempLocation, string preloadDirectory)
        {
            _sollavanApp = sollavanApp;
            // For a temp location X the working folder is X\SollavanExport; it is not created
            // here, only when a package is built.
            _tempPackageRootDirectory = Path.Combine(packageTempLocation, PackageName);
            _preloadDirectory = preloadDirectory;
        }
        #endregion

        #region private functions

        /// <summary>
        /// Updates the progress.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="percentageComplete">The percentage.</param>
        private void UpdateProgress(string message, int percentageComplete)
        {
            // The mapping is only computed when someone is listening; callers pass a null message
            // when only the number matters.
            if (SynchProgressUpdate != null)
            {
                int totalProgress = _jobProgressHelper.GetTotalProgressComplete(percentageComplete);
                SynchProgressUpdate(message, totalProgress);
            }
        }

        #endregion

        #region public functions


        /// <summary>
        /// Create a new synch package and associate the applicaiton with that package
        /// </summary>
        /// <returns>synch package info</returns>
        public SynchPackage CreatePackage(List<SyncDataType> synchDataTypes)
        {
            // Starts from the full 0–100 range; the stage windows set further down are narrowed
            // from this one.
            _jobProgressHelper.SetupFlags(0, 100);

            try
            {
                // Any earlier package in the folder, whether built here or extracted, is removed
                // recursively so stale files cannot end up in the new package.
                if (Directory.Exists(_tempPackageRootDirectory))
                { Directory.Delete(_tempPackageRootDirectory, true); }

                Directory.CreateDirectory(_tempPackageRootDirectory);
            }
            catch (Exception ex)
            {
                // Folder failures are logged and rethrown, because nothing can be packaged without
                // the folder.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed creating temp package root [" + _tempPackageRootDirectory + "]"));

                throw;
            }
            LogWriter.Debug("Created temp package root [" + _tempPackageRootDirectory + "]");

            // Nothing is open yet, so this cancel needs no cleanup; from the next line on, every
            // exit must close packageManager first.
            if (BackgroundJobManager.StopIsPending())
            { throw new SyncException("Synch cancelled"); }

            // Creates the package database inside the working folder; ImportPackage later opens
            // the same file name under the package root.
            DataAccessManager packageManager = new DataAccessManager(Path.Combine(_tempPackageRootDirectory, PackageName + ".s3db"));
            // Forwards the database's own progress into this job's events, mapped through whatever
            // window is current.
            packageManager.ProgressMessage += SynchDataAccessManagerProgressMessage;
            packageManager.ProgressUpdate += DataAccessManagerProgressUpdate;

            // Preview files are gathered here; the folder is only created when Preload is
            // requested together with Playlist or Shortlist, since only those two stages copy
            // previews.
            string previewSourceDir = Path.Combine(_tempPackageRootDirectory, "Preload");

            if (synchDataTypes.Contains(SyncDataType.Preload))
            {
                if (synchDataTypes.Contains(SyncDataType.Playlist) || synchDataTypes.Contains(SyncDataType.Shortlist))
                {
                    try
                    {
                        Directory.CreateDirectory(previewSourceDir);
                    }
                    catch (Exception ex)
                    {
                        // The database is closed before rethrowing so its file is not left open.
                        packageManager.Close();
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed creating preload root [" + previewSourceDir + "]"));

                        throw;
                    }
                    LogWriter.Debug("Created preload root [" + previewSourceDir + "]");
                }
            }

            if (BackgroundJobManager.StopIsPending())
            {
                packageManager.Close();
                throw new SyncException("Synch cancelled");
            }

            // add playlist tracks
            try
            {
                // Playlist stage, mapped into a window of (0, 40). Any exception in this try,
                // including a cancellation thrown inside it, passes through the catch below, which
                // closes, logs and rethrows it.
                if (synchDataTypes.Contains(SyncDataType.Playlist))
                {
                    _jobProgressHelper.SetupFlags(0, 40);
                    var playlistTracks = _sollavanApp.GetPlaylistArray();

                    LogWriter.Debug("Synching [" + playlistTracks.Count + "] playlist tracks");
                    // False means the tracks could not be written to the package database; the
                    // else branch turns that into a SyncException.
                    if (packageManager.AddTracksToList(playlistTracks, TrackListType.Playlist))
                    {
                        // finalize progress
                        _jobProgressHelper.SetupFlags(0, 100);
                        // Back on the full range, so 40 is reported as an absolute whole-job
                        // value.
                        UpdateProgress(null, 40);

                        // add preloads for the playlist tracks
                        if (synchDataTypes.Contains(SyncDataType.Preload))
                        {
                            LogWriter.Debug("Synching preload data");
                            // Counts only while a message subscriber exists, because it exists
                            // only to build the "n of m" text.
                            int counter = 0;
                            foreach (var t in playlistTracks)
                            {
                                if (BackgroundJobManager.StopIsPending())
                                {
                                    packageManager.Close();
                                    throw new SyncException("Synch cancelled");
                                }

                                if (SynchMessageUpdate != null)
                                {
                                    counter++;
                                    SynchMessageUpdate("Playlist preload: " + counter + " of " + playlistTracks.Count);
                                }

                                // copy preview
                                if (t.IsPreloaded())
                                {
                                    // Only the file name is kept, so every preview lands flat in
                                    // the Preload folder; two tracks with the same file name leave
                                    // a single copy there because the copy overwrites.
                                    FileInfo preloadFileInfo = new FileInfo(t.PreloadedPreviewURL);
                                    // A preview whose file is gone is skipped without a log entry;
                                    // copy errors are logged and do not stop the package.
                                    if (File.Exists(preloadFileInfo.FullName))
                                    {
                                        string dest = Path.Combine(previewSourceDir, preloadFileInfo.Name);
                                        try
                                        {
                                            preloadFileInfo.CopyTo(dest, true);
                                        }
                                        catch (Exception ex)
                                        {
                                            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed copying Preload preview file [" + dest + "]"));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // The database layer logs its own detail, so only a pointer to those logs
                        // is written here.
                        LogWriter.Error("Failed copying playlist data, see DataAccess or Database Manager logs for more info");
                        packageManager.Close();
                        throw new SyncException("Failed copying playlist data, see DataAccess or Database Manager logs for more info");
                    }
                }
            }
            catch (Exception ex)
            {
                // Closes and logs for any failure in the playlist stage before passing it on
                // unchanged.
                packageManager.Close();
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed copying playlist data"));

                throw;
            }
            // Reported even when Playlist was not requested, so the bar still moves past that
            // stage.
            UpdateProgress(null, 50);
            if (BackgroundJobManager.StopIsPending())
            {
                packageManager.Close();
                throw new SyncException("Synch cancelled");
            }
            // add shortlist tracks
            if (synchDataTypes.Contains(SyncDataType.Shortlist))
            {
                // Shortlist stage, mapped into a window of (50, 10).
                _jobProgressHelper.SetupFlags(50, 10);
                var shortlistTracks = _sollavanApp.GetShortlistArray();
                LogWriter.Debug("Synching [" + shortlistTracks.Count + "] shortlist tracks");

                if (packageManager.AddTracksToList(shortlistTracks, TrackListType.Shortlist))
                {
                    if (BackgroundJobManager.StopIsPending())
                    {
                        packageManager.Close();
                        throw new SyncException("Synch cancelled");
                    }

                    // finalize progress
                    _jobProgressHelper.SetupFlags(0, 100);
                    // Absolute 60 once the shortlist rows are stored.
                    UpdateProgress(null, 60);

                    // add preloads for the shortlist tracks
                    if (synchDataTypes.Contains(SyncDataType.Preload))
                    {
                        LogWriter.Debug("Synching preload data");
                        int counter = 0;
                        foreach (var t in shortlistTracks)
                        {
                            if (BackgroundJobManager.StopIsPending())
                            {
                                packageManager.Close();
                                throw new SyncException("Synch cancelled");
                            }

                            if (SynchMessageUpdate != null)
                            {
                                counter++;
                                SynchMessageUpdate("Shortlist preload: " + counter + " of " + shortlistTracks.Count);
                            }

                            // copy preview
                            if (t.IsPreloaded())
                            {
                                // Unlike the playlist loop, there is no existence check here; a
                                // missing preview makes CopyTo throw, and the catch logs it and
                                // moves on.
                                FileInfo preloadFileInfo = new FileInfo(t.PreloadedPreviewURL);
                                string dest = Path.Combine(previewSourceDir, preloadFileInfo.Name);
                                try
                                {
                                    preloadFileInfo.CopyTo(dest, true);
                                }
                                catch (Exception ex)
                                {
                                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed copying Preload preview file [" + dest + "]"));
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A failed shortlist write aborts the whole package.
                    LogWriter.Error("Failed copying shortlist data, see DataAccess or Database Manager logs for more info");
                    packageManager.Close();
                    throw new SyncException("Failed copying shortlist data, see DataAccess or Database Manager logs for more info");
                }
            }
            // Absolute 70 before history, whether or not Shortlist was requested.
            UpdateProgress(null, 70);
            if (BackgroundJobManager.StopIsPending())
            {
                packageManager.Close();
                throw new SyncException("Synch cancelled");
            }
            // Kept outside the block because the history list is local to it but its count is
            // needed for the manifest.
            int historySize = 0;
            if (synchDataTypes.Contains(SyncDataType.History))
            {
                // History stage, mapped into a window of (70, 20).
                _jobProgressHelper.SetupFlags(70, 20);
                // The application's live data access manager is the source here, so its progress
                // events are forwarded to report through this job's window.
                DataAccessManager access = _sollavanApp.GetDataAccessManager();
                access.ProgressMessage += SynchDataAccessManagerProgressMessage;
                access.ProgressUpdate += DataAccessManagerProgressUpdate;
                var historyItems = _sollavanApp.GetDataAccessManager().GetItemsFromHistory();
                historySize = historyItems.Count;
                LogWriter.Debug("Synching [" + historySize + "] tracks in history");

                if (BackgroundJobManager.StopIsPending())
                {
                    packageManager.Close();
                    throw new SyncException("Synch cancelled");
                }
                // A failed history write returns null instead of throwing, so callers must check
                // for null; the working folder is left partly filled.
                if (!packageManager.AddHistoryItemsToHistory(historyItems))
                {
                    packageManager.Close();
                    return null;
                }
            }
            // Absolute 90 after history; filters and settings have no window of their own.
            UpdateProgress(null, 90);

            // copy filters
            if (synchDataTypes.Contains(SyncDataType.Filters))
            {
                // Filters are copied from the live store into the package database unchanged.
                LogWriter.Debug("Synching filters");
                List<DLL_Filter> filters = _sollavanApp.GetDataAccessManager().LoadFilters();
                packageManager.SaveFilters(filters);
            }
            UpdateProgress(null, 95);

            // copy settings
            if (synchDataTypes.Contains(SyncDataType.Settings))
            {
                // Settings cover four stores: application settings, suppressed genres, datasource
                // settings and last fetch times. ImportPackage reads the same four back when
                // Settings is imported.
                LogWriter.Debug("Synching settings");
                var appSettings = _sollavanApp.GetDataAccessManager().LoadApplicationSettings();
                packageManager.SaveApplicationSettings(appSettings);

                var suppressed = _sollavanApp.GetDataAccessManager().LoadSupressedGenres();
                packageManager.SaveSupressedGenres(suppressed);

                var datasources = _sollavanApp.GetDataAccessManager().LoadDatasourceSettings();
                packageManager.SaveDatasourceSettings(datasources);

                var fetches = _sollavanApp.GetDatasourceManager().GetLastFetchTimes();
                packageManager.SaveLastFetchTimes(fetches);
            }

            if (BackgroundJobManager.StopIsPending())
            {
                packageManager.Close();
                throw new SyncException("Synch cancelled");
            }

            if (SynchMessageUpdate != null)
            {
                // Reported only when a subscriber exists.
                SynchMessageUpdate("Creating package object..");
            }

            // The package records the working folder, the storage version, the running assembly's
            // version, the current time and the same list of requested types.
            SynchPackage result = new SynchPackage(_tempPackageRootDirectory, CurrentStorageVersion, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version, DateTime.Now, synchDataTypes);
            if (synchDataTypes.Contains(SyncDataType.Playlist))
            {
                // The count comes from a fresh call to the application, not from the list copied
                // earlier.
                result.PlaylistSize = _sollavanApp.GetPlaylistArray().Count;
            }
            if (synchDataTypes.Contains(SyncDataType.Shortlist))
            {
                result.ShortlistSize = _sollavanApp.GetShortlistArray().Count;
            }
            if (synchDataTypes.Contains(SyncDataType.History))
            {
                // Uses the count captured during the history stage.
                result.HistorySize = historySize;
            }
            if (synchDataTypes.Contains(SyncDataType.Preload))
            {
                // Size of the preview folder in megabytes, rounded to two decimals; for example,
                // 12.3456 is stored as 12.35.
                result.DiskSizeMb = Math.Round(Utils.ConvertBytesToMegabytes(Utils.CalculateFolderSize(previewSourceDir)), 2);
            }

            if (BackgroundJobManager.StopIsPending())
            {
                packageManager.Close();
                throw new SyncException("Synch cancelled");
            }

            // create package manifest file
            string packageManifestFilepath = Path.Combine(_tempPackageRootDirectory, ManifestFilename);
            // The manifest is the only part ExtractPackage reads without opening the database, so
            // everything needed to describe the package goes here.
            XmlDocument doc = new XmlDocument();

            // The root element carries storageVersion, applicationVersion and creationDate as
            // attributes; ExtractPackage reads these three by XPath.
            var packageElem = (XmlElement)doc.AppendChild(doc.CreateElement(PackageName));
            packageElem.SetAttribute("storageVersion", result.StorageVersion.ToString());
            packageElem.SetAttribute("applicationVersion", result.ApplicationVersion.ToString());
            packageElem.SetAttribute("creationDate", result.CreationTimestamp);
            // One DataType element per requested type, holding the enum name; ExtractPackage turns
            // these names back into values, so renaming an enum member changes how older manifests
            // are read.
            var datatypes = packageElem.AppendChild(doc.CreateElement("Contents"));
            foreach (SyncDataType type in result.Contents)
            {
                XmlElement dataTypeElem = (XmlElement)datatypes.AppendChild(doc.CreateElement("DataType"));
                dataTypeElem.InnerText = type.ToString();
            }

            if (BackgroundJobManager.StopIsPending())
            {
                packageManager.Close();
                throw new SyncException("Synch cancelled");
            }

            if (synchDataTypes.Contains(SyncDataType.Preload))
            {
                XmlElement elem = (XmlElement)packageElem.AppendChild(doc.CreateElement("PreloadFolderSizeMB"));
                // Invariant culture keeps the decimal point as "." whatever the machine's locale,
                // so 12.35 is not written as 12,35.
                elem.InnerText = result.DiskSizeMb.ToString(CultureInfo.InvariantCulture);
            }

            if (BackgroundJobManager.StopIsPending())
            {
                packageManager.Close();
                throw new SyncException("Synch cancelled");
            }

            // The count elements are written for information; the manifest parsing in
            // ExtractPackage reads only the root attributes and Contents.
            if (synchDataTypes.Contains(SyncDataType.Playlist))
            {
                XmlElement elem = (XmlElement)packageElem.AppendChild(doc.CreateElement("PlaylistSize"));
                elem.InnerText = result.PlaylistSize.ToString(CultureInfo.InvariantCulture);
            }
            if (synchDataTypes.Contains(SyncDataType.Shortlist))
            {
                XmlElement elem = (XmlElement)packageElem.AppendChild(doc.CreateElement("ShortlistSize"));
                elem.InnerText = result.ShortlistSize.ToString(CultureInfo.InvariantCulture);
            }
            if (synchDataTypes.Contains(SyncDataType.History))
            {
                XmlElement elem = (XmlElement)packageElem.AppendChild(doc.CreateElement("HistorySize"));
                elem.InnerText = result.HistorySize.ToString(CultureInfo.InvariantCulture);
            }

            // write package manifest
            try
            {
                // Without a manifest the package cannot be extracted, so a failed write closes the
                // database, logs and rethrows.
                doc.Save(packageManifestFilepath);
            }
            catch (Exception ex)
            { // this is critical
                packageManager.Close();
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed writing manifest XML [" + packageManifestFilepath + "]"));

                throw;
            }

            if (BackgroundJobManager.StopIsPending())
            {
                packageManager.Close();
                throw new SyncException("Synch cancelled");
            }

            // Normal close; the working folder stays in place for the caller, which receives its
            // path through the result.
            packageManager.Close();
            UpdateProgress(null, 100);

            return result;
        }


        /// <summary>
        /// synch data access calls this to provide messaging when loading tracks for the synch archive
        /// </summary>
        /// <param name="packageManager">package manager</param>
        /// <param name="message">string</param>
        private void SynchDataAccessManagerProgressMessage(DataAccessManager packageManager, string message)
        {
            // Passes database status text straight through to message subscribers.
            if (SynchMessageUpdate != null)
            {
                SynchMessageUpdate(message);
            }
        }

        /// <summary>
        /// synch data access calls this to provide progress update when loading tracks for the synch archive
        /// </summary>
        /// <param name="packageManager">package manager</param>
        /// <param name="message">string</param>
        /// <param name="percentComplete">synch percent complete</param>
        private void DataAccessManagerProgressUpdate(DataAccessManager packageManager, string message, int percentComplete)
        {
            // Maps the database's stage percentage through the current window before raising it.
            if (SynchProgressUpdate != null)
            {
                SynchProgressUpdate(message, _jobProgressHelper.GetTotalProgressComplete(percentComplete));
            }
        }

        /// <summary>
        /// sollavan app triggers this when it loads and updates track info for an outside list, and we need to trap
        /// tracks for the import operation
        /// </summary>
        /// <param name="packageManager">track list manager</param>
        /// <param name="message">string</param>
        /// <param name="percentComplete">progress</param>
        private void TrackListManagerProgressUpdate(TrackListManager packageManager, string message, int percentComplete)
        {
            // Same mapping for the playlist and shortlist managers, which ImportPackage subscribes
            // to only for the length of the import.
            if (SynchProgressUpdate != null)
            {
                SynchProgressUpdate(message, _jobProgressHelper.GetTotalProgressComplete(percentComplete));
            }
        }

        #region package manipulation

        /// <summary>
        /// Parse out the contents of an archive and return a package object
        /// </summary>
        /// <param name="archive">archive</param>
        /// <returns>synch package</returns>
        public SynchPackage ExtractPackage(SynchArchive archive)
        {
            // This file is deleted after a successful extraction, so callers must not expect the
            // archive to exist afterwards.
            string packageFilepath = archive.Path;
            // Extraction reports its own 0-100, as CreatePackage does.
            _jobProgressHelper.SetupFlags(0, 100);

            try
            {
                // Clears any package built by CreatePackage as well, because both use the same
                // folder.
                if (Directory.Exists(_tempPackageRootDirectory))
                { Directory.Delete(_tempPackageRootDirectory, true); }
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed deleting old synch package [" + _tempPackageRootDirectory + "]"));
                throw;
            }
            // Extraction reports fixed checkpoints: 20, 50, 80, 90 and 100.
            UpdateProgress(null, 20);
            if (BackgroundJobManager.StopIsPending())
            { throw new SyncException("Synch cancelled"); }

            try
            {
                FastZip zip = new FastZip();
                // Unpacks the whole archive into the working folder; failures are logged and
                // rethrown.
                zip.ExtractZip(packageFilepath, _tempPackageRootDirectory, null);
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting synch archive [" + packageFilepath + "]"));
                throw;
            }
            UpdateProgress(null, 50);
            // if there is a Preload.zip, it needs to be extracted individually, 
            // because the zip library cannot be trusted to accurately unzip archives within archives
            string preloadSubArchive = Path.Combine(_tempPackageRootDirectory, "Preload.zip");
            // When a nested Preload.zip is present, it is unpacked into the Preload subfolder and
            // then deleted so the packed copy is not left beside its contents.
            if (File.Exists(preloadSubArchive))
            {
                try
                {
                    var zip = new FastZip();
                    zip.ExtractZip(preloadSubArchive, Path.Combine(_tempPackageRootDirectory, "Preload"), null);
                    File.Delete(preloadSubArchive);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting preload archive [" + preloadSubArchive + "]"));
                    throw;
                }
            }

            // Holds the file being processed so the log entry can name it if a move fails.
            string badDirName = "";
            try
            {
                // this is really horrible, but the 'clean' way of extracting the archive adds a prefix to every extracted filename
                DirectoryInfo dirExtractRoot = new DirectoryInfo(_tempPackageRootDirectory);
                // Only top-level files are listed. The Preload folder is created whenever any
                // top-level file exists, such as the manifest, not only when prefixed files are
                // present.
                FileInfo[] extracted = dirExtractRoot.GetFiles();
                string correctedDir = Path.Combine(_tempPackageRootDirectory, "Preload");
                if ((extracted.Length > 0) && !Directory.Exists(correctedDir))
                { Directory.CreateDirectory(correctedDir); }
                foreach (FileInfo file in extracted)
                {
                    badDirName = file.FullName;
                    // A top-level file whose name begins with the literal text "Preload\" is moved
                    // into the Preload folder with that prefix removed; a file named
                    // "Preload\a.mp3" becomes a.mp3 inside Preload.
                    if (file.Name.StartsWith("Preload\\"))
                    {
                        string correctedPath = file.Name.Replace("Preload\\", "");
                        file.MoveTo(Path.Combine(correctedDir, correctedPath));
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures while moving are logged and ignored, and extraction goes on.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed cleaning dirty preview path [" + badDirName + "]"));
            }
            UpdateProgress(null, 80);
            if (BackgroundJobManager.StopIsPending())
            { throw new SyncException("Synch cancelled"); }

            // remove recently extracted infile
            try
            {
                // Removes the source archive; failure to delete it stops the extraction.
                File.Delete(packageFilepath);
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed deleting synch package archive [" + packageFilepath + "]"));
                throw;
            }
            UpdateProgress(null, 90);
            if (BackgroundJobManager.StopIsPending())
            { throw new SyncException("Synch cancelled"); }

            // parse manifest
            string filepath = Path.Combine(_tempPackageRootDirectory, ManifestFilename);
            XmlDocument doc = new XmlDocument();
            // With no resolver, external entities and DTDs referenced by the manifest are not
            // fetched. Load sits outside the try below, so a missing or malformed manifest
            // propagates without the "Failed ingesting manifest" log entry.
            doc.XmlResolver = null;
            doc.Load(filepath);

            SynchPackage result;
            try
            {
                // A manifest without storageVersion defaults to 0.0, which then fails the equality
                // test against 1.0.
                Version packageVersion = new Version(0, 0);
                XmlNode packageVersionNode = doc.SelectSingleNode("/SollavanExport/@storageVersion");
                if (packageVersionNode != null)
                { packageVersion = new Version(packageVersionNode.InnerText); }
                if (BackgroundJobManager.StopIsPending())
                { throw new SyncException("Synch cancelled"); }

                // The comparison is exact: a manifest value of "1.0.0" parses with Build 0 while
                // CurrentStorageVersion has no build part, so they are not equal. A mismatch
                // returns null rather than throwing, and progress stops short of 100.
                if (!packageVersion.Equals(CurrentStorageVersion))
                {
                    LogWriter.Error("Storage version mismatch Package[" + packageVersion + "] Current[" + CurrentStorageVersion + "]");
                    return null;
                }

                // Application version is informational and defaults to 0.0; unparsable text makes
                // the Version constructor throw, which the catch logs and rethrows.
                Version appVersion = new Version(0, 0);
                XmlNode appVersionNode = doc.SelectSingleNode("/SollavanExport/@applicationVersion");
                if (appVersionNode != null)
                { appVersion = new Version(appVersionNode.InnerText); }

                // Falls back to the current time when the attribute is missing; DateTime.Parse
                // reads the text with the current culture.
                DateTime createDateTime = DateTime.Now;
                XmlNode createdDateNode = doc.SelectSingleNode("/SollavanExport/@creationDate");
                if (createdDateNode != null)
                {
                    createDateTime = DateTime.Parse(createdDateNode.InnerText);
                }

                List<SyncDataType> dataTypes = new List<SyncDataType>();
                // An empty or missing Contents list leaves dataTypes empty rather than failing.
                XmlNodeList nodes = doc.SelectNodes("//SollavanExport/Contents/DataType");
                if ((nodes != null) && (nodes.Count > 0))
                {
                    foreach (XmlNode node in nodes)
                    {
                        dataTypes.Add(Utils.EnumFromString<SyncDataType>(node.InnerText));
                    }
                }

                // Built with the values read from the manifest and pointing at the working folder
                // the archive was unpacked into.
                result = new SynchPackage(_tempPackageRootDirectory, packageVersion, appVersion, createDateTime, dataTypes);

                if (BackgroundJobManager.StopIsPending())
                { throw new SyncException("Synch cancelled"); }

                // The check adds whatever GetDiskSpaceFromPathInMB reports for the preload folder
                // to the package's DiskSizeMb. For example, 500 reported plus a 20 MB package
                // gives 520, and that throws if MinDiskSpaceAllowedInMB is 1000 or more. Without a
                // preload folder, only DiskSizeMb counts.
                double totalRequiredDiskspace = 0;

                if (!string.IsNullOrEmpty(_preloadDirectory))
                { totalRequiredDiskspace += NetworkHelper.GetDiskSpaceFromPathInMB(_preloadDirectory); }
                totalRequiredDiskspace += result.DiskSizeMb;

                if (totalRequiredDiskspace <= ApplicationLogic.MinDiskSpaceAllowedInMB)
                {
                    string msg = "Diskspace threshold [" + ApplicationLogic.MinDiskSpaceAllowedInMB + "] reached Required[" + totalRequiredDiskspace + "]";
                    LogWriter.Error(msg);

                    // This is logged here and logged again by the catch below before it reaches
                    // the caller.
                    throw new SyncException(msg);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed ingesting manifest file [" + filepath + "]"));
                throw;
            }

            // Only reached when the version and disk checks pass.
            UpdateProgress(null, 100);

            return result;
        }

        /// <summary>
        /// Collects tracks imported from synch packages, which are to be served into playlists and/or shortlists
        /// </summary>
        /// <param name="tracksAdded">tracks</param>
        /// <param name="list">track list type</param>
        private void TracksLoadedToTrackList(List<DLL_Track> tracksAdded, TrackListType list)
        {
            // Raised by the package database while LoadTrackList runs; the list type is ignored,
            // so all tracks go into whichever collector ImportPackage set up for the current load.
            // ImportPackage reads _newTracks right after LoadTrackList returns.
            _newTracks.AddRange(tracksAdded);
        }

        /// <summary>
        /// ingest a package into the application's live state
        /// </summary>
        /// <param name="synchPackage">synch package info</param>
        /// <param name="importActions">what to do with package</param>
        /// <returns>success</returns>
        public bool ImportPackage(SynchPackage synchPackage, List<SyncImportAction> importActions)
        {
            // Kept outside the try so the finally block can close it whether or not it was ever
            // opened.
            DataAccessManager archive = null;

            try
            {
                // The live store that history and settings are written into.
                DataAccessManager destination = _sollavanApp.GetDataAccessManager();
                // Opens the database file that CreatePackage wrote, using the same name under the
                // package's root folder.
                archive = new DataAccessManager(Path.Combine(synchPackage.RootFolder, PackageName + ".s3db"));
                // Routes loaded tracks into _newTracks; the two list-manager subscriptions after
                // it are removed in the finally block.
                archive.TracksLoadedToTracklistEvent += TracksLoadedToTrackList;
                _sollavanApp.GetPlaylistManager().ProgressUpdate += TrackListManagerProgressUpdate;
                _sollavanApp.GetShortlistManager().ProgressUpdate += TrackListManagerProgressUpdate;

                if (BackgroundJobManager.StopIsPending())
                {
                    archive.Close();
                    throw new SyncException("Synch cancelled");
                }

                // Each action takes an equal whole-number share of 100. With 3 actions the share
                // is 33 and progress ends at 99; with more than 100 actions the share is 0.
                int progress = 0;
                // Actions run in list order, and work already done by earlier actions stays
                // applied if a later one fails.
                foreach (SyncImportAction action in importActions)
                {
                    if (BackgroundJobManager.StopIsPending())
                    {
                        archive.Close();
                        throw new SyncException("Synch cancelled");
                    }

                    if (action.DataType.Equals(SyncDataType.Playlist))
                    {
                        UpdateProgress("Importing Playlist..", progress);
                        // Maps this action's internal progress into its share, from progress to
                        // progress plus the share.
                        _jobProgressHelper.SetupFlags(progress, progress + (100 / importActions.Count));

                        // Overwrite empties the live playlist first. When Preload is also being
                        // imported, the old tracks' preview files are deleted before clearing, and
                        // each failed delete is only logged.
                        if (action.WriteAction.Equals(SynchWriteAction.Overwrite))
                        {
                            // check for preloads to delete as well
                            if (SynchDataTypeInImportActions(SyncDataType.Preload, importActions))
                            {
                                var olditems = _sollavanApp.GetPlaylistArray();
                                foreach (var item in olditems)
                                {
                                    if (BackgroundJobManager.StopIsPending())
                                    {
                                        // This path does not close archive itself; the finally
                                        // block closes it.
                                        throw new SyncException("Synch cancelled");
                                    }
                                    if (item.IsPreloaded() && File.Exists(item.PreloadedPreviewURL))
                                    {
                                        try
                                        {
                                            File.Delete(item.PreloadedPreviewURL);
                                        }
                                        catch (Exception ex)
                                        {
                                            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed removing playlist preload [" + item.PreloadedPreviewURL + "]"));
                                        }
                                    }
                                }
                            }
                            // Runs on every Overwrite, whether or not the preview files were
                            // deleted.
                            _sollavanApp.ClearPlaylist();
                        }

                        if (BackgroundJobManager.StopIsPending())
                        {
                            archive.Close();
                            throw new SyncException("Synch cancelled");
                        }

                        // A fresh collector is created so only this load's tracks are added.
                        _newTracks = new List<DLL_Track>();

                        // When the load fails, the playlist step is skipped without an error and
                        // the loop moves on.
                        if (archive.LoadTrackList(TrackListType.Playlist, null, null))
                        {
                            // since load track list succeeded, start appending to this playlist
                            if (BackgroundJobManager.StopIsPending())
                            {
                                archive.Close();
                                throw new SyncException("Synch cancelled");
                            }

                            // Preview files are copied first so each track's PreloadedPreviewURL
                            // points at the copied file before the track reaches the playlist.
                            if (SynchDataTypeInImportActions(SyncDataType.Preload, importActions))
                            {
                                foreach (DLL_Track track in _newTracks)
                                {
                                    ImportPreload(synchPackage, track);
                                }
                            }
                            // The tracks that come back are announced through the application's
                            // playlist event.
                            var tracks = _sollavanApp.AddOrUpdateTracksToPlaylist(_newTracks, false);
                            _sollavanApp.RaiseTracksAddedToPlaylistEvent(tracks);
                        }
                    }

                    if (action.DataType.Equals(SyncDataType.Shortlist))
                    {
                        // Shortlist import follows the playlist steps, except that tracks are
                        // added one by one through LikePlaylistTrack, with a cancel check for each
                        // track.
                        UpdateProgress("Importing Shortlist..", progress);
                        _jobProgressHelper.SetupFlags(progress, progress + (100 / importActions.Count));

                        if (action.WriteAction.Equals(SynchWriteAction.Overwrite))
                        {
                            // check for preloads to delete as well
                            if (SynchDataTypeInImportActions(SyncDataType.Preload, importActions))
                            {
                                var olditems = _sollavanApp.GetShortlistArray();
                                foreach (var item in olditems)
                                {
                                    if (BackgroundJobManager.StopIsPending())
                                    {
                                        archive.Close();
                                        throw new SyncException("Synch cancelled");
                                    }
                                    if (item.IsPreloaded() && File.Exists(item.PreloadedPreviewURL))
                                    {
                                        try
                                        {
                                            File.Delete(item.PreloadedPreviewURL);
                                        }
                                        catch (Exception ex)
                                        {
                                            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed removing shortlist preload [" + item.PreloadedPreviewURL + "]"));
                                        }
                                    }
                                }
                            }
                            _sollavanApp.ClearShortlist();
                        }

                        if (BackgroundJobManager.StopIsPending())
                        {
                            archive.Close();
                            throw new SyncException("Synch cancelled");
                        }

                        // Replaces the collector filled during any playlist load earlier in this
                        // loop.
                        _newTracks = new List<DLL_Track>();

                        if (archive.LoadTrackList(TrackListType.Shortlist, null, null))
                        {
                            foreach (DLL_Track track in _newTracks)
                            {
                                if (BackgroundJobManager.StopIsPending())
                                {
                                    archive.Close();
                                    throw new SyncException("Synch cancelled");
                                }
                                // The Preload test is repeated for each track; its answer is the
                                // same for the whole list.
                                if (SynchDataTypeInImportActions(SyncDataType.Preload, importActions))
                                {
                                    ImportPreload(synchPackage, track);
                                }
                                _sollavanApp.LikePlaylistTrack(track, false);
                            }
                        }
                    }

                    // history is a collection of timestamped track everything
                    if (action.DataType.Equals(SyncDataType.History))
                    {
                        // History actions narrow the progress window for the history read.
                        UpdateProgress("Importing History..", progress);
                        _jobProgressHelper.SetupFlags(progress, progress + (100 / importActions.Count));

                        if (action.WriteAction.Equals(SynchWriteAction.Overwrite))
                        {
                            // Overwrite calls CleanUpTrackHistory with the current time on the
                            // live store before the package's history is added.
                            destination.CleanUpTrackHistory(DateTime.Now);
                        }

                        if (BackgroundJobManager.StopIsPending())
                        {
                            archive.Close();
                            throw new SyncException("Synch cancelled");
                        }

                        // Subscribed for this history read so that reading the package's history
                        // reports through the current window.
                        archive.ProgressUpdate += DataAccessManagerProgressUpdate;
                        var historyItems = archive.GetItemsFromHistory();

                        if (BackgroundJobManager.StopIsPending())
                        {
                            archive.Close();
                            throw new SyncException("Synch cancelled");
                        }

                        int size = historyItems.Count;
                        LogWriter.Debug("Synching [" + size + "] tracks in history");
                        // A failed history write returns false rather than throwing; the finally
                        // block still closes the archive and removes the subscriptions.
                        if (!destination.AddHistoryItemsToHistory(historyItems))
                        {
                            archive.Close();
                            return false;
                        }
                    }

                    if (action.DataType.Equals(SyncDataType.Filters))
                    {
                        // Filters get no progress window of their own; the bar only moves when the
                        // action ends.
                        UpdateProgress("Importing Filters..", progress);

                        if (BackgroundJobManager.StopIsPending())
                        {
                            archive.Close();
                            throw new SyncException("Synch cancelled");
                        }

                        List<DLL_Filter> filters = archive.LoadFilters();
                        // Overwrite replaces the application's filter set with the package's.
                        // Otherwise only filters that FilterExists reports as absent are added.
                        // Both paths persist the result.
                        if (action.WriteAction.Equals(SynchWriteAction.Overwrite))
                        {
                            _sollavanApp.SetFilters(filters);
                            _sollavanApp.PersistFilters();
                        }
                        else
                        {
                            var manager = _sollavanApp.GetFilterManager();
                            foreach (DLL_Filter filter in filters)
                            {
                                if (!manager.FilterExists(filter))
                                {
                                    manager.AddFilter(filter, false);
                                }
                            }
                            _sollavanApp.PersistFilters();
                        }
                    }
                    if (action.DataType.Equals(SyncDataType.Settings))
                    {
                        // The WriteAction is not consulted for settings.
                        UpdateProgress("Importing Settings..", progress);

                        if (BackgroundJobManager.StopIsPending())
                        {
                            archive.Close();
                            throw new SyncException("Synch cancelled");
                        }

                        // settings are always applied by overwriting current settings within the app
                        var imported = archive.LoadApplicationSettings();
                        // Only the twelve fields copied below are taken from the package; every
                        // other setting keeps its current value. Each store is saved and then
                        // reloaded so the running application picks up the change.
                        var appSettings = destination.LoadApplicationSettings();
                        appSettings.bMediaPlayerSkipTracksBySameArtist = imported.bMediaPlayerSkipTracksBySameArtist;
                        appSettings.bMediaPlayerSkipMixesOfSameTrack = imported.bMediaPlayerSkipMixesOfSameTrack;
                        appSettings.DontStreamPlayback = imported.DontStreamPlayback;
                        appSettings.iFastPreviewSeconds = imported.iFastPreviewSeconds;
                        appSettings.iFastPreviewSkipPercent = imported.iFastPreviewSkipPercent;
                        appSettings.iPlayerSkipPercent = imported.iPlayerSkipPercent;
                        appSettings.sSortKey = imported.sSortKey;
                        appSettings.sSortOrder = imported.sSortOrder;
                        appSettings.bWarnOnStreamingPlayback = imported.bWarnOnStreamingPlayback;
                        appSettings.bShowMessageOnPlaybackErrors = imported.bShowMessageOnPlaybackErrors;
                        appSettings.bPreferredFormatIsLossless = imported.bPreferredFormatIsLossless;
                        appSettings.bAutoPreloadAfterGetLatest = imported.bAutoPreloadAfterGetLatest;

                        destination.SaveApplicationSettings(appSettings);
                        _sollavanApp.ReloadApplicationSettings();

                        // The package's suppressed genres are saved as they are, with no merge.
                        var importedSuppressed = archive.LoadSupressedGenres();
                        destination.SaveSupressedGenres(importedSuppressed);
                        _sollavanApp.ReloadSupressedGenres();

                        if (BackgroundJobManager.StopIsPending())
                        {
                            archive.Close();
                            throw new SyncException("Synch cancelled");
                        }
                        // Datasource settings and last fetch times are replaced the same way, each
                        // followed by a reload.
                        var importedSettings = archive.LoadDatasourceSettings();
                        destination.SaveDatasourceSettings(importedSettings);
                        _sollavanApp.ReloadDatasourceSettings();

                        var importedFetches = archive.LoadLastFetchTimes();
                        destination.SaveLastFetchTimes(importedFetches);
                        _sollavanApp.ReloadLastFetchTimes();
                    }

                    // Reported after every action, including any whose type matched no branch
                    // above.
                    progress += (100 / importActions.Count);
                    UpdateProgress(null, progress);
                }
                archive.Close();
            }
            catch (Exception ex)
            {
                // Every failure, cancellations included, is logged as an import failure and
                // rethrown.
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Import failed"));
                throw;
            }
            finally
            {
                // Runs on success, on failure and on the early false return, so archive is closed
                // on every path even where the body already closed it.
                if (archive != null)
                { archive.Close(); }
                // Removes the list-manager handlers so later list updates do not reach this
                // manager.
                _sollavanApp.GetPlaylistManager().ProgressUpdate -= TrackListManagerProgressUpdate;
                _sollavanApp.GetShortlistManager().ProgressUpdate -= TrackListManagerProgressUpdate;
            }
            // Reached only when every action completed without a failed history write or an
            // exception.
            return true;
        }

        /// <summary>
        /// check if a data type is among the import actions
        /// </summary>
        /// <param name="dataType">datatype to check for</param>
        /// <param name="actions">synch actoins</param>
        /// <returns>exists</returns>
        private static bool SynchDataTypeInImportActions(SyncDataType dataType, IEnumerable<SyncImportAction> actions)
        {
            // Answers whether a data type was requested at all; the matching action's WriteAction
            // is not considered.
            foreach (SyncImportAction action in actions)
            { if (action.DataType.Equals(dataType)) { return true; } }

            return false;
        }

        /// <summary>
        /// import a preload
        /// </summary>
        /// <param name="synchPackage">package</param>
        /// <param name="track">track</param>
        private void ImportPreload(SynchPackage synchPackage, DLL_Track track)
        {
            // The folder where CreatePackage copies previews and where ExtractPackage moves them
            // after extraction.
            string containerDir = Path.Combine(synchPackage.RootFolder, "Preload");
            // Without a preload directory nothing is copied, and the track keeps its URL from the
            // package; the package's working folder is deleted at the next CreatePackage or
            // ExtractPackage.
            if (!string.IsNullOrEmpty(_preloadDirectory))
            {
                if (!Directory.Exists(_preloadDirectory))
                { Directory.CreateDirectory(_preloadDirectory); }

                // preloaded previews need to be copied, else they get deleted by the cleanup script upon new CheckForUpdate calls
                if (!string.IsNullOrEmpty(track.PreloadedPreviewURL))
                {
                    try
                    {
                        // Files are matched by name only, the same flat naming CreatePackage used
                        // when copying previews into the Preload folder.
                        string filename = Utils.GetJustNameFromFilepath(track.PreloadedPreviewURL);
                        string source = Path.Combine(containerDir, filename);
                        string destination = Path.Combine(_preloadDirectory, filename);
                        FileInfo source_fileInfo = new FileInfo(source);
                        // Overwrites any existing file of the same name in the preload directory.
                        source_fileInfo.CopyTo(destination, true);
                        // Set only after the copy succeeds; on failure the track keeps its
                        // previous URL.
                        track.PreloadedPreviewURL = destination;
                    }
                    catch (Exception ex)
                    {
                        // A failed preview copy is logged and the track is still imported.
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed importing preload [" + track.PreloadedPreviewURL + "] from[" + containerDir + "] to[" + _preloadDirectory + "]"));
                    }
                }
            }
        }

        #endregion

        #endregion
    }
}
