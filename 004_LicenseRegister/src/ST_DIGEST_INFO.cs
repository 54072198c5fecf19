using System.Runtime.InteropServices;

/// <summary>
/// Digest exchange with AviEncrypt.dll's FensaVan_DecodeDigest: szRSA carries the signed digest in,
/// szResult the decoded comma-separated licence data out.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct ST_DIGEST_INFO
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = EncryptConstants.AVI_SIZE_RSA)]
    public string szRSA;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = EncryptConstants.AVI_MAXPATH_LEN)]
    public string szResult;
}
