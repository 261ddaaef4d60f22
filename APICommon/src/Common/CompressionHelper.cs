/*
 * Converts strings to and from GZip-compressed UTF-8 bytes, entirely in memory. Zip and Unzip are
 * inverses, and both move data through the private copy loop.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace APICommon.Common
{
    public class CompressionHelper
    {
        /// <summary>
        /// Reads 4096-byte chunks until Read returns 0 and writes only the cnt bytes actually read,
        /// so a short last chunk is not padded.
        /// </summary>
        static void CopyTo(Stream src, Stream dest)
        {
            byte[] bytes = new byte[4096];

            int cnt;

            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }

        public static byte[] Zip(string str)
        {
            var bytes = Encoding.UTF8.GetBytes(str);

            using (var msi = new MemoryStream(bytes))
            using (var mso = new MemoryStream())
            {
                using (var gs = new GZipStream(mso, CompressionMode.Compress))
                {
                    // The GZipStream must be disposed before ToArray, because disposing flushes
                    // the final compressed block and footer into mso; reading earlier would give
                    // truncated output.
                    CopyTo(msi, gs);
                }

                return mso.ToArray();
            }
        }

        public static string Unzip(byte[] bytes)
        {
            using (var msi = new MemoryStream(bytes))
            using (var mso = new MemoryStream())
            {
                // Input that is not GZip data makes GZipStream throw InvalidDataException; nothing
                // here catches it.
                using (var gs = new GZipStream(msi, CompressionMode.Decompress))
                {
                    CopyTo(gs, mso);
                }

                return Encoding.UTF8.GetString(mso.ToArray());
            }
        }
    }
}
