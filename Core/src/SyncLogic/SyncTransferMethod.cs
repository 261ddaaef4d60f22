/*
 * Names the two transfer kinds an ITransferMethod reports through Type: filesystem or network.
 */
namespace Core.SyncLogic
{
    public enum SyncTransferMethod
    {
        Filesystem, Network
    }
}
