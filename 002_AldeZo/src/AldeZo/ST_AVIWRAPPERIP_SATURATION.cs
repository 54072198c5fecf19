/*
 * Enable flag and integer saturation value, passed to native code by value.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_SATURATION
	{
		public int nEnable;
		public int nValue;
	}
}
