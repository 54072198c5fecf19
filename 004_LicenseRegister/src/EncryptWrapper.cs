/*
 * Declares the entry points of a native encryption library, called through P/Invoke with the
 * stdcall convention; each returns a status enum. Functions marked CharSet.Unicode receive their
 * strings as UTF-16, while the others use the default marshalling. ClassManageControl calls Init
 * and DeInit, and uses DecodeDigest to turn a stored or received digest into comma-separated
 * license fields.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public class EncryptWrapper
{
    [DllImport("AviEncrypt.dll", EntryPoint = "FensaVan_Init", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_FENSAVAN_STATUS FensaVan_Init();

    [DllImport("AviEncrypt.dll", EntryPoint = "FensaVan_DeInit", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_FENSAVAN_STATUS FensaVan_DeInit();

    /// <summary>
    /// The struct is passed by reference, so the result text the native side writes into it is
    /// visible to the caller after return.
    /// </summary>
    [DllImport("AviEncrypt.dll", EntryPoint = "FensaVan_DecodeDigest", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_FENSAVAN_STATUS FensaVan_DecodeDigest(ref ST_DIGEST_INFO pstDigestInfo);

    [DllImport("AviEncrypt.dll", EntryPoint = "FensaVan_CheckDigestInfo", CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_FENSAVAN_STATUS FensaVan_CheckDigestInfo(string strDigest, string strData);

    [DllImport("AviEncrypt.dll", EntryPoint = "FensaVan_CheckRecognizePermission", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_FENSAVAN_STATUS FensaVan_CheckRecognizePermission(string strProfilePath);

    [DllImport("AviEncrypt.dll", EntryPoint = "FensaVan_CheckKeyPermission", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_FENSAVAN_STATUS FensaVan_CheckKeyPermission(string strKey);

    [DllImport("AviEncrypt.dll", EntryPoint = "FensaVan_CheckProfilePermissionOfAP", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_FENSAVAN_STATUS FensaVan_CheckProfilePermissionOfAP(string strProfilePath, UInt32 uiAP);

    [DllImport("AviEncrypt.dll", EntryPoint = "FensaVan_CheckLicenseInfo", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    public static extern ENUM_FENSAVAN_STATUS FensaVan_CheckLicenseInfo(string strApplactionName);
}
