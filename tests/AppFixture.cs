using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using APICommon;
using Core;
using LantaRel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One ApplicationLogic for the test run, as MainGUI builds it (the GUI's EnvironmentSettings,
    /// WinMediaPlayer and WinAudioConverter), with its data in a new temp folder and its backend
    /// pointed at the stand-in server, started as its own process.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public readonly ApplicationLogic App;
        public readonly string ServerRoot;
        public readonly string Home;
        private readonly Process _server;

        public AppFixture()
        {
            Home = Path.Combine(Path.GetTempPath(), "lantarel-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));

            _server = StartStubServer("--data \"" + Path.Combine(Home, "server") + "\"", out ServerRoot);
            ApiUtils.RestServiceRootSecureUrl = ServerRoot;

            App = new ApplicationLogic(null, new EnvironmentSettings(), new WinMediaPlayer("TestPlayer", 1), new WinAudioConverter());
        }

        /// <summary>
        /// Starts the stand-in server on a free loopback port with the given options and waits
        /// until it listens; root is its address.
        /// </summary>
        public static Process StartStubServer(string options, out string root)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            root = "http://127.0.0.1:" + port;
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StubServer.exe");
            var server = Process.Start(new ProcessStartInfo("mono", "\"" + stub + "\" --port " + port + " " + options)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            server.OutputDataReceived += (s, e) => { };
            server.BeginOutputReadLine();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (var client = new TcpClient()) { client.Connect("127.0.0.1", port); return server; }
                }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("The stand-in server did not start");
        }

        /// <summary>
        /// Sets (or, with null, removes) an appSettings key for this process; under Mono the one
        /// appSettings collection that System.Web's HttpRuntime serves is made writable.
        /// </summary>
        public static void SetAppSetting(string key, string value)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(System.Web.HttpRuntime).TypeHandle);
            var settings = System.Configuration.ConfigurationManager.AppSettings;
            typeof(System.Collections.Specialized.NameObjectCollectionBase).GetProperty("IsReadOnly", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(settings, false);
            settings.Remove(key);
            if (value != null) settings[key] = value;
        }

        public void Dispose()
        {
            if (!_server.HasExited) _server.Kill();
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
