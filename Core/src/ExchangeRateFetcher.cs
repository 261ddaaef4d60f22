/*
 * Downloads an RSS feed of exchange rates for one source currency and turns its items into a table
 * of rates keyed by upper-cased three-letter code. All fetching and parsing happen inside the
 * constructor, so refreshing rates means creating a new instance; the query methods only read the
 * table it filled. A failed download or an unparseable feed is logged and leaves the table empty.
 * Callers can detect that through ExchangeRatesExist or ExchangeRateCount before calling
 * ExchangeRate.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Reflection;
using System.Xml;
using log4net;

namespace Core
{
    public class ExchangeRateFetcher
    {

        /// <summary>
        /// The default of appSettings "ExchangeRateFeedUrl"; %COUNTRYCODE% is the source currency code.
        /// </summary>
        private const string BaseFeedURL = "http://%COUNTRYCODE%.fxexchangerate.com/rss.xml";

        protected static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Rates by upper-cased target code. Every stored rate is greater than zero, and a later
        /// feed item with the same code overwrites an earlier one.
        /// </summary>
        private readonly Dictionary<string, double> _rates = new Dictionary<string, double>();

        public ExchangeRateFetcher(string sourceCountryCode)
        {
            // A non-empty appSettings value replaces the default template. The %COUNTRYCODE%
            // placeholder is substituted in whichever template is chosen, and a template without
            // it is used unchanged.
            var feedUrl = ConfigurationManager.AppSettings["ExchangeRateFeedUrl"];
            var sourceUrl = (string.IsNullOrEmpty(feedUrl) ? BaseFeedURL : feedUrl).Replace("%COUNTRYCODE%", sourceCountryCode);
            // Build DOM

            LogWriter.Debug("Refreshing rates for [" + sourceCountryCode + "] from [" + sourceUrl + "]");

            XmlNodeList itemNodes = null;
            try
            {
                // Any failure in download, XML parsing or node selection is caught below and
                // leaves itemNodes null, so no rates are added but the instance is still usable.
                var responseData = NetworkHelper.GetContentFromURL(sourceUrl);
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(responseData);
                itemNodes = xmlDoc.SelectNodes(".//item");
            }
            catch (Exception ex)
            {

                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, $"Failed extracting exchange rates for Code[{sourceCountryCode}] from Url[{sourceUrl}]"));

            }

            if (itemNodes != null)
            {
                foreach (XmlNode node in itemNodes)
                {
                    var countryCode = "";
                    var exchangeRate = 0.0;

                    var titleNode = node.SelectSingleNode("title");
                    if (titleNode != null)
                    {
                        var titleText = titleNode.InnerText;
                        if (!string.IsNullOrEmpty(titleText))
                        {
                            // Takes the text after the last opening parenthesis and strips closing
                            // ones, e.g. "Euro (EUR)" gives "EUR". Without a parenthesis the whole
                            // title is kept, and only a result of exactly three characters is
                            // accepted as the code.
                            var cci = titleText.LastIndexOf("(", StringComparison.Ordinal);
                            if (cci > -1)
                            {
                                titleText = titleText.Substring(cci + 1);
                            }
                            titleText = titleText.Replace(")", "");
                            if (titleText.Length == 3)
                            {
                                countryCode = titleText;
                            }
                        }
                    }


                    var descriptionNode = node.SelectSingleNode("description");
                    if (descriptionNode != null)
                    {
                        var descText = descriptionNode.InnerText;
                        if (!string.IsNullOrEmpty(descText))
                        {
                            // Keeps the first token after "=", e.g. "1 USD = 0.9213 EUR" becomes
                            // "0.9213"; text without "=" is cut at its first space. Parsing uses
                            // the invariant culture, so the decimal separator is a dot.
                            var jso = descText.IndexOf("=", StringComparison.Ordinal);
                            if (jso > -1)
                            {
                                descText = descText.Substring(jso + 1).Trim();
                            }
                            var jsi = descText.IndexOf(" ", StringComparison.Ordinal);
                            if (jsi > -1)
                            {
                                descText = descText.Substring(0, jsi);
                            }

                            try
                            {
                                exchangeRate = double.Parse(descText, CultureInfo.InvariantCulture);
                            }
                            catch (Exception)
                            {
                                // An unparseable rate becomes zero, which the check below treats
                                // as missing.
                                exchangeRate = 0.0;
                            }

                            // An item is stored only when its title yielded a code and its rate is
                            // positive.
                            if (!string.IsNullOrEmpty(countryCode) && exchangeRate > 0)
                            {
                                if (_rates.ContainsKey(countryCode.ToUpper()))
                                {
                                    _rates[countryCode.ToUpper()] = exchangeRate;
                                }
                                else
                                {
                                    _rates.Add(countryCode.ToUpper(), exchangeRate);
                                }
                            }
                        }

                    }
                }

            }

        }

        /// <summary>
        /// Lookups upper-case the argument, so "eur" and "EUR" find the same entry; countryCode
        /// must not be null.
        /// </summary>
        public bool ExchangeRateExists(string countryCode)
        {
            return _rates.ContainsKey(countryCode.ToUpper());
        }
        /// <summary>
        /// Throws KeyNotFoundException for a code not in the table, so callers check
        /// ExchangeRateExists first.
        /// </summary>
        public double ExchangeRate(string countryCode)
        {
            return _rates[countryCode.ToUpper()];
        }

        public bool ExchangeRatesExist()
        {
            return _rates.Count > 0;
        }

        /// <summary>
        /// Returns false at the first missing code; an empty list returns true.
        /// </summary>
        public bool AllExchangeRatesExist(List<string> countryCodes)
        {
            foreach (var countryCode in countryCodes)
            {
                if (!_rates.ContainsKey(countryCode.ToUpper()))
                {
                    return false;
                }
            }
            return true;
        }
        public int ExchangeRateCount()
        {
            return _rates.Count;
        }
    }

}
