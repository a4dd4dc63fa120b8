using UnityEngine;

namespace Talretro.FlowerVases
{
    internal static class Geo
    {
        // The shared mesh behind a MeshRenderer (through its MeshFilter) or a SkinnedMeshRenderer.
        public static bool MeshOf(Renderer r, out Mesh m)
        {
            m = null;
            MeshRenderer mr = r as MeshRenderer;
            if (mr != null)
            {
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf != null) m = mf.sharedMesh;
            }
            else
            {
                SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                if (smr != null) m = smr.sharedMesh;
            }
            return m != null;
        }

        // Grows the bounds by the eight corners of the mesh's bounds, moved by the matrix.
        public static void Grow(ref Bounds b, ref bool any, Mesh m, Matrix4x4 mat)
        {
            Vector3 center = m.bounds.center;
            Vector3 ext = m.bounds.extents;
            // Bit 0 picks the x side, bit 1 the y side and bit 2 the z side, so i = 5 gives (+x,
            // -y, +z).
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3(
                    center.x + ((i & 1) == 0 ? -ext.x : ext.x),
                    center.y + ((i & 2) == 0 ? -ext.y : ext.y),
                    center.z + ((i & 4) == 0 ? -ext.z : ext.z));
                Vector3 p = mat.MultiplyPoint3x4(corner);
                // The first corner seeds b. Encapsulating into a default Bounds would also take in
                // the origin.
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                else b.Encapsulate(p);
            }
        }

        // The bounds of every renderer under root, in root's local space; renderers under skip are left out.
        public static bool BoundsOf(Transform root, GameObject skip, out Bounds b)
        {
            // If no renderer under root has a mesh, b stays default and the method returns false.
            b = default(Bounds);
            bool any = false;
            Matrix4x4 toLocal = root.worldToLocalMatrix;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (skip != null && r.transform.IsChildOf(skip.transform)) continue;
                Mesh m;
                // The product is applied right to left: mesh space to world, then world to root's
                // local space.
                if (MeshOf(r, out m)) Grow(ref b, ref any, m, toLocal * r.transform.localToWorldMatrix);
            }
            return any;
        }
    }
}
