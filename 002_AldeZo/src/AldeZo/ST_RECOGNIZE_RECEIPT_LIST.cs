/*
 * One receipt list entry: a receipt type plus type name, profile path and permission name. Each
 * string is a fixed inline Unicode buffer of 512 characters.
 */
using System.Runtime.InteropServices;

namespace AldeZo;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct ST_RECOGNIZE_RECEIPT_LIST
{
    public ENUM_AVIIP_RECEIPT_TYPE enumReceiptType;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string szTypeName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string szProfilePath;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string szPermissionName;
};
