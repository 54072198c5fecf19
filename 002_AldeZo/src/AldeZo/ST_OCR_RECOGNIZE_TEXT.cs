/*
 * A count plus a pointer to native recognized text.
 */
using System;

namespace AldeZo;

public struct ST_OCR_RECOGNIZE_TEXT
{
    public uint nCount;
    public IntPtr pszOCRRecognizeText;
};
