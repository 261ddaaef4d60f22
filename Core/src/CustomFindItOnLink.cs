/*
 * Turns a labelled base URL and query pattern into a search link for one track by putting its
 * artist and title into the pattern.
 */
using System;
using APICommon.Common;

namespace Core
{
    public class CustomFindItOnLink
    {
        private readonly string _label;
        private readonly string _baseUrl;
        private readonly string _queryPattern;

        public string Label
        {
            get { return _label; }
        }

        public CustomFindItOnLink(string label, string baseUrl, string queryPattern)
        {
            _label = label;
            _baseUrl = baseUrl;
            _queryPattern = queryPattern;
        }

        public string GetURL(string artist, string title)
        {
            // The tokens are replaced before encoding, so the artist and title are encoded along
            // with the rest of the query, while the base URL is used as given.
            return _baseUrl + StringHelper.URLEncode(_queryPattern.Replace("__ARTIST__", artist).Replace("__TITLE__", title));
        }

        public string GetURL(DLL_Track track)
        {
            return GetURL(track.Artist, track.Title);
        }
    }
}
