// Drives a scanner through DeviceWrapper: load the SDK libraries, initialise, find and open the
// first device, read its capabilities, scan one sheet in colour at 200 dpi, process the scanned
// file once more, then close.
using System;
using System.Runtime.InteropServices;
using System.Text;
using AldeZo;
using avAPIWrapperNET;
using AviCore;

class Program
{
    static string s_LastImage;

    static EVENT_RETID OnEvent(EVENT_ID_EX iEvent, int iParam, IntPtr cbParam)
    {
        Console.WriteLine("event " + iEvent + " " + iParam);
        return EVENT_RETID.EVENTRET_Continue;
    }

    static void OnNotify(IntPtr hDev, ENUM_AVISP_NOTIFY_CODE enCode, ENUM_AVIIP_EXCEPTION_CODE enExc, ref ENUM_AVIIP_EXC_OPT enOpt,
        string szParam1, string szParam2, IntPtr pUser, IntPtr pAttr1, IntPtr pAttr2, ENUM_AVIWRAPPERIP_PREVIEW_EXC_OPT enPreview, IntPtr pResult)
    {
        Console.WriteLine("notify " + enCode + (szParam1 != null ? " " + szParam1 : "") + (string.IsNullOrEmpty(szParam2) ? "" : " [" + szParam2 + "]"));
        if (enCode == ENUM_AVISP_NOTIFY_CODE.AVISP_NOTIFY_IMAGE_DONE)
        {
            s_LastImage = szParam1;
        }
    }

    static int Main()
    {
        DeviceWrapper dw = new DeviceWrapper();
        if (dw.m_hModule == IntPtr.Zero || dw.m_hLibModule == IntPtr.Zero)
        {
            Console.WriteLine("The scanner libraries were not found");
            return 1;
        }
        byte[] name = new byte[32], id = new byte[32], module = new byte[32];
        Console.WriteLine("product: " + dw.fnLibWFX_GetProductNameDat(ref name[0], ref id[0], ref module[0]) + " "
            + Encoding.ASCII.GetString(name).TrimEnd('\0') + " " + Encoding.ASCII.GetString(id).TrimEnd('\0'));

        ST_LOGIN_INFO login = new ST_LOGIN_INFO();
        Console.WriteLine("init: " + dw.fnAviSP_InitEX(ENUM_AVISP_INIT_MODE.AVISP_INIT_MODE_NORMAL, ref login, "AldeZoExample"));
        Console.WriteLine("recognize tool: " + dw.fnAviSP_SetRecognizeTool((ENUM_AVISP_RECOGNIZE_TOOL)1, ""));

        int nSize = Marshal.SizeOf(typeof(ST_DEVICE_INFO)), nCount = 4;
        IntPtr pInfos = Marshal.AllocHGlobal(nSize * nCount);
        dw.fnAviSP_DiscoverDevices(pInfos, ref nCount);
        if (nCount == 0)
        {
            Console.WriteLine("No scanner found");
            return 1;
        }
        ST_DEVICE_INFO dev = (ST_DEVICE_INFO)Marshal.PtrToStructure(pInfos, typeof(ST_DEVICE_INFO));
        Marshal.FreeHGlobal(pInfos);
        Console.WriteLine("device: " + dev.szFriendlyName + " serial " + dev.szSerialNumber);

        DeviceWrapper.AVISP_EVENT_NOTIFY_CALLBACK eventCB = OnEvent;
        DeviceWrapper.AVISP_NOTIFY_CALLBACK notifyCB = OnNotify;
        IntPtr hDev = IntPtr.Zero;
        Console.WriteLine("open: " + dw.fnAviSP_OpenDevice(ref hDev, ref dev, eventCB, IntPtr.Zero));

        ST_DEVICE_CAPABILITY cap = new ST_DEVICE_CAPABILITY { pSourceCaps = new IntPtr[5] };
        ST_DEVICE_EXT_CAPABILITY ext = new ST_DEVICE_EXT_CAPABILITY();
        ST_TWAIN_CAPABILITY twain = new ST_TWAIN_CAPABILITY();
        ST_BUTTON_TYPE button = new ST_BUTTON_TYPE();
        dw.fnAviSP_GetDeviceCapability(hDev, ref cap, ref ext, ref twain, ref button);
        Console.WriteLine("capability: duplex " + ext.Duplex + ", lamp off after " + cap.dwLampOffTime + " min");

        ST_SCAN_PROPERTY prop = ST_SCAN_PROPERTY.Create();
        prop.enScanSource = ENUM_AVISP_SCAN_SOURCE.AVISP_SCAN_SOURCE_SHEETFED;
        prop.enScanMode = ENUM_AVISP_SCAN_MODE.AVISP_SCAN_MODE_COLOR;
        prop.enDuplex = ENUM_AVIIP_DUPLEX.AVIIP_DUPLEX_FRONT;
        prop.unDpi = 200;
        IntPtr pProp = Marshal.AllocHGlobal(Marshal.SizeOf(prop));
        Marshal.StructureToPtr(prop, pProp, false);
        Console.WriteLine("scan: " + dw.fnAviSP_SetScanProperty(hDev, pProp, notifyCB, IntPtr.Zero));
        Marshal.FreeHGlobal(pProp);

        if (s_LastImage != null)
        {
            Console.WriteLine("process: " + dw.fnAviSP_ReadImageAndIPProcess(hDev, s_LastImage));
        }
        Console.WriteLine("close: " + dw.fnAviSP_CloseDevice(ref hDev));
        Console.WriteLine("deinit: " + dw.fnAviSP_DeInit());
        GC.KeepAlive(eventCB);
        GC.KeepAlive(notifyCB);
        return s_LastImage != null ? 0 : 1;
    }
}
