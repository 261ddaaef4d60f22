// Stand-in for the program's backend (not the real server): a small local HTTP server that the
// client can be pointed at for running and testing. It keeps what it is sent in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using StubServer.Backend;
using StubServer.Chat;
using StubServer.Facebook;
using StubServer.Store;
using StubServer.ExchangeRates;
using StubServer.Geo;

namespace StubServer
{
    /// <summary>
    /// Parses the command line, listens on 127.0.0.1 and hands each request to the first role
    /// that claims its path prefix.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Dictionary<string, string> options;
            try
            {
                options = ParseOptions(args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("Usage: StubServer.exe --port N [--configs DIR] [--data DIR] [--latest-version X.Y.Z.W] [--package FILE] [--rates CODE=RATE,..|FILE] [--countries ADDRESS=CODE,..|FILE] [--catalogue FILE]");
                return 2;
            }

            int port;
            if (!options.ContainsKey("port") || !int.TryParse(options["port"], out port))
            {
                Console.Error.WriteLine("Usage: StubServer.exe --port N [--configs DIR] [--data DIR] [--latest-version X.Y.Z.W] [--package FILE] [--rates CODE=RATE,..|FILE] [--countries ADDRESS=CODE,..|FILE] [--catalogue FILE]");
                return 2;
            }

            var roles = new List<IRole>
            {
                new BackendRole(Option(options, "configs"), Option(options, "data"), Option(options, "latest-version") ?? "1.0.0.0", Option(options, "package")),
                new ExchangeRatesRole(Option(options, "rates")),
                new GeoRole(Option(options, "countries")),
                new ChatRole(),
                new FacebookRole()
            };
            if (Option(options, "catalogue") != null)
            {
                roles.Add(new StoreRole(Option(options, "configs"), Option(options, "catalogue")));
            }

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("StubServer listening on http://127.0.0.1:" + port + "/");

            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                Handle(roles, context);
            }
            return 0;
        }

        private static void Handle(List<IRole> roles, HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery);
            try
            {
                IRole role = roles.FirstOrDefault(r => r.Prefixes.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)));
                if (role == null || !role.Handle(context, path))
                {
                    Http.WriteText(context, 404, "No route for " + context.Request.HttpMethod + " " + path);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed handling " + path + ": " + e);
                try
                {
                    Http.WriteText(context, 500, e.Message);
                }
                catch (Exception)
                {
                    // The answer had already started or the client went away.
                }
            }
        }

        private static Dictionary<string, string> ParseOptions(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--") || i + 1 >= args.Length)
                {
                    throw new ArgumentException("Unexpected argument [" + args[i] + "]");
                }
                options[args[i].Substring(2)] = args[++i];
            }
            return options;
        }

        private static string Option(Dictionary<string, string> options, string name)
        {
            string value;
            return options.TryGetValue(name, out value) ? value : null;
        }
    }
}
