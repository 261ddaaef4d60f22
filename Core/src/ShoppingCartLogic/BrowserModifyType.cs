/*
 * Enumerates three browser targets a modification can apply to: HTML content, JavaScript content
 * or cookies.
 */
namespace Core.ShoppingCartLogic
{
    public enum BrowserModifyType
    {
        HtmlContent, JavascriptContent, Cookies
    }
}
