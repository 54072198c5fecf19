using System.Drawing;

namespace ScratchDetection
{
    /// <summary>
    /// Score bands (upper limits, in percent of the image covered by scratch areas) and the
    /// capture resolution of each reader model.
    /// </summary>
    static class Utility
    {
        public const double kLOW_MAX_SCORE = 0.5;
        public const double kAVERAGE_MAX_SCORE = 1.0;
        public const double kMEDIUM_MAX_SCORE = 2.0;

        /// <summary>
        /// The band colours match the legend in ScoreInfoForm; a score on a limit belongs to the
        /// lower band.
        /// </summary>
        public static Color GetScoreColor(double aScore)
        {
            if (aScore <= kLOW_MAX_SCORE)
            {
                return Color.Lime;
            }
            if (aScore <= kAVERAGE_MAX_SCORE)
            {
                return Color.Yellow;
            }
            if (aScore <= kMEDIUM_MAX_SCORE)
            {
                return Color.FromArgb(255, 128, 0);
            }
            return Color.Red;
        }

        /// <summary>
        /// The card readers (CR, KR) are taken to capture at 300 DPI, the page readers at 400 DPI.
        /// </summary>
        public static float GetDPI(ReaderManager.READER_MODEL aModel)
        {
            switch (aModel)
            {
                case ReaderManager.READER_MODEL.CR2000:
                case ReaderManager.READER_MODEL.CR5400:
                case ReaderManager.READER_MODEL.KR2000:
                    return 300.0f;
                default:
                    return 400.0f;
            }
        }
    }
}
