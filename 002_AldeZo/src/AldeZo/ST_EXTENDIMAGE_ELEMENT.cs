/*
 * Image entry with inline 512-character UTF-16 folder and file-name buffers, unsigned size fields,
 * and a raw pixel data pointer the caller must keep valid.
 */
using System.Runtime.InteropServices;
using System;

namespace AldeZo
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct ST_EXTENDIMAGE_ELEMENT
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string szImageFolde;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string szImageFileName;
		public uint ulPixel;
		public uint ulPerLawByte;
		public uint ulLine;
		public IntPtr pImgData;
	}
}
