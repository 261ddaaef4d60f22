using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// Fetches pages over HTTP for one store session: the cookies the store sets are kept and sent
    /// back, together with the user agent, referer and headers set on this instance. The proxy is
    /// shared by every instance.
    /// </summary>
    public class ContentFetcher
    {
        protected static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int TimeoutMilliseconds = 60000;
        private const string FormContentType = "application/x-www-form-urlencoded";

        private static WebProxy _proxy;

        private readonly CookieContainer _cookieContainer = new CookieContainer();
        /// <summary>
        /// Every address cookies may belong to (those requested and those of added cookies), so
        /// the cookies can be listed; the container itself cannot list them.
        /// </summary>
        private readonly HashSet<Uri> _cookieUris = new HashSet<Uri>();
        private readonly Dictionary<string, string> _customHeaders = new Dictionary<string, string>();
        private readonly Encoding _encoding;
        private readonly DataCache _dataCache;

        private string _userAgent;
        private string _referer;
        private string _contentType;
        private string _clientAccepts;
        private bool _keepAlive = true;

        /// <summary>
        /// True while a request of this instance is under way.
        /// </summary>
        public bool IsDownloading { get; private set; }

        /// <summary>
        /// True when the last request failed to connect or got an error status back.
        /// </summary>
        public bool ConnectErrorRaised { get; private set; }

        public ContentFetcher() : this(null, false, Encoding.UTF8)
        {
        }

        /// <summary>
        /// With useCache, answers to GET requests are kept for 12 hours in a cache folder under
        /// configurationPath and served from there.
        /// </summary>
        public ContentFetcher(string configurationPath, bool useCache, Encoding encoding)
        {
            _encoding = encoding ?? Encoding.UTF8;
            if (useCache && !string.IsNullOrEmpty(configurationPath))
            {
                _dataCache = new DataCache(configurationPath);
            }
        }

        /// <summary>
        /// The proxy for every request; null uses the system's.
        /// </summary>
        public static void SetProxy(WebProxy proxy)
        {
            _proxy = proxy;
        }

        public void SetUserAgent(string userAgent)
        {
            _userAgent = userAgent;
        }

        public void SetReferer(string referer)
        {
            _referer = referer;
        }

        /// <summary>
        /// The content type of POST bodies; form encoding when not set.
        /// </summary>
        public void SetContentType(string contentType)
        {
            _contentType = contentType;
        }

        public void SetClientAccepts(string accepts)
        {
            _clientAccepts = accepts;
        }

        /// <summary>
        /// "keep-alive" keeps the connection open between requests, "close" does not.
        /// </summary>
        public void SetConnection(string connection)
        {
            _keepAlive = !"close".Equals((connection ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sent with every later request; a second value for the same name replaces the first.
        /// </summary>
        public void AddCustomHeader(string name, string value)
        {
            _customHeaders[name.Trim()] = value == null ? "" : value.Trim();
        }

        /// <summary>
        /// The cookie must carry its domain.
        /// </summary>
        public void AddCookie(Cookie cookie)
        {
            _cookieContainer.Add(cookie);
            string host = cookie.Domain.TrimStart('.');
            _cookieUris.Add(new Uri("http://" + host + (string.IsNullOrEmpty(cookie.Path) ? "/" : cookie.Path)));
        }

        public CookieContainer GetCookieContainer()
        {
            return _cookieContainer;
        }

        /// <summary>
        /// The cookies held, each as "name=value; domain=...; path=...", for handing to a browser.
        /// </summary>
        public List<string> GetCookiesStringList()
        {
            var seen = new HashSet<string>();
            var result = new List<string>();
            foreach (Uri uri in _cookieUris.ToList())
            {
                foreach (Cookie cookie in _cookieContainer.GetCookies(uri))
                {
                    string text = cookie.Name + "=" + cookie.Value + "; domain=" + cookie.Domain + "; path=" + cookie.Path;
                    if (seen.Add(text))
                    {
                        result.Add(text);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// GETs the page as text. A failed connection throws ContentFetchException; an error status
        /// returns its page and raises ConnectErrorRaised.
        /// </summary>
        public string GetContent(string url)
        {
            if (_dataCache != null)
            {
                string cached = _dataCache.GetCachedData(url);
                if (cached != null)
                {
                    return cached;
                }
            }

            string content = Send(url, "GET", null, null);

            if (_dataCache != null && !ConnectErrorRaised)
            {
                _dataCache.PutCachedData(url, content);
            }
            return content;
        }

        /// <summary>
        /// POSTs the values form-encoded.
        /// </summary>
        public string PostContent(string url, NameValueCollection values)
        {
            var body = new StringBuilder();
            if (values != null)
            {
                foreach (string key in values.AllKeys)
                {
                    if (body.Length > 0)
                    {
                        body.Append('&');
                    }
                    body.Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(values[key] ?? ""));
                }
            }
            return Send(url, "POST", body.ToString(), FormContentType);
        }

        /// <summary>
        /// POSTs postData as it is, with the content type set on this instance (form encoding when
        /// none is set).
        /// </summary>
        public string PostContent(string url, string postData)
        {
            return Send(url, "POST", postData ?? "", _contentType ?? FormContentType);
        }

        /// <summary>
        /// POSTs the URL's query string as the body to the URL without its query.
        /// </summary>
        public string PostContentAsParameters(string url)
        {
            int query = url.IndexOf('?');
            if (query < 0)
            {
                return PostContent(url, "");
            }
            return PostContent(url.Substring(0, query), url.Substring(query + 1));
        }

        private string Send(string url, string method, string body, string contentType)
        {
            ConnectErrorRaised = false;
            IsDownloading = true;
            try
            {
                Uri uri = new Uri(url);
                HttpWebRequest request = CreateRequest(uri);
                request.Method = method;
                request.CookieContainer = _cookieContainer;
                request.KeepAlive = _keepAlive;
                if (_userAgent != null) request.UserAgent = _userAgent;
                if (_referer != null) request.Referer = _referer;
                if (_clientAccepts != null) request.Accept = _clientAccepts;
                foreach (KeyValuePair<string, string> header in _customHeaders)
                {
                    SetHeader(request, header.Key, header.Value);
                }
                _cookieUris.Add(new Uri(uri.GetLeftPart(UriPartial.Authority) + "/"));

                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    request.ContentType = contentType;
                    request.ContentLength = bytes.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }

                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException e) when (e.Response is HttpWebResponse)
                {
                    response = (HttpWebResponse)e.Response;
                    ConnectErrorRaised = true;
                    LogWriter.Warn(method + " [" + url + "] answered " + (int)response.StatusCode + " " + response.StatusDescription);
                }

                using (response)
                {
                    _cookieUris.Add(new Uri(response.ResponseUri.GetLeftPart(UriPartial.Authority) + "/"));
                    using (var reader = new StreamReader(response.GetResponseStream(), _encoding))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (WebException e)
            {
                ConnectErrorRaised = true;
                throw new ContentFetchException(method + " [" + url + "] failed: " + e.Message, e);
            }
            catch (IOException e)
            {
                ConnectErrorRaised = true;
                throw new ContentFetchException(method + " [" + url + "] failed: " + e.Message, e);
            }
            finally
            {
                IsDownloading = false;
            }
        }

        private static HttpWebRequest CreateRequest(Uri uri)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Timeout = TimeoutMilliseconds;
            request.ReadWriteTimeout = TimeoutMilliseconds;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            if (_proxy != null)
            {
                request.Proxy = _proxy;
            }
            return request;
        }

        /// <summary>
        /// Headers that HttpWebRequest keeps as properties are set through them.
        /// </summary>
        private static void SetHeader(HttpWebRequest request, string name, string value)
        {
            switch (name.ToLowerInvariant())
            {
                case "accept": request.Accept = value; break;
                case "content-type": request.ContentType = value; break;
                case "referer": request.Referer = value; break;
                case "user-agent": request.UserAgent = value; break;
                case "connection": request.KeepAlive = !"close".Equals(value, StringComparison.OrdinalIgnoreCase); break;
                case "host": request.Host = value; break;
                default: request.Headers[name] = value; break;
            }
        }

        /// <summary>
        /// Saves the image at url as targetPathWithoutExtension plus the image's extension (from its
        /// content type, else from the URL, else ".jpg"). Returns the saved file's path, or null
        /// when there is no URL.
        /// </summary>
        public static string DownloadCoverArtFromURL(string url, string targetPathWithoutExtension)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            LogWriter.Debug("Downloading cover art [" + url + "] to [" + targetPathWithoutExtension + "]");
            HttpWebRequest request = CreateRequest(new Uri(url));
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    string extension = ExtensionFromContentType(response.ContentType);
                    if (extension == null)
                    {
                        string urlExtension = Path.GetExtension(response.ResponseUri.AbsolutePath).ToLowerInvariant();
                        extension = Utils.CoverArtExtensions.Contains(urlExtension) ? urlExtension : ".jpg";
                    }

                    string targetPath = targetPathWithoutExtension + extension;
                    using (Stream input = response.GetResponseStream())
                    using (var output = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
                    {
                        input.CopyTo(output);
                    }
                    return targetPath;
                }
            }
            catch (WebException e)
            {
                throw new ContentFetchException("Cover art [" + url + "] failed: " + e.Message, e);
            }
        }

        private static string ExtensionFromContentType(string contentType)
        {
            switch ((contentType ?? "").Split(';')[0].Trim().ToLowerInvariant())
            {
                case "image/jpeg":
                case "image/jpg":
                case "image/pjpeg":
                    return ".jpg";
                case "image/png":
                    return ".png";
                case "image/gif":
                    return ".gif";
                case "image/bmp":
                    return ".bmp";
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// A page could not be fetched.
    /// </summary>
    public class ContentFetchException : Exception
    {
        public ContentFetchException(string message) : base(message)
        {
        }

        public ContentFetchException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
