/*
 * Declares the plugin's settings and binds them to the BepInEx config file in a single Bind call,
 * which has to run before any Value is read, because every entry stays null until then. Enabled
 * and the sky-rule entries go through Adm and carry the admin-only flag that Jotunn's
 * configuration sync reads. LogDecisions and the three debug entries are bound plainly and stay
 * per client.
 */
using BepInEx.Configuration;

namespace Talretro.SkyVines;

internal static class Cfg
{
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<bool> LogDecisions;
    public static ConfigEntry<bool> ShowRays;
    public static ConfigEntry<bool> ShowAllNearby;
    public static ConfigEntry<float> NearbyRadius;

    public static ConfigEntry<float> MaxRoofHeight;
    public static ConfigEntry<float> RingRadius;
    public static ConfigEntry<float> RingTilt;
    public static ConfigEntry<float> BlockedShare;
    public static ConfigEntry<int> RingRays;
    /// <summary>
    /// Raw override text. Sky parses it into a per-prefab table and parses it again only when this
    /// text changes or the cache is cleared.
    /// </summary>
    public static ConfigEntry<string> PerPlant;

    private static ConfigurationManagerAttributes AdminTag() =>
        new() { IsAdminOnly = true };

    /// <summary>
    /// Rebuilds the caller's description with the same text and acceptable range, adding the admin
    /// tag. Callers pass a plain ConfigDescription and get the admin-only variant bound.
    /// </summary>
    private static ConfigEntry<T> Adm<T>(ConfigFile c, string s, string k, T v, ConfigDescription d) =>
        c.Bind(s, k, v, new ConfigDescription(d.Description, d.AcceptableValues, AdminTag()));

    public static void Bind(ConfigFile c)
    {
        Enabled = Adm(c, "1 - General", "Enabled", true,
            new ConfigDescription("Plants that the game says need an open sky use the looser check below. " +
                                  "Off: the game's own check (one ray straight up, 100 m)."));
        LogDecisions = c.Bind("1 - General", "LogDecisions", false,
            "Write a log line every time a plant's sky check is overruled (position, rays that hit, result).");

        MaxRoofHeight = Adm(c, "2 - Sky rules", "MaxRoofHeight", 12f,
            new ConfigDescription(
                "Only a roof within this many metres above the plant counts. An eave or beam higher up is ignored.",
                new AcceptableValueRange<float>(1f, 100f)));
        // Total rays cast are RingRays + 1. With the default 8 that is 9, and with 0 the plant is
        // judged by the straight ray alone.
        RingRays = Adm(c, "2 - Sky rules", "RingRays", 8,
            new ConfigDescription(
                "Extra rays in a ring around the plant, on top of the one straight up. 0 = only the straight ray (height limit only).",
                new AcceptableValueRange<int>(0, 32)));
        RingRadius = Adm(c, "2 - Sky rules", "RingRadius", 1.5f,
            new ConfigDescription(
                "Radius of that ring in metres.", new AcceptableValueRange<float>(0.2f, 6f)));
        RingTilt = Adm(c, "2 - Sky rules", "RingTilt", 0f,
            new ConfigDescription(
                "Angle in degrees the ring rays lean outward from straight up. 0 = all rays vertical. With 30, a ray 10 m up has moved about 5.8 m further out than its start, so the ring reaches a wide eave far above. The height limit stays vertical (MaxRoofHeight).",
                new AcceptableValueRange<float>(0f, 60f)));
        // With the defaults, 9 rays at 60% need hits*100 >= 540. So 6 hits mean roofed and 5 mean
        // open.
        BlockedShare = Adm(c, "2 - Sky rules", "BlockedShare", 60f,
            new ConfigDescription(
                "Share of all rays (straight one plus ring) that must hit a roof before the plant counts as roofed, in %. A thin eave blocks only some of them. 100 = every ray must hit, 1 = any single hit counts (nearly the game's own check, but limited to MaxRoofHeight).",
                new AcceptableValueRange<float>(1f, 100f)));
        // An entry such as VineGreen_sapling:30:100 copies every other field from the sky-rule
        // values above as they stood when it was parsed. Only height, share or off can differ per
        // plant.
        PerPlant = Adm(c, "2 - Sky rules", "PerPlantOverrides", "",
            new ConfigDescription(
                "Per-plant exceptions: comma separated prefab:height:share, or prefab:off for a plant that never needs open sky. Examples: VineGreen_sapling:30:100,Beech_Sapling:off. Prefab names are listed in TalretroDataDump's plants.csv. Plants not listed use the values above."));

        ShowRays = c.Bind("3 - Debug", "ShowRays", false,
            "Draw the probe rays for the plant you are looking at: red = hit a roof within the limit, green = open. Local only.");
        ShowAllNearby = c.Bind("3 - Debug", "ShowRaysForAllNearby", false,
            "With ShowRays on: draw the rays for every plant within NearbyRadius of you (up to 40, nearest first), not only the one under the crosshair. Local only.");
        NearbyRadius = c.Bind("3 - Debug", "NearbyRadius", 15f,
            new ConfigDescription("Distance in metres for ShowRaysForAllNearby.",
                new AcceptableValueRange<float>(2f, 60f)));
    }
}
