// Stand-in for the MMM.Readers document-reader SDK: its result codes, event and data kinds and the
// option enums and flag constants its callers use. Where two callers spell one SDK value differently,
// both names stand for the same value.
namespace MMM.Readers
{
    public enum ErrorCode
    {
        NoError = 0,
        None = NoError,
        Success = NoError,
        ERROR_SUCCESS = NoError,
        ERRORCODE_NONE = NoError,
        Warning,
        InvalidDevice,
        CommsError,
        ErrorSdkFailure,
    }

    public enum EventCode
    {
        Initialising,
        Connected,
        PreConnect,
        Disconnected,
        PreDisconnect,
        Warming,
        SettingsInitialised,
        DEVICE_INIT_COMPLETE = SettingsInitialised,
        PluginsInitialised,
        Ready,
        WAIT_FOR_DOC_PRESENT = Ready,
        Idle,
        ActiveModeChanged,
        DemoTimer,
        CleanupFinished,
        StartOfDocumentOnWindow,
        DocumentOnWindow,
        DOC_PRESENT = DocumentOnWindow,
        MDL_QRCODE_DISPLAY,
        MDL_NFC_ENGAGEMENT_ATTEMPT,
        DOC_PRESENT_REMOVED,
        EndOfDocumentOffWindow,
        DocumentOffWindow,
        DOC_REMOVED = DocumentOffWindow,
    }

    public enum DataType
    {
        VisImageFront,
        Images = VisImageFront,
        VisImageRear,
        Images2 = VisImageRear,
        IrImageFront,
        IrImageRear,
        UvImageFront,
        UvImageRear,
        PhotoImage,
        BarcodeCropImageFront,
        BarcodeCropImageRear,
        StructCodeline,
        DOCUMENT_CODELINE_INFORMATION = StructCodeline,
        TextCodeline,
        TextCodelineStr,
        DOCUMENT_AAMVA_CODELINE_INFORMATION,
        AAMVADataStruct,
        CardInitialisationUpdated = AAMVADataStruct,
        AAMVAAndOTaxDataStruct,
        AAMVADataStr,
        AAMVAPluginData,
        SecurityCheckData,
        ReadProgress,
        DocumentDataGroup1Data,
        DocumentFaceJPEGData,
        DOCUMENT_FACE_JPEG,
        FaceJPEG,
        MDLQRCodeGenerated,
        MDL_DEVICE_ENGAGEMENT_DATA,
        MDL_DATA,
        MDL_AUTH_STATUS,
        MDL_REQ_RESULTS,
        CUSTOM_MDL_DATA,
    }

    public enum ImageFormats
    {
        UncompressedBitmap,
        EDV_IMGFMT_JP2,
    }

    public enum Signal
    {
        START,
        DOCUMENT_REMOVED,
        CAPTURE_SUCCESSFUL,
        CAPTURE_UN_SUCCESSFUL,
    }

    public enum CheckDigitResult
    {
        NoCheckPerformed,
        CheckPassed,
        PartialCheckPerformed,
        CheckFailed,
    }

    public enum EXTERNAL_CERT_MODE
    {
        EXTERNAL_CERT_MODE_FILE_STORE = 1,
        AUTO = EXTERNAL_CERT_MODE_FILE_STORE,
        EXTERNAL_CERT_MODE_CALLBACK = 2,
        MANUAL = EXTERNAL_CERT_MODE_CALLBACK,
    }

    public enum eDV_mDLRequestOption
    {
        eDV_mDLRequestOption_DoNotRequestData = 0,
        NO_REQUEST = eDV_mDLRequestOption_DoNotRequestData,
        eDV_mDLRequestOption_RequestData = 1,
        REQUEST = eDV_mDLRequestOption_RequestData,
    }

    public enum eDV_SendOptions
    {
        eDV_SendOptions_BarcodeDocument2D_AAMVA = 0x1,
        eDV_SendOptions_RFID_DG1Data = 0x2,
        eDV_SendOptions_RFID_MDL = 0x4,
        eDV_SendOptions_OVDGraphicsColor = 0x10,
    }

    public static class SEND
    {
        public const int SEND_BARCODE_DATA = (int)eDV_SendOptions.eDV_SendOptions_BarcodeDocument2D_AAMVA;
        public const int SEND_RFID_DATA = (int)eDV_SendOptions.eDV_SendOptions_RFID_DG1Data;
        public const int SEND_RFID_DATA2 = (int)eDV_SendOptions.eDV_SendOptions_RFID_MDL;
        public const int SEND_RFID_TAG_DETAILS = 0x20;
        public const int SEND_TILT_MODE = 0x40;
    }

    public enum eDV_Flap
    {
        eDV_Flap_DD = 0x1,
        eDV_Flap_DOC_DETECT = 0x2,
    }

    public static class CAMERA_FLAP
    {
        public const int DISPLAY_SCANNER_DATA = (int)eDV_Flap.eDV_Flap_DD;
        public const int DISPLAY_SCANNER_DATA_ONLY = (int)eDV_Flap.eDV_Flap_DOC_DETECT;
    }

    public enum eDV_RF_ApplicationMode
    {
        eDV_RF_ApplicationMode_EDL = 0x1,
        eDV_RF_ApplicationMode_MDL = 0x2,
    }

    public static class RFAPPLICATIONMODE
    {
        public const int NORMAL = 0;
        public const int EDL = (int)eDV_RF_ApplicationMode.eDV_RF_ApplicationMode_EDL;
    }

    public enum eDV_RFIDSettings_mDLRequest
    {
        eDV_RFIDSettings_mDLRequest_DoNotReadMobileDrivingLicenseData = 0,
        eDV_RFIDSettings_mDLRequest_ReadMobileDrivingLicenseData = 1,
    }

    public enum eDV_RFIDSettings_DG1DataEDLRequest
    {
        eDV_RFIDSettings_DG1DataEDLRequest_DoNotReadDG1DataEDL = 0,
        eDV_RFIDSettings_DG1DataEDLRequest_ReadDG1DataEDL = 1,
    }

    public enum eDV_RFIDSettings_DG6FaceRequest
    {
        eDV_RFIDSettings_DG6FaceRequest_DoNotReadEmbeddedFace = 0,
        eDV_RFIDSettings_DG6FaceRequest_ReadEmbeddedFaceJPEG = 2,
    }

    public enum eDV_RF_DarkObjects
    {
        eDV_RF_DarkObjects_EnableRFFieldInDarkObject = 0,
        eDV_RF_DarkObjects_DisableRFFieldInDarkObject = 1,
    }

    public enum eDV_Barcode_AssumeDarkObject
    {
        eDV_Barcode_AssumeDarkObject_Enable = 0,
        eDV_Barcode_AssumeDarkObject_Disable = 1,
    }

    public enum eDV_RequestAgeOverNNResult
    {
        AGEOVER_NOT_REQUESTED,
        AGEOVER_NONE,
        AGEOVER_FALSE,
        AGEOVER_TRUE,
    }

    public enum eDV_mDLElementStatus
    {
        STATUS_NOT_PERFORMED,
        STATUS_OK,
        STATUS_ERROR,
    }

    public enum eDV_CertCheckStatus
    {
        NOT_PERFORMED,
        INVALID,
        VALID,
        VALID_USING_REVOKED_CRL,
        NO_DSC_FOR_DOCSIGNER,
        NO_MATCHING_CSC_FOR_DSC,
    }

    public enum eDV_mDLAuthStatus
    {
        NOT_PERFORMED,
        FAILED,
        PASSED,
    }

    public enum eDV_mDLDeviceAuthType
    {
        ECDSA,
        EDDSA,
        MAC,
    }

    public enum eDV_mDLDeviceEngagementType
    {
        BARCODE,
        NFC,
    }
}

namespace MMM.Readers.Modules.RF
{
    public enum CertType
    {
        CSC,
        CRL,
    }
}

namespace MMM.Readers.Modules.Camera
{
    public enum AmbientRemovalMethod
    {
        Off,
        On,
    }
}
