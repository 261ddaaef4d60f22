// Stand-in for the music stores (not the real sites): Juno Download's HTML track lists.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using APICommon.TrackDatasourceConfig;

namespace StubServer.Store
{
    /// <summary>
    /// /&lt;genre&gt;/eight-weeks/tracks/ (newest first, paged by page and items_per_page with a
    /// next-page link), /&lt;genre&gt;/charts/bestsellers/this-week/tracks/, /search/?q[all][0]= and
    /// /products/&lt;slug&gt;/&lt;id&gt;/.
    /// </summary>
    public class JunoPages : StorePages
    {
        public JunoPages(TrackDatasourceConfig config, Catalogue catalogue) : base(config, catalogue)
        {
        }

        public override string Page(string path, NameValueCollection query, string root)
        {
            string[] parts = path.Trim('/').Split('/');
            if (parts.Length == 3 && parts[1] == "eight-weeks" && parts[2] == "tracks")
            {
                return Paged(InGenre(parts[0]), "/" + path.Trim('/') + "/", query, root);
            }
            if (parts.Length == 5 && parts[1] == "charts" && parts[4] == "tracks")
            {
                // The chart kind and period segments are never read, so every chart path for a
                // genre gives the same list: up to 100 tracks ordered by their catalogue chart
                // place, with no next-page link. The real site keeps separate charts for each kind
                // and period.
                return List(Chart(parts[0]), null, root);
            }
            if (parts.Length == 1 && parts[0] == "search")
            {
                return Paged(Search(query["q[all][0]"]), "/search/", query, root);
            }
            if (parts.Length == 3 && parts[0] == "products")
            {
                return MoreInfoPage(ById(parts[2]), root);
            }
            return null;
        }

        private string Paged(IEnumerable<CatalogueTrack> tracks, string path, NameValueCollection query, string root)
        {
            int page = Number(query["page"], 1);
            int perPage = Number(query["items_per_page"], 500);
            List<CatalogueTrack> all = tracks.ToList();
            string next = null;
            if (page * perPage < all.Count)
            {
                var nextQuery = new List<string>();
                foreach (string key in query.AllKeys.Where(k => k != null && k != "page"))
                {
                    nextQuery.Add(System.Uri.EscapeDataString(key) + "=" + System.Uri.EscapeDataString(query[key]));
                }
                nextQuery.Add("page=" + (page + 1));
                next = path + "?" + string.Join("&", nextQuery);
            }
            return List(all.Skip((page - 1) * perPage).Take(perPage), next, root);
        }

        private string List(IEnumerable<CatalogueTrack> tracks, string next, string root)
        {
            var page = new StringBuilder("<html><head><title>" + Html(Config.Label) + "</title></head><body><div class=\"productlist\">\n");
            foreach (CatalogueTrack track in tracks)
            {
                string title = track.Title + (string.IsNullOrEmpty(track.Mix) ? "" : " (" + track.Mix + ")");
                string cover = FileUrl(root, "covers", track.Cover);
                // The artist, release and label links all go to bare section paths. On the real
                // site, each one leads to the page for that artist, release or label.
                page.Append("<div class=\"productlist_widget_container\">")
                    .Append("<div class=\"productlist_widget_product_image productimage\"><a href=\"/products/").Append(Html(track.Slug)).Append('/').Append(Html(track.Id)).Append("/\"><img rel=\"").Append(Html(cover)).Append("\" src=\"").Append(Html(cover)).Append("\"/></a></div>")
                    .Append("<div class=\"productlist_widget_product_title\"><span class=\"jq_highlight pwttext\"><a href=\"/products/").Append(Html(track.Slug)).Append('/').Append(Html(track.Id)).Append("/\">").Append(Html(title)).Append("</a></span></div>")
                    .Append("<div class=\"productlist_widget_product_artists\"><span class=\"jq_highlight pwttext\"><a href=\"/artists/\">").Append(Html(track.Artist)).Append("</a></span></div>")
                    .Append("<div class=\"productlist_widget_product_from_release\"><span><a href=\"/products/\">").Append(Html(track.Release)).Append("</a></span></div>")
                    .Append("<div class=\"productlist_widget_product_label\"><span class=\"jq_highlight pwttext\"><a href=\"/labels/\">").Append(Html(track.Label)).Append("</a></span></div>")
                    .Append("<div class=\"productlist_widget_product_preview_buy_tracks\"><span>").Append(track.Released.ToString("dd MMM yy", CultureInfo.InvariantCulture)).Append("</span></div>")
                    .Append("<div class=\"productlist_preview\"><a href=\"").Append(Html(FileUrl(root, "previews", track.Preview))).Append("\">Play</a></div>")
                    .Append("<div class=\"productlist_widget_format\">").Append(Html(track.Format)).Append("</div>")
                    .Append("<span class=\"bpm-value\">").Append(track.Bpm).Append(" BPM</span>")
                    .Append("<div class=\"productlist_widget_price_tracks\">from ").Append(Html(PriceText(track))).Append("</div>")
                    .Append("<div class=\"productlist_widget_buy_tracks\"><a name=\"buy_").Append(Html(track.Id)).Append("-01\" href=\"/cart/add/").Append(Html(track.Id)).Append("/\">Buy</a></div>")
                    .Append("</div>\n");
            }
            page.Append("</div>");
            if (next != null)
            {
                page.Append("<div class=\"product_pagin\"><a class=\"pl_rightarrow\" href=\"").Append(Html(next)).Append("\">Next</a></div>");
            }
            return page.Append("</body></html>").ToString();
        }
    }
}
