/*
 * A ListView that paints double-buffered and drops notification messages with code 0x14; all other
 * notifications reach the base handler.
 */
using System.Windows.Forms;

namespace LantaRel {
    internal class ListViewEx : ListView
    {

        public ListViewEx()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.EnableNotifyMessage, true);
        }

        protected override void OnNotifyMessage(Message m)
        {
            if (m.Msg != 0x14)
            {
              base.OnNotifyMessage(m);
            }
        }

    }

}
