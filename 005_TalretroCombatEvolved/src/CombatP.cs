using HarmonyLib;
using UnityEngine;

namespace Talretro.CombatEvolved
{
    /// <summary>
    /// Decides the sprint attack (or the normal-swing speeds) before the game starts an attack,
    /// hands the chosen combo hit on through the last attack, and begins it before the start pays
    /// its stamina. A start that fails ends it again and gives back the adrenaline it paid.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class SprintP_Start
    {
        static void Prefix(Humanoid __instance, bool secondaryAttack, out bool __state)
        {
            // An attack that is still running keeps its speeds.
            __state = !__instance.InAttack();
            if (!__state) return;
            Sprint.Decide(__instance, secondaryAttack);
            if (Sprint.Pending == null) return;
            Attack last = Sprint.CurrentAttackOf(__instance);
            if (last != null && Sprint.Pending.Hit > 0) Sprint.SetNextChain(last, Sprint.Pending.Hit - 1);
            Sprint.Begin(Sprint.Pending);
        }

        static void Postfix(Humanoid __instance, bool __result, bool __state)
        {
            if (!__state || Sprint.Pending == null) return;
            if (__result) { Sprint.Current = Sprint.CurrentAttackOf(__instance); return; }
            // No swing started, so the adrenaline that Begin paid goes back.
            Sprint.Pending.Player.AddAdrenaline(Mathf.Max(0f, Sprint.Pending.V.AdrenalineCost));
            Sprint.End("not started");
        }
    }

    /// <summary>
    /// Once per started attack of the local player: the hit volume, the impact and the sprint
    /// attack's damage bonus.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "Start")]
    internal static class SwingP_Start
    {
        static void Postfix(Attack __instance, bool __result)
        {
            if (!__result || !Swing.Local(Swing.Ch(__instance))) return;
            Swing.ApplyVolume(__instance);
            Swing.ApplyImpact(__instance);
            if (Sprint.Pending != null) __instance.m_damageMultiplier *= Sprint.DamageFactor;
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    internal static class SprintP_Stamina
    {
        static void Postfix(Attack __instance, ref float __result)
        {
            if (Sprint.Pending != null && Swing.Ch(__instance) == Sprint.Who) __result *= Sprint.StaminaFactor;
        }
    }

    /// <summary>
    /// The hit trigger: the sprint attack's strike, and the bracket around the melee hit that the
    /// hit stop, target freeze, shake, swing log and debug view work inside.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class SwingP_Trigger
    {
        static void Prefix(Attack __instance)
        {
            if (__instance == Sprint.Current) Sprint.OnTrigger();
            Swing.TriggerBegin(__instance);
        }

        static void Postfix(Attack __instance) { Swing.TriggerEnd(__instance); }
    }

    [HarmonyPatch(typeof(Attack), "GetMeleeAttackDir")]
    internal static class SwingP_Dir
    {
        static void Postfix(Attack __instance, ref Vector3 attackDir) { Swing.Tilt(__instance, ref attackDir); }
    }

    [HarmonyPatch(typeof(Character), "FreezeFrame")]
    internal static class SwingP_Freeze
    {
        static bool Prefix(ref float duration) { return Swing.OnFreeze(ref duration); }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class SwingP_Damage
    {
        static void Prefix(Character __instance, HitData hit) { Swing.OnDamage(__instance, hit); }
    }

    // After the game's own movement, so the quickstep's velocity is the one used.
    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    internal static class SprintP_Step
    {
        static void Postfix(Character __instance, float dt) { Sprint.StepTick(__instance, dt); }
    }
}
