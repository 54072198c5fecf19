/*
 * Provides AES encryption and plain Base64 helpers for the registration traffic, plus a check that
 * a server reply's fields match what its embedded digest decodes to. Both AES methods rebuild the
 * provider on every call from the same two fixed ASCII strings, so the output of one is valid
 * input for the other. The digest check hands field six of the reply to the native decoder and
 * compares the decoded fields back against the reply.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;


using static System.Convert;

using System.Security.Cryptography.X509Certificates;
using System.Windows;

namespace Encrypt
{
    class ClassEncrypt
    {
        /// <summary>
        /// Each string is 16 ASCII characters, giving a 16-byte AES-128 key and the 16-byte IV AES
        /// requires. Both encrypt and decrypt depend on these lengths.
        /// </summary>
        private string m_strKey = @"bbbbbbbbbbbbbbbb";
        private string m_strIV = @"aaaaaaaaaaaaaaaa";
        /// <summary>
        /// Uses the provider's default CBC mode and PKCS7 padding. For example, a 5-byte UTF-8
        /// input pads to one 16-byte block and comes back as 24 Base64 characters.
        /// </summary>
        public string AesEncryptBase64(string strSourcer)
        {
            AesCryptoServiceProvider m_AesCryptoServiceProvider = new AesCryptoServiceProvider();
            byte[] arrKeys = Encoding.ASCII.GetBytes(m_strKey);
            byte[] arrIV = Encoding.ASCII.GetBytes(m_strIV);
            byte[] arrRawData = Encoding.UTF8.GetBytes(strSourcer);

            m_AesCryptoServiceProvider.Key = arrKeys;
            m_AesCryptoServiceProvider.IV = arrIV;

            string strDataBase64 = "";
            using (MemoryStream stream = new MemoryStream())
            {
                using (CryptoStream crStream = new CryptoStream(stream, m_AesCryptoServiceProvider.CreateEncryptor(),
                CryptoStreamMode.Write))
                { //流處理

                    crStream.Write(arrRawData, 0, arrRawData.Length);
                    // Flushing writes the final padded block, so the memory stream holds the full
                    // ciphertext only after this call.
                    crStream.FlushFinalBlock();

                    Encoding.UTF8.GetString(stream.ToArray());

                    strDataBase64 = Convert.ToBase64String(stream.ToArray());
                }
            }

            return strDataBase64;
        }
        /// <summary>
        /// Reverses AesEncryptBase64. Bad Base64, a different key or broken padding all land in the
        /// catch and yield an empty string rather than an exception.
        /// </summary>
        public string AesDecryptBase64(string strSource)
        {
            try
            {
                AesCryptoServiceProvider m_AesCryptoServiceProvider = new AesCryptoServiceProvider();
                byte[] arrKeys = Encoding.ASCII.GetBytes(m_strKey);
                byte[] arrIV = Encoding.ASCII.GetBytes(m_strIV);

                m_AesCryptoServiceProvider.Key = arrKeys;
                m_AesCryptoServiceProvider.IV = arrIV;

                byte[] arrDencrpytData = Convert.FromBase64String(strSource);

                using (MemoryStream stream = new MemoryStream())
                {
                    using (CryptoStream crStream = new CryptoStream(stream, m_AesCryptoServiceProvider.CreateDecryptor(),
                    CryptoStreamMode.Write))
                    { //流處理

                        crStream.Write(arrDencrpytData, 0, arrDencrpytData.Length);
                        crStream.FlushFinalBlock();

                        return Encoding.UTF8.GetString(stream.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("@@@@@@@@@@@@ AesDecryptBase64 Error Exception is {0}", ex.ToString());
                return "";
            }
        }

  

        public string RSADecryptBase64(string strSourcer)
        {
            return "";
        }

        /// <summary>
        /// Plain UTF-8 Base64 encoding with no encryption; DeCodeBase64 is its inverse.
        /// </summary>
        public string EnCodeBase64(string strEncode)
        {
            return System.Convert.ToBase64String(System.Text.Encoding.GetEncoding("utf-8").GetBytes(strEncode));
        }

        public string DeCodeBase64(string strDecode)
        {
            return System.Text.Encoding.GetEncoding("utf-8").GetString(System.Convert.FromBase64String(strDecode));
        }

        /// <summary>
        /// Needs at least six comma-separated fields. Field index 5 is decoded natively, and each
        /// decoded field is compared, culture-sensitively, with the input field at the same
        /// position. For input u,m,c,d,x,SIG decoding to u,m,c,d, all four fields match and the
        /// result is true. Any mismatch, a decoded list longer than the input, or a failed decode
        /// yields false.
        /// </summary>
        public bool ConfirmDigitalDigest(string strConfirmData)
        {
           
            bool Ret = true;
            var strDatsSplit = strConfirmData.Split(',');
            if (strDatsSplit.Length < 6)
            {
                return false;
            }
            var strRSADigest = strDatsSplit[5];
            ST_DIGEST_INFO stDigestInfo = new ST_DIGEST_INFO();
            stDigestInfo.szRSA = strRSADigest;
            stDigestInfo.szResult = new StringBuilder(2048).ToString();

            if (EncryptWrapper.FensaVan_DecodeDigest(ref stDigestInfo) == ENUM_FENSAVAN_STATUS.FENSAVAN_STATUS_SUCCESS)
            {
                // get license data
                var strLicenseDatsSplit = stDigestInfo.szResult.Split(',');

                // compare 
                for (int nId = 0; nId < strLicenseDatsSplit.Length; nId++)
                {
                    if (nId >= strDatsSplit.Length || strLicenseDatsSplit[nId].CompareTo(strDatsSplit[nId]) != 0)
                    {
                        Ret = false;
                    }
                }
            }
            else
            {
                Ret = false;
            }

            return Ret;
        }
    }
}
