/*
 * Input for matching a base image against a compare image, with an optional result image folder, a
 * method and a threshold. The sequential Unicode layout lets it pass to native code, and each path
 * is a fixed inline buffer of 512 characters.
 */
using System.Runtime.InteropServices;

namespace AldeZo;

[StructLayout(LayoutKind.Sequential ,CharSet = CharSet.Unicode)]
public struct ST_IMAGESMATCH_INPUTPARAM
{
    public int nSizeOfStruct;
    public int nGetResultImage;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string szBaseImagePath;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string szCompareImagePath;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string szResultImageFolder;
    public ENUM_AVIIP_IMAGESMATCH_METHOD enMethod;
    public double dMatchThreshold;
};
