// Stand-in for the Windows Media Player ActiveX control (AxWMPLib), which no package registry
// serves here. MediaProbe opens a media source the way the player would (a local file, or an
// http(s) URL fetched over the network) and works out its duration from the bytes: WAV and AIFF
// from their headers, MP3 from the file size and the first frame's bitrate, anything else from
// the size at 128 kbps.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace AxWMPLib
{
    internal class MediaOpenException : Exception
    {
        public MediaOpenException(uint errorCode, string message) : base(message)
        {
            ErrorCode = unchecked((int)errorCode);
        }

        public int ErrorCode { get; }
    }

    internal static class MediaProbe
    {
        /// <summary>
        /// The source is missing: no such file, or the server answered with an error status.
        /// </summary>
        internal const uint SourceNotFound = 0xC00D1197;

        /// <summary>
        /// The server could not be reached.
        /// </summary>
        internal const uint SourceUnreachable = 0xC00D11B1;

        /// <summary>
        /// The source was reached but holds nothing to play.
        /// </summary>
        internal const uint SourceEmpty = 0x80004005;

        private const int HeadSize = 64 * 1024;
        private const double FallbackBitsPerSecond = 128000;

        internal static bool IsRemote(string url)
        {
            return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opens the source and returns its duration in seconds; throws MediaOpenException when it
        /// cannot be opened.
        /// </summary>
        internal static double GetDuration(string url)
        {
            return IsRemote(url) ? GetRemoteDuration(url) : GetFileDuration(url);
        }

        private static double GetFileDuration(string url)
        {
            string path = url;
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile)
            {
                path = uri.LocalPath;
            }

            if (!File.Exists(path))
            {
                throw new MediaOpenException(SourceNotFound, $"The file [{path}] was not found");
            }

            using (var stream = File.OpenRead(path))
            {
                return Probe(stream, stream.Length);
            }
        }

        private static double GetRemoteDuration(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = 20000;
            request.ReadWriteTimeout = 20000;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse errorResponse)
            {
                var status = (int)errorResponse.StatusCode;
                errorResponse.Close();
                throw new MediaOpenException(status >= 500 ? SourceUnreachable : SourceNotFound, $"The server answered HTTP {status} for [{url}]");
            }
            catch (WebException ex)
            {
                throw new MediaOpenException(SourceUnreachable, $"The server for [{url}] could not be reached: {ex.Message}");
            }

            using (response)
            using (var stream = response.GetResponseStream())
            {
                return Probe(stream, response.ContentLength);
            }
        }

        /// <summary>
        /// Reads the start of the media (past any ID3v2 tag) and computes the duration. A length
        /// below 0 means unknown: the rest of the stream is then read to count it.
        /// </summary>
        private static double Probe(Stream stream, long length)
        {
            var head = ReadUpTo(stream, 10);
            long skipped = 0;
            if (head.Length == 10 && head[0] == 'I' && head[1] == 'D' && head[2] == '3')
            {
                // ID3v2 size: four 7-bit bytes, plus the header and an optional footer.
                skipped = 10 + ((head[6] & 0x7F) << 21 | (head[7] & 0x7F) << 14 | (head[8] & 0x7F) << 7 | (head[9] & 0x7F));
                if ((head[5] & 0x10) != 0)
                {
                    skipped += 10;
                }
                Skip(stream, skipped - 10);
                head = ReadUpTo(stream, HeadSize);
            }
            else
            {
                var rest = ReadUpTo(stream, HeadSize - head.Length);
                var joined = new byte[head.Length + rest.Length];
                Buffer.BlockCopy(head, 0, joined, 0, head.Length);
                Buffer.BlockCopy(rest, 0, joined, head.Length, rest.Length);
                head = joined;
            }

            if (length < 0)
            {
                length = skipped + head.Length + CountRest(stream);
            }

            if (length <= skipped || head.Length == 0)
            {
                throw new MediaOpenException(SourceEmpty, "The media holds no data to play");
            }

            return WavDuration(head, length) ?? AiffDuration(head) ?? Mp3Duration(head, length - skipped)
                   ?? (length - skipped) * 8 / FallbackBitsPerSecond;
        }

        private static double? WavDuration(byte[] head, long length)
        {
            if (head.Length < 12 || Ascii(head, 0, 4) != "RIFF" || Ascii(head, 8, 4) != "WAVE")
            {
                return null;
            }

            long byteRate = 0;
            var offset = 12;
            while (offset + 8 <= head.Length)
            {
                var id = Ascii(head, offset, 4);
                long size = BitConverter.ToUInt32(head, offset + 4);
                if (id == "fmt " && offset + 20 <= head.Length)
                {
                    byteRate = BitConverter.ToUInt32(head, offset + 16);
                }
                else if (id == "data" && byteRate > 0)
                {
                    var available = length - (offset + 8);
                    // A streamed WAV may carry 0 or 0xFFFFFFFF as the data size.
                    var dataSize = size == 0 || size == 0xFFFFFFFF || size > available ? available : size;
                    return (double)dataSize / byteRate;
                }
                offset += 8 + (int)Math.Min(size + (size & 1), int.MaxValue - offset - 8);
            }
            return byteRate > 0 ? (double)(length - 44) / byteRate : (double?)null;
        }

        private static double? AiffDuration(byte[] head)
        {
            if (head.Length < 12 || Ascii(head, 0, 4) != "FORM" || (Ascii(head, 8, 4) != "AIFF" && Ascii(head, 8, 4) != "AIFC"))
            {
                return null;
            }

            var offset = 12;
            while (offset + 8 <= head.Length)
            {
                var id = Ascii(head, offset, 4);
                long size = BigEndian(head, offset + 4, 4);
                if (id == "COMM" && offset + 8 + 18 <= head.Length)
                {
                    var frames = BigEndian(head, offset + 10, 4);
                    var sampleRate = Extended80(head, offset + 16);
                    return sampleRate > 0 ? frames / sampleRate : (double?)null;
                }
                offset += 8 + (int)Math.Min(size + (size & 1), int.MaxValue - offset - 8);
            }
            return null;
        }

        private static readonly int[][] BitratesMpeg1 =
        {
            new[] { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },
            new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },
            new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 }
        };

        private static readonly int[][] BitratesMpeg2 =
        {
            new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },
            new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 },
            new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 }
        };

        private static readonly int[] SampleRatesMpeg1 = { 44100, 48000, 32000 };

        /// <summary>
        /// Finds the first MPEG audio frame (confirmed by the frame after it when that lies in the
        /// head) and estimates the length from the audio's size at that frame's bitrate.
        /// </summary>
        private static double? Mp3Duration(byte[] head, long audioLength)
        {
            for (var i = 0; i + 4 <= head.Length; i++)
            {
                if (!ParseFrameHeader(head, i, out var bitrate, out var frameLength))
                {
                    continue;
                }

                var next = i + frameLength;
                if (next + 4 <= head.Length && !ParseFrameHeader(head, next, out _, out _))
                {
                    continue;
                }

                return (audioLength - i) * 8.0 / (bitrate * 1000.0);
            }
            return null;
        }

        private static bool ParseFrameHeader(byte[] b, int i, out int bitrate, out int frameLength)
        {
            bitrate = 0;
            frameLength = 0;
            if (b[i] != 0xFF || (b[i + 1] & 0xE0) != 0xE0)
            {
                return false;
            }

            var version = (b[i + 1] >> 3) & 3; // 3 = MPEG1, 2 = MPEG2, 0 = MPEG2.5, 1 reserved
            var layer = (b[i + 1] >> 1) & 3;   // 3 = Layer I, 2 = Layer II, 1 = Layer III, 0 reserved
            var bitrateIndex = b[i + 2] >> 4;
            var sampleRateIndex = (b[i + 2] >> 2) & 3;
            var padding = (b[i + 2] >> 1) & 1;
            if (version == 1 || layer == 0 || bitrateIndex == 0 || bitrateIndex == 15 || sampleRateIndex == 3)
            {
                return false;
            }

            var layerRow = 3 - layer;
            bitrate = (version == 3 ? BitratesMpeg1 : BitratesMpeg2)[layerRow][bitrateIndex];
            var sampleRate = SampleRatesMpeg1[sampleRateIndex] / (version == 3 ? 1 : version == 2 ? 2 : 4);
            if (layer == 3)
            {
                frameLength = (12 * bitrate * 1000 / sampleRate + padding) * 4;
            }
            else
            {
                frameLength = (layer == 1 && version != 3 ? 72 : 144) * bitrate * 1000 / sampleRate + padding;
            }
            return frameLength > 4;
        }

        private static string Ascii(byte[] b, int offset, int count)
        {
            return offset + count <= b.Length ? Encoding.ASCII.GetString(b, offset, count) : "";
        }

        private static long BigEndian(byte[] b, int offset, int count)
        {
            long value = 0;
            for (var i = 0; i < count; i++)
            {
                value = (value << 8) | b[offset + i];
            }
            return value;
        }

        /// <summary>
        /// The 80-bit IEEE extended number AIFF uses for its sample rate.
        /// </summary>
        private static double Extended80(byte[] b, int offset)
        {
            var exponent = ((b[offset] & 0x7F) << 8) | b[offset + 1];
            var mantissa = (ulong)BigEndian(b, offset + 2, 8);
            if (exponent == 0 && mantissa == 0)
            {
                return 0;
            }
            var value = mantissa * Math.Pow(2, exponent - 16383 - 63);
            return (b[offset] & 0x80) != 0 ? -value : value;
        }

        private static byte[] ReadUpTo(Stream stream, int count)
        {
            var buffer = new byte[count];
            var total = 0;
            int read;
            while (total < count && (read = stream.Read(buffer, total, count - total)) > 0)
            {
                total += read;
            }
            if (total < count)
            {
                Array.Resize(ref buffer, total);
            }
            return buffer;
        }

        private static void Skip(Stream stream, long count)
        {
            if (stream.CanSeek)
            {
                stream.Seek(count, SeekOrigin.Current);
                return;
            }

            var buffer = new byte[16384];
            int read;
            while (count > 0 && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, count))) > 0)
            {
                count -= read;
            }
        }

        private static long CountRest(Stream stream)
        {
            var buffer = new byte[16384];
            long total = 0;
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
            }
            return total;
        }
    }
}
