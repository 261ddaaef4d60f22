using System.Windows.Forms;

namespace LantaRel
{
    /// <summary>
    /// Message boxes for GUIHelper. With an owner the box is shown over that window, on the
    /// owner's UI thread when called from another thread; without one it stands alone.
    /// </summary>
    public static class MessageBoxEx
    {
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            var ownerControl = owner as Control;
            if (ownerControl == null || ownerControl.IsDisposed)
            {
                return Show(text, caption, buttons, icon);
            }

            if (ownerControl.InvokeRequired)
            {
                return (DialogResult)ownerControl.Invoke(new System.Func<DialogResult>(() => MessageBox.Show(ownerControl, text, caption, buttons, icon)));
            }

            return MessageBox.Show(ownerControl, text, caption, buttons, icon);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }
    }
}
