/*
 * Enumerates six kinds of data a sync can carry, from playlists to settings.
 */
namespace Core.SyncLogic
{
    public enum SyncDataType
    {
        Playlist, Shortlist, History, Preload, Filters, Settings
    }
}
