using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Talretro.SkyVines;

internal struct SkySettings
{
    public float MaxHeight;     // metres
    public int Rays;            // outer ring rays; total rays cast = Rays + 1
    public float Radius;        // metres
    public float TiltDeg;       // 0 = all rays straight up, parallel to the straight one
    public float SharePercent;  // share of all rays that must hit, 1-100
    public bool Off;            // plant never needs open sky
}

internal struct SkyRay
{
    public float Dx, Dz;        // start offset from the plant position
    public float Ux, Uy, Uz;    // unit direction (tilted outward when TiltDeg > 0)
    public float Length;        // metres to cast: MaxHeight along the vertical
}

internal struct SkyResult
{
    public bool Roofed;
    public int Hits;
    public int Total;
    public bool[] Hit;          // per ray, parallel to SkyRule.Ray(settings, i)
}

// Pure sky-detection logic, no Unity or BepInEx references.
internal static class SkyRule
{
    /// <summary>
    /// A negative ray count counts as 0.
    /// </summary>
    public static int Total(SkySettings s) => 1 + Math.Max(0, s.Rays);

    // Ray i offsets. i == 0 is the central ray, offsets (0,0), and is not part of the
    // ring: Rays = N adds i = 1..N. Total rays cast = Rays + 1.
    public static void Offset(SkySettings s, int i, out float dx, out float dz)
    {
        if (i <= 0 || s.Rays <= 0) { dx = dz = 0; return; }
        // Evenly spaced, starting on +x. With Rays = 8, ray 1 sits at (Radius, 0) and each next
        // ray is 45 degrees further on.
        double a = (i - 1) * (2 * System.Math.PI / s.Rays);
        dx = (float)(System.Math.Cos(a) * s.Radius);
        dz = (float)(System.Math.Sin(a) * s.Radius);
    }

    // Ray direction and length. TiltDeg == 0: (0,1,0), MaxHeight. Tilted t from vertical along
    // offset (cos,sin): length = MaxHeight/cos t, so the limit stays vertical height and a ray
    // 10 m up has moved 10*tan t outward (5.8 m at 30 degrees). The central ray stays vertical.
    public static SkyRay Ray(SkySettings s, int i)
    {
        SkyRay r;
        Offset(s, i, out r.Dx, out r.Dz);
        // The tilt is clamped to 0-80 because Length divides by cos t, and cos 90 is 0. At 80
        // degrees the length is about 5.76 × MaxHeight. The central ray never tilts.
        double t = i <= 0 || s.Rays <= 0 ? 0 : Math.Max(0, Math.Min(80, s.TiltDeg)) * Math.PI / 180.0;
        double st = Math.Sin(t), ct = Math.Cos(t);
        double h = Math.Sqrt(r.Dx * r.Dx + r.Dz * r.Dz);
        // Guards against a zero offset, so that ray stays vertical instead of dividing by zero.
        double ex = h > 1e-6 ? r.Dx / h : 0, ez = h > 1e-6 ? r.Dz / h : 0;
        r.Ux = (float)(ex * st);
        r.Uz = (float)(ez * st);
        r.Uy = (float)ct;
        // For example, MaxHeight 12 at 30 degrees gives 12 / 0.866 ≈ 13.86 m along the ray.
        r.Length = (float)(s.MaxHeight / ct);
        return r;
    }

    // hit(ray) casts one ray up to its Length. Roofed when at least SharePercent of all
    // rays hit. Off: nothing is cast and the plant does not count as roofed.
    public static SkyResult Evaluate(SkySettings s, Func<SkyRay, bool> hit)
    {
        SkyResult r = new SkyResult();
        if (s.Off) { r.Total = 0; r.Hit = new bool[0]; r.Roofed = false; return r; }
        r.Total = Total(s);
        r.Hit = new bool[r.Total];
        for (int i = 0; i < r.Total; i++)
        {
            bool h = hit(Ray(s, i));
            r.Hit[i] = h;
            if (h) r.Hits++;
        }
        // Hits × 100 against share × total. With 9 rays at 60% the target is 540: 5 hits give 500
        // (open) and 6 give 600 (roofed). The epsilon absorbs float rounding when the product
        // lands exactly on a hit count.
        r.Roofed = r.Hits * 100f >= s.SharePercent * r.Total - 0.0001f;
        return r;
    }

    // PerPlantOverrides: comma (or ;/newline) separated "prefab:height" or "prefab:height:share",
    // or "prefab:off". Numbers use the invariant culture. Empty text = no overrides.
    public static Dictionary<string, SkySettings> ParseOverrides(string text, SkySettings defaults, List<string> errors)
    {
        // Prefab names match regardless of case.
        Dictionary<string, SkySettings> map = new Dictionary<string, SkySettings>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(text)) return map;
        // Trim also removes the '\r' of Windows line endings.
        foreach (string raw in text.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string entry = raw.Trim();
            if (entry.Length == 0) continue;
            // Parts after the third are ignored.
            string[] p = entry.Split(':');
            string prefab = p[0].Trim();
            if (prefab.Length == 0 || p.Length < 2) { errors?.Add($"'{entry}': expected prefab:height[:share] or prefab:off"); continue; }
            // A copy of the defaults, so ray count, radius and tilt always stay global.
            SkySettings o = defaults;
            // "off" is accepted only with exactly two parts. "x:off:50" goes on to the number
            // parse and is rejected.
            if (p.Length == 2 && p[1].Trim().Equals("off", StringComparison.OrdinalIgnoreCase))
            { o.Off = true; map[prefab] = o; continue; }
            float h;
            // There is no upper bound here, unlike MaxRoofHeight's 1-100.
            if (!float.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out h) || h <= 0)
            { errors?.Add($"'{entry}': height must be a number above 0"); continue; }
            o.MaxHeight = h;
            if (p.Length >= 3)
            {
                float s;
                // Any value above 0 up to 100 is accepted. A bad share drops the whole entry,
                // valid height included, so that plant uses the defaults.
                if (!float.TryParse(p[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out s) || s <= 0 || s > 100)
                { errors?.Add($"'{entry}': share must be 1-100"); continue; }
                o.SharePercent = s;
            }
            // A later entry for the same prefab replaces an earlier one.
            map[prefab] = o;
        }
        return map;
    }
}
