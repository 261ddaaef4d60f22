namespace Core
{
    /// <summary>
    /// The tag values Tagging writes into an audio file. CoverArt is a local image path (or
    /// empty); CoverArt_MIME is filled in from its extension before tagging.
    /// </summary>
    public class TrackTAGS
    {
        public string Title;
        public string Artist;
        public string Remixer;
        public string Label;
        public string Year;
        public string Genre;
        public string CoverArt;
        public string CoverArt_MIME;

        public TrackTAGS(string title, string artist, string remixer, string label, string year, string genre, string coverArt, string coverArtMime)
        {
            Title = title;
            Artist = artist;
            Remixer = remixer;
            Label = label;
            Year = year;
            Genre = genre;
            CoverArt = coverArt;
            CoverArt_MIME = coverArtMime;
        }
    }
}
