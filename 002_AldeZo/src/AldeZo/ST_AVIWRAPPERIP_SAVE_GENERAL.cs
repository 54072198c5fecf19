/*
 * General image save settings with three inline 512-character UTF-16 buffers for path, file name
 * and temporary document path, followed by format, thumbnail and custom-info blocks embedded by
 * value; strings beyond 511 characters are truncated.
 */
using System.Runtime.InteropServices;

namespace AldeZo
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct ST_AVIWRAPPERIP_SAVE_GENERAL
	{
		public int nEnable;
		public uint unCompress;
		public uint unInputDpi;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string szPath;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string szFileName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string szBuildDocTempFilePath;
		public ENUM_AVIWRAPPERIP_IMG_FORMAT enImgFormat;
		public ST_AVIWRAPPERIP_THUMBNAILS stThumbnails;
		public ST_AVIWRAPPERIP_IMAGECUSTOMINFO stImageCustomInfo;
	}
}
