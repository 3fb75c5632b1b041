/*
 * Resolves the current IAibPlatformProvider from the component catalog on every access.
 */
using Telvovio.General;

namespace Telvovio.Aib.Server
{
    public static class AibPlatformProvider
    {
        public static IAibPlatformProvider Current => GComponentCatalog.Mediate<IAibPlatformProvider>();
    }
}
