namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>Thrown for any wfx/RPC/process-level failure of the worker.</summary>
internal sealed class BelmezaWorkerException : Exception
{
    /// <summary>
    /// Used for SDK, RPC and process failures alike, so the message is the only thing that tells
    /// them apart.
    /// </summary>
    public BelmezaWorkerException(string message) : base(message) { }
    /// <summary>
    /// Keeps the underlying pipe or process exception as the inner exception so its cause and stack
    /// survive rethrow.
    /// </summary>
    public BelmezaWorkerException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Abstraction over the libwfx SDK.
/// </summary>
internal interface IBelmezaNative
{
    /// <summary>SetDllDirectory wrapper - tells the OS where the libwfx DLLs live.</summary>
    bool SetDllDirectory(string path);

    /// <summary>LoadLibrary wrapper - preload the libwfx DLL before InitEx.</summary>
    bool PreloadLibrary(string fullPath);

    /// <summary>LIBWFXInitEx with the given mode.</summary>
    LibWfxErrCode InitEx(LibWfxInitMode mode);

    /// <summary>LIBWFXSetProperty with a callback.</summary>
    LibWfxErrCode SetProperty(string jsonCmd, LibWfxEventCallback callback, nint userDef);

    /// <summary>
    /// Synchronous scan; the status text is in <see cref="BelmezaSyncScanResult.RawJson"/>.
    /// </summary>
    BelmezaSyncScanResult SynchronizeScan(string jsonCmd);

    /// <summary>LIBWFXRelease().</summary>
    void Release();

    /// <summary>Device calibration.</summary>
    LibWfxErrCode Calibrate();
}
