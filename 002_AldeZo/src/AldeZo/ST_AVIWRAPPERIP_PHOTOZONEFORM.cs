/*
 * Enable-only settings block for photo zone forms, a single int.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_PHOTOZONEFORM
	{
		public int nEnable;
	}
}
