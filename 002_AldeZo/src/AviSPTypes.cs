// Codes and settings of AviScanProcess.dll and LibWebFXScan.dll that DeviceWrapper's delegates
// and ST_SCAN_PROPERTY pass. Each enum travels to native code as a 32-bit value.

public enum ENUM_AVISP_STATUS
{
    AVISP_STATUS_SUCCESS = 0,
    AVISP_STATUS_FAIL = 1,
}

public enum ENUM_AVISP_INIT_MODE
{
    AVISP_INIT_MODE_NORMAL = 0,
    AVISP_INIT_MODE_REMOTE = 1,
}

public enum ENUM_AVISP_RECOGNIZE_TOOL
{
    AVISP_RECOGNIZE_TOOL_NONE = 0,
}

public enum ENUM_AVISP_SCAN_SOURCE
{
    AVISP_SCAN_SOURCE_FLATBED = 0,
    AVISP_SCAN_SOURCE_SHEETFED = 1,
}

public enum ENUM_AVISP_SCAN_MODE
{
    AVISP_SCAN_MODE_COLOR = 0,
    AVISP_SCAN_MODE_GRAY = 1,
    AVISP_SCAN_MODE_BW = 2,
}

/// <summary>
/// What AVISP_NOTIFY_CALLBACK reports: an image written (its path in the first string), an
/// exception, or the end of the scan.
/// </summary>
public enum ENUM_AVISP_NOTIFY_CODE
{
    AVISP_NOTIFY_IMAGE_DONE = 0,
    AVISP_NOTIFY_EXCEPTION = 1,
    AVISP_NOTIFY_END = 2,
}

/// <summary>
/// Device events raised through AVISP_EVENT_NOTIFY_CALLBACK.
/// </summary>
public enum EVENT_ID_EX
{
    EVENT_PAPER_DETECTED = 0,
    EVENT_BUTTON_DETECTED = 1,
    EVENT_SCAN_PROGRESS = 2,
}

public enum ENUM_LIBWFX_ERRCODE
{
    LIBWFX_ERRCODE_SUCCESS = 0,
    LIBWFX_ERRCODE_FAIL = 1,
}

public struct ST_GENERAL_CONFIG
{
}

public struct ST_FILE_NAME_RULE
{
}
