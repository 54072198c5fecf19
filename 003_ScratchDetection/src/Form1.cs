using System;
using System.Drawing;
using System.Windows.Forms;
using MMM.Readers;

namespace ScratchDetection
{
    /// <summary>
    /// Main window: initialises the reader, scans the empty glass and shows the captured image, the
    /// threshold preview, the labelled scratch areas and their statistics.
    /// </summary>
    public partial class Form1 : Form
    {
        private ReaderManager prReaderManager = new ReaderManager();
        private ImageProcessing prImageProcessor = new ImageProcessing();
        private ConnectedComponents prConnectedComponents;

        public Form1()
        {
            InitializeComponent();
            // Created here rather than with the other fields, because a field initialiser cannot
            // read another instance field such as prImageProcessor.
            prConnectedComponents = new ConnectedComponents(prImageProcessor);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            InitializeReader();
        }

        internal ErrorCode InitializeReader()
        {
            ErrorCode status = prReaderManager.SDKInitialize();
            // Scanning is only possible after the SDK initialised successfully.
            btnScan.Enabled = status == ErrorCode.Success;
            lblStatus.Text = status == ErrorCode.Success
                ? "Reader: " + prReaderManager.SDKReaderModel
                : "Reader initialisation failed: " + status;
            return status;
        }

        private void btnScan_Click(object sender, EventArgs e)
        {
            Scan();
        }

        internal ScratchStats Scan()
        {
            // Results are cleared before the read, so a failed read or a missing image leaves no
            // results from the previous scan on screen.
            ClearResult();
            ErrorCode status = prReaderManager.SDKReadDocument();
            if (status != ErrorCode.Success)
            {
                lblStatus.Text = "Read failed: " + status;
                // Null means nothing was measured; callers must check for it before using the
                // result.
                return null;
            }

            Bitmap image = prReaderManager.SDKGetImage(prImageProcessor);
            if (image == null)
            {
                lblStatus.Text = "No image from the reader";
                return null;
            }

            // Threshold detection, thresholding and labelling all work on the blurred copy; the
            // unblurred image is only displayed.
            EfficientImage blurred = prImageProcessor.GuassianBlur(prImageProcessor.GetUnsafeBitmap(image));
            prImageProcessor.DetectThreshold(blurred, true);
            pbThreshold.Image = null;
            // The resolution depends on the reader model: 300 DPI for CR2000, CR5400 and KR2000,
            // 400 DPI for every other model.
            prImageProcessor.ThresholdImage(blurred, Utility.GetDPI(prReaderManager.SDKReaderModel));
            ScratchStats stats = prConnectedComponents.Run(blurred);

            pbImage.Image = image;
            pbThreshold.Image = prImageProcessor.GetThresholdImage;
            pbAreas.Image = stats.puImage;
            lblNumAreas.Text = stats.puNumAreas.ToString();
            lblBiggest.Text = stats.puBiggestArea.ToString();
            lblAverage.Text = stats.puAvgSize.ToString();
            lblMedian.Text = stats.puMedian.ToString();
            // Shown with three decimals and coloured by the bands in Utility.GetScoreColor.
            lblScore.Text = stats.puScore.ToString("0.000");
            lblScore.BackColor = Utility.GetScoreColor(stats.puScore);
            lblStatus.Text = "Reader: " + prReaderManager.SDKReaderModel;
            return stats;
        }

        /// <summary>Clears the previous scan's images, areas and score, so a failed read shows none of them.</summary>
        private void ClearResult()
        {
            pbImage.Image = pbThreshold.Image = pbAreas.Image = null;
            lblNumAreas.Text = lblBiggest.Text = lblAverage.Text = lblMedian.Text = lblScore.Text = "";
            lblScore.ResetBackColor();
        }

        private void btnInfo_Click(object sender, EventArgs e)
        {
            using (ScoreInfoForm info = new ScoreInfoForm())
            {
                info.ShowDialog(this);
            }
        }
    }
}
