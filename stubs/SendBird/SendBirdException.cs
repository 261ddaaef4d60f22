// Stand-in for the SendBird chat .NET SDK (outside code no package registry serves here).
// SendBirdException: the error handed to the SDK's callbacks when a chat request fails.
using System;

namespace SendBird
{
    public class SendBirdException : Exception
    {
        public SendBirdException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
