/*
 * Background smoothing settings: enable flag, weight and radius as ints.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_SMOOTHBACKGROUND
	{
		public int nEnable;
		public int nWeight;
		public int nRadius;
	}
}
