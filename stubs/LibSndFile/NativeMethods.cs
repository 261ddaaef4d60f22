// Stand-in for the LibSndFile .NET wrapper (outside code no package registry serves here).
// NativeMethods: the libsndfile C API (libsndfile.so.1) that the wrapper hands on to, with the
// file reached through libsndfile's virtual I/O so that any .NET Stream can be read or written.
using System;
using System.Runtime.InteropServices;

namespace LibSndFile
{
    internal static class NativeMethods
    {
        private const string Library = "libsndfile.so.1";

        internal const int SFM_READ = 0x10;
        internal const int SFM_WRITE = 0x20;

        internal const int SEEK_SET = 0;
        internal const int SEEK_CUR = 1;
        internal const int SEEK_END = 2;

        [StructLayout(LayoutKind.Sequential)]
        internal struct SF_INFO
        {
            public long frames;
            public int samplerate;
            public int channels;
            public int format;
            public int sections;
            public int seekable;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate long VioGetFileLength(IntPtr userData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate long VioSeek(long offset, int whence, IntPtr userData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate long VioRead(IntPtr buffer, long count, IntPtr userData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate long VioWrite(IntPtr buffer, long count, IntPtr userData);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate long VioTell(IntPtr userData);

        [StructLayout(LayoutKind.Sequential)]
        internal struct SF_VIRTUAL_IO
        {
            public VioGetFileLength get_filelen;
            public VioSeek seek;
            public VioRead read;
            public VioWrite write;
            public VioTell tell;
        }

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr sf_open_virtual(ref SF_VIRTUAL_IO sfvirtual, int mode, ref SF_INFO sfinfo, IntPtr userData);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sf_close(IntPtr sndfile);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr sf_strerror(IntPtr sndfile);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sf_error(IntPtr sndfile);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern long sf_read_short(IntPtr sndfile, [Out] short[] ptr, long items);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern long sf_read_int(IntPtr sndfile, [Out] int[] ptr, long items);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern long sf_read_float(IntPtr sndfile, [Out] float[] ptr, long items);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern long sf_read_double(IntPtr sndfile, [Out] double[] ptr, long items);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern long sf_write_short(IntPtr sndfile, short[] ptr, long items);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern long sf_write_int(IntPtr sndfile, int[] ptr, long items);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern long sf_write_float(IntPtr sndfile, float[] ptr, long items);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern long sf_write_double(IntPtr sndfile, double[] ptr, long items);

        internal static string ErrorText(IntPtr sndfile)
        {
            return Marshal.PtrToStringAnsi(sf_strerror(sndfile));
        }
    }
}
