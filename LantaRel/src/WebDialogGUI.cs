/*
 * Hosts an embedded browser dialog described by a WebDialogSpec. The constructor writes the
 * browser emulation registry entry, builds the controls and sizes the form for the action. The
 * Load handler then sets the title and navigates, and each completed navigation is checked against
 * the action to decide whether to close the dialog or notify ApplicationLogic. The emulation mode
 * comes from the installed Internet Explorer major version read from the registry. The dialog also
 * closes whenever the browser reports that its window was destroyed.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Core;
using Microsoft.Win32;
using SHDocVw;
using System.Diagnostics;
using Core.WebDialog;

namespace LantaRel
{
    public partial class WebDialogGUI : Form
    {
        private readonly ApplicationLogic _applicationController;
        private readonly WebDialogSpec _dialogSpec;

        /// <summary>
        /// Creates or opens HKCU\...\FeatureControl\&lt;feature&gt; and stores the value as a DWORD
        /// named after the executable. Nothing is written if CreateSubKey returns null.
        /// </summary>
        private void SetBrowserFeatureControlKey(string feature, string appName, uint value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(
                "Software\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\" + feature,
                RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (key != null)
                {
                    key.SetValue(appName, value, RegistryValueKind.DWord);
                }
            }
        }

        private void SetBrowserFeatureControl()
        {
            // http://msdn.microsoft.com/en-us/library/ee330730.aspx#browser_emulation
            string appName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            // The registry entry is keyed by executable file name, so without this check a run
            // inside the Visual Studio host processes would write it for devenv.exe or
            // XDesProc.exe.
            if (String.Compare(appName, "devenv.exe", StringComparison.OrdinalIgnoreCase) == 0 ||
                String.Compare(appName, "XDesProc.exe", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Ignore when running in VS designer.
                return;
            }

            // FeatureControl settings are per-process
            SetBrowserFeatureControlKey("FEATURE_BROWSER_EMULATION", appName, GetBrowserEmulationMode());
        }

        private static uint GetBrowserEmulationMode()
        {
            // Stays 7, which gives mode 7000, if the Internet Explorer key cannot be opened. If
            // the key exists but holds neither version value, an exception is thrown instead.
            int browserVersion = 7;
            using (var ieKey = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Internet Explorer",
                RegistryKeyPermissionCheck.ReadSubTree,
                System.Security.AccessControl.RegistryRights.QueryValues))
            {
                if (ieKey != null)
                {
                    var version = ieKey.GetValue("svcVersion") ?? ieKey.GetValue("Version");
                    if (version == null)
                    {
                        throw new ApplicationException("Microsoft Internet Explorer is required!");
                    }
                    // svcVersion is preferred over Version, and only the text before the first dot
                    // is parsed. For example, "11.0.9600.19036" gives 11, which falls to the
                    // default 11000, and "9.0.8112.16421" gives 9000. If parsing fails, TryParse
                    // sets the value to 0, which also ends at 11000.
                    int.TryParse(version.ToString().Split('.')[0], out browserVersion);
                }
            }

            uint mode = 11000; // Internet Explorer 11. Webpages containing standards-based !DOCTYPE directives are displayed in IE11 Standards mode.
            switch (browserVersion)
            {
                case 7:
                    // Webpages are displayed in IE7 Standards mode, regardless of the !DOCTYPE directive.
                    mode = 7000;
                    break;
                case 8:
                    // Webpages are displayed in IE8 mode, regardless of the !DOCTYPE directive.
                    mode = 8000;
                    break;
                case 9:
                    // Webpages containing standards-based !DOCTYPE directives are displayed in IE9 mode.
                    mode = 9000;
                    break;
                case 10:
                    // Internet Explorer 10. Webpages containing standards-based !DOCTYPE directives are displayed in IE10 Standards mode.
                    mode = 10000;
                    break;
                default:
                    // use IE11 mode by default
                    break;
            }

            return mode;
        }

        public WebDialogGUI(ApplicationLogic applicationController, WebDialogSpec spec)
        {
            _dialogSpec = spec;

            // This needs to be done before the InitializeComponent because
            // we will display a control in the InitializeComponent
            SetBrowserFeatureControl();
            
            // Initialize the components (controls).
            InitializeComponent();

            // Only SendFeedback and MusicRequest change the form size; every other action keeps
            // the designer size.
            switch( _dialogSpec.Action )
            {
                case WebDialogActions.SendFeedback:
                    this.Size = new Size( 700, 403 );
                    break;
                case WebDialogActions.MusicRequest:
                    this.Size = new Size( 600, 392 );
                    break;
                default:
                    break;
            }

            _applicationController = applicationController;
            // When the browser reports that its window was destroyed, the form closes with it.
            webBrowser.WindowClosing += new ExtendedWebBrowser.WindowClosingEventHandler(WebBrowserWindowClosing);
        }

        private void WebBrowserWindowClosing(object source, WindowClosingEventArgs e)
        {
            this.Close();
        }

        private void FacebookLoginGUILoad(object sender, EventArgs e)
        {
            Text = _dialogSpec.Title;
            NavigateBrowser( _dialogSpec.URL, _dialogSpec.TargetFrame, _dialogSpec.PostData, _dialogSpec.Headers );
        }

        private void NavigateBrowser(string url, string targetFrameName, string postData, string additionalHeaders)
        {
            // Post data is sent as UTF-8 bytes. When it is null, null is passed, so the navigation
            // carries no body.
            webBrowser.Navigate(url, targetFrameName, postData != null ? Encoding.UTF8.GetBytes(postData) : null, additionalHeaders);
        }

        private void WebBrowserNavigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            string navigatedUrl = e.Url.ToString();
            switch (_dialogSpec.Action)
            {
                case WebDialogActions.FacebookLogin:
                    // A cancel URL closes the dialog and skips the remaining checks. Otherwise a
                    // successful LoginToFacebook closes it, and the redirect-prefix check below
                    // may also call Close for the same navigation.
                    if (_applicationController.URLIsFacebookCancelLoginUrl(navigatedUrl))
                    {
                        this.Close();
                        break;
                    }
                    else if (_applicationController.LoginToFacebook(navigatedUrl))
                    {
                        this.Close();
                    }
                    // Any address under the redirect address closes the dialog, whether or not
                    // login succeeded.
                    if (navigatedUrl.StartsWith(FacebookManager.RedirectUrl))
                    {
                        Close();
                    }
                    break;

                case WebDialogActions.FacebookLogout:
                    // Closes only when PerformFacebookDisconnect returns true for the navigated
                    // address; otherwise the dialog stays open for later navigations.
                    if (_applicationController.PerformFacebookDisconnect(navigatedUrl))
                    {
                        this.Close();
                    }
                    break;

                case WebDialogActions.WebShop:
                    if (navigatedUrl.StartsWith(FacebookManager.RedirectUrl))
                    {
                        Close();
                    }
                    break;

                case WebDialogActions.SendFeedback:
                    // Success is detected by searching the lowercased page text for "thank you".
                    // NewFeedbackSent is called on each navigation that matches, and this case
                    // never closes the dialog.
                    if (webBrowser.Document != null)
                    {
                        String racy = webBrowser.DocumentText.ToLower();
                        if (racy.Contains("thank you"))
                        {
                            _applicationController.NewFeedbackSent();
                        }
                    }
                    break;

                default:
                    break;
            }
        }
    }
}
