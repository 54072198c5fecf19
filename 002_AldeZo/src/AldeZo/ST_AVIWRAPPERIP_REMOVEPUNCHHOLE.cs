/*
 * Enable flag, custom-fill flag and fill color for punch-hole areas.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_REMOVEPUNCHHOLE
	{
		public int nEnable;
		public int nIsFillCustomColorInHole;
		public ST_AVIWRAPPERIP_COLOR_INDEX stFillColorInHole;
	}
}
