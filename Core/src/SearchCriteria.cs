using APICommon.Common;

namespace Core
{
    /// <summary>
    /// What to search the stores for. Empty or null fields are not searched for.
    /// </summary>
    public class SearchCriteria
    {
        public string Artist { get; set; }
        public string Title { get; set; }
        public string Label { get; set; }

        public SearchCriteria(string artist = null, string title = null, string publishingLabel = null)
        {
            Artist = artist;
            Title = title;
            Label = publishingLabel;
        }

        /// <summary>
        /// True when every given field loosely matches the track: ignoring case and surrounding
        /// spaces, one of the two values contains the other. A track missing a searched field does
        /// not match.
        /// </summary>
        public bool LooseMatches(DLL_Track track)
        {
            if (track == null)
            {
                return false;
            }

            return FieldLooselyMatches(track.Artist, Artist)
                   && FieldLooselyMatches(track.Title, Title)
                   && FieldLooselyMatches(track.PublishingLabel, Label);
        }

        private static bool FieldLooselyMatches(string trackValue, string searchValue)
        {
            if (string.IsNullOrEmpty(searchValue) || searchValue.Trim().Length == 0)
            {
                return true;
            }

            if (string.IsNullOrEmpty(trackValue) || trackValue.Trim().Length == 0)
            {
                return false;
            }

            string trackText = trackValue.Trim().ToLower();
            string searchText = searchValue.Trim().ToLower();

            return trackText.Contains(searchText) || searchText.Contains(trackText);
        }
    }
}
