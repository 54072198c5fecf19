/*
 * Three unsigned source values: boundary, BGR order and bottom-up.
 */
namespace AldeZo;

public struct ST_SOURCE_PROPERTY
{
    public uint ulBoundary;
    public uint ulBGROrder;
    public uint ulBottomUp;
};
