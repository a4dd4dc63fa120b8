/*
 * Changes local melee swings. ApplyVolume scales the hit box by config and weapon category, and
 * ApplyImpact scales knockback and stagger. Tilt pitches the attack direction toward a soft-locked
 * enemy, the ground slope or the camera. Between TriggerBegin and TriggerEnd, static flags record
 * whether anything or a creature was hit and whether a kill is likely. OnFreeze and OnDamage read
 * these flags to scale hit-stop, collect the strongest camera shake and freeze the target.
 * TriggerEnd then applies the shake, logs the swing and draws the debug volume.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.CombatEvolved
{
    // Volumetric attack box and transient aim tilt.  Identity stays player-centered; attackDir/origin/range/width are transient.
    static class Swing
    {
        static readonly FieldInfo F_char = AccessTools.Field(typeof(Attack), "m_character");
        static readonly FieldInfo F_weapon = AccessTools.Field(typeof(Attack), "m_weapon");
        static readonly FieldInfo F_groundNormal = AccessTools.Field(typeof(Character), "m_lastGroundNormal");

        /// <summary>
        /// Trigger-window state reset by TriggerBegin; Own marks the target freeze started by
        /// OnDamage so OnFreeze ignores it.
        /// </summary>
        internal static bool InTrigger, Hit, HitChar, LikelyKill, Own;
        internal static string Cat, LastWhy = "";
        static float s_shake;
        internal static Attack Last;
        internal static Vector3 LastOrigin;
        internal static Vector3 LastDir;
        internal static float LastTilt;

        internal static Humanoid Ch(Attack a) { return (Humanoid)F_char.GetValue(a); }
        internal static ItemDrop.ItemData Wpn(Attack a) { return (ItemDrop.ItemData)F_weapon.GetValue(a); }
        internal static bool Local(Humanoid h) { return h != null && h == Player.m_localPlayer; }
        /// <summary>
        /// Melee means a horizontal or vertical attack with positive range.
        /// </summary>
        internal static bool IsMelee(Attack a) { return a != null && (a.m_attackType == Attack.AttackType.Horizontal || a.m_attackType == Attack.AttackType.Vertical) && a.m_attackRange > 0f; }

        /// <summary>
        /// Range, width and arc are multiplied by their percentages and by the category percentage;
        /// e.g. range 120 and category 110 give ×1.32. The arc is capped at 360, and the height and
        /// offset values are added.
        /// </summary>
        internal static void ApplyVolume(Attack a)
        {
            if (!Cfg.VolEnabled.Value || !IsMelee(a)) return;
            float type = Cfg.VolType(Wpn(a) != null ? Sprint.CategoryOf(Wpn(a)) : null) / 100f;
            a.m_attackRange *= Cfg.VolRange.Value / 100f * type;
            a.m_attackRayWidth *= Cfg.VolWidth.Value / 100f * type;
            a.m_attackAngle = Math.Min(360f, a.m_attackAngle * Cfg.VolArc.Value / 100f * type);
            a.m_attackHeight += Cfg.VolHeight.Value;
            a.m_attackOffset += Cfg.VolOffset.Value;
            a.m_attackRayWidthCharExtra += Cfg.VolCharExtra.Value;
            a.m_attackHeightChar1 += Cfg.VolCharShift.Value;
            a.m_attackHeightChar2 += Cfg.VolCharShift.Value;
        }

        // Priority: lock, then slope, then camera.
        internal static float ChoosePitch(float lockPitch, float slopePitch, float lookPitch,
                                          bool slopeOn, bool lookOn, float maxUp, float maxDown, out string why)
        {
            why = "flat";
            float p;
            if (!float.IsNaN(lockPitch)) { p = lockPitch; why = "lock"; }
            else if (slopeOn && Math.Abs(slopePitch) >= 1f) { p = slopePitch; why = "slope"; }
            else if (lookOn) { p = lookPitch; why = "look"; } else p = 0f;
            return Geo.Clamp(p, -maxDown, maxUp);
        }

        /// <summary>
        /// Scales the camera pitch by the up or down percentage depending on its sign; e.g. 20 with
        /// up 50 gives 10.
        /// </summary>
        internal static float LookPitch(float cameraPitch, float upPercent, float downPercent)
        {
            return cameraPitch * (cameraPitch >= 0f ? upPercent : downPercent) / 100f;
        }

        /// <summary>
        /// NaN means no lock; "When needed" only locks when the height difference reaches the dead
        /// zone.
        /// </summary>
        internal static float LockPitch(string mode, float dy, float d, float deadZone)
        {
            if (mode == "Off") return float.NaN;
            if (mode == "When needed" && Math.Abs(dy) < deadZone) return float.NaN;
            return Geo.PitchTo(dy, d);
        }

        /// <summary>
        /// Horizontal unit vector, falling back to world forward when it is nearly vertical.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0f; float m = v.magnitude; return m < 1e-5f ? Vector3.forward : v / m; }

        static Vector3 GroundNormal(Character c)
        {
            // If the reflected read fails, the ground is treated as flat.
            try { return (Vector3)F_groundNormal.GetValue(c); } catch { return Vector3.up; }
        }

        // Nearest living enemy within range plus its radius, inside a capped forward cone.
        static bool FindTarget(Attack a, Vector3 origin, Vector3 f, out float dy, out float d)
        {
            dy = 0f; d = 0f;
            float reach = a.m_attackRange + Cfg.LockExtraRange.Value;
            float cone = Math.Min(180f, a.m_attackAngle / 2f + 10f);
            float best = float.MaxValue;
            bool found = false;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == Ch(a) || c.IsDead() || !BaseAI.IsEnemy(Ch(a), c)) continue;
                Vector3 center = c.GetCenterPoint();
                Vector3 flat = center - origin; flat.y = 0f;
                float fd = flat.magnitude;
                if (fd > reach + c.GetRadius()) continue;
                if (fd > 0.05f && Vector3.Angle(f, flat) > cone) continue;
                if (fd < best) { best = fd; dy = center.y - origin.y; d = fd; found = true; }
            }
            return found;
        }

        internal static void Tilt(Attack a, ref Vector3 attackDir)
        {
            var h = Ch(a);
            if (!Local(h) || !IsMelee(a)) return;
            Vector3 body = Flat(h.transform.forward);
            // Origin uses the attack's height and sideways offset from the character's position.
            Vector3 origin = h.transform.position + Vector3.up * a.m_attackHeight + h.transform.right * a.m_attackOffset;
            float pitch = 0f; string why = "off";
            if (Cfg.SlopeEnabled.Value)
            {
                float lock_ = float.NaN, td, tdist;
                if (Cfg.SoftLock.Value != "Off" && FindTarget(a, origin, body, out td, out tdist))
                    lock_ = LockPitch(Cfg.SoftLock.Value, td, tdist, Cfg.LockDeadZone.Value);
                float slope = Cfg.SlopeFollow.Value ? Geo.SlopePitch(GroundNormal(h), body) * Cfg.SlopePercent.Value / 100f : 0f;
                float look = Cfg.LookAim.Value ? LookPitch(Geo.PitchOf(h.GetLookDir()), Cfg.LookUpPercent.Value, Cfg.LookDownPercent.Value) : 0f;
                pitch = ChoosePitch(lock_, slope, look, Cfg.SlopeFollow.Value, Cfg.LookAim.Value,
                                    Cfg.MaxTiltUp.Value, Cfg.MaxTiltDown.Value, out why);
                // Only replaced when slope aiming is enabled; otherwise attackDir passes through
                // unchanged.
                attackDir = Geo.Dir(body, pitch); // transient
            }
            // Saved for the debug draw in TriggerEnd, which only draws when Last is the same
            // attack.
            Last = a; LastOrigin = origin; LastDir = attackDir; LastTilt = pitch; LastWhy = why;
        }

        // Force and poise stay intentionally independent.
        internal static void ApplyImpact(Attack a)
        {
            if (!IsMelee(a)) return;
            a.m_forceMultiplier *= Cfg.KnockbackPercent.Value / 100f;
            a.m_staggerMultiplier *= Cfg.StaggerPercent.Value / 100f;
        }

        // Trigger-only local freeze.
        internal static bool OnFreeze(ref float duration)
        {
            if (!InTrigger || Own) return true;
            Hit = true;
            duration = HitStop(duration, Cfg.HitStopPercent.Value, Cfg.StopType(Cat), Cfg.HitStopCreaturesOnly.Value,
                               HitChar, LikelyKill, Cfg.KillStopBonus.Value);
            return duration > 0.0001f;
        }

        /// <summary>
        /// Duration is vanilla × percent × type percent, with the kill bonus added; e.g. 0.1, 50
        /// and 200 give 0.1. It is zero when only creatures count and none was hit.
        /// </summary>
        internal static float HitStop(float vanilla, float percent, float typePercent, bool creaturesOnly,
                                      bool hitCreature, bool kill, float killBonus)
        {
            if (creaturesOnly && !hitCreature) return 0f;
            float d = vanilla * percent / 100f * typePercent / 100f;
            return kill ? d + killBonus : d;
        }

        /// <summary>
        /// Scales with the share of max health dealt, from 0.25 up to 1; e.g. 20 damage on 100
        /// gives 0.25 + 0.5 = 0.75 × setting. A max health of 1 or less counts as the full share.
        /// </summary>
        internal static float ShakeOf(float damage, float targetMaxHealth, float setting)
        {
            float frac = targetMaxHealth > 1f ? damage / targetMaxHealth : 1f;
            return setting * Geo.Clamp(0.25f + 2.5f * frac, 0.25f, 1f);
        }

        // Combat-event fields only.
        internal static void OnDamage(Character target, HitData hit)
        {
            if (!InTrigger || Own || target == null || hit == null) return;
            Hit = true; HitChar = true;
            try
            {
                // A likely kill means damage before resistances is at least the current health.
                if (hit.GetTotalDamage() >= target.GetHealth()) LikelyKill = true;
                if (Cfg.ShakeEnabled.Value)
                {
                    float s = ShakeOf(hit.GetTotalDamage(), target.GetMaxHealth(), Cfg.ShakeStrength.Value) * Player.m_localPlayer.m_baseCameraShake;
                    // Keeps only the strongest shake in this trigger window.
                    if (s > s_shake) s_shake = s;
                }
                if (Cfg.TargetFreeze.Value > 0.001f && target != Player.m_localPlayer)
                {
                    // Own stays set during the freeze so the OnFreeze call it causes leaves that
                    // duration alone; finally clears it even on failure.
                    Own = true;
                    try { target.FreezeFrame(Cfg.TargetFreeze.Value); } finally { Own = false; }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Impact feel: " + e.Message); }
        }

        /// <summary>
        /// Resets all per-window flags; InTrigger is only true for a local melee swing.
        /// </summary>
        internal static void TriggerBegin(Attack a)
        {
            InTrigger = Local(Ch(a)) && IsMelee(a);
            Hit = false; HitChar = false; LikelyKill = false; Own = false; s_shake = 0f; Last = null;
            Cat = InTrigger && Wpn(a) != null ? Sprint.CategoryOf(Wpn(a)) : null;
        }

        internal static void TriggerEnd(Attack a)
        {
            if (!InTrigger) return; // only melee swings are logged / debug-drawn
            InTrigger = false;
            try
            {
                if (s_shake > 0f && Cfg.ShakeEnabled.Value && GameCamera.instance != null && Player.m_localPlayer != null)
                    GameCamera.instance.AddShake(Player.m_localPlayer.transform.position, 50f, s_shake, false);
                s_shake = 0f;
                if (Cfg.LogSwings.Value)
                    Plugin.Log.LogInfo("swing " + (Wpn(a) != null ? Sprint.CategoryOf(Wpn(a)) : "?") + " range=" + a.m_attackRange.ToString("0.00") +
                        " width=" + a.m_attackRayWidth.ToString("0.00") + " arc=" + a.m_attackAngle.ToString("0") + " tilt=" + LastTilt.ToString("0.0") +
                        " (" + LastWhy + ") hit=" + Hit + " creature=" + HitChar);
                if (Cfg.ShowVol.Value && Last == a) DebugView.Draw(a, LastOrigin, LastDir, Hit, HitChar);
            }
            catch (Exception e) { Plugin.Log.LogError("Swing log/debug failed: " + e.Message); }
        }
    }
}
