/*
 * Image path as a UTF-16 string pointer, raw content pointer with length, and rectangle.
 */
using System.Runtime.InteropServices;
using System;

namespace AldeZo
{
	public struct ST_FEATUREGENERATEVASE64_PARAM
	{
		[MarshalAs(UnmanagedType.LPWStr)]
		public string wszImgPath;
		public IntPtr pContent;
		public int dwContentLength;
		public ST_RECT stRect;
	}
}
