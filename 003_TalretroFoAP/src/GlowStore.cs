using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Talretro.FoAP
{
    /// <summary>which item prefabs carry the game's glow effect, one glowing prefab's
    ///          effect as a donor for fist glow, and the per-item glow preferences.</summary>
    internal static class GlowStore
    {
        /// <summary>
        /// Null means not scanned yet or ObjectDB not ready; Reset puts it back to that.
        /// </summary>
        private static HashSet<string> glowPrefabs; // prefab names whose visuals have the glow effect
        private static ParticleIntensityScaler donor; // a glowing prefab's effect, for copying
        /// <summary>whether fist glow can be offered at all</summary>
        public static bool FistAvailable;
        public const string Key = "foap_glow"; // key in the item's custom data

        /// <summary>forgets the scan, so it runs again on the next use</summary>
        public static void Reset()
        {
            glowPrefabs = null;
            donor = null;
        }

        private static void Scan()
        {
            glowPrefabs = new HashSet<string>(StringComparer.Ordinal);
            donor = null;
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                glowPrefabs = null; // ObjectDB not up yet - try again on the next use
                return;
            }

            string donorName = null;
            foreach (GameObject go in db.m_items)
            {
                if (go == null)
                    continue;
                ParticleIntensityScaler[] s;
                try { s = go.GetComponentsInChildren<ParticleIntensityScaler>(true); }
                catch (Exception) { continue; } // a broken prefab must never stop the scan
                if (s == null || s.Length == 0)
                    continue;
                glowPrefabs.Add(go.name);
                // the donor is the alphabetically first prefab with a glow below its root -
                // an arbitrary but stable choice
                foreach (ParticleIntensityScaler sc in s)
                {
                    if (sc == null || sc.gameObject == go)
                        continue;
                    // Ordinal comparison, so uppercase names sort before lowercase ones and the
                    // choice does not depend on culture.
                    if (donorName == null || string.CompareOrdinal(go.name, donorName) < 0)
                    {
                        donor = sc;
                        donorName = go.name;
                    }
                }
            }
            Plugin.Log.LogInfo("Glow: " + glowPrefabs.Count + " item prefabs glow in the game" +
                (donor != null ? ", fist glow copies the effect of " + donorName : ", no donor effect found for fist glow"));
        }

        /// <summary>item prefab whose own visuals carry the glow effect</summary>
        public static bool PrefabGlows(string prefab)
        {
            if (glowPrefabs == null)
                Scan();
            // If the scan could not run, every prefab reads as not glowing and the scan is retried
            // on the next call.
            return glowPrefabs != null && prefab != null && glowPrefabs.Contains(prefab);
        }

        /// <summary>a glowing prefab's effect, donating the effect to models without one</summary>
        public static ParticleIntensityScaler Donor()
        {
            if (glowPrefabs == null)
                Scan();
            return donor;
        }

        /// <summary>an unarmed-skill item that is not a shield</summary>
        public static bool IsFist(ItemDrop.ItemData.SharedData sh)
        {
            return sh != null && sh.m_skillType == Skills.SkillType.Unarmed &&
                sh.m_itemType != ItemDrop.ItemData.ItemType.Shield;
        }

        /// <summary>whether the item can take glow preferences: a planned item of the first
        ///          kind whose prefab glows, or a fist with fist glow available and switched on.</summary>
        public static bool Eligible(ItemDrop.ItemData it)
        {
            if (!Cfg.Enabled.Value || !Cfg.CustomizeEnabled.Value || it == null || it.m_shared == null)
                return false;
            ItemPlan p = Plan.Get(it);
            if (p == null || p.Kind != ItemKind.Weapon)
                return false;
            if (PrefabGlows(it.m_dropPrefab != null ? it.m_dropPrefab.name : null))
                return true;
            return FistAvailable && Cfg.FistGlow.Value && IsFist(it.m_shared);
        }

        /// <summary>the level gradient's input - the item's own planned level progress</summary>
        public static float ProgressOf(ItemDrop.ItemData it)
        {
            // Progress is taken at the item's current quality, so it moves as the item is forged.
            return Plan.Progress(it, it.m_quality);
        }

        public static GlowSettings Load(ItemDrop.ItemData it)
        {
            string v;
            GlowSettings r;
            // A missing key or an unreadable value yields Standard.
            return it != null && it.m_customData != null && it.m_customData.TryGetValue(Key, out v) && GlowSettings.TryParse(v, out r)
                ? r
                : GlowSettings.Standard;
        }

        public static void Save(ItemDrop.ItemData it, GlowSettings s)
        {
            if (it == null || it.m_customData == null)
                return;
            // Standard preferences remove the key, so an untouched item carries no glow entry.
            if (s.IsStandard)
                it.m_customData.Remove(Key);
            else
                it.m_customData[Key] = s.Serialize();
        }

        /// <summary>the item's validated preferences as a string ("" = standard or not eligible)</summary>
        public static string ForSync(ItemDrop.ItemData it)
        {
            if (it == null || !Eligible(it))
                return "";
            // Validated against the item's progress, so the string never holds more than the item
            // has unlocked.
            GlowSettings s = GlowRules.Validate(Load(it), ProgressOf(it));
            return s.IsStandard ? "" : s.Serialize();
        }
    }

    /// <summary>What an item's glow looked like before it was changed, so it can be
    ///          re-tinted, rescaled and restored.</summary>
    internal class GlowBase : MonoBehaviour
    {
        public float BaseIntensity;
        public bool HaveBase;
        public bool OrigStart;
        public bool OrigOverLife;
        public ParticleSystem[] Systems;
        public ParticleSystem.MinMaxGradient[] StartColours;
        public Gradient[] OverLife;
        public bool[] OverLifeOn;
        public Light[] Lights;
        public Color[] LightColours;
        public Transform[] Tops;
        public Vector3[] TopPos;
        public Vector3[] TopScale;
        public ParticleSystemScalingMode[] Modes;
        public float[] LightRange;
    }

    /// <summary>Keeps the object at its target's position minus an offset, after all
    ///          other updates each frame.</summary>
    internal class GlowFollow : MonoBehaviour
    {
        public Transform Target;
        public Vector3 Offset;
        /// <summary>
        /// LateUpdate runs after every Update in the frame, so the target has already moved when
        /// the object follows it.
        /// </summary>
        private void LateUpdate()
        {
            if (Target != null)
                transform.position = Target.position - Offset;
        }
    }
}
