using BepInEx;
using BepInEx.Logging;

namespace BrasaVo.Core
{
    /// <summary>
    /// The plugin the BrasaVo mods depend on: their shared log, and the API level they check.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class CorePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.brasavo.core";
        public const string PluginName = "BrasaVo Core";
        public const string PluginVersion = ModVersion.Value;

        /// <summary>
        /// Raised only when the core changes in a way that its plugins can tell.
        /// </summary>
        public const int Api = 1;

        public static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded; API {Api}");
        }

        /// <summary>
        /// Whether the core offers at least the API level a plugin needs. When it does not, says
        /// so, and the plugin is to stay off.
        /// </summary>
        public static bool RequireApi(string pluginName, int api)
        {
            if (api <= Api)
                return true;

            Log.LogError($"{pluginName} needs core API {api}, but {PluginName} {PluginVersion} offers {Api}; {pluginName} stays off");
            return false;
        }
    }
}
