/*
 * Carries the outcome of parsing one page: the kept tracks, the next-page link, a raw track count
 * and an older-track flag. All of these are set once in a constructor and read back through getter
 * methods.
 */
using System.Collections.Generic;
using APICommon.Common;

namespace Core
{
    public class TrackFetchResult
    {
        private readonly string _nextPageUrl;
        private readonly int _rawTracksFound;
        private readonly bool _olderTrackFound;
        /// <summary>
        /// Both constructors replace this initial list with the caller's list, which is shared
        /// rather than copied.
        /// </summary>
        private readonly List<DLL_Track> _tracksFound = new List<DLL_Track>();

        /// <summary>
        /// Sets tracks found and the url need next page
        /// </summary>
        /// <param name="setTracksFound"></param>
        /// <param name="setNextPageUrl"></param>
        public TrackFetchResult(List<DLL_Track> setTracksFound, string setNextPageUrl, int noOfRawTracksFound)
        {
            _tracksFound = setTracksFound;
            _nextPageUrl = setNextPageUrl;

            // The raw count is never lower than the kept count. For example, 12 kept tracks with
            // 10 raw passed in stores 12.
            _rawTracksFound = _tracksFound.Count > noOfRawTracksFound ? _tracksFound.Count : noOfRawTracksFound;
        }

        public TrackFetchResult(List<DLL_Track> setTracksFound, string setNextPageUrl, int noOfRawTracksFound, bool olderTrackFound)
        {
            _tracksFound = setTracksFound;
            _nextPageUrl = setNextPageUrl;
            _olderTrackFound = olderTrackFound;

            _rawTracksFound = _tracksFound.Count > noOfRawTracksFound ? _tracksFound.Count : noOfRawTracksFound;
        }

        public List<DLL_Track> GetTracksFound()
        {
            return _tracksFound;
        }

        public bool OlderTrackFound()
        {
            return _olderTrackFound;
        }

        public bool IsAnotherPageToFetch()
        {
            // A null link and an empty link both mean there is no further page.
            if (_nextPageUrl != null && !_nextPageUrl.Equals(""))
            {
                return true;
            }

            return false;
        }

        public string GetNextPageUrl()
        {
            return _nextPageUrl;
        }

        public int NoOfTracksFound()
        {
            return _tracksFound.Count;
        }

        public int GetNoOfRawTracksFound()
        {
            return _rawTracksFound;
        }
    }
}
