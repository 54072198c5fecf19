/*
 * Groups basic image adjustments: brightness, contrast, gamma, threshold with a local mode,
 * histogram, invert, flip, HSL shift, smooth and buffer conversion. Each is a nested struct led by
 * an int nEnable flag and followed by its parameters. Only the histogram holds an array, so it
 * alone has a Create method, which ST_BASIC_CONFIG.Create calls; every other member starts at
 * zero.
 */
using System.Runtime.InteropServices;
public struct ST_BASIC_CONFIG
{
    public struct _Brightness
    {
        public int nEnable;
        public int nValue;
    }
    public _Brightness Brightness;
    public struct _Contrast
    {
        public int nEnable;
        public int nValue;
    }
    public _Contrast Contrast;
    public struct _Gamma
    {
        public int nEnable;
        public double dValue;

        public int nSeparatelySetting;
        public double dRedChannelValue;
        public double dGreenChannelValue;
        public double dBlueChannelValue;
        public int nCombineValueSetting;
    }
    public _Gamma Gamma;
    public struct _Threshold
    {
        public int nEnable;
        public int nAuto;
        public int nValue;

        /// <summary>
        /// Local threshold settings nest inside _Threshold, with their own nEnable separate from
        /// the outer one.
        /// </summary>
        public struct _Local
        {
            public int nEnable;
            public int nRadius;
            public int offset;
            public char ucWeight;
            public ENUM_AVIIP_THRESHOLD_LOCAL_METHOD euLocalThresholdMethod;
        }
        public _Local Local;
    }
    public _Threshold Threshold;
    public struct _Histogram
    {
        public int nEnable;
        /// <summary>
        /// The four histogram channels are marshalled inline; a default _Histogram leaves this
        /// array null, so build it through Create.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.Struct)]
        public ST_HISTOGRAM_CHANNEL[] stHistogramChannel;

        public static _Histogram Create()
        {
            return new _Histogram()
            {
                stHistogramChannel = new ST_HISTOGRAM_CHANNEL[4]
            };
        }
    }
    public _Histogram Histogram; 
    public struct _ValueInvert
    {
        public int nEnable;
    }
    public _ValueInvert ValueInvert;
    public struct _Flip
    {
        public int nEnable;
        public ENUM_AVIIP_FLIPTYPE enFlipType;
    }
    public _Flip Flip;
    public struct _ApplyHSL
    {
        public int nEnable;
        public int nHueShift;
        public int nSaturationShift;
        public int nLightnessShift;
    };
    public _ApplyHSL ApplyHSL;
    public struct _Smooth
    {
        public int nEnable;
        public ENUM_AVIIP_SMOOTH_METHOD enMethod;
    }
    public _Smooth Smooth;

    public struct _ConvertImageBuffer
    {
        public int nEnable;
        public int nIsBoundary;
        public int nIsBGROrder;
        public int nIsBottomUp;
    }
    public _ConvertImageBuffer ConvertImageBuffer;

    /// <summary>
    /// Every adjustment starts zero-initialised, so each nEnable begins at 0, and only the
    /// histogram's four-channel array is allocated.
    /// </summary>
    public static ST_BASIC_CONFIG Create()
    {
        return new ST_BASIC_CONFIG()
        {
            Histogram = _Histogram.Create()
        };
    }
};
