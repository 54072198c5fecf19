/// <summary>
/// Result of RegisterLicenseCode, with a separate value for when writing the license fails.
/// </summary>
public enum ENUM_REG_STATUS
{
    REG_STATUS_SUCCESS = 0,
    REG_STATUS_FAIL,
    REG_STATUS_LICENSE_WRITE_FAIL
};
