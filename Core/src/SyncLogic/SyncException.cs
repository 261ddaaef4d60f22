/*
 * Exception type for sync failures, optionally wrapping the underlying cause as its inner
 * exception.
 */
using System;

namespace Core.SyncLogic
{
    class SyncException : Exception
    {
        public SyncException(string message) : base(message)
        {
        }

        public SyncException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
