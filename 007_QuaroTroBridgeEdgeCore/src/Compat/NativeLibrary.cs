// Compat: System.Runtime.InteropServices.NativeLibrary for .NET Framework 4.8 (arrived in
// .NET Core 3.0), over kernel32 LoadLibrary (mapped to dlopen under Mono).
namespace System.Runtime.InteropServices;

public static class NativeLibrary
{
    public static bool TryLoad(string libraryPath, out IntPtr handle)
    {
        try
        {
            handle = LoadLibrary(libraryPath);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            handle = IntPtr.Zero;
        }
        return handle != IntPtr.Zero;
    }

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadLibrary(string lpFileName);
}
