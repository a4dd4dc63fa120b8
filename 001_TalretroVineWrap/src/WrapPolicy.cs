/*
 * Defines the option enums for wrapping and a static WrapPolicy class of pure math helpers with no
 * Unity types. These cover face classification, piece-width limits, fitting a wrap along a run,
 * hashing to [0,1), slider-to-range mappings and age-based loosening. Most helpers clamp their
 * inputs, and comparisons allow a 0.0001 tolerance so float noise at a boundary does not flip a
 * result.
 */
using System;

namespace Talretro.VineWrap
{
    /// <summary>
    /// Flags, so allowed directions combine with | and Allowed tests for any overlap.
    /// </summary>
    [Flags]
    public enum WrapDir
    {
        None = 0,
        Sideways = 1,
        Over = 2,
        Under = 4
    }

    public enum SeamMethod
    {
        Hinge,
        HingeScale,
        Mitre
    }

    public enum WrapStyle
    {
        Natural,
        Corners,
        Mixed,
        Custom
    }

    public enum WidthFit
    {
        Off,
        Scale
    }

    public enum Character
    {
        Custom,
        Tidy,
        Overgrown,
        Curtain,
        Creeper,
        Ruin,
        OvergrownRoofline,
        OvergrownStretch,
        OvergrownCreep,
        OvergrownMax
    }

    public enum GrowthMode
    {
        Classic,
        Random
    }

    public enum AgeCurve
    {
        Linear,
        TwoStage
    }

    public static class WrapPolicy
    {
        public const float BodyYLow = -0.4f;
        public const float BodyYHigh = 2f;
        public const float BodyZHalf = 1.27f;

        /// <summary>
        /// Fractions across a face, tried from the centre outward on alternating sides.
        /// </summary>
        public static readonly float[] RunLines = { 0.5f, 0.3f, 0.7f, 0.15f, 0.85f };

        /// <summary>
        /// Example: with underAngle 30, under is 0.5, so a normal y of -0.6 gives Under and -0.3
        /// gives Sideways; any y above 0.5 gives Over. The extra y &lt; 0 test keeps an underAngle
        /// of 0 from marking level faces as Under.
        /// </summary>
        public static WrapDir Classify(float newNormalY, float underAngleDeg)
        {
            float under = (float)Math.Sin(underAngleDeg * Math.PI / 180d);
            if (newNormalY > 0.5f) return WrapDir.Over;
            if (newNormalY < -under - 0.0001f && newNormalY < -0.0001f) return WrapDir.Under;
            return WrapDir.Sideways;
        }

        /// <summary>
        /// The middle of three sizes is the total minus the smallest and the largest, for example
        /// (0.2, 2, 0.4) gives 0.4.
        /// </summary>
        public static float MidEdge(float x, float y, float z)
        {
            float lo = Math.Min(x, Math.Min(y, z));
            float hi = Math.Max(x, Math.Max(y, z));
            return x + y + z - lo - hi;
        }

        public static bool SlimEnough(float x, float y, float z, float maxMid)
            => MidEdge(x, y, z) <= maxMid + 0.0001f;

        /// <summary>
        /// A comma list matched as case-insensitive substrings, so "beam, pole" matches
        /// "wood_pole_2m". A blank list returns emptyMatches, and a null name never matches.
        /// </summary>
        public static bool NameMatches(string list, string name, bool emptyMatches)
        {
            if (string.IsNullOrEmpty(list) || list.Trim().Length == 0) return emptyMatches;
            if (name == null) return false;
            foreach (var part in list.Split(','))
            {
                var token = part.Trim();
                if (token.Length > 0 && name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The extent of a box with sizes s0..s2 measured along the direction d0..d2.
        /// </summary>
        public static float Extent(float d0, float d1, float d2, float s0, float s1, float s2)
            => Math.Abs(d0) * s0 + Math.Abs(d1) * s1 + Math.Abs(d2) * s2;

        /// <summary>
        /// Example: beam 0.2, margin 0.1, panel 1 gives 0.3, clamped to [minScale, 1]. A near-zero
        /// panel width leaves the scale at 1.
        /// </summary>
        public static float WidthScale(float beamWidth, float margin, float panelWidth, float minScale)
        {
            if (panelWidth <= 0.0001f) return 1f;
            float want = (beamWidth + margin) / panelWidth;
            return Math.Max(minScale, Math.Min(1f, want));
        }

        /// <summary>
        /// The dot product is clamped first because float drift past ±1 would make Acos return NaN.
        /// </summary>
        public static float TurnAngle(float dot)
        {
            dot = Math.Max(-1f, Math.Min(1f, dot));
            return (float)(Math.Acos(dot) * 180d / Math.PI);
        }

        public static bool TurnAllowed(float angle, float min, float max)
            => angle >= min - 0.0001f && angle <= max + 0.0001f;

        public static bool Allowed(WrapDir allowed, WrapDir dir) => (allowed & dir) != 0;

        /// <summary>
        /// Width is checked before direction, so a piece that is too wide reports its width even
        /// when its direction is also refused.
        /// </summary>
        public static string Refusal(WrapDir allowed, WrapDir dir, float x, float y, float z, float maxMid)
        {
            if (!SlimEnough(x, y, z, maxMid))
                return "piece too wide (mid edge " + MidEdge(x, y, z).ToString("0.00")
                    + " > " + maxMid.ToString("0.00") + ")";
            if (!Allowed(allowed, dir))
                return "direction " + dir + " not allowed";
            return "";
        }

        /// <summary>
        /// If the body fits along the run at scale s, s is kept; otherwise it shrinks to fit, down
        /// to minScale. Example: run 1, margin 0.2, bodyLen 2, nearOff 0.5, s 1, naturalDist 0.3
        /// gives d = 0.4, and 0.4 - 0.5 + 2 = 1.9 &gt; 1.1, so fit = 1.2 / 2 = 0.6 and dist = 0.3 -
        /// 0.1 = 0.2.
        /// </summary>
        public static void FitAlong(float run, float margin, float bodyLen, float nearOff, float s,
            float minScale, float naturalDist, bool scaleAllowed, out float wrapScale, out float dist)
        {
            float half = margin / 2f;
            float d = Math.Max(naturalDist, nearOff * s - half);
            if (d - nearOff * s + bodyLen * s <= run + half + 0.0001f || !scaleAllowed || bodyLen <= 0.0001f)
            {
                wrapScale = s;
                dist = d;
                return;
            }
            float fit = Math.Min(s, (run + margin) / bodyLen);
            if (fit < minScale) fit = minScale;
            wrapScale = fit;
            dist = nearOff * fit - half;
        }

        /// <summary>
        /// The centre sample must hit; then, for example, 3 hits of 5 with minShare 0.6 passes
        /// because 3 ≥ 3.
        /// </summary>
        public static bool SurfaceOk(int hits, int total, bool centreHit, float minShare)
        {
            if (total <= 0 || !centreHit) return false;
            return hits + 0.0001f >= total * minShare;
        }

        /// <summary>
        /// Folds an angle into [-45, 45] modulo 90, so 100 gives 10 and 80 gives -10.
        /// </summary>
        public static float AlignTwist(float angleDeg)
        {
            float a = angleDeg % 90f;
            if (a > 45f) a -= 90f;
            if (a < -45f) a += 90f;
            return a;
        }

        /// <summary>
        /// Returns 0, 1 or 2 for the component with the largest magnitude; ties go to y, then z.
        /// </summary>
        public static int Dominant(float x, float y, float z)
        {
            float ax = Math.Abs(x);
            float ay = Math.Abs(y);
            float az = Math.Abs(z);
            if (ay >= ax && ay >= az) return 1;
            return az >= ax ? 2 : 0;
        }

        public static float SampleAt(float lo, float hi, float f, float scale)
            => (lo + (hi - lo) * f) * scale;

        /// <summary>
        /// Corners uses Mitre on pieces at least thickEdge thick. Mixed uses Hinge unless roll ×
        /// 100 falls under mixShare, then splits evenly on roll2. Natural and unknown styles use
        /// Hinge.
        /// </summary>
        public static SeamMethod PickMethod(WrapStyle style, SeamMethod custom, float midEdge,
            float thickEdge, float mixShare, float roll, float roll2)
        {
            switch (style)
            {
                case WrapStyle.Corners:
                    return midEdge >= thickEdge - 0.0001f ? SeamMethod.Mitre : SeamMethod.Hinge;
                case WrapStyle.Mixed:
                    if (roll * 100f >= mixShare) return SeamMethod.Hinge;
                    return roll2 < 0.5f ? SeamMethod.HingeScale : SeamMethod.Mitre;
                case WrapStyle.Custom:
                    return custom;
                default:
                    return SeamMethod.Hinge;
            }
        }

        /// <summary>
        /// Maps a 0–100 slider to -1..1, with 50 as neutral.
        /// </summary>
        private static float Centred(float slider)
            => Math.Max(-1f, Math.Min(1f, (slider - 50f) / 50f));

        public static float FluffLift(float slider) => Centred(slider) * 0.15f;

        /// <summary>
        /// Asymmetric: the low end of the slider reaches -0.3 and the high end +0.4.
        /// </summary>
        public static float ReachMargin(float slider)
        {
            float c = Centred(slider);
            return c < 0f ? c * 0.3f : c * 0.4f;
        }

        /// <summary>
        /// Mixes three coordinates and a salt with multiply and xor-shift steps in unchecked
        /// arithmetic, then divides the low 24 bits by 2^24. The result is in [0,1) and is the same
        /// for the same inputs.
        /// </summary>
        public static float Hash01(int a, int b, int c, int salt)
        {
            unchecked
            {
                uint h = (2166136261u ^ (uint)a) * 16777619u;
                h = (h ^ (h >> 13) ^ (uint)b) * 16777619u;
                h = (h ^ (h >> 15) ^ (uint)c) * 16777619u;
                h = (h ^ (h >> 13) ^ (uint)salt) * 0x9E3779B1u;
                h = (h ^ (h >> 16)) * 0x85EBCA77u;
                return ((h ^ (h >> 13)) & 0xFFFFFFu) / 16777216f;
            }
        }

        /// <summary>
        /// For h in 0..1 this spans -0.08 to +0.03, scaled by variety as a percentage.
        /// </summary>
        public static float LiftJitter(float h, float variety)
            => (h * 0.11f - 0.08f) * Math.Max(0f, Math.Min(1f, variety / 100f));

        /// <summary>
        /// Up to ±20 degrees at full variety.
        /// </summary>
        public static float TwistJitter(float h, float variety)
            => (h * 2f - 1f) * 20f * Math.Max(0f, Math.Min(1f, variety / 100f));

        /// <summary>
        /// lo and hi may come in either order, and h is clamped to [0,1].
        /// </summary>
        public static float ScaleAt(float lo, float hi, float h)
        {
            float min = Math.Min(lo, hi);
            float max = Math.Max(lo, hi);
            return min + (max - min) * Math.Max(0f, Math.Min(1f, h));
        }

        /// <summary>
        /// Divides each size by the largest, so (2, 1, 1) gives (1, 0.5, 0.5); sizes all near zero
        /// give 1s instead of dividing by zero.
        /// </summary>
        public static void InheritRatio(float px, float py, float pz, out float rx, out float ry, out float rz)
        {
            float max = Math.Max(px, Math.Max(py, pz));
            if (max <= 0.0001f)
            {
                rx = ry = rz = 1f;
                return;
            }
            rx = px / max;
            ry = py / max;
            rz = pz / max;
        }

        /// <summary>
        /// True when any axis is under 97% of the largest.
        /// </summary>
        public static bool NarrowsAny(float rx, float ry, float rz)
            => Math.Min(rx, Math.Min(ry, rz)) < 0.97f;

        /// <summary>
        /// Moves a ratio toward 1 as narrowing falls, for example ratio 0.5 at narrowing 50 gives
        /// 0.75.
        /// </summary>
        public static float BlendRatio(float ratio, float narrowing)
        {
            float k = Math.Max(0f, Math.Min(100f, narrowing)) / 100f;
            return 1f - (1f - ratio) * k;
        }

        /// <summary>
        /// Crowding 25 gives 0.75.
        /// </summary>
        public static float VineBoxFactor(float crowding)
            => 1f - Math.Max(0f, Math.Min(100f, crowding)) / 100f;

        private static float V01(float variety) => Math.Max(0f, Math.Min(1f, variety / 100f));

        public static float SizeJitter(float h, float variety) => 1f + (h * 2f - 1f) * 0.3f * V01(variety);

        public static float ReachJitter(float h, float variety) => (h * 2f - 1f) * 0.3f * V01(variety);

        /// <summary>
        /// Size varies by up to ±25%; RunMargin spans -0.15 to +0.2.
        /// </summary>
        public static float RunSize(float h, float runs) => 1f + (h * 2f - 1f) * 0.25f * V01(runs);

        public static float RunMargin(float h, float runs) => (h * 0.35f - 0.15f) * V01(runs);

        /// <summary>
        /// Patchiness 40 puts hashes below 0.2 in a gap; even at 100, only half of all cells are
        /// gaps.
        /// </summary>
        public static bool InGap(float h, float patchiness) => h < V01(patchiness) * 0.5f;

        public static WrapStyle StyleFor(float midEdge, float thickEdge, WrapStyle style, WrapStyle thickStyle)
            => midEdge >= thickEdge - 0.0001f ? thickStyle : style;

        public static float SpeedUp(float ageDays, float speed)
            => ageDays > 0f && speed > 1f ? ageDays * speed : ageDays;

        /// <summary>
        /// A non-negative pretendDays overrides the real age. Example: age 3 with fullDays 10 gives
        /// 0.3. Zero, negative or NaN ages give 0.
        /// </summary>
        public static float AgeRelax(float ageDays, float fullDays, float pretendDays)
        {
            if (fullDays <= 0.0001f) return 0f;
            float age = pretendDays >= 0f ? pretendDays : ageDays;
            if (age <= 0f || float.IsNaN(age)) return 0f;
            return Math.Max(0f, Math.Min(1f, age / fullDays));
        }

        /// <summary>
        /// Interpolates from base toward aged, but never past base the tightening way: with base
        /// 10, aged 20, a 0.5 and looserIsHigher false, 15 is cut back to 10.
        /// </summary>
        public static float Loosen(float baseV, float agedV, float a, bool looserIsHigher)
        {
            a = Math.Max(0f, Math.Min(1f, a));
            float v = baseV + (agedV - baseV) * a;
            return looserIsHigher ? Math.Max(baseV, v) : Math.Min(baseV, v);
        }

        /// <summary>
        /// Exempt pieces get a limit of 1000; roofs may use the larger of the two limits.
        /// </summary>
        public static float PieceLimit(bool exempt, bool roof, float maxMid, float roofMax)
        {
            if (exempt) return 1000f;
            if (!roof) return maxMid;
            return Math.Max(maxMid, roofMax);
        }

        /// <summary>
        /// The offset of sample f from the centre sample, at the same scale.
        /// </summary>
        public static float SlideFor(float lo, float hi, float f, float s)
            => SampleAt(lo, hi, f, s) - SampleAt(lo, hi, 0.5f, s);

        /// <summary>
        /// Looks for the first passing sample within the first leadMiss + 1 samples, then extends
        /// through the samples that follow while they pass. The length counts from index 0, so
        /// leading misses are included: F,T,T,F with leadMiss 1 and step 0.25 gives (2 + 1) × 0.25
        /// = 0.75.
        /// </summary>
        public static float RunLength(Func<int, bool> sampleOk, int maxSamples, int leadMiss, float step)
        {
            int first = -1;
            for (int i = 0; i < maxSamples && i <= leadMiss; i++)
            {
                if (sampleOk(i))
                {
                    first = i;
                    break;
                }
            }
            if (first < 0) return 0f;
            int last = first;
            for (int i = first + 1; i < maxSamples; i++)
            {
                if (!sampleOk(i)) break;
                last = i;
            }
            return (last + 1) * step;
        }

        public static float Pick(bool deterministic, float hash, float random)
            => deterministic ? hash : random;

        /// <summary>
        /// The normals must be parallel or opposite within about 26 degrees, since |cos| ≥ 0.9.
        /// </summary>
        public static bool Covers(float distance, float absNormalCos, float radius)
            => distance <= radius && absNormalCos >= 0.9f;

        /// <summary>
        /// Both midpoint samples must pass as well as the share of hits.
        /// </summary>
        public static bool MitreOk(bool midA, bool midB, int hits, int total, float minShare)
            => midA && midB && total > 0 && hits + 0.0001f >= total * minShare;
    }
}
