/*
 * Red-type enhancement settings: double weights for red and white, integer filter weights, and a
 * minimum.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_REDTYPE_ENHANCE
	{
		public int nEnable;
		public double dWeightRed;
		public double dWeightWhite;
		public int nWeightMedian;
		public int nWeightDialate;
		public int nWeightSmooth;
		public int nMinimum;
	}
}
