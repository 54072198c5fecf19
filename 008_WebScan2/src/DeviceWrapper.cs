using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WebScan2
{
    /// <summary>
    /// Loads LibWebFXScan.dll, from the program folder or else from the SDK's install folder, and
    /// binds each m_pfnLibWFX_X field to the library's export LibWFX_X. Strings are UTF-16.
    /// </summary>
    public class DeviceWrapper
    {
        /// <summary>
        /// These are the library's own numeric codes, so the values must stay as they are.
        /// </summary>
        public enum ENUM_LIBWFX_ERRCODE
        {
            LIBWFX_ERRCODE_SUCCESS = 0,
            LIBWFX_ERRCODE_FAIL = 1,
            LIBWFX_ERRCODE_NO_SOURCE = 1006,
            LIBWFX_ERRCODE_COMMAND_KEY_MISMATCH = 1009,
            LIBWFX_ERRCODE_TIMEOUT = 1012,
            LIBWFX_ERRCODE_PARM_VALUE_MISMATCH = 1015,
            LIBWFX_ERRCODE_FORMAT_NOT_SUPPORT = 1016,
            LIBWFX_ERRCODE_FILE_NOT_EXIST = 1017,
            LIBWFX_ERRCODE_OCR_TOOL_NOT_SUPPORT = 1018,
        }

        /// <summary>
        /// Values follow declaration order from 0, so PAPER_DETECTED is 1 and UVSECURITY_DETECTED
        /// is 6. Reordering the members changes what the library's codes mean.
        /// </summary>
        public enum ENUM_LIBWFX_EVENT_CODE
        {
            LIBWFX_EVENT_NO_EVENT = 0,
            LIBWFX_EVENT_PAPER_DETECTED,
            LIBWFX_EVENT_NO_PAPER,
            LIBWFX_EVENT_SCAN_PROGRESS,
            LIBWFX_EVENT_WARMUP_COUNTDOWN,
            LIBWFX_EVENT_BUTTON_DETECTED,
            LIBWFX_EVENT_UVSECURITY_DETECTED,
        }

        /// <summary>
        /// Implicit values 0 to 3 must match the library's notify codes, so keep this order.
        /// </summary>
        public enum ENUM_LIBWFX_NOTIFY_CODE
        {
            LIBWFX_NOTIFY_IMAGE_DONE = 0,
            LIBWFX_NOTIFY_END,
            LIBWFX_NOTIFY_EXCEPTION,
            LIBWFX_NOTIFY_SHOWPATHONLY,
        }

        public enum ENUM_LIBWFX_EXCEPTION_CODE
        {
            /// <summary>
            /// An EXCEPTION notification carries one of these codes in pParam1.
            /// </summary>
            LIBWFX_EXC_PDF_SAVE_FINSIHED = 1,
            LIBWFX_EXC_TIFF_SAVE_FINSIHED = 2,
        }

        public enum ENUM_LIBWFX_INIT_MODE
        {
            LIBWFX_INIT_MODE_NORMAL = 0,
            LIBWFX_INIT_MODE_NOOCR = 1,
        }

        public enum ENUM_LIBWFX_INTERFACE
        {
            LIBWFX_INTERFACE_SDK = 0,
        }

        public enum ENUM_LIBWFX_EJECT_DIRECTION
        {
            LIBWFX_EJECT_FORWARDING = 0,
            LIBWFX_EJECT_BACKWARDING = 1,
        }

        /// <summary>
        /// Declared without members, this enum only carries whatever int the library passes across.
        /// </summary>
        public enum ENUM_LIBWFX_SOURCETYPE { }

        public enum ENUM_PERMISSION_DATA_TYPE { }

        /// <summary>
        /// StdCall must match the library's convention. A delegate handed over as a callback must
        /// stay referenced for as long as the library may call it, or the garbage collector can
        /// reclaim it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void LIBWFXEVENTCB(ENUM_LIBWFX_EVENT_CODE enEventCode, int nParam, IntPtr pUserDef);

        /// <summary>
        /// On IMAGE_DONE pParam1 is the image path and pParam2 the recognised data; on EXCEPTION
        /// pParam1 is the exception code and pParam2 its text.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void LIBWFXCB(ENUM_LIBWFX_NOTIFY_CODE enNotifyCode, IntPtr pUserDef, IntPtr pParam1, IntPtr pParam2);

        /// <summary>
        /// The two init fields, m_pfnLibWFX_Init2 and m_pfnLibWFX_Init_NonUI, share this signature.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_Init(ENUM_LIBWFX_INIT_MODE enInitMode, ENUM_LIBWFX_INTERFACE enInterface);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_Call();
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_String(string szText);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_GetDeviesListWithSerial(out IntPtr pIPaddrList, out IntPtr pDeviceList);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_SetProperty(string szCommand, LIBWFXEVENTCB pfnEventCB, IntPtr pUserDef);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_GetLastErrorCode(ENUM_LIBWFX_ERRCODE enErrCode, IntPtr szErrMsg);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_StartScan(LIBWFXCB pfnNotifyCB, IntPtr pUserDef);
        /// <summary>
        /// Results come back as native pointers, not managed strings, and need a UTF-16 conversion
        /// to read.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_SynchronizeScan(string szCommand, out IntPtr szScanImageList, out IntPtr szOCRResultList, out IntPtr pDeviceList, out IntPtr szExceptionRet, out IntPtr szEventRet, out IntPtr pszJsonUserDef);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_ECOControl(out uint nTime, int nSet);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_EjectPaperControl(ENUM_LIBWFX_EJECT_DIRECTION enDirection);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_GetPaperStatus(out ENUM_LIBWFX_EVENT_CODE enEventCode);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_GetFilePath(string szFileName, out IntPtr szFilePath);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_AsynchronizeReadImage(string szFilePath, LIBWFXCB pfnNotifyCB, IntPtr pUserDef);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_SynchronizeReadImage(string szCommand, string szFilePath, out IntPtr szScanImageList, out IntPtr szOCRResultList, out IntPtr szExceptionRet);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate bool LibWFX_IsWindowExist(string szWindowName);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_GetServerIPs(out IntPtr szIPList, ENUM_LIBWFX_INTERFACE enInterface);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_GetFileList(out IntPtr szFileList);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_GetCertificatePermission(out IntPtr szPermission, ENUM_PERMISSION_DATA_TYPE enDataType);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate ENUM_LIBWFX_ERRCODE LibWFX_GetDeviceCapability(string szDeviceName, out ENUM_LIBWFX_SOURCETYPE enSourceType, out bool bDuplex, out bool bJpegTransfer, out int nDPI, out int nMaxPaperSizeX, out int nMaxPaperSizeY, out bool bLongPaperSupport);

        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// Export names are looked up as byte strings; GetProcAddress has no wide form.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        /// <summary>
        /// Each field is bound by name: the text after "m_pfn" must equal the export exactly. A
        /// field stays null when that export is absent.
        /// </summary>
        public LibWFX_Init m_pfnLibWFX_Init2;
        public LibWFX_Init m_pfnLibWFX_Init_NonUI;
        public LibWFX_Call m_pfnLibWFX_DeInit;
        public LibWFX_Call m_pfnLibWFX_CloseDevice;
        public LibWFX_Call m_pfnLibWFX_Calibrate;
        public LibWFX_Call m_pfnLibWFX_RecycleSaveFolder;
        public LibWFX_Call m_pfnLibWFX_StopScan;
        public LibWFX_Call m_pfnLibWFX_PauseScan;
        public LibWFX_Call m_pfnLibWFX_ResumeScan;
        public LibWFX_String m_pfnLibWFX_MergeToPdf;
        public LibWFX_String m_pfnLibWFX_SetServerIPs;
        public LibWFX_String m_pfnLibWFX_WriteAPLog;
        /// <summary>
        /// This name is spelled as the export is; renaming the field leaves it unbound.
        /// </summary>
        public LibWFX_GetDeviesListWithSerial m_pfnLibWFX_GetDeviesListWithSerial;
        public LibWFX_SetProperty m_pfnLibWFX_SetProperty;
        public LibWFX_GetLastErrorCode m_pfnLibWFX_GetLastErrorCode;
        public LibWFX_StartScan m_pfnLibWFX_StartScan;
        public LibWFX_SynchronizeScan m_pfnLibWFX_SynchronizeScan;
        public LibWFX_ECOControl m_pfnLibWFX_ECOControl;
        public LibWFX_EjectPaperControl m_pfnLibWFX_EjectPaperControl;
        public LibWFX_GetPaperStatus m_pfnLibWFX_GetPaperStatus;
        public LibWFX_GetFilePath m_pfnLibWFX_GetFilePath;
        public LibWFX_AsynchronizeReadImage m_pfnLibWFX_AsynchronizeReadImage;
        public LibWFX_SynchronizeReadImage m_pfnLibWFX_SynchronizeReadImage;
        public LibWFX_IsWindowExist m_pfnLibWFX_IsWindowExist;
        public LibWFX_GetServerIPs m_pfnLibWFX_GetServerIPs;
        public LibWFX_GetFileList m_pfnLibWFX_GetFileList;
        public LibWFX_GetCertificatePermission m_pfnLibWFX_GetCertificatePermission;
        public LibWFX_GetDeviceCapability m_pfnLibWFX_GetDeviceCapability;

        /// <summary>
        /// Zero when the library could not be loaded; the m_pfn fields then stay null.
        /// </summary>
        public IntPtr hLibModule = IntPtr.Zero;
        /// <summary>
        /// The folder the library was loaded from, ending with a separator.
        /// </summary>
        public string m_szSdkInstallPath;
        public string REGISTER_EXENAME = "LicenseRegister.exe";

        public DeviceWrapper()
        {
            // The first attempt is the folder of this assembly, with one trailing separator added.
            m_szSdkInstallPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
            hLibModule = LoadLibrary(m_szSdkInstallPath + "LibWebFXScan.dll");
            if (hLibModule == IntPtr.Zero)
            {
                // The fallback is the folder recorded in the SDK installer's uninstall entry. A
                // missing key or value yields null here.
                string szInstall = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{02232A38-5FF5-47F3-A3C9-268F4588BEE8}_is1",
                    "InstallLocation", null) as string;
                if (string.IsNullOrEmpty(szInstall))
                {
                    // Nothing is bound: hLibModule stays zero and every m_pfn field stays null.
                    return;
                }
                // Trims before appending, so "C:\SDK\" and "C:\SDK" both become "C:\SDK\".
                m_szSdkInstallPath = szInstall.TrimEnd('\\') + "\\";
                hLibModule = LoadLibrary(m_szSdkInstallPath + "LibWebFXScan.dll");
            }
            if (hLibModule == IntPtr.Zero)
            {
                return;
            }
            // GetFields() returns only public fields. Only those named m_pfn... are looked up;
            // hLibModule, m_szSdkInstallPath and REGISTER_EXENAME are skipped.
            foreach (FieldInfo field in GetType().GetFields())
            {
                // Substring(5) drops the "m_pfn" prefix, so m_pfnLibWFX_StopScan binds to
                // "LibWFX_StopScan".
                IntPtr fptr = field.Name.StartsWith("m_pfn") ? GetProcAddress(hLibModule, field.Name.Substring(5)) : IntPtr.Zero;
                // An export the library lacks leaves its field null, so callers must check before
                // invoking.
                if (fptr != IntPtr.Zero)
                {
                    // The field's delegate type sets the signature and calling convention. A
                    // declaration that does not match the export corrupts the call.
                    field.SetValue(this, Marshal.GetDelegateForFunctionPointer(fptr, field.FieldType));
                }
            }
        }
    }
}
