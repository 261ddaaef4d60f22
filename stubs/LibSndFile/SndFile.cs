// Stand-in for the LibSndFile .NET wrapper (outside code no package registry serves here).
// SndFile/SndFileInfo/SndFileException: open a sound file held in a .NET Stream through
// libsndfile, read or write its samples, and close it.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LibSndFile
{
    /// <summary>
    /// The sound format: filled in from the file when reading, given by the caller when writing.
    /// Format is a libsndfile SF_FORMAT_* value (major format | sample encoding).
    /// </summary>
    public class SndFileInfo
    {
        public int Channels { get; set; }

        public int SamplesPerSecond { get; set; }

        public int Format { get; set; }
    }

    public class SndFileException : Exception
    {
        public SndFileException(string message) : base(message)
        {
        }
    }

    public class SndFile : IDisposable
    {
        private readonly Stream _stream;
        // Kept in a field so the callbacks libsndfile holds stay alive while the file is open.
        private NativeMethods.SF_VIRTUAL_IO _virtualIo;
        private byte[] _ioBuffer = new byte[0];
        private IntPtr _handle;

        /// <summary>
        /// Opens the stream for writing when it is writable and info names a format, otherwise for
        /// reading, in which case info receives the file's channels, sample rate and format.
        /// </summary>
        public SndFile(Stream stream, SndFileInfo info)
        {
            _stream = stream;
            var writing = stream.CanWrite && info.Format != 0;
            var sfInfo = new NativeMethods.SF_INFO
            {
                channels = writing ? info.Channels : 0,
                samplerate = writing ? info.SamplesPerSecond : 0,
                format = writing ? info.Format : 0
            };
            _virtualIo = new NativeMethods.SF_VIRTUAL_IO
            {
                get_filelen = GetFileLength, seek = Seek, read = ReadBytes, write = WriteBytes, tell = Tell
            };

            _handle = NativeMethods.sf_open_virtual(ref _virtualIo, writing ? NativeMethods.SFM_WRITE : NativeMethods.SFM_READ, ref sfInfo, IntPtr.Zero);
            if (_handle == IntPtr.Zero)
            {
                throw new SndFileException(NativeMethods.ErrorText(IntPtr.Zero));
            }

            info.Channels = sfInfo.channels;
            info.SamplesPerSecond = sfInfo.samplerate;
            info.Format = sfInfo.format;
        }

        /// <summary>
        /// Reads up to count samples (items, not frames) of the given element type into buffer and
        /// returns how many were read; 0 at the end of the file.
        /// </summary>
        public int Read(Array buffer, Type type, int count)
        {
            CheckOpen(buffer, count);
            long read;
            if (type == typeof(short))
            {
                read = NativeMethods.sf_read_short(_handle, (short[])buffer, count);
            }
            else if (type == typeof(int))
            {
                read = NativeMethods.sf_read_int(_handle, (int[])buffer, count);
            }
            else if (type == typeof(float))
            {
                read = NativeMethods.sf_read_float(_handle, (float[])buffer, count);
            }
            else if (type == typeof(double))
            {
                read = NativeMethods.sf_read_double(_handle, (double[])buffer, count);
            }
            else
            {
                throw new ArgumentException($"Samples of type [{type}] cannot be read", nameof(type));
            }

            if (read == 0 && NativeMethods.sf_error(_handle) != 0)
            {
                throw new SndFileException(NativeMethods.ErrorText(_handle));
            }
            return (int)read;
        }

        /// <summary>
        /// Writes the first count samples (items, not frames) of buffer; anything short of all of
        /// them throws with libsndfile's error text.
        /// </summary>
        public int Write(Array buffer, int count)
        {
            CheckOpen(buffer, count);
            long written;
            switch (buffer)
            {
                case short[] shorts:
                    written = NativeMethods.sf_write_short(_handle, shorts, count);
                    break;
                case int[] ints:
                    written = NativeMethods.sf_write_int(_handle, ints, count);
                    break;
                case float[] floats:
                    written = NativeMethods.sf_write_float(_handle, floats, count);
                    break;
                case double[] doubles:
                    written = NativeMethods.sf_write_double(_handle, doubles, count);
                    break;
                default:
                    throw new ArgumentException($"Samples of type [{buffer.GetType().GetElementType()}] cannot be written", nameof(buffer));
            }

            if (written != count)
            {
                throw new SndFileException(NativeMethods.ErrorText(_handle));
            }
            return (int)written;
        }

        /// <summary>
        /// Closes the sound file (a written file gets its final header here); the stream itself is
        /// left open for the caller.
        /// </summary>
        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                NativeMethods.sf_close(_handle);
                _handle = IntPtr.Zero;
            }
        }

        private void CheckOpen(Array buffer, int count)
        {
            if (_handle == IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(SndFile));
            }
            if (count < 0 || count > buffer.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
        }

        private long GetFileLength(IntPtr userData)
        {
            try
            {
                return _stream.Length;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        private long Seek(long offset, int whence, IntPtr userData)
        {
            try
            {
                var origin = whence == NativeMethods.SEEK_CUR ? SeekOrigin.Current : whence == NativeMethods.SEEK_END ? SeekOrigin.End : SeekOrigin.Begin;
                return _stream.Seek(offset, origin);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        private long Tell(IntPtr userData)
        {
            try
            {
                return _stream.Position;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        private long ReadBytes(IntPtr buffer, long count, IntPtr userData)
        {
            try
            {
                EnsureIoBuffer(count);
                long total = 0;
                int read;
                while (total < count && (read = _stream.Read(_ioBuffer, 0, (int)Math.Min(_ioBuffer.Length, count - total))) > 0)
                {
                    Marshal.Copy(_ioBuffer, 0, buffer + (int)total, read);
                    total += read;
                }
                return total;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private long WriteBytes(IntPtr buffer, long count, IntPtr userData)
        {
            try
            {
                EnsureIoBuffer(count);
                long total = 0;
                while (total < count)
                {
                    var chunk = (int)Math.Min(_ioBuffer.Length, count - total);
                    Marshal.Copy(buffer + (int)total, _ioBuffer, 0, chunk);
                    _stream.Write(_ioBuffer, 0, chunk);
                    total += chunk;
                }
                return total;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private void EnsureIoBuffer(long count)
        {
            var wanted = (int)Math.Min(count, 1 << 20);
            if (_ioBuffer.Length < wanted)
            {
                _ioBuffer = new byte[wanted];
            }
        }
    }
}
