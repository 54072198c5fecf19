using System.Management;

/// <summary>
/// Size limits in characters or bytes: a maximum path length and an RSA buffer size.
/// </summary>
internal static class EncryptConstants
{
    public const int AVI_MAXPATH_LEN = 2048;
    public const int AVI_SIZE_RSA = 4096;

};

//===========================================================================
// 0 : Success
// 1 : General failed.
// 2 : De init failed.
// 3 : Unregister success.
// 4 : UUID hash value match failed.
// 5 : MAC address match failed.
// 6 : Date hash match failed.
// 7 : Application Name match failed.
// 8 : General failed. 
// 9 : No license data.
// 10 : No permission data.
public enum ENUM_FENSAVAN_STATUS
{
    /// <summary>
    /// Values are numbered implicitly from 0, in the order given by the table above; inserting a
    /// member would shift every later code.
    /// </summary>
    FENSAVAN_STATUS_SUCCESS = 0,
    FENSAVAN_STATUS_FAILED,
    FENSAVAN_STATUS_UNINIT, // UnInitialized
    FENSAVAN_STATUS_UNREGISTER_SUCCESS, // UnRegisterLicense Success to remove local license.

    /// <summary>
    /// In the table, code 4 is described as a UUID hash comparison.
    /// </summary>
    FENSAVAN_STATUS_UUID_MATCH_FAILED, // UUID mactch failed.
    FENSAVAN_STATUS_MACADDRESS_MATCH_FAILED, // MACADDRESS match failed.
    FENSAVAN_STATUS_DATE_EXPIRED_FAILED,   // Date expired failed.
    FENSAVAN_STATUS_APPLICATION_FAILED,    // APPLICATION match failed.
    FENSAVAN_STATUS_GENERAL_FAILED,    // Others general failed.
    FENSAVAN_STATUS_NO_LICENSE_DATA,    // No license data.
    FENSAVAN_STATUS_NO_PERMISSON_DATA,

};

namespace DeviceInfo
{
    /// <summary>
    /// MAC地址结构
    /// </summary>
    struct MACINFO
    {
        public string strMacAddress; // Mac地址
        public global::System.Net.NetworkInformation.NetworkInterfaceType MacType; // Mac地址类型
    };
}
