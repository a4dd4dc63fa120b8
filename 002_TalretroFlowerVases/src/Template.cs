using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Talretro.FlowerVases
{
    internal sealed class Template
    {
        public GameObject Wrapper;
        public List<GameObject> Variants;          // null or empty -> the wrapper itself
        public string Source;

        // Deterministic: the same variant always lands on the same model.
        public GameObject Pick(int i)
        {
            // With three variants, i = 7 picks Variants[1]; i must not be negative, since % keeps
            // the sign.
            return Variants == null || Variants.Count == 0 ? Wrapper : Variants[i % Variants.Count];
        }
    }
}
