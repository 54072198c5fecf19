// Part of the Emgu.CV stand-in: loads OpenCvSharp's native library under Mono on Linux. That library
// carries its own copies of libjpeg, libpng, leptonica, tesseract, OpenSSL and more, all exported, and
// Mono opens native libraries into the global symbol scope. Without this, OpenCV and the system
// libraries (libgdiplus for System.Drawing, libtesseract, leptonica) would bind each other's functions
// and crash.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Emgu.CV
{
    internal static class NativeLoader
    {
        private const int RtldNow = 2;
        private const int RtldDeepBind = 8;
        private const int RtldGlobal = 0x100;

        /// <summary>System libraries that share symbol names with OpenCV's copies; absent ones are skipped.</summary>
        private static readonly string[] SystemLibraries = { "libgdiplus.so.0", "liblept.so.5", "libtesseract.so.5" };
        private const string LibraryName = "libOpenCvSharpExtern.so";

        private static readonly object Gate = new();
        private static bool _done;

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        /// <summary>
        /// Opens and binds the system libraries first, so they come before OpenCV in the global scope,
        /// then OpenCV's library with deep binding, so it resolves to its own copies first.
        /// </summary>
        internal static void EnsureLoaded()
        {
            lock (Gate)
            {
                if (_done || Environment.OSVersion.Platform != PlatformID.Unix)
                {
                    _done = true;
                    return;
                }
                _done = true;
                foreach (var library in SystemLibraries)
                {
                    dlopen(library, RtldNow | RtldGlobal);
                }

                foreach (var dir in new[] { Path.GetDirectoryName(typeof(NativeLoader).Assembly.Location), AppDomain.CurrentDomain.BaseDirectory })
                {
                    var path = Path.Combine(dir ?? string.Empty, LibraryName);
                    if (File.Exists(path) && dlopen(path, RtldNow | RtldDeepBind) != IntPtr.Zero)
                    {
                        return;
                    }
                }
            }
        }
    }
}
