/*
 * Starts the application and lets only one copy run, using a named mutex and, on Unix, an
 * exclusive non-blocking flock on a temp file. It then routes uncaught exceptions from both the UI
 * thread and other threads to one handler, which logs them, shows an unowned error box and exits
 * with code 1. Next it shows the splash screen and runs MainGUI. A startup exception whose message
 * holds the code checked in the catch block gets a dependency message instead. Both lock objects
 * stay reachable until Main ends.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using APICommon.Common;

namespace LantaRel
{
    internal static class Program
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(typeof(Program));

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool instanceCountOne;
            // The createdNew output is true only when this call created the named mutex, with
            // initial ownership; false means another process already holds that name.
            var mutex = new Mutex(true, "Sollavan", out instanceCountOne);
            // Mono keeps named mutexes inside one process, so on Unix a lock on a file in the
            // temp folder is what a second launch finds taken.
            FileStream instanceLock = null;
            if (instanceCountOne && Environment.OSVersion.Platform == PlatformID.Unix)
            {
                instanceLock = new FileStream(Path.Combine(Path.GetTempPath(), "Sollavan.lock"), FileMode.OpenOrCreate);
                // flock returns 0 when it gets the lock. With the non-blocking flag, a lock held
                // by another process makes it return -1 at once, so a second launch reports the
                // problem instead of waiting.
                instanceCountOne = flock((int)instanceLock.SafeFileHandle.DangerousGetHandle(), LockExclusiveNonBlocking) == 0;
            }

            if (!instanceCountOne)
            {
                GUIHelper.ShowUnboundMessage("Sollavan problem", "Sollavan is already running", Core.MessageType.Warning, Core.MessageButtons.OK);
                return;
            }
            
            // Attached only after the instance check, so a second launch leaves through the plain
            // warning. This handler covers exceptions from threads other than the UI message loop.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                var e = (Exception) args.ExceptionObject;
                HandleUncaughtException(e);
                Environment.Exit(1);
            };

            try
            {

                // Attached before Application.Run so exceptions raised in the message loop reach
                // ApplicationThreadException instead of the default WinForms error dialog.
                Application.ThreadException += ApplicationThreadException;
                Application.EnableVisualStyles();
                // Must run before any window is created, because WinForms throws
                // InvalidOperationException otherwise; that is why it comes before the splash
                // screen.
                Application.SetCompatibleTextRenderingDefault(false);
                SplashScreen.ShowScreen();
                Application.Run(new MainGUI());   
            }
            catch (Exception e)
            {
                SplashScreen.CloseScreen();
                // After this message, control falls through to the KeepAlive calls and Main
                // returns normally, unlike the other branch, which exits with code 1.
                if (e.Message.Contains("0x80040154"))
                {
                    //missing wmplayer (media player) dll file
                    GUIHelper.ShowMessage("Sollavan is missing a dependency", "The most common reason for this is that Windows Media Player is not installed or may be corrupt.\n\nAt this time Sollavan on Windows needs Windows Media Player to be installed so please install Windows Media Player if you wish to use Sollavan.\n\nHowever, if Windows Media Player is installed and working correctly then please contact support@musicvendor.example and quote this error:\n\n" + ErrorHandler.ExtractExceptionInfo(e) + "]", Core.MessageType.Error, Core.MessageButtons.OK);

                }
                else
                {
                    HandleUncaughtException(e);
                    Environment.Exit(1);
                }
            }
            // These references keep the GC from collecting the mutex or the stream while
            // Application.Run blocks. Finalising them would release the name or close the file and
            // drop the flock, letting a second copy start.
            GC.KeepAlive(mutex); 
            GC.KeepAlive(instanceLock);
        }

        /// <summary>
        /// The flock operation bits: 2 asks for an exclusive lock and 4 makes the call
        /// non-blocking.
        /// </summary>
        private const int LockExclusiveNonBlocking = 2 | 4;

        [DllImport("libc")]
        private static extern int flock(int fileDescriptor, int operation);

        private static void ApplicationThreadException(object sender, ThreadExceptionEventArgs e)
        {
            HandleUncaughtException(e.Exception);
            Environment.Exit(1);
        }

        /// <summary>
        /// Logs first because the dialog blocks until the user dismisses it and the callers exit
        /// right after; the box has no owner, so it does not depend on MainGUI.
        /// </summary>
        private static void HandleUncaughtException(Exception uncaughtException)
        {
            LogWriter.Error(ErrorHandler.ExtractExceptionInfo(uncaughtException, "Uncaught exception"));
            GUIHelper.ShowUnboundMessage("Sollavan problem", "Sollavan has to close because of an error:\n\n" + ErrorHandler.ExtractExceptionInfo(uncaughtException), Core.MessageType.Error, Core.MessageButtons.OK);
        }

    }
}
