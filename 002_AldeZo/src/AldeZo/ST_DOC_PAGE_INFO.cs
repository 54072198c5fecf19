/*
 * Page level: block count, block pointer and a native bitmap handle.
 */
using System;

namespace AldeZo
{
	public struct ST_DOC_PAGE_INFO
	{
		public int nCount;
		public IntPtr pstBlock;
		public IntPtr hBitmap;
	}
}
