/*
 * Draws debug line segments for each recent probe record in Probe.Recent, using a reused pool of
 * LineRenderers under one root object that survives scene loads. Each Tick first drops expired
 * records and then redraws everything from slot zero. Seg fills one pooled line per segment and
 * returns the next free slot. Pool lines past the last used slot are deactivated, not destroyed,
 * so later ticks can use them again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Talretro.VineWrap
{
    internal static class ProbeDraw
    {
        static GameObject s_root;
        static Material s_mat;
        /// <summary>
        /// Pool slot i is the i-th segment drawn this tick; its entries are reused in order.
        /// </summary>
        static readonly List<LineRenderer> s_lines = new List<LineRenderer>();

        internal static void Tick()
        {
            int used = 0;
            // A record is drawn until Time.time passes its Until value.
            Probe.Recent.RemoveAll(r => r.Until < Time.time);
            foreach (var p in Probe.Recent)
            {
                used = Seg(used, p.CellPos, p.Neighbour, Color.white);
                // A translucent copy of the cell-to-neighbour step, drawn from the face point.
                used = Seg(used, p.Face, p.Face + (p.Neighbour - p.CellPos), new Color(1f, 1f, 1f, 0.35f));
                // SampleFrom, SampleTo and SampleOk are read with the same index; a passing sample
                // is drawn green and a failing one magenta.
                for (int i = 0; i < p.SampleFrom.Count; i++)
                    used = Seg(used, p.SampleFrom[i], p.SampleTo[i], p.SampleOk[i]
                        ? new Color(0.3f, 1f, 0.3f, 0.9f) : new Color(1f, 0.3f, 0.9f, 0.9f));
                // Pose axes 0.5 long: right in red, up in green, forward in blue.
                if (p.HavePose)
                {
                    used = Seg(used, p.Pos, p.Pos + p.Rot * Vector3.right * 0.5f, new Color(1f, 0.2f, 0.2f));
                    used = Seg(used, p.Pos, p.Pos + p.Rot * Vector3.up * 0.5f,    new Color(0.2f, 1f, 0.2f));
                    used = Seg(used, p.Pos, p.Pos + p.Rot * Vector3.forward * 0.5f, new Color(0.3f, 0.5f, 1f));
                }
                // With no side hit, only a short orange stub marks the search start.
                if (!p.Found)
                    used = Seg(used, p.SearchStart, p.SearchStart + Vector3.up * 0.3f, new Color(1f, 0.6f, 0.1f));
                else
                {
                    used = Seg(used, p.SearchStart, p.SideHit, new Color(1f, 0.9f, 0.1f));
                    used = Seg(used, p.SideHit, p.SideHit + p.SideNormal * 0.6f, new Color(0.2f, 0.5f, 1f));
                    used = Seg(used, p.SideHit + Vector3.up * 0.05f, p.SideHit + Vector3.up * 0.55f,
                        p.Allowed ? new Color(0.2f, 1f, 0.3f) : new Color(1f, 0.15f, 0.1f));
                }
            }
            // Hides surplus lines from earlier ticks that drew more segments.
            for (int i = used; i < s_lines.Count; i++)
                if (s_lines[i] != null) s_lines[i].gameObject.SetActive(false);
        }

        /// <summary>
        /// Creates the root and material lazily. If the root has been destroyed, its child lines
        /// went with it, so the pool list is cleared and rebuilt.
        /// </summary>
        static int Seg(int used, Vector3 a, Vector3 b, Color c)
        {
            if (s_root == null)
            {
                s_root = new GameObject("VineWrap_probes");
                Object.DontDestroyOnLoad(s_root);
                s_lines.Clear();
            }
            if (s_mat == null) s_mat = new Material(Shader.Find("Sprites/Default"));
            // Grows the pool until slot used exists; thin lines with no shadows drawn in world
            // space.
            while (s_lines.Count <= used)
            {
                var go = new GameObject("seg");
                go.transform.SetParent(s_root.transform, false);
                var l = go.AddComponent<LineRenderer>();
                l.positionCount = 2;
                l.startWidth = l.endWidth = 0.04f;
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
