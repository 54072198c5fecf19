/*
 * Button type held as a raw pointer plus a four-byte BOOL flag.
 */
using System;

namespace AldeZo
{
	public struct ST_BUTTON_TYPE
	{
		public IntPtr enAviScanApiButtonType;
		public bool bHW_Source_Change;
	}
}
