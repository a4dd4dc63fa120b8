using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.VineWrap
{
    // The flat mark: a player's choice for a single vine, kept on the vine's ZDO
    // under FlatKey.
    internal static class VineData
    {
        internal const string FlatKey = "talretro_vw_flat";
        internal const string SX = "talretro_vw_sx";
        internal const string SY = "talretro_vw_sy";
        internal const string SZ = "talretro_vw_sz";

        /// <summary>
        /// Either lookup can come back null if the game's member is absent; Zdo then returns null
        /// and every ZDO-backed feature does nothing.
        /// </summary>
        private static readonly FieldInfo FView = AccessTools.Field(typeof(Vine), "m_nview");
        private static readonly FieldInfo FAll = AccessTools.Field(typeof(Vine), "s_allVines");
        private static readonly MethodInfo MGetOff = AccessTools.Method(typeof(Vine), "GetOriginOffset");
        private static readonly MethodInfo MSetOff = AccessTools.Method(typeof(Vine), "SetOriginOffset");

        /// <summary>
        /// Null when the view is missing or not yet valid. Callers read null as "nothing stored"
        /// and skip.
        /// </summary>
        internal static ZDO Zdo(Vine v)
        {
            var nv = FView != null ? FView.GetValue(v) as ZNetView : null;
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        internal static bool IsFlat(Vine v)
        {
            var z = Zdo(v);
            return z != null && z.GetBool(FlatKey, false);
        }

        internal static void SetFlat(Vine v, bool on)
        {
            var z = Zdo(v);
            if (z != null)
            {
                z.Set(FlatKey, on);
            }
        }

        // The vine this Grow should just have made: the newest one in
        // s_allVines, as long as it is not the parent and lies close by.
        internal static Vine NewestNear(Vine parent, Vector3 near, float radius)
        {
            var all = FAll != null ? FAll.GetValue(null) as List<Vine> : null;
            if (all == null || all.Count == 0)
            {
                return null;
            }
            // This relies on a fresh vine being appended last to s_allVines. If the last entry is
            // the parent, or lies farther than radius, nothing counts as new.
            var newest = all[all.Count - 1];
            if (newest == null || newest == parent)
            {
                return null;
            }
            // Compared squared: with radius 4 the child must lie within a squared distance of 16.
            return (newest.transform.position - near).sqrMagnitude <= radius * radius ? newest : null;
        }

        // Whether another vine already covers this spot, close by and facing this way.
        internal static bool CoveredAt(Vine parent, Vector3 pos, Vector3 normal, float radius)
        {
            var all = FAll != null ? FAll.GetValue(null) as List<Vine> : null;
            if (all == null)
            {
                return false;
            }
            var r2 = radius * radius;
            // The first matching vine ends the scan, so the direction of the loop does not change
            // the result.
            for (var i = all.Count - 1; i >= 0; i--)
            {
                var c = all[i];
                if (c == null || c == parent)
                {
                    continue;
                }
                var t = c.transform;
                var d = t.position - pos;
                // The cheap squared test runs first. Covers gets the real distance and the
                // absolute dot, so a vine facing either way along the normal counts.
                if (d.sqrMagnitude <= r2 && WrapPolicy.Covers(d.magnitude, Mathf.Abs(Vector3.Dot(t.right, normal)), radius))
                {
                    return true;
                }
            }
            return false;
        }

        internal static void AddOriginOffset(Vine child, Vector3 add)
        {
            if (MGetOff == null || MSetOff == null)
            {
                return;
            }
            // Adds to the current offset rather than replacing it. Does nothing if either method
            // was not found.
            var cur = (Vector3)MGetOff.Invoke(child, null);
            MSetOff.Invoke(child, new object[] { cur + add });
        }

        // Sets the scale and keeps a copy on the ZDO, so a cell that loads again
        // later can take its size back from there (see AwakePatch).
        internal static void ApplyScale(Vine c, Vector3 scale)
        {
            c.transform.localScale = scale;
            var z = Zdo(c);
            if (z != null)
            {
                z.Set(SX, scale.x);
                z.Set(SY, scale.y);
                z.Set(SZ, scale.z);
            }
        }

        // A flat vine's newest child close by is flat as well.
        internal static void InheritFlat(Vine parent)
        {
            if (!IsFlat(parent))
            {
                return;
            }
            // Same 4-unit radius as InheritScale, so both pick the same child.
            var c = NewestNear(parent, parent.transform.position, 4f);
            if (c != null)
            {
                SetFlat(c, true);
            }
        }

        // Hands the narrowing of the parent's stored size down to its newest
        // child close by, blended by the Narrowing setting, unless that child
        // already carries a stored size of its own.
        internal static void InheritScale(Vine parent)
        {
            var pz = Zdo(parent);
            if (pz == null)
            {
                return;
            }
            float sx = pz.GetFloat(SX, 0f), sy = pz.GetFloat(SY, 0f), sz = pz.GetFloat(SZ, 0f);
            // A zero on any axis means no stored size, so a vine that never went through
            // ApplyScale passes nothing down.
            if (sx <= 0f || sy <= 0f || sz <= 0f)
            {
                return;
            }
            float fx, fy, fz;
            WrapPolicy.InheritRatio(sx, sy, sz, out fx, out fy, out fz);
            if (!WrapPolicy.NarrowsAny(fx, fy, fz))
            {
                return;
            }
            var f = Tune.Cur.Narrowing;
            fx = WrapPolicy.BlendRatio(fx, f);
            fy = WrapPolicy.BlendRatio(fy, f);
            fz = WrapPolicy.BlendRatio(fz, f);
            // Tested again because the blended ratios may no longer narrow any axis.
            if (!WrapPolicy.NarrowsAny(fx, fy, fz))
            {
                return;
            }
            var c = NewestNear(parent, parent.transform.position, 4f);
            if (c == null)
            {
                return;
            }
            var cz = Zdo(c);
            // ApplyScale stores SX, so a child is narrowed at most once. Without this, a repeat
            // call would shrink it again.
            if (cz != null && cz.GetFloat(SX, 0f) > 0f)
            {
                return;
            }
            var s = c.transform.localScale;
            // For example, a child at 1,1,1 with fx 0.9 and fy, fz 1 becomes 0.9,1,1 and keeps
            // that size on its ZDO.
            ApplyScale(c, new Vector3(s.x * fx, s.y * fy, s.z * fz));
            if (Cfg.LogProbes.Value)
            {
                Plugin.Log.LogInfo("grown cell keeps the wrap's narrowing x" + fx.ToString("0.00") + "," + fy.ToString("0.00") + "," + fz.ToString("0.00") + " at " + c.transform.position.ToString("0.00"));
            }
        }

        // Toggles the flat mark on the vine under the local player's crosshair.
        internal static void Tick()
        {
            var key = Cfg.FlatKey.Value;
            // A MainKey of None turns the feature off. IsDown fires once per press, so holding the
            // key toggles only once.
            if (key.MainKey == KeyCode.None || !key.IsDown() || Player.m_localPlayer == null)
            {
                return;
            }
            var target = Player.m_localPlayer.GetHoverObject();
            var v = target != null ? target.GetComponentInParent<Vine>() : null;
            if (v == null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "VineWrap: no vine under the crosshair");
                return;
            }
            var nv = FView.GetValue(v) as ZNetView;
            if (nv == null || !nv.IsValid())
            {
                return;
            }
            // ZDO writes are meant to come from the owner, so take ownership before setting the
            // mark.
            if (!nv.IsOwner())
            {
                nv.ClaimOwnership();
            }
            // Read, then invert, so each press flips the stored state.
            var now = !IsFlat(v);
            SetFlat(v, now);
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, now ? "VineWrap: this vine stays flat" : "VineWrap: this vine may wrap");
        }
    }

    // A cell that loads again takes back the size stored on its ZDO.
    [HarmonyPatch(typeof(Vine), "Awake")]
    internal static class AwakePatch
    {
        private static void Postfix(Vine __instance)
        {
            try
            {
                var z = VineData.Zdo(__instance);
                if (z == null)
                {
                    return;
                }
                float sx = z.GetFloat(VineData.SX, 0f), sy = z.GetFloat(VineData.SY, 0f), sz = z.GetFloat(VineData.SZ, 0f);
                // Restored only when all three axes are stored and positive. Otherwise the cell
                // keeps the scale it was given.
                if (sx > 0f && sy > 0f && sz > 0f)
                {
                    __instance.transform.localScale = new Vector3(sx, sy, sz);
                }
            }
            catch
            {
                // Cosmetic fallback only.
            }
        }
    }
}
