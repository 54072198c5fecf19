/*
 * Adapts the M500 scanner interface to live calls. Each member forwards directly to the matching
 * M500Scanner.M500Dll static method, except LoadLibrary and SetDllDirectory, which P/Invoke
 * kernel32. Keeping these behind IM500Native lets callers be given another implementation.
 * UpdateStatus flattens the native status record into three out values.
 */
using System.Runtime.InteropServices;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Production implementation of <see cref="IM500Native"/> that delegates to the real
/// <see cref="M500Scanner.M500Dll"/> static class and the kernel32 SetDllDirectory call.
/// </summary>
internal sealed class DefaultM500Native : IM500Native
{
    /// <summary>
    /// CharSet.Unicode binds these to the wide-character kernel32 entry points. SetLastError lets
    /// callers read the Win32 error through Marshal.GetLastWin32Error after a false or zero result.
    /// </summary>
    private static class NativeMethods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetDllDirectory(string lpPathName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint LoadLibrary(string lpFileName);
    }

    public nint LoadLibrary(string libraryPath) => NativeMethods.LoadLibrary(libraryPath);

    public bool SetDllDirectory(string path) => NativeMethods.SetDllDirectory(path);

    public int Init(int arg) => M500Scanner.M500Dll.Init(arg);

    public int RegisterCallback(M500Scanner.M500Dll.AppDel callback) => M500Scanner.M500Dll.RegisterCallback(callback);

    public int LogIn(bool login) => M500Scanner.M500Dll.LogIn(login);

    public void ScanMode(int mode) => M500Scanner.M500Dll.ScanMode(mode);

    public int Close() => M500Scanner.M500Dll.Close();

    public int UseAssureId(int options) => M500Scanner.M500Dll.UseAssureId(options);

    public int IrEnhance(bool enable) => M500Scanner.M500Dll.IrEnhance(enable);

    public int UvEnhance(bool enable) => M500Scanner.M500Dll.UvEnhance(enable);

    public void SetIllumOpt(int options) => M500Scanner.M500Dll.SetIllumOpt(options);

    public void GuiScan() => M500Scanner.M500Dll.GuiScan();

    public void SetLogPath(string path) => M500Scanner.M500Dll.SetLogPath(path);

    /// <summary>
    /// Copies only the run, scan and sensor words out of the status record, and the record's
    /// wScnSte field feeds wScanState.
    /// </summary>
    public void UpdateStatus(out ushort wRunState, out ushort wScanState, out ushort wSensors)
    {
        M500Scanner.M500Dll.UpdateStatus(out var status);
        wRunState = status.wRunState;
        wScanState = status.wScnSte;
        wSensors = status.wSensors;
    }
}
