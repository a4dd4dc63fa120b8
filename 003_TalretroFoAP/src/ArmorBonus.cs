/*
 * Grants the local player one stat status effect once helmet, chest and legs all reach an
 * upgrade-progress threshold, and lets one worn piece count as having its set effect. Reload
 * parses the three class presets, the donor slot order and the class overrides from config. Update
 * re-evaluates at most once per 0.25 s of time it is given: it sums each piece's class preset at a
 * third weight, scales the sum by adrenaline strength and rank factor, and writes the result into
 * a single SE_Stats that it creates when needed. Max health, stamina and eitr bonuses go into
 * static fields that the GetTotalFoodValue postfix adds, while the HaveSetEffect postfix asks
 * Donor which piece may borrow its set effect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Talretro.FoAP;

/// <summary>
/// Class Mastery: when the helmet, chest and legs are each far enough along their upgrade progress, a stat bonus is
/// granted. It is scaled by the mastery rank and by the adrenaline meter, and it is full while a trinket's
/// full-adrenaline buff is up. There are three presets (heavy / light / mage). Each of the three pieces adds a third
/// of the preset that matches its own class.
///
/// Set-effect borrow: HaveSetEffect is patched so that one donor piece counts as having its set effect. There is no
/// donor when a full set is already worn.
/// </summary>
internal static class ArmorBonus
{
    // prefabName|slot|class|rank|set.
    private static readonly string[] Table = {
        "HelmetLeather|head|light|0|",      "ArmorLeatherChest|chest|light|0|",     "ArmorLeatherLegs|legs|light|0|",
        "ArmorBerserkerChest|chest|light|1|BerserkerArmor", "ArmorBerserkerLegs|legs|light|1|BerserkerArmor",
        "HelmetTrollLeather|head|light|1|TrollArmor", "ArmorTrollLeatherChest|chest|light|1|TrollArmor", "ArmorTrollLeatherLegs|legs|light|1|TrollArmor",
        "HelmetBronze|head|heavy|1|",       "ArmorBronzeChest|chest|heavy|1|",      "ArmorBronzeLegs|legs|heavy|1|",
        "HelmetRoot|head|light|2|RootArmor", "ArmorRootChest|chest|light|2|RootArmor", "ArmorRootLegs|legs|light|2|RootArmor",
        "HelmetIron|head|heavy|2|",         "ArmorIronChest|chest|heavy|2|",        "ArmorIronLegs|legs|heavy|2|",
        "HelmetFenring|head|light|3|FenringArmor", "ArmorFenringChest|chest|light|3|FenringArmor", "ArmorFenringLegs|legs|light|3|FenringArmor",
        "HelmetDrake|head|heavy|3|",        "ArmorWolfChest|chest|heavy|3|",        "ArmorWolfLegs|legs|heavy|3|",
        "HelmetBerserkerUndead|head|light|4|BerserkerUndeadArmor", "ArmorBerserkerUndeadChest|chest|light|4|BerserkerUndeadArmor", "ArmorBerserkerUndeadLegs|legs|light|4|BerserkerUndeadArmor",
        "HelmetLox|head|light|4|LoxArmor",  "ArmorLoxChest|chest|light|4|LoxArmor", "ArmorLoxLegs|legs|light|4|LoxArmor",
        "HelmetPadded|head|heavy|4|",       "ArmorPaddedCuirass|chest|heavy|4|",    "ArmorPaddedGreaves|legs|heavy|4|",
        "HelmetBerserkerHood|head|light|1|BerserkerArmor",
        "HelmetCarapace|head|heavy|5|",     "HelmetMage|head|mage|5|",
        "ArmorCarapaceChest|chest|heavy|5|", "ArmorMageChest|chest|mage|5|",
        "ArmorCarapaceLegs|legs|heavy|5|",  "ArmorMageLegs|legs|mage|5|",
        "HelmetAshlandsMediumHood|head|light|6|AshlandsMediumArmor", "ArmorAshlandsMediumChest|chest|light|6|AshlandsMediumArmor", "ArmorAshlandsMediumlegs|legs|light|6|AshlandsMediumArmor",
        "HelmetFlametal|head|heavy|6|",     "HelmetMage_Ashlands|head|mage|6|",
        "ArmorFlametalChest|chest|heavy|6|", "ArmorMageChest_Ashlands|chest|mage|6|",
        "ArmorFlametalLegs|legs|heavy|6|",  "ArmorMageLegs_Ashlands|legs|mage|6|",
        "HelmetDNMediumHood|head|light|7|DeepNorthMediumArmor", "ArmorDeepNorthMediumChest|chest|light|7|DeepNorthMediumArmor", "ArmorDeepNorthMediumlegs|legs|light|7|DeepNorthMediumArmor",
        "HelmetDNHeavy|head|heavy|7|",      "HelmetDNMage|head|mage|7|",
        "ArmorDeepNorthHeavyChest|chest|heavy|7|", "ArmorDeepNorthMageChest|chest|mage|7|",
        "ArmorDeepNorthHeavylegs|legs|heavy|7|", "ArmorDeepNorthMagelegs|legs|mage|7|",
    };
    /// <summary>
    /// Prefab name to class ("heavy", "light" or "mage"), filled from Table by the static
    /// constructor. Ordinal comparison makes lookups case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, string> BuiltIn = new(StringComparer.Ordinal);
    /// <summary>
    /// Config overrides from prefab name to lowercased class. Reload refills it, and ClassOf checks
    /// it before BuiltIn.
    /// </summary>
    private static readonly Dictionary<string, string> ClassOv = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-class stat presets as (stat key, percent) lists. They stay empty until Reload runs, so
    /// before that a qualifying rank adds no stats.
    /// </summary>
    private static List<KeyValuePair<string, float>> Heavy = new(), Light = new(), Mage = new();
    /// <summary>
    /// Slot order Donor walks to break ties. Reload rebuilds it so that it always holds all three
    /// slots.
    /// </summary>
    private static string[] Order = { "chest", "head", "legs" };

    static ArmorBonus()
    {
        foreach (var row in Table)
        {
            // Only column 0 (prefab) and column 2 (class) are read here. A later row with the same
            // prefab would overwrite an earlier one.
            var p = row.Split('|');
            BuiltIn[p[0]] = p[2];
        }
    }

    private const string SeName = "FoAP_ArmorClass";
    /// <summary>
    /// Used to find and remove the effect. It matches the effect created in Update only because
    /// that effect is given SeName as its name.
    /// </summary>
    private static readonly int SeHash = SeName.GetStableHashCode();

    /// <summary>
    /// Seconds gathered since the last evaluation. Reload sets it to 99 so the next Update
    /// evaluates at once.
    /// </summary>
    private static float _timer;
    /// <summary>
    /// Flat max-stat bonuses written by Apply and read by AddMax. They are zeroed whenever rank
    /// drops to 0.
    /// </summary>
    private static float _bonusMaxHealth, _bonusMaxStamina, _bonusMaxEitr;
    /// <summary>
    /// Copy of the current tooltip, or empty while no bonus is active.
    /// </summary>
    public static string LastSummary = "";

    public static void Reload()
    {
        Heavy = Stats(Cfg.AbHeavy.Value);
        Light = Stats(Cfg.AbLight.Value);
        Mage = Stats(Cfg.AbMage.Value);
        var order = new List<string>();
        foreach (var s in (Cfg.AbOrder.Value ?? "").Split(','))
        {
            var v = s.Trim().ToLowerInvariant();
            if (v == "head" || v == "chest" || v == "legs") order.Add(v);
        }
        foreach (var d in new[] { "chest", "head", "legs" }) { if (!order.Contains(d)) order.Add(d); }
        Order = order.ToArray();
        ClassOv.Clear();
        // Keys are kept exactly as written and later matched against prefab names. Values are
        // lowercased to match the class strings compared in Update.
        foreach (var kv in Parse.Pairs(Cfg.AbClassOverrides.Value)) ClassOv[kv.Key] = kv.Value.ToLowerInvariant();
        var p = Player.m_localPlayer;
        // Invokes Humanoid's UpdateEquipmentStatusEffects by reflection on the local player so
        // equipment effects are recomputed under the new config. Any exception is ignored, so
        // Reload still finishes.
        if (p != null && UpdateEquip != null) { try { UpdateEquip.Invoke(p, null); } catch (Exception) { } }
        _timer = 99f;
    }

    /// <summary>
    /// Stat keys accepted by Stats. Each has a case in Apply's switch and a label in Label.
    /// </summary>
    private static readonly HashSet<string> Known = new()
    {
        "healthregen", "staminaregen", "eitrregen", "movespeed", "adrenalinegain", "attackstamina", "runstamina", "armor",
        "physicaldamage", "elementaldamage", "spiritdamage", "alldamage", "maxhealth", "maxstamina", "maxeitr",
    };

    // stat name (spaces and case ignored) -> percent
    private static List<KeyValuePair<string, float>> Stats(string text)
    {
        var list = new List<KeyValuePair<string, float>>();
        foreach (var kv in Parse.Pairs(text))
        {
            // Spaces are removed and case is folded, so "Max Health" becomes "maxhealth".
            var k = kv.Key.Replace(" ", "").ToLowerInvariant();
            // Unknown keys are logged and skipped rather than failing the whole preset.
            if (!Known.Contains(k)) { Plugin.Log.LogWarning("Max-level armor: unknown stat '" + kv.Key + "' ignored"); continue; }
            // 0 is the fallback passed to Parse.F. Duplicate keys are all kept, and Update sums
            // them.
            list.Add(new KeyValuePair<string, float>(k, Parse.F(kv.Value, 0f)));
        }
        return list;
    }

    // --- pieces ----------------------------------------------------------------------------------
    private static readonly System.Reflection.FieldInfo HelmetF = AccessTools.Field(typeof(Humanoid), "m_helmetItem");
    /// <summary>
    /// Humanoid's equipped-armor fields, read by reflection.
    /// </summary>
    private static readonly System.Reflection.FieldInfo ChestF = AccessTools.Field(typeof(Humanoid), "m_chestItem");
    private static readonly System.Reflection.FieldInfo LegsF = AccessTools.Field(typeof(Humanoid), "m_legItem");

    public static ItemDrop.ItemData Piece(Humanoid h, string slot)
    {
        // Any slot string other than "head" or "chest" reads the legs field.
        return (slot == "head" ? HelmetF : slot == "chest" ? ChestF : LegsF).GetValue(h) as ItemDrop.ItemData;
    }

    public static string ClassOf(ItemDrop.ItemData it)
    {
        // An item without a drop prefab uses an empty key and normally falls through to the
        // stat-based fallback.
        var pre = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
        if (ClassOv.TryGetValue(pre, out var cs)) return cs;                // config override wins
        if (BuiltIn.TryGetValue(pre, out var bc)) return bc;                // built-in table
        // Fallback: positive eitr regen means mage, and a movement penalty of 4% or more (for
        // example -0.05) means heavy. Otherwise the piece counts as light.
        if (it.m_shared.m_eitrRegenModifier > 0f) return "mage";            // fallback by item stats
        if (it.m_shared.m_movementModifier <= -0.04f) return "heavy";
        return "light";
    }

    private static readonly System.Reflection.MethodInfo UpdateEquip =
        AccessTools.Method(typeof(Humanoid), "UpdateEquipmentStatusEffects");

    // Rank 0 = any piece missing or below the configured I-bar, rank 1 = "Class Mastery I" (all three pieces at least
    // at the I-bar), rank 2 = "Class Mastery II" (all three fully upgraded). The lowest progress of the three counts.
    public static int Rank(Humanoid h)
    {
        if (!Cfg.Enabled.Value || !Cfg.AbEnabled.Value || h == null) return 0;
        // Starts at full progress and keeps the minimum over the three pieces. A missing piece
        // ends the check with rank 0.
        float lowest = 1f;
        foreach (var slot in new[] { "head", "chest", "legs" })
        {
            var it = Piece(h, slot);
            if (it == null) return 0;
            lowest = Mathf.Min(lowest, Plan.Progress(it, it.m_quality));
        }
        return RankFromProgress(lowest);
    }

    public static int RankFromProgress(float lowest)
    {
        if (lowest >= 1f - 0.0001f) return 2;
        if (lowest >= Mathf.Clamp(Cfg.AbRankIProgress.Value, 1, 100) / 100f - 0.0001f) return 1;
        return 0;
    }

    /// <summary>
    /// Rank 2 gives 1. Rank 1 gives AbRankIStrength clamped to 0–100 as a fraction, for example 50
    /// gives 0.5. Anything else gives 0.
    /// </summary>
    public static float RankFactor(int rank) => rank >= 2 ? 1f : rank == 1 ? Mathf.Clamp(Cfg.AbRankIStrength.Value, 0, 100) / 100f : 0f;

    public static bool Qualifies(Humanoid h) => Rank(h) > 0;

    // If the worn pieces already make up a full set, that set is active anyway, so there is no donor.
    public static ItemDrop.ItemData Donor(Humanoid h)
    {
        var a = new List<ItemDrop.ItemData>();
        foreach (var slot in new[] { "head", "chest", "legs" }) a.Add(Piece(h, slot));
        // Counts pieces per set name. Once a count reaches that piece's set size, the full set is
        // worn, so no donor is returned. For example, three pieces of a size-3 set hit 3 on the
        // third.
        var tally = new Dictionary<string, int>();
        foreach (var it in a)
        {
            var n = it.m_shared.m_setName;
            if (string.IsNullOrEmpty(n)) continue;
            tally.TryGetValue(n, out int c); tally[n] = c + 1;
            if (tally[n] >= it.m_shared.m_setSize) return null;
        }
        // Returns the first piece in Order that has both a set name and a set status effect.
        foreach (var slot in Order)                      // first configured slot wins ties
        {
            var it = Piece(h, slot);
            if (it != null && it.m_shared.m_setStatusEffect != null && !string.IsNullOrEmpty(it.m_shared.m_setName)) return it;
        }
        return null;
    }

    // new = floor + (1 - floor) * adrenaline fraction, where floor comes from AbFloor, or 1 with a trinket full-adrenaline buff up
    private static float Strength(Player p)
    {
        // With AbFloor 25 and a half-full meter, strength is 0.25 + 0.75 × 0.5 = 0.625.
        float floor = Mathf.Clamp01(Cfg.AbFloor.Value / 100f);
        if (Cfg.AbTrinketFull.Value)
        {
            // Any equipped item whose full-adrenaline status effect is currently active forces
            // full strength.
            var sm = p.GetSEMan();
            foreach (var e in p.GetInventory().GetEquippedItems())
            {
                var se = e.m_shared.m_fullAdrenalineSE;
                if (se != null && sm.HaveStatusEffect(se.NameHash())) return 1f;
            }
        }
        float max = p.GetMaxAdrenaline();
        // A max adrenaline near zero gives fraction 0, so strength falls back to the floor.
        float frac = max > 0.001f ? Mathf.Clamp01(p.GetAdrenaline() / max) : 0f;
        return floor + (1f - floor) * frac;
    }

    // --- apply -----------------------------------------------------------------------------------
    public static void Update(float dt)
    {
        // Throttles evaluation. The leftover time is discarded rather than carried over.
        _timer += dt;
        if (_timer < 0.25f) return;
        _timer = 0f;
        var p = Player.m_localPlayer;
        if (p == null || p.IsDead()) return;
        var sm = p.GetSEMan();
        if (sm == null) return;

        int rank = Rank(p);

        // Without a rank, the effect is removed and the max bonuses are cleared, so AddMax adds
        // nothing.
        if (rank <= 0)
        {
            if (sm.HaveStatusEffect(SeHash)) sm.RemoveStatusEffect(SeHash, true);
            _bonusMaxEitr = _bonusMaxStamina = _bonusMaxHealth = 0f;
            LastSummary = "";
            return;
        }

        // stats: the three pieces' class picks each contribute 1/3 of their value
        var total = new Dictionary<string, float>();
        // Classes in head, chest, legs order, shown in the tooltip.
        var classes = new List<string>();
        foreach (var slot in new[] { "head", "chest", "legs" })
        {
            var cs = ClassOf(Piece(p, slot));
            classes.Add(cs);
            // Any class string other than heavy or mage, including an unknown override value, uses
            // the light preset.
            var set = cs == "heavy" ? Heavy : cs == "mage" ? Mage : Light;
            foreach (var kv in set)
            {
                total.TryGetValue(kv.Key, out float cur);
                // For example, maxhealth 30 in the heavy preset with three heavy pieces gives 10 +
                // 10 + 10 = 30. With one heavy piece, only 10 comes from heavy.
                total[kv.Key] = cur + kv.Value / 3f;
            }
        }

        // Combined scale. For example, strength 0.625 at rank 1 with factor 0.5 gives 0.3125.
        float s = Strength(p) * RankFactor(rank);
        var se = sm.GetStatusEffect(SeHash) as SE_Stats;
        if (se == null)
        {
            // The created effect has ttl 0 and borrows its icon from the Rested effect when
            // ObjectDB has it.
            var fresh = ScriptableObject.CreateInstance<SE_Stats>();
            fresh.name = SeName;
            fresh.m_name = rank >= 2 ? "Class Mastery II" : "Class Mastery I";
            fresh.m_ttl = 0f;
            var proto = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect("Rested".GetStableHashCode()) : null;
            if (proto != null) fresh.m_icon = proto.m_icon;
            sm.AddStatusEffect(fresh, false, 0, 0f, -1);
            // Looked up again by SeHash after adding. If it is not found, this tick applies
            // nothing.
            se = sm.GetStatusEffect(SeHash) as SE_Stats;
            if (se == null) return;
        }
        Apply(se, total, s, classes, rank);
    }

    private static void Apply(SE_Stats se, Dictionary<string, float> total, float s, List<string> classes, int rank)
    {
        // Every field is rebuilt from zero on each Apply, so values never accumulate across ticks.
        float hp = 0f, stam = 0f, eitr = 0f, speed = 0f, adrenal = 0f, attackCost = 0f, runCost = 0f, armor = 0f;
        var dmg = new HitData.DamageTypes();
        _bonusMaxEitr = _bonusMaxStamina = _bonusMaxHealth = 0f;
        var parts = new StringBuilder();

        foreach (var kv in total)
        {
            // For example, a total of 30 at s 0.5 gives 15 shown, and f = 0.15.
            float got = kv.Value * s;             // what the player actually sees
            float f = got / 100f;                 // +100% = double
            switch (kv.Key)
            {
                case "healthregen": hp += f; break;
                case "staminaregen": stam += f; break;
                case "eitrregen": eitr += f; break;
                case "movespeed": speed += f; break;
                case "adrenalinegain": adrenal += f; break;
                // Cost modifiers are subtracted, so a positive percent lowers stamina use.
                case "attackstamina": attackCost -= f; break;
                case "runstamina": runCost -= f; break;
                // Armor uses the scaled value directly as added armor points, not as a fraction.
                case "armor": armor += kv.Value * s; break;            // +% becomes flat points
                case "physicaldamage": dmg.m_blunt += f; dmg.m_slash += f; dmg.m_pierce += f; break;
                case "elementaldamage": dmg.m_fire += f; dmg.m_frost += f; dmg.m_lightning += f; dmg.m_poison += f; break;
                case "spiritdamage": dmg.m_spirit += f; break;
                case "alldamage": dmg.m_blunt += f; dmg.m_slash += f; dmg.m_pierce += f; dmg.m_fire += f;
                    dmg.m_frost += f; dmg.m_lightning += f; dmg.m_poison += f; dmg.m_spirit += f; break;
                case "maxhealth": _bonusMaxHealth += got; break;
                case "maxstamina": _bonusMaxStamina += got; break;
                case "maxeitr": _bonusMaxEitr += got; break;
            }
            // "+0.#;-0.#" prints 15 as "+15" and -2.5 as "-2.5". Flat stats get no percent sign.
            parts.Append(Label(kv.Key)).Append(": <color=orange>").Append(got.ToString("+0.#;-0.#", CultureInfo.InvariantCulture))
                 .Append(IsFlat(kv.Key) ? "" : "%").Append("</color>\n");
        }

        // Regen fields are multipliers, so +15% becomes 1.15.
        se.m_healthRegenMultiplier = 1f + hp;
        se.m_staminaRegenMultiplier = 1f + stam;
        se.m_eitrRegenMultiplier = 1f + eitr;
        se.m_speedModifier = speed;
        se.m_adrenalineModifier = adrenal;
        se.m_attackStaminaUseModifier = attackCost;
        se.m_runStaminaDrainModifier = runCost;
        se.m_addArmor = armor;
        se.m_percentigeDamageModifiers = dmg;

        // Renamed on every Apply because the rank can change while the effect persists.
        se.m_name = rank >= 2 ? "Class Mastery II" : "Class Mastery I";
        se.m_tooltip = (rank >= 2
              ? "Class Mastery II: helmet, chest and legs all at their highest level"
              : "Class Mastery I: helmet, chest and legs all at least " + Mathf.Clamp(Cfg.AbRankIProgress.Value, 1, 100) + "% of the way (reach the highest level on all three for Class Mastery II)")
            + " (" + string.Join("/", classes.ToArray())
            + ").\nStrength " + Mathf.RoundToInt(s * 100f) + "% (rank, adrenaline meter; the meter is full while a trinket buff runs).\n"
            + parts.ToString().TrimEnd('\n');
        LastSummary = se.m_tooltip;
    }

    /// <summary>
    /// Stats shown as flat amounts rather than percentages.
    /// </summary>
    private static bool IsFlat(string k) => k == "maxhealth" || k == "maxstamina" || k == "maxeitr" || k == "armor";

    /// <summary>
    /// Unlisted keys fall back to the raw key.
    /// </summary>
    private static string Label(string k)
    {
        switch (k)
        {
            case "healthregen": return "Health regen";      case "staminaregen": return "Stamina regen";
            case "eitrregen": return "Eitr regen";          case "movespeed": return "Move speed";
            case "physicaldamage": return "Physical damage"; case "elementaldamage": return "Elemental damage";
            case "spiritdamage": return "Spirit damage";    case "alldamage": return "All damage";
            case "attackstamina": return "Cheaper attacks"; case "runstamina": return "Cheaper running";
            case "armor": return "Armor";                   case "adrenalinegain": return "Adrenaline gain";
            case "maxhealth": return "Max health";          case "maxstamina": return "Max stamina";
            case "maxeitr": return "Max eitr";
            default: return k;
        }
    }

    // --- max-stat feed ---------------------------------------------------------------------------
    public static void AddMax(ref float hp, ref float stamina, ref float eitr)
    {
        // Adds the bonuses last computed by Apply. They are zero while no rank is active.
        hp += _bonusMaxHealth;
        stamina += _bonusMaxStamina;
        eitr += _bonusMaxEitr;
    }
}

/// <summary>
/// Only turns a false result true, only when the borrow option is on, and only for the local
/// player.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "HaveSetEffect")]
internal static class BorrowSetPatch
{
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        if (__result || item == null || !Cfg.AbBorrow.Value || __instance != Player.m_localPlayer) return;
        // Qualifies requires all three pieces, so Donor never sees an empty slot here.
        if (!ArmorBonus.Qualifies(__instance)) return;
        var d = ArmorBonus.Donor(__instance);
        // Reference equality limits the borrow to the exact donor item instance, not other items
        // of the same kind.
        if (d != null && ReferenceEquals(d, item)) __result = true;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
internal static class MaxStatsPatch
{
    private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
    {
        // The max-stat bonus applies only to the local player's food totals.
        if (__instance != Player.m_localPlayer) return;
        ArmorBonus.AddMax(ref hp, ref stamina, ref eitr);
    }
}
