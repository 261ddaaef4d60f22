/*
 * Shows one dialog in which the user splits shortlisted tracks among store carts and sends any one
 * cart to that store. When the form is shown, it builds one header label, one buy button and one
 * card panel for each store that has available tracks, and puts a single StoreCartContext in the
 * Tag of all three. Each track card is a read-only RichTextBox whose Tag holds its DLL_Track.
 * Drag-and-drop onto a card, a header or a cart, and the context-menu commands, all go through
 * shared helpers that move or remove cards and then refresh buy-button state and header text.
 * _cartLayoutPanel is created on Shown, and the hover and menu handlers depend on it.
 */
using System;
using APICommon;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using Core.ShoppingCartLogic;

namespace LantaRel.ShoppingCart
{
    public partial class MainShoppingCartUI : Form
    {
        /// <summary>
        /// Pixels scrolled for each DragOver event on the thin scroll buttons. DragOver keeps
        /// firing while a dragged card hovers there, so the view keeps moving until the pointer
        /// leaves.
        /// </summary>
        private const int DragDropScrollAmt = 40;
        /// <summary>
        /// A card's normal colour, restored when the pointer leaves a store header.
        /// </summary>
        private static readonly Color CartItemNormalColour = Color.SlateGray;
        /// <summary>
        /// Colour given to every card the hovered store can sell.
        /// </summary>
        private static readonly Color CartItemHighlightColour = Color.Black;
        /// <summary>
        /// Also used by LayoutPanelCellPaint on the buy-button cell of header rows, so the header
        /// strip looks continuous across both columns.
        /// </summary>
        private static readonly Color StoreHeaderNormalColour = Color.Maroon;
        /// <summary>
        /// Colour given to the header of every store that can sell the hovered card.
        /// </summary>
        private static readonly Color StoreHeaderHighlightColour = Color.Black;
        /// <summary>
        /// Stays null until BuildCartContents runs from the Shown handler. Its rows alternate
        /// between a store header row and that store's cart row, and the hover and menu code
        /// searches its Controls.
        /// </summary>
        private TableLayoutPanel _cartLayoutPanel;

        /// <summary>
        /// Builds only the designer controls. The store carts are added later, when the form is
        /// shown.
        /// </summary>
        public MainShoppingCartUI()
        {
            InitializeComponent();
        }

        private void DoneButtonClick(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Reads the StoreCartContext from the button's Tag and uploads the tracks on that cart's
        /// cards as they are now, so earlier moves and removals count. The browser opens only when
        /// the upload reports success. A failed result or any thrown exception ends in a single
        /// warning message.
        /// </summary>
        private static void StoreBuyButtonClick(object sender, EventArgs e)
        {
            var button = sender as Button;
            if(button != null)
            {
                var storeCartContext = button.Tag as StoreCartContext;
                if(storeCartContext != null)
                {
                    // The cart id is read once so that the uploaded data and the browser URL use
                    // the same value.
                    string cartId = ShoppingCartHelper.CartID;

                    // Tracks come from the live card panel, not from the store's original
                    // CheapestTracks list.
                    var scData = new AddToStoreViaWebsiteCartData
                    {
                        AppId = ApplicationLogic.ApplicationInstanceId,
                        CartId = cartId,
                        StoreKey = storeCartContext.StoreKey,
                        Tracks = GetTrackListFromStoreCart(storeCartContext.Cart)
                    };

                    try
                    {
                        SendCrashReportResult rr = APICommon.ApiUtils.SendCartData(scData);

                        // Successful decides between opening the store cart and showing
                        // rr.Message.
                        if(rr.Successful)
                        {
                            NetworkHelper.OpenStoreCartUrlInBrowser(ApplicationLogic.ApplicationInstanceId, cartId, storeCartContext.StoreKey, ShoppingCartHelper.PreferredFormatIsLossless);
                        }
                        else
                        {
                            // Throwing here sends the server's message into the same catch as
                            // transport errors, so the user sees one form of warning.
                            throw new Exception(rr.Message);
                        }
                    }
                    catch(Exception ex)
                    {
                        GUIHelper.ShowMessage("Cart Error", "There was a problem sending cart data\n" + ex.Message, MessageType.Warning, MessageButtons.OK);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the panel's controls in display order and collects each Tag as a DLL_Track. Each
        /// control is cast straight to RichTextBox, so a control of another type throws
        /// InvalidCastException. A Tag that is not a DLL_Track adds null. An empty panel gives an
        /// empty list.
        /// </summary>
        private static List<DLL_Track> GetTrackListFromStoreCart(FlowLayoutPanel storeCart)
        {
            var tracks = new List<DLL_Track>();
            foreach(var ctrl in storeCart.Controls)
            {
                var richTextBox = (RichTextBox)ctrl;
                tracks.Add(richTextBox.Tag as DLL_Track);
            }
            return tracks;
        }

        /// <summary>
        /// Runs the steps in a fixed order: browser check, then building the carts, then track
        /// checks. The early return after Close keeps an unsupported machine from building
        /// anything. When DoTrackChecks returns true, the dialog closes right after being
        /// populated.
        /// </summary>
        private void MainShoppingCartUIShown(object sender, EventArgs e)
        {
            if(!BrowserSatisfiesRequirements())
            {
                GUIHelper.ShowMessage("Supported browser not installed", "The Shopping Cart feature requires Internet Explorer 9 or above.\n\nPlease install a supported version of Internet Explorer and try again.", MessageType.Warning, MessageButtons.OK);
                Close();
                return;
            }

            BuildCartContents();

            if(ShoppingCartHelper.DoTrackChecks())
            {
                Close();
            }
        }

        /// <summary>
        /// Reports whether the embedded browser is new enough. Example: a major version of 8 gives
        /// false, and 11 gives true. Creating the control or reading its version can throw where
        /// the control is unavailable, and that also counts as not supported.
        /// </summary>
        private static bool BrowserSatisfiesRequirements()
        {
            // Only on Windows is the WebBrowser control Internet Explorer; elsewhere its version
            // is not IE's, and the cart opens the system browser anyway.
            if(Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return true;
            }

            try
            {
                var wb = new WebBrowser();
                int browserVersionMajor = wb.Version.Major;
                return (browserVersionMajor >= 9);
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a two-column table: column 0 stretches and column 1 is fixed at 170 px for the
        /// buy button. Each store adds two rows. The first is a 60 px header row with the label and
        /// the button. The second is an auto-size row with the card panel spanning both columns.
        /// Controls are added without cell positions and fill cells in order, so header rows land
        /// at indexes 0, 2, 4 and cart rows at 1, 3, 5.
        /// </summary>
        private void BuildCartContents()
        {
            _cartLayoutPanel = new TableLayoutPanel
                                   {
                                       Dock = DockStyle.Top,
                                       ColumnCount = 2,
                                       AutoScroll = false,
                                       AutoSize = true
                                   };
            _cartLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _cartLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            // Painting depends on the even/odd row layout built below.
            _cartLayoutPanel.CellPaint += LayoutPanelCellPaint;

            // Each store gives its name, label, available tracks, cheapest tracks and
            // shopping-cart capability.
            var stores = ShoppingCartHelper.GetStoreCartData();
            foreach(var store in stores)
            {
                // A store with no available tracks gets no rows. It cannot be a drop target and is
                // missing from the Move To menu.
                if(store.AvailableTracks.Count > 0)
                {
                    _cartLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
                    // The header is a Label despite the variable name. Its first text counts
                    // AvailableTracks. After any move or bulk removal it is rebuilt from the cards
                    // actually in the cart.
                    var rtb = new Label
                                  {
                                      ForeColor = Color.White,
                                      BackColor = StoreHeaderNormalColour,
                                      Font = new Font("Microsoft Sans Serif", 10, FontStyle.Bold),
                                      Dock = DockStyle.Fill,
                                      Text = ShoppingCartHelper.BuildStoreHeaderContent(store.Name, store.AvailableTracks),
                                      TextAlign = ContentAlignment.MiddleLeft,
                                      Padding = new Padding(20, 3, 3, 3),
                                      AllowDrop = true,
                                      Margin = new Padding(0)
                                  };
                    // Dropping on a header moves the card into that store's cart, just like
                    // dropping on the cart itself.
                    rtb.DragEnter += StoreHeaderDragEnter;
                    rtb.DragDrop += StoreHeaderDragDrop;
                    rtb.MouseEnter += StoreLabelMouseEnter;
                    rtb.MouseLeave += StoreHeaderMouseLeave;
                    // One menu strip is shared by every header. Its Opening handler rebuilds the
                    // items for whichever header was clicked.
                    rtb.ContextMenuStrip = StoreCartContextMenuStrip;
                    _cartLayoutPanel.Controls.Add(rtb);

                    // Starts enabled only when the store has cheapest tracks.
                    // UpdateStoreCartBuyButtonState keeps it in step with the cart's card count
                    // after that.
                    var button = new Button
                                     {
                                         Name = store.Name + "Button",
                                         Text = "Buy Tracks Direct from\n" + store.Label,
                                         Size = new Size(160, 40),
                                         Anchor = AnchorStyles.None,
                                         Enabled = store.CheapestTracks.Count > 0
                                     };
                    // The handler is static and finds its store through the button's Tag, set
                    // further down.
                    button.Click += new EventHandler(StoreBuyButtonClick);
                    _cartLayoutPanel.Controls.Add(button);

                    _cartLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    // The Name store.Name + "Cart" matters. CartItemDragEnter tells carts apart by
                    // Name, and the Move To menu finds carts in _cartLayoutPanel.Controls by this
                    // key, so store names need to be distinct.
                    var flowLayoutPanel = new FlowLayoutPanel
                                              {
                                                  Name = store.Name + "Cart",
                                                  Dock = DockStyle.Fill,
                                                  AllowDrop = true,
                                                  AutoSize = true,
                                                  BackColor = Color.White
                                              };
                    flowLayoutPanel.DragEnter += StoreCartDragEnter;
                    flowLayoutPanel.DragDrop += StoreCartDragDrop;

                    // Each card carries its DLL_Track in Tag. The drag, hover, menu and buy code
                    // all read the track from there.
                    foreach(var track in store.CheapestTracks)
                    {
                        // The RTF is built once here and is not refreshed when the card moves to
                        // another store's cart.
                        var trackTextBox = new RichTextBox
                                               {
                                                   Rtf = BuildCartItemRichTextTeaser(track, store.Name),
                                                   Tag = track,
                                                   BackColor = CartItemNormalColour,
                                                   ForeColor = Color.White,
                                                   AllowDrop = true,
                                                   BorderStyle = BorderStyle.FixedSingle,
                                                   Cursor = Cursors.Hand,
                                                   Size = new Size(270, 90),
                                                   ReadOnly = true
                                               };
                        trackTextBox.MouseEnter += CartItemMouseEnter;
                        trackTextBox.MouseLeave += CartItemMouseLeave;
                        // A left-button press starts the drag that every drop handler expects.
                        trackTextBox.MouseDown += CartItemMouseDown;
                        trackTextBox.DragEnter += CartItemDragEnter;
                        trackTextBox.DragDrop += CartItemDragDrop;
                        // One shared menu for all cards. Its Opening handler reads SourceControl
                        // to find the card.
                        trackTextBox.ContextMenuStrip = CartItemContextMenuStrip;
                        flowLayoutPanel.Controls.Add(trackTextBox);
                    }
                    // The span must be set so the cart row uses the full width under both header
                    // cells.
                    _cartLayoutPanel.SetColumnSpan(flowLayoutPanel, 2);
                    _cartLayoutPanel.Controls.Add(flowLayoutPanel);

                    // One context object is shared by the header, button and cart panel. Any of
                    // them can reach the other two and the StoreKey, which is store.Name, the same
                    // key used by StoreCanSellTrack and the "Cart" name lookup.
                    var storeContext = new StoreCartContext
                                       {
                                           StoreKey = store.Name,
                                           Cart = flowLayoutPanel,
                                           BuyButton = button,
                                           Header = rtb,
                                           StoreCartCapable = store.CanUseShoppingCart
                                       };
                    rtb.Tag = storeContext;
                    button.Tag = storeContext;
                    flowLayoutPanel.Tag = storeContext;
                }
            }
            // The table is docked to the top and sizes itself, so it grows with its rows, and the
            // auto-scrolling outer panel scrolls it.
            CartCollectionLayoutPanel.Controls.Add(_cartLayoutPanel);
        }

        /// <summary>
        /// Fills column 1 only on even rows, which are the header rows. Example: rows 0 and 2 get
        /// the buy-button cell painted in the header colour, while cart rows 1 and 3 stay
        /// unpainted.
        /// </summary>
        private static void LayoutPanelCellPaint(object sender, TableLayoutCellPaintEventArgs e)
        {
            if(e.Column == 1 && e.Row % 2 == 0)
            {
                e.Graphics.FillRectangle(new SolidBrush(StoreHeaderNormalColour), e.CellBounds);
            }
        }

        /// <summary>
        /// Hovering a card highlights the header of every store that can sell its track, which can
        /// include the card's own store.
        /// </summary>
        private void CartItemMouseEnter(object sender, EventArgs e)
        {
            var rtb = sender as RichTextBox;
            if(rtb != null)
            {
                var track = rtb.Tag as DLL_Track;
                if(track != null)
                {
                    SetBackColourOnStoreLabelsWhichCanSupplyTrack(track, StoreHeaderHighlightColour);
                }
            }
        }

        /// <summary>
        /// Sets those same headers back to the normal header colour.
        /// </summary>
        private void CartItemMouseLeave(object sender, EventArgs e)
        {
            var rtb = sender as RichTextBox;
            if(rtb != null)
            {
                var track = rtb.Tag as DLL_Track;
                if(track != null)
                {
                    SetBackColourOnStoreLabelsWhichCanSupplyTrack(track, StoreHeaderNormalColour);
                }
            }
        }

        /// <summary>
        /// Only the left button starts a drag. The card control itself is the drag data, so drop
        /// targets fetch it with GetData(typeof(RichTextBox)). The move effect matches what the
        /// DragEnter handlers allow.
        /// </summary>
        private void CartItemMouseDown(object sender, MouseEventArgs e)
        {
            if(e.Button == MouseButtons.Left)
            {
                var rtbCartTrack = sender as RichTextBox;
                if(rtbCartTrack != null)
                {
                    DoDragDrop(rtbCartTrack, DragDropEffects.Move);
                }
            }
        }

        /// <summary>
        /// Decides whether a card may be dropped onto another card. It allows Move only when the
        /// dragged card comes from a different cart and the target card's store can sell the
        /// dragged track. When no RichTextBox is being dragged, Effect is left as the event
        /// supplies it.
        /// </summary>
        private static void CartItemDragEnter(object sender, DragEventArgs e)
        {
            RichTextBox targetRchTxt = sender as RichTextBox;
            if(targetRchTxt != null)
            {
                // You can't drag a track out a cart (because then it's not in a cart) or into the cart which it already belongs to
                FlowLayoutPanel targetCart = targetRchTxt.Parent as FlowLayoutPanel;
                if(targetCart != null && e.Data.GetDataPresent(typeof(RichTextBox)))
                {
                    var draggedRtb = e.Data.GetData(typeof(RichTextBox)) as RichTextBox;
                    if(draggedRtb != null)
                    {
                        var sourceCart = draggedRtb.Parent as FlowLayoutPanel;
                        // Carts are compared by Name (store.Name + "Cart"), which blocks a drop
                        // back into the card's own cart.
                        if(sourceCart != null && !sourceCart.Name.Equals(targetCart.Name))
                        {
                            var draggedTrack = draggedRtb.Tag as DLL_Track;
                            StoreCartContext storeCartContext = targetCart.Tag as StoreCartContext;

                            if(draggedTrack != null && storeCartContext != null && ShoppingCartHelper.StoreCanSellTrack(storeCartContext.StoreKey, draggedTrack))
                            {
                                e.Effect = DragDropEffects.Move;
                            }
                            else
                            {
                                e.Effect = DragDropEffects.None;
                            }
                        }
                        else
                        {
                            e.Effect = DragDropEffects.None;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A drop on a card moves the dragged card into that card's cart, where Controls.Add places
        /// it at the end, not beside the card it was dropped on. It depends on the sell check made
        /// in CartItemDragEnter.
        /// </summary>
        private static void CartItemDragDrop(object sender, DragEventArgs e)
        {
            var targetRchTxt = sender as RichTextBox;
            if(targetRchTxt != null)
            {
                FlowLayoutPanel targetCart = targetRchTxt.Parent as FlowLayoutPanel;
                if(targetCart != null && e.Data.GetDataPresent(typeof(RichTextBox)))
                {
                    var draggedRtb = e.Data.GetData(typeof(RichTextBox)) as RichTextBox;
                    MoveCartItemToStoreCart(draggedRtb, targetCart);
                }
            }
        }

        /// <summary>
        /// Only the FlowLayoutPanel rows hold a StoreCartContext, so headers and buttons in the
        /// table are skipped by the type test. Each matching store's header gets the colour.
        /// </summary>
        private void SetBackColourOnStoreLabelsWhichCanSupplyTrack(DLL_Track track, Color colour)
        {
            foreach(Control control in _cartLayoutPanel.Controls)
            {
                if(control is FlowLayoutPanel)
                {
                    var flp = control as FlowLayoutPanel;
                    StoreCartContext storeCartContext = flp.Tag as StoreCartContext;
                    if(storeCartContext != null && ShoppingCartHelper.StoreCanSellTrack(storeCartContext.StoreKey, track))
                    {
                        storeCartContext.Header.BackColor = colour;
                    }
                }
            }
        }

        /// <summary>
        /// Hovering a header highlights every card, in every cart, that this store can sell.
        /// </summary>
        private void StoreLabelMouseEnter(object sender, EventArgs e)
        {
            var rtbStore = sender as Label;
            if(rtbStore != null)
            {
                var storeCartContext = rtbStore.Tag as StoreCartContext;
                if(storeCartContext != null)
                {
                    SetBackColourOnTracksStoreCanSupply(storeCartContext.StoreKey, CartItemHighlightColour);
                }
            }
        }

        /// <summary>
        /// Sets those cards back to the normal card colour.
        /// </summary>
        private void StoreHeaderMouseLeave(object sender, EventArgs e)
        {
            var rtbStore = sender as Label;
            if(rtbStore != null)
            {
                var storeCartContext = rtbStore.Tag as StoreCartContext;
                if(storeCartContext != null)
                {
                    SetBackColourOnTracksStoreCanSupply(storeCartContext.StoreKey, CartItemNormalColour);
                }
            }
        }

        /// <summary>
        /// Walks every cart and every card in it. A card whose Tag is not a DLL_Track is left
        /// alone.
        /// </summary>
        private void SetBackColourOnTracksStoreCanSupply(string storeKey, Color colour)
        {
            foreach(var carts in _cartLayoutPanel.Controls)
            {
                if(carts is FlowLayoutPanel)
                {
                    foreach(var storeTracks in (carts as FlowLayoutPanel).Controls)
                    {
                        if(storeTracks is RichTextBox)
                        {
                            var rtb = storeTracks as RichTextBox;
                            var track = rtb.Tag as DLL_Track;
                            if(track != null && ShoppingCartHelper.StoreCanSellTrack(storeKey, track))
                            {
                                rtb.BackColor = colour;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same rules as a drop on a card, except that the dragged card's parent is compared by
        /// reference with the store's Cart panel instead of by Name.
        /// </summary>
        private static void StoreHeaderDragEnter(object sender, DragEventArgs e)
        {
            if(e.Data.GetDataPresent(typeof(RichTextBox)))
            {
                var storeLabel = sender as Label;
                if(storeLabel != null)
                {
                    StoreCartContext storeCartContext = storeLabel.Tag as StoreCartContext;
                    if(storeCartContext != null)
                    {
                        var draggedTrackRtb = e.Data.GetData(typeof(RichTextBox)) as RichTextBox;
                        if(draggedTrackRtb != null && !draggedTrackRtb.Parent.Equals(storeCartContext.Cart))
                        {
                            // Check the track can actually be sold by the store (some tracks don't come with a URL for iTunes)
                            var track = draggedTrackRtb.Tag as DLL_Track;
                            if(track != null && ShoppingCartHelper.StoreCanSellTrack(storeCartContext.StoreKey, track))
                            {
                                e.Effect = DragDropEffects.Move;
                            }
                            else
                            {
                                e.Effect = DragDropEffects.None;
                            }
                        }
                        else
                        {
                            e.Effect = DragDropEffects.None;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the header's cart through the shared StoreCartContext and moves the card there.
        /// </summary>
        private static void StoreHeaderDragDrop(object sender, DragEventArgs e)
        {
            var storeLabel = sender as Label;
            if(storeLabel != null)
            {
                var storeCartContext = storeLabel.Tag as StoreCartContext;
                if(storeCartContext != null)
                {
                    var targetCart = storeCartContext.Cart;
                    if(targetCart != null && e.Data.GetDataPresent(typeof(RichTextBox)))
                    {
                        var draggedTrackRtb = e.Data.GetData(typeof(RichTextBox)) as RichTextBox;
                        MoveCartItemToStoreCart(draggedTrackRtb, targetCart);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the drop rules when a card enters a cart panel directly, between or below its
        /// cards.
        /// </summary>
        private static void StoreCartDragEnter(object sender, DragEventArgs e)
        {
            if(e.Data.GetDataPresent(typeof(RichTextBox)))
            {
                var flowLayoutPanel = sender as FlowLayoutPanel;
                if(flowLayoutPanel != null)
                {
                    var draggedTrackRtb = e.Data.GetData(typeof(RichTextBox)) as RichTextBox;
                    if(draggedTrackRtb != null && !draggedTrackRtb.Parent.Equals(flowLayoutPanel))
                    {
                        // Check the track can actually be sold by the store (some tracks don't come with a URL for iTunes)
                        var track = draggedTrackRtb.Tag as DLL_Track;
                        StoreCartContext targetStoreCartContext = flowLayoutPanel.Tag as StoreCartContext;

                        if(track != null && targetStoreCartContext != null && ShoppingCartHelper.StoreCanSellTrack(targetStoreCartContext.StoreKey, track))
                        {
                            e.Effect = DragDropEffects.Move;
                        }
                        else
                        {
                            e.Effect = DragDropEffects.None;
                        }
                    }
                    else
                    {
                        e.Effect = DragDropEffects.None;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the card into the cart it was dropped on, relying on the checks in
        /// StoreCartDragEnter.
        /// </summary>
        private static void StoreCartDragDrop(object sender, DragEventArgs e)
        {
            var targetCart = sender as FlowLayoutPanel;
            if(targetCart != null && e.Data.GetDataPresent(typeof(RichTextBox)))
            {
                var draggedTrackRtb = e.Data.GetData(typeof(RichTextBox)) as RichTextBox;
                MoveCartItemToStoreCart(draggedTrackRtb, targetCart);
            }
        }

        /// <summary>
        /// Moves the card, then refreshes both affected stores. The source's buy button disables if
        /// the source is now empty, the target's enables, and both header texts are recomputed from
        /// the cards actually present.
        /// </summary>
        private static void MoveCartItemToStoreCart(RichTextBox cartItem, FlowLayoutPanel targetStoreCart)
        {
            // The source must be captured before the Add below, because adding a control to
            // another collection changes its Parent.
            var sourceStoreCart = (FlowLayoutPanel)cartItem.Parent;

            // Add to target cart
            targetStoreCart.Controls.Add(cartItem);

            // Remove from source cart
            sourceStoreCart.Controls.Remove(cartItem);

            // Update Buy Button
            UpdateStoreCartBuyButtonState(sourceStoreCart);
            // The order of these two updates does not matter; each looks only at its own cart's
            // count.
            UpdateStoreCartBuyButtonState(targetStoreCart);

            // Update header content
            StoreCartContext sourceStoreCartContext = sourceStoreCart.Tag as StoreCartContext;
            StoreCartContext targetStoreCartContext = targetStoreCart.Tag as StoreCartContext;
            // Headers are rebuilt only when both carts have a context, which holds for every cart
            // made by BuildCartContents.
            if(sourceStoreCartContext != null && targetStoreCartContext != null)
            {
                sourceStoreCartContext.Header.Text = ShoppingCartHelper.BuildStoreHeaderContent(sourceStoreCartContext.StoreKey, GetTrackListFromStoreCart(sourceStoreCart));
                targetStoreCartContext.Header.Text = ShoppingCartHelper.BuildStoreHeaderContent(targetStoreCartContext.StoreKey, GetTrackListFromStoreCart(targetStoreCart));
            }
        }

        /// <summary>
        /// Takes one card out of its cart and refreshes that cart's buy button. Callers that want
        /// the header text refreshed do it themselves, as RemoveAllItemsFromStoreCart does after
        /// its loop.
        /// </summary>
        private static void RemoveItemFromStoreCart(RichTextBox cartItem)
        {
            var sourceStoreCart = (FlowLayoutPanel)cartItem.Parent;
            sourceStoreCart.Controls.Remove(cartItem);
            UpdateStoreCartBuyButtonState(sourceStoreCart);
        }

        /// <summary>
        /// The buy button is enabled exactly when the cart still has a card. Example: moving the
        /// last card out leaves a count of 0 and disables it.
        /// </summary>
        private static void UpdateStoreCartBuyButtonState(FlowLayoutPanel storeCart)
        {
            StoreCartContext storeCartContext = storeCart.Tag as StoreCartContext;
            if(storeCartContext != null)
            {
                Button buyButton = storeCartContext.BuyButton;
                if(buyButton != null)
                {
                    buyButton.Enabled = storeCart.Controls.Count > 0;
                }
            }
        }

        /// <summary>
        /// Moves down by 40 px, clamped at Maximum. Example: a Value of 100 with a Maximum of 120
        /// becomes 120, not 140. Refresh repaints while the drag loop is running.
        /// </summary>
        private void ScrollDownControlDragOver(object sender, DragEventArgs e)
        {
            CartCollectionLayoutPanel.VerticalScroll.Value = Math.Min(CartCollectionLayoutPanel.VerticalScroll.Value + DragDropScrollAmt, CartCollectionLayoutPanel.VerticalScroll.Maximum);
            CartCollectionLayoutPanel.Refresh();
        }

        /// <summary>
        /// Moves up only when the result would stay above zero. Example: 100 becomes 60, while 30
        /// stays at 30 because 30 - 40 is negative.
        /// </summary>
        private void ScrollUpControlDragOver(object sender, DragEventArgs e)
        {
            if(CartCollectionLayoutPanel.VerticalScroll.Value - DragDropScrollAmt > 0)
            {
                CartCollectionLayoutPanel.VerticalScroll.Value -= DragDropScrollAmt;
                CartCollectionLayoutPanel.Refresh();
            }
        }

        /// <summary>
        /// Rebuilds the card menu each time it opens, for the card under the pointer. The old items
        /// are cleared first so they do not pile up. The menu offers Tag, Move To (one entry for
        /// each other shown store that can sell the track), Remove (from the cart only, or from the
        /// cart and the shortlist) and See it on (one entry per track source).
        /// </summary>
        private void CartItemContextMenuStripOpening(object sender, CancelEventArgs e)
        {
            var cms = sender as ContextMenuStrip;
            if(cms != null)
            {
                var rtb = cms.SourceControl as RichTextBox;
                if(rtb != null)
                {
                    var track = rtb.Tag as DLL_Track;
                    if(track != null)
                    {
                        CartItemContextMenuStrip.Items.Clear();

                        // 1) Tag option
                        var tagButton = new ToolStripButton
                                            {
                                                Text = "Tag",
                                                AutoSize = true,
                                                Tag = track
                                            };
                        tagButton.Click += TagItemMenuOptionClick;
                        CartItemContextMenuStrip.Items.Add(tagButton);


                        // 2) Store options
                        // Get store keys for stores which can sell this track
                        Dictionary<string, string> storesWhichCanSellTrack = ShoppingCartHelper.GetStoresWhichCanSellTrack(track);

                        var sub2 = new ToolStripMenuItem
                                        {
                                            Text = "Move To",
                                            AutoSize = true,
                                            Enabled = false
                                        };

                        CartItemContextMenuStrip.Items.Add(sub2);
                        // More than one selling store is needed, since one of them is usually the
                        // card's own. With exactly one, Move To stays greyed out with no
                        // sub-items.
                        if(storesWhichCanSellTrack.Count > 1)
                        {
                            sub2.Enabled = true;
                            var sourceStore = rtb.Parent as FlowLayoutPanel;
                            if(sourceStore != null)
                            {
                                foreach(KeyValuePair<string, string> entry in storesWhichCanSellTrack)
                                {
                                    // A store that can sell the track but was skipped for having
                                    // no available tracks has no panel, so it gets null and no
                                    // entry. The card's current cart is excluded too.
                                    var thisStore = _cartLayoutPanel.Controls[entry.Key + "Cart"] as FlowLayoutPanel;
                                    if(thisStore != null && thisStore != sourceStore)
                                    {
                                        // Move item to that store cart
                                        var moveToStoreButton = new ToolStripButton
                                                                    {
                                                                        Text = entry.Value,
                                                                        Tag =
                                                                            new MoveCartItemContext
                                                                                {
                                                                                    Item = rtb,
                                                                                    SourceStore = sourceStore,
                                                                                    TargetStore = thisStore
                                                                                }
                                                                    };
                                        // The context records the card and the target panel,
                                        // captured at the moment the menu opens.
                                        moveToStoreButton.Click += MoveItemStoreMenuOptionClick;
                                        sub2.DropDownItems.Add(moveToStoreButton);
                                    }
                                }

                                // Add dummy button to prevent menu size changing depending on length of store names
                                var storeMaxSizeSetter = new ToolStripButton
                                                        {
                                                            Text = "DummyButton",
                                                            Visible = false
                                                        };
                                sub2.DropDownItems.Add(storeMaxSizeSetter);
                            }
                        }

                        // 5) Remove from Cart option
                        var sub = new ToolStripMenuItem
                                      {
                                          Text = "Remove",
                                          AutoSize = true
                                      };
                        CartItemContextMenuStrip.Items.Add(sub);

                        // a) Remove from Cart
                        var removeItemFromCartButton = new ToolStripButton
                                                           {
                                                               Text = "from Cart",
                                                               Tag = rtb
                                                           };
                        // The button's Tag holds the card itself, not the track, because removal
                        // works on the control.
                        removeItemFromCartButton.Click += RemoveItemFromCartMenuOptionClick;
                        sub.DropDownItems.Add(removeItemFromCartButton);

                        // b) Remove from Cart and Shortlist
                        var removeItemFromCartAndShortlistButton = new ToolStripButton
                                                                       {
                                                                           Text = "from Cart and Shortlist",
                                                                           Tag = rtb
                                                                       };
                        // The same card reference goes here. That handler reads the track from the
                        // card before asking for confirmation.
                        removeItemFromCartAndShortlistButton.Click += RemoveItemFromCartAndShortlistMenuOptionClick;
                        sub.DropDownItems.Add(removeItemFromCartAndShortlistButton);

                        // Add dummy button to prevent menu size changing depending on length of store names
                        var maxSizeSetter = new ToolStripButton
                                                {
                                                    Text = "DummyButton",
                                                    Visible = false
                                                };
                        sub.DropDownItems.Add(maxSizeSetter);


                        // 6) See it on option
                        var sub3 = new ToolStripMenuItem
                                       {
                                           Text = "See it on",
                                           AutoSize = true
                                       };
                        CartItemContextMenuStrip.Items.Add(sub3);
                        // Tracks without Sources get an empty See it on submenu.
                        if(track.Sources != null)
                        {
                            foreach(DLL_TrackSource source in track.Sources)
                            {
                                // Each entry's Tag holds the URL built by the application
                                // controller when the menu opens. The click handler only opens it.
                                var buySEen = new ToolStripButton
                                                  {
                                                      Text = source.Source,
                                                      Width = 80,
                                                      AutoSize = true,
                                                      Tag = ShoppingCartHelper.GetApplicationController().BuildSeeItOnURL(source)
                                                  };
                                buySEen.Click += SeeItOnMenuOptionClick;
                                sub3.DropDownItems.Add(buySEen);
                            }
                        }
                    }
                }
                // The menu is allowed to open whatever control it was opened on.
                e.Cancel = false;
            }
        }

        /// <summary>
        /// Builds the RTF shown on a card: the escaped "Artist - Title" in \fs14 (7 pt, since \fs
        /// is in half-points), then the release date and bracketed format flags in \fs12, an empty
        /// line, and the prices. Example price text: "A $1.99, B $2.49", in the order
        /// OrderedAccuratePrices gives, with each price formatted to two decimals.
        /// </summary>
        public static string BuildCartItemRichTextTeaser(DLL_Track track, string datasourceName)
        {
            var teaser = ShoppingCartHelper.GetCartItemTeaserData(track, datasourceName);

            // The format flag text is capitalised and wrapped in square brackets.
            var formatFlagString = "[" + Core.StringHelper.Capitalise(Core.StringHelper.BuildTrackFormatFlagString(track), false) + "]";
            var trackPriceString = "";
            foreach(var price in teaser.OrderedAccuratePrices)
            {
                // A separator goes before every price except the first.
                if(!trackPriceString.Equals(""))
                {
                    trackPriceString += ", ";
                }
                trackPriceString += price.Key.Source + " " + teaser.CurrencySymbol + price.Value.ToString("F2");
            }

            // Backslash is doubled first. If the braces were escaped first, their new backslashes
            // would then be doubled too. All three characters are RTF control characters.
            var trackTitle = (teaser.Track.Artist + " - " + teaser.Track.Title).Replace(@"\", @"\\").Replace("{", @"\{").Replace("}", @"\}");
            var s = @"{\rtf1\ansi\deff0\fs14 " +
            trackTitle
            + @"\par " +
                            @"\fs12 " +
                            teaser.Track.ReleaseDate.ToShortDateString() + " " +
                            formatFlagString +
            @"\line " +
            @"\par " +
            trackPriceString + @"}";
            // Characters past ASCII (the currency symbol, accented names) go in as RTF \u escapes,
            // which every RTF reader takes; raw ones depend on the reader's code page.
            var rtf = new System.Text.StringBuilder();
            foreach(char c in s)
            {
                rtf.Append(c > 127 ? @"\u" + (short)c + "?" : c.ToString());
            }
            return rtf.ToString();
        }

        /// <summary>
        /// Opens the tagging dialog modally for the track stored in the menu button's Tag.
        /// </summary>
        private static void TagItemMenuOptionClick(object sender, EventArgs e)
        {
            var button = sender as ToolStripButton;
            if(button != null)
            {
                var track = button.Tag as DLL_Track;
                var taggingUI = new TaggingGUI(track, ShoppingCartHelper.GetApplicationController());
                taggingUI.ShowDialog();
            }
        }

        /// <summary>
        /// Opens the URL prepared when the menu was built.
        /// </summary>
        private static void SeeItOnMenuOptionClick(object sender, EventArgs e)
        {
            var button = sender as ToolStripButton;
            if(button != null)
            {
                var url = button.Tag as string;
                NetworkHelper.OpenURLInBrowser(url, ApplicationLogic.ApplicationInstanceId);
            }
        }

        /// <summary>
        /// Delegates to the same move helper as drag-and-drop, which reads the source from the
        /// card's current Parent.
        /// </summary>
        private static void MoveItemStoreMenuOptionClick(object sender, EventArgs e)
        {
            var button = sender as ToolStripButton;
            if(button != null)
            {
                var moveItemCtx = button.Tag as MoveCartItemContext;
                if(moveItemCtx != null)
                {
                    MoveCartItemToStoreCart(moveItemCtx.Item, moveItemCtx.TargetStore);
                }
            }
        }

        private static void RemoveItemFromCartMenuOptionClick(object sender, EventArgs e)
        {
            var button = sender as ToolStripButton;
            if(button != null)
            {
                var item = button.Tag as RichTextBox;
                if(item != null)
                {
                    RemoveItemFromStoreCart(item);
                }
            }
        }

        /// <summary>
        /// Asks before acting. On Yes, the track leaves the shortlist first and then its card
        /// leaves the cart.
        /// </summary>
        private static void RemoveItemFromCartAndShortlistMenuOptionClick(object sender, EventArgs e)
        {
            var button = sender as ToolStripButton;
            if(button != null)
            {
                var item = button.Tag as RichTextBox;
                if(item != null)
                {
                    var track = item.Tag as DLL_Track;
                    if(track != null)
                    {
                        var tracks = new List<DLL_Track>{track};
                        // The prompt names the track by title only.
                        var response = GUIHelper.ShowMessageAndGetResponse("Confirm remove", "Are you sure you want to remove " + track.Title + " from your cart AND shortlist?", MessageType.Information, MessageButtons.YesNo);
                        if (response == MessageResult.Yes)
                        {
                            ShoppingCartHelper.RemoveTracksFromShortlist(tracks);
                            RemoveItemFromStoreCart(item);
                        }
                    }
                }
            }
        }

        // context menu on Store / header object - row of objects is a store's cart
        private void StoreCartContextMenuStripOpening(object sender, CancelEventArgs e)
        {
            // Rebuilds the header menu for the clicked store each time it opens, with items to
            // empty the cart or to empty it and also drop its tracks from the shortlist.
            var cms = sender as ContextMenuStrip;
            if(cms != null)
            {
                var label = cms.SourceControl as Label;
                if(label != null)
                {
                    var storeCartContext = label.Tag as StoreCartContext;
                    if(storeCartContext != null)
                    {
                        StoreCartContextMenuStrip.Items.Clear();

                        // 3) Remove from cart 
                        // 4) Remove from Cart and Shortlist

                        int cartCount = GetTrackListFromStoreCart(storeCartContext.Cart).Count;
                        // Both entries are disabled when the cart has no cards. The count comes
                        // from the live cards, so it reflects earlier moves.
                        var removeFromCartButton = new ToolStripButton
                                                       {
                                                           Text = "Remove items from Cart",
                                                           Tag = storeCartContext,
                                                           Enabled = cartCount > 0
                                                       };
                        removeFromCartButton.Click += RemoveItemsFromCartMenuOptionClick;
                        StoreCartContextMenuStrip.Items.Add(removeFromCartButton);
                       
                        var removeFromCartAndShortlistButton = new ToolStripButton
                                                                   {
                                                                       Text = "Remove items from Cart and Shortlist",
                                                                       Tag = storeCartContext,
                                                                       Enabled = cartCount > 0
                                                                   };
                        removeFromCartAndShortlistButton.Click += RemoveItemsFromCartAndShortlistMenuOptionClick;
                        StoreCartContextMenuStrip.Items.Add(removeFromCartAndShortlistButton);
                       
                        var maxSizeSetter = new ToolStripButton
                                                {
                                                    Text = "DummyButton",
                                                    Visible = false
                                                };
                        // A hidden entry also ends this menu, as with the card menu's submenus.
                        StoreCartContextMenuStrip.Items.Add(maxSizeSetter);
                    }
                }
                e.Cancel = false;
            }
        }

        /// <summary>
        /// Empties the store's cart without touching the shortlist.
        /// </summary>
        private static void RemoveItemsFromCartMenuOptionClick(object sender, EventArgs e)
        {
            var button = sender as ToolStripButton;
            if(button != null)
            {
                var storeCartContext = button.Tag as StoreCartContext;
                if(storeCartContext != null)
                {
                    RemoveAllItemsFromStoreCart(storeCartContext);
                }
            }
        }

        /// <summary>
        /// Confirms with the cart's current card count. On Yes, those tracks leave the shortlist
        /// before the cards are removed.
        /// </summary>
        private static void RemoveItemsFromCartAndShortlistMenuOptionClick(object sender, EventArgs e)
        {
            var button = sender as ToolStripButton;
            if(button != null)
            {
                var storeCartContext = button.Tag as StoreCartContext;
                if(storeCartContext != null)
                {
                    // The track list is taken before removal; afterwards the cart would be empty.
                    var tracks = GetTrackListFromStoreCart(storeCartContext.Cart);
                    var response = GUIHelper.ShowMessageAndGetResponse("Confirm remove", "Are you sure you want to remove " + tracks.Count + " tracks from your cart AND shortlist?", MessageType.Information, MessageButtons.YesNo);
                    if (response == MessageResult.Yes)
                    {
                        ShoppingCartHelper.RemoveTracksFromShortlist(tracks);
                        RemoveAllItemsFromStoreCart(storeCartContext);
                    }
                }
            }
        }

        private static void RemoveAllItemsFromStoreCart(StoreCartContext storeCartContext)
        {
            // backwards because removal will affect Count
            for(int i = storeCartContext.Cart.Controls.Count - 1; i >= 0; i--)
            {
                Control cartItem = storeCartContext.Cart.Controls[i];
                // Only cards are removed; any other control would be left in place.
                if(cartItem is RichTextBox)
                {
                    RemoveItemFromStoreCart(cartItem as RichTextBox);
                }
            }
            // The header is rebuilt once after the loop, from the now-empty cart, since
            // RemoveItemFromStoreCart does not change it.
            storeCartContext.Header.Text = ShoppingCartHelper.BuildStoreHeaderContent(storeCartContext.StoreKey, GetTrackListFromStoreCart(storeCartContext.Cart));
        }
    }
}
