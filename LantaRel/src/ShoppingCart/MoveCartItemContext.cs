using System.Windows.Forms;

namespace LantaRel.ShoppingCart
{
    /// <summary>
    /// Carried by a "move to store" menu option: the cart item and the carts it moves between.
    /// </summary>
    public class MoveCartItemContext
    {
        public RichTextBox Item { get; set; }
        public FlowLayoutPanel SourceStore { get; set; }
        public FlowLayoutPanel TargetStore { get; set; }
    }
}
