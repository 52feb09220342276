using System;
using System.Collections.Generic;
using HarmonyLib;
using BrasaVo.Core;
using UnityEngine;

namespace BrasaVo.Lights
{
    /// <summary>
    /// Every container is recorded as it wakes, so the fuel search scans this list rather than the
    /// scene.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    public static class ContainerRegistry
    {
        private static readonly List<Container> Loaded = new List<Container>();

        /// <summary>
        /// Includes destroyed containers not yet pruned.
        /// </summary>
        public static int KnownContainers { get { return Loaded.Count; } }

        private static void Postfix(Container __instance)
        {
            Loaded.Add(__instance);

            // Destroyed containers linger in the list until it is pruned.
            if (Loaded.Count > 1024)
                Live();
        }

        /// <summary>
        /// The list with destroyed containers removed, packed down rather than
        /// copied so the per-frame caller never allocates. Iterated in reverse so
        /// removal cannot skip an element.
        /// </summary>
        internal static List<Container> Live()
        {
            for (int i = Loaded.Count - 1; i >= 0; i--)
            {
                // Unity's == reports a destroyed container as null.
                if (Loaded[i] == null)
                    Loaded.RemoveAt(i);
            }

            // The shared list itself is returned, not a copy. Add no containers while iterating
            // it.
            return Loaded;
        }
    }

    /// <summary>
    /// Keeps a fireplace burning by carrying fuel out of the containers around it.
    /// </summary>
    public static class ChestFeed
    {
        // How far, in metres, a light reaches for fuel. Compared on the squared
        // distance.
        public static Setting<float> Range;
        /// <summary>
        /// The setting's default, also used while Range is unregistered.
        /// </summary>
        internal const float DefaultRange = 100f;

        // How long, in real seconds, a starved fire waits before it looks again:
        // a rate limit on the container search.
        private const float RetrySeconds = 10f;

        // Fires that ran dry with nothing to take, and when each may look again.
        // Cleared whole once it grows past 256 entries.
        private static readonly Dictionary<ZDOID, Starvation> Starved = new Dictionary<ZDOID, Starvation>();

        /// <summary>
        /// Gives a fire one fuel item, taken from a container nearby, once its fuel
        /// has burnt down below one item.
        /// </summary>
        internal static void TopUp(Fireplace fire, ZDO zdo)
        {
            // Only a fire that is switched on.
            if (zdo.GetInt(ZDOVars.s_state, 1) != 1)
                return;

            // Measured in fuel items: 0.4 means less than half an item is left.
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);

            // At 1 and above the fire still has at least one whole item left.
            if (fuel >= 1f)
                return;

            // A fire without a fuel item has nothing to take.
            if (fire.m_fuelItem == null)
                return;

            // Access is judged for the local player, so with none nothing is fed.
            if (Player.m_localPlayer == null || Game.instance == null)
                return;

            // A fire that found nothing last time waits before looking again.
            Starved.TryGetValue(zdo.m_uid, out Starvation wait);
            // A fire with no entry gets the default wait, with RetryAt 0, so it looks at once.
            if (Time.realtimeSinceStartup < wait.RetryAt)
                return;

            string fuelItem = fire.m_fuelItem.m_itemData.m_shared.m_name;
            long playerID = Game.instance.GetPlayerProfile().GetPlayerID();

            Container chest = NearestWithFuel(fire.transform.position, fuelItem, playerID);
            // TakeOne can still fail, through ownership or a chest emptied meanwhile. That counts
            // as finding nothing.
            if (chest != null && TakeOne(chest, fuelItem))
            {
                Starved.Remove(zdo.m_uid);
                // Adds exactly one item to what is left, so 0.25 becomes 1.25.
                zdo.Set(ZDOVars.s_fuel, fuel + 1f);

                CorePlugin.Log.LogInfo($"Lights: {Named(fire)} {At(fire.transform.position)} took 1 {fuelItem} from {Named(chest)} {At(chest.transform.position)}");
                return;
            }

            // Announced once per outage, not once per retry.
            if (!wait.Announced && fuel <= 0f)
            {
                // Only a fire at zero is out. One burning its last fraction retries without a
                // message.
                wait.Announced = true;

                CorePlugin.Log.LogInfo($"Lights: {Named(fire)} {At(fire.transform.position)} has gone out; no {fuelItem} in any container within {CurrentRange():0} metres");
            }

            // Real time, so 125.0 gives a next look at 135.0.
            wait.RetryAt = Time.realtimeSinceStartup + RetrySeconds;
            // Starvation is a struct, so the changed copy must be stored back.
            Starved[zdo.m_uid] = wait;

            // Clearing forgets every wait and announcement, so those fires search at once and may
            // announce again.
            if (Starved.Count > 256)
                Starved.Clear();
        }

        /// <summary>
        /// The closest container in range that holds the fuel, is not in use, does
        /// not vanish when empty, and that the player could open himself.
        /// </summary>
        private static Container NearestWithFuel(Vector3 firePosition, string fuelItem, long playerID)
        {
            // For a 100 metre range the squared limit is 10000. At range 0 nothing qualifies,
            // since no distance is below 0.
            float range = CurrentRange();
            float best = range * range;
            Container found = null;

            foreach (Container container in ContainerRegistry.Live())
            {
                // Distance is tested first as the cheapest filter. best shrinks to the nearest
                // found, and ties keep the earlier container.
                float sqrDistance = (container.transform.position - firePosition).sqrMagnitude;
                if (sqrDistance >= best)
                    continue;

                ZNetView nview = ContainerNView(container);
                if (nview == null || !nview.IsValid())
                    continue;

                // A container that is open is left alone.
                if (nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
                    continue;

                if (container.m_autoDestroyEmpty)
                    continue;

                if (!MayUse(container, playerID))
                    continue;

                if (container.GetInventory().CountItems(fuelItem) <= 0)
                    continue;

                found = container;
                best = sqrDistance;
            }

            return found;
        }

        /// <summary>
        /// The game's own access check for opening a container, without its
        /// message: no private chest of another player, and no chest inside a ward
        /// the player is not permitted on.
        /// </summary>
        private static bool MayUse(Container container, long playerID)
        {
            if (!CheckAccess(container, playerID))
                return false;

            return !container.m_checkGuardStone || PrivateArea.CheckAccess(container.transform.position, 0f, false, false);
        }

        private static bool TakeOne(Container container, string fuelItem)
        {
            ZNetView nview = ContainerNView(container);
            // Nothing is removed unless this peer can take ownership of the container's ZDO.
            if (!Compat.TakeOwnership(nview.GetZDO()))
                return false;

            // Load before reading, so a chest changed meanwhile is read as it
            // now stands.
            ReloadContents(container);

            Inventory inventory = container.GetInventory();
            // Checked again after the reload, as another peer may have taken the last one.
            if (inventory.CountItems(fuelItem) <= 0)
                return false;

            inventory.RemoveItem(fuelItem, 1, -1, false);

            return true;
        }

        // Read live, so a changed setting takes effect at once.
        private static float CurrentRange()
        {
            // A negative setting is clamped to 0.
            return Range != null ? Mathf.Max(0f, Range.Value) : DefaultRange;
        }

        private static string Named(Component component)
        {
            return component.name.Replace("(Clone)", "");
        }

        private static string At(Vector3 position)
        {
            // Rounded to whole metres, so (12.6, 30.2, -4.4) prints as (13, 30, -4).
            return $"({position.x:0}, {position.y:0}, {position.z:0})";
        }

        private readonly static AccessTools.FieldRef<Container, ZNetView> ContainerNView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        // Both methods are private in the game.
        private readonly static Func<Container, long, bool> CheckAccess =
            AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"), null, false, new[] { typeof(Container), typeof(long) });
        private readonly static Func<Container, bool> ReloadContents =
            AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"), null, false, new[] { typeof(Container) });

        /// <summary>
        /// The default value has RetryAt 0 and Announced false, meaning no wait and no message yet.
        /// </summary>
        private struct Starvation
        {
            public float RetryAt;
            public bool Announced;
        }
    }
}
