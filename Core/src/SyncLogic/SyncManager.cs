/*
 * Coordinates one synch job in either direction and reports its progress and outcome through
 * events. Sending asks PackageImportExportManager to build a package folder, zips that folder into
 * an archive with FastZip, removes the folder and hands the archive to the selected transfer
 * method. Receiving gets an archive from the transfer method and extracts it into a package, then
 * waits for a separate ImportPackage call with the caller's chosen actions. Callers select a
 * direction and a transfer method before starting a job, since both the progress weights and the
 * transfer depend on them, and call Cleanup afterwards. The _package and _archive fields carry the
 * job's on-disk state between these calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using APICommon.Common;
using ICSharpCode.SharpZipLib.Zip;
using log4net;

namespace Core.SyncLogic
{
    internal class SyncManager
    {
        /// <summary>
        /// Logger named after the declaring type, found through reflection rather than a typeof
        /// literal.
        /// </summary>
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public delegate void SynchManagerMessageEventHandler(string message);
        public delegate void SynchManagerProgressEventHandler(string message, int percentComplete);

        /// <summary>
        /// One-based index of the task now running within the job; 0 means no task has been
        /// started.
        /// </summary>
        private int _synchJobCurrentTask;
        /// <summary>
        /// Share of the overall 100% given to each task, in order; null until SetSynchDirection
        /// picks a direction, and while null every progress report is 0.
        /// </summary>
        private List<int> _synchJobTotalTaskSteps;
        private readonly List<SyncDirection> _synchDirections;
        private SyncDirection _selectedSyncDirection;
        private readonly List<ITransferMethod> _transferMethods;
        private ITransferMethod _selectedTransferMethod;
        private readonly List<SyncDataType> _synchDataTypes;
        private readonly PackageImportExportManager _packageImportExportManager;
        private readonly ApplicationLogic _applicationLogic;
        /// <summary>
        /// Package folder held between steps: set after creation or extraction and cleared once it
        /// has been zipped or cleaned up.
        /// </summary>
        private SynchPackage _package;
        /// <summary>
        /// Archive file held between steps: set after zipping or receiving and cleared after
        /// extraction or cleanup.
        /// </summary>
        private SynchArchive _archive;
        /// <summary>
        /// Text of the most recent failure, appended to the failure events; it is only overwritten,
        /// never reset.
        /// </summary>
        private string _errorMessage;
        
        /// <summary>
        /// Set this flag (statically) whenever a synch job is in progress
        /// </summary>
        private static bool _synchInProgress;
        /// <summary>
        /// Static, so it is shared by every instance; SendSynch and ReceiveAndExtractSynch set it,
        /// and only Cleanup clears it.
        /// </summary>
        public static bool SynchInProgress { get { return _synchInProgress; } }

        public event SynchManagerMessageEventHandler TransferMethodChanged;
        public event SynchManagerMessageEventHandler ArchiveSentSuccessfully;
        public event SynchManagerMessageEventHandler ArchiveSendFailed;
        public event SynchManagerMessageEventHandler ArchiveReceivedSuccessfully;
        public event SynchManagerMessageEventHandler ArchiveReceiveFailed;
        public event SynchManagerMessageEventHandler PackageCreationFailed;
        public event SynchManagerMessageEventHandler PackageExtractedSuccessfully;
        public event SynchManagerMessageEventHandler PackageExtractionFailed;
        public event SynchManagerMessageEventHandler PackageArchivedSuccessfully;
        public event SynchManagerMessageEventHandler PackageArchivingFailed;
        public event SynchManagerMessageEventHandler PackageImportedSuccessfully;
        public event SynchManagerMessageEventHandler PackageImportFailed;
        public event SynchManagerProgressEventHandler SynchProgressUpdate;
        public event SynchManagerMessageEventHandler SynchMessageUpdate;

        public SyncDirection Direction { get { return _selectedSyncDirection; } }
        public ITransferMethod TransferMethod { get { return _selectedTransferMethod; } }

        /// <summary>
        /// Both transfer methods and the package manager share the same temp location. Their
        /// progress events are routed through UpdateTaskProgress, so each component's own 0-100
        /// percentage is scaled into the current task's share of the whole job.
        /// </summary>
        public SyncManager(ApplicationLogic applicationLogic, IEnvironmentSettings environmentSettings)
        {
            _applicationLogic = applicationLogic;

            _synchDirections = new List<SyncDirection> { SyncDirection.Send, SyncDirection.Receive };
            _transferMethods = new List<ITransferMethod> { new TransferMethodFileSystem(environmentSettings.SynchPackageTempLocation), new TransferMethodNetwork(environmentSettings.SynchPackageTempLocation) };
            _synchDataTypes = new List<SyncDataType> { SyncDataType.Playlist, SyncDataType.Shortlist, SyncDataType.Preload, SyncDataType.History, SyncDataType.Filters, SyncDataType.Settings };
            
            _packageImportExportManager = new PackageImportExportManager(_applicationLogic, environmentSettings.SynchPackageTempLocation, environmentSettings.PreloadDirectory);
            _packageImportExportManager.SynchProgressUpdate += UpdateProgressFromChainedEvent;
            _packageImportExportManager.SynchMessageUpdate += PackageImportExportManagerSynchMessageUpdate;

            foreach (ITransferMethod transferMethod in _transferMethods)
            {
                transferMethod.SynchProgressUpdate += UpdateProgressFromChainedEvent;
            }
        }
        /// <summary>
        /// Ends the job: clears the shared in-progress flag and deletes whatever archive file and
        /// package folder are still held.
        /// </summary>
        public void Cleanup()
        {
            _synchInProgress = false;
            CleanupArchiveAndPackage();
        }

        /// <summary>
        /// Passes package manager messages straight on to this class's subscribers.
        /// </summary>
        void PackageImportExportManagerSynchMessageUpdate(string message)
        {
            if (SynchMessageUpdate != null)
            {
                SynchMessageUpdate(message);
            }
        }
        /// <summary>
        /// True while a package folder is held, e.g. between extraction and cleanup on the receive
        /// side.
        /// </summary>
        public bool PackageCreated { get { return (_package != null); } }
        public bool ArchiveCreated { get { return (_archive != null); } }

        private void InitialiseJobProgressCounters(List<int> jobTaskSteps)
        {
            _synchJobTotalTaskSteps = jobTaskSteps;
            _synchJobCurrentTask = 0;
        }
        /// <summary>
        /// Keeps the weights chosen by SetSynchDirection but rewinds to before the first task, so
        /// each new job starts again from 0%.
        /// </summary>
        private void ResetCurrentJobProgressCounters()
        {
            _synchJobCurrentTask = 0;
        }
        /// <summary>
        /// Advances only while weights remain: with three weights the fourth call changes nothing
        /// and raises no event. The start of a task is reported as that task at 0%, which is the
        /// sum of the earlier weights.
        /// </summary>
        private void StartNextJobProgressTask(string message)
        {
            if ((_synchJobTotalTaskSteps != null) && (_synchJobTotalTaskSteps.Count > _synchJobCurrentTask))
            {
                _synchJobCurrentTask++;
                UpdateTaskProgress(message, 0);
            }
        }
        /// <summary>
        /// Overall percent is the sum of the weights of finished tasks plus the current weight
        /// times percentageComplete/100. For example, with send weights 40, 20, 40 and task 2 at
        /// 50%, this gives 40 + 20 × 0.5 = 50. A percentage above 0 reads the weight at index
        /// current-1, so a task must already have been started.
        /// </summary>
        private void UpdateTaskProgress(string message, double percentageComplete)
        {
            double overallPercentageComplete = 0;

            if ((_synchJobTotalTaskSteps != null) && (_synchJobTotalTaskSteps.Count >= _synchJobCurrentTask))
            {
                // Adds the full weight of each task before the current one.
                for (int i = 0; i < (_synchJobCurrentTask - 1); i++)
                {
                    overallPercentageComplete += _synchJobTotalTaskSteps[i];
                }
                // A 0% report adds nothing for the current task, so a task's start shows only the
                // earlier weights.
                if (percentageComplete > 0)
                {
                    overallPercentageComplete += (_synchJobTotalTaskSteps[_synchJobCurrentTask - 1] * (percentageComplete / 100));
                }
            }
            // Convert.ToInt32 rounds to the nearest whole number, with halves going to the even
            // number.
            UpdateProgress(message, Convert.ToInt32(overallPercentageComplete));
        }

        #region Local Methods (selection, creation and import of packages)
        public List<SyncDataType> GetSynchDataTypes()
        {
            return _synchDataTypes;
        }
        public List<SyncDirection> GetSynchDirectionOptions()
        {
            return _synchDirections;
        }
        /// <summary>
        /// Send weights cover create, archive and send; Receive weights cover receive, extract and
        /// import. Any other value keeps the previous weights.
        /// </summary>
        public void SetSynchDirection(SyncDirection direction)
        {
            _selectedSyncDirection = direction;

            if (_selectedSyncDirection.Equals(SyncDirection.Send))
            {
                InitialiseJobProgressCounters(new List<int> { 40, 20, 40 });
            }
            else
            {
                if (_selectedSyncDirection.Equals(SyncDirection.Receive))
                {
                    InitialiseJobProgressCounters(new List<int> { 30, 20, 50 });
                }
            }
        }
        /// <summary>
        /// Lists the Type of each available transfer method, in construction order.
        /// </summary>
        public List<SyncTransferMethod> GetTransferMethodOptions()
        {
            List<SyncTransferMethod> transferMethods = new List<SyncTransferMethod>();
            foreach (ITransferMethod transferMethod in _transferMethods)
            {
                transferMethods.Add(transferMethod.Type);
            }
            return transferMethods;
        }
        /// <summary>
        /// Selects the first method whose Type matches and announces its label. If none matches, it
        /// returns false and leaves the earlier selection in place.
        /// </summary>
        public bool SetTransferMethod(SyncTransferMethod transferMethodToSet)
        {
            foreach (ITransferMethod transferMethod in _transferMethods)
            {
                if (transferMethod.Type.Equals(transferMethodToSet))
                {
                    _selectedTransferMethod = transferMethod;
                    if (TransferMethodChanged != null)
                    {
                        TransferMethodChanged(_selectedTransferMethod.Label);
                    }
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Empty list when no method is selected; otherwise the selected method's own list is
        /// returned, not a copy.
        /// </summary>
        public List<SyncDataType> GetDataTypeCapabilitiesOfTransferMethod()
        {
            if (_selectedTransferMethod == null)
            {
                return new List<SyncDataType>();
            }
            return _selectedTransferMethod.DataTypeCapabilities;
        }
        /// <summary>
        /// The &amp;&amp; stops at the first failed step, so archiving runs only after a package is
        /// created. The in-progress flag stays set even when a step fails.
        /// </summary>
        public bool SendSynch(List<SyncDataType> dataTypes, string destination)
        {
            ResetCurrentJobProgressCounters();

            _synchInProgress = true;
            if (CreatePackage(dataTypes) && ArchivePackage())
            {
                // A null destination sends to whatever destination the transfer method already
                // has; a given destination is set first, and the local archive is deleted after a
                // successful send.
                return (destination != null) ? SendArchiveToDestination(destination) : SendArchive();
            }
            return false;
        }
        /// <summary>
        /// An exception raises PackageCreationFailed with its message. A null package from the
        /// manager returns false without raising any event.
        /// </summary>
        private bool CreatePackage(List<SyncDataType> dataTypes)
        {
            StartNextJobProgressTask("Creating synch package..");
            if (_packageImportExportManager != null)
            {
                try
                {
                    _package = _packageImportExportManager.CreatePackage(dataTypes);
                } 
                catch (Exception e)
                {
                    _errorMessage = e.Message;
                    if (PackageCreationFailed != null)
                    {
                        PackageCreationFailed("Package creation failed, " + _errorMessage);
                    }
                    return false;
                }
                if (_package != null)
                {
                    return true;
                }
            }

            return false;
        }
        private void UpdateProgress(string message, int percentageComplete)
        {
            if (SynchProgressUpdate != null)
            {
                SynchProgressUpdate(message, percentageComplete);
            }
        }
        private void UpdateProgressFromChainedEvent(string message, int percentageComplete)
        {
            UpdateTaskProgress(message, percentageComplete);
        }
        /// <summary>
        /// Zips the package folder into a fixed-name archive beside it, reporting 20%, 90% and 100%
        /// of the archive task. Any earlier archive with that name is deleted first; a failed
        /// delete is only logged. Afterwards the source folder is removed, so only the archive
        /// remains.
        /// </summary>
        private bool ArchivePackage()
        {
            StartNextJobProgressTask("Compressing package into archive..");
            if (_package != null)
            {
                UpdateTaskProgress(null, 20);
                string rootFolder = _package.RootFolder;
                // The archive goes in the parent of the package root: a root of Temp/Pkg gives
                // Temp/SollavanExport.ths.
                string archivePath = Path.Combine(Directory.GetParent(_package.RootFolder).FullName, "SollavanExport.ths");

                if (File.Exists(archivePath))
                {
                    try
                    {
                        File.Delete(archivePath);
                    } catch (Exception exception)
                    {
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception, "Failed removing existing synch archive"));
                    }
                }
                try
                {
                    FastZip lib = new FastZip();
                    // Recursive is true and the file filter is null, so every file under the
                    // folder is included.
                    lib.CreateZip(archivePath, rootFolder, true, null);
                }
                catch (Exception exception)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception, "Failed creating synch archive [" + archivePath + "]"));
                    _errorMessage = "Failed creating synch archive [" + archivePath + "]";
                    return NotifyArchivingFailed();
                }
                UpdateTaskProgress(null, 90);
                try
                {
                    Directory.Delete(rootFolder, true);
                    // Cleared only after the delete succeeds; if the delete throws, _package still
                    // points at the folder so Cleanup can remove it later.
                    _package = null;
                }
                catch (Exception exception)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception, "Failed deleting synch package source directory post archive [" + rootFolder + "]"));
                    _errorMessage = "Failed deleting synch package source after archiving";
                    // A failed folder delete counts as an archiving failure even though the
                    // archive was written, and _archive is left unset.
                    return NotifyArchivingFailed();
                }
                UpdateTaskProgress(null, 100);
                _archive = new SynchArchive(archivePath);

                if (PackageArchivedSuccessfully != null)
                {
                    PackageArchivedSuccessfully("Archived successfully");
                }
                return true;
            }

            return NotifyArchivingFailed();
        }
        /// <summary>
        /// Returns false so that failure paths can return its result directly.
        /// </summary>
        private bool NotifyArchivingFailed()
        {
            if (PackageArchivingFailed != null)
            {
                PackageArchivingFailed("Archiving failed, " + _errorMessage);
            }
            return false;
        }
        /// <summary>
        /// The destination is applied only when a method is selected. After a successful send the
        /// local archive is deleted; a failed delete is logged, and the send still counts as a
        /// success.
        /// </summary>
        private bool SendArchiveToDestination(string destination)
        {
            if (_selectedTransferMethod != null)
            {
                _selectedTransferMethod.SetDestination(destination);
            }
            if (SendArchive())
            {
                try
                {
                    if (_archive != null)
                    {
                        File.Delete(_archive.Path);
                    }
                } 
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed cleaning up archive after sending"));
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Covers both a false result and an exception from the transfer method; either way
        /// ArchiveSendFailed carries the current _errorMessage text.
        /// </summary>
        private bool SendArchive()
        {
            StartNextJobProgressTask("Sending archive..");
            if (_selectedTransferMethod != null)
            {
                try
                {
                    if (_selectedTransferMethod.SendSynchArchive(_archive))
                    {
                        UpdateTaskProgress("Done", 100);
                        if (ArchiveSentSuccessfully != null)
                        {
                            ArchiveSentSuccessfully("Sent successfully");
                        }
                        return true;
                    }
                }
                catch (Exception e)
                {
                    _errorMessage = e.Message;
                }
            }
            if (ArchiveSendFailed != null)
            {
                ArchiveSendFailed("Send failed, " + _errorMessage);
            }
            return false;
        }
        #endregion

        #region Remote channel methods (retrieval and extraction of packages)
        /// <summary>
        /// Succeeds only if the archive arrives and is extracted. Importing is a separate
        /// ImportPackage call, made once the caller has chosen import actions; it is the third
        /// progress task.
        /// </summary>
        public bool ReceiveAndExtractSynch(string source)
        {
            ResetCurrentJobProgressCounters();

            _synchInProgress = true;
            bool received = false;

            if (source != null)
            {
                received = ReceiveArchiveFromSource(source);
            } 
            else
            {
                received = ReceiveArchive();
            }

            return (received && ArchiveCreated && ExtractPackage());
        }
        /// <summary>
        /// The source is applied only to the Filesystem method; for any other method the argument
        /// is ignored and that method's own source is used.
        /// </summary>
        private bool ReceiveArchiveFromSource(string source)
        {
            if ((_selectedTransferMethod != null) && _selectedTransferMethod.Type.Equals(SyncTransferMethod.Filesystem))
            {
                _selectedTransferMethod.SetSource(source);
            }
            return ReceiveArchive();
        }
        /// <summary>
        /// A null archive, or one with an empty path, counts as a failure with the message "unknown
        /// error".
        /// </summary>
        private bool ReceiveArchive()
        {
            StartNextJobProgressTask("Receiving synch package..");
            if (_selectedTransferMethod != null)
            {
                try
                {
                    _archive = _selectedTransferMethod.ReceiveSynchArchive();
                    if ((_archive != null) && (!string.IsNullOrEmpty(_archive.Path)))
                    {
                        if (ArchiveReceivedSuccessfully != null)
                        {
                            ArchiveReceivedSuccessfully("Received successfully");
                        }
                        return true;
                    }
                    _errorMessage = "unknown error";
                }
                catch (Exception e)
                {
                    _errorMessage = e.Message;
                }
            }
            if (ArchiveReceiveFailed != null)
            {
                ArchiveReceiveFailed("Receive failed, " + _errorMessage);
            }
            return false;
        }
        /// <summary>
        /// The extraction task is counted only when a manager and an archive with a path exist. An
        /// exception is turned into _errorMessage, and the result then depends on whether _package
        /// is non-null.
        /// </summary>
        private bool ExtractPackage()
        {
            if ((_packageImportExportManager != null) && (_archive != null) && (!string.IsNullOrEmpty(_archive.Path)))
            {
                StartNextJobProgressTask("Extracting package from archive..");
                try
                {
                    _package = _packageImportExportManager.ExtractPackage(_archive);
                }
                catch (Exception e)
                {
                    _errorMessage = e.Message;
                }
                if (_package != null)
                {
                    // Drops the archive reference once a package exists, so later cleanup does not
                    // touch the archive file.
                    _archive = null;
                    if (PackageExtractedSuccessfully != null)
                    {
                        PackageExtractedSuccessfully("Package extracted successfully, now choose which items to import and click Synch again");
                    }
                    return true;
                }
            }

            if (PackageExtractionFailed != null)
            {
                PackageExtractionFailed("Extraction failed, " + _errorMessage);
            }
            return false;
        }
        /// <summary>
        /// Null when no package is held; otherwise the data types the package contains.
        /// </summary>
        public List<SyncDataType> GetDataTypesFromSelectedPackage()
        {
            if (_package == null)
            {
                return null;
            }
            return _package.Contents;
        }
        /// <summary>
        /// Deletes the archive file and then the package folder, logging rather than throwing on
        /// failure. Both references are cleared even if a delete fails.
        /// </summary>
        private void CleanupArchiveAndPackage()
        {
            if (_archive != null)
            {
                string archivePath = _archive.Path;
                if (File.Exists(archivePath))
                {
                    try
                    {
                        File.Delete(archivePath);
                    } 
                    catch (Exception exception)
                    {
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception, "Failed cleaning up Archive [" + archivePath + "]"));
                    }
                }
                _archive = null;
            }
            if (_package != null)
            {
                string rootFolder = _package.RootFolder;
                if (Directory.Exists(rootFolder))
                {
                    try
                    {
                        Directory.Delete(rootFolder, true);
                    } 
                    catch (Exception exception)
                    {
                        LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception, "Failed cleaning up Archive [" + rootFolder + "]"));
                    }
                }
                _package = null;
            }
        }
        /// <summary>
        /// Needs a package from a successful extraction and uses the remaining progress weight. On
        /// success the package folder stays until Cleanup, and an exception or a false result from
        /// the manager leads to the failure path.
        /// </summary>
        public bool ImportPackage(List<SyncImportAction> importActions)
        {
            if ((_packageImportExportManager != null) && (_package != null))
            {
                StartNextJobProgressTask("Importing package..");
                try
                {
                    if (_packageImportExportManager.ImportPackage(_package, importActions))
                    {
                        UpdateTaskProgress("Done", 100);
                        if (PackageImportedSuccessfully != null)
                        {
                            PackageImportedSuccessfully("Imported successfully");
                        }
                        return true;
                    }
                    _errorMessage = "unknown error";
                }
                catch (Exception e)
                {
                    _errorMessage = e.Message;
                }
            }

            // The cleanup and the failure message sit inside this null check, so both run only
            // when a handler is subscribed.
            if (PackageImportFailed != null)
            {
                CleanupArchiveAndPackage();
                PackageImportFailed("Import failed, " + _errorMessage);
            }
            return false;
        }
        #endregion
    }
}
