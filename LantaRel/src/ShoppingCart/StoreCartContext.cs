using System.Windows.Forms;

namespace LantaRel.ShoppingCart
{
    /// <summary>
    /// Shared by a store's header label, buy button and cart panel through their Tag, so a handler
    /// on any of them can reach the other two and the store key.
    /// </summary>
    public class StoreCartContext
    {
        public string StoreKey { get; set; }
        public FlowLayoutPanel Cart { get; set; }
        public Button BuyButton { get; set; }
        public Label Header { get; set; }
        public bool StoreCartCapable { get; set; }
    }
}
