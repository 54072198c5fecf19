/*
 * Separate width and height resize ratios as single-precision floats.
 */
namespace AldeZo;

public struct ST_RESIZE_RATIO
{
    public float fWResizeRatio;
    public float fHResizeRatio;
};
