/*
 * Declares the value types that carry image-processing settings and results across P/Invoke, each
 * mirroring a record the native library reads or writes. C# structs default to sequential layout,
 * so each field sits at the offset set by declaration order and natural alignment. Reordering,
 * retyping or inserting a field therefore shifts every later offset the native side sees.
 * ST_AVIWRAPPERIP_IMAGEPROCESS gathers most per-operation settings by value into one record.
 * IntPtr fields refer to arrays, chains and buffers that must live in unmanaged memory for as long
 * as native code uses them.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace avAPIWrapperNET
{
    /// <summary>
    /// Channels are unsigned and followed by a reserved slot, so the type marshals to 16 bytes.
    /// ST_AVIWRAPPERIP_COLOR_INDEX uses three signed fields and 12 bytes, so the two are not
    /// interchangeable.
    /// </summary>
    public struct ST_AVIWRAPPERIP_COLOR
    {
        public uint dwRed;             //red        Value
        public uint dwGreen;           //green      Value
        public uint dwBlue;            //blue       Value
        public uint dwReserved;        //reserved     
    }

    /// <summary>
    /// Four corner points held by value. ST_AVIWRAPPERIP_DISTORTIONCORRECTION embeds this type
    /// directly as stCoordinate, while ST_AVIWRAPPERIP_CORNERDETECTION refers to its coordinates
    /// only through a pointer.
    /// </summary>
    public struct ST_AVIWRAPPERIP_CORNERDETECTION_RES
    {
        public uint dwSizeofByte;
        public ST_AVIWRAPPERIP_POINT ptTop;
        public ST_AVIWRAPPERIP_POINT ptLeft;
        public ST_AVIWRAPPERIP_POINT ptRight;
        public ST_AVIWRAPPERIP_POINT ptBottom;
    }

    /// <summary>
    /// The mix of sizes produces padding. nEnable is at 0; the two 40-byte margin records are
    /// 8-aligned and sit at 8 and 48; the 12-byte colour is at 88; nBorder is at 100 and
    /// bySaneDetectColor at 104. Three pad bytes follow, so nMaxSpeckleCount is at 108. byDeviation
    /// is at 112, and the total rounds up to 120.
    /// </summary>
    public struct ST_AVIWRAPPERIP_AUTOCROP
    {
        public Int32 nEnable;
        /// <summary>
        /// The inner and outer margins are separate records, and each carries its own enUnit. One
        /// can be given in percent while the other is given in pixels.
        /// </summary>
        public ST_AVIWRAPPERIP_MARGIN_EDGE stInternalMarginEdge;
        public ST_AVIWRAPPERIP_MARGIN_EDGE stExternalMarginEdge;
        public ST_AVIWRAPPERIP_COLOR_INDEX stBackgroundColor;
        //两侧背景色不一致是否作为图片边界判断
        //0:按照背景色裁边 1：根据背景色阈值自动裁边 2：根据背景色的阈值选择多个框，并分别保存为序列图片
        public Int32 nBorder;

        //扫描目标纸背景色，数值从0-255
        public Byte bySaneDetectColor;
        // 背景的噪点数量，检索数量超出噪点数量视为有文件，去除背景噪点阈值  若噪点大 适当调整数量值
        //nBorder为2的时候有效。
        public Int32 nMaxSpeckleCount;
        //黑、白、色块对应的阈值（范围：0-128）,判断背景噪点的依据
        public Byte byDeviation;
    }

    /// <summary>
    /// Every text field here is a pointer. For a P/Invoke call the marshaler copies each string
    /// into unmanaged UTF-16 memory, and a null string goes across as a null pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ST_AVIWRAPPERIP_AUTOPIPELINETEST_EMAILCONFIG
    {
        [MarshalAs(UnmanagedType.LPWStr)] public String wszSMTPAddr;
        [MarshalAs(UnmanagedType.LPWStr)] public String wszUserName;
        [MarshalAs(UnmanagedType.LPWStr)] public String wszPassword;
        [MarshalAs(UnmanagedType.LPWStr)] public String wszSender;
        [MarshalAs(UnmanagedType.LPWStr)] public String wszRecipientTo;
        [MarshalAs(UnmanagedType.LPWStr)] public String wszRecipientCC;
        public Int32 nPort;
        /// <summary>
        /// Marshaled as a single byte rather than the 4-byte Win32 BOOL that a Boolean gets by
        /// default. The native field must therefore be one byte wide, and nPort stays aligned ahead
        /// of it.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)] public Boolean bSSLConnect;
    }
    /// <summary>
    /// nEnable fills offsets 0–3 and the two byte fields take offsets 4 and 5. Alignment to Int32
    /// pads the struct to 8 bytes.
    /// </summary>
    public struct ST_AVIWRAPPERIP_AUTOROTATE
    {
        public Int32 nEnable;
        //扫描目标纸背景色，数值从0-255
        public Byte bySaneDetectColor;
        //黑、白、色块对应的阈值（范围：0-128）,判断背景噪点的依据
        public Byte byDeviation;

    }

    /// <summary>
    /// Byte and Int32 flags are interleaved, and each byte pair is padded to the next 4-byte
    /// boundary. The native declaration has to use the same widths in the same order, or every
    /// later flag is read from the wrong offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ST_AVIWRAPPERIP_BARCODEREADER
    {
        public Int32 nEnable;                           // 内建条码识读IP，是否输出条码图片，并添加包含条码文本的ArrayList数组；TRUE(输出条码图片，并添加包含条码文本的ArrayList)FALSE(不起作； 默认为是）
        /// <summary>
        /// byMaxCount and byTimeOut occupy offsets 4 and 5. Two pad bytes follow, so nEAN13 starts
        /// at 8.
        /// </summary>
        public Byte byMaxCount;                         // 最大识读条数，一个文本图片中最多识读的条码数
        public Byte byTimeOut;                          // 识读过程超时退出时间 单位为秒
        public Int32 nEAN13;                            // 使能识读类型   默认为否（FALSE)
        public Int32 nEAN8;                             // 使能识读类型       
        public Int32 nUPCE;                             // 使能识读类型        
        public Int32 nUPCA;                             // 使能识读类型       
        public Int32 nCode39;                           // 使能识读类型       
        public Int32 nCode128;                          // 使能识读类型      
        public Int32 nInferred;                         // 使能识读类型       
        public Int32 nInterleaved2of5;                  // 使能识读类型      
        public Int32 nStandard2of5;                     // 使能识读类型       
        public Int32 nQRCode;                           // 使能识读类型       
        public Int32 nDatamatrix;                       // 使能识读类型      
        public Int32 nPDF417;                           // 使能识读类型   
        public Int32 nMicroPDF417;                      // 使能识读类型        
        public Int32 nAztec;                            // 使能识读类型       
        /// <summary>
        /// Fourteen Int32 type switches from nEAN13 to nAztec run from offset 8 to 63. This byte
        /// therefore sits at 64, byStandard39 at 65, and nContinueMode at 68 after two pad bytes.
        /// </summary>
        public Byte byTV128HealthCare;                  // TRUE - enable, FALSE - not enable as default				  
        public Byte byStandard39;						// TRUE - enable, FALSE - not enable as default    			  
        public Int32 nContinueMode;						// TRUE - enable, FALSE - not enable as default			   
        public Int32 nCode25;							// TRUE - enable, FALSE - not enable as default  			   
        public Int32 nCodabar2_Strict;					// TRUE - enable, FALSE - not enable as default  			   
        public Int32 nCodabar2_Standard;				// TRUE - enable, FALSE - not enable as default  			   
        public Int32 nMultiMode;						// TRUE - enable, FALSE - not enable as default			   
        public Int32 nDecode1D;							// TRUE - enable, FALSE - not enable as default
        public Int32 nUSPSIntelligentMail;				// TRUE - enable, FALSE - not enable as default 	
        public Int32 nAutorotate;						// TRUE - enable, FALSE - not enable as default   on the direction of barcode
        public Int32 nReserved2;						// TRUE - enable, FALSE - not enable as default  				
        public Int32 nLaplaceDetect;					// change laplace value to detect	  	need reset value
        public Int32 nGradDetect;						// change barcode grad value to detect  need reset value
        public Int32 nCustomTypeLen;					// customer barcode length
        public Int32 nCustomType;						// customer barcode include: EAN13/EAN8/UPCE/UPCA/Code39/Code128/
                                                        // Interleaved2of5/Standard2of5/QRCode/Datamatrix/PDF417/MicroPDF417/Aztec/
                                                        // TV128HealthCare/Standard39/Continues/Code25/Codabar2_Strict/Codabar2_Standard/Multi
        public Int32 nASpectRatio;						// initialize value  using need set 5
        public Int32 nBinThreshold;						// initialize value  using need set 8

        public Int32 nCode11;							// TRUE - enable, FALSE - not enable as default 	
        public Int32 nInterleaved2of5_OPCC;				// TRUE - enable, FALSE - not enable as default 	
        public Int32 nMSICode;							// TRUE - enable, FALSE - not enable as default 	
        public Int32 nStandard2of5_OPCC;				// TRUE - enable, FALSE - not enable as default 	
        public Int32 nStandard2of5_IATA;				// TRUE - enable, FALSE - not enable as default 	
        public Int32 nStandard2of5_Matrix;				// TRUE - enable, FALSE - not enable as default 	
        public Int32 nStandard2of5_ITF14;				// TRUE - enable, FALSE - not enable as default 	
        public Int32 nStandard2of5_DATALOGIC;			// TRUE - enable, FALSE - not enable as default 	
        public Int32 nChinaPostAL;						// TRUE - enable, FALSE - not enable as default 	
        public Int32 nGS1_128;							// TRUE - enable, FALSE - not enable as default 	
        public Int32 nGS1_DataBarOmn;					// TRUE - enable, FALSE - not enable as default 	
        public Int32 nGS1_DataBarLtd;					// TRUE - enable, FALSE - not enable as default 	
        public Int32 nGS1_DataBarExp;					// TRUE - enable, FALSE - not enable as default 	
        public Int32 nPatchCode;						// TRUE - enable, FALSE - not enable as default 

        public Int32 nReductionFactor;					// initialize value  using need set 4, reduce image, 3 middle better
        public Int32 nCorrectionQRCode;					// correct a barcode limit value
        public Int32 nCorrectionOtherType;              //	 
    }

    /// <summary>
    /// Embedded by value as the first member of ST_AVIWRAPPERIP_IMAGEPROCESS. Its layout, including
    /// the nested rectangles and stFileTypeSetting, fixes where every later operation record
    /// begins.
    /// </summary>
    public struct ST_AVIWRAPPERIP_GETGLOBALPARAM
    {
        public int nDpiIndependent;                                     //非典型操作，暂不使用
        public ENUM_AVIWRAPPERIP_COLORMODE enColorMode;                 //色彩模式
        public ENUM_AVIWRAPPERIP_SHEETTYPE enCaliOption;    //开启校准 非矫正
        public ENUM_AVIWRAPPERIP_DETECTION_METHOD euDetectMethod;       //检测方式：基于图像大小，非整边图像的DPI是按照1英寸的大小来生成
        public ENUM_AVIWRAPPERIP_DPI_UNIT enUnit;                  // 输出图像是英制或者公制，1表示英制，2表示公制；
        public uint uiDpi;                        //图像输出的最大分辨率，用于图像类型处理
        public int enMachineType;               // sheetFed or flatbed
        public int bInvertImage;                // image's color revert or not
        public ENUM_AVIWRAPPERIP_BLACKGROUND enDocumentType;            //针对OCR识别设置的选项
        public int bRemovePunchHoles;             //需要保留圆圈的内容
        public ST_AVIWRAPPERIP_RECT rcExtraInside;                          //V3513版本没有使用这个参数，所以的文字内容查询的参数为人为选择
        public ST_AVIWRAPPERIP_RECT rcPageLimit;
        public int nRemoveFoldLine;             //remove Fold Line
        /// <summary>
        /// Held inline rather than through a pointer, so its whole size counts toward this struct
        /// and toward ST_AVIWRAPPERIP_IMAGEPROCESS.
        /// </summary>
        public ST_AVIWRAPPERIP_FILETYPESETTING stFileTypeSetting;		//基础操作相关   uint大小为8,3个参数 用于指定异形纸检测的样张角点
    }


    public struct ST_AVIWRAPPERIP_HISTOGRAM_CHANNEL
    {
        //高亮(Highlight)     参数值：范围0到255,系统默认值255   
        public Int32 nHighlight;

        //中间调(Mid-tone)  范围0到1   系统默认值(k)： 1
        public int nMidtone;

        //阴影(Shadow)   范围0到255  系统默认值：0 
        public int nShadow;
    };

    /// <summary>
    /// enNation may be AVIP_RECOGNIZE_NATION_UNKNOWN (-1), so the enum is signed. Zero selects the
    /// all-nations value, which is also what a default-initialised struct carries.
    /// </summary>
    public struct ST_AVIWRAPPERIP_IDREADER
    {
        public Int32 nEnableAutoRotate;
        public Int32 nEnableSavePhoto;
        public ENUM_AVIWRAPPERIP_ID_READER_TOOL enIDTool;
        public ENUM_AVIWRAPPERIP_RECOGNIZE_NATION enNation;
    }


    /// <summary>
    /// ByValTStr embeds each string as a fixed buffer of 512 UTF-16 characters (1024 bytes), not a
    /// pointer. szSoftware therefore starts at 4 and szArtist at 1028, suDateTimeOriginal at 2052
    /// and enTiffCompression at 2076, for 2080 bytes in all. Text longer than the buffer less its
    /// terminator is truncated.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ST_AVIWRAPPERIP_IMAGECUSTOMINFO
    {
        public Int32 bJpegEXIF; // 1（保存为JpegEXIF格式） 0（保存为JFIF格式，则不需要下列参数）
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String szSoftware;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String szArtist;
        public ST_AVIWRAPPERIP_IL_DATETIME suDateTimeOriginal;
        public ENUM_AVIWRAPPERIP_TIFFCOMPRESSION enTiffCompression;
    }

    /// <summary>
    /// Six separate Int32 fields make 24 bytes. No conversion from DateTime exists here, so each
    /// part has to be filled on its own.
    /// </summary>
    public struct ST_AVIWRAPPERIP_IL_DATETIME
    {
        public Int32 nSec;
        public Int32 nMin;
        public Int32 nHour;
        public Int32 nMDay;
        public Int32 nMonth;
        public Int32 nYear;
    }

    /// <summary>
    /// All members are embedded by value, so the marshaled record is the sum of every nested layout
    /// plus alignment padding. A new operation has to be inserted at the same position the native
    /// declaration uses. Copying this struct copies the IntPtr fields inside members such as
    /// stMultiCrop and stFilter, but not the memory they point to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ST_AVIWRAPPERIP_IMAGEPROCESS
    {
        public ST_AVIWRAPPERIP_GETGLOBALPARAM stGlobalParam;            // 图像处理全局配置
        public ST_AVIWRAPPERIP_AUTOCROP stAutoCrop;		                // 自动分割（裁边）
        public ST_AVIWRAPPERIP_AUTODESKEW stAutoDeskew;			        // 有效区域偏斜检测和校正
        public ST_AVIWRAPPERIP_SHARPEN stSharpen;				        // 锐化
        public ST_AVIWRAPPERIP_DENOISE stDenoise;		                // 降噪
        public ST_AVIWRAPPERIP_BRIGHTNESS stBrightness;			        // 亮度				
        public ST_AVIWRAPPERIP_CONTRAST stContrast;		                // 对比度
        public ST_AVIWRAPPERIP_THRESHOLD stThreshold;	                // 参考线
        public ST_AVIWRAPPERIP_HISTOGRAM stHistogram;                   // 图像直方图
        public ST_AVIWRAPPERIP_GAMMA stGamma;				            // 伽玛值
        public ST_AVIWRAPPERIP_AUTOENHANCE stAutoEnhance;		        // 自动增强
        public ST_AVIWRAPPERIP_DUPLEXMERGE stDuplexMerge;               // 双联融合
        public ST_AVIWRAPPERIP_REMOVEPUNCHHOLE stRemovePunchHole;        // 去穿孔
        public ST_AVIWRAPPERIP_DETECTBLANKPAGE stDetectBlankPage;        // 空白页检测
        public ST_AVIWRAPPERIP_AUTODENSITY stAutoDensity;                // 自动密度
        public ST_AVIWRAPPERIP_ROTATE stRotate;				            // 旋转
        public ST_AVIWRAPPERIP_BORDERFILL stBorderFill;                  // 去黑边
        public ST_AVIWRAPPERIP_REMOVEBACKGROUND stRemoveBackground;      // 去背景
        public ST_AVIWRAPPERIP_DESCREEN stDescreen;                      // 去网纹
        public ST_AVIWRAPPERIP_DETECTUVSECURITY stDetectUVSecurity;      // 检测紫外票
        public ST_AVIWRAPPERIP_AUTOROTATE stAutoRotate;                  // 自动调整方向
        public ST_AVIWRAPPERIP_CROP stCrop;                              // 裁剪
        public ST_AVIWRAPPERIP_CONVERTIMAGEMODE stConvertImageMode;       // 图像模式转换
        public ST_AVIWRAPPERIP_BARCODEREADER stBarcodeReader;            // 条码处理
        public ST_AVIWRAPPERIP_COLORMATCH stColorMatch;                  // 颜色匹配
        public ST_AVIWRAPPERIP_REMOVEPENETRATION stRemovePenetration;    // 去透印
        public ST_AVIWRAPPERIP_CHROMASUBSAMPLING stChromaSubSampling;    // 色度子采样
        public ST_AVIWRAPPERIP_COLORREMOVEREMAIN stColorRemoveRemain;    // 去除/保留颜色
        public ST_AVIWRAPPERIP_REMAINBLACKWHITE stRemainBlackWhite;      // 图像转黑白
        public ST_AVIWRAPPERIP_FLIP stFlip;                              // 反转
        public ST_AVIWRAPPERIP_FOREGROUNDBOLDNESS stForegroundBoldness;  // 内容加粗
        public ST_AVIWRAPPERIP_SMOOTHBACKGROUND stSmoothBackground;      // 背景平滑
        public ST_AVIWRAPPERIP_SMOOTH stSmooth;                          // 内容平滑
        public ST_AVIWRAPPERIP_APPLYHSL stHSL;                           // 色彩调整
        public ST_AVIWRAPPERIP_COLORDROPPEDOUT stColorDropout;           // 去除颜色
        public ST_AVIWRAPPERIP_REDTYPE_ENHANCE stRedTypeEnhance;         // 红章增强
        public ST_AVIWRAPPERIP_FILLEDGECOLOR stFillEdgeColor;            // 边缘裁切
        public ST_AVIWRAPPERIP_EXTENDBORDER stExtendBorder;              // 拉伸边框
        public ST_AVIWRAPPERIP_RESIZE stResize;                          // 修改尺寸
        public ST_AVIWRAPPERIP_WATERMARK stWaterMark;                    // 添加水印
        public ST_AVIWRAPPERIP_MATCHIMAGETOSETSIZE stMatchImageToSize;   // 尺寸匹配
        public ST_AVIWRAPPERIP_VALUEINVERT stInverseValue;               // 数值取反
        public ST_AVIWRAPPERIP_CONVERTIMG2TOPDOWN stConvertImg2TopDown;  // 图像转为自顶向下内存顺序
        public ST_AVIWRAPPERIP_STREAKCOMPENSATE stStreakCompensate;      // 条纹补偿
        public ST_AVIWRAPPERIP_NORMALIZE stNormalize;                    // 标准化
        public ST_AVIWRAPPERIP_CONVERTIMAGEBUFFER stConvertImageBuffer;  // 转化图片内存格式
        public ST_AVIWRAPPERIP_SPLIT stSplit;                            // 拆分
        public ST_AVIWRAPPERIP_MULTICROP stMultiCrop;                    // 自动提取区域并保存为序列图
        public ST_AVIWRAPPERIP_PHOTOZONEFORM stPhotoZoneForm;            // 有效区域窗体
        public ST_AVIWRAPPERIP_CUSTOMPHOTOZONE stCustomPhotoZone;        // 自定义有效区域
        public ST_AVIWRAPPERIP_IMAGESMATCH stImageMatch;                 // 图像匹配
        public ST_AVIWRAPPERIP_MULTIOUTPUT stMultiOutput;                // 异形图像多格式输出
        public ST_AVIWRAPPERIP_FILTER stFilter;                          // 滤镜
        public ST_AVIWRAPPERIP_AUTOBRIGHTNESS stAutoBrightness;          // 自动亮度
        public ST_AVIWRAPPERIP_DISTORTIONCORRECTION stDistortionCorrection; // 异形校正
        public ST_AVIWRAPPERIP_DUPLEX_ROTATE stDuplexRotate;             // 双面旋转
        public ST_AVIWRAPPERIP_STREAKFILTER stStreakFilter;              // 条纹滤波
        public ST_AVIWRAPPERIP_CONTENTDESKEW stContentDeskew;            // 整图视角转换
    }


    /// <summary>
    /// enUnit applies to all four distances. The Int32-sized enum is followed by 4 pad bytes so the
    /// doubles are 8-aligned: offsets 8, 16, 24 and 32, for 40 bytes in all.
    /// </summary>
    public struct ST_AVIWRAPPERIP_MARGIN_EDGE
    {
        public ENUM_AVIWRAPPERIP_MARGIN_UNIT enUnit;    // 边距单位
        public double dMarginLeft;                      // 左侧距离
        public double dMarginTop;                       // 顶部距离
        public double dMarginRight;                     // 右侧边距
        public double dMarginBottom;                    // 底部边距 单位为百分比或者像素点数
    }

    /// <summary>
    /// pstRect is a raw pointer, so the rectangle data behind it must be written into unmanaged
    /// memory before the call and kept there while native code reads it. pstRect sits at offset 8
    /// in both 32- and 64-bit processes, but every later field moves by 4 bytes between them.
    /// </summary>
    public struct ST_AVIWRAPPERIP_MULTICROP
    {
        public Int32 nEnable;                // TRUE - enable, FALSE -not enabled 
        public UInt32 uiRectNum;             // the amount of parameters to set the detect rectangles
        public IntPtr pstRect;               // specify the max detect amount
        public Int32 nAuto;                  // 1:专门ID证件用 0:auto detect   
        public UInt32 uiMinWidth;            // 去除噪声杂线干扰   
        public UInt32 uiMinHeight;           // 去除噪声杂线干扰   
        public Int32 nHasBlackImage;         // 1：图片有黑色区域。 0：图片无黑色区域。
        public ST_COLORDETECTRANGE stColorRange;// 黑色背景 identity the values from min to max in CMYK
        public Int32 nAutoOnlyGetLoc;			// 1:每次自动裁边后获取裁边坐标，并不做裁边处理，nAuto 参数设为 1

        /// <summary>
        /// Declaring the nested type adds no storage; only the stColorRange field does. It
        /// contributes two 12-byte colour records, min then max.
        /// </summary>
        public struct ST_COLORDETECTRANGE
        {
            public ST_AVIWRAPPERIP_COLOR_INDEX stMinDetectColor;
            public ST_AVIWRAPPERIP_COLOR_INDEX stMaxDetectColor;
        }
    }

    /// <summary>
    /// The primary gray and black-and-white configs are inline. Extra ones are reached through the
    /// two pointers, so several configs must be written back to back in unmanaged memory. With
    /// ST_GRAYCONFIG at 12 bytes, the second entry starts at offset 12.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ST_AVIWRAPPERIP_MULTIOUTPUT
    {
        public Int32 nEnable;
        public ST_GRAYCONFIG GrayConfig;
        public ST_BWCONFIG BWConfig;
        public UInt32   uiAmountOfAddSet;
        public IntPtr   pAddGrayConfigs;    // Pointer of ST_GRAYCONFIG
        public IntPtr   pAddBwConfigs;      // Pointer of ST_BWCONFIG

        /// <summary>
        /// Four 4-byte fields with no padding, so each entry is 16 bytes. Arrays behind
        /// pAddBwConfigs therefore step by 16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public  struct ST_BWCONFIG
        {
            public int nEnable;								//0 1
            public uint unDpi;								//图像输出分辨率
            public ENUM_AVIWRAPPERIP_THRESHOLD_GLOBAL_METHOD enAutoThreshold;				//threshold mode ENUM_AVIWRAPPERIP_THRESHOLD_GLOBAL_METHOD
            public int nThresholdValue;						//线对生灰度场合的转换成黑白使用，线对、点的场合不起作用 value 0-255
        }

        /// <summary>
        /// Three 4-byte fields, so each entry is 12 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ST_GRAYCONFIG
        {
            public int nEnable;								//0 1
            public ENUM_AVIWRAPPERIP_COLOR_CHANNEL enColorChannel;                           //color channel : 取得对应channel的灰度 输出彩图时无效 ENUM_AVIWRAP_COLOR_CHANNEL
            public uint unDpi;								//图像输出分辨率
        }
    }

    /// <summary>
    /// The two Int32 fields fill the first 8 bytes, so dSaturation starts at offset 8 with no
    /// padding. stGamma follows as four more doubles.
    /// </summary>
    public struct ST_AVIWRAPPERIP_NIGHT
    {
        public int nEnable;           // TRUE -enable, FALSE -not enable as default
        public int nFilter;           // defined by ENUM_IMAGE_FILTER and set strength for ENUM_IMAGE_FILTER
        public double dSaturation;  // set the saturation as required  default is 0, range is -1.0 and 1.0
        public double dContrast;    // set the contrast as required default is 0, range is -1.0 and 1.0
        public double dBrightness;  // set the brightness as required default is 0, range is 0 - 1.0
        public ST_AVIWRAPPERIP_GAMMA_PARAM stGamma;     // control the RGB to produce unique color results
    }

    /// <summary>
    /// Only the count and the pointer are marshaled. The text behind pszOCRRecognizeText has to be
    /// read from that pointer with a Marshal method matching the encoding the native side wrote.
    /// </summary>
    public struct ST_AVIWRAPPERIP_OCR_RECOGNIZE_TEXT
    {
        public UInt32 nCount;
        public IntPtr pszOCRRecognizeText;

    }

    /// <summary>
    /// pInfos addresses uiAmountOfInfo entries laid out consecutively. Element i is at pInfos plus
    /// i times Marshal.SizeOf of ST_OCRTOOLLANGUAGESINFO.
    /// </summary>
    public struct ST_AVIWRAPPERIP_OCRTOOLSUPPORTLANGUAGES
    {
        public UInt32 uiAmountOfInfo;
        public IntPtr pInfos;       // ST_OCRTOOLLANGUAGESINFO*

        /// <summary>
        /// The pointer field makes the size depend on process bitness. In 64-bit it is enum 4, pad
        /// 4, pointer 8, uint 4, pad 4, for 24 bytes; in 32-bit it is 12 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ST_OCRTOOLLANGUAGESINFO
        {
            public  ENUM_AVIWRAPPERIP_RECOGNIZE_TOOL enRecognizeTool;
            /// <summary>
            /// A caller-supplied buffer that uiBufferSize describes. Marshaling passes only the
            /// address, so the buffer must stay allocated until native code has finished writing
            /// it.
            /// </summary>
            public  IntPtr szLanguagesBuffer;  // it should sizeof(RECOGNIZE_TOOL_T::szLanguages)
            public  UInt32 uiBufferSize;        // the value equals sizeof(RECOGNIZE_TOOL_T::szLanguages)
        }
    }

    public struct ST_AVIWRAPPERIP_RECOGNIZE_TOOL
    {
        public ENUM_AVIWRAPPERIP_RECOGNIZE_TOOL enRecognizeTool;
        public Int32 nReserved;
    }

    /// <summary>
    /// nEnable is followed by 4 pad bytes so dSaturation lands at offset 8.
    /// </summary>
    public struct ST_AVIWRAPPERIP_BW
    {
        public Int32 nEnable;
        public double dSaturation;
        public ST_AVIWRAPPERIP_GAMMA_PARAM stGamma;
    }

    /// <summary>
    /// fCheckStdDev is a 4-byte float, so the record is four 4-byte fields and 16 bytes with no
    /// padding.
    /// </summary>
    public struct ST_AVIWRAPPERIP_CHECKSHADINGDATA
    {
        public Int32 nEnable;
        public Int32 nColorStandard;
        public Int32 nRGBRange;
        public float fCheckStdDev;
    }

    public struct ST_AVIWRAPPERIP_CHROMASUBSAMPLING
    {
        public Int32 nEnable;
    }

    public struct ST_AVIWRAPPERIP_COLORDROPPEDOUT
    {
        public Int32 nEnable;
        public Int32 nRemainRedChannel;
        public Int32 nRemainGreenChannel;
        public Int32 nRemainBlueChannel;
    }

    /// <summary>
    /// The forward and reverse settings are interleaved, not grouped. Flag, sensitivity and gray
    /// threshold come first, then their reverse copies, then colour, hue and lightness, then their
    /// reverse copies. Each byte threshold is followed by padding so the next field stays aligned.
    /// </summary>
    public struct ST_AVIWRAPPERIP_COLORREMOVEREMAIN
    {
        public Int32 nEnable;
        public Int32 nIsRemoving;
        public Int32 nColorFlag;
        public double fSensitivity;
        public Byte byGrayThd;
        public Int32 nEnableReverseOperation;
        public Int32 nColorFlag_ReverseOperation;
        public double fSensitivity_ReverseOperation;
        public Byte byGrayThd_ReverseOperation;
        public ST_AVIWRAPPERIP_COLOR_INDEX stSpecifiedColor;
        public double dHueRange;
        public double dLightnessRange;
        public ST_AVIWRAPPERIP_COLOR_INDEX stSpecifiedColor_ReverseOperation;
        public double dHueRange_ReverseOperation;
        public double dLightnessRange_ReverseOperation;
    }

    public struct ST_AVIWRAPPERIP_COLOR_INDEX
    {
        public Int32 nRed;
        public Int32 nGreen;
        public Int32 nBlue;
    }

    public struct ST_AVIWRAPPERIP_CONTENTDESKEW
    {
        public Int32 nEnable;
        public ENUM_AVIWRAPPERIP_CONTENTDESKEW_CONVERTMETHOD euConvertMethod;
    }

    public struct ST_AVIWRAPPERIP_CONTRAST
    {
        public Int32 nEnable;
        public Int32 nValue;
    }

    public struct ST_AVIWRAPPERIP_CONVERTIMAGEBUFFER
    {
        public Int32 nEnable;
        public Int32 nIsBoundary;
        public Int32 nIsBGROrder;
        public Int32 nIsBottomUp;
    }

    /// <summary>
    /// ExtraConfig embeds ToGrayConfig by value. Its two 4-byte fields therefore follow enImageMode
    /// directly, giving 16 bytes in all.
    /// </summary>
    public struct ST_AVIWRAPPERIP_CONVERTIMAGEMODE
    {
        public Int32 nEnable;
        public ENUM_AVIWRAPPERIP_IMAGE_MODE enImageMode;
        public ST_EXTRACONFIG ExtraConfig;

        public struct ST_EXTRACONFIG
        {
            public ST_GRAYCONFIG ToGrayConfig;

            public struct ST_GRAYCONFIG
            {
                private Int32 nEnable;
                private ENUM_AVIWRAPPERIP_COLOR_CHANNEL enColorChannel;
            }
        }
    }

    public struct ST_AVIWRAPPERIP_CONVERTIMG2TOPDOWN
    {
        public Int32 nEnable;
    }

    /// <summary>
    /// Unlike ST_AVIWRAPPERIP_DISTORTIONCORRECTION, the coordinates here sit behind pstCoordinate.
    /// Memory for them has to be allocated before the call and read back from the pointer
    /// afterwards.
    /// </summary>
    public struct ST_AVIWRAPPERIP_CORNERDETECTION
    {
        public Int32 nEnable;
        public ST_AVIWRAPPERIP_RECT rcDetectRange;
        public IntPtr pstCoordinate;
    }

    public struct ST_AVIWRAPPERIP_CROP
    {
        public Int32 nEnable;
        public ST_AVIWRAPPERIP_RECT stRect;
    }

    /// <summary>
    /// pGeneralConfig is an address only. The settings it refers to must be placed in unmanaged
    /// memory and outlive the native call.
    /// </summary>
    public struct ST_AVIWRAPPERIP_CUSTOMPHOTOZONE
    {
        public Int32 nEnable;
        public IntPtr pGeneralConfig;
        public ST_AVIWRAPPERIP_RECT rcStandardRect;
        public Int32 nRemoveLine;
        public Int32 nBlurWeight;
        public Int32 nTopMove;
        public Int32 nNoiseSize;
        public Int32 nNotReferenceRect;
    }

    public struct ST_AVIWRAPPERIP_DENOISE
    {
        public Int32 nEnable;
        public Int32 nNoiseSize;
        public Int32 nWeight;
        public Int32 nRadius;
    }

    public struct ST_AVIWRAPPERIP_DENSITY
    {
        public Int32 nEnable;
        public Int32 nValue;
    }

    public struct ST_AVIWRAPPERIP_DESCREEN
    {
        public Int32 nEnable;
        public Int32 nValue;
    }

    public struct ST_AVIWRAPPERIP_DETECTBLANKPAGE
    {
        public Int32 nEnable;
        public Int32 nValue;
    }

    /// <summary>
    /// enCardDirectionOut is an IntPtr rather than the enum, so the value is reached through
    /// caller-supplied unmanaged memory. Reading it as ENUM_AVIWRAPPERIP_CARDID_DIRECTION means a
    /// Marshal.ReadInt32 plus a cast.
    /// </summary>
    public struct ST_AVIWRAPPERIP_DETECTCARDDORECTOIN
    {
        public Int32 nEnable;
        public IntPtr enCardDirectionOut;
    }

    /// <summary>
    /// bEnableAdjust marshals as one byte at offset 4. Three pad bytes follow, so dSensitivity is
    /// at 8 and the record is 16 bytes.
    /// </summary>
    public struct ST_AVIWRAPPERIP_DETECTUVSECURITY
    {
        public Int32 nEnable;
        [MarshalAs(UnmanagedType.I1)] public Boolean bEnableAdjust;
        public double dSensitivity;
    }

    /// <summary>
    /// The corner result is held inline, so it is copied with the struct rather than shared through
    /// a pointer.
    /// </summary>
    public struct ST_AVIWRAPPERIP_DISTORTIONCORRECTION
    {
        public Int32 nEnable;
        public Int32 bAutoDetect;
        public ST_AVIWRAPPERIP_RECT rcDetectRange;
        public uint dwTargetWidth;
        public uint dwTargetHeight;
        public ENUM_AVIWRAPPERIP_CORRECTION_TYPE euCorrectionType;
        public ST_AVIWRAPPERIP_CORNERDETECTION_RES stCoordinate;
    }

    public struct ST_AVIWRAPPERIP_DOC_BLOCK_INFO
    {
        public Int32 nCount;
        public IntPtr pstParagraph;
    }

    /// <summary>
    /// Each level of this document result pairs a count with a pointer: pages, blocks, paragraphs
    /// and then words. Walking it means reading nCount and stepping the pointer by Marshal.SizeOf
    /// of the next record for each entry.
    /// </summary>
    public struct ST_AVIWRAPPERIP_DOC_INFO
    {
        public Int32 nCount;
        public IntPtr pstPageInfo;
    }

    /// <summary>
    /// hBitmap is an opaque handle kept as an IntPtr. Nothing here converts it or releases it.
    /// </summary>
    public struct ST_AVIWRAPPERIP_DOC_PAGE_INFO
    {
        public Int32 nCount;
        public IntPtr pstBlock;
        public IntPtr hBitmap;
    }

    public struct ST_AVIWRAPPERIP_DOC_PARAGRAPH_INFO
    {
        public Int32 nCount;
        public IntPtr pstWord;
    }

    /// <summary>
    /// szText is only an address, and nLength travels beside it. The word text has to be read from
    /// the pointer rather than arriving as a managed string.
    /// </summary>
    public struct ST_AVIWRAPPERIP_DOC_WORD_INFO
    {
        public Int32 nConfidence;
        public Int32 nLength;
        public ST_AVIWRAPPERIP_RECT stRect;
        public IntPtr szText;
    }

    public struct ST_AVIWRAPPERIP_DUPLEXMERGE
    {
        public Int32 nEnable;
        public ST_AVIWRAPPERIP_COLOR_INDEX stColor;
        public ENUM_AVIWRAPPERIP_DUPLEXMERGE_TYPE enMergeType;
    }

    /// <summary>
    /// Front and rear rotation records are embedded by value one after the other. Changing
    /// ST_AVIWRAPPERIP_ROTATE therefore moves stRearRotate as well.
    /// </summary>
    public struct ST_AVIWRAPPERIP_DUPLEX_ROTATE
    {
        public Int32 nEnable;
        public ENUM_AVIWRAPPERIP_DUPLEX enDuplex;
        public ST_AVIWRAPPERIP_ROTATE stFrontRotate;
        public ST_AVIWRAPPERIP_ROTATE stRearRotate;
    }

    /// <summary>
    /// The two strings are copied to unmanaged UTF-16 for the call. pContent is not copied, so the
    /// buffer it names, of dwContentLength bytes, must stay valid during the call.
    /// </summary>
    public struct ST_AVIWRAPPERIP_ENCRYPTESJSON_PARAM
    {
        public Int32 nSizeOfStruct;
        public UInt32 uiAP;
        public ENUM_AVIWRAPPERIP_JSON_OPERATION enOperation;
        [MarshalAs(UnmanagedType.LPWStr)] public String wszPath;
        [MarshalAs(UnmanagedType.LPWStr)] public String wszPwd;
        public IntPtr pContent;
        public Int32 dwContentLength;
    }

    /// <summary>
    /// Offsets are nEnable at 0 and the ratios at 8 and 16. The one-byte bModifyMetadataDpi sits at
    /// 24 with 3 pad bytes, then the DPI values at 28 and 32, and the whole record rounds up to 40.
    /// </summary>
    public struct ST_AVIWRAPPERIP_EPHOTORESIZE
    {
        public Int32 nEnable;
        public double dWidthResizeRatio;
        public double dHeightResizeRatio;
        [MarshalAs(UnmanagedType.I1)] public Boolean bModifyMetadataDpi;
        public UInt32 uiValueDpiX;
        public UInt32 uiValueDpiY;
    }

    public struct ST_AVIWRAPPERIP_EXCEPTIONCB_EXTRADATA
    {
        public UInt32 uiStructCheckNum;
        /// <summary>
        /// ENUM_AVIWRAPPERIP_STATUS is a Flags enum, so several conditions can combine. For
        /// example, FAIL plus OUT_OF_MEM_FAIL is 0x11. Because AVIP_STATUS_SUCCESS is 0,
        /// HasFlag(AVIP_STATUS_SUCCESS) is true for any value; success is tested with equality to
        /// zero instead.
        /// </summary>
        public ENUM_AVIWRAPPERIP_STATUS enStatus;
    }

    public struct ST_AVIWRAPPERIP_EXTENDBORDER
    {
        public Int32 nEnable;
        public ST_AVIWRAPPERIP_MARGIN_EDGE stExtendEdge;
        public ST_AVIWRAPPERIP_COLOR_INDEX stFillColorInEdge;
    }

    /// <summary>
    /// The strings are marked LPWStr explicitly, so they marshal as UTF-16 pointers even though no
    /// CharSet is set on the type. pContent with dwContentLength describes an unmanaged buffer.
    /// </summary>
    public struct ST_AVIWRAPPERIP_FEATUREGENERATEVASE64_PARAM
    {
        [MarshalAs(UnmanagedType.LPWStr)] public String wszImgPath;
        public IntPtr pContent;
        public Int32 dwContentLength;
        public ST_AVIWRAPPERIP_RECT stRect;
    }

    public struct ST_AVIWRAPPERIP_FILLEDGECOLOR
    {
        public Int32 nEnable;
        public ST_AVIWRAPPERIP_MARGIN_EDGE stMarginEdge;
        public ST_AVIWRAPPERIP_COLOR_INDEX stFillColorInEdge;
    }

    /// <summary>
    /// a_iFilter is a bare address, so the filter values must be copied to unmanaged memory before
    /// the call and freed afterwards by the caller.
    /// </summary>
    public struct ST_AVIWRAPPERIP_FILTER
    {
        public Int32 nEnable;
        public ENUM_ST_AVIWRAPPERIP_FILTER_TYPE type;
        public Int32 iDivider;
        public IntPtr a_iFilter;
    }

    public struct ST_AVIWRAPPERIP_FLIP
    {
        public Int32 nEnable;
        public ENUM_AVIWRAPPERIP_FLIPTYPE enFlipType;
    }

    public struct ST_AVIWRAPPERIP_FOREGROUNDBOLDNESS
    {
        public Int32 nEnable;
        public ENUM_AVIWRAPPERIP_FOREGROUND_METHOD enForegroundMethod;
        public uint dwWeight;
    }

    public struct ST_AVIWRAPPERIP_GAMMA
    {
        public Int32 nEnable;
        public double dValue;
        public Int32 nSeparatelySetting;
        public double dRedChannelValue;
        public double dGreenChannelValue;
        public double dBlueChannelValue;
        public Int32 nCombineValueSetting;
    }

    public struct ST_AVIWRAPPERIP_GAMMA_PARAM
    {
        public double dMasterValue;
        public double dRedlValue;
        public double dGreenlValue;
        public double dBlueValue;
    }

    /// <summary>
    /// pSetting, pAdditionalSetting and pNextIPSetting are raw addresses. A sequence of nodes is
    /// built by writing each node and its settings into unmanaged memory, then storing the next
    /// node's address here. All of it must stay allocated until native processing ends.
    /// </summary>
    public struct ST_AVIWRAPPERIP_GENERALIPSETTINGNODE
    {
        public ENUM_AVIWRAPPERIP_PROCESS_GENERAL_TYPE enumIP;
        public IntPtr pSetting;
        public IntPtr pAdditionalSetting;
        public IntPtr pNextIPSetting;
    }

    public struct ST_AVIWRAPPERIP_GRIDDETECT
    {
        public Int32 nEnable;
    }

    public struct ST_AVIWRAPPERIP_GRIDMARKCONFIG
    {
        public ST_AVIWRAPPERIP_RECT stRecognizeArea;
        public double fSensitivity;
    }

    public struct ST_AVIWRAPPERIP_HUE
    {
        public Int32 nEnable;
        public Int32 nValue;
    }

    public struct ST_AVIWRAPPERIP_IMAGETYPEANALYSIS
    {
        public Int32 nEnable;
    }

    /// <summary>
    /// The two paths marshal as UTF-16 pointers. szInputFileExtraParamJson is an LPStr, so it is
    /// converted to the system ANSI code page instead of UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ST_AVIWRAPPERIP_IP_FILE_INFO
    {
        [MarshalAs(UnmanagedType.LPWStr)] public String pszInputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public String pszOutputFolder;
        [MarshalAs(UnmanagedType.LPStr)] public String szInputFileExtraParamJson;
    }

    public struct ST_AVIWRAPPERIP_LINEREMOVAL
    {
        public Int32 nEnable;
        public Int32 nThreshold;
    }

    public struct ST_AVIWRAPPERIP_LOMO
    {
        public Int32 nEnable;
        public double dSaturation;
        public double dContrast;
        public double dVignettingRange;
        public double dVignettingWeight;
        public ST_AVIWRAPPERIP_GAMMA_PARAM stGamma;
    }

    /// <summary>
    /// The source list goes across as a pointer, while szDstTiffPath is an inline 512-character
    /// UTF-16 buffer. A destination path longer than the buffer less its terminator is truncated.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ST_AVIWRAPPERIP_MERGEFILELISTTOTIFF
    {
        public Int32 nEnable;
        [MarshalAs(UnmanagedType.LPWStr)] public String szSrcImageFileList;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public String szDstTiffPath;
        public ENUM_AVIWRAPPERIP_TIFFCOMPRESSION enTiffCompression;
        public UInt32 unCompress;
    }

    public struct ST_AVIWRAPPERIP_MRZReader
    {
        public Int32 nEnableVIZ;
        public Int32 nEnableAutoRotate;
        public Int32 nEnableLooseMode;
        public Int32 nEnableSavePhoto;
        public ENUM_AVIWRAPPERIP_MRZ_READER_TOOL enMRZTool;
        public ENUM_AVIWRAPPERIP_RECOGNIZE_NATION enNation;
    }

    /// <summary>
    /// Two 12-byte colour bounds follow nEnable, giving 28 bytes with no padding.
    /// </summary>
    public struct ST_AVIWRAPPERIP_NORMALIZE
    {
        public Int32 nEnable;
        public ST_AVIWRAPPERIP_COLOR_INDEX stMinColor;
        public ST_AVIWRAPPERIP_COLOR_INDEX stMaxColor;
    }
}
