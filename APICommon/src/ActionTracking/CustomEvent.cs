/*
 * Names the custom events for action tracking: price rechecks, fetch and search requests with
 * their finished or cancelled outcomes, startup, shutdown and playlist session states.
 */
namespace APICommon.ActionTracking
{
    public enum CustomEvent
    {
        RecheckPrices,
        GetLatest,
        GetLatestFollowed,
        GetPopular,
        GetStoreCharts,
        GetChartPlaylist,
        GetMoreByArtist,
        GetMoreByLabel,
        GetFinished,
        GetCancelled,
        Search,
        SearchFinished,
        SearchCancelled,
        Startup,
        Shutdown,
        PlaylistTracksListened,
        PlaylistSessionActive,
        PlaylistSessionOver,
    }
}
