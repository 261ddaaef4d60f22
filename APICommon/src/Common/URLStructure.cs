using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace APICommon.Common
{
    /// <summary>
    /// A URL split into protocol ("https://"), host, endpoint (the path) and its query parameters,
    /// decoded and kept in order, so a parameter can be read or changed and the URL rebuilt.
    /// </summary>
    public class URLStructure
    {
        public string Protocol { get; private set; }
        public string Host { get; private set; }
        public string Endpoint { get; private set; }
        public Dictionary<string, string> Parameters { get; private set; }
        private readonly string _fragment;

        public URLStructure(string url)
        {
            int hash = url.IndexOf('#');
            _fragment = hash >= 0 ? url.Substring(hash) : "";
            if (hash >= 0) url = url.Substring(0, hash);

            int query = url.IndexOf('?');
            string baseUrl = query >= 0 ? url.Substring(0, query) : url;
            int scheme = baseUrl.IndexOf("://", StringComparison.Ordinal);
            Protocol = scheme >= 0 ? baseUrl.Substring(0, scheme + 3) : "";
            string rest = baseUrl.Substring(Protocol.Length);
            int slash = rest.IndexOf('/');
            Host = slash >= 0 ? rest.Substring(0, slash) : rest;
            Endpoint = slash >= 0 ? rest.Substring(slash) : "";

            Parameters = new Dictionary<string, string>();
            if (query < 0) return;
            foreach (string pair in url.Substring(query + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                if (equals >= 0) Parameters[pair.Substring(0, equals)] = HttpUtility.UrlDecode(pair.Substring(equals + 1));
                else Parameters[pair] = null;
            }
        }

        /// <summary>
        /// Sets the parameter's value, adding it at the end when the URL lacks it.
        /// </summary>
        public void UpdateParameter(string name, string value)
        {
            Parameters[name] = value ?? "";
        }

        /// <summary>
        /// The page number in the named parameter; 1 when the URL has none.
        /// </summary>
        public int GetCurrentPaginationPage(string parameterName)
        {
            int page;
            string value;
            return Parameters.TryGetValue(parameterName, out value) && int.TryParse(value, out page) ? page : 1;
        }

        public string GetQueryString()
        {
            return string.Join("&", Parameters.Select(p => p.Value == null ? p.Key : p.Key + "=" + Uri.EscapeDataString(p.Value)));
        }

        public string GetBaseUrl()
        {
            return Protocol + Host + Endpoint;
        }

        /// <summary>
        /// Protocol and host, without a closing slash, e.g. "https://www.store.example".
        /// </summary>
        public string GetDomainUrl()
        {
            return Protocol + Host;
        }

        public string GetUrl()
        {
            return GetBaseUrl() + (Parameters.Count > 0 ? "?" + GetQueryString() : "") + _fragment;
        }
    }
}
