/*
 * Client calls to the program's backend start at the public methods, which build a URL on
 * RestServiceRootSecureUrl and pass through SendGet or the generic SendRestRequest down to the raw
 * SendRestRequest. The raw call returns any HTTP answer as a RestResponse. The typed layers turn a
 * non-200 status into a WebException and parse the body as XML. Some public methods catch that and
 * return an empty list or a failed result; the track pages, cart upload and raw calls let it
 * propagate. The proxy and root URL are static state shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using APICommon.ActionTracking;
using APICommon.Common;
using Action = APICommon.ActionTracking.Action;

namespace APICommon
{
    /// <summary>
    /// Client of the program's own backend. Bodies are XmlSerializer XML; every backend URL is built
    /// on RestServiceRootSecureUrl, which the appSettings key of the same name sets.
    /// </summary>
    public static class ApiUtils
    {
        /// <summary>
        /// Last fallback of RestServiceRootSecureUrl, used only when neither the setter nor the
        /// appSettings key gives a root.
        /// </summary>
        public const string DefaultRestServiceRootSecureUrl = "https://api.musicvendor.example/rest";

        /// <summary>
        /// Size of one page of popular or chart tracks.
        /// </summary>
        public const int TracksToReturnDuringGet = 50;

        /// <summary>
        /// Because ids are split on this character, a platform or random string containing it
        /// yields more than four parts, and ApplicationInstanceIdIsValid rejects the id.
        /// </summary>
        private const char InstanceIdSeparator = '_';
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(typeof(ApiUtils));

        /// <summary>
        /// Null until the setter is used; while null, the getter falls back to configuration.
        /// </summary>
        private static string _restServiceRootSecureUrl;
        /// <summary>
        /// Applied to every later request; while null, WebRequest keeps its default proxy.
        /// </summary>
        private static WebProxy _proxy;

        public static string RestServiceRootSecureUrl
        {
            get
            {
                // The explicit value wins, then the appSettings key, then the built-in default.
                return _restServiceRootSecureUrl ?? ConfigurationManager.AppSettings["RestServiceRootSecureUrl"] ?? DefaultRestServiceRootSecureUrl;
            }
            set { _restServiceRootSecureUrl = value; }
        }

        public static void SetProxy(WebProxy proxy)
        {
            _proxy = proxy;
        }

        /// <summary>
        /// Sends request as XML with the given method and reads the answer as XML of TResponse. With
        /// compress the body goes gzipped. A failed call throws.
        /// </summary>
        public static TResponse SendRestRequest<TRequest, TResponse>(string url, string method, TRequest request, bool compress)
        {
            byte[] body = compress
                ? CompressionHelper.Zip(SerializerHelper.SerializeToXml(request))
                : Encoding.UTF8.GetBytes(SerializerHelper.SerializeToXml(request));
            // The gzip header is what tells the server the body is compressed, so it must go
            // whenever compress is true.
            var headers = compress ? new Dictionary<string, string> { { "Content-Encoding", "gzip" } } : null;
            var response = SendRestRequest(url, method, body, "application/xml; charset=utf-8", headers);
            // The raw call returns error statuses instead of throwing, so this turns every status
            // other than 200 into an exception, including other 2xx codes.
            if (response.statusCode != HttpStatusCode.OK)
            {
                throw new WebException("[" + method + " " + url + "] answered " + (int)response.statusCode + ": " + response.asString);
            }
            return SerializerHelper.DeserializeFromXml<TResponse>(response.asString);
        }

        private static TResponse SendGet<TResponse>(string path, Dictionary<string, string> query)
        {
            // Values are escaped and a null value becomes empty, but keys go as they are. For
            // example, offset 50 gives "offset=50".
            string url = RestServiceRootSecureUrl + path + "?" + string.Join("&", query.Select(q => q.Key + "=" + Uri.EscapeDataString(q.Value ?? "")));
            var response = SendGetRestRequest(url, null, null, null);
            if (response.statusCode != HttpStatusCode.OK)
            {
                throw new WebException("[GET " + url + "] answered " + (int)response.statusCode + ": " + response.asString);
            }
            return SerializerHelper.DeserializeFromXml<TResponse>(response.asString);
        }

        public static RestResponse SendGetRestRequest(string url, string body, string contentType, Dictionary<string, string> headers)
        {
            if (!string.IsNullOrEmpty(body))
            {
                // GET carries no body here, so the text is appended as query text. For example,
                // "x?a=1" with "b=2" becomes "x?a=1&b=2".
                url += (url.Contains("?") ? "&" : "?") + body;
            }
            return SendRestRequest(url, "GET", null, contentType, headers);
        }

        /// <summary>
        /// Sends body (when given) with the method and headers. An answer with an error status comes
        /// back as a RestResponse too; only a failed connection throws.
        /// </summary>
        public static RestResponse SendRestRequest(string url, string method, byte[] body, string contentType, Dictionary<string, string> headers)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (_proxy != null) request.Proxy = _proxy;
            if (contentType != null) request.ContentType = contentType;
            if (headers != null)
            {
                foreach (var header in headers) request.Headers[header.Key] = header.Value;
            }
            if (body != null)
            {
                // ContentLength must be set before the request stream is opened; the stream is
                // closed before the response is asked for.
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            }

            // The filter keeps HTTP error answers such as 404 or 500, so callers can read their
            // status and body. Failures with no response, such as a timeout or an unknown host,
            // still throw.
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)e.Response;
            }
            // The body is read as UTF-8 whatever charset the server declares.
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return new RestResponse { statusCode = response.StatusCode, asString = reader.ReadToEnd() };
            }
        }

        /// <summary>
        /// An instance id is the entity's platform, version, random string and epoch joined by
        /// InstanceIdSeparator; it is valid when it splits back into them.
        /// </summary>
        public static bool ApplicationInstanceIdIsValid(string applicationInstanceId)
        {
            if (string.IsNullOrEmpty(applicationInstanceId)) return false;
            string[] parts = applicationInstanceId.Split(InstanceIdSeparator);
            Version version;
            int epoch;
            // For example, "Win_1.2.3_abc_1500" splits into four non-empty parts with a parseable
            // version and epoch, so it is valid. A version of "1" alone fails Version.TryParse,
            // and an epoch beyond the int range fails too.
            return parts.Length == 4 && parts[0].Length > 0 && Version.TryParse(parts[1], out version) && parts[2].Length > 0 && int.TryParse(parts[3], out epoch);
        }

        public static string GenerateApplicationInstanceIdFromEntity(ApplicationInstanceEntity entity)
        {
            // The result passes ApplicationInstanceIdIsValid only when Platform and RandomString
            // are non-empty and free of the separator.
            return string.Join(InstanceIdSeparator.ToString(), entity.Platform, entity.Version, entity.RandomString, entity.Epoch);
        }

        public static OperationResponse SendApplicationProfileUpdate(string applicationInstanceId, string platform, Version version, string geoLocationCode, List<Action> actions, int context)
        {
            var profile = new DaldaTec.ApplicationProfile(applicationInstanceId, platform, version, geoLocationCode, actions) { ProfileContext = context };
            try
            {
                // The profile is sent gzipped.
                return SendRestRequest<DaldaTec.ApplicationProfile, OperationResponse>(RestServiceRootSecureUrl + "/ApplicationProfile", "POST", profile, true);
            }
            catch (Exception e)
            {
                // Every failure becomes a CommunicationFailure result, including serialization
                // errors and non-200 answers, so callers never see an exception from this method.
                return new OperationResponse(false, ErrorHandling.ExtractExceptionInfo(e), OperationResponseError.CommunicationFailure);
            }
        }

        public static GetTracksResponse GetPopularTracks(List<string> genres, int offset, string applicationInstanceId)
        {
            // The count is always TracksToReturnDuringGet, so the second page is offset 50.
            // Failures throw, unlike the chart and shortlist lookups.
            return SendGet<GetTracksResponse>("/Tracks/Popular", new Dictionary<string, string>
            {
                { "genres", string.Join(",", genres) }, { "offset", offset.ToString() }, { "count", TracksToReturnDuringGet.ToString() }, { "appInstanceId", applicationInstanceId }
            });
        }

        public static GetTracksResponse GetChartTracks(string chartId, int offset, string applicationInstanceId)
        {
            return SendGet<GetTracksResponse>("/Tracks/Chart", new Dictionary<string, string>
            {
                { "chartId", chartId }, { "offset", offset.ToString() }, { "count", TracksToReturnDuringGet.ToString() }, { "appInstanceId", applicationInstanceId }
            });
        }

        /// <summary>
        /// The options lists below are empty when the backend can't be reached.
        /// </summary>
        public static List<DJChart> GetDJChartData(List<string> genres)
        {
            try
            {
                // Errors are logged and an empty list comes back, so callers cannot tell "no
                // charts" from a failed call.
                return SendGet<List<DJChart>>("/DJCharts", new Dictionary<string, string> { { "genres", string.Join(",", genres) } });
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandling.ExtractExceptionInfo(e));
                return new List<DJChart>();
            }
        }

        public static List<UserShortlistedTrackActionData> GetUserShortlistedActionData(string trackField, string applicationInstanceId)
        {
            try
            {
                return SendGet<List<UserShortlistedTrackActionData>>("/UserShortlisted", new Dictionary<string, string>
                {
                    { "field", trackField }, { "appInstanceId", applicationInstanceId }
                });
            }
            catch (Exception e)
            {
                // As with charts, a failure is logged and indistinguishable from an empty answer.
                LogWriter.Error(ErrorHandling.ExtractExceptionInfo(e));
                return new List<UserShortlistedTrackActionData>();
            }
        }

        public static SendCrashReportResult SendCartData(AddToStoreViaWebsiteCartData cartData)
        {
            // Sent uncompressed; a failed call or non-200 answer throws.
            return SendRestRequest<AddToStoreViaWebsiteCartData, SendCrashReportResult>(RestServiceRootSecureUrl + "/CartData", "POST", cartData, false);
        }

        /// <summary>
        /// The local preview file of a track means nothing on another computer, so it is not sent.
        /// </summary>
        public static void StripUnnecessaryDataFromTrackObjectInAction(Action action)
        {
            // Data may hold a list of tracks or a single track; any other type leaves the list
            // empty and nothing changes.
            var tracks = action.Data as List<DLL_Track> ?? new List<DLL_Track>();
            if (action.Data is DLL_Track) tracks.Add((DLL_Track)action.Data);
            foreach (var track in tracks)
            {
                // The tracks are changed in place, so every other holder of these objects loses
                // the preview path too.
                track.PreloadedPreviewURL = null;
            }
        }
    }

}
