// Stand-in for the Internet Explorer COM interop (SHDocVw), which no package registry serves
// here. LantaRel's ExtendedWebBrowser only casts WebBrowser.ActiveXInstance to SHDocVw.WebBrowser
// and uses none of its members. Mono's System.Windows.Forms.WebBrowser stays the browser; it hosts
// no IE object (its ActiveXInstance throws NotSupportedException), and nothing reads that property.
namespace SHDocVw
{
    /// <summary>
    /// The IE browser object hosted by a WinForms WebBrowser.
    /// </summary>
    public interface WebBrowser
    {
    }
}
