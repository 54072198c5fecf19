// Stand-in for the MMM.Readers document-reader SDK: the reader settings structure, as far as its
// callers read and change it. All parts are fields, so callers change them in place.
using MMM.Readers.Modules.Camera;

namespace MMM.Readers.FullPage
{
    public struct RFIDDataToSend
    {
        public byte puDG1DataEDL;
        public byte puDG6FaceJPEG;
        public byte puMDL;
    }

    public struct DataToSendSettings
    {
        public int send;
        public int sendRear;
        public int special;
        public int autoOrientation;
        public int firstBarcodeReporting;
        public int firstBarcodeReportingDarkObjects;
        public byte rfDarkObjects;
        public RFIDDataToSend rfid;
        public ImageFormats imageFormat;
    }

    public struct IRCameraSettings
    {
        public AmbientRemovalMethod puAmbientRemoval;
    }

    public struct CameraSettings
    {
        public int flap;
        public IRCameraSettings ir;
    }

    public struct DocDetectSettings
    {
        public int findDarkObjects;
        public int delay;
    }

    public struct DocProcessingSettings
    {
        public byte puBarcodeScanAssumeDarkObject;
        public bool puEnableBarcodeScan;
        public bool puEnableBarcodeScanPaper;
        public int puBarcodeScanTimeout;
        public int puBarcodeDecodingOptions;
        public int puPDF417DecoderOptions;
        public bool puPluginsRequireCodeline;
    }

    public struct RFInitSettings
    {
        public bool puPowerOffAntennaBetweenReads;
        public int puCOMTimeoutMilliseconds;
    }

    public struct RFProcessSettings
    {
        public int puRFApplicationMode;
        public bool puMDLEnabled;
        public int puMaxAPDUAttempts;
    }

    public struct mDLBiometricTemplateRequest
    {
        public eDV_mDLRequestOption RequestOption;
    }

    public struct mDLSettings
    {
        public eDV_mDLRequestOption puRequestFamilyName;
        public eDV_mDLRequestOption puRequestGivenName;
        public eDV_mDLRequestOption puRequestBirthDate;
        public eDV_mDLRequestOption puRequestIssueDate;
        public eDV_mDLRequestOption puRequestExpiryDate;
        public eDV_mDLRequestOption puRequestIssuingCountry;
        public eDV_mDLRequestOption puRequestIssuingAuthority;
        public eDV_mDLRequestOption puRequestDocumentNumber;
        public eDV_mDLRequestOption puRequestPhoto;
        public eDV_mDLRequestOption puRequestDrivingPrivileges;
        public eDV_mDLRequestOption puRequestUnDistinguishedSign;
        public eDV_mDLRequestOption puRequestAdminNumber;
        public eDV_mDLRequestOption puRequestSex;
        public eDV_mDLRequestOption puRequestHeight;
        public eDV_mDLRequestOption puRequestWeight;
        public eDV_mDLRequestOption puRequestEyeColor;
        public eDV_mDLRequestOption puRequestHairColor;
        public eDV_mDLRequestOption puRequestBirthPlace;
        public eDV_mDLRequestOption puRequestResidentAddress;
        public eDV_mDLRequestOption puRequestPhotoCaptureDate;
        public eDV_mDLRequestOption puRequestAgeInYears;
        public eDV_mDLRequestOption puRequestAgeBirthYear;
        public eDV_mDLRequestOption puRequestIssuingJurisdiction;
        public eDV_mDLRequestOption puRequestNationality;
        public eDV_mDLRequestOption puRequestResidentCity;
        public eDV_mDLRequestOption puRequestResidentState;
        public eDV_mDLRequestOption puRequestResidentPostalCode;
        public eDV_mDLRequestOption puRequestResidentCountry;
        public eDV_mDLRequestOption puRequestFamilyNameNationalCharacter;
        public eDV_mDLRequestOption puRequestGivenNameNationalCharacter;
        public eDV_mDLRequestOption puRequestSignatureUsualMark;
        public eDV_mDLRequestOption puRequestAgeOverNN;
        public int puAgeOverNNValue1;
        public int puAgeOverNNValue2;
        public int puDataRequestTimeout;
        public bool puBarcodeEngagementEnabled;
        public bool puNFCEngagementEnabled;
        public bool puBLERetrievalEnabled;
        public bool puNFCRetrievalEnabled;
        public mDLBiometricTemplateRequest[] puRequestBiometricTemplates;
    }

    public struct RFIDSettings
    {
        public RFInitSettings puRFInitSettings;
        public RFProcessSettings puRFProcessSettings;
        public mDLSettings puMDLSettings;
    }

    public struct ParsermDLSettings
    {
        public bool mDLCheckCSCRevocation;
        public bool mDLCheckDSCRevocation;
        public bool mDLValidateSignature;
        public bool mDLValidateDocSignerCert;
        public EXTERNAL_CERT_MODE mDLCSC_CRLMode;
        public EXTERNAL_CERT_MODE mDLDSC_CRLMode;
        public EXTERNAL_CERT_MODE mDLExternalCSCMode;
        public char[] mDLCertsDir;
    }

    public struct ParserSettings
    {
        public ParsermDLSettings pumDLSettings;
    }

    public struct SoundSettings
    {
    }

    public struct LedSettings
    {
    }

    public struct LoggingSettings
    {
        public int logLevel;
        public int logMask;
    }

    public struct ReaderSettings
    {
        public DataToSendSettings puDataToSend;
        public CameraSettings puCameraSettings;
        public DocDetectSettings puDocDetectSettings;
        public DocProcessingSettings puDocProcessingSettings;
        public RFIDSettings puRFIDSettings;
        public ParserSettings puParserSettings;
        public SoundSettings puSoundSettings;
        public LedSettings puLedSettings;
        public LoggingSettings puLoggingSettings;
        public string puPluginDir;
    }
}
