// Stand-in for the game's own assembly: building pieces, their damage, destructible objects, effect areas and the attacker of a hit.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    private static readonly List<Piece> s_allPieces = new List<Piece>();
    private static int s_ghostLayer = LayerMask.NameToLayer("ghost");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => s_allPieces.Add(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => s_allPieces.Remove(this);
}

/// <summary>The wear of a built piece: hits take off its health, and it breaks at none.</summary>
public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy(gameObject);
    }
}

public partial class Destructible : MonoBehaviour
{
    public float m_health = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy(gameObject);
    }
}

/// <summary>An area (its collider) with an effect on what is inside, such as the heat of a fire.</summary>
public partial class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type;
    private Collider m_collider;

    private void Awake() { m_collider = GetComponent<Collider>(); s_allAreas.Add(this); }
    private void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>The first area of the type whose collider lies within radius of the point.</summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (var a in s_allAreas)
            if ((a.m_type & type) != 0 && a.m_collider != null && (a.m_collider.ClosestPoint(p) - p).magnitude <= radius) return a;
        return null;
    }
}

public partial class HitData
{
    public enum HitType { Undefined }

    public HitType m_hitType;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
}
