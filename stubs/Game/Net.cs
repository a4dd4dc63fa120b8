// Stand-in for the game's own assembly: the network clock, networked objects and their data, the prefab scene and the item database.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>
    /// The clock in this stub starts at this fixed point and runs with Unity's time since startup,
    /// where the game's ZNet takes its time from the network.
    /// </summary>
    private static readonly DateTime s_worldStart = new DateTime(2000, 1, 1);

    private void Awake() => instance = this;
    /// <summary>The network time: the world's start plus the seconds played.</summary>
    public DateTime GetTime() => s_worldStart.AddSeconds(Time.timeAsDouble);
}

/// <summary>The shared data of one networked object, by key hash (a name is hashed), and the peer that owns it.</summary>
public partial class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public long m_owner;
    public bool IsOwner() => m_owner == ZNetView.m_sessionID;

    public string GetString(int hash, string defaultValue = "") => m_values.TryGetValue(hash, out var v) && v is string s ? s : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    private T Get<T>(int key, T def) => m_values.TryGetValue(key, out var v) && v is T t ? t : def;
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public long GetLong(string key, long def) => Get(key.GetStableHashCode(), def);
    public int GetInt(string key, int def) => Get(key.GetStableHashCode(), def);
    public bool GetBool(string key, bool def) => Get(key.GetStableHashCode(), def);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public float GetFloat(string key, float def) => Get(key.GetStableHashCode(), def);
    public void Set(string key, long value) => m_values[key.GetStableHashCode()] = value;
    public void Set(string key, int value) => m_values[key.GetStableHashCode()] = value;
    public void Set(string key, bool value) => m_values[key.GetStableHashCode()] = value;
    public void Set(string key, float value) => m_values[key.GetStableHashCode()] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
}

public static partial class ZDOVars
{
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
}

public partial class ZNetView : MonoBehaviour
{
    // This peer's id; the host owns every object it spawns (one peer, no server).
    public static long m_sessionID = 1;
    private ZDO m_zdo;

    /// <summary>
    /// Each view here makes its own new ZDO owned by this peer, where in the game a view gets its
    /// ZDO from the networked scene.
    /// </summary>
    private void Awake() => m_zdo = new ZDO { m_owner = m_sessionID };
    private void OnDestroy() => m_zdo = null;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == m_sessionID;
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.m_owner = m_sessionID; }
    public ZDO GetZDO() => m_zdo;
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name) ?? m_nonNetViewPrefabs.Find(p => p != null && p.name == name);
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(p => p != null && p.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(g => g != null && g.name.GetStableHashCode() == hash);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash);
}

public static partial class Utils
{
    /// <summary>The name of the prefab an object was spawned from: its name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string n = gameObject.name;
        int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return i < 0 ? n : n.Substring(0, i);
    }
}

/// <summary>Animations shared over the network; triggers go to the object's animator.</summary>
public partial class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake() => m_animator = GetComponentInChildren<Animator>();
    /// <summary>
    /// In this stub the trigger reaches only the local animator, while the game's ZSyncAnimation
    /// also shares it with the other peers.
    /// </summary>
    public void SetTrigger(string name) { if (m_animator != null) m_animator.SetTrigger(name); }
}
