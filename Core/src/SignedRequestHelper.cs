using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Core
{
    /// <summary>
    /// Signs Product Advertising API REST requests: the parameters plus AWSAccessKeyId and
    /// Timestamp are sorted and encoded into the canonical query, and its HMAC-SHA256 under the
    /// secret key is added as Signature.
    /// </summary>
    class SignedRequestHelper
    {
        private const string RequestUri = "/onca/xml";
        private const string RequestMethod = "GET";

        private readonly string _accessKeyId;
        private readonly string _endPoint;
        private readonly byte[] _secretKey;

        public SignedRequestHelper(string accessKeyId, string secretKey, string destination)
        {
            _accessKeyId = accessKeyId;
            _endPoint = destination.ToLowerInvariant();
            _secretKey = Encoding.UTF8.GetBytes(secretKey);
        }

        /// <summary>
        /// The signed URL for the parameters; values may be given URL-encoded or plain. The
        /// dictionary passed in is not changed.
        /// </summary>
        public string Sign(IDictionary<string, string> request)
        {
            var parameters = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> pair in request)
            {
                parameters[pair.Key] = Uri.UnescapeDataString(pair.Value ?? "");
            }
            parameters["AWSAccessKeyId"] = _accessKeyId;
            parameters["Timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

            string canonicalQuery = string.Join("&", parameters.Select(p => PercentEncode(p.Key) + "=" + PercentEncode(p.Value)));
            string toSign = RequestMethod + "\n" + _endPoint + "\n" + RequestUri + "\n" + canonicalQuery;

            string signature;
            using (var hmac = new HMACSHA256(_secretKey))
            {
                signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign)));
            }

            return "http://" + _endPoint + RequestUri + "?" + canonicalQuery + "&Signature=" + PercentEncode(signature);
        }

        /// <summary>
        /// RFC 3986 encoding: everything but letters, digits and "-_.~" as upper-case %XX of the
        /// UTF-8 bytes.
        /// </summary>
        private static string PercentEncode(string value)
        {
            var builder = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~')
                {
                    builder.Append(c);
                }
                else
                {
                    builder.Append('%').Append(b.ToString("X2"));
                }
            }
            return builder.ToString();
        }
    }
}
