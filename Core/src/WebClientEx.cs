using System;
using System.Net;

namespace Core
{
    /// <summary>
    /// A WebClient whose requests give up after Timeout milliseconds (100 seconds by default)
    /// instead of hanging on a stalled download.
    /// </summary>
    public class WebClientEx : WebClient
    {
        public int Timeout { get; set; }

        public WebClientEx()
        {
            Timeout = 100000;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            if (request != null)
            {
                request.Timeout = Timeout;
                var httpRequest = request as HttpWebRequest;
                if (httpRequest != null)
                {
                    httpRequest.ReadWriteTimeout = Timeout;
                }
            }
            return request;
        }
    }
}
