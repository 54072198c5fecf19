/*
 * Two integers describing OCR support: a tool value and an ability value.
 */
namespace AldeZo;

public struct ST_OCR_SUPPORT
{
    public int OCR_SUPPORT_TOOL;
    public int OCR_SUPPORT_ABILITY;
};
