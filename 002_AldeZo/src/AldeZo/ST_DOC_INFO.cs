/*
 * Top of the document tree: count plus raw pointer to page entries.
 */
using System;

namespace AldeZo
{
	public struct ST_DOC_INFO
	{
		public int nCount;
		public IntPtr pstPageInfo;
	}
}
