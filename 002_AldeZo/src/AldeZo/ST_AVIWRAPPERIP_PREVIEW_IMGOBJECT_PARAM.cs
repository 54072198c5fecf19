/*
 * Image mode plus unsigned size fields and input DPI for a preview image.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_PREVIEW_IMGOBJECT_PARAM
	{
		public ENUM_AVIWRAPPERIP_IMAGE_MODE enImgMode;
		public uint ulPixel;
		public uint ulPerLawByte;
		public uint ulLine;
		public uint unInputDpi;
	}
}
