/*
 * Exposes the build's version label as one constant string, prefixed with V.
 */
namespace Licensing {

    internal static class BuildInfo {
        public const string Version = "V" + "2026.11.01.01";
    }
}
