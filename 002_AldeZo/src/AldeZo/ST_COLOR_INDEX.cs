/*
 * Red, green and blue stored as full ints, not bytes, for native exchange.
 */
namespace AldeZo
{
	public struct ST_COLOR_INDEX
	{
		public int nRed;
		public int nGreen;
		public int nBlue;
	}
}
