/*
 * Enable flag with a crop rectangle of type ST_RECT.
 */
namespace AldeZo
{
	public struct ST_CROP_CONFIG
	{
		public int nEnable;
		public ST_RECT stCropRect;
	}
}
