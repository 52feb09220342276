using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using BrasaVo.Core;
using UnityEngine;

namespace BrasaVo.Lights
{
    public enum LightMode
    {
        // Normal fuel consumption.
        Vanilla,

        // Fuel never runs down.
        Infinite,

        // Fuel is taken from nearby containers, and the light goes out when
        // there is nothing to take.
        ChestFed,
    }

    /// <summary>
    /// Which fireplaces are light sources, and what they do about fuel.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UpdateFireplace))]
    public static class FireplacePatch
    {
        /// <summary>
        /// m_nview is not public on Fireplace, so it is read through a field reference built once.
        /// </summary>
        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> NView =
            AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");

        // A fireplace that carries any of these components is a crafting station,
        // whatever else it is, and never a light.
        private static readonly string[] CraftingComponents =
        {
            "CraftingStation",
            "CookingStation",
            "Smelter",
            "Fermenter",
            "Incinerator",
        };

        // Decided once per prefab rather than on every frame: which fireplaces are
        // counted as lights.
        private static readonly Dictionary<int, bool> IsLightByPrefab = new Dictionary<int, bool>();

        /// <summary>
        /// Counts every prefab decided so far, non-lights as well as lights.
        /// </summary>
        public static int KnownLightTypes { get { return IsLightByPrefab.Count; } }

        public static Setting<LightMode> Mode;
        public static Setting<bool> PlayerBuiltOnly;

        /// <summary>
        /// Runs before each UpdateFireplace, so fuel written here is what that same update sees.
        /// </summary>
        private static void Prefix(Fireplace __instance)
        {
            // Until the setting is registered, fires behave as Vanilla.
            LightMode mode = Mode == null ? LightMode.Vanilla : Mode.Value;

            if (mode == LightMode.Vanilla)
                return;

            ZNetView nview = NView(__instance);
            if (nview == null || !nview.IsValid())
                return;

            // Only the owner of the fire's ZDO writes its fuel, so peers do not each top it up.
            if (!nview.IsOwner())
                return;

            ZDO zdo = nview.GetZDO();

            if (!IsManagedLight(__instance, zdo.GetPrefab()))
                return;

            // Pieces with no creator were not built by a player.
            if (PlayerBuiltOnly != null && PlayerBuiltOnly.Value && zdo.GetLong(ZDOVars.s_creator, 0) == 0)
                return;

            if (mode == LightMode.Infinite)
            {
                // Written only when below the maximum, so a full fire costs no ZDO write each
                // frame. Fuel above the maximum is left as it is.
                if (zdo.GetFloat(ZDOVars.s_fuel, 0f) < __instance.m_maxFuel)
                    zdo.Set(ZDOVars.s_fuel, __instance.m_maxFuel);

                // Stamping the last update time keeps the base from decaying the fuel.
                zdo.Set(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks);
            }
            else
            {
                ChestFeed.TopUp(__instance, zdo);
            }
        }

        /// <summary>
        /// Whether a fireplace is a light whose fuel is managed here, decided once
        /// per prefab. A crafting station is never a light.
        /// </summary>
        private static bool IsManagedLight(Fireplace fire, int prefabHash)
        {
            // The first fireplace seen for a prefab decides for every other with the same hash.
            if (IsLightByPrefab.TryGetValue(prefabHash, out bool cached))
                return cached;

            bool light = true;

            if (fire.m_infiniteFuel || fire.m_secPerFuel <= 0)
            {
                // These burn no fuel to manage.
                light = false;
            }
            else if (fire.GetComponent<Piece>() == null)
            {
                // Only placed pieces count.
                light = false;
            }
            else
            {
                // Looked up by type name, so a name that matches no component simply finds
                // nothing.
                for (int i = 0; i < CraftingComponents.Length; i++)
                {
                    if (fire.GetComponent(CraftingComponents[i]) != null)
                    {
                        light = false;
                        break;
                    }
                }
            }

            // Non-lights are cached too, so their check is not repeated.
            IsLightByPrefab[prefabHash] = light;

            if (light)
                CorePlugin.Log.LogInfo($"Lights: {fire.name.Replace("(Clone)", "")} counts as a light");

            return light;
        }
    }
}
