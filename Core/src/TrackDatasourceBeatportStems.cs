using System;
using System.Collections.Generic;
using APICommon;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using log4net;
using static APICommon.Common.Constants;

namespace Core
{
    public class TrackDatasourceBeatportStems : TrackDatasourceBeatport
    {

        internal TrackDatasourceBeatportStems(TrackDatasourceConfig config) : base(config)
        {
        }

        /// <summary>
        /// Same as the parent's cart list, but matches "stem-lossy"/"stem-lossless" formats and
        /// posts items with type "stem".
        /// </summary>
        internal override string GetAddTracksToCartURL(List<DLL_Track> tracks, bool lossless)
        {
            var url = "{\"items\":[";
            for (int i = 0; i < tracks.Count; i++)
            {
                var catNo = "";
                foreach (var price in tracks[i].Prices)
                {
                    //just get the price format we're looking for - makes for a more understandable cart.
                    if ((!lossless && price.Format.Contains("stem-lossy")) || (lossless && price.Format.Contains("stem-lossless")))
                    {
                        catNo = price.CatNumber;
                        break;
                    }
                }
                // Tracks with no matching stem format are skipped; a trailing comma left when the
                // last tracks are skipped is trimmed before the list is closed.
                if (!string.IsNullOrEmpty(catNo))
                {
                    url = url + "{\"type\":\"stem\",\"id\":" + catNo + "}";
                    if (i + 1 < tracks.Count)
                    {
                        url += ",";
                    }
                }
            }
            url = url.TrimEnd(',') + "]}";
            return AddToCartURL + "?" + url;
        }

    }
}
