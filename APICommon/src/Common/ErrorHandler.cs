/*
 * Wraps the shared exception formatting of ErrorHandling and writes the result to the log passed
 * to the constructor. The static methods only format; the instance methods also log.
 */
using System;
using log4net;

namespace APICommon.Common
{
    /// <summary>
    /// The logging form of APICommon.ErrorHandling: its messages, written to the owner's log.
    /// </summary>
    public class ErrorHandler
    {
        private readonly ILog _log;

        public ErrorHandler(ILog log)
        {
            _log = log;
        }

        public static string ExtractExceptionInfo(Exception e)
        {
            return ErrorHandling.ExtractExceptionInfo(e);
        }

        public static string ExtractExceptionInfo(Exception e, string message)
        {
            return ErrorHandling.ExtractExceptionInfo(e, message);
        }

        public void CaptureExceptionInfo(Exception e)
        {
            // Logged at error level.
            _log.Error(ExtractExceptionInfo(e));
        }

        public void CaptureExceptionInfo(Exception e, string message)
        {
            _log.Error(ExtractExceptionInfo(e, message));
        }
    }
}
