// Stand-in for the game's own assembly: the world's zone system with its global keys, and the game's stable string hash.
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
}

public static partial class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (32-bit FNV-1a over the characters).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}
