/*
 * Enumerates the kinds of tracked actions: shortlist and cart additions, in-app message reads,
 * custom events, and a family of Sync-prefixed codes.
 */
namespace APICommon.ActionTracking
{
    public enum ActionCode
    {
        AddToShortlist,
        AddToSollavanCart,
        AddToStoreCart,
        InAppMessageRead,
        CustomEvent,
        /// <summary>
        /// Values follow declaration order from zero, so inserting a member here shifts every later
        /// value.
        /// </summary>
        SyncUpdateFilters,
        SyncAddMultipleToPlaylist,
        SyncUpdateMultipleToShortlist,
        SyncAddToShortlist,
        SyncRemoveFromPlaylist,
        SyncRemoveFromShortlist,
        SyncMarkListened,
        SyncMarkNotListened,
        SyncAddHistory,
        SyncChangeSources,
        SyncCustomEvent,
        SyncLastFetchTimesChanged,
        SyncMultiListened,
    }
}
