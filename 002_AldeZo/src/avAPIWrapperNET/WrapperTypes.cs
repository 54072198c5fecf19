// Wrapper enums and structs that the settings structs and the wrapper calls of this part name. No file sets or
// reads their members, so only what reaches native code is fixed: each enum is a 32-bit value;
// members are listed where the files name them.
namespace avAPIWrapperNET
{
    public enum ENUM_AVIWRAPPERIP_ARBITRARY_TYPE { }

    public enum ENUM_AVIWRAPPERIP_AUTUEXPOSURE_STATISTICS { }

    public enum ENUM_AVIWRAPPERIP_AUTUEXPOSURE_TYPE { }

    public enum ENUM_AVIWRAPPERIP_BLUR_METHOD { }

    public enum ENUM_AVIWRAPPERIP_BUFFERNODE_TYPE { }

    public enum ENUM_AVIWRAPPERIP_EXCEPTION_CODE { }

    public enum ENUM_AVIWRAPPERIP_EXC_OPT { }

    public enum ENUM_AVIWRAPPERIP_IMAGE_MODE { }

    public enum ENUM_AVIWRAPPERIP_IMGBUFNODE_SPECIALOPERATION { }

    public enum ENUM_AVIWRAPPERIP_IMG_FORMAT { }

    public enum ENUM_AVIWRAPPERIP_INIT_MODE { }

    public enum ENUM_AVIWRAPPERIP_JSON_OPERATION { }

    public enum ENUM_AVIWRAPPERIP_MRZ_READER_TOOL { }

    public enum ENUM_AVIWRAPPERIP_PAGETYPE { }

    public enum ENUM_AVIWRAPPERIP_PHOTODESCTEEN_TYPE { }

    public enum ENUM_AVIWRAPPERIP_PREVIEW_EXC_OPT { }

    public enum ENUM_AVIWRAPPERIP_PROCESS_GENERAL_TYPE { }

    public enum ENUM_AVIWRAPPERIP_RECEIPT_TYPE { }

    public enum ENUM_AVIWRAPPERIP_RECOGNIZE_TOOL { }

    public enum ENUM_AVIWRAPPERIP_RECOGNIZE_TYPE { }

    public enum ENUM_AVIWRAPPERIP_ROUNDCORNER_METHOD { }

    public enum ENUM_AVIWRAPPERIP_SHARPEN_USE_CASE { }

    public enum ENUM_AVIWRAPPERIP_SMOOTH_METHOD { }

    public enum ENUM_AVIWRAPPERIP_SPLITTYPE { }

    public enum ENUM_AVIWRAPPERIP_STREAKFILTER_METHOD { }

    public enum ENUM_AVIWRAPPERIP_THRESHOLD_GLOBAL_METHOD { }

    public enum ENUM_AVIWRAPPERIP_THRESHOLD_LOCAL_METHOD { }

    public enum ENUM_AVIWRAPPERIP_UNIT { }

    public enum ENUM_AVIWRAPPERIP_ZONE_TYPE { }

    public enum ENUM_ST_AVIWRAPPERIP_FILTER_TYPE { }

    public struct ST_AVIWRAPPERIP_FILETYPESETTING { }

    public struct ST_AVIWRAPPERIP_IMAGESMATCH { }

    public struct ST_AVIWRAPPERIP_IP_CONFIG { }

    public struct ST_AVIWRAPPERIP_PERMISSIONINFO { }

    public struct ST_AVIWRAPPERIP_TABLECONFIG { }

    public struct ST_AVIWRAPPERIP_THUMBNAILS { }

    public struct ST_AVIWRAPPERIP_ZONEPROFILESPECIALSETTING { }
}
