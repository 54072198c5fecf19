/*
 * Histogram setting with an enable flag and four channel entries held inline; Create allocates
 * that four-element array, which default would leave null.
 */
using System.Runtime.InteropServices;
public struct ST_AVIWRAPPERIP_HISTOGRAM
{
    public int nEnable;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.Struct)]
    public ST_AVIWRAPPERIP_HISTOGRAM_CHANNEL[] stHistogramChannel;

    public static ST_AVIWRAPPERIP_HISTOGRAM Create()
    {
        return new ST_AVIWRAPPERIP_HISTOGRAM()
        {
            stHistogramChannel = new ST_AVIWRAPPERIP_HISTOGRAM_CHANNEL[4],
        };
    }
};
