using System;
using System.Collections.Generic;

namespace APICommon.Common
{
    /// <summary>
    /// One price of a track at one store; Format is empty when the store gave none.
    /// </summary>
    [Serializable]
    public class DLL_TrackPrice
    {
        public string Source;
        public string Currency;
        public double Price;
        public string Format = "";
        public string CatNumber = "";

        public DLL_TrackPrice() { }

        public DLL_TrackPrice(string source, string currency, double price)
        {
            Source = source;
            Currency = currency;
            Price = price;
        }

        public DLL_TrackPrice(string source, string currency, double price, string format, string catNumber)
            : this(source, currency, price)
        {
            Format = format;
            CatNumber = catNumber;
        }
    }

    /// <summary>
    /// The page of a track at one store.
    /// </summary>
    [Serializable]
    public class DLL_TrackSource
    {
        public string Source;
        public string URL;

        public DLL_TrackSource() { }

        public DLL_TrackSource(string source, string url)
        {
            Source = source;
            URL = url;
        }
    }

    /// <summary>
    /// A price as parsed from a store page: the amount, the currency sign shown and its code.
    /// </summary>
    [Serializable]
    public class PriceData
    {
        /// <summary>
        /// -1 until a price has been read (StringHelper.ParsePriceDataFromString takes the first
        /// number it meets only while the price is still -1).
        /// </summary>
        public double Price = -1;
        public string CurrencyIndicator = "";
        public string CurrencyCode = "";
        public string Format = "";
        public string CatNumber = "";

        public PriceData() { }

        public PriceData(double price, string currencyIndicator, string currencyCode)
        {
            Price = price;
            CurrencyIndicator = currencyIndicator;
            CurrencyCode = currencyCode;
        }

        public PriceData(double price, string currencyIndicator, string currencyCode, string format, string catNumber)
            : this(price, currencyIndicator, currencyCode)
        {
            Format = format;
            CatNumber = catNumber;
        }

        public PriceData(PriceData copyFrom)
            : this(copyFrom.Price, copyFrom.CurrencyIndicator, copyFrom.CurrencyCode, copyFrom.Format, copyFrom.CatNumber)
        {
        }
    }

    /// <summary>
    /// One row of the track history: a heard track's id, its title key, its artists and when it
    /// was heard.
    /// </summary>
    [Serializable]
    public class TrackHistoryItem
    {
        public long Id;
        public string Title;
        public DateTime DateAdded;
        public List<string> Artists = new List<string>();

        /// <summary>
        /// The artists comma-joined, the form TrackComparisonManager splits.
        /// </summary>
        public string Artist
        {
            get { return string.Join(",", Artists); }
        }

        public TrackHistoryItem() { }

        public TrackHistoryItem(long id, string title, DateTime dateAdded)
        {
            Id = id;
            Title = title;
            DateAdded = dateAdded;
        }
    }
}
