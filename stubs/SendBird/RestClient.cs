// Stand-in for the SendBird chat .NET SDK (outside code no package registry serves here).
// RestClient: the HTTP/JSON calls the stand-in makes to the chat REST server in place of the
// SDK's own connection.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SendBird
{
    internal static class RestClient
    {
        /// <summary>
        /// The real SendBird SDK reaches a host built from the app ID passed to Init; this stub
        /// uses this one fixed root unless appSettings names another, and its requests never use
        /// AppId.
        /// </summary>
        internal const string DefaultApiRoot = "https://api.sendbird.com/v3";

        internal static string ApiRootFromSettings()
        {
            var root = ConfigurationManager.AppSettings["SendBirdApiRoot"];
            return string.IsNullOrEmpty(root) ? DefaultApiRoot : root;
        }

        internal static string Segment(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        /// <summary>
        /// Sends one request and returns the parsed JSON body. A non-2xx answer throws a
        /// SendBirdException; a request that gets no answer at all throws the WebException.
        /// </summary>
        internal static JToken Send(string method, string pathAndQuery, object body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(SendBirdClient.ApiRoot.TrimEnd('/') + pathAndQuery);
            request.Method = method;
            request.Accept = "application/json";
            request.Timeout = 15000;
            var apiToken = ConfigurationManager.AppSettings["SendBirdApiToken"];
            if (!string.IsNullOrEmpty(apiToken))
            {
                request.Headers["Api-Token"] = apiToken;
            }

            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
                request.ContentType = "application/json; charset=utf8";
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse errorResponse)
            {
                string errorText;
                using (errorResponse)
                using (var reader = new StreamReader(errorResponse.GetResponseStream(), Encoding.UTF8))
                {
                    errorText = reader.ReadToEnd();
                }
                throw new SendBirdException($"{method} {pathAndQuery} failed with HTTP {(int)errorResponse.StatusCode} [{errorText}]", ex);
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                var text = reader.ReadToEnd();
                return string.IsNullOrWhiteSpace(text) ? new JObject() : JToken.Parse(text);
            }
        }

        internal static bool IsNotFound(SendBirdException e)
        {
            return e.InnerException is WebException web && web.Response is HttpWebResponse r &&
                   (r.StatusCode == HttpStatusCode.NotFound || r.StatusCode == HttpStatusCode.BadRequest);
        }

        internal static long NowEpochMilliseconds()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
    }
}
