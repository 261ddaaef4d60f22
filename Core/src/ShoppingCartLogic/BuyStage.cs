/*
 * Enumerates eight purchase stages, from loading and login through adding tracks to obtaining
 * cookies, plus a not-capable state.
 */
namespace Core.ShoppingCartLogic
{
    public enum BuyStage
    {
        Loading,
        Login,
        LoggedIn,
        AddingTracks,
        TracksAdded,
        WaitingForCookies,
        GotCookies,
        NotCapable
    }
}
