/*
 * Describes one image for native interop: its source data, dimensions, DPI and page index. It also
 * carries nested settings for conversion, crop and resize, and result blocks for OCR, barcode,
 * zone, MRZ, VIZ and photo. Field order is the layout, so keep it intact.
 */
using System;
using System.Runtime.InteropServices;

namespace AldeZo;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct ST_IMAGE_CONFIG
{
    public ST_SOURCE_PROPERTY stOutSourceProperty;
    public ENUM_AVIIP_IMAGE_MODE enImageMode;
    public ENUM_AVIIP_SOURCE_TYPE enSourceType;
    /// <summary>
    /// Each bool marked I1 marshals as one byte, not the default four, so the native side sees a
    /// one-byte flag.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool bDuplex;
    /// <summary>
    /// IntPtr fields hold only addresses of unmanaged memory, and the struct does not own or free
    /// what they point to.
    /// </summary>
    public IntPtr pSourceData;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string szFileName;
    public uint ulPixel;
    public uint ulPerLawByte;
    public uint ulLine;
    public uint uJpegSize;
    public uint unInputDpi;
    public uint unCurPageIdx;
    public ST_SAVE_CONVERT_CONFIG stSaveConvertConfig;
    public ST_CROP_CONFIG stCropConfig;
    public ST_RESIZE_RATIO stResizeRatio;
    public ST_OCR_RECOGNIZE_TEXT stOCRRecognizeText;
    public ST_BARCODE_INFO stBarcodeInfo;
    public ST_DOC_INFO stDocInfo;
    public ST_ZONE_RESULT stZoneResult;
    public IntPtr szMRZResult;
    public IntPtr szVIZResult;
    public ST_PHOTO_INFO stPhotoInfo;
    public ENUM_AVIIP_CAPTURE_LIGHT_TYPE enCaptureLightType;
    [MarshalAs(UnmanagedType.I1)]
    public bool bDuplexMerge;
    [MarshalAs(UnmanagedType.I1)]
    public bool bSaveJpeg;
    public IntPtr pTagImagesInfo;
    public uint unTagImageNum;
    [MarshalAs(UnmanagedType.I1)]
    public bool bRecognizeReaderGotResult;
    public uint unAmountOfMultiCropLoc;
    public IntPtr pMultiCropLoc;
    [MarshalAs(UnmanagedType.I1)]
    public bool bSeprateDpi;
    public uint unInputDpiX;
    public uint unInputDpiY;
    /// <summary>
    /// Although private, this field is still marshalled and counts toward the struct's size, so
    /// removing it changes the layout.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    private bool bDelayImgConfigResize;
};
