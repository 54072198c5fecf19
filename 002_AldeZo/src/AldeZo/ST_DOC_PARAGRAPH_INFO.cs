/*
 * Paragraph level: count plus raw pointer to word entries.
 */
using System;

namespace AldeZo
{
	public struct ST_DOC_PARAGRAPH_INFO
	{
		public int nCount;
		public IntPtr pstWord;
	}
}
