namespace QuaroTro.Bridge.Edge.Core.Scanning;

/// <summary>
/// libwfx error codes returned by the LIBWFX API.
/// </summary>
public enum LibWfxErrCode
{
    /// <summary>
    /// Negative so it can never collide with a device status; a poll that returns it is not a
    /// failure and should be retried.
    /// </summary>
    TransientPollNoData = -199, // poll found no data yet; keep polling
    Success = 0,
    Fail = 1,
    NoInit = 2,                 // InitEx must be called first
    NotYetOpenDevice = 3,
    DeviceAlreadyOpen = 4,
    InvalidSource = 5,
    PaperNotReady = 16,         // no document in the sheet-feeder
    Disconnect = 18,            // USB disconnected
    CameraIdle = 20,
    InvalidCertificate = 23,
    CoverOpened = 27,
    CertificateExpired = 28,
    AlreadyInit = 29,

    NoAviOcr = 1001,
    NoDocOcr = 1002,
    NoOcr = 1003,
    NoDevices = 1004,
    NoDeviceName = 1005,
    NoSource = 1006,
    CommandKeyMismatch = 1009,
    // Aliases of the values above.
    NoDocument = 16,        // alias of PaperNotReady — no paper fed
    LicenseExpired = 28,    // alias of CertificateExpired
    LicenseRequired = 23,   // alias of InvalidCertificate
    Timeout = 1012,
    ServerOccupied = 1013, // scanner in use by another app
    SpecificApOpening = 1014,
    ParmValueMismatch = 1015,
    InvalidFileFormat = 1016,

    DeviceNotFound = 1004, // alias of NoDevices
    BrokerNotRunning = 1013, // alias of ServerOccupied
    InvalidParameter = 1015, // alias of ParmValueMismatch
    GeneralFailure = 1, // alias of Fail
}

/// <summary>
/// Mode passed to InitEx.
/// </summary>
public enum LibWfxInitMode
{
    /// <summary>
    /// Values are cast to the int mode flags sent to the worker, so they must stay in step with
    /// what InitEx accepts.
    /// </summary>
    Normal = 0,
    NoOcr = 1,
}

/// <summary>
/// Callback delegate signature: void cb(int eventCode, int param, IntPtr userDef), stdcall.
/// </summary>
[System.Runtime.InteropServices.UnmanagedFunctionPointer(
    System.Runtime.InteropServices.CallingConvention.StdCall)]
public delegate void LibWfxEventCallback(int eventCode, int param, nint userDef);

/// <summary>
/// Method names exchanged with the worker process.
/// </summary>
public enum BelmezaWorkerMethod
{
    /// <summary>
    /// Member names are the method names sent to the worker; renaming one breaks the exchange with
    /// it.
    /// </summary>
    SetDllDirectory,    // string path
    PreloadLibrary,     // string fullPath
    InitEx,             // int modeFlags
    SetProperty,        // string jsonCmd
    SynchronizeScan,    // string jsonCmd
    Release,
    Calibrate,
}
