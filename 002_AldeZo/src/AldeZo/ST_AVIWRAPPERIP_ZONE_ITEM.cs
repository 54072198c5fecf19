/*
 * One zone entry: raw content pointer, its length, and unsigned position rectangle.
 */
using System;

namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_ZONE_ITEM
	{
		public IntPtr pszContent;
		public int nContentLength;
		public ST_AVIWRAPPERIP_RECT stPos;
	}
}
