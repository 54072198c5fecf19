/*
 * Three native array pointers for recognize, nation and receipt entries, each paired with an
 * integer count.
 */
using System;

namespace AldeZo;

public struct ST_RECOGNIZE_LIST
{
    public IntPtr pstRecognizeList;
    public IntPtr pstNationList;
    public IntPtr pstReceiptList;
    public int nRecognizeCount;
    public int nNationCount;
    public int nReceiptCount;
};
