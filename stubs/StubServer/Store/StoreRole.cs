// Stand-in for the music stores (not the real sites): serves each store's listing, chart, search
// and more-info pages, its preview files and cover art, rendered from a track catalogue.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;

namespace StubServer.Store
{
    /// <summary>
    /// The stores under /store/&lt;Name&gt;/, one for each config in the configs folder whose store
    /// has a page shape here (Beatport: JSON in the page; JunoDownload: HTML). The configs give
    /// each store's genres (the value in the URL, the name on the tracks); the catalogue gives the
    /// tracks. Previews and covers are the catalogue's files under /store/previews/ and
    /// /store/covers/.
    /// </summary>
    public class StoreRole : IRole
    {
        private readonly Catalogue _catalogue;
        private readonly Dictionary<string, StorePages> _stores = new Dictionary<string, StorePages>(StringComparer.OrdinalIgnoreCase);

        public StoreRole(string configsFolder, string catalogueFile)
        {
            _catalogue = new Catalogue(catalogueFile);
            if (string.IsNullOrEmpty(configsFolder) || !Directory.Exists(configsFolder)) return;
            foreach (string file in Directory.GetFiles(configsFolder, "*.xml"))
            {
                TrackDatasourceConfig config;
                try
                {
                    config = SerializerHelper.DeserializeFromXml<TrackDatasourceConfig>(File.ReadAllText(file));
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Skipping unreadable config [" + file + "]: " + e.Message);
                    continue;
                }
                StorePages pages = StorePages.For(config, _catalogue);
                if (pages != null)
                {
                    _stores[config.Name] = pages;
                    Console.WriteLine("Store [" + config.Name + "] served under /store/" + config.Name + "/");
                }
            }
        }

        public string[] Prefixes
        {
            get { return new[] { "/store/" }; }
        }

        public bool Handle(HttpListenerContext context, string path)
        {
            if (context.Request.HttpMethod != "GET") return false;
            string[] parts = path.Substring("/store/".Length).Split(new[] { '/' }, 2);
            string rest = parts.Length > 1 ? "/" + parts[1] : "/";
            switch (parts[0])
            {
                case "previews":
                    return SendFile(context, rest.TrimStart('/'));
                case "covers":
                    return SendFile(context, rest.TrimStart('/'));
            }
            StorePages store;
            if (!_stores.TryGetValue(parts[0], out store)) return false;
            string root = "http://" + context.Request.Url.Authority;
            string page = store.Page(rest, context.Request.QueryString, root);
            if (page == null) return false;
            Http.Write(context, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(page));
            return true;
        }

        /// <summary>
        /// A file named by the catalogue, from the catalogue's folder.
        /// </summary>
        private bool SendFile(HttpListenerContext context, string name)
        {
            name = Uri.UnescapeDataString(name);
            if (!_catalogue.Tracks.Any(t => t.Preview == name || t.Cover == name)) return false;
            string file = Path.Combine(_catalogue.Folder, name);
            if (!File.Exists(file)) return false;
            string type;
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".mp3": type = "audio/mpeg"; break;
                case ".wav": type = "audio/wav"; break;
                case ".png": type = "image/png"; break;
                case ".jpg": type = "image/jpeg"; break;
                default: type = "application/octet-stream"; break;
            }
            Http.Write(context, 200, type, File.ReadAllBytes(file));
            return true;
        }
    }

    /// <summary>
    /// One store's pages in the shape its config parses.
    /// </summary>
    public abstract class StorePages
    {
        protected readonly TrackDatasourceConfig Config;
        private readonly Catalogue _catalogue;

        protected StorePages(TrackDatasourceConfig config, Catalogue catalogue)
        {
            Config = config;
            _catalogue = catalogue;
        }

        public static StorePages For(TrackDatasourceConfig config, Catalogue catalogue)
        {
            switch (config.Name)
            {
                case "Beatport": return new BeatportPages(config, catalogue);
                case "JunoDownload": return new JunoPages(config, catalogue);
                default: return null;
            }
        }

        /// <summary>
        /// The page at the path under the store, null when there is none.
        /// </summary>
        public abstract string Page(string path, System.Collections.Specialized.NameValueCollection query, string root);

        /// <summary>
        /// The store's tracks released by today, newest first.
        /// </summary>
        protected IEnumerable<CatalogueTrack> OnSale()
        {
            return _catalogue.Tracks.Where(t => t.SoldBy(Config.Name) && t.Released <= DateTime.Today)
                .OrderByDescending(t => t.Released).ThenBy(t => t.Id);
        }

        /// <summary>
        /// The tracks in the genre whose value (as the store's URLs carry it) is given; none for a
        /// value the store does not list.
        /// </summary>
        protected IEnumerable<CatalogueTrack> InGenre(string genreValue)
        {
            string genre = Config.AvailableGenres.Where(g => g.Value.Equals(genreValue, StringComparison.OrdinalIgnoreCase)).Select(g => g.Key).FirstOrDefault();
            return OnSale().Where(t => genre != null && t.Genre.Equals(genre, StringComparison.OrdinalIgnoreCase));
        }

        protected IEnumerable<CatalogueTrack> Chart(string genreValue)
        {
            return InGenre(genreValue).Where(t => t.Chart > 0).OrderBy(t => t.Chart).Take(100);
        }

        protected IEnumerable<CatalogueTrack> Search(string term)
        {
            return string.IsNullOrWhiteSpace(term) ? Enumerable.Empty<CatalogueTrack>() : OnSale().Where(t => t.Matches(term));
        }

        protected CatalogueTrack ById(string id)
        {
            return OnSale().FirstOrDefault(t => t.Id == id);
        }

        protected static int Number(string text, int fallback)
        {
            int value;
            return int.TryParse(text, out value) && value > 0 ? value : fallback;
        }

        protected static string PriceText(CatalogueTrack track)
        {
            string amount = track.Price.ToString("0.00", CultureInfo.InvariantCulture);
            switch (track.Currency)
            {
                case "GBP": return "£" + amount;
                case "EUR": return "€" + amount;
                // A "$" would not name its currency (the program reads it as the store's own), so
                // other currencies are written with their code.
                default: return amount + " " + track.Currency;
            }
        }

        protected static string FileUrl(string root, string folder, string name)
        {
            return string.IsNullOrEmpty(name) ? "" : root + "/store/" + folder + "/" + Uri.EscapeDataString(name);
        }

        protected static string Html(string text)
        {
            return WebUtility.HtmlEncode(text ?? "");
        }

        /// <summary>
        /// The more-info page of a track, the same for every store.
        /// </summary>
        protected string MoreInfoPage(CatalogueTrack track, string root)
        {
            if (track == null) return null;
            var page = new StringBuilder();
            page.Append("<html><head><title>").Append(Html(track.Artist + " - " + track.Title)).Append(" | ").Append(Html(Config.Label)).Append("</title></head><body>");
            page.Append("<h1>").Append(Html(track.Title)).Append(" (").Append(Html(track.Mix)).Append(")</h1>");
            page.Append("<img class=\"cover\" src=\"").Append(Html(FileUrl(root, "covers", track.Cover))).Append("\"/>");
            page.Append("<dl>");
            foreach (var field in new[]
            {
                new[] { "Artist", track.Artist }, new[] { "Remixer", track.Remixer }, new[] { "Label", track.Label },
                new[] { "Release", track.Release }, new[] { "Genre", track.Genre },
                new[] { "Released", track.Released.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                new[] { "Price", PriceText(track) }, new[] { "Format", track.Format }, new[] { "BPM", track.Bpm.ToString() },
                new[] { "Catalogue number", track.Id }
            })
            {
                page.Append("<dt>").Append(field[0]).Append("</dt><dd>").Append(Html(field[1])).Append("</dd>");
            }
            page.Append("</dl><a class=\"preview\" href=\"").Append(Html(FileUrl(root, "previews", track.Preview))).Append("\">Preview</a>");
            page.Append("</body></html>");
            return page.ToString();
        }
    }
}
