using System;

namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// Captures the four out-parameters of <see cref="IBelmezaNative.SynchronizeScan"/> plus the
/// synchronous return code as a single value, so the seam is fully mockable without P/Invoke.
/// </summary>
internal readonly record struct BelmezaSyncScanResult(
    LibWfxErrCode Rc,
    string? ScanImageList,
    string? OcrResultList,
    string? ExceptionRet,
    string? EventRet);

/// <summary>
/// Narrow seam over the unmanaged Belmeza <c>LibWebFXScan.dll</c> LibWFX SDK so the scanner
/// logic is unit-testable without ever loading the real DLL.
///
/// Every method is a thin pass-through to the corresponding <c>LibWFX_*</c> export (or, for the
/// out-of-process implementation, to a worker process that makes that call).
/// </summary>
internal interface IBelmezaNative
{
    /// <summary>Pins the DLL search directory (kernel32!SetDllDirectoryW). Must run before preload.</summary>
    bool SetDllDirectory(string path);

    /// <summary>
    /// Eagerly loads the DLL at its absolute path via <c>NativeLibrary.TryLoad</c>. Returns true
    /// on success.
    /// </summary>
    bool PreloadLibrary(string fullPath);

    /// <summary>
    /// Returns the SDK's own status code; callers are expected to check it rather than rely on an
    /// exception.
    /// </summary>
    LibWfxErrCode InitEx(LibWfxInitMode mode);

    /// <summary>
    /// The callback and userDef only reach the SDK in-process; the out-of-process implementation
    /// does not forward them.
    /// </summary>
    LibWfxErrCode SetProperty(string jsonCmd, LibWfxEventCallback callback, nint userDef);

    /// <summary>
    /// Every field in the result comes back together, so one call yields the code and all four
    /// strings at once.
    /// </summary>
    BelmezaSyncScanResult SynchronizeScan(string jsonCmd);

    /// <summary>
    /// In the out-of-process implementation this also shuts the worker down, so the next call
    /// starts a new one.
    /// </summary>
    void Release();

    LibWfxErrCode Calibrate();
}
