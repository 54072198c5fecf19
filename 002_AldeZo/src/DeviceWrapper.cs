/*
 * Loads two native scanner libraries at runtime and exposes selected exports as typed delegate
 * fields. The constructor first looks for AviScanProcess.dll and LibWebFXScan.dll beside the
 * executing assembly. For each library that fails to load, it falls back to the InstallLocation
 * value of an uninstall registry key. Once a module handle exists, each export is looked up by
 * name and wrapped in a delegate; a module that never loads leaves its delegate fields null. The
 * finalizer frees both modules, so no delegate from this object may be called after it is
 * collected.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

[StructLayout(LayoutKind.Sequential)]
public class DeviceWrapper
{
    /// <summary>
    /// Each delegate type mirrors one native export; its calling convention and CharSet must match
    /// the native declaration, or arguments and the stack are misread at call time.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate ENUM_AVISP_STATUS AviSP_DeInit();

    /// <summary>
    /// CharSet.Unicode marshals szOCRToolPath as a UTF-16 string.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    public delegate ENUM_AVISP_STATUS AviSP_SetRecognizeTool(ENUM_AVISP_RECOGNIZE_TOOL enRecognizeTool, string szOCRToolPath);

    /// <summary>
    /// The device-info buffer travels as a raw pointer, so the caller allocates and marshals it,
    /// while the count is passed by reference and can be read back after the call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate ENUM_AVISP_STATUS AviSP_DiscoverDevices(IntPtr stDeviceInfoIn, ref Int32 nCountOut);

    /// <summary>
    /// The native side writes the new device handle into AviSPDevHndOut. The callback delegate must
    /// stay referenced by the caller for as long as native code may invoke it, because the garbage
    /// collector does not see the native copy.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate ENUM_AVISP_STATUS AviSP_OpenDevice(ref IntPtr AviSPDevHndOut, ref ST_DEVICE_INFO stDeviceInfoIn, [MarshalAs(UnmanagedType.FunctionPtr)]AVISP_EVENT_NOTIFY_CALLBACK lpfnEventNotifyCBIn, IntPtr pUserDefParamIn);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate ENUM_AVISP_STATUS AviSP_GetDeviceCapability(IntPtr AviSPDevHndIn, ref ST_DEVICE_CAPABILITY stDeviceCapOut, ref ST_DEVICE_EXT_CAPABILITY stDeviceExtCapOut, ref ST_TWAIN_CAPABILITY stTwainCapOut, ref ST_BUTTON_TYPE stButtonType);

    /// <summary>
    /// The handle is passed by reference, so the native side can update the caller's variable.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate ENUM_AVISP_STATUS AviSP_CloseDevice(ref IntPtr AviSPDevHndOut);

    /// <summary>
    /// Scan properties arrive as a raw pointer, and the same lifetime rule as in OpenDevice applies
    /// to the notify callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate ENUM_AVISP_STATUS AviSP_SetScanProperty(IntPtr AviSPDevHndIn, IntPtr pstScanProrityIn, [MarshalAs(UnmanagedType.FunctionPtr)]AVISP_NOTIFY_CALLBACK lpfnNotifyCBIn, IntPtr pUserDefParamIn);

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    public delegate ENUM_AVISP_STATUS AviSP_ReadImageAndIPProcess(IntPtr AviSPDevHndIn, string szImagePathIn);

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    public delegate ENUM_AVISP_STATUS AviSP_InitEX(ENUM_AVISP_INIT_MODE enModeIn, ref ST_LOGIN_INFO pstLoginInfoIn, string szAPName);

    public static object ENUM_AVIIP_IMG_FORMAT { get; internal set; }

    /// <summary>
    /// Each ref byte parameter marshals as a pointer to a single byte in managed memory.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    public delegate ENUM_LIBWFX_ERRCODE LibWFX_GetProductNameDat(ref byte BProductName, ref byte BID, ref byte BModule);

    //av capture callback function point
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate EVENT_RETID AVISP_EVENT_NOTIFY_CALLBACK(EVENT_ID_EX iEvent, Int32 iParam, IntPtr cbParam);

    /// <summary>
    /// This callback is Cdecl while the event callback is StdCall; on 32-bit processes a mismatch
    /// with the native caller corrupts the stack.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void AVISP_SCAN_STATUS_CALLBACK(AVISCANAPI_STATUS_CODE cbCode, IntPtr cbData, IntPtr cbParam);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate void AVISP_IMAGEWRAPPER_CALLBACK(IntPtr pExceptionCBParam, ENUM_AVIWRAPPERIP_EXCEPTION_CODE enExcCodeOut, ref ENUM_AVIWRAPPERIP_EXC_OPT enExcOpIn, IntPtr pParam1Out, IntPtr pParam2Out, IntPtr pResultConfig);

    // message callback function point
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate void AVISP_NOTIFY_CALLBACK(IntPtr hSPDevHndOut, ENUM_AVISP_NOTIFY_CODE enNotifyCodeOut, ENUM_AVIIP_EXCEPTION_CODE enExcCodeOut, ref ENUM_AVIIP_EXC_OPT enExcOpIn,
        string pImageDefParam1Out, string pImageDefParam2Out, IntPtr pUserDefParamOut, IntPtr pNewImgAttr1Out, IntPtr pNewImgAttr2Out, ENUM_AVIWRAPPERIP_PREVIEW_EXC_OPT enExcPreviewOut, IntPtr pResultConfig);

    /// <summary>
    /// These Win32 calls let the constructor bind exports by name at runtime instead of through
    /// static imports of the scanner libraries.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern IntPtr LoadLibrary(string dllToLoad);

    [DllImport("kernel32.dll")]
    public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

    [DllImport("kernel32.dll")]
    public static extern bool FreeLibrary(IntPtr hModule);

    /// <summary>
    /// Each field stays null until the constructor binds it, and stays null if its module did not
    /// load.
    /// </summary>
    public AviSP_DeInit fnAviSP_DeInit;
    public AviSP_SetRecognizeTool fnAviSP_SetRecognizeTool;
    public AviSP_DiscoverDevices fnAviSP_DiscoverDevices;
    public AviSP_OpenDevice fnAviSP_OpenDevice;
    public AviSP_GetDeviceCapability fnAviSP_GetDeviceCapability;
    public AviSP_CloseDevice fnAviSP_CloseDevice;
    public AviSP_SetScanProperty fnAviSP_SetScanProperty;
    public AviSP_ReadImageAndIPProcess fnAviSP_ReadImageAndIPProcess;
    public AviSP_InitEX fnAviSP_InitEX;
    public LibWFX_GetProductNameDat fnLibWFX_GetProductNameDat;

    /// <summary>
    /// A zero handle means the module is not loaded; the finalizer frees only non-zero handles.
    /// </summary>
    public IntPtr m_hModule = IntPtr.Zero;
    public IntPtr m_hLibModule = IntPtr.Zero;
    public DeviceWrapper()
    {   
        // The assembly's own directory is the first place searched for both libraries.
        string curPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
        curPath = Path.GetDirectoryName(curPath);

        string curPathDLLWebFXScan = Path.Combine(curPath, "LibWebFXScan.dll");
        curPath = Path.Combine(curPath, "AviScanProcess.dll");
        // LoadLibrary signals failure by returning IntPtr.Zero rather than throwing, which the
        // fallback checks below rely on.
        m_hModule = LoadLibrary(curPath);
        m_hLibModule = LoadLibrary(curPathDLLWebFXScan);

        if (m_hModule == IntPtr.Zero)
        {
            if (Environment.Is64BitOperatingSystem)
            {
                // Registry.GetValue returns the "" default when the value is absent and null when
                // the key is absent; the IsNullOrEmpty check below covers both. Both branches read
                // the same key.
                curPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{E96A9957-0A5A-40C3-8358-75A3FA6D9CC7}_is1",
                        "InstallLocation", "");
            }
            else
            {
                curPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{E96A9957-0A5A-40C3-8358-75A3FA6D9CC7}_is1",
                                        "InstallLocation", "");
            }
            if (!string.IsNullOrEmpty(curPath))
            {
            // This changes the process-wide current directory and leaves it changed; when both
            // fallbacks run, the second library's directory is the one that remains.
            Directory.SetCurrentDirectory(curPath);
            // With InstallLocation "C:\App\" the file name is appended directly; with "C:\App" a
            // backslash is inserted first, giving the same full path either way.
            if (curPath.LastIndexOf('\\') == curPath.Length - 1)
            {
                curPath = curPath + "AviScanProcess.dll";
            }
            else
            {
                curPath = curPath + "\\AviScanProcess.dll";
            }

            m_hModule = LoadLibrary(curPath);
            }
        }


        // Same fallback as above, using a different uninstall key for the second library.
        if (m_hLibModule == IntPtr.Zero)
        {
            if (Environment.Is64BitOperatingSystem)
            {
                curPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{02232A38-5FF5-47F3-A3C9-268F4588BEE8}_is1",
                "InstallLocation", "");
            }
            else
            {
                curPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{02232A38-5FF5-47F3-A3C9-268F4588BEE8}_is1",
                  "InstallLocation", "");
            }
            if (!string.IsNullOrEmpty(curPath))
            {
            Directory.SetCurrentDirectory(curPath);
            if (curPath.LastIndexOf('\\') == curPath.Length - 1)
            {
                curPath = curPath + "LibWebFXScan.dll";
            }
            else
            {
                curPath = curPath + "\\LibWebFXScan.dll";
            }

            m_hLibModule = LoadLibrary(curPath);
            }
        }


        // Binding happens only for a loaded module, so callers must check the delegate fields for
        // null.
        if (m_hModule != IntPtr.Zero)
        {

            // GetProcAddress returns zero for a missing export, and GetDelegateForFunctionPointer
            // then throws. That exception aborts the constructor and leaves the remaining fields
            // null.
            IntPtr fptr = GetProcAddress(m_hModule, "AviSP_DeInit");
            fnAviSP_DeInit = (AviSP_DeInit)Marshal.GetDelegateForFunctionPointer(fptr, typeof(AviSP_DeInit));

            fptr = GetProcAddress(m_hModule, "AviSP_SetRecognizeTool");
            fnAviSP_SetRecognizeTool = (AviSP_SetRecognizeTool)Marshal.GetDelegateForFunctionPointer(fptr, typeof(AviSP_SetRecognizeTool));

            fptr = GetProcAddress(m_hModule, "AviSP_DiscoverDevices");
            fnAviSP_DiscoverDevices = (AviSP_DiscoverDevices)Marshal.GetDelegateForFunctionPointer(fptr, typeof(AviSP_DiscoverDevices));

            fptr = GetProcAddress(m_hModule, "AviSP_OpenDevice");
            fnAviSP_OpenDevice = (AviSP_OpenDevice)Marshal.GetDelegateForFunctionPointer(fptr, typeof(AviSP_OpenDevice));

            fptr = GetProcAddress(m_hModule, "AviSP_GetDeviceCapability");
            fnAviSP_GetDeviceCapability = (AviSP_GetDeviceCapability)Marshal.GetDelegateForFunctionPointer(fptr, typeof(AviSP_GetDeviceCapability));

            fptr = GetProcAddress(m_hModule, "AviSP_CloseDevice");
            fnAviSP_CloseDevice = (AviSP_CloseDevice)Marshal.GetDelegateForFunctionPointer(fptr, typeof(AviSP_CloseDevice));

            fptr = GetProcAddress(m_hModule, "AviSP_SetScanProperty");
            fnAviSP_SetScanProperty = (AviSP_SetScanProperty)Marshal.GetDelegateForFunctionPointer(fptr, typeof(AviSP_SetScanProperty));

            fptr = GetProcAddress(m_hModule, "AviSP_ReadImageAndIPProcess");
            fnAviSP_ReadImageAndIPProcess = (AviSP_ReadImageAndIPProcess)Marshal.GetDelegateForFunctionPointer(fptr, typeof(AviSP_ReadImageAndIPProcess));

            fptr = GetProcAddress(m_hModule, "AviSP_InitEX");
            fnAviSP_InitEX = (AviSP_InitEX)Marshal.GetDelegateForFunctionPointer(fptr, typeof(AviSP_InitEX));

        }

        // Only one export is bound from the second library.
        if (m_hLibModule != IntPtr.Zero)
        {
            IntPtr fptr = GetProcAddress(m_hLibModule, "LibWFX_GetProductNameDat");
            fnLibWFX_GetProductNameDat = (LibWFX_GetProductNameDat)Marshal.GetDelegateForFunctionPointer(fptr, typeof(LibWFX_GetProductNameDat));

        }

    }

    /// <summary>
    /// Runs on the finalizer thread at an unpredictable time; there is no Dispose path, so the
    /// modules stay loaded until collection.
    /// </summary>
    ~DeviceWrapper()
    {
        if (m_hModule != IntPtr.Zero)
        {
            FreeLibrary(m_hModule);
        }

        if (m_hLibModule != IntPtr.Zero)
        {
            FreeLibrary(m_hLibModule);
        }
    }

}
