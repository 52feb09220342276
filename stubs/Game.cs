// A plain stand-in for the game, which no registry serves: only the members that the plugins,
// the example and the tests call. One process stands for this peer; other peers appear only as
// the owners of ZDOs.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID
{
    public long ID;
}

public static class ZDOVars
{
    public static readonly int s_state = 1;
    public static readonly int s_fuel = 2;
    public static readonly int s_inUse = 3;
    public static readonly int s_creator = 4;
    public static readonly int s_lastTime = 5;
}

/// <summary>
/// A networked object's shared values.
/// </summary>
public class ZDO
{
    private static long s_lastID;

    public ZDOID m_uid = new ZDOID { ID = ++s_lastID };
    private readonly int m_prefab;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    // 0 when no peer owns it.
    private long m_owner;

    public ZDO(int prefab)
    {
        m_prefab = prefab;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public int GetInt(int key, int defaultValue)
    {
        return Get(key, defaultValue);
    }

    public float GetFloat(int key, float defaultValue)
    {
        return Get(key, defaultValue);
    }

    public long GetLong(int key, long defaultValue)
    {
        return Get(key, defaultValue);
    }

    public void Set(int key, object value)
    {
        m_values[key] = value;
    }

    public bool IsOwner()
    {
        return m_owner == ZNet.instance.GetUID();
    }

    public bool HasOwner()
    {
        return m_owner != 0;
    }

    public void SetOwner(long owner)
    {
        m_owner = owner;
    }

    private T Get<T>(int key, T defaultValue)
    {
        return m_values.TryGetValue(key, out object value) ? (T)Convert.ChangeType(value, typeof(T)) : defaultValue;
    }
}

public class ZNet
{
    public static ZNet instance;

    // This peer's id, unlike any other peer's.
    private readonly long m_uid = DateTime.UtcNow.Ticks;

    public long GetUID()
    {
        return m_uid;
    }

    public DateTime GetTime()
    {
        return new DateTime(TimeSpan.FromSeconds(Time.realtimeSinceStartup).Ticks);
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    // Each piece gets its ZDO as it is built, owned by this peer.
    private void Awake()
    {
        m_zdo = new ZDO(name.GetHashCode());
        m_zdo.SetOwner(ZNet.instance.GetUID());
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return m_zdo.IsOwner();
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

public class PlayerProfile
{
    private readonly long m_playerID;

    public PlayerProfile(long playerID)
    {
        m_playerID = playerID;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }
}

public class Game
{
    public static Game instance;

    private readonly PlayerProfile m_playerProfile;

    public Game(PlayerProfile playerProfile)
    {
        m_playerProfile = playerProfile;
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }
}

public class Player
{
    public static Player m_localPlayer;
}

public class Piece : MonoBehaviour
{
}

public class Smelter : MonoBehaviour
{
}

public class ItemDrop
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name;
        }
    }
}

/// <summary>
/// Item counts by name.
/// </summary>
public class Inventory
{
    private readonly Dictionary<string, int> m_items = new Dictionary<string, int>();

    public void AddItem(string name, int amount)
    {
        m_items[name] = CountItems(name) + amount;
    }

    public int CountItems(string name)
    {
        return m_items.TryGetValue(name, out int count) ? count : 0;
    }

    public void RemoveItem(string name, int amount, int itemQuality, bool worldLevelBased)
    {
        m_items[name] = Math.Max(0, CountItems(name) - amount);
    }
}

public class Fireplace : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public float m_maxFuel;
    public bool m_infiniteFuel;
    public float m_secPerFuel;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// For the ZDO's owner: burns the fuel for the game time since the last update, then stamps
    /// that time.
    /// </summary>
    public void UpdateFireplace()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner())
            return;

        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        double seconds = TimeSpan.FromTicks(now - zdo.GetLong(ZDOVars.s_lastTime, now)).TotalSeconds;

        if (zdo.GetInt(ZDOVars.s_state, 1) == 1 && !m_infiniteFuel)
            zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, zdo.GetFloat(ZDOVars.s_fuel, 0f) - (float)(seconds / m_secPerFuel)));

        zdo.Set(ZDOVars.s_lastTime, now);
    }
}

public class Container : MonoBehaviour
{
    public bool m_autoDestroyEmpty;
    public bool m_checkGuardStone = true;
    // A private chest opens only for the player who built it.
    public bool m_private;

    private ZNetView m_nview;
    private Inventory m_inventory;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory();
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    private bool CheckAccess(long playerID)
    {
        return !m_private || m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) == playerID;
    }

    // The reload from the network; here there is nothing newer to read.
    private bool Load()
    {
        return false;
    }
}

/// <summary>
/// A ward: within its radius, only its permitted players may open what it guards.
/// </summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius;
    public List<long> m_permitted = new List<long>();

    private void Awake()
    {
        s_allAreas.Add(this);
    }

    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        long playerID = Game.instance.GetPlayerProfile().GetPlayerID();
        foreach (PrivateArea area in s_allAreas)
        {
            if (area == null || area.m_permitted.Contains(playerID))
                continue;

            float reach = area.m_radius + radius;
            if ((area.transform.position - point).sqrMagnitude < reach * reach)
                return false;
        }

        return true;
    }
}
