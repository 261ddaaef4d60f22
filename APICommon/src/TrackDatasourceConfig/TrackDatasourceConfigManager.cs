/*
 * Talks to the REST service's track datasource configuration endpoint and builds store
 * cart-forward URLs. GetNewTrackDatasourceConfigurations posts the client's local config versions,
 * application version and instance ID, and returns whatever configurations the service sends back.
 * GetCartForwardURL maps a store name and '&'-separated catalogue numbers to a URL, and returns
 * null for any store it does not handle.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using APICommon.Common;
using log4net;

namespace APICommon.TrackDatasourceConfig
{
    public static class TrackDatasourceConfigManager
    {
        private static readonly ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Equivalent to ".../TrackDatasourceConfig"
        /// </summary>
        private static string TrackDatasourceConfigEndpoint
        {
            get
            {
                return ApiUtils.RestServiceRootSecureUrl + "/TrackDatasourceConfig";
            }
        }

        public static List<TrackDatasourceConfig> GetNewTrackDatasourceConfigurations(LocalTrackDatasourceConfigInfo localConfigInfo)
        {
            var newTrackDatasourceConfigurations = new List<TrackDatasourceConfig>();

            try
            {
                // Any failure in the request is swallowed, so callers get the empty list rather
                // than an exception and see the same result as when there are no new
                // configurations.
                newTrackDatasourceConfigurations = ApiUtils.SendRestRequest<LocalTrackDatasourceConfigInfo, List<TrackDatasourceConfig>>(TrackDatasourceConfigEndpoint, "POST", localConfigInfo, false);
            }
            catch (Exception)
            {
            }

            return newTrackDatasourceConfigurations;
        }

        public static string GetCartForwardURL(string storeName, string catalogueNumbersString)
        {
            if (!string.IsNullOrEmpty(storeName))
            {
                // Replace removes every "store:" occurrence, so "store:Dubseed" becomes "Dubseed".
                storeName = storeName.Replace("store:", "");
            }
            else
            {
                LogWriter.Warn("Empty storeName in GetCartForwardURL Request");
                return null;
            }
            var catalogNumbers = new List<string>();
            if (!string.IsNullOrEmpty(catalogueNumbersString))
            {
                catalogNumbers.AddRange(catalogueNumbersString.Split('&'));
            }
            else
            {
                LogWriter.Warn("Empty catalogueNumbersString in GetCartForwardURL Request");
            }
            // The comparison is case-sensitive. For example, "store:Dubseed" with "A1&B2" yields
            // the project URL for A1, and the remaining numbers are ignored.
            if (catalogNumbers.Count > 0 && storeName.Equals("Dubseed"))
            {
                string url = String.Format("https://www.dubseed.com/project/{0}", catalogNumbers[0]);
                return url;
            }
            return null;
        }
    }

    [Serializable]
    public class LocalTrackDatasourceConfigInfo
    {
        public SerializableDictionary<string, long> ConfigVersions { get; set; }

        public string ApplicationVersion { get; set; }

        public string ApplicationInstanceID { get; set; }

        public Version GetApplicationVersion()
        {
            // Throws if ApplicationVersion is null or not a valid version string such as "1.2.3".
            return new Version(ApplicationVersion);
        }
    }
}
