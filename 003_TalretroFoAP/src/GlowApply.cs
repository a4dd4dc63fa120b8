using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using static UnityEngine.ParticleSystem;

namespace Talretro.FoAP
{
    // Drives the particle glow of an equipped item from its glow settings.
    //
    // A magic weapon's look comes from ParticleIntensityScaler on a child of its prefab. Its
    // intensity is set from the chosen strength, its systems and lights are recoloured when a
    // colour is chosen, and the emitting transforms are scaled and moved along the model.
    // A bare fist has no scaler of its own and may be given a donor's effect instead.
    // The intensity formula lives in GlowRules.
    internal static class GlowApply
    {
        // ParticleIntensityScaler's own method that pushes its intensity onto its systems.
        private static readonly MethodInfo ApplyIntensity = AccessTools.Method(typeof(ParticleIntensityScaler), "ApplyIntensity");

        /// <summary>
        /// Returns the snapshot kept on the scaler's object, taking it on first call only, so later
        /// colour, scale and intensity writes never become the baseline.
        /// </summary>
        private static GlowBase Prepare(ParticleIntensityScaler sc)
        {
            // An existing base means the originals are already captured; taking them again now
            // would record our own edited values as the originals.
            GlowBase b = sc.GetComponent<GlowBase>();
            if (b != null) return b;

            b = sc.gameObject.AddComponent<GlowBase>();

            // The intensity live when we first saw it, from which every strength is derived.
            b.BaseIntensity = sc.intensity;
            b.HaveBase = true;
            // The scaler's own colour flags, restored whenever no colour is chosen.
            b.OrigStart = sc.affectStartColor;
            b.OrigOverLife = sc.affectColorOverLifetime;

            b.Systems = sc.GetComponentsInChildren<ParticleSystem>(true);
            b.StartColours = new MinMaxGradient[b.Systems.Length];
            b.OverLife = new Gradient[b.Systems.Length];
            b.OverLifeOn = new bool[b.Systems.Length];
            for (int i = 0; i < b.Systems.Length; i++)
            {
                MainModule main = b.Systems[i].main;
                b.StartColours[i] = main.startColor;

                ColorOverLifetimeModule olt = b.Systems[i].colorOverLifetime;
                b.OverLifeOn[i] = olt.enabled;
                // Only an enabled over-lifetime module in Gradient mode is snapshotted; other
                // entries stay null and Colourize leaves those modules alone.
                if (olt.enabled && olt.color.mode == ParticleSystemGradientMode.Gradient && olt.color.gradient != null)
                {
                    // Snapshot the keys so the original survives later writes to the module.
                    Gradient snap = new Gradient();
                    snap.SetKeys(olt.color.gradient.colorKeys, olt.color.gradient.alphaKeys);
                    b.OverLife[i] = snap;
                }
            }

            b.Lights = sc.GetComponentsInChildren<Light>(true);
            b.LightColours = new Color[b.Lights.Length];
            for (int i = 0; i < b.Lights.Length; i++) b.LightColours[i] = b.Lights[i].color;

            // The tips we scale from: the uppermost of the emitting/lighting transforms, so a
            // nested system is moved only through its parent.
            HashSet<Transform> own = new HashSet<Transform>();
            foreach (ParticleSystem s in b.Systems) own.Add(s.transform);
            foreach (Light l in b.Lights) own.Add(l.transform);
            List<Transform> tips = new List<Transform>();
            foreach (Transform t in own)
            {
                bool child = false;
                // The climb stops below the root, so the item's root never counts as a parent; a
                // transform is skipped only when one of its own ancestors emits or lights.
                for (Transform p = t.parent; p != null && p != sc.transform.root; p = p.parent)
                    if (own.Contains(p)) { child = true; break; }
                if (!child) tips.Add(t);
            }
            b.Tops = tips.ToArray();
            b.TopPos = new Vector3[b.Tops.Length];
            // Local values are stashed so Place can reset them before each move and resize.
            for (int i = 0; i < b.Tops.Length; i++) b.TopPos[i] = b.Tops[i].localPosition;
            b.TopScale = new Vector3[b.Tops.Length];
            for (int i = 0; i < b.Tops.Length; i++) b.TopScale[i] = b.Tops[i].localScale;

            b.Modes = new ParticleSystemScalingMode[b.Systems.Length];
            // Stashed modes are restored when the size is back at 1.
            for (int i = 0; i < b.Systems.Length; i++) b.Modes[i] = b.Systems[i].main.scalingMode;
            b.LightRange = new float[b.Lights.Length];
            for (int i = 0; i < b.Lights.Length; i++) b.LightRange[i] = b.Lights[i].range;

            return b;
        }

        /// <summary>
        /// With on false every system and light gets its stashed colour back; with on true the hue
        /// becomes c and the original alphas are kept.
        /// </summary>
        private static void Colourize(GlowBase b, bool on, Color c)
        {
            for (int i = 0; i < b.Systems.Length; i++)
            {
                ParticleSystem s = b.Systems[i];
                if (s == null) continue;
                MainModule main = s.main;

                if (!on)
                {
                    main.startColor = b.StartColours[i];
                }
                else
                {
                    // Keep the original alpha so a faint layer of a multi-system effect stays faint.
                    MinMaxGradient g0 = b.StartColours[i];
                    float a = 1f;
                    try
                    {
                        // A single colour gives its alpha, two colours the higher one, a gradient
                        // the first alpha key of its max gradient; any other mode, or an exception
                        // while reading, gives 1.
                        if (g0.mode == ParticleSystemGradientMode.Color) a = g0.color.a;
                        else if (g0.mode == ParticleSystemGradientMode.TwoColors) a = Mathf.Max(g0.colorMin.a, g0.colorMax.a);
                        else if (g0.mode == ParticleSystemGradientMode.Gradient || g0.mode == ParticleSystemGradientMode.TwoGradients)
                            a = g0.gradientMax != null && g0.gradientMax.alphaKeys.Length > 0 ? g0.gradientMax.alphaKeys[0].alpha : 1f;
                        else a = 1f;
                    }
                    catch (Exception) { a = 1f; }

                    main.startColor = new MinMaxGradient(new Color(c.r, c.g, c.b, a));
                }

                if (b.OverLifeOn[i] && b.OverLife[i] != null)
                {
                    ColorOverLifetimeModule olt = s.colorOverLifetime;
                    if (!on)
                    {
                        olt.color = new MinMaxGradient(b.OverLife[i]);
                    }
                    else
                    {
                        Gradient recol = new Gradient();
                        GradientColorKey[] ck = b.OverLife[i].colorKeys;
                        GradientColorKey[] nk = new GradientColorKey[ck.Length];
                        // Every key takes the chosen colour at its original time, so only the
                        // alpha keys keep their shape.
                        for (int k = 0; k < ck.Length; k++) nk[k] = new GradientColorKey(c, ck[k].time);
                        // A gradient with no colour keys gets a flat two-key gradient of the
                        // chosen colour.
                        if (nk.Length == 0) nk = new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) };
                        recol.SetKeys(nk, b.OverLife[i].alphaKeys);
                        olt.color = new MinMaxGradient(recol);
                    }
                }
            }

            for (int i = 0; i < b.Lights.Length; i++)
            {
                if (b.Lights[i] == null) continue;
                b.Lights[i].color = on ? c : b.LightColours[i];
            }
        }

        // World bounds of the mesh renderers of the item model; particles, trails and lines
        // are left out.
        private static Bounds? ModelBounds(GameObject inst)
        {
            Bounds? b = null;
            Renderer[] rs = inst.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                if (r is ParticleSystemRenderer) continue;
                if (r is TrailRenderer || r is LineRenderer) continue;
                // Only mesh and skinned mesh renderers count; returns null when there are none.
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                if (!b.HasValue) b = r.bounds;
                else
                {
                    // Bounds is a struct and Value hands back a copy, so the copy is grown and
                    // stored again.
                    Bounds tmp = b.Value;
                    tmp.Encapsulate(r.bounds);
                    b = tmp;
                }
            }
            return b;
        }

        // Shape the effect: uniform size, then a move to the chosen anchor on the model's long
        // axis, plus the anchor's offsets in steps of 5 cm.
        private static void Place(GameObject inst, GlowBase b, GlowSettings st)
        {
            if (b.Tops == null || b.Tops.Length == 0) return;

            // A size that is not there is not a size.
            if (st.Size <= 0f) st.Size = 1f;

            // Back to the stashed layout first, so every Apply is from the same origin.
            for (int i = 0; i < b.Tops.Length; i++)
                if (b.Tops[i] != null) { b.Tops[i].localPosition = b.TopPos[i]; b.Tops[i].localScale = b.TopScale[i] * st.Size; }

            // A resized effect has its systems follow the hierarchy's scale; at the original size
            // each keeps its own mode.
            for (int i = 0; i < b.Systems.Length; i++)
                if (b.Systems[i] != null)
                {
                    MainModule main = b.Systems[i].main;
                    // Sizes within 0.005 of 1 count as the original size; at 1.004 each system
                    // keeps its stashed mode.
                    main.scalingMode = Math.Abs(st.Size - 1f) < 0.005f ? b.Modes[i] : ParticleSystemScalingMode.Hierarchy;
                }

            for (int j = 0; j < b.Lights.Length; j++)
                if (b.Lights[j] != null) b.Lights[j].range = b.LightRange[j] * st.Size;

            int anchor = st.Anchor;
            int xo = st.GetOff(anchor, 0), yo = st.GetOff(anchor, 1), zo = st.GetOff(anchor, 2);
            bool offset = xo != 0 || yo != 0 || zo != 0;

            // No anchor and no offsets: the effect stays in its stashed place, only resized.
            if (anchor <= 0 && !offset) return;

            Bounds? mb = ModelBounds(inst);
            // Without mesh bounds there is no axis to place along, so the effect is not moved.
            if (mb == null) return;
            Bounds bd = mb.Value;

            // The model's long axis and its two ends.
            Vector3 sizeC = bd.size;
            // Ties go to x, then y: a size of (0.1, 1.2, 0.1) picks y.
            int axis = sizeC.x >= sizeC.y && sizeC.x >= sizeC.z ? 0 : sizeC.y >= sizeC.z ? 1 : 2;
            Vector3 u = axis == 0 ? Vector3.right : (axis == 1 ? Vector3.up : Vector3.forward);

            float half = sizeC[axis] * 0.5f;
            Vector3 endA = bd.center + u * half;
            Vector3 endB = bd.center - u * half;

            // The tip is the end farther from the item's origin, the base the nearer one.
            Vector3 here = inst.transform.position;
            // On a tie endA is taken as the tip.
            bool aFar = (endA - here).sqrMagnitude >= (endB - here).sqrMagnitude;
            Vector3 tip = aFar ? endA : endB;
            Vector3 butt = aFar ? endB : endA;
            Vector3 outward = aFar ? u : -u;

            // The average world position of the tips is the point being moved.
            Vector3 q = Vector3.zero; int n = 0;
            for (int i = 0; i < b.Tops.Length; i++) if (b.Tops[i] != null) { q += b.Tops[i].position; n++; }
            if (n == 0) return;
            q /= n;

            Vector3 dest;
            if (anchor == 3) dest = butt;                                       // toward the guard
            else if (anchor == 1) dest = tip;                                   // toward the blade
            else if (anchor == 2) dest = bd.center;                             // weapon centre
            else dest = q;                                                      // where it is

            if (offset)
            {
                // Offsets run along the outward direction and two axes across it.
                Vector3 lt = inst.transform.InverseTransformDirection(outward);
                // ax is the item's local axis closest to the outward direction; up and side are
                // its other two local axes.
                int ax = Mathf.Abs(lt.x) >= Mathf.Abs(lt.y) && Mathf.Abs(lt.x) >= Mathf.Abs(lt.z) ? 0 : Mathf.Abs(lt.y) >= Mathf.Abs(lt.z) ? 1 : 2;
                Vector3 up = ax == 0 ? Vector3.up : Vector3.right;
                Vector3 side = ax == 2 ? Vector3.up : Vector3.forward;
                Vector3 aw = inst.transform.TransformDirection(up);
                Vector3 aa = inst.transform.TransformDirection(side);
                // Each offset step is 5 cm: xo = 3 moves the effect 0.15 m outward.
                dest += (outward * xo + aw * yo + aa * zo) * 0.05f;
            }

            // All tips shift by the same vector, so their layout relative to each other is kept.
            Vector3 off = dest - q;
            for (int i = 0; i < b.Tops.Length; i++) if (b.Tops[i] != null) b.Tops[i].position += off;
        }

        // Centre the effect on the item: its systems are moved so their average sits on the
        // followed hand, or on the item's origin when there is none.
        private static void CentreOnModel(GameObject inst, GameObject fx)
        {
            Vector3 sum = Vector3.zero; int n = 0;
            foreach (ParticleSystem s in fx.GetComponentsInChildren<ParticleSystem>(true)) { sum += s.transform.position; n++; }
            foreach (Light l in fx.GetComponentsInChildren<Light>(true)) { sum += l.transform.position; n++; }
            // With no systems or lights the effect's own origin stands for their average.
            Vector3 cur = n > 0 ? sum / n : fx.transform.position;
            GlowFollow gf = fx.GetComponent<GlowFollow>();
            Vector3 want = gf != null && gf.Target != null ? gf.Target.position : inst.transform.position;
            // Records how far the parts' average sits from the effect's pivot.
            if (gf != null) gf.Offset = cur - fx.transform.position;
            fx.transform.position += want - cur;
            if (Cfg.LogDetails.Value)
            {
                Bounds? b = ModelBounds(inst);
                Plugin.Log.LogInfo("glow: fist effect moved " + (want - cur).magnitude.ToString("0.00") + " m to the item origin; model bounds centre is "
                    + (b.HasValue ? (b.Value.center - want).magnitude.ToString("0.00") + " m from it, size " + b.Value.size.ToString("0.00") : "unknown")
                    + "; effect has " + n + " parts, host scale " + fx.transform.lossyScale.ToString("0.00"));
            }
        }

        // A bare fist has no ParticleIntensityScaler at all. It gets a copy of a donor's effect
        // tree, stripped of its mesh renderers and mesh filters.
        private static ParticleIntensityScaler AddFistGlow(GameObject inst, Transform hand)
        {
            ParticleIntensityScaler existing = inst.GetComponentInChildren<ParticleIntensityScaler>(true);
            // A scaler already under the item is reused, so repeated calls never stack a second
            // copy.
            if (existing != null) return existing;

            ParticleIntensityScaler donor = GlowStore.Donor();
            // No donor yet means no fist glow.
            if (donor == null) return null;

            GameObject fx = UnityEngine.Object.Instantiate(donor.gameObject, inst.transform, false);
            // This name is what Apply and GlowSync look for; they must stay in step.
            fx.name = "FoapFistGlow";
            foreach (Renderer r in fx.GetComponentsInChildren<Renderer>(true))
                if (r is MeshRenderer || r is SkinnedMeshRenderer) UnityEngine.Object.Destroy(r);
            foreach (MeshFilter f in fx.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.Destroy(f);
            fx.transform.localPosition = Vector3.zero;
            fx.transform.localRotation = Quaternion.identity;
            // The copy takes the donor's active state; it is forced on here.
            fx.SetActive(true);

            ParticleIntensityScaler sc = fx.GetComponent<ParticleIntensityScaler>();

            // The effect follows the hand it is worn on.
            if (hand != null)
            {
                GlowFollow gf = fx.AddComponent<GlowFollow>();
                gf.Target = hand;
                gf.Offset = Vector3.zero;
            }

            return sc;
        }

        // Applies the settings to every ParticleIntensityScaler under the item instance, adding a
        // fist effect first where one is due. Returns whether any scaler was there to apply to.
        public static bool Apply(GameObject inst, int itemHash, int quality, GlowSettings s, Transform hand)
        {
            if (inst == null) return false;

            ObjectDB odb = ObjectDB.instance;
            GameObject item = odb != null ? odb.GetItemPrefab(itemHash) : null;
            if (item == null) return false;
            ItemDrop id = item.GetComponent<ItemDrop>();
            if (id == null) return false;
            ItemDrop.ItemData.SharedData shared = id.m_itemData.m_shared;

            bool fist = GlowStore.FistAvailable && Cfg.FistGlow.Value && GlowStore.IsFist(shared) && !GlowStore.PrefabGlows(item.name);
            ParticleIntensityScaler[] scs = inst.GetComponentsInChildren<ParticleIntensityScaler>(true);

            // The fist effect is added only for a hand slot and only when the quality is above the
            // item's maximum.
            if (scs.Length == 0 && fist && hand != null && quality > shared.m_maxQuality)
            {
                // A fist raised past its maximum quality gets the donor's effect.
                AddFistGlow(inst, hand);
                if (Cfg.LogDetails.Value)
                    Plugin.Log.LogInfo("glow: fist effect added to " + item.name);
                // Returns false even after adding, so the caller clears its stamp and applies the
                // settings on a later tick.
                return false;
            }
            if (scs.Length == 0) return false;


            foreach (ParticleIntensityScaler sc in scs)
            {
                if (sc == null) continue;
                // Centring and levelling happen once, before the base exists; Prepare then records
                // this level as the base intensity.
                if (sc.gameObject.name == "FoapFistGlow" && sc.GetComponent<GlowBase>() == null)
                {
                    CentreOnModel(inst, sc.gameObject);
                    // The level is at least one above the donor's maximum quality.
                    int fl = Math.Max(Glow.Clamp(itemHash, quality), sc.maxQuality + 1);
                    // E.g. maxQuality 4, multiplier 0.5, clamped quality 3: fl = 5, intensity 1 +
                    // 1 × 0.5 = 1.5.
                    sc.intensity = 1f + (fl - sc.maxQuality) * sc.itemDropLevelMultiplier;
                    // Skipped when the method could not be found; the intensity is still stored.
                    if (ApplyIntensity != null) ApplyIntensity.Invoke(sc, null);
                    if (Cfg.LogDetails.Value)
                        Plugin.Log.LogInfo("glow: fist effect level " + fl + " intensity " + sc.intensity.ToString("0.00"));
                }

                // One base per scaler: each is the intensity its own effect had when first met.
                GlowBase b = Prepare(sc);
                bool colour = s.HasColour;
                // While a colour is chosen the scaler must not write colours itself; otherwise its
                // original flags return.
                sc.affectStartColor = !colour && b.OrigStart;
                sc.affectColorOverLifetime = !colour && b.OrigOverLife;

                // Strength is held to 0–10 before the intensity formula.
                float strength = Mathf.Clamp(s.Strength, 0f, 10f);
                sc.intensity = GlowRules.Intensity(b.BaseIntensity, strength);
                if (ApplyIntensity != null) ApplyIntensity.Invoke(sc, null);

                // White is passed only as a placeholder; with colour off Colourize restores the
                // originals and ignores it.
                Colourize(b, colour, colour ? (Color)s.Colour : Color.white);
                Place(inst, b, s);
            }

            return true;
        }
    }
}
