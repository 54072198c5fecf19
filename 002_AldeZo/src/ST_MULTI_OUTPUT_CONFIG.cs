/*
 * Holds a master enable flag plus two gray and two black-and-white output entries, each array held
 * inline with exactly two slots. Create allocates both arrays at that size, since a default struct
 * leaves them null.
 */
using System.Runtime.InteropServices;

public struct ST_MULTI_OUTPUT_CONFIG
{
    public int nEnable;
    public struct _GrayConfig
    {
        public int nEnable;
        public uint unDpi;
    }
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.Struct)]
    public _GrayConfig[] GrayConfig;
    public struct _BWConfig
    {
        public int nEnable;
        public uint unDpi;
        public int nAutoThreshold;
        public int nThresholdValue;
    }
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.Struct)]
    public _BWConfig[] BWConfig;

    public static ST_MULTI_OUTPUT_CONFIG Create()
    {
        return new ST_MULTI_OUTPUT_CONFIG()
        {
            GrayConfig = new _GrayConfig[2],
            BWConfig = new _BWConfig[2]
        };
    }
};
