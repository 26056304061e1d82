/*
 * Lists Windows releases from XP to 8, each with a 64-bit variant.
 */
namespace Priridex.SystemServices
{
    public enum HostOperatingSystem
    {
        UNKNOWN,
        UNKNOWN_64,
        XP,
        XP_64,
        VISTA,
        VISTA_64,
        SEVEN,
        SEVEN_64,
        EIGHT,
        EIGHT_64
    }
}
