/*
 * JPEG transfer save settings: an unsigned size and three inline 512-character UTF-16 buffers, so
 * each string keeps at most 511 characters.
 */
using System.Runtime.InteropServices;

namespace AldeZo
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct ST_AVIWRAPPERIP_SAVE_JPEGXFER
	{
		public int nEnable;
		public uint uJpegSize;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string szSavePathIn;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string szFileName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string szImageDef;
	}
}
