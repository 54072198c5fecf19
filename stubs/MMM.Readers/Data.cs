// Stand-in for the MMM.Readers document-reader SDK: the data structures it hands to its callers
// (codeline, AAMVA barcode, eDL data group 1, mDL data, status and engagement) and the hardware
// configuration. The stand-in fills them from the files of the document placed on the reader.
using System.Collections.Generic;

namespace MMM.Readers
{
    /// <summary>A date as the reader reads it; -1 in a part means that part is unknown.</summary>
    public struct Date
    {
        public int Year;
        public int Month;
        public int Day;

        public static readonly Date Unknown = new Date { Year = -1, Month = -1, Day = -1 };
    }

    public struct HardwareConfig
    {
        public char[] puLCBPartNum;
        public char[] puMdlFirmware;
    }

    public struct CodelineData
    {
        public string Line1;
        public string Line2;
        public string Line3;
        public int LineCount;
        public string DocType;
        public string IssuingState;
        public string Surname;
        public string Forenames;
        public string Forename;
        public string SecondName;
        public string DocNumber;
        public string DocId;
        public string Nationality;
        public Date DateOfBirth;
        public Date ExpiryDate;
        public string Sex;
        public char ShortSex;
        public CheckDigitResult CodelineValidationResult;
    }

    public struct AAMVADataItem
    {
        public string ID;
        public string Name;
        public string Value;
    }

    public struct AAMVAParsedData
    {
        public string FullName;
        public string Surname;
        public string Forename;
        public string GivenNames;
        public string MiddleName;
        public string LicenceNumber;
        public Date DateOfBirth;
        public Date IssueDate;
        public Date ExpiryDate;
        public string Sex;
        public char ShortSex;
        public string AddressStreet;
        public string AddressCity;
        public string AddressState;
        public string AddressPostalCode;
        public string AddressCountry;
    }

    public struct AAMVAData
    {
        public AAMVAParsedData Parsed;
        public AAMVADataItem[] DataItems;
        public int DataItemCount => DataItems?.Length ?? 0;
    }

    public struct PluginData
    {
        public object puData;
    }

    public struct EDLVehicleCategory
    {
        public char[] Category;
        public char[] Code;
        public Date DateOfIssue;
        public Date DateOfExpiry;
    }

    public struct EDLDataGroup1Data
    {
        public char[] FamilyName;
        public char[] GivenNames;
        public char[] LicenseNumber;
        public Date DateOfBirth;
        public Date DateOfIssue;
        public Date DateOfExpiry;
        public EDLVehicleCategory[] VehicleCategories;
        public int VehicleCategoryCount => VehicleCategories?.Length ?? 0;
    }

    public struct eDV_mDLDrivingPrivilegeCode
    {
        public string Code;
        public string Sign;
        public string Value;
    }

    public struct eDV_mDLDrivingPrivilege
    {
        public string Category;
        public string DateOfIssue;
        public string DateOfExpiry;
        public eDV_mDLDrivingPrivilegeCode[] Codes;
        public int CodeCount => Codes?.Length ?? 0;
    }

    public struct eDV_mDLBiometricTemplate
    {
        public int Type;
        public byte[] Template;
        public int Length => Template?.Length ?? 0;
    }

    public struct eDV_mDLData
    {
        public string FamilyName;
        public string GivenName;
        public string BirthDate;
        public string IssueDate;
        public string ExpiryDate;
        public string IssuingCountry;
        public string IssuingAuthority;
        public string DocumentNumber;
        public string UnDistinguishedSign;
        public string AdminNumber;
        public string EyeColor;
        public string HairColor;
        public string BirthPlace;
        public string ResidentAddress;
        public string PhotoCaptureDate;
        public string IssuingJurisdiction;
        public string Nationality;
        public string ResidentCity;
        public string ResidentState;
        public string ResidentPostalCode;
        public string ResidentCountry;
        public string FamilyNameNationalCharacter;
        public string GivenNameNationalCharacter;
        public int Sex;
        public int Height;
        public int Weight;
        public int AgeInYears;
        public int AgeBirthYear;
        public eDV_RequestAgeOverNNResult AgeOverNNValue1Result;
        public eDV_RequestAgeOverNNResult AgeOverNNValue2Result;
        public byte[] Photo;
        public int PhotoLen => Photo?.Length ?? 0;
        public byte[] SignatureUsualMark;
        public int SignatureUsualMarkLen => SignatureUsualMark?.Length ?? 0;
        public eDV_mDLDrivingPrivilege[] DrivingPrivileges;
        public int DrivingPrivilegesCount => DrivingPrivileges?.Length ?? 0;
        public eDV_mDLBiometricTemplate[] BiometricTemplates;
        public int BiometricTemplateCount => BiometricTemplates?.Length ?? 0;
    }

    public struct eDV_mDLDataAuthenticationStatus
    {
        public eDV_CertCheckStatus SignatureCheck;
        public eDV_CertCheckStatus SignerCertCheck;
        public eDV_mDLAuthStatus DeviceAuthenticationStatus;
        public eDV_mDLAuthStatus DataDigestCheck;
        public eDV_mDLAuthStatus DocTypeCheck;
        public eDV_mDLAuthStatus ValidityInfoCheck;
        public eDV_mDLAuthStatus ReaderAuthenticationStatus;
        public eDV_mDLDeviceAuthType DeviceAuthenticationType;
    }

    public struct eDV_mDLBiometricTemplateStatus
    {
        public int Type;
        public eDV_mDLElementStatus Status;
        public int? ErrorCode;
    }

    public struct eDV_mDLDataStatus
    {
        public string ResponseVersion;
        public int ResponseStatus;
        public eDV_mDLDataAuthenticationStatus DataAuthenticationStatus;
        public eDV_mDLElementStatus FamilyNameStatus;
        public int? FamilyNameErrorCode;
        public eDV_mDLElementStatus GivenNameStatus;
        public int? GivenNameErrorCode;
        public eDV_mDLElementStatus BirthDateStatus;
        public int? BirthDateErrorCode;
        public eDV_mDLElementStatus IssueDateStatus;
        public int? IssueDateErrorCode;
        public eDV_mDLElementStatus ExpiryDateStatus;
        public int? ExpiryDateErrorCode;
        public eDV_mDLElementStatus IssuingCountryStatus;
        public int? IssuingCountryErrorCode;
        public eDV_mDLElementStatus IssuingAuthorityStatus;
        public int? IssuingAuthorityErrorCode;
        public eDV_mDLElementStatus DocumentNumberStatus;
        public int? DocumentNumberErrorCode;
        public eDV_mDLElementStatus PhotoStatus;
        public int? PhotoErrorCode;
        public eDV_mDLElementStatus DrivingPrivilegesStatus;
        public int? DrivingPrivilegesErrorCode;
        public eDV_mDLElementStatus UnDistinguishedSignStatus;
        public int? UnDistinguishedSignErrorCode;
        public eDV_mDLElementStatus AdminNumberStatus;
        public int? AdminNumberErrorCode;
        public eDV_mDLElementStatus SexStatus;
        public int? SexErrorCode;
        public eDV_mDLElementStatus HeightStatus;
        public int? HeightErrorCode;
        public eDV_mDLElementStatus WeightStatus;
        public int? WeightErrorCode;
        public eDV_mDLElementStatus EyeColorStatus;
        public int? EyeColorErrorCode;
        public eDV_mDLElementStatus HairColorStatus;
        public int? HairColorErrorCode;
        public eDV_mDLElementStatus BirthPlaceStatus;
        public int? BirthPlaceErrorCode;
        public eDV_mDLElementStatus ResidentAddressStatus;
        public int? ResidentAddressErrorCode;
        public eDV_mDLElementStatus PhotoCaptureDateStatus;
        public int? PhotoCaptureDateErrorCode;
        public eDV_mDLElementStatus AgeInYearsStatus;
        public int? AgeInYearsErrorCode;
        public eDV_mDLElementStatus AgeBirthYearStatus;
        public int? AgeBirthYearErrorCode;
        public eDV_mDLElementStatus IssuingJurisdictionStatus;
        public int? IssuingJurisdictionErrorCode;
        public eDV_mDLElementStatus NationalityStatus;
        public int? NationalityErrorCode;
        public eDV_mDLElementStatus ResidentCityStatus;
        public int? ResidentCityErrorCode;
        public eDV_mDLElementStatus ResidentStateStatus;
        public int? ResidentStateErrorCode;
        public eDV_mDLElementStatus ResidentPostalCodeStatus;
        public int? ResidentPostalCodeErrorCode;
        public eDV_mDLElementStatus ResidentCountryStatus;
        public int? ResidentCountryErrorCode;
        public eDV_mDLElementStatus FamilyNameNationalCharacterStatus;
        public int? FamilyNameNationalCharacterErrorCode;
        public eDV_mDLElementStatus GivenNameNationalCharacterStatus;
        public int? GivenNameNationalCharacterErrorCode;
        public eDV_mDLElementStatus SignatureUsualMarkStatus;
        public int? SignatureUsualMarkErrorCode;
        public eDV_mDLElementStatus AgeOverNNValue1ResultStatus;
        public int? AgeOverNNValue1ResultErrorCode;
        public eDV_mDLElementStatus AgeOverNNValue2ResultStatus;
        public int? AgeOverNNValue2ResultErrorCode;
        public eDV_mDLBiometricTemplateStatus[] BiometricTemplatesStatus;
        public int BiometricTemplatesStatusCount => BiometricTemplatesStatus?.Length ?? 0;
    }

    public struct eDV_mDLDocResponseInfo
    {
        public string DocType;
        public eDV_mDLDataAuthenticationStatus AuthStatus;
    }

    public struct eDV_mDLDocErrorInfo
    {
        public string DocType;
        public int ErrorCode;
    }

    public struct eDV_mDLDocRequestResults
    {
        public string ResponseVersion;
        public int ResponseStatus;
        public eDV_mDLDocResponseInfo[] ResponseInfo;
        public int ResponseInfoCount => ResponseInfo?.Length ?? 0;
        public eDV_mDLDocErrorInfo[] ErrorInfo;
        public int ErrorInfoCount => ErrorInfo?.Length ?? 0;
    }

    public struct eDV_mDLDeviceEngagement
    {
        public eDV_mDLDeviceEngagementType Source;
        /// <summary>The DeviceEngagement CBOR as the reader received it (QR code or NFC).</summary>
        internal byte[] Engagement;
    }

    public struct eDV_mDLBluetoothOptions
    {
        public bool Available;
        public bool PeripheralServerModeSupported;
        public bool CentralClientModeSupported;
        public byte[] PeripheralServerModeUUID;
        public byte[] PeripheralServerModeAddress;
        public byte[] CentralClientModeUUID;
        public byte[] Ident;
        public int IdentLength;
    }

    public struct eDV_mDLNfcOptions
    {
        public bool Available;
        public int MaximumCommandDataLength;
        public int MaximumResponseDataLength;
    }

    public struct eDV_mDLDeviceEngagementData
    {
        public eDV_mDLBluetoothOptions BluetoothOptions;
        public eDV_mDLNfcOptions NfcOptions;
    }
}
