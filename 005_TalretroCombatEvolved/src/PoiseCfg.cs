/*
 * Declares and binds the poise settings that the rest of the poise code reads through their Value
 * properties. Bind must run before any other member is read, since every field stays null until
 * then. Most entries go through Adm, which marks them admin-only with a display order and a
 * clamping range; ShowTooltip and LogHits are bound plainly and stay per player. Percent settings
 * are stored as 0 to 100 and divided by 100 where used, while shapes, speeds and start points are
 * used as stored.
 */
using BepInEx.Configuration;
using Jotunn.Configs;

namespace Talretro.CombatEvolved
{
    internal static class PoiseCfg
    {
        /// <summary>
        /// Enabled gates the pushback, stagger and tooltip patches; when it is false the game's
        /// values pass through unchanged.
        /// </summary>
        public static ConfigEntry<bool> Enabled, ShowTooltip, LogHits;

        // Poise score
        public static ConfigEntry<float> Scale, Strength, TypeShare, ArmorFull, WHelmet, WChest, WLegs;
        /// <summary>
        /// Percent values; ClassValue turns them into fractions, so Heavy 100 becomes 1.0 and Mage
        /// 5 becomes 0.05.
        /// </summary>
        public static ConfigEntry<float> PHeavy, PMedium, PLight, PMage;

        // What poise gives back, at 100
        public static ConfigEntry<float> MaxKnock, MaxStagger, MaxBlocked, MaxParried;

        // The ceiling each one is approached and never reached
        public static ConfigEntry<float> CeilKnock, CeilStagger, CeilBlocked, CeilParried;

        // The poise where each effect reaches its maximum
        public static ConfigEntry<float> StartKnock, StartStagger, StartBlocked, StartParried;

        // One shape for the curve up to the start point, 1 is a straight line
        public static ConfigEntry<float> ShapeKnock, ShapeStagger, ShapeBlocked, ShapeParried;

        // How fast they close the gap up to their ceiling.
        public static ConfigEntry<float> DecayKnock, DecayStagger, DecayBlocked, DecayParried;

        // How much of a full shield counts as its poise, and what else counts.
        public static ConfigEntry<float> ShieldBlockPower, ShieldAdds, WeaponShare;
        /// <summary>
        /// Added only on parried hits, in PoiseGame.PoiseFor. The underdog part shrinks with set
        /// poise: an underdog of 30 at set poise 40 adds 30 * 0.6 = 18.
        /// </summary>
        public static ConfigEntry<float> ParryFlat, ParryUnderdog;

        // Admin only: synced from the server, and KCM shows them greyed out
        private static ConfigurationManagerAttributes AdminTag(int order)
        {
            return new ConfigurationManagerAttributes { IsAdminOnly = true, Order = order };
        }

        /// <summary>
        /// A null range leaves the value unchecked, as for the bool PoiseEnabled; a range makes
        /// BepInEx clamp stored values into it.
        /// </summary>
        private static ConfigEntry<T> Adm<T>(
            ConfigFile c, string s, string k, T v, string d, AcceptableValueBase range, int order)
        {
            return c.Bind(s, k, v, new ConfigDescription(d, range, AdminTag(order)));
        }

        private static AcceptableValueRange<float> R(float a, float b)
        {
            return new AcceptableValueRange<float>(a, b);
        }

        public static void Bind(ConfigFile c)
        {
            const string gen = "10 - Poise (armor and knockback)";
            Enabled = Adm(c, gen, "PoiseEnabled", true,
                "Poise: heavier armor makes you harder to push and stagger. Off: the game's own " +
                "knockback and stagger, nothing changed.", null, 10);
            ShowTooltip = c.Bind(gen, "ShowPoiseInTooltip", true,
                "Add a 'Poise: X' line to armor tooltips (and a line with what you wear now). " +
                "Local display only.");
            LogHits = c.Bind(gen, "PoiseLogHits", false,
                "Write a line to the BepInEx log each time poise changes a hit: your poise, which " +
                "kind of hit, and the factor used. For tuning.");

            const string score = "10b - Poise score";
            // Applied in PoiseGame.PieceValue as a percentage of each raw piece score, so a raw
            // 100 piece counts 54 at the default.
            Scale = Adm(c, score, "ScalePercent", 54f,
                "Scales every poise score. 100 = the raw score (a full set of Deep North heavy " +
                "armor is 100, a fully refined heavy set about 130). Lower it to make all gear " +
                "count for less: at 54 a fully refined heavy set is about 70.", R(10f, 200f), 110);
            // PoiseGame.Factor and StaggerFactor multiply each curve's reduction by this over 100
            // and clamp the result: at 200 a reduction of 0.7 gives 1 - 1.4, clamped to a factor
            // of 0.
            Strength = Adm(c, score, "EffectStrengthPercent", 100f,
                "Master strength of all four effects. Multiplies the knockback and stagger " +
                "reduction after the curves: 100 = as tuned, 50 = half the reduction, 0 = no " +
                "effect, 200 = double (never more than 100% reduction). Handy for testing.", R(0f, 300f), 105);
            // The fraction t in PoiseMath.PiecePoise: 100 * (t * class + (1 - t) * armor /
            // ArmorFull). At 70, a heavy piece of armor 28 scores 100 * (0.7 + 0.3 * 0.56) = 86.8
            // before Scale.
            TypeShare = Adm(c, score, "ClassShare", 70f,
                "How much of a piece's poise comes from its armor class (heavy, medium, light, " +
                "mage). The rest comes from its armor value, so a refined piece is steadier than " +
                "a plain one.", R(0f, 100f), 100);
            // Armor above this pushes the armor part past 1, so armor 75 against 50 counts 1.5;
            // PiecePoise never divides by less than 1.
            ArmorFull = Adm(c, score, "ArmorValueForFull", 50f,
                "The armor value of one piece that counts as full armor-value poise.", R(10f, 200f), 90);
            // Multiplied straight onto the piece scores in PoiseMath.SetPoise and not normalised;
            // the defaults sum to 1.0, so three pieces of 100 give a set of 100, and an empty slot
            // adds 0.
            WHelmet = Adm(c, score, "HelmetWeight", 0.25f, "Share of the set's poise that comes from the helmet.", R(0f,1f), 80);
            WChest  = Adm(c, score, "ChestWeight", 0.40f, "Share from the chest piece.", R(0f,1f), 70);
            WLegs   = Adm(c, score, "LegsWeight",  0.35f, "Share from the legs.", R(0f,1f), 60);

            const string cls = "10c - Poise armor classes";
            // Used for every piece, whichever way its class was found: from PoiseMath's prefab
            // table, or from slot and movement penalty for unknown prefabs.
            PHeavy  = Adm(c, cls, "Heavy",  100f, "Class poise of heavy armor (bronze, iron, wolf, drake, padded, carapace, flametal, deep north heavy).", R(0f,150f), 40);
            PMedium = Adm(c, cls, "Medium",  50f, "Class poise of medium armor (root, lox, undead berserker, ashlands medium, deep north medium).", R(0f,150f), 30);
            PLight  = Adm(c, cls, "Light",   25f, "Class poise of light armor (leather, troll leather, bear, fenring, rags).", R(0f,150f), 20);
            PMage   = Adm(c, cls, "Mage",     5f, "Class poise of mage armor (cloth).", R(0f,150f), 10);

            const string max = "10d - Poise effects at poise 100";
            // Each Max is the reduction reached at its Start poise, the knee of PoiseMath.Effect;
            // only at the default Start of 100 is that poise 100.
            MaxKnock   = Adm(c, max, "UnblockedKnockbackReduction", 70f, "Percent less knockback from a hit you do not block, at poise 100.", R(0f,100f), 50);
            MaxStagger = Adm(c, max, "StaggerBuildupReduction"    , 60f, "Percent less stagger buildup from every hit, at poise 100.", R(0f,100f), 40);
            MaxBlocked = Adm(c, max, "BlockedKnockbackReduction"  , 80f, "Percent less knockback from a hit you block, at poise 100.", R(0f,100f), 30);
            MaxParried = Adm(c, max, "ParriedKnockbackReduction"  , 50f, "Percent less knockback from a hit you parry, at poise 100.", R(0f,100f), 20);

            // PoiseMath.Effect uses the larger of Max and Ceiling, so a ceiling below Max leaves
            // the effect flat at Max past the knee.
            CeilKnock   = Adm(c, max, "UnblockedKnockbackCeiling", 90f, "Past the start point this reduction is approached and never reached. Never lower than the effect's own maximum. (Replaces the shared CeilingPercent of 0.3.x.)", R(0f,100f), 14);
            CeilStagger = Adm(c, max, "StaggerBuildupCeiling"    , 90f, "As above, for stagger buildup.", R(0f,100f), 13);
            CeilBlocked = Adm(c, max, "BlockedKnockbackCeiling"  , 90f, "As above, for blocked knockback.", R(0f,100f), 12);
            CeilParried = Adm(c, max, "ParriedKnockbackCeiling"  , 90f, "As above, for parried knockback.", R(0f,100f), 11);

            const string shp = "10e - Poise curve shape (0 to 100)";
            // Exponent below the knee: Max * (poise / Start)^shape. With 0.7, Max 70 and Start
            // 100, poise 50 gives 70 * 0.5^0.7 ≈ 43%.
            ShapeKnock   = Adm(c, shp, "UnblockedKnockbackShape", 0.7f, "1 = straight line, above 1 = most of the effect arrives late, below 1 = early.", R(0.3f,3f), 40);
            ShapeStagger = Adm(c, shp, "StaggerBuildupShape"    , 0.8f, "As above, for stagger buildup.", R(0.3f,3f), 30);
            ShapeBlocked = Adm(c, shp, "BlockedKnockbackShape",   0.6f, "As above, for blocked knockback.", R(0.3f,3f), 20);
            ShapeParried = Adm(c, shp, "ParriedKnockbackShape",   0.9f, "As above, for parried knockback.", R(0.3f,3f), 10);

            const string dec = "10f - Poise diminishing returns (over 100)";
            // Time constant past the knee: Max + (Ceil - Max) * (1 - e^(-(poise - Start) /
            // speed)), counted from Start. Start 100, speed 50, Max 70 and Ceil 90 give about
            // 82.6% at poise 150.
            DecayKnock   = Adm(c, dec, "UnblockedKnockbackSpeed", 50f, "Poise points over 100 it takes to cover about 63% of the way to the ceiling. Larger = slower.", R(10f,300f), 40);
            DecayStagger = Adm(c, dec, "StaggerBuildupSpeed"    , 60f, "As above, for stagger buildup.", R(10f,300f), 30);
            DecayBlocked = Adm(c, dec, "BlockedKnockbackSpeed"  , 30f, "As above, for blocked knockback.", R(10f,300f), 20);
            DecayParried = Adm(c, dec, "ParriedKnockbackSpeed"  , 90f, "As above, for parried knockback.", R(10f,300f), 10);

            const string kne = "10g - Poise start of diminishing returns";
            // Passed as the knee of PoiseMath.Effect, which never uses less than 1.
            StartKnock   = Adm(c, kne, "UnblockedKnockbackStart", 100f, "The poise where this effect reaches its maximum. Above it the gains slow down toward the ceiling. 100 = as in 0.3.x. Lower = diminishing returns begin earlier.", R(30f,200f), 40);
            StartStagger = Adm(c, kne, "StaggerBuildupStart"    , 100f, "As above, for stagger buildup.", R(30f,200f), 30);
            StartBlocked = Adm(c, kne, "BlockedKnockbackStart"  , 100f, "As above, for blocked knockback.", R(30f,200f), 20);
            StartParried = Adm(c, kne, "ParriedKnockbackStart"  , 100f, "As above, for parried knockback.", R(30f,200f), 10);

            const string sh = "10h - Poise from block power (blocked and parried hits only)";
            // Inputs of PoiseMath.BlockPoise: ShieldAdds * share * block power / this, with share
            // 1 for a shield and WeaponShare / 100 for anything else. Block power 70, add 20 and
            // share 50 give 20 * 0.5 * 70 / 140 = 5.
            ShieldBlockPower = Adm(c, sh, "BlockPowerForFullShield", 140f, "The block power that counts as one full shield. A blocker adds ShieldPoiseAdded * (its block power / this) to your set's poise on blocked and parried hits (and on the stagger a block causes), never on open hits.", R(40f,300f), 50);
            ShieldAdds       = Adm(c, sh, "ShieldPoiseAdded",      0f, "Poise one full shield adds on blocked and parried hits. 0 = block power adds nothing (as in 0.3.x).", R(0f,100f), 40);
            WeaponShare      = Adm(c, sh, "WeaponPoiseSharePercent", 50f, "A weapon used to block (a one-hander without a shield, a two-hander) adds this share of what a shield with the same block power would. 0 = only shields add poise.", R(0f,100f), 30);
            ParryFlat        = Adm(c, sh, "ParryFlatPoise",         0f, "Extra poise on every parry, on top of the above.", R(0f,60f), 20);
            ParryUnderdog    = Adm(c, sh, "ParryUnderdogPoise",     0f, "Extra poise on a parry that is full at set poise 0 and fades to nothing at poise 100, so light and medium armor gain most from a parry.", R(0f,80F), 10);
        }

        /// <summary>
        /// Any class other than Heavy, Medium or Light, Mage included, reads the mage value.
        /// </summary>
        public static float ClassValue(PoiseClass c)
        {
            switch (c)
            {
                case PoiseClass.Heavy:  return PHeavy.Value / 100f;
                case PoiseClass.Medium: return PMedium.Value / 100f;
                case PoiseClass.Light:  return PLight.Value / 100f;
                default:                return PMage.Value / 100f;
            }
        }
    }
}
