/*
 * Zone recognition settings; pZoneInfo is a raw pointer beside nCount.
 */
using System;

namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_ZONERECOGNIZE
	{
		public int nEnable;
		public ST_AVIWRAPPERIP_ANCHOR_INFO stClassify;
		public int nCount;
		public IntPtr pZoneInfo;
	}
}
