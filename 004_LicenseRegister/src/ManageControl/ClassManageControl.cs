/*
 * Drives license registration for one named application. It gathers the machine's UUID and MAC,
 * encrypts a comma-joined request, posts it to the URL from the settings file, then verifies and
 * stores the reply. Verified data lands in RegInfo.dat and, when present, Permission.dat, inside a
 * per-application folder under the common application data directory. m_strAPName is shared state:
 * each public method that takes an application name sets it first, because GetLicenseDataPath
 * builds the folder from it. Init and DeInit wrap the native library's own setup and teardown
 * calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ManageControl
{
    class ClassManageControl
    {
        private DeviceInfo.ClassDeviceInfo m_DeviceInfo = new DeviceInfo.ClassDeviceInfo();
        private HttpProtocol.ClassHttpProtocol m_HttpProtocol = new HttpProtocol.ClassHttpProtocol();
        private Encrypt.ClassEncrypt m_Encrypt = new Encrypt.ClassEncrypt();
        /// <summary>
        /// Names the per-application subfolder. It stays empty until a public method sets it, and
        /// while empty the paths resolve to the shared RegisterLicense folder itself.
        /// </summary>
        private string m_strAPName = "";

        public void Init()
        {
            EncryptWrapper.FensaVan_Init();
        }
        public void DeInit()
        {
            EncryptWrapper.FensaVan_DeInit();
        }
        public string GetMacAddress()
        {
            return m_DeviceInfo.GetMacAddress();
        }
        /// <summary>
        /// Reads the UUID property of Win32_ComputerSystemProduct through WMI.
        /// </summary>
        public string GetUUID()
        {
            return m_DeviceInfo.GetSelectDeviceInfo("UUID");
        }
        /// <summary>
        /// Decodes the stored digest and returns its field at index 3; for decoded text a,b,c,X it
        /// returns X. A missing file or a failed decode returns an empty string.
        /// </summary>
        public string GetExpirationDate( string strAPName )
        {
            m_strAPName = strAPName;

            var strRegisterDataPath = GetLicenseDataPath() + "\\RegInfo.dat";
            if (File.Exists(strRegisterDataPath))
            {
                var strRSAData = File.ReadAllText(strRegisterDataPath);

                ST_DIGEST_INFO stDigestInfo = new ST_DIGEST_INFO();
                stDigestInfo.szRSA = strRSAData;
                if (EncryptWrapper.FensaVan_DecodeDigest(ref stDigestInfo) == ENUM_FENSAVAN_STATUS.FENSAVAN_STATUS_SUCCESS)
                {
                    var strDatsSplit = stDigestInfo.szResult.Split(',');
                    return strDatsSplit[3];
                }
            }
            return "";
        }
        /// <summary>
        /// Builds UUID,MAC,code,app, for example U1,M1,C1,AppA, encrypts it and posts it as the
        /// register field. It differs from RegisterLicenseCode only by appending the application
        /// name.
        /// </summary>
        public ENUM_REG_STATUS RegisterUSBSerialNumber(string strMAC, string strUUID, string strLicenseCode, string strAPName)
        {
            m_strAPName = strAPName;

            // The settings file path is taken from the process's current directory, which can
            // differ from the executable's folder.
            IniFile.ClassIniFile m_IniFile = new IniFile.ClassIniFile(System.Environment.CurrentDirectory + "\\LiceneseRegisterSetting.ini");
            
            ENUM_REG_STATUS enumRegisterStatus = ENUM_REG_STATUS.REG_STATUS_FAIL;

            string strRegisterData = "";

            string strRegisterDataEncode = "";

            // Reads register_url from the Server section of the settings file, passing a built-in
            // address as the third argument.
            string strPOST_URL = m_IniFile.GetString("Server", "register_url", "http://203.0.113.10/BelmezaAPP/register.php");
            string strPost_Response_Data = "";

            strRegisterData += strUUID;
            strRegisterData += ",";
            strRegisterData += strMAC;
            strRegisterData += ",";
            strRegisterData += strLicenseCode;
            strRegisterData += ",";
            strRegisterData += strAPName;

            strRegisterDataEncode = AesEncryptBase64(strRegisterData);

            AesDecryptBase64(strRegisterDataEncode);

            // Retries while the status is not success and fewer than ten posts have been made, so
            // at most ten requests go out. An empty reply leaves the previous status untouched, so
            // ten empty replies return REG_STATUS_FAIL.
            int nCount = 0;
            do
            {
                strPost_Response_Data = m_HttpProtocol.HttpWebRequestPost("register", strPOST_URL, strRegisterDataEncode);

                if (strPost_Response_Data.CompareTo("") != 0)
                {
                    enumRegisterStatus = CertificationLicenseCode(strPost_Response_Data);
                    if(nCount > 10)
                    {
                        break;
                    }
                }
                nCount++;
            } while (enumRegisterStatus != ENUM_REG_STATUS.REG_STATUS_SUCCESS && nCount < 10);

            return enumRegisterStatus;
        }
        /// <summary>
        /// Follows the same flow as RegisterUSBSerialNumber, but the payload is only UUID,MAC,code.
        /// The application name still selects the storage folder.
        /// </summary>
        public ENUM_REG_STATUS RegisterLicenseCode(string strMAC, string strUUID, string strLicenseCode, string strAPName)
        {
            m_strAPName = strAPName;

            IniFile.ClassIniFile m_IniFile = new IniFile.ClassIniFile(System.Environment.CurrentDirectory + "\\LiceneseRegisterSetting.ini");

            ENUM_REG_STATUS enumRegisterStatus = ENUM_REG_STATUS.REG_STATUS_FAIL;

            string strRegisterData = "";

            string strRegisterDataEncode = "";

            string strPOST_URL = m_IniFile.GetString("Server", "register_url", "http://203.0.113.10/BelmezaAPP/register.php");
            string strPost_Response_Data = "";

            strRegisterData += strUUID;
            strRegisterData += ",";
            strRegisterData += strMAC;
            strRegisterData += ",";
            strRegisterData += strLicenseCode;

            strRegisterDataEncode = AesEncryptBase64(strRegisterData);

            AesDecryptBase64(strRegisterDataEncode);

            int nCount = 0;
            do
            {
                strPost_Response_Data = m_HttpProtocol.HttpWebRequestPost("register", strPOST_URL, strRegisterDataEncode);

                if (strPost_Response_Data.CompareTo("") != 0)
                {
                    enumRegisterStatus = CertificationLicenseCode(strPost_Response_Data);
                    if (nCount > 10)
                    {
                        break;
                    }
                }
                nCount++;
            } while (enumRegisterStatus != ENUM_REG_STATUS.REG_STATUS_SUCCESS && nCount < 10);

            return enumRegisterStatus;
        }

        /// <summary>
        /// Posts the stored RegInfo.dat text, or an empty string if the file is missing, as the
        /// unregister field. Success needs a reply without lowercase error whose decryption has no
        /// ERROR and contains Unregister Success!. Only then are both local files deleted and true
        /// returned.
        /// </summary>
        public bool UnRegisterLicenseCode(string strAPName)
        {
            bool Ret = false ;
            m_strAPName = strAPName;

            IniFile.ClassIniFile m_IniFile = new IniFile.ClassIniFile(System.Environment.CurrentDirectory + "\\LiceneseRegisterSetting.ini");

            string strPOST_URL = m_IniFile.GetString("Server", "unregister_url", "http://203.0.113.10/BelmezaAPP/unregister_sn.php");

            string strRegisterData = GetLicenseData();
            string strUnRegister_PostResponseData = m_HttpProtocol.HttpWebRequestPost("unregister", strPOST_URL, strRegisterData);

            if (strUnRegister_PostResponseData.Contains("error") == false)
            {
                var strRegDate = AesDecryptBase64(strUnRegister_PostResponseData);
                if (strRegDate.Contains("ERROR") == false)
                {
                    if (strRegDate.Contains("Unregister Success!"))
                    {
                        Ret = true;
                        var strRegisterDataPath = GetLicenseDataPath() + "\\RegInfo.dat";
                        if (File.Exists(strRegisterDataPath))
                        {
                            File.Delete(strRegisterDataPath);
                        }

                        var strPermissiondataPath = GetLicenseDataPath() + "\\Permission.dat";
                        if (File.Exists(strPermissiondataPath))
                        {
                            File.Delete(strPermissiondataPath);
                        }

                    }
                }
            }

            return Ret;
        }
        /// <summary>
        /// Checks, in order, that the raw reply has no lowercase error, that its AES decryption has
        /// no ERROR, and that ConfirmDigitalDigest accepts it. Field 5 is then written to
        /// RegInfo.dat, read back, decoded and compared with the reply; field 6, if present, goes
        /// to Permission.dat. A reply that fails to decrypt becomes an empty string, fails the
        /// digest check and returns REG_STATUS_LICENSE_WRITE_FAIL.
        /// </summary>
        public ENUM_REG_STATUS CertificationLicenseCode(string strRegisterData)
        {
            ENUM_REG_STATUS enumRegisterStatus = ENUM_REG_STATUS.REG_STATUS_FAIL;
            if (strRegisterData.Contains("error") == false)
            {
                var strRegDate = AesDecryptBase64(strRegisterData);
                if (strRegDate.Contains("ERROR") == false)
                {
                    if (m_Encrypt.ConfirmDigitalDigest(strRegDate) == false)
                    {
                        return ENUM_REG_STATUS.REG_STATUS_LICENSE_WRITE_FAIL;
                    }
                    var strDatsSplit = strRegDate.Split(',');
                    // ConfirmDigitalDigest has already required at least six fields, so index 5
                    // exists here.
                    if (SaveRegisterData(strDatsSplit[5]) != false)
                    {
                        if (CheckLiceneseData(strDatsSplit) != false)
                        {
                            if (strDatsSplit.Length >= 7)
                            {
                                SavePermissionData(strDatsSplit[6]);
                            }
                           
                            enumRegisterStatus = ENUM_REG_STATUS.REG_STATUS_SUCCESS;
                        }
                        else
                        {
                            enumRegisterStatus = ENUM_REG_STATUS.REG_STATUS_LICENSE_WRITE_FAIL;
                        }
                    }
                    else
                    {
                        enumRegisterStatus = ENUM_REG_STATUS.REG_STATUS_LICENSE_WRITE_FAIL;
                    }
                }
            }
         
            return enumRegisterStatus;
        }
        public void RSADecryptBase64(string strRegisterData)
        {
            m_Encrypt.RSADecryptBase64(strRegisterData);
        }
        /// <summary>
        /// Returns the stored digest text, or an empty string when the file is missing or reading
        /// it throws.
        /// </summary>
        private string GetLicenseData()
        {
            string strSource = "";

            try
            {
                var strPath = GetLicenseDataPath() + "\\RegInfo.dat";
                if (System.IO.File.Exists(strPath))
                {
                    strSource = System.IO.File.ReadAllText(strPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("@@@@@@@@@@@@ SaveRegisterData is {0}", ex.ToString());
            }

            return strSource;
        }

        /// <summary>
        /// Deletes any previous RegInfo.dat and writes the digest followed by a line break. Returns
        /// false only if an exception occurs.
        /// </summary>
        private bool SaveRegisterData(string strRSADataInfo)
        {
            bool Ret = false;

            try
            {
                var strPath = GetLicenseDataPath() + "\\RegInfo.dat";
                if (File.Exists(strPath))
                {
                   File.Delete(strPath);
                }
              
                using (StreamWriter outputFile = new StreamWriter(Path.Combine(GetLicenseDataPath(), "RegInfo.dat")))
                {
                    outputFile.WriteLine(strRSADataInfo);
                }

                Ret = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("@@@@@@@@@@@@ SaveRegisterData is {0}", ex.ToString());
            }

            return Ret;
        }

        /// <summary>
        /// Decodes the just-written RegInfo.dat and compares each decoded field with the reply
        /// field at the same index. Returns true when the file is absent, and false on a decode
        /// failure or any mismatch.
        /// </summary>
        private bool CheckLiceneseData(string[] arrResponsData)
        {
            bool Ret = true;

            var strRegisterDataPath = GetLicenseDataPath() + "\\RegInfo.dat";

            if (System.IO.File.Exists(strRegisterDataPath))
            {
                var strRSAData = System.IO.File.ReadAllText(strRegisterDataPath);

                ST_DIGEST_INFO stDigestInfo = new ST_DIGEST_INFO();
                stDigestInfo.szRSA = strRSAData;
                if (EncryptWrapper.FensaVan_DecodeDigest(ref stDigestInfo) == ENUM_FENSAVAN_STATUS.FENSAVAN_STATUS_SUCCESS)
                {
                    var strDatsSplit = stDigestInfo.szResult.Split(',');

                    for (int nId =0;nId < strDatsSplit.Length;nId++)
                    {
                        if(strDatsSplit[nId].CompareTo(arrResponsData[nId]) != 0)
                        {
                            Ret = false;
                        }
                    }
                }
                else
                {
                    Ret = false;
                }
            }

            return Ret;
        }

        /// <summary>
        /// Replaces Permission.dat with the given text plus a line break. Errors are only logged,
        /// so callers get no failure signal.
        /// </summary>
        private void SavePermissionData(string strPermissionDataInfo)
        {
            try
            {
                var strPath = GetLicenseDataPath() + "\\Permission.dat";
                if (File.Exists(strPath))
                {
                    File.Delete(strPath);
                }
                
                using (StreamWriter outputFile = new StreamWriter(Path.Combine(GetLicenseDataPath(), "Permission.dat")))
                {
                    outputFile.WriteLine(strPermissionDataInfo);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("@@@@@@@@@@@@ SavePermissionData is {0}", ex.ToString());
            }
        }

       

        /// <summary>
        /// Creates each level on demand: CommonApplicationData, then two fixed folder levels ending
        /// in RegisterLicense, then m_strAPName, so AppA gives a last segment of AppA. Every path
        /// to RegInfo.dat and Permission.dat is built from this result, so all files of one
        /// application share this folder.
        /// </summary>
        private string GetLicenseDataPath()
        {
            string strPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            strPath += "\\Belmeza";
            if (!System.IO.Directory.Exists(strPath))
            {
                System.IO.Directory.CreateDirectory(strPath);
            }

            strPath += "\\RegisterLicense";
            if (!System.IO.Directory.Exists(strPath))
            {
                System.IO.Directory.CreateDirectory(strPath);
            }

            strPath = strPath + "\\" + m_strAPName;
            if (!System.IO.Directory.Exists(strPath))
            {
                System.IO.Directory.CreateDirectory(strPath);
            }
            return strPath;
        }

        //
        // register API
        //
        private string EnCodeBase64(string strEnCode)
        {
            return m_Encrypt.EnCodeBase64(strEnCode);
        }
        private string DeCodeBase64(string strDeCode)
        {
            return m_Encrypt.DeCodeBase64(strDeCode);
        }

        /// <summary>
        /// These private wrappers forward to ClassEncrypt; AesDecryptBase64 returns an empty string
        /// on any failure, which the callers' ERROR checks do not catch.
        /// </summary>
        private string AesEncryptBase64(string strDeCode)
        {
            return m_Encrypt.AesEncryptBase64(strDeCode);
        }

        private string AesDecryptBase64(string strDeCode)
        {
            return m_Encrypt.AesDecryptBase64(strDeCode);
        }
    }
}
