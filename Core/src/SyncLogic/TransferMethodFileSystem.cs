/*
 * Moves sync archive files through a directory on the local file system as one ITransferMethod. To
 * send, a caller sets Destination and calls SendSynchArchive, which copies the archive file into
 * that directory under its own name. To receive, a caller sets Source and calls
 * ReceiveSynchArchive, which copies that file into PackageTempLocation under a fixed name and
 * wraps it in a new SynchArchive. Both report 50 and then 100 percent through SynchProgressUpdate.
 * Send failures are logged and rethrown, and missing input raises a SyncException; receive
 * failures are logged and yield null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using APICommon.Common;
using log4net;

namespace Core.SyncLogic {
    internal class TransferMethodFileSystem : ITransferMethod {
        
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal delegate void SynchManagerProgressEventHandler(ITransferMethod transferMethod, string message, int percentComplete);

        public event SyncManager.SynchManagerProgressEventHandler SynchProgressUpdate;
        /// <summary>
        /// The property below returns this same list object, so a caller that edits it changes the
        /// capabilities of this instance.
        /// </summary>
        private readonly List<SyncDataType> _dataTypeCapabilities = new List<SyncDataType>(new[]
                                                          {
                                                              SyncDataType.History, SyncDataType.Playlist,
                                                              SyncDataType.Preload, SyncDataType.Settings,
                                                              SyncDataType.Shortlist, SyncDataType.Filters
                                                          });
        
        /// <summary>
        /// Label and Type are fixed; only the temp location differs between instances.
        /// </summary>
        public TransferMethodFileSystem(string packageTempLocation) {
            Label = "Filesystem";
            Type = SyncTransferMethod.Filesystem;
            PackageTempLocation = packageTempLocation;
        }
        public string PackageTempLocation { get; private set; }
        public string Label { get; private set; }
        public SyncTransferMethod Type { get; private set; }

        public List<SyncDataType> DataTypeCapabilities { get {
            return _dataTypeCapabilities;
        } }

        public string Source { get; private set; }

        public void SetSource(string source) {
            Source = source;
        }

        public string Destination { get; private set; }

        public void SetDestination(string destination) {
            Destination = destination;
        }

        public bool SendSynchArchive(SynchArchive synchArchive) {
            if (synchArchive != null && Destination != null && Directory.Exists(Destination)) {
                try {
                    FileInfo fileInfo = new FileInfo(synchArchive.Path);
                    string target = Path.Combine(Destination, fileInfo.Name);

                    // CopyTo without the overwrite flag would throw if the target existed, so any
                    // earlier file of the same name is deleted first.
                    if (File.Exists(target)) {
                        File.Delete(target);
                    }

                    // The percentages are fixed steps around the copy rather than measured
                    // progress, and no message is sent.
                    UpdateProgress(null, 50);

                    fileInfo.CopyTo(target);

                    UpdateProgress(null, 100);

                    return true;
                } catch (Exception exception) {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception, "Failed sending archive to [" + Destination + "]"));
                    // After logging, the original exception goes on to the caller unchanged.
                    throw;
                }
            }
            // Reached when the archive or Destination is null or the directory does not exist,
            // before any file is touched.
            string msg = "Missing critical data to send archive SynchPackage[" + Utils.SafeDumpObjectToString(synchArchive) + "] Destination["
                         + Utils.SafeDumpObjectToString(Destination) + "] or destination is invalid";
            LogWriter.Error(msg);
            throw new SyncException(msg);
        }

        public SynchArchive ReceiveSynchArchive() {
            if (Source != null && File.Exists(Source) == true) {
                try {
                    FileInfo fileInfo = new FileInfo(Source);
                    // Each receive writes to the same file name, and the overwrite flag replaces
                    // whatever an earlier receive left there.
                    string target = Path.Combine(PackageTempLocation, "SollavanExport.ths");

                    UpdateProgress(null, 50);

                    fileInfo.CopyTo(target, true);

                    UpdateProgress(null, 100);

                    return new SynchArchive(target);
                } catch (Exception exception) {
                    // Unlike sending, errors are not rethrown, so the caller gets null both for a
                    // failed copy and for a missing source file.
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(exception, "Failed receiving archive from [" + Source + "]"));
                }
            }
            return null;
        }

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        private void UpdateProgress(string message, int percentageComplete) {
            if (SynchProgressUpdate != null) {
                SynchProgressUpdate(message, percentageComplete);
            }
        }
    }
}
