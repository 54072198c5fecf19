/*
 * Count with a raw pointer to barcode items, read manually after calls.
 */
using System;

namespace AldeZo
{
	public struct ST_BARCODE_INFO
	{
		public int nCount;
		public IntPtr pstBarcodeItem;
	}
}
