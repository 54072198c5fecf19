/*
 * Recognize tool path and szRecognizeToolVision as fixed inline strings of 260 characters,
 * marshalled as ANSI by default.
 */
using System.Runtime.InteropServices;

namespace AldeZo;

public struct ST_RECOGNIZETOOL_INFO
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string szRecognizeToolPath;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string szRecognizeToolVision;
};
