namespace mDLCheck
{
    partial class FormSettings
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormSettings));
            this.pictureBoxOK = new System.Windows.Forms.PictureBox();
            this.pictureBoxCancel = new System.Windows.Forms.PictureBox();
            this.pbRequestAllData = new System.Windows.Forms.PictureBox();
            this.labelRequestAllData = new System.Windows.Forms.Label();
            this.labelDocDetectFirmware = new System.Windows.Forms.Label();
            this.pbDocDetectFirmware = new System.Windows.Forms.PictureBox();
            this.labelCheckOver21 = new System.Windows.Forms.Label();
            this.pbCheckOver21 = new System.Windows.Forms.PictureBox();
            this.groupBoxEngagement = new System.Windows.Forms.GroupBox();
            this.labelEngageBarcode = new System.Windows.Forms.Label();
            this.pbEngageBarcode = new System.Windows.Forms.PictureBox();
            this.labelEngageNFC = new System.Windows.Forms.Label();
            this.pbEngageNFC = new System.Windows.Forms.PictureBox();
            this.groupBoxTransfer = new System.Windows.Forms.GroupBox();
            this.labelTransferNFC = new System.Windows.Forms.Label();
            this.pbTransferNFC = new System.Windows.Forms.PictureBox();
            this.labelTransferBLE = new System.Windows.Forms.Label();
            this.pbTransferBLE = new System.Windows.Forms.PictureBox();
            this.gbAuthenticationStatus = new System.Windows.Forms.GroupBox();
            this.buttonCertPath = new System.Windows.Forms.Button();
            this.tbCertPath = new System.Windows.Forms.TextBox();
            this.comboBoxCertMode = new System.Windows.Forms.ComboBox();
            this.labelCertMode = new System.Windows.Forms.Label();
            this.labelCRLMode = new System.Windows.Forms.Label();
            this.comboBoxCRLMode = new System.Windows.Forms.ComboBox();
            this.labelVerifySigner = new System.Windows.Forms.Label();
            this.pbVerifySigner = new System.Windows.Forms.PictureBox();
            this.labelVerifySignature = new System.Windows.Forms.Label();
            this.pbVerifySignature = new System.Windows.Forms.PictureBox();
            this.nudDataDisplayTimeout = new System.Windows.Forms.NumericUpDown();
            this.labelDisplayTimeout = new System.Windows.Forms.Label();
            this.labelIDCards = new System.Windows.Forms.Label();
            this.pbIDCards = new System.Windows.Forms.PictureBox();
            this.pbEDL = new System.Windows.Forms.PictureBox();
            this.labelEDL = new System.Windows.Forms.Label();
            this.labelReceiveDataTimeout = new System.Windows.Forms.Label();
            this.nudDataTimeout = new System.Windows.Forms.NumericUpDown();
            this.labelCustomRequest = new System.Windows.Forms.Label();
            this.pbCustomRequest = new System.Windows.Forms.PictureBox();
            this.buttonEditCustomRequest = new System.Windows.Forms.Button();
            this.nudAgeOver = new System.Windows.Forms.NumericUpDown();
            this.nudAgeOver2 = new System.Windows.Forms.NumericUpDown();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxOK)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxCancel)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbRequestAllData)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbDocDetectFirmware)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbCheckOver21)).BeginInit();
            this.groupBoxEngagement.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbEngageBarcode)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbEngageNFC)).BeginInit();
            this.groupBoxTransfer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbTransferNFC)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbTransferBLE)).BeginInit();
            this.gbAuthenticationStatus.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbVerifySigner)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbVerifySignature)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudDataDisplayTimeout)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbIDCards)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbEDL)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudDataTimeout)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbCustomRequest)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudAgeOver)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudAgeOver2)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBoxOK
            // 
            this.pictureBoxOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBoxOK.BackColor = System.Drawing.Color.Transparent;
            this.pictureBoxOK.Image = global::mDLCheck.Properties.Resources.confirmation;
            this.pictureBoxOK.Location = new System.Drawing.Point(565, 602);
            this.pictureBoxOK.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.pictureBoxOK.Name = "pictureBoxOK";
            this.pictureBoxOK.Size = new System.Drawing.Size(133, 123);
            this.pictureBoxOK.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBoxOK.TabIndex = 0;
            this.pictureBoxOK.TabStop = false;
            this.pictureBoxOK.Click += new System.EventHandler(this.pictureBoxOK_Click);
            // 
            // pictureBoxCancel
            // 
            this.pictureBoxCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBoxCancel.BackColor = System.Drawing.Color.Transparent;
            this.pictureBoxCancel.Image = global::mDLCheck.Properties.Resources.invalid;
            this.pictureBoxCancel.Location = new System.Drawing.Point(679, 602);
            this.pictureBoxCancel.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.pictureBoxCancel.Name = "pictureBoxCancel";
            this.pictureBoxCancel.Size = new System.Drawing.Size(133, 123);
            this.pictureBoxCancel.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBoxCancel.TabIndex = 1;
            this.pictureBoxCancel.TabStop = false;
            this.pictureBoxCancel.Click += new System.EventHandler(this.pictureBoxCancel_Click);
            // 
            // pbRequestAllData
            // 
            this.pbRequestAllData.BackColor = System.Drawing.Color.Transparent;
            this.pbRequestAllData.Image = global::mDLCheck.Properties.Resources.NorvevoToggleOn;
            this.pbRequestAllData.Location = new System.Drawing.Point(39, 15);
            this.pbRequestAllData.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.pbRequestAllData.Name = "pbRequestAllData";
            this.pbRequestAllData.Size = new System.Drawing.Size(92, 38);
            this.pbRequestAllData.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbRequestAllData.TabIndex = 2;
            this.pbRequestAllData.TabStop = false;
            this.pbRequestAllData.Click += new System.EventHandler(this.pbRequestAllData_Click);
            // 
            // labelRequestAllData
            // 
            this.labelRequestAllData.AutoSize = true;
            this.labelRequestAllData.BackColor = System.Drawing.Color.Transparent;
            this.labelRequestAllData.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelRequestAllData.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.labelRequestAllData.Location = new System.Drawing.Point(139, 15);
            this.labelRequestAllData.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelRequestAllData.Name = "labelRequestAllData";
            this.labelRequestAllData.Size = new System.Drawing.Size(232, 32);
            this.labelRequestAllData.TabIndex = 7;
            this.labelRequestAllData.Text = "Request All Data";
            // 
            // labelDocDetectFirmware
            // 
            this.labelDocDetectFirmware.AutoSize = true;
            this.labelDocDetectFirmware.BackColor = System.Drawing.Color.Transparent;
            this.labelDocDetectFirmware.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelDocDetectFirmware.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.labelDocDetectFirmware.Location = new System.Drawing.Point(135, 599);
            this.labelDocDetectFirmware.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelDocDetectFirmware.Name = "labelDocDetectFirmware";
            this.labelDocDetectFirmware.Size = new System.Drawing.Size(290, 32);
            this.labelDocDetectFirmware.TabIndex = 9;
            this.labelDocDetectFirmware.Text = "Firmware Doc Detect";
            // 
            // pbDocDetectFirmware
            // 
            this.pbDocDetectFirmware.BackColor = System.Drawing.Color.Transparent;
            this.pbDocDetectFirmware.Image = global::mDLCheck.Properties.Resources.NorvevoToggleOn;
            this.pbDocDetectFirmware.Location = new System.Drawing.Point(35, 599);
            this.pbDocDetectFirmware.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.pbDocDetectFirmware.Name = "pbDocDetectFirmware";
            this.pbDocDetectFirmware.Size = new System.Drawing.Size(92, 38);
            this.pbDocDetectFirmware.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbDocDetectFirmware.TabIndex = 8;
            this.pbDocDetectFirmware.TabStop = false;
            this.pbDocDetectFirmware.Click += new System.EventHandler(this.pbDocDetectFirmware_Click);
            // 
            // labelCheckOver21
            // 
            this.labelCheckOver21.AutoSize = true;
            this.labelCheckOver21.BackColor = System.Drawing.Color.Transparent;
            this.labelCheckOver21.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelCheckOver21.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.labelCheckOver21.Location = new System.Drawing.Point(139, 73);
            this.labelCheckOver21.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelCheckOver21.Name = "labelCheckOver21";
            this.labelCheckOver21.Size = new System.Drawing.Size(251, 32);
            this.labelCheckOver21.TabIndex = 11;
            this.labelCheckOver21.Text = "Check Age Over X";
            // 
            // pbCheckOver21
            // 
            this.pbCheckOver21.BackColor = System.Drawing.Color.Transparent;
            this.pbCheckOver21.Image = global::mDLCheck.Properties.Resources.NorvevoToggleOn;
            this.pbCheckOver21.Location = new System.Drawing.Point(39, 73);
            this.pbCheckOver21.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.pbCheckOver21.Name = "pbCheckOver21";
            this.pbCheckOver21.Size = new System.Drawing.Size(92, 38);
            this.pbCheckOver21.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbCheckOver21.TabIndex = 10;
            this.pbCheckOver21.TabStop = false;
            this.pbCheckOver21.Click += new System.EventHandler(this.pbCheckOver21_Click);
            // 
            // groupBoxEngagement
            // 
            this.groupBoxEngagement.BackColor = System.Drawing.Color.Transparent;
            this.groupBoxEngagement.Controls.Add(this.labelEngageBarcode);
            this.groupBoxEngagement.Controls.Add(this.pbEngageBarcode);
            this.groupBoxEngagement.Controls.Add(this.labelEngageNFC);
            this.groupBoxEngagement.Controls.Add(this.pbEngageNFC);
            this.groupBoxEngagement.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBoxEngagement.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.groupBoxEngagement.Location = new System.Drawing.Point(35, 178);
            this.groupBoxEngagement.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.groupBoxEngagement.Name = "groupBoxEngagement";
            this.groupBoxEngagement.Padding = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.groupBoxEngagement.Size = new System.Drawing.Size(372, 126);
            this.groupBoxEngagement.TabIndex = 12;
            this.groupBoxEngagement.TabStop = false;
            this.groupBoxEngagement.Text = "Device Engagement";
            // 
            // labelEngageBarcode
            // 
            this.labelEngageBarcode.AutoSize = true;
            this.labelEngageBarcode.BackColor = System.Drawing.Color.Transparent;
            this.labelEngageBarcode.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelEngageBarcode.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.labelEngageBarcode.Location = new System.Drawing.Point(120, 31);
            this.labelEngageBarcode.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelEngageBarcode.Name = "labelEngageBarcode";
            this.labelEngageBarcode.Size = new System.Drawing.Size(125, 32);
            this.labelEngageBarcode.TabIndex = 11;
            this.labelEngageBarcode.Text = "Barcode";
            // 
            // pbEngageBarcode
            // 
            this.pbEngageBarcode.BackColor = System.Drawing.Color.Transparent;
            this.pbEngageBarcode.Image = global::mDLCheck.Properties.Resources.NorvevoToggleOn;
            this.pbEngageBarcode.Location = new System.Drawing.Point(20, 31);
            this.pbEngageBarcode.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.pbEngageBarcode.Name = "pbEngageBarcode";
            this.pbEngageBarcode.Size = new System.Drawing.Size(92, 38);
            this.pbEngageBarcode.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbEngageBarcode.TabIndex = 10;
            this.pbEngageBarcode.TabStop = false;
            this.pbEngageBarcode.Click += new System.EventHandler(this.pbEngageBarcode_Click);
            // 
            // labelEngageNFC
            // 
            this.labelEngageNFC.AutoSize = true;
            this.labelEngageNFC.BackColor = System.Drawing.Color.Transparent;
            this.labelEngageNFC.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelEngageNFC.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.labelEngageNFC.Location = new System.Drawing.Point(120, 76);
            this.labelEngageNFC.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelEngageNFC.Name = "labelEngageNFC";
            this.labelEngageNFC.Size = new System.Drawing.Size(72, 32);
            this.labelEngageNFC.TabIndex = 9;
            this.labelEngageNFC.Text = "NFC";
            // 
            // pbEngageNFC
            // 
            this.pbEngageNFC.BackColor = System.Drawing.Color.Transparent;
            this.pbEngageNFC.Image = global::mDLCheck.Properties.Resources.NorvevoToggleOn;
            this.pbEngageNFC.Location = new System.Drawing.Point(20, 76);
            this.pbEngageNFC.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.pbEngageNFC.Name = "pbEngageNFC";
            this.pbEngageNFC.Size = new System.Drawing.Size(92, 38);
            this.pbEngageNFC.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbEngageNFC.TabIndex = 8;
            this.pbEngageNFC.TabStop = false;
            this.pbEngageNFC.Click += new System.EventHandler(this.pbEngageNFC_Click);
            // 
            // groupBoxTransfer
            // 
            this.groupBoxTransfer.BackColor = System.Drawing.Color.Transparent;
            this.groupBoxTransfer.Controls.Add(this.labelTransferNFC);
            this.groupBoxTransfer.Controls.Add(this.pbTransferNFC);
            this.groupBoxTransfer.Controls.Add(this.labelTransferBLE);
            this.groupBoxTransfer.Controls.Add(this.pbTransferBLE);
            this.groupBoxTransfer.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBoxTransfer.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.groupBoxTransfer.Location = new System.Drawing.Point(35, 311);
            this.groupBoxTransfer.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.groupBoxTransfer.Name = "groupBoxTransfer";
            this.groupBoxTransfer.Padding = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.groupBoxTransfer.Size = new System.Drawing.Size(372, 126);
            this.groupBoxTransfer.TabIndex = 13;
            this.groupBoxTransfer.TabStop = false;
            this.groupBoxTransfer.Text = "Data Retrieval";
            // 
            // labelTransferNFC
            // 
            this.labelTransferNFC.AutoSize = true;
            this.labelTransferNFC.BackColor = System.Drawing.Color.Transparent;
            this.labelTransferNFC.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTransferNFC.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.labelTransferNFC.Location = new System.Drawing.Point(120, 76);
            this.labelTransferNFC.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelTransferNFC.Name = "labelTransferNFC";
            this.labelTransferNFC.Size = new System.Drawing.Size(72, 32);
            this.labelTransferNFC.TabIndex = 11;
            this.labelTransferNFC.Text = "NFC";
            // 
            // pbTransferNFC
            // 
            this.pbTransferNFC.BackColor = System.Drawing.Color.Transparent;
            this.pbTransferNFC.Image = global::mDLCheck.Properties.Resources.NorvevoToggleOn;
            this.pbTransferNFC.Location = new System.Drawing.Point(20, 76);
            this.pbTransferNFC.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.pbTransferNFC.Name = "pbTransferNFC";
            this.pbTransferNFC.Size = new System.Drawing.Size(92, 38);
            this.pbTransferNFC.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbTransferNFC.TabIndex = 10;
            this.pbTransferNFC.TabStop = false;
            this.pbTransferNFC.Click += new System.EventHandler(this.pbTransferNFC_Click);
            // 
            // labelTransferBLE
            // 
            this.labelTransferBLE.AutoSize = true;
            this.labelTransferBLE.BackColor = System.Drawing.Color.Transparent;
            this.labelTransferBLE.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTransferBLE.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.labelTransferBLE.Location = new System.Drawing.Point(120, 31);
            this.labelTransferBLE.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelTransferBLE.Name = "labelTransferBLE";
            this.labelTransferBLE.Size = new System.Drawing.Size(70, 32);
            this.labelTransferBLE.TabIndex = 9;
            this.labelTransferBLE.Text = "BLE";
            // 
            // pbTransferBLE
            // 
            this.pbTransferBLE.BackColor = System.Drawing.Color.Transparent;
            this.pbTransferBLE.Image = global::mDLCheck.Properties.Resources.NorvevoToggleOn;
            this.pbTransferBLE.Location = new System.Drawing.Point(20, 31);
            this.pbTransferBLE.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.pbTransferBLE.Name = "pbTransferBLE";
            this.pbTransferBLE.Size = new System.Drawing.Size(92, 38);
            this.pbTransferBLE.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbTransferBLE.TabIndex = 8;
            this.pbTransferBLE.TabStop = false;
            this.pbTransferBLE.Click += new System.EventHandler(this.pbTransferBLE_Click);
            // 
            // gbAuthenticationStatus
            // 
            this.gbAuthenticationStatus.BackColor = System.Drawing.Color.Transparent;
            this.gbAuthenticationStatus.Controls.Add(this.buttonCertPath);
            this.gbAuthenticationStatus.Controls.Add(this.tbCertPath);
            this.gbAuthenticationStatus.Controls.Add(this.comboBoxCertMode);
            this.gbAuthenticationStatus.Controls.Add(this.labelCertMode);
            this.gbAuthenticationStatus.Controls.Add(this.labelCRLMode);
            this.gbAuthenticationStatus.Controls.Add(this.comboBoxCRLMode);
            this.gbAuthenticationStatus.Controls.Add(this.labelVerifySigner);
            this.gbAuthenticationStatus.Controls.Add(this.pbVerifySigner);
            this.gbAuthenticationStatus.Controls.Add(this.labelVerifySignature);
            this.gbAuthenticationStatus.Controls.Add(this.pbVerifySignature);
            this.gbAuthenticationStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gbAuthenticationStatus.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.gbAuthenticationStatus.Location = new System.Drawing.Point(427, 121);
            this.gbAuthenticationStatus.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.gbAuthenticationStatus.Name = "gbAuthenticationStatus";
            this.gbAuthenticationStatus.Padding = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.gbAuthenticationStatus.Size = new System.Drawing.Size(372, 343);
            this.gbAuthenticationStatus.TabIndex = 14;
            this.gbAuthenticationStatus.TabStop = false;
            this.gbAuthenticationStatus.Text = "Authentication";
            // 
            // buttonCertPath
            // 
            this.buttonCertPath.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonCertPath.Location = new System.Drawing.Point(252, 309);
            this.buttonCertPath.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.buttonCertPath.Name = "buttonCertPath";
            this.buttonCertPath.Size = new System.Drawing.Size(104, 34);
            this.buttonCertPath.TabIndex = 28;
            this.buttonCertPath.Text = "Browse";
            this.buttonCertPath.UseVisualStyleBackColor = true;
            this.buttonCertPath.Click += new System.EventHandler(this.buttonCertPath_Click);
            // 
            // tbCertPath
            // 
            this.tbCertPath.Location = new System.Drawing.Point(20, 277);
            this.tbCertPath.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.tbCertPath.Name = "tbCertPath";
            this.tbCertPath.ReadOnly = true;
            this.tbCertPath.Size = new System.Drawing.Size(335, 30);
            this.tbCertPath.TabIndex = 18;
            // 
            // comboBoxCertMode
            // 
            this.comboBoxCertMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxCertMode.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBoxCertMode.FormattingEnabled = true;
            this.comboBoxCertMode.Items.AddRange(new object[] {
            "File Store",
            "Callback"});
            this.comboBoxCertMode.Location = new System.Drawing.Point(21, 233);
            this.comboBoxCertMode.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.comboBoxCertMode.Name = "comboBoxCertMode";
            this.comboBoxCertMode.Size = new System.Drawing.Size(280, 37);
            this.comboBoxCertMode.TabIndex = 17;
            // 
            // labelCertMode
            // 
            this.labelCertMode.AutoSize = true;
            this.labelCertMode.BackColor = System.Drawing.Color.Transparent;
            this.labelCertMode.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelCertMode.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.labelCertMode.Location = new System.Drawing.Point(16, 199);
            this.labelCertMode.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelCertMode.Name = "labelCertMode";
            this.labelCertMode.Size = new System.Drawing.Size(148, 32);
            this.labelCertMode.TabIndex = 16;
            this.labelCertMode.Text = "Cert Mode";
            // 
            // labelCRLMode
            // 
            this.labelCRLMode.AutoSize = true;
            this.labelCRLMode.BackColor = System.Drawing.Color.Transparent;
            this.labelCRLMode.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelCRLMode.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.labelCRLMode.Location = new System.Drawing.Point(15, 126);
            this.labelCRLMode.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelCRLMode.Name = "labelCRLMode";
            this.labelCRLMode.Size = new System.Drawing.Size(150, 32);
            this.labelCRLMode.TabIndex = 15;
            this.labelCRLMode.Text = "CRL Mode";
            // 
            // comboBoxCRLMode
            // 
            this.comboBoxCRLMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxCRLMode.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBoxCRLMode.FormattingEnabled = true;
            this.comboBoxCRLMode.Items.AddRange(new object[] {
            "None",
            "File Store",
            "Callback"});
            this.comboBoxCRLMode.Location = new System.Drawing.Point(20, 159);
            this.comboBoxCRLMode.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.comboBoxCRLMode.Name = "comboBoxCRLMode";
            this.comboBoxCRLMode.Size = new System.Drawing.Size(280, 37);
            this.comboBoxCRLMode.TabIndex = 14;
            // 
            // labelVerifySigner
            // 
            this.labelVerifySigner.AutoSize = true;
            this.labelVerifySigner.BackColor = System.Drawing.Color.Transparent;
            this.labelVerifySigner.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelVerifySigner.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.labelVerifySigner.Location = new System.Drawing.Point(120, 76);
            this.labelVerifySigner.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelVerifySigner.Name = "labelVerifySigner";
            this.labelVerifySigner.Size = new System.Drawing.Size(184, 32);
            this.labelVerifySigner.TabIndex = 13;
            this.labelVerifySigner.Text = "Verify Signer";
            // 
            // pbVerifySigner
            // 
            this.pbVerifySigner.BackColor = System.Drawing.Color.Transparent;
            this.pbVerifySigner.Image = global::mDLCheck.Properties.Resources.NorvevoToggleOn;
            this.pbVerifySigner.Location = new System.Drawing.Point(20, 76);
            this.pbVerifySigner.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.pbVerifySigner.Name = "pbVerifySigner";
            this.pbVerifySigner.Size = new System.Drawing.Size(92, 38);
            this.pbVerifySigner.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbVerifySigner.TabIndex = 12;
            this.pbVerifySigner.TabStop = false;
            this.pbVerifySigner.Click += new System.EventHandler(this.pbVerifySigner_Click);
            // 
            // labelVerifySignature
            // 
            this.labelVerifySignature.AutoSize = true;
            this.labelVerifySignature.BackColor = System.Drawing.Color.Transparent;
            this.labelVerifySignature.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelVerifySignature.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.labelVerifySignature.Location = new System.Drawing.Point(120, 31);
            this.labelVerifySignature.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelVerifySignature.Name = "labelVerifySignature";
            this.labelVerifySignature.Size = new System.Drawing.Size(225, 32);
            this.labelVerifySignature.TabIndex = 9;
            this.labelVerifySignature.Text = "Verify Signature";
            // 
            // pbVerifySignature
            // 
            this.pbVerifySignature.BackColor = System.Drawing.Color.Transparent;
            this.pbVerifySignature.Image = global::mDLCheck.Properties.Resources.NorvevoToggleOn;
            this.pbVerifySignature.Location = new System.Drawing.Point(20, 31);
            this.pbVerifySignature.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.pbVerifySignature.Name = "pbVerifySignature";
            this.pbVerifySignature.Size = new System.Drawing.Size(92, 38);
            this.pbVerifySignature.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbVerifySignature.TabIndex = 8;
            this.pbVerifySignature.TabStop = false;
            this.pbVerifySignature.Click += new System.EventHandler(this.pbVerifySignature_Click);
            // 
            // nudDataDisplayTimeout
            // 
            this.nudDataDisplayTimeout.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.nudDataDisplayTimeout.Location = new System.Drawing.Point(35, 465);
            this.nudDataDisplayTimeout.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.nudDataDisplayTimeout.Maximum = new decimal(new int[] {
            300,
            0,
            0,
            0});
            this.nudDataDisplayTimeout.Name = "nudDataDisplayTimeout";
            this.nudDataDisplayTimeout.Size = new System.Drawing.Size(92, 38);
            this.nudDataDisplayTimeout.TabIndex = 16;
            this.nudDataDisplayTimeout.Value = new decimal(new int[] {
            30,
            0,
            0,
            0});
            // 
            // labelDisplayTimeout
            // 
            this.labelDisplayTimeout.AutoSize = true;
            this.labelDisplayTimeout.BackColor = System.Drawing.Color.Transparent;
            this.labelDisplayTimeout.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelDisplayTimeout.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.labelDisplayTimeout.Location = new System.Drawing.Point(135, 468);
            this.labelDisplayTimeout.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelDisplayTimeout.Name = "labelDisplayTimeout";
            this.labelDisplayTimeout.Size = new System.Drawing.Size(395, 32);
            this.labelDisplayTimeout.TabIndex = 17;
            this.labelDisplayTimeout.Text = "Display Timeout (0 - 300 sec)";
            // 
            // labelIDCards
            // 
            this.labelIDCards.AutoSize = true;
            this.labelIDCards.BackColor = System.Drawing.Color.Transparent;
            this.labelIDCards.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelIDCards.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.labelIDCards.Location = new System.Drawing.Point(548, 15);
            this.labelIDCards.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelIDCards.Name = "labelIDCards";
            this.labelIDCards.Size = new System.Drawing.Size(230, 32);
            this.labelIDCards.TabIndex = 19;
            this.labelIDCards.Text = "AAMVA ID Cards";
            // 
            // pbIDCards
            // 
            this.pbIDCards.BackColor = System.Drawing.Color.Transparent;
            this.pbIDCards.Image = global::mDLCheck.Properties.Resources.NorvevoToggleOn;
            this.pbIDCards.Location = new System.Drawing.Point(448, 15);
            this.pbIDCards.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.pbIDCards.Name = "pbIDCards";
            this.pbIDCards.Size = new System.Drawing.Size(92, 38);
            this.pbIDCards.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbIDCards.TabIndex = 18;
            this.pbIDCards.TabStop = false;
            this.pbIDCards.Click += new System.EventHandler(this.pbIDCards_Click);
            // 
            // pbEDL
            // 
            this.pbEDL.BackColor = System.Drawing.Color.Transparent;
            this.pbEDL.Image = global::mDLCheck.Properties.Resources.NorvevoToggleOn;
            this.pbEDL.Location = new System.Drawing.Point(448, 64);
            this.pbEDL.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.pbEDL.Name = "pbEDL";
            this.pbEDL.Size = new System.Drawing.Size(92, 38);
            this.pbEDL.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbEDL.TabIndex = 20;
            this.pbEDL.TabStop = false;
            this.pbEDL.Click += new System.EventHandler(this.pbEDL_Click);
            // 
            // labelEDL
            // 
            this.labelEDL.AutoSize = true;
            this.labelEDL.BackColor = System.Drawing.Color.Transparent;
            this.labelEDL.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelEDL.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.labelEDL.Location = new System.Drawing.Point(548, 64);
            this.labelEDL.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelEDL.Name = "labelEDL";
            this.labelEDL.Size = new System.Drawing.Size(67, 32);
            this.labelEDL.TabIndex = 21;
            this.labelEDL.Text = "eDL";
            // 
            // labelReceiveDataTimeout
            // 
            this.labelReceiveDataTimeout.AutoSize = true;
            this.labelReceiveDataTimeout.BackColor = System.Drawing.Color.Transparent;
            this.labelReceiveDataTimeout.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelReceiveDataTimeout.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.labelReceiveDataTimeout.Location = new System.Drawing.Point(135, 513);
            this.labelReceiveDataTimeout.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelReceiveDataTimeout.Name = "labelReceiveDataTimeout";
            this.labelReceiveDataTimeout.Size = new System.Drawing.Size(467, 32);
            this.labelReceiveDataTimeout.TabIndex = 22;
            this.labelReceiveDataTimeout.Text = "Receive Data Timeout (1 - 300 sec)";
            // 
            // nudDataTimeout
            // 
            this.nudDataTimeout.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.nudDataTimeout.Location = new System.Drawing.Point(35, 507);
            this.nudDataTimeout.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.nudDataTimeout.Maximum = new decimal(new int[] {
            300,
            0,
            0,
            0});
            this.nudDataTimeout.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudDataTimeout.Name = "nudDataTimeout";
            this.nudDataTimeout.Size = new System.Drawing.Size(92, 38);
            this.nudDataTimeout.TabIndex = 23;
            this.nudDataTimeout.Value = new decimal(new int[] {
            15,
            0,
            0,
            0});
            // 
            // labelCustomRequest
            // 
            this.labelCustomRequest.AutoSize = true;
            this.labelCustomRequest.BackColor = System.Drawing.Color.Transparent;
            this.labelCustomRequest.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelCustomRequest.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.labelCustomRequest.Location = new System.Drawing.Point(135, 554);
            this.labelCustomRequest.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelCustomRequest.Name = "labelCustomRequest";
            this.labelCustomRequest.Size = new System.Drawing.Size(235, 32);
            this.labelCustomRequest.TabIndex = 25;
            this.labelCustomRequest.Text = "Custom Request";
            // 
            // pbCustomRequest
            // 
            this.pbCustomRequest.BackColor = System.Drawing.Color.Transparent;
            this.pbCustomRequest.Image = global::mDLCheck.Properties.Resources.NorvevoToggleOn;
            this.pbCustomRequest.Location = new System.Drawing.Point(35, 554);
            this.pbCustomRequest.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.pbCustomRequest.Name = "pbCustomRequest";
            this.pbCustomRequest.Size = new System.Drawing.Size(92, 38);
            this.pbCustomRequest.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbCustomRequest.TabIndex = 24;
            this.pbCustomRequest.TabStop = false;
            this.pbCustomRequest.Click += new System.EventHandler(this.pbCustomRequest_Click);
            // 
            // buttonEditCustomRequest
            // 
            this.buttonEditCustomRequest.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonEditCustomRequest.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(4)))), ((int)(((byte)(179)))), ((int)(((byte)(220)))));
            this.buttonEditCustomRequest.Location = new System.Drawing.Point(381, 553);
            this.buttonEditCustomRequest.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.buttonEditCustomRequest.Name = "buttonEditCustomRequest";
            this.buttonEditCustomRequest.Size = new System.Drawing.Size(100, 34);
            this.buttonEditCustomRequest.TabIndex = 26;
            this.buttonEditCustomRequest.Text = "Edit";
            this.buttonEditCustomRequest.UseVisualStyleBackColor = true;
            this.buttonEditCustomRequest.Click += new System.EventHandler(this.buttonEditCustomRequest_Click);
            // 
            // nudAgeOver
            // 
            this.nudAgeOver.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.nudAgeOver.Location = new System.Drawing.Point(144, 106);
            this.nudAgeOver.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.nudAgeOver.Maximum = new decimal(new int[] {
            99,
            0,
            0,
            0});
            this.nudAgeOver.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudAgeOver.Name = "nudAgeOver";
            this.nudAgeOver.Size = new System.Drawing.Size(92, 38);
            this.nudAgeOver.TabIndex = 27;
            this.nudAgeOver.Value = new decimal(new int[] {
            21,
            0,
            0,
            0});
            // 
            // nudAgeOver2
            // 
            this.nudAgeOver2.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.nudAgeOver2.Location = new System.Drawing.Point(244, 106);
            this.nudAgeOver2.Margin = new System.Windows.Forms.Padding(4);
            this.nudAgeOver2.Maximum = new decimal(new int[] {
            99,
            0,
            0,
            0});
            this.nudAgeOver2.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            -2147483648});
            this.nudAgeOver2.Name = "nudAgeOver2";
            this.nudAgeOver2.Size = new System.Drawing.Size(92, 38);
            this.nudAgeOver2.TabIndex = 28;
            this.nudAgeOver2.Value = new decimal(new int[] {
            1,
            0,
            0,
            -2147483648});
            // 
            // FormSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = global::mDLCheck.Properties.Resources.blue_background;
            this.ClientSize = new System.Drawing.Size(828, 730);
            this.Controls.Add(this.nudAgeOver2);
            this.Controls.Add(this.nudAgeOver);
            this.Controls.Add(this.buttonEditCustomRequest);
            this.Controls.Add(this.labelCustomRequest);
            this.Controls.Add(this.pbCustomRequest);
            this.Controls.Add(this.nudDataTimeout);
            this.Controls.Add(this.labelReceiveDataTimeout);
            this.Controls.Add(this.labelEDL);
            this.Controls.Add(this.pbEDL);
            this.Controls.Add(this.labelIDCards);
            this.Controls.Add(this.pbIDCards);
            this.Controls.Add(this.labelDisplayTimeout);
            this.Controls.Add(this.nudDataDisplayTimeout);
            this.Controls.Add(this.gbAuthenticationStatus);
            this.Controls.Add(this.groupBoxTransfer);
            this.Controls.Add(this.groupBoxEngagement);
            this.Controls.Add(this.labelCheckOver21);
            this.Controls.Add(this.pbCheckOver21);
            this.Controls.Add(this.labelDocDetectFirmware);
            this.Controls.Add(this.pbDocDetectFirmware);
            this.Controls.Add(this.labelRequestAllData);
            this.Controls.Add(this.pbRequestAllData);
            this.Controls.Add(this.pictureBoxCancel);
            this.Controls.Add(this.pictureBoxOK);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.Name = "FormSettings";
            this.Text = "Settings";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxOK)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxCancel)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbRequestAllData)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbDocDetectFirmware)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbCheckOver21)).EndInit();
            this.groupBoxEngagement.ResumeLayout(false);
            this.groupBoxEngagement.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbEngageBarcode)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbEngageNFC)).EndInit();
            this.groupBoxTransfer.ResumeLayout(false);
            this.groupBoxTransfer.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbTransferNFC)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbTransferBLE)).EndInit();
            this.gbAuthenticationStatus.ResumeLayout(false);
            this.gbAuthenticationStatus.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbVerifySigner)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbVerifySignature)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudDataDisplayTimeout)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbIDCards)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbEDL)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudDataTimeout)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbCustomRequest)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudAgeOver)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudAgeOver2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.PictureBox pictureBoxOK;
        private System.Windows.Forms.PictureBox pictureBoxCancel;
        private System.Windows.Forms.PictureBox pbRequestAllData;
        private System.Windows.Forms.Label labelRequestAllData;
        private System.Windows.Forms.Label labelDocDetectFirmware;
        private System.Windows.Forms.PictureBox pbDocDetectFirmware;
        private System.Windows.Forms.Label labelCheckOver21;
        private System.Windows.Forms.PictureBox pbCheckOver21;
        private System.Windows.Forms.GroupBox groupBoxEngagement;
        private System.Windows.Forms.Label labelEngageBarcode;
        private System.Windows.Forms.PictureBox pbEngageBarcode;
        private System.Windows.Forms.Label labelEngageNFC;
        private System.Windows.Forms.PictureBox pbEngageNFC;
        private System.Windows.Forms.GroupBox groupBoxTransfer;
        private System.Windows.Forms.Label labelTransferNFC;
        private System.Windows.Forms.PictureBox pbTransferNFC;
        private System.Windows.Forms.Label labelTransferBLE;
        private System.Windows.Forms.PictureBox pbTransferBLE;
        private System.Windows.Forms.GroupBox gbAuthenticationStatus;
        private System.Windows.Forms.Label labelVerifySigner;
        private System.Windows.Forms.PictureBox pbVerifySigner;
        private System.Windows.Forms.Label labelVerifySignature;
        private System.Windows.Forms.PictureBox pbVerifySignature;
        private System.Windows.Forms.NumericUpDown nudDataDisplayTimeout;
        private System.Windows.Forms.Label labelDisplayTimeout;
        private System.Windows.Forms.Label labelIDCards;
        private System.Windows.Forms.PictureBox pbIDCards;
        private System.Windows.Forms.PictureBox pbEDL;
        private System.Windows.Forms.Label labelEDL;
        private System.Windows.Forms.Label labelCRLMode;
        private System.Windows.Forms.ComboBox comboBoxCRLMode;
        private System.Windows.Forms.ComboBox comboBoxCertMode;
        private System.Windows.Forms.Label labelCertMode;
        private System.Windows.Forms.Label labelReceiveDataTimeout;
        private System.Windows.Forms.NumericUpDown nudDataTimeout;
        private System.Windows.Forms.Label labelCustomRequest;
        private System.Windows.Forms.PictureBox pbCustomRequest;
        private System.Windows.Forms.Button buttonEditCustomRequest;
        private System.Windows.Forms.NumericUpDown nudAgeOver;
        private System.Windows.Forms.Button buttonCertPath;
        private System.Windows.Forms.TextBox tbCertPath;
        private System.Windows.Forms.NumericUpDown nudAgeOver2;
    }
}
