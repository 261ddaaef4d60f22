namespace Core.AutoSync
{
    /// <summary>
    /// Local changes that AutoSyncManager records for other devices; SaveAction maps each one to
    /// the ActionManager call that stores it.
    /// </summary>
    public enum AutoSyncAction
    {
        AddToShortlist,
        UpdateFilters,
        UpdateMultipleToShortlist,
        AddMultipleToPlaylist,
        RemoveFromPlaylist,
        RemoveFromShortlist,
        MarkListened,
        MultiMarkListened,
        MarkNotListened,
        ChangeSources,
        LastFetchTimesChanged,
        CustomEvent,
        AddHistory
    }
}
