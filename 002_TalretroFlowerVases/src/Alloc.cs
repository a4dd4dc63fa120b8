using System;
using System.Collections.Generic;

namespace Talretro.FlowerVases
{
    /// Pure share-out of a pot's stems between the different flower
    /// kinds. No Unity in here, so the arithmetic stays apart from the
    /// engine code (PotBouquet).
    internal static class Alloc
    {
        /// Split the stems of a pot between desired.Length kinds.
        ///
        /// Whatever fits shows. With fewer stems than kinds, the kinds
        /// that asked for most get one each (ties go to the earlier one).
        /// Otherwise, with `oneEach` every kind that asked for anything
        /// first gets one, and what is left of the cap is shared in
        /// proportion to each kind's weight: the number it asked for
        /// with `byStack`, or the same for all without. No kind is given
        /// more than it asked for. When what is left is less than a stem
        /// for anyone, stems go one at a time to the kind with the
        /// highest weight per stem already given.
        public static int[] Allocate(int[] desired, int cap, bool oneEach, bool byStack)
        {
            int n = desired.Length;
            var give = new int[n];
            // No kinds, or a cap of zero or less, gives an all-zero result.
            if (n == 0 || cap <= 0)
            {
                return give;
            }

            int total = 0, asking = 0;
            for (int i = 0; i < n; i++)
            {
                // A negative ask counts as zero, here and wherever it is given in full.
                total += Math.Max(0, desired[i]);
                if (desired[i] > 0) asking++;
            }

            // Everything fits, so each kind gets exactly what it asked for and the cap is not
            // filled.
            if (total <= cap)
            {
                for (int i = 0; i < n; i++)
                {
                    give[i] = Math.Max(0, desired[i]);
                }

                return give;
            }

            // More asking kinds than sockets: the most common are shown, one
            // each (ties go to the first one put in), and the pot is
            // left with fewer.
            if (cap < asking)
            {
                // Only kinds that asked for something compete. Since cap < asking here, at most cap
                // kinds get a stem.
                var idx = new List<int>();
                for (int i = 0; i < n; i++)
                {
                    if (desired[i] > 0)
                    {
                        idx.Add(i);
                    }
                }

                // List.Sort is not stable, so the index breaks ties to keep the earlier kind
                // first.
                idx.Sort((a, b) => desired[a] != desired[b]
                    ? desired[b].CompareTo(desired[a])
                    : a.CompareTo(b));
                for (int i = 0; i < idx.Count && i < cap; i++)
                {
                    give[idx[i]] = 1;
                }

                return give;
            }

            var weight = new double[n];
            for (int i = 0; i < n; i++)
            {
                // A kind nobody put anything in asks for nothing.
                weight[i] = desired[i] <= 0 ? 0.0 : byStack ? desired[i] : 1.0;
            }

            int used = 0;
            if (oneEach)
            {
                // This branch is reached only with cap >= asking, so one stem each never passes the
                // cap.
                for (int i = 0; i < n; i++)
                {
                    give[i] = desired[i] > 0 ? 1 : 0;
                    used += give[i];
                }
            }

            var left = cap - used;
            while (left > 0)
            {
                double tw = 0.0;
                for (int i = 0; i < n; i++)
                {
                    if (give[i] < desired[i])
                    {
                        tw += weight[i];
                    }
                }

                // No unfilled kind has weight left, so the remaining stems go unused.
                if (tw <= 0.0)
                {
                    break;
                }

                int moved = 0;
                for (int i = 0; i < n; i++)
                {
                    if (give[i] < desired[i])
                    {
                        // Example: left 5, weights 3 and 1 (tw 4) give floor(3.75)=3 and
                        // floor(1.25)=1. That moves 4 and leaves 1 for the next round.
                        int share = (int)Math.Floor(left * weight[i] / tw);
                        share = Math.Min(share, desired[i] - give[i]);
                        give[i] += share;
                        moved += share;
                    }
                }

                if (moved == 0)
                {
                    // What is left is less than one stem for anyone: it
                    // goes one at a time to the kind with the most weight
                    // per stem it would then have.
                    int best = -1;
                    var bestWeight = -1.0;
                    for (int i = 0; i < n; i++)
                    {
                        if (give[i] >= desired[i])
                        {
                            continue;
                        }

                        var w = weight[i] / (give[i] + 1);
                        // The small margin keeps the earlier index when two ratios are equal up to
                        // rounding.
                        if (w > bestWeight + 1e-12)
                        {
                            bestWeight = w;
                            best = i;
                        }
                    }

                    if (best < 0)
                    {
                        break;
                    }

                    give[best]++;
                    moved = 1;
                }

                // Every round moves at least one stem or breaks, so the loop ends within cap
                // rounds.
                left -= moved;
            }

            return give;
        }

        /// The order the stems are placed in: one of each kind in turn
        /// when interleaved, otherwise each kind's stems one after the
        /// other.
        public static List<int> Order(int[] counts, bool interleaved)
        {
            // Works on a copy so the caller's counts are left as they were.
            var left = (int[])counts.Clone();
            var seq = new List<int>();
            if (interleaved)
            {
                var any = true;
                while (any)
                {
                    any = false;
                    // Round-robin: counts {2, 1} give 0, 1, 0.
                    for (int i = 0; i < left.Length; i++)
                    {
                        if (left[i] > 0)
                        {
                            seq.Add(i);
                            left[i]--;
                            any = true;
                        }
                    }
                }
            }
            else
            {
                // Kind by kind: counts {2, 1} give 0, 0, 1.
                for (int i = 0; i < left.Length; i++)
                {
                    for (int g = 0; g < left[i]; g++)
                    {
                        seq.Add(i);
                    }
                }
            }

            return seq;
        }
    }
}
