using System;
using System.Collections.Generic;
using UnityEngine;

namespace Talretro.VineWrap;

/// <summary>
/// How many cells may fill one space.
/// PER PIECE: cells whose centre is inside one piece's widened bounding box.
/// PER AREA: cells within a radius.
/// WORLD: a ceiling on all loaded vine.
///
/// Per-piece and per-area are counted with a distance test over the lineage
/// list.
/// </summary>
internal static class Caps
{
    // Bounds from a piece's non-trigger colliders, cached per piece for a while.
    private static readonly Dictionary<int, Bounds> s_bounds = new();
    private static readonly Dictionary<int, float> s_boundsTime = new();

    /// <summary>
    /// Returns null when growth may go on, or the message from GrowthPolicy.CapHit when a cap stops
    /// it. It also returns null when caps are off, the guard is off, or anything throws, so a
    /// failure never blocks growth.
    /// </summary>
    internal static string Check(Vector3 pos, Piece piece, string what)
    {
        if (!Cfg.CapsEnabled.Value || !Guard.On("caps")) return null;
        try
        {
            List<Vine> all = Lineage.All();
            if (all == null) return null;

            int byPiece = Cfg.MaxCellsPerPiece.Value;
            int byArea = Cfg.MaxCellsPerArea.Value;
            int byWorld = Cfg.MaxLoadedCells.Value;
            int total = all.Count;
            int inArea = 0, onPiece = 0;

            float r2 = Cfg.AreaRadius.Value * Cfg.AreaRadius.Value;
            bool pieceCap = piece != null && byPiece > 0;
            // The box is only built when a piece is given and its cap is above zero. Otherwise it
            // stays default and the loop never reads it.
            Bounds box = pieceCap ? PieceBounds(piece) : default;

            // The loop is skipped when neither the per-area nor the per-piece cap is set. The
            // world cap uses the list count alone, and that count includes null entries.
            if (byArea > 0 || pieceCap)
                for (int i = 0; i < all.Count; i++)
                {
                    Vine v = all[i];
                    if (v == null) continue;
                    Vector3 o = v.transform.position;
                    if (byArea > 0 && (o - pos).sqrMagnitude <= r2) inArea++;
                    if (pieceCap && box.Contains(o)) onPiece++;
                }

            string hit = GrowthPolicy.CapHit(onPiece, byPiece, inArea, byArea, total, byWorld);
            if (hit.Length == 0) return null;

            Stats.CapStops++;
            // The key is the caller plus the hit without its count, so each kind of stop per
            // caller logs at most once every 15 seconds.
            string key = what + ":" + hit.Substring(0, hit.LastIndexOf(' '));
            if (!s_logNext.TryGetValue(key, out float next) || Time.time >= next)
            {
                s_logNext[key] = Time.time + 15f;
                Plugin.Log.LogInfo("cap stopped " + what + " at " + pos.ToString("0.00") + ": " + hit
                    + (piece != null ? " (piece " + piece.name + ")" : ""));
            }
            return hit;
        }
        catch (Exception e) { Guard.Fail("caps", e); return null; }
    }

    private static readonly Dictionary<string, float> s_logNext = new();

    // The piece's bounding box, widened a little so a cell on its face counts as on it.
    private static Bounds PieceBounds(Piece p)
    {
        int id = p.GetInstanceID();
        // A cached box is reused for up to 30 seconds, so a piece that moves or changes shape is
        // re-measured only after that.
        if (s_bounds.TryGetValue(id, out Bounds b)
            && s_boundsTime.TryGetValue(id, out float measured)
            && Time.time - measured < 30f)
            return b;

        bool any = false;
        foreach (Collider c in p.GetComponentsInChildren<Collider>())
        {
            if (c == null || c.isTrigger) continue;
            if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
        }
        // A piece with no solid collider gets a 1-unit box around its position.
        if (!any) b = new Bounds(p.transform.position, Vector3.one);
        // Expand adds 2 to the size, so each face moves out by 1 unit.
        b.Expand(2f);

        // The whole cache is dropped past 2000 entries, because entries for removed pieces are
        // never taken out one by one.
        if (s_bounds.Count > 2000) { s_bounds.Clear(); s_boundsTime.Clear(); }
        s_bounds[id] = b;
        s_boundsTime[id] = Time.time;
        return b;
    }
}
