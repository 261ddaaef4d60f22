// Stand-in for the address and country look-up services (not the real servers) that
// Core.NetworkHelper asks on a first start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace StubServer.Geo
{
    /// <summary>
    /// GET /ip answers the caller's address as plain text; GET /country/{address} answers the
    /// two-letter country of that address from the table the stand-in is given
    /// ("127.0.0.1=DE,10.1.2.3=US", as the option's value or in a file named by it), 404 for an
    /// address not in it.
    /// </summary>
    public class GeoRole : IRole
    {
        private readonly Dictionary<string, string> _countries = new Dictionary<string, string>();

        public GeoRole(string countries)
        {
            if (countries != null && File.Exists(countries))
            {
                countries = File.ReadAllText(countries);
            }
            foreach (string pair in (countries ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split('=');
                if (parts.Length != 2)
                {
                    throw new ArgumentException("Unexpected country [" + pair + "], expected ADDRESS=CODE");
                }
                _countries[parts[0].Trim()] = parts[1].Trim();
            }
        }

        public string[] Prefixes
        {
            get { return new[] { "/ip", "/country/" }; }
        }

        public bool Handle(HttpListenerContext context, string path)
        {
            if (context.Request.HttpMethod != "GET")
            {
                return false;
            }

            if (path.TrimEnd('/').Equals("/ip", StringComparison.OrdinalIgnoreCase))
            {
                Http.WriteText(context, 200, context.Request.RemoteEndPoint.Address.ToString());
                return true;
            }

            if (path.StartsWith("/country/", StringComparison.OrdinalIgnoreCase))
            {
                string address = Uri.UnescapeDataString(path.Substring("/country/".Length)).Trim('/');
                string country;
                if (_countries.TryGetValue(address, out country))
                {
                    Http.WriteText(context, 200, country);
                }
                else
                {
                    Http.WriteText(context, 404, "No country for [" + address + "]");
                }
                return true;
            }

            return false;
        }
    }
}
