/*
 * Judges whether a vine's growth step should wrap around the edge of a building piece onto the
 * side face next to it, and if so, works out where the new cell goes. Run starts from the vine's
 * moved grow sensor and finds the nearest wall face beside the cell. It then looks for a side face
 * one step further on and applies the direction, list and angle rules. Pose fits either a Mitre or
 * a Hinge placement and checks it against surface samples, writing a verdict string into a
 * ProbeResult. After a successful probe, BlockedBy and GrowAt act on that result. The static ray
 * and overlap buffers, the tilt limit s_cos and the retry and repeat tables are shared by every
 * call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.VineWrap
{
    internal static class Probe
    {
        /// <summary>
        /// Counter kept here for other code to read and update; nothing in this class changes it.
        /// </summary>
        internal static int CoveredCount;
        /// <summary>
        /// How far, in metres, Run casts to each side of the cell along the vine's right axis when
        /// looking for a wall face.
        /// </summary>
        private const float FaceReach = 0.6f;
        /// <summary>
        /// Sample starts its ray this far out along the surface normal, so a surface flush with the
        /// sample point is still hit from the front.
        /// </summary>
        private const float SampleOut = 0.35f;
        private const float NormalCos = 0.866f; // cos(30 deg)
        /// <summary>
        /// Used only in the Mitre pose: the middle height of the body, scaled by the uniform scale,
        /// decides where the extra sample rows along the edge are centred.
        /// </summary>
        private const float BodyMidY = 0.8f; // mid-height of the 1.6 m cell

        // Verdict codes from Sample.
        internal const int SOk = 0, SBuried = 1, SNoHit = 2, SNear = 3, STilt = 4, SGround = 5;

        // The vanilla layer "terrain" only.
        internal static int TerrainMask
        {
            // The mask is computed once and cached; the -1 sentinel marks "not yet computed". If
            // the layer does not exist, the cached mask is 0 and the layer test never matches.
            get
            {
                if (s_terrainMask < 0) s_terrainMask = UnityEngine.LayerMask.GetMask("terrain");
                return s_terrainMask;
            }
        }

        // Terrain by layer, by collider type, or by a Heightmap in its parents.
        internal static bool IsTerrain(Collider c)
        {
            if (c == null) return false;
            // The layer index becomes a single bit. For example, layer 11 gives 1 << 11 = 2048,
            // which is then ANDed with the cached mask.
            if (((1 << c.gameObject.layer) & TerrainMask) != 0) return true;
            // A collider outside the terrain layer still counts as terrain if its type is named
            // TerrainCollider or it sits under a Heightmap component.
            return c.GetType().Name == "TerrainCollider" || c.GetComponentInParent<Heightmap>() != null;
        }

        /// <summary>
        /// Vine colliders are skipped in every cast and overlap, so a vine never counts as its own
        /// or another vine's supporting surface.
        /// </summary>
        private static bool IsVine(Collider c) { return c != null && c.GetComponentInParent<Vine>() != null; }

        /// <summary>
        /// Returns -1 when the vine has no ZDO or there is no network instance, which tells callers
        /// the age is unknown.
        /// </summary>
        internal static float AgeDays(Vine v)
        {
            ZDO z = VineData.Zdo(v);
            if (z == null || ZNet.instance == null) return -1f;
            // Tick counts are 100 ns units, so dividing a tick difference by 1e7 gives seconds,
            // and dividing that by the day length gives days.
            long now = ZNet.instance.GetTime().Ticks;
            // Falls back to 1800 s when the day length field is missing, reading it throws, or it
            // is not positive.
            float dayLen = 1800f; // 30 min day by default
            try
            { if (EnvMan.instance != null && FDayLen != null) { long d = Convert.ToInt64(FDayLen.GetValue(EnvMan.instance)); if (d > 0) dayLen = d; } }
            catch { }

            // Two clocks: the plant's and the lineage's.
            long born = z.GetLong(ZDOVars.s_plantTime, 0L);
            // Example: a plant time 36,000 s in the past with an 1800 s day gives 20 days. A
            // missing plant time (0) gives -1.
            float plant = born > 0 ? (float)((now - born) / 1e7 / dayLen) : -1f;
            float lineage = -1f;
            // The lineage clock is only read when LineageAge is on. It uses the vine's own
            // "talretro_vw_born" key rather than the plant time.
            if (Cfg.LineageAge.Value)
            {
                long l = z.GetLong("talretro_vw_born", 0L);
                if (l > 0) lineage = (float)((now - l) / 1e7 / dayLen);
            }
            // GrowthPolicy.PickAge chooses between the two clocks (either may be -1), and the
            // result is then scaled by the AgeSpeed setting.
            return WrapPolicy.SpeedUp(GrowthPolicy.PickAge(plant, lineage, Cfg.LineageAge.Value), Cfg.AgeSpeed.Value);
        }

        // Effective relaxation from the configured age curve.
        internal static float RelaxFor(float ageDays)
        {
            // Hands the curve type, the age and every age-tuning setting, including
            // PretendAgeDays, to GrowthPolicy.Relax, which returns the relaxation used to loosen
            // the thresholds in Run.
            return GrowthPolicy.Relax(Cfg.Curve.Value, ageDays, Cfg.AgeDays.Value, Cfg.AgeFastShare.Value,
                Cfg.AgeSlowDays.Value, Cfg.PretendAgeDays.Value);
        }

        internal static Vector3 Unit(Vector3 offsetArg)
        {
            // Snaps the growth offset to a signed unit vector on the axis Dominant picks (0 = x, 1
            // = y, anything else = z), keeping only the sign of that component.
            switch (WrapPolicy.Dominant(offsetArg.x, offsetArg.y, offsetArg.z))
            {
                case 1: return new Vector3(0f, Mathf.Sign(offsetArg.y), 0f);
                case 0: return new Vector3(Mathf.Sign(offsetArg.x), 0f, 0f);
                default: return new Vector3(0f, 0f, Mathf.Sign(offsetArg.z));
            }
        }

        /// <summary>
        /// Reads the vine's step size through reflection; Run and Pose use it as the length of one
        /// growth step.
        /// </summary>
        internal static float StepSize(Vine v) { return (float)FSize.GetValue(v); }

        // One wrap at the chosen pose: Grow runs with the vine temporarily moved there and its scale range fixed.
        internal static Vine GrowAt(Vine v, ProbeResult r, object[] args)
        {
            // The position, rotation and scale range are saved first so the finally block can
            // restore them even if Grow throws.
            Transform tf = v.transform;
            Vector3 pos = tf.position;
            Quaternion rot = tf.rotation;
            object minS = FMinScale.GetValue(v);
            object maxS = FMaxScale.GetValue(v);
            // Busy stays raised for the whole Grow call and is cleared in finally together with
            // the restored transform.
            CheckGrowPatch.Busy = true;
            try
            {
                tf.SetPositionAndRotation(r.Pos, r.Rot);
                // Setting the minimum and maximum to the same value pins whatever scale Grow picks
                // to the UniformScale chosen in Pose.
                FMinScale.SetValue(v, r.UniformScale);
                FMaxScale.SetValue(v, r.UniformScale);
                // Grow gets a zero offset and the snapped StepUnit. Elements 1, 3 and 4 of the
                // intercepted argument array are passed through, which matches the five-parameter
                // signature Ok checks.
                MGrow.Invoke(v, new object[] { Vector3.zero, r.StepUnit, args[1], args[3], args[4] });
            }
            finally
            {
                tf.SetPositionAndRotation(pos, rot);
                FMinScale.SetValue(v, minS);
                FMaxScale.SetValue(v, maxS);
                CheckGrowPatch.Busy = false;
            }
            // The new cell is looked up afterwards as the newest vine within 1 m of the posed
            // position.
            return VineData.NewestNear(v, r.Pos, 1f);
        }

        internal static float Roll(ProbeResult r, int salt)
        {
            // The hash of the quarter-metre cell key is always computed, so the same cell and salt
            // give the same value on every run.
            float h = WrapPolicy.Hash01(r.Kx, r.Ky, r.Kz, salt);
            // When Run filled the 12 random streams, salts 0 to 11 read from them instead. Any
            // other salt, or deterministic mode, falls back to the hash.
            return r.Rnd != null && salt >= 0 && salt < r.Rnd.Length ? r.Rnd[salt] : h;
        }

        // Per vine and growth direction.
        internal static long RetryKey(Vine v, Vector3 offsetArg)
        {
            // The low three bits hold axis * 2 plus 1 for a positive component, so each of the six
            // signed directions of one vine gets its own key.
            int axis = WrapPolicy.Dominant(offsetArg.x, offsetArg.y, offsetArg.z);
            float comp = axis == 1 ? offsetArg.y : (axis == 0 ? offsetArg.x : offsetArg.z);
            // Example: instance id 100 growing along +y gives (100 << 3) | 3 = 803.
            return ((long)v.GetInstanceID() << 3) | (axis * 2 + (comp > 0 ? 1 : 0));
        }

        /// <summary>
        /// True only while the stored deadline is still in the future; keys never stored are never
        /// waiting.
        /// </summary>
        internal static bool Waiting(long key) { float until; return s_retry.TryGetValue(key, out until) && Time.time < until; }

        internal static void Retry(long key, float factor)
        {
            // Example: RecheckSeconds 5 and factor 2 give a 10 s wait. Waits of 0.01 s or less are
            // not recorded.
            float wait = Cfg.RecheckSeconds.Value * factor;
            if (wait <= 0.01f) return;
            // The whole table is dropped once it passes 5000 entries, so every pending wait is
            // forgotten at that point.
            if (s_retry.Count > 5000) s_retry.Clear();
            s_retry[key] = Time.time + wait;
        }

        // All reflection needed: false if a name or signature did not match.
        internal static bool Ok()
        {
            // Checks every reflected field and Grow, including the five parameters GrowAt passes
            // to it.
            return FState != null && FGrow != null && FCols != null && FMin != null && FSize != null
                && FPiece != null && FSolid != null && FBlock != null && FMinScale != null && FMaxScale != null && FChance != null
                && MGrow != null && MGrow.GetParameters().Length == 5;
        }

        /// <summary>
        /// Returns null when there is nothing to judge. Otherwise it returns a ProbeResult whose
        /// Verdict explains the outcome and whose Allowed flag is true only when a pose passed
        /// every check.
        /// </summary>
        internal static ProbeResult Run(Vine v, Vector3 sensorBefore, Vector3 offsetArg, float ageDays, float relax, bool allowUnder, bool randomMode)
        {
            // The tilt limit is reset on every probe, because a roof piece on an earlier probe may
            // have lowered it.
            s_cos = NormalCos;
            BoxCollider sensor = (BoxCollider)FGrow.GetValue(v);
            if (sensor == null) return null;
            // With no sensor movement there is no growth step to examine.
            if ((sensor.transform.position - sensorBefore).sqrMagnitude < 1e-8f) return null; // sensor did not move

            int pieceMask = (int)FPiece.GetValue(null);
            List<BoxCollider> cols = (List<BoxCollider>)FCols.GetValue(v);
            float minHit = (float)FMin.GetValue(v);
            float size = (float)FSize.GetValue(v);

            // Counts how many grow colliders, placed at the sensor position, overlap pieces. If at
            // least a minHit share overlaps, the probe stops. Example: 4 colliders and minHit 0.75
            // stop at 3 overlaps.
            int overlapping = 0;
            foreach (BoxCollider bc in cols)
                if (Physics.CheckBox(sensor.transform.position, bc.size / 2f, sensor.transform.rotation, pieceMask)) overlapping++;
            if (overlapping >= cols.Count * minHit) return null;

            // Nearest solid face to either side of the cell; terrain counts as solid.
            Vector3 cellPos = v.transform.position;
            // Terrain is added to the piece mask so that ground next to the cell is found and then
            // rejected, rather than a piece further away being picked.
            int solidPiece = pieceMask | TerrainMask;
            RaycastHit faceHit;
            bool haveFace = Nearest(cellPos, v.transform.right, FaceReach, solidPiece, out faceHit);
            RaycastHit otherHit;
            // Whichever of the two sides has the closer hit supplies the face.
            if (Nearest(cellPos, -v.transform.right, FaceReach, solidPiece, out otherHit))
                if (!haveFace || otherHit.distance < faceHit.distance) { faceHit = otherHit; haveFace = true; }
            if (!haveFace || IsTerrain(faceHit.collider)) return null; // no wall, or terrain (level ground)
            Vector3 normal = faceHit.normal;

            if (offsetArg.sqrMagnitude < 1e-6f) return null; // no direction, no step
            Vector3 unit = Unit(offsetArg);
            Vector3 unitWorld = v.transform.rotation * unit;
            // Removes the part of the step that points into or out of the wall. Example: normal
            // (1,0,0) and step (0.6,0.8,0) leave (0,0.8,0), which normalizes to (0,1,0).
            unitWorld -= normal * Vector3.Dot(unitWorld, normal);
            // A step straight into or out of the wall has nothing left after projection, so there
            // is nothing to wrap around.
            if (unitWorld.sqrMagnitude < 1e-6f) return null;
            Vector3 stepDir = unitWorld.normalized;

            Piece facePiece = faceHit.collider.GetComponentInParent<Piece>();
            // Neighbour is the cell position one full step along the projected direction. Until is
            // when the on-screen marker of this result expires.
            ProbeResult r = new ProbeResult
            {
                CellPos = cellPos,
                Face = faceHit.point,
                Neighbour = cellPos + stepDir * size,
                Until = Time.time + Cfg.ShowSeconds.Value,
                FacePiece = facePiece != null ? facePiece.name : faceHit.collider.gameObject.name,
                StepUnit = unit
            };
            r.Quiet = Seen(cellPos, stepDir); // repeats within 30 s stay quiet

            // Fingerprint: cell position, optionally 12 random streams.
            r.Kx = Mathf.RoundToInt(cellPos.x * 4f);
            // The K values put the cell on a quarter-metre grid (x = 10.3 gives Kx 41) and feed
            // Roll's hash. The G values use a 2 m grid (x = 10.3 gives Gx 5).
            r.Ky = Mathf.RoundToInt(cellPos.y * 4f);
            r.Kz = Mathf.RoundToInt(cellPos.z * 4f);
            r.Gx = Mathf.RoundToInt(cellPos.x / 2f);
            r.Gy = Mathf.RoundToInt(cellPos.y / 2f);
            r.Gz = Mathf.RoundToInt(cellPos.z / 2f);
            // Random streams are only filled when neither randomMode nor Deterministic is set;
            // otherwise Roll uses the position hash.
            if (!randomMode && !Cfg.Deterministic.Value)
            {
                r.Rnd = new float[12];
                for (int i = 0; i < r.Rnd.Length; i++) r.Rnd[i] = UnityEngine.Random.value;
            }
            // PretendAge overrides the real age.
            r.AgeDays = Cfg.PretendAgeDays.Value >= 0f ? Cfg.PretendAgeDays.Value : ageDays;
            r.Relax = relax;
            Tuning tune = Tune.Cur;
            // The tuning MinSurface wins when positive, else the config value. Each threshold is
            // then moved toward its aged counterpart by the relaxation; the last flag differs for
            // Crowding.
            r.MinSurface = WrapPolicy.Loosen(tune.MinSurface > 0f ? tune.MinSurface : Cfg.MinSurface.Value,
                Cfg.AgedMinSurface.Value, r.Relax, false);
            r.MinRun = WrapPolicy.Loosen(Cfg.MinRun.Value, Cfg.AgedMinRun.Value, r.Relax, false);
            r.Crowding = WrapPolicy.Loosen(tune.Crowding, Cfg.AgedCrowding.Value, r.Relax, true);

            // Starts one step past the face point, 0.2 m back toward the wall behind the face, and
            // casts back against the step direction. The first solid hit within one step is the
            // side face around the edge.
            r.SearchStart = faceHit.point + stepDir * size - normal * 0.2f;
            RaycastHit sideHit;
            bool have = Nearest(r.SearchStart, -stepDir, size, solidPiece, out sideHit);
            // The deeper roof search only runs when the plain cast missed, roof search is enabled
            // in tuning or config, and the "roof" guard is on.
            if (!have && (tune.RoofSearch || Cfg.RoofEdgeSearch.Value) && Guard.On("roof"))
                have = RoofSearch(faceHit.point, stepDir, normal, size, solidPiece, out sideHit);
            if (!have)
            {
                r.Verdict = "no side face found (end of piece or open air)";
                Finish(r);
                return r;
            }

            // From here on the result carries the side hit, so diagnostics can draw it even if the
            // wrap is later refused.
            r.Found = true;
            r.SideHit = sideHit.point;
            r.SideNormal = sideHit.normal;
            Collider side = sideHit.collider;
            Piece sidePiece = side.GetComponentInParent<Piece>();
            r.Piece = (sidePiece != null ? sidePiece.name : side.gameObject.name);
            r.SidePiece = sidePiece;
            // The side piece's oriented size drives both the Refusal size limit and the
            // middle-edge length used to pick the seam method.
            Vector3 sideSize = OrientedSize(side);
            r.Size = sideSize;
            if (IsTerrain(side)) { r.Verdict = "skip: side hit is the ground"; Finish(r); return r; }

            // The side face's normal y component and the UnderAngle setting decide the wrap
            // direction class.
            r.Dir = WrapPolicy.Classify(sideHit.normal.y, Cfg.UnderAngle.Value);
            // The bend angle comes from the dot product of the face and side normals, which is
            // compared with the Min/MaxTurnAngle range below.
            r.Angle = WrapPolicy.TurnAngle(Vector3.Dot(normal, sideHit.normal));
            {
                bool exempt = WrapPolicy.NameMatches(Cfg.SizeExempt.Value, r.Piece, false);
                bool roof = WrapPolicy.NameMatches(Cfg.RoofList.Value, r.Piece, false);
                if (roof && Guard.On("roof")) // roof pieces: loosen the surface tilt limit
                {
                    float tilt = tune.RoofTilt > 0f ? tune.RoofTilt : Cfg.RoofTilt.Value;
                    // The stricter of 30 degrees and the roof tilt is kept as the smaller cosine.
                    // Example: a 45 degree roof tilt gives cos 0.707, which replaces 0.866.
                    s_cos = Math.Min(NormalCos, (float)Math.Cos(tilt * Math.PI / 180.0));
                }
                float limit = WrapPolicy.PieceLimit(exempt, roof, Cfg.MaxMidEdge.Value, Cfg.RoofMaxMidEdge.Value);
                r.MaxMid = exempt ? limit // exempt pieces never age-loosen
                    : WrapPolicy.Loosen(limit, Cfg.AgedMaxMidEdge.Value, r.Relax, true);
            }

            WrapDir directions = Cfg.Directions.Value;
            // allowUnder adds Under on top of the configured directions. Drape marks a wrap that
            // is allowed only because of that, since config alone does not allow Under.
            if (allowUnder) directions |= WrapDir.Under;
            r.Drape = allowUnder && r.Dir == WrapDir.Under && (Cfg.Directions.Value & WrapDir.Under) == 0;
            // The checks run in a fixed order and the first refusal wins; an empty string means
            // every check so far has passed.
            string skip = WrapPolicy.Refusal(directions, r.Dir, sideSize.x, sideSize.y, sideSize.z, r.MaxMid);
            if (skip.Length == 0 && !WrapPolicy.NameMatches(Cfg.Plants.Value, v.name, true))
                skip = "this vine is not in the Plants list";
            if (skip.Length == 0 && !WrapPolicy.NameMatches(Cfg.PieceAllow.Value, r.Piece, true))
                skip = "piece not in PieceAllowList";
            if (skip.Length == 0 && WrapPolicy.NameMatches(Cfg.PieceDeny.Value, r.Piece, false))
                skip = "piece in PieceDenyList";
            if (skip.Length == 0 && !WrapPolicy.TurnAllowed(r.Angle, Cfg.MinTurn.Value, Cfg.MaxTurn.Value))
                skip = "bend " + r.Angle.ToString("0") + " deg outside Min/MaxTurnAngle";
            if (skip.Length == 0 && VineData.IsFlat(v)) skip = "this vine is marked flat";
            r.Allowed = skip.Length == 0;
            r.Verdict = r.Allowed
                ? "WOULD WRAP (" + r.Dir.ToString() + (r.Drape ? ", drape" : "") + ")"
                : "skip: " + skip + r.AgeNote;

            // With RequireSamePiece, a face or side that has no Piece component also refuses the
            // wrap.
            if (r.Allowed && Cfg.RequireSamePiece.Value)
            {
                if (facePiece == null || sidePiece == null || facePiece != sidePiece)
                { r.Allowed = false; r.Verdict = "skip: the face and the side belong to different pieces"; }
            }

            if (r.Allowed)
            {
                // The R values are a one-metre key on the side piece's position, so every cell on
                // the same piece shares the hash used for run size and run margin.
                Vector3 realPos = sidePiece != null ? sidePiece.transform.position : side.transform.position;
                r.Rx = Mathf.RoundToInt(realPos.x);
                r.Ry = Mathf.RoundToInt(realPos.y);
                r.Rz = Mathf.RoundToInt(realPos.z);
                // Seam method from the piece's middle edge; both rolls are always consumed.
                float mw = WrapPolicy.MidEdge(sideSize.x, sideSize.y, sideSize.z);
                WrapStyle style = WrapPolicy.StyleFor(mw, Cfg.CornerMinEdge.Value, Cfg.Style.Value, Cfg.ThickStyle.Value);
                SeamMethod pick = WrapPolicy.PickMethod(style, Cfg.Method.Value, mw, Cfg.CornerMinEdge.Value,
                    Cfg.MixShare.Value, Roll(r, 2), Roll(r, 3));
                r.Method = pick;
                // Pose overwrites Verdict with its own text, either a WOULD WRAP line or a skip
                // reason.
                r.Allowed = Pose(r, faceHit, sideHit, normal, stepDir, cellPos, size, v, pieceMask, pick);
                // Refused Mitre: one retry as Hinge, else both reasons.
                if (!r.Allowed && pick == SeamMethod.Mitre)
                {
                    // The Mitre reason is saved because the Hinge attempt overwrites Verdict.
                    string mitreVerdict = r.Verdict;
                    r.Method = SeamMethod.Hinge;
                    r.Allowed = Pose(r, faceHit, sideHit, normal, stepDir, cellPos, size, v, pieceMask, SeamMethod.Hinge);
                    r.Verdict = r.Allowed ? r.Verdict + " (Mitre refused, folded instead)"
                        : mitreVerdict + "; Hinge: " + r.Verdict;
                }
                // AgeNote is appended to both passing and refusing verdicts from the pose stage.
                r.Verdict += r.AgeNote;
            }

            // Every path that returns a result passes through Finish, so logging and the recent
            // list see each one unless it is a quiet repeat.
            Finish(r);
            return r;
        }

        /// <summary>
        /// Turns a Sample code into the reason text used in run-length skip messages.
        /// </summary>
        internal static string SampleText(int code)
        {
            switch (code)
            {
                case SOk: return "surface";
                case SBuried: return "start point inside a piece (the face is covered)";
                case SNoHit: return "no surface within reach";
                case SNear: return "something in front of the face";
                case STilt: return "surface tilted more than 30 deg";
                case SGround: return "the ground is in front";
                default: return "?";
            }
        }

        // One surface sample: cast back along the normal from just outside the point and grade the nearest hit.
        private static int Sample(Vector3 at, Vector3 normal, float off, int mask, ProbeResult record)
        {
            // The tolerance widens the cast past the expected surface and sets how close a hit may
            // be before it counts as something in front.
            float tol = Cfg.SurfaceTolerance.Value;
            Vector3 from = at + normal * SampleOut;
            // Example: lift 0.1 and tolerance 0.05 give reach 0.45 and a 0.5 m cast. A hit at 0.38
            // m (under 0.40) is SNear, while one at 0.44 m can pass.
            float reach = SampleOut + off;
            Vector3 to = from - normal * (reach + tol);
            int code;
            int solid = mask | TerrainMask;
            // If the start point, 0.35 m out, is already inside a solid, the face there is covered
            // and no cast is made.
            if (Buried(from, solid))
            {
                code = SBuried;
            }
            else
            {
                // The shared s_hits buffer is refilled here. Only the nearest non-vine hit is
                // graded, since RaycastNonAlloc does not sort its results.
                int count = Physics.RaycastNonAlloc(from, -normal, s_hits, reach + tol, solid, QueryTriggerInteraction.Ignore);
                int best = -1;
                float bestDist = float.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    RaycastHit h = s_hits[i];
                    if (h.collider == null || h.distance >= bestDist || IsVine(h.collider)) continue;
                    bestDist = h.distance;
                    best = i;
                }
                if (best < 0)
                {
                    code = SNoHit;
                }
                else
                {
                    RaycastHit hit = s_hits[best];
                    // The drawn sample line ends at the hit point when there is one, otherwise at
                    // the far end of the cast.
                    to = hit.point;
                    // The grades are checked in order: ground first, then obstruction, then tilt
                    // against the current s_cos limit.
                    if (IsTerrain(hit.collider)) code = SGround;
                    else if (hit.distance < reach - tol) code = SNear;
                    else if (Vector3.Dot(hit.normal, normal) < s_cos) code = STilt;
                    else code = SOk;
                }
            }
            // At most 40 samples are recorded per result, so the debug lines stay bounded; callers
            // pass null to skip recording.
            if (record != null && record.SampleFrom.Count < 40)
            {
                record.SampleFrom.Add(from);
                record.SampleTo.Add(to);
                record.SampleOk.Add(code == SOk);
            }
            return code;
        }

        private static bool Buried(Vector3 at, int mask)
        {
            // A 4 cm sphere at the point; any non-vine collider in it counts as buried. The shared
            // s_cols buffer holds at most 128 results.
            int n = Physics.OverlapSphereNonAlloc(at, 0.04f, s_cols, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (s_cols[i] != null && !IsVine(s_cols[i])) return true;
            return false;
        }

        // Surface run along u in 0.1 m steps; firstCode is the first sample's verdict.
        private static float MeasureRun(Vector3 from, Vector3 u, Vector3 m, float off, int mask, float maxLen, out int firstCode)
        {
            // Sample points sit at the middle of each 0.1 m slot: 0.05, 0.15, 0.25 m and so on
            // along u.
            int first = -1;
            float run = WrapPolicy.RunLength(i =>
            {
                int code = Sample(from + u * (0.05f + 0.1f * i), m, off, mask, null);
                if (i == 0) first = code;
                return code == SOk;
            }, Mathf.RoundToInt(maxLen / 0.1f), 1, 0.1f);
            // Stays -1 if RunLength never asked for the first point.
            firstCode = first;
            return run;
        }

        private static float PickScale(Vine v, ProbeResult r)
        {
            // Reads the vine's own scale range; a range of exactly 1 to 1 always gives base scale
            // 1 before jitter.
            float min = (float)FMinScale.GetValue(v);
            float max = (float)FMaxScale.GetValue(v);
            float roll = Roll(r, 4);
            Tuning tune = Tune.Cur;
            // Variety narrows the roll around the middle. Example: Variety 50 and roll 0.9 give
            // 0.5 + 0.4 * 0.5 = 0.7 as the position within the range.
            float spread = tune.Variety / 100f;
            float baseScale = min == 1f && max == 1f ? 1f : WrapPolicy.ScaleAt(min, max, 0.5f + (roll - 0.5f) * spread);
            // The size jitter comes from the cell's roll. The run factor hashes the piece key, so
            // cells on one piece share it.
            float jitter = WrapPolicy.SizeJitter(Roll(r, 8), tune.Variety) * WrapPolicy.RunSize(WrapPolicy.Hash01(r.Rx, r.Ry, r.Rz, 9), tune.Runs);
            // The result is always kept between 0.5 and 1.6.
            return Mathf.Clamp(baseScale * jitter, 0.5f, 1.6f);
        }

        // The pose as pure data: the edge line where the step meets the side plane, then either a Mitre
        // (partly turned, sampled on both sides of the edge) or a Hinge (turned onto the side, fitted to the run
        // found there, sampled on a 3 x 3 grid). Refusals set the verdict.
        private static bool Pose(ProbeResult r, RaycastHit face, RaycastHit side, Vector3 n, Vector3 d,
            Vector3 p, float size, Vine v0, int pieceMask, SeamMethod method)
        {
            // r is shared between the Mitre attempt and the Hinge retry, so every field Pose sets
            // must be reset or overwritten.
            r.Slide = 0f; // reset: a re-Pose (method repair) must not keep a stale slide
            Vector3 sn = side.normal;
            // The cast that found the side ran against d, so its normal normally points along d.
            // Below 0.05 the step barely crosses the side plane.
            float den = Vector3.Dot(d, sn);
            if (den < 0.05f) { r.Verdict = "skip: side face parallel to the step"; return false; }
            // The distance along d from the face point to the side plane. Example: face point at y
            // 0, d up, side plane at y 0.8 facing up gives t = 0.8.
            float t = Vector3.Dot(side.point - face.point, sn) / den;
            // Only an edge between 0.05 m behind the face point and one step plus 0.1 m ahead is
            // accepted.
            if (t < -0.05f || t > size + 0.1f) { r.Verdict = "skip: edge is further than one cell away"; return false; }
            Vector3 lineOn = face.point + d * t; // edge line in the face plane
            // Rotation from the face onto the side.
            Quaternion fr = Quaternion.FromToRotation(n, sn);
            // Variety and Fluff from the current tuning feed the lift and jitter values below.
            Tuning tune = Tune.Cur;
            // Lift is the cell's own height above the face plane plus the configured lift, the
            // fluff lift and a rolled jitter. Samples are taken at this height over each surface.
            float lift = Vector3.Dot(p - face.point, n) + Cfg.SurfaceLift.Value
                + WrapPolicy.FluffLift(tune.Fluff) + WrapPolicy.LiftJitter(Roll(r, 5), tune.Variety);
            // This one scale is reused for the Mitre body, the Hinge width fit and the sample
            // spacing.
            float uniform = PickScale(v0, r); // one scale for the clip and both widths
            r.UniformScale = uniform;
            Vector3 dSide = fr * d; // step direction turned onto the side
            if (method == SeamMethod.Mitre)
            {
                // A fixed fraction of the turn (0 = flat, 1 = full).
                Quaternion pivot = Quaternion.Slerp(Quaternion.identity, fr, Cfg.MitreTurn.Value);
                // Half-way between the two normals, so the Mitre cell sits outward from the corner
                // rather than inside either piece.
                Vector3 bise = (n + sn).normalized; // bisector: offset outward of the edge angle
                // MitreLift/MitreSlide: offsets after the pivot, along the bisector / the turned step direction.
                r.Pos = lineOn + bise * (lift + Cfg.MitreLift.Value) + pivot * d * Cfg.MitreSlide.Value;
                r.Rot = pivot * v0.transform.rotation;
                r.Scale = Vector3.one * uniform;
                r.HavePose = true;
                // The centre of the edge; with a real edge, two more rows half a scale to each side of the body line.
                Vector3 bodyEdge = Vector3.Cross(n, sn);
                // When the two normals are parallel there is no edge direction, and only the
                // centre row is sampled.
                int sampleRows = 1;
                float rowSpan = 0f;
                float halfEdge = 0.5f * uniform;
                if (bodyEdge.sqrMagnitude > 1e-4f)
                {
                    bodyEdge.Normalize();
                    sampleRows = 3;
                    // Measures, along the edge direction, how far the posed body's middle height
                    // lies from lineOn. The outer rows go half a scale to either side of that.
                    rowSpan = Vector3.Dot(r.Pos + r.Rot * new Vector3(0f, BodyMidY * uniform, 0f) - lineOn, bodyEdge);
                }
                int surface = 0, total = 0;
                bool centreFace = false, centreSide = false;
                for (int row = 0; row < sampleRows; row++)
                {
                    // Row 0 is at lineOn; rows 1 and 2 are offset along the edge. Each row samples
                    // 0.15 m onto the face and 0.15 m onto the side.
                    Vector3 cb = lineOn + (row == 0 ? Vector3.zero : bodyEdge * (rowSpan + (row == 1 ? -halfEdge : halfEdge)));
                    bool a = Sample(cb - d * 0.15f + n * lift, n, lift, pieceMask, r) == SOk;   // outside
                    bool b = Sample(cb + fr * d * 0.15f + sn * lift, sn, lift, pieceMask, r) == SOk; // inside
                    if (row == 0) { centreFace = a; centreSide = b; }
                    surface += (a ? 1 : 0) + (b ? 1 : 0);
                    total += 2;
                }
                r.Total = total;
                r.Hits = surface;
                // MitreOk receives whether the centre row hit on each side as well as the total
                // count.
                if (Cfg.SurfaceCheck.Value && !WrapPolicy.MitreOk(centreFace, centreSide, surface, total, r.MinSurface))
                {
                    r.Verdict = "skip: no real surface on both sides of the edge (" + r.Hits + "/" + r.Total
                        + (centreFace && centreSide ? "" : ", middle misses") + ")";
                    return false;
                }
                r.Verdict = "WOULD WRAP (" + r.Dir.ToString() + ", Mitre, surface " + r.Hits + "/" + r.Total + ")";
                return true;
            }
            // The Hinge turns the whole cell from the face orientation onto the side plane.
            Quaternion rot = fr * v0.transform.rotation;
            Vector3 edge = Vector3.Cross(n, sn);
            // With AlignToEdge, the cell's up vector is projected into the side plane and twisted
            // about the side normal toward the edge. The step direction is then made perpendicular
            // to the edge.
            if (Cfg.AlignToEdge.Value && edge.sqrMagnitude > 1e-4f)
            {
                edge.Normalize();
                Vector3 up = rot * Vector3.up;
                up -= sn * Vector3.Dot(up, sn);
                if (up.sqrMagnitude > 1e-4f)
                    rot = Quaternion.AngleAxis(WrapPolicy.AlignTwist(Vector3.SignedAngle(up, edge, sn)), sn) * rot;
                Vector3 snp = dSide - edge * Vector3.Dot(dSide, edge);
                if (snp.sqrMagnitude > 1e-4f) dSide = snp.normalized;
            }
            float twist = WrapPolicy.TwistJitter(Roll(r, 6), tune.Variety);
            // Twists under 0.01 degrees are ignored.
            if (Math.Abs(twist) > 0.01f) rot = Quaternion.AngleAxis(twist, sn) * rot;

            Vector3 cellUp = rot * Vector3.up;
            Vector3 cellZ = rot * Vector3.forward;
            float dotUp = Vector3.Dot(cellUp, dSide);
            // If the cell's forward axis lines up with the turned step at least as well as its up
            // axis, the runs are measured along forward and the lines are offset along up.
            bool growsUp = Mathf.Abs(Vector3.Dot(cellZ, dSide)) >= Mathf.Abs(dotUp);
            float len; // along the growth direction
            float across; // across it
            if (growsUp) { len = 2.54f; across = 1.27f; }
            else { len = 2.4f; across = dotUp > 0f ? 0.4f : 2f; }
            Vector3 growAxis = growsUp ? cellUp : cellZ;
            float growMin = growsUp ? WrapPolicy.BodyYLow : -WrapPolicy.BodyZHalf;
            float growMax = growsUp ? WrapPolicy.BodyYHigh : WrapPolicy.BodyZHalf;
            // Without SlideAlongEdge only the middle line (0.5) is tried, so the slide stays 0.
            float[] lines = Cfg.SlideAlongEdge.Value ? WrapPolicy.RunLines : OneLine; // run lines across the width
            float run = 0f;
            float bestRun = 0f;
            int firstCode = -1; // why the first line found nothing
            bool found = false;
            for (int k = 0; k < lines.Length; k++)
            {
                float off = WrapPolicy.SampleAt(growMin, growMax, lines[k], uniform);
                int fc;
                // Each line starts on the edge, lifted by lift along the side normal, and measures
                // up to 3.2 m of surface along the turned step.
                float r0 = MeasureRun(lineOn + growAxis * off + sn * lift, dSide, sn, lift, pieceMask, 3.2f, out fc);
                if (k == 0) firstCode = fc;
                if (r0 > bestRun) bestRun = r0;
                // The first line that reaches MinRun wins and fixes the slide; later lines are not
                // tried.
                if (r0 >= r.MinRun - 1e-4f)
                {
                    run = r0;
                    r.Slide = WrapPolicy.SlideFor(growMin, growMax, lines[k], uniform);
                    found = true;
                    break;
                }
            }
            if (!found) run = bestRun; // report the best run found, not 0
            r.Run = run;
            if (Cfg.SurfaceCheck.Value && !found)
            {
                r.Verdict = "skip: side face too short (runs " + bestRun.ToString("0.0") + " m from the edge"
                    + (bestRun < 0.05f && firstCode > 0 ? ": " + SampleText(firstCode) : "") + ")";
                return false;
            }

            // The width is capped at what is left of the step after the edge and the seam overlap;
            // HingeScale also subtracts its shift. Example: size 1, t 0.3, overlap 0.05 give 0.65.
            float cap = size - t - Cfg.SeamOverlap.Value
                - (method == SeamMethod.HingeScale ? Cfg.ScaleShift.Value : 0f);
            float width;
            float along;
            float reach = WrapPolicy.ReachMargin(tune.Reach) + WrapPolicy.ReachJitter(Roll(r, 10), tune.Variety)
                + WrapPolicy.RunMargin(WrapPolicy.Hash01(r.Rx, r.Ry, r.Rz, 11), tune.Runs);
            // The margin is WidthMargin plus the rolled reach terms, but never below -0.2.
            // FitAlong returns the width scale and the distance along the side for the centre.
            WrapPolicy.FitAlong(run, Math.Max(-0.2f, Cfg.WidthMargin.Value + reach),
                len, across, uniform, Cfg.MinWidthScale.Value, cap, Cfg.Fit.Value == WidthFit.Scale, out width, out along);
            Vector3 scale = new Vector3(uniform, uniform, uniform);
            // Only the axis along the run gets the fitted width; the other two keep the uniform
            // scale.
            if (growsUp) scale.z = width; else scale.y = width;
            if (method == SeamMethod.HingeScale) scale *= Cfg.ScaleBoost.Value; // after the fit

            // Records the fitted width relative to the uniform scale, or 1 when the uniform scale
            // is near zero.
            r.WidthScale = uniform > 1e-4f ? width / uniform : 1f;
            // The centre is placed on the edge line, moved along the side by the fitted distance,
            // lifted off the side and slid across to the chosen run line.
            r.Pos = lineOn + dSide * along + sn * lift + growAxis * r.Slide;
            r.Rot = rot;
            r.Scale = scale;
            r.HavePose = true;

            // A nine-point grid on the surface under the posed cell.
            int hits = 0;
            bool midDown = false;
            // The grid samples 30, 50 and 70 percent of the body height and depth at the posed
            // scale. The a = 1, b = 1 sample is the centre.
            float[] qs = { 0.3f, 0.5f, 0.7f };
            for (int a = 0; a < 3; a++)
                for (int b = 0; b < 3; b++)
                {
                    bool ok = Sample(r.Pos + cellUp * WrapPolicy.SampleAt(WrapPolicy.BodyYLow, WrapPolicy.BodyYHigh, qs[a], scale.y)
                        + cellZ * WrapPolicy.SampleAt(-WrapPolicy.BodyZHalf, WrapPolicy.BodyZHalf, qs[b], scale.z), sn, lift, pieceMask, r) == SOk;
                    if (ok) hits++;
                    if (a == 1 && b == 1) midDown = ok;
                }
            r.Hits = hits;
            r.Total = 9;

            string detail = ", run " + run.ToString("0.0") + " m, " + (growsUp ? "z" : "y") + " x" + width.ToString("0.00")
                + (Math.Abs(r.Slide) > 0.01f ? ", slid " + r.Slide.ToString("0.00") + " m" : "")
                + ", surface " + hits + "/9";
            // SurfaceOk receives the centre result separately so a missed middle can refuse the
            // pose on its own.
            if (Cfg.SurfaceCheck.Value && !WrapPolicy.SurfaceOk(hits, 9, midDown, r.MinSurface))
            {
                r.Verdict = "skip: no real surface under the cell (" + hits + "/9"
                    + (midDown ? "" : ", centre misses") + ", run " + run.ToString("0.0") + " m)";
                return false;
            }
            r.Verdict = "WOULD WRAP (" + r.Dir.ToString() + ", " + method.ToString() + detail + ")";
            return true;
        }

        // What would block the posed cell: the first piece, or another vine within the crowding factor.
        internal static string BlockedBy(Vine v, ProbeResult r)
        {
            // Returns null when there is no block collider, or the name of what blocks the cell.
            BoxCollider bc = FBlock.GetValue(v) as BoxCollider;
            if (bc == null) return null;
            int solid = (int)FSolid.GetValue(null);
            // Builds the block box in world space from the posed position, rotation and scale, so
            // it covers where the new cell would stand.
            Vector3 boxCenter = r.Pos + r.Rot * Vector3.Scale(bc.center, r.Scale);
            Vector3 boxHalf = Vector3.Scale(bc.size / 2f, r.Scale);
            float factor = WrapPolicy.VineBoxFactor(r.Crowding);

            bool sawVine = false;
            // A non-vine collider found first refuses the cell at once. The vine being grown is
            // ignored, and other vines are only noted.
            int n = Physics.OverlapBoxNonAlloc(boxCenter, boxHalf, s_cols, r.Rot, solid);
            for (int i = 0; i < n; i++)
            {
                Collider c = s_cols[i];
                if (c == null) continue;
                Vine o = c.GetComponentInParent<Vine>();
                if (o == v) continue;
                if (o != null) { sawVine = true; continue; }
                Piece p = c.GetComponentInParent<Piece>();
                return p != null ? p.name : c.gameObject.name;
            }
            // A crowding factor of zero or less turns off the check against other vines.
            if (!sawVine || factor <= 1e-4f) return null; // other vines only count within the crowding factor

            // The scaled pass runs only after a vine was seen in the plain box; the factor is at most
            // 1, so a vine outside the plain box can't sit inside the scaled one.
            n = Physics.OverlapBoxNonAlloc(boxCenter, boxHalf * factor, s_cols, r.Rot, solid);
            for (int i = 0; i < n; i++)
            {
                // s_cols now holds the second query's results; the first pass's entries are
                // overwritten.
                Collider c = s_cols[i];
                if (c == null) continue;
                Vine o = c.GetComponentInParent<Vine>();
                if (o != null && o != v) return "another vine";
            }
            return null;
        }

        /// <summary>
        /// Returns the collider's size along its own axes, so Refusal and MidEdge see the piece's
        /// real dimensions, not its world box.
        /// </summary>
        internal static Vector3 OrientedSize(Collider c)
        {
            Vector3 w = c.transform.lossyScale;
            // Negative scale is made positive. Example: box size (2, 0.2, 1) with scale (1, -1, 1)
            // gives (2, 0.2, 1).
            w = new Vector3(Mathf.Abs(w.x), Mathf.Abs(w.y), Mathf.Abs(w.z));
            BoxCollider b = c as BoxCollider;
            if (b != null) return Vector3.Scale(b.size, w);
            MeshCollider m = c as MeshCollider;
            if (m != null && m.sharedMesh != null) return Vector3.Scale(m.sharedMesh.bounds.size, w);
            // Colliders that are neither boxes nor meshes fall back to their world-aligned bounds,
            // which grow when the piece is rotated.
            return c.bounds.size;
        }

        private static bool Seen(Vector3 p, Vector3 d)
        {
            // Position is rounded to 0.1 m and each axis keeps 20 bits, packed at shifts of 40, 20
            // and 0.
            long key = ((long)(Mathf.RoundToInt(p.x * 10f) & 0xFFFFF) << 40)
                ^ ((long)(Mathf.RoundToInt(p.y * 10f) & 0xFFFFF) << 20)
                ^ ((long)(Mathf.RoundToInt(p.z * 10f) & 0xFFFFF));
            // Each direction component is rounded to half steps and shifted by 3 into 1 to 5, then
            // combined in base 7. Example: (0, 1, 0) adds 3 * 49 + 5 * 7 + 3 = 185.
            key = key * 31 + ((Mathf.RoundToInt(d.x * 2f) + 3) * 49 + (Mathf.RoundToInt(d.y * 2f) + 3) * 7 + Mathf.RoundToInt(d.z * 2f) + 3);
            float now = Time.time;
            float at;
            // The same cell and direction seen within 30 s counts as a repeat. An older entry is
            // refreshed and reported as new.
            if (s_seen.TryGetValue(key, out at) && now - at < 30f) return true;
            // The table is cleared wholesale past 500 entries, so recent repeats can be reported
            // again.
            if (s_seen.Count > 500) s_seen.Clear();
            s_seen[key] = now;
            return false;
        }

        // RoofList pieces only: search further along and deeper for the side face.
        private static bool RoofSearch(Vector3 facePoint, Vector3 d, Vector3 n, float size, int mask, out RaycastHit best)
        {
            best = default(RaycastHit);
            try
            {
                // Tries one step along first, then half and one and a half steps, each 0.5 m and
                // then 0.9 m deep. Each cast runs back two steps against d.
                float[] along = { 1f, 0.5f, 1.5f };
                float[] depth = { 0.5f, 0.9f };
                for (int a = 0; a < along.Length; a++)
                    for (int di = 0; di < depth.Length; di++)
                    {
                        RaycastHit h;
                        if (!Nearest(facePoint + d * size * along[a] - n * depth[di], -d, size * 2f, mask, out h)) continue;
                        Piece p = h.collider.GetComponentInParent<Piece>();
                        // Only a hit whose Piece name is in RoofList is accepted; other pieces are
                        // passed over and the search moves on.
                        if (p == null || !WrapPolicy.NameMatches(Cfg.RoofList.Value, p.name, false)) continue;
                        best = h;
                        Stats.RoofSearch++;
                        if (Cfg.LogProbes.Value) Plugin.Log.LogInfo("roof search found " + p.name + " (along " + along[a].ToString("0.0") + ", depth " + depth[di].ToString("0.0") + ")");
                        return true;
                    }
            }
            catch (Exception e) { Guard.Fail("roof", e); }
            return false;
        }

        // Nearest non-vine hit along the ray; triggers are ignored.
        private static bool Nearest(Vector3 from, Vector3 dir, float dist, int mask, out RaycastHit best)
        {
            best = default(RaycastHit);
            bool found = false;
            // Uses the shared 64-entry hit buffer, so the result must be copied out before the
            // next cast; best holds a copy.
            int n = Physics.RaycastNonAlloc(from, dir, s_hits, dist, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                RaycastHit hit = s_hits[i];
                // RaycastNonAlloc results are unsorted, so the loop keeps the closest non-vine
                // hit.
                if (hit.collider == null || (found && hit.distance >= best.distance) || IsVine(hit.collider)) continue;
                best = hit; found = true;
            }
            return found;
        }

        // One exit for the diagnostics (LogProbes/ShowProbes).
        private static void Finish(ProbeResult r)
        {
            // Quiet repeats are neither logged nor drawn.
            if (r.Quiet) return; // repeats stay quiet
            if (Cfg.LogProbes.Value)
                Plugin.Log.LogInfo(string.Format("probe at {0:0.0},{1:0.0},{2:0.0}: {3} on={8} piece={4} size={5:0.00}x{6:0.00}x{7:0.00}",
                    r.CellPos.x, r.CellPos.y, r.CellPos.z, r.Verdict, r.Piece ?? "-", r.Size.x, r.Size.y, r.Size.z, r.FacePiece));
            if (Cfg.ShowProbes.Value && Player.m_localPlayer != null)
            {
                // Results are only kept while there is a local player. The list keeps the newest
                // 60, dropping the oldest first.
                Recent.Add(r);
                if (Recent.Count > 60) Recent.RemoveAt(0);
            }
        }

        /// <summary>
        /// Filled by Finish when ShowProbes is on; only the latest 60 results stay in it.
        /// </summary>
        internal static readonly List<ProbeResult> Recent = new List<ProbeResult>();
        /// <summary>
        /// Private members of the game's Vine class, found by name; Ok reports whether every one
        /// resolved.
        /// </summary>
        private static readonly FieldInfo FState = AccessTools.Field(typeof(Vine), "m_vineState");
        private static readonly FieldInfo FGrow = AccessTools.Field(typeof(Vine), "m_sensorGrow");
        private static readonly FieldInfo FCols = AccessTools.Field(typeof(Vine), "m_sensorGrowColliders");
        private static readonly FieldInfo FMin = AccessTools.Field(typeof(Vine), "m_growCollidersMinimum");
        private static readonly FieldInfo FSize = AccessTools.Field(typeof(Vine), "m_size");
        /// <summary>
        /// The piece and solid masks are static fields, so they are read with a null target.
        /// </summary>
        private static readonly FieldInfo FPiece = AccessTools.Field(typeof(Vine), "s_pieceMask");
        private static readonly FieldInfo FSolid = AccessTools.Field(typeof(Vine), "s_solidMask");
        private static readonly FieldInfo FBlock = AccessTools.Field(typeof(Vine), "m_sensorBlockCollider");
        internal static readonly FieldInfo FMinScale = AccessTools.Field(typeof(Vine), "m_minScale");
        internal static readonly FieldInfo FMaxScale = AccessTools.Field(typeof(Vine), "m_maxScale");
        internal static readonly FieldInfo FChance = AccessTools.Field(typeof(Vine), "m_growChance");
        internal static readonly MethodInfo MGrow = AccessTools.Method(typeof(Vine), "Grow");
        private static readonly FieldInfo FDayLen = AccessTools.Field(typeof(EnvMan), "m_dayLengthSec");
        /// <summary>
        /// Shared by Sample and Nearest; each call reads its hits before the next cast refills the
        /// buffer.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[64];
        /// <summary>
        /// Shared by Buried and both passes of BlockedBy; overlaps beyond 128 colliders are
        /// dropped.
        /// </summary>
        private static readonly Collider[] s_cols = new Collider[128];
        private static int s_terrainMask = -1;
        private static readonly Dictionary<long, float> s_retry = new Dictionary<long, float>();
        /// <summary>
        /// The tilt limit Sample reads; Run sets it at the start of each probe and may lower it for
        /// roof pieces.
        /// </summary>
        private static float s_cos = NormalCos;
        private static readonly float[] OneLine = { 0.5f };
        private static readonly Dictionary<long, float> s_seen = new Dictionary<long, float>();
    }
}
