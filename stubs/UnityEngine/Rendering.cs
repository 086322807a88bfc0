// Stand-in for Unity's rendering components (UnityEngine, UnityEngine.Rendering(.HighDefinition)):
// renderers, materials, lights, cameras, particle systems and volumetric fog hold the values set on
// them and count what is emitted; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public bool Intersects(Bounds b) => min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
        public float SqrDistance(Vector3 p) => (Vector3.Max(min, Vector3.Min(max, p)) - p).sqrMagnitude;
        public void Encapsulate(Vector3 p) { Vector3 lo = Vector3.Min(min, p), hi = Vector3.Max(max, p); center = (lo + hi) * 0.5f; size = hi - lo; }
    }

    public class Shader : Object
    {
        private static readonly List<string> ids = new List<string>();
        /// <summary>The global shader vectors set so far, by property name.</summary>
        public static readonly Dictionary<string, Vector4> globals = new Dictionary<string, Vector4>();
        /// <summary>
        /// Gives a new shader for any name, where Unity returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name)
        {
            int i = ids.IndexOf(name);
            if (i < 0) { ids.Add(name); i = ids.Count - 1; }
            return i;
        }
        internal static string NameOf(int id) => ids[id];
        public static void SetGlobalVector(int id, Vector4 v) => globals[NameOf(id)] = v;
    }

    public struct Plane
    {
        public Vector3 normal;
        public float distance;
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }
        public float GetDistanceToPoint(Vector3 p) => Vector3.Dot(normal, p) + distance;
    }

    public static class GeometryUtility
    {
        /// <summary>The camera's four side planes and its near and far planes, normals pointing inward.</summary>
        public static Plane[] CalculateFrustumPlanes(Camera cam)
        {
            Transform t = cam.transform;
            float v = cam.fieldOfView * 0.5f * Mathf.Deg2Rad, h = Mathf.Atan(Mathf.Tan(v) * cam.aspect);
            Vector3 f = t.forward, r = t.right, u = t.up, o = t.position;
            return new[]
            {
                new Plane(Mathf.Cos(h) * r + Mathf.Sin(h) * f, o), new Plane(-Mathf.Cos(h) * r + Mathf.Sin(h) * f, o),
                new Plane(Mathf.Cos(v) * u + Mathf.Sin(v) * f, o), new Plane(-Mathf.Cos(v) * u + Mathf.Sin(v) * f, o),
                new Plane(f, o + f * cam.nearClipPlane), new Plane(-f, o + f * cam.farClipPlane),
            };
        }
        public static bool TestPlanesAABB(Plane[] planes, Bounds b)
        {
            foreach (var p in planes)
            {
                Vector3 e = b.extents;
                float reach = Mathf.Abs(p.normal.x) * e.x + Mathf.Abs(p.normal.y) * e.y + Mathf.Abs(p.normal.z) * e.z;
                if (p.GetDistanceToPoint(b.center) < -reach) return false;
            }
            return true;
        }
    }

    public static class ColorUtility
    {
        /// <summary>Parses #RGB, #RGBA, #RRGGBB and #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string s, out Color color)
        {
            color = default;
            // Only hex forms are read here. Unity also accepts a set of colour names, such as red.
            if (s == null || !s.StartsWith("#")) return false;
            string hex = s.Substring(1);
            if (hex.Length == 3 || hex.Length == 4) { var sb = new System.Text.StringBuilder(); foreach (char ch in hex) sb.Append(ch, 2); hex = sb.ToString(); }
            if (hex.Length == 6) hex += "FF";
            if (hex.Length != 8 || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out uint v)) return false;
            color = new Color((v >> 24 & 255) / 255f, (v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
            return true;
        }
    }

    public static class Resources
    {
        /// <summary>Scene objects, inactive ones too, and the assets of loaded bundles.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.FindObjectsOfType<T>(true).Concat(AssetBundle.loaded.SelectMany(b => b.Assets()).OfType<T>()).ToArray();
    }

    public class Texture : Object { public int width { get; set; } public int height { get; set; } }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public class RenderTexture : Texture { }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        /// <summary>
        /// Coordinates outside the texture are not clamped or wrapped by wrapMode as in Unity.
        /// Instead they read another row or throw.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void Apply() { }
        /// <summary>
        /// A new 1x1 texture on every read, where Unity returns one shared built-in texture.
        /// </summary>
        public static Texture2D whiteTexture { get { var t = new Texture2D(1, 1); t.SetPixel(0, 0, Color.white); return t; } }
    }

    /// <summary>Holds its shader properties by name; only the properties it was given or set exist.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> props = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            props = new Dictionary<string, object>(source.props);
            keywords = new HashSet<string>(source.keywords);
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string n) => props.ContainsKey(n);
        public void SetFloat(string n, float v) => props[n] = v;
        public float GetFloat(string n) => props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetInt(string n, int v) => props[n] = (float)v;
        public void SetColor(string n, Color v) => props[n] = v;
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c : Color.clear;
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public void SetTexture(string n, Texture v) => props[n] = v;
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetFloat(int id, float v) => SetFloat(Shader.NameOf(id), v);
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NameOf(id), v);
        public void SetColor(int id, Color v) => SetColor(Shader.NameOf(id), v);
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));
        public void SetShaderPassEnabled(string pass, bool on) => props["pass:" + pass] = on;
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public int blendShapeCount { get; set; }
        public int subMeshCount { get; set; } = 1;
        /// <summary>
        /// Names are made up from the index, and an index out of range does not throw as it does in
        /// Unity.
        /// </summary>
        public string GetBlendShapeName(int i) => "shape" + i;
        /// <summary>
        /// Does nothing, since the mesh has no vertices, so bounds keep whatever was set.
        /// </summary>
        public void RecalculateBounds() { }
    }

    /// <summary>
    /// The mesh getter returns the shared mesh, where Unity makes and returns an instance for this
    /// filter.
    /// </summary>
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public class Renderer : Component
    {
        private Material[] mats = new Material[0];
        private bool instanced;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// A box from the transform's position and scale, not the drawn mesh's bounds as in Unity.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
        /// <summary>As the engine does: first access gives this renderer its own copies.</summary>
        public Material material { get { Own(); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get { Own(); return sharedMaterials; } set => sharedMaterials = value; }
        private void Own()
        {
            if (instanced) return;
            instanced = true;
            for (int i = 0; i < mats.Length; i++) if (mats[i] != null) mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" };
        }
        /// <summary>
        /// True whenever the renderer is enabled and active, where Unity requires that some camera
        /// sees it.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        /// <summary>The placeholder has no vertices, so the snapshot only takes the shared mesh's bounds.</summary>
        public void BakeMesh(Mesh mesh) { if (sharedMesh != null) mesh.bounds = sharedMesh.bounds; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public void SetBlendShapeWeight(int i, float w) => weights[i] = w;
        public float GetBlendShapeWeight(int i) => weights.TryGetValue(i, out var w) ? w : 0f;
    }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// Takes any camera found, without checking the MainCamera tag, which Unity requires.
        /// </summary>
        public static Camera main => Object.FindObjectOfType<Camera>();
        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
        /// <summary>Perspective projection of a world point: x and y in 0..1 on screen, z the depth.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = Mathf.Abs(local.z) < 1e-5f ? 1e-5f : local.z;
            return new Vector3(0.5f + local.x / (z * t * aspect) * 0.5f, 0.5f + local.y / (z * t) * 0.5f, local.z);
        }
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    /// <summary>Holds its modules' settings; emitted particles live for their start lifetime of clock time.</summary>
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            /// <summary>
            /// Curve modes are not evaluated. Any mode other than Constant lerps between the two
            /// constants, where Unity samples the curves.
            /// </summary>
            public float Evaluate(float t) => mode == ParticleSystemCurveMode.Constant ? constantMax : Mathf.Lerp(constantMin, constantMax, t);
        }
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
        public struct Particle
        {
            public Vector3 position, velocity;
            public float startLifetime, remainingLifetime, startSize;
            public Color startColor;
            public float GetCurrentSize(ParticleSystem system) => startSize;
        }
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color startColor { get; set; }
            /// <summary>
            /// A zero position counts as unset, so emitting at the world origin uses the
            /// transform's position. Unity honours any position that was assigned.
            /// </summary>
            internal bool hasPosition => position != Vector3.zero;
        }

        public class MainModule
        {
            public MinMaxCurve startLifetime = 5f, startSize = 1f, startSpeed = 5f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public bool loop = true, playOnAwake = true;
            public float duration = 5f, simulationSpeed = 1f, startLifetimeMultiplier = 1f, startSizeMultiplier = 1f;
            public ParticleSystemSimulationSpace simulationSpace;
        }
        public class EmissionModule
        {
            public bool enabled = true;
            public float rateOverTimeMultiplier = 10f, rateOverDistanceMultiplier;
            /// <summary>
            /// Only constantMax is kept, dropping curves and the minimum. Nothing emits over time
            /// either, so particles exist only through Emit.
            /// </summary>
            public MinMaxCurve rateOverTime { get => rateOverTimeMultiplier; set => rateOverTimeMultiplier = value.constantMax; }
            public MinMaxCurve rateOverDistance { get => rateOverDistanceMultiplier; set => rateOverDistanceMultiplier = value.constantMax; }
        }
        public class ShapeModule { public bool enabled = true; public float radius = 1f; public Vector3 scale = Vector3.one, position; }
        public class VelocityOverLifetimeModule { public bool enabled; public MinMaxCurve x, y, z; public ParticleSystemSimulationSpace space; }
        public class NoiseModule { public bool enabled; public MinMaxCurve strength = 1f; public float frequency = 0.5f; }

        private readonly List<Particle> live = new List<Particle>();
        private readonly List<float> bornAt = new List<float>();
        /// <summary>
        /// Starts playing whatever playOnAwake says, unlike Unity.
        /// </summary>
        private bool playing = true;
        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        public ShapeModule shape { get; private set; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; private set; } = new VelocityOverLifetimeModule();
        public NoiseModule noise { get; private set; } = new NoiseModule();
        public int emitted { get; private set; }

        private void Expire()
        {
            for (int i = live.Count - 1; i >= 0; i--)
                if (Time.time - bornAt[i] >= live[i].startLifetime) { live.RemoveAt(i); bornAt.RemoveAt(i); }
        }
        public int particleCount { get { Expire(); return live.Count; } }
        public bool isPlaying => playing;
        public bool isEmitting => playing && emission.enabled;
        public void Play() => playing = true;
        public void Play(bool withChildren) => playing = true;
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior)
        {
            playing = false;
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear();
        }
        public void Clear() { live.Clear(); bornAt.Clear(); }
        public void Emit(int count)
        {
            for (int i = 0; i < count; i++)
                Add(new Particle { position = transform.position, startLifetime = main.startLifetime.constantMax, startSize = main.startSize.constantMax, startColor = main.startColor.colorMax });
        }
        public void Emit(EmitParams p, int count)
        {
            for (int i = 0; i < count; i++)
                Add(new Particle { position = p.hasPosition ? p.position : transform.position, velocity = p.velocity, startLifetime = p.startLifetime > 0 ? p.startLifetime : main.startLifetime.constantMax, startSize = p.startSize > 0 ? p.startSize : main.startSize.constantMax, startColor = p.startColor });
        }
        private void Add(Particle p)
        {
            Expire();
            emitted++;
            if (live.Count >= main.maxParticles) return;
            p.remainingLifetime = p.startLifetime;
            live.Add(p); bornAt.Add(Time.time);
        }
        public int GetParticles(Particle[] buffer)
        {
            Expire();
            int n = Math.Min(buffer.Length, live.Count);
            for (int i = 0; i < n; i++) { var p = live[i]; p.remainingLifetime = p.startLifetime - (Time.time - bornAt[i]); buffer[i] = p; }
            return n;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Rendering.HighDefinition
{
    /// <summary>Projects its material onto surfaces in its box; nothing is drawn here.</summary>
    public class DecalProjector : MonoBehaviour
    {
        public Material material { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct LocalVolumetricFogArtistParameters
    {
        public Color albedo;
        public float meanFreePath;
        public Vector3 size;
        public Vector3 textureScrollingSpeed;
        public Texture volumeMask;
        public LocalVolumetricFogArtistParameters(Color color, float meanFreePath) { albedo = color; this.meanFreePath = meanFreePath; size = Vector3.one; textureScrollingSpeed = Vector3.zero; volumeMask = null; }
    }

    public class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters = new LocalVolumetricFogArtistParameters(Color.white, 10f);
    }
}
