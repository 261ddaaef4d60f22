using System.Collections.Generic;
using APICommon.Common;

namespace Core.ShoppingCartLogic
{
    /// <summary>
    /// One store's entry on the cart tab: the shortlist tracks that are cheapest at this store and
    /// all the shortlist tracks it can sell, with the store's average price for those tracks.
    /// </summary>
    public class StoreCartData
    {
        public string Name { get; private set; }
        public string Label { get; private set; }
        public bool CanUseShoppingCart { get; private set; }
        public List<DLL_Track> CheapestTracks { get; private set; }
        public List<DLL_Track> AvailableTracks { get; private set; }

        /// <summary>
        /// Average accurate price of AvailableTracks in the user's currency, the figure shown in
        /// the store's header; 0 when they are free or there are none.
        /// </summary>
        public double AveragePrice { get; private set; }

        public StoreCartData(TrackDatasource datasource, List<DLL_Track> cheapestTracks, List<DLL_Track> availableTracks)
        {
            Name = datasource.GetName();
            Label = datasource.GetLabel();
            CanUseShoppingCart = datasource.CanUseShoppingCart;
            CheapestTracks = cheapestTracks;
            AvailableTracks = availableTracks;
            AveragePrice = ShoppingCartHelper.GetAverageAccuratePrice(datasource, availableTracks);
        }
    }
}
