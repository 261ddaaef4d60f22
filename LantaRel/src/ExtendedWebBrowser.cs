/*
 * Extends the WinForms WebBrowser so the hosting form can learn, through the WindowClosing event,
 * when the page's window is destroyed. It also exposes the underlying ActiveX control.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LantaRel
{
    // WindowClosing event class
    public class WindowClosingEventArgs : EventArgs
    {
        private String EventInfo;
        /* constructor */
        public WindowClosingEventArgs (String Text)
        {
            this.EventInfo = Text;
        }
        /* method to access your info */
        public String GetInfo () 
        {
            return EventInfo;
        }
    }

    public class ExtendedWebBrowser : WebBrowser
    {
        public delegate void WindowClosingEventHandler(object source, WindowClosingEventArgs e);
        public event WindowClosingEventHandler WindowClosing;
        
        private const int WM_PARENTNOTIFY = 0x210;
        private const int WM_DESTROY = 0x02;

        public SHDocVw.WebBrowser ActiveXBrowser
        {
            get
            {
                return (SHDocVw.WebBrowser)this.ActiveXInstance;
            }
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                // The whole WParam is compared with WM_DESTROY, so only a child-destroy
                // notification raises WindowClosing, and never in the designer. The message then
                // goes to DefWndProc rather than base.WndProc, which skips WebBrowser's own
                // handling of it.
                case WM_PARENTNOTIFY:
                    if (!DesignMode)
                    {
                        if (m.WParam.ToInt32() == WM_DESTROY)
                        {
                            if (WindowClosing != null) WindowClosing(this, new WindowClosingEventArgs("Window is closing"));
                        }
                    }
                    DefWndProc(ref m);
                    break;
                default:
                    base.WndProc(ref m);
                    break;
            }
        }
    }
}
