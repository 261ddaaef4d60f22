// Stand-in for the music stores (not the real sites): the track catalogue the store pages are
// rendered from.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace StubServer.Store
{
    /// <summary>
    /// One track as a store sells it.
    /// </summary>
    public class CatalogueTrack
    {
        public string Id;
        public string Stores;
        public string Title;
        public string Mix;
        public string Artist;
        public string Remixer;
        public string Label;
        public string Genre;
        public string Release;
        public DateTime Released;
        public decimal Price;
        public string Currency;
        public string Format;
        public int Bpm;
        public string Preview;
        public string Cover;
        public int Chart;

        public bool SoldBy(string store)
        {
            return Stores.Length == 0 || Stores == "*" || Stores.Split(',').Any(s => s.Trim().Equals(store, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Every word of the term appears in the title, mix, artist, remixer or label.
        /// </summary>
        public bool Matches(string term)
        {
            string text = " " + string.Join(" ", Words(Title + " " + Mix + " " + Artist + " " + Remixer + " " + Label)) + " ";
            return Words(term).All(w => text.Contains(" " + w + " "));
        }

        public static List<string> Words(string text)
        {
            var words = new List<string>();
            var word = new System.Text.StringBuilder();
            foreach (char c in (text ?? "").ToLowerInvariant() + " ")
            {
                if (char.IsLetterOrDigit(c))
                {
                    word.Append(c);
                }
                else if (word.Length > 0)
                {
                    words.Add(word.ToString());
                    word.Clear();
                }
            }
            return words;
        }

        public string Slug
        {
            get { return string.Join("-", Words(Title)); }
        }
    }

    /// <summary>
    /// The catalogue file: tab-separated, a header line naming the columns (Id, Stores, Title, Mix,
    /// Artist, Remixer, Label, Genre, Release, Released, Price, Currency, Format, BPM, Preview,
    /// Cover, Chart), '#' lines are comments. Released is yyyy-MM-dd or today-N (N days ago);
    /// Stores lists the store names that sell the track (empty or * for all); Preview and Cover
    /// name files next to the catalogue; Chart is the chart position (0 for none). The file is read
    /// again whenever it changes, so a price edited there is the store's price from then on.
    /// </summary>
    public class Catalogue
    {
        private readonly string _file;
        private DateTime _readTime;
        private List<CatalogueTrack> _tracks = new List<CatalogueTrack>();

        public Catalogue(string file)
        {
            _file = file;
        }

        public string Folder
        {
            get { return Path.GetDirectoryName(Path.GetFullPath(_file)); }
        }

        public List<CatalogueTrack> Tracks
        {
            get
            {
                DateTime changed = File.GetLastWriteTimeUtc(_file);
                if (changed != _readTime)
                {
                    _tracks = Read(_file);
                    _readTime = changed;
                    Console.WriteLine("Catalogue [" + _file + "] read: " + _tracks.Count + " tracks");
                }
                return _tracks;
            }
        }

        private static List<CatalogueTrack> Read(string file)
        {
            var tracks = new List<CatalogueTrack>();
            string[] columns = null;
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                string[] cells = line.Split('\t');
                if (columns == null)
                {
                    columns = cells.Select(c => c.Trim().ToLowerInvariant()).ToArray();
                    continue;
                }
                Func<string, string> cell = name =>
                {
                    int i = Array.IndexOf(columns, name.ToLowerInvariant());
                    return i >= 0 && i < cells.Length ? cells[i].Trim() : "";
                };
                decimal price;
                int bpm, chart;
                var track = new CatalogueTrack
                {
                    Id = cell("Id"),
                    Stores = cell("Stores"),
                    Title = cell("Title"),
                    Mix = cell("Mix"),
                    Artist = cell("Artist"),
                    Remixer = cell("Remixer"),
                    Label = cell("Label"),
                    Genre = cell("Genre"),
                    Release = cell("Release"),
                    Released = ParseDate(cell("Released")),
                    Price = decimal.TryParse(cell("Price"), NumberStyles.Number, CultureInfo.InvariantCulture, out price) ? price : 0,
                    Currency = cell("Currency").Length > 0 ? cell("Currency").ToUpperInvariant() : "GBP",
                    Format = cell("Format"),
                    Bpm = int.TryParse(cell("BPM"), out bpm) ? bpm : 0,
                    Preview = cell("Preview"),
                    Cover = cell("Cover"),
                    Chart = int.TryParse(cell("Chart"), out chart) ? chart : 0
                };
                if (track.Release.Length == 0) track.Release = track.Title;
                tracks.Add(track);
            }
            return tracks;
        }

        private static DateTime ParseDate(string text)
        {
            if (text.StartsWith("today", StringComparison.OrdinalIgnoreCase))
            {
                int days;
                int.TryParse(text.Substring(5).Replace(" ", ""), out days);
                return DateTime.Today.AddDays(days);
            }
            return DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
