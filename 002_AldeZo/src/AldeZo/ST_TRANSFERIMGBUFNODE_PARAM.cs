/*
 * Buffer node transfer request: struct size, target node type, metadata pointer.
 */
using System;

namespace AldeZo;

public struct ST_TRANSFERIMGBUFNODE_PARAM
{
    public uint unSizeOfStruct;
    public ENUM_AVIWRAPPERIP_BUFFERNODE_TYPE enTargetImgBufNodeType;
    public IntPtr pTargetImgBufMetadata;
};
