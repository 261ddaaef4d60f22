/*
 * Builds a REST request URL from a protocol, host and endpoint plus a parameter dictionary, either
 * plain or signed. GetURL joins the base with a query string of URL-encoded pairs, while
 * GetSignedURL passes the same parameters to a SignedRequestHelper created in the constructor from
 * the access key, secret and host.
 */
using System.Collections.Generic;
using System.Web;

namespace Core
{
    class RestRequestBuilder
    {
        readonly string _protocol;
        readonly string _host;
        readonly string _endpoint;
        readonly Dictionary<string, string> _parameters;
        readonly SignedRequestHelper _signHelper;

        public RestRequestBuilder(string protocol, string host, string endpoint,
                                  Dictionary<string, string> parameters, string awsAccessKeyId,
                                  string awsSecretKey) {
            _protocol = protocol;
            _host = host;
            _endpoint = endpoint;
            // The caller's dictionary is kept by reference, so later changes to it show up in both
            // GetURL and GetSignedURL.
            _parameters = parameters;

            _signHelper = new SignedRequestHelper(awsAccessKeyId, awsSecretKey, _host);
        }

        public string GetQueryString() {
            string query = "";

            // Pairs come in the dictionary's enumeration order, with '&' only between them, so one
            // entry gives "k=v" and an empty dictionary gives an empty string.
            foreach (KeyValuePair<string, string> entry in _parameters) {
                if(query.Length > 0)
                    query +="&";

                query += HttpUtility.UrlEncode(entry.Key) + "=" + HttpUtility.UrlEncode(entry.Value);
            }

            return query;
        }

        public string GetURLBase() {
            // The three parts are concatenated as given, so any separators must already be part of
            // them.
            string url = _protocol + _host + _endpoint;
            return url;
        }

        public string GetURL() {
            string url = GetURLBase() + "?" + GetQueryString();
            return url;
        }

        public string GetSignedURL() {
            string signedURL = _signHelper.Sign(_parameters);
            
            return signedURL;
        }
    }
}
