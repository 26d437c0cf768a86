// Stand-in for Unity's rendering types. Nothing is drawn: cameras, renderers, materials, textures,
// meshes and lights keep their values; each enabled camera "renders" when the Game raises the
// render pipeline's callbacks for it. Texture pixels are stored, so what is written can be read.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public class Shader : Object
    {
        internal static readonly List<Shader> All = new List<Shader>();
        /// <summary>The game's shaders by name (the Game registers the ones its level has).</summary>
        public static Shader Register(string name) { var s = new Shader { name = name }; All.Add(s); return s; }
        /// <summary>
        /// Only shaders added through Register can be found here; Unity finds any shader included
        /// in the build.
        /// </summary>
        public static Shader Find(string name) => All.FirstOrDefault(s => s.name == name && s);
        /// <summary>
        /// Always true in this stub, while Unity reports whether the shader can run on the current
        /// GPU.
        /// </summary>
        public bool isSupported => true;
    }

    public class Material : Object
    {
        internal static Material Default => new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Register("Universal Render Pipeline/Lit"));
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; set; }
        /// <summary>
        /// Starts at a fixed 2000 here, whereas Unity's getter reports the shader's own queue until
        /// one is set.
        /// </summary>
        public int renderQueue { get; set; } = 2000;
        public Material(Shader s) { shader = s; name = s?.name ?? ""; }
        /// <summary>
        /// Keywords are not copied here, unlike Unity, whose copy keeps the source material's
        /// keywords.
        /// </summary>
        public Material(Material m) { shader = m.shader; name = m.name; renderQueue = m.renderQueue; foreach (var kv in m._props) _props[kv.Key] = kv.Value; }
        public Color color { get => GetColor("_Color"); set { SetColor("_Color", value); SetColor("_BaseColor", value); } }
        public Texture mainTexture { get => GetTexture("_MainTex"); set { SetTexture("_MainTex", value); SetTexture("_BaseMap", value); } }
        public void SetColor(string n, Color c) => _props[n] = c;
        public Color GetColor(string n) => _props.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string n, float f) => _props[n] = f;
        public void SetInt(string n, int i) => _props[n] = (float)i;
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public Texture GetTexture(string n) => _props.TryGetValue(n, out var v) ? v as Texture : null;
        /// <summary>
        /// Always true in this stub; Unity answers whether the shader declares the property.
        /// </summary>
        public bool HasProperty(string n) => true;
        public void EnableKeyword(string k) => _keywords.Add(k);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        Color32[] _pixels;
        public TextureFormat format { get; }
        public bool Linear { get; }
        public Texture2D(int w, int h, TextureFormat f, bool mipChain) : this(w, h, f, mipChain, false) { }
        public Texture2D(int w, int h, TextureFormat f, bool mipChain, bool linear)
        {
            width = w; height = h; format = f; Linear = linear; _pixels = new Color32[w * h];
        }
        public void Reinitialize(int w, int h) { width = w; height = h; _pixels = new Color32[w * h]; }
        public void SetPixels32(Color32[] px) { if (px.Length == _pixels.Length) _pixels = (Color32[])px.Clone(); else throw new ArgumentException("Wrong pixel count"); }
        public void Apply() { }
        /// <summary>
        /// Does nothing here, so the format stays as created; Unity's Compress switches the texture
        /// to a compressed format.
        /// </summary>
        public void Compress(bool highQuality) { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        internal void LoadSize(int w, int h) => Reinitialize(w, h);
    }

    public class RenderTexture : Texture
    {
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public RenderTexture(int w, int h, int depth) : this(w, h, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int w, int h, int depth, RenderTextureFormat f) { width = w; height = h; this.depth = depth; format = f; }
        /// <summary>
        /// Allocates nothing and always returns true, unlike Unity, which creates the GPU surface.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
        public static RenderTexture active { get; set; }
    }

    public class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        /// <summary>
        /// Bounds are recalculated when vertices are set here, whereas Unity recalculates them when
        /// triangles are assigned.
        /// </summary>
        public Il2CppStructArray<Vector3> vertices { get => _vertices; set { _vertices = value?.ToArray() ?? Array.Empty<Vector3>(); RecalculateBounds(); } }
        public Il2CppStructArray<Vector2> uv { get; set; } = Array.Empty<Vector2>();
        public Il2CppStructArray<Vector3> normals { get; set; } = Array.Empty<Vector3>();
        public Il2CppStructArray<Vector4> tangents { get; set; } = Array.Empty<Vector4>();
        public Il2CppStructArray<Color> colors { get; set; } = Array.Empty<Color>();
        public Il2CppStructArray<Color32> colors32 { get; set; } = Array.Empty<Color32>();
        public Il2CppStructArray<int> triangles { get; set; } = Array.Empty<int>();
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        /// <summary>
        /// Tangents, colors32 and bounds survive a Clear here, while Unity's Clear removes all
        /// vertex data and triangles.
        /// </summary>
        public void Clear() { _vertices = Array.Empty<Vector3>(); uv = Array.Empty<Vector2>(); triangles = Array.Empty<int>(); colors = Array.Empty<Color>(); normals = Array.Empty<Vector3>(); }
        /// <summary>
        /// Fills zero vectors instead of computing normals from the triangles as Unity does.
        /// </summary>
        public void RecalculateNormals() { normals = new Vector3[_vertices.Length]; }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void MarkDynamic() { }
        internal static Mesh Primitive(PrimitiveType t)
        {
            var m = new Mesh { name = t.ToString() };
            float h = 0.5f;
            m.vertices = new[] { new Vector3(-h, -h, -h), new Vector3(h, h, h) };
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the shared mesh itself and creates one only when none is set; Unity hands out a
        /// copy owned by this filter.
        /// </summary>
        public Mesh mesh { get => sharedMesh ??= new Mesh(); set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        /// <summary>
        /// Gives the shared material itself, unlike Unity, which returns a per-renderer copy;
        /// materials below behaves the same way.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Il2CppReferenceArray<Material> sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value?.ToArray() ?? Array.Empty<Material>(); }
        public Il2CppReferenceArray<Material> materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                Bounds lb = mf?.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = ~0;
    }

    /// <summary>The level's baked light probes: the ambient light is the same everywhere here.</summary>
    public static class LightProbes
    {
        public static void GetInterpolatedProbe(Vector3 position, Renderer renderer, out Rendering.SphericalHarmonicsL2 probe)
        {
            probe = default;
            Color a = RenderSettings.ambientLight;
            probe[0, 0] = a.r; probe[1, 0] = a.g; probe[2, 0] = a.b;
        }
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static Color ambientLight { get; set; } = Color.gray;
    }

    public class Camera : Behaviour
    {
        internal static readonly List<Camera> Cameras = new List<Camera>();
        public Camera() { Cameras.Add(this); }
        internal override void DestroyNow() { Cameras.Remove(this); base.DestroyNow(); }
        public static Camera main => Cameras.FirstOrDefault(c => c && c.isActiveAndEnabled && c.tag == "MainCamera");
        public static Camera current { get; internal set; }
        public static Camera[] allCameras => Cameras.Where(c => c && c.isActiveAndEnabled).ToArray();
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = ~0;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool stereoEnabled { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public CameraType cameraType { get; set; } = CameraType.Game;
        float _aspect = -1f;
        public float aspect
        {
            get => _aspect > 0f ? _aspect : targetTexture != null ? targetTexture.width / (float)Math.Max(1, targetTexture.height) : Screen.width / (float)Screen.height;
            set => _aspect = value;
        }

        /// <summary>Viewport position (0..1, y up) and depth along the view, as a pinhole camera sees a point.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p);
            float t = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Math.Abs(l.z) < 1e-6f) l.z = 1e-6f;
            return new Vector3(0.5f + l.x / (l.z * t * aspect) * 0.5f, 0.5f + l.y / (l.z * t) * 0.5f, l.z);
        }
        /// <summary>
        /// Draws nothing here, unlike Unity, where Render draws the camera at once.
        /// </summary>
        public void Render() { }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the image's size from its PNG header; the pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            byte[] b = data?.ToArray();
            // Only PNG data is read here, though Unity also loads JPG. The markNonReadable flag is
            // ignored, and the pixels are reset to clear by LoadSize.
            if (tex == null || b == null || b.Length < 24 || b[0] != 0x89 || b[1] != (byte)'P' || b[2] != (byte)'N' || b[3] != (byte)'G') return false;
            int w = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
            int h = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
            if (w <= 0 || h <= 0) return false;
            tex.LoadSize(w, h);
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }

    /// <summary>Spherical harmonics lighting: 3 channels by 9 coefficients.</summary>
    public struct SphericalHarmonicsL2
    {
        /// <summary>
        /// Copies of this struct made after a coefficient is set share one array, so a write
        /// through one shows in the other. Unity's struct copies its 27 values.
        /// </summary>
        float[] _c;
        public float this[int rgb, int coefficient]
        {
            get => _c == null ? 0f : _c[rgb * 9 + coefficient];
            set { _c ??= new float[27]; _c[rgb * 9 + coefficient] = value; }
        }
    }
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera> beginCameraRendering { get; set; }
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera> endCameraRendering { get; set; }
        /// <summary>The renderers each camera drew in the last frame.</summary>
        public static readonly Dictionary<Camera, List<Renderer>> Seen = new Dictionary<Camera, List<Renderer>>();

        /// <summary>Renders each enabled camera once: the begin and end callbacks go around it (the Game calls this each frame).</summary>
        public static void RenderCameras()
        {
            Seen.Clear();
            foreach (var cam in Camera.allCameras.OrderBy(c => c.depth))
            {
                Camera.current = cam;
                beginCameraRendering?.Invoke(default, cam);
                // What this camera draws: the renderers on, in its culling mask, not forced off.
                Seen[cam] = Object.Live.OfType<Renderer>().Where(r => r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy
                    && (cam.cullingMask & (1 << r.gameObject.layer)) != 0).ToList();
                endCameraRendering?.Invoke(default, cam);
            }
            Camera.current = null;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();
        public VolumeComponent Add(Il2CppSystem.Type t, bool overrides)
        {
            // The overrides argument is ignored, and a second component of the same type is simply
            // added. Unity marks the parameters as overridden and refuses duplicates.
            var c = (VolumeComponent)Activator.CreateInstance(t.Managed);
            components.Add(c);
            return c;
        }
    }

    public class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
        public VolumeProfile profile { get => sharedProfile; set => sharedProfile = value; }
    }

    public class VolumeParameter<T>
    {
        public T value { get; set; }
    }
    /// <summary>
    /// Values are never clamped or bounded in this stub, and the same holds for MinFloatParameter
    /// below. Unity keeps these parameters within their range.
    /// </summary>
    public class ClampedFloatParameter : VolumeParameter<float> { }
    public class FloatParameter : VolumeParameter<float> { }
    public class MinFloatParameter : VolumeParameter<float> { }
    public class ColorParameter : VolumeParameter<Color> { }
    public class BoolParameter : VolumeParameter<bool> { }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        public bool stopNaN { get; set; }
    }

    public class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure { get; } = new FloatParameter();
        public ClampedFloatParameter contrast { get; } = new ClampedFloatParameter();
        public ColorParameter colorFilter { get; } = new ColorParameter();
        public ClampedFloatParameter hueShift { get; } = new ClampedFloatParameter();
        public ClampedFloatParameter saturation { get; } = new ClampedFloatParameter();
    }
    public class Bloom : VolumeComponent
    {
        public MinFloatParameter intensity { get; } = new MinFloatParameter();
        public MinFloatParameter threshold { get; } = new MinFloatParameter();
        public ClampedFloatParameter scatter { get; } = new ClampedFloatParameter();
    }
    public class MotionBlur : VolumeComponent
    {
        public ClampedFloatParameter intensity { get; } = new ClampedFloatParameter();
    }
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }
    public class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> mode { get; } = new VolumeParameter<DepthOfFieldMode>();
    }
}
