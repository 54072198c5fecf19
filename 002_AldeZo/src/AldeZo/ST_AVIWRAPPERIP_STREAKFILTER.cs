/*
 * Streak filter settings: method enum, embedded parameter block, and unsigned background bounds.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_STREAKFILTER
	{
		public int nEnable;
		public ENUM_AVIWRAPPERIP_STREAKFILTER_METHOD enStreakMethod;
		public ST_AVIWRAPPERIP_STREAKFILTER_PARAM stParam;
		public uint dwBackgroundMax;
		public uint dwBackgroundMin;
	}
}
