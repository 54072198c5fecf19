/*
 * Header first, then a 64-bit new height for a height-change operation.
 */
namespace AldeZo;

public struct ST_IMGBUFNODESPECIALOPERATION_MODIFYHEIGHTPROPERTY
{
    public ST_IMGBUFNODESPECIALOPERATION_BASE stBase;
    public ulong ullNewHeight;
};
