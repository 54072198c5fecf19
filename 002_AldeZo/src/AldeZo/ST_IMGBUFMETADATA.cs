/*
 * Metadata for an image buffer: a size-of-struct prefix, mode, three size fields, separate X and Y
 * DPI and source properties.
 */
namespace AldeZo;

public struct ST_IMGBUFMETADATA
{
    public uint unSizeOfStruct;
    public ENUM_AVIWRAPPERIP_IMAGE_MODE enImgMode;
    public uint ulPixel;
    public uint ulPerLawByte;
    public uint ulLine;
    public uint unDpiX;
    public uint unDpiY;
    public ST_AVIWRAPPERIP_SOURCE_PROPERTY stImgBufProperty;
};
