/*
 * Settings block with only an int enable flag, passed by value.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_OPTIMUM
	{
		public int nEnable;
	}
}
