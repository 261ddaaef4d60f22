namespace Core
{
    /// <summary>
    /// The track lists. Playlist and Shortlist are also the names of their database tables, so
    /// they must not be renamed. None stands for no list, or for both lists where a caller says so.
    /// </summary>
    public enum TrackListType
    {
        Playlist,
        Shortlist,
        None
    }

    /// <summary>
    /// Which tracks a list view shows: all, only single tracks, or only stems.
    /// </summary>
    public enum MusicFileTypes
    {
        All,
        JustTracks,
        JustStems
    }
}
