/*
 * Enable-only settings block for value inversion, a single int.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_VALUEINVERT
	{
		public int nEnable;
	}
}
