/*
 * Distinguishes the two sync directions: sending data out or receiving it.
 */
namespace Core.SyncLogic
{
    public enum SyncDirection
    {
        Send, Receive
    }
}
