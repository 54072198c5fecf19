/*
 * Split settings; pnSpecifyOrder is a raw pointer the caller must fill and keep valid while native
 * code uses it.
 */
using System;

namespace AldeZo
{
	public struct ST_AVIWRAPPERIP_SPLIT
	{
		public int nEnable;
		public int nKeepSrcImg;
		public ENUM_AVIWRAPPERIP_SPLITTYPE enSplitType;
		public int nSpecifyPageCount;
		public int nSpecifyPixelSection;
		public int nSpecifyLineSection;
		public int nSpecifyOrderCount;
		public IntPtr pnSpecifyOrder;
	}
}
