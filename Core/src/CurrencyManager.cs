/*
 * Works out the user's country, maps it to a currency, and converts prices using exchange rates
 * held in a local database file. The country is looked up from the external IP address, then from
 * the machine's region settings, and otherwise defaults to GB. Setup must run before any method
 * that touches the database, because _databaseManager is assigned only there. Exchange rates,
 * symbols and symbol-to-code answers are memoised in MemoryCache under a prefix plus the codes.
 * When a rate is missing, ConvertPriceToCurrency forces RefreshExchangeRates, which replaces all
 * rows for the source currency inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using APICommon.Common;
using log4net;

namespace Core
{
    public class DropDownOption
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Handles resolution of ip address to a country, current exchange rates and Currency formatting / conversion
    /// </summary>
    public class CurrencyManager
    {
        /// <summary>
        /// Logger shared by every static method here; it is named after the declaring type.
        /// </summary>
        protected static readonly ILog LogWriter      = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private const string CurrencyDataStoreFileName = "iso.s3db";
        private const string DefaultCountryCode = "GB";
        private const string DefaultCurrencyCode = "GBP";
        /// <summary>
        /// Normal staleness window for AreExchangeRatesStale: 10080 minutes is 7 × 24 × 60.
        /// </summary>
        private const int ExchangeRateRefreshThresholdMinutes = 10080; // 7 days in minutes  
        /// <summary>
        /// Window used when a refresh is forced, so rates refreshed within the last minute are
        /// still treated as fresh and are not fetched again.
        /// </summary>
        private const int ExchangeRateForceRefreshThresholdMinutes = 1;

        private static readonly string SourceDBFile = Path.Combine(ConfigurationHelper.sApplicationInstallPath, CurrencyDataStoreFileName);
        private static readonly string TargetDBFile = Path.Combine(ConfigurationHelper.sConfigurationPath, CurrencyDataStoreFileName);

        /// <summary>
        /// Assigned only by Setup; every query method dereferences it, so calling them before Setup
        /// throws.
        /// </summary>
        private static DatabaseManager _databaseManager;

        /// <summary>
        /// Copies the bundled database to the configuration path only when no copy exists there
        /// yet. An existing copy and the rates stored in it are kept across restarts, and later
        /// changes to the install copy are not picked up.
        /// </summary>
        public static void Setup()
        {         
            // Make a copy of the currency database in a user writable directory since the multiple applications need to write to it
            if( !File.Exists(TargetDBFile) )
            {
                File.Copy(SourceDBFile, TargetDBFile);
            }

            _databaseManager = new DatabaseManager(TargetDBFile, "CurrencyManager");
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, e.g. O'Brien
        /// becomes O''Brien; null stays null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Tries three sources in order, each only if the one before yields nothing: IP to country,
        /// machine region, then DefaultCountryCode. Lookup exceptions are logged and treated as no
        /// result, so this method does not throw for network failures.
        /// </summary>
        public static string ResolveGeoLocation()
        {
            LogWriter.Debug("Resolving GeoLocation");

            string ipAddress = null;
            try
            {
                ipAddress = NetworkHelper.GetExternalIpAddress();
            }
            catch( Exception e )
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed resolving external IP address"));
            }

            if( ipAddress != null && !ipAddress.Equals("") )
            {
                LogWriter.Debug("Trying to resolve GeoLocation from IpAddress[" + ipAddress +"]");
                string countryCode = null;

                try
                {
                    countryCode = NetworkHelper.ResolveIpAddressToCountryCode(ipAddress);
                }
                catch (Exception e)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed resolving country from IP address"));
                }

                if (countryCode != null && !countryCode.Equals(""))
                {
                    LogWriter.Info("Resolved GeoLocation to [" + countryCode +"]");
                    // The lookup service may answer "UK", while the currency tables and
                    // ResolveGeoLocationToCurrency key Britain as "GB".
                    if (countryCode.Equals("UK"))
                    {
                        LogWriter.Debug("Converted UK to GB to be more ISO compliant");
                        countryCode = DefaultCountryCode;
                    }

                    return countryCode;
                }

                LogWriter.Debug("Failed resolving country from ip address");
            }
            else
            {
                LogWriter.Debug("Failed obtaining external ip address");
            }

            string countryCodeFromComputerRegionSettings = GetCountryCodeFromComputerRegionSettings();
            if (countryCodeFromComputerRegionSettings.StringNotEmpty())
            {
                LogWriter.Debug("Returning country from computer region settings [" + countryCodeFromComputerRegionSettings + "]");
                return countryCodeFromComputerRegionSettings;
            }

            LogWriter.Warn("GeoLocation resolution failed, returning default [" + DefaultCountryCode +"]");
            return DefaultCountryCode;
        }

        private static string GetCountryCodeFromComputerRegionSettings()
        {
            return RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }

        /// <summary>
        /// Returns a ISO3 currency code for a given ISO 3166-1 country code.
        /// </summary>
        public static string ResolveGeoLocationToCurrency(string countryCode)
        {
            string currencyCode = null;
            LogWriter.Debug("Resolving CountryCode[" + countryCode + "] to a CurrencyCode");
            switch (countryCode)
            {
                case DefaultCountryCode:
                    currencyCode = DefaultCurrencyCode;
                    break;
                case "AU":
                    currencyCode = "AUD";
                    break;
                case "US":
                    currencyCode = "USD";
                    break;
                case "CN":
                    currencyCode = "CNY";
                    break;
                case "JP":
                    currencyCode = "JPY";
                    break;
            }

            if (currencyCode == null)
            {
                LogWriter.Debug("Trying to resolve currency from Continent..");
                string continentCode = ResolveCountryCodeToContinentCode(countryCode);
                if (continentCode != null)
                {
                    LogWriter.Debug("Resolved CountryCode to ContinentCode[" + continentCode + "]");
                    switch (continentCode)
                    {
                        case "EU":
                            currencyCode = "EUR";
                            break;
                        case "NA":
                            currencyCode = "USD";
                            break;
                    }
                }
                else
                {
                    LogWriter.Warn("Failed resolving CountryCode[" + countryCode + "] to a ContinentCode");
                }
            }

            if (currencyCode == null)
            {
                LogWriter.Debug("Couldn't resolve CountryCode[" + countryCode + "] to a currency so default is being used");
                currencyCode = DefaultCurrencyCode;
            }

            LogWriter.Info("Returning CurrencyCode[" + currencyCode + "] for CountryCode[" + countryCode + "]");
            return currencyCode;
        }

        /// <summary>
        /// Counts matching rows in EUCountries; any count above zero means the country uses the
        /// euro.
        /// </summary>
        public static bool GeoLocationUsesEuro(string countryCode)
        {
            int count = int.Parse(_databaseManager.ExecuteScalar("select count(Code) from EUCountries where Code = '" + EscapeSqlValue(countryCode) + "'"), CultureInfo.InvariantCulture);
            return (count > 0);
        }

        /// <summary>
        /// Returns the ContinentCode column for the country; callers treat null as not found.
        /// </summary>
        public static string ResolveCountryCodeToContinentCode(string countryCode)
        {
            return _databaseManager.ExecuteScalar("select ContinentCode from Countries where Code = '" + EscapeSqlValue(countryCode) + "'");
        }

        public static List<DropDownOption> GetCountryCodeChooserOptions()
        {
            List<DropDownOption> options = new List<DropDownOption>();

            DataTable dt = _databaseManager.GetDataTable("select Code, Name from Countries");

            foreach (DataRow row in dt.Rows)
            {
                options.Add(new DropDownOption { Value = (string)row["Code"], Name = (string)row["Name"] });
            }

            return options;
        }

        /// <summary>
        /// Labels each currency as "Name (Symbol)", e.g. Name Euro and Symbol € give "Euro (€)";
        /// Value keeps the bare code.
        /// </summary>
        public static List<DropDownOption> GetCurrencyCodeChooserOptions()
        {
            List<DropDownOption> options = new List<DropDownOption>();

            DataTable dt = _databaseManager.GetDataTable("select Code, Name, Symbol from SupportedCurrencies");

            foreach (DataRow row in dt.Rows)
            {
                options.Add(new DropDownOption { Value = (string)row["Code"], Name = (string)row["Name"] + " (" + (string)row["Symbol"] + ")" });
            }

            return options;
        }

        /// <summary>
        /// Returns every Code in SupportedCurrencies. RefreshExchangeRates uses this list as the
        /// set of target currencies it stores rates for.
        /// </summary>
        public static List<string> GetSupportedCurrencyCountryCodes()
        {
            List<string> codes = new List<string>();

            DataTable dt = _databaseManager.GetDataTable("select Code from SupportedCurrencies");

            foreach (DataRow row in dt.Rows)
            {
                codes.Add((string)row["Code"]);
            }

            return codes;
        }

        /// <summary>
        /// Returns the price unchanged when the codes match or no rate is found. A missing rate
        /// triggers a forced refresh, but this call keeps the -1 it already read and so returns the
        /// original price; the rate stored by the refresh is used from the next call on.
        /// </summary>
        public static double ConvertPriceToCurrency(double price, string sourceCurrencyCode, string targetCurrencyCode)
        {
            LogWriter.Debug("Converting Price[" + price + "] from Source[" + sourceCurrencyCode + "] to Target[" + targetCurrencyCode + "]");
            if (!sourceCurrencyCode.Equals(targetCurrencyCode))
            {
                double exchangeRate = GetExchangeRate(sourceCurrencyCode, targetCurrencyCode);
                if( exchangeRate <= -1)
                {
                    RefreshExchangeRates(sourceCurrencyCode, true);    
                }

                LogWriter.Debug("ExchangeRate[" + exchangeRate + "]");

                if (exchangeRate > -1)
                {
                    double newPrice = (price * exchangeRate);
                    LogWriter.Info("Converted Price[" + sourceCurrencyCode + "][" + price + "] to [" + targetCurrencyCode + "][" + newPrice + "]");
                    return newPrice;
                }     
            }

            return price;
        }

        /// <summary>
        /// Cache first, then the ExchangeRates row for the pair; -1 signals that no rate exists.
        /// Only found rates are cached, so a missing pair is queried again on every call.
        /// </summary>
        private static double GetExchangeRate(string sourceCurrencyCode, string targetCurrencyCode)
        {
            string cacheKey = "ExchangeRate" + sourceCurrencyCode + targetCurrencyCode;
            object value;
            if( MemoryCache.GetItemFromCache(cacheKey, out value) )
            {
                LogWriter.Debug("Returned cached exchange rate[" + (double)value + "]");
                return (double)value;
            }

            double rate;
            if( double.TryParse(_databaseManager.ExecuteScalar("select Rate from ExchangeRates where SourceCode = '" + EscapeSqlValue(sourceCurrencyCode) + "' and TargetCode = '" + EscapeSqlValue(targetCurrencyCode) + "'"), out rate) )
            {
                LogWriter.Debug("Returned LIVE exchange rate[" + rate + "]");
                return (double)MemoryCache.AddItemToCache(cacheKey, rate);
            }

            LogWriter.Error("Failed to get exchange rate for SourceCurrencyCode[" + sourceCurrencyCode + "] TargetCurrencyCode[" + targetCurrencyCode + "]");
            return -1;
        }

        /// <summary>
        /// Caches whatever the query returns under "CurrencySymbol" plus the code, including a
        /// missing result.
        /// </summary>
        public static string GetCurrencySymbol(string currencyCode)
        {
            string cacheKey = "CurrencySymbol" + currencyCode;
            object value;
            if (MemoryCache.GetItemFromCache(cacheKey, out value))
            {
                LogWriter.Debug("Returned cached currency symbol[" + (string)value + "]");
                return (string)value;
            }

            LogWriter.Debug("Returning LIVE currency symbol");
            return (string)MemoryCache.AddItemToCache(cacheKey, _databaseManager.ExecuteScalar("select Symbol from SupportedCurrencies where Code = '" + EscapeSqlValue(currencyCode) + "'"));
        }

        /// <summary>
        /// Treats the input as a symbol, then as a 2-letter country code, then a supported 3-letter
        /// currency code, then a 3-letter ISO3 country code, and stops at the first that yields a
        /// code. Example: "EUR" has no symbol row but passes IsValidSupportedCurrencyCode, so it
        /// comes back as "EUR". Only successful results are cached.
        /// </summary>
        public static string GetCurrencyCodeFromSymbol(string currencySymbol)
        {
            if (currencySymbol != null  && !currencySymbol.Equals(""))
            {
                string cacheKey = "CurrencyCodeFromSymbol" + currencySymbol;
                object value;
                if (MemoryCache.GetItemFromCache(cacheKey, out value))
                {
                    LogWriter.Debug("Returned cached currency code[" + (string)value + "]");
                    return (string)value;
                }

                // These symbols return null straight away, before any database lookup, so they
                // never resolve to a currency.
                if (currencySymbol.Equals("$") || currencySymbol.Equals("¥"))
                {
                    // '$' is shared between USD, AUD etc so cant be used to discern the currency
                    return null;
                }

                string currencyCode = _databaseManager.ExecuteScalar("select Code from SupportedCurrencies where Symbol = '" + EscapeSqlValue(currencySymbol) + "'");

                if (currencyCode == null || currencyCode.Equals(""))
                {
                    // A two-letter value with a continent entry is taken as a country code and
                    // mapped through ResolveGeoLocationToCurrency.
                    if (currencySymbol.Length == 2 && ResolveCountryCodeToContinentCode(currencySymbol) != null)
                    {
                        currencyCode = ResolveGeoLocationToCurrency(currencySymbol);
                    }
                }

                if (currencyCode == null || currencyCode.Equals(""))
                {
                    if (currencySymbol.Length == 3 && IsValidSupportedCurrencyCode(currencySymbol))
                    {
                        currencyCode = currencySymbol;
                    }
                }

                // ISO3 path: for example, if Countries has a row with ISO3 "DEU" and Code "DE",
                // the value resolves through DE to its currency.
                if (currencyCode == null || currencyCode.Equals(""))
                {
                    if (currencySymbol.Length == 3)
                    {
                        // might be a ISO3 code, try to resolve
                        string currencyCode3 = ResolveIso3CountryCodeToIso2CountryCode(currencySymbol);
                        if (currencyCode3 != null)
                        {
                            currencyCode = ResolveGeoLocationToCurrency(currencyCode3);
                        }
                    }
                }

                if (currencyCode != null && !currencyCode.Equals(""))
                {
                    LogWriter.Debug("Returning LIVE currency code [" + currencyCode + "]");
                    return (string)MemoryCache.AddItemToCache(cacheKey, currencyCode);
                }

                LogWriter.Error("Failed resolving currency symbol [" + currencySymbol + "]");
                return null;
            }

            LogWriter.Error("Attempt to resolve NULL currency symbol");
            return null;
        }

        /// <summary>
        /// True only when the stored Code equals the input exactly, with the same casing.
        /// </summary>
        public static bool IsValidSupportedCurrencyCode(string code)
        {
            return _databaseManager.ExecuteScalar("select Code from SupportedCurrencies where Code = '" + EscapeSqlValue(code) + "'").Equals(code);
        }

        public static string ResolveIso3CountryCodeToIso2CountryCode(string iso3CountryCode)
        {
            string iso2CountryCode = _databaseManager.ExecuteScalar("select Code from Countries where ISO3 = '" + EscapeSqlValue(iso3CountryCode) + "'");
            if (iso2CountryCode != null && !iso2CountryCode.Equals(""))
            {
                return iso2CountryCode;
            }

            return null;
        }

        /// <summary>
        /// Uses the oldest LastRefreshed among the rows for this source currency, so one stale row
        /// makes the whole set stale. DateTime.MinValue means no row exists or the value did not
        /// parse.
        /// </summary>
        public static DateTime ExchangeRatesLastRefreshed(string currencyCode)
        {
            DateTime lastRefreshed;
            if( DateTime.TryParse(_databaseManager.ExecuteScalar("select min(LastRefreshed) from ExchangeRates where SourceCode = '" + EscapeSqlValue(currencyCode) + "'"), out lastRefreshed))
            {
                LogWriter.Debug("LastRefreshed [" + lastRefreshed + "]");
                return lastRefreshed;
            }

            return DateTime.MinValue;
        }

        /*
         * Returns true if stale otherwise false, default refresh threshold will be used
         */
        public static bool AreExchangeRatesStale(string currencyCode, bool force)
        {
            // Example with force false: if the oldest row was stored 10081 minutes ago, adding
            // 10080 minutes gives a time before now, so the rates count as stale.
            LogWriter.Debug(String.Format("AreExchangeRatesStale Force[{0}]", force));
            int refreshThresholdMinutes = CurrencyManager.ExchangeRateRefreshThresholdMinutes;

            if (force)
            {
                refreshThresholdMinutes = CurrencyManager.ExchangeRateForceRefreshThresholdMinutes;
            }
             LogWriter.Debug(String.Format("RefreshThresholdMinutes[{0}]", refreshThresholdMinutes));

            try
            {
                DateTime lastRefreshed = CurrencyManager.ExchangeRatesLastRefreshed(currencyCode);
                if (lastRefreshed != DateTime.MinValue)
                {
                    LogWriter.Debug("LastRefreshed [" + lastRefreshed + "]");
                    if (lastRefreshed.AddMinutes(refreshThresholdMinutes) <= DateTime.Now)
                    {
                        LogWriter.Warn("Exchange rates for Currency[" + currencyCode + "] outside the RefreshThreshold[" + refreshThresholdMinutes + "]mins Last Refreshed[" + lastRefreshed + "] so needs a refresh");
                        return true;
                    }
                    return false;
                }

                LogWriter.Warn("Exchange rates for Currency[" + currencyCode + "] dont appear to have ever been refreshed so needs a refresh");
                return true;
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Problem getting last refresh time for exchange rate CurrencyCode[" + currencyCode + "]"));
            }

            // Reached only after an exception; failing to read the refresh time is treated as
            // stale so that a refresh is attempted.
            return true;
        }

        /// <summary>
        /// Does nothing unless the rates are stale. If the fetcher has no rates, the existing rows
        /// are left in place. Otherwise the old rows for this source are deleted and fresh ones are
        /// inserted in one transaction, so readers see either the old set or the new one. Only
        /// targets listed in SupportedCurrencies that the fetcher has a rate for are stored.
        /// </summary>
        public static void RefreshExchangeRates(string currencyCode, bool force)
        {
            LogWriter.Debug("Refreshing exchange rates for [" + currencyCode + "]");

            if (CurrencyManager.AreExchangeRatesStale(currencyCode, force))
            {
                ExchangeRateFetcher fetcher = new ExchangeRateFetcher(currencyCode);
                if (fetcher.ExchangeRatesExist())
                {
                    _databaseManager.StartTransaction();

                    // The insert is prepared before the loop so every row reuses the same named
                    // statement; it is cleared once the refresh is done.
                    _databaseManager.PrepareStatement("RefreshExchangeRates", "insert into ExchangeRates (SourceCode, TargetCode, Rate, LastRefreshed) values (@SourceCode, @TargetCode, @Rate, @LastRefreshed)");

                    _databaseManager.ExecuteNonQuery("delete from ExchangeRates where SourceCode = '" + EscapeSqlValue(currencyCode) + "'");

                    foreach (string currencyCountryCode in GetSupportedCurrencyCountryCodes())
                    {
                        if (fetcher.ExchangeRateExists(currencyCountryCode))
                        {
                            double exchangeRate = fetcher.ExchangeRate(currencyCountryCode);
                            Dictionary<string, object> parameters = new Dictionary<string, object>
                            {
                                {"SourceCode", currencyCode},
                                {"TargetCode", currencyCountryCode},
                                {"Rate", exchangeRate},
                                {"LastRefreshed", DatabaseManager.DateTimeToStringForDB(DateTime.Now)}
                            };

                            _databaseManager.ExecutePreparedNonQuery("RefreshExchangeRates", parameters);

                            LogWriter.Debug("TargetCurrencyCode[" + currencyCountryCode + "] Rate[" + exchangeRate + "]");
                        }
                    }

                    _databaseManager.CommitTransaction();
                }

                // Runs whenever the rates were stale, including when the fetcher had nothing and
                // no transaction was started.
                _databaseManager.ClearPreparedStatements(new[] { "RefreshExchangeRates" });
            }
        }
    }
}
