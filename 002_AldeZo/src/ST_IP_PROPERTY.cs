/// <summary>
/// Groups general, basic and advanced image settings; Create fills only the basic part, whose
/// histogram array needs allocating.
/// </summary>
public struct ST_IP_PROPERTY
{
    public ST_GENERAL_CONFIG stGeneralConfig;
    public ST_BASIC_CONFIG stBasicConfig;
    public ST_ADVANCED_CONFIG stAdvancedConfig;

    public static ST_IP_PROPERTY Create()
    {
        return new ST_IP_PROPERTY()
        {
            stBasicConfig = ST_BASIC_CONFIG.Create(),
        };
    }
}
