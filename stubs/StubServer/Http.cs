// Stand-in for the program's backend (not the real server): reading requests and writing answers
// in the client's format.
using System;
using System.IO;
using System.Net;
using System.Text;
using APICommon.Common;

namespace StubServer
{
    public static class Http
    {
        public static byte[] ReadBytes(HttpListenerContext context)
        {
            using (var buffer = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// The body as text; a body sent with Content-Encoding gzip is unzipped the way the client
        /// zipped it (CompressionHelper).
        /// </summary>
        public static string ReadText(HttpListenerContext context)
        {
            byte[] body = ReadBytes(context);
            string encoding = context.Request.Headers["Content-Encoding"];
            if (encoding != null && encoding.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return CompressionHelper.Unzip(body);
            }
            return Encoding.UTF8.GetString(body);
        }

        public static T ReadXml<T>(HttpListenerContext context)
        {
            return SerializerHelper.DeserializeFromXml<T>(ReadText(context));
        }

        public static void WriteXml<T>(HttpListenerContext context, T value)
        {
            Write(context, 200, "application/xml; charset=utf-8", Encoding.UTF8.GetBytes(SerializerHelper.SerializeToXml(value)));
        }

        public static void WriteText(HttpListenerContext context, int status, string text)
        {
            Write(context, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        public static void Write(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.OutputStream.Close();
        }

        public static string Query(HttpListenerContext context, string name)
        {
            return context.Request.QueryString[name];
        }
    }
}
