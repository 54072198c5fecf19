/*
 * Enable-only settings block; its single int is copied to native code.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_REMAINBLACKWHITE
	{
		public int nEnable;
	}
}
