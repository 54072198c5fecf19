/*
 * Describes camera capture for callers and native interop: which image type to take, the capture
 * mode, document alignment, ID kind, the parameter block and the returned image size.
 */
using System;
using System.Runtime.InteropServices;

namespace netlib.Common
{
    #region camera gi

    /// <summary>
    /// 相机图像源类型
    /// </summary>
    public enum CAMERA_CAPTURETYPE
    {
        CAMERA_CAPTURETYPE_G = 0,
        CAMERA_CAPTURETYPE_GI = 1,
        CAMERA_CAPTURETYPE_GIU = 2,
        CAMERA_CAPTURETYPE_DEVICE = 3,//以设备的扫描图像的类型为准（设备扫描的灰度图，我们从相机得到的就是灰度图)
        
    }

    /// <summary>
    /// Sequential layout fixes the field order for interop: three 32-bit ints come before two
    /// 16-bit fields, with default packing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    unsafe public struct CAPTURE_PARAM
    {
        public int bManualMode;
        public int bLeft;
        public int bSingleID;//单张身份证
        public UInt16 wCaptureMode;
        public UInt16 wDpi;
    }

    public enum CAMERA_CAPTUREMODE{ 
            CAMERA_CAPTUREMODE_AUTO						=   0,		//自动拍摄
            CAMERA_CAPTUREMODE_MANUAL						            //手动拍
    }

    public enum CAMERA_ALIGN
    {
        CAMERA_ALIGN_LEFT				=			0,		    //左对齐文档
        CAMERA_ALIGN_RIGHT					                    //右对齐文档
    }

    public enum CAMERA_IDTYPE
    {
        CAMERA_IDTYPE_PASSPORT				=		0,		    //护照
        CAMERA_IDTYPE_IDCARD				                    //身份证
    }

    //gi图象信息
    public struct CAMERA_IMAGE_INFO
    {
        /// <summary>
        /// Each field is 16-bit, so its value is capped at 65535.
        /// </summary>
        public UInt16 dwByte;		//每个像素byte数
        public UInt16 dwPixel;		//宽
        public UInt16 dwLine;		    //高
    }

    #endregion
}
