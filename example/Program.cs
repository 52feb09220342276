// Does the host's part, as the game and BepInEx would: loads the plugins, builds a small base
// and runs the game loop a minute at a time. Settings come from BepInEx/config/ here.
using System;
using BrasaVo.Core;
using BrasaVo.Lights;
using UnityEngine;

const long PlayerID = 1001;

ZNet.instance = new ZNet();
Game.instance = new Game(new PlayerProfile(PlayerID));
Player.m_localPlayer = new Player();

// BepInEx loads the core first, as Lights depends on it.
GameObject plugins = new GameObject("BepInEx_Manager");
plugins.AddComponent<CorePlugin>();
plugins.AddComponent<LightsPlugin>();

ItemDrop wood = new ItemDrop();
wood.m_itemData.m_shared.m_name = "Wood";

Fireplace nearTorch = Build("piece_groundtorch_wood", 0f, PlayerID, false);
Fireplace farTorch = Build("piece_groundtorch_wood", 300f, PlayerID, false);
Fireplace dungeonTorch = Build("piece_groundtorch_wood", 600f, 0, false);
Fireplace kiln = Build("charcoal_kiln", 900f, PlayerID, true);

GameObject chestObject = Piece("piece_chest_wood", 2f, PlayerID);
Container chest = chestObject.AddComponent<Container>();
chest.GetInventory().AddItem("Wood", 4);

for (int minute = 1; minute <= 8; minute++)
{
    Time.realtimeSinceStartup += 60f;
    foreach (Fireplace fire in new[] { nearTorch, farTorch, dungeonTorch, kiln })
        fire.UpdateFireplace();

    Console.WriteLine($"minute {minute}: near torch {Fuel(nearTorch):0.00}, far torch {Fuel(farTorch):0.00}, " +
        $"dungeon torch {Fuel(dungeonTorch):0.00}, kiln {Fuel(kiln):0.00}; chest Wood {chest.GetInventory().CountItems("Wood")}");
}

// As the game instantiates a piece: its ZNetView first.
GameObject Piece(string prefab, float x, long creator)
{
    GameObject piece = new GameObject(prefab);
    piece.transform.position = new Vector3(x, 0f, 0f);
    piece.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, creator);
    piece.AddComponent<Piece>();
    return piece;
}

// Each fire starts with 1.5 Wood and burns one a minute.
Fireplace Build(string prefab, float x, long creator, bool kiln)
{
    GameObject piece = Piece(prefab, x, creator);
    if (kiln)
        piece.AddComponent<Smelter>();

    Fireplace fire = piece.AddComponent<Fireplace>();
    fire.m_fuelItem = wood;
    fire.m_maxFuel = 10f;
    fire.m_secPerFuel = 60f;
    piece.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 1.5f);
    return fire;
}

float Fuel(Fireplace fire)
{
    return fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
}
