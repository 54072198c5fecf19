/*
 * Enable flag with the smoothing method chosen from an enum.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_SMOOTH
	{
		public int nEnable;
		public ENUM_AVIWRAPPERIP_SMOOTH_METHOD enMethod;
	}
}
