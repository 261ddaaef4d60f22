/*
 * Formats an exception's message, plus its inner exception's message when present, into one
 * bracketed line for logging, optionally prefixed by a caller-supplied message.
 */
using System;

namespace APICommon
{
    public static class ErrorHandling
    {
        public static string ExtractExceptionInfo(Exception e)
        {
            var msgBuilder = "ExceptionMessage[" + e.Message + "]";
            // Only one level of inner exception is included.
            if (e.InnerException != null)
            {
                msgBuilder += " InnerExceptionMessage[" + e.InnerException.Message + "]";
            }

            return msgBuilder;
        }

        public static string ExtractExceptionInfo(Exception e, string message)
        {
            var msgBuilder = "Message[" + message + "] " + ExtractExceptionInfo(e);

            return msgBuilder;
        }
    }
}
