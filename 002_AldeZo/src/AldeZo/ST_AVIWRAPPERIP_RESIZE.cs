/*
 * Output DPI settings; separate X and Y DPI sit beside nOutputDpi.
 */
namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_RESIZE
	{
		public int nEnable;
		public int nOutputDpi;
		public int nSeparatelySetting;
		public int nOutputDpiX;
		public int nOutputDpiY;
	}
}
