// Stand-in for the game's own assembly: characters, the player, status effects and hits.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public float m_health = 100f;
    protected SEMan m_seman;

    public SEMan GetSEMan() => m_seman ??= new SEMan(this);
    public float GetHealth() => m_health;

    /// <summary>Takes the hit's damage off health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        // Subtracts the raw total of the hit; the game's method first applies resistances, armour
        // and blocking, which this stub leaves out.
        m_health -= hit.GetTotalDamage();
    }
}

public partial class Humanoid : Character
{
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    // What the crosshair rests on; set by the host as a player's aim would set it.
    public GameObject m_hovering;

    public GameObject GetHoverObject() => m_hovering;

    public partial class Food
    {
        public float m_health, m_stamina, m_eitr;
    }

    public List<Food> m_foods = new List<Food>();
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;

    /// <summary>
    /// Empty here, unlike the game's Player.Update, which runs the local player's per-frame input
    /// and stat updates.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    /// <summary>Base values plus the sum of the eaten foods.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP; stamina = m_baseStamina; eitr = 0f;
        foreach (var f in m_foods) { hp += f.m_health; stamina += f.m_stamina; eitr += f.m_eitr; }
    }
}

/// <summary>The status effects a character carries, found by the hash of their name.</summary>
public partial class SEMan
{
    private readonly Character m_character;
    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public SEMan(Character character) { m_character = character; }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.NameHash() == nameHash);

    /// <summary>Adds a copy of the effect (or restarts the one already held) and returns the held instance.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        var held = GetStatusEffect(statusEffect.NameHash());
        if (held != null) { if (resetTime) held.m_time = 0f; return held; }
        var copy = Object.Instantiate(statusEffect);
        copy.name = statusEffect.name;
        copy.m_character = m_character;
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash)
    {
        var se = GetStatusEffect(nameHash);
        return se != null && m_statusEffects.Remove(se);
    }
}

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;
    public int NameHash() => name.GetStableHashCode();
}

public partial class SE_Stats : StatusEffect
{
    public float m_addMaxCarryWeight;
    public float m_staminaRegenMultiplier = 1f, m_healthRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public float m_runStaminaDrainModifier, m_jumpStaminaUseModifier, m_swimStaminaUseModifier;
    public float m_speedModifier, m_fallDamageModifier, m_adrenalineModifier;
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
}

public partial class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, All = 999 }
}

public partial class HitData
{
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}
