// Stand-in for Unity's rendering types: meshes, materials, shaders, textures, renderers, lights,
// cameras and render settings. They keep what is set and draw nothing; ScreenCapture gives a
// blank texture.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        List<int[]> subs = new List<int[]> { new int[0] };
        int[] tris { get => subs.SelectMany(x => x).ToArray(); set => subs = new List<int[]> { value ?? new int[0] }; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = value ?? new Vector3[0]; RecalculateBounds(); } }
        public int[] triangles { get => (int[])tris.Clone(); set => tris = value ?? new int[0]; }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get => colors.Select(c => (Color32)c).ToArray(); set => colors = value.Select(c => (Color)c).ToArray(); }
        public Bounds bounds { get; set; }
        public int subMeshCount { get => subs.Count; set { while (subs.Count < value) subs.Add(new int[0]); if (value < subs.Count) subs.RemoveRange(value, subs.Count - value); } }
        /// <summary>
        /// Unlike Unity, whose Clear removes all vertex data, this stub leaves uv2 and bounds as
        /// they were. Setting the triangle list here also cuts the mesh back to one submesh.
        /// </summary>
        public void Clear() { verts = new Vector3[0]; tris = new int[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true) => SetTriangles(t.ToArray(), submesh);
        public void SetTriangles(int[] t, int submesh, bool calculateBounds = true) { subMeshCount = Math.Max(subMeshCount, submesh + 1); subs[submesh] = (int[])t.Clone(); }
        /// <summary>
        /// Unlike Unity, the topology argument is ignored here, and the indices are stored just
        /// like triangle indices for that submesh.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetTriangles(indices, submesh);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh) => SetTriangles(indices.ToArray(), submesh);
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetColors(List<Color32> c) => colors32 = c.ToArray();
        public void SetColors(Color[] c) => colors = c;
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) uv = u.ToArray(); else uv2 = u.ToArray(); }
        /// <summary>
        /// In this stub, Vector4 and Vector3 UV lists are dropped for every channel, unlike Unity,
        /// which stores them in the given channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector4> u) { }
        public void SetUVs(int channel, List<Vector3> u) { }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            int[] tris = this.tris;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 face = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
            }
            normals = n.Select(x => x.normalized).ToArray();
        }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
        public void MarkDynamic() { }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        /// <summary>
        /// This stub always gives a new Shader that carries the requested name, even for a name no
        /// shader has; Unity returns null when no shader matches.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        public static void SetGlobalFloat(string name, float v) => globals[PropertyToID(name)] = v;
        public static void SetGlobalFloat(int id, float v) => globals[id] = v;
        public static void SetGlobalColor(string name, Color v) => globals[PropertyToID(name)] = v;
        public static void SetGlobalColor(int id, Color v) => globals[id] = v;
        public static void SetGlobalVector(string name, Vector4 v) => globals[PropertyToID(name)] = v;
        public static void SetGlobalVector(int id, Vector4 v) => globals[id] = v;
        public static void SetGlobalTexture(string name, Texture v) => globals[PropertyToID(name)] = v;
        public static void SetGlobalTexture(int id, Texture v) => globals[id] = v;
        /// <summary>
        /// Global keywords are not recorded in this stub, so enabling or disabling them has no
        /// effect that can be seen later.
        /// </summary>
        public static void EnableKeyword(string k) { }
        public static void DisableKeyword(string k) { }
    }

    /// <summary>Holds named properties the way a material or property block does.</summary>
    public class PropertyHolder : Object
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        T Get<T>(int id, T fallback) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        public void SetFloat(string n, float v) => values[Shader.PropertyToID(n)] = v;
        public void SetFloat(int id, float v) => values[id] = v;
        public void SetInt(string n, int v) => values[Shader.PropertyToID(n)] = (float)v;
        public void SetInt(int id, int v) => values[id] = (float)v;
        public void SetInteger(string n, int v) => SetInt(n, v);
        public void SetInteger(int id, int v) => SetInt(id, v);
        public void SetColor(string n, Color v) => values[Shader.PropertyToID(n)] = v;
        public void SetColor(int id, Color v) => values[id] = v;
        public void SetVector(string n, Vector4 v) => values[Shader.PropertyToID(n)] = v;
        public void SetVector(int id, Vector4 v) => values[id] = v;
        public void SetTexture(string n, Texture v) => values[Shader.PropertyToID(n)] = v;
        public void SetTexture(int id, Texture v) => values[id] = v;
        public void SetVectorArray(int id, Vector4[] v) => values[id] = v;
        public void SetVectorArray(string n, Vector4[] v) => values[Shader.PropertyToID(n)] = v;
        public float GetFloat(string n) => Get(Shader.PropertyToID(n), 0f);
        public float GetFloat(int id) => Get(id, 0f);
        public Color GetColor(string n) => Get(Shader.PropertyToID(n), Color.white);
        public Color GetColor(int id) => Get(id, Color.white);
        public Texture GetTexture(string n) => Get<Texture>(Shader.PropertyToID(n), null);
        public Texture GetTexture(int id) => Get<Texture>(id, null);
        /// <summary>
        /// This stub answers true for any name or id. In Unity, a material answers false when its
        /// shader lacks the property.
        /// </summary>
        public bool HasProperty(string n) => true;
        public bool HasProperty(int id) => true;
        public void Clear() => values.Clear();
    }

    public sealed class MaterialPropertyBlock : PropertyHolder { }

    public class Material : PropertyHolder
    {
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var kv in source.values) values[kv.Key] = kv.Value; renderQueue = source.renderQueue; }
        public Shader shader { get; set; }
        public Color color { get => GetColor("_BaseColor"); set { SetColor("_BaseColor", value); SetColor("_Color", value); } }
        public Texture mainTexture { get => GetTexture("_BaseMap"); set { SetTexture("_BaseMap", value); SetTexture("_MainTex", value); } }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        readonly HashSet<string> keywords = new HashSet<string>();
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            this.width = width; this.height = height; this.format = format;
            pixels = Enumerable.Repeat(new Color(1, 1, 1, 1), width * height).ToArray();
        }
        public Texture2D(int width, int height, TextureFormat format, int mipCount, bool linear) : this(width, height, format, mipCount != 1, linear) { }
        static Texture2D white;
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4) { name = "White" };

        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color32[] GetPixels32() => pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] c) => pixels = (Color[])c.Clone();
        public void SetPixels(int x, int y, int w, int h, Color[] c)
        {
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, c[j * w + i]);
        }
        public void SetPixels32(Color32[] c) => pixels = c.Select(p => (Color)p).ToArray();
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        /// <summary>
        /// Unity copies pixels from the active render target. This stub reads nothing and fills the
        /// covered area with transparent black.
        /// </summary>
        public void ReadPixels(Rect source, int x, int y, bool recalculateMipMaps = true)
        {
            for (int j = 0; j < (int)source.height; j++) for (int i = 0; i < (int)source.width; i++) SetPixel(x + i, y + j, Color.clear);
        }

        /// <summary>Encodes the pixels as an 8-bit RGBA PNG.</summary>
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[y * width + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            Big(header, 0, (uint)width); Big(header, 4, (uint)height); header[8] = 8; header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        static void Big(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static uint Crc(IEnumerable<byte> bytes)
        {
            uint c = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            return c ^ 0xFFFFFFFF;
        }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            Big(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8); s.Write(data, 0, data.Length);
            uint crc = Crc(head.Skip(4).Concat(data));
            var tail = new byte[4]; Big(tail, 0, crc); s.Write(tail, 0, 4);
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;
        public RenderTextureFormat format { get; set; }
        public RenderTexture(int w, int h, int depth, RenderTextureFormat format = RenderTextureFormat.Default) { width = w; height = h; this.depth = depth; this.format = format; }
        /// <summary>
        /// Unity reuses pooled textures here, but this stub allocates a new RenderTexture on every
        /// call, and ReleaseTemporary does nothing with it.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h, int depth = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite rw = RenderTextureReadWrite.Default, int antiAliasing = 1) =>
            new RenderTexture(w, h, depth, format) { antiAliasing = antiAliasing };
        public static void ReleaseTemporary(RenderTexture t) { }
        public bool Create() => true;
        public void Release() { }
    }


    public class Renderer : Component
    {
        Material[] materials_ = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => materials_.FirstOrDefault(); set => materials_ = new[] { value }; }
        /// <summary>
        /// Unity's material getter gives the renderer its own copy of the shared material on first
        /// access. This stub hands back the shared instance itself, so changes reach every renderer
        /// that uses it.
        /// </summary>
        public Material material
        {
            get { if (materials_.Length == 0) return null; return materials_[0]; }
            set => sharedMaterial = value;
        }
        public Material[] sharedMaterials { get => (Material[])materials_.Clone(); set => materials_ = (Material[])value.Clone(); }
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var b = mesh.bounds;
                var world = new Bounds(transform.TransformPoint(b.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(i % 2 * 2 - 1, i / 2 % 2 * 2 - 1, i / 4 * 2 - 1))));
                return world;
            }
        }
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public void SetPropertyBlock(MaterialPropertyBlock b) { block.values.Clear(); foreach (var kv in b.values) block.values[kv.Key] = kv.Value; }
        /// <summary>
        /// The material index is ignored in this stub. The block applies to the whole renderer,
        /// replacing any block set before, unlike Unity, which keeps one block per material slot.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock b, int index) => SetPropertyBlock(b);
        internal override Component Duplicate()
        {
            var copy = (Renderer)base.Duplicate();
            copy.materials_ = (Material[])materials_.Clone();
            return copy;
        }
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unity's mesh getter clones the shared mesh into an instance that belongs to this filter.
        /// This stub returns the shared mesh itself and creates a new empty one only when none is
        /// set.
        /// </summary>
        public Mesh mesh { get => sharedMesh ??= new Mesh(); set => sharedMesh = value; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int i, Vector3 p) => points[i] = p;
        public Vector3 GetPosition(int i) => points[i];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public float widthMultiplier { get; set; } = 1;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        internal override Component Duplicate() { var c = (LineRenderer)base.Duplicate(); c.points = (Vector3[])points.Clone(); return c; }
    }

    /// <summary>
    /// Unity adds trail points as the object moves. In this stub no point is ever added, so
    /// positionCount stays zero and SetPosition changes nothing.
    /// </summary>
    public sealed class TrailRenderer : Renderer
    {
        readonly List<Vector3> points = new List<Vector3>();
        public float time { get; set; } = 5;
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public float widthMultiplier { get; set; } = 1;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int positionCount => points.Count;
        public void Clear() => points.Clear();
        public void SetPosition(int i, Vector3 p) { if (i < points.Count) points[i] = p; }
        public Vector3 GetPosition(int i) => points[i];
    }

    /// <summary>A UI canvas: shown while enabled; nothing is drawn here.</summary>
    public sealed class Canvas : Behaviour { }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => Player.Live<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
        /// <summary>
        /// Unity's current is the camera that is rendering at that moment. This stub always returns
        /// the main camera.
        /// </summary>
        public static Camera current => main;
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000;
        public float aspect => pixelWidth / (float)pixelHeight;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public void Render() { }

        /// <summary>
        /// This stub uses only a perspective projection and ignores the camera's viewport rect, so
        /// a camera whose rect does not cover the whole screen gives other values than in Unity.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 local = transform.InverseTransformPoint(p);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(local.z) < 1e-6f) local.z = 1e-6f;
            return new Vector3(0.5f + local.x / (local.z * tan * aspect) * 0.5f, 0.5f + local.y / (local.z * tan) * 0.5f, local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = WorldToViewportPoint(p);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return transform.TransformPoint(new Vector3((v.x - 0.5f) * 2 * v.z * tan * aspect, (v.y - 0.5f) * 2 * v.z * tan, v.z));
        }
        /// <summary>
        /// Unity starts this ray on the near clip plane. This stub starts it at the camera's
        /// position, with the same direction.
        /// </summary>
        public Ray ViewportPointToRay(Vector3 v)
        {
            Vector3 far = ViewportToWorldPoint(new Vector3(v.x, v.y, 1));
            return new Ray(transform.position, far - transform.position);
        }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300;
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; } = Color.gray;
        public static Color ambientEquatorColor { get; set; } = Color.gray;
        public static Color ambientGroundColor { get; set; } = Color.gray;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
    }

    public static class QualitySettings
    {
        public static RenderPipelineAsset renderPipeline { get; set; }
        public static int antiAliasing { get; set; }
        public static float shadowDistance { get; set; } = 150;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
    }
    public enum ShadowQuality { Disable, HardOnly, All }

    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Screen.width, Screen.height);
            t.SetPixels(new Color[Screen.width * Screen.height]);
            return t;
        }
    }


    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        /// <summary>
        /// The size argument is ignored in this stub, and the font keeps its default fontSize of
        /// 16.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string name, int size) => new Font(name);
        public static Font CreateDynamicFontFromOSFont(string[] names, int size) => new Font(names.FirstOrDefault() ?? "");
        public int fontSize { get; set; } = 16;
    }

    [Serializable]
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    [Serializable]
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }
    public enum GradientMode { Blend, Fixed }
    [Serializable]
    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public GradientMode mode { get; set; }
        public Color Evaluate(float t)
        {
            Color c = Pick(colorKeys.Select(k => (k.time, k.color)).ToArray(), t);
            float a = Pick(alphaKeys.Select(k => (k.time, new Color(k.alpha, 0, 0))).ToArray(), t).r;
            return new Color(c.r, c.g, c.b, a);
        }
        Color Pick((float time, Color c)[] keys, float t)
        {
            if (keys.Length == 0) return Color.white;
            if (t <= keys[0].time) return keys[0].c;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time)
                    return mode == GradientMode.Fixed ? keys[i].c : Color.Lerp(keys[i - 1].c, keys[i].c, (t - keys[i - 1].time) / Mathf.Max(1e-6f, keys[i].time - keys[i - 1].time));
            return keys[keys.Length - 1].c;
        }
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }
    [Serializable]
    public sealed class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public int length => keys.Length;
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float s = (v1 - v0) / (t1 - t0);
            return new AnimationCurve(new Keyframe(t0, v0, 0, s), new Keyframe(t1, v1, s, 0));
        }
        public static AnimationCurve Constant(float t0, float t1, float v) => new AnimationCurve(new Keyframe(t0, v), new Keyframe(t1, v));
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        /// <summary>Cubic Hermite interpolation between keys, using their tangents.</summary>
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                Keyframe a = keys[i - 1], b = keys[i];
                if (t > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0) return b.value;
                float u = (t - a.time) / dt, u2 = u * u, u3 = u2 * u;
                return (2 * u3 - 3 * u2 + 1) * a.value + (u3 - 2 * u2 + u) * dt * a.outTangent + (-2 * u3 + 3 * u2) * b.value + (u3 - u2) * dt * b.inTangent;
            }
            return keys[keys.Length - 1].value;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public class RenderPipelineAsset : ScriptableObject { }
    public static class GraphicsSettings
    {
        /// <summary>The project renders with URP, so a default URP asset is set.</summary>
        public static RenderPipelineAsset defaultRenderPipeline { get; set; } = new Universal.UniversalRenderPipelineAsset();
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ?? defaultRenderPipeline;
    }
    public class VolumeProfile : ScriptableObject { }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum AntialiasingQuality { Low, Medium, High }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public int msaaSampleCount { get; set; } = 1;
        public float renderScale { get; set; } = 1;
        public float shadowDistance { get; set; } = 50;
        public VolumeProfile volumeProfile { get; set; }
    }

    public sealed class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
