using System;
using System.Collections.Generic;
using System.Linq;

namespace APICommon.Common
{
    /// <summary>
    /// A URL split into its base (scheme, host and path) and its query parameters, kept in order,
    /// so a parameter can be changed and the URL rebuilt.
    /// </summary>
    public class URLStructure
    {
        private readonly string _baseUrl;
        private readonly string _fragment;
        private readonly List<KeyValuePair<string, string>> _parameters = new List<KeyValuePair<string, string>>();

        public URLStructure(string url)
        {
            int hash = url.IndexOf('#');
            _fragment = hash >= 0 ? url.Substring(hash) : "";
            if (hash >= 0) url = url.Substring(0, hash);

            int query = url.IndexOf('?');
            _baseUrl = query >= 0 ? url.Substring(0, query) : url;
            if (query < 0) return;

            foreach (string pair in url.Substring(query + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                _parameters.Add(equals >= 0
                    ? new KeyValuePair<string, string>(pair.Substring(0, equals), pair.Substring(equals + 1))
                    : new KeyValuePair<string, string>(pair, null));
            }
        }

        /// <summary>
        /// Sets the parameter's value (URL-encoded), adding it at the end when the URL lacks it.
        /// </summary>
        public void UpdateParameter(string name, string value)
        {
            var encoded = new KeyValuePair<string, string>(name, Uri.EscapeDataString(value ?? ""));
            int index = _parameters.FindIndex(p => p.Key == name);
            if (index >= 0) _parameters[index] = encoded;
            else _parameters.Add(encoded);
        }

        public string GetQueryString()
        {
            return string.Join("&", _parameters.Select(p => p.Value == null ? p.Key : p.Key + "=" + p.Value));
        }

        public string GetBaseUrl()
        {
            return _baseUrl;
        }

        /// <summary>
        /// Scheme, host and port, without a closing slash, e.g. "https://www.store.example".
        /// </summary>
        public string GetDomainUrl()
        {
            return new Uri(_baseUrl).GetLeftPart(UriPartial.Authority);
        }

        public string GetUrl()
        {
            return _baseUrl + (_parameters.Count > 0 ? "?" + GetQueryString() : "") + _fragment;
        }
    }
}
