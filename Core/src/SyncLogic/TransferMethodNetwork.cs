/*
 * Moves a sync archive file between two machines over a raw TCP connection on a fixed port. On the
 * sending side, SetDestination supplies the host and SendSynchArchive streams the file in
 * BufferSize chunks. On the receiving side, ReceiveSynchArchive listens on the first local IPv4
 * address. An asynchronous accept callback hands the connection over through the shared _tcpClient
 * field, and bytes are written to a fixed file under PackageTempLocation until the sender closes.
 * Both loops report through SynchProgressUpdate and poll BackgroundJobManager for a pending stop,
 * throwing SyncException to abort. Failures are logged at each level and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using log4net;
using APICommon.Common;

namespace Core.SyncLogic
{
    internal class TransferMethodNetwork : ITransferMethod
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Used both as the send chunk size and as the receive buffer size.
        /// </summary>
        private const int BufferSize = 1024;
        /// <summary>
        /// The sender connects to, and the receiver listens on, this same port, so both ends must
        /// use this class.
        /// </summary>
        private const int Port = 13000;

        public delegate void SynchManagerProgressEventHandler(ITransferMethod sender, string message, int percentComplete);

        /// <summary>
        /// Shared between the accept callback, which sets it, and the receive loop, which waits for
        /// it. Each transfer's finally block resets it to null so a later receive really waits for
        /// a new connection.
        /// </summary>
        private TcpClient _tcpClient;
        private TcpListener _listener;

        public string PackageTempLocation { get; private set; }
        public string Label { get; private set; }
        public SyncTransferMethod Type { get; private set; }

        public event SyncManager.SynchManagerProgressEventHandler SynchProgressUpdate;


        private readonly List<SyncDataType> _dataTypeCapabilities = new List<SyncDataType>
            {
                SyncDataType.History,
                SyncDataType.Playlist,
                SyncDataType.Preload,
                SyncDataType.Settings,
                SyncDataType.Shortlist,
                SyncDataType.Filters
            };

        public TransferMethodNetwork(string packageTempLocation)
        {
            Label = "Network";
            Type = SyncTransferMethod.Network;
            PackageTempLocation = packageTempLocation;
        }

        public List<SyncDataType> DataTypeCapabilities
        {
            // Returns the field itself, not a copy, so a caller that changes the list changes this
            // instance's capabilities.
            get { return _dataTypeCapabilities; }
        }

        private readonly JobProgressHelper _jobProgressHelper = new JobProgressHelper();

        public string Source { get; private set; }
        public void SetSource(string source)
        {
            Source = source;
        }

        public string Destination { get; private set; }
        public void SetDestination(string destination)
        {
            Destination = destination;
        }

        /// <summary>
        /// Returns true or throws; a null archive or a null or empty Destination raises
        /// SyncException before any connection is made.
        /// </summary>
        public bool SendSynchArchive(SynchArchive synchArchive)
        {
            var destination = Destination;
            if (synchArchive != null && Destination != null && Destination.Length > 0)
            {
                try
                {
                    // SendArchiveViaTcp either returns true or throws, and any exception,
                    // including a cancellation, is logged again by the catch below and rethrown to
                    // the caller.
                    if (SendArchiveViaTcp(destination, synchArchive.Path))
                    {
                        UpdateProgress(null, 100);
                        return true;
                    }

                    string err = "Unknown error while sending SynchPackage["+ Utils.SafeDumpObjectToString(synchArchive)+"]";
                    LogWriter.Error(err);
                    throw new SyncException(err);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed sending archive to ["+Destination+"]"));
                    throw;
                }
            }
            
            string err2 = "Missing critical data to send archive Destination["+ Utils.SafeDumpObjectToString(Destination)+"] or destination is invalid";
            LogWriter.Error(err2);
            throw new SyncException(err2);
        }

        public SynchArchive ReceiveSynchArchive()
        {
           try
            {
                // Always the same file name, opened later with FileMode.Create, so each receive
                // overwrites the previous archive in that folder.
                var targetPath = System.IO.Path.Combine(PackageTempLocation, "SollavanExport.ths");
                if (ReceiveArchiveViaTcp(targetPath))
                {
                    UpdateProgress(null, 100);
                    return new SynchArchive(targetPath);
                }

                LogWriter.Error("Unknown error while receiving synch archive");
                throw new SyncException("Unknown error while receiving synch archive");
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed receiving archive from [" + Source + "]"));
                throw;
            }
        }

        // Load a Local File and Sends it to a Defined Server
        private bool SendArchiveViaTcp(string targetHost, string sourcePath)
        {
            // Returns true only after every chunk is written; any failure or cancellation
            // propagates as an exception after cleanup.
            _jobProgressHelper.SetupFlags(0, 100);//progress provided will be purely based on transferdata, set to 0-100 to not skew result!
            
            // Create the Tcp Client
            NetworkStream stream = null;
            System.IO.FileStream localFile = null;
            try
            {
                // Connects synchronously to the destination host on the fixed port; a refused or
                // unreachable host throws into the catch below.
                _tcpClient = new TcpClient(targetHost, Port);
                UpdateProgress("Connected to the Server...", 20);

                // Setup Data Handling
                stream = _tcpClient.GetStream();
                localFile = new System.IO.FileStream(sourcePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                // Calculate Chunks
                var fileChunks = Convert.ToInt64(Math.Ceiling(Convert.ToDouble(localFile.Length) / Convert.ToDouble(BufferSize)));
                // fileChunks is the length divided by BufferSize rounded up. For 2500 bytes it is
                // 3, and the loop sends 1024, 1024, then the remaining 452 bytes. An empty file
                // gives 0 chunks, sends nothing and still returns true.
                long bytesLeft = localFile.Length;
                int chunksSent = 0;

                // Read the File in Chunks of "BufferSize" and Send it 
                for (var i = 0; i < fileChunks; i++)
                {
                    chunksSent++;
                    int chunkSize;
                    if (bytesLeft > BufferSize)
                    {
                        chunkSize = BufferSize;
                        bytesLeft -= chunkSize;
                    }
                    else
                    {
                        // The last chunk takes what is left without decrementing, since the loop
                        // ends after it; a file of exactly 2048 bytes sends two full 1024-byte
                        // chunks.
                        chunkSize = Convert.ToInt32(bytesLeft);
                    }
                    var data = new byte[chunkSize];
                    localFile.Read(data, 0, chunkSize);
                    stream.Write(data, 0, data.Length);

                    UpdateProgress("Sending to \"" + targetHost + "\": " + chunksSent + "/" + fileChunks + "", _jobProgressHelper.GetTotalProgressComplete((int)fileChunks, chunksSent));

                    // Cancellation is checked after each chunk is written; the throw passes
                    // through the catch, which logs it, and the finally, which closes everything.
                    if (BackgroundJobManager.StopIsPending())
                    {
                        throw new SyncException("Synch cancelled");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed sending synch archive"));
                throw;
            }
            finally
            {
                // Closes the file, the stream and the client in that order, and clears _tcpClient
                // so the shared field is empty for the next transfer.
                if (localFile != null)
                {
                    localFile.Close();
                }
                if (stream != null)
                {
                    stream.Close();
                }
                if (_tcpClient != null)
                {
                    _tcpClient.Close();
                    _tcpClient = null;
                }
            }
        }

        //Recieves a .ths Archive
        private bool ReceiveArchiveViaTcp(string targetPath)
        {
            IPAddress startIp;
            try
            {
                // The listener binds only to the first IPv4 address found for the host name, so
                // the sender must target that address.
                startIp = IPAddress.Parse(LocalIpAddress());
                _listener = new TcpListener(startIp, Port);
                _listener.Start();
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed receiving synch archive"));
                // A failure while starting the listener is rethrown here, outside the second try,
                // so its finally block with _listener.Stop() does not run for it.
                throw;
            }

            var byteData = new byte[BufferSize];
            // Create the Tcp methods
            NetworkStream stream = null;
            System.IO.FileStream decompressedFile = null;
            try
            {
                UpdateProgress("Waiting for connection on [" + startIp + "]..", 10);
                // Accepting is asynchronous; AcceptTcpClientCallback stores the accepted client in
                // _tcpClient on another thread.
                _listener.BeginAcceptTcpClient(AcceptTcpClientCallback, null);

                // Spins without sleeping until the callback sets _tcpClient or a stop is pending.
                // If the accept fails, the callback only logs, so the loop keeps waiting until
                // cancelled.
                while (_tcpClient == null)
                {
                    if (BackgroundJobManager.StopIsPending())
                    {
                        throw new SyncException("Synch cancelled");
                    }
                }

                stream = _tcpClient.GetStream();

                UpdateProgress("Connected to a client", 20);

                long overAllPosition = 0;

                // Setup where to store the received file
                decompressedFile = new System.IO.FileStream(targetPath, System.IO.FileMode.Create, System.IO.FileAccess.Write);

                int read;

                // Read Chunk and Write them into a File
                while ((read = stream.Read(byteData, 0, byteData.Length)) > 0)
                {
                    decompressedFile.Write(byteData, 0, read);
                    overAllPosition += read;

                    // The percentage stays at 20 because the total size is unknown here; only the
                    // message carries the running byte count.
                    UpdateProgress("Receiving: " + overAllPosition, 20);

                    if (BackgroundJobManager.StopIsPending())
                    {
                        throw new SyncException("Synch cancelled");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed receiving synch package"));
                throw;
            }
            finally
            {
                // Stops the listener, closes the file and stream, and clears _tcpClient, the same
                // cleanup used on the sending side.
                _listener.Stop();
                if (decompressedFile != null) { decompressedFile.Close(); }
                if (stream != null) { stream.Close(); }
                if (_tcpClient != null)
                {
                    _tcpClient.Close();
                    _tcpClient = null;
                }
            }
        }

        /// <summary>
        /// Runs when a connection is accepted. It does nothing if _listener is null, and exceptions
        /// from ending the accept are logged without being rethrown.
        /// </summary>
        private void AcceptTcpClientCallback(IAsyncResult result)
        {
            if (_listener != null)
            {
                try
                {
                    _tcpClient = _listener.EndAcceptTcpClient(result);
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex));
                }
            }
        }

        // Get Ip Address of the local Host
        private static string LocalIpAddress()
        {
            // Keeps this starting value when DNS lists no IPv4 address; otherwise returns the
            // first IPv4 address in the host's address list.
            var startIp = "";
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    startIp = ip.ToString();
                    break;
                }
            }

            return startIp;
        }

        private void UpdateProgress(string message, int percentageComplete)
        {
            // The event is raised only when something has subscribed; a null message is passed as
            // is, which the final 100% updates do.
            if (SynchProgressUpdate != null)
            {
                SynchProgressUpdate(message, percentageComplete);
            }
        }
    }
}
