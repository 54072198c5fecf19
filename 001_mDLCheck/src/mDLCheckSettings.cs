namespace mDLCheck
{
    /// <summary>
    /// The settings dialog's working copy of the application settings; OK saves it to AppConfig.
    /// </summary>
    public class mDLCheckSettings
    {
        public bool RequestAllData;
        public bool DocDetectFirmware;
        public bool CheckAgeOver21;
        public bool EngageBarcode;
        public bool EngageNFC;
        public bool TransferBLE;
        public bool TransferNFC;
        public bool VerifySignature;
        public bool VerifySigner;
        public bool AAMVAIDCards;
        public bool eDL;
        public bool EnableCustomRequest;
        public string CertPath;
    }
}
