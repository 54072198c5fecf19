/*
 * Scenery settings: filter, saturation, contrast and brightness, with no gamma block.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_SCENERY
	{
		public int nEnable;
		public int nFilter;
		public double dSaturation;
		public double dContrast;
		public double dBrightness;
	}
}
