/*
 * Portrait settings: filter, saturation, contrast, brightness, and an embedded gamma block.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_PORTRAIT
	{
		public int nEnable;
		public int nFilter;
		public double dSaturation;
		public double dContrast;
		public double dBrightness;
		public ST_AVIWRAPPERIP_GAMMA_PARAM stGamma;
	}
}
