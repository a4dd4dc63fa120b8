/*
 * Watches a pot's inventory on a timer and keeps one child object holding a small bunch of flower
 * models that matches the pot's contents. Tick calls Run every quarter second, and after the first
 * exception it stops for good. Run hashes the items, stacks, slot count and per-pot settings into
 * a signature and does nothing while that and Cfg.Version are unchanged. On a change it tears down
 * the old bouquet, merges matching items into Entry records through Add and hands them to Build.
 * Build turns counts into stems with Alloc and places each one with a generator seeded from the
 * pot's position, so an unchanged pot gets the same layout again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Talretro.FlowerVases
{
    /// All the flowers put in together, turned into one small bunch sat
    /// in the pot: always the same one for the same flowers and the
    /// same pot, and torn away if there is nothing left to show.
    internal sealed class PotBouquet : MonoBehaviour
    {
        const string RootName = "TalretroFlowerBouquet";

        /// <summary>
        /// _sig and _ver hold the signature and config version of the last rebuild. _hasPot caches
        /// the measured pot bounds in _pot, _logged makes the missing-mesh warning print once, and
        /// _failed is set by Tick.
        /// </summary>
        Container _cont;
        GameObject _root;
        /// <summary>
        /// Meshes handed back through StemMesh.Apply. ClearMeshes destroys them itself, because
        /// destroying the bouquet's GameObjects does not free mesh objects.
        /// </summary>
        readonly List<Mesh> _meshes = new List<Mesh>();
        Bounds _pot;
        bool _hasPot, _logged, _failed;
        int _sig = int.MinValue, _ver = -1;

        void ClearMeshes()
        {
            foreach (var m in _meshes)
            {
                if (m != null)
                {
                    Destroy(m);
                }
            }

            _meshes.Clear();
        }

        void Awake()
        {
            _cont = GetComponent<Container>();
            // The random first delay of up to 0.25 s staggers pots, so they do not all run Run in
            // the same frame.
            InvokeRepeating(nameof(Tick), UnityEngine.Random.value * 0.25f, 0.25f);
        }

        void OnDestroy()
        {
            CancelInvoke();
            ClearMeshes();
        }

        /// <summary>
        /// Cuts the name at the first "(Clone)" and trims it, so "Pot (Clone)" becomes "Pot". Names
        /// without the marker are returned unchanged.
        /// </summary>
        static string PrefabName(GameObject go)
        {
            var n = go.name;
            var cut = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return cut < 0 ? n : n.Substring(0, cut).Trim();
        }

        void Tick()
        {
            if (_failed)
            {
                return;
            }

            try
            {
                Run();
            }
            catch (Exception e)
            {
                // Once set, every later Tick returns at once, so a pot that threw stays without a
                // bouquet until this component is created again.
                _failed = true;
                Plugin.Log.LogError("FlowerVases: pot '" + PrefabName(gameObject) + "' switched off after an error: " + e);
                if (_root != null)
                {
                    Destroy(_root);
                }
            }
        }

        void Run()
        {
            // Resetting _sig makes turning the feature back on rebuild the bouquet even if the
            // pot's contents did not change.
            if (!Cfg.Enabled.Value)
            {
                if (_root != null)
                {
                    Destroy(_root);
                    _root = null;
                    ClearMeshes();
                    _sig = int.MinValue;
                }

                return;
            }

            var inv = _cont != null ? _cont.GetInventory() : null;
            if (inv == null)
            {
                return;
            }

            // At 0 or below, distance is ignored. Otherwise the squared distance is compared with
            // near squared. While the player is too far away, or no local player exists, the
            // change check below is skipped, so contents changed meanwhile are picked up on
            // return.
            var near = Cfg.ShowDistance.Value;
            if (near > 0f)
            {
                var pl = Player.m_localPlayer;
                if (pl == null)
                {
                    return;
                }

                var show = (pl.transform.position - transform.position).sqrMagnitude <= near * near;
                if (_root != null && _root.activeSelf != show)
                {
                    _root.SetActive(show);
                }

                if (!show)
                {
                    return;
                }
            }
            var slots = inv.GetWidth() * inv.GetHeight();
            var pname = PrefabName(gameObject);
            // Any pot whose prefab name contains "red", in any case, follows the RedPots setting.
            // Every other pot follows GreenPots.
            var red = pname.IndexOf("red", StringComparison.OrdinalIgnoreCase) >= 0;
            var sized = Cfg.SizeEnabled(slots) && (red ? Cfg.RedPots.Value : Cfg.GreenPots.Value);
            var items = inv.GetAllItems();
            // A 17/31 rolling hash over each item's drop prefab id and stack, in inventory order.
            // It wraps on overflow, because C# integer arithmetic is unchecked by default.
            var sig = 17;
            foreach (var it in items)
            {
                sig = sig * 31 + (it.m_dropPrefab != null ? it.m_dropPrefab.GetInstanceID() : 0);
                sig = sig * 31 + it.m_stack;
            }

            sig = sig * 31 + slots + (sized ? 1 : 0) + (Cfg.Preview.Value ? 7 : 0);
            sig = sig * 31 + PotSettings.Signature(_cont, inv);
            if (sig == _sig && Cfg.Version == _ver)
            {
                return;
            }

            _sig = sig;
            _ver = Cfg.Version;

            // The old bouquet is removed before the sized check, so a pot that no longer qualifies
            // is left empty.
            if (_root != null)
            {
                Destroy(_root);
                _root = null;
            }

            ClearMeshes();
            if (!sized)
            {
                return;
            }


            var all = Cfg.Flowers;
            var entries = new List<Entry>();
            // Each item counts as the first enabled kind in Cfg.Flowers whose item list holds its
            // prefab name. Its slot's model, hue, Cm and size come from its grid position.
            for (var i = 0; i < items.Count; i++)
            {
                var it = items[i];
                var fname = it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
                if (fname == null)
                {
                    continue;
                }

                for (var k = 0; k < all.Length; k++)
                {
                    if (all[k].Enabled.Value && all[k].Matches(fname))
                    {
                        var chosen = PotSettings.GetSlot(_cont, it.m_gridPos.x, it.m_gridPos.y);
                        Add(entries, k, chosen.Model, chosen.Hue, chosen.Cm, chosen.Sz, it.m_stack);
                        break;
                    }
                }
            }

            // Preview flowers appear only in an empty pot. Each comma-separated word adds
            // PreviewStack to every enabled kind whose Key or Label equals it, ignoring case. A
            // repeated word merges into the same Entry and doubles the count.
            if (Cfg.Preview.Value && items.Count == 0)
            {
                foreach (var w in Cfg.PreviewKinds.Value.Split(','))
                {
                    var key = w.Trim();
                    for (var k = 0; k < all.Length; k++)
                    {
                        if (all[k].Enabled.Value
                            && (string.Equals(all[k].Key, key, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(all[k].Label, key, StringComparison.OrdinalIgnoreCase)))
                        {
                            Add(entries, k, null, float.NaN, 0, 0, Cfg.PreviewStack.Value);
                        }
                    }
                }
            }

            if (entries.Count == 0)
            {
                return;
            }

            // Measured once and then cached. While measuring fails, it is retried on every
            // rebuild, but the warning is logged only the first time.
            if (!_hasPot)
            {
                _hasPot = Geo.BoundsOf(transform, null, out _pot);
            }

            if (!_hasPot)
            {
                if (!_logged)
                {
                    Plugin.Log.LogWarning("FlowerVases: pot '" + pname + "' has no mesh to measure; skipped.");
                    _logged = true;
                }

                return;
            }
            Build(entries, slots, pname);
        }

        /// <summary>
        /// Does a linear search with Entry.Same, which treats two hues within 0.5 of each other as
        /// equal and two NaN hues as equal. A match only adds n to Count; otherwise a new Entry is
        /// appended.
        /// </summary>
        static void Add(List<Entry> list, int f, string model, float hue, int cm, int sz, int n)
        {
            foreach (var e in list)
            {
                if (e.Same(f, model, hue, cm, sz))
                {
                    e.Count += n;
                    return;
                }
            }

            list.Add(new Entry { Flower = f, Model = model, Hue = hue, Cm = cm, Sz = sz, Count = n });
        }

        // All the kinds in a pot make one bouquet: each kind gets a share of
        // the pot's stems, then the stems are set out either interleaved on a
        // golden-angle spiral or each kind in its own sector of the mouth.
        void Build(List<Entry> entries, int slots, string pname)
        {
            // The golden angle in radians, about 137.5°. Successive spiral stems turned by it
            // never line up. The pot's own mix setting overrides Cfg.MixMode when it is not empty.
            const double GoldenAngle = 2.39996323;

            var all = Cfg.Flowers;
            var look = Cfg.LookFor(PotSettings.GetPreset(_cont));
            var mix = PotSettings.GetMix(_cont);
            var interleaved = (mix.Length > 0 ? mix : Cfg.MixMode.Value) == "Interleaved";

            // Only the kinds that have a model to show take part in the share.
            var kinds = new List<Entry>();
            var tmpls = new List<Template>();
            var desired = new List<int>();
            foreach (var e in entries)
            {
                // Entries whose kind has no model template are dropped, so kinds, tmpls, desired
                // and later give share the same index. Desired stems are Count divided by PerStem
                // rounded up, with at least 1: PerStem 3 and Count 7 give (7+2)/3 = 3.
                var t = Models.Get(all[e.Flower], e.Model, e.Hue);
                if (t != null)
                {
                    kinds.Add(e);
                    tmpls.Add(t);
                    desired.Add(Math.Max(1, (e.Count + look.PerStem - 1) / look.PerStem));
                }
            }

            if (kinds.Count == 0)
            {
                return;
            }

            // The "Rings" pattern orders stems kind by kind while still using the spiral below.
            // The spiral radius grows with i, so the first kind fills the middle and each later
            // kind forms a ring around it.
            var capFor = look.MaxFor(slots);
            var give = Alloc.Allocate(desired.ToArray(), capFor, Cfg.OneEach.Value, Cfg.ShareByStack.Value);

            var pattern = PotSettings.GetPattern(_cont);
            var seq = Alloc.Order(give, interleaved && pattern != "Rings");

            var shown = seq.Count;
            if (shown == 0)
            {
                return;
            }


            // Parented with worldPositionStays false, so every stem position below is local to the
            // pot.
            _root = new GameObject(RootName);
            _root.transform.SetParent(transform, false);

            // The mouth radius is the smaller horizontal extent times MouthRadius percent: extents
            // 0.2 and 0.3 with 80 give 0.16. Spread then scales that into the placement radius,
            // and Depth lowers the base below the top of the bounds.
            var mouthRadius = Mathf.Min(_pot.extents.x, _pot.extents.z) * Cfg.MouthRadius.Value / 100f;
            var ringRadius = mouthRadius * look.Spread / 100f;
            var boundary = _pot.max.y - Cfg.Depth.Value;
            var center = new Vector3(_pot.center.x, boundary, _pot.center.z);

            var ptf = transform.position;
            // The position is rounded to tenths and mixed with large primes and Cfg.Seed. The same
            // pot in the same place always gets the same seed, and spin turns the whole pattern by
            // a seeded angle.
            var seed = Mathf.RoundToInt(ptf.x * 10f) * 73856093 ^ Mathf.RoundToInt(ptf.y * 10f) * 83492791
                       ^ Mathf.RoundToInt(ptf.z * 10f) * 19349663 ^ Cfg.Seed.Value * 7919;
            var rnd = new System.Random(seed);
            var spin = rnd.NextDouble() * Math.PI * 2.0;
            var kindCount = kinds.Count;

            if (interleaved && pattern == "Random")
            {
                // Shuffled with a generator of its own.
                var shuffle = new System.Random(seed ^ 0x5BD1E995);
                // Fisher–Yates shuffle. Because it uses its own generator, the draws from rnd for
                // tilt and twist below stay the same as with other patterns.
                for (var i = seq.Count - 1; i > 0; i--)
                {
                    var j = shuffle.Next(i + 1);
                    var tmp = seq[i];
                    seq[i] = seq[j];
                    seq[j] = tmp;
                }
            }

            for (var i = 0; i < shown; i++)
            {
                var k = seq[i];
                double dir, radius;
                if (interleaved)
                {
                    // Evenly spread over the mouth on a spiral.
                    dir = spin + i * GoldenAngle;
                    // The square root gives each stem an equal area. For 4 stems the radii are
                    // 0.35, 0.61, 0.79 and 0.94 of ringRadius; a single stem sits in the middle.
                    radius = shown == 1 ? 0.0 : Math.Sqrt((i + 0.5) / shown);
                }
                else
                {
                    // Each kind in its own sector, scattered within it.
                    var sector = Math.PI * 2.0 / kindCount;
                    // Kind k owns the angle range starting at spin + k·sector and uses only 90% of
                    // it, which leaves a gap between kinds. The square root of a uniform draw
                    // spreads stems evenly over the sector's area.
                    dir = spin + sector * k + rnd.NextDouble() * sector * 0.9;
                    radius = shown == 1 ? 0.0 : Math.Sqrt(rnd.NextDouble());
                }

                var rr = (float)radius * ringRadius;

                var cos = (float)Math.Cos(dir);
                var sin = (float)Math.Sin(dir);

                // Cm is read as centimetres and added to the kind's HeightOffset.
                var pos3 = center + new Vector3(rr * cos, all[kinds[k].Flower].HeightOffset.Value + kinds[k].Cm / 100f, rr * sin);

                // Stems further from the middle lean further outwards.
                var outward = ringRadius > 0.0001f ? Mathf.Clamp01(rr / ringRadius) : 0f;
                // The lean rises from 35% of look.Lean at the centre to all of it at the rim: Lean
                // 20 gives 7° in the middle and 20° at the edge.
                var lean = look.Lean * (0.35f + 0.65f * outward);
                var radial = new Vector3(cos, 0f, sin);
                var zr = Quaternion.AngleAxis(lean, Vector3.Cross(Vector3.up, radial));
                // A random extra tilt of up to look.Tilt about a random horizontal axis is applied
                // on top of the lean. A random turn about the stem's own up axis comes last.
                var flop = look.Tilt * (float)rnd.NextDouble();
                var twist = (float)(rnd.NextDouble() * 360.0);
                zr = Quaternion.AngleAxis(flop, new Vector3(Mathf.Cos(twist * Mathf.Deg2Rad), 0f, Mathf.Sin(twist * Mathf.Deg2Rad))) * zr;
                zr *= Quaternion.AngleAxis((float)(rnd.NextDouble() * 360.0), Vector3.up);

                // yv and zv each fall within ±HVar% and ±SVar% of 1. Sz is shifted by 2 to index
                // SizeMult, so Sz 0 reads SizeMult[2].
                var yv = 1f + look.HVar / 100f * (float)(rnd.NextDouble() * 2.0 - 1.0);
                var zv = 1f + look.SVar / 100f * (float)(rnd.NextDouble() * 2.0 - 1.0);
                var yr = look.Height * yv * zv * Cfg.GlobalScale.Value / 100f * all[kinds[k].Flower].Scale.Value / 100f * PotSettings.SizeMult[kinds[k].Sz + 2];

                var stem = new GameObject("stem");
                stem.transform.SetParent(_root.transform, false);
                stem.transform.localPosition = pos3;
                stem.transform.localRotation = zr;
                // The template picks a model variant from the stem index i. The clip radius passed
                // on is ClipRadius percent of the mouth radius.
                var model = UnityEngine.Object.Instantiate(tmpls[k].Pick(i), stem.transform, false);
                model.name = all[kinds[k].Flower].Key;
                model.SetActive(true);
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.Euler(all[kinds[k].Flower].ExtraPitch.Value, 0f, 0f);
                model.transform.localScale = Vector3.one * yr;
                StemMesh.Apply(model, stem.transform, transform, _pot, mouthRadius * Cfg.ClipRadius.Value / 100f,
                    Cfg.ClipMouth.Value,
                    all[kinds[k].Flower].StalkLen.Value,
                    all[kinds[k].Flower].StalkZone.Value,
                    yr, _meshes);
            }

            // Done after all stems exist, so every object created above is covered.
            SetLayer(_root, gameObject.layer);

            if (Cfg.LogDetails.Value)
            {
                var sb = new StringBuilder();
                // give[i] belongs to kinds[i], because both lists share the same index order.
                for (int i = 0; i < kinds.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(", ");
                    }

                    sb.Append(all[kinds[i].Flower].Label)
                      .Append(kinds[i].Model != null ? " [" + kinds[i].Model + "]" : "")
                      .Append(float.IsNaN(kinds[i].Hue) ? "" : " hue " + kinds[i].Hue.ToString("0"))
                      .Append(" x").Append(kinds[i].Count).Append(" -> ").Append(give[i]).Append(" stems");
                }

                Plugin.Log.LogInfo("Bouquet in '" + pname + "' (" + slots + " slot" + (slots == 1 ? "" : "s") + ", cap "
                    + capFor + "): " + sb + "; pot size " + _pot.size.x.ToString("0.00") + " x " + _pot.size.y.ToString("0.00") + " x " + _pot.size.z.ToString("0.00") + " m");
            }
        }

        // The bouquet takes the pot's layer, all the way down.
        static void SetLayer(GameObject go, int layer)
        {
            // includeInactive is true, so hidden children and the root itself are set as well.
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }
        }
    }
}
