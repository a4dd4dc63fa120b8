/*
 * Declares the mod's BepInEx settings, binds them to the plugin's ConfigFile and hands their
 * current values to the rest of the mod. Bind must run once before any getter. It fills the public
 * entries, the two-slot arrays (slot 0 for the plain sprint attack, slot 1 for the one with a
 * shield) and the dictionaries keyed by each weapon type in Cats. Most entries go through Adm,
 * which tags them admin-only with a sort order; the log, debug-view and hit-shake entries are
 * bound without that tag. Get, NormalValues, Hit, StopType and VolType read entry values at each
 * call and turn percent bonuses into multipliers, so a change made while the game runs shows at
 * the next call.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Talretro.CombatEvolved
{
    internal static class Cfg
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> LogDetails, LogSwings;
        public static ConfigEntry<bool> VolEnabled, SlopeEnabled, LookAim, SlopeFollow, ShowVol, ShowBounds;
        public static ConfigEntry<float> VolRange, VolWidth, VolArc, VolHeight, VolOffset, VolCharExtra, VolCharShift;
        public static ConfigEntry<float> MaxTiltUp, MaxTiltDown, LookUpPercent, LookDownPercent, SlopePercent;
        /// <summary>
        /// The only three strings the SoftLock entry accepts, through its AcceptableValueList. Code
        /// that checks the lock mode should compare against these constants, because a changed
        /// literal would no longer match the stored value.
        /// </summary>
        public const  string LockOff = "Off", LockAlways = "Always", LockNeeded = "When needed";
        public static ConfigEntry<float> LockExtraRange, LockDeadZone, ShowSeconds, ShowBoundsRange;
        public static ConfigEntry<string> SoftLock;
        public static ConfigEntry<bool> HitStopCreaturesOnly, ShakeEnabled;
        public static ConfigEntry<float> HitStopPercent, KillStopBonus, TargetFreeze;
        public static ConfigEntry<float> ShakeStrength, KnockbackPercent, StaggerPercent;
        public static ConfigEntry<float> NormalWindup, NormalStrike, NormalStrikeSecs, NormalRecovery;
        /// <summary>
        /// A shortcut that has no ConfigDescription and no admin tag, so it is a plain local entry
        /// like the rest of the debug view.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> DebugKey;

        // admin only, with a sort order
        private static ConfigurationManagerAttributes AdminTag(int order)
        {
            // The attributes travel inside the ConfigDescription as its tags. Order sets the
            // entry's position within its section and has no effect on the stored value.
            return new ConfigurationManagerAttributes { IsAdminOnly = true, Order = order };
        }

        /// <summary>
        /// s is the section, k the key, v the default, d the description. range may be null, which
        /// is what every bool entry passes, and then the value has no limits. T is inferred from v,
        /// so a default of 1 binds an int entry and 1f binds a float entry.
        /// </summary>
        private static ConfigEntry<T> Adm<T>(ConfigFile c, string s, string k, T v, string d, AcceptableValueBase range, int order)
        {
            return c.Bind(s, k, v, new ConfigDescription(d, range, AdminTag(order)));
        }

        /// <summary>
        /// The order of the calls sets the order in which the entries are bound: General, then
        /// PoiseCfg's entries, volume and slope, the debug view, impact, the two sprint-attack
        /// groups, and last the combo-hit tables.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            Enabled = Adm(c, "1 - General", "Enabled", true,
                "Sprint attack on or off. Off: the game's own combat, nothing changed.",
                null, 10);
            LogDetails = c.Bind("1 - General", "LogDetails", true,
                "Write a line to the BepInEx log for every sprint attack: weapon type, combo hit, " +
                "how far you moved and how long it took. Useful while tuning; turn off when you " +
                "are happy.");
            LogSwings = c.Bind("1 - General", "LogSwings", false,
                "Write a line to the BepInEx log for every melee swing (weapon type, volume, " +
                "tilt used, hits). For tuning the hit volume and slope aim; off by default because " +
                "it is one line per swing.");
            // PoiseCfg binds its own entries into the same ConfigFile here, between the General
            // section and the hit-volume section.
            PoiseCfg.Bind(c);

            BindVolume(c);
            BindImpact(c);

            // Index 0 fills slot 0 of every s_ array, which Get uses when there is no shield, and
            // index 1 fills slot 1. The suffix only changes the description texts. The keys are
            // the same in both sections, and the section names keep the entries apart.
            Group(c, 0, "2 - Sprint attack", "");
            Group(c, 1, "3 - Sprint attack with a shield", " with a shield");

            // The order falls by one for each weapon type, so the 13 types get 100 down to 88 in
            // Cats order.
            int order = 100;
            foreach (var cat in Cats)
            {
                // The range is 0 to cat.Hits, so Spear, Sledge and Pickaxe allow only 0 or 1, and
                // DualAxes allows up to 4. An assignment to the indexer replaces an earlier entry
                // for the same key instead of throwing.
                s_hit[cat.Key] = Adm(c, "4 - Combo hit used", cat.Key, 1,
                    cat.Label + ": which hit of the weapon's combo the sprint attack is (1 = first swing, " +
                    "up to " + cat.Hits + "). 0 = no sprint attack with this weapon type. The following hits " +
                    "of the combo play as normal.",
                    new AcceptableValueRange<int>(0, cat.Hits), order--);
            }

            // combo hit with a shield, only for weapon types that allow one
            order = 100;
            foreach (var cat in Cats)
            {
                // Only the five one-handed types marked Shield (Sword, Axe, Club, Knife, Spear)
                // get an entry here. For every other type, Hit(cat, true) finds no key and returns
                // 0.
                if (!cat.Shield) continue;
                s_hitShield[cat.Key] = Adm(c, "5 - Combo hit used with a shield", cat.Key, 1,
                    cat.Label + " with a shield in the other hand: which hit of the combo the sprint " +
                    "attack is (1 to " + cat.Hits + "). 0 = no sprint attack with a shield for this weapon " +
                    "type.",
                    new AcceptableValueRange<int>(0, cat.Hits), order--);
            }
        }

        /// <summary>
        /// Binds the hit-volume entries, the per-type volume multipliers and the slope and aim
        /// entries, then the debug-view entries. Their order values set the display order within
        /// each section, highest first in the bind order.
        /// </summary>
        private static void BindVolume(ConfigFile c)
        {
            VolEnabled = Adm(c, "6 - Hit volume", "Enabled", true,
                "Scale the swing's hit volume (all melee swings of the local player). With every " +
                "value at its default the game's own volume is used.",
                null, 100);
            // The RangePercent, WidthPercent and ArcPercent entries store whole percentages. 100
            // means the weapon's own value, and the code that reads them does any division by 100.
            VolRange = Adm(c, "6 - Hit volume", "RangePercent", 100f,
                "How far the swing reaches, in % of the weapon's own range.",
                new AcceptableValueRange<float>(25f, 300f), 90);
            VolWidth = Adm(c, "6 - Hit volume", "WidthPercent", 100f,
                "How thick the swing is (the radius of the swept sphere), in % of the weapon's own.",
                new AcceptableValueRange<float>(25f, 400f), 80);
            VolArc = Adm(c, "6 - Hit volume", "ArcPercent", 100f,
                "How wide the swing's arc is, in % of the weapon's own arc (capped at 360 degrees).",
                new AcceptableValueRange<float>(25f, 400f), 70);
            VolHeight = Adm(c, "6 - Hit volume", "HeightShiftMeters", 0f,
                "Moves the swing's centre up (+) or down (-), in metres. The game's swings start about " +
                "0.8-1.5 m above the feet.",
                new AcceptableValueRange<float>(-1f, 1f), 60);
            VolOffset = Adm(c, "6 - Hit volume", "SideShiftMeters", 0f,
                "Moves the swing's centre to the right (+) or left (-), in metres.",
                new AcceptableValueRange<float>(-1f, 1f), 50);
            // This entry and the next one have a lower bound of 0 and -1 m and default to 0, so
            // with the defaults they add nothing.
            VolCharExtra = Adm(c, "6 - Hit volume", "CreatureExtraWidthMeters", 0f,
                "Extra thickness of the swing against creatures only (not trees, rocks or buildings), " +
                "in metres. The game has this setting built in, at 0 for every weapon. This is the way " +
                "to make enemies easier to hit without touching their own colliders.",
                new AcceptableValueRange<float>(0, 1.5f), 40);
            VolCharShift = Adm(c, "6 - Hit volume", "CreatureCastShiftMeters", 0f,
                "Moves the swing's two extra creature-only checks (the low one and the high one that " +
                "most weapons have) up (+) or down (-), in metres.",
                new AcceptableValueRange<float>(-1f, 1f), 30);
            // Each weapon type gets one combined percentage, 25 to 300 and default 100. VolType
            // reads it and falls back to 100 for an unknown type.
            int order = 100;
            foreach (var cat in Cats)
            {
                s_volType[cat.Key] = Adm(c, "6b - Hit volume per weapon type", cat.Key, 100f,
                    cat.Label + ": range, thickness and arc together, in % (on top of the settings above).",
                    new AcceptableValueRange<float>(25f, 300f), order--);
            }

            SlopeEnabled = Adm(c, "7 - Slope and vertical aim", "Enabled", true,
                "Tilt every melee swing up or down so it reaches enemies on slopes and at different " +
                "heights. The game's own swings are all flat.",
                null, 100);
            // MaxTiltUp and MaxTiltDown are separate entries, each 0 to 70 degrees. A value of 0
            // in one of them leaves only tilts the other way.
            MaxTiltUp = Adm(c, "7 - Slope and vertical aim", "MaxTiltUpDegrees", 30f,
                "The most the swing may tilt up, in degrees (limits look aim, slope follow and soft " +
                "lock alike). Replaces MaxTiltDegrees of 0.3.x.",
                new AcceptableValueRange<float>(0, 70f), 92);
            MaxTiltDown = Adm(c, "7 - Slope and vertical aim", "MaxTiltDownDegrees", 30f,
                "The most the swing may tilt down, in degrees. Set separately from up, because " +
                "looking down usually needs less than looking up.",
                new AcceptableValueRange<float>(0, 70f), 91);
            // The range runs from 25 to 200, so the look aim can be weakened or strengthened but
            // never turned off here; the LookAim bool below switches it off.
            LookUpPercent = Adm(c, "7 - Slope and vertical aim", "LookAimUpPercent", 100f,
                "How strongly the swing follows the camera when you look up, in % (100 = the camera " +
                "angle as is). Only the look aim; the tilt limit above still applies.",
                new AcceptableValueRange<float>(25f, 200f), 85);
            LookDownPercent = Adm(c, "7 - Slope and vertical aim", "LookAimDownPercent", 100f,
                "How strongly the swing follows the camera when you look down, in %.",
                new AcceptableValueRange<float>(25f, 200f), 84);
            LookAim = Adm(c, "7 - Slope and vertical aim", "LookAim", true,
                "The swing tilts toward where the camera looks (the game's own vertical-aim setting, " +
                "which is 0 for every weapon).",
                null, 80);
            SlopeFollow = Adm(c, "7 - Slope and vertical aim", "SlopeFollow", true,
                "The swing tilts along the ground in front of you, so it stays parallel to a slope.",
                null, 70);
            SlopePercent = Adm(c, "7 - Slope and vertical aim", "SlopeFollowPercent", 100f,
                "How much of the ground's slope the swing follows, in %.",
                new AcceptableValueRange<float>(0f, 150f), 60);
            // The entry is stored as one of the three strings in Cfg's lock constants, with the
            // default "When needed".
            SoftLock = Adm(c, "7 - Slope and vertical aim", "SoftLock", LockNeeded,
                "Tilt the swing toward the nearest enemy in front of you. 'When needed': only when the " +
                "enemy is at a clearly different height than the swing. 'Always': whenever there is one. " +
                "It overrides the two settings above for that swing.",
                new AcceptableValueList<string>(LockOff, LockAlways, LockNeeded), 50);
            // In metres, 0 to 4, default 1.
            LockExtraRange = Adm(c, "7 - Slope and vertical aim", "SoftLockExtraRangeMeters", 1f,
                "How far beyond the weapon's reach an enemy still counts for the soft lock, in metres.",
                new AcceptableValueRange<float>(0, 4f), 40);
            // In metres, 0 to 3. The default of 0.6 m means a smaller height gap leaves the swing
            // untilted in that mode.
            LockDeadZone = Adm(c, "7 - Slope and vertical aim", "SoftLockMinHeightDifferenceMeters", 0.6f,
                "For 'When needed': the enemy's centre must be at least this far above or below the " +
                "swing's centre before the swing tilts toward it, in metres.",
                new AcceptableValueRange<float>(0, 3f), 30);

            // The debug-view entries are bound without Adm, so they carry no admin tag and no sort
            // order.
            ShowVol = c.Bind("8 - Debug view", "ShowHitVolumes", false,
                "Draw each melee swing's hit volume in the world for a moment after the swing: " +
                "green = hit a creature, orange = hit only scenery, red = hit nothing, yellow for the " +
                "extra creature checks. Local only. For testing.");
            DebugKey = c.Bind("8 - Debug view", "ToggleKey",
                new KeyboardShortcut(KeyCode.F7, KeyCode.LeftAlt),
                "Key that switches the hit volume display on and off.");
            // The range goes in through a ConfigDescription because the Bind overload that takes a
            // plain string description cannot carry one.
            ShowSeconds = c.Bind("8 - Debug view", "SecondsShown", 2f,
                new ConfigDescription(
                    "How long each swing's volume stays visible, in seconds.",
                    new AcceptableValueRange<float>(0.3f, 10f)));
            ShowBounds = c.Bind("8 - Debug view", "ShowEnemyBounds", true,
                "Also draw boxes around the colliders of creatures near you (white), what a swing can " +
                "actually hit.");
            ShowBoundsRange = c.Bind("8 - Debug view", "EnemyBoundsRangeMeters", 8f,
                new ConfigDescription(
                    "How near a creature must be to get its box drawn, in metres.",
                    new AcceptableValueRange<float>(2f, 30f)));
        }

        /// <summary>
        /// Binds the hit-stop, knockback, stagger and shake entries, the ordinary-swing speed
        /// entries and the per-weapon-type hit-stop table. All of them are admin-tagged except the
        /// two shake entries.
        /// </summary>
        private static void BindImpact(ConfigFile c)
        {
            // In percent of the game's own stop, 0 to 400. A value of 0 means no stop at all,
            // whatever the per-type setting says, as long as the two percentages are multiplied.
            HitStopPercent = Adm(c, "9 - Impact feel", "HitStopPercent", 100f,
                "The short freeze of the attacker when a swing hits, in % of the game's own (0.15 s). " +
                "0 = no hit stop, 200 = twice as long. The game only freezes the attacker, never the target.",
                new AcceptableValueRange<float>(0f, 400f), 100);
            HitStopCreaturesOnly = Adm(c, "9 - Impact feel", "HitStopOnlyOnCreatures", false,
                "Freeze only when the swing hit a creature, not when it hit a tree, rock or the ground.",
                null, 90);
            // In seconds, not in percent: 0 to 0.5, added as a fixed amount.
            KillStopBonus = Adm(c, "9 - Impact feel", "KillHitStopBonusSeconds", 0f,
                "Extra freeze in seconds when the hit is likely to kill (its damage is at least the " +
                "target's remaining health; resistances are not counted, so it is an estimate).",
                new AcceptableValueRange<float>(0f, 0.5f), 80);
            TargetFreeze = Adm(c, "9 - Impact feel", "TargetFreezeSeconds", 0f,
                "Freeze the target's animation too for this long on every hit, in seconds, so the " +
                "blow lands on both of you. 0 = off. Applies to creatures you hit, on every player's " +
                "screen.",
                new AcceptableValueRange<float>(0f, 0.3f), 70);
            KnockbackPercent = Adm(c, "9 - Impact feel", "KnockbackPercent", 100f,
                "How hard your melee hits push targets, in % of the weapon's own.",
                new AcceptableValueRange<float>(0f, 300f), 60);
            StaggerPercent = Adm(c, "9 - Impact feel", "StaggerPercent", 100f,
                "How much your melee hits build up stagger on targets, in % of the weapon's own.",
                new AcceptableValueRange<float>(0f, 300f), 50);
            // The shake entries are plain local entries like the debug view. The strength ranges
            // from 0 to 2.
            ShakeEnabled = c.Bind("9 - Impact feel", "HitShake", false,
                "Shake the camera a little when you land a hit. Local only; the game shakes the " +
                "camera only when you are hit.");
            ShakeStrength = c.Bind("9 - Impact feel", "HitShakeStrength", 0.5f,
                new ConfigDescription(
                    "How strong the hit shake is, relative to the game's own shake when you are hit. It " +
                    "grows with the share of the target's health the hit takes. 0 = none.",
                    new AcceptableValueRange<float>(0f, 2f)));

            // NormalValues turns each of the three bonuses into a factor 1 + p/100, so the range
            // -50 to 100 gives factors from 0.5 to 2.0. For example, -20 gives 0.8.
            NormalWindup = Adm(c, "9c - Normal swing speed", "WindupSpeedBonusPercent", 0f,
                "Speed of the windup of ordinary swings (not the sprint attack), in % faster (negative = " +
                "slower). 0 = the game's own. Heavier weapons can be given a slower, more deliberate windup.",
                new AcceptableValueRange<float>(-50f, 100f), 40);
            NormalStrike = Adm(c, "9c - Normal swing speed", "StrikeSpeedBonusPercent", 0f,
                "Speed of the moment around the hit of ordinary swings, in %.",
                new AcceptableValueRange<float>(-50f, 100f), 30);
            // Used as StrikeSeconds by NormalValues. On its own it does not make NormalSpeedsOn
            // true.
            NormalStrikeSecs = Adm(c, "9c - Normal swing speed", "StrikeSeconds", 0.15f,
                "How long the strike part lasts, in real seconds after the hit lands.",
                new AcceptableValueRange<float>(0f, 1f), 20);
            NormalRecovery = Adm(c, "9c - Normal swing speed", "RecoverySpeedBonusPercent", 0f,
                "Speed of the recovery of ordinary swings (after the strike, until you can act again), in %. " +
                "Negative = a longer recovery, which suits heavy weapons.",
                new AcceptableValueRange<float>(-50f, 100f), 10);
            // Per weapon type, 0 to 400 and default 100, in the same 100-to-88 order scheme as the
            // other tables.
            int order = 100;
            foreach (var cat in Cats)
            {
                s_stopType[cat.Key] = Adm(c, "9b - Hit stop per weapon type", cat.Key, 100f,
                    cat.Label + ": hit stop in %, on top of the global setting.",
                    new AcceptableValueRange<float>(0f, 400f), order--);
            }
        }

        /// <summary>
        /// A null category is replaced by the empty string, which no Cats entry uses, so both null
        /// and an unknown type return 100, the neutral percentage.
        /// </summary>
        public static float StopType(string cat)
        {
            ConfigEntry<float> e;
            return s_stopType.TryGetValue(cat ?? "", out e) ? e.Value : 100f;
        }

        // true if an ordinary (non-sprint) swing changes the game
        public static bool NormalSpeedsOn()
        {
            // Only the three speed bonuses are checked. With all three at 0, every factor in
            // NormalValues is 1, so the StrikeSeconds entry alone changes nothing.
            return NormalWindup.Value != 0 || NormalStrike.Value != 0 || NormalRecovery.Value != 0;
        }

        // the ordinary-swing speeds, shaped like the sprint attack's so the same timing applies
        public static Values NormalValues()
        {
            // WindupStartFactor equals WindupFactor and WindupShape is 1, so the windup speed
            // stays steady. The step distance, hold and adrenaline cost are 0, and the stamina and
            // damage factors are 1, so only the timing differs from the game's own swing.
            // StepSeconds is set to 0.4 but has no effect with a step distance of 0.
            return new Values {
                WindupStartFactor = 1f + NormalWindup.Value / 100f, WindupShape = 1f,
                HoldSeconds = 0f,
                StepDistance = 0f, StepSeconds = 0.4f, WindupFactor = 1f + NormalWindup.Value / 100f,
                StrikeFactor = 1f + NormalStrike.Value / 100f, StrikeSeconds = NormalStrikeSecs.Value,
                RecoveryFactor = 1f + NormalRecovery.Value / 100f,
                StaminaFactor = 1f, DamageFactor = 1f, AdrenalineCost = 0f, StepUntilHit = false
            };
        }

        internal static void SetVolType(string cat, float v)
        {
            // The indexer throws for a key that is not in the table, so cat must be one of the
            // Cats keys and BindVolume must already have run. Assigning Value changes the config
            // entry itself, so the new value is saved like a user change.
            s_volType[cat].Value = v;
        }

        public static float VolType(string cat)
        {
            ConfigEntry<float> e;
            // Uses the same null and unknown-type fallback to 100 as StopType.
            return s_volType.TryGetValue(cat ?? "", out e) ? e.Value : 100f;
        }

        /// <summary>
        /// Binds one set of sprint-attack entries into slot i of every s_ array. It is called with
        /// 0 for the plain sprint attack and with 1 for the one with a shield.
        /// </summary>
        private static void Group(ConfigFile c, int i, string section, string suffix)
        {
            // A distance of 0 means no step, with the range 0 to 8 m. The duration below is at
            // least 0.1 s, so a distance over a duration never divides by zero.
            s_dist[i]   = Adm(c, section, "StepDistance", 2.5f,
                "How far the quickstep carries you forward" + suffix + ", in metres. It is a fixed " +
                "distance (it does not home in on the target). 0 = no step.",
                new AcceptableValueRange<float>(0f, 8f), 50);
            s_secs[i]   = Adm(c, section, "StepSeconds", 0.4f,
                "How long the quickstep lasts" + suffix + ", in seconds. The step starts fast and eases " +
                "off. A short time with a long distance is a lunge; a longer time is a slide.",
                new AcceptableValueRange<float>(0.1f, 1f), 40);
            // The value is one of the two timing strings. Get turns it into a bool by comparing it
            // exactly against TimingWindup, so any other stored text counts as fixed time.
            s_stepTiming[i] = Adm(c, section, "StepTiming", TimingFixed,
                "How long the quickstep lasts" + suffix + ". 'Fixed time': always StepSeconds. 'Tied to the windup': the step is spread over the weapon's " +
                "windup and stops the moment the hit lands, so heavier weapons with a longer windup " +
                "step for longer (the distance stays StepDistance; the mod learns each weapon's windup " +
                "time from your swings, StepSeconds is only the first guess).",
                new AcceptableValueList<string>(TimingFixed, TimingWindup), 36);
            // Get turns this into WindupFactor = 1 + p/100. The default 30 gives 1.3, and 1 / 1.3
            // ≈ 0.77, which is the stated 23% shorter windup. The lower bound of -60 gives a
            // factor of 0.4, so the factor stays above zero.
            s_windup[i] = Adm(c, section, "WindupSpeedBonusPercent", 30f,
                "How fast the windup plays" + suffix + " at its END, in % (negative = slower than normal): the " +
                "part of the swing from the start until the weapon's hit lands. 30 = the windup " +
                "takes about 23% less time.",
                new AcceptableValueRange<float>(-60f, 100f), 34);
            // Has the same range and conversion as the end speed, as WindupStartFactor. If start
            // and end are equal, the shape in s_ramp makes no difference.
            s_windupStart[i] = Adm(c, section, "WindupStartSpeedBonusPercent", 30f,
                "How fast the windup plays" + suffix + " at its START, in % (negative = slower). The speed moves " +
                "from this to WindupSpeedBonusPercent over the windup, so a slow start and a fast end gives a " +
                "longer, building windup. Same as the end speed = a steady windup (as before).",
                new AcceptableValueRange<float>(-60f, 100f), 35);
            // Passed to Get as WindupShape without conversion. It ranges from 0.4 to 4, and 1
            // means a straight ramp.
            s_ramp[i] = Adm(c, section, "WindupRampShape", 1f,
                "How the windup speed moves from the start speed to the end speed" + suffix + ". 1 = steadily. Above 1 = " +
                "stays near the start speed longer and picks up late. Below 1 = picks up early.",
                new AcceptableValueRange<float>(0.4f, 4f), 37);
            // In real seconds, 0 to 0.6, passed through as HoldSeconds.
            s_hold[i] = Adm(c, section, "AttackHoldSeconds", 0f,
                "A pause between the windup and the strike" + suffix + " where the character holds the attack, in real " +
                "seconds. 0 = none. Needs one earlier sprint attack with the weapon to know when its " +
                "hit lands, so the first sprint attack with each weapon after a game start has no hold.",
                new AcceptableValueRange<float>(0f, 0.6f), 38);
            // The range starts at 0, so the strike can be sped up but not slowed. The default of
            // 30 gives a StrikeFactor of 1.3.
            s_strike[i]  = Adm(c, section, "StrikeSpeedBonusPercent", 30f,
                "How much faster the strike plays" + suffix + ", in %: the moment around the hit, for StrikeSeconds " +
                "after the weapon's hit lands.", new AcceptableValueRange<float>(0f, 100f), 33);
            s_strikeSecs[i] = Adm(c, section, "StrikeSeconds", 0.15f,
                "How long the strike part lasts" + suffix + ", in real seconds after the hit lands. After it, the " +
                "recovery speed takes over.", new AcceptableValueRange<float>(0f, 1f), 32);
            s_recovery[i] = Adm(c, section, "RecoverySpeedBonusPercent", 30f,
                "How much faster the recovery plays" + suffix + ", in %: everything after the strike, until you can " +
                "act again. 0 = the same speed as a normal swing. Negative = a slower recovery " +
                "(down to -50).", new AcceptableValueRange<float>(-50f, 100f), 31);
            // Converted to StaminaFactor = 1 + p/100. The default of 25 gives 1.25 times the
            // swing's cost, and 200 gives 3.
            s_stam[i]    = Adm(c, section, "StaminaExtraPercent", 25f,
                "Extra stamina the sprint attack costs" + suffix + ", in % on top of the weapon's " +
                "normal swing cost.", new AcceptableValueRange<float>(0f, 200f), 20);
            // Unlike the percent entries, this is passed to Get as a raw amount (AdrenalineCost)
            // with no conversion.
            s_adr[i]     = Adm(c, section, "AdrenalineCost", 15f,
                "Adrenaline the sprint attack costs" + suffix + ", taken from " +
                "the adrenaline bar at the start of the swing (hit or miss), on top of the stamina. If " +
                "the bar holds less than this, the swing is a normal attack. 0 = no adrenaline needed.",
                new AcceptableValueRange<float>(0f, 100f), 15);
            // Converted to DamageFactor, from 1.0 up to 2.0 at 100.
            s_dmg[i]     = Adm(c, section, "DamageBonusPercent", 0f,
                "Extra damage of the sprint attack's hit" + suffix + ", in %. Default 0 = no extra damage.",
                new AcceptableValueRange<float>(0f, 100f), 10);
        }

        public static Values Get(bool shield)
        {
            // Slot 1 holds the entries bound under "3 - Sprint attack with a shield", and slot 0
            // those under "2 - Sprint attack".
            int i = shield ? 1 : 0;
            // Each percentage becomes 1 + p/100. With the defaults, the windup start and end
            // factors are 1.3, the strike and recovery factors 1.3, the stamina factor 1.25 and
            // the damage factor 1.0. The shape 1, the hold time 0 s, the step distance 2.5 m and
            // the step time 0.4 s are passed through unchanged.
            return new Values {
                StepDistance = s_dist[i].Value, StepSeconds = s_secs[i].Value,
                WindupStartFactor = 1f + s_windupStart[i].Value / 100f, WindupShape = s_ramp[i].Value,
                HoldSeconds = s_hold[i].Value,
                WindupFactor = 1f + s_windup[i].Value / 100f, StrikeFactor = 1f + s_strike[i].Value / 100f,
                StrikeSeconds = s_strikeSecs[i].Value, RecoveryFactor = 1f + s_recovery[i].Value / 100f,
                StepUntilHit = (s_stepTiming[i].Value == TimingWindup),
                AdrenalineCost = s_adr[i].Value, StaminaFactor = 1f + s_stam[i].Value / 100f,
                DamageFactor = 1f + s_dmg[i].Value / 100f
            };
        }

        public static int Hit(string cat, bool shield)
        {
            ConfigEntry<int> e;
            // An unknown type returns 0, the same as the setting for "no sprint attack". So does
            // any type without Shield when shield is true, because the shield table has only five
            // keys.
            return (shield ? s_hitShield : s_hit).TryGetValue(cat, out e) ? e.Value : 0;
        }

        /// <summary>
        /// s_stopType is filled by BindImpact and read by StopType. s_volType is filled by
        /// BindVolume and read by VolType and SetVolType. Both are keyed by Cat.Key.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, ConfigEntry<float>> s_stopType
            = new System.Collections.Generic.Dictionary<string, ConfigEntry<float>>();
        private static readonly System.Collections.Generic.Dictionary<string, ConfigEntry<float>> s_volType
            = new System.Collections.Generic.Dictionary<string, ConfigEntry<float>>();

        /// <summary>
        /// Each array has two slots, index 0 without a shield and index 1 with one. The slots stay
        /// null until Group fills them, so Get only works after Bind.
        /// </summary>
        private static ConfigEntry<float>[] s_windupStart = new ConfigEntry<float>[2];
        private static ConfigEntry<float>[] s_ramp        = new ConfigEntry<float>[2];
        private static ConfigEntry<float>[] s_hold        = new ConfigEntry<float>[2];
        private static ConfigEntry<float>[] s_dist        = new ConfigEntry<float>[2];
        private static ConfigEntry<float>[] s_secs        = new ConfigEntry<float>[2];
        private static ConfigEntry<float>[] s_windup      = new ConfigEntry<float>[2];
        private static ConfigEntry<float>[] s_strike      = new ConfigEntry<float>[2];
        private static ConfigEntry<float>[] s_strikeSecs  = new ConfigEntry<float>[2];
        private static ConfigEntry<float>[] s_recovery    = new ConfigEntry<float>[2];
        private static ConfigEntry<float>[] s_stam        = new ConfigEntry<float>[2];
        private static ConfigEntry<float>[] s_dmg         = new ConfigEntry<float>[2];
        private static ConfigEntry<float>[] s_adr         = new ConfigEntry<float>[2];
        private static ConfigEntry<string>[] s_stepTiming = new ConfigEntry<string>[2];
        /// <summary>
        /// Combo-hit entries: s_hit holds all 13 types and s_hitShield only the types with Shield
        /// set.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, ConfigEntry<int>> s_hit
            = new System.Collections.Generic.Dictionary<string, ConfigEntry<int>>();
        private static readonly System.Collections.Generic.Dictionary<string, ConfigEntry<int>> s_hitShield
            = new System.Collections.Generic.Dictionary<string, ConfigEntry<int>>();

        /// <summary>
        /// Key is both the config key and the dictionary key, Label is only used in descriptions,
        /// Hits is the upper bound of the combo-hit entry, and Shield decides whether a with-shield
        /// entry exists.
        /// </summary>
        internal struct Cat { public string Key, Label; public int Hits; public bool Shield; }
        internal const string TimingFixed  = "Fixed time";
        internal const string TimingWindup = "Tied to the windup";
        /// <summary>
        /// The order of this array sets the order values of every per-type table, counting down
        /// from 100. A new type needs a unique Key, since the dictionary indexer would silently
        /// replace an earlier entry with the same key.
        /// </summary>
        internal static readonly Cat[] Cats = {
            new Cat { Key = "Sword", Label = "Sword (one-handed)", Hits = 3, Shield = true },
            new Cat { Key = "Axe", Label = "Axe (one-handed)", Hits = 3, Shield = true },
            new Cat { Key = "Club", Label = "Club / mace (one-handed)", Hits = 3, Shield = true },
            new Cat { Key = "Knife", Label = "Knife (one-handed)", Hits = 3, Shield = true },
            new Cat { Key = "Spear", Label = "Spear (one-handed)", Hits = 1, Shield = true },
            new Cat { Key = "Atgeir", Label = "Atgeir (two-handed)", Hits = 3, Shield = false },
            new Cat { Key = "Greatsword", Label = "Greatsword (two-handed)", Hits = 3, Shield = false },
            new Cat { Key = "Battleaxe", Label = "Battleaxe (two-handed)", Hits = 3, Shield = false },
            new Cat { Key = "DualAxes", Label = "Dual axes (two-handed)", Hits = 4, Shield = false },
            new Cat { Key = "DualKnives", Label = "Dual knives", Hits = 3, Shield = false },
            new Cat { Key = "Sledge", Label = "Sledge (two-handed)", Hits = 1, Shield = false },
            new Cat { Key = "Pickaxe", Label = "Pickaxe (two-handed)", Hits = 1, Shield = false },
            new Cat { Key = "Fists", Label = "Fists and claws", Hits = 2, Shield = false },
        };
    }
}
