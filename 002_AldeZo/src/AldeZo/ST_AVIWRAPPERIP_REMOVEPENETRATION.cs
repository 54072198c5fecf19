/*
 * Five-int settings block; bAveragebackground is an int flag, not a bool.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_REMOVEPENETRATION
	{
		public int nEnable;
		public int nNoiseSize;
		public int dwRadius;
		public int nOffSet;
		public int bAveragebackground;
	}
}
