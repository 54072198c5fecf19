/*
 * Parameters for converting an OFD file to text: source and destination paths, a searchable flag,
 * recognize tool and language. The layout is Unicode and sequential.
 */
using System.Runtime.InteropServices;

namespace AldeZo;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct ST_OFD2TEXT_PARAM
{
    public int nSizeOfStruct;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string szSrcOFDPath;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string szDstTextPath;
    /// <summary>
    /// An int flag, four bytes wide, rather than a marshalled bool.
    /// </summary>
    public int bSearchable;
    public ENUM_AVISP_RECOGNIZE_TOOL enRecognizeTool;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string szRecognizeLanguage;
};
