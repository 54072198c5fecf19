/*
 * A count and a pointer to native zone items.
 */
using System;

namespace AldeZo;

public struct ST_ZONE_RESULT
{
    public int nCount;
    public IntPtr pstZoneItem;
};
