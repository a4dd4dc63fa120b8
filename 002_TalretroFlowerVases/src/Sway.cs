using UnityEngine;

namespace Talretro.FlowerVases
{
    /// <summary>Identifies the procedural-motion material properties (leaf sway, bending, wind…)
    /// by property NAME, so every tree/plant shader is covered without per-shader knowledge.</summary>
    internal static class Sway
    {
        /// <summary>
        /// These are matched as case-insensitive substrings, so a name like "_WindStrength" counts.
        /// </summary>
        static readonly string[] Motion = { "sway", "bend", "wind", "wave", "flutter", "ripple" };

        public static bool IsMotion(string propName)
        {
            string n = propName.ToLowerInvariant();
            // This is checked first, so a deadzone name is excluded even if it contains a motion
            // word.
            if (n.Contains("deadzone")) return false;
            foreach (string m in Motion) if (n.Contains(m)) return true;
            return false;
        }

        /// <summary>Scale a motion property's current value by the sway %. Speed properties keep
        /// their value, and a sway of 0.5% or less turns the motion off.</summary>
        public static float Scaled(string propName, float cur, float sway)
        {
            if (sway <= 0.5f) return 0f;
            if (propName.ToLowerInvariant().Contains("speed")) return cur; // cycle speed, not coverage
            // For example, 50% sway turns 0.8 into 0.4.
            return cur * sway / 100f;
        }
    }
}
