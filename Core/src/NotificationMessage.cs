namespace Core
{
    /// <summary>
    /// Kind of the short notification shown in the main window.
    /// </summary>
    public enum NotificationMessage
    {
        General,
        PlaylistTracksSkipped,
        TrackAddedToShortlist
    }
}
