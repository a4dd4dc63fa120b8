using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Talretro.FlowerVases
{
    /// A kind of flower: which items count as it and how it is shown.
    internal sealed class Flower
    {
        public string Key;   // short name, also accepted in the preview list
        public string Label; // name in the settings menu

        public ConfigEntry<bool> Enabled;
        public ConfigEntry<bool> AutoUpright;
        public ConfigEntry<bool> Push, NearFade, Split;
        public ConfigEntry<string> Items, Models, OnlyChild;
        public ConfigEntry<string> Choice;   // which entry of `Options` the effective values use
        public ConfigEntry<float> Scale, HeightOffset, ExtraPitch;
        public ConfigEntry<float> Keep, Sway, Bloom, Hue;
        public ConfigEntry<float> StalkLen, StalkZone;

        /// The named alternatives to the values typed in by hand, each one
        /// given as { label, models, only child }. When `Choice` names none
        /// of them, the values typed in by hand are used.
        public string[][] Options;

        /// <summary>
        /// Names no option, so choosing it falls back to the values typed in by hand.
        /// </summary>
        public const string CustomChoice = "Custom (use the names below)";

        /// The models in use: those of the chosen option, or the ones typed
        /// in by hand. `label` looks up a given option instead of the chosen one.
        public string EffModels(string label = null)
        {
            var o = label != null ? ByLabel(label) : Pick();
            // Options hold { label, models, only child }, so 1 is models and 2 is the only-child
            // filter.
            return o != null ? o[1] : Models.Value;
        }

        /// The same for the only-child filter; empty when nothing is set.
        public string EffOnly(string label = null)
        {
            var o = label != null ? ByLabel(label) : Pick();
            return o != null ? o[2] : (OnlyChild.Value ?? "");
        }

        /// <summary>
        /// With no options or no choice setting, the hand-typed values are used.
        /// </summary>
        string[] Pick() => Options == null || Choice == null ? null : ByLabel(Choice.Value);

        string[] ByLabel(string label)
        {
            if (Options == null)
            {
                return null;
            }

            foreach (var o in Options)
            {
                // Exact, case-sensitive match; the first option with the label wins.
                if (o[0] == label)
                {
                    return o;
                }
            }

            return null;
        }

        /// Whether a prefab name is in the item list, cached against the
        /// text of the list.
        string _raw;

        readonly System.Collections.Generic.HashSet<string> _set =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        public bool Matches(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }

            var raw = Items.Value ?? "";
            // _raw starts null and raw is never null, so the first call builds the set. After that
            // it is rebuilt only when the text changes.
            if (raw != _raw)
            {
                _raw = raw;
                _set.Clear();
                // Entries are trimmed and blanks dropped. Matching ignores case.
                foreach (var part in raw.Split(','))
                {
                    var x = part.Trim();
                    if (x.Length > 0)
                    {
                        _set.Add(x);
                    }
                }
            }

            return _set.Contains(prefabName);
        }
    }
}
