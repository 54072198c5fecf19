/*
 * Settings block holding only an int enable flag for white-background patching.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_BACKGROUND_WHITEPATCH
	{
		public int nEnable;      /* 是否开启白底修复 */
	}
}
