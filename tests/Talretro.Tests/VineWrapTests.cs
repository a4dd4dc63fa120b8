using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Talretro.Host;
using Talretro.VineWrap;
using UnityEngine;
using Xunit;
using VPlugin = Talretro.VineWrap.Plugin;

namespace Talretro.Tests
{
    [Collection("game")]
    public class VineWrapTests : IDisposable
    {
        private static readonly Vector3 Fwd = new Vector3(0, 0, 1);

        public VineWrapTests()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // The deterministic wrap setting: no look jitter, no random gate on the wrap itself.
            Cfg.CharacterPick.Value = Talretro.VineWrap.Character.Custom;
            Cfg.Variety.Value = 0; Cfg.Runs.Value = 0; Cfg.Patchiness.Value = 0;
            Cfg.Growth.Value = GrowthMode.Classic;
        }

        public void Dispose()
        {
            foreach (var v in Vine.s_allVines.ToList()) UnityEngine.Object.DestroyImmediate(v.gameObject);
            foreach (var p in UnityEngine.Object.FindObjectsOfType<Piece>()) UnityEngine.Object.DestroyImmediate(p.gameObject);
            var cfg = Boot.Plugin<VPlugin>().Config;
            foreach (var k in cfg.Keys.ToList()) cfg[k].BoxedValue = cfg[k].DefaultValue;
            UnityEngine.Random.ValueSource = null;
        }

        private static Piece PieceAt(string name, Vector3 size, Vector3 centre)
        {
            var g = new GameObject(name) { layer = LayerMask.NameToLayer("piece") };
            g.transform.position = centre;
            g.AddComponent<BoxCollider>().size = size;
            return g.AddComponent<Piece>();
        }

        private static Vine VineAt(Vector3 pos, Quaternion rot)
            => UnityEngine.Object.Instantiate(Boot.VinePrefab, pos, rot).GetComponent<Vine>();

        private static int Grow(Vine v, Vector3 offset) => v.CheckGrow(offset, 0, offset, 0f, false);

        [Fact]
        public void The_beam_scene_grows_a_cell_folded_round_the_edge()
        {
            PieceAt("woodbeam", new Vector3(0.3f, 4, 0.3f), new Vector3(0, 2, 0));
            var v = VineAt(new Vector3(-0.2f, 1, 0), Quaternion.identity);
            int mark = Booted.Mark();
            Assert.Equal(1, Grow(v, Fwd));
            System.IO.File.WriteAllLines("/tmp/x/log.txt", Booted.Since(0));
            Assert.Equal(2, Vine.s_allVines.Count);
        }
    }
}
