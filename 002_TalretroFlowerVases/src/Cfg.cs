/*
 * Declares and binds the plugin's BepInEx settings and the ten built-in bouquet looks. Bind must
 * run once with the plugin's ConfigFile before any ConfigEntry field is read. Nearly every entry
 * is created through B, which hooks it so that Version rises on each change. Looks travel as
 * ten-number rows from PresetTable: LookFor turns a row, or the live sliders, into a Look.
 * Changing LookPreset copies the chosen row into the sliders through ApplyPreset and SetSliders.
 * MakeFlower binds one settings section per flower kind, and Bind collects these into the Flowers
 * array.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Talretro.FlowerVases {
    /// <summary>How the bouquets are made: each preset is a table of all the sliders below.</summary>
    internal static class Cfg {
        /// <summary>Increases whenever a setting changes.</summary>
        public static int Version;
        /// <summary>
        /// Set only while ApplyPreset writes the sliders; any ApplyPreset call that arrives in that
        /// window returns at once instead of writing them again.
        /// </summary>
        static bool _applying;
        /// <summary>
        /// Starting sort value for ConfigurationManagerAttributes. B and the DumpNow binding each
        /// take the current value and then decrement it, so entries get 1000, 999, 998 and so on,
        /// each one lower than the one bound before it.
        /// </summary>
        static int _order = 1000;

        #region Built-in looks

        /// <summary>
        /// These display names are also the stored LookPreset values and the keys PresetTable
        /// switches on, so renaming one also changes the value written to the config file.
        /// </summary>
        public const string Wild = "Wild meadow";
        public const string Neat = "Neat bunch";
        public const string Over = "Overflowing";
        public const string Tall = "Tall and sparse";
        public const string Single = "Single stem";
        /// <summary>
        /// Custom has no row in PresetTable: ApplyPreset ignores it, and LookFor falls back to the
        /// live sliders for it.
        /// </summary>
        public const string Custom = "Custom";

        /// <summary>
        /// Holds the ten built-in looks without Custom. The last five are literals equal to the
        /// Tight to Sparse constants below, so each pair must keep the same text.
        /// </summary>
        public static readonly string[] PresetNames = {
            Wild, Neat, Over, Tall, Single, "Tight bundle", "Loose armful", "Cottage garden",
            "Tall spray", "Sparse wildflowers"
        };

        public const string Tight = "Tight bundle";
        public const string Loose = "Loose armful";
        public const string Cottage = "Cottage garden";
        public const string Spray = "Tall spray";
        public const string Sparse = "Sparse wildflowers";

        /// <summary>
        /// The two allowed values of the MixMode setting.
        /// </summary>
        public const string MixInter = "Interleaved";
        public const string MixGroup = "Grouped by kind";

        /// <summary>
        /// Snapshot of the ten preset columns, filled by LookFor either from a table row or from
        /// the current sliders.
        /// </summary>
        public sealed class Look {
            public int Small, Medium, Large, PerStem;
            public float Spread, Lean, Tilt, Height, HVar, SVar;
            /// <summary>
            /// Picks the stem cap by pot size: 3 or more slots gives Large, exactly 2 gives Medium,
            /// and anything else (1, 0 or negative) gives Small.
            /// </summary>
            public int MaxFor(int slots) { return slots >= 3 ? Large : slots == 2 ? Medium : Small; }
        }

        /// <summary>Numbers of each look: max small, medium, large, stems per item, spread %, lean deg,
        /// random tilt deg, base height m, height variation %, size variation %.</summary>
        public static float[] PresetTable(string name) {
            // Every row has ten numbers in the column order of the summary above, and SetSliders takes them
            // in the same order. The one float literal makes the array a float[]. The whole-number
            // columns are cast back with (int), so they must stay whole. Example: Wild allows up
            // to 6 stems in a small pot, 10 in a medium one and 15 in a large one, one stem per 4
            // items, spread 85 %, lean 28 degrees, and stems 0.45 m tall.
            switch (name) {
                case Wild:   return new[] { 6, 10, 15f, 4, 85, 28, 10, 0.45f, 30, 15 };
                case Neat:   return new[] { 4, 7, 10f, 4, 55, 8, 3, 0.42f, 8, 5 };
                case Over:   return new[] { 8, 14, 22f, 2, 110, 45, 12, 0.32f, 30, 20 };
                case Tall:   return new[] { 3, 5, 7f, 6, 60, 12, 5, 0.75f, 35, 10 };
                // PerStem 200 is the top of the ItemsPerStem range, and the three caps are equal,
                // so pot size does not change the cap for this look.
                case Single: return new[] { 4, 4, 4f, 200, 20, 6, 3, 0.55f, 15, 5 };
                case Tight:  return new[] { 4, 6, 8f, 6, 30, 5, 3, 0.45f, 15, 10 };
                case Loose:  return new[] { 7, 12, 18f, 3, 130, 40, 14, 0.4f, 25, 18 };
                case Cottage:return new[] { 8, 14, 20f, 2, 100, 22, 10, 0.3f, 40, 25 };
                case Spray:  return new[] { 3, 5, 7f, 6, 50, 10, 4, 0.9f, 25, 10 };
                case Sparse: return new[] { 3, 4, 6f, 8, 90, 30, 18, 0.5f, 50, 35 };
                // Custom and any unknown name end up here; both callers treat null as having no
                // built-in row.
                default: return null;
            }
        }

        /// <summary>The numbers of a built-in look; for Custom (or no built-in found) the current settings.</summary>
        public static Look LookFor(string preset) {
            // A null or empty preset skips the lookup, so PresetTable never sees an empty name.
            float[] t = string.IsNullOrEmpty(preset) ? null : PresetTable(preset);
            // With no row, the live slider values are copied, so Bind must already have run or
            // these fields are still null. Example: preset Custom with MaxLarge at 20 gives Large
            // = 20.
            if (t == null) return new Look {
                Small = MaxSmall.Value, Medium = MaxMedium.Value, Large = MaxLarge.Value, PerStem = ItemsPerStem.Value,
                Spread = Spread.Value, Lean = Lean.Value, Tilt = RandomTilt.Value,
                Height = BaseHeight.Value, HVar = HeightVar.Value, SVar = ScaleVar.Value };
            // Example: Tight gives Small 4, Medium 6, Large 8, PerStem 6, Spread 30 and Height
            // 0.45.
            return new Look { Small = (int)t[0], Medium = (int)t[1], Large = (int)t[2], PerStem = (int)t[3], Spread = t[4],
                Lean = t[5], Tilt = t[6], Height = t[7], HVar = t[8], SVar = t[9] };
        }

        #endregion

        #region Settings

        /// <summary>
        /// Binds with the description, an optional range or list limit and the next sort value,
        /// then hooks SettingChanged so that each change raises Version.
        /// </summary>
        static ConfigEntry<T> B<T>(ConfigFile c, string sec, string key, T def, string desc,
            AcceptableValueBase range = null) {
            var e = c.Bind(sec, key, def, new ConfigDescription(desc, range,
                new ConfigurationManagerAttributes { Order = _order-- }));
            // Registered once per entry at bind time. A preset change therefore raises Version for
            // LookPreset itself, for each slider write that fires its event, and once more in
            // ApplyPreset's finally.
            e.SettingChanged += delegate { Version++; };
            return e;
        }

        /// <summary>
        /// These stay null until Bind assigns them.
        /// </summary>
        public static ConfigEntry<bool> Enabled, LogDetails, Preview, DumpNow, PotPanel, ClipMouth, LogModels;
        public static ConfigEntry<string> Preset, MixMode, ExtraPrefabs;
        public static ConfigEntry<int> MaxSmall, MaxMedium, MaxLarge, ItemsPerStem, Seed, PreviewStack, PotPanelX, PotPanelY;
        public static ConfigEntry<bool> OneEach, ShareByStack;
        public static ConfigEntry<bool> SmallPots, MediumPots, LargePots, GreenPots, RedPots;

        /// <summary>
        /// Uses the same slot mapping as Look.MaxFor but reads the live entries. Example: a 2-slot
        /// pot with MaxStemsMediumPot at 10 returns 10.
        /// </summary>
        public static int MaxFor(int slots) {
            return slots >= 3 ? MaxLarge.Value : slots == 2 ? MaxMedium.Value : MaxSmall.Value;
        }

        /// <summary>
        /// Uses the same mapping for the pot-size switches; any count below 2 reads SmallPots.
        /// </summary>
        public static bool SizeEnabled(int slots) {
            return slots >= 3 ? LargePots.Value : slots == 2 ? MediumPots.Value : SmallPots.Value;
        }
        public static ConfigEntry<string> PreviewKinds, DumpFilter, Prefixes;
        public static ConfigEntry<float> ClipRadius;
        public static ConfigEntry<float> HeightVar, ScaleVar;
        public static ConfigEntry<float> UprightRatio, BaseHeight, Spread, MouthRadius, Lean, RandomTilt, GlobalScale;
        public static ConfigEntry<float> Depth, ShowDistance;
        #endregion

        /// <summary>
        /// Bind fills this in the order Thistle, Flax, Fiddlehead, FragrantBundle, Onion, Carrot,
        /// Turnip, Plains Flowers; it is null before Bind.
        /// </summary>
        public static Flower[] Flowers;

        /// <summary>
        /// The order of the bindings fixes both the Order values and the order of Flowers. The
        /// saved LookPreset is not applied here: sliders start from their own saved values, and
        /// only a later change of LookPreset copies a row into them.
        /// </summary>
        public static void Bind(ConfigFile c) {
            Enabled = B(c, "1 - General", "Enabled", true,
                "Show flowers sticking out of the decorative pots when flowers are stored in them. Client-side and graphical only: nothing about the pots or their contents changes.");
            // The allowed list repeats the ten look names plus Custom, so a look that is not
            // listed here cannot be selected even if PresetTable has a row for it.
            Preset = B(c, "1 - General", "LookPreset", Wild,
                "Pick a look. Choosing one sets the sliders below as a starting point; after that you can tweak any slider. 'Custom' changes nothing.",
                new AcceptableValueList<string>(new[] {
                    Wild, Neat, Over, Tall, Single, Tight, Loose, Cottage, Spray, Sparse, Custom }));
            LogDetails = B(c, "1 - General", "LogDetails", true,
                "Write a line to the BepInEx log for every pot that gets a bouquet (its prefab name, size and what is in it). Useful in this early version.");
            LogModels = B(c, "1 - General", "LogModels", true,
                "Write a line to the BepInEx log when a flower model is loaded: which prefab was used, its size and how it was turned upright. Useful in this early version.");

            // The stem-cap columns of every preset row (3 to 22) lie inside this 1 to 40 range.
            MaxSmall = B(c, "2 - Amount", "MaxStemsSmallPot", 6, "Most stems a small pot (1 slot) shows.",
                new AcceptableValueRange<int>(1, 40));
            MaxMedium = B(c, "2 - Amount", "MaxStemsMediumPot", 10, "Most stems a medium pot (2 slots) shows.",
                new AcceptableValueRange<int>(1, 40));
            MaxLarge = B(c, "2 - Amount", "MaxStemsLargePot", 15, "Most stems a large pot (3 slots) shows.",
                new AcceptableValueRange<int>(1, 40));
            // Column four of the presets runs from 2 to 200; the Single stem row uses the top of
            // this range.
            ItemsPerStem = B(c, "2 - Amount", "ItemsPerStem", 4,
                "How many stored flowers make one stem (rounded up, at least one stem per kind). High = a few stems however full the pot is.",
                new AcceptableValueRange<int>(1, 200));
            OneEach = B(c, "2 - Amount", "OneStemPerKindFirst", true,
                "When a pot holds several kinds and there is not room for all of them, every kind still gets at least one stem.");
            ShareByStack = B(c, "2 - Amount", "ShareByStackSize", true,
                "When there is not room for everything, share the stems out by how many of each kind is stored. Off = equal share per kind.");

            MixMode = B(c, "3 - Mix", "MixMode", MixInter,
                "Interleaved: the kinds are mixed through the whole bouquet. Grouped by kind: each kind gets its own side of the pot.",
                new AcceptableValueList<string>(new[] { MixInter, MixGroup }));

            // Spread through ScaleVar include the six float columns that preset rows write. Over's
            // 110 and Loose's 130 use the part of this range above 100 %.
            Spread = B(c, "4 - Shape", "SpreadPercent", 85f,
                "How wide the bouquet spreads at the mouth, in % of the mouth radius.",
                new AcceptableValueRange<float>(0f, 200f));
            MouthRadius = B(c, "4 - Shape", "MouthRadiusPercent", 40f,
                "Where the pot's mouth is, as % of the pot's half width. Lower for pots with a narrow neck, higher for wide ones.",
                new AcceptableValueRange<float>(5f, 100f));
            Lean = B(c, "4 - Shape", "LeanDegrees", 28f,
                "How far the outer stems lean outward, in degrees (the middle stems lean less).",
                new AcceptableValueRange<float>(0f, 80f));
            RandomTilt = B(c, "4 - Shape", "RandomTiltDegrees", 10f,
                "Random extra tilt of every stem in a random direction, in degrees.",
                new AcceptableValueRange<float>(0f, 40f));
            BaseHeight = B(c, "4 - Shape", "StemHeightMeters", 0.45f,
                "How tall a stem is, in metres (the part below the rim is included, see SinkIntoPotMeters).",
                new AcceptableValueRange<float>(0.1f, 1.5f));
            HeightVar = B(c, "4 - Shape", "HeightVariationPercent", 30f,
                "Random difference in height between stems, in %.",
                new AcceptableValueRange<float>(0f, 80f));
            GlobalScale = B(c, "4 - Shape", "SizePercent", 100f,
                "Size of all flowers together, in %. Each flower kind also has its own size below.",
                new AcceptableValueRange<float>(20f, 300f));
            ScaleVar = B(c, "4 - Shape", "SizeVariationPercent", 15f,
                "Random difference in size between stems, in %.",
                new AcceptableValueRange<float>(0f, 60f));
            Depth = B(c, "4 - Shape", "SinkIntoPotMeters", 0.08f,
                "How far below the rim the stems start, in metres.",
                new AcceptableValueRange<float>(0f, 0.5f));
            ClipMouth = B(c, "4 - Shape", "ClipToMouth", true,
                "Squeeze every part of a stem that is below the pot's rim back inside the pot's mouth, so stems never poke out through the side of the pot. Above the rim nothing is changed. Needs flowers with a readable mesh.");
            ClipRadius = B(c, "4 - Shape", "ClipRadiusPercent", 100f,
                "How wide the pot's mouth is for ClipToMouth, in % of the mouth radius (MouthRadiusPercent). Lower = tighter, higher = lets stems out further.",
                new AcceptableValueRange<float>(30f, 200f));
            Seed = B(c, "4 - Shape", "SeedOffset", 0,
                "Re-rolls the arrangement. Each pot keeps its own look (from its position) for a given value.",
                new AcceptableValueRange<int>(0, 999));

            // Each option row holds a display name, a prefab name and a child object name (empty
            // means the whole model). The first row of each flower also supplies the defaults for
            // Custom.
            var list = new List<Flower>();
            // Flax's options are two growth stages of the same sapling told apart by child object,
            // then the two pickable plants, then the item.
            string[][] taller = { new[] { "Grown plant (blooming)", "sapling_flax", "healthy_grown" },
                new[] { "Young plant", "sapling_flax", "healthy" },
                new[] { "Ripe plant", "Pickable_Flax", "" }, new[] { "Wild plant", "Pickable_Flax_Wild", "" },
                new[] { "Item (bundle)", "Flax", "" } };
            list.Add(MakeFlower(c, "Thistle", "Thistle", "Thistle", true, false,
                new[] { new[] { "Item model", "Thistle", "" }, new[] { "Plant model", "Pickable_Thistle", "" } }, "Item model", -1f, false));
            list.Add(MakeFlower(c, "Flax", "Flax", "Flax", true, false,
                taller, "Grown plant (blooming)", -1f, false, true));
            list.Add(MakeFlower(c, "Fiddlehead", "Fiddlehead", "Fiddleheadfern", false, false,
                new[] { new[] { "Tall frond", "FernFiddleHeadAshlands", "" }, new[] { "Plant (pickable)", "Pickable_Fiddlehead", "" },
                    new[] { "Item model", "Fiddleheadfern", "" } }, "Tall frond", -1f, false));
            list.Add(MakeFlower(c, "FragrantBundle", "Fragrant Bundle", "FragrantBundle", false, false,
                new[] { new[] { "Item model", "FragrantBundle", "" } }, "Item model", -1f, false));
            // Each row holds a name (also the stored item prefab), a section label, the sapling
            // prefab, the pickable prefab, and the child object for the pickable option. Only
            // Onion names such a child.
            string[][] root = { new[] { "Onion", "Onion Flowers", "sapling_seedonion", "Pickable_SeedOnion", "healthy_grown" },
                new[] { "Carrot", "Carrot Flowers", "sapling_seedcarrot", "Pickable_SeedCarrot", "" },
                new[] { "Turnip", "Turnip Flowers", "sapling_seedturnip", "Pickable_SeedTurnip", "" } };
            foreach (var r in root) {
                // Keys come out as for example "OnionFlowers". AutoUpright is off by default for
                // these three, and the sapling prefab serves three of the options, told apart by
                // child object.
                list.Add(MakeFlower(c, r[0] + "Flowers", r[1], r[0], true, false,
                    new[] { new[] { "Ready to pick", r[3], r[4] }, new[] { "Grown flowers", r[2], "healthy_grown" },
                        new[] { "Young plant", r[2], "healthy" }, new[] { "Plant with root", r[2], "" } }, "Ready to pick", -1f, false, false));
            }
            // Plains Flowers counts stored Dandelion items and takes its model from the heath
            // ground-cover name.
            list.Add(MakeFlower(c, "PlainsFlowers", "Plains Flowers", "Dandelion", true, false,
                new[] { new[] { "Plains heath flowers", "instanced_heathflowers", "" } }, "Plains heath flowers", -1f, false));
            // The flower sections are bound here, between Shape and Pots, so they take sort values
            // from the middle of the sequence.
            Flowers = list.ToArray();

            SmallPots = B(c, "6 - Pots", "SmallPots", true, "Show flowers in small pots (1 slot).");
            MediumPots = B(c, "6 - Pots", "MediumPots", true, "Show flowers in medium pots (2 slots).");
            LargePots = B(c, "6 - Pots", "LargePots", true, "Show flowers in large pots (3 slots).");
            GreenPots = B(c, "6 - Pots", "GreenPots", true, "Show flowers in the green pots.");
            RedPots = B(c, "6 - Pots", "RedPots", true, "Show flowers in the red pots (a pot whose prefab name contains 'red').");
            Prefixes = B(c, "6 - Pots", "PotPrefabPrefixes", "piece_pot",
                "Comma-separated beginnings of the prefab names that count as pots. Changes need a world reload.");
            ExtraPrefabs = B(c, "6 - Pots", "ExtraPotPrefabs", "",
                "Comma-separated exact prefab names of other containers that should get flowers too (must hold items). Changes need a world reload.");
            ShowDistance = B(c, "7 - Extras", "ShowWithinMeters", 40f,
                "Only pots within this distance of you show their flowers (0 = always).",
                new AcceptableValueRange<float>(0f, 200f));
            PotPanel = B(c, "7 - Extras", "ShowPotPanel", true,
                "Show the flower options (look, mix, model and colour per stack) in a pot's inventory window. What you choose there is saved with the pot.");
            PotPanelX = B(c, "7 - Extras", "PotPanelOffsetX", 0, "Move the pot window options sideways (pixels).",
                new AcceptableValueRange<int>(-600, 600));
            PotPanelY = B(c, "7 - Extras", "PotPanelOffsetY", 0, "Move the pot window options up (+) or down (-) (pixels).",
                new AcceptableValueRange<int>(-600, 600));
            Preview = B(c, "7 - Extras", "PreviewInEmptyPots", false,
                "Debug: put a sample bouquet in every EMPTY pot nearby, so you can tune the look without filling pots first.");
            PreviewKinds = B(c, "7 - Extras", "PreviewKinds", "Plains Flowers,Thistle,Flax",
                "Which flowers the preview shows (flower names as in the sections below, comma-separated).");
            PreviewStack = B(c, "7 - Extras", "PreviewItemsPerKind", 12, "How many of each kind the preview pretends to hold.",
                new AcceptableValueRange<int>(1, 200));

            UprightRatio = B(c, "8 - Debug", "UprightLongerThan", 1f,
                "AutoUpright only turns a model onto its end when its longest side is this many times longer than its height as the game made it. 1.0 = always turn the long side up (as 0.0.1 did); higher = leave squat models as the game made them. Applies to models loaded after the change.",
                new AcceptableValueRange<float>(1f, 4f));
            DumpFilter = B(c, "8 - Debug", "PrefabListFilter",
                "flax,dandelion,thistle,flower,bloom,fern,fiddle,fragrant,pickable_,sapling,bush,shrub,vines,heath,lavender,puff,mushroom,reed,cattail",
                "Comma-separated name parts; the prefab list file describes every game prefab whose name contains one of them.");
            // Bound directly rather than through B, so switching it does not raise Version; it
            // still takes the next sort value.
            DumpNow = c.Bind("8 - Debug", "WritePrefabList", false, new ConfigDescription(
                "Switch on to write BepInEx/FlowerVases-prefabs.txt (what the matching game prefabs are made of) and FlowerVases-all-prefab-names.txt (every prefab name). Turns itself off again. Needs a world to be loaded.",
                null, new ConfigurationManagerAttributes { Order = _order-- }));
            // Resets itself before running the dump. Writing false fires SettingChanged again, but
            // that nested call sees false and does nothing, so Dump.Run runs once for each
            // switch-on.
            DumpNow.SettingChanged += delegate { if (DumpNow.Value) { DumpNow.Value = false; Dump.Run(); } };

            // Hooked last, after every slider exists, so ApplyPreset never writes to an unbound
            // entry. The Version handler that B added to Preset earlier runs as well.
            Preset.SettingChanged += delegate { ApplyPreset(Preset.Value); };
        }

        /// <summary>
        /// Binds one "5 - label" section of per-kind settings and returns them as a Flower. opts
        /// needs at least one row, because opts[0] gives the defaults for ModelPrefabs and
        /// OnlyChildObject. In every call here, defChoice is one of the option names.
        /// </summary>
        static Flower MakeFlower(ConfigFile c, string key, string label, string items, bool on, bool unusedSplit,
            string[][] opts, string defChoice, float hue, bool split, bool autoUp = true) {
            // Labels must be unique, because the section name comes from the label and every
            // flower binds the same keys inside its section.
            string s = "5 - " + label;
            var f = new Flower { Key = key, Label = label, Options = opts };
            f.Enabled = B(c, s, "Enabled", on, "Show " + label + " in the pots.");
            f.Items = B(c, s, "ItemNames", items, "Comma-separated prefab names of the stored items that count as " + label + ".");
            var names = new List<string>();
            foreach (var o in opts) names.Add(o[0]);
            // The Custom entry always comes last, after the option names in their given order.
            names.Add("Custom (use the names below)");
            f.Choice = B(c, s, "Model", defChoice,
                "Which model " + label + " uses. Pick 'Custom' to use the prefab names typed in ModelPrefabs / OnlyChildObject below.",
                new AcceptableValueList<string>(names.ToArray()));
            f.Models = B(c, s, "ModelPrefabs", opts[0][1],
                "Only used when Model is Custom: comma-separated prefab names (game prefabs, items, or ground cover names) to take the model from; the first one that exists is used.");
            f.OnlyChild = B(c, s, "OnlyChildObject", opts[0][2],
                "Only used when Model is Custom: use only the part of the model prefab with this object name, even if the game keeps it switched off (for example 'healthy_grown' on sapling_flax). Empty = the whole visible model.");
            f.Scale = B(c, s, "SizePercent", 100f,
                "Size of " + label + " compared with the other flowers, in %.",
                new AcceptableValueRange<float>(20f, 400f));
            f.HeightOffset = B(c, s, "HeightOffsetMeters", 0f,
                "Moves " + label + " up or down in the pot, in metres.",
                new AcceptableValueRange<float>(-0.5f, 0.5f));
            f.StalkLen = B(c, s, "StalkLengthPercent", 100f,
                "Makes the stalk part of " + label + " longer (or shorter) without making the blooms and leaf tips bigger: only the lower part of the model is stretched, the upper part is moved up. 100 = unchanged. Needs a readable mesh.",
                new AcceptableValueRange<float>(50f, 400f));
            f.StalkZone = B(c, s, "StalkPartPercent", 50f,
                "How much of the model's height, from the bottom, counts as the stalk that StalkLengthPercent stretches.",
                new AcceptableValueRange<float>(10f, 90f));
            f.AutoUpright = B(c, s, "AutoUpright", autoUp,
                "Turn the model so its longest side points up (item models lie on the side). Off = use the model as it is. Applies to models loaded after the change.");
            f.Sway = B(c, s, "SwayPercent", 0f,
                "How much the plant sways in the wind: 100 = as in the game, 0 = stands still. Works by scaling the wind numbers of the plant's shader on a copy of its material (the log lists the numbers). Applies to models loaded after the change.",
                new AcceptableValueRange<float>(0f, 200f));
            f.Push = B(c, s, "PlayerPush", false,
                "On = the plant is pushed away when you walk close (the game's normal grass behaviour, where the shader has it). Off = it stays put. Applies to models loaded after the change.");
            f.NearFade = B(c, s, "NearCameraFade", true,
                "On = the game's normal behaviour of fading/culling plants very close to the camera, where the shader has it. Off = tries to stop that (for plants that look strange up close). Applies to models loaded after the change.");
            f.Bloom = B(c, s, "BloomSizePercent", 100f,
                "Makes the blooms bigger or smaller: the small parts of the model whose colour is not green (blue flax flowers, yellow dandelion heads) are scaled around their own centre. 100 = unchanged. Needs a readable mesh and texture. Applies to models loaded after the change.",
                new AcceptableValueRange<float>(30f, 500f));
            // Every call in Bind passes -1 here, so by default the game's colours are kept.
            f.Hue = B(c, s, "BloomHueDegrees", hue,
                "Recolors the blooms (the non-green parts of the texture): the hue is set to this value in degrees, keeping brightness. 0 = red, 55 = yellow, 120 = green, 220 = blue, 290 = purple. -1 = keep the game's colour. Works on a copy of the texture. Applies to models loaded after the change.",
                new AcceptableValueRange<float>(-1f, 360f));
            // Every call in Bind passes false here, so splitting starts switched off for all
            // kinds.
            f.Split = B(c, s, "SplitIntoStalks", split,
                "For models that are a whole plant with several flower stalks (the dandelion item): cut the model into its separate parts and use one flower stalk per stem, turned to point up. Off = the whole model per stem. Applies to models loaded after the change.");
            f.ExtraPitch = B(c, s, "ExtraTurnDegrees", 0f,
                "Extra turn about the base, in degrees. 180 flips a model that came out upside down.",
                new AcceptableValueRange<float>(-180f, 180f));
            f.Keep = B(c, s, "KeepPercent", 100f,
                "Cut the model after turning it upright: 100 = whole model; 40 = only the upper 40 % (for example the flower head without its long leaves); -40 = only the lower 40 %. Needs a readable mesh. Applies to models loaded after the change.",
                new AcceptableValueRange<float>(-100f, 100f));
            return f;
        }

        /// <summary>
        /// Runs from LookPreset's SettingChanged. It returns at once for Custom, for a name with no
        /// row, or while a preset is already being applied. Version is raised in the finally block,
        /// so it rises even if a slider write throws.
        /// </summary>
        static void ApplyPreset(string name) {
            if (_applying || name == Custom) return;
            var t = PresetTable(name);
            if (t == null) return;
            _applying = true;
            try {
                // The four count columns are cast back to int. Example: Neat writes 4, 7, 10, 4,
                // then 55, 8, 3, 0.42, 8, 5.
                SetSliders((int)t[0], (int)t[1], (int)t[2], (int)t[3], t[4], t[5], t[6], t[7], t[8], t[9]);
            } finally { _applying = false; Version++; }
        }

        /// <summary>
        /// Writes the ten sliders in table-column order, and each write goes through that entry's
        /// SettingChanged handler. GlobalScale, MouthRadius, Depth and the clip settings are left
        /// alone, so they keep their values whichever look is picked.
        /// </summary>
        static void SetSliders(int small, int medium, int large, int perStem, float spread, float lean, float tilt,
            float height, float hvar, float svar) {
            MaxSmall.Value = small; MaxMedium.Value = medium; MaxLarge.Value = large; ItemsPerStem.Value = perStem;
            Spread.Value = spread; Lean.Value = lean; RandomTilt.Value = tilt;
            BaseHeight.Value = height; HeightVar.Value = hvar; ScaleVar.Value = svar;
        }
    }
}
