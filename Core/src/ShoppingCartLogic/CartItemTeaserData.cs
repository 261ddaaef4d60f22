/*
 * Immutable container pairing a track with its price list, a currency symbol and a
 * stem-availability flag, all set once in the constructor and read back through get-only
 * properties.
 */
using System.Collections.Generic;
using APICommon.Common;

namespace Core.ShoppingCartLogic
{
    public class CartItemTeaserData
    {
        private readonly DLL_Track _track;
        /// <summary>
        /// The readonly field fixes the reference, but the list object is shared with the caller,
        /// so its contents can still change; the order is whatever the caller supplied.
        /// </summary>
        private readonly List<KeyValuePair<DLL_TrackPrice, double>> _orderedAccuratePrices;
        private readonly string _currencySymbol;
        private readonly bool _availableAsStemFromStoreInContext;

        public DLL_Track Track
        {
            get
            {
                return _track;
            }
        }

        public List<KeyValuePair<DLL_TrackPrice, double>> OrderedAccuratePrices
        {
            get
            {
                return _orderedAccuratePrices;
            }
        }

        public string CurrencySymbol
        {
            get
            {
                return _currencySymbol;
            }
        }

        public bool AvailableAsStemFromStoreInContext
        {
            get
            {
                return _availableAsStemFromStoreInContext;
            }
        }

        /// <summary>
        /// No null checks are made: any null argument is stored as given and returned by the
        /// matching property.
        /// </summary>
        public CartItemTeaserData(DLL_Track track, List<KeyValuePair<DLL_TrackPrice, double>> orderedAccuratePrices, string currencySymbol, bool availableAsStemFromThisStore)
        {
            _track = track;
            _orderedAccuratePrices = orderedAccuratePrices;
            _currencySymbol = currencySymbol;
            _availableAsStemFromStoreInContext = availableAsStemFromThisStore;
        }
    }
}
