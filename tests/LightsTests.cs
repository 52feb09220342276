/*
 * Each test writes a mode into the config file, loads CorePlugin and LightsPlugin onto one host
 * GameObject, and builds torches and chests at points along the x axis. It then moves the clock
 * forward by hand and calls each fire's update directly. The constructor resets the network, game
 * and local player singletons and deletes the config file, so each test starts from the defaults.
 * Console output is captured so tests can assert on log lines. Fuel and chest contents are read
 * back through each object's ZDO and inventory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BrasaVo.Core;
using BrasaVo.Lights;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BrasaVo.Tests
{
    /// <summary>
    /// Loads the plugins as the host does and drives the fires through the game's own update.
    /// The plugins keep static state, so these tests run one at a time, unload what they load,
    /// and each names its own prefabs.
    /// </summary>
    public class LightsTests : IDisposable
    {
        /// <summary>
        /// This is the creator id stamped on every built piece and the local profile's id, so
        /// pieces count as built by this player; PlayerID + 1 stands for another creator.
        /// </summary>
        private const long PlayerID = 7;
        /// <summary>
        /// This must match the path BaseUnityPlugin derives from the Lights plugin's GUID; the
        /// first test reads the defaults back from it.
        /// </summary>
        private const string ConfigPath = "BepInEx/config/com.brasavo.lights.cfg";

        private readonly List<GameObject> _built = new List<GameObject>();
        /// <summary>
        /// The original writer is kept so Dispose can restore it after the constructor points
        /// Console at _log.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        /// <summary>
        /// This is the fuel item every torch takes; its name "Wood" is the same item name the
        /// chests are filled with and counted by.
        /// </summary>
        private readonly ItemDrop _wood = new ItemDrop();

        public LightsTests()
        {
            ZNet.instance = new ZNet();
            Game.instance = new Game(new PlayerProfile(PlayerID));
            Player.m_localPlayer = new Player();
            _wood.m_itemData.m_shared.m_name = "Wood";
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.Delete(ConfigPath);
            // From here every ManualLogSource line lands in _log, where the core API test and the
            // starved-fire test search for their messages.
            Console.SetOut(_log);
        }

        public void Dispose()
        {
            // Destroying the plugins object removes its patches, as the first test checks, so
            // leftovers would leak patches into the next test.
            _built.ForEach(UnityEngine.Object.Destroy);
            Console.SetOut(_console);
        }

        [Fact]
        public void LoadingWritesTheDefaultsAndPatchesTheGameUntilUnloaded()
        {
            GameObject plugins = Load(null);

            string config = File.ReadAllText(ConfigPath);
            Assert.Contains("Mode = Infinite", config);
            Assert.Contains("PlayerBuiltOnly = True", config);
            Assert.Contains("ContainerRange = 100", config);
            Assert.True(Harmony.HasAnyPatches(LightsPlugin.PluginGuid));

            UnityEngine.Object.Destroy(plugins);
            // Destroying the host object must remove every patch made under the plugin's id.
            Assert.False(Harmony.HasAnyPatches(LightsPlugin.PluginGuid));
        }

        [Fact]
        public void AnUnmetCoreApiIsRefusedAndLogged()
        {
            Load(null);

            // This asks for one API level above what the core provides, so the check must fail and
            // log an error naming the caller.
            Assert.False(CorePlugin.RequireApi("Test plugin", CorePlugin.Api + 1));
            Assert.Contains("[Error  : BrasaVo Core] Test plugin needs core API 2, but BrasaVo Core", _log.ToString());
        }

        [Fact]
        public void InfiniteKeepsAPlayerBuiltTorchFull()
        {
            Load("Infinite");
            Fireplace torch = Torch(Build("infinite_torch", 0f), 0.5f);

            // A minute at 60 seconds per fuel would burn 1 unit and empty the 0.5 start, but
            // Infinite mode must leave the torch at its 10 maximum.
            Run(60f, torch);

            Assert.Equal(10f, Fuel(torch));
        }

        [Fact]
        public void ChestFedTakesOneItemFromTheNearestChest()
        {
            Load("ChestFed");
            Fireplace torch = Torch(Build("chestfed_torch", 0f), 0.5f);
            Container near = Chest(3f, 2);
            Container far = Chest(5f, 2);

            // No time passes, so the rise from 0.5 to 1.5 is exactly one Wood, taken from the
            // chest at x=3 rather than the one at x=5.
            Run(0f, torch);

            Assert.Equal(1.5f, Fuel(torch));
            Assert.Equal(1, Wood(near));
            Assert.Equal(2, Wood(far));
        }

        [Fact]
        public void VanillaLetsATorchBurnDown()
        {
            Load("Vanilla");
            Fireplace torch = Torch(Build("vanilla_torch", 0f), 0.5f);
            Container chest = Chest(1f, 2);

            // Thirty seconds burn 0.5 fuel and empty the torch, and Vanilla must not touch the
            // chest even though it is 1 away.
            Run(30f, torch);

            Assert.Equal(0f, Fuel(torch));
            Assert.Equal(2, Wood(chest));
        }

        [Fact]
        public void CraftingFiresEndlessFiresLoosePiecesAndUnbuiltFiresAreNoLights()
        {
            Load("Infinite");
            GameObject kiln = Build("rules_kiln", 0f);
            kiln.AddComponent<Smelter>();
            Fireplace crafting = Torch(kiln, 1f);
            Fireplace endless = Torch(Build("rules_endless", 0f), 1f);
            endless.m_infiniteFuel = true;
            Fireplace loose = Torch(Build("rules_loose", 0f, false), 1f);
            Fireplace unbuilt = Torch(Build("rules_unbuilt", 0f), 1f);
            Zdo(unbuilt).Set(ZDOVars.s_creator, 0L);

            // Each fire starts at 1 and burns 0.5 over 30 seconds unless the plugin tops it up: a
            // Smelter's fire, a non-Piece and a piece whose creator is 0 must all be left to burn,
            // and the m_infiniteFuel one is expected to stay at 1.
            Run(30f, crafting, endless, loose, unbuilt);

            Assert.Equal(0.5f, Fuel(crafting), 3);
            Assert.Equal(1f, Fuel(endless));
            Assert.Equal(0.5f, Fuel(loose), 3);
            Assert.Equal(0.5f, Fuel(unbuilt), 3);
        }

        [Fact]
        public void ChestFedPassesOverChestsThePlayerMayNotUse()
        {
            Load("ChestFed");
            Fireplace torch = Torch(Build("passover_torch", 0f), 0f);
            // The chest at 101 lies beyond the default ContainerRange of 100; the next four are
            // made unusable below: in use, auto-destroyed when empty, private to another creator,
            // and inside a ward of radius 0.5 at x=4.
            Container[] chests = { Chest(101f, 5), Chest(1f, 5), Chest(2f, 5), Chest(3f, 5), Chest(4f, 5) };
            Zdo(chests[1]).Set(ZDOVars.s_inUse, 1);
            chests[2].m_autoDestroyEmpty = true;
            chests[3].m_private = true;
            Zdo(chests[3]).Set(ZDOVars.s_creator, PlayerID + 1);
            Build("passover_ward", 4f).AddComponent<PrivateArea>().m_radius = 0.5f;

            Run(0f, torch);
            Assert.All(chests, chest => Assert.Equal(5, Wood(chest)));

            // Another peer's chest is left alone; one that no peer owns is claimed.
            Container owned = Chest(5f, 5);
            // Ownership by ZNet's own uid plus one means another peer holds this chest.
            Zdo(owned).SetOwner(ZNet.instance.GetUID() + 1);
            // Ten seconds after the last failed search lets the starved torch look again.
            Run(10f, torch);
            Assert.Equal(5, Wood(owned));

            // Owner 0 means no peer holds the chest, so the plugin may claim it and take from it.
            Zdo(owned).SetOwner(0);
            Run(10f, torch);
            Assert.Equal(4, Wood(owned));
        }

        [Fact]
        public void AStarvedFireSaysItHasGoneOutOnceAndLooksAgainAfterTenSeconds()
        {
            Load("ChestFed");
            Fireplace torch = Torch(Build("starved_torch", 0f), 0f);

            // The first run finds no chest, and at 10 seconds the torch looks again and still
            // finds none. The chest added after that must wait a full ten seconds: after 9 more
            // seconds it is untouched, and after the tenth one Wood is taken.
            Run(0f, torch);
            Run(10f, torch);
            Container chest = Chest(1f, 5);
            Run(9f, torch);
            Assert.Equal(5, Wood(chest));

            Run(1f, torch);
            Assert.Equal(4, Wood(chest));
            // The gone-out message must appear once, even though two searches failed.
            Assert.Single(Regex.Matches(_log.ToString(), "has gone out"));
        }

        [Fact]
        public void ADestroyedContainerLeavesTheRegistry()
        {
            Load("ChestFed");
            Fireplace torch = Torch(Build("registry_torch", 0f), 0f);
            // The search prunes the containers that earlier tests destroyed.
            Run(0f, torch);
            // Taken as a baseline after pruning, so only this test's chest changes the count.
            int known = ContainerRegistry.KnownContainers;

            Container chest = Chest(1f, 0);
            Assert.Equal(known + 1, ContainerRegistry.KnownContainers);

            UnityEngine.Object.Destroy(chest.gameObject);
            // Ten seconds lets the starved torch search again, and that search prunes the
            // destroyed chest.
            Run(10f, torch);
            Assert.Equal(known, ContainerRegistry.KnownContainers);
        }

        /// <summary>
        /// Loads the plugins, with the mode written to the config file first unless it is null.
        /// </summary>
        private GameObject Load(string mode)
        {
            // Only the mode is written; other keys such as PlayerBuiltOnly and ContainerRange keep
            // their defaults when the plugin binds them.
            if (mode != null)
                File.WriteAllText(ConfigPath, $"[Lights]\nMode = {mode}\n");

            GameObject plugins = new GameObject("plugins");
            _built.Add(plugins);
            plugins.AddComponent<CorePlugin>();
            plugins.AddComponent<LightsPlugin>();
            return plugins;
        }

        // Built as the game instantiates a player's piece: its ZNetView first.
        private GameObject Build(string prefab, float x, bool piece = true)
        {
            GameObject built = new GameObject(prefab);
            _built.Add(built);
            built.transform.position = new Vector3(x, 0f, 0f);
            // The creator id is set right after the ZNetView is added, before any Piece, so the
            // object counts as built by PlayerID; pass piece false for a loose object with no
            // Piece.
            built.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, PlayerID);
            if (piece)
                built.AddComponent<Piece>();

            return built;
        }

        // Burns one Wood a minute, from now on.
        private Fireplace Torch(GameObject piece, float fuel)
        {
            Fireplace fire = piece.AddComponent<Fireplace>();
            fire.m_fuelItem = _wood;
            fire.m_maxFuel = 10f;
            fire.m_secPerFuel = 60f;
            Zdo(fire).Set(ZDOVars.s_fuel, fuel);
            // The last burn time is set to now, so the first update burns only for the time Run
            // adds and not for the whole clock so far.
            Zdo(fire).Set(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks);
            return fire;
        }

        private Container Chest(float x, int wood)
        {
            Container chest = Build("chest", x).AddComponent<Container>();
            chest.GetInventory().AddItem("Wood", wood);
            return chest;
        }

        private static void Run(float seconds, params Fireplace[] fires)
        {
            // Run moves the clock forward before each update; a zero step lets an update feed a
            // fire without burning any fuel.
            Time.realtimeSinceStartup += seconds;
            foreach (Fireplace fire in fires)
                fire.UpdateFireplace();
        }

        private static ZDO Zdo(Component component)
        {
            return component.GetComponent<ZNetView>().GetZDO();
        }

        private static float Fuel(Fireplace fire)
        {
            // This reads the synced fuel value and gives 0 when none has been set.
            return Zdo(fire).GetFloat(ZDOVars.s_fuel, 0f);
        }

        private static int Wood(Container chest)
        {
            return chest.GetInventory().CountItems("Wood");
        }
    }
}
