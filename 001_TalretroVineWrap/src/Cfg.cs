/*
 * Declares every setting of the vine-wrapping mod as a BepInEx ConfigEntry and registers them all
 * in one pass. The static fields are null until Bind is called with the plugin's ConfigFile, so
 * Bind must run before any other code reads a field's Value; Bind assigns every field declared
 * here. Most entries go through Adm, which wraps the description, an optional allowed range and a
 * configuration-manager tag marking the entry admin-only. The debug entries near the end are bound
 * directly, without that tag. The section and key strings passed to Bind, not the field names,
 * identify a value in the config file.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Talretro.VineWrap
{
    /// <summary>
    /// Static holder with no instances; other code reads a setting as Cfg.Name.Value after Bind has
    /// run.
    /// </summary>
    internal static class Cfg
    {
        // 1 - General
        public static ConfigEntry<bool> Enabled, SpawnWraps, SurfaceCheck;
        /// <summary>
        /// MinSurface is a fraction limited to 0.1–1. SurfaceTolerance is in metres, limited to
        /// 0.02–0.5. Both are bound under "1 - General".
        /// </summary>
        public static ConfigEntry<float> MinSurface, SurfaceTolerance;
        /// <summary>
        /// AlignToEdge is declared with the general settings but bound under "3 - Seam tuning". The
        /// file section comes only from the string given in Bind, not from where a field sits in
        /// this list.
        /// </summary>
        public static ConfigEntry<bool> AlignToEdge;
        /// <summary>
        /// Deterministic is a plain bool defaulting to on. Its description ties it to the Classic
        /// growth mode, which is not the default of Growth.
        /// </summary>
        public static ConfigEntry<bool> Deterministic;

        // 0 - Character
        public static ConfigEntry<Character> CharacterPick;

        // 0 - Look
        public static ConfigEntry<float> Fluff, Reach, Variety, Runs, Patchiness, Narrowing, Crowding, WrapAmount;

        // 2 - Wrap policy
        public static ConfigEntry<string> Plants, PieceAllow, PieceDeny, SizeExempt, RoofList;
        /// <summary>
        /// Both accept 0.1 to 4 metres. The defaults are 0.8 for MaxMidEdge and 2.5 for
        /// RoofMaxMidEdge.
        /// </summary>
        public static ConfigEntry<float> MaxMidEdge, RoofMaxMidEdge;
        /// <summary>
        /// Holds a WrapDir value. The default ORs Sideways and Over together, so one entry carries
        /// several directions at once.
        /// </summary>
        public static ConfigEntry<WrapDir> Directions;
        /// <summary>
        /// UnderAngle takes 0–80 degrees; MinTurn and MaxTurn each take 0–180. Each range is
        /// clamped on its own, so nothing here keeps MinTurn at or below MaxTurn.
        /// </summary>
        public static ConfigEntry<float> UnderAngle, MinTurn, MaxTurn;
        /// <summary>
        /// Bool entry, default off, bound in "2 - Wrap policy".
        /// </summary>
        public static ConfigEntry<bool> RequireSamePiece;

        // 3 - Seam tuning
        public static ConfigEntry<WrapStyle> Style, ThickStyle;
        /// <summary>
        /// Stored under the key "SeamMethod", so the config file shows that name rather than
        /// Method.
        /// </summary>
        public static ConfigEntry<SeamMethod> Method;
        /// <summary>
        /// SeamOverlap, SurfaceLift and ScaleShift are offsets in metres and accept negatives, with
        /// lower bounds of −0.5, −0.3 and −0.5. ScaleBoost is a factor in 0.5–2, and 1 means
        /// unscaled. ScaleShift is stored under the key "HingeScaleShift".
        /// </summary>
        public static ConfigEntry<float> SeamOverlap, SurfaceLift, ScaleBoost, ScaleShift;
        /// <summary>
        /// MitreTurn is a fraction 0–1 of the bend, default 0.5. MitreLift and MitreSlide are
        /// metres and may be negative, down to −0.3 and −1.
        /// </summary>
        public static ConfigEntry<float> MitreTurn, MitreLift, MitreSlide;
        /// <summary>
        /// MixShare is a percentage 0–100 with default 30, not a 0–1 fraction like MitreTurn. Code
        /// reading it must divide by 100 itself if it needs a fraction.
        /// </summary>
        public static ConfigEntry<float> MixShare;
        /// <summary>
        /// Range 0.2–4 metres. The default of 0.8 equals MaxMidEdge's default.
        /// </summary>
        public static ConfigEntry<float> CornerMinEdge;
        /// <summary>
        /// Bool entry, default on.
        /// </summary>
        public static ConfigEntry<bool> SlideAlongEdge;
        /// <summary>
        /// Range 0–1.5 metres, default 0.35. Its description treats 0 as switching the guard off.
        /// </summary>
        public static ConfigEntry<float> CoverRadius;

        // 4 - Width fit
        public static ConfigEntry<WidthFit> Fit;
        /// <summary>
        /// WidthMargin may be negative, down to −0.2 metres. MinWidthScale is limited to 0.05–1, so
        /// it can never be zero. MinRun takes 0.1–2 metres.
        /// </summary>
        public static ConfigEntry<float> WidthMargin, MinWidthScale, MinRun;

        // 5 - Debug and tools
        public static ConfigEntry<float> RecheckSeconds, ShowSeconds;
        /// <summary>
        /// Defaults to KeyCode.None, meaning no key is assigned.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> FlatKey;
        /// <summary>
        /// Both default to on. Both are bound with a plain string description, so they have no
        /// range and no admin tag.
        /// </summary>
        public static ConfigEntry<bool> LogProbes, ShowProbes;

        // 6 - Age
        public static ConfigEntry<float> AgeDays, AgedCrowding, AgedMinSurface, AgedMinRun,
            AgedMaxMidEdge, PretendAgeDays, AgeSpeed;
        /// <summary>
        /// Enum entry defaulting to TwoStage.
        /// </summary>
        public static ConfigEntry<AgeCurve> Curve;
        /// <summary>
        /// AgeFastShare is a fraction 0–1, default 0.4. AgeSlowDays takes 0–3650 in-game days,
        /// default 180.
        /// </summary>
        public static ConfigEntry<float> AgeFastShare, AgeSlowDays;
        /// <summary>
        /// Bool entry, default on.
        /// </summary>
        public static ConfigEntry<bool> LineageAge;

        // 7 - Random growth
        public static ConfigEntry<GrowthMode> Growth;
        /// <summary>
        /// Both are fractions limited to 0–1, defaulting to 0.35 and 0.5.
        /// </summary>
        public static ConfigEntry<float> RandomBaseChance, GapErode;

        // 8 - Drape and lead vines
        public static ConfigEntry<bool> DrapeEnabled, DrapeUnder, DrapeHang, LeadEnabled, CapsEnabled;
        /// <summary>
        /// The upper bounds of DrapeChance and LeadChance come from GrowthPolicy constants, so
        /// changing those constants also changes what the config accepts. HangTaper is limited to
        /// 0–0.5. Both age bonuses are limited to 0–3.
        /// </summary>
        public static ConfigEntry<float> DrapeChance, LeadChance, HangTaper, DrapeAgeBonus, LeadAgeBonus;
        /// <summary>
        /// Integer entries whose upper bounds are GrowthPolicy.MaxDrapeLength and
        /// GrowthPolicy.MaxLeadSteps. Each range is built inline, because R only makes float
        /// ranges.
        /// </summary>
        public static ConfigEntry<int> DrapeLength, LeadSteps;

        // 9 - Caps (also written to the log when a limit stops growth)
        public static ConfigEntry<int> MaxCellsPerPiece, MaxCellsPerArea, MaxLoadedCells;
        /// <summary>
        /// AreaRadius takes 2–32 metres, default 8. The three integer caps above it accept 0, which
        /// their descriptions define as no cap.
        /// </summary>
        public static ConfigEntry<float> AreaRadius;

        // 0 - Character sliders
        public static ConfigEntry<float> Thickness, Drape, Spread;

        // 10 - Roofs and old tips (0.9.1)
        public static ConfigEntry<float> RoofTilt, TipRelief;
        /// <summary>
        /// RoofEdgeSearch defaults to off and ReliefOn to on. ReliefOn is stored under the key
        /// "TipReliefEnabled".
        /// </summary>
        public static ConfigEntry<bool> RoofEdgeSearch, ReliefOn;

        // 5 - Debug and tools (periodic stats line)
        public static ConfigEntry<float> StatsMinutes;

        // Admin-only tag for the configuration manager.
        private static ConfigurationManagerAttributes AdminTag() =>
            new ConfigurationManagerAttributes { IsAdminOnly = true };

        // Bind with the admin-only tag.
        private static ConfigEntry<T> Adm<T>(ConfigFile c, string s, string k, T v, string d,
            AcceptableValueBase av = null) =>
            c.Bind(s, k, v, new ConfigDescription(d, av, AdminTag()));

        /// <summary>
        /// Shorthand for a float range, with the minimum first and the maximum second. BepInEx
        /// clamps an entry's value into its range. For example, Fluff set to 150 in the file reads
        /// back as 100, and −5 reads back as 0.
        /// </summary>
        private static AcceptableValueRange<float> R(float a, float b) =>
            new AcceptableValueRange<float>(a, b);

        /// <summary>
        /// Registers each setting with the file. When the file already holds a value for a section
        /// and key, BepInEx loads that value instead of the default, so a default only applies to a
        /// key not yet present. Renaming a key string therefore leaves the old value behind, and
        /// the new key starts at its default. As a worked case, Adm(c, "0 - Look", "Fluff", 50f,
        /// text, R(0, 100)) becomes c.Bind("0 - Look", "Fluff", 50f, new ConfigDescription(text,
        /// range, tag)). Here the tag is a fresh attributes object with IsAdminOnly set to true.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // Stored under the key "Character", default OvergrownMax. An enum entry has no range,
            // so any member of Character is accepted.
            CharacterPick = Adm(c, "0 - Character", "Character", Character.OvergrownMax,
                "Growth character, on top of Style. Custom = the sliders in '0 - Look' and " +
                "the drape/lead values in section 8, exactly as set (the 0.8.x behaviour " +
                "plus drape and lead vines). Tidy = about the 0.8.x look, no drape, no lead " +
                "vines. Overgrown = thick and dense, spreads wide. Curtain = drapes down from " +
                "edges and overhangs. Creeper = long thin sideways runs. Ruin = an uneven mix " +
                "with bare patches. OvergrownRoofline / OvergrownStretch / OvergrownCreep = " +
                "Overgrown plus the roof fix / full-width stretching / long leads and tip " +
                "relief. OvergrownMax (default since 0.9.2) = all of those at once. Any " +
                "choice except Custom replaces the '0 - Look' sliders Fluff, Reach, Variety, " +
                "Runs, Patchiness, Narrowing, Crowding and WrapAmount.");

            // Thickness, Drape and Spread are all 0–100 sliders defaulting to the midpoint 50.
            // Spread is stored under the key "SpreadDistance".
            Thickness = Adm(c, "0 - Character", "Thickness", 50f,
                "Slider 0-100, 50 = the character as designed. Higher = fuller wraps that " +
                "stand off more, reach further, overlap more, stay wider and leave fewer " +
                "gaps.", R(0, 100));
            Drape = Adm(c, "0 - Character", "Drape", 50f,
                "Slider 0-100, 50 = the character as designed. How often and how far vines " +
                "drape down over overhangs and hang below edges. 0 = no drape.", R(0, 100));
            Spread = Adm(c, "0 - Character", "SpreadDistance", 50f,
                "Slider 0-100, 50 = the character as designed. How often a sideways run " +
                "becomes a lead vine and how far it pushes past the game's own width limit. " +
                "0 = no lead vines.", R(0, 100));
            // Stored under "GrowthMode" in section "0 - Character", even though its field is
            // declared with the random-growth settings. The default is Random.
            Growth = Adm(c, "0 - Character", "GrowthMode", GrowthMode.Random,
                "Random (default): each recheck of a refused edge is a fresh roll, and the " +
                "chance and reach rise with the vine's age; looks stay tied to the spot, so " +
                "a grown cell keeps its look. Classic = 0.8.x (the Deterministic switch in " +
                "section 1 decides).");

            // Style and ThickStyle share the WrapStyle type but default differently, to Natural
            // and Corners. Both are bound in "0 - Look".
            Style = Adm(c, "0 - Look", "Style", WrapStyle.Natural,
                "How the vine turns a corner. Natural = folded round the edge (Hinge). " +
                "Corners = a chamfered Mitre cell on thick pieces (stone, marble), folded " +
                "Hinge on slim beams. Mixed = mostly Hinge, with MixShare % of the wraps " +
                "using the other methods for variety. Custom = the SeamMethod in section 3.");
            // All eight Look sliders take 0–100, but their defaults differ: Fluff, Reach and Runs
            // use 50, Variety 60, Patchiness 20, Narrowing 40, Crowding 60 and WrapAmount 100.
            Fluff = Adm(c, "0 - Look", "Fluff", 50f,
                "Slider 0-100, used when Character = Custom (a preset replaces it). How far " +
                "the wrap stands off the surface. 0 = pressed flat against it, 50 = as in " +
                "0.4.0, 100 = a fuller, bushier look.", R(0, 100));
            Reach = Adm(c, "0 - Look", "Reach", 50f,
                "Slider 0-100, used when Character = Custom (a preset replaces it). How far " +
                "the wrap spreads across the side face. 0 = stops short of the far end, " +
                "50 = as in 0.4.0, 100 = spills over the far edge. Does not change Mitre " +
                "cells.", R(0, 100));
            Variety = Adm(c, "0 - Look", "Variety", 60f,
                "Slider 0-100, used when Character = Custom (a preset replaces it). How much " +
                "each cell differs from the next: size (+-30 % at 100), reach (+-0.3 m), a " +
                "small stand-off change (always toward the surface) and a twist of up to 20 " +
                "degrees. The same spot always gets the same look. 0 = every wrap identical.",
                R(0, 100));
            Runs = Adm(c, "0 - Look", "Runs", 50f,
                "Slider 0-100, used when Character = Custom (a preset replaces it). Thick " +
                "and thin runs: all the wraps round one piece (a beam, a post) share a size " +
                "and reach, and different pieces differ: some runs lean, some heavy. " +
                "0 = every run the same.", R(0, 100));
            Patchiness = Adm(c, "0 - Look", "Patchiness", 20f,
                "Slider 0-100, used when Character = Custom (a preset replaces it). Bare " +
                "gaps: the world is split into 2 m patches and a share of them stays " +
                "unwrapped (at 100, half of them). Gaps are decided per patch, so the same " +
                "place is always bare. 0 = no gaps.", R(0, 100));
            // ThickStyle is bound between Patchiness and Narrowing. The order of Bind calls
            // decides the order entries are written to a new file, not the order of the field
            // declarations.
            ThickStyle = Adm(c, "0 - Look", "ThickStyle", WrapStyle.Corners,
                "Style for thick pieces (stone and marble walls, middle edge at least " +
                "CornerMinEdge). Beams and posts use Style. Corners = Mitre chamfer, " +
                "Natural = folded Hinge, Mixed = a mix.");
            Narrowing = Adm(c, "0 - Look", "Narrowing", 40f,
                "Slider 0-100, used when Character = Custom (a preset replaces it). Cells " +
                "the game grows after a wrap on a slim piece: 0 = full width again (spreads " +
                "widest, can stick out), 100 = keep the wrap's narrow width (tidy, spreads " +
                "least).", R(0, 100));
            Crowding = Adm(c, "0 - Look", "Crowding", 60f,
                "Slider 0-100, used when Character = Custom (a preset replaces it). How " +
                "close to other vines a wrap may grow. 0 = the game's own rule (any overlap " +
                "with another vine blocks it), 100 = other vines never block a wrap (they " +
                "overlap and thicken). Pieces always block.", R(0, 100));
            WrapAmount = Adm(c, "0 - Look", "WrapAmount", 100f,
                "Slider 0-100, used when Character = Custom (a preset replaces it). Share of " +
                "the wrappable edges that are wrapped. Decided per spot, not by chance: the " +
                "same edge always gets the same answer. 100 = every one.", R(0, 100));

            // Enabled and SpawnWraps both default to on and sit in "1 - General" together with
            // SurfaceCheck, MinSurface, Deterministic and SurfaceTolerance.
            Enabled = Adm(c, "1 - General", "Enabled", true,
                "Master switch for the whole mod (probe and wrap).");
            SpawnWraps = Adm(c, "1 - General", "SpawnWraps", true,
                "On: a vine that reaches the edge of an allowed piece grows a cell onto the side " +
                "face. Off: only probe, log and draw.");
            SurfaceCheck = Adm(c, "1 - General", "SurfaceCheck", true,
                "On (default): a wrap only grows where a real surface is under the new cell (9 " +
                "sample rays; the centre and MinSurface of them must hit a piece at the right " +
                "depth and angle). Off: no check, cells can end up in the air; for experiments " +
                "only.");
            MinSurface = Adm(c, "1 - General", "MinSurface", 0.55f,
                "Share of the 9 surface samples that must hit (the centre one always must). " +
                "Higher = stricter.", R(0.1f, 1f));
            // Per its own description, this switch only matters when Growth is Classic. Its
            // default of true applies regardless of Growth.
            Deterministic = Adm(c, "1 - General", "Deterministic", true,
                "GrowthMode Classic only. On (default, as 0.5.0-0.7.0): every choice is a " +
                "stable hash of the spot, so the same edge always gets the same answer and the " +
                "same look, and a wrappable edge wraps at its next growth check. Off (as 0.4.0): " +
                "WrapAmount, the Mixed style and each cell's looks (size, reach, stand-off, " +
                "twist) are rolled again at every growth check, and the vine's own growth " +
                "chance is rolled before a wrap, so wraps come at the normal growth pace. " +
                "Patchiness gaps and Runs stay tied to the place in both modes.");
            SurfaceTolerance = Adm(c, "1 - General", "SurfaceTolerance", 0.2f,
                "How far, in metres, a sample's hit may be from the expected surface depth " +
                "and still count.", R(0.02f, 0.5f));

            // Plants holds one comma-separated string, default "VineGreen,VineAsh". A string entry
            // has no range, so any text is accepted, including empty.
            Plants = Adm(c, "2 - Wrap policy", "Plants", "VineGreen,VineAsh",
                "Which vines wrap: comma separated parts of the vine prefab name (VineGreen = " +
                "Ivy, VineAsh = Ashvine). Empty = all.");
            MaxMidEdge = Adm(c, "2 - Wrap policy", "MaxMidEdge", 0.8f,
                "Only pieces whose middle edge is at most this many metres are wrapped (a " +
                "beam is 0.3-0.7). Wider walls and floors keep flat vines.", R(0.1f, 4f));
            // Stored under the key "SizeExemptList", default "stone,blackmarble".
            SizeExempt = Adm(c, "2 - Wrap policy", "SizeExemptList", "stone,blackmarble",
                "Pieces whose name contains one of these comma separated parts are wrapped " +
                "whatever their size, so the corners of stone and marble walls get vines too. " +
                "Flat wall faces stay flat either way; this only affects where a vine reaches " +
                "an edge.");
            // RoofList defaults to "roof". Its description treats an empty string as no roof rule.
            RoofList = Adm(c, "2 - Wrap policy", "RoofList", "roof",
                "Pieces whose name contains one of these comma separated parts count as roofs: " +
                "they may be wrapped up to RoofMaxMidEdge wide, so a vine can turn over a roof " +
                "edge or ridge onto the next roof piece and blend in. Empty = no roof rule.");
            RoofMaxMidEdge = Adm(c, "2 - Wrap policy", "RoofMaxMidEdge", 2.5f,
                "Largest middle edge in metres for RoofList pieces (a 2 m roof panel has 2.0). " +
                "The surface check still applies.", R(0.1f, 4f));
            // PieceAllow and PieceDeny use the keys "PieceAllowList" and "PieceDenyList" and both
            // default to empty strings.
            PieceAllow = Adm(c, "2 - Wrap policy", "PieceAllowList", "",
                "Only wrap pieces whose name contains one of these comma separated parts " +
                "(e.g. beam,pole). Empty = any piece that passes the size rule.");
            PieceDeny = Adm(c, "2 - Wrap policy", "PieceDenyList", "",
                "Never wrap pieces whose name contains one of these comma separated parts " +
                "(e.g. stone,marble).");
            // Stored under the key "WrapDirections". Under is left out of the default flags.
            Directions = Adm(c, "2 - Wrap policy", "WrapDirections",
                WrapDir.Sideways | WrapDir.Over,
                "Which way a vine may turn: Sideways = round a side edge, Over = over a top " +
                "edge onto an upward face, Under = onto a downward face (underside of a beam " +
                "or overhang).");
            UnderAngle = Adm(c, "2 - Wrap policy", "UnderAngle", 20f,
                "A new face tilted down by less than this many degrees still counts as " +
                "Sideways, not Under.", R(0, 80));
            // MinTurn and MaxTurn use the keys "MinTurnAngle" and "MaxTurnAngle". Their defaults
            // of 20 and 120 degrees keep the minimum below the maximum.
            MinTurn = Adm(c, "2 - Wrap policy", "MinTurnAngle", 20f,
                "Edge type: smallest bend between the old and the new face that counts as an " +
                "edge to wrap (a nearly flat join is ignored).", R(0, 180));
            MaxTurn = Adm(c, "2 - Wrap policy", "MaxTurnAngle", 120f,
                "Edge type: largest bend that is wrapped (90 = square corner; higher also " +
                "wraps sharp roof ridges).", R(0, 180));
            RequireSamePiece = Adm(c, "2 - Wrap policy", "RequireSamePiece", false,
                "On: only wrap when the face the vine sits on and the side face are the same " +
                "piece. Off (default): vines may also wrap where a beam meets a wall.");

            // MixShare is the first entry bound in "3 - Seam tuning", although its field is
            // declared after the mitre fields.
            MixShare = Adm(c, "3 - Seam tuning", "MixShare", 30f,
                "Style Mixed only: the share of wraps in % that use HingeScale or Mitre " +
                "instead of Hinge.", R(0, 100));
            CornerMinEdge = Adm(c, "3 - Seam tuning", "CornerMinEdge", 0.8f,
                "Style Corners only: pieces whose middle edge is at least this many metres " +
                "(stone, marble walls) get Mitre cells.", R(0.2f, 4f));
            CoverRadius = Adm(c, "3 - Seam tuning", "CoverRadius", 0.35f,
                "A wrap is not grown where another vine cell already sits on the same face " +
                "within this distance (stops one spot being wrapped again and again). " +
                "0.75 (0.8.0) also blocked normal neighbours and stopped sheets spreading; " +
                "lower = more wraps, 0 = guard off.", R(0, 1.5f));
            SlideAlongEdge = Adm(c, "3 - Seam tuning", "SlideAlongEdge", true,
                "Hinge methods: when the side face does not continue at the middle of the new " +
                "cell (near the top or end of a post or beam), try lines further along the edge " +
                "and slide the cell (up to about 0.7 m) so it sits on the face. Off = " +
                "0.7.0 behaviour.");
            AlignToEdge = Adm(c, "3 - Seam tuning", "AlignToEdge", true,
                "Hinge methods: turn the new cell so its long side is parallel to the edge it " +
                "wrapped round (at most 45 degrees), so it follows a slanted post instead of " +
                "drifting off it.");
            // Defaults to Hinge. Per its description, it only applies when Style is Custom.
            Method = Adm(c, "3 - Seam tuning", "SeamMethod", SeamMethod.Hinge,
                "Used when Style is Custom. Hinge = the next cell is folded round the edge onto " +
                "the side face. HingeScale = hinge, shifted by HingeScaleShift and scaled by " +
                "ScaleBoost to cover the seam. Mitre = one cell over the edge, tilted by " +
                "MitreTurn of the full bend.");
            SeamOverlap = Adm(c, "3 - Seam tuning", "SeamOverlap", 0f,
                "All methods except Mitre: moves the new cell toward the edge by this many " +
                "metres (negative = away).", R(-0.5f, 1f));
            SurfaceLift = Adm(c, "3 - Seam tuning", "SurfaceLift", 0f,
                "All methods: moves the new cell out from the surface by this many metres.",
                R(-0.3f, 0.5f));
            ScaleShift = Adm(c, "3 - Seam tuning", "HingeScaleShift", 0.15f,
                "HingeScale only: extra move toward the edge in metres.", R(-0.5f, 1f));
            ScaleBoost = Adm(c, "3 - Seam tuning", "ScaleBoost", 1.15f,
                "HingeScale only: scale of the new cell (1 = none). Saved with the vine.",
                R(0.5f, 2f));
            MitreTurn = Adm(c, "3 - Seam tuning", "MitreTurn", 0.5f,
                "Mitre only: how much of the bend the cell is tilted (0.5 = a 45 degree " +
                "chamfer over a square corner).", R(0, 1));
            MitreLift = Adm(c, "3 - Seam tuning", "MitreLift", 0f,
                "Mitre only: moves the cell out from the corner along the bisector, in " +
                "metres.", R(-0.3f, 0.6f));
            MitreSlide = Adm(c, "3 - Seam tuning", "MitreSlide", 0.4f,
                "Mitre only: moves the cell along its growth direction, in metres.",
                R(-1, 1.5f));

            // Stored under the key "WidthFit", default Scale.
            Fit = Adm(c, "4 - Width fit", "WidthFit", WidthFit.Scale,
                "Scale (default): when the side face is shorter than a full cell, the new cell " +
                "is shrunk across that face to the face's length plus WidthMargin and starts at " +
                "the edge. Off: the cell keeps its size (it then usually fails the surface " +
                "check on slim pieces). Saved with the vine.");
            WidthMargin = Adm(c, "4 - Width fit", "WidthMargin", 0.3f,
                "Extra length in metres on top of the face's length, so the vine covers the " +
                "edges (half on each side).", R(-0.2f, 2f));
            MinWidthScale = Adm(c, "4 - Width fit", "MinWidthScale", 0.1f,
                "Never shrink a cell below this scale.", R(0.05f, 1f));
            MinRun = Adm(c, "4 - Width fit", "MinRun", 0.25f,
                "A side face that runs less than this many metres from the edge is not " +
                "wrapped.", R(0.1f, 2f));

            // AgeDays takes 0–30 in-game days, default 3, and its description treats 0 as age off.
            // The Aged values that follow sit in the same ranges as their normal counterparts,
            // except AgedMinSurface, whose floor is 0.3 instead of 0.1.
            AgeDays = Adm(c, "6 - Age", "AgeDays", 3f,
                "Length of the first, fast age stage in in-game days (1 day = 30 min real). " +
                "A vine gets more persistent at edges the older it is: its rules move from " +
                "the normal values toward the Aged values below. AgeCurve Linear: fully " +
                "aged after AgeDays (0.8.x). TwoStage: AgeFastShare of the way after " +
                "AgeDays, then the rest over AgeSlowDays. 0 = age off. Pieces always block " +
                "and the surface check always applies; nothing grows into open air.",
                R(0, 30));
            AgedCrowding = Adm(c, "6 - Age", "AgedCrowding", 100f,
                "Crowding a fully aged cell uses (only ever looser than Crowding).", R(0, 100));
            AgedMinSurface = Adm(c, "6 - Age", "AgedMinSurface", 0.4f,
                "MinSurface a fully aged cell uses (the centre sample must still hit).",
                R(0.3f, 1f));
            AgedMinRun = Adm(c, "6 - Age", "AgedMinRun", 0.1f,
                "MinRun a fully aged cell uses.", R(0.1f, 2f));
            AgedMaxMidEdge = Adm(c, "6 - Age", "AgedMaxMidEdge", 2.5f,
                "MaxMidEdge a fully aged cell uses, so roofs and wide walls become wrappable " +
                "with time.", R(0.1f, 4f));
            // The range starts at −1, so the default −1 is a valid marker for real age. Anything
            // lower in the file is clamped back to −1.
            PretendAgeDays = Adm(c, "6 - Age", "PretendAgeDays", -1f,
                "Testing aid: treat every stuck cell as this many in-game days old (e.g. " +
                "3 = fully aged at once). -1 = use the real age.", R(-1, 3650));
            Curve = Adm(c, "6 - Age", "AgeCurve", AgeCurve.TwoStage,
                "TwoStage (default): a fast first stage over AgeDays, then a slow second stage " +
                "over weeks to years that never quite flattens. Linear = 0.8.x (fully aged " +
                "after AgeDays).");
            AgeFastShare = Adm(c, "6 - Age", "AgeFastShare", 0.4f,
                "TwoStage: how much of the aging happens in the first stage (0.4 = 40 % " +
                "after AgeDays).", R(0, 1));
            AgeSlowDays = Adm(c, "6 - Age", "AgeSlowDays", 180f,
                "TwoStage: time scale of the slow stage in in-game days. After AgeDays + " +
                "AgeSlowDays a vine has 63 % of the slow stage, after 3x AgeSlowDays 95 %. " +
                "180 = about half a game year (a server running 24/7 gives 48 game days per " +
                "real day).", R(0, 3650));
            LineageAge = Adm(c, "6 - Age", "LineageAge", true,
                "On: a cell counts as old as its vine (cells remember the age of the cell " +
                "they grew from), so the growing tips of an old vine spread like an old " +
                "vine. Off = each cell's own age (0.8.x). Cells grown before 0.9.0 start " +
                "from their own age.");
            // The lower bound of 1 means a value below 1 is clamped to 1. As a result, this
            // setting can only make cells count as older, never younger.
            AgeSpeed = Adm(c, "6 - Age", "AgeSpeed", 1f,
                "Testing aid: every cell counts as this many times older than it really is " +
                "(1 = real time). With 1 in-game day = 30 min, 48 makes a real day count as " +
                "48 in-game days. Unlike PretendAgeDays it keeps cells different from each " +
                "other.", R(1, 100000));

            // Defaults to 0.35 within 0–1. GapErode below it shares the same 0–1 range and
            // defaults to 0.5.
            RandomBaseChance = Adm(c, "7 - Random growth", "RandomBaseChance", 0.35f,
                "GrowthMode Random: chance that one recheck of a refused edge tries again for " +
                "a young vine. Rises to 1 with age. The rules of that try are relaxed by a " +
                "random share of the vine's age.", R(0, 1));
            GapErode = Adm(c, "7 - Random growth", "GapErode", 0.5f,
                "GrowthMode Random: how much old vines grow into the bare patches " +
                "(Patchiness). 0 = gaps stay bare for good, 0.5 = a fully aged vine fills half " +
                "its tries into a gap.", R(0, 1));

            // DrapeEnabled, DrapeUnder and DrapeHang all default to on. The description makes
            // DrapeEnabled the master switch for the other two.
            DrapeEnabled = Adm(c, "8 - Drape and lead vines", "DrapeEnabled", true,
                "Master switch for draping (both parts below). Off = Under stays as " +
                "WrapDirections says and nothing hangs.");
            DrapeUnder = Adm(c, "8 - Drape and lead vines", "DrapeUnder", true,
                "A vine may wrap onto the underside of a beam or overhang (the 'Under' " +
                "direction) even when WrapDirections does not list Under. Same surface check " +
                "as any wrap.");
            DrapeHang = Adm(c, "8 - Drape and lead vines", "DrapeHang", true,
                "A vine growing down past the bottom edge of a piece, with open air below, may " +
                "hang cells in the air below the edge, like a curtain (up to the drape length). " +
                "Pieces and the ground still block.");
            // DrapeChance defaults to 0.3. Its upper limit comes from GrowthPolicy.MaxDrapeChance.
            DrapeChance = Adm(c, "8 - Drape and lead vines", "DrapeChance", 0.3f,
                "Character Custom: chance per try that a drape (Under or hanging) is " +
                "attempted. Presets set their own.", R(0, GrowthPolicy.MaxDrapeChance));
            // DrapeLength defaults to 2. The AcceptableValueRange<int> is written out inline
            // because R only builds float ranges.
            DrapeLength = Adm(c, "8 - Drape and lead vines", "DrapeLength", 2,
                "Character Custom: how many cells may hang below an edge. Presets set their " +
                "own.", new AcceptableValueRange<int>(0, GrowthPolicy.MaxDrapeLength));
            HangTaper = Adm(c, "8 - Drape and lead vines", "HangTaper", 0.08f,
                "Each hanging cell is this much smaller than the one above it (0.08 = 8 %).",
                R(0, 0.5f));
            DrapeAgeBonus = Adm(c, "8 - Drape and lead vines", "DrapeAgeBonus", 1f,
                "Hanging length grows with age: x(1 + age relax * this). 1 = a fully aged vine " +
                "hangs twice as far.", R(0, 3));
            LeadEnabled = Adm(c, "8 - Drape and lead vines", "LeadEnabled", true,
                "Lead vines: a cell grown sideways may become a lead that keeps its heading and " +
                "pushes past the game's own width limit (about 3 m either side of where the " +
                "vine started) for up to the lead length, also round corners.");
            LeadChance = Adm(c, "8 - Drape and lead vines", "LeadChance", 0.15f,
                "Character Custom: chance that a new sideways cell starts a lead run. Presets " +
                "set their own.", R(0, GrowthPolicy.MaxLeadChance));
            // LeadSteps defaults to 4, limited by GrowthPolicy.MaxLeadSteps.
            LeadSteps = Adm(c, "8 - Drape and lead vines", "LeadSteps", 4,
                "Character Custom: how many cells a lead run may push before it may stop. " +
                "Presets set their own.", new AcceptableValueRange<int>(0, GrowthPolicy.MaxLeadSteps));
            LeadAgeBonus = Adm(c, "8 - Drape and lead vines", "LeadAgeBonus", 1f,
                "Lead length grows with age: x(1 + age relax * this). 1 = a fully aged vine " +
                "pushes twice as far.", R(0, 3));
            // CapsEnabled is declared with the drape and lead bools but bound in "9 - Caps". It
            // defaults to on.
            CapsEnabled = Adm(c, "9 - Caps", "CapsEnabled", true,
                "Server health: stop the mod's own growth (wraps, drapes, lead pushes) when a " +
                "cap below is reached. The game's normal vine growth is not capped. A cap stop " +
                "is written to the log.");
            // Integer caps: MaxCellsPerPiece takes 0–1000 with default 40, MaxCellsPerArea 0–5000
            // with default 250, and MaxLoadedCells 0–50000 with default 4000.
            MaxCellsPerPiece = Adm(c, "9 - Caps", "MaxCellsPerPiece", 40,
                "Most vine cells on and around one piece (its bounds plus 1 m). 0 = no cap.",
                new AcceptableValueRange<int>(0, 1000));
            MaxCellsPerArea = Adm(c, "9 - Caps", "MaxCellsPerArea", 250,
                "Most vine cells within AreaRadius of a new cell. 0 = no cap.",
                new AcceptableValueRange<int>(0, 5000));
            AreaRadius = Adm(c, "9 - Caps", "AreaRadius", 8f,
                "Radius in metres for MaxCellsPerArea.", R(2, 32));
            MaxLoadedCells = Adm(c, "9 - Caps", "MaxLoadedCells", 4000,
                "Most vine cells loaded around the growing player (all vines in the loaded " +
                "area). 0 = no cap.", new AcceptableValueRange<int>(0, 50000));

            // RoofTilt takes 20–70 degrees, default 30, so it cannot be set below 20.
            RoofTilt = Adm(c, "10 - Roofs and old tips (0.9.1)", "RoofTilt", 30f,
                "Degrees a roof piece's surface may tilt away from the expected face before " +
                "the surface check refuses it. 30 = 0.9.0. The Overgrown Roofline and Max " +
                "characters use 50 instead.", R(20, 70));
            // Bool entry, default off.
            RoofEdgeSearch = Adm(c, "10 - Roofs and old tips (0.9.1)", "RoofEdgeSearch", false,
                "On: when no side face is found next to a roof piece (RoofList), search wider " +
                "and deeper for the next roof panel. Off = 0.9.0. The Roofline and Max " +
                "characters switch it on by themselves.");
            ReliefOn = Adm(c, "10 - Roofs and old tips (0.9.1)", "TipReliefEnabled", true,
                "Master switch for tip relief (the strength comes from the character or " +
                "TipRelief).");
            // TipRelief is a 0–1 strength, default 0.
            TipRelief = Adm(c, "10 - Roofs and old tips (0.9.1)", "TipRelief", 0f,
                "0-1. Old vines close their growing tips less often: the game's chance of " +
                "closing a tip is scaled by 1 - TipRelief x the vine's age share (young vines " +
                "are not affected). 0 = off (0.9.0). The Stretch, Creep and Max characters set " +
                "their own.", R(0, 1));

            // RecheckSeconds takes 0–300 seconds, default 20. It is the last admin-tagged entry;
            // the debug entries after it skip Adm.
            RecheckSeconds = Adm(c, "5 - Debug and tools", "RecheckSeconds", 20f,
                "A cell whose wrap was refused is probed again in that direction only after " +
                "this many seconds (saves work: the same edge gives the same answer). " +
                "0 = probe at every growth check (0.7.0).", R(0, 300));
            // Bound with a plain string description, so FlatKey has neither a range nor the admin
            // tag. LogProbes and ShowProbes below are bound the same way.
            FlatKey = c.Bind("5 - Debug and tools", "FlatKey", new KeyboardShortcut(KeyCode.None),
                "Look at a vine cell and press this key to mark it (and the cells that grow " +
                "from it) to stay flat, or unmark it. None = off. Local key; the mark is saved " +
                "with the vine.");
            LogProbes = c.Bind("5 - Debug and tools", "LogProbes", true,
                "Write one log line per probe (piece, size, direction, verdict). Local only.");
            ShowProbes = c.Bind("5 - Debug and tools", "ShowProbes", true,
                "Draw each probe in the world: white = the vine's step, yellow = the search " +
                "ray, green/red = allowed/refused, blue arrow = new face normal, " +
                "red/green/blue axes = the new cell. Local only.");
            // This entry needs an explicit ConfigDescription to carry a range, because the string
            // overload of Bind takes none. No tag is passed, so it stays non-admin. The range is
            // 0–120 minutes, default 5.
            StatsMinutes = c.Bind("5 - Debug and tools", "StatsMinutes", 5f,
                new ConfigDescription("Every this many minutes write one summary line " +
                    "(wraps, drapes, lead pushes, cap stops, random tries) when LogProbes " +
                    "is on. 0 = off. Local only.", R(0, 120)));
            // ShowSeconds takes 1–120 seconds, default 10, so a drawn probe's lifetime can never
            // be set to zero.
            ShowSeconds = c.Bind("5 - Debug and tools", "ShowSeconds", 10f,
                new ConfigDescription("How long a drawn probe stays visible.", R(1, 120)));
        }
    }
}
