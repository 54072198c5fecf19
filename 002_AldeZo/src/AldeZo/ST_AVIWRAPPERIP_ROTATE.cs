/*
 * Rotation amount as a double plus the fill color for uncovered area.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_ROTATE
	{
		public int nEnable;
		public double dValue;
		public ST_AVIWRAPPERIP_COLOR_INDEX stFillColorInBlankArea;
	}
}
