/*
 * Enable flag plus width and height scale factors as single-precision floats.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_RESIZE_RATIO
	{
		public int nEnable;
		public float fWResizeRatio;
		public float fHResizeRatio;
	}
}
