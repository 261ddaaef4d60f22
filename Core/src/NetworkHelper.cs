using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// Plain network look-ups, free disk space, and opening addresses in the user's browser.
    /// The look-up services and the browser command can be set in appSettings.
    /// </summary>
    public static class NetworkHelper
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Answers the caller's public IP address as plain text.
        /// </summary>
        private const string DefaultExternalIpUrl = "https://api.ipify.org";
        /// <summary>
        /// Answers the two-letter country code of the address put in place of {0}, as plain text.
        /// </summary>
        private const string DefaultGeoIpUrl = "http://ip-api.com/line/{0}?fields=countryCode";
        /// <summary>
        /// The web server that forwards the browser to a store, as ShoppingCartHelper uses it.
        /// </summary>
        private const string DefaultStoreForwarderUrl = "http://www.store-forwarder.example/ForwardTo/";

        /// <summary>
        /// The store forwarder's root: appSettings "StoreForwarderUrl", else the default above.
        /// </summary>
        internal static string StoreForwarderUrl
        {
            get { return Setting("StoreForwarderUrl", DefaultStoreForwarderUrl); }
        }

        private static string Setting(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        /// <summary>
        /// GETs the address as text (with the shared proxy). Throws ContentFetchException on a
        /// failed connection.
        /// </summary>
        public static string GetContentFromURL(string url)
        {
            return new ContentFetcher().GetContent(url);
        }

        /// <summary>
        /// The public IP address as the ExternalIpUrl service sees it, or null when its answer is
        /// not an address.
        /// </summary>
        public static string GetExternalIpAddress()
        {
            string answer = (GetContentFromURL(Setting("ExternalIpUrl", DefaultExternalIpUrl)) ?? "").Trim();
            IPAddress address;
            return IPAddress.TryParse(answer, out address) ? address.ToString() : null;
        }

        /// <summary>
        /// The upper-case two-letter country code the GeoIpUrl service gives for the address, or
        /// null when its answer is not one.
        /// </summary>
        public static string ResolveIpAddressToCountryCode(string ipAddress)
        {
            string url = string.Format(Setting("GeoIpUrl", DefaultGeoIpUrl), Uri.EscapeDataString(ipAddress));
            string answer = (GetContentFromURL(url) ?? "").Trim();
            return answer.Length == 2 && answer.All(char.IsLetter) ? answer.ToUpperInvariant() : null;
        }

        /// <summary>
        /// Free megabytes on the drive holding the path (the path need not exist yet).
        /// </summary>
        public static long GetDiskSpaceFromPathInMB(string path)
        {
            string fullPath = Path.GetFullPath(path);
            DriveInfo drive = DriveInfo.GetDrives()
                .Where(d => d.IsReady && IsOnDrive(fullPath, d.RootDirectory.FullName))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .FirstOrDefault();
            if (drive == null)
            {
                throw new IOException("No drive found for [" + fullPath + "]");
            }
            return drive.AvailableFreeSpace / (1024 * 1024);
        }

        private static bool IsOnDrive(string fullPath, string root)
        {
            StringComparison comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return (fullPath + Path.DirectorySeparatorChar).StartsWith(root, comparison);
        }

        /// <summary>
        /// Opens the address in the browser: the command in appSettings "BrowserCommand" when set,
        /// otherwise the system's default browser (xdg-open on Linux, open on macOS).
        /// </summary>
        public static void OpenURLInBrowser(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                LogWriter.Warn("No URL to open in the browser");
                return;
            }

            LogWriter.Debug("Opening in browser [" + url + "]");
            try
            {
                string command = ConfigurationManager.AppSettings["BrowserCommand"];
                if (string.IsNullOrEmpty(command))
                {
                    // Mono reports macOS as Unix too; macOS has "open" and no "xdg-open".
                    if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
                    {
                        command = File.Exists("/usr/bin/open") && !File.Exists("/usr/bin/xdg-open") ? "open" : "xdg-open";
                    }
                }

                if (string.IsNullOrEmpty(command))
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                else
                {
                    Process.Start(new ProcessStartInfo(command, "\"" + url.Replace("\"", "%22") + "\"") { UseShellExecute = false });
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Failed opening [" + url + "] in the browser"));
            }
        }

        /// <summary>
        /// Opens a store page in the browser through the store forwarder, which records the
        /// application instance that sent the user there.
        /// </summary>
        public static void OpenURLInBrowser(string url, string applicationInstanceId)
        {
            if (string.IsNullOrEmpty(url))
            {
                LogWriter.Warn("No URL to open in the browser");
                return;
            }

            OpenURLInBrowser(StoreForwarderUrl + "?" + string.Format("targetUrl={0}&appId={1}",
                HttpUtility.UrlEncode(url),
                HttpUtility.UrlEncode(applicationInstanceId ?? "")));
        }

        /// <summary>
        /// Opens, through the store forwarder, the store cart filled with the tracks sent to the
        /// backend under cartId.
        /// </summary>
        public static void OpenStoreCartUrlInBrowser(string applicationInstanceId, string cartId, string storeKey, bool lossless)
        {
            OpenURLInBrowser(StoreForwarderUrl + "?" + string.Format("targetUrl={0}&cartId={1}&appId={2}&lossless={3}",
                HttpUtility.UrlEncode("store:" + storeKey),
                HttpUtility.UrlEncode(cartId ?? ""),
                HttpUtility.UrlEncode(applicationInstanceId ?? ""),
                lossless ? "true" : "false"));
        }
    }
}
