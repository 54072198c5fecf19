/*
 * Angle and DPI pair, embedded as the classification block of zone recognition settings.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_ANCHOR_INFO
	{
		public double dAngle;		/*角度*/
		public uint dwDpi;		/*DPI*/
	}
}
