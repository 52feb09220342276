/*
 * Holds the version string that the Lights plugin uses as its BepInEx version.
 */
namespace BrasaVo
{
    internal static class ModVersion
    {
        public const string Value = "1.0.14";
    }
}
