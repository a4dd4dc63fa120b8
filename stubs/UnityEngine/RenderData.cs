// Stand-in for the Unity engine: mesh data, shader properties, material values, textures with a pixel store, the GPU read-back, and the renderer components; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Shader
    {
        private readonly List<(string name, ShaderPropertyType type)> _props = new List<(string, ShaderPropertyType)>();
        /// <summary>Declares a property, as the shader asset's source would.</summary>
        public Shader AddProperty(string name, ShaderPropertyType type) { _props.Add((name, type)); return this; }
        public int GetPropertyCount() => _props.Count;
        public string GetPropertyName(int index) => _props[index].name;
        public ShaderPropertyType GetPropertyType(int index) => _props[index].type;
        internal bool Has(string name) => _props.Any(p => p.name == name);
    }

    public partial class Material
    {
        private Dictionary<string, float> _floats = new Dictionary<string, float>();
        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        internal Renderer _owner;

        public bool HasProperty(string name) => shader != null && shader.Has(name);
        /// <summary>
        /// A float or colour that was never set gives 0 or the default colour in this stub,
        /// whatever the shader declares. Unity gives the shader's default value.
        /// </summary>
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var v) ? v : default;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var v) ? v : null;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>A copy of this material with all its values, owned by one renderer.</summary>
        internal Material InstanceFor(Renderer owner) => new Material(this)
        {
            name = name + " (Instance)", _owner = owner,
            _floats = new Dictionary<string, float>(_floats), _colors = new Dictionary<string, Color>(_colors),
            _textures = new Dictionary<string, Texture>(_textures),
        };
    }

    public partial class Renderer
    {
        // Renderer.materials gives the renderer copies of its shared materials, made once.
        private Material[] OwnMaterials()
        {
            var own = (Material[])_materials.Clone();
            for (int i = 0; i < own.Length; i++) if (own[i] != null && own[i]._owner != this) own[i] = own[i].InstanceFor(this);
            _materials = own;
            return (Material[])own.Clone();
        }
    }

    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public partial class TrailRenderer : Renderer { }
    public partial class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public partial struct LOD { public Renderer[] renderers; }
    public partial class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
    }
    public partial class Joint : Component { }
    public partial class Animator : Behaviour { }
    public partial class Light : Behaviour { }
    public partial class AudioSource : Behaviour { }
    public partial class ParticleSystem : Component { }

    public partial class Mesh
    {
        // Arrays are replaced, never changed in place, so a copy made by Instantiate shares nothing that changes.
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0], _uv2 = new Vector2[0];
        private Vector4[] _tangents = new Vector4[0];
        private Color[] _colors = new Color[0];
        private int[][] _triangles = { new int[0] };

        public int vertexCount => _vertices.Length;
        /// <summary>
        /// Every mesh is readable in this stub. In Unity this depends on the mesh's import setting.
        /// </summary>
        public bool isReadable => true;
        public Vector3[] normals => (Vector3[])_normals.Clone();
        public Vector2[] uv => (Vector2[])_uv.Clone();
        public Vector2[] uv2 => (Vector2[])_uv2.Clone();
        public Vector4[] tangents => (Vector4[])_tangents.Clone();
        public Color[] colors => (Color[])_colors.Clone();
        public int subMeshCount
        {
            get => _triangles.Length;
            set { var t = new int[value][]; for (int i = 0; i < value; i++) t[i] = i < _triangles.Length ? _triangles[i] : new int[0]; _triangles = t; }
        }
        public int[] GetTriangles(int submesh) => (int[])_triangles[submesh].Clone();
        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (triangles.Any(i => i < 0 || i >= _vertices.Length)) throw new ArgumentException("Mesh.SetTriangles: an index is out of the vertex range.");
            var t = (int[][])_triangles.Clone();
            t[submesh] = triangles.ToArray();
            _triangles = t;
        }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();
        /// <summary>
        /// Only channels 0 and 1 are kept in this stub; other channels are ignored. Unity accepts
        /// channels 0 to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); else if (channel == 1) _uv2 = uvs.ToArray(); }
        public void SetColors(List<Color> inColors) => _colors = inColors.ToArray();
        public void SetTangents(List<Vector4> inTangents) => _tangents = inTangents.ToArray();
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    /// <summary>A texture holds its texels, rows bottom to top.</summary>
    public partial class Texture : Object
    {
        internal Color32[] _px = new Color32[0];
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        protected void Allocate(int w, int h) { width = w; height = h; _px = new Color32[w * h]; }
    }

    public partial class Texture2D : Texture
    {
        /// <summary>
        /// The format and mip chain are ignored in this stub: every texture stores one level of
        /// Color32 texels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Allocate(width, height); }
        public Color32[] GetPixels32() => (Color32[])_px.Clone();
        public void SetPixels32(Color32[] colors) { if (colors.Length != _px.Length) throw new ArgumentException("SetPixels32: wrong number of texels."); _px = (Color32[])colors.Clone(); }
        public void SetPixel(int x, int y, Color color) => _px[y * width + x] = color;
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>Copies texels from the active render texture into this one at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels: no active render texture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    _px[(destY + y) * width + destX + x] = rt._px[((int)source.y + y) * rt.width + (int)source.x + x];
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // This stub makes a new texture on every call and ignores the depth buffer and format.
            // Unity reuses pooled textures.
            var rt = new RenderTexture();
            rt.Allocate(width, height);
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static partial class Graphics
    {
        /// <summary>Stretches the source over the whole target (nearest texel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest._px[y * dest.width + x] = source._px[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public partial class Sprite
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot is ignored in this stub. Unity stores it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}
