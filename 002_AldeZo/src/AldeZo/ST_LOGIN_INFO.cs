/*
 * Address, port, account and password for a login. With no CharSet set, the ByValTStr strings
 * marshal as ANSI.
 */
using System.Runtime.InteropServices;

namespace AldeZo;

public struct ST_LOGIN_INFO
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string szIP;
    public uint nPort;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string szAccount;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string szPassword;
};
