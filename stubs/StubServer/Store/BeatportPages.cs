// Stand-in for the music stores (not the real sites): Beatport's pages, which carry their tracks
// as JSON assigned to window.Playables in a script.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using APICommon.TrackDatasourceConfig;

namespace StubServer.Store
{
    /// <summary>
    /// /genre/&lt;value&gt;/tracks (newest first, paged by page and per-page), /genre/&lt;value&gt;/top-100,
    /// /search/tracks?q= (paged the same way) and /track/&lt;slug&gt;/&lt;id&gt;.
    /// </summary>
    public class BeatportPages : StorePages
    {
        public BeatportPages(TrackDatasourceConfig config, Catalogue catalogue) : base(config, catalogue)
        {
        }

        public override string Page(string path, NameValueCollection query, string root)
        {
            if (path.StartsWith("/genre/") && path.EndsWith("/tracks"))
            {
                return Paged(InGenre(path.Substring(7, path.Length - 7 - 7)), query, root);
            }
            if (path.StartsWith("/genre/") && path.EndsWith("/top-100"))
            {
                return Playables(Chart(path.Substring(7, path.Length - 7 - 8)), root);
            }
            if (path.TrimEnd('/') == "/search/tracks")
            {
                return Paged(Search(query["q"]), query, root);
            }
            if (path.StartsWith("/track/"))
            {
                return MoreInfoPage(ById(path.TrimEnd('/').Split('/').Last()), root);
            }
            return null;
        }

        private string Paged(IEnumerable<CatalogueTrack> tracks, NameValueCollection query, string root)
        {
            int page = Number(query["page"], 1);
            int perPage = Number(query["per-page"], 150);
            return Playables(tracks.Skip((page - 1) * perPage).Take(perPage), root);
        }

        private string Playables(IEnumerable<CatalogueTrack> tracks, string root)
        {
            var json = new StringBuilder("{\"tracks\":[");
            bool first = true;
            foreach (CatalogueTrack track in tracks)
            {
                if (!first) json.Append(',');
                first = false;
                json.Append("{\"id\":").Append(track.Id)
                    .Append(",\"name\":").Append(Json(track.Title))
                    .Append(",\"mix\":").Append(Json(track.Mix))
                    .Append(",\"slug\":").Append(Json(track.Slug))
                    .Append(",\"artists\":").Append(Names(track.Artist))
                    .Append(",\"remixers\":").Append(Names(track.Remixer))
                    .Append(",\"label\":{\"name\":").Append(Json(track.Label)).Append('}')
                    .Append(",\"genres\":").Append(Names(track.Genre))
                    .Append(",\"release\":{\"name\":").Append(Json(track.Release)).Append('}')
                    .Append(",\"date\":{\"published\":").Append(Json(track.Released.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))).Append('}')
                    .Append(",\"price\":{\"display\":").Append(Json(PriceText(track))).Append('}')
                    .Append(",\"format\":").Append(Json(track.Format))
                    .Append(",\"bpm\":").Append(track.Bpm)
                    .Append(",\"preview\":{\"mp3\":{\"url\":").Append(Json(FileUrl(root, "previews", track.Preview))).Append("}}")
                    .Append(",\"images\":{\"large\":{\"url\":").Append(Json(FileUrl(root, "covers", track.Cover))).Append("}}")
                    .Append('}');
            }
            json.Append("]}");
            return "<html><head><title>" + Html(Config.Label) + "</title></head><body><div id=\"tracks\"></div>\n<script type=\"text/javascript\">\nwindow.Playables = "
                   + json + ";\n</script></body></html>";
        }

        private static string Names(string names)
        {
            IEnumerable<string> list = (names ?? "").Split(',').Select(n => n.Trim()).Where(n => n.Length > 0);
            return "[" + string.Join(",", list.Select(n => "{\"name\":" + Json(n) + "}")) + "]";
        }

        private static string Json(string text)
        {
            var json = new StringBuilder("\"");
            foreach (char c in text ?? "")
            {
                switch (c)
                {
                    case '"': json.Append("\\\""); break;
                    case '\\': json.Append("\\\\"); break;
                    case '\n': json.Append("\\n"); break;
                    case '\r': json.Append("\\r"); break;
                    case '\t': json.Append("\\t"); break;
                    default:
                        if (c < ' ') json.Append("\\u").Append(((int)c).ToString("x4"));
                        else json.Append(c);
                        break;
                }
            }
            return json.Append('"').ToString();
        }
    }
}
