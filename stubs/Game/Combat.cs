// Stand-in for the game's own assembly: movement, hits, blocking, pushback, stagger and attacks of characters, and the camera shake.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters }

    public Faction m_faction;
    public float m_maxHealth = 100f;
    public float m_stamina = 100f;
    // Stagger damage builds up; at the limit the character staggers for a second.
    public float m_staggerDamage, m_staggerLimit = 40f;
    public float m_freezeTimer;
    public bool m_run, m_groundContact = true, m_swimming, m_attached, m_crouching, m_knockedBack;
    public Vector3 m_moveDir, m_lookDir;
    public Vector3 m_lastGroundNormal = Vector3.up;
    private Vector3 m_currentVel;
    private float m_staggerUntil;
    private Rigidbody m_body;
    internal ZSyncAnimation m_zanim;
    internal Animator m_animator;

    public static List<Character> GetAllCharacters() => Object.FindObjectsOfType<Character>().ToList();

    public bool IsDead() => m_health <= 0f;
    public float GetMaxHealth() => m_maxHealth;
    public Vector3 GetCenterPoint() { var c = GetComponent<CapsuleCollider>(); return c != null ? c.bounds.center : transform.position; }
    public float GetRadius() { var c = GetComponent<CapsuleCollider>(); return c != null ? c.radius : 0f; }
    public bool IsSwimming() => m_swimming;
    public bool IsAttached() => m_attached;
    public bool IsCrouching() => m_crouching;
    public bool IsKnockedBack() => m_knockedBack;
    public bool IsStaggering() => Time.time < m_staggerUntil;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0.01f;
    public Vector3 GetMoveDir() => m_moveDir;
    public Vector3 GetLookDir() => m_lookDir != Vector3.zero ? m_lookDir : transform.forward;
    public virtual bool InAttack() => false;
    public bool HaveStamina(float amount) => m_stamina >= amount;
    public void UseStamina(float amount) { m_stamina -= amount; }

    private void Start()
    {
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
    }

    /// <summary>One physics tick: the walking update, the body moving by its velocity, then the attack (held while frozen).</summary>
    private void FixedUpdate()
    {
        float dt = Time.deltaTime;
        UpdateWalking(dt);
        transform.position += (m_body != null ? m_body.linearVelocity : m_currentVel) * dt;
        if (m_freezeTimer > 0f) m_freezeTimer -= dt;
        else if (this is Humanoid h) h.UpdateAttack(dt);
    }

    /// <summary>Walks or runs along the move direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWalking(float dt)
    {
        m_currentVel = m_moveDir * (m_run ? m_runSpeed : m_walkSpeed);
        if (m_body != null) m_body.linearVelocity = m_currentVel;
    }

    /// <summary>A hit taken: a humanoid's block first, then the push, the stagger buildup of an unblocked hit and the damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        bool blocked = this is Humanoid h && h.BlockAttack(hit, null);
        ApplyPushback(hit);
        if (!blocked) AddStaggerDamage(hit.GetTotalDamage() * hit.m_staggerMultiplier, hit.m_dir, hit);
        RPC_Damage(0L, hit);
    }

    /// <summary>Moves the character along the hit's direction by its push force.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(HitData hit)
    {
        transform.position += hit.m_dir.normalized * hit.m_pushForce;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage < m_staggerLimit) return;
        m_staggerDamage = 0f;
        m_staggerUntil = Time.time + 1f;
    }

    /// <summary>Holds the character's attack for the duration.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeFrame(float duration)
    {
        m_freezeTimer = Mathf.Max(m_freezeTimer, duration);
    }
}

public partial class Humanoid
{
    public bool m_blocking;
    // Seconds since the block was raised.
    public float m_blockTimer;
    private Attack m_currentAttack;

    private ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;
    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();
    internal void UpdateAttack(float dt) { m_currentAttack?.Update(dt); }

    /// <summary>Starts the weapon's primary or secondary attack, chained on from the last one, unless an attack runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (InAttack() || weapon == null) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack)?.Clone();
        if (attack == null || !attack.Start(this, weapon, m_currentAttack)) return false;
        m_currentAttack = attack;
        return true;
    }

    /// <summary>While blocking, the blocker's power (times its timed-block bonus early in the block) takes damage off
    /// the hit, and the blocked part builds up stagger.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (!m_blocking || blocker == null) return false;
        float power = blocker.GetBaseBlockPower(blocker.m_quality) * (m_blockTimer < 0.25f ? blocker.m_shared.m_timedBlockBonus : 1f);
        float total = hit.GetTotalDamage(), taken = Mathf.Max(0f, total - power);
        AddStaggerDamage((total - taken) * hit.m_staggerMultiplier, hit.m_dir, hit);
        hit.m_damage.Modify(total > 0f ? taken / total : 0f);
        return true;
    }
}

public partial class Player
{
    public float m_adrenaline, m_maxAdrenaline = 100f;
    public float m_baseCameraShake = 4f;

    public float GetAdrenaline() => m_adrenaline;
    public void AddAdrenaline(float v) { m_adrenaline = Mathf.Clamp(m_adrenaline + v, 0f, m_maxAdrenaline); }
}

public partial class HitData
{
    public partial struct DamageTypes
    {
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public float m_staggerMultiplier = 1f;
}

/// <summary>Plays the character's animation; its speed scales the attack's clock.</summary>
public partial class ZSyncAnimation : MonoBehaviour
{
    public void SetSpeed(float speed)
    {
        Animator a = GetComponentInChildren<Animator>();
        if (a != null) a.speed = speed;
    }
}

public partial class BaseAI : MonoBehaviour
{
    public static bool IsEnemy(Character a, Character b) => a != null && b != null && a.m_faction != b.m_faction;
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_shake;

    private void Awake() { instance = this; }

    /// <summary>Shakes the camera by the strength when it is within range of the point.</summary>
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        if (Vector3.Distance(point, transform.position) <= range) m_shake += strength;
    }
}
