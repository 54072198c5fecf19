/*
 * One word: confidence, length, rectangle and a raw text pointer read manually.
 */
using System;

namespace AldeZo
{
	public struct ST_DOC_WORD_INFO
	{
		public int nConfidence;
		public int nLength;
		public ST_RECT stRect;
		public IntPtr szText;
	}
}
