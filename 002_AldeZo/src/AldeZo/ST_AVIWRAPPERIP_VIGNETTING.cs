/*
 * Enable flag plus dRange and dVignetting as doubles.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_VIGNETTING
	{
		public int nEnable;
		public double dRange;
		public double dVignetting;
	}
}
