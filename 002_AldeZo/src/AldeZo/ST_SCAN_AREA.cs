/*
 * Left, top, right and bottom edges of a scan area, stored as doubles.
 */
namespace AldeZo;

public struct ST_SCAN_AREA
{
    public double dInch_Left;
    public double dInch_Top;
    public double dInch_Right;
    public double dInch_Bottom;
};
