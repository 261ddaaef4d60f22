/*
 * Enumerates eight web dialog actions, covering Facebook login, logout and sharing, forms,
 * feedback, newsletter, shop and music requests.
 */
namespace Core.WebDialog
{
    public enum WebDialogActions
    {
        FacebookLogin,
        FacebookLogout,
        FacebookShare,
        StandardForm,
        SendFeedback,
        NewsletterSignup,
        WebShop,
        MusicRequest
    }
}
