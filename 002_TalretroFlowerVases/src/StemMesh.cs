using System.Collections.Generic;
using UnityEngine;

namespace Talretro.FlowerVases
{
    /// <summary>Vert-mesh stem shaping: stalk length + pinching inside the rim. Shared meshes are
    /// cloned before being touched.</summary>
    internal static class StemMesh
    {
        /// <param name="stem">container holding the stem clone + its leaves</param>
        /// <param name="pot">pot transform: the rim clip is measured in POT space</param>
        /// <param name="potBounds">bounds of the pot model</param>
        /// <param name="mouthRadius">inner rim radius where the vase should clip the stem</param>
        /// <param name="clip">pull every vertex below the rim in to the mouth radius</param>
        /// <param name="stalkPercent">100 = natural; &lt;100 cuts toward the trunk BASE (lower stalk)</param>
        /// <param name="zonePercent">height fraction, from the base, that the stalk slider compresses;
        /// above it the stem keeps its shape and is lowered.</param>
        /// <param name="height">stem height in stem space</param>
        /// <param name="made">collects the clones so the caller can destroy them</param>
        public static void Apply(GameObject model, Transform stem, Transform pot, Bounds potBounds,
            float mouthRadius, bool clip, float stalkPercent, float zonePercent, float height, List<Mesh> made)
        {
            float s = stalkPercent / 100f;
            float z = zonePercent / 100f;
            // Within half a percent of 100 the stalk counts as natural, so no compression is
            // applied.
            bool compress = Mathf.Abs(s - 1f) > 0.005f;
            // Fast path: full stalk + nothing to clip -> leave meshes untouched.
            if (!compress && !clip) return;

            // The rim clip is measured in pot space; fromPot brings clipped points back into stem
            // space.
            Matrix4x4 toPot = pot.worldToLocalMatrix * stem.localToWorldMatrix;
            Matrix4x4 fromPot = toPot.inverse;
            float rimY = potBounds.max.y;
            Vector3 center = potBounds.center;

            foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = mf.sharedMesh;
                // Meshes whose vertices cannot be read on the CPU are left as they are.
                if (mesh == null || !mesh.isReadable) continue;
                // Every part is reshaped in the shared stem space, so all parts compress along one
                // stem height.
                Matrix4x4 toStem = stem.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                Matrix4x4 fromStem = toStem.inverse;

                Vector3[] verts = mesh.vertices;
                for (int i = 0; i < verts.Length; i++)
                {
                    Vector3 p = toStem.MultiplyPoint3x4(verts[i]);
                    if (compress && height > 1e-5f)
                    {
                        // For example, s 0.6, z 0.5, height 10: y 4 becomes 2.4 and y 8 becomes 6.
                        // At t = z both branches give 0.3, so the stem stays joined.
                        float t = p.y / height;
                        // The zone below the edge is scaled by the stalk fraction; the part above
                        // keeps its shape and moves down to stay attached.
                        p.y = (t < z ? t * s : t + z * (s - 1f)) * height;
                    }
                    if (clip)
                    {
                        Vector3 q = toPot.MultiplyPoint3x4(p);
                        if (q.y < rimY)
                        {
                            float px = q.x - center.x, pz = q.z - center.z;
                            float d = Mathf.Sqrt(px * px + pz * pz);
                            // Points already inside the mouth stay put. The small-distance guard
                            // avoids dividing by zero on the axis.
                            if (d > mouthRadius && d > 1e-6f)
                            {
                                // For example, a radius of 2 and d 4 give k 0.5, which halves the
                                // offset and keeps the height.
                                float k = mouthRadius / d;
                                q.x = center.x + px * k; q.z = center.z + pz * k;
                                p = fromPot.MultiplyPoint3x4(q);
                            }
                        }
                    }
                    verts[i] = fromStem.MultiplyPoint3x4(p);
                }
                // Writing to a clone leaves the shared asset unchanged. The caller must destroy
                // every clone in made.
                Mesh clone = Object.Instantiate(mesh);
                clone.vertices = verts;
                // The vertices have moved, so the old bounds would cull the mesh wrongly.
                clone.RecalculateBounds();
                mf.sharedMesh = clone;
                made.Add(clone);
            }
        }
    }
}
