using System;
using System.Drawing;
using System.Windows.Forms;
using MMM.Readers;
using MMM.Readers.FullPage;

namespace mDLCheck
{
    /// <summary>
    /// Simple mDL Check Application
    /// </summary>
    public class Form1 : Form
    {
        private ErrorCode lastResult;
        /// <summary>
        /// settings holds the working copy that is edited and sent to the reader, while
        /// settingsInitial holds the values read at DEVICE_INIT_COMPLETE.
        /// </summary>
        private ReaderSettings settings;
        private ReaderSettings settingsInitial;
        /// <summary>
        /// The three found flags drive the success signal and status text at DOC_REMOVED. ClearData
        /// resets them before each new document.
        /// </summary>
        private bool foundMDLData = false;
        private bool foundQRCode = false;
        private eDV_mDLData mDLData;
        private eDV_mDLDataStatus mDLDataStatus;
        private System.Threading.Thread exitThread;
        /// <summary>
        /// Once set, this stays set for the life of the form and keeps Timer1_Tick and
        /// ErrorCallback from overwriting a fatal status message.
        /// </summary>
        private bool statusDisplayOverride;
        /// <summary>
        /// This stays empty until the first DOC_PRESENT and is compared against the reader part
        /// number on every later one.
        /// </summary>
        private string readerFirmwareVersion = string.Empty;
        private AAMVAData aamvaData;
        private bool foundAAMVAData = false;
        private bool foundeDLData = false;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.PictureBox pictureBoxStatus;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.Label labelName;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.Label labelNameValue;
        private System.Windows.Forms.PictureBox pictureBoxPhoto;
        private System.Windows.Forms.ListView listViewData;
        private System.Windows.Forms.Label labelDocNumber;
        private System.Windows.Forms.Label labelExpDate;
        private System.Windows.Forms.Label labelIssueDate;
        private System.Windows.Forms.Label labelBirthDate;
        private System.Windows.Forms.Label labelDocNumberValue;
        private System.Windows.Forms.Label labelExpDateValue;
        private System.Windows.Forms.Label labelIssueDataValue;
        private System.Windows.Forms.Label labelBirthDateValue;
        private System.Windows.Forms.ColumnHeader chName;
        private System.Windows.Forms.ColumnHeader chValue;
        private System.Windows.Forms.ColumnHeader chStatus;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.PictureBox pictureBoxSignature;
        private System.Windows.Forms.Label labelSignature;
        private System.Windows.Forms.Label labelPhoto;
        private System.Windows.Forms.PictureBox pictureBoxSettings;
        private System.Windows.Forms.ListView listViewDrivingPriviliges;
        private System.Windows.Forms.ColumnHeader cpDPCategory;
        private System.Windows.Forms.ColumnHeader chDPIssue;
        private System.Windows.Forms.ColumnHeader chDPExpiry;
        private System.Windows.Forms.ColumnHeader chCodes;
        private System.Windows.Forms.Label labelOver21;
        private System.Windows.Forms.Timer timerDisplayTimeout;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPageEngagement;
        private System.Windows.Forms.TabPage tabPageDataItems;
        private System.Windows.Forms.TabPage tabPageAuthentication;
        private System.Windows.Forms.ListView listViewAuthentication;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.ColumnHeader columnHeader5;
        private System.Windows.Forms.ColumnHeader columnHeader6;
        private System.Windows.Forms.ListView listViewEngagement;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.TabPage tabPageDrivingPriv;
        private System.Windows.Forms.TabPage tabPageCustom;
        private System.Windows.Forms.TextBox tbCustomResponse;

        /// <summary>
        /// Initializes a new instance of the Form1 class
        /// </summary>
        public Form1()
        {
            this.InitializeComponent();
            this.timerDisplayTimeout.Stop();
        }

        /// <summary>
        /// Form Load Event Handler
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="e">Event Parameters</param>
        private void Form1_Load(object sender, EventArgs e)
        {
            // The data lists are built before the timer starts, because the callbacks write into
            // rows by index.
            this.InitData(false);
            this.timer1.Start();
        }

        /// <summary>
        /// Timer Event Handler - We start a timer so the mDLCheck Window can be displayed
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="e">Event Parameters</param>
        private void Timer1_Tick(object sender, EventArgs e)
        {
            // Stop the Timer
            this.timer1.Stop();
            try
            {
                // Check to see if a Reader is connected
                string[] scannerNames = null;
                // The && stops scannerNames[0] from being read when the call fails. An empty array
                // would still throw, and the catch below shows that exception.
                if (Reader.GetConnectedScanners(ref scannerNames) == ErrorCode.ERROR_SUCCESS && !string.IsNullOrEmpty(scannerNames[0]))
                {
                    // Send the Initialise Command
                    this.lastResult = Reader.Initialise(this.DataCallbackThreadHelper, this.EventCallbackThreadHelper, this.ErrorCallbackThreadHelper, this.CertificateCallbackThreadHelper, true, false);
                    // Initialise only starts the reader. The settings are read and written later,
                    // when DEVICE_INIT_COMPLETE arrives through EventCallback.
                    if (this.lastResult != ErrorCode.ERROR_SUCCESS)
                    {
                        MessageBox.Show("Initialise failed - " + this.lastResult.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    }
                    else if (!this.statusDisplayOverride)
                    {
                        // Update the display
                        this.labelStatus.Text = "Waiting for mDL ...";
                    }
                }
                else
                {
                    // No Initialise call is made on this path, so no callbacks ever arrive and the
                    // app stays on this message.
                    this.labelStatus.Text = "No Document Readers Found!  Connect and Restart Application";
                    Application.DoEvents();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Certificate Callback wrapper function - calls the Certificate Callback function on the main UI thread
        /// </summary>
        /// <param name="certIdentifier">Certificate Identifier</param>
        /// <param name="certType">Certificate Type</param>
        /// <param name="certBuffer">The Certificate Data</param>
        /// <returns>true if successfully loaded or false otherwise</returns>
        private bool CertificateCallbackThreadHelper(byte[] certIdentifier, MMM.Readers.Modules.RF.CertType certType, out byte[] certBuffer)
        {
            // The SDK calls this from its own thread. The dialog in CertificateCallback has to run
            // on the UI thread, and Invoke blocks the SDK thread until the user has answered.
            if (this.InvokeRequired)
            {
                certBuffer = null;
                object[] args = { certIdentifier, certType, certBuffer };
                // Invoke passes args to the target by reflection, which writes the out value back
                // into args[2]. That is why the certificate is read from the array afterwards and
                // not from the local.
                bool result = (bool)this.Invoke(new CertificateDelegate(this.CertificateCallback), args);
                certBuffer = (byte[])args[2];
                return result;
            }
            else
            {
                return this.CertificateCallback(certIdentifier, certType, out certBuffer);
            }
        }

        /// <summary>
        /// Certificate Callback function - called during CSC/DSC certificate verification if SDK does not have certs installed and external cert mode is enabled.
        /// </summary>
        /// <param name="certIdentifier">Certificate Identifier</param>
        /// <param name="certType">Certificate Type</param>
        /// <param name="certBuffer">The Certificate Data</param>
        /// <returns>true if successfully loaded or false otherwise</returns>
        private bool CertificateCallback(byte[] certIdentifier, MMM.Readers.Modules.RF.CertType certType, out byte[] certBuffer)
        {
            bool result = false;
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            certBuffer = null;

            // Offer User to Select CSC Certificate
            openFileDialog1.Title = "Open external certificate: " + certType.ToString();
            openFileDialog1.InitialDirectory = "c:\\certs\\";
            openFileDialog1.Filter = "Certs and keys|*.cer;*.der;*.cvcert;*.pkcs8;*.pem;*.bin|All files (*.*)|*.*";
            openFileDialog1.FilterIndex = 1;
            openFileDialog1.RestoreDirectory = true;

            // Cancelling the dialog returns false with a null buffer, which tells the SDK that no
            // external certificate was supplied.
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    System.IO.Stream fileStream;
                    if ((fileStream = openFileDialog1.OpenFile()) != null)
                    {
                        // We should read this file from the path the user selected
                        certBuffer = new byte[fileStream.Length];
                        fileStream.Read(certBuffer, 0, certBuffer.Length);
                        fileStream.Close();
                        result = true;
                    }
                }
                catch (Exception ex)
                {
                    // A read failure is reported and then also returns false, the same as a
                    // cancel.
                    MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Data Callback helper function - calls the Data Callback function on the main UI thread
        /// </summary>
        /// <param name="dataType">Type of data being delivered</param>
        /// <param name="data">Data of type dataType</param>
        private void DataCallbackThreadHelper(DataType dataType, object data)
        {
            // Invoke is synchronous, so the SDK thread waits until DataCallback has finished on
            // the UI thread.
            if (this.InvokeRequired)
            {
                this.Invoke(new DataDelegate(this.DataCallback), new[] { dataType, data });
            }
            else
            {
                this.DataCallback(dataType, data);
            }

            // Force an Update of the User Interface
            Application.DoEvents();
        }

        /// <summary>
        /// Handle 1-digit or 2-digit years within DOB/DOI/DOE
        /// </summary>
        /// <param name="year">1 digit or 2 digit year</param>
        /// <param name="expectFutureDate">is this a date in the future (e.g, Date of Birth is False, Date of Expiry is True)</param>
        /// <returns>A 4 digit year</returns>
        int ExpandYearIfRequired(int year, bool expectFutureDate)
        {
            // A year with three or more digits, such as 1977, is returned unchanged. Only one- or
            // two-digit years are expanded.
            if (year.ToString().Length > 2)
                return year;

            // Past dates (birth, issue) go to the current century unless that would be later than
            // this year. In 2024, 5 becomes 2005 and 30 becomes 1930.
            if (!expectFutureDate)
            {
                // If expectFutureDate is false, then adding 1900 will always be before now
                // We just need to figure out how we want to parse it around the century boundary

                // Current year and month
                int currentYear = DateTime.Now.Year;
                // Century part of the year is 2023 -> 20, 1999 -> 19
                int centuryPart = int.Parse(currentYear.ToString().Substring(0, 2));


                // This is what we would get if we added the year to the int for the first two year of the current year
                int offsetYear = centuryPart * 100 + year;

                // The lower bound always holds for a non-negative year, so in effect only the "not
                // after this year" test decides.
                if ((offsetYear >= centuryPart * 100) &&
                    (offsetYear <= currentYear))
                {
                    // If the year we got by adding to the current century is within the current century and not after now
                    return offsetYear;
                }

                // Must be 100 years ago - This means we assume someone would be older than 99 if they don't bother putting a full year in the document, that's fine.
                return (offsetYear - 100);
            }
            else
            {
                // If expectFutureDate is true, then adding 1900 or 2000 will not always be the right answer, we need to check last century and next century as well.

                // Current year and month. 2023 -> 2023, 1999 -> 1999
                var currentYear = DateTime.Now.Year;
                // Century part of the year is 2023 -> 20, 1999 -> 19
                int centuryPart = int.Parse(currentYear.ToString().Substring(0, 2));


                // This is what we would get if we added the year to the int for the first two year digits of the previous century (i.e,. current year 2023, previous century 1900)
                int offsetYearLastCentury = (centuryPart - 1) * 100 + year;
                // This is what we would get if we added the year to the int for the first two year digits of the current century (i.e,. current year 2023, current century 2000)
                int offsetYearThisCentury = centuryPart * 100 + year;
                // This is what we would get if we added the year to the int for the first two year digits of the next century (i.e,. current year 2023, next century 2100)
                int offsetYearNextCentury = (centuryPart + 1) * 100 + year;


                // Since we don't know how far in the future the date could be, it could be the next century so we need to check both cases

                // Check for a year less than 50 in the future or current year
                int lastCenturyDiff = (Math.Abs(currentYear - offsetYearLastCentury));
                // Check for a year less than 50 in the future or current year
                int currentCenturyDiff = Math.Abs(currentYear - offsetYearThisCentury);

                // For dates that may be in the future, the candidate in the previous century wins
                // if it lies within 50 years of now, either way. The current century's candidate
                // is tried next, and the next century is the fallback. In 2024, 30 becomes 2030
                // (1930 is 94 away) and 90 becomes 1990 (34 away). At exactly 50, as with 74 in
                // 2024, the earlier century wins and gives 1974.
                if (lastCenturyDiff <= 50)
                {
                    // The year for this century required less than 50 years into the future or in the current year so we will assume this check is correct.
                    return offsetYearLastCentury;
                }
                else if (currentCenturyDiff <= 50)
                {
                    // The year for the next century required less than 50 years into the future or in the current year so we will assume this check is correct.
                    return offsetYearThisCentury;
                }
                else
                {
                    // We are in the next century
                    return offsetYearNextCentury;
                }
            }
        }

        /// <summary>
        /// Data Callback function
        /// </summary>
        /// <param name="dataType">Type of data being delivered</param>
        /// <param name="data">Data of type dataType</param>
        private void DataCallback(DataType dataType, object data)
        {
            try
            {
                if (data != null)
                {
                    switch (dataType)
                    {
                        case DataType.DOCUMENT_CODELINE_INFORMATION:
                        case DataType.DOCUMENT_AAMVA_CODELINE_INFORMATION:
                            // Parse eDL or Standard/CAN/US/AAMVA Data
                            var codelineData = (CodelineData)data;

                            // Codelines with a first line of 29 characters or fewer are ignored
                            // and leave the screen unchanged.
                            if (codelineData.Line1.Length > 29)
                            {
                                if (codelineData.LineCount == 1) // Valid eDL
                                {
                                    // Update the Global Flag to let the rest of the application know we found eDL
                                    this.foundeDLData = true;

                                    this.pictureBoxStatus.Image = mDLCheck.Properties.Resources.driver_license;
                                    this.labelStatus.Text = "Displaying eDL Data ...";
                                    Application.DoEvents();
                                }
                                else // Valid DL
                                {
                                    // Update the Global Flag to let the rest of the application know we found mDL
                                    this.foundAAMVAData = true;

                                    this.pictureBoxStatus.Image = mDLCheck.Properties.Resources.driver_license;
                                    this.labelStatus.Text = "Displaying DL Data ...";
                                    Application.DoEvents();
                                }

                                string name = (codelineData.Surname + ", " + codelineData.Forenames);
                                this.labelNameValue.Text = name;
                                this.labelDocNumberValue.Text = codelineData.DocNumber;

                                int age = -1;
                                // -1 in any date part means that part is unknown, and the date is
                                // then not shown. A day or month that does not exist makes new
                                // DateTime throw, and the outer catch shows the exception and
                                // skips the rest of this case.
                                if ((codelineData.DateOfBirth.Year != -1) && (codelineData.DateOfBirth.Month != -1) && (codelineData.DateOfBirth.Day != -1))
                                {
                                    DateTime birthDate = new DateTime(ExpandYearIfRequired(codelineData.DateOfBirth.Year, false), codelineData.DateOfBirth.Month, codelineData.DateOfBirth.Day);
                                    this.labelBirthDateValue.Text = birthDate.ToShortDateString();

                                    age = Form1.GetAge(birthDate);
                                }

                                // age > 0 skips both an unknown birth date (-1) and a holder under
                                // one year old.
                                if (Properties.Settings.Default.CheckAgeOver21 && age > 0)
                                {
                                    if (age >= Properties.Settings.Default.AgeOverValue)
                                    {
                                        labelOver21.Text = "Over " + Properties.Settings.Default.AgeOverValue.ToString();
                                        labelOver21.ForeColor = Color.LimeGreen;
                                    }
                                    else
                                    {
                                        labelOver21.Text = "Under " + Properties.Settings.Default.AgeOverValue.ToString();
                                        labelOver21.ForeColor = Color.Yellow;
                                    }
                                }
                            }

                            break;
                        case DataType.DocumentDataGroup1Data:
                            this.pictureBoxStatus.Image = mDLCheck.Properties.Resources.driver_license;
                            this.labelStatus.Text = "Displaying eDL Data ...";
                            Application.DoEvents();

                            // Update the Global Flag to let the rest of the application know we found eDL
                            this.foundeDLData = true;

                            var edlData = (EDLDataGroup1Data)data;
                            string edlName = (new string(edlData.FamilyName) + ", " + new string(edlData.GivenNames));
                            this.labelNameValue.Text = edlName;
                            this.labelDocNumberValue.Text = new string(edlData.LicenseNumber);


                            // Issue dates are expanded as past dates and expiry dates as possible
                            // future ones, so two-digit expiry years can land in the next century.
                            if ((edlData.DateOfIssue.Year != -1) && (edlData.DateOfIssue.Month != -1) && (edlData.DateOfIssue.Day != -1))
                            {
                                var DateOfIssue = new DateTime(ExpandYearIfRequired(edlData.DateOfIssue.Year, false), edlData.DateOfIssue.Month, edlData.DateOfIssue.Day);
                                this.labelIssueDataValue.Text = DateOfIssue.ToShortDateString();
                            }

                            if ((edlData.DateOfExpiry.Year != -1) && (edlData.DateOfExpiry.Month != -1) && (edlData.DateOfExpiry.Day != -1))
                            {
                                var DateOfExpiry = new DateTime(ExpandYearIfRequired(edlData.DateOfExpiry.Year, true), edlData.DateOfExpiry.Month, edlData.DateOfExpiry.Day);
                                this.labelExpDateValue.Text = DateOfExpiry.ToShortDateString();

                                // The expiry is taken at midnight at the start of that day, so on
                                // the expiry day itself the date already shows red.
                                if (DateTime.Now < DateOfExpiry)
                                {
                                    this.labelExpDateValue.ForeColor = Color.LimeGreen;
                                }
                                else
                                {
                                    this.labelExpDateValue.ForeColor = Color.Red;
                                }
                            }

                            int eDLAge = -1;
                            if ((edlData.DateOfBirth.Year != -1) && (edlData.DateOfBirth.Month != -1) && (edlData.DateOfBirth.Day != -1))
                            {
                                var DateOfBirth = new DateTime(ExpandYearIfRequired(edlData.DateOfBirth.Year, false), edlData.DateOfBirth.Month, edlData.DateOfBirth.Day);
                                this.labelBirthDateValue.Text = DateOfBirth.ToShortDateString();

                                eDLAge = Form1.GetAge(DateOfBirth);
                            }

                            if (Properties.Settings.Default.CheckAgeOver21 && eDLAge > 0)
                            {
                                if (eDLAge >= Properties.Settings.Default.AgeOverValue)
                                {
                                    labelOver21.Text = "Over " + Properties.Settings.Default.AgeOverValue.ToString();
                                    labelOver21.ForeColor = Color.LimeGreen;
                                }
                                else
                                {
                                    labelOver21.Text = "Under " + Properties.Settings.Default.AgeOverValue.ToString();
                                    labelOver21.ForeColor = Color.Yellow;
                                }
                            }

                            // Category dates use > 0 rather than != -1, so zero parts also count
                            // as absent here and leave the cell blank.
                            for (int count = 0; count < edlData.VehicleCategoryCount; count++)
                            {
                                var issueDate = "";
                                if ((edlData.VehicleCategories[count].DateOfIssue.Year > 0) && (edlData.VehicleCategories[count].DateOfIssue.Month > 0) && (edlData.VehicleCategories[count].DateOfIssue.Day > 0))
                                {
                                    var DateOfIssue = new DateTime(ExpandYearIfRequired(edlData.VehicleCategories[count].DateOfIssue.Year, false), edlData.VehicleCategories[count].DateOfIssue.Month, edlData.VehicleCategories[count].DateOfIssue.Day);
                                    issueDate = DateOfIssue.ToShortDateString();
                                }
                                var exipiryDate = "";
                                if ((edlData.VehicleCategories[count].DateOfExpiry.Year > 0) && (edlData.VehicleCategories[count].DateOfExpiry.Month > 0) && (edlData.VehicleCategories[count].DateOfExpiry.Day > 0))
                                {
                                    var DateOfExpiry = new DateTime(ExpandYearIfRequired(edlData.VehicleCategories[count].DateOfExpiry.Year, true), edlData.VehicleCategories[count].DateOfExpiry.Month, edlData.VehicleCategories[count].DateOfExpiry.Day);
                                    exipiryDate = DateOfExpiry.ToShortDateString();
                                }

                                this.listViewDrivingPriviliges.Items.Add(new ListViewItem(new[] { new string(edlData.VehicleCategories[count].Category), issueDate, exipiryDate, new string(edlData.VehicleCategories[count].Code) }));

                            }

                            break;
                        case DataType.DocumentFaceJPEGData:
                            // Display Face Photo
                            this.pictureBoxStatus.Image = mDLCheck.Properties.Resources.driver_license;
                            this.labelStatus.Text = "Displaying eDL Data ...";
                            Application.DoEvents();

                            // Update the Global Flag to let the rest of the application know we found eDL
                            this.foundeDLData = true;

                            // The as cast gives null for anything that is not a Bitmap, which
                            // empties the photo box.
                            this.pictureBoxPhoto.Image = data as System.Drawing.Bitmap;

                            break;
                        case DataType.DOCUMENT_FACE_JPEG:
                        case DataType.FaceJPEG:
                            // Display Face Photo
                            this.pictureBoxStatus.Image = mDLCheck.Properties.Resources.driver_license;
                            this.labelStatus.Text = "Displaying eDL Data ...";
                            Application.DoEvents();

                            // Update the Global Flag to let the rest of the application know we found eDL
                            this.foundeDLData = true;


                            var faceData = data as byte[];
                            // The photo bytes may be in any format ConvertBitmap handles,
                            // including JPEG 2000.
                            this.pictureBoxPhoto.Image = ConvertBitmap(faceData);
                            break;
                        case DataType.MDLQRCodeGenerated:
                            // Update the Status Windows
                            this.labelStatus.Text = "Attempting mDL QRCode Engagement ...";
                            this.foundQRCode = true;
                            break;
                        case DataType.MDL_DEVICE_ENGAGEMENT_DATA:
                            var deviceEngagement = (eDV_mDLDeviceEngagement)data;

                            var source = "Unknown";
                            // Any other source value stays "Unknown".
                            if (deviceEngagement.Source == eDV_mDLDeviceEngagementType.BARCODE)
                                source = "Barcode";
                            else if (deviceEngagement.Source == eDV_mDLDeviceEngagementType.NFC)
                                source = "NFC";

                            this.listViewEngagement.Items.Add(new ListViewItem(new[] { "", "Source", source }) { UseItemStyleForSubItems = false });

                            eDV_mDLDeviceEngagementData deviceEngagementData = new eDV_mDLDeviceEngagementData();
                            // The source row is always added. The BLE and NFC rows appear only
                            // when the engagement data decodes.
                            if (MMM.Readers.Modules.Parser.DecodeMDLEngagementData(ref deviceEngagement, ref deviceEngagementData) == ErrorCode.ERROR_SUCCESS)
                            {
                                this.listViewEngagement.Items.Add(new ListViewItem(new[] { "BLE", "Available", deviceEngagementData.BluetoothOptions.Available.ToString() }) { UseItemStyleForSubItems = false });
                                this.listViewEngagement.Items.Add(new ListViewItem(new[] { "", "PeripheralServerModeSupported", deviceEngagementData.BluetoothOptions.PeripheralServerModeSupported.ToString() }) { UseItemStyleForSubItems = false });
                                this.listViewEngagement.Items.Add(new ListViewItem(new[] { "", "CentralClientModeSupported", deviceEngagementData.BluetoothOptions.CentralClientModeSupported.ToString() }) { UseItemStyleForSubItems = false });
                                this.listViewEngagement.Items.Add(new ListViewItem(new[] { "", "PeripheralServerModeUUID", GetHexStringFromBytes(deviceEngagementData.BluetoothOptions.PeripheralServerModeUUID, deviceEngagementData.BluetoothOptions.PeripheralServerModeUUID.Length, false) }) { UseItemStyleForSubItems = false });
                                this.listViewEngagement.Items.Add(new ListViewItem(new[] { "", "PeripheralServerModeAddress", GetHexStringFromBytes(deviceEngagementData.BluetoothOptions.PeripheralServerModeAddress, deviceEngagementData.BluetoothOptions.PeripheralServerModeAddress.Length, false) }) { UseItemStyleForSubItems = false });
                                this.listViewEngagement.Items.Add(new ListViewItem(new[] { "", "CentralClientModeUUID", GetHexStringFromBytes(deviceEngagementData.BluetoothOptions.CentralClientModeUUID, deviceEngagementData.BluetoothOptions.CentralClientModeUUID.Length, false) }) { UseItemStyleForSubItems = false });
                                // Ident uses IdentLength rather than the array length, so only the
                                // valid bytes are shown.
                                this.listViewEngagement.Items.Add(new ListViewItem(new[] { "", "Ident", GetHexStringFromBytes(deviceEngagementData.BluetoothOptions.Ident, deviceEngagementData.BluetoothOptions.IdentLength, false) }) { UseItemStyleForSubItems = false });

                                this.listViewEngagement.Items.Add(new ListViewItem(new[] { "NFC", "Available", deviceEngagementData.NfcOptions.Available.ToString() }) { UseItemStyleForSubItems = false });
                                this.listViewEngagement.Items.Add(new ListViewItem(new[] { "", "MaximumCommandDataLength", deviceEngagementData.NfcOptions.MaximumCommandDataLength.ToString() }) { UseItemStyleForSubItems = false });
                                this.listViewEngagement.Items.Add(new ListViewItem(new[] { "", "MaximumResponseDataLength", deviceEngagementData.NfcOptions.MaximumResponseDataLength.ToString() }) { UseItemStyleForSubItems = false });
                            }

                            this.pictureBoxStatus.Image = mDLCheck.Properties.Resources.consumer_holding_mobile_tapping;
                            this.labelStatus.Text = "Requesting mDL Data ...";
                            break;
                        case DataType.MDL_DATA:
                            // Display Data
                            this.pictureBoxStatus.Image = mDLCheck.Properties.Resources.driver_license;
                            this.labelStatus.Text = "Displaying mDL Data ...";
                            Application.DoEvents();

                            // Update the Global Flag to let the rest of the application know we found mDL
                            this.foundMDLData = true;

                            this.mDLData = (eDV_mDLData)data;

                            string mDLname = (this.mDLData.FamilyName + ", " + this.mDLData.GivenName);
                            this.labelNameValue.Text = mDLname;
                            this.labelDocNumberValue.Text = this.mDLData.DocumentNumber;
                            this.labelBirthDateValue.Text = this.mDLData.BirthDate;
                            this.labelIssueDataValue.Text = this.mDLData.IssueDate;
                            this.labelExpDateValue.Text = this.mDLData.ExpiryDate;

                            // A zero length skips the conversion, and the placeholder image set by
                            // ClearData or InitData stays.
                            if (this.mDLData.PhotoLen > 0)
                            {
                                this.pictureBoxPhoto.Image = ConvertBitmap(this.mDLData.Photo);
                            }
                            if (this.mDLData.SignatureUsualMarkLen > 0)
                            {
                                this.pictureBoxSignature.Image = ConvertBitmap(this.mDLData.SignatureUsualMark);
                            }

                            // Populate the List View
                            this.listViewData.Items[0].SubItems[1].Text = this.mDLData.FamilyName;
                            // The rows written here, and in the MDL_AUTH_STATUS case, are
                            // addressed by the fixed order InitData(false) builds: 0 FamilyName, 1
                            // GivenName and so on up to 32 AgeOverNNValue2. Adding, removing or
                            // reordering a row there shifts every index in both places.
                            this.listViewData.Items[1].SubItems[1].Text = this.mDLData.GivenName;
                            this.listViewData.Items[2].SubItems[1].Text = this.mDLData.BirthDate;
                            this.listViewData.Items[3].SubItems[1].Text = this.mDLData.IssueDate;
                            this.listViewData.Items[4].SubItems[1].Text = this.mDLData.ExpiryDate;
                            this.listViewData.Items[5].SubItems[1].Text = this.mDLData.IssuingCountry;
                            this.listViewData.Items[6].SubItems[1].Text = this.mDLData.IssuingAuthority;
                            this.listViewData.Items[7].SubItems[1].Text = this.mDLData.DocumentNumber;
                            this.listViewData.Items[8].SubItems[1].Text = this.mDLData.PhotoLen.ToString() + " bytes";
                            this.listViewData.Items[9].SubItems[1].Text = this.mDLData.DrivingPrivilegesCount.ToString();
                            this.listViewData.Items[10].SubItems[1].Text = this.mDLData.UnDistinguishedSign;
                            this.listViewData.Items[11].SubItems[1].Text = this.mDLData.AdminNumber;
                            this.listViewData.Items[12].SubItems[1].Text = this.mDLData.Sex.ToString();
                            this.listViewData.Items[13].SubItems[1].Text = this.mDLData.Height.ToString();
                            this.listViewData.Items[14].SubItems[1].Text = this.mDLData.Weight.ToString();
                            this.listViewData.Items[15].SubItems[1].Text = this.mDLData.EyeColor;
                            this.listViewData.Items[16].SubItems[1].Text = this.mDLData.HairColor;
                            this.listViewData.Items[17].SubItems[1].Text = this.mDLData.BirthPlace;
                            this.listViewData.Items[18].SubItems[1].Text = this.mDLData.ResidentAddress;
                            this.listViewData.Items[19].SubItems[1].Text = this.mDLData.PhotoCaptureDate;
                            this.listViewData.Items[20].SubItems[1].Text = this.mDLData.AgeInYears.ToString();
                            this.listViewData.Items[21].SubItems[1].Text = this.mDLData.AgeBirthYear.ToString();
                            this.listViewData.Items[22].SubItems[1].Text = this.mDLData.IssuingJurisdiction;
                            this.listViewData.Items[23].SubItems[1].Text = this.mDLData.Nationality;
                            this.listViewData.Items[24].SubItems[1].Text = this.mDLData.ResidentCity;
                            this.listViewData.Items[25].SubItems[1].Text = this.mDLData.ResidentState;
                            this.listViewData.Items[26].SubItems[1].Text = this.mDLData.ResidentPostalCode;
                            this.listViewData.Items[27].SubItems[1].Text = this.mDLData.ResidentCountry;
                            this.listViewData.Items[28].SubItems[1].Text = this.mDLData.FamilyNameNationalCharacter;
                            this.listViewData.Items[29].SubItems[1].Text = this.mDLData.GivenNameNationalCharacter;
                            this.listViewData.Items[30].SubItems[1].Text = this.mDLData.SignatureUsualMarkLen.ToString() + " bytes";
                            this.listViewData.Items[31].SubItems[1].Text = GetMDLRequestAgeOverNNResultString(this.mDLData.AgeOverNNValue1Result);
                            this.listViewData.Items[32].SubItems[1].Text = GetMDLRequestAgeOverNNResultString(this.mDLData.AgeOverNNValue2Result);

                            // The first age result that gives a definite answer decides. The order
                            // is value 1, then value 2, then AgeInYears, then a parsed BirthDate.
                            // The label names AgeOverValue2 for a value 2 answer, else AgeOverValue.
                            if (mDLData.AgeOverNNValue1Result == eDV_RequestAgeOverNNResult.AGEOVER_TRUE)
                            {
                                labelOver21.Text = "Over " + Properties.Settings.Default.AgeOverValue.ToString();
                                labelOver21.ForeColor = Color.LimeGreen;
                            }
                            else if (mDLData.AgeOverNNValue1Result == eDV_RequestAgeOverNNResult.AGEOVER_FALSE)
                            {
                                labelOver21.Text = "Under " + Properties.Settings.Default.AgeOverValue.ToString();
                                labelOver21.ForeColor = Color.Yellow;
                            }
                            else if (mDLData.AgeOverNNValue2Result == eDV_RequestAgeOverNNResult.AGEOVER_TRUE)
                            {
                                labelOver21.Text = "Over " + Properties.Settings.Default.AgeOverValue2.ToString();
                                labelOver21.ForeColor = Color.LimeGreen;
                            }
                            else if (mDLData.AgeOverNNValue2Result == eDV_RequestAgeOverNNResult.AGEOVER_FALSE)
                            {
                                labelOver21.Text = "Under " + Properties.Settings.Default.AgeOverValue2.ToString();
                                labelOver21.ForeColor = Color.Yellow;
                            }
                            else if (this.mDLData.AgeInYears > 0)
                            {
                                if (this.mDLData.AgeInYears >= Properties.Settings.Default.AgeOverValue)
                                {
                                    labelOver21.Text = "Over " + Properties.Settings.Default.AgeOverValue.ToString();
                                    labelOver21.ForeColor = Color.LimeGreen;
                                }
                                else
                                {
                                    labelOver21.Text = "Under " + Properties.Settings.Default.AgeOverValue.ToString();
                                    labelOver21.ForeColor = Color.Yellow;
                                }
                            }
                            else if (!string.IsNullOrEmpty(this.mDLData.BirthDate))
                            {
                                try
                                {
                                    // DateTime.Parse uses the current culture. A birth date it
                                    // cannot read is ignored and the age label stays empty.
                                    DateTime dt = DateTime.Parse(this.mDLData.BirthDate);
                                    if (Form1.GetAge(dt) >= Properties.Settings.Default.AgeOverValue)
                                    {
                                        labelOver21.Text = "Over " + Properties.Settings.Default.AgeOverValue.ToString();
                                        labelOver21.ForeColor = Color.LimeGreen;
                                    }
                                    else
                                    {
                                        labelOver21.Text = "Under " + Properties.Settings.Default.AgeOverValue.ToString();
                                        labelOver21.ForeColor = Color.Yellow;
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }

                            for (int loop = 0; loop < this.mDLData.DrivingPrivilegesCount; loop++)
                            {
                                // One row per privilege, with the code count in the last column,
                                // followed by one row per code.
                                this.listViewDrivingPriviliges.Items.Add(new ListViewItem(new[] { this.mDLData.DrivingPrivileges[loop].Category, this.mDLData.DrivingPrivileges[loop].DateOfIssue, this.mDLData.DrivingPrivileges[loop].DateOfExpiry, this.mDLData.DrivingPrivileges[loop].CodeCount.ToString() }));

                                for (int codeLoop = 0; codeLoop < this.mDLData.DrivingPrivileges[loop].CodeCount; codeLoop++)
                                {
                                    // Code rows leave the first column blank and put Code, Sign
                                    // and Value under the Issue, Expiry and Codes headers.
                                    this.listViewDrivingPriviliges.Items.Add(new ListViewItem(new[] { "", this.mDLData.DrivingPrivileges[loop].Codes[codeLoop].Code, this.mDLData.DrivingPrivileges[loop].Codes[codeLoop].Sign, this.mDLData.DrivingPrivileges[loop].Codes[codeLoop].Value }));
                                }
                            }

                            break;
                        case DataType.MDL_AUTH_STATUS:
                            this.foundMDLData = true;

                            this.mDLDataStatus = (eDV_mDLDataStatus)data;

                            this.listViewAuthentication.Items[0].SubItems[2].Text = this.mDLDataStatus.ResponseVersion;
                            this.listViewAuthentication.Items[1].SubItems[2].Text = this.mDLDataStatus.ResponseStatus.ToString();
                            // This status format carries no doc type, so the first block is
                            // labelled with a fixed one.
                            this.listViewAuthentication.Items[2].SubItems[0].Text = "org.iso.18013.5.1.mDL";
                            this.listViewAuthentication.Items[2].SubItems[2].Text = GetMDLCertCheckStatusString(this.mDLDataStatus.DataAuthenticationStatus.SignatureCheck);
                            this.listViewAuthentication.Items[3].SubItems[2].Text = GetMDLCertCheckStatusString(this.mDLDataStatus.DataAuthenticationStatus.SignerCertCheck);
                            this.listViewAuthentication.Items[4].SubItems[2].Text = GetMDLAuthStatusString(this.mDLDataStatus.DataAuthenticationStatus.DeviceAuthenticationStatus);
                            this.listViewAuthentication.Items[5].SubItems[2].Text = GetMDLAuthStatusString(this.mDLDataStatus.DataAuthenticationStatus.DataDigestCheck);
                            this.listViewAuthentication.Items[6].SubItems[2].Text = GetMDLAuthStatusString(this.mDLDataStatus.DataAuthenticationStatus.DocTypeCheck);
                            this.listViewAuthentication.Items[7].SubItems[2].Text = GetMDLAuthStatusString(this.mDLDataStatus.DataAuthenticationStatus.ValidityInfoCheck);
                            this.listViewAuthentication.Items[8].SubItems[2].Text = GetMDLAuthStatusString(this.mDLDataStatus.DataAuthenticationStatus.ReaderAuthenticationStatus);

                            // Look through each item we decided we needed to request and offer appropriate status
                            this.listViewData.Items[0].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestFamilyName == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.FamilyNameStatus, this.mDLDataStatus.FamilyNameErrorCode);
                            // The first argument only matters when the status is
                            // STATUS_NOT_PERFORMED. It then chooses between "No Response" (the
                            // item was asked for) and "Not Requested". RequestAllData counts as
                            // asking for every item.
                            this.listViewData.Items[1].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestGivenName == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.GivenNameStatus, this.mDLDataStatus.GivenNameErrorCode);
                            this.listViewData.Items[2].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestBirthDate == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.BirthDateStatus, this.mDLDataStatus.BirthDateErrorCode);
                            this.listViewData.Items[3].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestIssueDate == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.IssueDateStatus, this.mDLDataStatus.IssueDateErrorCode);
                            this.listViewData.Items[4].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestExpiryDate == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.ExpiryDateStatus, this.mDLDataStatus.ExpiryDateErrorCode);
                            this.listViewData.Items[5].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestIssuingCountry == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.IssuingCountryStatus, this.mDLDataStatus.IssuingCountryErrorCode);
                            this.listViewData.Items[6].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestIssuingAuthority == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.IssuingAuthorityStatus, this.mDLDataStatus.IssuingAuthorityErrorCode);
                            this.listViewData.Items[7].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestDocumentNumber == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.DocumentNumberStatus, this.mDLDataStatus.DocumentNumberErrorCode);
                            this.listViewData.Items[8].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestPhoto == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.PhotoStatus, this.mDLDataStatus.PhotoErrorCode);
                            this.listViewData.Items[9].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestDrivingPrivileges == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.DrivingPrivilegesStatus, this.mDLDataStatus.DrivingPrivilegesErrorCode);
                            this.listViewData.Items[10].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestUnDistinguishedSign == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.UnDistinguishedSignStatus, this.mDLDataStatus.UnDistinguishedSignErrorCode);
                            this.listViewData.Items[11].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestAdminNumber == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.AdminNumberStatus, this.mDLDataStatus.AdminNumberErrorCode);
                            this.listViewData.Items[12].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestSex == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.SexStatus, this.mDLDataStatus.SexErrorCode);
                            this.listViewData.Items[13].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestHeight == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.HeightStatus, this.mDLDataStatus.HeightErrorCode);
                            this.listViewData.Items[14].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestWeight == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.WeightStatus, this.mDLDataStatus.WeightErrorCode);
                            this.listViewData.Items[15].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestEyeColor == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.EyeColorStatus, this.mDLDataStatus.EyeColorErrorCode);
                            this.listViewData.Items[16].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestHairColor == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.HairColorStatus, this.mDLDataStatus.HairColorErrorCode);
                            this.listViewData.Items[17].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestBirthPlace == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.BirthPlaceStatus, this.mDLDataStatus.BirthPlaceErrorCode);
                            this.listViewData.Items[18].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestResidentAddress == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.ResidentAddressStatus, this.mDLDataStatus.ResidentAddressErrorCode);
                            this.listViewData.Items[19].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestPhotoCaptureDate == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.PhotoCaptureDateStatus, this.mDLDataStatus.PhotoCaptureDateErrorCode);
                            this.listViewData.Items[20].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestAgeInYears == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.AgeInYearsStatus, this.mDLDataStatus.AgeInYearsErrorCode);
                            this.listViewData.Items[21].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestAgeBirthYear == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.AgeBirthYearStatus, this.mDLDataStatus.AgeBirthYearErrorCode);
                            this.listViewData.Items[22].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestIssuingJurisdiction == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.IssuingJurisdictionStatus, this.mDLDataStatus.IssuingJurisdictionErrorCode);
                            this.listViewData.Items[23].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestNationality == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.NationalityStatus, this.mDLDataStatus.NationalityErrorCode);
                            this.listViewData.Items[24].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestResidentCity == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.ResidentCityStatus, this.mDLDataStatus.ResidentCityErrorCode);
                            this.listViewData.Items[25].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestResidentState == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.ResidentStateStatus, this.mDLDataStatus.ResidentStateErrorCode);
                            this.listViewData.Items[26].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestResidentPostalCode == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.ResidentPostalCodeStatus, this.mDLDataStatus.ResidentPostalCodeErrorCode);
                            this.listViewData.Items[27].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestResidentCountry == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.ResidentCountryStatus, this.mDLDataStatus.ResidentCountryErrorCode);
                            this.listViewData.Items[28].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestFamilyNameNationalCharacter == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.FamilyNameNationalCharacterStatus, this.mDLDataStatus.FamilyNameNationalCharacterErrorCode);
                            this.listViewData.Items[29].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestGivenNameNationalCharacter == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.GivenNameNationalCharacterStatus, this.mDLDataStatus.GivenNameNationalCharacterErrorCode);
                            this.listViewData.Items[30].SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestSignatureUsualMark == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.SignatureUsualMarkStatus, this.mDLDataStatus.SignatureUsualMarkErrorCode);
                            // The age rows also need the threshold to be set. ApplyAppSettings
                            // puts -1 in both values when CheckAgeOver21 is off, so they then read
                            // "Not Requested" even when RequestAllData is on.
                            this.listViewData.Items[31].SubItems[2].Text = GetMDLElementStatusString((Properties.Settings.Default.RequestAllData || settings.puRFIDSettings.puMDLSettings.puRequestAgeOverNN == eDV_mDLRequestOption.REQUEST) && (settings.puRFIDSettings.puMDLSettings.puAgeOverNNValue1 != -1), this.mDLDataStatus.AgeOverNNValue1ResultStatus, this.mDLDataStatus.AgeOverNNValue1ResultErrorCode);
                            this.listViewData.Items[32].SubItems[2].Text = GetMDLElementStatusString((Properties.Settings.Default.RequestAllData || settings.puRFIDSettings.puMDLSettings.puRequestAgeOverNN == eDV_mDLRequestOption.REQUEST) && (settings.puRFIDSettings.puMDLSettings.puAgeOverNNValue2 != -1), this.mDLDataStatus.AgeOverNNValue2ResultStatus, this.mDLDataStatus.AgeOverNNValue2ResultErrorCode);

                            // Biometric rows are appended after the 33 fixed rows. ClearData does
                            // not remove them; only InitData does.
                            for (int loop = 0; loop < this.mDLDataStatus.BiometricTemplatesStatusCount; loop++)
                            {
                                var listItem = this.listViewData.Items.Add(new ListViewItem(new[] { this.mDLDataStatus.BiometricTemplatesStatus[loop].Type.ToString(), "", "Not Requested" }) { UseItemStyleForSubItems = false });
                                // The request option is read at the same index as the status
                                // entry, so the two lists are taken to share the same order.
                                listItem.SubItems[2].Text = GetMDLElementStatusString(Properties.Settings.Default.RequestAllData || this.settings.puRFIDSettings.puMDLSettings.puRequestBiometricTemplates[loop].RequestOption == eDV_mDLRequestOption.REQUEST, this.mDLDataStatus.BiometricTemplatesStatus[loop].Status, this.mDLDataStatus.BiometricTemplatesStatus[loop].ErrorCode);

                                // The template length is matched by type. If several templates
                                // share a type, the last one's length is shown.
                                for (int templateloop = 0; templateloop < this.mDLData.BiometricTemplateCount; templateloop++)
                                {
                                    if (this.mDLData.BiometricTemplates[templateloop].Type == this.mDLDataStatus.BiometricTemplatesStatus[loop].Type)
                                    {
                                        listItem.SubItems[1].Text = this.mDLData.BiometricTemplates[templateloop].Length.ToString() + " bytes";
                                    }
                                }
                            }

                            break;
                        case DataType.CUSTOM_MDL_DATA:
                            // Display Data
                            this.pictureBoxStatus.Image = mDLCheck.Properties.Resources.driver_license;
                            this.labelStatus.Text = "Displaying mDL Data ...";
                            Application.DoEvents();

                            // Update the Global Flag to let the rest of the application know we found mDL
                            this.foundMDLData = true;

                            byte[] byteResponse = (byte[])data;
                            // ASCII decoding turns every byte above 127 into '?', so the text box
                            // shows only the 7-bit part of the response.
                            string strResponse = System.Text.Encoding.ASCII.GetString(byteResponse);
                            this.tbCustomResponse.Text = strResponse;

                            break;
                        case DataType.MDL_REQ_RESULTS:
                            this.foundMDLData = true;

                            eDV_mDLDocRequestResults docRequestResults = (eDV_mDLDocRequestResults)data;

                            this.listViewAuthentication.Items[0].SubItems[2].Text = docRequestResults.ResponseVersion;
                            this.listViewAuthentication.Items[1].SubItems[2].Text = docRequestResults.ResponseStatus.ToString();

                            for (int infoloop = 0; infoloop < docRequestResults.ResponseInfoCount; infoloop++)
                            {
                                eDV_mDLDocResponseInfo responseInfo = docRequestResults.ResponseInfo[infoloop];

                                // The first response reuses the fixed rows 2 to 8 that InitData
                                // builds. Its doc type goes into the first column of row 2, which
                                // InitData leaves blank.
                                if (infoloop == 0)
                                {
                                    this.listViewAuthentication.Items[2].SubItems[0].Text = responseInfo.DocType;
                                    this.listViewAuthentication.Items[2].SubItems[2].Text = GetMDLCertCheckStatusString(responseInfo.AuthStatus.SignatureCheck);
                                    this.listViewAuthentication.Items[3].SubItems[2].Text = GetMDLCertCheckStatusString(responseInfo.AuthStatus.SignerCertCheck);
                                    this.listViewAuthentication.Items[4].SubItems[2].Text = GetMDLAuthStatusString(responseInfo.AuthStatus.DeviceAuthenticationStatus) + " (" + GetMDLDeviceAuthTypeString(responseInfo.AuthStatus.DeviceAuthenticationType) + ")";
                                    this.listViewAuthentication.Items[5].SubItems[2].Text = GetMDLAuthStatusString(responseInfo.AuthStatus.DataDigestCheck);
                                    this.listViewAuthentication.Items[6].SubItems[2].Text = GetMDLAuthStatusString(responseInfo.AuthStatus.DocTypeCheck);
                                    this.listViewAuthentication.Items[7].SubItems[2].Text = GetMDLAuthStatusString(responseInfo.AuthStatus.ValidityInfoCheck);
                                    this.listViewAuthentication.Items[8].SubItems[2].Text = GetMDLAuthStatusString(responseInfo.AuthStatus.ReaderAuthenticationStatus);
                                }
                                else
                                {
                                    // These rows are added before the indexed writes below,
                                    // because those writes address rows by absolute position and
                                    // would run past the end otherwise.
                                    _ = this.listViewAuthentication.Items.Add(new ListViewItem(new[] { "", "SignatureStatus", "Not Performed" }) { UseItemStyleForSubItems = false });
                                    _ = this.listViewAuthentication.Items.Add(new ListViewItem(new[] { "", "SignerCertStatus", "Not Performed" }) { UseItemStyleForSubItems = false });
                                    _ = this.listViewAuthentication.Items.Add(new ListViewItem(new[] { "", "DeviceAuthenticationStatus", "Not Performed" }) { UseItemStyleForSubItems = false });
                                    _ = this.listViewAuthentication.Items.Add(new ListViewItem(new[] { "", "DataDigestCheck", "Not Performed" }) { UseItemStyleForSubItems = false });
                                    _ = this.listViewAuthentication.Items.Add(new ListViewItem(new[] { "", "DocTypeCheck", "Not Performed" }) { UseItemStyleForSubItems = false });
                                    _ = this.listViewAuthentication.Items.Add(new ListViewItem(new[] { "", "ValidityInfoCheck", "Not Performed" }) { UseItemStyleForSubItems = false });
                                    _ = this.listViewAuthentication.Items.Add(new ListViewItem(new[] { "", "ReaderAuthenticationStatus", "Not Performed" }) { UseItemStyleForSubItems = false });

                                    // Each response after the first gets seven newly appended
                                    // rows, and response i occupies rows i * 7 + 2 to i * 7 + 8.
                                    // With the nine fixed rows 0 to 8 holding response 0, response
                                    // 1 lands in rows 9 to 15 and response 2 in rows 16 to 22.
                                    // This arithmetic only lines up if the list has exactly nine
                                    // rows when the loop starts. ClearData trims it back to nine
                                    // before each document.
                                    this.listViewAuthentication.Items[(infoloop * 7) + 2].SubItems[0].Text = responseInfo.DocType;
                                    this.listViewAuthentication.Items[(infoloop * 7) + 2].SubItems[2].Text = GetMDLCertCheckStatusString(responseInfo.AuthStatus.SignatureCheck);
                                    this.listViewAuthentication.Items[((infoloop * 7) + 1) + 2].SubItems[2].Text = GetMDLCertCheckStatusString(responseInfo.AuthStatus.SignerCertCheck);
                                    this.listViewAuthentication.Items[((infoloop * 7) + 2) + 2].SubItems[2].Text = GetMDLAuthStatusString(responseInfo.AuthStatus.DeviceAuthenticationStatus) + " (" + GetMDLDeviceAuthTypeString(responseInfo.AuthStatus.DeviceAuthenticationType) + ")";
                                    this.listViewAuthentication.Items[((infoloop * 7) + 3) + 2].SubItems[2].Text = GetMDLAuthStatusString(responseInfo.AuthStatus.DataDigestCheck);
                                    this.listViewAuthentication.Items[((infoloop * 7) + 4) + 2].SubItems[2].Text = GetMDLAuthStatusString(responseInfo.AuthStatus.DocTypeCheck);
                                    this.listViewAuthentication.Items[((infoloop * 7) + 5) + 2].SubItems[2].Text = GetMDLAuthStatusString(responseInfo.AuthStatus.ValidityInfoCheck);
                                    this.listViewAuthentication.Items[((infoloop * 7) + 6) + 2].SubItems[2].Text = GetMDLAuthStatusString(responseInfo.AuthStatus.ReaderAuthenticationStatus);
                                }
                            }

                            // Error rows are appended after every response block, so their
                            // positions depend on how many responses came before them.
                            for (int errorloop = 0; errorloop < docRequestResults.ErrorInfoCount; errorloop++)
                            {
                                // Show Errors if there are any
                                eDV_mDLDocErrorInfo responseErrorInfo = docRequestResults.ErrorInfo[errorloop];
                                this.listViewAuthentication.Items.Add(new ListViewItem(new[] { responseErrorInfo.DocType, "ErrorCode", responseErrorInfo.ErrorCode.ToString() }) { UseItemStyleForSubItems = false });
                            }

                            break;
                        case DataType.CardInitialisationUpdated:
                            // Display AAMVA Data
                            this.pictureBoxStatus.Image = mDLCheck.Properties.Resources.driver_license;
                            // InitData(true), just below, empties the data list without adding the
                            // mDL rows, so the AAMVA items are appended to an empty list. It also
                            // clears the age label before it is set again here.
                            this.labelStatus.Text = "Displaying DL Data ...";

                            // Clear Screen
                            this.InitData(true);
                            Application.DoEvents();

                            // Update the Global Flag to let the rest of the application know we found mDL
                            this.foundAAMVAData = true;

                            this.aamvaData = (AAMVAData)data;

                            int dlage = -1;
                            this.labelNameValue.Text = this.aamvaData.Parsed.FullName;
                            this.labelDocNumberValue.Text = this.aamvaData.Parsed.LicenceNumber;

                            if ((this.aamvaData.Parsed.DateOfBirth.Year != -1) && (this.aamvaData.Parsed.DateOfBirth.Month != -1) && (this.aamvaData.Parsed.DateOfBirth.Day != -1))
                            {
                                // AAMVA dates are used as given, with no two-digit year expansion.
                                DateTime birthDate = new DateTime(this.aamvaData.Parsed.DateOfBirth.Year, this.aamvaData.Parsed.DateOfBirth.Month, this.aamvaData.Parsed.DateOfBirth.Day);
                                this.labelBirthDateValue.Text = birthDate.ToShortDateString();
                                dlage = Form1.GetAge(birthDate);
                            }
                            if ((this.aamvaData.Parsed.IssueDate.Year != -1) && (this.aamvaData.Parsed.IssueDate.Month != -1) && (this.aamvaData.Parsed.IssueDate.Day != -1))
                            {
                                DateTime birthDate = new DateTime(this.aamvaData.Parsed.IssueDate.Year, this.aamvaData.Parsed.IssueDate.Month, this.aamvaData.Parsed.IssueDate.Day);
                                this.labelIssueDataValue.Text = birthDate.ToShortDateString();
                            }
                            if ((this.aamvaData.Parsed.ExpiryDate.Year != -1) && (this.aamvaData.Parsed.ExpiryDate.Month != -1) && (this.aamvaData.Parsed.ExpiryDate.Day != -1))
                            {
                                DateTime birthDate = new DateTime(this.aamvaData.Parsed.ExpiryDate.Year, this.aamvaData.Parsed.ExpiryDate.Month, this.aamvaData.Parsed.ExpiryDate.Day);
                                this.labelExpDateValue.Text = birthDate.ToShortDateString();
                            }

                            if (Properties.Settings.Default.CheckAgeOver21 && dlage > 0)
                            {
                                if (dlage >= Properties.Settings.Default.AgeOverValue)
                                {
                                    labelOver21.Text = "Over " + Properties.Settings.Default.AgeOverValue.ToString();
                                    labelOver21.ForeColor = Color.LimeGreen;
                                }
                                else
                                {
                                    labelOver21.Text = "Under " + Properties.Settings.Default.AgeOverValue.ToString();
                                    labelOver21.ForeColor = Color.Yellow;
                                }
                            }

                            // Every parsed AAMVA item gets its own row, with an empty status
                            // column.
                            foreach (AAMVADataItem item in this.aamvaData.DataItems)
                            {
                                this.listViewData.Items.Add(new ListViewItem(new[] { item.Name, item.Value, "" }) { UseItemStyleForSubItems = false });
                            }

                            break;
                    }
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Gets the age in years
        /// </summary>
        /// <param name="birthDate">Birth Date</param>
        /// <returns>Age in Years</returns>
        public static int GetAge(DateTime birthDate)
        {
            // DateTime.Now is local time, so the age and expiry results follow the PC clock and
            // time zone.
            DateTime now = DateTime.Now;
            int age = now.Year - birthDate.Year;
            // The age drops by one until the birthday has come this year. Someone born 2000-06-15
            // is 23 on 2024-06-14 and 24 the next day. A 29 February birthday counts as reached on
            // 1 March in non-leap years.
            if ((now.Month < birthDate.Month) || ((now.Month == birthDate.Month) && (now.Day < birthDate.Day)))
            {
                age--;
            }

            return age;
        }

        /// <summary>
        /// Event callback fro the SDK
        /// </summary>
        /// <param name="eventType">Event type that is happening</param>
        private void EventCallbackThreadHelper(EventCode eventType)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new EventDelegate(this.EventCallback), new object[] { eventType });
            }
            else
            {
                this.EventCallback(eventType);
            }

            // Force an Update of the User Interface
            Application.DoEvents();
        }

        /// <summary>
        /// Applies the application settings to the reader settings
        /// </summary>
        public void ApplyAppSettings()
        {
            // Set External Certificate Properties
            this.settings.puParserSettings.pumDLSettings.mDLCheckCSCRevocation = true;
            this.settings.puParserSettings.pumDLSettings.mDLCheckDSCRevocation = true;

            EXTERNAL_CERT_MODE crlMode = EXTERNAL_CERT_MODE.AUTO;
            // CRLMode 1 gives AUTO, 2 gives MANUAL, and any other value turns both revocation
            // checks off while the mode stays AUTO.
            if (Properties.Settings.Default.CRLMode == 1)
                crlMode = EXTERNAL_CERT_MODE.AUTO;
            else if (Properties.Settings.Default.CRLMode == 2)
                crlMode = EXTERNAL_CERT_MODE.MANUAL;
            else
            {
                this.settings.puParserSettings.pumDLSettings.mDLCheckCSCRevocation = false;
                this.settings.puParserSettings.pumDLSettings.mDLCheckDSCRevocation = false;
            }

            this.settings.puParserSettings.pumDLSettings.mDLCSC_CRLMode = crlMode;
            this.settings.puParserSettings.pumDLSettings.mDLDSC_CRLMode = crlMode;


            EXTERNAL_CERT_MODE certMode = EXTERNAL_CERT_MODE.AUTO;
            if (Properties.Settings.Default.CertMode == 1)
                certMode = EXTERNAL_CERT_MODE.AUTO;
            else if (Properties.Settings.Default.CertMode == 2)
                certMode = EXTERNAL_CERT_MODE.MANUAL;

            // CertMode 2 gives MANUAL, and any other value gives AUTO. The copy below first
            // zero-fills the whole mDLCertsDir buffer so a shorter new path ends at a NUL and does
            // not keep the tail of the old one. For example, "c:\certs\old" followed by "d:\x"
            // would otherwise read "d:\xerts\old". A CertPath longer than the buffer makes the
            // copy throw IndexOutOfRangeException.
            this.settings.puParserSettings.pumDLSettings.mDLExternalCSCMode = certMode;

            // Clear existing path data
            for (int c = 0; c < this.settings.puParserSettings.pumDLSettings.mDLCertsDir.Length; c++)
                this.settings.puParserSettings.pumDLSettings.mDLCertsDir[c] = '\0';

            // Write over existing path data with new path
            for (int c = 0; c < Properties.Settings.Default.CertPath.Length; c++)
                this.settings.puParserSettings.pumDLSettings.mDLCertsDir[c] = Properties.Settings.Default.CertPath[c];


            // Manage Custom Request
            if (Properties.Settings.Default.EnableCustomRequest)
                // Set Custom Request
                this.lastResult = Reader.SetCustomMobileDriversLicenseRequest(Properties.Settings.Default.CustomRequest, Properties.Settings.Default.CustomRequest.Length);
            else
                // Disable Custom Request
                this.lastResult = Reader.SetCustomMobileDriversLicenseRequest(null, 0);

            // A failed custom request only shows a message; the remaining settings below are still
            // applied.
            if (this.lastResult != ErrorCode.ERROR_SUCCESS)
            {
                MessageBox.Show("SetCustomMobileDriversLicenseRequest Error: " + lastResult.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            // The setting is in seconds and the SDK field in milliseconds, so 10 becomes 10000.
            this.settings.puRFIDSettings.puMDLSettings.puDataRequestTimeout = (Properties.Settings.Default.ReceiveDataTimeout * 1000);

            // Wait for card
            this.settings.puRFIDSettings.puRFProcessSettings.puRFApplicationMode = RFAPPLICATIONMODE.NORMAL;

            // Assume Dark Object
            this.settings.puDocProcessingSettings.puBarcodeScanAssumeDarkObject = 1;

            // Engagement and Transfer Related. Barcode/NFC|BLE/NFC
            FormSettings.SetMDLEngagementTransferReaderSettings(Properties.Settings.Default.EngageBarcode, Properties.Settings.Default.EngageNFC, Properties.Settings.Default.TransferBLE, Properties.Settings.Default.TransferNFC, ref this.settings, Properties.Settings.Default.eDL);

            // Request All Data
            FormSettings.SetRequestAllmDLData(ref this.settings.puRFIDSettings.puMDLSettings, Properties.Settings.Default.RequestAllData, this.settingsInitial.puRFIDSettings.puMDLSettings);

            // Collect Over 21 Data
            if (Properties.Settings.Default.CheckAgeOver21)
            {
                this.settings.puRFIDSettings.puMDLSettings.puRequestAgeOverNN = eDV_mDLRequestOption.REQUEST;
                this.settings.puRFIDSettings.puMDLSettings.puAgeOverNNValue1 = Properties.Settings.Default.AgeOverValue;
                this.settings.puRFIDSettings.puMDLSettings.puAgeOverNNValue2 = Properties.Settings.Default.AgeOverValue2;
            }
            else
            {
                // The -1 values also tell MDL_AUTH_STATUS to show the age rows as "Not Requested".
                this.settings.puRFIDSettings.puMDLSettings.puRequestAgeOverNN = eDV_mDLRequestOption.NO_REQUEST;
                this.settings.puRFIDSettings.puMDLSettings.puAgeOverNNValue1 = -1;
                this.settings.puRFIDSettings.puMDLSettings.puAgeOverNNValue2 = -1;
            }

            this.settings.puParserSettings.pumDLSettings.mDLValidateSignature = Properties.Settings.Default.VerifySignature;
            this.settings.puParserSettings.pumDLSettings.mDLValidateDocSignerCert = Properties.Settings.Default.VerifySigner;

            // Always turn off Tilt whether for AAMVA or eDL
            this.settings.puDataToSend.send &= ~SEND.SEND_TILT_MODE;

            // AAMVA ID
            if (Properties.Settings.Default.AAMVAIDCards)
            {
                // Tilt mode was cleared just above, so it ends up on when either AAMVA cards or
                // eDL is enabled. That clear must stay before both branches.
                this.settings.puDataToSend.send |= SEND.SEND_TILT_MODE;
                // PDF417
                this.settings.puDataToSend.send |= SEND.SEND_BARCODE_DATA;
                // Across the AAMVA and eDL branches, the end result is 0 when either is enabled
                // and 1 when neither is.
                this.settings.puDocProcessingSettings.puBarcodeScanAssumeDarkObject = 0;
            }
            else
            {
                this.settings.puDataToSend.send &= ~SEND.SEND_BARCODE_DATA;
                this.settings.puDocProcessingSettings.puBarcodeScanAssumeDarkObject = 1;
            }

            // eDL RFID
            if (Properties.Settings.Default.eDL)
            {
                // This may set tilt mode a second time when AAMVA is also enabled; OR-ing it again
                // has no further effect.
                this.settings.puDataToSend.send |= SEND.SEND_TILT_MODE;

                // Classic RFID
                this.settings.puDataToSend.send |= SEND.SEND_RFID_DATA;

                // eDL QRCode
                this.settings.puDataToSend.send |= SEND.SEND_RFID_DATA2;

                // Assume RFID Mode
                this.settings.puRFIDSettings.puRFProcessSettings.puRFApplicationMode |= RFAPPLICATIONMODE.EDL;

                // DG1
                this.settings.puDataToSend.rfid.puDG1DataEDL = 1;

                // Face
                this.settings.puDataToSend.rfid.puDG6FaceJPEG = 2;

                // Default to QR Code
                this.settings.puDocProcessingSettings.puBarcodeScanAssumeDarkObject = 0;
            }
            else
            {
                // SEND_RFID_DATA2 is only ever cleared in this branch, never set. With NFC
                // engagement or transfer on, it keeps whatever value it had before
                // ApplyAppSettings ran.
                this.settings.puDataToSend.send &= ~SEND.SEND_RFID_DATA;

                if (!Properties.Settings.Default.EngageNFC && !Properties.Settings.Default.TransferNFC)
                {
                    // Assume both eDL will not work over NFC and therefore any error logging on SEND_RFID_DATA2 is harmful due to it taking time
                    this.settings.puDataToSend.send &= ~SEND.SEND_RFID_DATA2;
                }

                // Assume RFID Mode
                this.settings.puRFIDSettings.puRFProcessSettings.puRFApplicationMode &= ~RFAPPLICATIONMODE.EDL;

                // DG1
                this.settings.puDataToSend.rfid.puDG1DataEDL = 0;

                // Face
                this.settings.puDataToSend.rfid.puDG6FaceJPEG = 0;

                // The AAMVA branch above has already chosen 0 when AAMVA cards are enabled, so
                // this only runs when neither eDL nor AAMVA is on.
                if (!Properties.Settings.Default.AAMVAIDCards)
                {
                    // Default to Checking if it's a QR Code even when only mDL is enabled.
                    this.settings.puDocProcessingSettings.puBarcodeScanAssumeDarkObject = 1;
                }
            }
        }

        /// <summary>
        /// Event callback fro the SDK
        /// </summary>
        /// <param name="eventType">Event type that is happening</param>
        private void EventCallback(EventCode eventType)
        {
            try
            {
                switch (eventType)
                {
                    case EventCode.DEVICE_INIT_COMPLETE:
                        {
                            // Get current settings
                            this.lastResult = Reader.GetSettings(out settingsInitial);
                            // settingsInitial keeps the settings as read at init and is passed on
                            // as the baseline to SetRequestAllmDLData and FormSettings. Only the
                            // result of this second read is checked.
                            this.lastResult = Reader.GetSettings(out this.settings);

                            if (this.lastResult == ErrorCode.ERROR_SUCCESS)
                            {
                                // Reset Settings
                                this.settings.puDataToSend.autoOrientation = 0;
                                // Clearing every send flag here means only the flags set below and
                                // in ApplyAppSettings reach the reader.
                                this.settings.puDataToSend.send = 0;
                                this.settings.puDataToSend.sendRear = 0;
                                this.settings.puDataToSend.special = 0;
                                this.settings.puDataToSend.firstBarcodeReporting = 1;
                                this.settings.puDataToSend.firstBarcodeReportingDarkObjects = 1;
                                this.settings.puDocDetectSettings.findDarkObjects = 1;
                                this.settings.puRFIDSettings.puRFInitSettings.puPowerOffAntennaBetweenReads = false;

                                // This reads the engagement flag as stored in the reader, before
                                // ApplyAppSettings applies the app's own engagement choice.
                                if (this.settings.puRFIDSettings.puMDLSettings.puBarcodeEngagementEnabled)
                                {
                                    // Needed for deterministic BLE
                                    this.settings.puRFIDSettings.puRFInitSettings.puPowerOffAntennaBetweenReads = true;
                                }

                                // Set the COM Timeouts at their maximum to ensure there are no comm issues
                                this.settings.puRFIDSettings.puRFInitSettings.puCOMTimeoutMilliseconds |= 999004;

                                // Always clear the scanner data display flags
                                this.settings.puCameraSettings.flap &= ~(CAMERA_FLAP.DISPLAY_SCANNER_DATA_ONLY | CAMERA_FLAP.DISPLAY_SCANNER_DATA);

                                // Both display flags were cleared just above, so exactly one of
                                // them ends up set.
                                if (Properties.Settings.Default.DocDetectFirmware)
                                {
                                    // Docdetect Mode
                                    this.settings.puCameraSettings.flap |= CAMERA_FLAP.DISPLAY_SCANNER_DATA_ONLY;
                                }
                                else
                                {
                                    this.settings.puCameraSettings.flap |= CAMERA_FLAP.DISPLAY_SCANNER_DATA;
                                }

                                // Change wait time slightly to account for Getting OFF MRZ Info
                                this.settings.puDocDetectSettings.delay = 50;

                                // Get tag type
                                this.settings.puDataToSend.send |= SEND.SEND_RFID_TAG_DETAILS;

                                // Enable mDL
                                this.settings.puRFIDSettings.puRFProcessSettings.puMDLEnabled = true;
                                this.settings.puRFIDSettings.puRFProcessSettings.puMaxAPDUAttempts = 1;

                                // Modify App Settings based on settings in config file
                                this.ApplyAppSettings();

                                // Commit Settings
                                lastResult = Reader.UpdateSettings(settings);
                                // On failure the reader keeps its previous settings, while
                                // this.settings still holds the edited values. The status texts in
                                // WAIT_FOR_DOC_PRESENT are based on this.settings.
                                if (this.lastResult != ErrorCode.ERROR_SUCCESS)
                                {
                                    MessageBox.Show("UpdateSettings Error: " + lastResult.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                }
                            }
                            else
                            {
                                MessageBox.Show("GetSettings Error: " + lastResult.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }

                            break;
                        }

                    case EventCode.WAIT_FOR_DOC_PRESENT:
                        // Stopping the timer here keeps a pending display timeout from clearing
                        // the screen while the next document is read.
                        this.timerDisplayTimeout.Stop();

                        // Clear the Data
                        this.pictureBoxStatus.Image = mDLCheck.Properties.Resources.refresh;

                        // The text follows the engagement flags in this.settings, which
                        // FormSettings.SetMDLEngagementTransferReaderSettings sets during
                        // ApplyAppSettings.
                        if (this.settings.puRFIDSettings.puMDLSettings.puBarcodeEngagementEnabled && this.settings.puRFIDSettings.puMDLSettings.puNFCEngagementEnabled)
                        {
                            this.labelStatus.Text = "Attempting to Read Barcode or NFC Tag ...";
                        }
                        else if (this.settings.puRFIDSettings.puMDLSettings.puBarcodeEngagementEnabled)
                        {
                            this.labelStatus.Text = "Attempting to Read Barcode ...";
                        }
                        else if (this.settings.puRFIDSettings.puMDLSettings.puNFCEngagementEnabled)
                        {
                            this.labelStatus.Text = "Attempting to Read NFC Tag ...";
                        }
                        else
                        {
                            this.labelStatus.Text = "Attempting to Read Document ...";
                        }
                        // ClearData resets the found flags, so success or failure at DOC_REMOVED
                        // reflects only this document.
                        this.ClearData();
                        break;

                    case EventCode.DOC_PRESENT:
                        // Both plugins are switched on or off at every DOC_PRESENT, so a settings
                        // change takes effect from the next document.
                        if (this.settings.puRFIDSettings.puMDLSettings.puBarcodeEngagementEnabled)
                        {
                            this.lastResult = Reader.EnablePlugin("QRCODE", true);
                            if (this.lastResult != ErrorCode.ERROR_SUCCESS)
                            {
                                MessageBox.Show("EnablePlugin QRCODE Error: " + this.lastResult.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                this.labelStatus.Text = "Closing Application ...";
                                Application.DoEvents();
                                // Shutdown and Exit run on a new thread so that this handler can
                                // return first. The break ends the case, which skips the firmware
                                // checks below.
                                this.exitThread = new System.Threading.Thread(() =>
                                {
                                    Reader.Shutdown();
                                    Application.Exit();
                                });
                                this.exitThread.Start();
                                break;
                            }
                        }
                        else
                        {
                            this.lastResult = Reader.EnablePlugin("QRCODE", false);
                            if (this.lastResult != ErrorCode.ERROR_SUCCESS)
                            {
                                MessageBox.Show("DisablePlugin QRCODE Error: " + this.lastResult.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                this.labelStatus.Text = "Closing Application ...";
                                Application.DoEvents();
                                this.exitThread = new System.Threading.Thread(() =>
                                {
                                    Reader.Shutdown();
                                    Application.Exit();
                                });
                                this.exitThread.Start();
                                break;
                            }
                        }

                        if (Properties.Settings.Default.AAMVAIDCards)
                        {
                            this.lastResult = Reader.EnablePlugin("PDF417", true);
                            if (this.lastResult != ErrorCode.ERROR_SUCCESS)
                            {
                                MessageBox.Show("EnablePlugin PDF417 Error: " + this.lastResult.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                this.labelStatus.Text = "Closing Application ...";
                                Application.DoEvents();
                                this.exitThread = new System.Threading.Thread(() =>
                                {
                                    Reader.Shutdown();
                                    Application.Exit();
                                });
                                this.exitThread.Start();
                                break;
                            }
                        }
                        else
                        {
                            this.lastResult = Reader.EnablePlugin("PDF417", false);
                            if (this.lastResult != ErrorCode.ERROR_SUCCESS)
                            {
                                MessageBox.Show("DisablePlugin PDF417 Error: " + this.lastResult.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                this.labelStatus.Text = "Closing Application ...";
                                Application.DoEvents();
                                this.exitThread = new System.Threading.Thread(() =>
                                {
                                    Reader.Shutdown();
                                    Application.Exit();
                                });
                                this.exitThread.Start();
                                break;
                            }
                        }

                        // Both firmware strings come from fixed char arrays and are cut at the
                        // first NUL. For example, "ABC\0\0" becomes "ABC".
                        HardwareConfig hwconfig = MMM.Readers.Modules.Reader.GetHardwareConfig(false);
                        string newReaderFW = new string(hwconfig.puLCBPartNum);
                        int endsHere = newReaderFW.IndexOf('\0');
                        if (endsHere >= 0)
                            newReaderFW = newReaderFW.Substring(0, endsHere);

                        // The first DOC_PRESENT records the reader part number. A later document
                        // on a reader with a different part number (compared ignoring case) ends
                        // the application.
                        if (string.IsNullOrEmpty(readerFirmwareVersion))
                        {
                            readerFirmwareVersion = newReaderFW;
                        }
                        else if (!string.Equals(readerFirmwareVersion, newReaderFW, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // statusDisplayOverride is never reset, so from here on Timer1_Tick
                            // and ErrorCallback leave the status text alone.
                            statusDisplayOverride = true;
                            MessageBox.Show("Reader Type Changed Detected! Restart Application! Previous: " + readerFirmwareVersion + " Current: " + newReaderFW + " ", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            labelStatus.Text = "Closing Application ...";
                            Application.DoEvents();
                            exitThread = new System.Threading.Thread(() =>
                            {
                                Reader.Shutdown();
                                Application.Exit();
                            });
                            exitThread.Start();
                            break;
                        }
                        readerFirmwareVersion = newReaderFW;

                        string newMDLFW = new string(hwconfig.puMdlFirmware);
                        endsHere = newMDLFW.IndexOf('\0');
                        if (endsHere >= 0)
                            newMDLFW = newMDLFW.Substring(0, endsHere);
                        // With no mDL firmware reported, only the reader is shut down and the
                        // window stays open showing this message.
                        if (string.IsNullOrEmpty(newMDLFW))
                        {
                            statusDisplayOverride = true;
                            this.labelStatus.Text = "No mDL Module Found!  Connect and Restart Application";
                            Application.DoEvents();
                            this.exitThread = new System.Threading.Thread(() =>
                            {
                                Reader.Shutdown();
                            });
                            this.exitThread.Start();
                        }
                        else
                        {
                            // Update the display
                            this.labelStatus.Text = "Waiting for mDL ...";
                        }

                        break;
                    case EventCode.DOC_PRESENT_REMOVED:
                        // Light the Green LED and Turn Off Buzzer - mDL Start
                        Reader.SignalEventEx(true, this.settings.puSoundSettings, this.settings.puLedSettings, Signal.START);

                        break;
                    case EventCode.DOC_REMOVED:
                        // The timer interval is 30000 ms from the designer until the settings
                        // dialog sets it from DisplayTimeout. A DisplayTimeout of 0 keeps the data
                        // on screen until the next document.
                        if (Properties.Settings.Default.DisplayTimeout > 0)
                        {
                            this.timerDisplayTimeout.Start();
                        }

                        // Turn off Green LED and Disable the Buzzer
                        Reader.SignalEventEx(true, this.settings.puSoundSettings, this.settings.puLedSettings, Signal.DOCUMENT_REMOVED);

                        // Any one of the three flags counts as success. foundQRCode alone does
                        // not.
                        if (!this.foundMDLData && !this.foundAAMVAData && !this.foundeDLData)
                        {
                            // Light the Red LED - Capture Successful Opposite
                            Reader.SignalEventEx(false, this.settings.puSoundSettings, this.settings.puLedSettings, Signal.CAPTURE_UN_SUCCESSFUL);
                        }
                        else
                        {
                            // Light the Green LED - Capture Successful
                            Reader.SignalEventEx(false, this.settings.puSoundSettings, this.settings.puLedSettings, Signal.CAPTURE_SUCCESSFUL);
                        }

                        // When several flags are set, mDL takes precedence over DL, and DL over
                        // eDL, for the status text.
                        if (this.foundMDLData)
                        {
                            this.pictureBoxStatus.Image = mDLCheck.Properties.Resources.driver_license;
                            this.labelStatus.Text = "Displaying mDL Data ...";
                        }
                        else if (this.foundAAMVAData)
                        {
                            this.pictureBoxStatus.Image = mDLCheck.Properties.Resources.driver_license;
                            this.labelStatus.Text = "Displaying DL Data ...";
                        }
                        else if (this.foundeDLData)
                        {
                            this.pictureBoxStatus.Image = mDLCheck.Properties.Resources.driver_license;
                            this.labelStatus.Text = "Displaying eDL Data ...";
                        }
                        else
                        {
                            this.pictureBoxStatus.Image = mDLCheck.Properties.Resources.invalid;
                            this.labelStatus.Text = "No Data";
                        }
                        Application.DoEvents();
                        break;
                    case EventCode.MDL_QRCODE_DISPLAY:
                        this.pictureBoxStatus.Image = mDLCheck.Properties.Resources.mobile_displaying_qr_code;
                        this.labelStatus.Text = "Waiting for mDL ...";

                        break;
                    case EventCode.MDL_NFC_ENGAGEMENT_ATTEMPT:
                        //  Update the Status Windows
                        this.labelStatus.Text = "Attempting mDL NFC Engagement ...";
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows an error helper on the UI thread
        /// </summary>
        /// <param name="errorCode">Error Code</param>
        /// <param name="errorMessage">Error Message</param>
        private void ErrorCallbackThreadHelper(ErrorCode errorCode, string errorMessage)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new ErrorDelegate(this.ErrorCallback), new object[] { errorCode, errorMessage });
            }
            else
            {
                this.ErrorCallback(errorCode, errorMessage);
            }

            // Force an Update of the User Interface
            Application.DoEvents();
        }

        /// <summary>
        /// Shows an error
        /// </summary>
        /// <param name="errorCode">Error Code</param>
        /// <param name="errorMessage">Error Message</param>
        private void ErrorCallback(ErrorCode errorCode, string errorMessage)
        {
            // Errors only replace the status while no DL or mDL data has been shown, so a late
            // error does not hide a successful read.
            if (!statusDisplayOverride && !this.foundAAMVAData && !this.foundMDLData)
            {
                this.labelStatus.Text = errorCode.ToString() + ": " + errorMessage;
            }
        }

        /// <summary>
        /// Clear all the data
        /// </summary>
        private void ClearData()
        {
            bool retainPhotoData = false;
            // InitData(false) has already reset every field and rebuilt the mDL rows, so
            // retainPhotoData only skips repeating that work below.
            if (this.foundAAMVAData)
            {
                // When AAMVA data was shown, reinitialise the lists for mDL data
                this.InitData(false);
                retainPhotoData = true;
            }

            this.foundMDLData = false;
            this.foundQRCode = false;
            this.foundAAMVAData = false;
            this.foundeDLData = false;
            
            this.tbCustomResponse.Text = "";

            // The per-item resets keep the existing rows and their order, so the indices used by
            // DataCallback stay valid.
            if (!retainPhotoData)
            {
                this.labelOver21.Text = "";
                this.labelDocNumberValue.Text = "";
                this.labelNameValue.Text = "";
                this.labelBirthDateValue.Text = "";
                this.labelIssueDataValue.Text = "";
                this.labelExpDateValue.Text = "";
                this.labelExpDateValue.ForeColor = SystemColors.HighlightText;
                this.pictureBoxPhoto.Image = mDLCheck.Properties.Resources.photo;
                this.pictureBoxSignature.Image = mDLCheck.Properties.Resources.photo;
                this.listViewDrivingPriviliges.Items.Clear();
                this.listViewEngagement.Items.Clear();

                foreach (ListViewItem item in this.listViewData.Items)
                {
                    item.SubItems[1].Text = "";
                    item.SubItems[2].Text = "Not Requested";
                    item.SubItems[1].ForeColor = SystemColors.HighlightText;
                }

                foreach (ListViewItem item in this.listViewAuthentication.Items)
                {
                    item.SubItems[2].Text = "Not Performed";
                }
            }

            // Rows are removed from the end backwards so the remaining indices stay valid while
            // deleting. This leaves the nine fixed rows that MDL_REQ_RESULTS counts on.
            if (this.listViewAuthentication.Items.Count > 9)
            {
                for (int end = this.listViewAuthentication.Items.Count - 1; end >= 9; end--)
                    this.listViewAuthentication.Items.RemoveAt(end);
            }
        }

        /// <summary>
        /// Initialise the data in the User List View
        /// </summary>
        /// <param name="isAAMVA">Initial for AAMVA or MDL window</param>
        private void InitData(bool isAAMVA)
        {
            // Only foundMDLData is reset here; the other found flags are reset by ClearData.
            this.foundMDLData = false;
            this.labelOver21.Text = "";
            this.labelDocNumberValue.Text = "";
            this.labelNameValue.Text = "";
            this.labelBirthDateValue.Text = "";
            this.labelIssueDataValue.Text = "";
            this.labelExpDateValue.Text = "";
            this.labelExpDateValue.ForeColor = SystemColors.HighlightText;
            this.pictureBoxPhoto.Image = mDLCheck.Properties.Resources.photo;
            this.pictureBoxSignature.Image = mDLCheck.Properties.Resources.photo;
            // Clearing the lists also removes the sample rows added in the designer.
            this.listViewData.Items.Clear();
            this.listViewDrivingPriviliges.Items.Clear();
            this.listViewAuthentication.Items.Clear();
            this.listViewEngagement.Items.Clear();

            // Rows 0 to 8 are the fixed authentication block. DataCallback writes Version to row
            // 0, Status to row 1 and the seven checks to rows 2 to 8. ClearData removes everything
            // from row 9 on.
            this.listViewAuthentication.Items.Add(new ListViewItem(new[] { "", "Version", "" }) { UseItemStyleForSubItems = false });
            this.listViewAuthentication.Items.Add(new ListViewItem(new[] { "", "Status", "" }) { UseItemStyleForSubItems = false });
            this.listViewAuthentication.Items.Add(new ListViewItem(new[] { "", "SignatureStatus", "Not Performed" }) { UseItemStyleForSubItems = false });
            this.listViewAuthentication.Items.Add(new ListViewItem(new[] { "", "SignerCertStatus", "Not Performed" }) { UseItemStyleForSubItems = false });
            this.listViewAuthentication.Items.Add(new ListViewItem(new[] { "", "DeviceAuthenticationStatus", "Not Performed" }) { UseItemStyleForSubItems = false });
            this.listViewAuthentication.Items.Add(new ListViewItem(new[] { "", "DataDigestCheck", "Not Performed" }) { UseItemStyleForSubItems = false });
            this.listViewAuthentication.Items.Add(new ListViewItem(new[] { "", "DocTypeCheck", "Not Performed" }) { UseItemStyleForSubItems = false });
            this.listViewAuthentication.Items.Add(new ListViewItem(new[] { "", "ValidityInfoCheck", "Not Performed" }) { UseItemStyleForSubItems = false });
            this.listViewAuthentication.Items.Add(new ListViewItem(new[] { "", "ReaderAuthenticationStatus", "Not Performed" }) { UseItemStyleForSubItems = false });

            // This order defines the row indices used in DataCallback, from 0 FamilyName to 32
            // AgeOverNNValue2. Change it only together with the MDL_DATA and MDL_AUTH_STATUS
            // cases. With isAAMVA true the data list stays empty, so the AAMVA items are the only
            // rows.
            if (!isAAMVA)
            {
                this.listViewData.Items.Add(new ListViewItem(new[] { "FamilyName", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "GivenName", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "BirthDate", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "IssueDate", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "ExpiryDate", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "IssuingCountry", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "IssuingAuthority", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "DocumentNumber", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "Photo", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "DrivingPrivileges", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "UnDistinguishedSign", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "AdminNumber", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "Sex", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "Height", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "Weight", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "EyeColor", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "HairColor", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "BirthPlace", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "ResidentAddress", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "PhotoCaptureDate", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "AgeInYears", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "AgeBirthYear", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "IssuingJurisdiction", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "Nationality", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "ResidentCity", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "ResidentState", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "ResidentPostalCode", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "ResidentCountry", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "FamilyNameNationalCharacter", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "GivenNameNationalCharacter", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "SignatureUsualMark", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "AgeOverNNValue1", "", "Not Requested" }) { UseItemStyleForSubItems = false });
                this.listViewData.Items.Add(new ListViewItem(new[] { "AgeOverNNValue2", "", "Not Requested" }) { UseItemStyleForSubItems = false });

                foreach (ListViewItem item in this.listViewData.Items)
                {
                    item.SubItems[1].ForeColor = SystemColors.HighlightText;
                }
            }
        }

        /// <summary>
        /// Helper function for GetMDLElementStatusString
        /// </summary>
        /// <param name="requested">Was the item requested</param>
        /// <param name="mDLElementStatus">Status of item</param>
        /// <param name="errorCode">Error Code</param>
        /// <returns>Description</returns>
        private string GetMDLElementStatusString(bool requested, eDV_mDLElementStatus mDLElementStatus, int? errorCode)
        {
            switch (mDLElementStatus)
            {
                case eDV_mDLElementStatus.STATUS_OK:
                    return "Success";
                case eDV_mDLElementStatus.STATUS_ERROR:
                    return "Error: " + (errorCode.HasValue ? errorCode.Value.ToString() : "");
                case eDV_mDLElementStatus.STATUS_NOT_PERFORMED:
                    return requested ? "No Response" : "Not Requested";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Helper function for GetMDLElementStatusString
        /// </summary>
        /// <param name="mDLElementStatus">Status of item</param>
        /// <returns>Description</returns>
        private string GetMDLCertCheckStatusString(eDV_CertCheckStatus mDLElementStatus)
        {
            switch (mDLElementStatus)
            {
                case eDV_CertCheckStatus.NOT_PERFORMED:
                    return "Not Performed";
                case eDV_CertCheckStatus.INVALID:
                    return "Invalid";
                case eDV_CertCheckStatus.VALID:
                    return "Valid";
                case eDV_CertCheckStatus.VALID_USING_REVOKED_CRL:
                    return "Valid with Revoked Cert";
                case eDV_CertCheckStatus.NO_DSC_FOR_DOCSIGNER:
                    return "No DSC Loaded";
                case eDV_CertCheckStatus.NO_MATCHING_CSC_FOR_DSC:
                    return "No CSC Loaded";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Helper function for GetMDLElementStatusString
        /// </summary>
        /// <param name="mDLElementStatus">Status of item</param>
        /// <returns>Description</returns>
        private string GetMDLAuthStatusString(eDV_mDLAuthStatus mDLElementStatus)
        {
            switch (mDLElementStatus)
            {
                case eDV_mDLAuthStatus.FAILED:
                    return "Failed";
                case eDV_mDLAuthStatus.NOT_PERFORMED:
                    return "Not Performed";
                case eDV_mDLAuthStatus.PASSED:
                    return "Success";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Returns string description for eDV_mDLDeviceAuthType
        /// </summary>
        /// <param name="mDLAuthType">Device Authentication Type</param>
        /// <returns>Description</returns>
        private string GetMDLDeviceAuthTypeString(eDV_mDLDeviceAuthType mDLAuthType)
        {
            switch (mDLAuthType)
            {
                case eDV_mDLDeviceAuthType.ECDSA:
                    return "ECDSA";
                case eDV_mDLDeviceAuthType.EDDSA:
                    return "EdDSA";
                case eDV_mDLDeviceAuthType.MAC:
                    return "MAC";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Returns string description for eDV_RequestAgeOverNNResult
        /// </summary>
        /// <param name="mDLResult">Age result</param>
        /// <returns>Description</returns>
        private string GetMDLRequestAgeOverNNResultString(eDV_RequestAgeOverNNResult mDLResult)
        {
            switch (mDLResult)
            {
                case eDV_RequestAgeOverNNResult.AGEOVER_NOT_REQUESTED:
                    return "Not Requested";
                case eDV_RequestAgeOverNNResult.AGEOVER_NONE:
                    return "None";
                case eDV_RequestAgeOverNNResult.AGEOVER_FALSE:
                    return "False";
                case eDV_RequestAgeOverNNResult.AGEOVER_TRUE:
                    return "True";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Gets a Hex string from a byte array
        /// </summary>
        /// <param name="bytes">Byte Array to convert to string</param>
        /// <param name="bytesLength">Length of byte array to process</param>
        /// <param name="showAsASCII">Show as Hex or ASCII</param>
        /// <returns>Formatted hex or ascii string</returns>
        private string GetHexStringFromBytes(byte[] bytes, int bytesLength, bool showAsASCII)
        {
            string result = string.Empty;

            if (showAsASCII)
            {
                for (int Loop = 0; Loop < bytesLength; Loop++)
                {
                   // && binds tighter than ||, so a byte is kept when it is printable (32 to 126)
                   // or is LF or CR, and every other byte becomes '.'.
                   if (bytes[Loop] > 31 && bytes[Loop] < 127 || (bytes[Loop] == 10 || bytes[Loop] == 13))
                      result += ((char)bytes[Loop]).ToString();
                   else
                      result += ".";
                }
            } 
            else
            {
               for (int Loop = 0; Loop < bytesLength; Loop++)
               {
                  // Hex output separates bytes with single spaces and has no trailing space. For
                  // example, {0x01, 0xAB} gives "01 AB" and a length of 0 gives an empty string.
                  if (result != "")
                     result += " ";

                  result += (bytes[Loop].ToString("X2"));
               }
            }

            return result;
        }

        /// <summary>
        /// Shutdown is attempted on every close. A missing native library is ignored so the window
        /// can still close, but any other exception propagates.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                Reader.Shutdown();
            }
            catch (DllNotFoundException)
            {

            }
            
        }

        /// <summary>
        /// Convert raw bytes to bitmap
        /// </summary>
        /// <param name="inputBuffer">Bitmap as a byte array</param>
        /// <returns>Converted Bitmap</returns>
        private static Bitmap ConvertBitmap(byte[] inputBuffer)
        {
            try
            {
                // The stream is not disposed because a GDI+ Bitmap built from a stream needs that
                // stream to stay open for as long as the bitmap is used.
                var imageStream = new System.IO.MemoryStream();
                imageStream.Write(inputBuffer, 0, inputBuffer.Length);
                imageStream.Seek(0, System.IO.SeekOrigin.Begin);

                var bitmap = new Bitmap(imageStream);
                // Under Mono, libgdiplus gives back an unusable bitmap for JPEG 2000 data instead of
                // throwing; reading its size throws, so the conversion below still runs.
                _ = bitmap.Size;
                return bitmap;
            }
            catch (Exception)
            {
                // Try to see if it's JPX and convert it
                byte[] jpegBytes = null;
                // When GDI+ cannot decode the bytes, they are handed to the SDK as JPEG 2000 for
                // conversion to a format GDI+ can read.
                MMM.Readers.Modules.Imaging.ConvertFormat(ImageFormats.EDV_IMGFMT_JP2, inputBuffer, out jpegBytes);

                if (jpegBytes != null)
                {
                    try
                    {
                        var imageStream = new System.IO.MemoryStream();
                        imageStream.Write(jpegBytes, 0, jpegBytes.Length);
                        imageStream.Seek(0, System.IO.SeekOrigin.Begin);

                        return new Bitmap(imageStream);
                    }
                    catch (Exception exc)
                    {
                        MessageBox.Show(exc.ToString());
                    }
                }
            }

            // A null result leaves the PictureBox empty, with no placeholder image, because the
            // callers assign it directly.
            return null;
        }

        private void pictureBoxSettings_Click(object sender, EventArgs e)
        {
            // this.settings goes to the dialog by ref, and settingsInitial is its baseline for the
            // request-all option.
            FormSettings settingsform = new FormSettings(ref this.settings, this.settingsInitial);
            if (settingsform.ShowDialog(this) == DialogResult.OK)
            {
                this.timerDisplayTimeout.Stop();
                if (Properties.Settings.Default.DisplayTimeout > 0)
                {
                    // DisplayTimeout is in seconds, so 15 gives 15000 ms. A value of 0 keeps the
                    // previous interval, but DOC_REMOVED then never starts the timer.
                    this.timerDisplayTimeout.Interval = Properties.Settings.Default.DisplayTimeout * 1000;
                }


                // Rebuilding the lists after OK brings back the 33 mDL rows, even if AAMVA rows
                // were showing.
                this.InitData(false);
            }

            // A dialog shown with ShowDialog is only hidden when it closes, so it is disposed here
            // rather than left to the finalizer at exit.
            settingsform.Dispose();
        }

        private void listViewDrivingPriviliges_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void timerDisplayTimeout_Tick(object sender, EventArgs e)
        {
            this.ClearData();
        }

        private void listViewEngagement_DoubleClick(object sender, EventArgs e)
        {
            // The engagement list keeps its value in the third column, and the data list in the
            // second.
            if (listViewEngagement.SelectedItems.Count > 0 && !string.IsNullOrEmpty(listViewEngagement.SelectedItems[0].SubItems[2].Text))
            {
                // Show value
                FormDisplayValue formDisplayValue = new FormDisplayValue(listViewEngagement.SelectedItems[0].SubItems[2].Text, false, false);
                formDisplayValue.ShowDialog();
            }
        }

        private void listViewData_DoubleClick(object sender, EventArgs e)
        {
            if (listViewData.SelectedItems.Count > 0 && !string.IsNullOrEmpty(listViewData.SelectedItems[0].SubItems[1].Text))
            {
                // Show value
                FormDisplayValue formDisplayValue = new FormDisplayValue(listViewData.SelectedItems[0].SubItems[1].Text, false, false);
                formDisplayValue.ShowDialog();
            }
        }

        private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 4 is the Custom Response tab, from the order the tabs are added in
            // InitializeComponent.
            if (tabControl1.SelectedIndex == 4)
            {
                tbCustomResponse.Focus();
                tbCustomResponse.SelectAll();
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem(new System.Windows.Forms.ListViewItem.ListViewSubItem[] {
                new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "Family Name"),
                new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "Doe", System.Drawing.SystemColors.HighlightText, System.Drawing.Color.FromArgb(20, 21, 52), new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)))),
                new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "Success")}, -1);
            System.Windows.Forms.ListViewItem listViewItem2 = new System.Windows.Forms.ListViewItem(new string[] {
                "C",
                "01-04-2023",
                "01-01-2024"}, -1);
            System.Windows.Forms.ListViewItem listViewItem3 = new System.Windows.Forms.ListViewItem(new System.Windows.Forms.ListViewItem.ListViewSubItem[] {
                new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "Family Name"),
                new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "Doe", System.Drawing.SystemColors.HighlightText, System.Drawing.Color.FromArgb(20, 21, 52), new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)))),
                new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "Success")}, -1);
            System.Windows.Forms.ListViewItem listViewItem4 = new System.Windows.Forms.ListViewItem(new System.Windows.Forms.ListViewItem.ListViewSubItem[] {
                new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "Family Name"),
                new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "Doe", System.Drawing.SystemColors.HighlightText, System.Drawing.Color.FromArgb(20, 21, 52), new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)))),
                new System.Windows.Forms.ListViewItem.ListViewSubItem(null, "Success")}, -1);
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.label2 = new System.Windows.Forms.Label();
            this.labelName = new System.Windows.Forms.Label();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.labelStatus = new System.Windows.Forms.Label();
            this.pictureBoxStatus = new System.Windows.Forms.PictureBox();
            this.pictureBoxSettings = new System.Windows.Forms.PictureBox();
            this.labelOver21 = new System.Windows.Forms.Label();
            this.labelSignature = new System.Windows.Forms.Label();
            this.labelPhoto = new System.Windows.Forms.Label();
            this.pictureBoxSignature = new System.Windows.Forms.PictureBox();
            this.labelDocNumberValue = new System.Windows.Forms.Label();
            this.labelExpDateValue = new System.Windows.Forms.Label();
            this.labelIssueDataValue = new System.Windows.Forms.Label();
            this.labelBirthDateValue = new System.Windows.Forms.Label();
            this.labelDocNumber = new System.Windows.Forms.Label();
            this.labelExpDate = new System.Windows.Forms.Label();
            this.labelIssueDate = new System.Windows.Forms.Label();
            this.labelBirthDate = new System.Windows.Forms.Label();
            this.pictureBoxPhoto = new System.Windows.Forms.PictureBox();
            this.labelNameValue = new System.Windows.Forms.Label();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPageDataItems = new System.Windows.Forms.TabPage();
            this.listViewData = new System.Windows.Forms.ListView();
            this.chName = new System.Windows.Forms.ColumnHeader();
            this.chValue = new System.Windows.Forms.ColumnHeader();
            this.chStatus = new System.Windows.Forms.ColumnHeader();
            this.tabPageDrivingPriv = new System.Windows.Forms.TabPage();
            this.listViewDrivingPriviliges = new System.Windows.Forms.ListView();
            this.cpDPCategory = new System.Windows.Forms.ColumnHeader();
            this.chDPIssue = new System.Windows.Forms.ColumnHeader();
            this.chDPExpiry = new System.Windows.Forms.ColumnHeader();
            this.chCodes = new System.Windows.Forms.ColumnHeader();
            this.tabPageAuthentication = new System.Windows.Forms.TabPage();
            this.listViewAuthentication = new System.Windows.Forms.ListView();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.tabPageEngagement = new System.Windows.Forms.TabPage();
            this.listViewEngagement = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.tabPageCustom = new System.Windows.Forms.TabPage();
            this.tbCustomResponse = new System.Windows.Forms.TextBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.timerDisplayTimeout = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxStatus)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxSettings)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxSignature)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPhoto)).BeginInit();
            this.tabControl1.SuspendLayout();
            this.tabPageDataItems.SuspendLayout();
            this.tabPageDrivingPriv.SuspendLayout();
            this.tabPageAuthentication.SuspendLayout();
            this.tabPageEngagement.SuspendLayout();
            this.tabPageCustom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.SuspendLayout();
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Arial", 20.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = System.Drawing.SystemColors.MenuHighlight;
            this.label2.Location = new System.Drawing.Point(-192, 31);
            this.label2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(183, 74);
            this.label2.TabIndex = 2;
            this.label2.Text = "Waiting for mDL";
            // 
            // labelName
            // 
            this.labelName.AutoSize = true;
            this.labelName.BackColor = System.Drawing.Color.Transparent;
            this.labelName.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelName.ForeColor = System.Drawing.Color.FromArgb(4, 179, 220);
            this.labelName.Location = new System.Drawing.Point(304, 30);
            this.labelName.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelName.Name = "labelName";
            this.labelName.Size = new System.Drawing.Size(63, 24);
            this.labelName.TabIndex = 1;
            this.labelName.Text = "Name";
            // 
            // splitContainer1
            // 
            this.splitContainer1.BackColor = System.Drawing.Color.FromArgb(20, 21, 52);
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 66);
            this.splitContainer1.Margin = new System.Windows.Forms.Padding(4);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.BackColor = System.Drawing.Color.Transparent;
            this.splitContainer1.Panel1.BackgroundImage = mDLCheck.Properties.Resources.blue_background;
            this.splitContainer1.Panel1.Controls.Add(this.labelStatus);
            this.splitContainer1.Panel1.Controls.Add(this.pictureBoxStatus);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.BackColor = System.Drawing.Color.Transparent;
            this.splitContainer1.Panel2.BackgroundImage = mDLCheck.Properties.Resources.blue_background;
            this.splitContainer1.Panel2.Controls.Add(this.pictureBoxSettings);
            this.splitContainer1.Panel2.Controls.Add(this.labelOver21);
            this.splitContainer1.Panel2.Controls.Add(this.labelSignature);
            this.splitContainer1.Panel2.Controls.Add(this.labelPhoto);
            this.splitContainer1.Panel2.Controls.Add(this.pictureBoxSignature);
            this.splitContainer1.Panel2.Controls.Add(this.labelDocNumberValue);
            this.splitContainer1.Panel2.Controls.Add(this.labelExpDateValue);
            this.splitContainer1.Panel2.Controls.Add(this.labelIssueDataValue);
            this.splitContainer1.Panel2.Controls.Add(this.labelBirthDateValue);
            this.splitContainer1.Panel2.Controls.Add(this.labelDocNumber);
            this.splitContainer1.Panel2.Controls.Add(this.labelExpDate);
            this.splitContainer1.Panel2.Controls.Add(this.labelIssueDate);
            this.splitContainer1.Panel2.Controls.Add(this.labelBirthDate);
            this.splitContainer1.Panel2.Controls.Add(this.pictureBoxPhoto);
            this.splitContainer1.Panel2.Controls.Add(this.labelNameValue);
            this.splitContainer1.Panel2.Controls.Add(this.label2);
            this.splitContainer1.Panel2.Controls.Add(this.labelName);
            this.splitContainer1.Panel2.Controls.Add(this.tabControl1);
            this.splitContainer1.Size = new System.Drawing.Size(1708, 926);
            this.splitContainer1.SplitterDistance = 705;
            this.splitContainer1.SplitterWidth = 1;
            this.splitContainer1.TabIndex = 4;
            // 
            // labelStatus
            // 
            this.labelStatus.BackColor = System.Drawing.Color.Transparent;
            this.labelStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelStatus.Font = new System.Drawing.Font("Arial", 26.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelStatus.ForeColor = System.Drawing.Color.FromArgb(4, 179, 220);
            this.labelStatus.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.labelStatus.Location = new System.Drawing.Point(0, 0);
            this.labelStatus.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(705, 405);
            this.labelStatus.TabIndex = 2;
            this.labelStatus.Text = "Initializing ...";
            this.labelStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pictureBoxStatus
            // 
            this.pictureBoxStatus.BackColor = System.Drawing.Color.Transparent;
            this.pictureBoxStatus.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pictureBoxStatus.Image = mDLCheck.Properties.Resources.mobile_displaying_qr_code;
            this.pictureBoxStatus.Location = new System.Drawing.Point(0, 405);
            this.pictureBoxStatus.Margin = new System.Windows.Forms.Padding(4);
            this.pictureBoxStatus.Name = "pictureBoxStatus";
            this.pictureBoxStatus.Size = new System.Drawing.Size(705, 521);
            this.pictureBoxStatus.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxStatus.TabIndex = 0;
            this.pictureBoxStatus.TabStop = false;
            // 
            // pictureBoxSettings
            // 
            this.pictureBoxSettings.BackColor = System.Drawing.Color.Transparent;
            this.pictureBoxSettings.Image = mDLCheck.Properties.Resources.cog1;
            this.pictureBoxSettings.Location = new System.Drawing.Point(895, 4);
            this.pictureBoxSettings.Margin = new System.Windows.Forms.Padding(4);
            this.pictureBoxSettings.Name = "pictureBoxSettings";
            this.pictureBoxSettings.Size = new System.Drawing.Size(107, 98);
            this.pictureBoxSettings.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBoxSettings.TabIndex = 18;
            this.pictureBoxSettings.TabStop = false;
            this.pictureBoxSettings.Click += new System.EventHandler(this.pictureBoxSettings_Click);
            // 
            // labelOver21
            // 
            this.labelOver21.AutoSize = true;
            this.labelOver21.BackColor = System.Drawing.Color.Transparent;
            this.labelOver21.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelOver21.ForeColor = System.Drawing.Color.FromArgb(4, 179, 220);
            this.labelOver21.Location = new System.Drawing.Point(181, 30);
            this.labelOver21.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelOver21.Name = "labelOver21";
            this.labelOver21.Size = new System.Drawing.Size(84, 24);
            this.labelOver21.TabIndex = 22;
            this.labelOver21.Text = "Over 21";
            // 
            // labelSignature
            // 
            this.labelSignature.AutoSize = true;
            this.labelSignature.BackColor = System.Drawing.Color.Transparent;
            this.labelSignature.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelSignature.ForeColor = System.Drawing.Color.FromArgb(4, 179, 220);
            this.labelSignature.Location = new System.Drawing.Point(28, 306);
            this.labelSignature.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelSignature.Name = "labelSignature";
            this.labelSignature.Size = new System.Drawing.Size(101, 24);
            this.labelSignature.TabIndex = 17;
            this.labelSignature.Text = "Signature";
            // 
            // labelPhoto
            // 
            this.labelPhoto.AutoSize = true;
            this.labelPhoto.BackColor = System.Drawing.Color.Transparent;
            this.labelPhoto.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelPhoto.ForeColor = System.Drawing.Color.FromArgb(4, 179, 220);
            this.labelPhoto.Location = new System.Drawing.Point(28, 30);
            this.labelPhoto.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelPhoto.Name = "labelPhoto";
            this.labelPhoto.Size = new System.Drawing.Size(66, 24);
            this.labelPhoto.TabIndex = 16;
            this.labelPhoto.Text = "Photo";
            // 
            // pictureBoxSignature
            // 
            this.pictureBoxSignature.BackColor = System.Drawing.SystemColors.Desktop;
            this.pictureBoxSignature.Image = mDLCheck.Properties.Resources.photo;
            this.pictureBoxSignature.Location = new System.Drawing.Point(33, 335);
            this.pictureBoxSignature.Margin = new System.Windows.Forms.Padding(4);
            this.pictureBoxSignature.Name = "pictureBoxSignature";
            this.pictureBoxSignature.Size = new System.Drawing.Size(237, 73);
            this.pictureBoxSignature.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxSignature.TabIndex = 15;
            this.pictureBoxSignature.TabStop = false;
            // 
            // labelDocNumberValue
            // 
            this.labelDocNumberValue.AutoSize = true;
            this.labelDocNumberValue.BackColor = System.Drawing.Color.Transparent;
            this.labelDocNumberValue.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelDocNumberValue.ForeColor = System.Drawing.SystemColors.HighlightText;
            this.labelDocNumberValue.Location = new System.Drawing.Point(449, 207);
            this.labelDocNumberValue.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelDocNumberValue.Name = "labelDocNumberValue";
            this.labelDocNumberValue.Size = new System.Drawing.Size(120, 24);
            this.labelDocNumberValue.TabIndex = 14;
            this.labelDocNumberValue.Text = "1234567890";
            // 
            // labelExpDateValue
            // 
            this.labelExpDateValue.AutoSize = true;
            this.labelExpDateValue.BackColor = System.Drawing.Color.Transparent;
            this.labelExpDateValue.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelExpDateValue.ForeColor = System.Drawing.SystemColors.HighlightText;
            this.labelExpDateValue.Location = new System.Drawing.Point(449, 162);
            this.labelExpDateValue.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelExpDateValue.Name = "labelExpDateValue";
            this.labelExpDateValue.Size = new System.Drawing.Size(112, 24);
            this.labelExpDateValue.TabIndex = 13;
            this.labelExpDateValue.Text = "01-01-2033";
            // 
            // labelIssueDataValue
            // 
            this.labelIssueDataValue.AutoSize = true;
            this.labelIssueDataValue.BackColor = System.Drawing.Color.Transparent;
            this.labelIssueDataValue.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelIssueDataValue.ForeColor = System.Drawing.SystemColors.HighlightText;
            this.labelIssueDataValue.Location = new System.Drawing.Point(449, 118);
            this.labelIssueDataValue.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelIssueDataValue.Name = "labelIssueDataValue";
            this.labelIssueDataValue.Size = new System.Drawing.Size(112, 24);
            this.labelIssueDataValue.TabIndex = 12;
            this.labelIssueDataValue.Text = "01-01-2023";
            // 
            // labelBirthDateValue
            // 
            this.labelBirthDateValue.AutoSize = true;
            this.labelBirthDateValue.BackColor = System.Drawing.Color.Transparent;
            this.labelBirthDateValue.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelBirthDateValue.ForeColor = System.Drawing.SystemColors.HighlightText;
            this.labelBirthDateValue.Location = new System.Drawing.Point(449, 74);
            this.labelBirthDateValue.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelBirthDateValue.Name = "labelBirthDateValue";
            this.labelBirthDateValue.Size = new System.Drawing.Size(112, 24);
            this.labelBirthDateValue.TabIndex = 11;
            this.labelBirthDateValue.Text = "01-01-1977";
            // 
            // labelDocNumber
            // 
            this.labelDocNumber.AutoSize = true;
            this.labelDocNumber.BackColor = System.Drawing.Color.Transparent;
            this.labelDocNumber.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelDocNumber.ForeColor = System.Drawing.Color.FromArgb(4, 179, 220);
            this.labelDocNumber.Location = new System.Drawing.Point(304, 207);
            this.labelDocNumber.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelDocNumber.Name = "labelDocNumber";
            this.labelDocNumber.Size = new System.Drawing.Size(121, 24);
            this.labelDocNumber.TabIndex = 9;
            this.labelDocNumber.Text = "DocNumber";
            // 
            // labelExpDate
            // 
            this.labelExpDate.AutoSize = true;
            this.labelExpDate.BackColor = System.Drawing.Color.Transparent;
            this.labelExpDate.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelExpDate.ForeColor = System.Drawing.Color.FromArgb(4, 179, 220);
            this.labelExpDate.Location = new System.Drawing.Point(304, 162);
            this.labelExpDate.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelExpDate.Name = "labelExpDate";
            this.labelExpDate.Size = new System.Drawing.Size(106, 24);
            this.labelExpDate.TabIndex = 8;
            this.labelExpDate.Text = "Expiration";
            // 
            // labelIssueDate
            // 
            this.labelIssueDate.AutoSize = true;
            this.labelIssueDate.BackColor = System.Drawing.Color.Transparent;
            this.labelIssueDate.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelIssueDate.ForeColor = System.Drawing.Color.FromArgb(4, 179, 220);
            this.labelIssueDate.Location = new System.Drawing.Point(304, 118);
            this.labelIssueDate.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelIssueDate.Name = "labelIssueDate";
            this.labelIssueDate.Size = new System.Drawing.Size(109, 24);
            this.labelIssueDate.TabIndex = 7;
            this.labelIssueDate.Text = "Issue Date";
            // 
            // labelBirthDate
            // 
            this.labelBirthDate.AutoSize = true;
            this.labelBirthDate.BackColor = System.Drawing.Color.Transparent;
            this.labelBirthDate.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelBirthDate.ForeColor = System.Drawing.Color.FromArgb(4, 179, 220);
            this.labelBirthDate.Location = new System.Drawing.Point(304, 74);
            this.labelBirthDate.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelBirthDate.Name = "labelBirthDate";
            this.labelBirthDate.Size = new System.Drawing.Size(105, 24);
            this.labelBirthDate.TabIndex = 6;
            this.labelBirthDate.Text = "Birth Date";
            // 
            // pictureBoxPhoto
            // 
            this.pictureBoxPhoto.BackColor = System.Drawing.SystemColors.Desktop;
            this.pictureBoxPhoto.Image = mDLCheck.Properties.Resources.photo;
            this.pictureBoxPhoto.Location = new System.Drawing.Point(33, 59);
            this.pictureBoxPhoto.Margin = new System.Windows.Forms.Padding(4);
            this.pictureBoxPhoto.Name = "pictureBoxPhoto";
            this.pictureBoxPhoto.Size = new System.Drawing.Size(237, 239);
            this.pictureBoxPhoto.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBoxPhoto.TabIndex = 4;
            this.pictureBoxPhoto.TabStop = false;
            // 
            // labelNameValue
            // 
            this.labelNameValue.AutoSize = true;
            this.labelNameValue.BackColor = System.Drawing.Color.Transparent;
            this.labelNameValue.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelNameValue.ForeColor = System.Drawing.SystemColors.HighlightText;
            this.labelNameValue.Location = new System.Drawing.Point(449, 30);
            this.labelNameValue.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelNameValue.Name = "labelNameValue";
            this.labelNameValue.Size = new System.Drawing.Size(100, 24);
            this.labelNameValue.TabIndex = 3;
            this.labelNameValue.Text = "John Doe";
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPageDataItems);
            this.tabControl1.Controls.Add(this.tabPageDrivingPriv);
            this.tabControl1.Controls.Add(this.tabPageAuthentication);
            this.tabControl1.Controls.Add(this.tabPageEngagement);
            this.tabControl1.Controls.Add(this.tabPageCustom);
            this.tabControl1.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tabControl1.Location = new System.Drawing.Point(20, 415);
            this.tabControl1.Margin = new System.Windows.Forms.Padding(4);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(981, 511);
            this.tabControl1.TabIndex = 23;
            this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.tabControl1_SelectedIndexChanged);
            // 
            // tabPageDataItems
            // 
            this.tabPageDataItems.Controls.Add(this.listViewData);
            this.tabPageDataItems.ForeColor = System.Drawing.Color.Cyan;
            this.tabPageDataItems.Location = new System.Drawing.Point(4, 33);
            this.tabPageDataItems.Margin = new System.Windows.Forms.Padding(4);
            this.tabPageDataItems.Name = "tabPageDataItems";
            this.tabPageDataItems.Padding = new System.Windows.Forms.Padding(4);
            this.tabPageDataItems.Size = new System.Drawing.Size(973, 474);
            this.tabPageDataItems.TabIndex = 0;
            this.tabPageDataItems.Text = "Data Items";
            this.tabPageDataItems.UseVisualStyleBackColor = true;
            // 
            // listViewData
            // 
            this.listViewData.BackColor = System.Drawing.Color.FromArgb(20, 21, 52);
            this.listViewData.BackgroundImage = mDLCheck.Properties.Resources.blue_background;
            this.listViewData.BackgroundImageTiled = true;
            this.listViewData.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listViewData.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                this.chName,
                this.chValue,
                this.chStatus});
            this.listViewData.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.listViewData.ForeColor = System.Drawing.Color.FromArgb(4, 179, 220);
            this.listViewData.FullRowSelect = true;
            this.listViewData.HideSelection = false;
            this.listViewData.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
                listViewItem1});
            this.listViewData.Location = new System.Drawing.Point(-5, 0);
            this.listViewData.Margin = new System.Windows.Forms.Padding(4);
            this.listViewData.Name = "listViewData";
            this.listViewData.Size = new System.Drawing.Size(952, 471);
            this.listViewData.TabIndex = 5;
            this.listViewData.UseCompatibleStateImageBehavior = false;
            this.listViewData.View = System.Windows.Forms.View.Details;
            this.listViewData.DoubleClick += new System.EventHandler(this.listViewData_DoubleClick);
            // 
            // chName
            // 
            this.chName.Text = "Field";
            this.chName.Width = 200;
            // 
            // chValue
            // 
            this.chValue.Text = "Value";
            this.chValue.Width = 250;
            // 
            // chStatus
            // 
            this.chStatus.Text = "Status";
            this.chStatus.Width = 150;
            // 
            // tabPageDrivingPriv
            // 
            this.tabPageDrivingPriv.Controls.Add(this.listViewDrivingPriviliges);
            this.tabPageDrivingPriv.Location = new System.Drawing.Point(4, 33);
            this.tabPageDrivingPriv.Margin = new System.Windows.Forms.Padding(4);
            this.tabPageDrivingPriv.Name = "tabPageDrivingPriv";
            this.tabPageDrivingPriv.Size = new System.Drawing.Size(973, 474);
            this.tabPageDrivingPriv.TabIndex = 3;
            this.tabPageDrivingPriv.Text = "Driving Privileges";
            this.tabPageDrivingPriv.UseVisualStyleBackColor = true;
            // 
            // listViewDrivingPriviliges
            // 
            this.listViewDrivingPriviliges.BackColor = System.Drawing.Color.FromArgb(20, 21, 52);
            this.listViewDrivingPriviliges.BackgroundImage = mDLCheck.Properties.Resources.blue_background;
            this.listViewDrivingPriviliges.BackgroundImageTiled = true;
            this.listViewDrivingPriviliges.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listViewDrivingPriviliges.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                this.cpDPCategory,
                this.chDPIssue,
                this.chDPExpiry,
                this.chCodes});
            this.listViewDrivingPriviliges.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.listViewDrivingPriviliges.ForeColor = System.Drawing.Color.FromArgb(4, 179, 220);
            this.listViewDrivingPriviliges.FullRowSelect = true;
            this.listViewDrivingPriviliges.HideSelection = false;
            this.listViewDrivingPriviliges.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
                listViewItem2});
            this.listViewDrivingPriviliges.Location = new System.Drawing.Point(-5, 0);
            this.listViewDrivingPriviliges.Margin = new System.Windows.Forms.Padding(4);
            this.listViewDrivingPriviliges.Name = "listViewDrivingPriviliges";
            this.listViewDrivingPriviliges.Size = new System.Drawing.Size(952, 471);
            this.listViewDrivingPriviliges.TabIndex = 19;
            this.listViewDrivingPriviliges.UseCompatibleStateImageBehavior = false;
            this.listViewDrivingPriviliges.View = System.Windows.Forms.View.Details;
            this.listViewDrivingPriviliges.SelectedIndexChanged += new System.EventHandler(this.listViewDrivingPriviliges_SelectedIndexChanged);
            // 
            // cpDPCategory
            // 
            this.cpDPCategory.Text = "Category";
            this.cpDPCategory.Width = 100;
            // 
            // chDPIssue
            // 
            this.chDPIssue.Text = "Issue Date";
            this.chDPIssue.Width = 100;
            // 
            // chDPExpiry
            // 
            this.chDPExpiry.Text = "Expiry Date";
            this.chDPExpiry.Width = 100;
            // 
            // chCodes
            // 
            this.chCodes.Text = "Codes";
            this.chCodes.Width = 128;
            // 
            // tabPageAuthentication
            // 
            this.tabPageAuthentication.Controls.Add(this.listViewAuthentication);
            this.tabPageAuthentication.ForeColor = System.Drawing.Color.Cyan;
            this.tabPageAuthentication.Location = new System.Drawing.Point(4, 33);
            this.tabPageAuthentication.Margin = new System.Windows.Forms.Padding(4);
            this.tabPageAuthentication.Name = "tabPageAuthentication";
            this.tabPageAuthentication.Size = new System.Drawing.Size(973, 474);
            this.tabPageAuthentication.TabIndex = 2;
            this.tabPageAuthentication.Text = "Authentication";
            this.tabPageAuthentication.UseVisualStyleBackColor = true;
            // 
            // listViewAuthentication
            // 
            this.listViewAuthentication.BackColor = System.Drawing.Color.FromArgb(20, 21, 52);
            this.listViewAuthentication.BackgroundImage = mDLCheck.Properties.Resources.blue_background;
            this.listViewAuthentication.BackgroundImageTiled = true;
            this.listViewAuthentication.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listViewAuthentication.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                this.columnHeader4,
                this.columnHeader5,
                this.columnHeader6});
            this.listViewAuthentication.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.listViewAuthentication.ForeColor = System.Drawing.Color.FromArgb(4, 179, 220);
            this.listViewAuthentication.FullRowSelect = true;
            this.listViewAuthentication.HideSelection = false;
            this.listViewAuthentication.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
                listViewItem3});
            this.listViewAuthentication.Location = new System.Drawing.Point(-5, 0);
            this.listViewAuthentication.Margin = new System.Windows.Forms.Padding(4);
            this.listViewAuthentication.Name = "listViewAuthentication";
            this.listViewAuthentication.Size = new System.Drawing.Size(952, 471);
            this.listViewAuthentication.TabIndex = 6;
            this.listViewAuthentication.UseCompatibleStateImageBehavior = false;
            this.listViewAuthentication.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "DocType";
            this.columnHeader4.Width = 200;
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Value";
            this.columnHeader5.Width = 250;
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "Status";
            this.columnHeader6.Width = 150;
            // 
            // tabPageEngagement
            // 
            this.tabPageEngagement.Controls.Add(this.listViewEngagement);
            this.tabPageEngagement.ForeColor = System.Drawing.Color.Cyan;
            this.tabPageEngagement.Location = new System.Drawing.Point(4, 33);
            this.tabPageEngagement.Margin = new System.Windows.Forms.Padding(4);
            this.tabPageEngagement.Name = "tabPageEngagement";
            this.tabPageEngagement.Padding = new System.Windows.Forms.Padding(4);
            this.tabPageEngagement.Size = new System.Drawing.Size(973, 474);
            this.tabPageEngagement.TabIndex = 1;
            this.tabPageEngagement.Text = "Engagement";
            this.tabPageEngagement.UseVisualStyleBackColor = true;
            // 
            // listViewEngagement
            // 
            this.listViewEngagement.BackColor = System.Drawing.Color.FromArgb(20, 21, 52);
            this.listViewEngagement.BackgroundImage = mDLCheck.Properties.Resources.blue_background;
            this.listViewEngagement.BackgroundImageTiled = true;
            this.listViewEngagement.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listViewEngagement.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                this.columnHeader1,
                this.columnHeader2,
                this.columnHeader3});
            this.listViewEngagement.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.listViewEngagement.ForeColor = System.Drawing.Color.FromArgb(4, 179, 220);
            this.listViewEngagement.FullRowSelect = true;
            this.listViewEngagement.HideSelection = false;
            this.listViewEngagement.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
                listViewItem4});
            this.listViewEngagement.Location = new System.Drawing.Point(-5, 0);
            this.listViewEngagement.Margin = new System.Windows.Forms.Padding(4);
            this.listViewEngagement.Name = "listViewEngagement";
            this.listViewEngagement.Size = new System.Drawing.Size(952, 471);
            this.listViewEngagement.TabIndex = 6;
            this.listViewEngagement.UseCompatibleStateImageBehavior = false;
            this.listViewEngagement.View = System.Windows.Forms.View.Details;
            this.listViewEngagement.DoubleClick += new System.EventHandler(this.listViewEngagement_DoubleClick);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Source";
            this.columnHeader1.Width = 70;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Item";
            this.columnHeader2.Width = 250;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Value";
            this.columnHeader3.Width = 400;
            // 
            // tabPageCustom
            // 
            this.tabPageCustom.BackgroundImage = mDLCheck.Properties.Resources.blue_background;
            this.tabPageCustom.Controls.Add(this.tbCustomResponse);
            this.tabPageCustom.Location = new System.Drawing.Point(4, 33);
            this.tabPageCustom.Margin = new System.Windows.Forms.Padding(4);
            this.tabPageCustom.Name = "tabPageCustom";
            this.tabPageCustom.Padding = new System.Windows.Forms.Padding(4);
            this.tabPageCustom.Size = new System.Drawing.Size(973, 474);
            this.tabPageCustom.TabIndex = 4;
            this.tabPageCustom.Text = "Custom Response";
            this.tabPageCustom.UseVisualStyleBackColor = true;
            // 
            // tbCustomResponse
            // 
            this.tbCustomResponse.Location = new System.Drawing.Point(8, 7);
            this.tbCustomResponse.Margin = new System.Windows.Forms.Padding(4);
            this.tbCustomResponse.Multiline = true;
            this.tbCustomResponse.Name = "tbCustomResponse";
            this.tbCustomResponse.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbCustomResponse.Size = new System.Drawing.Size(951, 453);
            this.tbCustomResponse.TabIndex = 0;
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.Timer1_Tick);
            // 
            // pictureBox2
            // 
            this.pictureBox2.Dock = System.Windows.Forms.DockStyle.Top;
            this.pictureBox2.Image = mDLCheck.Properties.Resources.NorvevoBanner;
            this.pictureBox2.Location = new System.Drawing.Point(0, 0);
            this.pictureBox2.Margin = new System.Windows.Forms.Padding(4);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(1708, 66);
            this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox2.TabIndex = 3;
            this.pictureBox2.TabStop = false;
            // 
            // timerDisplayTimeout
            // 
            this.timerDisplayTimeout.Interval = 30000;
            this.timerDisplayTimeout.Tick += new System.EventHandler(this.timerDisplayTimeout_Tick);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlText;
            this.ClientSize = new System.Drawing.Size(1708, 992);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.pictureBox2);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "Form1";
            this.Text = "mDL Check";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxStatus)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxSettings)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxSignature)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxPhoto)).EndInit();
            this.tabControl1.ResumeLayout(false);
            this.tabPageDataItems.ResumeLayout(false);
            this.tabPageDrivingPriv.ResumeLayout(false);
            this.tabPageAuthentication.ResumeLayout(false);
            this.tabPageEngagement.ResumeLayout(false);
            this.tabPageCustom.ResumeLayout(false);
            this.tabPageCustom.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
