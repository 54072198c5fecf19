using System.Runtime.InteropServices;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Every native M500 call goes through this interface, so a fake can stand in for the DLL.
/// </summary>
internal interface IM500Native
{
    nint LoadLibrary(string libraryPath);
    bool SetDllDirectory(string path);
    int Init(int arg);
    int RegisterCallback(M500Scanner.M500Dll.AppDel callback);
    int LogIn(bool login);
    void ScanMode(int mode);
    int Close();
    int UseAssureId(int options);
    int IrEnhance(bool enable);
    int UvEnhance(bool enable);
    void SetIllumOpt(int options);
    void SetLogPath(string path);
    /// <summary>
    /// Status comes back through three out values, not a return code.
    /// </summary>
    void UpdateStatus(out ushort wRunState, out ushort wScanState, out ushort wSensors);
}
