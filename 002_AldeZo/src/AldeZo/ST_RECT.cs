/*
 * Rectangle edges as unsigned integers: left, top, right, bottom.
 */
namespace AldeZo;

public struct ST_RECT
{
    public uint nLeft;
    public uint nTop;
    public uint nRight;
    public uint nBottom;
};
