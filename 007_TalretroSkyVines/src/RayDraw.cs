/*
 * Shows the probe rays of the sky check as red or green lines, either for the plant under the
 * crosshair or for up to 40 plants near the local player. Each Tick collects targets, and Draw
 * fills pooled LineRenderers from index 0 onward and returns the next free index. Hide then
 * switches off every pooled line past that index.
 */
using UnityEngine;

namespace Talretro.SkyVines;

// Debug view of the probe rays. LineRenderers rather than GL.Lines: drawn outside
// OnRenderObject, so GL would need a camera hook; a pool of reused LineRenderers
// manages its own rendering.
internal static class RayDraw
{
    private const int MaxPlants = 40;

    private static readonly System.Collections.Generic.List<LineRenderer> s_lines = new();
    private static readonly System.Collections.Generic.List<Plant> s_near = new();
    private static GameObject s_root;
    private static Material s_mat;
    private static float s_scanAt;

    internal static void Tick()
    {
        // Stays empty when the view is off or there is no local player, so Hide(0) below switches
        // off every line. That empty pass is what clears the view after ShowRays is turned off.
        System.Collections.Generic.List<Plant> targets = new();
        Player p = Player.m_localPlayer;
        if (Cfg.ShowRays.Value && p != null)
        {
            if (Cfg.ShowAllNearby.Value)
            {
                // The nearby list is rebuilt at most once a second.
                if (Time.time >= s_scanAt)
                {
                    s_scanAt = Time.time + 1f;
                    Rescan(p.transform.position);
                }
                // The radius test uses the player's current position every frame. A plant the
                // player has moved away from drops out at once, while a newly near one waits for
                // the next rescan.
                Vector3 o = p.transform.position;
                float r2 = Cfg.NearbyRadius.Value * Cfg.NearbyRadius.Value;
                foreach (Plant pl in s_near)
                    if (pl != null && (pl.transform.position - o).sqrMagnitude <= r2) targets.Add(pl);
            }
            else
            {
                GameObject h = p.GetHoverObject();
                Plant plant = h != null ? h.GetComponentInParent<Plant>() : null;
                if (plant != null) targets.Add(plant);
            }
        }

        int used = 0;
        foreach (Plant plant in targets) used = Draw(plant, used);
        Hide(used);
    }

    private static void Rescan(Vector3 pos)
    {
        s_near.Clear();
        System.Collections.Generic.List<Plant> all = new(Object.FindObjectsOfType<Plant>());
        all.Sort((a, b) =>
        {
            Vector3 da = a.transform.position - pos, db = b.transform.position - pos;
            return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
        });
        // Keeps the 40 nearest plants, ordered by squared distance from pos, so the sort needs no
        // square roots.
        for (int i = 0; i < all.Count && i < MaxPlants; i++) s_near.Add(all[i]);
    }

    private static int Draw(Plant plant, int used)
    {
        SkySettings s = Sky.Resolve(plant);
        // Plants set to off in PerPlantOverrides draw nothing and use up no lines.
        if (s.Off) return used;
        Vector3 o = plant.transform.position;
        int mask = Sky.Mask();
        int total = SkyRule.Total(s);
        for (int i = 0; i < total; i++)
        {
            SkyRay ray = SkyRule.Ray(s, i);
            Vector3 start = o + new Vector3(ray.Dx, 0, ray.Dz);
            Vector3 dir = new(ray.Ux, ray.Uy, ray.Uz);
            // Uses the same start, direction, length and mask as Sky.Check, so red and green match
            // what the check counts. RaycastHit lets the line stop at the hit point.
            bool hit = Physics.Raycast(start, dir, out RaycastHit rh, ray.Length, mask);
            Vector3 end = hit ? rh.point : start + dir * ray.Length;
            LineRenderer lr = Line(used++);
            lr.gameObject.SetActive(true);
            lr.startColor = lr.endColor = hit
                ? new Color(1f, 0.15f, 0.1f, 0.9f)
                : new Color(0.2f, 1f, 0.3f, 0.9f);
            lr.SetPosition(0, start);
            lr.SetPosition(1, end);
        }
        return used;
    }

    private static LineRenderer Line(int i)
    {
        if (s_root == null)
        {
            s_root = new GameObject("SkyVines_rays");
            Object.DontDestroyOnLoad(s_root);
            // A null root means the pooled objects were destroyed along with it, so the stale list
            // is dropped and refilled.
            s_lines.Clear();
        }
        if (s_mat == null) s_mat = new Material(Shader.Find("Sprites/Default"));
        // Grows the pool on demand up to index i. Lines are never removed, only hidden, and are
        // reused on later frames.
        while (s_lines.Count <= i)
        {
            GameObject go = new("ray");
            go.transform.SetParent(s_root.transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.startWidth = lr.endWidth = 0.03f;
            lr.material = s_mat;
            lr.useWorldSpace = true;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            s_lines.Add(lr);
        }
        return s_lines[i];
    }

    private static void Hide(int from)
    {
        for (int i = from; i < s_lines.Count; i++)
            if (s_lines[i] != null) s_lines[i].gameObject.SetActive(false);
    }
}
