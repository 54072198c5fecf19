using System;

namespace avAPIWrapperNET
{
    /// <summary>
    /// These values are sent to native code as 32-bit integers, so the explicit numbers must stay
    /// unchanged.
    /// </summary>
    public enum ENUM_AVIWRAPPERIP_ID_READER_TOOL
    {
        AVIP_ID_READER_TOOL_UNKNOWN = 0x00,
        AVIP_ID_READER_TOOL_SOFTWARE = 0x01,        // Software
        AVIP_ID_READER_TOOL_VERIFY = 0x02,          // Verify
        AVIP_ID_READER_TOOL_PLUGIN_TOOL = 0x03,		// the tool call is in pulgin
    }

    /// <summary>
    /// -1 marks an unknown country and 0 selects every listed country; the explicit numbering keeps
    /// the native mapping intact.
    /// </summary>
    public enum ENUM_AVIWRAPPERIP_RECOGNIZE_NATION
    {
        AVIP_RECOGNIZE_NATION_UNKNOWN = -1,
        AVIP_RECOGNIZE_NATION_ALL = 0,				// UAE_ID || Qatar_QID || Saudi_ID || China_ID || Russia_ID || International_Passport || Japan_ID || India_ID || Vietnam
        AVIP_RECOGNIZE_NATION_UAEID = 1,			// COUNTRY ID - UAE
        AVIP_RECOGNIZE_NATION_QATARID = 2,			// COUNTRY ID - QATAR
        AVIP_RECOGNIZE_NATION_SAUDIID = 3,			// COUNTRY ID - SAUDI
        AVIP_RECOGNIZE_NATION_CHINAID = 4,			// COUNTRY ID - CHINA
        AVIP_RECOGNIZE_NATION_RUSSIAID = 5,			// COUNTRY ID - RUSSIA
        AVIP_RECOGNIZE_NATION_INTERNATIONALID = 6,	// COUNTRY ID - INTERNATIONALID
        AVIP_RECOGNIZE_NATION_JAPANID = 7,			// COUNTRY ID - JAPAN
        AVIP_RECOGNIZE_NATION_INDIAID = 8,			// COUNTRY ID - INDIA
        AVIP_RECOGNIZE_NATION_VIETNAM = 9,			// COUNTRY ID - VIETNAM
    }

    /// <summary>
    /// Powers of two, though ST_AVIWRAPPERIP_GETGLOBALPARAM holds a single mode value.
    /// </summary>
    public enum ENUM_AVIWRAPPERIP_COLORMODE
    {
        AVIP_COLOR_RBG = 0x01,                  //  RBG COLOR
        AVIP_COLOR_GRAYSCALE = 0x02,            //  GRAY
        AVIP_COLOR_BLACKANDWHITE = 0x04         //  BLACK AND WHITE
    }

    public enum ENUM_AVIWRAPPERIP_SHEETTYPE
    {
        AVIP_SHEET_UNREGULAR_ASPECT_RATIO = 0x00,// Contents on the image is not in a nice rectangular shape - those images that 
                                                 // will need AutoCrop/Multicrop/IdReader/...  High Performance Operation!
        AVIP_SHEET_REGULATED = 0x01,             // Regulated forms, certificates with nicely drawn sides
        AVIP_SHEET_IDCARD = 0x02,                // Used by ID_READER to rotate id card images
        AVIP_SHEET_MULTI_CUT_REGULATED = 0x03    // 副线手动设置的每个副线进行图片自动分割输出     
    }

    public enum ENUM_AVIWRAPPERIP_DETECTION_METHOD
    {
        AVIP_DETECTION_BY_IMAGE = 0x00,         // Detection based on image
        AVIP_DETECTION_BY_DPI = 0x01,           // Detection based on dpi
        AVIP_DETECTION_BY_THRESHOLD = 0x02,     // Detection based on threshold

        /// <summary>
        /// Setting 0x10 on a base method gives its black-background variant: 0x01 | 0x10 = 0x11.
        /// </summary>
        AVIP_DETECTION_BY_IMAGE_BLACKGROUND = 0x10,         // Detection based on image with black background
        AVIP_DETECTION_BY_DPI_BLACKGROUND = 0x11,           // Detection based on dpi with black background
        AVIP_DETECTION_BY_THRESHOLD_BLACKGROUND = 0x12      // Detection based on threshold with black background
    }

    public enum ENUM_AVIWRAPPERIP_DPI_UNIT
    {
        AVIP_LENGTH_UNIT_ENGLISH = 0x01,            //以英寸为单位输出图像分辨率
        AVIP_LENGTH_UNIT_METRIC = 0x02,             //以厘米为单位输出图像分辨率
        AVIP_LENGTH_UNIT_AUTO = 0x03                //根据用户进入语言环境自动转换,如果是英文操作系统选择英寸输出,如果是中文操作系统选择厘米输出 
    }


    public enum ENUM_AVIWRAPPERIP_SCANMODE
    {
        AVIP_MACTYPE_SHEETFED = 0x00,             //该处为进纸器类型,此机型设定为不需要进出纸处理,图像的裁剪方向需要根据图像的纵横比例设定方向
        AVIP_MACTYPE_BOOKEDGE = 0x02,             //该处为书背
        AVIP_MACTYPE_ROLL = 0x04                  //此机型为滚动类型 
    }

    public enum ENUM_AVIWRAPPER_IMAGEPROCESSINGLOG_LEVEL
    {
        AVIP_LOG_LEVEL_NONE = 0x00,       // 需要写入log的记录
        AVIP_LOG_LEVEL_DEBUG = 0x01,      // 需要写入log的记录
        AVIP_LOG_LEVEL_INFO = 0x02,       // 需要写入log的记录
        AVIP_LOG_LEVEL_WARN = 0x04,       // 需要写入log的记录
        AVIP_LOG_LEVEL_ERROR = 0x08,      // 需要写入log的记录
        AVIP_LOG_LEVEL_FATAL = 0x10,      // 需要写入log的记录
        /// <summary>
        /// ALL ORs the five set levels: 0x01|0x02|0x04|0x08|0x10 = 0x1F, and NONE, which is 0, is
        /// not part of it.
        /// </summary>
        AVIP_LOG_LEVEL_ALL = (AVIP_LOG_LEVEL_DEBUG | AVIP_LOG_LEVEL_INFO | AVIP_LOG_LEVEL_WARN | AVIP_LOG_LEVEL_ERROR| AVIP_LOG_LEVEL_FATAL)
    }

    public enum ENUM_AVIWRAPPERIP_BLACKGROUND
    {
        AVIP_SHEET_TRANSPARENT = 0x00,          // 即CPI原本的八种文件类型，由于CPI中此项默认为0，故从98客户端传过来的参数和以前的版本兼容
        AVIP_SHEET_BLACK_BG_WHITE_USER = 0x01,  // 新文件类型黑底白字，在从98客户端传来的参数的基础上加1
        AVIP_SHEET_WHITE_BG_BLACK_USER = 0x02,  // 新文件类型白底黑字
        AVIP_SHEET_BLACK_WHITE_TEXT    = 0x08   // 新文件类型只包含黑色和白色的文本，该种类型的图片经过IP处理，背景色值为0xFF，黑色文本值小于256并且大于0，如果小于阈值则为黑色像素0x00，否则在背景上打毛刺实现自动IP
    }


    /// <summary>
    /// The values are distinct hex digit positions rather than a sequence, so always use the names
    /// and never compute them.
    /// </summary>
    public enum ENUM_AVIWRAPPERIP_COLOR_CHANNEL
    {
        AVIP_COLOR_CHANNEL_ALL = 0x000,         // 转化成灰度图 使用彩色图的亮度通道作为灰度	 
        AVIP_COLOR_CHANNEL_YMCK = 0x100,        // 转化成灰度图 使用CMYK通道下的Y分量作为灰度图的灰度值 	 
        AVIP_COLOR_CHANNEL_YUV_V = 0x010,       // 转化成灰度图 使用YUV通道下的V通道(绿色)的灰度值 	 
        AVIP_COLOR_CHANNEL_GREEN = 0x001        // 转化成灰度图 使用彩色图像的绿色通道	 
    }

    /// <summary>
    /// The numbers are not in order and are not contiguous, for example JPEG is 255, so casting
    /// from an index or a loop counter gives invalid codes.
    /// </summary>
    public enum ENUM_AVIWRAPPERIP_TIFFCOMPRESSION
    {
        AVIP_IMG_DOC_COMPRESSION_T6 = 4,
        AVIP_IMG_DOC_COMPRESSION_LZW = 5,
        AVIP_IMG_DOC_COMPRESSION_BMP8 = 8,
        AVIP_IMG_DOC_COMPRESSION_BMP16 = 16,
        AVIP_IMG_DOC_COMPRESSION_BMP24 = 24,
        AVIP_IMG_DOC_COMPRESSION_BMP1 = 1,
        AVIP_IMG_DOC_COMPRESSION_NONE1 = 0,
        AVIP_IMG_DOC_COMPRESSION_JPEG = 255,
        AVIP_IMG_DOC_COMPRESSION_FLATE = 6,
        AVIP_IMG_DOC_COMPRESSION_JPEG2000 = 7,
        AVIP_IMG_DOC_COMPRESSION_PACKBITS = 9
    }

    /// <summary>
    /// Marked as Flags: one result can combine several failure bits, so test with HasFlag or a
    /// mask; success is 0 and has no bits set.
    /// </summary>
    [Flags]
    public enum ENUM_AVIWRAPPERIP_STATUS
    {
        AVIP_STATUS_SUCCESS = 0x00,
        AVIP_STATUS_FAIL = 0x01,
        AVIP_STATUS_OUTPUTAREA_TOO_SMALL = 0x02,
        AVIP_STATUS_OUT_OF_MEM_FILLED = 0x04,
        AVIP_STATUS_OUT_OF_MEM_FUNC_ERROR = 0x08,
        AVIP_STATUS_OUT_OF_MEM_FAIL = 0x10,
        AVIP_STATUS_NOT_GRAY_OR_COLOR = 0x20,
        AVIP_STATUS_TWAIN_NOT_INITIALED = 0x40,
        AVIP_STATUS_ERROR_CALL_CORNERDETECTION = 0x80,
        AVIP_STATUS_IN_OUT_RET_OUT_MEM_NOT_ENOUGH = 0x100,
        AVIP_STATUS_OPEN_IMAGE_FILE_FAIL = 0x200,
        AVIP_STATUS_PARAMETERS_SET_ERROR = 0x400
    }

    // 输出图像边距等尺寸单位
    public enum ENUM_AVIWRAPPERIP_MARGIN_UNIT
    {
        AVIP_MARGIN_UNIT_PERCENT = 0x00,             // 百分比单位
        AVIP_MARGIN_UNIT_PIXEL = 0x01,				// 像素点数
    }

    // 彩色或黑白图像按阈值进行前景加粗
    // 特别说明：要求原图像为黑白二值图片，AVIWRAP_FORGROUND_THIN, AVIWRAP_FORGROUND_THIN_ALL导致前景变细。
    // nWeight参数说明：当enForegroundMethod为AVIWRAP_FORGROUND_THICK,AVIWRAP_FORGROUND_THIN或者AVIWRAP_FORGROUND_THIN
    //                 时，该参数控制处理的次数，数值越大加粗越明显，系统有默认的数值；AVIWRAP_FORGROUND_FILTER,
    //                 AVIWRAP_FORGROUND_LAPLACE,AVIWRAP_FORGROUND_FFT,该参数控制对比度，数值越大越细密，系统也有默认的
    //                 数值。
    public enum ENUM_AVIWRAPPERIP_FOREGROUND_METHOD
    {
        AVIP_FORGROUND_THICK = 0x00,                 // 前景加粗 
        AVIP_FORGROUND_THIN = 0x01,					// 前景减淡 
        AVIP_FORGROUND_THIN_ALL = 0x02,				// 激进前景减淡      
        AVIP_FORGROUND_FILTER = 0x03,					// 前景加粗模式3，采用滤波算法加粗
        AVIP_FORGROUND_LAPLACE = 0x04,				// 前景加粗模式4，采用Laplace算法加粗
        AVIP_FORGROUND_FFT = 0x05,                     // 前景加粗模式5，采用FFT算法加粗
    }

    public enum ENUM_AVIWRAPPERIP_FLIPTYPE
    {
        ENUM_AVIWRAPPERIP_FLIP_HORIZONTAL = 0x00,//水平翻转
        ENUM_AVIWRAPPERIP_FLIP_VERTICAL = 0x01   //垂直翻转
    }

    /// <summary>
    /// Only values 2 and 3 are defined; a zero-initialised struct holds 0, which is not a named
    /// member.
    /// </summary>
    public enum ENUM_AVIWRAPPERIP_CORRECTION_TYPE
    {
        ENUM_AVIWRAPPERIP_CORRECTION_BOOKFORM = 0x02,              //适合文件图像，自动枕形畸变上下文件整体裁剪后转换到自适应大小
        ENUM_AVIWRAPPERIP_CORRECTION_BOOKFORM_MULTI = 0x03         //自动枕形畸变上下文件整体裁剪后转换到用户指定大小
    }

    // 双联去重类型
    public enum ENUM_AVIWRAPPERIP_DUPLEXMERGE_TYPE
    {
        AVIP_DUPLEXMERGE_NORMAL = 0x00,             // 普通双联去重，效率较快，同时适合色彩背景或者灰度背景
        AVIP_DUPLEXMERGE_BLACKBACKGROUND = 0x01        // 单联图像为黑色背景时使用，效率较快，画面质量较差（原理是将背景色值相减）
    }

    /// <summary>
    /// The LINEAR limit works out to at most sqrt(m² + h² + w²); for example, m=0, h=300 and w=400
    /// gives 500.
    /// </summary>
    public enum ENUM_AVIWRAPPERIP_CONTENTDESKEW_CONVERTMETHOD
    {
        ENUM_AVIWRAPPERIP_LINEAR = 0,                 // the value should restrict:uiTargetImageHeight <= sqr(nMarginValue*nMarginValue + uiOriImgHeight*uiOriImgHeight + uiOriImgWidth*uiOriImgWidth),Recommend relation: uiTargetImageHeight = sqr(nMarginValue*nMarginValue + uiOriImgHeight*uiOriImgHeight + uiOriImgWidth*uiOriImgWidth)
        ENUM_AVIWRAPPERIP_LINEAR_v2 = 1,			   // the restriction is: uiTargetImageHeight <= uiOriImageHeight, Recommend: uiTargetImageHeight = uiOriImageHeight 	
        ENUM_AVIWRAPPERIP_BILINEAR_INTERPOLATION = 2,
        ENUM_AVIWRAPPERIP_BILINEAR_INTERPOLATION_WITH_SHIFT31 = 3,
    }

    public enum ENUM_AVIWRAPPERIP_CARDID_DIRECTION
    {
        // 身份证正反面
        ENUM_AVIWRAPPERIP_CARDID_DIRECTION_FRONT_CARD = 0x00,                     // 正面照
        ENUM_AVIWRAPPERIP_CARDID_DIRECTION_BACK_CARD = 0x01,                       // 反面照
        ENUM_AVIWRAPPERIP_CARDID_DIRECTION_PASSPORT = 0x02,                       // 护照	
        ENUM_AVIWRAPPERIP_CARDID_DIRECTION_NONE_CARD = 0x03
    };

    public enum ENUM_AVIWRAPPERIP_RGBRANGE
    {
        ENUM_AVIWRAPPERIP_RGBRANGE_FULL = 0x00,                       //RGB FULL 范围 ：0~255
        ENUM_AVIWRAPPERIP_RGBRANGE_STANDARD = 0x01                    //RGB 标准输入输出范围：16~235
    }

    public enum ENUM_AVIWRAPPERIP_COLORSTANDARD
    {
        ENUM_AVIWRAPPERIP_COLORSTANDARD_AUTO = 0x00,                 //系统自动检测色彩标准
        ENUM_AVIWRAPPERIP_COLORSTANDARD_BT709 = 0x01,                //对输入图像执行ITU-R BT.709标准检测
        ENUM_AVIWRAPPERIP_COLORSTANDARD_BT601 = 0x02                 //对输入图像执行ITU-R BT.601标准检测
    }

    /// <summary>
    /// The value 0x04 is not defined, so CUSTOM stays at 0x05.
    /// </summary>
    public enum ENUM_AVIWRAPPERIP_PHOTOZONE_FORM
    {
        // 关键字最多4个
        ENUM_AVIWRAPPERIP_PHOTOZONE_FORM_1M_STANDARD = 0x00,            //   拍照区域为标准单寸备案照的有效区域
        ENUM_AVIWRAPPERIP_PHOTOZONE_FORM_1M_UP = 0x01,                  //   拍照区域为单寸备案照上部分的有效区域
        ENUM_AVIWRAPPERIP_PHOTOZONE_FORM_1M_BOTTOM = 0x02,              //   拍照区域为单寸备案照下部分的有效区域
        ENUM_AVIWRAPPERIP_PHOTOZONE_FORM_2M_STANDARD = 0x03,            //   拍照区域为标准双寸备案照的有效区域
        ENUM_AVIWRAPPERIP_PHOTOZONE_FORM_CUSTOM = 0x05,                 //   自定义区域的有效区域
    }
}
