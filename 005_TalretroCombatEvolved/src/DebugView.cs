using System.Collections.Generic;
using UnityEngine;

namespace Talretro.CombatEvolved
{
    /// <summary>
    /// The hit volumes of recent swings and the boxes of nearby creatures, drawn with a pool of
    /// LineRenderers. Each tick refills the pool from index 0 and hides what it did not use.
    /// </summary>
    internal static class DebugView
    {
        internal sealed class Item
        {
            public float Until;
            public readonly List<Vector3> From = new List<Vector3>(), To = new List<Vector3>();
            public readonly List<Color> Colors = new List<Color>();
            internal void Add(Vector3 a, Vector3 b, Color c) { From.Add(a); To.Add(b); Colors.Add(c); }
        }

        internal static readonly List<Item> Shown = new List<Item>();
        static readonly List<LineRenderer> s_lines = new List<LineRenderer>();
        static GameObject s_root;
        static Material s_mat;

        /// <summary>
        /// Keeps one swing's volume for SecondsShown: the arc at its range, its edges and thickness,
        /// green for a creature hit, orange for scenery only, red for nothing, and the two
        /// creature-only casts in yellow.
        /// </summary>
        internal static void Draw(Attack a, Vector3 origin, Vector3 dir, bool hit, bool hitChar)
        {
            var it = new Item { Until = Time.time + Cfg.ShowSeconds.Value };
            Color c = hitChar ? Color.green : hit ? new Color(1f, 0.5f, 0f) : Color.red;
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            Vector3 up = Vector3.Cross(dir, side).normalized * a.m_attackRayWidth;
            Vector3 prev = Vector3.zero;
            for (int i = 0; i <= 8; i++)
            {
                Vector3 p = origin + Quaternion.AngleAxis(a.m_attackAngle * (i / 8f - 0.5f), Vector3.up) * dir * a.m_attackRange;
                if (i == 0 || i == 8) it.Add(origin, p, c);
                if (i > 0) { it.Add(prev + up, p + up, c); it.Add(prev - up, p - up, c); }
                prev = p;
            }
            float extra = a.m_attackRayWidthCharExtra;
            foreach (float h in new[] { a.m_attackHeightChar1, a.m_attackHeightChar2 })
            {
                Vector3 o = origin + Vector3.up * (h - a.m_attackHeight);
                it.Add(o - side * extra, o - side * extra + dir * a.m_attackRange, Color.yellow);
                it.Add(o + side * extra, o + side * extra + dir * a.m_attackRange, Color.yellow);
            }
            Shown.Add(it);
        }

        internal static void Tick()
        {
            Shown.RemoveAll(i => i.Until < Time.time);
            int used = 0;
            Player me = Player.m_localPlayer;
            if (Cfg.ShowVol.Value && me != null)
            {
                foreach (Item it in Shown)
                    for (int i = 0; i < it.From.Count; i++) used = Seg(used, it.From[i], it.To[i], it.Colors[i]);
                if (Cfg.ShowBounds.Value)
                    foreach (Character ch in Character.GetAllCharacters())
                    {
                        if (ch == me || Vector3.Distance(ch.transform.position, me.transform.position) > Cfg.ShowBoundsRange.Value) continue;
                        foreach (Collider col in ch.GetComponentsInChildren<Collider>()) used = Box(used, col.bounds);
                    }
            }
            for (int i = used; i < s_lines.Count; i++)
                if (s_lines[i] != null) s_lines[i].gameObject.SetActive(false);
        }

        // The 12 edges of the box, each joining two corners that differ in one axis.
        static int Box(int used, Bounds b)
        {
            for (int i = 0; i < 8; i++)
                for (int axis = 1; axis < 8; axis <<= 1)
                    if ((i & axis) == 0) used = Seg(used, Corner(b, i), Corner(b, i | axis), Color.white);
            return used;
        }

        static Vector3 Corner(Bounds b, int i)
        {
            return new Vector3((i & 1) != 0 ? b.max.x : b.min.x, (i & 2) != 0 ? b.max.y : b.min.y, (i & 4) != 0 ? b.max.z : b.min.z);
        }

        static int Seg(int used, Vector3 a, Vector3 b, Color c)
        {
            // A destroyed root took its child lines with it, so the stale list is cleared.
            if (s_root == null)
            {
                s_root = new GameObject("CombatEvolved_debug");
                Object.DontDestroyOnLoad(s_root);
                s_lines.Clear();
            }
            if (s_mat == null) s_mat = new Material(Shader.Find("Sprites/Default"));
            while (s_lines.Count <= used)
            {
                var go = new GameObject("seg");
                go.transform.SetParent(s_root.transform, false);
                var l = go.AddComponent<LineRenderer>();
                l.positionCount = 2;
                l.startWidth = l.endWidth = 0.03f;
                l.material = s_mat;
                l.useWorldSpace = true;
                l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                l.receiveShadows = false;
                s_lines.Add(l);
            }
            var line = s_lines[used];
            line.gameObject.SetActive(true);
            line.startColor = line.endColor = c;
            line.SetPosition(0, a); line.SetPosition(1, b);
            return used + 1;
        }
    }
}
