/*
 * Defines four log categories numbered 0 through 3, with debug first.
 */
namespace AviCore
{
    public enum AVISL_LOGTYPE
    {
        LOGTYPE_DEBUG = 0,
        LOGTYPE_STATUS,
        LOGTYPE_APLOG,
        LOGTYPE_IPLOG
    };
}
