// Stand-in for the game's own assembly: the network's clock, the world's data objects and their views.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>This peer's id: the owner of the data objects it creates.</summary>
    public static long s_uid = 1;
    /// <summary>Seconds of game time since the world began; runs with the frames.</summary>
    public double m_netTime;

    private void Awake() => instance = this;
    private void Update() => m_netTime += Time.deltaTime;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);
}

/// <summary>One object's saved and shared values, by the stable hash of their key.</summary>
public partial class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public long m_owner = ZNet.s_uid;

    private T Get<T>(int key, T def) => m_values.TryGetValue(key, out var v) && v is T t ? t : def;
    public long GetLong(int keyHash, long def) => Get(keyHash, def);
    public long GetLong(string key, long def) => Get(key.GetStableHashCode(), def);
    public int GetInt(string key, int def) => Get(key.GetStableHashCode(), def);
    public bool GetBool(string key, bool def) => Get(key.GetStableHashCode(), def);
    public float GetFloat(string key, float def) => Get(key.GetStableHashCode(), def);
    public void Set(int keyHash, long value) => m_values[keyHash] = value;
    public void Set(string key, long value) => m_values[key.GetStableHashCode()] = value;
    public void Set(string key, int value) => m_values[key.GetStableHashCode()] = value;
    public void Set(string key, bool value) => m_values[key.GetStableHashCode()] = value;
    public void Set(string key, float value) => m_values[key.GetStableHashCode()] = value;
}

public static partial class ZDOVars
{
    public static int s_plantTime = "plantTime".GetStableHashCode();
}

/// <summary>Ties a game object to its data object; a new object gets a new one, owned here.</summary>
public partial class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZNet.s_uid;
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.m_owner = ZNet.s_uid; }
}
