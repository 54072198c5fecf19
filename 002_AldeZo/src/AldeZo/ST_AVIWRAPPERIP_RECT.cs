/*
 * Unsigned edge coordinates, so this rectangle cannot hold negative positions.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_RECT
	{
		public uint nLeft;
		public uint nTop;
		public uint nRight;
		public uint nBottom;
	}
}
