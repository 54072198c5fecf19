/*
 * Count beside a raw pointer; items must be read manually, e.g. Marshal.PtrToStructure.
 */
using System;

namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_ZONE_RESULT
	{
		public int nCount;
		public IntPtr pstZoneItem;
	}
}
