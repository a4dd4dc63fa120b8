/*
 * Applies the computed totals to the local player. A Player.Update postfix calls Tick, which every
 * two seconds recomputes the totals from the config and world keys and stores them in Active. Tick
 * also adds or refreshes one SE_Stats status effect, whose fields Fill sets from the totals. The
 * other two patches read Active directly: one adds flat health, stamina and eitr to the food
 * totals, and the other scales incoming physical and elemental damage before RPC_Damage runs.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Talretro.Bossbound
{
    internal static class BuffGame
    {
        /// <summary>
        /// Used both as the template's object name and, through its stable hash, to look up the
        /// effect on the player.
        /// </summary>
        public const string SeName = "TalretroBossbound";

        /// <summary>
        /// Created lazily by Template and reused for every later add.
        /// </summary>
        private static SE_Stats _template;
        // What is granted right now. The patches read this; it is recomputed
        // every couple of seconds from the world keys.
        public static Dictionary<string, float> Active = new Dictionary<string, float>();

        // ---------------------------------------------------------- snapshot

        public static bool Defeated(string key)
        {
            // Before a zone system exists nothing counts as defeated, so the totals are empty.
            var zs = ZoneSystem.instance;
            return zs != null && zs.GetGlobalKey(key);
        }

        public static Dictionary<string, float> Compute()
        {
            // With the mod switched off, the totals are empty and their signature is "".
            if (!Cfg.Enabled.Value) return new Dictionary<string, float>();
            return BossMath.Totals(Cfg.Setup(), Defeated, Cfg.Strength.Value);
        }

        /// <summary>
        /// Converts the percent totals into the effect's multipliers and modifiers. Regen becomes 1
        /// + p/100, so staRegen 10 gives 1.1. The "less" stats become negative fractions: runUse 10
        /// gives -0.1, and fall 100 gives -1.
        /// </summary>
        public static void Fill(SE_Stats se, Dictionary<string, float> t)
        {
            se.m_addMaxCarryWeight      = BossMath.Get(t, "carry");
            se.m_staminaRegenMultiplier = 1f + BossMath.Get(t, "staRegen") / 100f;
            se.m_healthRegenMultiplier  = 1f + BossMath.Get(t, "hpRegen") / 100f;
            se.m_eitrRegenMultiplier    = 1f + BossMath.Get(t, "eitrRegen") / 100f;
            se.m_runStaminaDrainModifier = -BossMath.Get(t, "runUse") / 100f;
            se.m_jumpStaminaUseModifier  = -BossMath.Get(t, "jumpUse") / 100f;
            se.m_swimStaminaUseModifier  = -BossMath.Get(t, "swimUse") / 100f;
            se.m_speedModifier          = BossMath.Get(t, "speed") / 100f;
            se.m_fallDamageModifier     = -BossMath.Get(t, "fall") / 100f;
            se.m_adrenalineModifier     = BossMath.Get(t, "adren") / 100f;
            // Lets the damage multiplier below apply to attacks of every skill type.
            se.m_modifyAttackSkill      = Skills.SkillType.All;
            se.m_damageModifier         = 1f + BossMath.Get(t, "dmg") / 100f;
        }

        private static SE_Stats Template()
        {
            if (_template == null)
            {
                _template = ScriptableObject.CreateInstance<SE_Stats>();
                _template.name = SeName;
                _template.m_name = "Bossbound";
                _template.m_icon = null;
                // A ttl of 0 sets no time limit on the effect.
                _template.m_ttl = 0f;
            }
            return _template;
        }

        // ---------------------------------------------------------- apply

        private static float _timer;

        public static void Tick(Player p, float dt)
        {
            // _timer starts at 0, so the first call does the work at once.
            _timer -= dt;
            if (_timer > 0f) return;
            // Reset before the SEMan check, so a missing manager also waits two seconds before the
            // next try.
            _timer = 2f;
            var se = p.GetSEMan();
            if (se == null) return;

            var t = Compute();
            string want = BossMath.Signature(t);
            // A stable hash of SeName gives the same id every run, which matches how the effect is
            // found again.
            int hash = SeName.GetStableHashCode();
            bool has = se.HaveStatusEffect(hash);

            // Nothing changed and nothing missing: stay out of the game's way.
            if (want == _sig && (has || want.Length == 0)) { Active = t; return; }

            // Reached when the signature changed, or when buffs are wanted but the effect is
            // missing.
            Active = t;
            if (!has && want.Length > 0)
            {
                // The template is filled before adding, so the effect starts with the current
                // values.
                var fresh = Template();
                Fill(fresh, t);
                se.AddStatusEffect(fresh, false);
            }
            // Whatever effect the manager now holds is filled again so its fields match t. With
            // empty totals this writes neutral values rather than removing the effect.
            var so = se.GetStatusEffect(hash) as SE_Stats;
            if (so != null) Fill(so, t);

            if (want != _sig && Cfg.LogChanges.Value)
                Plugin.Log.LogInfo("Boss buffs now: " + BossMath.Describe(t));
            // Stored after logging, so the next tick compares against what was just applied.
            _sig = want;
        }

        /// <summary>
        /// Starts equal to the signature of no buffs, so a player with nothing granted never takes
        /// the change path.
        /// </summary>
        private static string _sig = "";
    }

    // ---------------------------------------------------------- patches

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_Tick
    {
        private static void Postfix(Player __instance)
        {
            // Other players' instances are ignored; only the local player's buffs are managed
            // here.
            if (__instance != Player.m_localPlayer) return;
            BuffGame.Tick(__instance, Time.deltaTime);
        }
    }

    // Max health, stamina and eitr are added on top of what food gives the
    // local player.
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class Player_GetTotalFoodValue_Flat
    {
        /// <summary>
        /// Runs after the game's own sum and raises the out values by the flat totals.
        /// </summary>
        private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            if (__instance != Player.m_localPlayer) return;
            var t = BuffGame.Active;
            hp += BossMath.Get(t, "hp");
            stamina += BossMath.Get(t, "sta");
            float e = BossMath.Get(t, "eitr");
            if (e > 0f) eitr += e;
        }
    }

    // Incoming physical and elemental damage is cut on the local player
    // before it is applied.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPC_Damage_Less
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance != Player.m_localPlayer) return;
            var t = BuffGame.Active;
            // Factor is 1 minus the percent, so phys 30 turns 100 blunt into 70. The caps of 90
            // keep it at 0.1 or above.
            float phys = 1f - BossMath.Get(t, "phys") / 100f;
            float elem = 1f - BossMath.Get(t, "elem") / 100f;
            // A factor of 1 means no buff, so the hit is left untouched.
            if (phys < 1f)
            {
                hit.m_damage.m_blunt  *= phys;
                hit.m_damage.m_slash  *= phys;
                hit.m_damage.m_pierce *= phys;
            }
            if (elem < 1f)
            {
                hit.m_damage.m_fire      *= elem;
                hit.m_damage.m_frost     *= elem;
                hit.m_damage.m_lightning *= elem;
                hit.m_damage.m_poison    *= elem;
                hit.m_damage.m_spirit    *= elem;
            }
        }
    }
}
