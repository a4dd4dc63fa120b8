/*
 * Shared helpers for the other patches. Comma- or semicolon-separated config lists are split and
 * cached. Names are matched case-insensitively by substring, and species tests are cached per
 * instance ID. Delegates reach BaseAI's MoveTo and StopMoving through reflection. Invalidate
 * clears the config-dependent caches and tells the straw, heat, climb and hen code to reset.
 * Combine merges the straw and fire multipliers, and CountLoose counts matching item drops near a
 * point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Talretro.CreatureComforts
{
    internal static class Core
    {
        /// <summary>
        /// Keyed by the raw config string; the cached arrays are shared with every caller.
        /// </summary>
        private static readonly Dictionary<string, string[]> _tok = new Dictionary<string, string[]>();
        /// <summary>
        /// One cache of instance ID to match result per config entry. Each is cleared wholesale
        /// past 4096 entries.
        /// </summary>
        private static readonly Dictionary<ConfigEntry<string>, Dictionary<int, bool>> _kind = new Dictionary<ConfigEntry<string>, Dictionary<int, bool>>();
        private static readonly Dictionary<int, bool> _hen = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> _layer = new Dictionary<int, bool>();

        /// <summary>
        /// An open-instance delegate, so the BaseAI to act on is passed as the first argument.
        /// </summary>
        public static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            (Func<BaseAI, float, Vector3, float, bool, bool>)Delegate.CreateDelegate(
                typeof(Func<BaseAI, float, Vector3, float, bool, bool>),
                AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
        public static readonly Action<BaseAI> StopMoving =
            (Action<BaseAI>)Delegate.CreateDelegate(
                typeof(Action<BaseAI>),
                AccessTools.Method(typeof(BaseAI), "StopMoving"));
        private static readonly FieldInfo _fInst = AccessTools.Field(typeof(ItemDrop), "s_instances");

        /// <summary>
        /// Example: "a, b;;c" gives ["a","b","c"]. Null is treated as empty and gives an empty
        /// array.
        /// </summary>
        public static string[] Tokens(string s)
        {
            s = s ?? "";
            string[] t;
            if (_tok.TryGetValue(s, out t)) return t;
            t = s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                 .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            _tok[s] = t;
            return t;
        }

        /// <summary>
        /// Returns false for an empty name or an empty token list.
        /// </summary>
        public static bool NameHas(string name, string[] tokens)
        {
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < tokens.Length; i++)
                if (name.IndexOf(tokens[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// The cached result stays until Invalidate clears _kind, so a changed species list only
        /// takes effect after that.
        /// </summary>
        public static bool Is(Component c, ConfigEntry<string> words)
        {
            if (c == null) return false;
            Dictionary<int, bool> d;
            if (!_kind.TryGetValue(words, out d)) { d = new Dictionary<int, bool>(); _kind[words] = d; }
            int id = c.GetInstanceID();
            bool b;
            if (d.TryGetValue(id, out b)) return b;
            if (d.Count > 4096) d.Clear();
            b = NameHas(c.gameObject.name, Tokens(words.Value));
            d[id] = b;
            return b;
        }

        /// <summary>
        /// Depends only on the offspring prefab and no setting, so Invalidate leaves this cache
        /// alone.
        /// </summary>
        public static bool IsHen(Procreation p)
        {
            if (p == null) return false;
            int id = p.GetInstanceID();
            bool b;
            if (_hen.TryGetValue(id, out b)) return b;
            if (_hen.Count > 4096) _hen.Clear();
            b = p.m_offspring != null && Utils.GetPrefabName(p.m_offspring) == "ChickenEgg";
            _hen[id] = b;
            return b;
        }

        /// <summary>
        /// The offspring must be an item drop: either the chicken egg or offspring of a creature
        /// named in LayerSpecies.
        /// </summary>
        public static bool IsLayer(Procreation p)
        {
            if (p == null) return false;
            int id = p.GetInstanceID();
            bool b;
            if (_layer.TryGetValue(id, out b)) return b;
            if (_layer.Count > 4096) _layer.Clear();
            b = false;
            GameObject o = p.m_offspring;
            if (o != null && o.GetComponent<ItemDrop>() != null)
                b = Utils.GetPrefabName(o) == "ChickenEgg"
                    || NameHas(p.gameObject.name, Tokens(Plugin.LayerSpecies.Value));
            _layer[id] = b;
            return b;
        }

        public static string EggName(Procreation p)
        {
            return (p == null || p.m_offspring == null) ? null : Utils.GetPrefabName(p.m_offspring);
        }

        public static void Invalidate()
        {
            _kind.Clear(); _layer.Clear();
            Diet.Dirty = true;
            Straw.Rebuild();
            Heat.Reset();
            ClimbLimit.Reset();
            Hens.ResetSteer();
        }

        /// <summary>
        /// Each input is clamped to at least 1. If either is 1, the other is used as it is.
        /// Otherwise the product is capped at the larger of CombinedMax and the bigger input. Straw
        /// 2 and fire 1.5 give 3, capped to 2.5 when CombinedMax is 2.5. If CombinedMax is 1.2 the
        /// cap is 2.
        /// </summary>
        public static float Combine(float straw, float fire)
        {
            straw = Math.Max(1f, straw);
            fire = Math.Max(1f, fire);
            if (straw <= 1f || fire <= 1f) return Math.Max(straw, fire);
            return Math.Min(straw * fire, Math.Max(Math.Max(1f, Plugin.CombinedMax.Value), Math.Max(straw, fire)));
        }

        /// <summary>
        /// Reads ItemDrop's private static instance list. Distance is measured in 3D. Names are
        /// matched by prefix because spawned copies carry a suffix after the prefab name.
        /// </summary>
        public static int CountLoose(Vector3 pos, float range, string a, string b)
        {
            List<ItemDrop> all = _fInst == null ? null : _fInst.GetValue(null) as List<ItemDrop>;
            if (all == null) return 0;
            float r2 = range * range;
            int n = 0;
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop d = all[i];
                if (d == null) continue;
                if ((d.transform.position - pos).sqrMagnitude > r2) continue;
                string nm = d.gameObject.name;
                if (nm.StartsWith(a, StringComparison.OrdinalIgnoreCase) || nm.StartsWith(b, StringComparison.OrdinalIgnoreCase)) n++;
            }
            return n;
        }
    }
}
