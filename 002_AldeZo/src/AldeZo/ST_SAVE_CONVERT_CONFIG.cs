/*
 * Save-time conversion settings: an int enable flag, target image mode, output DPI, colour channel
 * and threshold options.
 */
namespace AldeZo;

public struct ST_SAVE_CONVERT_CONFIG
{
    public int nEnable;
    public ENUM_AVIIP_IMAGE_MODE enConvertType;
    public uint unOutputDpi;
    public ENUM_AVIIP_COLOR_CHANNEL enColorChannel;
    public int nAutoThreshold;
    public int nThresholdValue;
};
