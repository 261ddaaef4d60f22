/*
 * Gives the two write modes for synchronised data: overwrite or merge.
 */
namespace Core.SyncLogic
{
    public enum SynchWriteAction
    {
        Overwrite, Merge
    }
}
