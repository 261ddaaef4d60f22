/*
 * Specialises an HTML-based datasource with three source-specific rules: which format token goes
 * into its URLs, what a lossless download costs per currency, and which currency a visitor's
 * country should see.
 */
using System;
using APICommon.Common;

namespace Core
{
    public class TrackDatasourceJunoDownload : TrackDatasourceHtml
    {
        internal TrackDatasourceJunoDownload(APICommon.TrackDatasourceConfig.TrackDatasourceConfig config) : base(config)
        {
        }

        public TrackDatasourceJunoDownload()
        {

        }
        #region Implementation |------------------------------------------------
        internal override string ReplaceFormatToken(string url, bool lossless)
        {
            // Lossless requests use the wav token, and all others use mp3_192.
            return url.Replace("__FORMAT__", lossless ? "wav" : "mp3_192");
        }

        public override double GetLosslessWeighting(string currencyCode, double basePrice)
        {
            switch (currencyCode)
            {
                case "GBP":
                    double gbpRes = basePrice*2;
                    // GBP doubles the base price and lifts an exact 1.98 to 1.99, so a 0.99 base
                    // yields 1.99. The other listed currencies return a fixed amount whatever the
                    // base price, and unknown codes fall back to LosslessWeighting.
                    return gbpRes.Equals(1.98) ? gbpRes + 0.01 : gbpRes;

                case "USD": return 2.67;
                case "AUD": return 3.09;
                case "EUR": return 2.48;
                case "JPY": return 254.01;
                case "CNY": return 20.26;
                default:
                    LogWriter.Warn("No lossless weighting found for currency [" + currencyCode + "], returning default [" + LosslessWeighting + "]");
                    return LosslessWeighting;
            }
        }

        public override string CurrencyCodeFromGeoLocation(string geoLocationCountryCode)
        {
            //Note Juno is an exception to this, while its site is UK based
            //it uses GBP for UK IPs but EUR for all other continents.
            string continentCode = CurrencyManager.ResolveCountryCodeToContinentCode(geoLocationCountryCode);

            // Inside Europe, countries that use the euro get EUR and the rest get GBP. Countries
            // outside Europe, or with no resolved continent, go through the general
            // country-to-currency lookup.
            if (continentCode != null && continentCode.Equals("EU"))
            {
                return !CurrencyManager.GeoLocationUsesEuro(geoLocationCountryCode) ? "GBP" : "EUR";
            }
            return CurrencyManager.ResolveGeoLocationToCurrency(geoLocationCountryCode);
        }
        #endregion Implementation |---------------------------------------------
    }
}
