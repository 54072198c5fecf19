/// <summary>
/// Bundles a file-name rule, a TIFF base count and a colour channel; Create returns the same
/// all-zero value as default.
/// </summary>
public struct ST_OTHER_CONFIG
{
    public ST_FILE_NAME_RULE stFileNameRule;
    public uint unTiffBaseCount;
    public ENUM_AVIIP_COLOR_CHANNEL enColorChannel;

    public static ST_OTHER_CONFIG Create()
    {
        return new ST_OTHER_CONFIG()
        {
        };
    }
};
