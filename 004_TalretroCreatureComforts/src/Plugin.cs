/*
 * Registers the plugin with BepInEx, declares the plugins it needs or cannot run beside, and binds
 * every setting the modules read into internal static ConfigEntry fields. Awake runs its steps in
 * a fixed order. It stores the logger and lets Migration load before the first entry is bound. It
 * binds each entry through the Bind helper, with LogDetails alone bypassing it, then hooks config
 * changes to Core.Invalidate and only then applies all Harmony patches in the assembly. The fields
 * stay null until Awake has run, so any code reading them relies on the plugin having loaded
 * first.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;

namespace Talretro.CreatureComforts
{
    /// <summary>
    /// BepInEx names the plugin's config file after this id. Jotunn compares Version across peers:
    /// with VersionStrictness.Minor, major and minor must match, so a 0.5.0 client fits a 0.5.x
    /// server but not a 0.6.0 one. EveryoneMustHaveMod refuses a peer without the mod. The
    /// incompatibility attributes stop BepInEx loading this plugin while either listed id is
    /// installed, and the hard dependency keeps it from loading without Jotunn.
    /// </summary>
    [BepInPlugin(Guid, "CreatureComforts", Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInIncompatibility("talretro.henhouse")]
    [BepInIncompatibility("talretro.animalhousebandry")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the BepInEx id and as the Harmony instance id in Awake. Changing it moves
        /// the settings to a new config file and gives the patches a different owner id.
        /// </summary>
        public const string Guid = "talretro.creaturecomforts";
        /// <summary>
        /// Holds the same id as one of the BepInIncompatibility attributes above, which spell it
        /// out as a literal rather than using this constant.
        /// </summary>
        public const string OldGuid = "talretro.animalhousebandry";
        /// <summary>
        /// Read through BepInPlugin for the network version check and printed in the startup log
        /// line.
        /// </summary>
        public const string Version = "0.5.0";

        /// <summary>
        /// Set to the plugin's own logger at the start of Awake; it is static so the other classes
        /// can log through it, and it is null before Awake runs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        // ---------------------------------------------------------------- general
        internal static ConfigEntry<bool> LogDetails;

        // ---------------------------------------------------------------- straw
        internal static ConfigEntry<string> StrawNames, BreedSpecies, GrowSpecies;
        /// <summary>
        /// StrawRadius is in metres, range 0.3–6. Both multipliers are bound to 1–10, so straw can
        /// speed things up but never slow them down.
        /// </summary>
        internal static ConfigEntry<float> StrawRadius, StrawBreedMult, StrawGrowMult;

        // ---------------------------------------------------------------- pig house dig
        internal static ConfigEntry<bool> PigEnabled, PigRequireFed, PigletsForage,
            PigOnStructures, DirtFx, DigSound;
        /// <summary>
        /// Name settings for the dig: two item prefab names for the common and rare find, and two
        /// effect prefab names the admin may type in.
        /// </summary>
        internal static ConfigEntry<string> PigSpecies, DefaultDrop, RareDrop,
            DirtFxPrefab, SoundPrefab;
        /// <summary>
        /// Intervals are seconds for a 0-star boar, each bound separately to 10–7200, so the order
        /// between MinInterval and MaxInterval is not enforced at bind time. The percentage entries
        /// span 0–100, except StarCooldownPct, which stops at 40.
        /// </summary>
        internal static ConfigEntry<float> MinInterval, MaxInterval, StarCooldownPct,
            DigStrawMult, DigSeconds, RareBase, RarePerStar, BonusPerStar, NearbyRadius;
        /// <summary>
        /// Counts loose mushrooms within NearbyRadius of a boar; range 0–200.
        /// </summary>
        internal static ConfigEntry<int> MaxNearby;

        // ---------------------------------------------------------------- pig house diet
        internal static ConfigEntry<bool> EatFood, EatFish, EatRawFish, EatRawMeat,
            Cannibal, EatSeeds;
        /// <summary>
        /// Comma-separated lists: ExtraFood holds item prefab names, SeedWords holds name fragments
        /// that mark seed or grain.
        /// </summary>
        internal static ConfigEntry<string> ExtraFood, SeedWords;
        /// <summary>
        /// Range in metres 0–30 and interval in seconds 0–60. The value 0 is inside both ranges and
        /// is described as leaving the game's own value in place.
        /// </summary>
        internal static ConfigEntry<float> FoodRange, FoodInterval;

        // ---------------------------------------------------------------- dog house
        internal static ConfigEntry<bool> DogEnabled;
        internal static ConfigEntry<string> DogSpecies;
        /// <summary>
        /// Three distances in metres. FollowSettle (1–40) is described as having to stay at or
        /// below FollowDistance (2–40), but the ranges alone would accept 40 against 2.
        /// FollowRunDistance spans 3–80.
        /// </summary>
        internal static ConfigEntry<float> FollowDistance, FollowRunDistance, FollowSettle;

        // ---------------------------------------------------------------- hen house
        internal static ConfigEntry<bool> HenEnabled, HenSeek;
        /// <summary>
        /// Count of infertile eggs allowed to lie around, 0–200; HenCapMult scales it for layers on
        /// straw.
        /// </summary>
        internal static ConfigEntry<int> HenInfertileCap;
        /// <summary>
        /// Multipliers are 1–10 and the radius is 2–50 metres. The lead time and the maximum extra
        /// wait are seconds, bound to 5–300 and 0–600.
        /// </summary>
        internal static ConfigEntry<float> HenRateMult, HenCapMult, HenHatchMult,
            HenSeekRadius, HenSeekLead, HenSeekMaxWait;

        // ---------------------------------------------------------------- lox house
        internal static ConfigEntry<bool> LoxEnabled, LoxLogHits, LoxBlockAllTamed;
        /// <summary>
        /// LoxSpecies picks the creatures whose building damage is blocked, and LayerSpecies the
        /// extra egg layers; both are comma-separated prefab name lists.
        /// </summary>
        internal static ConfigEntry<string> LoxSpecies, LayerSpecies;

        // ---------------------------------------------------------------- warmth
        internal static ConfigEntry<bool> WarmEnabled, PreferWarmth;
        internal static ConfigEntry<string> WarmSpecies;
        /// <summary>
        /// HeatCheckInterval is seconds between heat tests (1–60), while HeatRadius and
        /// WarmthSearchRadius are metres. As described in the entries, each fire multiplier (1–10)
        /// multiplies with the straw one and the product is capped by CombinedMax.
        /// </summary>
        internal static ConfigEntry<float> HeatCheckInterval, HeatRadius, FireRateMult,
            FireHatchMult, FireGrowMult, CombinedMax, WarmthSearchRadius;

        // ---------------------------------------------------------------- climb limit
        internal static ConfigEntry<bool> ClimbTamed, ClimbWild, HareJump;
        /// <summary>
        /// Angles are degrees, 20–90. HareJumpInterval is seconds, 0.5–30, and HareJumpForce is
        /// 1–30.
        /// </summary>
        internal static ConfigEntry<float> ClimbTamedAngle, ClimbWildAngle,
            HareJumpInterval, HareJumpForce;
        /// <summary>
        /// The two steep lists take comma-separated Name:angle pairs, so the tame default gives
        /// Hare 80, Wolf 70 and Asksvin 60 degrees. HareSpecies is a plain name list.
        /// </summary>
        internal static ConfigEntry<string> ClimbTamedSteep, ClimbWildSteep, HareSpecies;

        // Binds one admin-only setting and hands it to Migration, which may
        // take over a value from the old config.
        private static ConfigEntry<T> Bind<T>(ConfigFile c, string section, string key, T def,
                                       string desc, AcceptableValueBase range = null)
        {
            // Every setting routed through here is marked IsAdminOnly, which Jotunn uses to sync
            // it from the server and let only admins change it. A null range leaves the value
            // unconstrained, while an AcceptableValueRange makes BepInEx clamp any value outside
            // it.
            ConfigEntry<T> e = c.Bind(section, key, def,
                new ConfigDescription(desc, range, new ConfigurationManagerAttributes
                {
                    IsAdminOnly = true
                }));
            // Runs after Bind, so the entry already holds the file's value or the default, and it
            // gets the same section and key to match the entry by name. Renaming a section or key
            // therefore changes both where the value is saved and what Migration matches it
            // against.
            Migration.Apply(e, section, key);
            return e;
        }

        /// <summary>
        /// Called once by Unity when BepInEx loads the plugin. The order below matters because each
        /// Bind call reaches Migration.Apply, which needs Migration.Load to have run first.
        /// </summary>
        private void Awake()
        {
            // Set before anything else so that Migration and later steps can log.
            Log = Logger;
            // The plugin's own config file; the same object's SettingChanged event is hooked near
            // the end of Awake.
            var c = Config;
            // Must precede every Bind call, since each one passes its entry to Migration.Apply.
            Migration.Load(c);

            // Bound directly instead of through the helper. It is therefore not admin-only, so
            // each player keeps a local value, and it is never handed to Migration.
            LogDetails = c.Bind("1 - General", "LogDetails", false,
                "Log what the modules decide (digs, blocked hits, found straw " +
                "pieces). Only affects your own game.");

            // ---------------------- straw -------------------------------------
            StrawNames = Bind(c, "2 - Straw bonus", "StrawPieceNames", "straw",
                "Comma-separated words; a placed piece whose prefab name contains " +
                "one of them (case-insensitive) counts as straw bedding.");
            StrawRadius = Bind(c, "2 - Straw bonus", "StrawRadius", 1.5f,
                "How close (metres, horizontal) an animal must be to a straw " +
                "piece to count as standing on it.",
                new AcceptableValueRange<float>(0.3f, 6f));
            // The description says egg layers are skipped here even if listed; that exclusion is
            // not made in this file.
            BreedSpecies = Bind(c, "2 - Straw bonus", "BreedingSpecies",
                "Boar,Wolf,Lox",
                "Comma-separated prefab names (contains-match) whose breeding " +
                "speeds up on straw. Egg layers (hens, Asksvin) are handled by the " +
                "HenHouse module (sections 7-9) and always skipped here.");
            // Described as dividing both the pregnancy time and the love points. At the default
            // 1.5, a 300 s pregnancy would take 200 s.
            StrawBreedMult = Bind(c, "2 - Straw bonus",
                "BreedingSpeedMultiplierInStraw", 1.5f,
                "Animals on straw breed this many times faster (divides the " +
                "pregnancy time and the love points needed). 1 = no bonus.",
                new AcceptableValueRange<float>(1f, 10f));
            GrowSpecies = Bind(c, "2 - Straw bonus", "GrowingSpecies",
                "piggy,cub,calf,asksvin",
                "Comma-separated words; young animals whose prefab name contains " +
                "one of them grow up faster while standing on straw.");
            StrawGrowMult = Bind(c, "2 - Straw bonus", "GrowSpeedMultiplierInStraw",
                1.5f,
                "Young animals on straw grow up this many times faster. 1 = no bonus.",
                new AcceptableValueRange<float>(1f, 10f));

            // ---------------------- pig digging -------------------------------
            PigEnabled = Bind(c, "3 - PigHouse digging", "Enabled", true,
                "Happy tame boars dig up mushrooms. This replaces the TruffleBoars " +
                "mod: remove TruffleBoars or you get double mushrooms.");
            PigSpecies = Bind(c, "3 - PigHouse digging", "Species", "Boar",
                "Comma-separated prefab names (contains-match) of the animals that " +
                "dig, eat the wider diet, etc.");
            PigRequireFed = Bind(c, "3 - PigHouse digging", "RequireFed", true,
                "Boars only dig when fed (not hungry).");
            PigletsForage = Bind(c, "3 - PigHouse digging", "PigletsCanForage", false,
                "Young piglets dig too.");
            PigOnStructures = Bind(c, "3 - PigHouse digging", "AllowOnStructures",
                false,
                "Allow digging on top of player-built floors. Off = only on " +
                "natural ground.");
            // The defaults of 240 and 480 seconds give a 0-star boar a wait between four and eight
            // minutes.
            MinInterval = Bind(c, "3 - PigHouse digging", "MinForageInterval",
                240f,
                "Minimum seconds between digs for a 0-star boar.",
                new AcceptableValueRange<float>(10f, 7200f));
            MaxInterval = Bind(c, "3 - PigHouse digging", "MaxForageInterval",
                480f,
                "Maximum seconds between digs for a 0-star boar.",
                new AcceptableValueRange<float>(10f, 7200f));
            // The description makes the cut linear in stars. At 20, a 2-star boar waits 40% less,
            // so the default 240–480 s window becomes 144–288 s.
            StarCooldownPct = Bind(c, "3 - PigHouse digging",
                "StarCooldownReductionPercent", 20f,
                "Shorter wait per star (20 = 1 star -20%, 2 stars -40%).",
                new AcceptableValueRange<float>(0f, 40f));
            // At 1.5, a boar on straw digs one and a half times as often, so its wait shrinks to
            // two thirds.
            DigStrawMult = Bind(c, "3 - PigHouse digging", "DigFasterInStraw", 1.5f,
                "A boar standing on straw digs this many times as often. 1 = no bonus.",
                new AcceptableValueRange<float>(1f, 10f));
            DigSeconds = Bind(c, "3 - PigHouse digging", "DigSeconds", 3f,
                "How long the boar stands rooting before the mushroom appears.",
                new AcceptableValueRange<float>(1f, 20f));
            DefaultDrop = Bind(c, "3 - PigHouse digging", "DefaultDropPrefab",
                "Mushroom", "Common find (Mushroom = red).");
            RareDrop = Bind(c, "3 - PigHouse digging", "RareDropPrefab",
                "MushroomYellow", "Rarer find (MushroomYellow = yellow).");
            // With the defaults of 20 here and 15 per star, the descriptions give a 2-star boar a
            // 50% chance of the rare find.
            RareBase = Bind(c, "3 - PigHouse digging", "RareChancePercent", 20f,
                "Chance that the find is the rare one, for a 0-star boar.",
                new AcceptableValueRange<float>(0f, 100f));
            RarePerStar = Bind(c, "3 - PigHouse digging", "RareChancePerStarPercent",
                15f, "Added rare chance per star.",
                new AcceptableValueRange<float>(0f, 100f));
            BonusPerStar = Bind(c, "3 - PigHouse digging", "BonusDropChancePerStarPercent",
                30f, "Chance per star of one extra mushroom.",
                new AcceptableValueRange<float>(0f, 100f));
            // The value 0 is inside the range and is described as turning the limit off.
            MaxNearby = Bind(c, "3 - PigHouse digging", "MaxNearbyItems", 5,
                "A boar does not dig while this many loose mushrooms already lie " +
                "within NearbyScanRadius (protects pens from clutter and lag). " +
                "0 = no limit.",
                new AcceptableValueRange<int>(0, 200));
            NearbyRadius = Bind(c, "3 - PigHouse digging", "NearbyScanRadius", 8f,
                "Metres.",
                new AcceptableValueRange<float>(1f, 60f));
            DirtFx = Bind(c, "3 - PigHouse digging", "DirtParticles", true,
                "Dirt puff while rooting.");
            DigSound = Bind(c, "3 - PigHouse digging", "DigSound", true,
                "Sound while rooting.");
            DirtFxPrefab = Bind(c, "3 - PigHouse digging", "DirtEffectPrefab", "",
                "Empty = pick automatically (the choice is logged at startup). " +
                "Or name a vfx prefab.");
            SoundPrefab = Bind(c, "3 - PigHouse digging", "SoundPrefab", "",
                "Empty = the boar's own eating sound. Or name an sfx prefab.");

            // ---------------------- pig diet ----------------------------------
            EatFood = Bind(c, "4 - PigHouse diet", "EatCookedFood", true,
                "Boars eat any food item (cooked meals, bread, berries, vegetables, " +
                "honey...). Mead and potions are not food.");
            EatFish = Bind(c, "4 - PigHouse diet", "EatFish", true,
                "Boars eat whole fish.");
            EatRawFish = Bind(c, "4 - PigHouse diet", "EatRawFish", true,
                "Boars eat raw fish.");
            EatRawMeat = Bind(c, "4 - PigHouse diet", "EatRawMeat", true,
                "Boars eat raw meats.");
            Cannibal = Bind(c, "4 - PigHouse diet", "AllowCannibalism", false,
                "Boars eat boar meat and boar jerky.");
            EatSeeds = Bind(c, "4 - PigHouse diet", "EatSeeds", false,
                "Boars eat seeds, grain and nuts (puts your crops at risk).");
            SeedWords = Bind(c, "4 - PigHouse diet", "SeedWords",
                "seed,acorn,barley,flax,cone",
                "Prefab-name words that mark an item as seed/grain.");
            ExtraFood = Bind(c, "4 - PigHouse diet", "ExtraFoodPrefabs", "",
                "Comma-separated item prefab names that boars may always eat.");
            // The default of 8 widens the search beyond the vanilla 5 named in the description.
            FoodRange = Bind(c, "4 - PigHouse diet", "FoodSearchRange", 8f,
                "Metres boars look for thrown food (vanilla 5). 0 = leave vanilla.",
                new AcceptableValueRange<float>(0f, 30f));
            FoodInterval = Bind(c, "4 - PigHouse diet", "FoodSearchInterval", 10f,
                "Seconds between food searches (vanilla 10). Lower = more CPU in " +
                "big pens. 0 = leave vanilla.",
                new AcceptableValueRange<float>(0f, 60f));

            // ---------------------- dog house ---------------------------------
            DogEnabled = Bind(c, "5 - DogHouse", "Enabled", true,
                "Tame wolves told to follow keep a respectable distance instead " +
                "of hugging you.");
            DogSpecies = Bind(c, "5 - DogHouse", "Species", "Wolf",
                "Comma-separated prefab names (contains-match) of followers that " +
                "keep their distance.");
            FollowDistance = Bind(c, "5 - DogHouse", "FollowDistance", 8f,
                "Metres. The follower stops when closer than this, and walks back " +
                "to it when further (vanilla: 3).",
                new AcceptableValueRange<float>(2f, 40f));
            // The default of 6 sits below the default FollowDistance of 8, which keeps the
            // described rule that it must not exceed FollowDistance.
            FollowSettle = Bind(c, "5 - DogHouse", "ApproachTo", 6f,
                "Metres. When it has to catch up, it walks until it is this close, " +
                "then stops (must be <= FollowDistance).",
                new AcceptableValueRange<float>(1f, 40f));
            // The default of 16 makes the follower run later than the vanilla 10.
            FollowRunDistance = Bind(c, "5 - DogHouse", "RunDistance", 16f,
                "It runs only when further away than this (vanilla: 10).",
                new AcceptableValueRange<float>(3f, 80f));

            // ---------------------- lox house ---------------------------------
            LoxEnabled = Bind(c, "6 - LoxHouse", "Enabled", true,
                "Damage that tame lox and Asksvin deal to buildings is ignored.");
            LoxSpecies = Bind(c, "6 - LoxHouse", "Species", "Lox,Asksvin",
                "Comma-separated prefab names (contains-match) whose damage to " +
                "buildings is blocked (tame ones only).");
            // When on, the block is widened from the species list above to every tame creature.
            LoxBlockAllTamed = Bind(c, "6 - LoxHouse", "BlockAllTamedAnimals", false,
                "Block building damage from every tame creature, not just the " +
                "species above.");
            // Unlike LogDetails, this entry goes through the helper, so it is admin-only even
            // though it only affects logging.
            LoxLogHits = Bind(c, "6 - LoxHouse", "LogHits", true,
                "Log (once per combination) hits on buildings by tame creatures, " +
                "blocked or not (diagnostic).");

            // ---------------------- hen house ---------------------------------
            HenEnabled = Bind(c, "7 - HenHouse", "Enabled", true,
                "Hens at max population lay infertile overflow eggs, straw " +
                "gives more eggs and faster hatching, hens walk to straw to " +
                "lay. Off = vanilla hens (already flagged eggs stay flagged).");
            // At 0 no overflow eggs are laid; the description ties the count to the hens' check
            // range.
            HenInfertileCap = Bind(c, "7 - HenHouse", "InfertileEggCap", 12,
                "At max population, hens keep laying eggs that never hatch " +
                "until this many infertile eggs are lying around (within the " +
                "hens' check range). 0 = no overflow eggs (vanilla).",
                new AcceptableValueRange<int>(0, 200));
            HenRateMult = Bind(c, "7 - HenHouse", "EggRateMultiplierInStraw", 1.5f,
                "Egg layers (hens, Asksvin) on straw lay this many times as often " +
                "(1.5 = 50% more eggs). Divides the pregnancy time and the love " +
                "points needed.",
                new AcceptableValueRange<float>(1f, 10f));
            // With the defaults of 12 and 1.5, the description gives a layer on straw a cap of 18
            // infertile eggs.
            HenCapMult = Bind(c, "7 - HenHouse", "InfertileCapMultiplierInStraw",
                1.5f,
                "Multiplier on InfertileEggCap for egg layers on straw (the higher " +
                "cap). Only straw raises the cap, warmth never does.",
                new AcceptableValueRange<float>(1f, 10f));
            HenHatchMult = Bind(c, "7 - HenHouse", "HatchSpeedMultiplierInStraw",
                1.5f,
                "Fertile eggs laid on straw hatch this many times faster.",
                new AcceptableValueRange<float>(1f, 10f));

            // ---------------------- hen house: seeking straw ------------------
            HenSeek = Bind(c, "8 - HenHouse seeking straw", "HensWalkToStraw", true,
                "A hen that is about to lay walks to the nearest straw piece (if " +
                "one is within SearchRadius) and lays there.");
            HenSeekRadius = Bind(c, "8 - HenHouse seeking straw", "SearchRadius",
                15f,
                "How far (metres) a hen looks for straw when she is about to lay.",
                new AcceptableValueRange<float>(2f, 50f));
            HenSeekLead = Bind(c, "8 - HenHouse seeking straw",
                "StartWalkingSecondsBeforeLaying", 40f,
                "She starts walking to the straw this many seconds before the egg " +
                "is due.",
                new AcceptableValueRange<float>(5f, 300f));
            // The value 0 is allowed, which by the description means laying is not delayed at all
            // when straw cannot be reached.
            HenSeekMaxWait = Bind(c, "8 - HenHouse seeking straw", "MaxExtraWaitSeconds",
                90f,
                "If she cannot reach straw, laying is delayed at most this long, " +
                "then she lays where she stands.",
                new AcceptableValueRange<float>(0f, 600f));

            // ---------------------- egg layers --------------------------------
            LayerSpecies = Bind(c, "9 - Egg layers", "OtherLayers", "Asksvin",
                "Comma-separated prefab names (contains-match) of egg-laying " +
                "animals besides hens that get the HenHouse treatment " +
                "(sections 7-8): overflow infertile eggs, laying on straw, " +
                "straw/warmth hatch bonuses. The animal needs a Procreation " +
                "whose offspring is an egg item. Empty = hens only.");

            // ---------------------- warmth ------------------------------------
            WarmEnabled = Bind(c, "10 - Warmth", "Enabled", true,
                "Fire bonus: animals standing in a heat area (campfire, hearth, " +
                "...) get the fire multipliers below, and their eggs are flagged " +
                "warm. Stacks with straw up to CombinedMaxMultiplier.");
            // Matching is by contained word, per the description, so young animals whose names
            // include the word are covered too.
            WarmSpecies = Bind(c, "10 - Warmth", "Species", "Asksvin",
                "Comma-separated prefab names (contains-match) that get the fire " +
                "bonus and like to stay warm. Young animals count too if their " +
                "name contains the word.");
            // Each test is one physics query per animal per interval, so a lower value costs more
            // CPU in big pens.
            HeatCheckInterval = Bind(c, "10 - Warmth", "HeatCheckInterval", 6f,
                "Seconds between heat tests per animal (each is a small physics " +
                "query). 5-15 is plenty.",
                new AcceptableValueRange<float>(1f, 60f));
            // At 0 only standing inside a heat area counts; the description notes that eggs use
            // 0.5.
            HeatRadius = Bind(c, "10 - Warmth", "HeatRadius", 0.8f,
                "Metres. How close to a heat area (inside it, plus this) counts " +
                "as warm. Eggs use 0.5 in the game.",
                new AcceptableValueRange<float>(0f, 5f));
            FireRateMult = Bind(c, "10 - Warmth", "EggRateMultiplierNearFire", 1.5f,
                "Warm egg layers lay this many times as often. Multiplies with " +
                "straw, then capped by CombinedMaxMultiplier.",
                new AcceptableValueRange<float>(1f, 10f));
            FireHatchMult = Bind(c, "10 - Warmth", "HatchSpeedMultiplierNearFire",
                1.5f,
                "Fertile eggs laid while the mother was warm hatch this many times " +
                "faster (multiplies with straw, then capped).",
                new AcceptableValueRange<float>(1f, 10f));
            FireGrowMult = Bind(c, "10 - Warmth", "GrowSpeedMultiplierNearFire",
                1.5f,
                "Young warm animals grow up this many times faster (multiplies " +
                "with straw, then capped).",
                new AcceptableValueRange<float>(1f, 10f));
            // With straw and fire both at 1.5, the product 2.25 is held to 2 at this default. Per
            // the description, a single bonus on its own is not capped by this value.
            CombinedMax = Bind(c, "10 - Warmth", "CombinedMaxMultiplier", 2f,
                "Ceiling for straw x fire together on one animal or egg (each " +
                "alone is not capped by this). 2 = never more than double.",
                new AcceptableValueRange<float>(1f, 10f));
            PreferWarmth = Bind(c, "10 - Warmth", "PreferToStayWarm", true,
                "Tame animals of these species that are idle and not warm walk to " +
                "the nearest heat area within WarmthSearchRadius, and hang around " +
                "it. Egg layers about to lay also look for warmth when no straw is " +
                "near (sections 7-8 settings apply).");
            WarmthSearchRadius = Bind(c, "10 - Warmth", "WarmthSearchRadius", 12f,
                "Metres. How far an idle animal looks for a heat area. Keep it " +
                "about pen-sized: a fire on the other side of a wall just makes " +
                "them stand at the wall.",
                new AcceptableValueRange<float>(2f, 50f));

            // ---------------------- climb limit -------------------------------
            ClimbTamed = Bind(c, "11 - Climb limit", "TamedEnabled", true,
                "Tame creatures slide back down slopes steeper than the angle " +
                "below (vanilla: only vertical stops them, so they climb roofs, " +
                "pen walls and each other). Applies live.");
            // The description puts the player slide limit at 38 degrees; at 90, only vertical
            // faces stop a creature, as in vanilla.
            ClimbTamedAngle = Bind(c, "11 - Climb limit", "TamedAngle", 60f,
                "Degrees. Steepest slope a tame creature can walk up. Players " +
                "slide at 38 in vanilla.",
                new AcceptableValueRange<float>(20f, 90f));
            // Because the first match wins, list order matters when one name is contained in
            // another.
            ClimbTamedSteep = Bind(c, "11 - Climb limit", "TamedSteepSpecies",
                "Hare:80,Wolf:70,Asksvin:60",
                "Comma-separated Name:angle (contains-match, first match wins) " +
                "overriding TamedAngle: mountain and Mistlands natives get a " +
                "higher limit. A first guess, tune after testing.");
            ClimbWild = Bind(c, "11 - Climb limit", "WildEnabled", true,
                "Also limit wild creatures (enemies). Changes enemy pathing and " +
                "raid behaviour around bases; switch off to leave wild creatures " +
                "vanilla. Applies live.");
            ClimbWildAngle = Bind(c, "11 - Climb limit", "WildAngle", 60f,
                "Degrees for wild creatures.",
                new AcceptableValueRange<float>(20f, 90f));
            // Same Name:angle format as the tame list but a separate entry, so one species can
            // have different limits when tame and when wild.
            ClimbWildSteep = Bind(c, "11 - Climb limit", "WildSteepSpecies",
                "Hare:80,Seeker:75,Tick:80,Gjall:75,Fenring:75,Ulv:75,Hatchling:75,"
                + "StoneGolem:75,Wolf:70",
                "Comma-separated Name:angle for wild creatures native to steep " +
                "biomes (Mountain, Mistlands). Bosses are never limited.");
            HareJump = Bind(c, "11 - Climb limit", "HareJumpEnabled", true,
                "Hares hop (the game gives them no jump).");
            HareSpecies = Bind(c, "11 - Climb limit", "HareSpecies", "Hare",
                "Comma-separated prefab names (contains-match) that get the jump.");
            HareJumpInterval = Bind(c, "11 - Climb limit", "HareJumpIntervalSeconds",
                3f,
                "Seconds between hops while moving. Guess; tune in the lab.",
                new AcceptableValueRange<float>(0.5f, 30f));
            // Per the description, the game's own force is only raised to this value, so a higher
            // native force is kept.
            HareJumpForce = Bind(c, "11 - Climb limit", "HareJumpForce", 6f,
                "Jump force (the game's own value is raised to at least this). " +
                "Guess; tune in the lab.",
                new AcceptableValueRange<float>(1f, 30f));

            // Settings change from the config UI without a restart: let Core
            // forget what it derived from them.
            Config.SettingChanged += (s, e) => Core.Invalidate();

            // The SettingChanged hook above fires for any entry, LogDetails included, so
            // Core.Invalidate runs on every change. PatchAll then applies every Harmony patch in
            // this assembly under Guid as the owner id. It comes after all Bind calls, so any
            // patched method that runs already finds every entry set.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            // Migration.Migrated counts the settings taken over, and the suffix is appended only
            // when that count is above zero.
            Log.LogInfo("CreatureComforts " + Version + " loaded"
                + (Migration.Migrated > 0
                    ? " (took over " + Migration.Migrated +
                      " settings from the AnimalHousebandry config)"
                    : ""));
        }
    }
}
