/*
 * Enumerates two application kinds, Captiv8 (0) and evveLor (1).
 */
namespace Priridex
{
    public enum AppType
    {
        Captiv8, evveLor
    }
}
