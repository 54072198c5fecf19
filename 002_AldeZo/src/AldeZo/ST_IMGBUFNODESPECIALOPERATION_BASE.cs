/*
 * Common header for an image buffer node operation: struct size and operation kind.
 */
namespace AldeZo;

public struct ST_IMGBUFNODESPECIALOPERATION_BASE
{
    public uint unSizeOfStruct;
    public ENUM_AVIWRAPPERIP_IMGBUFNODE_SPECIALOPERATION enSpecialOperation;
};
