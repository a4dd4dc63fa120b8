/*
 * Turns a local player's melee swing into either a sprint attack or a normal attack with tuned
 * speeds, and drives it frame by frame. Decide stores the choice in Pending. Begin makes it the
 * active run, spends adrenaline and sets the starting animator speed. Tick, WindupTick and
 * UpdatePhase then move the swing through its phases: a wind-up speed ramp, an optional freeze
 * just before the hit, the strike, and recovery. StepTick pushes the body forward while the step
 * lasts. OnTrigger marks the hit and feeds per-category running averages that time later steps and
 * holds. End restores 1x speed and clears every piece of shared static state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.CombatEvolved
{
    /// <summary>
    /// Per-attack tuning copied into each Pend; every Factor is an animator speed multiplier
    /// applied through SetAnimSpeed.
    /// </summary>
    internal struct Values
    {
        /// <summary>
        /// Speed at the start of the wind-up; zero or less means start straight at WindupFactor
        /// (see RampSpeed).
        /// </summary>
        public float WindupStartFactor;
        /// <summary>
        /// Exponent of the wind-up ramp; zero or less acts as 1, a straight line.
        /// </summary>
        public float WindupShape;
        /// <summary>
        /// Freeze before the hit, clamped to 0..0.6 s, and never used for normal attacks.
        /// </summary>
        public float HoldSeconds;
        /// <summary>
        /// Metres of forward push; at 0.001 or below no step runs.
        /// </summary>
        public float StepDistance;
        /// <summary>
        /// Planned step time, raised to at least 0.05 s; with StepUntilHit it is replaced by the
        /// learned wind-up time.
        /// </summary>
        public float StepSeconds;
        public float WindupFactor;
        public float StrikeFactor;
        /// <summary>
        /// Seconds after the trigger before recovery speed; 0.0001 or less switches to recovery at
        /// the trigger itself.
        /// </summary>
        public float StrikeSeconds;
        public float RecoveryFactor;
        public float StaminaFactor;
        public float DamageFactor;
        /// <summary>
        /// Taken from the player at Begin; a sprint attack is refused when the player holds less
        /// than this.
        /// </summary>
        public float AdrenalineCost;
        /// <summary>
        /// Ends the step at the hit trigger and times the step from the learned wind-up.
        /// </summary>
        public bool StepUntilHit;
    }

    static class Sprint
    {
        /// <summary>
        /// A decided attack: who, which category key, and which tuning to apply.
        /// </summary>
        internal sealed class Pend
        {
            public Player Player;
            public string Category;
            public bool Shield;
            public int Hit;
            public Values V;
            public bool Normal;          // normal attack speeds, not a sprint attack
        }
        /// <summary>
        /// Chosen by Decide but not yet started; reset on every Decide and by End.
        /// </summary>
        internal static Pend Pending;
        /// <summary>
        /// Attack being driven; Tick ends the run once the player's current attack is no longer
        /// this one.
        /// </summary>
        internal static Attack Current;
        internal static Player Who;

        // running average of real seconds to the hit trigger, per category (+shield)
        static readonly Dictionary<string, float> s_windupSeen = new Dictionary<string, float>();
        // running average of animation time to the hit trigger, per category (+shield)
        static readonly Dictionary<string, float> s_animHitSeen = new Dictionary<string, float>();
        /// <summary>
        /// Private game fields reached by reflection, looked up once.
        /// </summary>
        static readonly FieldInfo F_body = AccessTools.Field(typeof(Character), "m_body");
        static readonly FieldInfo F_currentVel = AccessTools.Field(typeof(Character), "m_currentVel");
        static readonly FieldInfo F_groundNormal = AccessTools.Field(typeof(Character), "m_lastGroundNormal");
        static readonly FieldInfo F_run = AccessTools.Field(typeof(Character), "m_run");
        static readonly FieldInfo F_zanim = AccessTools.Field(typeof(Character), "m_zanim");
        static readonly FieldInfo F_animator = AccessTools.Field(typeof(Character), "m_animator");
        static readonly FieldInfo F_leftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem");
        static readonly FieldInfo F_currentAttack = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
        static readonly FieldInfo F_nextChain = AccessTools.Field(typeof(Attack), "m_nextAttackChainLevel");
        /// <summary>
        /// Active run; while null the factor properties below return neutral values (1, 1, 0).
        /// </summary>
        static Pend s_run;
        static bool s_stepping;
        static float s_stepT;
        /// <summary>
        /// Time.time at Begin, used for the 0.8 s grace in Tick and for learned wind-up length.
        /// </summary>
        static float s_began;
        static float s_stepSeconds;
        /// <summary>
        /// Starting step speed in m/s, chosen so the decelerating step covers StepDistance.
        /// </summary>
        static float s_v0;
        /// <summary>
        /// Last speed sent to the animator; zero while holding.
        /// </summary>
        static float s_speedFactor;
        static bool s_struck;
        static bool s_recovering;
        static float s_trigT;
        /// <summary>
        /// Hard limit on step time; equals s_stepSeconds, or 1.5x it with StepUntilHit.
        /// </summary>
        static float s_stepMax;
        static Vector3 s_startPos;
        static float s_animT;      // animation time elapsed in the wind-up
        static float s_holdUntil;
        static bool s_holding;
        /// <summary>
        /// Set once a hold has finished, so each run holds at most once.
        /// </summary>
        static bool s_held;
        internal const float HoldLead = 0.03f; // freeze this much before the hit

        internal static float SpeedFactor { get { return s_speedFactor; } }
        internal static float StaminaFactor { get { return s_run == null ? 1f : s_run.V.StaminaFactor; } }
        internal static float DamageFactor { get { return s_run == null ? 1f : s_run.V.DamageFactor; } }
        internal static float AdrenalineFloor { get { return s_run == null ? 0f : s_run.V.AdrenalineCost; } }
        internal static bool Stepping { get { return s_stepping; } }

        internal static Attack CurrentAttackOf(Humanoid h)
        {
            return (Attack)F_currentAttack.GetValue(h);
        }
        internal static void SetNextChain(Attack a, int level)
        {
            F_nextChain.SetValue(a, level);
        }

        /// <summary>
        /// Maps a weapon to a category name, or null for anything that should not get sprint or
        /// normal-speed handling: ranged and reloading attacks, and item types other than one- and
        /// two-handed weapons. Dual-weapon animations are checked before the skill switch. For
        /// example, a two-handed Axes weapon gives "Battleaxe" and a one-handed one gives "Axe".
        /// </summary>
        internal static string CategoryOf(ItemDrop.ItemData w)
        {
            if (w == null || w.m_shared == null || w.m_shared.m_attack == null) return null;
            var s = w.m_shared;
            var a = s.m_attack;
            if (a.m_attackType == Attack.AttackType.Projectile || a.m_attackType == Attack.AttackType.TriggerProjectile || a.m_attackType == Attack.AttackType.None)
                return null;
            if (a.m_requiresReload) return null; // crossbows and the arbalest: no sprint swings for ranged weapons
            string itemType = s.m_itemType.ToString();
            if (itemType != "OneHandedWeapon" && itemType != "TwoHandedWeapon" && itemType != "TwoHandedWeaponLeft")
                return null;
            string animName = a.m_attackAnimation ?? "";
            if (animName.IndexOf("dualaxes", StringComparison.OrdinalIgnoreCase) >= 0) return "DualAxes";
            if (animName.IndexOf("dual_knives", StringComparison.OrdinalIgnoreCase) >= 0) return "DualKnives";
            bool two = itemType.StartsWith("TwoHanded");
            switch (s.m_skillType.ToString())
            {
                case "Swords": return two ? "Greatsword" : "Sword";
                case "Axes": return two ? "Battleaxe" : "Axe";
                case "Clubs": return two ? "Sledge" : "Club";
                case "Knives": return "Knife";
                case "Spears": return "Spear";
                case "Polearms": return "Atgeir";
                case "Unarmed": return "Fists";
                case "Pickaxes": return "Pickaxe";
                default: return null;
            }
        }

        /// <summary>
        /// True when the left hand holds an item of type Shield.
        /// </summary>
        internal static bool HasShield(Humanoid h)
        {
            ItemDrop.ItemData left = F_leftItem.GetValue(h) as ItemDrop.ItemData;
            return left != null && left.m_shared != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }

        // Either group (sprint attacks or sprint normal attacks), decided before the attack runs
        internal static void Decide(Humanoid h, bool secondary)
        {
            // Cleared first so a choice from an earlier swing cannot carry into this one.
            Pending = null;
            var p = h as Player;
            // Only the local player is handled.
            if (p == null || p != Player.m_localPlayer) return;
            string cat = CategoryOf(p.GetCurrentWeapon());
            if (cat == null) return;

            // Secondary attacks never become sprint attacks, but they can still get normal speeds
            // below.
            if (!secondary && Cfg.Enabled.Value)
                Pending = TrySprint(p, cat);

            // normal attacks: when no sprint attack applies
            if (Pending == null && Cfg.NormalSpeedsOn() && !p.IsStaggering())
                Pending = new Pend { Player = p, Category = cat, Shield = HasShield(p), Hit = 0, V = Cfg.NormalValues(), Normal = true };
        }

        /// <summary>
        /// Returns a sprint run only while the player is on the ground, running and moving, not
        /// already attacking, and able to pay the adrenaline cost.
        /// </summary>
        static Pend TrySprint(Player p, string cat)
        {
            if (p.InAttack()) return null;
            if (!p.IsOnGround() || p.IsSwimming() || p.IsAttached() || p.IsCrouching() || p.IsStaggering()) return null;
            // Counts as running through either IsRunning or the private run flag.
            if (!p.IsRunning() && !(bool)F_run.GetValue(p)) return null;
            if (p.GetMoveDir().sqrMagnitude < 0.01f) return null;

            bool shield = HasShield(p);
            int hit = Cfg.Hit(cat, shield);
            // A configured hit of zero or less turns sprint attacks off for this category and
            // shield combination.
            if (hit <= 0) return null;
            var v = Cfg.Get(shield);
            if (v.AdrenalineCost > 0f && p.GetAdrenaline() < v.AdrenalineCost) return null;
            return new Pend { Player = p, Category = cat, Shield = shield, Hit = hit, V = v };
        }

        /// <summary>
        /// Installs pd as the active run and resets all phase state; it must run before Tick,
        /// StepTick and OnTrigger do anything for this swing.
        /// </summary>
        internal static void Begin(Pend pd)
        {
            s_run = pd;
            Who = pd.Player;
            s_began = Time.time;
            s_stepT = 0f;
            // The 0.05 s floor keeps the s_v0 division finite.
            s_stepSeconds = Mathf.Max(0.05f, pd.V.StepSeconds);
            s_stepMax = s_stepSeconds;
            if (pd.V.StepUntilHit)
            {
                float saw;
                // Learned wind-up time is clamped to 0.1..1.5 s, and the step may then run up to
                // 1.5x that long.
                if (s_windupSeen.TryGetValue(Key(pd), out saw))
                    s_stepSeconds = Mathf.Clamp(saw, 0.1f, 1.5f);
                s_stepMax = s_stepSeconds * 1.5f;
            }
            // Speed falls linearly from v0 to 0.5 v0 over s_stepSeconds, so the mean is 0.75 v0;
            // e.g. 3 m over 0.5 s gives v0 = 8 m/s, ending at 4 m/s.
            s_v0 = pd.V.StepDistance / (0.75f * s_stepSeconds);
            s_stepping = pd.V.StepDistance > 0.001f;
            s_startPos = pd.Player.transform.position;
            s_struck = false;
            s_recovering = false;
            s_animT = 0f;
            s_holding = false;
            s_held = false;
            // Starts at the ramp's u = 0 speed.
            s_speedFactor = WindupAt(pd.V, 0f);

            if (pd.V.AdrenalineCost > 0f)
                pd.Player.AddAdrenaline(-pd.V.AdrenalineCost);

            SetAnimSpeed(pd.Player, s_speedFactor);

            if (Cfg.LogDetails.Value && !pd.Normal)
                Plugin.Log.LogInfo("Sprint attack: " + pd.Category + (pd.Shield ? " + shield" : "") +
                    ", combo hit " + pd.Hit + ", step " + pd.V.StepDistance.ToString("0.0") + " m over " +
                    s_stepSeconds.ToString("0.00") + " s, swing x" + s_speedFactor.ToString("0.00"));
        }

        /// <summary>
        /// Interpolates from start to end speed along u^shape, with both ends floored at 0.1; e.g.
        /// start 0.5, end 1.5, shape 2, u 0.5 gives 0.5 + 1 × 0.25 = 0.75.
        /// </summary>
        internal static float RampSpeed(float startFactor, float endFactor, float shape, float u)
        {
            float end = Mathf.Max(0.1f, endFactor);
            float start = startFactor > 0f ? Mathf.Max(0.1f, startFactor) : end;
            float k = shape > 0f ? shape : 1f;
            return Mathf.Lerp(start, end, Mathf.Pow(Mathf.Clamp01(u), k));
        }

        internal static float WindupAt(Values v, float u)
        {
            return RampSpeed(v.WindupStartFactor, v.WindupFactor, v.WindupShape, u);
        }

        /// <summary>
        /// Real seconds taken to play hitAnimSeconds of animation under the ramp, found by a
        /// 200-sample midpoint sum of 1/speed; at a constant 2x it returns half the animation time.
        /// </summary>
        internal static float WindupRealSeconds(float hitAnimSeconds, float startFactor, float endFactor, float shape)
        {
            float sum = 0f;
            for (int i = 0; i < 200; i++)
                sum += 1f / RampSpeed(startFactor, endFactor, shape, (i + 0.5f) / 200f);
            return hitAnimSeconds * sum / 200f;
        }

        /// <summary>
        /// Animation time to the hit used before any has been learned: 1.3 for Sledge and Pickaxe,
        /// 0.6 for all others.
        /// </summary>
        internal static float SeedHit(string cat)
        {
            return (cat == "Sledge" || cat == "Pickaxe") ? 1.3f : 0.6f;
        }

        internal static void OnTrigger()
        {
            OnTriggerAt(Time.time, true);
        }

        /// <summary>
        /// Runs once per run (s_struck): learns the animation time to the hit, switches to strike
        /// speed, stops a StepUntilHit step and learns the real wind-up time.
        /// </summary>
        internal static void OnTriggerAt(float now, bool log)
        {
            if (s_run == null || s_struck) return;
            s_struck = true;
            s_holding = false;
            s_trigT = now;
            LearnAnim(s_animT);
            s_speedFactor = Mathf.Max(0.1f, s_run.V.StrikeFactor);
            if (Who != null) SetAnimSpeed(Who, s_speedFactor);
            if (s_run.V.StepUntilHit) s_stepping = false;
            LearnWindup(now - s_began);
            if (log) LogTrigger();
            // With no strike time, recovery speed replaces strike speed at once.
            if (s_run.V.StrikeSeconds <= 0.0001f) ToRecovery();
        }

        /// <summary>
        /// Learning key, e.g. "Sword" or "Sword+S" with a shield.
        /// </summary>
        static string Key(Pend pd)
        {
            return pd.Category + (pd.Shield ? "+S" : "");
        }

        /// <summary>
        /// Each new sample weighs half, so old 0.6 and new 0.8 give 0.7; samples outside 0.05..3 s
        /// and normal attacks are ignored.
        /// </summary>
        static void LearnAnim(float t)
        {
            if (s_run == null || s_run.Normal || t < 0.05f || t > 3f) return;
            float old;
            var k = Key(s_run);
            s_animHitSeen[k] = s_animHitSeen.TryGetValue(k, out old) ? 0.5f * (old + t) : t;
        }

        /// <summary>
        /// Steers animator speed during the wind-up from the animation time elapsed, and inserts
        /// the one-time freeze before the hit.
        /// </summary>
        internal static void WindupTick(Player p, float dt)
        {
            if (s_run == null || s_struck || s_recovering) return;
            float h;
            // A hold is only attempted once a learned hit time exists; the seeded guess only
            // drives the ramp.
            bool trustedHit = s_animHitSeen.TryGetValue(Key(s_run), out h);
            if (!trustedHit) h = SeedHit(s_run.Category);
            // honest animation clock: multiply elapsed anim time by animator speed
            s_animT += dt * Mathf.Max(0f, s_speedFactor);
            // While holding, speed is zero, so s_animT does not advance until the hold ends.
            if (s_holding)
            {
                if (Time.time < s_holdUntil) return;
                s_holding = false;
                s_held = true;
            }
            float hold = s_run.Normal ? 0f : Mathf.Clamp(s_run.V.HoldSeconds, 0f, 0.6f);
            // Starts the hold HoldLead before the expected hit.
            if (hold > 0.001f && trustedHit && !s_held && s_animT >= h - HoldLead)
            {
                s_holding = true;
                s_holdUntil = Time.time + hold;
                s_speedFactor = 0f;
                SetAnimSpeed(p, 0f);
                return;
            }
            // Ramp position runs from 0 to 1 as s_animT approaches h; past h it is clamped to the
            // end speed.
            float u = h > 0.01f ? s_animT / h : 1f;
            float sp = WindupAt(s_run.V, u);
            // A new speed is only sent when it differs from the last one by more than 0.01.
            if (Mathf.Abs(sp - s_speedFactor) > 0.01f)
            {
                s_speedFactor = sp;
                SetAnimSpeed(p, sp);
            }
        }

        static void LearnWindup(float t)
        {
            if (s_run == null || s_run.Normal || t < 0.05f || t > 3f) return;
            float old;
            var k = Key(s_run);
            s_windupSeen[k] = s_windupSeen.TryGetValue(k, out old) ? 0.5f * (old + t) : t;
        }

        /// <summary>
        /// Switches to recovery speed at most once per run.
        /// </summary>
        internal static void ToRecovery()
        {
            if (s_run == null || s_recovering) return;
            s_recovering = true;
            s_speedFactor = Mathf.Max(0.1f, s_run.V.RecoveryFactor);
            if (Who != null) SetAnimSpeed(Who, s_speedFactor);
        }

        /// <summary>
        /// Moves to recovery once StrikeSeconds have passed since the trigger; before the trigger
        /// it changes nothing. Returns whether recovery has begun.
        /// </summary>
        internal static bool UpdatePhase(float sinceTrigger)
        {
            if (s_run != null && s_struck && !s_recovering && sinceTrigger >= s_run.V.StrikeSeconds)
                ToRecovery();
            return s_recovering;
        }

        static void LogTrigger()
        {
            if (Cfg.LogDetails == null || !Cfg.LogDetails.Value || Plugin.Log == null) return;
            if (s_run != null && s_run.Normal) return;
            Plugin.Log.LogInfo("Sprint attack: hit trigger after " + (Time.time - s_began).ToString("0.00") + " s");
        }

        /// <summary>
        /// Sets speed through the character's ZSyncAnimation; does nothing when there is none.
        /// </summary>
        static void SetAnimSpeed(Character c, float f)
        {
            var z = F_zanim.GetValue(c) as ZSyncAnimation;
            if (z != null) z.SetSpeed(f);
        }

        /// <summary>
        /// Per-frame driver. The checks end the run, in order, when the player is gone or dead, the
        /// swing is done, the attack was replaced, the player stopped attacking, or the player was
        /// staggered.
        /// </summary>
        internal static void Tick()
        {
            if (Current == null) return;
            var p = Who;
            if (p == null || p != Player.m_localPlayer || p.IsDead())
            {
                End("player gone");
                return;
            }
            if (Current.IsDone())
            {
                End("swing done");
                return;
            }
            if (CurrentAttackOf(p) != Current)
            {
                End("replaced");
                return;
            }
            // Grants 0.8 s from Begin before a missing InAttack counts as the swing ending.
            if (Time.time - s_began > 0.8f && !p.InAttack())
            {
                End("not in attack");
                return;
            }
            if (p.IsStaggering())
            {
                End("staggered");
                return;
            }
            // The phase is updated before the wind-up tick; once struck, WindupTick returns
            // without changing speed.
            UpdatePhase(Time.time - s_trigT);
            WindupTick(p, Time.deltaTime);
            // re-apply the swing speed if the animator was reset to 1x
            var an = F_animator.GetValue(p) as Animator;
            if (an != null && Mathf.Abs(an.speed - 1f) < 0.001f)
                SetAnimSpeed(p, s_speedFactor);
        }

        // Drives the character forward along the ground while the step lasts.
        internal static void StepTick(Character c, float dt)
        {
            // Only the run's own character is pushed.
            if (!s_stepping || c != Who) return;
            s_stepT += dt;
            // The step also stops on leaving the ground, on stagger or on knockback.
            if (s_stepT >= s_stepMax || !c.IsOnGround() || c.IsStaggering() || c.IsKnockedBack())
            {
                s_stepping = false;
                return;
            }
            // After s_stepSeconds the speed holds at 0.5 v0 until s_stepMax; with v0 = 8, it is 6
            // m/s halfway through and 4 m/s after.
            float speed = s_v0 * (1f - 0.5f * Mathf.Min(1f, s_stepT / s_stepSeconds));
            Vector3 dir = c.transform.forward;
            dir.y = 0f;
            dir.Normalize();
            Vector3 h = dir * speed;
            Vector3 g = (Vector3)F_groundNormal.GetValue(c);
            // On a known ground normal, the push follows the slope at the same speed.
            if (g.sqrMagnitude > 0.1f)
            {
                Vector3 onSlope = Vector3.ProjectOnPlane(h, g);
                if (onSlope.sqrMagnitude > 0.0001f) h = onSlope.normalized * speed;
            }
            ((Rigidbody)F_body.GetValue(c)).linearVelocity = h; // hard set: no slide, no sprint drift extra
            // Horizontal part only, matching the velocity set above.
            F_currentVel.SetValue(c, new Vector3(h.x, 0f, h.z));
        }

        internal static void End(string why)
        {
            // Does nothing when no run is active, so repeated calls are harmless.
            if (Current == null && s_run == null) return;
            var p = Who;
            if (p != null)
            {
                try { SetAnimSpeed(p, 1f); }
                catch (Exception) { /* character gone */ }
            }
            if (Cfg.LogDetails != null && Cfg.LogDetails.Value && s_run != null && !s_run.Normal && p != null)
            {
                float moved = Vector3.Distance(p.transform.position, s_startPos);
                Plugin.Log.LogInfo("Sprint attack ended (" + why + "): moved " + moved.ToString("0.0") +
                    " m in " + (Time.time - s_began).ToString("0.00") + " s");
            }
            // Clears every piece of shared state so the next Decide/Begin starts fresh.
            Current = null;
            Pending = null;
            Who = null;
            s_run = null;
            s_stepping = false;
            s_struck = false;
            s_recovering = false;
            s_holding = false;
            s_held = false;
        }
    }
}
