using System;
using System.Runtime.InteropServices;

namespace AldeZo
{
    #region 回调（Callbacks）

    // 初始化设备回调函数的返回值类型
    public enum EVENT_RETID
    {
        /// <summary>
        /// Values start at 1, so a zeroed return value matches neither member.
        /// </summary>
        EVENTRET_Stop = 1,         //返回终止
        EVENTRET_Continue = 2    //返回继续
    }

    // 图像色彩模式
    public enum SCANAPI_CHANNEL
    {
        /// <summary>
        /// ALL and GRAY share the value 0, so a value of 0 cannot tell packed from gray, and
        /// converting 0 back to a name gives either one.
        /// </summary>
        SCANAPI_CHANNEL_ALL = 0,      //打包通道
        SCANAPI_CHANNEL_GRAY = 0,      //灰度通道
        SCANAPI_CHANNEL_RED = 1,      //红色通道
        SCANAPI_CHANNEL_GREEN = 2,    //绿色通道
        SCANAPI_CHANNEL_BLUE = 3      //蓝色通道
    }

    // 灰度通道扫描方式
    public enum SCANAPI_GRAY_CHANNEL
    {
        /// <summary>
        /// Default scanning is 0, so a zero-initialised setting selects it.
        /// </summary>
        SCANAPI_GRAY_CH_DefaultAlways = 0,   //默认的灰度扫描方式
        SCANAPI_GRAY_CH_AllChannels = 1,     //红绿蓝灰 四次灰度扫描合并方式
        SCANAPI_GRAY_CH_AllAndWhite = 2      //红绿蓝白 四次灰度扫描合并方式
    }

    // 设备端口信息
    public enum SCANAPI_PORT_TYPE
    {
        SCANAPI_PORT_TYPE_PARALLEL = 0, //并口
        SCANAPI_PORT_TYPE_USB = 1,      //USB口
        SCANAPI_PORT_TYPE_SCSI = 2,     //SCSI口
        SCANAPI_PORT_TYPE_1394 = 3      //1394口
    }

    //分辨率信息
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SCANAPI_DPI_DEF
    {
        /// <summary>
        /// Each field is a 32-bit unsigned DPI value; with Pack = 1 and four fields the struct is
        /// exactly 16 bytes, and the field order must match the native definition.
        /// </summary>
        public UInt32 dwMin;
        public UInt32 dwDef;
        public UInt32 dwMax;
        public UInt32 dwPhy;
    }


    //光学部分参数
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SCANAPI_LENS_CAPABILITY
    {
        /// <summary>
        /// Pack = 1 removes padding, so the double that follows the two UInt32 fields and both
        /// SCANAPI_XY values sit unaligned; any added or reordered field shifts every later offset
        /// seen by native code.
        /// </summary>
        public SCANAPI_DPI_DEF xDpi;      //x方向分辨率信息
        public SCANAPI_DPI_DEF yDpi;      //y方向分辨率信息
        public SCANAPI_XY xyMinScanSize;          //支持的扫描范围下限
        public SCANAPI_XY xyMaxScanSize;          //支持的扫描范围上限
        public UInt32 dwLampStableTime;         //光源灯泡预热时间【灯泡预热时间对打开设备造成延时,可忽略】
        public int lLeftAdjust;            //在光学部件不动的情况下，将左边缘补偿0.1mm,可忽略
        public int lUpAdjust;              //在光学部件不动的情况下，将顶边缘补偿0.1mm,可忽略
        public double dbMaxPaperLength;     //支持的最大纸张长度
        /// <summary>
        /// A single byte at the end; with Pack = 1 no padding follows, so the marshalled size is
        /// the exact sum of the field sizes.
        /// </summary>
        public Byte bNumberOfFrame;
    }


    //定义扫描端口结构
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct SCANAPI_PORT
    {
        /// <summary>
        /// Explicit layout overlays the four port structs at offset 4, so only the member matching
        /// type holds meaningful data; reading another member reinterprets the same bytes. The
        /// union starts at 4 because the enum occupies four bytes.
        /// </summary>
        [FieldOffset(0)]
        public SCANAPI_PORT_TYPE type;
        /// <summary>
        /// Parallel data is a single UInt16, so with Pack = 1 the whole struct spans 6 bytes when
        /// this member is the one in use, and the largest overlay decides the size.
        /// </summary>
        [FieldOffset(4)]
        public SCANAPI_PORT_PARALLEL port_parallel;
        /// <summary>
        /// The USB, SCSI and 1394 members share the same bytes as the parallel member; writing one
        /// overwrites the others. With two UInt16 fields the USB and SCSI overlays make the struct
        /// 8 bytes in total.
        /// </summary>
        [FieldOffset(4)]
        public SCANAPI_PORT_USB port_usb;
        [FieldOffset(4)]
        public SCANAPI_PORT_SCSI port_scsi;
        [FieldOffset(4)]
        public SCANAPI_PORT_1394 port_1394;
    }

    //定义扫描端口结构
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SCANAPI_PORT_PARALLEL
    {
        /// <summary>
        /// Only meaningful when the enclosing port type is SCANAPI_PORT_TYPE_PARALLEL.
        /// </summary>
        public UInt16 wLPT;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SCANAPI_PORT_USB
    {
        /// <summary>
        /// Only meaningful when the enclosing port type is SCANAPI_PORT_TYPE_USB.
        /// </summary>
        public UInt16 wVID;
        public UInt16 wPID;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SCANAPI_PORT_SCSI
    {
        /// <summary>
        /// Only meaningful when the enclosing port type is SCANAPI_PORT_TYPE_SCSI.
        /// </summary>
        public UInt16 wAdapterID;
        public UInt16 wLUN;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SCANAPI_PORT_1394
    {
        /// <summary>
        /// Only meaningful when the enclosing port type is SCANAPI_PORT_TYPE_1394.
        /// </summary>
        public UInt16 w;
    }

    //版本信息
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SCANAPI_VERSION_INFO
    {
        /// <summary>
        /// With Pack = 1 the four UInt16 parts take 8 bytes in order major, minor, release, build.
        /// </summary>
        public UInt16 wMajor;             //版本号中的主版本号
        public UInt16 wMinor;             //版本号中的次版本号
        public UInt16 wRelease;           //版本号中的发布版本号
        public UInt16 wBuilt;             //版本号中build的次数
    }

    //二维坐标参数
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SCANAPI_XY
    {
        /// <summary>
        /// Two doubles, 16 bytes; the values are passed through without conversion, so their unit
        /// is whatever the native side uses.
        /// </summary>
        public Double x;
        public Double y;
    }

    // 扫仪硬件图像处理功能标志
    public enum HWIP_FLAGS
    {
        /// <summary>
        /// Each value is a distinct bit, so flags can be combined with bitwise OR; 0x01 | 0x02 |
        /// 0x08 = 0x0B asks for crop and deskew, blank page removal and auto level together.
        /// </summary>
        HW_IP_CROPDESKEW = 0x01, //裁剪和纠斜
        HW_IP_REMOVE_BLANK_PAGE = 0x02, //去空白页
        HW_IP_AUTOCOLOR = 0x04, //自动检测
        HW_IP_AUTOLEVEL = 0x08, //自动色阶
        HW_IP_BRIGHTNESS = 0x10, //亮度
        HW_IP_CONTRAST = 0x20, //对比度
        HW_IP_GAMMA = 0x40, //伽玛
        /// <summary>
        /// The highest bit defined here, 0x80; all eight flags together give 0xFF.
        /// </summary>
        HW_IP_ONLY = 0x80, //仅处理Buffer.
    }




    #endregion



    #region 纯AI版本高级配置结构体

    /// <summary>
    /// 纯AI版本高级图像处理配置
    /// <para>注：结构体内的Enable项均代表是否启用该功能，
    /// 为0时，不论后续参数传递为何，均表示不开启对应功能，
    /// 为1时，根据后续不同参数开启或不开启功能</para>
    /// </summary>
    public struct ST_ADVANCED_CONFIG
    {
        /// <summary>
        /// 自动裁剪和纠偏
        /// </summary>
        public _AutoCropAndDeskew AutoCropAndDeskew;
        /// <summary>
        /// 固定裁剪
        /// </summary>
        public _Crop Crop;
        /// <summary>
        /// 色彩匹配
        /// </summary>
        public _ColorMatch ColorMatch;
        /// <summary>
        /// 去网纹
        /// </summary>
        public _Descreen Descreen;
        /// <summary>
        /// 底片增强
        /// </summary>
        public _AutoDensity AutoDensity;
        /// <summary>
        /// 旋转
        /// </summary>
        public _Rotate Rotate;
        /// <summary>
        /// 自动旋转
        /// </summary>
        public _AutoRotate AutoRotate;
        /// <summary>
        /// 正反面旋转
        /// </summary>
        public _DuplexRotate DuplexRotate;
        /// <summary>
        /// 图像缩放
        /// </summary>
        public _Resize Resize;
        /// <summary>
        /// OCR 文本朝向矫正
        /// </summary>
        public _OCRRecognizeText OCRRecognizeText;
        /// <summary>
        /// OCR 文本朝向矫正附带输出
        /// </summary>
        public _OCRRecognizeTextOutput OCRRecognizeTextOutput;
        /// <summary>
        /// 条码识别
        /// </summary>
        public _Barcode Barcode;
        /// <summary>
        /// 去除黑边
        /// </summary>
        public _FillEdgeColor FillEdgeColor;
        /// <summary>
        /// 去除穿孔
        /// </summary>
        public _RemovePunchHole RemovePunchHole;
        /// <summary>
        /// 空白页检测
        /// </summary>
        public _DetectBlankPage DetectBlankPage;
        /// <summary>
        /// 背景去除
        /// </summary>
        public _RemoveBackground RemoveBackground;
        /// <summary>
        /// 图像降噪
        /// </summary>
        public _Denoise Denoise;
        /// <summary>
        /// 图像锐化
        /// </summary>
        public _Sharpen Sharpen;
        /// <summary>
        /// 红印增强
        /// </summary>
        public _RedTypeEnhance RedTypeEnhance;
        /// <summary>
        /// 水印
        /// </summary>
        public _Watermark Watermark;
        /// <summary>
        /// 边框填充
        /// </summary>
        public _BorderFill BorderFill;
        /// <summary>
        /// 紫荧光识别
        /// </summary>
        public _DetectUVSecurity DetectUVSecurity;
        /// <summary>
        /// 自动增强
        /// </summary>
        public _AutoEnhance AutoEnhance;
        /// <summary>
        /// 减少彩噪
        /// </summary>
        public _ChromaSubSampling ChromaSubSampling;
        /// <summary>
        /// 自动文档分析
        /// </summary>
        public _DocumentAnalysis DocumentAnalysis;
        /// <summary>
        /// 自动文档区位置分析
        /// </summary>
        public _DocumentAreaAnalysis DocumentAreaAnalysis;
        /// <summary>
        /// 照片区解板
        /// </summary>
        public _PhotoZoneForm PhotoZoneForm;
        /// <summary>
        /// 字体加粗
        /// </summary>
        public _ForegroundBoldness ForegroundBoldness;
        /// <summary>
        /// 背景平滑化
        /// </summary>
        public _SmoothBackground SmoothBackground;
        /// <summary>
        /// 按识别到的图像边缘截取图像
        /// </summary>
        public _DeskewCropbyBorder DeskewCropbyBorder;
        /// <summary>
        /// 自动矫正无文字图像
        /// </summary>
        public _AutoOrientation AutoOrientation;
        /// <summary>
        /// 边框自动取色填充
        /// </summary>
        public _BorderAutoFill BorderAutoFill;
        /// <summary>
        ///  经济型彩转黑（灰度）
        /// </summary>
        public _ColorDroppedOut ColorDroppedOut;
        /// <summary>
        /// 保留指定颜色
        /// </summary>
        public _ColorOnly ColorOnly;
        /// <summary>
        /// 区域识别
        /// </summary>
        public _ZoneRecognize ZoneRecognize;
        /// <summary>
        /// 正反合一
        /// </summary>
        public _DuplexMerge DuplexMerge;
        /// <summary>
        /// 开启/关闭按照页面扩边功能
        /// </summary>
        public _ExtendBorder ExtendBorder;
        /// <summary>
        /// 黑白二值剔除
        /// </summary>
        public _RemainBlackWhite RemainBlackWhite;
        /// <summary>
        /// 色点匹配消除
        /// </summary>
        public _ColorRemoveRemain ColorRemoveRemain;
        /// <summary>
        /// 匹配输出到指定大小的图像
        /// </summary>
        public _MatchImageToSize MatchImageToSize;
        /// <summary>
        /// 去扫扰线
        /// </summary>
        public _StreakCompensate StreakCompensate;
        /// <summary>
        /// 浓淡场矫正
        /// </summary>
        public _Normalize Normalize;
        /// <summary>
        /// 自定义照片区
        /// </summary>
        public _CustomPhotoZone CustomPhotoZone;
        /// <summary>
        /// 文件拆分
        /// </summary>
        public _Split Split;
        /// <summary>
        /// 多图裁剪
        /// </summary>
        public _MultiCrop MultiCrop;
        /// <summary>
        /// 多流输出
        /// </summary>
        public _MultiOutput MultiOutput;
        /// <summary>
        /// 消除穿透
        /// </summary>
        public _RemovePenetration RemovePenetration;
        /// <summary>
        /// 彩转单多灰
        /// </summary>
        public _ConvertImageMode ConvertImageMode;


        /// <summary>
        /// 条纹滤除参数,设置该参数调用AviWrapperIP_SingleProcByOption才生效,AviWrapperIP_SingleProc使用的是COutStream向后传递下载的图像数据默认是输出该图像处理
        /// 开关关闭,未传该参数和对该参数赋0均认为关闭该项图像处理
        /// </summary>
        public ST_AVIWRAPPERIP_STREAKFILTER StreakFilter;


        /// <summary>
        /// 畸变矫正参数,设置该参数调用AviWrapperIP_SingleProcByOption才生效,AviWrapperIP_SingleProc使用的是COutStream向后传递下载的图像数据默认是输出该图像处理
        /// 开关关闭,未传该参数和对该参数赋0均认为关闭该项图像处理
        /// </summary>
        public ST_AVIWRAPPERIP_DISTORTIONCORRECTION DistortionCorrection;
        /// <summary>
        /// 内容高精度纠偏参数,设置该参数调用AviWrapperIP_SingleProcByOption才生效,AviWrapperIP_SingleProc使用的是COutStream向后传递下载的图像数据默认是输出该图像处理
        /// 开关关闭,未传该参数和对该参数赋0均认为关闭该项图像处理
        /// </summary>
        public ST_AVIWRAPPERIP_CONTENTDESKEW stContentDeskew;




        /// <summary>
        /// 自动裁剪和纠斜
        /// </summary>
        public struct _AutoCropAndDeskew
        {
            /// <summary>
            /// 裁剪开关
            /// </summary>
            public Int32 nEnableAutoCrop;
            /// <summary>
            /// 纠斜开关
            /// </summary>
            public Int32 nEnableAutoDeskew;
            /// <summary>
            /// 图像底色检测范围，缺省坐标系范围：0或255 精度：0
            /// </summary>
            public _ColorDetectRange ColorDetectRange;
            /// <summary>
            /// 主方向内缩裁剪 缺省：3.00(mm)
            /// </summary>
            public _InnerCutted InnerCutted;
            /// <summary>
            /// 是否按背景色范围内去围图像
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bDeskewAutoBackground;


            /// <summary>
            /// 图像底色检测范围
            /// </summary>
            public struct _ColorDetectRange
            {
                /// <summary>
                /// 最小检测颜色
                /// </summary>
                public ST_COLOR_INDEX stMinDetectColor;
                /// <summary>
                /// 最大检测颜色
                /// </summary>
                public ST_COLOR_INDEX stMaxDetectColor;
            }

            /// <summary>
            /// 主方向内缩裁剪
            /// </summary>
            public struct _InnerCutted
            {
                /// <summary>
                /// x方向内缩裁剪距离
                /// </summary>
                public UInt32 ulX;
                /// <summary>
                /// y方向内缩裁剪距离
                /// </summary>
                public UInt32 ulY;
            }
        }


        /// <summary>
        /// 自动密度调整
        /// </summary>
        public struct _AutoDensity
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
        }

        /// <summary>
        /// 自动增强
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct _AutoEnhance
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 产品信息照片区是否启用ICC校正
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bPhotoUseICC;
            /// <summary>
            /// ICC校正Profile文件路径 暂已拓展，但不生效
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
            public string szProfile;
            /// <summary>
            /// Ranges and the suggested value are given on each field of the nested struct below.
            /// </summary>
            public _ST_GAMMA_PARAM stGamma;


            /// <summary>
            /// Four doubles; no layout attribute, so default sequential layout applies and field
            /// order must match the native struct.
            /// </summary>
            public struct _ST_GAMMA_PARAM
            {
                /// <summary>
                /// 总体Gamma值，范围1.3-2.0之间，建议1.8
                /// </summary>
                public double dMasterValue;
                /// <summary>
                /// red通道gamma值，范围1.3-2.0之间，建议1.8

                /// </summary>
                public double dRedlValue;
                /// <summary>
                /// green通道gamma值，范围1.3-2.0之间，建议1.8

                /// </summary>
                public double dGreenlValue;

                /// <summary>
                /// blue通道gamma值，范围1.3-2.0之间，建议1.8
                /// </summary>
                public double dBlueValue;
            }
        }

        /// <summary>
        /// 正反面自动检测方向功能，自动矫正无文字图像
        /// </summary>
        public struct _AutoOrientation
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
        }

        /// <summary>
        /// 自动旋转
        /// </summary>
        public struct _AutoRotate
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// OCR类型
            /// </summary>
            public ENUM_AVISP_RECOGNIZE_TOOL enOCRType;
            /// <summary>
            /// Occupies the same size as an enum; its order after enOCRType must match the native
            /// struct.
            /// </summary>
            public ENUM_AVIIP_AUTOROTATE_METHOD enMethod;
        }

        /// <summary>
        /// 条码识别
        /// </summary>
        public struct _Barcode
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 识别条码是否检查页面类型
            /// </summary>
            public Int32 nEnableCheckPageType;
            /// <summary>
            /// 条码数量,用于指定识别条码数量上限
            /// </summary>
            public UInt32 unCount;
            /// <summary>
            /// 图像指定识别范围
            /// </summary>
            public IntPtr stImageRect;
            /// <summary>
            /// 伽玛
            /// </summary>
            public Double dGamma;
            /// <summary>
            /// Marshalled as one byte; without I1 a bool would be marshalled as a 4-byte Win32 BOOL
            /// and shift every following field.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bPartOfType;
            /// <summary>
            /// Together with pTypeList below, this count is the number of entries read through that
            /// pointer, so the two must agree.
            /// </summary>
            public UInt32 uiCountPartOfType;
            /// <summary>
            /// 指定识别条码的类型
            /// </summary>
            public IntPtr pTypeList;
            /// <summary>
            /// 查询识别方法
            /// </summary>
            public ENUM_AVIIP_BARCODEDETECT_METHOD enDetectMethod;
            /// <summary>
            /// 解码策略
            /// </summary>
            public ENUM_AVIIP_BARCODECODEC_STRATEGY enCodecStrategy;
            /// <summary>
            /// 识别前是否需要缩放
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bResizeDpi;
            /// <summary>
            /// Last field; adding fields after it changes the size the native side expects.
            /// </summary>
            public ENUM_AVIIP_BARCODERECOGNIZEEX_SPECIALSTRATEGY enSpecialStrategy;
        }

        /// <summary>
        /// 边框自动取色填充
        /// </summary>
        public struct _BorderAutoFill
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
        }

        /// <summary>
        /// 边框填充，功能同纠斜底色，默认关闭，开关，由应用层确认是否启用
        /// </summary>
        public struct _BorderFill
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 是否按纠斜底色填充
            /// </summary>
            public Int32 nAutoColorFill;
            /// <summary>
            /// 填充边框的时候是否缩减内切边界
            /// </summary>
            public Double fReduce;
            /// <summary>
            /// 边框填充的背景检测范围
            /// </summary>
            public _BackgroundColorDetectRange BackgroundColorDetectRange;
            /// <summary>
            /// 边框填充色
            /// </summary>
            public ST_COLOR_INDEX stFillColorInBorder;
            /// <summary>
            /// 边框填充的背景检测范围
            /// </summary>
            public struct _BackgroundColorDetectRange
            {
                /// <summary>
                /// 最小检测颜色
                /// </summary>
                public ST_COLOR_INDEX stMinDetectColor;
                /// <summary>
                /// 最大检测颜色
                /// </summary>
                public ST_COLOR_INDEX stMaxDetectColor;
            }
        }

        /// <summary>
        /// 减少彩噪
        /// </summary>
        public struct _ChromaSubSampling
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 半径，去色噪的范围
            /// </summary>
            public Int32 nRadius;
            /// <summary>
            /// 强度，范围是[0,100],1-都比较弱，26 25 24较为合适
            /// </summary>
            public Int32 nWeight;
        }


        /// <summary>
        /// 经济型彩转黑（灰度）
        /// </summary>
        public struct _ColorDroppedOut
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 保留红色结果，大于等于1:保留原始结果 大于等于2:提升alpha，仅针对彩转灰有效
            /// </summary>
            public Int32 nRemainRedChannel;
            /// <summary>
            /// 保留绿色结果，大于等于1:保留原始结果 大于等于2:提升alpha，仅针对彩转灰有效
            /// </summary>
            public Int32 nRemainGreenChannel;
            /// <summary>
            /// 保留蓝色结果，大于等于1:保留原始结果 大于等于2:提升alpha，仅针对彩转灰有效
            /// </summary>
            public Int32 nRemainBlueChannel;
        }

        /// <summary>
        /// 色彩匹配
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct _ColorMatch
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 图像匹配Profile文件路径
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
            public string szIcmProfilePath;
            /// <summary>
            /// Gamma值
            /// </summary>
            public ST_BASIC_CONFIG._Gamma stGamma;
        }

        /// <summary>
        /// 保留指定颜色
        /// </summary>
        public struct _ColorOnly
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 指定识别色彩
            /// </summary>
            public ST_COLOR_INDEX stDetectColor;
        }

        /// <summary>
        /// 色点匹配消除
        /// </summary>
        public struct _ColorRemoveRemain
        {
            /// <summary>
            /// 开关，0为暂停处理，1为常规处理
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 仅对已经被判定为红色的区域进行修改，0为关，1为开
            /// </summary>
            public Int32 nIsRemoving;
            /// <summary>
            /// 常规处理的颜色类型，0：自由色，1：红，2：绿，3：蓝，4：紫，5：金，6：橙，7：茶，8：灰，9：火，10：明红，11：杨红，12：天蓝，13：科蓝，14：蓝紫，15：淡绿，16：深绿，17：嫩绿，18：果绿，19：橘黄，20：土黄，21：桃色，22：栗色，23：墨绿，24：草绿，25：浅紫，26：黄，27：木绿，28：珊瑚，29：淡橙，30：橘红，31：灰色1，32：灰色2，33：灰色3，34：灰色4，35：灰色5，36：灰色6，37：灰色7，38：灰色8
            /// </summary>
            public Int32 nColorFlag;
            /// <summary>
            /// 常规处理被判定为红色的敏感度调整,若nColorFlag为自由色，则输出无效，此参数可选择调至小于1，范围为0.15~1（0.15最敏感）
            /// </summary>
            public Double fSensitivity;
            /// <summary>
            /// 常规处理被判定为红色的灰度阈值，若nColorFlag为自由色，则此输出无效，此保留255，范围为 0~255 （0最敏感）
            /// </summary>
            public Byte byGrayThd;
            /// <summary>
            /// 反向处理开关，0为关，1为开，若开启，则需调用功能变为点必须修改nIsRemoving为0和ColorDroppedOut功能（如不需要可关闭）
            /// </summary>
            public Int32 nEnableReverseOperation;
            /// <summary>
            /// 反向处理的颜色类型，0：自由色，1：红，2：绿，3：蓝，4：紫，5：金，6：橙，7：茶，8：灰，9：火，10：明红，11：杨红，12：天蓝，13：科蓝，14：蓝紫，15：淡绿，16：深绿，17：嫩绿，18：果绿，19：橘黄，20：土黄，21：桃色，22：栗色，23：墨绿，24：草绿，25：浅紫，26：黄，27：木绿，28：珊瑚，29：淡橙，30：橘红，31：灰色1，32：灰色2，33：灰色3，34：灰色4，35：灰色5，36：灰色6，37：灰色7，38：灰色8
            /// </summary>
            public Int32 nColorFlag_ReverseOperation;
            /// <summary>
            /// 反向处理被判定为红色的敏感度调整,若nColorFlag为自由色，则输出无效，此参数可选择调至小于1，范围为0.15~1（0.15最敏感）
            /// </summary>
            public Double fSensitivity_ReverseOperation;
            /// <summary>
            /// 反向处理被判定为红色的灰度阈值，若nColorFlag为自由色，则此输出无效，此保留255，范围为 0~255 （0最敏感）
            /// </summary>
            public Byte byGrayThd_ReverseOperation;
            /// <summary>
            /// 指定的色彩，范围为（0-255）
            /// </summary>
            public ST_COLOR_INDEX stSpecifiedColor;
            /// <summary>
            /// 色差，色度差值，范围为（0-255）
            /// </summary>
            public Double dHueRange;
            /// <summary>
            /// 亮度差，亮度值，范围为（0-255）
            /// </summary>
            public Double dLightnessRange;
            /// <summary>
            /// 反向处理的指定的色彩，范围为（0-255）
            /// </summary>
            public ST_COLOR_INDEX stSpecifiedColor_ReverseOperation;
            /// <summary>
            /// 反向处理的色差，色度差值，范围为（0-255）
            /// </summary>
            public Double dHueRange_ReverseOperation;
            /// <summary>
            /// 反向处理的亮度差，亮度值，范围为（0-255）
            /// </summary>
            public Double dLightnessRange_ReverseOperation;
        }

        /// <summary>
        /// 彩转单多灰
        /// </summary>
        public struct _ConvertImageMode
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 彩色转单/多灰图的方式
            /// </summary>
            public ENUM_AVIWRAPPERIP_IMAGE_MODE enImageMode;
            /// <summary>
            /// Holds the extra options for the conversion chosen by enImageMode.
            /// </summary>
            public _ExtraConfig ExtraConfig;

            /// <summary>
            /// 彩色转单/多灰图的额外配置预留
            /// </summary>
            public struct _ExtraConfig
            {
                /// <summary>
                /// Only the gray conversion has extra options here.
                /// </summary>
                public _ToGrayConfig ToGrayConfig;

                /// <summary>
                /// nEnable decides whether enColorChannel is used when converting colour to gray.
                /// </summary>
                public struct _ToGrayConfig
                {
                    /// <summary>
                    /// 彩转灰时，是否选择指定通道
                    /// </summary>
                    public Int32 nEnable;
                    /// <summary>
                    /// 彩图转灰图时提取的通道
                    /// </summary>
                    public ENUM_AVIWRAPPERIP_COLOR_CHANNEL enColorChannel;
                }
            }
        }

        /// <summary>
        /// 固定裁剪
        /// </summary>
        public struct _Crop
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 矩形，精度0.1mm
            /// </summary>
            public ST_RECT stRect;
        }

        /// <summary>
        /// 自定义照片区
        /// </summary>
        public struct _CustomPhotoZone
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 标准产品信息卡照片区域，必要时可取场景0.00001毫米
            /// </summary>
            public ST_RECT rcStandardRect;
            /// <summary>
            /// 去除图像边缘直线干扰，0：否，1：是
            /// </summary>
            public Int32 nRemoveLine;
            /// <summary>
            /// 最小连通域的模糊权重（大小），建议值4（取值范围：小于ImageWidth和ImageHeight）
            /// </summary>
            public Int32 nBlurWeight;
            /// <summary>
            /// 定位框图再向上偏移该距离，反向偏移填负值，单位1/10毫米
            /// </summary>
            public Int32 nTopMove;
            /// <summary>
            /// 噪点大小，建议值0
            /// </summary>
            public Int32 nNoiseSize;
            /// <summary>
            /// Passed as a plain Int32 with no documented range.
            /// </summary>
            public Int32 nNotReferenceRect;
        }

        /// <summary>
        /// 图像去噪
        /// </summary>
        public struct _Denoise
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 噪点大小，范围3-30
            /// </summary>
            public Int32 nNoiseSize;
            /// <summary>
            /// 强度，范围是[0,100],1-都比较弱，26 25 24较为合适
            /// </summary>
            public Int32 nWeight;
            /// <summary>
            /// 半径，去色噪的范围，必须=3
            /// </summary>
            public Int32 nRadius;
        }

        /// <summary>
        /// 去网纹
        /// </summary>
        public struct _Descreen
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 去网纹强度0~5(通用处理模式，采用OpenCV算法处理)
            /// </summary>
            public Int32 nValue;
        }

        /// <summary>
        /// 按识别到的图像边缘截取图像
        /// </summary>
        public struct _DeskewCropbyBorder
        {
            /// <summary>
            /// Same on/off convention as the other nEnable fields: 0 turns the feature off.
            /// </summary>
            public Int32 nEnable;
        }

        /// <summary>
        /// 空白页检测
        /// </summary>
        public struct _DetectBlankPage
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 抛弃0 标记1 不处理2
            /// </summary>
            public Int32 nValue;
        }

        /// <summary>
        /// 紫荧光
        /// </summary>
        public struct _DetectUVSecurity
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 自适应阈值
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bEnableAdjust;
            /// <summary>
            /// 敏感度 取值范围 [0.0,10.0]
            /// </summary>
            public Double dSensitivity;
        }

        /// <summary>
        /// 自动文档分析
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct _DocumentAnalysis
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 文字语言
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
            public string szOCRLanguage;
        }

        /// <summary>
        /// 自动文档位置分析
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct _DocumentAreaAnalysis
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// OCR类型
            /// </summary>
            public ENUM_AVISP_RECOGNIZE_TOOL enOCRType;
            /// <summary>
            /// 文字语言
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
            public string szOCRLanguage;
            /// <summary>
            /// 识别图像区域
            /// </summary>
            public ST_RECT stImageRect;
        }

        /// <summary>
        /// 正反合一
        /// </summary>
        public struct _DuplexMerge
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 背景色：正反面拼接的背景色
            /// </summary>
            public ST_COLOR_INDEX stColor;
            /// <summary>
            /// 正反拼接的类型：背对背合一、正对正合一（0、1）,横向/纵向正反合一(2、3)
            /// </summary>
            public ENUM_AVIIP_DUPLEXMERGE_TYPE enMergeType;
        }

        /// <summary>
        /// 正反面旋转
        /// </summary>
        public struct _DuplexRotate
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 扫描模式
            /// </summary>
            public ENUM_AVIIP_DUPLEX enDuplex;
            /// <summary>
            /// 正面图片的旋转参数
            /// </summary>
            public _Rotate stFrontRotate;
            /// <summary>
            /// 反面图片的旋转参数
            /// </summary>
            public _Rotate stRearRotate;
        }

        /// <summary>
        /// 按页面边界扩边功能（活动纸张四周）
        /// </summary>
        public struct _ExtendBorder 
        {
            /// <summary>
            /// Same on/off convention as the other nEnable fields: 0 turns the feature off
            /// regardless of the values that follow.
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 扩展四周边界距离
            /// </summary>
            public ST_MARGIN_EDGE stExtendEdge;
            /// <summary>
            /// 填充颜色
            /// </summary>
            public ST_COLOR_INDEX stFillColorInEdge;
        }

        /// <summary>
        /// 去除黑边
        /// </summary>
        public struct _FillEdgeColor
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 图像边距，精度：像素
            /// </summary>
            public ST_MARGIN_EDGE stMarginEdge;
            /// <summary>
            /// 填充色
            /// </summary>
            public ST_COLOR_INDEX stFillColorInEdge;
        }

        /// <summary>
        /// 字体加粗
        /// </summary>
        public struct _ForegroundBoldness
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 图像加粗方法
            /// </summary>
            public ENUM_AVIIP_FOREGROUND_METHOD enForegroundMethod;
            /// <summary>
            /// 加粗程度 建议小于等于5
            /// </summary>
            public UInt32 dwWeight;
        }

        /// <summary>
        /// 匹配图像大小
        /// </summary>
        public struct _MatchImageToSize
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 对齐方式（使用ENUM_AVIIP_MATCHIMAGETOSETSIZE_ALIGNMENT中无区分枚举的值）
            /// </summary>
            public ENUM_AVIIP_MATCHIMAGETOSETSIZE_ALIGNMENT enAlignment;
            /// <summary>
            /// 原始图像相对目标图像左上角水平偏移量
            /// </summary>
            public Int32 lOriX;
            /// <summary>
            /// 原始图像相对目标图像左上角垂直偏移量
            /// </summary>
            public Int32 lOriY;
            /// <summary>
            /// 目标图像宽
            /// </summary>
            public Int32 nTargetWidth;
            /// <summary>
            /// 目标图像高
            /// </summary>
            public Int32 nTargetHeight;
            /// <summary>
            /// 目标图像水平分辨率
            /// </summary>
            public Int32 nTargetDpiX;
            /// <summary>
            /// 目标图像垂直分辨率
            /// </summary>
            public Int32 nTargetDpiY;
            /// <summary>
            /// 背景填充色
            /// </summary>
            public ST_COLOR_INDEX stBorderColor;
        }

        /// <summary>
        /// 多图裁剪
        /// </summary>
        public struct _MultiCrop
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 精度0.1mm
            /// </summary>
            public UInt32 uiRectNum;
            /// <summary>
            /// 矩形数组
            /// </summary>
            public IntPtr pstRect;
            /// <summary>
            /// 是否自动识别坐标
            /// </summary>
            public Int32 nAuto;
            /// <summary>
            /// 识别照片的最小宽度
            /// </summary>
            public UInt32 uiMinWidth;
            /// <summary>
            /// 识别照片的最小高度
            /// </summary>
            public UInt32 uiMinHeight;
            /// <summary>
            /// 是否有图像1:有 0:没有
            /// </summary>
            public Int32 nHasBlackImage;
            /// <summary>
            /// 背景检测范围（自定义）
            /// </summary>
            public _stColorRange stColorRange;
            /// <summary>
            /// 自动识别照片位置并且只返回坐标，不生成裁剪出来的照片图像文件1:生效 0:不生效
            /// </summary>
            public Int32 nAutoOnlyGetLoc;


            /// <summary>
            /// 背景检测范围（自定义）
            /// </summary>
            public struct _stColorRange
            {
                /// <summary>
                /// 最小检测颜色
                /// </summary>
                public ST_COLOR_INDEX stMinDetectColor;
                /// <summary>
                /// 最大检测颜色
                /// </summary>
                public ST_COLOR_INDEX stMaxDetectColor;
            }
        }



        /// <summary>
        /// 多流输出
        /// </summary>
        public struct _MultiOutput
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// Settings for the extra gray output stream.
            /// </summary>
            public _GrayConfig GrayConfig;
            /// <summary>
            /// Settings for the extra black-and-white output stream.
            /// </summary>
            public _BWConfig BWConfig;
            /// <summary>
            /// 额外自定义输出灰图的个数
            /// </summary>
            public UInt32 uiAmountOfAddSet;
            /// <summary>
            /// 详情见 _AddGray
            /// </summary>
            public IntPtr pAddGrayConfigs;
            /// <summary>
            /// 详情见 _AddBW
            /// </summary>
            public IntPtr pAddBwConfigs;



            /// <summary>
            /// Binarisation settings; nThresholdValue is meant for the 0 to 255 range.
            /// </summary>
            public struct _BWConfig
            {
                /// <summary>
                /// 开关
                /// </summary>
                public Int32 nEnable;
                /// <summary>
                /// Output resolution for the black-and-white stream.
                /// </summary>
                public UInt32 unDpi;
                /// <summary>
                /// Chooses the global thresholding method.
                /// </summary>
                public ENUM_AVIWRAPPERIP_THRESHOLD_GLOBAL_METHOD enAutoThreshold;
                /// <summary>
                /// 建议128 范围[0-255]
                /// </summary>
                public Int32 nThresholdValue;
            }

            /// <summary>
            /// Settings for the gray output: which colour channel to take and at what resolution.
            /// </summary>
            public struct _GrayConfig
            {
                /// <summary>
                /// 开关
                /// </summary>
                public Int32 nEnable;
                /// <summary>
                /// Channel that is extracted when producing the gray output.
                /// </summary>
                public ENUM_AVIWRAPPERIP_COLOR_CHANNEL enColorChannel;
                /// <summary>
                /// Output resolution for the gray stream.
                /// </summary>
                public UInt32 unDpi;
            }
        }

        /// <summary>
        /// 浓淡场校正
        /// </summary>
        public struct _Normalize
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnableNormalize;
            /// <summary>
            /// 最小检测颜色
            /// </summary>
            public ST_COLOR_INDEX stMinColor;
            /// <summary>
            /// 最大检测颜色
            /// </summary>
            public ST_COLOR_INDEX stMaxColor;
        }

        /// <summary>
        /// OCR 进行文本朝向矫正
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct _OCRRecognizeText
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// OCR类型
            /// </summary>
            public ENUM_AVISP_RECOGNIZE_TOOL enOCRType;
            /// <summary>
            /// Fixed 512-character inline buffer; with CharSet.Unicode this takes 1024 bytes in the
            /// native struct, and longer strings are truncated to fit.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
            public string szOCRLanguage;
            /// <summary>
            /// 图像指定识别范围的矩形数，建议值=1(全图识别)，取值范围>=0,当此值为数值2时，需在stImageRect内设置两个矩形；当没给stImageRect赋值 默认整张图像识别
            /// </summary>
            public UInt32 unCount;
            /// <summary>
            /// 图像指定识别范围
            /// </summary>
            public IntPtr stImageRect;
        }

        /// <summary>
        /// OCR 进行文本朝向矫正附带输出
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct _OCRRecognizeTextOutput
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// OCR类型
            /// </summary>
            public ENUM_AVISP_RECOGNIZE_TOOL enOCRType;
            /// <summary>
            /// Same inline 512-character Unicode buffer as in _OCRRecognizeText, 1024 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
            public string szOCRLanguage;
            /// <summary>
            /// File type used for the OCR output that is written alongside.
            /// </summary>
            public ENUM_AVIIP_FILE_OUTPUT_TYPE enFileType;
        }



        /// <summary>
        /// 照片区解板（去网纹+消除干扰+旋转显示照片区居中）
        /// </summary>
        public struct _PhotoZoneForm
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
        }

        /// <summary>
        /// 红印增强
        /// </summary>
        public struct _RedTypeEnhance
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// Detailed enhancement settings; used only when nEnable is non-zero.
            /// </summary>
            public ST_REDTYPE_ENHANCE stRedTypeEnhance;
        }

        /// <summary>
        /// 黑白二值剔除
        /// </summary>
        public struct _RemainBlackWhite
        {
            /// <summary>
            /// Same on/off convention as the other nEnable fields.
            /// </summary>
            public Int32 nEnable;
        }

        /// <summary>
        ///  背景去除（仅在彩色模式下生效；设置此功能无需关闭自动色彩模式）
        /// </summary>
        public struct _RemoveBackground
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 0:删除背景色  1:恢复背景色
            /// </summary>
            public Int32 nFillColor;
            /// <summary>
            /// 强度，范围是[0,100],不建议调整，非0开启，30左右最合理，越小越弱，越大越强
            /// </summary>
            public Int32 nWeight;
            /// <summary>
            /// 半径，去色范围，必须是3，选3算法最合理
            /// </summary>
            public Int32 nRadius;
        }

        /// <summary>
        /// 消除穿透
        /// </summary>
        public struct _RemovePenetration
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 噪点范围3-30
            /// </summary>
            public Int32 nNoiseSize;
            /// <summary>
            /// 局部阈值半径大小
            /// </summary>
            public UInt32 dwRadius;
            /// <summary>
            /// 局部阈值范围 0-20
            /// </summary>
            public Int32 nOffSet;
            /// <summary>
            /// 1:平均背景显示 0:不开启
            /// </summary>
            public Int32 bAveragebackground;
        }

        /// <summary>
        /// 去除穿孔
        /// </summary>
        public struct _RemovePunchHole
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 去除穿孔是否自定义填充穿孔色
            /// </summary>
            public Int32 nIsFillCustomColorInHole;
            /// <summary>
            /// 穿孔填充色
            /// </summary>
            public ST_COLOR_INDEX stFillColorInHole;
        }

        /// <summary>
        /// 图像缩放
        /// </summary>
        public struct _Resize
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 输出图像分辨率
            /// </summary>
            public Int32 nOutputDpi;
            /// <summary>
            /// 是否分别设置x，y方向上的分辨率
            /// </summary>
            public Int32 nSeparatelySetting;
            /// <summary>
            /// 图像的x方向上分辨率
            /// </summary>
            public Int32 nOutputDpiX;
            /// <summary>
            /// 图像的y方向上分辨率
            /// </summary>
            public Int32 nOutputDpiY;
        }

        /// <summary>
        /// 旋转
        /// </summary>
        public struct _Rotate
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 旋转角度
            /// </summary>
            public Double dValue;
            /// <summary>
            /// 旋转过程中的空白区域填充色
            /// </summary>
            public ST_COLOR_INDEX stFillColorInBlankArea;
        }
        /// <summary>
        /// 图像锐化
        /// </summary>
        public struct _Sharpen
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 图像锐化权重
            /// </summary>
            public Int32 nWeight;
            /// <summary>
            /// 模糊半径
            /// </summary>
            public Int32 nRadius;
            /// <summary>
            /// 制图
            /// </summary>
            public ENUM_AVIIP_SHARPEN_USE_CASE enUseCase;
        }

        /// <summary>
        /// 背景平滑化
        /// </summary>
        public struct _SmoothBackground
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 背景平滑化权重，范围：0-100，建议值1
            /// </summary>
            public Int32 nWeight;
            /// <summary>
            /// 背景平滑化半径，范围：3-15，建议值5
            /// </summary>
            public Int32 nRadius;
        }

        /// <summary>
        /// 文件拆分
        /// </summary>
        public struct _Split
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 是否保留源图像
            /// </summary>
            public Int32 nKeepSrcImg;
            /// <summary>
            /// 图像拆分类型
            /// </summary>
            public ENUM_AVIIP_SPLITTYPE enSplitType;
            /// <summary>
            /// 拆后总页数，当拆分图片类型为按N等分（ENUM_AVIIP_SPLITTYPE::E_AVIIP_SPLITTYPE_EQUAL_ALLPAGE）有效
            /// </summary>
            public Int32 nSpecifyPageCount;
            /// <summary>
            /// 象素区间值，当拆分图片类型为按象素点区间拆分（ENUM_AVIIP_SPLITTYPE::E_AVIIP_SPLITTYPE_BY_INTERVAL）有效
            /// </summary>
            public Int32 nSpecifyPixelSection;
            /// <summary>
            /// 行数区间值，当拆分图片类型为按行数据区间拆分（ENUM_AVIIP_SPLITTYPE::E_AVIIP_SPLITTYPE_BY_LINE）有效
            /// </summary>
            public Int32 nSpecifyLineSection;
            /// <summary>
            /// 拆分页面的指定顺序个数，比如拆成4页，可以指定顺序为（2，4，1，3），即原图切成上下两部分，输出为第二部分，第四部分，第一部分，第三部分，总的输出为4页
            /// </summary>
            public Int32 nSpecifyOrderCount;
            /// <summary>
            /// nSpecifyOrderCount非0时，该数组内为拆分页面的指定顺序
            /// </summary>
            public IntPtr pnSpecifyOrder;
        }

        /// <summary>
        /// 去扫描线(条纹滤除功能)
        /// </summary>
        public struct _StreakCompensate
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 高亮处扫描线的y坐标
            /// </summary>
            public Int32 nHighlightTop;
            /// <summary>
            /// 高亮处扫描线距图像左侧的x坐标
            /// </summary>
            public Int32 nHighlightLeft;
            /// <summary>
            /// 高亮-扫描线的宽度
            /// </summary>
            public Int32 nHighlightWidth;
            /// <summary>
            /// 阴影处扫描线的y坐标
            /// </summary>
            public Int32 nShadowTop;
            /// <summary>
            /// 阴影处扫描线距图像左侧的x坐标
            /// </summary>
            public Int32 nShadowLeft;
            /// <summary>
            /// 阴影处扫描线的宽度
            /// </summary>
            public Int32 nShadowWidth;
            /// <summary>
            /// 扫描线采样间隔 取值范围：[5-25] 点击“确定”时更新到配置文件
            /// </summary>
            public Int32 nSampleline;
            /// <summary>
            /// 扫描线采样系数 取值范围：[-70 - 70]点击“确定”时更新到配置文件
            /// </summary>
            public Int32 nThreshold;
            /// <summary>
            /// 扫描线采样降噪 取值范围：[0-100] 点击“确定”时更新到配置文件
            /// </summary>
            public Int32 nWeight;
            /// <summary>
            /// 扫描线Lab值补偿暂时弃用
            /// </summary>
            public Int32 nLabCompensate;
            /// <summary>
            /// 图像横向补偿暂时弃用
            /// </summary>
            public Int32 nHeightOriAdjust;
        }

        /// <summary>
        /// 水印
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct _Watermark
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// 水印位置
            /// </summary>
            public ENUM_AVIIP_WATERMARK_POSITION enWatermarkPos;
            /// <summary>
            /// 本地水印图像文件的全路径
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
            public string szImagePath;
            /// <summary>
            /// 防水印方式：0透明背景，1不透明背景，2不透明背景，背景自动填充
            /// </summary>
            public UInt32 nTransparency;
        }

        /// <summary>
        /// 区域识别
        /// </summary>
        public struct _ZoneRecognize
        {
            /// <summary>
            /// 开关
            /// </summary>
            public Int32 nEnable;
            /// <summary>
            /// Anchor area used to classify the page before the zones in pZoneInfo are recognised.
            /// </summary>
            public ST_ANCHOR_INFO stClassify;
            /// <summary>
            /// 待识别区域数量
            /// </summary>
            public Int32 nCount;
            /// <summary>
            /// 待识别区域信息
            /// </summary>
            public IntPtr pZoneInfo;
        }
    }


    #endregion

    #region 接口结构
    /// <summary>
    /// 区域识别结果
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ST_ANCHOR_INFO
    {
        /// <summary>
        /// 区域类型
        /// </summary>
        public ENUM_AVIIP_ZONE_TYPE enZoneType;
        /// <summary>
        /// OCR语言
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string szOCRLanguage;
        /// <summary>
        /// 区域位置,精度0.1mm
        /// </summary>
        public ST_RECT rcPos;
        /// <summary>
        /// 匹配范围X轴的偏移范围，单位：毫米，可取0
        /// </summary>
        public Int32 nRangeX;
        /// <summary>
        /// 匹配范围X轴的偏移范围，单位：毫米，可取0
        /// </summary>
        public Int32 nRangeY;
        /// <summary>
        /// 区域文字内容
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string szContent;
    }
    #endregion

    #region 新版v1.6.4.17254图像处理接口高级功能相关结构体（风格与纯AI版本高级配置类型对齐）

    /// <summary>
    /// OpenUICommand指令中AVISCANAPI_Buttons按钮索引
    /// </summary>
    public struct ST_AVISCANAPI_BUTTON_TYPE
    {
        /// <summary>
        /// Readonly, so it can only be set by marshalling or by default initialisation, never by
        /// later assignment in managed code.
        /// </summary>
        public readonly AVISCANAPI_BUTTON_TYPE enButtonType;//扫描仪支持OpenUICommand API的按钮索引
    }
    /// <summary>
    /// 新版v1.6.4.17254区域识别结果
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ST_AVIWRAPPERIP_ANCHOR_INFO
    {
        /// <summary>
        /// Same layout as ST_ANCHOR_INFO, but rcPos here is in micrometres rather than 0.1 mm, so
        /// values are not interchangeable: 10 mm is 100 there and 10000 here.
        /// </summary>
        public ENUM_AVIWRAPPERIP_ZONE_TYPE enZoneType;//区域类型
        /// <summary>
        /// Inline 512-character Unicode buffer, 1024 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string szOCRLanguage;//OCR语言
        /// <summary>
        /// Unit is micrometres, so 1 mm is 1000.
        /// </summary>
        public ST_AVIWRAPPERIP_RECT rcPos;//区域位置,单位微米
        /// <summary>
        /// Horizontal matching tolerance in millimetres; 0 disables the offset.
        /// </summary>
        public Int32 nRangeX;//匹配范围X轴的偏移范围，单位：毫米，可取0
        /// <summary>
        /// Named as the Y offset even though the comment says X; it holds the vertical matching
        /// tolerance in millimetres.
        /// </summary>
        public Int32 nRangeY;//匹配范围X轴的偏移范围，单位：毫米，可取0
        /// <summary>
        /// Inline 512-character Unicode buffer for the recognised text; longer content is
        /// truncated.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string szContent;//区域文字内容
    };

    /// <summary>
    /// 抗红眼
    /// </summary>
    public struct ST_AVIWRAPPERIP_ANTIREDEYE
    {
        /// <summary>
        /// Same on/off convention as the other nEnable fields.
        /// </summary>
        public Int32 nEnable;//开关
        /// <summary>
        /// One-byte bool; default marshalling would use four bytes and shift the float fields after
        /// it.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool bAuto;
        /// <summary>
        /// Declared as float, so each ratio takes 4 bytes despite the d prefix; changing the type
        /// to double would change the struct size.
        /// </summary>
        public float dRatioLeft;
        public float dRatioTop;
        public float dRatioRight;
        public float dRatioBottom;
    }

    /// <summary>
    /// HSL色调信息调整
    /// </summary>
    public struct ST_AVIWRAPPERIP_APPLYHSL
    {
        /// <summary>
        /// Same on/off convention as the other nEnable fields.
        /// </summary>
        public Int32 nEnable;//开关
        /// <summary>
        /// Signed, so negative shifts are allowed.
        /// </summary>
        public Int32 nHueShift;
        public Int32 nSaturationShift;
        public Int32 nLightnessShift;
    }

    /// <summary>
    /// 任意图像旋转
    /// </summary>
    public struct ST_AVIWRAPPERIP_ARBITRARY
    {
        /// <summary>
        /// Same on/off convention as the other nEnable fields.
        /// </summary>
        public Int32 nEnable;//开关
        /// <summary>
        /// Rotation angle as a double.
        /// </summary>
        public Double dArbitrary;
        /// <summary>
        /// Selects the rotation variant applied to dArbitrary.
        /// </summary>
        public ENUM_AVIWRAPPERIP_ARBITRARY_TYPE enArbitraryType;
        /// <summary>
        /// Colour used to fill the area uncovered by rotation.
        /// </summary>
        public ST_AVIWRAPPERIP_COLOR stColor;
    }

    /// <summary>
    /// 自动
    /// </summary>
    public struct ST_AVIWRAPPERIP_AUTO
    {
        /// <summary>
        /// Same on/off convention as the other nEnable fields.
        /// </summary>
        public Int32 nEnable;//开关
        /// <summary>
        /// Filter selector passed as an Int32.
        /// </summary>
        public Int32 nFilter;
        /// <summary>
        /// Saturation, contrast and brightness follow as doubles in this fixed order.
        /// </summary>
        public Double dSaturation;
        public Double dContrast;
        public Double dBrightness;
        /// <summary>
        /// Nested gamma settings; their size is part of this struct.
        /// </summary>
        public ST_AVIWRAPPERIP_GAMMA_PARAM stGamma;
    }

    /// <summary>
    /// 自动亮度
    /// </summary>
    public struct ST_AVIWRAPPERIP_AUTOBRIGHTNESS
    {
        /// <summary>
        /// Same on/off convention as the other nEnable fields.
        /// </summary>
        public Int32 nEnable;//开关
        /// <summary>
        /// Parameter for the method chosen by enAutoBrightness.
        /// </summary>
        public Double dParam;
        public ENUM_AUTOBRIGHTNESS_METHOD enAutoBrightness;
    }

    /// <summary>
    /// 自动色彩检测
    /// </summary>
    public struct ST_AVIWRAPPERIP_AUTOCOLORDETECT
    {
        /// <summary>
        /// Same on/off convention as the other nEnable fields.
        /// </summary>
        public Int32 nEnable;//开关
        /// <summary>
        /// Pointer rather than a value, so the memory it points to must stay valid for the whole
        /// native call.
        /// </summary>
        public IntPtr euMode;
    }

    /// <summary>
    /// 自动裁剪
    /// </summary>
    public struct ST_AVIWRAPPERIP_AUTOCROP
    {
        /// <summary>
        /// Same field order as ST_AVIWRAPPERIP_AUTODESKEW, so the two have identical layout.
        /// </summary>
        public Int32 nEnable;//开关
        /// <summary>
        /// One byte, as with every I1 bool here.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool bMinFilter;
        /// <summary>
        /// Background range used to find the page edge.
        /// </summary>
        public _ColorDetectRange ColorDetectRange;//图像底色检测范围
        /// <summary>
        /// Inward trim applied after cropping.
        /// </summary>
        public _InnerCutted InnerCutted;//主方向内缩裁剪
        /// <summary>
        /// One-byte bool at the end; default marshalling would use 4 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool bDeskewAutoBackground;

        /// <summary>
        /// The minimum and maximum colours bound the background range.
        /// </summary>
        public struct _ColorDetectRange
        {
            /// <summary>
            /// Lower bound of the background colour range.
            /// </summary>
            public ST_AVIWRAPPERIP_COLOR_INDEX stMinDetectColor;//最小检测颜色
            /// <summary>
            /// Upper bound of the background colour range.
            /// </summary>
            public ST_AVIWRAPPERIP_COLOR_INDEX stMaxDetectColor;//最大检测颜色
        }

        /// <summary>
        /// Inward trim in x and y; unsigned, so it cannot be negative.
        /// </summary>
        public struct _InnerCutted
        {
            /// <summary>
            /// Trim distance along x.
            /// </summary>
            public UInt32 ulX;//x方向内缩裁剪距离
            /// <summary>
            /// Trim distance along y.
            /// </summary>
            public UInt32 ulY;//y方向内缩裁剪距离
        }
    }

    /// <summary>
    /// 自动密度
    /// </summary>
    public struct ST_AVIWRAPPERIP_AUTODENSITY
    {
        /// <summary>
        /// Same on/off convention as the other nEnable fields.
        /// </summary>
        public Int32 nEnable;//开关
    }

    /// <summary>
    /// 自动纠斜
    /// </summary>
    public struct ST_AVIWRAPPERIP_AUTODESKEW
    {
        /// <summary>
        /// Layout matches ST_AVIWRAPPERIP_AUTOCROP field for field.
        /// </summary>
        public Int32 nEnable;//开关
        /// <summary>
        /// One-byte bool.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool bMinFilter;
        /// <summary>
        /// Background range used to find the page edge.
        /// </summary>
        public _ColorDetectRange ColorDetectRange;//图像底色检测范围
        /// <summary>
        /// Inward trim after deskewing.
        /// </summary>
        public _InnerCutted InnerCutted;//主方向内缩裁剪
        /// <summary>
        /// One-byte bool.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool bDeskewAutoBackground;

        /// <summary>
        /// The minimum and maximum colours bound the background range.
        /// </summary>
        public struct _ColorDetectRange
        {
            /// <summary>
            /// Lower bound of the background colour range.
            /// </summary>
            public ST_AVIWRAPPERIP_COLOR_INDEX stMinDetectColor;//最小检测颜色
            /// <summary>
            /// Upper bound of the background colour range.
            /// </summary>
            public ST_AVIWRAPPERIP_COLOR_INDEX stMaxDetectColor;//最大检测颜色
        }

        /// <summary>
        /// Unsigned trim distances in x and y.
        /// </summary>
        public struct _InnerCutted
        {
            /// <summary>
            /// Trim distance along x.
            /// </summary>
            public UInt32 ulX;//x方向内缩裁剪距离
            /// <summary>
            /// Trim distance along y.
            /// </summary>
            public UInt32 ulY;//y方向内缩裁剪距离
        }
    }

    /// <summary>
    /// 自动增强
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ST_AVIWRAPPERIP_AUTOENHANCE
    {
        /// <summary>
        /// Same on/off convention as the other nEnable fields.
        /// </summary>
        public Int32 nEnable;//开关
        /// <summary>
        /// One-byte bool.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool bPhotoUseICC;//照片区是否启用ICC校正
        /// <summary>
        /// Inline 512-character Unicode buffer, 1024 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string szProfile;//ICC校正Profile文件路径
        /// <summary>
        /// Private, so managed code cannot set it directly; it still takes up space in the
        /// marshalled layout and is passed with default values.
        /// </summary>
        private ST_AVIWRAPPERIP_GAMMA_PARAM stGamma;
    }

    /// <summary>
    /// 自动旋转
    /// </summary>
    public struct ST_AVIWRAPPERIP_AUTOROTATE
    {
        /// <summary>
        /// Same on/off convention as the other nEnable fields.
        /// </summary>
        public Int32 nEnable;//开关
        /// <summary>
        /// OCR engine used to decide orientation.
        /// </summary>
        public ENUM_AVIWRAPPERIP_RECOGNIZE_TOOL enOCRType;//OCR类型
        /// <summary>
        /// Rotation method; it follows enOCRType in the native order.
        /// </summary>
        public ENUM_AVIWRAPPERIP_AUTOROTATE_METHOD enMethod;
    }

    /// <summary>
    /// 自动白平衡
    /// </summary>
    public struct ST_AVIWRAPPERIP_AUTOWHITEBALANCE
    {
        /// <summary>
        /// Same on/off convention as the other nEnable fields.
        /// </summary>
        public Int32 nEnable;//开关
    }

    /// <summary>
    /// 自动曝光
    /// </summary>
    public struct ST_AVIWRAPPERIP_AUTUEXPOSURE
    {
        /// <summary>
        /// Same on/off convention as the other nEnable fields.
        /// </summary>
        public Int32 nEnable;//开关
        /// <summary>
        /// Weight and mapping value are doubles; no range is given here.
        /// </summary>
        public Double dWeight;
        /// <summary>
        /// Target value for the exposure mapping.
        /// </summary>
        public Double dMappingValue;
        /// <summary>
        /// How image statistics are gathered.
        /// </summary>
        public ENUM_AVIWRAPPERIP_AUTUEXPOSURE_STATISTICS enStatistics;
        /// <summary>
        /// Intended use that the exposure targets.
        /// </summary>
        public ENUM_AVIWRAPPERIP_AUTUEXPOSURE_TYPE enPurposeType;
    }

    /// <summary>
    /// 背景检测范围
    /// </summary>
    public struct ST_AVIWRAPPERIP_BACKGROUNDCOLORDETECTRANGE
    {
        /// <summary>
        /// Lower bound of the background colour range.
        /// </summary>
        public ST_AVIWRAPPERIP_COLOR_INDEX stMinDetectColor;//最小检测颜色
        /// <summary>
        /// Upper bound of the background colour range.
        /// </summary>
        public ST_AVIWRAPPERIP_COLOR_INDEX stMaxDetectColor;//最大检测颜色
    }

    /// <summary>
    /// 条码读取器
    /// </summary>
    public struct ST_AVIWRAPPERIP_BARCODEREADER
    {
        /// <summary>
        /// Same field order as _Barcode up to enSpecialStrategy, after which the JSON fields are
        /// added.
        /// </summary>
        public Int32 nEnable;//开关
        /// <summary>
        /// Non-zero also checks the page type.
        /// </summary>
        public Int32 nEnableCheckPageType;//识别条码是否检查页面类型
        /// <summary>
        /// Upper limit on the number of barcodes.
        /// </summary>
        public UInt32 unCount;//条码数量
        /// <summary>
        /// Pointer to the recognition area; it must stay valid during the call.
        /// </summary>
        public IntPtr stImageRect;//图像指定识别范围
        /// <summary>
        /// Gamma applied before recognition.
        /// </summary>
        public Double dGamma;//伽玛
        /// <summary>
        /// One-byte bool.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool bPartOfType;
        /// <summary>
        /// Number of entries read through pTypeList.
        /// </summary>
        public UInt32 uiCountPartOfType;
        /// <summary>
        /// Pointer to the array of barcode types to recognise.
        /// </summary>
        public IntPtr pTypeList;//指定识别条码的类型
        /// <summary>
        /// Method used to search for barcodes.
        /// </summary>
        public ENUM_AVIWRAPPERIP_BARCODEDETECT_METHOD enDetectMethod;//查询识别方法
        /// <summary>
        /// Decoding strategy.
        /// </summary>
        public ENUM_AVIWRAPPERIP_BARCODECODEC_STRATEGY enCodecStrategy;//解码策略
        /// <summary>
        /// One-byte bool.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool bResizeDpi;//识别前是否需要缩放
        /// <summary>
        /// Special strategy option; it comes before the JSON fields.
        /// </summary>
        public ENUM_AVIWRAPPERIP_BARCODERECOGNIZEEX_SPECIALSTRATEGY enSpecialStrategy;
        /// <summary>
        /// One-byte bool that decides whether the JSON string below is used.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool bSetByJson;
        /// <summary>
        /// Marshalled as an ANSI char pointer, so a managed string is converted with the system
        /// code page rather than UTF-8; non-ASCII text will not arrive as UTF-8 unless it is
        /// encoded first.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string szParamUTF8Json;
    }

    /// <summary>
    /// 条码内容
    /// </summary>
    public struct ST_AVIWRAPPERIP_BARCODE_CONTENT
    {
        /// <summary>
        /// Size field; the native side uses it to identify the struct version.
        /// </summary>
        public Int32 nStructSize;
        /// <summary>
        /// Type of the barcode that was decoded.
        /// </summary>
        public ENUM_AVIWRAPPERIP_BARCODETYPE enBarcodeType;
        /// <summary>
        /// Native pointer to the text; it must be read with Marshal and is not owned here.
        /// </summary>
        public IntPtr pszBarcodeText;
    }

    /// <summary>
    /// 条码信息
    /// </summary>
    public struct ST_AVIWRAPPERIP_BARCODE_INFO
    {
        /// <summary>
        /// Size field, as in the other result structs.
        /// </summary>
        public Int32 nStructSize;
        /// <summary>
        /// Number of items at pstBarcodeItem.
        /// </summary>
        public UInt32 nCount;
        /// <summary>
        /// Native array of ST_AVIWRAPPERIP_BARCODE_ITEM; step through it by the marshalled size of
        /// that struct.
        /// </summary>
        public IntPtr pstBarcodeItem;
    }

    /// <summary>
    /// 条码项
    /// </summary>
    public struct ST_AVIWRAPPERIP_BARCODE_ITEM
    {
        /// <summary>
        /// Size field, as in the other result structs.
        /// </summary>
        public Int32 nStructSize;
        /// <summary>
        /// Page type and angle for this item.
        /// </summary>
        public ST_PageTypeInfo PageTypeInfo;
        /// <summary>
        /// Number of entries at pstBarcodeContent.
        /// </summary>
        public UInt32 nCount;
        /// <summary>
        /// Native array of ST_AVIWRAPPERIP_BARCODE_CONTENT.
        /// </summary>
        public IntPtr pstBarcodeContent;

        /// <summary>
        /// Nested struct that holds the page type and angle.
        /// </summary>
        public struct ST_PageTypeInfo
        {
            /// <summary>
            /// Detected page type.
            /// </summary>
            public ENUM_AVIWRAPPERIP_PAGETYPE enPageType;
            /// <summary>
            /// Page angle as a double.
            /// </summary>
            public Double dAngle;
        }
    }

    /// <summary>
    /// 模糊效果
    /// </summary>
    public struct ST_AVIWRAPPERIP_BLUR
    {
        /// <summary>
        /// Same on/off convention as the other nEnable fields.
        /// </summary>
        public Int32 nEnable;//开关
        /// <summary>
        /// Blur method selector.
        /// </summary>
        public ENUM_AVIWRAPPERIP_BLUR_METHOD enBlurMethod;
    }

    /// <summary>
    /// 边框填充
    /// </summary>
    public struct ST_AVIWRAPPERIP_BORDERFILL
    {
        /// <summary>
        /// Same on/off convention as the other nEnable fields.
        /// </summary>
        public Int32 nEnable;//开关
        /// <summary>
        /// Non-zero fills with the deskew background colour.
        /// </summary>
        public Int32 nAutoColorFill;//是否按纠斜底色填充
        /// <summary>
        /// Declared as a double despite the f prefix and a yes/no description; it takes 8 bytes.
        /// </summary>
        public Double fReduce;//填充边框的时候是否缩减内切边界
        /// <summary>
        /// Background detection range used for filling.
        /// </summary>
        public ST_AVIWRAPPERIP_BACKGROUNDCOLORDETECTRANGE BackgroundColorDetectRange;//边框填充的背景检测范围
        /// <summary>
        /// Colour used to fill the border.
        /// </summary>
        public ST_AVIWRAPPERIP_COLOR_INDEX stFillColorInBorder;//边框填充色
    }

    /// <summary>
    /// 亮度
    /// </summary>
    public struct ST_AVIWRAPPERIP_BRIGHTNESS
    {
        /// <summary>
        /// Same on/off convention as the other nEnable fields.
        /// </summary>
        public Int32 nEnable;//开关
        /// <summary>
        /// Brightness value; signed, so negative values are allowed.
        /// </summary>
        public Int32 nValue;
    }
    #endregion
}
