/*
 * One zone's content pointer, its length and its position rectangle.
 */
using System;

namespace AldeZo;

public struct ST_ZONE_ITEM
{
    public IntPtr pszContent;
    public int nContentLength;
    public ST_RECT stPos;
};
