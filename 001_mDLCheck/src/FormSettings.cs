/*
 * A settings dialog that loads the saved application settings into a local flag copy and into the
 * toggle images, and turns each toggle click into an immediate edit of the working ReaderSettings.
 * Pressing OK maps the combo boxes, age spinners and timeouts into those settings and sends them
 * with Reader.UpdateSettings. Only when that call succeeds does it copy every value back into
 * AppConfig, switch the PDF417 and QRCODE plugins on or off, save, and ask the owning Form1 to
 * reapply them. Cancel sends nothing to the reader and writes nothing to AppConfig, but the Edit
 * and Browse buttons act on their own, before OK or Cancel is chosen.
 */
using Microsoft.Win32;
using System;
using AppConfig = mDLCheck.Properties.Settings;
using System.Windows.Forms;
using MMM.Readers;
using MMM.Readers.FullPage;
using System.IO;
namespace mDLCheck
{
    public partial class FormSettings : Form
    {
        /// <summary>
        /// Working reader settings that the toggle handlers edit in place and that the OK handler
        /// passes to Reader.UpdateSettings.
        /// </summary>
        ReaderSettings readerSettings;
        /// <summary>
        /// Baseline settings; their per-field mDL request options are restored when Request All
        /// Data is switched off.
        /// </summary>
        ReaderSettings readerSettingsInitial;
        /// <summary>
        /// Result of the most recent reader call; it is only checked against ERRORCODE_NONE and
        /// shown in error boxes.
        /// </summary>
        ErrorCode lastResult;
        /// <summary>
        /// In-dialog copy of the boolean options; the toggle handlers flip these, and AppConfig
        /// receives them only from a successful OK.
        /// </summary>
        mDLCheckSettings appSettings = new mDLCheckSettings();

        /// <summary>
        /// The reader settings are not changed here. The images are drawn from the saved flags, so
        /// the caller's settings must already match AppConfig for the toggles to show the true
        /// state.
        /// </summary>
        public FormSettings(ref ReaderSettings readerSettings, ReaderSettings readerSettingsInitial)
        {
            InitializeComponent();

            this.readerSettings = readerSettings;
            this.readerSettingsInitial = readerSettingsInitial;

            // The flags are copied so that clicks change only this copy until OK succeeds.
            appSettings.RequestAllData = AppConfig.Default.RequestAllData;
            appSettings.DocDetectFirmware = AppConfig.Default.DocDetectFirmware;
            appSettings.CheckAgeOver21 = AppConfig.Default.CheckAgeOver21;
            appSettings.EngageBarcode = AppConfig.Default.EngageBarcode;
            appSettings.EngageNFC = AppConfig.Default.EngageNFC;
            appSettings.TransferBLE = AppConfig.Default.TransferBLE;
            appSettings.TransferNFC = AppConfig.Default.TransferNFC;
            appSettings.VerifySignature = AppConfig.Default.VerifySignature;
            appSettings.VerifySigner = AppConfig.Default.VerifySigner;
            // A NumericUpDown Value setter throws ArgumentOutOfRangeException when a saved value
            // falls outside the designer range, for example a ReceiveDataTimeout of 0 against its
            // minimum of 1, or an AgeOverValue above 99.
            nudDataDisplayTimeout.Value = AppConfig.Default.DisplayTimeout;
            nudDataTimeout.Value = AppConfig.Default.ReceiveDataTimeout;
            nudAgeOver.Value = AppConfig.Default.AgeOverValue;
            nudAgeOver2.Value = AppConfig.Default.AgeOverValue2;
            appSettings.AAMVAIDCards = AppConfig.Default.AAMVAIDCards;
            appSettings.eDL = AppConfig.Default.eDL;
            appSettings.EnableCustomRequest = AppConfig.Default.EnableCustomRequest;

            // ToggleSlider only swaps the On/Off image and does not touch readerSettings.
            ToggleSlider(pbRequestAllData, AppConfig.Default.RequestAllData);
            ToggleSlider(pbDocDetectFirmware, AppConfig.Default.DocDetectFirmware);
            ToggleSlider(pbCheckOver21, AppConfig.Default.CheckAgeOver21);
            ToggleSlider(pbEngageBarcode, AppConfig.Default.EngageBarcode);
            ToggleSlider(pbEngageNFC, AppConfig.Default.EngageNFC);
            ToggleSlider(pbTransferBLE, AppConfig.Default.TransferBLE);
            ToggleSlider(pbTransferNFC, AppConfig.Default.TransferNFC);
            ToggleSlider(pbVerifySignature, AppConfig.Default.VerifySignature);
            ToggleSlider(pbVerifySigner, AppConfig.Default.VerifySigner);
            ToggleSlider(pbIDCards, AppConfig.Default.AAMVAIDCards);
            ToggleSlider(pbEDL, AppConfig.Default.eDL);
            ToggleSlider(pbCustomRequest, AppConfig.Default.EnableCustomRequest);

            // CRLMode is stored as the list index (0 None, 1 File Store, 2 Callback). CertMode is
            // stored one-based, so a saved 1 selects index 0 ("File Store") and a saved 2 selects
            // "Callback". A saved value that maps outside the list makes SelectedIndex throw.
            comboBoxCRLMode.SelectedIndex = AppConfig.Default.CRLMode;
            comboBoxCertMode.SelectedIndex = AppConfig.Default.CertMode - 1;

            // The path box is read-only, so the Browse handler is the only way to change CertPath.
            appSettings.CertPath = AppConfig.Default.CertPath;
            tbCertPath.Text = appSettings.CertPath;
        }
        /// <summary>
        /// Applies every pending choice to the reader, then persists it only when the reader
        /// accepts it. The dialog closes with OK in either case.
        /// </summary>
        private void pictureBoxOK_Click(object sender, EventArgs e)
        {
            // The age-over values are taken from the spinners again here, because no handler
            // reacts when a spinner changes after the toggle was clicked.
            if (appSettings.CheckAgeOver21)
            {
                readerSettings.puRFIDSettings.puMDLSettings.puRequestAgeOverNN = eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData;
                readerSettings.puRFIDSettings.puMDLSettings.puAgeOverNNValue1 = (int)nudAgeOver.Value;
                readerSettings.puRFIDSettings.puMDLSettings.puAgeOverNNValue2 = (int)nudAgeOver2.Value;
            }
            else
            {
                // -1 is written to both age values whenever the age check is off.
                readerSettings.puRFIDSettings.puMDLSettings.puRequestAgeOverNN = eDV_mDLRequestOption.eDV_mDLRequestOption_DoNotRequestData;
                readerSettings.puRFIDSettings.puMDLSettings.puAgeOverNNValue1 = -1;
                readerSettings.puRFIDSettings.puMDLSettings.puAgeOverNNValue2 = -1;
            }

            // Revocation checks start on and are cleared only for index 0 ("None"). In that case
            // both CRL modes are still written as FILE_STORE. Example: index 2 gives CALLBACK for
            // both the CSC and DSC CRL modes, with both checks on.
            readerSettings.puParserSettings.pumDLSettings.mDLCheckCSCRevocation = true;
            readerSettings.puParserSettings.pumDLSettings.mDLCheckDSCRevocation = true;
            EXTERNAL_CERT_MODE mode = EXTERNAL_CERT_MODE.EXTERNAL_CERT_MODE_FILE_STORE;
            if (comboBoxCRLMode.SelectedIndex == 1)
            {
                mode = EXTERNAL_CERT_MODE.EXTERNAL_CERT_MODE_FILE_STORE;
            }
            else if (comboBoxCRLMode.SelectedIndex == 2)
            {
                mode = EXTERNAL_CERT_MODE.EXTERNAL_CERT_MODE_CALLBACK;
            }
            else
            {
                readerSettings.puParserSettings.pumDLSettings.mDLCheckCSCRevocation = false;
                readerSettings.puParserSettings.pumDLSettings.mDLCheckDSCRevocation = false;
            }
            readerSettings.puParserSettings.pumDLSettings.mDLCSC_CRLMode = mode;
            readerSettings.puParserSettings.pumDLSettings.mDLDSC_CRLMode = mode;

            // Index 0 maps to FILE_STORE and index 1 to CALLBACK. Any other index, such as -1 when
            // nothing is selected, falls through to FILE_STORE.
            EXTERNAL_CERT_MODE mode2 = EXTERNAL_CERT_MODE.EXTERNAL_CERT_MODE_FILE_STORE;
            if (comboBoxCertMode.SelectedIndex == 0)
            {
                mode2 = EXTERNAL_CERT_MODE.EXTERNAL_CERT_MODE_FILE_STORE;
            }
            else if (comboBoxCertMode.SelectedIndex == 1)
            {
                mode2 = EXTERNAL_CERT_MODE.EXTERNAL_CERT_MODE_CALLBACK;
            }
            readerSettings.puParserSettings.pumDLSettings.mDLExternalCSCMode = mode2;

            // The UI seconds value becomes milliseconds, so 15 gives 15000. A value outside 1–300
            // leaves the previous request timeout untouched.
            if ((nudDataTimeout.Value >= 1) && (nudDataTimeout.Value < 301))
            {
                readerSettings.puRFIDSettings.puMDLSettings.puDataRequestTimeout = ((int)nudDataTimeout.Value) * 1000;
            }

            // This single reader call gates all persistence. If it fails, the error is shown,
            // AppConfig is left unchanged, the owner is not notified, and the dialog still closes
            // with DialogResult.OK.
            lastResult = Reader.UpdateSettings(readerSettings);
            if (lastResult != ErrorCode.ERRORCODE_NONE)
            {
                _ = MessageBox.Show("UpdateSettings Error: " + lastResult.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                // From here on the reader has accepted the settings, so the dialog state is
                // mirrored into AppConfig. Nothing is written to disk until Save below.
                AppConfig.Default.CertPath = appSettings.CertPath;
                AppConfig.Default.AgeOverValue = (int)nudAgeOver.Value;
                AppConfig.Default.AgeOverValue2 = (int)nudAgeOver2.Value;
                if ((nudDataTimeout.Value >= 1) && (nudDataTimeout.Value < 301))
                {
                    AppConfig.Default.ReceiveDataTimeout = (int)nudDataTimeout.Value;
                }

                AppConfig.Default.CRLMode = comboBoxCRLMode.SelectedIndex;
                // The zero-based combo index is converted back to the one-based value that the
                // constructor subtracts 1 from.
                AppConfig.Default.CertMode = comboBoxCertMode.SelectedIndex + 1;
                // Only the enable flag is stored here. The request text itself is stored by the
                // Edit button handler.
                AppConfig.Default.EnableCustomRequest = appSettings.EnableCustomRequest;

                AppConfig.Default.RequestAllData = appSettings.RequestAllData;
                AppConfig.Default.DocDetectFirmware = appSettings.DocDetectFirmware;
                AppConfig.Default.CheckAgeOver21 = appSettings.CheckAgeOver21;
                AppConfig.Default.EngageBarcode = appSettings.EngageBarcode;
                AppConfig.Default.EngageNFC = appSettings.EngageNFC;
                AppConfig.Default.TransferBLE = appSettings.TransferBLE;
                AppConfig.Default.TransferNFC = appSettings.TransferNFC;
                AppConfig.Default.VerifySignature = appSettings.VerifySignature;
                AppConfig.Default.VerifySigner = appSettings.VerifySigner;
                // The display timeout accepts 0 through 300, unlike the receive timeout, which
                // starts at 1.
                if ((nudDataDisplayTimeout.Value >= 0) && (nudDataDisplayTimeout.Value < 301))
                {
                    AppConfig.Default.DisplayTimeout = (int)nudDataDisplayTimeout.Value;
                }

                AppConfig.Default.AAMVAIDCards = appSettings.AAMVAIDCards;
                AppConfig.Default.eDL = appSettings.eDL;
                // Plugin state follows the values just written to AppConfig: PDF417 follows the
                // AAMVA ID card toggle. A failure is only reported and does not stop the later
                // Save or the owner refresh.
                if (AppConfig.Default.AAMVAIDCards)
                {
                    lastResult = Reader.EnablePlugin("PDF417", true);
                    if (lastResult != ErrorCode.ERRORCODE_NONE)
                    {
                        _ = MessageBox.Show("EnablePlugin PDF417 Error: " + lastResult.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    lastResult = Reader.EnablePlugin("PDF417", false);
                    if (lastResult != ErrorCode.ERRORCODE_NONE)
                    {
                        _ = MessageBox.Show("DisablePlugin PDF417 Error: " + lastResult.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                // QRCODE follows the barcode engagement toggle, with the same report-and-continue
                // handling.
                if (AppConfig.Default.EngageBarcode)
                {
                    lastResult = Reader.EnablePlugin("QRCODE", true);
                    if (lastResult != ErrorCode.ERRORCODE_NONE)
                    {
                        _ = MessageBox.Show("EnablePlugin QRCODE Error: " + lastResult.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    lastResult = Reader.EnablePlugin("QRCODE", false);
                    if (lastResult != ErrorCode.ERRORCODE_NONE)
                    {
                        _ = MessageBox.Show("DisablePlugin QRCODE Error: " + lastResult.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }

                // Save persists the values to disk. The cast after it requires the dialog to be
                // shown with a Form1 owner, otherwise the call throws.
                AppConfig.Default.Save();

                ((Form1)Owner).ApplyAppSettings();
            }

            // This runs after both the success and the failure branch above.
            DialogResult = DialogResult.OK;
            Close();
        }
        /// <summary>
        /// Closes without calling UpdateSettings or saving AppConfig. Edits that the toggles made
        /// to readerSettings are not undone here.
        /// </summary>
        private void pictureBoxCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
        /// <summary>
        /// Flips the flag and rewrites the per-field mDL request options in the working settings.
        /// </summary>
        private void pbRequestAllData_Click(object sender, EventArgs e)
        {
            appSettings.RequestAllData = !appSettings.RequestAllData;
            if (appSettings.RequestAllData)
            {
                pbRequestAllData.Image = Properties.Resources.NorvevoToggleOn;
                // Turning it on marks every listed field for request. Turning it off copies each
                // field back from the baseline settings, so options that were set before the
                // dialog opened are kept.
                SetRequestAllmDLData(ref readerSettings.puRFIDSettings.puMDLSettings, true, readerSettingsInitial.puRFIDSettings.puMDLSettings);
            }
            else
            {
                pbRequestAllData.Image = Properties.Resources.NorvevoToggleOff;
                SetRequestAllmDLData(ref readerSettings.puRFIDSettings.puMDLSettings, false, readerSettingsInitial.puRFIDSettings.puMDLSettings);
            }
        }
        /// <summary>
        /// Selects which of the two document-detection flap bits is active in the camera settings.
        /// </summary>
        private void pbDocDetectFirmware_Click(object sender, EventArgs e)
        {
            appSettings.DocDetectFirmware = !appSettings.DocDetectFirmware;
            if (appSettings.DocDetectFirmware)
            {
                pbDocDetectFirmware.Image = Properties.Resources.NorvevoToggleOn;
                // Both bits are cleared before one is set, so exactly one of DOC_DETECT and DD
                // remains, whatever combination was there before.
                readerSettings.puCameraSettings.flap &= ~((int)eDV_Flap.eDV_Flap_DOC_DETECT | (int)eDV_Flap.eDV_Flap_DD);
                readerSettings.puCameraSettings.flap |= (int)eDV_Flap.eDV_Flap_DOC_DETECT;
            }
            else
            {
                pbDocDetectFirmware.Image = Properties.Resources.NorvevoToggleOff;
                readerSettings.puCameraSettings.flap &= ~((int)eDV_Flap.eDV_Flap_DOC_DETECT | (int)eDV_Flap.eDV_Flap_DD);
                readerSettings.puCameraSettings.flap |= (int)eDV_Flap.eDV_Flap_DD;
            }
        }
        /// <summary>
        /// Sets each listed request option either to RequestData or to the matching value in
        /// mDLSettingsInitial. The age-over options are not touched; the age check toggle and the
        /// OK handler set those. The target is passed by ref so the caller's settings are changed
        /// in place.
        /// </summary>
        static public void SetRequestAllmDLData(ref mDLSettings mDLSettings, bool getData, mDLSettings mDLSettingsInitial)
        {
            mDLSettings.puRequestFamilyName = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestFamilyName;
            mDLSettings.puRequestIssuingJurisdiction = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestIssuingJurisdiction;
            mDLSettings.puRequestNationality = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestNationality;
            mDLSettings.puRequestResidentCity = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestResidentCity;
            mDLSettings.puRequestResidentState = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestResidentState;
            mDLSettings.puRequestResidentPostalCode = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestResidentPostalCode;
            mDLSettings.puRequestResidentCountry = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestResidentCountry;
            mDLSettings.puRequestAgeBirthYear = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestAgeBirthYear;
            mDLSettings.puRequestGivenNameNationalCharacter = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestGivenNameNationalCharacter;
            mDLSettings.puRequestSignatureUsualMark = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestSignatureUsualMark;
            mDLSettings.puRequestFamilyNameNationalCharacter = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestFamilyNameNationalCharacter;
            mDLSettings.puRequestAgeInYears = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestAgeInYears;
            mDLSettings.puRequestPhotoCaptureDate = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestPhotoCaptureDate;
            mDLSettings.puRequestResidentAddress = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestResidentAddress;
            mDLSettings.puRequestGivenName = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestGivenName;
            mDLSettings.puRequestBirthDate = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestBirthDate;
            mDLSettings.puRequestIssueDate = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestIssueDate;
            mDLSettings.puRequestExpiryDate = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestExpiryDate;
            mDLSettings.puRequestIssuingCountry = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestIssuingCountry;
            mDLSettings.puRequestIssuingAuthority = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestIssuingAuthority;
            mDLSettings.puRequestDocumentNumber = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestDocumentNumber;
            mDLSettings.puRequestPhoto = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestPhoto;
            mDLSettings.puRequestDrivingPrivileges = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestDrivingPrivileges;
            mDLSettings.puRequestUnDistinguishedSign = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestUnDistinguishedSign;
            mDLSettings.puRequestAdminNumber = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestAdminNumber;
            mDLSettings.puRequestSex = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestSex;
            mDLSettings.puRequestHeight = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestHeight;
            mDLSettings.puRequestWeight = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestWeight;
            mDLSettings.puRequestEyeColor = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestEyeColor;
            mDLSettings.puRequestHairColor = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestHairColor;
            mDLSettings.puRequestBirthPlace = getData ? eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData : mDLSettingsInitial.puRequestBirthPlace;
        }
        /// <summary>
        /// Flips the age check and writes the request option and both spinner values at the moment
        /// of the click. The OK handler writes them again with the final spinner values.
        /// </summary>
        private void pbCheckOver21_Click(object sender, EventArgs e)
        {
            appSettings.CheckAgeOver21 = !appSettings.CheckAgeOver21;
            if (appSettings.CheckAgeOver21)
            {
                pbCheckOver21.Image = Properties.Resources.NorvevoToggleOn;
                readerSettings.puRFIDSettings.puMDLSettings.puRequestAgeOverNN = eDV_mDLRequestOption.eDV_mDLRequestOption_RequestData;
                readerSettings.puRFIDSettings.puMDLSettings.puAgeOverNNValue1 = (int)nudAgeOver.Value;
                readerSettings.puRFIDSettings.puMDLSettings.puAgeOverNNValue2 = (int)nudAgeOver2.Value;
            }
            else
            {
                pbCheckOver21.Image = Properties.Resources.NorvevoToggleOff;
                readerSettings.puRFIDSettings.puMDLSettings.puRequestAgeOverNN = eDV_mDLRequestOption.eDV_mDLRequestOption_DoNotRequestData;
                readerSettings.puRFIDSettings.puMDLSettings.puAgeOverNNValue1 = -1;
                readerSettings.puRFIDSettings.puMDLSettings.puAgeOverNNValue2 = -1;
            }
        }
        /// <summary>
        /// Each engagement and transfer handler flips one flag, then recomputes all four settings
        /// from the full set of flags.
        /// </summary>
        private void pbEngageBarcode_Click(object sender, EventArgs e)
        {
            appSettings.EngageBarcode = !appSettings.EngageBarcode;
            ToggleSlider(pbEngageBarcode, appSettings.EngageBarcode);
            SetMDLEngagementTransferReaderSettings(appSettings.EngageBarcode, appSettings.EngageNFC, appSettings.TransferBLE, appSettings.TransferNFC, ref readerSettings, appSettings.eDL);
        }
        private void pbEngageNFC_Click(object sender, EventArgs e)
        {
            appSettings.EngageNFC = !appSettings.EngageNFC;
            ToggleSlider(pbEngageNFC, appSettings.EngageNFC);
            SetMDLEngagementTransferReaderSettings(appSettings.EngageBarcode, appSettings.EngageNFC, appSettings.TransferBLE, appSettings.TransferNFC, ref readerSettings, appSettings.eDL);
        }
        private void pbTransferBLE_Click(object sender, EventArgs e)
        {
            appSettings.TransferBLE = !appSettings.TransferBLE;
            ToggleSlider(pbTransferBLE, appSettings.TransferBLE);
            SetMDLEngagementTransferReaderSettings(appSettings.EngageBarcode, appSettings.EngageNFC, appSettings.TransferBLE, appSettings.TransferNFC, ref readerSettings, appSettings.eDL);
        }
        private void pbTransferNFC_Click(object sender, EventArgs e)
        {
            appSettings.TransferNFC = !appSettings.TransferNFC;
            ToggleSlider(pbTransferNFC, appSettings.TransferNFC);
            SetMDLEngagementTransferReaderSettings(appSettings.EngageBarcode, appSettings.EngageNFC, appSettings.TransferBLE, appSettings.TransferNFC, ref readerSettings, appSettings.eDL);
        }
        /// <summary>
        /// Shows a toggle's state by swapping its image between the On and Off resources.
        /// </summary>
        void ToggleSlider(PictureBox slider, bool on)
        {
            if (on)
            {
                slider.Image = Properties.Resources.NorvevoToggleOn;
            }
            else
            {
                slider.Image = Properties.Resources.NorvevoToggleOff;
            }
        }
        /// <summary>
        /// Maps the four engagement and transfer choices, plus the eDL flag, onto the reader
        /// settings. NFC engagement and NFC transfer share the RFID_MDL send bit, the MDL RF
        /// application mode and the puMDL read request, so these are set when either one is on and
        /// cleared only when both are off.
        /// </summary>
        static public void SetMDLEngagementTransferReaderSettings(bool engageBarcode, bool engageNFC, bool transferBLE, bool transferNFC, ref ReaderSettings readerSettings, bool eDL)
        {
            //Barcode
            if (engageBarcode)
            {
                readerSettings.puRFIDSettings.puMDLSettings.puBarcodeEngagementEnabled = true;
            }
            else
            {
                readerSettings.puRFIDSettings.puMDLSettings.puBarcodeEngagementEnabled = false;
            }
            //NFC engage
            if (engageNFC)
            {
                readerSettings.puRFIDSettings.puMDLSettings.puNFCEngagementEnabled = true;
                // NFC engagement needs the MDL read path on: the send bit, the RF application mode
                // and the read request.
                readerSettings.puDataToSend.send |= (int)eDV_SendOptions.eDV_SendOptions_RFID_MDL;
                readerSettings.puRFIDSettings.puRFProcessSettings.puRFApplicationMode |= (byte)eDV_RF_ApplicationMode.eDV_RF_ApplicationMode_MDL;
                readerSettings.puDataToSend.rfid.puMDL = (byte)eDV_RFIDSettings_mDLRequest.eDV_RFIDSettings_mDLRequest_ReadMobileDrivingLicenseData;
            }
            else
            {
                readerSettings.puRFIDSettings.puMDLSettings.puNFCEngagementEnabled = false;
                // The shared MDL read path is cleared only when NFC transfer is also off.
                if (!transferNFC)
                {
                    // The RFID_MDL send bit is kept while eDL is on, because the eDL handler sets
                    // that same bit. Example: with both NFC options off and eDL on, the
                    // application mode and read request are cleared, but the send bit stays.
                    if (!eDL)
                    {
                        readerSettings.puDataToSend.send &= ~(int)eDV_SendOptions.eDV_SendOptions_RFID_MDL;
                    }
                    readerSettings.puRFIDSettings.puRFProcessSettings.puRFApplicationMode &= ~(byte)eDV_RF_ApplicationMode.eDV_RF_ApplicationMode_MDL;
                    readerSettings.puDataToSend.rfid.puMDL = (byte)eDV_RFIDSettings_mDLRequest.eDV_RFIDSettings_mDLRequest_DoNotReadMobileDrivingLicenseData;
                }
            }
            //BLE transfer
            if (transferBLE)
            {
                readerSettings.puRFIDSettings.puMDLSettings.puBLERetrievalEnabled = true;
            }
            else
            {
                readerSettings.puRFIDSettings.puMDLSettings.puBLERetrievalEnabled = false;
            }
            //NFC transfer
            if (transferNFC)
            {
                // NFC transfer sets the same shared read path as NFC engagement, and also enables
                // NFC retrieval.
                readerSettings.puDataToSend.send |= (int)eDV_SendOptions.eDV_SendOptions_RFID_MDL;
                readerSettings.puRFIDSettings.puRFProcessSettings.puRFApplicationMode |= (byte)eDV_RF_ApplicationMode.eDV_RF_ApplicationMode_MDL;
                readerSettings.puRFIDSettings.puMDLSettings.puNFCRetrievalEnabled = true;
                readerSettings.puDataToSend.rfid.puMDL = (byte)eDV_RFIDSettings_mDLRequest.eDV_RFIDSettings_mDLRequest_ReadMobileDrivingLicenseData;
            }
            else
            {
                readerSettings.puRFIDSettings.puMDLSettings.puNFCRetrievalEnabled = false;
                // This mirrors the engagement block: the shared path is cleared only when NFC
                // engagement is off as well.
                if (!engageNFC)
                {
                    if (!eDL)
                    {
                        readerSettings.puDataToSend.send &= ~(int)eDV_SendOptions.eDV_SendOptions_RFID_MDL;
                    }
                    readerSettings.puRFIDSettings.puRFProcessSettings.puRFApplicationMode &= ~(byte)eDV_RF_ApplicationMode.eDV_RF_ApplicationMode_MDL;
                    readerSettings.puDataToSend.rfid.puMDL = (byte)eDV_RFIDSettings_mDLRequest.eDV_RFIDSettings_mDLRequest_DoNotReadMobileDrivingLicenseData;
                }
            }

            // The RF field in dark objects is enabled only when neither NFC option is on. If
            // either one is on, it is disabled.
            if (!(engageNFC || transferNFC))
            {
                readerSettings.puDataToSend.rfDarkObjects = (byte)eDV_RF_DarkObjects.eDV_RF_DarkObjects_EnableRFFieldInDarkObject;
            }
            else
            {
                readerSettings.puDataToSend.rfDarkObjects = (byte)eDV_RF_DarkObjects.eDV_RF_DarkObjects_DisableRFFieldInDarkObject;
            }
        }
        /// <summary>
        /// The signature validation flag goes straight into the parser settings and is sent on OK.
        /// </summary>
        private void pbVerifySignature_Click(object sender, EventArgs e)
        {
            appSettings.VerifySignature = !appSettings.VerifySignature;
            ToggleSlider(pbVerifySignature, appSettings.VerifySignature);
            readerSettings.puParserSettings.pumDLSettings.mDLValidateSignature = appSettings.VerifySignature;
            
        }
        /// <summary>
        /// The document signer certificate check is written directly, in the same way as the
        /// signature flag.
        /// </summary>
        private void pbVerifySigner_Click(object sender, EventArgs e)
        {
            appSettings.VerifySigner = !appSettings.VerifySigner;
            ToggleSlider(pbVerifySigner, appSettings.VerifySigner);
            readerSettings.puParserSettings.pumDLSettings.mDLValidateDocSignerCert = appSettings.VerifySigner;
            
        }
        /// <summary>
        /// Adds or removes the AAMVA 2D barcode output. The dark-object barcode assumption is
        /// shared with eDL.
        /// </summary>
        private void pbIDCards_Click(object sender, EventArgs e)
        {
            appSettings.AAMVAIDCards = !appSettings.AAMVAIDCards;
            ToggleSlider(pbIDCards, appSettings.AAMVAIDCards);
            if (appSettings.AAMVAIDCards)
            {
                readerSettings.puDataToSend.send |= (int)eDV_SendOptions.eDV_SendOptions_BarcodeDocument2D_AAMVA;
                readerSettings.puDocProcessingSettings.puBarcodeScanAssumeDarkObject = (byte)eDV_Barcode_AssumeDarkObject.eDV_Barcode_AssumeDarkObject_Enable;
            }
            else
            {
                readerSettings.puDataToSend.send &= ~(int)eDV_SendOptions.eDV_SendOptions_BarcodeDocument2D_AAMVA;
                // The dark-object assumption is disabled only when eDL is also off, so switching
                // this off does not break eDL barcode reading.
                if (!appSettings.eDL)
                {
                    readerSettings.puDocProcessingSettings.puBarcodeScanAssumeDarkObject = (byte)eDV_Barcode_AssumeDarkObject.eDV_Barcode_AssumeDarkObject_Disable;
                }
            }
        }
        /// <summary>
        /// Turns on the eDL outputs: DG1 data, colour OVD graphics and RFID_MDL, plus the EDL RF
        /// application mode, the DG1 and DG6 face reads, and the dark-object barcode assumption.
        /// Switching off reverses these.
        /// </summary>
        private void pbEDL_Click(object sender, EventArgs e)
        {
            appSettings.eDL = !appSettings.eDL;
            ToggleSlider(pbEDL, appSettings.eDL);
            if (appSettings.eDL)
            {
                readerSettings.puDataToSend.send |= (int)eDV_SendOptions.eDV_SendOptions_RFID_DG1Data;
                readerSettings.puDataToSend.send |= (int)eDV_SendOptions.eDV_SendOptions_OVDGraphicsColor;
                readerSettings.puDataToSend.send |= (int)eDV_SendOptions.eDV_SendOptions_RFID_MDL;
                readerSettings.puRFIDSettings.puRFProcessSettings.puRFApplicationMode |= (byte)eDV_RF_ApplicationMode.eDV_RF_ApplicationMode_EDL;
                readerSettings.puDataToSend.rfid.puDG1DataEDL = (byte)eDV_RFIDSettings_DG1DataEDLRequest.eDV_RFIDSettings_DG1DataEDLRequest_ReadDG1DataEDL;
                readerSettings.puDataToSend.rfid.puDG6FaceJPEG = (byte)eDV_RFIDSettings_DG6FaceRequest.eDV_RFIDSettings_DG6FaceRequest_ReadEmbeddedFaceJPEG;
                readerSettings.puDocProcessingSettings.puBarcodeScanAssumeDarkObject = (byte)eDV_Barcode_AssumeDarkObject.eDV_Barcode_AssumeDarkObject_Enable;
            }
            else
            {
                readerSettings.puDataToSend.send &= ~(int)eDV_SendOptions.eDV_SendOptions_RFID_DG1Data;
                readerSettings.puDataToSend.send &= ~(int)eDV_SendOptions.eDV_SendOptions_OVDGraphicsColor;
                // RFID_MDL is cleared only if no NFC engagement or transfer option still needs it.
                // The MDL application mode is left alone in both branches.
                if (!(appSettings.EngageNFC || appSettings.TransferNFC))
                {
                    readerSettings.puDataToSend.send &= ~(int)eDV_SendOptions.eDV_SendOptions_RFID_MDL;
                }
                readerSettings.puRFIDSettings.puRFProcessSettings.puRFApplicationMode &= ~(byte)eDV_RF_ApplicationMode.eDV_RF_ApplicationMode_EDL;
                readerSettings.puDataToSend.rfid.puDG1DataEDL = (byte)eDV_RFIDSettings_DG1DataEDLRequest.eDV_RFIDSettings_DG1DataEDLRequest_DoNotReadDG1DataEDL;
                readerSettings.puDataToSend.rfid.puDG6FaceJPEG = (byte)eDV_RFIDSettings_DG6FaceRequest.eDV_RFIDSettings_DG6FaceRequest_DoNotReadEmbeddedFace;
                // The dark-object assumption stays on while AAMVA ID cards are enabled, matching
                // the check in the ID card handler.
                if (!appSettings.AAMVAIDCards)
                {
                    readerSettings.puDocProcessingSettings.puBarcodeScanAssumeDarkObject = (byte)eDV_Barcode_AssumeDarkObject.eDV_Barcode_AssumeDarkObject_Disable;
                }
            }
        }

        /// <summary>
        /// Only the enable flag changes here. The OK handler copies it to AppConfig, and no reader
        /// setting is edited.
        /// </summary>
        private void pbCustomRequest_Click(object sender, EventArgs e)
        {
            appSettings.EnableCustomRequest = !appSettings.EnableCustomRequest;
            ToggleSlider(pbCustomRequest, appSettings.EnableCustomRequest);
        }

        /// <summary>
        /// Edits the custom mDL request text starting from the saved value and sends it to the
        /// reader right away, outside the OK/Cancel flow.
        /// </summary>
        private void buttonEditCustomRequest_Click(object sender, EventArgs e)
        {
            FormDisplayValue frmInp = new FormDisplayValue(AppConfig.Default.CustomRequest, true, true);
            if (frmInp.ShowDialog() == DialogResult.OK)
            {
                // The string's Length is passed as the size argument.
                lastResult = Reader.SetCustomMobileDriversLicenseRequest(frmInp.Value, frmInp.Value.Length);
                if (lastResult != ErrorCode.ERRORCODE_NONE)
                {
                    _ = MessageBox.Show("SetCustomMobileDriversLicenseRequest Error: " + lastResult.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // On failure the reader is sent the previously saved request again, so reader
                    // and AppConfig stay in step.
                    lastResult = Reader.SetCustomMobileDriversLicenseRequest(AppConfig.Default.CustomRequest, AppConfig.Default.CustomRequest.Length);
                }
                else
                {
                    // The new text is stored in memory only. It reaches disk only if the OK
                    // handler later calls Save, and Cancel does not clear it.
                    AppConfig.Default.CustomRequest = frmInp.Value;
                }
            }
        }

        /// <summary>
        /// Lets the user choose the certificate folder and copies it into the fixed character
        /// buffer in the parser settings, which is then sent on OK.
        /// </summary>
        private void buttonCertPath_Click(object sender, EventArgs e)
        {
            var fbd = new FolderBrowserDialog();
            // Path.GetFullPath resolves a relative CertPath against the current directory, and
            // throws on an empty string.
            fbd.SelectedPath = Path.GetFullPath(appSettings.CertPath);
            if (fbd.ShowDialog() == DialogResult.OK)
            {
                // A selection of 260 characters or more is ignored without any message, leaving
                // both the text box and the buffer unchanged.
                if (fbd.SelectedPath.Length < 260)
                {
                    appSettings.CertPath = fbd.SelectedPath;
                    tbCertPath.Text = appSettings.CertPath;
                    int i = 0;
                    // The whole buffer is zeroed first, so a shorter new path leaves no characters
                    // from an older one. The chars after the copied path stay '\0' and end the
                    // string.
                    for (i = 0; i < readerSettings.puParserSettings.pumDLSettings.mDLCertsDir.Length; i++)
                    {
                        readerSettings.puParserSettings.pumDLSettings.mDLCertsDir[i] = '\0';
                    }
                    for (i = 0; i < appSettings.CertPath.Length; i++)
                    {
                        readerSettings.puParserSettings.pumDLSettings.mDLCertsDir[i] = appSettings.CertPath[i];
                    }
                }
            }
        }
    }
}
