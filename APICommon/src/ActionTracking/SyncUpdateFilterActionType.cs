/*
 * Lists the add, clear, remove and update operations on filters.
 */
using System;

namespace APICommon.ActionTracking
{
    [Serializable]
    public enum SyncUpdateFilterActionType
    {
        Add,
        Clear,
        Remove,
        Update
    }
}
