/*
 * Holds a shared path-length limit of 512 that only this assembly can see.
 */
namespace AviCore
{
    internal static class Constants
    {
        public const int AVI_MAXPATH_LEN = 512;
    };
}
