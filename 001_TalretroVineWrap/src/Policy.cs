/*
 * Holds the numbers that shape vine growth and the pure rules that use them, with no game types
 * involved. Tuning is a plain bag of settings. GrowthPolicy.Preset picks a character's values, and
 * Resolve bends them by the Thickness, Drape and SpreadDistance sliders. The remaining methods
 * turn ages, rolls and counts into relax factors, chances and yes-or-no decisions for lead runs,
 * hangs and caps. Rolls are passed in as arguments, so every method gives the same result for the
 * same arguments.
 */
using System;

namespace Talretro.VineWrap
{
    public class Tuning
    {
        /// <summary>
        /// These defaults equal the Tidy preset; DrapeChance, LeadChance, DrapeLength and LeadSteps
        /// start at 0, so a bare Tuning neither drapes nor leads.
        /// </summary>
        public float Fluff = 50, Reach = 50, Variety = 60, Runs = 50, Patchiness = 20, Narrowing = 40, Crowding = 60, WrapAmount = 100;
        public float DrapeChance, LeadChance;
        public int DrapeLength, LeadSteps;

        // Set only by some character presets (GrowthPolicy.Preset).
        public float Relief = 0;
        public float RoofTilt;
        public bool RoofSearch;

        // Also set only by some character presets; 0 leaves it off.
        public float MinSurface;

        /// <summary>
        /// A field-by-field copy, so Resolve can change the preset it gets back without touching
        /// the player's custom Tuning.
        /// </summary>
        public Tuning Copy()
        {
            return new Tuning
            {
                Fluff = Fluff, Reach = Reach, Variety = Variety, Runs = Runs,
                Patchiness = Patchiness, Narrowing = Narrowing, Crowding = Crowding, WrapAmount = WrapAmount,
                DrapeChance = DrapeChance, LeadChance = LeadChance, DrapeLength = DrapeLength, LeadSteps = LeadSteps,
                Relief = Relief, RoofTilt = RoofTilt, RoofSearch = RoofSearch, MinSurface = MinSurface,
            };
        }

        /// <summary>
        /// Tune compares this text between recomputes to decide whether to log, so a field left out
        /// here would change without a log line.
        /// </summary>
        public override string ToString()
        {
            return "Fluff " + Fluff.ToString("0") + ", Reach " + Reach.ToString("0") +
                ", Variety " + Variety.ToString("0") + ", Runs " + Runs.ToString("0") +
                ", Patchiness " + Patchiness.ToString("0") + ", Narrowing " + Narrowing.ToString("0") +
                ", Crowding " + Crowding.ToString("0") + ", WrapAmount " + WrapAmount.ToString("0") +
                ", drape " + (DrapeChance * 100).ToString("0") + " % x" + DrapeLength +
                ", lead " + (LeadChance * 100).ToString("0") + " % x" + LeadSteps +
                (Relief > 0 ? ", tip relief " + (Relief * 100).ToString("0") + " %" : "") +
                (RoofTilt > 0 ? ", roof tilt " + RoofTilt.ToString("0") : "") +
                (RoofSearch ? ", roof search" : "") +
                (MinSurface > 0 ? ", MinSurface " + MinSurface.ToString("0.00") : "");
        }
    }

    // Growth characters and the pure rules of growth. Each character is a preset
    // tuning (custom takes the player's own); Thickness shifts the shape around
    // its middle of 50, and Drape and SpreadDistance push drape and lead from
    // the preset's value at 50 down to 0 or up to their ceilings at 100.
    public static class GrowthPolicy
    {
        public const float MaxDrapeChance = 1f;
        public const float MaxLeadChance = 0.8f;
        public const int MaxDrapeLength = 8;
        public const int MaxLeadSteps = 16;
        /// <summary>
        /// A step counts as going down for a hang only when its y is at or below this.
        /// </summary>
        public const float HangMinDown = -0.3f;

        private static float C01(float v)
        {
            return Math.Max(0f, Math.Min(1f, v));
        }

        private static float C100(float v)
        {
            return Math.Max(0f, Math.Min(100f, v));
        }

        /// <summary>
        /// Any character without its own case falls to default and gets a copy of custom, or a
        /// fresh default Tuning if custom is null.
        /// </summary>
        public static Tuning Preset(Character c, Tuning custom)
        {
            switch (c)
            {
                case Character.Tidy:
                    return new Tuning
                    {
                        Fluff = 50, Reach = 50, Variety = 60, Runs = 50, Patchiness = 20, Narrowing = 40, Crowding = 60, WrapAmount = 100,
                        DrapeChance = 0f, DrapeLength = 0, LeadChance = 0f, LeadSteps = 0,
                    };
                case Character.Overgrown:
                    return new Tuning
                    {
                        Fluff = 65, Reach = 70, Variety = 75, Runs = 60, Patchiness = 5, Narrowing = 20, Crowding = 90, WrapAmount = 100,
                        DrapeChance = 0.3f, DrapeLength = 2, LeadChance = 0.15f, LeadSteps = 4,
                    };
                case Character.Curtain:
                    return new Tuning
                    {
                        Fluff = 55, Reach = 60, Variety = 60, Runs = 50, Patchiness = 10, Narrowing = 30, Crowding = 75, WrapAmount = 100,
                        DrapeChance = 0.8f, DrapeLength = 5, LeadChance = 0.05f, LeadSteps = 2,
                    };
                case Character.Creeper:
                    return new Tuning
                    {
                        Fluff = 40, Reach = 45, Variety = 50, Runs = 40, Patchiness = 15, Narrowing = 70, Crowding = 60, WrapAmount = 90,
                        DrapeChance = 0.1f, DrapeLength = 1, LeadChance = 0.5f, LeadSteps = 10,
                    };
                case Character.Ruin:
                    return new Tuning
                    {
                        Fluff = 60, Reach = 60, Variety = 100, Runs = 100, Patchiness = 40, Narrowing = 30, Crowding = 80, WrapAmount = 85,
                        DrapeChance = 0.4f, DrapeLength = 3, LeadChance = 0.25f, LeadSteps = 6,
                    };
                case Character.OvergrownRoofline:
                    return new Tuning
                    {
                        Fluff = 65, Reach = 70, Variety = 75, Runs = 60, Patchiness = 5, Narrowing = 20, Crowding = 90, WrapAmount = 100,
                        DrapeChance = 0.3f, DrapeLength = 2, LeadChance = 0.25f, LeadSteps = 6,
                        RoofTilt = 50, RoofSearch = true,
                    };
                case Character.OvergrownStretch:
                    return new Tuning
                    {
                        Fluff = 65, Reach = 70, Variety = 75, Runs = 70, Patchiness = 5, Narrowing = 0, Crowding = 90, WrapAmount = 100,
                        DrapeChance = 0.3f, DrapeLength = 2, LeadChance = 0.3f, LeadSteps = 6,
                        MinSurface = 0.4f, Relief = 0.4f,
                    };
                case Character.OvergrownCreep:
                    return new Tuning
                    {
                        Fluff = 65, Reach = 70, Variety = 75, Runs = 60, Patchiness = 5, Narrowing = 20, Crowding = 90, WrapAmount = 100,
                        DrapeChance = 0.3f, DrapeLength = 2, LeadChance = 0.5f, LeadSteps = 10,
                        Relief = 0.7f,
                    };
                case Character.OvergrownMax:
                    return new Tuning
                    {
                        Fluff = 65, Reach = 70, Variety = 75, Runs = 70, Patchiness = 5, Narrowing = 0, Crowding = 90, WrapAmount = 100,
                        DrapeChance = 0.35f, DrapeLength = 3, LeadChance = 0.5f, LeadSteps = 5,
                        RoofTilt = 50, RoofSearch = true, MinSurface = 0.4f, Relief = 0.7f,
                    };
                default:
                    return custom != null ? custom.Copy() : new Tuning();
            }
        }

        // 0 gives nothing, 50 the base value, 100 the ceiling (never below the base).
        public static float Toward(float baseV, float max, float s)
        {
            // Example with baseV 0.3 and max 1: s 25 gives 0.3*25/50 = 0.15, s 50 gives 0.3, and s
            // 75 gives 0.3 + 0.7*0.5 = 0.65; an out-of-range s is clamped to 0..100 first.
            s = C100(s);
            if (s <= 50f)
            {
                return baseV * s / 50f;
            }
            // Math.Max keeps a max below baseV from pulling the upper half down, so above 50 the
            // result stays at baseV.
            return baseV + (Math.Max(max, baseV) - baseV) * (s - 50f) / 50f;
        }

        public static Tuning Resolve(Character c, Tuning custom, float thickness, float drape, float spread)
        {
            var t = Preset(c, custom);
            // k runs from -1 at thickness 0 to +1 at 100; at 100, Fluff and Reach gain 25,
            // Crowding gains 35, Narrowing loses 35 and Patchiness loses 20, each then clamped to
            // 0..100.
            var k = (C100(thickness) - 50f) / 50f;
            t.Fluff = C100(t.Fluff + 25f * k);
            t.Reach = C100(t.Reach + 25f * k);
            t.Crowding = C100(t.Crowding + 35f * k);
            t.Narrowing = C100(t.Narrowing - 35f * k);
            t.Patchiness = C100(t.Patchiness - 20f * k);
            t.DrapeChance = C01(Toward(t.DrapeChance, MaxDrapeChance, drape));
            // Lengths are rounded to whole cells, with halves going to even, and held within
            // 0..MaxDrapeLength; Overgrown's 2 at drape 75 gives 2 + 6*0.5 = 5.
            t.DrapeLength = Math.Max(0, Math.Min(MaxDrapeLength, (int)Math.Round(Toward(t.DrapeLength, MaxDrapeLength, drape))));
            // LeadChance ends at most MaxLeadChance (0.8) whatever the slider, and LeadSteps at
            // most MaxLeadSteps.
            t.LeadChance = C01(Math.Min(MaxLeadChance, Toward(t.LeadChance, MaxLeadChance, spread)));
            t.LeadSteps = Math.Max(0, Math.Min(MaxLeadSteps, (int)Math.Round(Toward(t.LeadSteps, MaxLeadSteps, spread))));
            return t;
        }

        public static float ReliefFactor(float strength, float relax)
        {
            // Example: strength 0.7 and relax 1 give 1 - 0.7 = 0.3; a relax of 0 always gives 1.
            return 1f - C01(strength) * C01(relax);
        }

        // A fast share reached linearly over fastDays, the rest approached
        // exponentially over slowDays after that.
        public static float TwoStage(float age, float fastDays, float fastShare, float slowDays)
        {
            if (age <= 0f || float.IsNaN(age))
            {
                return 0f;
            }
            fastShare = C01(fastShare);
            // A fastDays of about 0 counts the fast stage as already finished.
            var fast = fastDays <= 0.0001f ? 1f : Math.Min(1f, age / fastDays);
            var past = Math.Max(0f, age - Math.Max(0f, fastDays));
            float slow;
            if (slowDays <= 0.0001f)
            {
                // With no slow stage, the remainder arrives all at once as soon as age passes
                // fastDays.
                slow = past > 0f ? 1f : 0f;
            }
            else
            {
                slow = (float)(1d - Math.Exp(-past / slowDays));
            }
            // Example: age 30, fastDays 10, fastShare 0.6 and slowDays 20 give fast 1, past 20 and
            // slow 1 - e^-1 ≈ 0.632, so the result is 0.6 + 0.4*0.632 ≈ 0.853.
            return C01(fastShare * fast + (1f - fastShare) * slow);
        }

        public static float Relax(AgeCurve curve, float age, float fastDays, float fastShare, float slowDays, float pretendDays)
        {
            // A fastDays of about 0 turns relaxing off for both curves, before the curve is even
            // looked at.
            if (fastDays <= 0.0001f)
            {
                return 0f;
            }
            if (curve == AgeCurve.Linear)
            {
                return WrapPolicy.AgeRelax(age, fastDays, pretendDays);
            }
            // A pretendDays of 0 or more replaces the real age; a negative one leaves the real age
            // in use.
            return TwoStage(pretendDays >= 0f ? pretendDays : age, fastDays, fastShare, slowDays);
        }

        public static float PickAge(float cellAge, float lineageAge, bool useLineage)
        {
            // The lineage age wins only when asked for and older, so a line never makes a cell
            // count as younger.
            return useLineage && lineageAge > cellAge ? lineageAge : cellAge;
        }

        public static float AttemptChance(float baseChance, float relax)
        {
            baseChance = C01(baseChance);
            // Relax fills the gap between the base chance and 1: base 0.2 at relax 0.5 gives 0.2 +
            // 0.8*0.5 = 0.6, and relax 1 always gives 1.
            return C01(baseChance + (1f - baseChance) * C01(relax));
        }

        public static float AttemptRelax(float relax, float roll)
        {
            // The square root leans toward the full relax: roll 0.25 keeps half of it, and roll
            // 0.81 keeps 0.9.
            return C01(relax) * (float)Math.Sqrt(C01(roll));
        }

        public static float WrapChance(float wrapAmount, float relax)
        {
            var w = C100(wrapAmount) / 100f;
            // WrapAmount 85 gives 0.85 at relax 0, rising linearly to 1 at relax 1.
            return C01(w + (1f - w) * C01(relax));
        }

        public static bool GapHolds(float relax, float erode, float roll)
        {
            // A gap survives unless the roll falls under relax times erode; relax 0.5 and erode
            // 0.4 fill it on rolls below 0.2.
            return roll >= C01(relax) * C01(erode);
        }

        public static int AgedCount(int n, float relax, float bonus)
        {
            if (n <= 0)
            {
                return 0;
            }
            // Example: n 6, relax 0.5 and bonus 1 give round(6 * 1.5) = 9; a negative bonus counts
            // as 0.
            return (int)Math.Round(n * (1f + C01(relax) * Math.Max(0f, bonus)));
        }

        // A lead run goes on while the heading holds and the line has steps
        // left; a new run starts on a roll under the chance.
        public static bool LeadNext(int parentRun, int parentPush, int parentHeading, int stepHeading, int maxSteps, float roll, float chance, out int childRun, out int childPush)
        {
            childRun = 0;
            // The line's used count carries over even when no lead follows, so a later run still
            // finds those steps used.
            childPush = Math.Max(0, parentPush);
            // No lead when steps are off, when the step is not along z (heading 0), or when the
            // line has already used all its steps.
            if (maxSteps <= 0 || stepHeading == 0 || parentPush >= maxSteps)
            {
                return false;
            }
            // Continuing needs a run in progress and the same sign of z step; a reversal falls
            // through to a fresh roll below.
            if (parentRun > 0 && parentHeading == stepHeading)
            {
                childRun = parentRun + 1;
                childPush = parentPush + 1;
                return true;
            }
            // A new run starts at 1 and also uses one of the line's steps.
            if (roll < C01(chance))
            {
                childRun = 1;
                childPush = parentPush + 1;
                return true;
            }
            return false;
        }

        public static float LeadOffsetZ(float parentZ)
        {
            return parentZ;
        }

        public static bool GameWidthCloses(float z, float y, float maxWidth, float extraPerHeight)
        {
            // Example: z 3, y 2, maxWidth 4 and extraPerHeight 0.5 compare 3 + 1 = 4 with 4 + 1 =
            // 5, so the width does not close.
            return Math.Abs(z) + 1f > maxWidth + y * extraPerHeight;
        }

        // A hang starts from a cell on a face and goes on down, step by step,
        // up to maxLength cells; once hanging, the odds to go on are better.
        public static bool CanHang(float stepDownY, int parentHang, bool parentOnFace, int maxLength, float roll, float chance, out int childHang)
        {
            childHang = 0;
            // Only a step going down by at least 0.3 in y can hang, and only with a length above
            // 0.
            if (stepDownY > HangMinDown || maxLength <= 0)
            {
                return false;
            }
            // A hang must start from a cell on a face or continue one already hanging.
            if (parentHang <= 0 && !parentOnFace)
            {
                return false;
            }
            if (parentHang >= maxLength)
            {
                return false;
            }
            // Example: chance 0.4 starts a hang on rolls below 0.4 and continues one on rolls
            // below 0.5 + 0.2 = 0.7; a chance of 0 never hangs.
            var p = parentHang <= 0 ? C01(chance) : 0.5f + C01(chance) / 2f;
            if (chance <= 0f || roll >= p)
            {
                return false;
            }
            childHang = parentHang + 1;
            return true;
        }

        public static float HangScale(float taper)
        {
            // The scale stays within 0.5..1: taper 0.2 gives 0.8, and any taper of 0.5 or more
            // gives 0.5.
            return Math.Max(0.5f, 1f - Math.Max(0f, Math.Min(0.5f, taper)));
        }

        // Names the first cap that is reached, or "" if none.
        public static string CapHit(int onPiece, int maxPiece, int inArea, int maxArea, int loaded, int maxLoaded)
        {
            // Caps are checked from widest to narrowest; a max of 0 or less turns that cap off,
            // and reaching the max counts as hit.
            if (maxLoaded > 0 && loaded >= maxLoaded)
            {
                return "loaded cells " + loaded + "/" + maxLoaded;
            }
            if (maxArea > 0 && inArea >= maxArea)
            {
                return "cells in area " + inArea + "/" + maxArea;
            }
            if (maxPiece > 0 && onPiece >= maxPiece)
            {
                return "cells on piece " + onPiece + "/" + maxPiece;
            }
            return "";
        }
    }
}
