using System;
using System.Collections.Generic;
using APICommon;
using APICommon.Common;
using APICommon.TrackDatasourceConfig;
using log4net;
using static APICommon.Common.Constants;

namespace Core
{
    public class TrackDatasourceBeatport : TrackDatasourceHtml
    {
 
        internal TrackDatasourceBeatport(TrackDatasourceConfig config) : base(config)
        {
        }

        /// <summary>
        /// Builds a JSON item list appended raw after "?", choosing per track the MP3 entry or, for
        /// lossless, the WAV entry.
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
                    if ((!lossless && price.Format.Contains("MP3")) || (lossless && price.Format.Contains("WAV")))
                    {
                        catNo = price.CatNumber;
                        break;
                    }
                }
                // Tracks without the wanted format are left out; a trailing comma left when the last
                // tracks are skipped is trimmed before the list is closed.
                if (!string.IsNullOrEmpty(catNo))
                {
                    // The catalogue number is inserted unquoted, so it must be a numeric id for
                    // valid JSON.
                    url = url + "{\"type\":\"track\",\"id\":" + catNo + "}";
                    if (i + 1 < tracks.Count)
                    {
                        url += ",";
                    }
                }
            }
            url = url.TrimEnd(',') + "]}";
            return AddToCartURL + "?" + url;
        }

        /// <summary>
        /// Country to currency: non-GB Europe gets EUR, North America its local currency, AU gets
        /// AUD, JP gets EUR, and all others USD.
        /// </summary>
        public override string CurrencyCodeFromGeoLocation(string geoLocationCountryCode)
        {
            string countryTag = CurrencyManager.ResolveCountryCodeToContinentCode(geoLocationCountryCode);
            switch (countryTag)
            {
                case "EU":
                    //soft sell euro from outside the EU, but not GBP
                    if (!geoLocationCountryCode.Equals("GB"))
                    {
                        return "EUR";
                    }
                    // Only GB breaks out of the switch, reaching the GBP return below.
                    break;
                case "NA":
                    //in NA, where we have GBP or USD, go with it.
                    return CurrencyManager.ResolveGeoLocationToCurrency(geoLocationCountryCode);
                case "OC":
                    //in Oceana, where we have GBP, AUD or USD, go with it.
                    if (geoLocationCountryCode.Equals("AU"))
                    {
                        return "AUD";
                    }
                    else
                    {
                        return "USD";
                    }
                case "AS":
                    if (geoLocationCountryCode.Equals("JP"))
                    {
                        return "EUR";
                    }
                    else
                    {
                        return "USD";
                    }
                default:
                    return "USD";
            }
            //if we got here, we like GBP, and we'd prefer it over USD
            return "GBP";
        }
    }
}
