using System;
using System.Windows.Forms;
using MMM.Readers;
using MMM.Readers.FullPage;
using Xunit;
using AppConfig = mDLCheck.Properties.Settings;

namespace mDLCheck.Tests
{
    /// <summary>The settings dialog as the cog opens it, and how the settings map onto the reader.</summary>
    public class SettingsTests
    {
        [Fact]
        public void SettingsDialogSavesAndAppliesTheChanges()
        {
            using (var h = new Harness().Start())
            {
                // Both handlers are registered before the clicks that open the dialogs. Those
                // clicks block in modal loops until the dialogs close.
                Harness.WhenShown(f => f is FormSettings, settings =>
                {
                    Harness.WhenShown(f => f is FormDisplayValue, editor =>
                    {
                        editor.Controls["tbValue"].Text = "{\"family_name\":true}";
                        Harness.Call(editor, "buttonOK_Click", null, EventArgs.Empty);
                    });
                    Harness.Call(settings, "buttonEditCustomRequest_Click", null, EventArgs.Empty);
                    // Starting from the reset defaults, one click each turns all six options off,
                    // as the asserts below expect.
                    foreach (var toggle in new[] { "pbEngageNFC_Click", "pbTransferNFC_Click", "pbIDCards_Click", "pbEDL_Click", "pbCheckOver21_Click", "pbVerifySigner_Click" })
                    {
                        Harness.Call(settings, toggle, null, EventArgs.Empty);
                    }
                    ((NumericUpDown)settings.Controls.Find("nudDataTimeout", true)[0]).Value = 20;
                    ((ComboBox)settings.Controls.Find("comboBoxCertMode", true)[0]).SelectedIndex = 1;
                    Harness.Call(settings, "pictureBoxOK_Click", null, EventArgs.Empty);
                });
                // This returns only after the settings dialog closes, so every assert below sees
                // the saved state.
                Harness.Call(h.Form, "pictureBoxSettings_Click", null, EventArgs.Empty);

                Assert.Equal("{\"family_name\":true}", AppConfig.Default.CustomRequest);
                Assert.False(AppConfig.Default.EngageNFC || AppConfig.Default.TransferNFC || AppConfig.Default.AAMVAIDCards || AppConfig.Default.eDL || AppConfig.Default.CheckAgeOver21 || AppConfig.Default.VerifySigner);
                Assert.Equal(20, AppConfig.Default.ReceiveDataTimeout);
                Assert.Equal(2, AppConfig.Default.CertMode);
                Reader.GetSettings(out var reader);
                var mdl = reader.puRFIDSettings.puMDLSettings;
                Assert.False(mdl.puNFCEngagementEnabled || mdl.puNFCRetrievalEnabled);
                Assert.True(mdl.puBarcodeEngagementEnabled);
                // The timeout is saved in seconds and sent in milliseconds: 20 becomes 20000.
                Assert.Equal(20000, mdl.puDataRequestTimeout);
                // -1 is the value expected once the over-21 check is off.
                Assert.Equal(-1, mdl.puAgeOverNNValue1);
                Assert.Equal(0, reader.puDataToSend.send & (SEND.SEND_BARCODE_DATA | SEND.SEND_RFID_DATA | SEND.SEND_RFID_DATA2));
                Assert.Equal(EXTERNAL_CERT_MODE.MANUAL, reader.puParserSettings.pumDLSettings.mDLExternalCSCMode);
                Assert.False(reader.puParserSettings.pumDLSettings.mDLValidateDocSignerCert);
            }
        }

        [Fact]
        public void SettingsRefusedByAReaderThatIsNotConnectedAreNeitherSavedNorApplied()
        {
            // No reader.txt is written here, and Start does not wait for a reader that never
            // appears.
            using (var h = new Harness(reader: false).Start(waitForReader: false))
            {
                Harness.Until(() => h.Text("labelStatus").StartsWith("No Document"));
                string message = null;
                Form dialog = null;
                Harness.WhenShown(f => f is FormSettings, settings =>
                {
                    dialog = settings;
                    // The error box is found by its title, and its text is read from a private
                    // field.
                    Harness.WhenShown(f => f.Text == "Error", box =>
                    {
                        message = (string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box);
                        box.Close();
                    });
                    Harness.Call(settings, "pbEngageNFC_Click", null, EventArgs.Empty);
                    ((NumericUpDown)settings.Controls.Find("nudDataTimeout", true)[0]).Value = 20;
                    Harness.Call(settings, "pictureBoxOK_Click", null, EventArgs.Empty);
                });
                Harness.Call(h.Form, "pictureBoxSettings_Click", null, EventArgs.Empty);

                Assert.Equal("UpdateSettings Error: " + ErrorCode.InvalidDevice, message);
                // A refused update still closes the dialog, but the saved values keep their
                // defaults (EngageNFC on, timeout 15).
                Assert.True(dialog.IsDisposed);
                Assert.True(AppConfig.Default.EngageNFC);
                Assert.Equal(15, AppConfig.Default.ReceiveDataTimeout);
                Assert.True(h.Form.Visible);
                Assert.Equal("No Document Readers Found!  Connect and Restart Application", h.Text("labelStatus"));
            }
        }

        /// <summary>
        /// Dark object is 0 whenever AAMVA or eDL is on and 1 only when both are off. Tilt mode
        /// follows the same condition.
        /// </summary>
        [Theory]
        [InlineData(true, false, 0)]
        [InlineData(false, true, 0)]
        [InlineData(false, false, 1)]
        public void BarcodeDarkObjectFollowsAamvaAndEdlAlike(bool aamva, bool edl, byte assumeDarkObject)
        {
            // The values are set before the harness is built, with keepSettings, so the form
            // starts from them.
            AppConfig.Default.Reset();
            AppConfig.Default.AAMVAIDCards = aamva;
            AppConfig.Default.eDL = edl;
            using (var h = new Harness(keepSettings: true).Start())
            {
                Reader.GetSettings(out var applied);
                Assert.Equal(assumeDarkObject, applied.puDocProcessingSettings.puBarcodeScanAssumeDarkObject);
                Assert.Equal(aamva || edl, (applied.puDataToSend.send & SEND.SEND_TILT_MODE) != 0);

                // The dialog's toggles reach the same value from the other state.
                var toggled = applied;
                var dialog = new FormSettings(ref toggled, applied);
                // Two clicks leave the toggle where it started after passing through the other
                // state, and the value must still match.
                Harness.Call(dialog, aamva ? "pbIDCards_Click" : "pbEDL_Click", null, EventArgs.Empty);
                Harness.Call(dialog, aamva ? "pbIDCards_Click" : "pbEDL_Click", null, EventArgs.Empty);
                var after = (ReaderSettings)typeof(FormSettings).GetField("readerSettings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(dialog);
                Assert.Equal(assumeDarkObject, after.puDocProcessingSettings.puBarcodeScanAssumeDarkObject);
                dialog.Dispose();
            }
        }

        [Fact]
        public void CrlModeNoneTurnsRevocationOff()
        {
            AppConfig.Default.Reset();
            // CRLMode 0 turns revocation off. 2 turns it back on with MANUAL CRL mode once
            // ApplyAppSettings runs again.
            AppConfig.Default.CRLMode = 0;
            using (var h = new Harness(keepSettings: true).Start())
            {
                Reader.GetSettings(out var applied);
                Assert.False(applied.puParserSettings.pumDLSettings.mDLCheckCSCRevocation);
                AppConfig.Default.CRLMode = 2;
                h.Form.ApplyAppSettings();
                var settings = h.Get<ReaderSettings>("settings");
                Assert.True(settings.puParserSettings.pumDLSettings.mDLCheckCSCRevocation);
                Assert.Equal(EXTERNAL_CERT_MODE.MANUAL, settings.puParserSettings.pumDLSettings.mDLCSC_CRLMode);
            }
        }
    }
}
