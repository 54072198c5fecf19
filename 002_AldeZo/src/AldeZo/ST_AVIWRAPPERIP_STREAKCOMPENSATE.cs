/*
 * Streak compensation settings as twelve ints: highlight and shadow regions by top, left and
 * width, plus sampling, threshold, weight and adjustment switches.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_STREAKCOMPENSATE
	{
		public int nEnable;
		public int nHighlightTop;
		public int nHighlightLeft;
		public int nHighlightWidth;
		public int nShadowTop;
		public int nShadowLeft;
		public int nShadowWidth;
		public int nSampleline;
		public int nThreshold;
		public int nWeight;
		public int nLabCompensate;
		public int nHeightOriAdjust;
	}
}
