/// <summary>
/// Collects scan settings: source, mode, duplex, area, resolution, feed, speed and detection
/// options, plus nested image-processing, multi-output and other settings. Create builds the nested
/// structs through their own Create methods so the fixed-size arrays inside them are allocated: the
/// histogram channels and the gray and black-and-white output slots. stTwainAttribute and all
/// scalar fields stay at their default values. bOverScan is private, so code outside the struct
/// cannot set it.
/// </summary>
public struct ST_SCAN_PROPERTY
{
    public ENUM_AVISP_SCAN_SOURCE enScanSource;
    public ENUM_AVISP_SCAN_MODE enScanMode;
    public ENUM_DUPLEX enDuplex;
    public ST_SCAN_AREA stScanArea;
    public uint unBottomUp;
    public uint unDpi;
    public byte bUseDefferentXYDpi;
    public uint unDpiY;
    public byte bEjectDirection;
    public byte bJpegXfer;
    public byte bAutoScan;
    public byte bMultiFeedDetect;
    public uint unScanCount;
    public uint unDetectPaperSec;
    public byte bDisableRawData;
    public byte bTD2;
    public byte bSetSeparately;
    public ushort wCaptureType;
    public uint bIDAlign;
    public uint bSingleID;
    public byte bSoftwareSenesor;
    public uint unPreferUsingHwIpFlags;
    public uint unPaperDetectFrequenyMS;
    public uint enScanImageMode;
    private bool bOverScan;
    public uint nThreadCount;
    public bool bCameraCropBySettingType;

    public ST_TWAIN_ATTRIBUTE stTwainAttribute;

    public ST_IP_PROPERTY stIPProperty;
    public ST_MULTI_OUTPUT_CONFIG stMultiOutputConfig;
    public ST_OTHER_CONFIG stOtherConfig;
    public bool bReadImageToGray;
    public int dwScanSpeed;
    public int dwFEjectSpeed;
    public int dwBEjectSpeed;
    public uint unhw_jpeg_quality;
    public uint dwMaterialType;
    public bool bPaperDetect;
    public bool bPreview_SetImgBuf;
    public static ST_SCAN_PROPERTY Create()
    {
        return new ST_SCAN_PROPERTY()
        {
            stIPProperty = ST_IP_PROPERTY.Create(),
            stOtherConfig = ST_OTHER_CONFIG.Create(),
            stMultiOutputConfig = ST_MULTI_OUTPUT_CONFIG.Create(),
        };
    }
}
