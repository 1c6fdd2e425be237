/*
 * Reports true only for the Win32NT and Win32Windows platform IDs; every other value, including
 * Unix and MacOSX, gives false.
 */
namespace UnityLinker
{
    internal static class Utilities
    {
        internal static bool IsWindows()
        {
            switch (System.Environment.OSVersion.Platform)
            {
                case System.PlatformID.Win32Windows:
                case System.PlatformID.Win32NT:
                    return true;

                default:
                    return false;
            }
        }
    }
}
