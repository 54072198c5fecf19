/*
 * Integer x and y coordinates, laid out sequentially for interop.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_POINT
	{
		public int x;
		public int y;
	}
}
