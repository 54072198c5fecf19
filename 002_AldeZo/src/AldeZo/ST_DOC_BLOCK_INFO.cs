/*
 * Count with a raw pointer to paragraph entries, read manually.
 */
using System;

namespace AldeZo
{
	public struct ST_DOC_BLOCK_INFO
	{
		public int nCount;
		public IntPtr pstParagraph;
	}
}
