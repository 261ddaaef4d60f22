/*
 * Runs a small HTTP server on a free loopback port and answers each request with a handler given
 * to the constructor. A background thread takes requests one at a time, gunzips bodies sent with
 * gzip encoding, reads them as UTF-8 and passes method, path with query, and text to the handler.
 * The returned status and body are written back; Dispose stops the listener, which ends the
 * thread.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// A one-handler HTTP server on 127.0.0.1 for tests; Handle gets the method, path and body text
    /// (gunzipped when sent gzipped) and returns the status and body to answer.
    /// </summary>
    public sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string Root;

        public LoopbackServer(Func<string, string, string, Tuple<int, string>> handle)
        {
            // Binding port 0 makes the system pick a free port; the probe is stopped to release it
            // for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = "http://127.0.0.1:" + port;
            // HttpListener prefixes must end with a slash.
            _listener.Prefixes.Add(Root + "/");
            _listener.Start();
            // A background thread does not keep the test process alive after the run.
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once the listener is stopped, and returning ends the loop
                    // and the thread.
                    try { context = _listener.GetContext(); } catch { return; }
                    Stream body = context.Request.InputStream;
                    // Decoding is chosen from the Content-Encoding header alone, so gzipped bodies
                    // reach the handler as plain text.
                    if (context.Request.Headers["Content-Encoding"] == "gzip") body = new GZipStream(body, CompressionMode.Decompress);
                    string text = new StreamReader(body, Encoding.UTF8).ReadToEnd();
                    // PathAndQuery keeps the query string, so handlers can match on parameters.
                    var answer = handle(context.Request.HttpMethod, context.Request.Url.PathAndQuery, text);
                    byte[] bytes = Encoding.UTF8.GetBytes(answer.Item2);
                    context.Response.StatusCode = answer.Item1;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    // Closing the response sends it and frees the connection for the next request.
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Stopping the listener makes the blocked GetContext throw, which ends the thread.
            _listener.Stop();
        }
    }
}
