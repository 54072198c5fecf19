using System;
using System.IO;
using LicenseServer;
using ManageControl;
using Xunit;

namespace LicenseRegister.Tests
{
    public class LicenseRegisterTests
    {
        [Fact]
        public void AesRoundTripRestoresTheRegistrationData()
        {
            var encrypt = new Encrypt.ClassEncrypt();
            string data = "UUID-1,001122334455,LICENCE,SmartZone";

            string encoded = encrypt.AesEncryptBase64(data);

            Assert.NotEqual(data, encoded);
            Assert.Equal(data, encrypt.AesDecryptBase64(encoded));
            Assert.Equal("", encrypt.AesDecryptBase64("not base64"));
        }
    }
}
