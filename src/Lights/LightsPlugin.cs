/*
 * Sets up the Lights module. Once the core API check passes, it binds the three Lights settings,
 * registers each with the core Settings, and stores the results in the static fields that
 * FireplacePatch and ChestFeed read. It then applies every Harmony patch in this assembly under
 * its own Harmony ID, and removes them again on destroy.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using BrasaVo.Core;
using UnityEngine;

namespace BrasaVo.Lights
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(CorePlugin.PluginGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class LightsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.brasavo.lights";
        public const string PluginName = "BrasaVo Lights";
        public const string PluginVersion = ModVersion.Value;
        private const int RequiredCoreApi = 1;

        private Harmony _harmony;

        private void Awake()
        {
            // If the core API check fails, Awake stops here: no settings are bound and no patches
            // are applied, so fires keep their normal fuel use.
            if (!CorePlugin.RequireApi(PluginName, RequiredCoreApi))
                return;

            FireplacePatch.Mode = Settings.Register(PluginName, Config.Bind(
                "Lights",
                "Mode",
                LightMode.Infinite,
                "Infinite: torches, braziers, campfires and hearths never run out. " +
                "ChestFed: they burn real fuel taken from containers in range and go out when there is none. " +
                "Vanilla: normal fuel use. Crafting fires (kilns, smelters, ovens...) always use fuel normally."));

            FireplacePatch.PlayerBuiltOnly = Settings.Register(PluginName, Config.Bind(
                "Lights",
                "PlayerBuiltOnly",
                true,
                "Only lights a player built. Torches in dungeons and abandoned villages keep burning down."));

            ChestFeed.Range = Settings.Register(PluginName, Config.Bind(
                "Lights",
                "ContainerRange",
                ChestFeed.DefaultRange,
                "ChestFed mode only: how far, in metres, a light will reach for its fuel. " +
                "Only containers the player near the light could open themselves are used: " +
                "never someone else's private chest, or one inside a ward that player is not permitted on."));

            _harmony = new Harmony(PluginGuid);
            // Patching comes after the settings are assigned, so the first UpdateFireplace prefix
            // already sees the configured mode.
            _harmony.PatchAll(typeof(LightsPlugin).Assembly);

            Logger.LogInfo($"{PluginName} {PluginVersion} loaded; mode {FireplacePatch.Mode.Value}");
        }

        private void OnDestroy()
        {
            // Null-conditional because _harmony stays null when Awake returned early at the API
            // check.
            _harmony?.UnpatchSelf();
        }
    }
}
