/*
 * Mirrors a native source-capability record with one-byte packing, so its fields sit back to back
 * with no padding. Two nested structs wrap 32-bit bit-field words and expose each flag through a
 * shift-and-mask getter over raw. These are followed by bit depths, limits, an inline array of 12
 * lens entries and paper lengths. Create should be used instead of default so that the lens array
 * exists at its fixed size.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct SCANAPI_SOURCE_CAPABILITY
{
    public struct _mode
    {
        public uint raw;

        /// <summary>
        /// Each getter shifts its field down to bit 0 and masks it. mode uses bits 0–2 and bit 31;
        /// for example, raw 0x80000004 gives Color 1 and Camera 1, with BW and Gray 0.
        /// </summary>
        public uint BW { get { return raw & 0x1; } }
        public uint Gray { get { return (raw >> 1) & 0x1; } }
        public uint Color { get { return (raw >> 2) & 0x1; } }
        public uint Camera { get { return (raw >> 31) & 0x1; } }
    };
    public _mode mode;

    public struct _scan_caps
    {
        public uint raw;

        public uint NoPreview { get { return raw & 0x1; } }
        public uint BackwardScan { get { return (raw >> 1) & 0x1; } }
        public uint BatchScan { get { return (raw >> 2) & 0x1; } }
        /// <summary>
        /// PaperAlign is a two-bit field over bits 3–4, so it ranges from 0 to 3: raw 0x18 gives
        /// (0x18 &gt;&gt; 3) &amp; 0x3 = 3.
        /// </summary>
        public uint PaperAlign { get { return (raw >> 3) & 0x3; } }
        public uint SupportIR { get { return (raw >> 5) & 0x1; } }
        public uint AdfOverScan { get { return (raw >> 6) & 0x1; } }
        public uint DuplexButton { get { return (raw >> 7) & 0x1; } }
        /// <summary>
        /// SimplexButton spans three bits, 8–10, so it ranges from 0 to 7: raw 0x500 gives (0x500
        /// &gt;&gt; 8) &amp; 0x7 = 5.
        /// </summary>
        public uint SimplexButton { get { return (raw >> 8) & 0x7; } }
        public uint BackwardEjectPaper { get { return (raw >> 11) & 0x1; } }
        public uint ManualEjectPaper { get { return (raw >> 12) & 0x1; } }
        public uint SetPaperSize { get { return (raw >> 13) & 0x1; } }
        public uint ReadCounter { get { return (raw >> 14) & 0x1; } }
        public uint ScanCount { get { return (raw >> 15) & 0x1; } }
        public uint EnhanceEdgeColor { get { return (raw >> 16) & 0x1; } }
        public uint MultiFeed { get { return (raw >> 17) & 0x1; } }
        public uint MultiColorDropout { get { return (raw >> 18) & 0x1; } }
        public uint SupportMultiSettingBottomUp { get { return (raw >> 19) & 0x1; } }
        public uint LongPaper { get { return (raw >> 20) & 0x1; } }
        public uint DetectPaperSensor { get { return (raw >> 21) & 0x1; } }
        public uint AttachedSource { get { return (raw >> 22) & 0x1; } }
        /// <summary>
        /// MaterialType is two bits wide at bits 23–24, which is why MultiExposure starts at bit
        /// 25.
        /// </summary>
        public uint MaterialType { get { return (raw >> 23) & 0x3; } }
        public uint MultiExposure { get { return (raw >> 25) & 0x1; } }
        public uint SupportUV { get { return (raw >> 26) & 0x1; } }
        public uint MultiFeedImageOut { get { return (raw >> 27) & 0x1; } }
        public uint MultiFeedDetectByLength { get { return (raw >> 28) & 0x1; } }
        public uint PaperOutRangeHandle { get { return (raw >> 29) & 0x1; } }
        public uint JpegXfer { get { return (raw >> 30) & 0x1; } }
        public uint Thumbnail { get { return (raw >> 31) & 0x1; } }
    };
    public _scan_caps scan_caps;
    public uint dwMapBitDepth;
    public uint dwDataBitDepth;
    public SCANAPI_CHANNEL channelGray;
    public SCANAPI_GRAY_CHANNEL GrayChSel;
    public uint dwPaperCapacity;
    public uint dwMaxScanTime;
    public uint dwLens;
    /// <summary>
    /// ByValArray with SizeConst 12 stores the lens entries inline in the struct rather than behind
    /// a pointer; Create supplies exactly that many.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.Struct)]
    public SCANAPI_LENS_CAPABILITY[] lensinfo;
    public double dbPaperJammedLength;
    public double dbMultiFeedLength;
    public double dbLongPaperLength;
    public double dbShortPaperLength;

    /// <summary>
    /// A default-constructed struct leaves lensinfo null; Create allocates the 12 slots and leaves
    /// every other field zero.
    /// </summary>
    public static SCANAPI_SOURCE_CAPABILITY Create()
    {
        return new SCANAPI_SOURCE_CAPABILITY()
        {
            lensinfo = new SCANAPI_LENS_CAPABILITY[12]
        };
    }
};
