// Stand-in for the exchange-rate feed (not the real server): the per-currency RSS feed that
// Core.ExchangeRateFetcher reads, answered from the rates the stand-in is given.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;

namespace StubServer.ExchangeRates
{
    /// <summary>
    /// GET /ExchangeRates/{CODE}/rss.xml answers the rates from CODE to every other given currency,
    /// one item each: title "... (EUR)" and description "1 GBP = 1.1719 EUR". The rates are given as
    /// "GBP=1,EUR=1.17,USD=1.27" (how many of each currency one common unit buys), either as the
    /// option's value or in a file named by it; an unknown source currency answers 404.
    /// </summary>
    public class ExchangeRatesRole : IRole
    {
        private readonly Dictionary<string, double> _rates = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        public ExchangeRatesRole(string rates)
        {
            if (rates != null && File.Exists(rates))
            {
                rates = File.ReadAllText(rates);
            }
            foreach (string pair in (rates ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split('=');
                if (parts.Length != 2)
                {
                    throw new ArgumentException("Unexpected rate [" + pair + "], expected CODE=RATE");
                }
                _rates[parts[0].Trim().ToUpperInvariant()] = double.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
            }
        }

        public string[] Prefixes
        {
            get { return new[] { "/ExchangeRates/" }; }
        }

        public bool Handle(HttpListenerContext context, string path)
        {
            string[] segments = path.Trim('/').Split('/');
            if (context.Request.HttpMethod != "GET" || segments.Length != 3 || !segments[2].Equals("rss.xml", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string source = segments[1].ToUpperInvariant();
            if (!_rates.ContainsKey(source))
            {
                Http.WriteText(context, 404, "No rates for [" + source + "]");
                return true;
            }

            var rss = new StringBuilder();
            rss.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<rss version=\"2.0\"><channel>");
            rss.Append("<title>" + source + " Exchange Rates</title>");
            rss.Append("<pubDate>" + DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture) + "</pubDate>");
            foreach (KeyValuePair<string, double> target in _rates.Where(r => r.Key != source))
            {
                string rate = (target.Value / _rates[source]).ToString("0.######", CultureInfo.InvariantCulture);
                rss.Append("<item>");
                rss.Append("<title>" + SecurityElement.Escape(source + "(" + source + ")/" + target.Key + "(" + target.Key + ")") + "</title>");
                rss.Append("<description>" + SecurityElement.Escape("1 " + source + " = " + rate + " " + target.Key) + "</description>");
                rss.Append("</item>");
            }
            rss.Append("</channel></rss>");
            Http.Write(context, 200, "application/rss+xml; charset=utf-8", Encoding.UTF8.GetBytes(rss.ToString()));
            return true;
        }
    }
}
