using System;
using System.Runtime.InteropServices;

namespace AviCore
{
    /// <summary>
    /// Pack = 1 leaves no padding, so each field starts right where the previous one ends.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ST_DEVICE_CAPABILITY
    {
        /// <summary>
        /// Five pointer-sized slots are laid out inline. Each IntPtr is 4 bytes in a 32-bit process
        /// and 8 in a 64-bit one, so the struct size and every later offset depend on bitness.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public IntPtr[]  pSourceCaps;      //each image source's capability, [0]:ADF Feeder-Simplex [1]:ADF Feeder-Duplex [2]:Flatbed [3]:NidView [4]Memory Card
        public UInt32 dwLampOffTime;       //从扫描仪的flash中读取出的熄灯时间
        public SCANAPI_VERSION_INFO verFW;
        public SCANAPI_VERSION_INFO verDll;
        public SCANAPI_VERSION_INFO verDriver;
        public SCANAPI_PORT port;
        /// <summary>
        /// A byte, so it occupies exactly one byte, unlike the bool fields below.
        /// </summary>
        public byte bButton;              //Bool值，如果扫描仪的面板有scan按键返回true ，否则返回false
        /// <summary>
        /// Without MarshalAs, a bool in a struct marshals as a 4-byte Win32 BOOL, so fIsCIS and
        /// fCheckCalibration take 4 bytes each.
        /// </summary>
        public bool fIsCIS;               //Bool值，如果扫描仪的感光器为CIS返回true ，否则返回false
        public bool fCheckCalibration;
        public ST_DEVICE_CAPABILITY._deviceFlag deviceFlag;

        public struct _deviceFlag
        {
            /// <summary>
            /// Bit field held as one UInt32; properties below mask out single bits.
            /// </summary>
            public UInt32 raw;

            public UInt32 PeripheralPowerSaving
            {
                get
                {
                    // The mask equals 1, so the result is 0 or 1, not a bool. For example, raw 0x5
                    // gives 1 and raw 0x4 gives 0.
                    return raw & 0x000000001;
                }
            }
        }
    }


    /// <summary>
    /// 按钮消息类型.
    /// 请注意和AviScan_Const.h中的定义一致.
    /// </summary>
    public enum AVISCANAPI_BUTTON_TYPE {
        /// <summary>
        /// Only INDEX1 is pinned to 0 and the rest count up: INDEX9 is 8 and PDF is 9. Inserting a
        /// member shifts every later value.
        /// </summary>
        AVISCANAPI_BUTTON_TYPE_INDEX1 = 0,     //!<   Index1

	    AVISCANAPI_BUTTON_TYPE_INDEX2,         //!<   Index2

	    AVISCANAPI_BUTTON_TYPE_INDEX3,         //!<   Index3

	    AVISCANAPI_BUTTON_TYPE_INDEX4,	       //!<   Index4

	    AVISCANAPI_BUTTON_TYPE_INDEX5,         //!<   Index5

	    AVISCANAPI_BUTTON_TYPE_INDEX6,	       //!<   Index6

	    AVISCANAPI_BUTTON_TYPE_INDEX7,	       //!<   Index7

	    AVISCANAPI_BUTTON_TYPE_INDEX8,	       //!<   Index8

	    AVISCANAPI_BUTTON_TYPE_INDEX9,         //!<   Index9
	    
        AVISCANAPI_BUTTON_TYPE_PDF, 	       //!<   Pdf

	    AVISCANAPI_BUTTON_TYPE_BCR, 	       //!<   Bcr

	    AVISCANAPI_BUTTON_TYPE_SCAN,	       //!<   Scan

	    AVISCANAPI_BUTTON_TYPE_COPY,           //!<   Copy

	    AVISCANAPI_BUTTON_TYPE_OCR,	 	       //!<   Ocr

	    AVISCANAPI_BUTTON_TYPE_EMAIL,	       //!<   Email

	    AVISCANAPI_BUTTON_TYPE_CUSTOM,         //!<   Custom

	    AVISCANAPI_BUTTON_TYPE_BOOK_PILOT,     //!<   Book pilot

	    AVISCANAPI_BUTTON_TYPE_PREVIEW,        //!<   Preview
        	
	    AVISCANAPI_BUTTON_TYPE_SCAN_COLOR,     //!<   Scan color

        AVISCANAPI_BUTTON_TYPE_SCAN_GRAY,      //!<   Scan gray

        AVISCANAPI_BUTTON_TYPE_SCAN_BW,        //!<   Scan black & white

        AVISCANAPI_BUTTON_TYPE_SCAN_Delete,    //!<   Scan delete

        AVISCANAPI_BUTTON_TYPE_SCAN_TEXT,      //!<   Scan text

        AVISCANAPI_BUTTON_TYPE_CUSTOM2,        //!<   Custom2

        AVISCANAPI_BUTTON_TYPE_FILE,           //!<   PromptScan

        AVISCANAPI_BUTTON_TYPE_EJECT,          //!<   Eject

        AVISCANAPI_BUTTON_TYPE_SCAN_Positive,  //!<   Scan positive

        AVISCANAPI_BUTTON_TYPE_SCAN_Negative,  //!<   Scan negative

        /// <summary>
        /// MAX is 28. The two HW_CHANGE values that follow it are 29 and 30, outside the 0..27
        /// range MAX bounds.
        /// </summary>
        AVISCANAPI_BUTTON_TYPE_MAX,            //!<   Max

        AVISCANAPI_BUTTON_TYPE_HW_CHANGE_SUPPORT, //<! Indicate this device has HW change support function
        AVISCANAPI_BUTTON_TYPE_HW_CHANGE_UNSUPPORT, //<! Indicate this device has NO HW change support function
    };

    public enum AVISCANAPI_MODE {
        /// <summary>
        /// DRIVER is 0 and TWAIN is implicitly 1.
        /// </summary>
        AVISCANAPI_MODE_DRIVER=0,
        AVISCANAPI_MODE_TWAIN,
    };

    // 从扫描仪端发往界面端的消息
    public enum AVISCANAPI_STATUS_CODE {
	    /// <summary>
	    /// Only READY is pinned to 0. The other codes are implicit, for example PAPER_JAM 4 and
	    /// CANCEL_SCAN 30, so adding a code anywhere but the end renumbers all codes after it.
	    /// </summary>
	    AVISCANAPI_STATUS_SCANNER_READY = 0,    //!<   Scanner ready

	    AVISCANAPI_STATUS_SCANNING,      	    //!<   Scanning

	    AVISCANAPI_STATUS_DEVICE_OFFLINE, 	    //!<   Device offline

	    AVISCANAPI_STATUS_NO_PAPER,      	    //!<   No paper

	    AVISCANAPI_STATUS_PAPER_JAM, 	 	    //!<   Paper jam

	    AVISCANAPI_STATUS_FEEDING_ERROR, 	    //!<   Feeding error

	    AVISCANAPI_STATUS_COVER_OPEN,	  		//!<   Cover open

	    AVISCANAPI_STATUS_MULTIFEED,			//!<   Multifeed

	    AVISCANAPI_STATUS_WRONG_HANDLER,		//!<   Wrong handler

	    AVISCANAPI_STATUS_UNKNOWN_SCANNER,      //!<   Unknow scanner

	    AVISCANAPI_STATUS_NO_CALIBRATION_DATA,  //!<   No calibration data

	    AVISCANAPI_STATUS_PAGE_READING,  		//!<   Page reading

	    AVISCANAPI_STATUS_JPEG_READING,	        //!<   JPEG reading

	    AVISCANAPI_STATUS_PAPER_READY,	        //!<   Paper ready

        AVISCANAPI_STATUS_DATA_READ_NO_MORE,    //!<   Data ready and no more

        AVISCANAPI_STATUS_DATA_READ_ERROR,      //!<   Data ready, but error

        AVISCANAPI_STATUS_BUFFER_POOR,          //!<   Buffer is poor

        AVISCANAPI_STATUS_GENERAL_ERROR,		//!<   General error

	    AVISCANAPI_STATUS_WARMUP_COUNTDOWN,	    //!<   Warm up countdown

	    AVISCANAPI_STATUS_CAMERA_IMAGES,		//!<   Camera images

	    AVISCANAPI_STATUS_CAMERA_TIMEOUT,		//!<   Camera timeout

	    AVISCANAPI_STATUS_CAMERA_SENSOR_LEFT,	//!<   Camera left sensor

	    AVISCANAPI_STATUS_CAMERA_SENSOR_RIGHT,	//!<   Camera right sensor

	    AVISCANAPI_STATUS_CAMERA_SENSOR_ALL,	//!<   Camera all sensor

	    AVISCANAPI_STATUS_DETECT_PAPER_COUNTDOWN, //!<   Detect paper countdown

        AVISCANAPI_STATUS_IMAGE_INFO,           //!<   get image info

        AVISCANAPI_STATUS_MEMORY_LEAK,          //!<   Output handler Memory leak

        AVISCANAPI_STATUS_PAPER_ON_DOCUMENT_TRAY,//!<   Paper on document tray

        AVISCANAPI_STATUS_OVER_TIME_SCAN,       //!<   Over 30 mini, device is still in scan.

        AVISCANAPI_STATUS_ADF_COVER_OPENED,     //!<   the ADF cover is opened

        AVISCANAPI_STATUS_CANCEL_SCAN,          //!<   Cancal scan

        AVISCANAPI_STATUS_CAMERA_RGB_DISLOCATION, //!<   Camera RGB dislocation

    };

}
