/*
 * Tracks one background job at a time through static state shared by every caller. StartJob sets
 * the busy and stop flags, records the job name, pushes a first progress update to the
 * UpdateGUIEvent subscribers, then runs the delegate on a new thread. The job polls StopIsPending,
 * which turns true after MarkToStop, and ends through FinishJob or a cleanup method; these clear
 * the flags and reset the GUI. Callers check IsProcessing before starting a job, so a second job
 * is refused and a warning is raised through ShowMessageEvent. Nothing here waits on or aborts the
 * thread.
 */
using System;
using System.Threading;

namespace Core {
    public class BackgroundJobManager {
        /// <summary>
        /// Default delay for the parameterless Pause, e.g. 2000 ms keeps a finish message on screen
        /// for two seconds before the next update.
        /// </summary>
        private const int FinishMessagePauseMilliseconds = 2000;

        /// <summary>
        /// True from StartJob until CleanupJobNoMessage; it drives IsProcessing and decides whether
        /// ShowJobFinished reports anything.
        /// </summary>
        private static bool _jobProcessing;
        public static Thread ActiveJob;
        public static string BusyMessage = "Sollavan is busy, please wait for the current job to finish or cancel it";
        public static string JobName = "";

        /// <summary>
        /// Cooperative cancel flag: MarkToStop sets it, the job reads it through StopIsPending, and
        /// it is reset on start and on cleanup.
        /// </summary>
        private static bool _stopThread;

        private static UpdateGUIEventHandler _updateGuiEvent;

        private static ShowMessageEventHandler _showMessageEvent;

        /// <summary>
        /// Each accessor builds a combined or reduced delegate from a snapshot and publishes it
        /// with Interlocked.CompareExchange. If another thread changed the field in between, the
        /// returned value differs from the snapshot and the loop retries from that newer value, so
        /// a concurrent subscription is not lost.
        /// </summary>
        public static event UpdateGUIEventHandler UpdateGUIEvent {
            add {
                var comparand1 = _updateGuiEvent;
                UpdateGUIEventHandler comparand2;

                do {
                    var splUpdateGuiEvent = comparand1;
                    var upUpdateGuiEvent = (UpdateGUIEventHandler) Delegate.Combine(splUpdateGuiEvent, value);
                    comparand2 = comparand1;
                    comparand1 = Interlocked.CompareExchange(ref _updateGuiEvent, upUpdateGuiEvent, comparand2);
                } while (comparand1 != comparand2);
            }
            remove {
                var comparand1 = _updateGuiEvent;
                UpdateGUIEventHandler comparand2;

                do {
                    var splUpdateGuiEvent = comparand1;
                    var upUpdateGuiEvent = (UpdateGUIEventHandler) Delegate.Remove(splUpdateGuiEvent, value);
                    comparand2 = comparand1;
                    comparand1 = Interlocked.CompareExchange(ref _updateGuiEvent, upUpdateGuiEvent, comparand2);
                } while (comparand1 != comparand2);
            }
        }

        /// <summary>
        /// Same compare-and-retry pattern as UpdateGUIEvent, applied to the message handler.
        /// </summary>
        public static event ShowMessageEventHandler ShowMessageEvent {
            add {
                var comparand1 = _showMessageEvent;
                ShowMessageEventHandler comparand2;

                do {
                    var splShowMessageEvent = comparand1;
                    var upShowMessageEvent = (ShowMessageEventHandler) Delegate.Combine(splShowMessageEvent, value);
                    comparand2 = comparand1;
                    comparand1 = Interlocked.CompareExchange(ref _showMessageEvent, upShowMessageEvent, comparand2);
                } while (comparand1 != comparand2);
            }
            remove {
                var comparand1 = _showMessageEvent;
                ShowMessageEventHandler comparand2;

                do {
                    var splShowMessageEvent = comparand1;
                    var upShowMessageEvent = (ShowMessageEventHandler) Delegate.Remove(splShowMessageEvent, value);
                    comparand2 = comparand1;
                    comparand1 = Interlocked.CompareExchange(ref _showMessageEvent, upShowMessageEvent, comparand2);
                } while (comparand1 != comparand2);
            }
        }

        /// <summary>
        ///     Sets up GUI, then starts a new thread which begins running the specified job
        /// </summary>
        /// <param name="oJob">Assign the static method you wish to run in a new thread object e.g. new ThreadStart(Job)</param>
        /// <param name="sJobName">Specify the job name</param>
        /// <returns>The thread that is already running the job.</returns>
        public static Thread StartJob(ThreadStart oJob, string sJobName) {
            // The flags are set before the thread starts, so the job's first StopIsPending or
            // IsProcessing check already sees the new state.
            _jobProcessing = true;
            _stopThread = false;
            JobName = sJobName;
            // This GUI update runs on the caller's thread before the job begins; this overload
            // always shows the cancel button.
            UpdateGUIForJobState(sJobName, 0, true);
            ActiveJob = new Thread(oJob);
            ActiveJob.Start();
            return ActiveJob;
        }

        public static Thread StartJob(ThreadStart oJob, string sJobName, bool bShowCancelButton) {
            _jobProcessing = true;
            _stopThread = false;
            JobName = sJobName;
            UpdateGUIForJobState(sJobName, 0, bShowCancelButton);
            ActiveJob = new Thread(oJob);
            ActiveJob.Start();
            return ActiveJob;
        }

        public static Thread StartJob(ThreadStart oJob, string sJobName, string jobMessage, bool bShowCancelButton) {
            _jobProcessing = true;
            _stopThread = false;
            JobName = sJobName;
            // Shows jobMessage on screen while JobName still records sJobName.
            UpdateGUIForJobState(jobMessage, 0, bShowCancelButton);
            ActiveJob = new Thread(oJob);
            ActiveJob.Start();
            return ActiveJob;
        }

        public static bool StopIsPending() {
            return _stopThread;
        }

        public static void ShowJobFinished() {
            // Does nothing once cleanup has cleared the busy flag, so "Done" at 100 percent is
            // never shown for a job that was already reset.
            if (_jobProcessing) {
                UpdateGUIForJobState("Done", 100, false);
            }
        }

        public static void UpdateGUIForJobState(string sMessage, int iProgressAmount, bool bShowCancelJobButton) {
            // Handlers run synchronously on whichever thread calls this, often the job thread
            // itself; with no subscriber the update is dropped.
            if (_updateGuiEvent != null) {
                _updateGuiEvent(sMessage, iProgressAmount, bShowCancelJobButton);
            }
        }

        public static void Pause() {
            Pause(FinishMessagePauseMilliseconds);
        }

        public static void Pause(int milliseconds) {
            // Blocks the calling thread, which is normally the job rather than the GUI.
            Thread.Sleep(milliseconds);
        }

        /// <summary>
        ///     Call this every time a background job is about to be started and if
        ///     found to be true then exit out because the user will already be notified
        ///     that it is busy
        /// </summary>
        /// <returns>true or false</returns>
        public static bool IsProcessing(bool showIsBusyMessage) {
            // Returns the busy flag in every case; the warning is raised only when a job is
            // running and showIsBusyMessage is true.
            if (_jobProcessing) {
                if (showIsBusyMessage) {
                    ShowBusyMessageBox();
                    return true;
                }
            }
            return _jobProcessing;
        }

        public static bool IsProcessing(string busyMessage) {
            if (_jobProcessing) {
                ShowBusyMessage(busyMessage);
                return true;
            }
            return _jobProcessing;
        }

        public static void ShowBusyMessageBox() {
            ShowBusyMessage(BusyMessage);
        }

        public static void ShowBusyMessage(string message) {
            if (_showMessageEvent != null) {
                // The handler's MessageResult is discarded, since OK is the only button offered.
                _showMessageEvent("Sollavan", message, MessageType.Warning, MessageButtons.OK);
            }
        }

        public static void MarkToStop() {
            _stopThread = true;
        }

        // make sure to clean-up threads in memory and reset the GUI
        public static void CleanupJob() {
            CleanupJobNoMessage();
            UpdateGUIForJobState("", 0, false);
        }

        public static void CleanupJobNoMessage() {
            // Drops the Thread reference without stopping or joining it, so a job that ignores
            // StopIsPending keeps running after this.
            _jobProcessing = false;
            _stopThread = false;
            ActiveJob = null;
            JobName = "";
        }

        public static void FinishJob() {
            // Order matters: the finished state is shown while the busy flag is still set, then
            // cleanup clears it and sends an empty message with zero progress.
            ShowJobFinished();
            CleanupJob();
        }

        #region Nested type: ShowMessageEventHandler

        public delegate MessageResult ShowMessageEventHandler(string title, string message, MessageType messageType,
                                                              MessageButtons messageButtons);

        #endregion

        #region Nested type: UpdateGUIEventHandler

        public delegate void UpdateGUIEventHandler(string jobMessage, int progressAmount, bool showCancelButton);

        #endregion
    }
}
