using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MMM.Readers;
using MMM.Readers.FullPage;
using Xunit;
using AppConfig = mDLCheck.Properties.Settings;

namespace mDLCheck.Tests
{
    /// <summary>One test a job of the main window, with documents placed on the reader stand-in.</summary>
    public class Form1JobTests
    {
        internal static byte[] Png()
        {
            // An 8 x 6 image, so its width of 8 identifies it on screen.
            using (var bitmap = new Bitmap(8, 6))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        [Fact]
        public void StartUpWithoutReaderSaysNoneFound()
        {
            // With no reader there is nothing to wait for. Startup ends on the not-found message.
            using (var h = new Harness(reader: false).Start(waitForReader: false))
            {
                Harness.Until(() => h.Text("labelStatus").StartsWith("No Document"));
                Assert.Equal("No Document Readers Found!  Connect and Restart Application", h.Text("labelStatus"));
            }
        }

        [Fact]
        public void StartUpSetsUpTheReaderAndWaits()
        {
            using (var h = new Harness().Start())
            {
                Reader.GetSettings(out var settings);
                Assert.Equal("Attempting to Read Barcode or NFC Tag ...", h.Text("labelStatus"));
                Assert.True(settings.puRFIDSettings.puRFProcessSettings.puMDLEnabled);
                Assert.Equal(15000, settings.puRFIDSettings.puMDLSettings.puDataRequestTimeout);
                // The directory is a fixed-size, NUL-padded char array, so the padding is trimmed
                // before comparing.
                Assert.Equal("certs", new string(settings.puParserSettings.pumDLSettings.mDLCertsDir).TrimEnd('\0'));
            }
        }

        [Fact]
        public void MdlDataFillsTheScreen()
        {
            // Only the first age answer is present, and it is false, so the label reads "Under
            // 21".
            var mdl = "FamilyName=Sample\nGivenName=Alex\nBirthDate=1990-04-17\nDocumentNumber=D1\nPhoto=p.png\nSignatureUsualMark=s.jp2\nAgeOverNNValue1Result=AGEOVER_FALSE\nDrivingPrivileges[0].Category=C\nDrivingPrivileges[0].Codes[0].Code=B\n";
            using (var h = new Harness().Start().Place("engagement.txt", Harness.Engagement, "mdl.txt", mdl, "p.png", Png(), "s.jp2", File.ReadAllBytes("signature.jp2")))
            {
                Assert.Equal("Displaying mDL Data ...", h.Text("labelStatus"));
                Assert.Equal("Sample, Alex", h.Text("labelNameValue"));
                Assert.Equal("D1", h.Cell("listViewData", 7, 1));
                Assert.Equal("Under 21", h.Text("labelOver21"));
                Assert.Equal(8, h.Get<PictureBox>("pictureBoxPhoto").Image.Width);
                // The signature is decoded from the JP2 copied beside the tests, and its width is
                // 40.
                Assert.Equal(40, h.Get<PictureBox>("pictureBoxSignature").Image.Width);
                Assert.Equal("C", h.Cell("listViewDrivingPriviliges", 0, 0));
                Assert.Equal("B", h.Cell("listViewDrivingPriviliges", 1, 1));
            }
        }

        [Fact]
        public void SecondAgeAnswerNamesTheSecondThreshold()
        {
            // Reset first so settings changed by other tests do not carry in.
            AppConfig.Default.Reset();
            AppConfig.Default.CheckAgeOver21 = true;
            AppConfig.Default.AgeOverValue2 = 18;
            var mdl = "FamilyName=Sample\nGivenName=Alex\nAgeOverNNValue2Result=AGEOVER_TRUE\n";
            using (var h = new Harness(keepSettings: true).Start().Place("engagement.txt", Harness.Engagement, "mdl.txt", mdl))
            {
                // Only the second answer is given, so the label names its threshold (18) despite
                // the control's name.
                Assert.Equal("Over 18", h.Text("labelOver21"));
            }
        }

        [Fact]
        public void AuthenticationFillsItsTabAndTheElementStatus()
        {
            // A status with an error code shows as "Error: 10". A field with no status entry shows
            // "No Response".
            var status = "DataAuthenticationStatus.SignatureCheck=VALID\nGivenNameStatus=STATUS_ERROR\nGivenNameErrorCode=10\n";
            var results = "ResponseVersion=1.0\nResponseInfo[0].DocType=org.iso.18013.5.1.mDL\nResponseInfo[0].AuthStatus.DataDigestCheck=PASSED\nErrorInfo[0].DocType=x\nErrorInfo[0].ErrorCode=12\n";
            using (var h = new Harness().Start().Place("engagement.txt", Harness.Engagement, "mdl.txt", "FamilyName=Sample\nGivenName=A\n", "mdl_status.txt", status, "mdl_results.txt", results))
            {
                Assert.Equal("1.0", h.Cell("listViewAuthentication", 0, 2));
                Assert.Equal("Success", h.Cell("listViewAuthentication", 5, 2));
                // Error entries list the doc type, the field name and its value in one row.
                Assert.Equal(new[] { "x", "ErrorCode", "12" }, h.Get<ListView>("listViewAuthentication").Items[9].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
                Assert.Equal("Success", h.Cell("listViewData", 0, 2));
                Assert.Equal("Error: 10", h.Cell("listViewData", 1, 2));
                Assert.Equal("No Response", h.Cell("listViewData", 2, 2));
            }
        }

        [Fact]
        public void EngagementShowsTheDecodedOptions()
        {
            using (var h = new Harness().Start().Place("engagement.txt", Harness.Engagement))
            {
                Assert.Contains("Requesting mDL Data ...", h.Statuses);
                Assert.Equal("Barcode", h.Cell("listViewEngagement", 0, 2));
                Assert.Equal("True", h.Cell("listViewEngagement", 2, 2));
                Assert.Equal("45 EF EF 74 2B 2C 48 37 A9 A3 B0 E1 D0 5A 69 17", h.Cell("listViewEngagement", 4, 2));
                Assert.Equal("D2 48 A2 55 31 42 EA 52 56 E3 8A 4A CC 7B 2C DC", h.Cell("listViewEngagement", 7, 2));
                Assert.Equal("255", h.Cell("listViewEngagement", 9, 2));
            }
        }

        [Fact]
        public void CustomResponseShowsWhenARequestIsSet()
        {
            AppConfig.Default.Reset();
            AppConfig.Default.EnableCustomRequest = true;
            AppConfig.Default.CustomRequest = "{\"age_over_18\":true}";
            using (var h = new Harness(keepSettings: true).Start().Place("engagement.txt", Harness.Engagement, "mdl_custom.txt", "age_over_18: true"))
            {
                Assert.Equal("age_over_18: true", h.Text("tbCustomResponse"));
            }
        }

        [Fact]
        public void EdlDataGroup1FillsTheScreen()
        {
            // Expiry is five years ahead of now, so the green colour does not go stale. The
            // two-digit birth year 85 is read as 1985.
            var dg1 = "FamilyName=Murphy\nGivenNames=Sean\nLicenseNumber=IE123\nDateOfBirth=85-02-03\nDateOfExpiry=" + (DateTime.Now.Year + 5) + "-01-01\nVehicleCategories[0].Category=B\n";
            using (var h = new Harness().Start().Place("edl_dg1.txt", dg1, "edl_face.png", Png()))
            {
                Assert.Equal("Displaying eDL Data ...", h.Text("labelStatus"));
                Assert.Equal("Murphy, Sean", h.Text("labelNameValue"));
                Assert.Equal(new DateTime(1985, 2, 3).ToShortDateString(), h.Text("labelBirthDateValue"));
                Assert.Equal(Color.LimeGreen, h.Get<Label>("labelExpDateValue").ForeColor);
                Assert.Equal("Over 21", h.Text("labelOver21"));
                Assert.Equal("B", h.Cell("listViewDrivingPriviliges", 0, 0));
                Assert.Equal(8, h.Get<PictureBox>("pictureBoxPhoto").Image.Width);
            }
        }

        [Fact]
        public void CodelineShowsTheLicenceAndAgeCheck()
        {
            var mrz = "I<UTOD231458907<<<<<<<<<<<<<<<\n7408122F1204159UTO<<<<<<<<<<<6\nERIKSSON<<ANNA<MARIA<<<<<<<<<<\n";
            using (var h = new Harness().Start().Place("codeline.txt", mrz))
            {
                Assert.Equal("Displaying DL Data ...", h.Text("labelStatus"));
                Assert.Equal("ERIKSSON, ANNA MARIA", h.Text("labelNameValue"));
                Assert.Equal("D23145890", h.Text("labelDocNumberValue"));
                Assert.Equal(new DateTime(1974, 8, 12).ToShortDateString(), h.Text("labelBirthDateValue"));
                Assert.Equal("Over 21", h.Text("labelOver21"));
            }
        }

        internal const string Aamva = "@\n\u001e\rANSI 636000090002DL00410278ZV03190008DLDAQT64235789\nDCSSAMPLE\nDACMICHAEL\nDADJOHN\nDBD06062019\nDBB06061986\nDBA12102030\nDCGUSA\n";

        [Fact]
        public void AamvaBarcodeFillsTheScreen()
        {
            using (var h = new Harness().Start().Place("aamva.txt", Aamva))
            {
                Assert.Equal("Displaying DL Data ...", h.Text("labelStatus"));
                Assert.Equal("MICHAEL JOHN SAMPLE", h.Text("labelNameValue"));
                Assert.Equal("T64235789", h.Text("labelDocNumberValue"));
                Assert.Equal(new DateTime(2030, 12, 10).ToShortDateString(), h.Text("labelExpDateValue"));
                Assert.Equal(new[] { "Family Name", "SAMPLE" }, new[] { h.Cell("listViewData", 1, 0), h.Cell("listViewData", 1, 1) });
            }
        }

        [Fact]
        public void ExpiryColourOfAnExpiredEdlIsNotKeptForTheNextDocument()
        {
            // An expired eDL turns the expiry label red.
            using (var h = new Harness().Start().Place("edl_dg1.txt", "DateOfExpiry=2001-01-01\n"))
            {
                Assert.Equal(Color.Red, h.Get<Label>("labelExpDateValue").ForeColor);
                // Removing the eDL file means the next read returns only the barcode.
                File.Delete(Path.Combine(h.Dir, "document", "edl_dg1.txt"));
                h.Place("aamva.txt", Aamva);
                Harness.Until(() => h.Text("labelExpDateValue") == new DateTime(2030, 12, 10).ToShortDateString());
                // The next document must put the default colour back rather than keep the red.
                Assert.Equal(SystemColors.HighlightText, h.Get<Label>("labelExpDateValue").ForeColor);
            }
        }

        [Fact]
        public void DisplayTimeoutClearsTheData()
        {
            using (var h = new Harness().Start())
            {
                AppConfig.Default.DisplayTimeout = 1;
                // The handler is registered before the click because the settings dialog is modal.
                // Pressing OK is what applies the new timeout.
                Harness.WhenShown(f => f is FormSettings, f => Harness.Call(f, "pictureBoxOK_Click", null, EventArgs.Empty));
                Harness.Call(h.Form, "pictureBoxSettings_Click", null, EventArgs.Empty);
                h.Place("aamva.txt", Aamva);
                Assert.Equal("MICHAEL JOHN SAMPLE", h.Text("labelNameValue"));
                // This allows 3000 ms for a one-unit timeout to clear the fields.
                Harness.Until(() => h.Text("labelNameValue") == "", 3000);
                Assert.Equal("", h.Text("labelNameValue"));
            }
        }

        [Fact]
        public void MissingIssuerCertificateIsAskedFor()
        {
            AppConfig.Default.Reset();
            // In this mode the form asks for an external CSC certificate. The handler closes the
            // dialog, and the data is still shown.
            AppConfig.Default.CertMode = 2;
            string title = null;
            Harness.WhenShown(f => f.Text.StartsWith("Open external certificate"), f => { title = f.Text; f.Close(); });
            using (var h = new Harness(keepSettings: true).Start().Place("engagement.txt", Harness.Engagement, "mdl.txt", "FamilyName=Sample\n", "mdl_dsc.cer", File.ReadAllBytes("dsc.der")))
            {
                Assert.Equal("Open external certificate: CSC", title);
                Assert.Equal("Sample, ", h.Text("labelNameValue"));
            }
        }

        [Fact]
        public void ReaderErrorsShowInTheStatus()
        {
            using (var h = new Harness().Start().Place("edl_dg1.txt", "Nickname=Sam\n"))
            {
                // An unknown field is reported as a reader error, and the status ends on "No
                // Data".
                Assert.Contains("ErrorSdkFailure: Cannot read edl_dg1.txt: Unknown field Nickname", h.Statuses);
                Assert.Equal("No Data", h.Text("labelStatus"));
            }
        }

        [Fact]
        public void DoubleClickShowsTheWholeValue()
        {
            using (var h = new Harness().Start().Place("engagement.txt", Harness.Engagement, "mdl.txt", "FamilyName=Sample-Longname\n"))
            {
                string shown = null;
                // The double-click handler shows the selected row, so a row is selected first.
                h.Get<ListView>("listViewData").Items[0].Selected = true;
                Harness.WhenShown(f => f is FormDisplayValue, f => { shown = ((FormDisplayValue)f).Value; f.Close(); });
                Harness.Call(h.Form, "listViewData_DoubleClick", null, EventArgs.Empty);
                Assert.Equal("Sample-Longname", shown);
            }
        }
    }
}
