// Plain stand-in for the Unity engine's rendering surface (shaders, materials, textures, meshes, renderers,
// cameras, lights, line renderers, particle systems), written from the mod's calls; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's rendering classes with plain in-memory state: shaders resolve from a small
    /// name registry, materials keep the values set on them in dictionaries, textures hold zeroed
    /// pixel arrays, meshes work out their own bounds and normals, and renderers swap in
    /// per-renderer material copies on the first material read.
    /// </summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> registry = new Dictionary<string, Shader>();
        static Shader() => Reset();
        Shader(string name, bool supported) { this.name = name; isSupported = supported; }
        public bool isSupported { get; internal set; }
        /// <summary>
        /// Only names registered here resolve, at first just the two URP shaders; Unity finds any
        /// shader included in the build.
        /// </summary>
        public static Shader Find(string name) => name != null && registry.TryGetValue(name, out var s) ? s : null;
        internal static Shader Register(string name, bool supported)
        {
            if (registry.TryGetValue(name, out var s)) return s;
            return registry[name] = new Shader(name, supported);
        }
        internal static void Reset()
        {
            registry.Clear();
            Register("Universal Render Pipeline/Lit", true);
            Register("Universal Render Pipeline/Unlit", true);
        }
    }

    public class Material : Object
    {
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        Dictionary<string, float> floats = new Dictionary<string, float>();
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        Dictionary<string, Vector2> texScale = new Dictionary<string, Vector2>();
        Dictionary<string, Vector2> texOffset = new Dictionary<string, Vector2>();
        HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader; Register(this);
        }
        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            colors = new Dictionary<string, Color>(source.colors); floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
            texScale = new Dictionary<string, Vector2>(source.texScale); texOffset = new Dictionary<string, Vector2>(source.texOffset);
            keywords = new HashSet<string>(source.keywords);
            Register(this);
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        /// <summary>
        /// True only for names already set on this material, whereas Unity answers from the
        /// shader's declared properties whether or not they were set.
        /// </summary>
        public bool HasProperty(string n) => colors.ContainsKey(n) || floats.ContainsKey(n) || textures.ContainsKey(n)
            || texScale.ContainsKey(n) || texOffset.ContainsKey(n);
        public void SetColor(string n, Color c) => colors[n] = c;
        public Color GetColor(string n) => colors.TryGetValue(n, out var c) ? c : default;
        public void SetFloat(string n, float v) => floats[n] = v;
        public void SetTexture(string n, Texture t) => textures[n] = t;
        public void SetTextureScale(string n, Vector2 s) => texScale[n] = s;
        public void SetTextureOffset(string n, Vector2 o) => texOffset[n] = o;
        public void EnableKeyword(string k) => keywords.Add(k);
    }

    public enum TextureFormat { RGBA32 }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        internal static Color32[] Pixels(int w, int h) => new Color32[Math.Max(0, w) * Math.Max(0, h)];
    }

    public class Texture2D : Texture
    {
        // Rows bottom-first: pixel (x, y) is at y * width + x.
        internal Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = Pixels(width, height); Register(this);
        }
        // Copies from RenderTexture.active; with none active the screen is read, and nothing is drawn there either.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int dx = destX + i, dy = destY + j, rx = sx + i, ry = sy + j;
                    if (dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    if (rt is null) { pixels[dy * width + dx] = default; continue; }
                    if (rx < 0 || ry < 0 || rx >= rt.width || ry >= rt.height) continue;
                    pixels[dy * width + dx] = rt.pixels[ry * rt.width + rx];
                }
        }
        /// <summary>
        /// Does nothing here; in Unity, Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public Il2CppStructArray<Color32> GetPixels32() => new Il2CppStructArray<Color32>((Color32[])pixels.Clone());
    }

    public class RenderTexture : Texture
    {
        // All zeros: nothing is rendered, and a camera with this target draws nothing into it.
        internal Color32[] pixels;
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width; this.height = height;
            pixels = Pixels(width, height); Register(this);
        }
        public int antiAliasing { get; set; } = 1;
        /// <summary>
        /// Always reports success without allocating anything, whereas Unity's Create makes the GPU
        /// resource.
        /// </summary>
        public bool Create() { return true; }
        public void Release() { }
        public static RenderTexture active { get; set; }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        int[] tris = new int[0];
        Matrix4x4[] binds = new Matrix4x4[0];
        public Mesh() { Register(this); }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        /// <summary>
        /// Indices are not checked against the vertex count here; Unity rejects out-of-range
        /// indices with an error and keeps the old triangles.
        /// </summary>
        public int[] triangles { set => tris = value == null ? new int[0] : (int[])value.Clone(); }
        public Il2CppStructArray<Matrix4x4> bindposes
        {
            get => new Il2CppStructArray<Matrix4x4>((Matrix4x4[])binds.Clone());
            set => binds = value == null ? new Matrix4x4[0] : value.ToArray();
        }
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts)
            {
                lo = new Vector3(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z));
                hi = new Vector3(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
        // Per-vertex average of the normals of the faces using the vertex; a face's normal is (b-a)×(c-a).
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                if (a < 0 || b < 0 || c < 0 || a >= n.Length || b >= n.Length || c >= n.Length) continue;
                var f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                if (f.sqrMagnitude < 1e-20f) continue;
                f = f.normalized; n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].sqrMagnitude > 1e-20f ? n[i].normalized : Vector3.zero;
            norms = n;
        }

        // Placeholder geometry for GameObject.CreatePrimitive, sized as the engine's built-ins.
        internal static Mesh Primitive(PrimitiveType t)
        {
            var v = new List<Vector3>(); var tr = new List<int>();
            switch (t)
            {
                case PrimitiveType.Quad:
                    v.AddRange(new[] { new Vector3(-.5f, -.5f, 0f), new Vector3(.5f, -.5f, 0f), new Vector3(-.5f, .5f, 0f), new Vector3(.5f, .5f, 0f) });
                    tr.AddRange(new[] { 0, 3, 1, 3, 0, 2 }); // faces -z
                    break;
                case PrimitiveType.Sphere:
                    const int rings = 6, segs = 12;
                    v.Add(new Vector3(0f, .5f, 0f));
                    for (int r = 1; r < rings; r++)
                        for (int s = 0; s < segs; s++)
                        {
                            float th = Mathf.PI * r / rings, ph = 2f * Mathf.PI * s / segs;
                            v.Add(new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)) * .5f);
                        }
                    v.Add(new Vector3(0f, -.5f, 0f));
                    int last = v.Count - 1;
                    int Ring(int r, int s) => 1 + (r - 1) * segs + (s % segs);
                    for (int s = 0; s < segs; s++)
                    {
                        Tri(v, tr, 0, Ring(1, s), Ring(1, s + 1));
                        Tri(v, tr, last, Ring(rings - 1, s), Ring(rings - 1, s + 1));
                        for (int r = 1; r < rings - 1; r++)
                        {
                            Tri(v, tr, Ring(r, s), Ring(r + 1, s), Ring(r + 1, s + 1));
                            Tri(v, tr, Ring(r, s), Ring(r + 1, s + 1), Ring(r, s + 1));
                        }
                    }
                    break;
                default:
                    // Cube is 1×1×1.
                    var half = new Vector3(.5f, .5f, .5f);
                    var axes = new[] { Vector3.right, Vector3.up, Vector3.forward };
                    for (int k = 0; k < 6; k++)
                    {
                        Vector3 n = k < 3 ? axes[k] : -axes[k - 3], u = axes[(k + 1) % 3], w = Vector3.Cross(u, n);
                        Vector3 S(Vector3 p) => Vector3.Scale(p, half);
                        int b = v.Count;
                        v.Add(S(n - u - w)); v.Add(S(n + u - w)); v.Add(S(n - u + w)); v.Add(S(n + u + w));
                        Tri(v, tr, b, b + 3, b + 1); Tri(v, tr, b + 3, b, b + 2);
                    }
                    break;
            }
            var m = new Mesh { name = t.ToString(), vertices = v.ToArray(), triangles = tr.ToArray() };
            m.RecalculateBounds(); m.RecalculateNormals();
            return m;
        }
        // Adds a triangle of a closed shape centred at the origin, wound to face outward.
        static void Tri(List<Vector3> v, List<int> tr, int a, int b, int c)
        {
            var f = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
            if (Vector3.Dot(f, v[a] + v[b] + v[c]) < 0f) (b, c) = (c, b);
            tr.Add(a); tr.Add(b); tr.Add(c);
        }
    }

    public class Renderer : Component
    {
        Material[] slots = new Material[0];
        bool[] own = new bool[0]; // slot holds this renderer's own copy, made by a material(s) read
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial
        {
            get => slots.Length > 0 ? slots[0] : null;
            set { if (slots.Length == 0) { slots = new Material[1]; own = new bool[1]; } slots[0] = value; own[0] = false; }
        }
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new Il2CppReferenceArray<Material>((Material[])slots.Clone());
            set { slots = value == null ? new Material[0] : value.ToArray(); own = new bool[slots.Length]; }
        }
        public Material material
        {
            get { Instance(); return slots.Length > 0 ? slots[0] : null; }
        }
        public Il2CppReferenceArray<Material> materials
        {
            get { Instance(); return new Il2CppReferenceArray<Material>((Material[])slots.Clone()); }
        }
        // Like the engine: the first read of material(s) swaps shared slots for per-renderer copies.
        void Instance()
        {
            for (int i = 0; i < slots.Length; i++)
                if (!own[i] && !(slots[i] is null)) { slots[i] = new Material(slots[i]) { name = slots[i].name + " (Instance)" }; own[i] = true; }
        }
        // A copy made by Instantiate has its own slot array and makes its own copies on its first read.
        internal override void OnCloned() { slots = (Material[])slots.Clone(); own = new bool[slots.Length]; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneArr = new Transform[0];
        public Il2CppReferenceArray<Transform> bones
        {
            get => new Il2CppReferenceArray<Transform>((Transform[])boneArr.Clone());
            set => boneArr = value == null ? new Transform[0] : value.ToArray();
        }
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override void OnCloned() { base.OnCloned(); boneArr = (Transform[])boneArr.Clone(); }
    }

    public class MeshFilter : Component
    {
        Mesh shared;
        public Mesh sharedMesh { set { shared = value; } }
    }

    public enum StereoTargetEyeMask { None, Both }

    public class Camera : Behaviour
    {
        Matrix4x4? customProjection;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public bool allowHDR { get; set; } = true;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public Matrix4x4 projectionMatrix
        {
            // Write-only in this stub, unlike Unity, where projectionMatrix can also be read.
            set => customProjection = value;
        }
        public static Camera main => live.OfType<Camera>().FirstOrDefault(c => !c.destroyed && c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");
    }

    public enum LightType { Point }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] pos = new Vector3[2];
        public int positionCount
        {
            set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(pos, p, Math.Min(pos.Length, p.Length)); pos = p; }
        }
        // Indices outside positionCount are ignored (the engine only logs them).
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < pos.Length) pos[index] = position; }
        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        internal override void OnCloned() { base.OnCloned(); pos = (Vector3[])pos.Clone(); }
    }

    public class ParticleSystem : Component
    {
        bool playing;
        /// <summary>
        /// Only sets the flag; Unity's Play also emits particles, and its isPlaying turns false by
        /// itself once a non-looping system finishes.
        /// </summary>
        public void Play(bool withChildren = true) { playing = true; }
        public void Stop(bool withChildren = true) { playing = false; }
        public bool isPlaying => playing;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
