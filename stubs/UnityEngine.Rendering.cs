// Stand-in for the Unity engine's rendering, particles, lights, audio, camera and screen (UnityEngine): data
// holders that keep what the plug-in sets on them; nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }

    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}

namespace UnityEngine
{
    public class ScriptableObject : Object { }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }

        public float y { get; set; }

        public float width { get; set; }

        public float height { get; set; }
    }

    public class Renderer : Component
    {
        private bool m_enabled = true;
        private Material[] m_materials = new Material[0];

        public bool enabled
        {
            get => m_enabled;
            set => m_enabled = value;
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0)
                {
                    m_materials = new Material[1];
                }
                m_materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public int sortingOrder { get; set; }

        public int sortingLayerID { get; set; }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>The bounds of what the renderer draws, in its own space; an empty box at the pivot when it draws no mesh.</summary>
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>The world-space box around the local bounds' eight corners as the transform places them.</summary>
        public Bounds bounds => transform.TransformBounds(LocalBounds);
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds
        {
            get
            {
                Mesh mesh = gameObject.GetComponent<MeshFilter>()?.sharedMesh;
                return mesh != null ? mesh.bounds : base.LocalBounds;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private bool m_hasLocalBounds;
        private Bounds m_localBounds;

        public Mesh sharedMesh { get; set; }

        /// <summary>The mesh's bounds until bounds are set here.</summary>
        public Bounds localBounds
        {
            get => m_hasLocalBounds ? m_localBounds : sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            set
            {
                m_localBounds = value;
                m_hasLocalBounds = true;
            }
        }

        public bool updateWhenOffscreen { get; set; }

        internal override Bounds LocalBounds => localBounds;
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }

    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront, Depth }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }

        public float sortingFudge { get; set; }

        public ParticleSystemRenderSpace alignment { get; set; }

        public ParticleSystemSortMode sortMode { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    public class Shader : Object
    {
        internal readonly string[] m_properties;

        /// <summary>A shader with the named properties, for the world to give its materials.</summary>
        internal Shader(string name, params string[] properties)
        {
            this.name = name;
            m_properties = properties ?? new string[0];
        }
    }

    /// <summary>A material answers HasProperty for the properties its shader declares, and keeps the values set on it.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
        }

        public Shader shader { get; set; }

        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(string name) => shader != null && shader.m_properties.Contains(name);

        public void SetColor(string name, Color value) => m_colors[name] = value;

        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out Texture texture) ? texture : null;

        public void SetTexture(string name, Texture value) => m_textures[name] = value;
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    /// <summary>A texture keeps its pixels row by row from the bottom left, as Color32.</summary>
    public class Texture : Object
    {
        internal int m_width;
        internal int m_height;
        internal Color32[] m_pixels = new Color32[0];

        public int width => m_width;

        public int height => m_height;

        public TextureWrapMode wrapMode { get; set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public int anisoLevel { get; set; } = 1;

        internal void Allocate(int width, int height)
        {
            m_width = width;
            m_height = height;
            m_pixels = new Color32[width * height];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // This stub ignores the format and mipChain arguments. Every texture keeps its pixels
            // as Color32 with no mip levels, whereas Unity allocates storage in the requested
            // format and builds a mip chain when mipChain is true.
            Allocate(width, height);
        }

        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_pixels.Length)
            {
                throw new ArgumentException("SetPixels32 called with an array of the wrong size.");
            }
            Array.Copy(colors, m_pixels, colors.Length);
        }

        /// <summary>Copies the rectangle of the active render texture to (destX, destY) here; parts outside either are skipped.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture from = RenderTexture.active;
            // With no active render texture, this stub copies nothing and returns, unlike Unity,
            // which reads from the screen when RenderTexture.active is null.
            if (from == null)
            {
                return;
            }
            int sourceX = (int)source.x;
            int sourceY = (int)source.y;
            for (int row = 0; row < (int)source.height; row++)
            {
                for (int column = 0; column < (int)source.width; column++)
                {
                    int sx = sourceX + column;
                    int sy = sourceY + row;
                    int dx = destX + column;
                    int dy = destY + row;
                    if (sx < 0 || sy < 0 || sx >= from.m_width || sy >= from.m_height || dx < 0 || dy < 0 || dx >= m_width || dy >= m_height)
                    {
                        continue;
                    }
                    m_pixels[dy * m_width + dx] = from.m_pixels[sy * from.m_width + sx];
                }
            }
        }

        /// <summary>Nothing to upload: the pixels set here are the ones the texture shows.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        internal RenderTexture(int width, int height)
        {
            Allocate(width, height);
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            // This stub ignores the depth buffer and format arguments and makes a fresh texture on
            // every call. Unity instead hands back a pooled temporary of matching description when
            // one is free.
            return new RenderTexture(width, height);
        }

        /// <summary>
        /// Here the texture is destroyed outright, whereas Unity returns it to the pool of
        /// temporaries for a later GetTemporary to reuse.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into dest, scaled nearest-neighbour when the sizes differ, and makes dest the active target.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            RenderTexture.active = dest;
            if (source == null || dest == null || source.m_width <= 0 || source.m_height <= 0)
            {
                return;
            }
            // This stub always takes the nearest source pixel and ignores the source's filterMode,
            // unlike Unity, which draws the source through a shader so that a bilinear texture is
            // filtered. For example, a 2-wide source blitted 4 wide maps dest x 0 and 1 to source
            // x 0 (0.5·2/4 = 0.25 and 1.5·2/4 = 0.75, both cut to 0) and dest x 2 and 3 to source
            // x 1.
            for (int y = 0; y < dest.m_height; y++)
            {
                int sy = Math.Min(source.m_height - 1, (int)((y + 0.5f) * source.m_height / dest.m_height));
                for (int x = 0; x < dest.m_width; x++)
                {
                    int sx = Math.Min(source.m_width - 1, (int)((x + 0.5f) * source.m_width / dest.m_width));
                    dest.m_pixels[y * dest.m_width + x] = source.m_pixels[sy * source.m_width + sx];
                }
            }
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] m_colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_colorKeys.Clone();
            set => m_colorKeys = value.OrderBy(k => k.time).ToArray();
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_alphaKeys.Clone();
            set => m_alphaKeys = value.OrderBy(k => k.time).ToArray();
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        /// <summary>The colour at time 0..1, each channel blended linearly between the keys on either side.</summary>
        public Color Evaluate(float time)
        {
            float r = Blend(m_colorKeys, k => k.time, k => k.color.r, time);
            float g = Blend(m_colorKeys, k => k.time, k => k.color.g, time);
            float b = Blend(m_colorKeys, k => k.time, k => k.color.b, time);
            float a = Blend(m_alphaKeys, k => k.time, k => k.alpha, time);
            return new Color(r, g, b, a);
        }

        private static float Blend<T>(T[] keys, Func<T, float> timeOf, Func<T, float> valueOf, float time)
        {
            if (keys.Length == 0)
            {
                return 1f;
            }
            if (time <= timeOf(keys[0]))
            {
                return valueOf(keys[0]);
            }
            for (int i = 1; i < keys.Length; i++)
            {
                if (time <= timeOf(keys[i]))
                {
                    float t = Mathf.InverseLerp(timeOf(keys[i - 1]), timeOf(keys[i]), time);
                    return Mathf.Lerp(valueOf(keys[i - 1]), valueOf(keys[i]), t);
                }
            }
            return valueOf(keys[keys.Length - 1]);
        }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }

    public enum ParticleSystemCurveMode { Constant = 0, TwoConstants = 3 }

    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2 }

    /// <summary>
    /// A particle system keeps its modules' settings and its live particles. Particles come from Emit only (nothing
    /// emits on its own over time); they age by the game clock when read, moving by their velocity until their
    /// lifetime runs out.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal MainData m_main = new MainData();
        internal EmissionData m_emission = new EmissionData();
        internal ShapeData m_shape = new ShapeData();
        internal VelocityData m_velocity = new VelocityData();
        internal NoiseData m_noise = new NoiseData();
        internal ColorData m_color = new ColorData();
        internal SizeData m_size = new SizeData();
        [NonSerialized] private List<Particle> m_particles = new List<Particle>();
        [NonSerialized] private float m_agedAt;
        [NonSerialized] private bool? m_playing;
        [NonSerialized] private float m_playedAt;
        [NonSerialized] private System.Random m_random;

        public MainModule main => new MainModule(this);

        public EmissionModule emission => new EmissionModule(this);

        public ShapeModule shape => new ShapeModule(this);

        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public NoiseModule noise => new NoiseModule(this);

        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        public int particleCount
        {
            get
            {
                Age();
                return m_particles.Count;
            }
        }

        /// <summary>
        /// Playing from Play (or, with playOnAwake, from the start) until Stop, while the object is in the scene; a
        /// system that does not loop stops once its duration has passed and its last particle has died.
        /// </summary>
        public bool isPlaying
        {
            get
            {
                if (gameObject == null || gameObject.m_asset || !gameObject.activeInHierarchy || !(m_playing ?? m_main.playOnAwake))
                {
                    return false;
                }
                return m_main.loop || m_playing == null || Time.time - m_playedAt < m_main.duration || particleCount > 0;
            }
        }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                if (system.m_playing != true)
                {
                    system.m_playedAt = Time.time;
                }
                system.m_playing = true;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.m_playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    system.m_particles.Clear();
                }
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.m_particles.Clear();
            }
        }

        /// <summary>Adds count particles, up to maxParticles, at the shape's centre moving along the emitter's forward axis at the start speed.</summary>
        public void Emit(int count)
        {
            Age();
            m_random ??= new System.Random(GetInstanceID());
            bool world = m_main.simulationSpace == ParticleSystemSimulationSpace.World;
            Vector3 origin = world ? transform.TransformPoint(m_shape.position) : m_shape.position;
            Vector3 forward = world ? transform.forward : Vector3.forward;
            for (int i = 0; i < count && m_particles.Count < m_main.maxParticles; i++)
            {
                float lifetime = Pick(m_main.startLifetime);
                m_particles.Add(new Particle
                {
                    position = origin,
                    velocity = forward * Pick(m_main.startSpeed),
                    startLifetime = lifetime,
                    remainingLifetime = lifetime,
                    startSize = Pick(m_main.startSize),
                    rotation = Pick(m_main.startRotation) * Mathf.Rad2Deg,
                    startColor = Pick(m_main.startColor)
                });
            }
        }

        public int GetParticles(Particle[] particles)
        {
            Age();
            int count = Math.Min(particles.Length, m_particles.Count);
            m_particles.CopyTo(0, particles, 0, count);
            return count;
        }

        /// <summary>Replaces the live particles with the first size given; those with no lifetime left are dropped.</summary>
        public void SetParticles(Particle[] particles, int size)
        {
            Age();
            m_particles = particles.Take(Math.Min(size, m_main.maxParticles)).Where(p => p.remainingLifetime > 0f).ToList();
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            return withChildren && gameObject != null ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        private void Age()
        {
            float elapsed = Time.time - m_agedAt;
            m_agedAt = Time.time;
            if (elapsed <= 0f || m_particles.Count == 0)
            {
                return;
            }
            for (int i = m_particles.Count - 1; i >= 0; i--)
            {
                Particle p = m_particles[i];
                p.remainingLifetime -= elapsed;
                if (p.remainingLifetime <= 0f)
                {
                    m_particles.RemoveAt(i);
                    continue;
                }
                // Only the velocity given at emission moves a particle in this stub.
                // gravityModifier and the velocity, noise, colour and size over lifetime modules
                // are stored but never applied, whereas Unity's simulation applies them every
                // frame.
                p.position += p.velocity * elapsed;
                m_particles[i] = p;
            }
        }

        private float Pick(MinMaxCurve curve)
        {
            return curve.mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Lerp(curve.constantMin, curve.constantMax, (float)m_random.NextDouble()) : curve.constant;
        }

        private Color Pick(MinMaxGradient gradient)
        {
            float t = (float)m_random.NextDouble();
            switch (gradient.mode)
            {
                case ParticleSystemGradientMode.TwoColors:
                    Color a = gradient.colorMin;
                    Color b = gradient.colorMax;
                    return new Color(Mathf.Lerp(a.r, b.r, t), Mathf.Lerp(a.g, b.g, t), Mathf.Lerp(a.b, b.b, t), Mathf.Lerp(a.a, b.a, t));
                case ParticleSystemGradientMode.Gradient:
                    return gradient.gradient != null ? gradient.gradient.Evaluate(t) : Color.white;
                default:
                    return gradient.color;
            }
        }

        [Serializable]
        internal sealed class MainData
        {
            public bool loop = true;
            public float duration = 5f;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
            public bool playOnAwake = true;
        }

        [Serializable]
        internal sealed class EmissionData
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public MinMaxCurve rateOverDistance = 0f;
            public Burst[] bursts = new Burst[0];
        }

        [Serializable]
        internal sealed class ShapeData
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f;
            public float radius = 1f;
            public float arc = 360f;
            public float length = 5f;
            public Vector3 position;
            public Vector3 rotation;
            public Vector3 scale = Vector3.one;
        }

        [Serializable]
        internal sealed class VelocityData
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve x = 0f;
            public MinMaxCurve y = 0f;
            public MinMaxCurve z = 0f;
        }

        [Serializable]
        internal sealed class NoiseData
        {
            public bool enabled;
            public MinMaxCurve strength = 1f;
            public float frequency = 0.5f;
            public MinMaxCurve scrollSpeed = 0f;
        }

        [Serializable]
        internal sealed class ColorData
        {
            public bool enabled;
            public MinMaxGradient color = new Gradient();
        }

        [Serializable]
        internal sealed class SizeData
        {
            public bool enabled;
            public MinMaxCurve size = 1f;
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_system;

            internal MainModule(ParticleSystem system) { m_system = system; }

            public bool loop { get => m_system.m_main.loop; set => m_system.m_main.loop = value; }

            public float duration { get => m_system.m_main.duration; set => m_system.m_main.duration = value; }

            public MinMaxCurve startLifetime { get => m_system.m_main.startLifetime; set => m_system.m_main.startLifetime = value; }

            public float startLifetimeMultiplier { get => m_system.m_main.startLifetime.multiplier; set => m_system.m_main.startLifetime.multiplier = value; }

            public MinMaxCurve startSpeed { get => m_system.m_main.startSpeed; set => m_system.m_main.startSpeed = value; }

            public MinMaxCurve startSize { get => m_system.m_main.startSize; set => m_system.m_main.startSize = value; }

            public float startSizeMultiplier { get => m_system.m_main.startSize.multiplier; set => m_system.m_main.startSize.multiplier = value; }

            public MinMaxCurve startRotation { get => m_system.m_main.startRotation; set => m_system.m_main.startRotation = value; }

            public MinMaxGradient startColor { get => m_system.m_main.startColor; set => m_system.m_main.startColor = value; }

            public MinMaxCurve gravityModifier { get => m_system.m_main.gravityModifier; set => m_system.m_main.gravityModifier = value; }

            public ParticleSystemSimulationSpace simulationSpace { get => m_system.m_main.simulationSpace; set => m_system.m_main.simulationSpace = value; }

            public ParticleSystemScalingMode scalingMode { get => m_system.m_main.scalingMode; set => m_system.m_main.scalingMode = value; }

            public int maxParticles { get => m_system.m_main.maxParticles; set => m_system.m_main.maxParticles = value; }

            public bool playOnAwake { get => m_system.m_main.playOnAwake; set => m_system.m_main.playOnAwake = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_system;

            internal EmissionModule(ParticleSystem system) { m_system = system; }

            public bool enabled { get => m_system.m_emission.enabled; set => m_system.m_emission.enabled = value; }

            public MinMaxCurve rateOverTime { get => m_system.m_emission.rateOverTime; set => m_system.m_emission.rateOverTime = value; }

            public MinMaxCurve rateOverDistance { get => m_system.m_emission.rateOverDistance; set => m_system.m_emission.rateOverDistance = value; }

            public int burstCount => m_system.m_emission.bursts.Length;

            public int GetBursts(Burst[] bursts)
            {
                int count = Math.Min(bursts.Length, m_system.m_emission.bursts.Length);
                Array.Copy(m_system.m_emission.bursts, bursts, count);
                return count;
            }

            public void SetBursts(Burst[] bursts) => m_system.m_emission.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_system;

            internal ShapeModule(ParticleSystem system) { m_system = system; }

            public bool enabled { get => m_system.m_shape.enabled; set => m_system.m_shape.enabled = value; }

            public ParticleSystemShapeType shapeType { get => m_system.m_shape.shapeType; set => m_system.m_shape.shapeType = value; }

            public float angle { get => m_system.m_shape.angle; set => m_system.m_shape.angle = value; }

            public float radius { get => m_system.m_shape.radius; set => m_system.m_shape.radius = value; }

            public float arc { get => m_system.m_shape.arc; set => m_system.m_shape.arc = value; }

            public float length { get => m_system.m_shape.length; set => m_system.m_shape.length = value; }

            public Vector3 position { get => m_system.m_shape.position; set => m_system.m_shape.position = value; }

            public Vector3 rotation { get => m_system.m_shape.rotation; set => m_system.m_shape.rotation = value; }

            public Vector3 scale { get => m_system.m_shape.scale; set => m_system.m_shape.scale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_system;

            internal VelocityOverLifetimeModule(ParticleSystem system) { m_system = system; }

            public bool enabled { get => m_system.m_velocity.enabled; set => m_system.m_velocity.enabled = value; }

            public ParticleSystemSimulationSpace space { get => m_system.m_velocity.space; set => m_system.m_velocity.space = value; }

            public MinMaxCurve x { get => m_system.m_velocity.x; set => m_system.m_velocity.x = value; }

            public MinMaxCurve y { get => m_system.m_velocity.y; set => m_system.m_velocity.y = value; }

            public MinMaxCurve z { get => m_system.m_velocity.z; set => m_system.m_velocity.z = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem m_system;

            internal NoiseModule(ParticleSystem system) { m_system = system; }

            public bool enabled { get => m_system.m_noise.enabled; set => m_system.m_noise.enabled = value; }

            public MinMaxCurve strength { get => m_system.m_noise.strength; set => m_system.m_noise.strength = value; }

            public float frequency { get => m_system.m_noise.frequency; set => m_system.m_noise.frequency = value; }

            public MinMaxCurve scrollSpeed { get => m_system.m_noise.scrollSpeed; set => m_system.m_noise.scrollSpeed = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_system;

            internal ColorOverLifetimeModule(ParticleSystem system) { m_system = system; }

            public bool enabled { get => m_system.m_color.enabled; set => m_system.m_color.enabled = value; }

            public MinMaxGradient color { get => m_system.m_color.color; set => m_system.m_color.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_system;

            internal SizeOverLifetimeModule(ParticleSystem system) { m_system = system; }

            public bool enabled { get => m_system.m_size.enabled; set => m_system.m_size.enabled = value; }

            public MinMaxCurve size { get => m_system.m_size.size; set => m_system.m_size.size = value; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = 0f;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public ParticleSystemCurveMode mode { get; set; }

            public float constantMin { get; set; }

            public float constantMax { get; set; }

            public float constant
            {
                get => constantMax;
                set => constantMax = value;
            }

            /// <summary>The largest value; setting it scales the whole range, so both ends keep their ratio.</summary>
            internal float multiplier
            {
                get => constantMax;
                set
                {
                    constantMin = constantMax != 0f ? constantMin * value / constantMax : value;
                    constantMax = value;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = default;
                colorMax = color;
                gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                colorMin = default;
                colorMax = default;
                this.gradient = gradient;
            }

            public ParticleSystemGradientMode mode { get; set; }

            public Color colorMin { get; set; }

            public Color colorMax { get; set; }

            public Color color
            {
                get => colorMax;
                set => colorMax = value;
            }

            public Gradient gradient { get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            public Burst(float _time, MinMaxCurve _count)
            {
                time = _time;
                count = _count;
                cycleCount = 1;
                repeatInterval = 0.01f;
                probability = 1f;
            }

            public float time { get; set; }

            public MinMaxCurve count { get; set; }

            public int cycleCount { get; set; }

            public float repeatInterval { get; set; }

            public float probability { get; set; }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }

            public Vector3 velocity { get; set; }

            public float startLifetime { get; set; }

            public float remainingLifetime { get; set; }

            public float startSize { get; set; }

            public float rotation { get; set; }

            public Color32 startColor { get; set; }
        }
    }

    public enum LightType { Spot, Directional, Point }

    public enum LightShadows { None, Hard, Soft }

    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;

        public float bounceIntensity { get; set; } = 1f;

        public float range { get; set; } = 10f;

        public float spotAngle { get; set; } = 30f;

        public Texture cookie { get; set; }

        public float cookieSize { get; set; } = 10f;

        public int cullingMask { get; set; } = -1;

        public LightRenderMode renderMode { get; set; }

        public LightShadows shadows { get; set; }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";

        public AnimatorControllerParameterType type { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        /// <summary>The parameters the controller declares; the world sets them when it builds a character.</summary>
        internal AnimatorControllerParameter[] m_parameters = new AnimatorControllerParameter[0];
    }

    public class Animator : Behaviour
    {
        /// <summary>Triggers set and not yet consumed; nothing plays animations here, so they stay set.</summary>
        [NonSerialized] internal readonly HashSet<string> m_triggers = new HashSet<string>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public AnimatorControllerParameter[] parameters => runtimeAnimatorController != null ? (AnimatorControllerParameter[])runtimeAnimatorController.m_parameters.Clone() : new AnimatorControllerParameter[0];

        public void SetTrigger(string name) => m_triggers.Add(name);
    }

    public class RectTransform : Transform { }

    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        private float[] m_data = new float[0];

        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public float length => frequency <= 0 ? 0f : (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_data, offsetSamples * channels, Math.Min(data.Length, m_data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private float m_startedAt = -1f;

        public AudioClip clip { get; set; }

        public bool playOnAwake { get; set; } = true;

        public bool loop { get; set; }

        public float spatialBlend { get; set; }

        public float dopplerLevel { get; set; } = 1f;

        public AudioRolloffMode rolloffMode { get; set; }

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        /// <summary>Playing from Play until the clip's length has passed (or Stop), as nothing is heard here.</summary>
        public bool isPlaying => m_startedAt >= 0f && !m_destroyed && clip != null && (loop || Time.time - m_startedAt < clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));

        public void Play() => m_startedAt = Time.time;

        public void Stop() => m_startedAt = -1f;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This stub returns any Camera that FindObjectOfType finds and ignores tags, unlike Unity,
        /// which returns the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();

        public float fieldOfView { get; set; } = 65f;

        /// <summary>A pinhole projection onto the screen: x and y in pixels, z the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            // The scale comes from the size of the depth only, so a point behind the camera stays
            // on its own side of the screen here, whereas Unity's projection mirrors it through
            // the centre. Depths under 1e-4 are clamped to 1e-4, and Screen's size stands in for
            // the camera's pixel rect.
            float scale = Screen.height * 0.5f / Mathf.Max(1e-4f, MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad)) / Mathf.Max(1e-4f, Mathf.Abs(local.z));
            return new Vector3(Screen.width * 0.5f + local.x * scale, Screen.height * 0.5f + local.y * scale, local.z);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Both Screen sizes have setters and fixed defaults in this stub, while in Unity they are
        /// read-only and report the real window or display size.
        /// </summary>
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        /// <summary>
        /// This stub always reports false, whereas Unity reports true when the player runs in batch
        /// mode.
        /// </summary>
        public static bool isBatchMode => false;
    }

    public static class Resources
    {
        /// <summary>Every object of the type in the scene, inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineLoop.LiveObjects<T>(true, includeAssets: true).ToArray();
    }
}
