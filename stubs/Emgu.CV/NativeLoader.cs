// Part of the Emgu.CV stand-in: loads OpenCvSharp's native library under Mono on Linux so that it
// keeps its own statically linked libjpeg. The library exports those jpeg_* symbols, and Mono opens
// native libraries into the global scope, so without this OpenCV and libgdiplus (System.Drawing,
// linked to the system libjpeg) would bind each other's JPEG functions and crash.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Emgu.CV
{
    internal static class NativeLoader
    {
        private const int RtldNow = 2;
        private const int RtldDeepBind = 8;
        private const string LibraryName = "libOpenCvSharpExtern.so";

        private static readonly object Gate = new();
        private static bool _done;

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        /// <summary>
        /// Opens libgdiplus first (so its JPEG symbols come first in the global scope), then OpenCV's
        /// library with deep binding (so it resolves to its own first).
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
                using (new System.Drawing.Bitmap(1, 1))
                {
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
