using System;
using System.Collections.Concurrent;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Talretro.FoAP
{
    /// <summary>
    /// Static holder for every setting. Each field is assigned only in Bind and is null before Bind
    /// runs. Entries made with Adm carry the admin-only tag; entries made with Loc carry no tag and
    /// are each machine's own setting.
    /// </summary>
    internal static class Cfg
    {
        // ---- 1 - General ----
        ///<summary>Master switch for the whole mod (Forge refining, power plan, drops and armor bonus). Off = the game's own behaviour.</summary>
        public static ConfigEntry<bool> Enabled;
        ///<summary>Write extra lines to the log: every refine roll, every plan applied to an item.</summary>
        public static ConfigEntry<bool> LogDetails;
        // ---- 10 - Success curve ----
        ///<summary>Weapons. Chance at and below StartLevel, in percent.</summary>
        public static ConfigEntry<float> TopChance;
        ///<summary>Item level (before refining) after which the chance starts to fall.</summary>
        public static ConfigEntry<float> StartLevel;
        ///<summary>The chance never falls below this.</summary>
        public static ConfigEntry<float> FloorChance;
        ///<summary>Levels past StartLevel until the chance is halfway between top and floor.</summary>
        public static ConfigEntry<float> HalfwayLevels;
        ///<summary>1 = exponential; above 1 holds high longer, below 1 drops fast then flattens.</summary>
        public static ConfigEntry<float> Shape;
        ///<summary>Hand-set chances as level:percent. These win over the curve.</summary>
        public static ConfigEntry<string> LevelOverrides;
        ///<summary>On: the weapon curve above is drawn for ChanceReferenceMaxLevel levels, and each tier stretches it over its own max level, so every tier has the same odds at the same share of the way to its cap. Off: one curve for every tier, by item level.</summary>
        public static ConfigEntry<bool> ScaleChance;
        ///<summary>The max level the weapon curve above was drawn for (used with ScaleChanceToTierCap).</summary>
        public static ConfigEntry<int> ChanceRefLevel;
        ///<summary>Armor and shields use their own curve (same meaning as above).</summary>
        public static ConfigEntry<float> ArmorTopChance;
        /// <summary>
        /// Same meaning as the weapon entries of the same name without Armor, applied to armor and
        /// shields.
        /// </summary>
        public static ConfigEntry<float> ArmorStartLevel;
        public static ConfigEntry<float> ArmorFloorChance;
        public static ConfigEntry<float> ArmorHalfwayLevels;
        public static ConfigEntry<float> ArmorShape;
        public static ConfigEntry<string> ArmorLevelOverrides;
        ///<summary>As ScaleChanceToTierCap, for armor and shields.</summary>
        public static ConfigEntry<bool> ArmorScaleChance;
        ///<summary>The max level the armor curve above was drawn for.</summary>
        public static ConfigEntry<int> ArmorChanceRefLevel;
        // ---- 11 - Failure ----
        ///<summary>Highest level the Forge ever refines to (0 = no limit besides the tier's MaxLevel).</summary>
        public static ConfigEntry<int> MaxRefineLevel;
        ///<summary>Levels lost when a refine fails. 0 = the item keeps its level (the idols are still spent).</summary>
        public static ConfigEntry<int> LevelsLostOnFailure;
        ///<summary>Percent chance that a failed refine destroys the item.</summary>
        public static ConfigEntry<float> BreakChanceOnFailure;
        ///<summary>Share (0 to 1) of the item's materials returned when it breaks. -1 = the idol's own game value.</summary>
        public static ConfigEntry<float> BreakRefund;
        ///<summary>Percent of the idols given back when a refine fails.</summary>
        public static ConfigEntry<float> IdolRefundOnFailure;
        ///<summary>Percentage points added to the next attempt's chance for every failure in a row (stored on the item, reset on success).</summary>
        public static ConfigEntry<float> PityPerFailure;
        ///<summary>The most percentage points pity can add.</summary>
        public static ConfigEntry<float> PityCap;
        // ---- 12 - Forge ----
        ///<summary>true = the game's own saved roll (reloading does not reroll). false = a fresh roll every attempt.</summary>
        public static ConfigEntry<bool> KeepSeededRoll;
        ///<summary>Show the success chance and the level cap in the Forge panel.</summary>
        public static ConfigEntry<bool> ShowChanceInForge;
        ///<summary>Show the chance as a message when you refine.</summary>
        public static ConfigEntry<bool> ShowChanceMessage;
        ///<summary>A refined item comes back fully repaired.</summary>
        public static ConfigEntry<bool> RepairOnRefine;
        ///<summary>Keep the very same item (crafter name, custom data, inventory slot) instead of the game creating a new one.</summary>
        public static ConfigEntry<bool> KeepItemData;
        ///<summary>Multiplies the time an upgrade takes at the Forge (and any other upgrade station).</summary>
        public static ConfigEntry<float> ForgeTimeMultiplier;
        ///<summary>Hide the game's break warning line in the Forge panel while BreakChanceOnFailure is 0.</summary>
        public static ConfigEntry<bool> HideBreakWarning;
        ///<summary>Weapons that can block get more block power as they are refined.</summary>
        public static ConfigEntry<bool> WeaponBlockEnabled;
        ///<summary>Only two-handed weapons gain block power.</summary>
        public static ConfigEntry<bool> WeaponBlockTwoHandedOnly;
        ///<summary>Share of a weapon's power boost applied to its block power, in %.</summary>
        public static ConfigEntry<float> WeaponBlockShare;
        // ---- 13 - Power plan ----
        ///<summary>Highest level per tier (0 Meadows … 7 Deep North). 0 = no Forge refining.</summary>
        public static ConfigEntry<string> MaxLevel;
        ///<summary>Multiplier on each weapon's own power (damage per full stamina bar) at its normal max quality.</summary>
        public static ConfigEntry<string> PowerAtMaxLevel;
        ///<summary>Name of the growth (informational; GrowthShape and GrowthExponent decide).</summary>
        public static ConfigEntry<string> Growth;
        ///<summary>Power: share of boost = x^exponent. S: x^e / (x^e + (1-x)^e). ReverseS: the same with 1/e. x = levels done / levels possible.</summary>
        public static ConfigEntry<string> GrowthShape;
        ///<summary>Exponent (Power) or steepness (S, ReverseS).</summary>
        public static ConfigEntry<string> GrowthExponent;
        ///<summary>Percent of the extra power delivered as damage; the rest as cheaper attacks (stamina, draw, reload, eitr).</summary>
        public static ConfigEntry<float> DamageShare;
        ///<summary>Highest level per tier for armor and shields. 0 = no Forge refining.</summary>
        public static ConfigEntry<string> ArmorMaxLevel;
        ///<summary>Multiplier on each armor piece's own armor at its normal max quality.</summary>
        public static ConfigEntry<string> ArmorAtMaxLevel;
        ///<summary>Multiplier on each shield's own block power at its normal max quality.</summary>
        public static ConfigEntry<string> BlockAtMaxLevel;
        ///<summary>Name of the armor growth (informational).</summary>
        public static ConfigEntry<string> ArmorGrowth;
        ///<summary>As GrowthShape, for armor and shields.</summary>
        public static ConfigEntry<string> ArmorGrowthShape;
        ///<summary>As GrowthExponent, for armor and shields.</summary>
        public static ConfigEntry<string> ArmorGrowthExponent;
        ///<summary>prefab:tier for items whose own Forge idol puts them in the wrong tier for the power plan.</summary>
        public static ConfigEntry<string> TierOverrides;
        ///<summary>prefab:ForgeIdol:MaxLevel:BoostAtMaxLevel[:GrowthShape:GrowthExponent], - keeps the normal value. Swaps the Forge idol; with a growth shape the item ignores its tier's curve (1 to Boost along that shape), without one it follows its tier's curve to the tier's MaxLevel, then rises evenly to Boost.</summary>
        public static ConfigEntry<string> ItemOverrides;
        // ---- 15 - Heavy armor ----
        ///<summary>Heavy helmets, chests and legs lose part of their movement speed penalty as they are refined.</summary>
        public static ConfigEntry<bool> HeavySpeedEnabled;
        ///<summary>How much of the movement speed penalty is gone at the piece's highest level, in %. It grows with progress from 0 at the item's normal max quality (4) to this value at its own max level (or at FullLevel when that is set), so every tier gets the full cut at its own cap. 50 = the penalty is halved, 100 = gone.</summary>
        public static ConfigEntry<float> HeavySpeedCutAtMax;
        ///<summary>0 = the full cut is reached at each piece's own max level (progress based, 1.7.0). A number above 0 puts every piece on one fixed scale instead: the level where the full cut is reached, and a piece below it gets the share it would have at its level.</summary>
        public static ConfigEntry<int> HeavySpeedFullLevel;
        ///<summary>Light helmets, chests and legs gain movement speed as they are refined.</summary>
        public static ConfigEntry<bool> LightSpeedEnabled;
        ///<summary>Movement speed each light piece adds at its highest level, in %.</summary>
        public static ConfigEntry<float> LightSpeedAtMax;
        // ---- 18 - Tooltips ----
        ///<summary>Refined armor, shield and weapon block values and weapon damage are rounded to whole numbers, like the game's own items, so tooltips are clean and show exactly what you get.</summary>
        public static ConfigEntry<bool> RoundStats;
        ///<summary>Round long decimals in item tooltips (attack stamina, eitr use, movement speed and so on) to TooltipDecimals places.</summary>
        public static ConfigEntry<bool> TidyTooltips;
        // ---- 19 - Critical success ----
        ///<summary>A successful refine can be a critical success that gives extra levels at once.</summary>
        public static ConfigEntry<bool> CsEnabled;
        ///<summary>Show a message on a critical success.</summary>
        public static ConfigEntry<bool> CsMessage;
        ///<summary>Short sayings from the forge and the gods on normal successes too (critical and failure messages always use them).</summary>
        public static ConfigEntry<bool> CsFlavour;
        ///<summary>Chance in % that a successful refine is critical, at Crafting skill 0.</summary>
        public static ConfigEntry<float> CsChance0;
        ///<summary>Chance in % of a critical success at Crafting skill 100. Between 0 and 100 the chance moves evenly from one value to the other.</summary>
        public static ConfigEntry<float> CsChance100;
        ///<summary>Extra levels a critical success gives on top of the normal one (1 = two levels in all). Never goes above the item's highest level.</summary>
        public static ConfigEntry<int> CsExtraLevels;
        ///<summary>How many decimals tooltips show.</summary>
        public static ConfigEntry<int> TooltipDecimals;
        // ---- 17 - Extra idols ----
        ///<summary>Spend extra idols on a refine to raise its chance. Pick how many with the two keys while the Forge panel is open. The extra idols are used up whether the refine succeeds or fails.</summary>
        public static ConfigEntry<bool> XiEnabled;
        ///<summary>Percentage points the first extra idol adds to the chance.</summary>
        public static ConfigEntry<float> XiFirstBonus;
        ///<summary>Each further extra idol adds this many points less than the one before (10, 8, 6, 4, 2 with the defaults). When the bonus reaches 0 no more idols can be added.</summary>
        public static ConfigEntry<float> XiBonusDrop;
        ///<summary>Upper limit on extra idols per refine (the bonus running out can stop it sooner). The chance never goes above 100%.</summary>
        public static ConfigEntry<int> XiMax;
        ///<summary>Key that adds one extra idol while the Forge panel is open.</summary>
        public static ConfigEntry<KeyCode> XiMoreKey;
        ///<summary>Key that removes one extra idol.</summary>
        public static ConfigEntry<KeyCode> XiLessKey;
        // ---- 16 - Failure damage ----
        ///<summary>A failed refine hurts you. The damage ignores armor and resistances.</summary>
        public static ConfigEntry<bool> FdEnabled;
        ///<summary>Normal failure: least damage, as % of your max health.</summary>
        public static ConfigEntry<float> FdMinPct;
        ///<summary>Normal failure: most damage, as % of your max health. The damage is a random amount between Min and Max.</summary>
        public static ConfigEntry<float> FdMaxPct;
        ///<summary>Chance in % that a failure is a HIGH damage failure, at Crafting skill 0.</summary>
        public static ConfigEntry<float> FdHighChanceSkill0;
        ///<summary>Chance in % of a high damage failure at Crafting skill 100. Between 0 and 100 the chance moves evenly from one value to the other. Put the larger number here to make skill make it worse.</summary>
        public static ConfigEntry<float> FdHighChanceSkill100;
        ///<summary>High damage failure: least damage, as % of your max health.</summary>
        public static ConfigEntry<float> FdHighMinPct;
        ///<summary>High damage failure: most damage, as % of your max health.</summary>
        public static ConfigEntry<float> FdHighMaxPct;
        ///<summary>Chance in % that a failure is an EXTREME failure (checked before the high one), at Crafting skill 0.</summary>
        public static ConfigEntry<float> FdXChance0;
        ///<summary>Chance in % of an extreme failure at Crafting skill 100. Between 0 and 100 the chance moves evenly. 0 turns extreme failures off.</summary>
        public static ConfigEntry<float> FdXChance100;
        ///<summary>Extreme failure: least damage, as % of your max health (before the item level bonus).</summary>
        public static ConfigEntry<float> FdXMinPct;
        ///<summary>Extreme failure: most damage, as % of your max health (before the item level bonus).</summary>
        public static ConfigEntry<float> FdXMaxPct;
        ///<summary>Failures hurt more at higher item levels: the damage grows by this many % for every level the item has (3 = a level 18 item hits 1.54 times as hard as a level 0 item).</summary>
        public static ConfigEntry<float> FdPerLevelPct;
        ///<summary>On: a failure can kill you. Off: the damage never takes you below 1 health.</summary>
        public static ConfigEntry<bool> FdCanKill;
        ///<summary>Show a message with the damage you took.</summary>
        public static ConfigEntry<bool> FdMessage;
        // ---- 20 - Drops ----
        ///<summary>Enemies drop Forge idols. The tier is the lowest biome the enemy spawns in; the chance comes from its health and how often it spawns (see 21 - Drop chance). The file BepInEx/FoAP-DropTable.txt lists the result for every enemy.</summary>
        public static ConfigEntry<bool> DropsEnabled;
        ///<summary>Only creatures killed by a player drop idols (a kill finished by damage over time counts when a player hit the creature). Bosses always drop.</summary>
        public static ConfigEntry<bool> RequirePlayerKill;
        ///<summary>Creatures that only exist because another creature or a trigger spawns them can drop idols too.</summary>
        public static ConfigEntry<bool> SummonsDrop;
        ///<summary>Multiplies every drop chance. Bosses are not affected.</summary>
        public static ConfigEntry<float> GlobalMultiplier;
        ///<summary>Chance factor per star. 2 doubles the chance at 1 star and quadruples it at 2 stars.</summary>
        public static ConfigEntry<float> ChancePerStar;
        ///<summary>Stars above this count no more for the chance.</summary>
        public static ConfigEntry<int> MaxStars;
        ///<summary>Chance factor for raid creatures and creatures killed during a world event.</summary>
        public static ConfigEntry<float> EventMultiplier;
        ///<summary>Percent of drops that are Battle idols. The rest are Protection idols.</summary>
        public static ConfigEntry<float> WeaponShare;
        ///<summary>Tell the nearest player when an idol drops.</summary>
        public static ConfigEntry<bool> DropAnnouncement;
        ///<summary>Write one line to the log for every idol roll. Only affects your own game.</summary>
        public static ConfigEntry<bool> LogDrops;
        ///<summary>Fewest idols a boss drops.</summary>
        public static ConfigEntry<int> BossIdolsMin;
        ///<summary>Most idols a boss drops.</summary>
        public static ConfigEntry<int> BossIdolsMax;
        ///<summary>Average idols per boss kill, prefab:average. Each kill drops BossIdolsMin + Binomial(BossIdolsMax - BossIdolsMin, p) with p = (average - min) / (max - min). Bosses always drop; their tier is the biome they die in.</summary>
        public static ConfigEntry<string> BossAverageIdols;
        // ---- 21 - Drop chance ----
        ///<summary>Drop chance in percent for a typical enemy of its tier (one with the middle health of the enemies that spawn in that tier).</summary>
        public static ConfigEntry<float> BaseChance;
        ///<summary>How fast the chance grows with health. The chance is multiplied by (health / typical health of the tier) to this power. 0 = every enemy the same.</summary>
        public static ConfigEntry<float> StrengthExponent;
        ///<summary>Weakest enemies drop at least BaseChance x this.</summary>
        public static ConfigEntry<float> MinFactor;
        ///<summary>Strongest enemies drop at most BaseChance x this.</summary>
        public static ConfigEntry<float> MaxFactor;
        ///<summary>Enemies that spawn more often than this many per hour (summed over their spawners) get a lower chance, so swarms do not flood the world with idols. 0 = off.</summary>
        public static ConfigEntry<float> CrowdRate;
        ///<summary>How strongly the crowd rule lowers the chance: factor = (CrowdRate / spawns per hour) to this power.</summary>
        public static ConfigEntry<float> CrowdExponent;
        // ---- 22 - Creatures ----
        ///<summary>Own base chance in percent for single enemies, PrefabName:percent. Replaces the health formula and also makes an enemy eligible that would otherwise be skipped.</summary>
        public static ConfigEntry<string> ChanceOverrides;
        ///<summary>Own idol tier (0 Meadows, 1 Black Forest, 2 Swamp, 3 Mountains, 4 Plains, 5 Mistlands, 6 Ashlands, 7 Deep North) for single enemies, PrefabName:tier.</summary>
        public static ConfigEntry<string> DropTierOverrides;
        ///<summary>Enemies that never drop idols, PrefabName separated by commas. Enemies without attacks, young animals and tamed ones are skipped automatically.</summary>
        public static ConfigEntry<string> Excluded;
        // ---- 14 - Max-level armor ----
        ///<summary>Wear a helmet, chest and legs that are all refined far enough (Class Mastery I: each piece at or above RankIProgressPercent of its own range; Class Mastery II: all three at their highest level): you get the bonus of each piece's class (each piece adds a third), times the rank strength, times strength = floor + (1 - floor) x adrenaline fill. While a trinket's buff runs, strength is 1 for that buff's duration. Pieces from different sets borrow one set bonus; a full matching set keeps its own and also gets the class bonus.</summary>
        public static ConfigEntry<bool> AbEnabled;
        ///<summary>Class Mastery I: helmet, chest and legs must each be at least this far along their own refining (progress = levels above the normal max quality / levels the piece can reach), in %.</summary>
        public static ConfigEntry<int> AbRankIProgress;
        ///<summary>Class Mastery I gives the class bonus at this share of its strength, in %. Class Mastery II (all three pieces at their highest level) gives 100%. The adrenaline meter scaling applies on top.</summary>
        public static ConfigEntry<int> AbRankIStrength;
        ///<summary>Mixed pieces borrow one set bonus (first piece with one, in SetBonusOrder).</summary>
        public static ConfigEntry<bool> AbBorrow;
        ///<summary>Which slot is checked first for the borrowed set bonus.</summary>
        public static ConfigEntry<string> AbOrder;
        ///<summary>Bonus with an empty adrenaline meter, or no meter (no trinket), as % of the full bonus.</summary>
        public static ConfigEntry<int> AbFloor;
        ///<summary>While a trinket's full-adrenaline buff is active, the bonus stays at 100% for the buff's duration.</summary>
        public static ConfigEntry<bool> AbTrinketFull;
        ///<summary>Stat:amount at a full meter with three pieces of the class. Stats: HealthRegen, StaminaRegen, EitrRegen, MoveSpeed, PhysicalDamage, ElementalDamage, SpiritDamage, AllDamage, AttackStamina, RunStamina, Armor, AdrenalineGain, MaxHealth, MaxStamina, MaxEitr. Regen, damage, speed and adrenaline are %, cheaper costs are % less; armor and max health/stamina/eitr are flat.</summary>
        public static ConfigEntry<string> AbHeavy;
        /// <summary>
        /// Same Stat:amount form as AbHeavy, for light pieces.
        /// </summary>
        public static ConfigEntry<string> AbLight;
        /// <summary>
        /// Same Stat:amount form as AbHeavy, for mage pieces.
        /// </summary>
        public static ConfigEntry<string> AbMage;
        ///<summary>prefab:Heavy|Light|Mage for pieces whose built-in class you want to change.</summary>
        public static ConfigEntry<string> AbClassOverrides;
        // ---- 23 - Glow ----
        ///<summary>Weapon and armor glow follows how far an item is refined (progress to its own max level) instead of its raw level, so a tier with a high cap does not glow far brighter than the others. Only changes how items look on your screen.</summary>
        public static ConfigEntry<bool> GlowClamp;
        ///<summary>The glow of an item at its highest level equals the glow of this many levels above its normal max quality (16 = the vanilla level 20 glow).</summary>
        public static ConfigEntry<int> GlowFullLevels;
        ///<summary>Adds a Customize tab next to Upgrade in the crafting window: change the glow of a refined weapon (colour, strength, size). Free. What you can change unlocks with the item's progress (see below).</summary>
        public static ConfigEntry<bool> CustomizeEnabled;
        ///<summary>Fist weapons (claws, knuckles) get a glow once refined, like other weapons. Needs a glowing weapon prefab in the game to copy the effect from. NOTE: switched off in the code since 1.8.14 (this setting has no effect for now).</summary>
        public static ConfigEntry<bool> FistGlow;
        ///<summary>Progress (percent of the way from the normal max quality to the item's highest level) at which the strength slider unlocks. 0 = as soon as the item is refined.</summary>
        public static ConfigEntry<float> GlowStrengthUnlock;
        ///<summary>Dimmest strength. 0 = glow off, 1 = the standard glow.</summary>
        public static ConfigEntry<float> GlowStrengthMin;
        ///<summary>Highest strength allowed when the slider unlocks (1 = the standard glow). Dimmer is always allowed.</summary>
        public static ConfigEntry<float> GlowStrengthCapAtUnlock;
        ///<summary>Highest strength allowed at the item's highest level. The cap grows in between. Tune in game: bright glows cost frames.</summary>
        public static ConfigEntry<float> GlowStrengthCapAtMax;
        ///<summary>Progress at which the first set of colour presets unlocks. 0 = as soon as the item is refined.</summary>
        public static ConfigEntry<float> GlowPresetsFirstAt;
        ///<summary>How many presets (from the top of the list) the first set holds.</summary>
        public static ConfigEntry<int> GlowPresetsFirstCount;
        ///<summary>Progress at which every colour preset is unlocked.</summary>
        public static ConfigEntry<float> GlowPresetsAllAt;
        ///<summary>Progress at which you can choose where on the weapon it glows.</summary>
        public static ConfigEntry<float> GlowPlacementUnlock;
        ///<summary>Progress at which any colour is unlocked (100 = only at the highest level).</summary>
        public static ConfigEntry<float> GlowFullColourUnlock;
        ///<summary>Hard limit for the glow intensity after strength is applied (the standard glow of a top level item is about 5).</summary>
        public static ConfigEntry<float> GlowMaxIntensity;
        ///<summary>Progress at which the glow size slider unlocks. 0 = as soon as the item is refined.</summary>
        public static ConfigEntry<float> GlowSizeUnlock;
        ///<summary>Biggest glow size allowed when the slider unlocks (1 = the standard size). Smaller is always allowed.</summary>
        public static ConfigEntry<float> GlowSizeCapAtUnlock;
        ///<summary>Biggest glow size allowed at the item's highest level. The cap grows in between.</summary>
        public static ConfigEntry<float> GlowSizeCapAtMax;

        ///<summary>Marks a row as admin-only in the config manager.</summary>
        static ConfigurationManagerAttributes AdminTag()
        {
            // A new attributes object is made on every call, so no two entries share one instance.
            return new ConfigurationManagerAttributes { IsAdminOnly = true };
        }

        ///<summary>Admin-only setting.</summary>
        static ConfigEntry<T> Adm<T>(ConfigFile c, string s, string k, T v, string d)
        {
            // Plain-text overload: the entry gets the admin tag but no value range.
            return c.Bind(s, k, v, new ConfigDescription(d, null, AdminTag()));
        }

        ///<summary>Admin-only setting with a value range.</summary>
        static ConfigEntry<T> Adm<T>(ConfigFile c, string s, string k, T v, ConfigDescription d)
        {
            // Builds a new description from the given one's text and value range, so the range
            // still applies. Any tags the caller put on it are replaced by the admin tag, not
            // merged.
            return c.Bind(s, k, v, new ConfigDescription(d.Description, d.AcceptableValues, AdminTag()));
        }

        ///<summary>Local setting: each machine reads its own value.</summary>
        static ConfigEntry<T> Loc<T>(ConfigFile c, string s, string k, T v, string d)
        {
            // Binds without tags, so the config manager does not treat this entry as admin-only.
            return c.Bind(s, k, v, d);
        }

        ///<summary>Local setting with a value range.</summary>
        static ConfigEntry<T> Loc<T>(ConfigFile c, string s, string k, T v, ConfigDescription d)
        {
            // Passes the description through unchanged, range and any tags included.
            return c.Bind(s, k, v, d);
        }

        /// <summary>
        /// Must run before any field of this class is read, because every entry stays null until
        /// its line here runs. Each section and key pair is what gets saved, so renaming a key
        /// string loses what users saved under the old key and brings back the default. Renaming a
        /// field does not.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // Master switch. It is admin-only like every gameplay rule here. The display and log
            // options are Loc entries, so each player sets those alone.
            Enabled = Adm(c, "1 - General", "Enabled", true,
                "Master switch for the whole mod (Forge refining, power plan, drops and armor bonus). Off = the game's own behaviour.");
            LogDetails = Loc(c, "1 - General", "LogDetails", false,
                "Write extra lines to the log: every refine roll, every plan applied to an item.");

            // With the defaults, and judged by item level, the weapon chance stays at 80 up to
            // level 7 and reaches the halfway value of 50 at level 11 (7 + 4).
            TopChance = Adm(c, "10 - Success curve", "TopChance", 80f, "Weapons. Chance at and below StartLevel, in percent.");
            StartLevel = Adm(c, "10 - Success curve", "StartLevel", 7f, "Item level (before refining) after which the chance starts to fall.");
            FloorChance = Adm(c, "10 - Success curve", "FloorChance", 20f, "The chance never falls below this.");
            HalfwayLevels = Adm(c, "10 - Success curve", "HalfwayLevels", 4f, "Levels past StartLevel until the chance is halfway between top and floor.");
            Shape = Adm(c, "10 - Success curve", "Shape", 1f, "1 = exponential; above 1 holds high longer, below 1 drops fast then flattens.");
            LevelOverrides = Adm(c, "10 - Success curve", "LevelOverrides", "", "Hand-set chances as level:percent. These win over the curve.");
            // From here on, several field names differ from their keys: this field is ScaleChance,
            // but its key is ScaleChanceToTierCap. The descriptions and the docs above refer to
            // the key names.
            ScaleChance = Adm(c, "10 - Success curve", "ScaleChanceToTierCap", true,
                "On: the weapon curve above is drawn for ChanceReferenceMaxLevel levels, and each tier stretches it over its own max level, so every tier has the same odds at the same share of the way to its cap. Off: one curve for every tier, by item level.");
            ChanceRefLevel = Adm(c, "10 - Success curve", "ChanceReferenceMaxLevel", 20,
                "The max level the weapon curve above was drawn for (used with ScaleChanceToTierCap).");

            // Armor defaults: 75 up to level 3, and the halfway value of 47.5 at level 8 (3 + 5).
            ArmorTopChance = Adm(c, "10 - Success curve", "ArmorTopChance", 75f, "Armor and shields use their own curve (same meaning as above).");
            // These armor keys are bound with empty descriptions, so the config file shows no text
            // for them. ArmorTopChance's description covers the whole block.
            ArmorStartLevel = Adm(c, "10 - Success curve", "ArmorStartLevel", 3f, "");
            ArmorFloorChance = Adm(c, "10 - Success curve", "ArmorFloorChance", 20f, "");
            ArmorHalfwayLevels = Adm(c, "10 - Success curve", "ArmorHalfwayLevels", 5f, "");
            ArmorShape = Adm(c, "10 - Success curve", "ArmorShape", 1.25f, "");
            ArmorScaleChance = Adm(c, "10 - Success curve", "ArmorScaleChanceToTierCap", true, "As ScaleChanceToTierCap, for armor and shields.");
            ArmorChanceRefLevel = Adm(c, "10 - Success curve", "ArmorChanceReferenceMaxLevel", 13, "The max level the armor curve above was drawn for.");
            ArmorLevelOverrides = Adm(c, "10 - Success curve", "ArmorLevelOverrides", "", "");

            MaxRefineLevel = Adm(c, "11 - Failure", "MaxRefineLevel", 32, "Highest level the Forge ever refines to (0 = no limit besides the tier's MaxLevel).");
            // With the default of 0, failure costs only the idols plus any failure damage, never
            // levels.
            LevelsLostOnFailure = Adm(c, "11 - Failure", "LevelsLostOnFailure", 0, "Levels lost when a refine fails. 0 = the item keeps its level (the idols are still spent).");
            // With the default of 0, a failed refine never destroys the item. The game's break
            // warning also stays hidden while HideBreakWarning is on.
            BreakChanceOnFailure = Adm(c, "11 - Failure", "BreakChanceOnFailure", 0f, "Percent chance that a failed refine destroys the item.");
            // -1 is a marker that defers to the idol's own game value. Any other value is read as
            // a share from 0 to 1.
            BreakRefund = Adm(c, "11 - Failure", "BreakRefund", -1f, "Share (0 to 1) of the item's materials returned when it breaks. -1 = the idol's own game value.");
            IdolRefundOnFailure = Adm(c, "11 - Failure", "IdolRefundOnFailure", 0f, "Percent of the idols given back when a refine fails.");
            // With 2 points per failure and a cap of 20, pity stops growing after ten failures in
            // a row.
            PityPerFailure = Adm(c, "11 - Failure", "PityPerFailure", 2f, "Percentage points added to the next attempt's chance for every failure in a row (stored on the item, reset on success).");
            PityCap = Adm(c, "11 - Failure", "PityCap", 20f, "The most percentage points pity can add.");

            // The default false gives every attempt a fresh roll, so reloading can change the
            // outcome.
            KeepSeededRoll = Adm(c, "12 - Forge", "KeepSeededRoll", false, "true = the game's own saved roll (reloading does not reroll). false = a fresh roll every attempt.");
            ShowChanceInForge = Loc(c, "12 - Forge", "ShowChanceInForge", true, "Show the success chance and the level cap in the Forge panel.");
            ShowChanceMessage = Loc(c, "12 - Forge", "ShowChanceMessage", false, "Show the chance as a message when you refine.");
            RepairOnRefine = Adm(c, "12 - Forge", "RepairOnRefine", true, "A refined item comes back fully repaired.");
            KeepItemData = Adm(c, "12 - Forge", "KeepItemData", true, "Keep the very same item (crafter name, custom data, inventory slot) instead of the game creating a new one.");

            // Holds one tier:value pair per tier from 0 to 7, comma separated; the other per-tier
            // strings in this section use the same form. No default here is above MaxRefineLevel's
            // default of 32, so with the defaults only the tier cap limits refining.
            MaxLevel = Adm(c, "13 - Power plan", "MaxLevel", "0:32, 1:29, 2:26, 3:24, 4:22, 5:20, 6:18, 7:16",
                "Highest level per tier (0 Meadows … 7 Deep North). 0 = no Forge refining.");
            PowerAtMaxLevel = Adm(c, "13 - Power plan", "PowerAtMaxLevel", "0:7.627, 1:6.193, 2:5.364, 3:4.59, 4:4.102, 5:4.284, 6:3.683, 7:2.5",
                "Multiplier on each weapon's own power (damage per full stamina bar) at its normal max quality.");
            Growth = Adm(c, "13 - Power plan", "Growth", "0:Custom, 1:Custom, 2:Custom, 3:Custom, 4:Custom, 5:Custom, 6:Custom, 7:Custom",
                "Name of the growth (informational; GrowthShape and GrowthExponent decide).");
            // With Power and exponent 3, an item halfway along its levels (x = 0.5) has 0.125 of
            // its boost. Going from 1 to tier 0's 7.627, that is 1 + 6.627 x 0.125, about 1.83.
            // With S and e = 3, x = 0.25 gives 0.0156 / (0.0156 + 0.4219), about 0.036. S always
            // gives 0.5 at x = 0.5.
            GrowthShape = Adm(c, "13 - Power plan", "GrowthShape", "0:Power, 1:Power, 2:Power, 3:Power, 4:Power, 5:Power, 6:Power, 7:Power",
                "Power: share of boost = x^exponent. S: x^e / (x^e + (1-x)^e). ReverseS: the same with 1/e. x = levels done / levels possible.");
            GrowthExponent = Adm(c, "13 - Power plan", "GrowthExponent", "0:3, 1:3.15, 2:2.95, 3:3.05, 4:3, 5:2.7, 6:1.55, 7:1.65",
                "Exponent (Power) or steepness (S, ReverseS).");
            DamageShare = Adm(c, "13 - Power plan", "DamageShare", 80f,
                "Percent of the extra power delivered as damage; the rest as cheaper attacks (stamina, draw, reload, eitr).");
            ArmorMaxLevel = Adm(c, "13 - Power plan", "ArmorMaxLevel", "0:24, 1:22, 2:20, 3:18, 4:16, 5:14, 6:12, 7:10",
                "Highest level per tier for armor and shields. 0 = no Forge refining.");
            ArmorAtMaxLevel = Adm(c, "13 - Power plan", "ArmorAtMaxLevel", "0:9.832, 1:6.051, 2:4.627, 3:3.746, 4:3.105, 5:2.622, 6:2.291, 7:2",
                "Multiplier on each armor piece's own armor at its normal max quality.");
            BlockAtMaxLevel = Adm(c, "13 - Power plan", "BlockAtMaxLevel", "0:10.6, 1:6, 2:4.048, 3:3.125, 4:2.26, 5:2.341, 6:1.739, 7:1.75",
                "Multiplier on each shield's own block power at its normal max quality.");
            ArmorGrowth = Adm(c, "13 - Power plan", "ArmorGrowth", "0:Custom, 1:Custom, 2:Custom, 3:Custom, 4:Custom, 5:Custom, 6:Custom, 7:Custom",
                "Name of the armor growth (informational).");
            ArmorGrowthShape = Adm(c, "13 - Power plan", "ArmorGrowthShape", "0:Power, 1:Power, 2:Power, 3:Power, 4:Power, 5:Power, 6:Power, 7:Power",
                "As GrowthShape, for armor and shields.");
            ArmorGrowthExponent = Adm(c, "13 - Power plan", "ArmorGrowthExponent", "0:2.4, 1:2.5, 2:2.45, 3:2.35, 4:2.2, 5:2.2, 6:1.95, 7:1.25",
                "As GrowthExponent, for armor and shields.");
            // HelmetBerserkerHood is listed both here and in ItemOverrides' default, so both
            // settings act on it.
            TierOverrides = Adm(c, "13 - Power plan", "TierOverrides", "AtgeirGold:7, HelmetBerserkerHood:1",
                "prefab:tier for items whose own Forge idol puts them in the wrong tier for the power plan.");
            // Every default entry keeps - for MaxLevel and BoostAtMaxLevel and gives no growth
            // shape. So each one only swaps the Forge idol, and the item follows its tier's curve.
            ItemOverrides = Adm(c, "13 - Power plan", "ItemOverrides", "HelmetBerserkerHood:Upgrader1Armor:-:-, HelmetBerserkerUndead:Upgrader4Armor:-:-, HelmetFenring:Upgrader3Armor:-:-, HelmetLox:Upgrader4Armor:-:-, HelmetRoot:Upgrader2Armor:-:-, HelmetTrollLeather:Upgrader1Armor:-:-",
                "prefab:ForgeIdol:MaxLevel:BoostAtMaxLevel[:GrowthShape:GrowthExponent], - keeps the normal value. Swaps the Forge idol; with a growth shape the item ignores its tier's curve (1 to Boost along that shape), without one it follows its tier's curve to the tier's MaxLevel, then rises evenly to Boost.");

            // The section comes from the string, not from where this call sits, so this entry
            // lands in 12 - Forge even though it is bound after the power plan.
            ForgeTimeMultiplier = Adm(c, "12 - Forge", "ForgeTimeMultiplier", 0.1f,
                "Multiplies the time an upgrade takes at the Forge (and any other upgrade station): 1 = the game's time, 0.5 = half, 0.1 = a tenth. Applies to the base time and the extra time per level.");
            HideBreakWarning = Loc(c, "12 - Forge", "HideBreakWarning", true,
                "Hide the game's \"Maximum safe quality. Refinement may break your item.\" line in the Forge panel while BreakChanceOnFailure is 0.");
            WeaponBlockEnabled = Adm(c, "12 - Forge", "WeaponBlockPower", true,
                "Weapons that can block get more block power as they are refined (parry and block armor), by WeaponBlockShare of their power boost.");
            WeaponBlockTwoHandedOnly = Adm(c, "12 - Forge", "WeaponBlockTwoHandedOnly", true,
                "Only two-handed weapons gain block power. Off: one-handed weapons that block gain it too.");
            WeaponBlockShare = Adm(c, "12 - Forge", "WeaponBlockShare", 25f,
                "Share of a weapon's power boost applied to its block power, in %. A weapon at 3x power with 25 gets 1 + (3 - 1) x 0.25 = 1.5x block power. 100 = the same multiplier as its damage, 0 = none.");

            HeavySpeedEnabled = Adm(c, "15 - Heavy armor", "Enabled", true,
                "Heavy helmets, chests and legs lose part of their movement speed penalty as they are refined.");
            // The default of 50 halves the penalty at each piece's highest level. With FullLevel
            // at 0, every tier reaches that cut at its own cap.
            HeavySpeedCutAtMax = Adm(c, "15 - Heavy armor", "PenaltyCutAtMaxLevelPercent", 50f,
                "How much of the movement speed penalty is gone at the piece's highest level, in %. It grows with progress from 0 at the item's normal max quality (4) to this value at its own max level (or at FullLevel when that is set), so every tier gets the full cut at its own cap. 50 = the penalty is halved, 100 = gone.");
            HeavySpeedFullLevel = Adm(c, "15 - Heavy armor", "FullLevel", 0,
                "0 = the full cut is reached at each piece's own max level (progress based, 1.7.0). A number above 0 puts every piece on one fixed scale instead: the level where the full cut is reached, and a piece below it gets the share it would have at its level.");
            LightSpeedEnabled = Adm(c, "15 - Heavy armor", "LightSpeedEnabled", true,
                "Light helmets, chests and legs gain movement speed as they are refined (the light counterpart of the heavy penalty cut). Mage armor gets nothing.");
            LightSpeedAtMax = Adm(c, "15 - Heavy armor", "LightSpeedPerPieceAtMaxPercent", 1f,
                "Movement speed each light piece adds at its highest level, in %. It grows with progress from 0 at the item's normal max quality. 1 = +1% per piece, +3% for a full light set at max level.");

            FdEnabled = Adm(c, "16 - Failure damage", "Enabled", true,
                "A failed refine hurts you. The damage ignores armor and resistances.");
            FdMinPct = Adm(c, "16 - Failure damage", "MinPercent", 5f, "Normal failure: least damage, as % of your max health.");
            FdMaxPct = Adm(c, "16 - Failure damage", "MaxPercent", 15f, "Normal failure: most damage, as % of your max health. The damage is a random amount between Min and Max.");
            // The default falls with skill, from 25 to 5, so skill 50 gives 15%.
            FdHighChanceSkill0 = Adm(c, "16 - Failure damage", "HighDamageChanceAtSkill0", 25f,
                "Chance in % that a failure is a HIGH damage failure, at Crafting skill 0.");
            FdHighChanceSkill100 = Adm(c, "16 - Failure damage", "HighDamageChanceAtSkill100", 5f,
                "Chance in % of a high damage failure at Crafting skill 100. Between 0 and 100 the chance moves evenly from one value to the other. Put the larger number here to make skill make it worse.");
            FdHighMinPct = Adm(c, "16 - Failure damage", "HighMinPercent", 40f, "High damage failure: least damage, as % of your max health.");
            FdHighMaxPct = Adm(c, "16 - Failure damage", "HighMaxPercent", 70f, "High damage failure: most damage, as % of your max health.");
            // Extreme is rolled before high, so only a failure that is not extreme can turn out
            // high. The defaults give 4.5% at skill 50.
            FdXChance0 = Adm(c, "16 - Failure damage", "ExtremeChanceAtSkill0", 8f,
                "Chance in % that a failure is an EXTREME failure (checked before the high one), at Crafting skill 0.");
            FdXChance100 = Adm(c, "16 - Failure damage", "ExtremeChanceAtSkill100", 1f,
                "Chance in % of an extreme failure at Crafting skill 100. Between 0 and 100 the chance moves evenly. 0 turns extreme failures off.");
            FdXMinPct = Adm(c, "16 - Failure damage", "ExtremeMinPercent", 60f, "Extreme failure: least damage, as % of your max health (before the item level bonus).");
            FdXMaxPct = Adm(c, "16 - Failure damage", "ExtremeMaxPercent", 100f, "Extreme failure: most damage, as % of your max health (before the item level bonus).");
            // The growth is linear, not compounding: 1 + 18 x 0.03 = 1.54. Compounding 3% per
            // level would give about 1.70 at level 18.
            FdPerLevelPct = Adm(c, "16 - Failure damage", "PercentMorePerItemLevel", 3f,
                "Failures hurt more at higher item levels: the damage grows by this many % for every level the item has (3 = a level 18 item hits 1.54 times as hard as a level 0 item).");
            FdCanKill = Adm(c, "16 - Failure damage", "CanKill", true,
                "On: a failure can kill you. Off: the damage never takes you below 1 health.");
            FdMessage = Loc(c, "16 - Failure damage", "ShowMessage", true, "Show a message with the damage you took.");

            XiEnabled = Adm(c, "17 - Extra idols", "Enabled", true,
                "Spend extra idols on a refine to raise its chance. Pick how many with the two keys while the Forge panel is open. The extra idols are used up whether the refine succeeds or fails.");
            XiFirstBonus = Adm(c, "17 - Extra idols", "FirstIdolBonus", 10f,
                "Percentage points the first extra idol adds to the chance.");
            // With the defaults the bonuses run 10, 8, 6, 4, 2, and a sixth idol would add 0. So
            // at most five extra idols count, adding 30 points in all, well under MaxExtraIdols of
            // 10.
            XiBonusDrop = Adm(c, "17 - Extra idols", "BonusDropPerIdol", 2f,
                "Each further extra idol adds this many points less than the one before (10, 8, 6, 4, 2 with the defaults). When the bonus reaches 0 no more idols can be added.");
            XiMax = Adm(c, "17 - Extra idols", "MaxExtraIdols", 10,
                "Upper limit on extra idols per refine (the bonus running out can stop it sooner). The chance never goes above 100%.");
            // Local, so each player picks their own keys. The default keys are PageUp to add and
            // PageDown to remove.
            XiMoreKey = Loc(c, "17 - Extra idols", "MoreKey", KeyCode.PageUp,
                "Key that adds one extra idol while the Forge panel is open.");
            XiLessKey = Loc(c, "17 - Extra idols", "LessKey", KeyCode.PageDown,
                "Key that removes one extra idol.");

            RoundStats = Adm(c, "18 - Tooltips", "RoundStats", true,
                "Refined armor, shield and weapon block values and weapon damage are rounded to whole numbers, like the game's own items, so tooltips are clean and show exactly what you get.");
            TidyTooltips = Loc(c, "18 - Tooltips", "TidyTooltips", true,
                "Round long decimals in item tooltips (attack stamina, eitr use, movement speed and so on) to TooltipDecimals places.");
            // BepInEx clamps values outside 0 to 3 back into the range.
            TooltipDecimals = Loc(c, "18 - Tooltips", "TooltipDecimals", 1, new ConfigDescription(
                "How many decimals tooltips show.", new AcceptableValueRange<int>(0, 3)));

            CsEnabled = Adm(c, "19 - Critical success", "Enabled", true,
                "A successful refine can be a critical success that gives extra levels at once.");
            // The chance moves linearly between the two skill values: at Crafting skill 50 the
            // defaults give 10%.
            CsChance0 = Adm(c, "19 - Critical success", "ChanceAtSkill0", 5f, "Chance in % that a successful refine is critical, at Crafting skill 0.");
            CsChance100 = Adm(c, "19 - Critical success", "ChanceAtSkill100", 15f,
                "Chance in % of a critical success at Crafting skill 100. Between 0 and 100 the chance moves evenly from one value to the other.");
            // The range caps the extra levels at 5 whatever the file says.
            CsExtraLevels = Adm(c, "19 - Critical success", "ExtraLevels", 1, new ConfigDescription(
                "Extra levels a critical success gives on top of the normal one (1 = two levels in all). Never goes above the item's highest level.", new AcceptableValueRange<int>(0, 5)));
            CsFlavour = Loc(c, "19 - Critical success", "FlavourMessages", true,
                "Short sayings from the forge and the gods on normal successes too (critical and failure messages always use them).");
            CsMessage = Loc(c, "19 - Critical success", "ShowMessage", true, "Show a message on a critical success.");

            AbEnabled = Adm(c, "14 - Max-level armor", "Enabled", true,
                "Wear a helmet, chest and legs that are all refined far enough (Class Mastery I: each piece at or above RankIProgressPercent of its own range; Class Mastery II: all three at their highest level): you get the bonus of each piece's class (each piece adds a third), times the rank strength, times strength = floor + (1 - floor) x adrenaline fill. While a trinket's buff runs, strength is 1 for that buff's duration. Pieces from different sets borrow one set bonus; a full matching set keeps its own and also gets the class bonus.");
            AbRankIProgress = Adm(c, "14 - Max-level armor", "RankIProgressPercent", 50,
                "Class Mastery I: helmet, chest and legs must each be at least this far along their own refining (progress = levels above the normal max quality / levels the piece can reach), in %.");
            AbRankIStrength = Adm(c, "14 - Max-level armor", "RankIStrengthPercent", 50,
                "Class Mastery I gives the class bonus at this share of its strength, in %. Class Mastery II (all three pieces at their highest level) gives 100%. The adrenaline meter scaling applies on top.");
            AbBorrow = Adm(c, "14 - Max-level armor", "BorrowSetBonus", true, "Mixed pieces borrow one set bonus (first piece with one, in SetBonusOrder).");
            AbOrder = Adm(c, "14 - Max-level armor", "SetBonusOrder", "Chest, Head, Legs", "Which slot is checked first for the borrowed set bonus.");
            AbFloor = Adm(c, "14 - Max-level armor", "MeterFloorPercent", 20,
                "Bonus with an empty adrenaline meter, or no meter (no trinket), as % of the full bonus.");
            AbTrinketFull = Adm(c, "14 - Max-level armor", "TrinketGivesFullBonus", true,
                "While a trinket's full-adrenaline buff is active, the bonus stays at 100% for the buff's duration.");
            AbHeavy = Adm(c, "14 - Max-level armor", "BonusHeavy", "HealthRegen:50, PhysicalDamage:20",
                "Stat:amount at a full meter with three pieces of the class. Stats: HealthRegen, StaminaRegen, EitrRegen, MoveSpeed, PhysicalDamage, ElementalDamage, SpiritDamage, AllDamage, AttackStamina, RunStamina, Armor, AdrenalineGain, MaxHealth, MaxStamina, MaxEitr. Regen, damage, speed and adrenaline are %, cheaper costs are % less; armor and max health/stamina/eitr are flat.");
            // Empty description: AbHeavy's text explains the format for all three classes.
            AbLight = Adm(c, "14 - Max-level armor", "BonusLight", "StaminaRegen:50, MoveSpeed:10",
                "");
            AbMage = Adm(c, "14 - Max-level armor", "BonusMage", "EitrRegen:50, ElementalDamage:20, SpiritDamage:20",
                "");
            AbClassOverrides = Adm(c, "14 - Max-level armor", "ArmorClassOverrides", "",
                "prefab:Heavy|Light|Mage for pieces whose built-in class you want to change.");

            GlowClamp = Loc(c, "23 - Glow", "ClampToProgress", true,
                "Weapon and armor glow follows how far an item is refined (progress to its own max level) instead of its raw level, so a tier with a high cap does not glow far brighter than the others. Only changes how items look on your screen.");
            // The range keeps this at 1 or more.
            GlowFullLevels = Loc(c, "23 - Glow", "FullGlowLevels", 16, new ConfigDescription(
                "The glow of an item at its highest level equals the glow of this many levels above its normal max quality (16 = the vanilla level 20 glow).", new AcceptableValueRange<int>(1, 40)));
            CustomizeEnabled = Adm(c, "23 - Glow", "CustomizeTab", true,
                "Adds a Customize tab next to Upgrade in the crafting window: change the glow of a refined weapon (colour, strength, size). Free. What you can change unlocks with the item's progress (see below).");
            FistGlow = Adm(c, "23 - Glow", "FistWeaponGlow", true,
                "Fist weapons (claws, knuckles) get a glow once refined, like other weapons. Needs a glowing weapon prefab in the game to copy the effect from. NOTE: switched off in the code since 1.8.14 (this setting has no effect for now).");
            GlowStrengthUnlock = Adm(c, "23 - Glow", "StrengthUnlockProgress", 0f,
                "Progress (percent of the way from the normal max quality to the item's highest level) at which the strength slider unlocks. 0 = as soon as the item is refined.");
            GlowStrengthMin = Adm(c, "23 - Glow", "StrengthMin", 0f,
                "Dimmest strength. 0 = glow off, 1 = the standard glow.");
            GlowStrengthCapAtUnlock = Adm(c, "23 - Glow", "StrengthCapAtUnlock", 1f,
                "Highest strength allowed when the slider unlocks (1 = the standard glow). Dimmer is always allowed.");
            GlowStrengthCapAtMax = Adm(c, "23 - Glow", "StrengthCapAtMax", 2.5f,
                "Highest strength allowed at the item's highest level. The cap grows in between. Tune in game: bright glows cost frames.");
            GlowPresetsFirstAt = Adm(c, "23 - Glow", "FirstPresetsProgress", 0f,
                "Progress at which the first set of colour presets unlocks. 0 = as soon as the item is refined.");
            // The range allows 0, which leaves the first preset set empty.
            GlowPresetsFirstCount = Adm(c, "23 - Glow", "FirstPresetsCount", 4,
                new ConfigDescription("How many presets (from the top of the list) the first set holds.", new AcceptableValueRange<int>(0, 10)));
            GlowPresetsAllAt = Adm(c, "23 - Glow", "AllPresetsProgress", 40f,
                "Progress at which every colour preset is unlocked.");
            GlowSizeUnlock = Adm(c, "23 - Glow", "SizeUnlockProgress", 0f,
                "Progress at which the glow size slider unlocks. 0 = as soon as the item is refined.");
            GlowSizeCapAtUnlock = Adm(c, "23 - Glow", "SizeCapAtUnlock", 1f,
                "Biggest glow size allowed when the slider unlocks (1 = the standard size). Smaller is always allowed.");
            // Only this size cap has a range (1 to 3). StrengthCapAtMax, StrengthCapAtUnlock and
            // SizeCapAtUnlock accept any float.
            GlowSizeCapAtMax = Adm(c, "23 - Glow", "SizeCapAtMax", 2.5f,
                new ConfigDescription("Biggest glow size allowed at the item's highest level. The cap grows in between.", new AcceptableValueRange<float>(1f, 3f)));
            GlowPlacementUnlock = Adm(c, "23 - Glow", "PlacementUnlockProgress", 80f,
                "Progress at which you can choose where on the weapon it glows.");
            GlowFullColourUnlock = Adm(c, "23 - Glow", "FullColourUnlockProgress", 100f,
                "Progress at which any colour is unlocked (100 = only at the highest level).");
            GlowMaxIntensity = Adm(c, "23 - Glow", "MaxIntensity", 8f,
                "Hard limit for the glow intensity after strength is applied (the standard glow of a top level item is about 5).");

            DropsEnabled = Adm(c, "20 - Drops", "Enabled", true,
                "Enemies drop Forge idols. The tier is the lowest biome the enemy spawns in; the chance comes from its health and how often it spawns (see 21 - Drop chance). The file BepInEx/FoAP-DropTable.txt lists the result for every enemy.");
            GlobalMultiplier = Adm(c, "20 - Drops", "GlobalMultiplier", 1f, "Multiplies every drop chance. Bosses are not affected.");
            // With ChancePerStar 2 and MaxStars 2, the star factor tops out at 4. A 3-star
            // creature gets the same 4 as a 2-star one.
            ChancePerStar = Adm(c, "20 - Drops", "ChancePerStar", 2f, "Chance factor per star. 2 doubles the chance at 1 star and quadruples it at 2 stars.");
            MaxStars = Adm(c, "20 - Drops", "MaxStars", 2, "Stars above this count no more for the chance.");
            EventMultiplier = Adm(c, "20 - Drops", "EventMultiplier", 1f, "Chance factor for raid creatures and creatures killed during a world event.");
            WeaponShare = Adm(c, "20 - Drops", "WeaponShare", 70f, "Percent of drops that are Battle idols. The rest are Protection idols.");
            BossIdolsMin = Adm(c, "20 - Drops", "BossIdolsMin", 1, "Fewest idols a boss drops.");
            BossIdolsMax = Adm(c, "20 - Drops", "BossIdolsMax", 5, "Most idols a boss drops.");
            RequirePlayerKill = Adm(c, "20 - Drops", "RequirePlayerKill", true,
                "Only creatures killed by a player drop idols (a kill finished by damage over time counts when a player hit the creature). Bosses always drop.");
            SummonsDrop = Adm(c, "20 - Drops", "SummonsDrop", false,
                "Creatures that only exist because another creature or a trigger spawns them can drop idols too.");
            // Local: each player decides whether they see the drop message.
            DropAnnouncement = Loc(c, "20 - Drops", "DropAnnouncement", false, "Tell the nearest player when an idol drops.");
            LogDrops = Loc(c, "20 - Drops", "LogDrops", false, "Write one line to the log for every idol roll. Only affects your own game.");

            // Each average must lie between BossIdolsMin and BossIdolsMax for p to be a share from
            // 0 to 1. With min 1 and max 5, Eikthyr 3 gives p = (3 - 1) / 4 = 0.5, Dragon 3.6
            // gives 0.65, Fader 4.2 gives 0.8 and GoblinBrute_Hildir 2 gives 0.25.
            BossAverageIdols = Adm(c, "20 - Drops", "BossAverageIdols", "Eikthyr:3, gd_king:3, Bonemass:3, Dragon:3.6, GoblinKing:3.9, SeekerQueen:4.2, Fader:4.2, FrozenKing_p3:4.2, Skeleton_Hildir:3, Fenring_Cultist_Hildir:3, GoblinBrute_Hildir:2, GoblinShaman_Hildir:2, GoblinBruteBros:2",
                "Average idols per boss kill, prefab:average. Each kill drops BossIdolsMin + Binomial(BossIdolsMax - BossIdolsMin, p) with p = (average - min) / (max - min). Bosses always drop; their tier is the biome they die in.");

            BaseChance = Adm(c, "21 - Drop chance", "BaseChance", 2.5f,
                "Drop chance in percent for a typical enemy of its tier (one with the middle health of the enemies that spawn in that tier).");
            // Defaults: an enemy with four times its tier's typical health gets 4^0.8, about 3.03
            // times BaseChance, or about 7.6%. That is still under the MaxFactor cap of 4.
            StrengthExponent = Adm(c, "21 - Drop chance", "StrengthExponent", 0.8f,
                "How fast the chance grows with health. The chance is multiplied by (health / typical health of the tier) to this power. 0 = every enemy the same.");
            // With BaseChance 2.5, these two factors keep the health formula between 0.625% and
            // 10%.
            MinFactor = Adm(c, "21 - Drop chance", "MinFactor", 0.25f, "Weakest enemies drop at least BaseChance x this.");
            MaxFactor = Adm(c, "21 - Drop chance", "MaxFactor", 4f, "Strongest enemies drop at most BaseChance x this.");
            // Defaults: an enemy spawning 240 times an hour gets (60 / 240)^0.5 = 0.5 of its
            // chance. One spawning 60 or fewer times an hour keeps its full chance.
            CrowdRate = Adm(c, "21 - Drop chance", "CrowdRate", 60f,
                "Enemies that spawn more often than this many per hour (summed over their spawners) get a lower chance, so swarms do not flood the world with idols. 0 = off.");
            CrowdExponent = Adm(c, "21 - Drop chance", "CrowdExponent", 0.5f,
                "How strongly the crowd rule lowers the chance: factor = (CrowdRate / spawns per hour) to this power.");

            ChanceOverrides = Adm(c, "22 - Creatures", "ChanceOverrides", "Tick:0.2, SeekerBrood:0.2",
                "Own base chance in percent for single enemies, PrefabName:percent. Replaces the health formula and also makes an enemy eligible that would otherwise be skipped.");
            // Uses the same key name, TierOverrides, as the power plan entry. They stay two
            // separate entries only because their sections differ: BepInEx hands back the existing
            // entry when the same section and key are bound twice with the same type.
            DropTierOverrides = Adm(c, "22 - Creatures", "TierOverrides", "",
                "Own idol tier (0 Meadows, 1 Black Forest, 2 Swamp, 3 Mountains, 4 Plains, 5 Mistlands, 6 Ashlands, 7 Deep North) for single enemies, PrefabName:tier.");
            Excluded = Adm(c, "22 - Creatures", "Excluded", "TrainingDummy, Hive",
                "Enemies that never drop idols, PrefabName separated by commas. Enemies without attacks, young animals and tamed ones are skipped automatically.");
        }
    }
}
