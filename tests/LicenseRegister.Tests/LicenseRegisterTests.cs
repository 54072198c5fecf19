using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using LicenseServer;
using ManageControl;
using Xunit;

namespace LicenseRegister.Tests
{
    /// <summary>
    /// Runs the licence logic as MainWindow joins it, against the refusing stand-ins
    /// (libAviEncrypt.so next to the program, the licence server on a loopback port).
    /// Paths are built with backslashes, so the run needs MONO_IOMAP=all (build.sh sets it).
    /// </summary>
    [Collection("CurrentDirectory")]
    public class LicenseRegisterTests : IDisposable
    {
        private readonly string m_strOldDirectory = Environment.CurrentDirectory;
        private readonly string m_strWorkDirectory = Path.Combine(Path.GetTempPath(), "licreg-" + Guid.NewGuid().ToString("N"));
        private readonly RefusingLicenseServer m_Server;

        public LicenseRegisterTests()
        {
            // Without the mapping the settings file is not found and the program falls back to its fixed server address.
            Assert.Equal("all", Environment.GetEnvironmentVariable("MONO_IOMAP"));

            // Port 0 lets the system pick a free port. The listener is stopped so
            // RefusingLicenseServer can bind the same port; another process could take it in
            // between.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string strPrefix = "http://127.0.0.1:" + nPort + "/";
            m_Server = new RefusingLicenseServer(strPrefix);
            Directory.CreateDirectory(m_strWorkDirectory);
            // The settings file points both the register and unregister URLs at the loopback
            // server.
            File.WriteAllText(Path.Combine(m_strWorkDirectory, "LiceneseRegisterSetting.ini"),
                "[Server]\nregister_url=" + strPrefix + "register.php\nunregister_url=" + strPrefix + "unregister_sn.php\n");
            // The current directory is process-wide: the CurrentDirectory collection keeps xUnit
            // from running these tests in parallel with the others in it.
            Environment.CurrentDirectory = m_strWorkDirectory;
        }

        public void Dispose()
        {
            // Leave the work folder before deleting it, so the delete does not act on the current
            // directory.
            Environment.CurrentDirectory = m_strOldDirectory;
            m_Server.Dispose();
            Directory.Delete(m_strWorkDirectory, true);
        }

        [Fact]
        public void RegisterAndUnregisterAreRefusedThroughTheStandIns()
        {
            var control = new ClassManageControl();
            control.Init();

            Assert.Equal(ENUM_REG_STATUS.REG_STATUS_FAIL, control.RegisterLicenseCode("001122334455", "UUID-1", "LICENCE", "TestAp"));
            Assert.Equal(ENUM_REG_STATUS.REG_STATUS_FAIL, control.RegisterUSBSerialNumber("FF", "FF", "SN-1", "TestAp"));
            Assert.False(control.UnRegisterLicenseCode("TestAp"));
            // With no licence written, the expiry date is empty rather than an error.
            Assert.Equal("", control.GetExpirationDate("TestAp"));

            control.DeInit();
        }

        [Fact]
        public void ServerAnswersAreJudgedBeforeAnyLicenceIsWritten()
        {
            var control = new ClassManageControl();
            var encrypt = new Encrypt.ClassEncrypt();

            // An "error" answer fails; a well-formed answer whose digest the decoder refuses is never written.
            Assert.Equal(ENUM_REG_STATUS.REG_STATUS_FAIL, control.CertificationLicenseCode("error"));
            Assert.Equal(ENUM_REG_STATUS.REG_STATUS_LICENSE_WRITE_FAIL,
                control.CertificationLicenseCode(encrypt.AesEncryptBase64("UUID-1,MAC,LIC,2030-01-01,TestAp,DIGEST")));
            // The digest check refuses both six fields with a made-up digest and a line with too
            // few fields.
            Assert.False(encrypt.ConfirmDigitalDigest("a,b,c,d,e,DIGEST"));
            Assert.False(encrypt.ConfirmDigitalDigest("too,short"));
        }

        [Fact]
        public void AesRoundTripRestoresTheRegistrationData()
        {
            var encrypt = new Encrypt.ClassEncrypt();
            string data = "UUID-1,001122334455,LICENCE,SmartZone";

            string encoded = encrypt.AesEncryptBase64(data);

            Assert.NotEqual(data, encoded);
            Assert.Equal(data, encrypt.AesDecryptBase64(encoded));
            // Input that is not base64 gives an empty string instead of an exception.
            Assert.Equal("", encrypt.AesDecryptBase64("not base64"));
        }

        [Fact]
        public void IniReaderFindsKeysBySectionAndFallsBackToTheDefault()
        {
            string strPath = Path.Combine(m_strWorkDirectory, "t.ini");
            // Covers a comment line, the same key under another section, which must be ignored,
            // and spaces around the key and value, which are trimmed.
            File.WriteAllText(strPath, "; comment\n[Other]\nregister_url=wrong\n[Server]\n register_url = right \n");
            var ini = new IniFile.ClassIniFile(strPath);

            Assert.Equal("right", ini.GetString("Server", "register_url", "default"));
            Assert.Equal("default", ini.GetString("Server", "unregister_url", "default"));
            // A missing file gives the default instead of throwing.
            Assert.Equal("default", new IniFile.ClassIniFile(strPath + ".missing").GetString("Server", "register_url", "default"));
        }

        [Fact]
        public void DeviceInfoGivesTheMacAndNeedsWmiForTheUuid()
        {
            var control = new ClassManageControl();

            // The pattern also allows an empty string. Otherwise it is 12 upper-case hex digits
            // with no separators.
            Assert.Matches(new Regex("^([0-9A-F]{12})?$"), control.GetMacAddress());
            // Mono has no WMI: the UUID lookup fails instead of returning a value.
            Assert.ThrowsAny<Exception>(() => control.GetUUID());
        }
    }
}
