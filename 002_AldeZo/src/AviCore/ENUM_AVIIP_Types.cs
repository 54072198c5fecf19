// Image-processing enums that the settings structs and the wrapper calls of this part name. No file sets or
// reads their members, so only what reaches native code is fixed: each enum is a 32-bit value;
// members are listed where the files name them.
namespace AviCore
{
    public enum ENUM_AVIIP_EXCEPTION_CODE { }

    public enum ENUM_AVIIP_EXC_OPT { }

    public enum ENUM_AVIIP_FILE_OUTPUT_TYPE { }

    public enum ENUM_AVIIP_IMAGESMATCH_METHOD { }

    public enum ENUM_AVIIP_IMAGE_MODE { }

    public enum ENUM_AVIIP_MATCHIMAGETOSETSIZE_ALIGNMENT { }

    public enum ENUM_AVIIP_PAGETYPE { }

    public enum ENUM_AVIIP_RECEIPT_TYPE { }

    public enum ENUM_AVIIP_RECOGNIZE_TYPE { }

    public enum ENUM_AVIIP_SHARPEN_USE_CASE { }

    public enum ENUM_AVIIP_SMOOTH_METHOD { }

    public enum ENUM_AVIIP_SOURCE_TYPE { }

    public enum ENUM_AVIIP_THRESHOLD_LOCAL_METHOD { }

    public enum ENUM_AVIIP_WATERMARK_POSITION { }

    public enum ENUM_AVIIP_ZONE_TYPE { }

    public enum ENUM_AVIIP_SPLITTYPE
    {
        E_AVIIP_SPLITTYPE_EQUAL_ALLPAGE,
        E_AVIIP_SPLITTYPE_BY_INTERVAL,
        E_AVIIP_SPLITTYPE_BY_LINE,
    }
}
