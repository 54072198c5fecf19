/*
 * Left, top, right and bottom margins, all in the unit enUnit gives.
 */
namespace AldeZo;

public struct ST_MARGIN_EDGE
{
    public ENUM_AVIIP_MARGIN_UNIT enUnit;
    public double dMarginLeft;
    public double dMarginTop;
    public double dMarginRight;
    public double dMarginBottom;
};
