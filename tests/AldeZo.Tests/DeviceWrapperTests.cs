using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using AldeZo;
using AviCore;
using avAPIWrapperNET;
using Xunit;

public class DeviceWrapperTests
{
    [Fact]
    public void A_sheet_is_scanned_into_an_image_with_its_barcode()
    {
        // A fresh folder per run, so files left by an earlier run cannot be counted as this run's
        // images.
        string strDir = Path.Combine(Path.GetTempPath(), "aldezo-test-" + Guid.NewGuid().ToString("N"));
        // One sheet folder, so exactly one image-done notice is expected below.
        Directory.CreateDirectory(Path.Combine(strDir, "in", "sheet1"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "front.png"), Path.Combine(strDir, "in", "sheet1", "front.png"));
        Environment.SetEnvironmentVariable("WEBFX_INPUT_DIR", Path.Combine(strDir, "in"));
        Environment.SetEnvironmentVariable("WEBFX_SAVE_DIR", strDir);

        DeviceWrapper dw = new DeviceWrapper();
        ST_LOGIN_INFO login = new ST_LOGIN_INFO();
        Assert.Equal(ENUM_AVISP_STATUS.AVISP_STATUS_SUCCESS, dw.fnAviSP_InitEX(ENUM_AVISP_INIT_MODE.AVISP_INIT_MODE_NORMAL, ref login, "test"));
        dw.fnAviSP_SetRecognizeTool((ENUM_AVISP_RECOGNIZE_TOOL)1, "");
        int nCount = 1;
        // Room for one ST_DEVICE_INFO, matching the capacity of one passed in nCount.
        IntPtr pInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ST_DEVICE_INFO)));
        dw.fnAviSP_DiscoverDevices(pInfo, ref nCount);
        ST_DEVICE_INFO dev = (ST_DEVICE_INFO)Marshal.PtrToStructure(pInfo, typeof(ST_DEVICE_INFO));
        Assert.Equal(1, nCount);

        var images = new List<string>();
        var texts = new List<string>();
        DeviceWrapper.AVISP_EVENT_NOTIFY_CALLBACK eventCB = (iEvent, iParam, cbParam) => EVENT_RETID.EVENTRET_Continue;
        DeviceWrapper.AVISP_NOTIFY_CALLBACK notifyCB = (IntPtr hDev, ENUM_AVISP_NOTIFY_CODE enCode, ENUM_AVIIP_EXCEPTION_CODE enExc, ref ENUM_AVIIP_EXC_OPT enOpt,
            string szPath, string szText, IntPtr pUser, IntPtr pAttr1, IntPtr pAttr2, ENUM_AVIWRAPPERIP_PREVIEW_EXC_OPT enPreview, IntPtr pResult) =>
        {
            if (enCode == ENUM_AVISP_NOTIFY_CODE.AVISP_NOTIFY_IMAGE_DONE)
            {
                images.Add(szPath);
                texts.Add(szText);
            }
        };
        IntPtr hDevice = IntPtr.Zero;
        Assert.Equal(ENUM_AVISP_STATUS.AVISP_STATUS_SUCCESS, dw.fnAviSP_OpenDevice(ref hDevice, ref dev, eventCB, IntPtr.Zero));

        ST_SCAN_PROPERTY prop = ST_SCAN_PROPERTY.Create();
        prop.enScanSource = ENUM_AVISP_SCAN_SOURCE.AVISP_SCAN_SOURCE_SHEETFED;
        prop.unDpi = 150;
        IntPtr pProp = Marshal.AllocHGlobal(Marshal.SizeOf(prop));
        Marshal.StructureToPtr(prop, pProp, false);
        Assert.Equal(ENUM_AVISP_STATUS.AVISP_STATUS_SUCCESS, dw.fnAviSP_SetScanProperty(hDevice, pProp, notifyCB, IntPtr.Zero));
        dw.fnAviSP_CloseDevice(ref hDevice);
        dw.fnAviSP_DeInit();

        // Counted only after CloseDevice and DeInit, so every image notice must have arrived by
        // then.
        Assert.Single(images);
        Assert.True(File.Exists(images[0]));
        // The notice's text must carry the barcode read from front.png.
        Assert.StartsWith("ANSI 636000090002DL", texts[0]);
        // The delegates handed to native code must stay reachable until the device is closed, or
        // the garbage collector may free them while they can still be called.
        GC.KeepAlive(eventCB);
        GC.KeepAlive(notifyCB);
    }
}
