// Stand-in for the Unity engine: particle systems (main and colour-over-lifetime modules), gradients, lights, mesh and effect renderers; they hold their data and nothing is drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public partial class Gradient
    {
        private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])_colorKeys.Clone(); set => _colorKeys = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_alphaKeys.Clone(); set => _alphaKeys = (GradientAlphaKey[])value.Clone(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public partial class ParticleSystem : Component
    {
        private MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        private ParticleSystemScalingMode _scalingMode = ParticleSystemScalingMode.Local;
        private bool _overLifetime;
        private MinMaxGradient _overLifetimeColor = new MinMaxGradient(new Gradient());

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        /// <summary>The main module: writes go through to the system.</summary>
        public partial struct MainModule
        {
            private readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) { _s = s; }
            public MinMaxGradient startColor { get => _s._startColor; set => _s._startColor = value; }
            public ParticleSystemScalingMode scalingMode { get => _s._scalingMode; set => _s._scalingMode = value; }
        }

        /// <summary>The colour-over-lifetime module: writes go through to the system.</summary>
        public partial struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal ColorOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._overLifetime; set => _s._overLifetime = value; }
            public MinMaxGradient color { get => _s._overLifetimeColor; set => _s._overLifetimeColor = value; }
        }

        /// <summary>A colour, two colours, a gradient or two gradients.</summary>
        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            /// <summary>
            /// There is no gradientMin, so TwoGradients mode holds only one gradient here. Unity's
            /// MinMaxGradient also has gradientMin for the lower bound.
            /// </summary>
            public Gradient gradientMax { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
        }
    }

    public partial class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public partial class Renderer
    {
        /// <summary>World bounds of what the renderer shows.</summary>
        public Bounds bounds { get; set; }
    }

    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }
    public partial class ParticleSystemRenderer : Renderer { }
    public partial class TrailRenderer : Renderer { }

    public partial class MeshFilter : Component { }
}
