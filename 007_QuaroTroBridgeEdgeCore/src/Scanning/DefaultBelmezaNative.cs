/*
 * Serves as the in-process implementation of the scanning seam: each public method forwards to one
 * native export and casts its integer return code to the SDK error-code enum. The Unicode string
 * arguments are passed as UTF-16, and SynchronizeScan gathers its four native output pointers into
 * one managed result through MarshalString.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Default in-process implementation of <see cref="IBelmezaNative"/>, calling the
/// <c>LibWebFXScan.dll</c> exports through P/Invoke.
///
/// <see cref="PreloadLibrary"/> loads the DLL from an explicit absolute path with
/// <see cref="NativeLibrary.TryLoad(string,out IntPtr)"/>; the P/Invoke calls by module base name
/// then reuse the module already loaded in the process. The handle is never freed.
/// </summary>
internal sealed class DefaultBelmezaNative : IBelmezaNative
{
    private const string LibWfxDllName = "LibWebFXScan.dll";

    public bool SetDllDirectory(string path) => NativeMethods.SetDllDirectory(path);

    public bool PreloadLibrary(string fullPath)
    {
        // A null, empty or whitespace-only path returns false without attempting any load.
        if (string.IsNullOrWhiteSpace(fullPath))
            return false;

        try
        {
            // The handle is discarded because later calls bind to the loaded module by its base
            // name, and the catch folds any exception into false so callers only check one bool.
            return NativeLibrary.TryLoad(fullPath, out _);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public LibWfxErrCode InitEx(LibWfxInitMode mode)
        => (LibWfxErrCode) NativeMethods.LibWFX_InitEx((int) mode);

    public LibWfxErrCode SetProperty(string jsonCmd, LibWfxEventCallback callback, nint userDef)
        => (LibWfxErrCode) NativeMethods.LibWFX_SetProperty(jsonCmd, callback, userDef);

    public BelmezaSyncScanResult SynchronizeScan(string jsonCmd)
    {
        var rc = NativeMethods.LibWFX_SynchronizeScan(
            jsonCmd,
            out var pScanList,
            out var pOcrList,
            out var pExceptionRet,
            out var pEventRet);

        // The return code is kept as given, even when it reports an error, and each pointer is
        // converted regardless of it.
        return new BelmezaSyncScanResult(
            (LibWfxErrCode) rc,
            MarshalString(pScanList),
            MarshalString(pOcrList),
            MarshalString(pExceptionRet),
            MarshalString(pEventRet));
    }

    public void Release() => NativeMethods.LibWFX_DeInit();

    public LibWfxErrCode Calibrate() => (LibWfxErrCode) NativeMethods.LibWFX_Calibrate();

    /// <summary>
    /// A non-zero pointer is read as a null-terminated UTF-16 string; a zero pointer yields an
    /// empty string, so this never returns null despite its nullable type.
    /// </summary>
    private static string? MarshalString(nint ptr)
        => ptr != IntPtr.Zero ? Marshal.PtrToStringUni(ptr) ?? string.Empty : string.Empty;

    private static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SetDllDirectory(string lpPathName);

        [DllImport(LibWfxDllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int LibWFX_InitEx(int enInitMode);

        /// <summary>
        /// CharSet.Unicode marshals the JSON command as a wide string, and the callback delegate is
        /// passed as a function pointer.
        /// </summary>
        [DllImport(LibWfxDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int LibWFX_SetProperty(
            string szRequestCmdIn,
            [MarshalAs(UnmanagedType.FunctionPtr)] LibWfxEventCallback pfnLibWFXEVENTCBIn,
            nint pUserDefIn);

        [DllImport(LibWfxDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int LibWFX_SynchronizeScan(
            string szRequestCmdIn,
            out nint szScanImageList,
            out nint szOCRResultList,
            out nint szExceptionRet,
            out nint szEventRet);

        [DllImport(LibWfxDllName, CallingConvention = CallingConvention.StdCall)]
        public static extern void LibWFX_DeInit();

        [DllImport(LibWfxDllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int LibWFX_Calibrate();
    }
}
