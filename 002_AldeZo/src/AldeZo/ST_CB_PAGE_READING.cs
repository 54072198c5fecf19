/*
 * Line progress counters with front and rear raw data pointers.
 */
using System;

namespace AldeZo
{
	public struct ST_CB_PAGE_READING
	{
		public int fDualRead;
		public int dwReadLine;
		public int dwLineCount;
		public int dwTotalLine;
		public IntPtr pData;
		public IntPtr pDataRear;
	}
}
