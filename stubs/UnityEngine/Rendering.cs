// Stand-in for UnityEngine (Unity engine): renderers, meshes, materials, shaders, textures,
// cameras, lights, particles, audio, animation and asset bundles. Nothing is drawn, played or
// animated: these keep their values (and a camera does real projection maths).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
        Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13, RightUpperArm = 14,
        LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, LeftToes = 19, RightToes = 20, LeftEye = 21, RightEye = 22, Jaw = 23,
        LeftThumbProximal = 24, LeftThumbIntermediate = 25, LeftThumbDistal = 26, LeftIndexProximal = 27, LeftIndexIntermediate = 28, LeftIndexDistal = 29,
        LeftMiddleProximal = 30, LeftMiddleIntermediate = 31, LeftMiddleDistal = 32, LeftRingProximal = 33, LeftRingIntermediate = 34, LeftRingDistal = 35,
        LeftLittleProximal = 36, LeftLittleIntermediate = 37, LeftLittleDistal = 38, RightThumbProximal = 39, RightThumbIntermediate = 40, RightThumbDistal = 41,
        RightIndexProximal = 42, RightIndexIntermediate = 43, RightIndexDistal = 44, RightMiddleProximal = 45, RightMiddleIntermediate = 46, RightMiddleDistal = 47,
        RightRingProximal = 48, RightRingIntermediate = 49, RightRingDistal = 50, RightLittleProximal = 51, RightLittleIntermediate = 52, RightLittleDistal = 53,
        UpperChest = 54, LastBone = 55
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
    }

    // ---- meshes ----
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Vector2[] m_Uv = new Vector2[0];
        Color[] m_Colors = new Color[0];
        int[] m_Triangles = new int[0];
        Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        BoneWeight[] m_BoneWeights = new BoneWeight[0];
        public Mesh() { }
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = (Vector4[])(value ?? new Vector4[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])(value ?? new Color[0]).Clone(); }
        public int[] triangles { get => (int[])m_Triangles.Clone(); set => m_Triangles = (int[])(value ?? new int[0]).Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = (BoneWeight[])(value ?? new BoneWeight[0]).Clone(); }
        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount { get; set; } = 1;
        public bool isReadable => true;
        public IndexFormat indexFormat { get; set; }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetTriangles(int[] triangles, int submesh) => this.triangles = triangles;
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();
        public int[] GetTriangles(int submesh) => triangles;
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void Clear() { Clear(true); }
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Uv = new Vector2[0]; m_Triangles = new int[0];
            m_Colors = new Color[0]; m_Tangents = new Vector4[0]; bounds = new Bounds();
        }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                Vector3 f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
        public void RecalculateTangents() { }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }
    }

    [Serializable]
    public struct BoneWeight
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
    }

    public class MeshFilter : Component
    {
        Mesh m_SharedMesh;
        [NonSerialized] Mesh m_Instance;
        public Mesh sharedMesh { get => m_SharedMesh; set { m_SharedMesh = value; m_Instance = null; } }
        public Mesh mesh
        {
            get
            {
                if (m_Instance == null && m_SharedMesh != null) { m_Instance = Instantiate(m_SharedMesh); m_SharedMesh = m_Instance; }
                return m_Instance ?? m_SharedMesh;
            }
            set { m_SharedMesh = value; m_Instance = value; }
        }
    }

    // ---- materials, shaders, textures ----
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_byName.TryGetValue(name, out Shader s)) { s = new Shader { name = name }; s_byName[name] = s; }
            return s;
        }
        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) { id = s_ids.Count + 1; s_ids[name] = id; }
                return id;
            }
        }
        public bool isSupported => true;
        public int renderQueue => 2000;
        public static void SetGlobalFloat(string name, float value) { }
        public static void SetGlobalColor(string name, Color value) { }
        public static void SetGlobalTexture(string name, Texture value) { }
        public static void SetGlobalVector(string name, Vector4 value) { }
    }

    public class Material : Object
    {
        Dictionary<string, object> m_Props = new Dictionary<string, object>();
        HashSet<string> m_Keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source.m_Props) m_Props[kv.Key] = kv.Value;
            foreach (string k in source.m_Keywords) m_Keywords.Add(k);
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public string[] shaderKeywords { get { var a = new string[m_Keywords.Count]; m_Keywords.CopyTo(a); return a; } set { m_Keywords.Clear(); if (value != null) foreach (string k in value) m_Keywords.Add(k); } }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => m_Props.TryGetValue("_MainTex_ST", out var v) ? (Vector2)(Vector4)v : Vector2.one; set => m_Props["_MainTex_ST"] = (Vector4)value; }
        public Vector2 mainTextureOffset { get; set; }
        public bool enableInstancing { get; set; }
        public bool HasProperty(string name) => m_Props.ContainsKey(name);
        public bool HasProperty(int nameID) => true;
        public void SetColor(string name, Color value) => m_Props[name] = value;
        public Color GetColor(string name) => m_Props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => m_Props[name] = value;
        public float GetFloat(string name) => m_Props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => m_Props[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInteger(string name, int value) => SetInt(name, value);
        public int GetInteger(string name) => GetInt(name);
        public void SetVector(string name, Vector4 value) => m_Props[name] = value;
        public Vector4 GetVector(string name) => m_Props.TryGetValue(name, out var v) && v is Vector4 x ? x : Vector4.zero;
        public void SetTexture(string name, Texture value) => m_Props[name] = value;
        public Texture GetTexture(string name) => m_Props.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetColor(int nameID, Color value) => m_Props["#" + nameID] = value;
        public void SetFloat(int nameID, float value) => m_Props["#" + nameID] = value;
        public void SetTexture(int nameID, Texture value) => m_Props["#" + nameID] = value;
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void CopyPropertiesFromMaterial(Material mat) { foreach (var kv in mat.m_Props) m_Props[kv.Key] = kv.Value; }
        public string[] GetTexturePropertyNames()
        {
            var l = new List<string>();
            foreach (var kv in m_Props) if (kv.Value is Texture) l.Add(kv.Key);
            return l.ToArray();
        }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> m_Props = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => m_Props[name] = value;
        public void SetFloat(string name, float value) => m_Props[name] = value;
        public void SetColor(int nameID, Color value) => m_Props["#" + nameID] = value;
        public void SetFloat(int nameID, float value) => m_Props["#" + nameID] = value;
        public Color GetColor(string name) => m_Props.TryGetValue(name, out var v) && v is Color c ? c : default;
        public float GetFloat(string name) => m_Props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void Clear() => m_Props.Clear();
        public bool isEmpty => m_Props.Count == 0;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount => 1;
    }

    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            m_Pixels = new Color[Math.Max(0, width * height)];
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        public TextureFormat format { get; private set; }
        public bool isReadable => true;
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); for (int i = 0; i < 16; i++) t.m_Pixels[i] = Color.white; return t; } }
        public static Texture2D blackTexture { get { var t = new Texture2D(4, 4); for (int i = 0; i < 16; i++) t.m_Pixels[i] = Color.black; return t; } }
        int Index(int x, int y) => Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1);
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y) => m_Pixels.Length == 0 ? Color.clear : m_Pixels[Index(x, y)];
        public Color GetPixelBilinear(float u, float v) => GetPixel(Mathf.FloorToInt(u * width), Mathf.FloorToInt(v * height));
        public void SetPixels(Color[] colors) { if (colors != null) Array.Copy(colors, m_Pixels, Math.Min(colors.Length, m_Pixels.Length)); }
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, m_Pixels.Length); i++) m_Pixels[i] = colors[i]; }
        public Color32[] GetPixels32() { var r = new Color32[m_Pixels.Length]; for (int i = 0; i < r.Length; i++) r[i] = m_Pixels[i]; return r; }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int width, int height) { this.width = width; this.height = height; m_Pixels = new Color[width * height]; return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        // Nothing is rendered: the pixels read from a render target are transparent black.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, Color.clear);
        }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) => ReadPixels(source, destX, destY);
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { this.format = format; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        public string text => System.Text.Encoding.UTF8.GetString(m_Bytes);
        public byte[] bytes => (byte[])m_Bytes.Clone();
        public long dataSize => m_Bytes.Length;
        public override string ToString() => text;
    }

    // ---- renderers ----
    public class Renderer : Component
    {
        internal bool m_Enabled = true;
        Material[] m_Materials = new Material[0];
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isVisible => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public int lightmapIndex { get; set; } = -1;
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? new Material[0]).Clone(); }
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0) return null;
                if (m_Materials[0] != null && !m_Materials[0].name.EndsWith(" (Instance)"))
                {
                    var inst = new Material(m_Materials[0]);
                    inst.name = m_Materials[0].name + " (Instance)";
                    m_Materials[0] = inst;
                }
                return m_Materials[0];
            }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++)
                    if (m_Materials[i] != null && !m_Materials[i].name.EndsWith(" (Instance)"))
                        m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
                return (Material[])m_Materials.Clone();
            }
            set => sharedMaterials = value;
        }
        readonly MaterialPropertyBlock m_Block = new MaterialPropertyBlock();
        public void GetPropertyBlock(MaterialPropertyBlock properties) { }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
        public bool HasPropertyBlock() => false;

        internal virtual Bounds? StandInLocalBounds()
        {
            MeshFilter mf = m_GameObject.GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : (Bounds?)null;
        }
        public Bounds localBounds { get => StandInLocalBounds() ?? new Bounds(); set { } }
        public Bounds bounds
        {
            get
            {
                Transform t = transform;
                Bounds? lb = StandInLocalBounds();
                if (!lb.HasValue) return new Bounds(t.position, Vector3.zero);
                Bounds l = lb.Value;
                Matrix4x4 m = t.localToWorldMatrix;
                Vector3 c = m.MultiplyPoint3x4(l.center);
                Bounds w = new Bounds(c, Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = l.center + Vector3.Scale(l.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    w.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return w;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] m_Bones = new Transform[0];
        Dictionary<int, float> m_Blend = new Dictionary<int, float>();
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = (Transform[])(value ?? new Transform[0]).Clone(); }
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public float GetBlendShapeWeight(int index) => m_Blend.TryGetValue(index, out float w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => m_Blend[index] = value;
        // No skinning is computed: the baked mesh is the shared mesh's own pose.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null || sharedMesh == null) return;
            mesh.Clear();
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.triangles = sharedMesh.triangles;
            mesh.RecalculateBounds();
        }
        internal override Bounds? StandInLocalBounds() => sharedMesh != null ? sharedMesh.bounds : (Bounds?)null;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[0];
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < m_Positions.Length) m_Positions[index] = position; }
        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            for (int i = 0; i < Math.Min(positions.Length, m_Positions.Length); i++) m_Positions[i] = positions[i];
        }
        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(m_Positions, positions, n);
            return n;
        }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public Gradient colorGradient { get; set; } = new Gradient();
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        internal override Bounds? StandInLocalBounds()
        {
            if (m_Positions.Length == 0) return null;
            var b = new Bounds(m_Positions[0], Vector3.zero);
            foreach (Vector3 p in m_Positions) b.Encapsulate(p);
            if (useWorldSpace) b.center = transform.InverseTransformPoint(b.center);
            return b;
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool autodestruct { get; set; }
        public void Clear() { }
    }

    public class ParticleSystemRenderer : Renderer { }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float time)
        {
            Color c = Lerp(colorKeys, time, k => k.color, k => k.time);
            float a = Lerp(alphaKeys, time, k => new Color(k.alpha, 0, 0), k => k.time).r;
            c.a = a;
            return c;
        }
        static Color Lerp<T>(T[] keys, float t, Func<T, Color> val, Func<T, float> at)
        {
            if (keys == null || keys.Length == 0) return Color.white;
            if (t <= at(keys[0])) return val(keys[0]);
            for (int i = 1; i < keys.Length; i++)
                if (t <= at(keys[i]))
                {
                    float span = at(keys[i]) - at(keys[i - 1]);
                    return Color.Lerp(val(keys[i - 1]), val(keys[i]), span > 0f ? (t - at(keys[i - 1])) / span : 1f);
                }
            return val(keys[keys.Length - 1]);
        }
    }
    [Serializable] public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    [Serializable] public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    [Serializable]
    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys = new Keyframe[0];
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public int length => keys.Length;
        public Keyframe this[int index] => keys[index];
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key)
        {
            var l = new List<Keyframe>(keys) { key };
            l.Sort((a, b) => a.time.CompareTo(b.time));
            keys = l.ToArray();
            return l.IndexOf(key);
        }
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                Keyframe a = keys[i - 1], b = keys[i];
                if (time > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
                float h00 = 2 * t3 - 3 * t2 + 1, h10 = t3 - 2 * t2 + t, h01 = -2 * t3 + 3 * t2, h11 = t3 - t2;
                return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
            }
            return keys[keys.Length - 1].value;
        }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float s = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    // ---- camera and light ----
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => m_Aspect ?? (float)pixelWidth / Mathf.Max(1, pixelHeight); set => m_Aspect = value; }
        float? m_Aspect;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public static Camera main
        {
            get
            {
                foreach (Camera c in Registry.Cameras)
                    if (!c.m_Destroyed && c.m_Enabled && c.m_GameObject.activeInHierarchy && c.m_GameObject.m_Tag == "MainCamera") return c;
                return null;
            }
        }
        public static Camera current => null;
        public static Camera[] allCameras => Registry.Cameras.FindAll(c => !c.m_Destroyed && c.m_Enabled && c.m_GameObject.activeInHierarchy).ToArray();
        public static int allCamerasCount => allCameras.Length;

        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            depth = other.depth; cullingMask = other.cullingMask; renderingPath = other.renderingPath;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor; targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
        public void Render() { }
        public void ResetAspect() { m_Aspect = null; }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            if (orthographic)
                return new Vector3(0.5f + local.x / (2f * orthographicSize * aspect), 0.5f + local.y / (2f * orthographicSize), local.z);
            float th = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(0.5f + local.x / (z * th * aspect) * 0.5f, 0.5f + local.y / (z * th) * 0.5f, local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local;
            if (orthographic) local = new Vector3((position.x - 0.5f) * 2f * orthographicSize * aspect, (position.y - 0.5f) * 2f * orthographicSize, position.z);
            else
            {
                float th = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                local = new Vector3((position.x - 0.5f) * 2f * th * aspect * position.z, (position.y - 0.5f) * 2f * th * position.z, position.z);
            }
            return t.position + t.rotation * local;
        }
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);
        public Ray ViewportPointToRay(Vector3 pos)
        {
            Vector3 p = ViewportToWorldPoint(new Vector3(pos.x, pos.y, 1f));
            Vector3 o = orthographic ? ViewportToWorldPoint(new Vector3(pos.x, pos.y, 0f)) : transform.position;
            return new Ray(o, p - o);
        }
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public float bounceIntensity { get; set; } = 1f;
    }


    // ---- particles ----
    public class ParticleSystem : Component
    {
        [NonSerialized] bool m_Playing;
        [NonSerialized] bool m_Started;
        internal Color m_StartColor = Color.white;
        internal Color m_StartColorMax = Color.white;
        internal float m_StartSize = 1f, m_StartSpeed = 5f, m_StartLifetime = 5f, m_Duration = 5f, m_GravityModifier, m_StartDelay, m_SimulationSpeed = 1f;
        internal bool m_Loop = true, m_PlayOnAwake = true;
        internal int m_MaxParticles = 1000;
        internal ParticleSystemSimulationSpace m_SimulationSpace;
        internal bool m_EmissionEnabled = true;
        internal float m_RateOverTime = 10f;

        bool Playing { get { if (!m_Started) { m_Started = true; m_Playing = m_PlayOnAwake; } return m_Playing; } }
        public bool isPlaying => Playing && m_GameObject != null && m_GameObject.activeInHierarchy;
        public bool isEmitting => isPlaying && m_EmissionEnabled;
        public bool isStopped => !isPlaying;
        public bool isPaused => false;
        public int particleCount => 0;
        public float time { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }
        public void Play() => Play(true);
        public void Play(bool withChildren) { m_Started = true; m_Playing = true; if (withChildren) foreach (var ps in Children()) { ps.m_Started = true; ps.m_Playing = true; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { m_Started = true; m_Playing = false; if (withChildren) foreach (var ps in Children()) { ps.m_Started = true; ps.m_Playing = false; } }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) => Stop(withChildren);
        public void Clear() { }
        public void Clear(bool withChildren) { }
        public void Emit(int count) { }
        public void Simulate(float t) { }
        public bool IsAlive() => isPlaying;
        public bool IsAlive(bool withChildren) => isPlaying;
        ParticleSystem[] Children() => m_GameObject.GetComponentsInChildren<ParticleSystem>(true);

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public struct MainModule
        {
            readonly ParticleSystem m_PS;
            internal MainModule(ParticleSystem ps) { m_PS = ps; }
            public MinMaxGradient startColor
            {
                get => m_PS.m_StartColor == m_PS.m_StartColorMax ? new MinMaxGradient(m_PS.m_StartColor) : new MinMaxGradient(m_PS.m_StartColor, m_PS.m_StartColorMax);
                set { m_PS.m_StartColor = value.mode == ParticleSystemGradientMode.TwoColors ? value.colorMin : value.color; m_PS.m_StartColorMax = value.mode == ParticleSystemGradientMode.TwoColors ? value.colorMax : value.color; }
            }
            public MinMaxCurve startSize { get => m_PS.m_StartSize; set => m_PS.m_StartSize = value.constant; }
            public float startSizeMultiplier { get => m_PS.m_StartSize; set => m_PS.m_StartSize = value; }
            public MinMaxCurve startSpeed { get => m_PS.m_StartSpeed; set => m_PS.m_StartSpeed = value.constant; }
            public float startSpeedMultiplier { get => m_PS.m_StartSpeed; set => m_PS.m_StartSpeed = value; }
            public MinMaxCurve startLifetime { get => m_PS.m_StartLifetime; set => m_PS.m_StartLifetime = value.constant; }
            public float startLifetimeMultiplier { get => m_PS.m_StartLifetime; set => m_PS.m_StartLifetime = value; }
            public MinMaxCurve startDelay { get => m_PS.m_StartDelay; set => m_PS.m_StartDelay = value.constant; }
            public MinMaxCurve gravityModifier { get => m_PS.m_GravityModifier; set => m_PS.m_GravityModifier = value.constant; }
            public float duration { get => m_PS.m_Duration; set => m_PS.m_Duration = value; }
            public bool loop { get => m_PS.m_Loop; set => m_PS.m_Loop = value; }
            public bool playOnAwake { get => m_PS.m_PlayOnAwake; set => m_PS.m_PlayOnAwake = value; }
            public int maxParticles { get => m_PS.m_MaxParticles; set => m_PS.m_MaxParticles = value; }
            public float simulationSpeed { get => m_PS.m_SimulationSpeed; set => m_PS.m_SimulationSpeed = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_PS.m_SimulationSpace; set => m_PS.m_SimulationSpace = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem m_PS;
            internal EmissionModule(ParticleSystem ps) { m_PS = ps; }
            public bool enabled { get => m_PS.m_EmissionEnabled; set => m_PS.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => m_PS.m_RateOverTime; set => m_PS.m_RateOverTime = value.constant; }
            public float rateOverTimeMultiplier { get => m_PS.m_RateOverTime; set => m_PS.m_RateOverTime = value; }
        }
        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; colorMin = color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; color = max; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; color = gradient != null ? gradient.Evaluate(0f) : Color.white; }
            public Color Evaluate(float time) => mode == ParticleSystemGradientMode.Gradient && gradient != null ? gradient.Evaluate(time) : color;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMin = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constant = max; constantMin = min; constantMax = max; }
            public float Evaluate(float time) => constant;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
    }

    // ---- audio ----
    public sealed class AudioClip : Object
    {
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public int channels { get; private set; } = 1;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }
    public class AudioSource : Behaviour
    {
        [NonSerialized] bool m_Playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float time { get; set; }
        public bool isPlaying => m_Playing && isActiveAndEnabled;
        public void Play() { m_Playing = true; }
        public void Play(ulong delay) { m_Playing = true; }
        public void PlayDelayed(float delay) { m_Playing = true; }
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public void Stop() { m_Playing = false; }
        public void Pause() { m_Playing = false; }
        public void UnPause() { m_Playing = true; }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }
    public class AudioListener : Behaviour { public static float volume { get; set; } = 1f; }

    // ---- animation ----
    public class RuntimeAnimatorController : Object
    {
        internal AnimationClip[] m_Clips = new AnimationClip[0];
        public AnimationClip[] animationClips => (AnimationClip[])m_Clips.Clone();
    }
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<string, AnimationClip> m_Overrides = new Dictionary<string, AnimationClip>();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimationClip this[string name] { get => m_Overrides.TryGetValue(name, out var c) ? c : null; set => m_Overrides[name] = value; }
        public AnimationClip this[AnimationClip clip] { get => clip != null ? this[clip.name] : null; set { if (clip != null) this[clip.name] = value; } }
        public int overridesCount => m_Overrides.Count;
    }
    public sealed class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public float frameRate { get; set; } = 60f;
        public bool isLooping { get; set; }
        public bool humanMotion { get; set; }
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool empty => false;
    }
    public class Avatar : Object
    {
        internal bool m_IsHuman;
        internal Avatar() { }
        /// <summary>Stand-in only: makes an avatar (Unity builds them with AvatarBuilder).</summary>
        public static Avatar StandInCreate(string name, bool isHuman) => new Avatar { name = name, m_IsHuman = isHuman };
        public bool isHuman => m_IsHuman;
        public bool isValid => true;
    }
    public static class HumanTrait
    {
        public static int MuscleCount => 95;
        public static int BoneCount => 55;
    }
    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }
    public class HumanPoseHandler : IDisposable
    {
        readonly Transform m_Root;
        HumanPose m_Pose;
        public HumanPoseHandler(Avatar avatar, Transform root)
        {
            m_Root = root;
            m_Pose.muscles = new float[HumanTrait.MuscleCount];
            m_Pose.bodyRotation = Quaternion.identity;
        }
        // Keeps the last pose set (no muscle retargeting).
        public void GetHumanPose(ref HumanPose humanPose)
        {
            humanPose.bodyPosition = m_Pose.bodyPosition;
            humanPose.bodyRotation = m_Pose.bodyRotation;
            humanPose.muscles = (float[])m_Pose.muscles.Clone();
        }
        public void SetHumanPose(ref HumanPose humanPose)
        {
            m_Pose.bodyPosition = humanPose.bodyPosition;
            m_Pose.bodyRotation = humanPose.bodyRotation;
            if (humanPose.muscles != null) m_Pose.muscles = (float[])humanPose.muscles.Clone();
        }
        public void Dispose() { }
    }
    public class AnimatorControllerParameter
    {
        internal string m_Name = "";
        internal AnimatorControllerParameterType m_Type = AnimatorControllerParameterType.Float;
        public string name => m_Name;
        public int nameHash => Animator.StringToHash(m_Name);
        public AnimatorControllerParameterType type { get => m_Type; set => m_Type = value; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }
    public struct AnimatorStateInfo
    {
        internal int m_Name, m_Path, m_Tag;
        internal float m_Length, m_NormalizedTime, m_Speed;
        internal bool m_Loop;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == m_Name || h == m_Path; }
        public bool IsTag(string tag) => Animator.StringToHash(tag) == m_Tag;
        public int fullPathHash => m_Path;
        public int shortNameHash => m_Name;
        public int tagHash => m_Tag;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public float speed => m_Speed;
        public bool loop => m_Loop;
    }
    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public class Animator : Behaviour
    {
        [NonSerialized] Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        [NonSerialized] Dictionary<int, int> m_Ints = new Dictionary<int, int>();
        [NonSerialized] Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
        [NonSerialized] Dictionary<int, string> m_Names = new Dictionary<int, string>();
        Dictionary<HumanBodyBones, Transform> m_Bones = new Dictionary<HumanBodyBones, Transform>();
        List<string> m_Layers = new List<string> { "Base Layer" };
        [NonSerialized] Dictionary<int, float> m_LayerWeights = new Dictionary<int, float>();
        [NonSerialized] int m_State;

        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool hasBoundPlayables => runtimeAnimatorController != null;
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool logWarnings { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool isInitialized => true;
        public float humanScale => 1f;
        public int layerCount => m_Layers.Count;
        public int parameterCount => m_Names.Count;

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        /// <summary>Stand-in only: names the transform a humanoid bone maps to (the avatar's bone
        /// mapping in Unity). Unmapped bones are looked up by their usual rig names.</summary>
        public void StandInSetBone(HumanBodyBones bone, Transform t) => m_Bones[bone] = t;
        /// <summary>Stand-in only: adds an animator layer (Unity takes layers from the controller).</summary>
        public void StandInAddLayer(string name) => m_Layers.Add(name);

        static readonly Dictionary<HumanBodyBones, string[]> s_boneNames = new Dictionary<HumanBodyBones, string[]>
        {
            { HumanBodyBones.Hips, new[] { "Hips" } }, { HumanBodyBones.Spine, new[] { "Spine" } }, { HumanBodyBones.Chest, new[] { "Spine1", "Chest" } },
            { HumanBodyBones.UpperChest, new[] { "Spine2", "UpperChest" } }, { HumanBodyBones.Neck, new[] { "Neck" } }, { HumanBodyBones.Head, new[] { "Head" } },
            { HumanBodyBones.LeftShoulder, new[] { "LeftShoulder" } }, { HumanBodyBones.RightShoulder, new[] { "RightShoulder" } },
            { HumanBodyBones.LeftUpperArm, new[] { "LeftArm", "LeftUpperArm" } }, { HumanBodyBones.RightUpperArm, new[] { "RightArm", "RightUpperArm" } },
            { HumanBodyBones.LeftLowerArm, new[] { "LeftForeArm", "LeftLowerArm" } }, { HumanBodyBones.RightLowerArm, new[] { "RightForeArm", "RightLowerArm" } },
            { HumanBodyBones.LeftHand, new[] { "LeftHand" } }, { HumanBodyBones.RightHand, new[] { "RightHand" } },
            { HumanBodyBones.LeftUpperLeg, new[] { "LeftUpLeg", "LeftUpperLeg" } }, { HumanBodyBones.RightUpperLeg, new[] { "RightUpLeg", "RightUpperLeg" } },
            { HumanBodyBones.LeftLowerLeg, new[] { "LeftLeg", "LeftLowerLeg" } }, { HumanBodyBones.RightLowerLeg, new[] { "RightLeg", "RightLowerLeg" } },
            { HumanBodyBones.LeftFoot, new[] { "LeftFoot" } }, { HumanBodyBones.RightFoot, new[] { "RightFoot" } },
            { HumanBodyBones.LeftToes, new[] { "LeftToeBase", "LeftToes" } }, { HumanBodyBones.RightToes, new[] { "RightToeBase", "RightToes" } },
            { HumanBodyBones.LeftThumbProximal, new[] { "LeftHandThumb1" } }, { HumanBodyBones.RightThumbProximal, new[] { "RightHandThumb1" } },
            { HumanBodyBones.LeftIndexProximal, new[] { "LeftHandIndex1" } }, { HumanBodyBones.RightIndexProximal, new[] { "RightHandIndex1" } },
            { HumanBodyBones.LeftMiddleProximal, new[] { "LeftHandMiddle1" } }, { HumanBodyBones.RightMiddleProximal, new[] { "RightHandMiddle1" } },
        };
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            if (m_Bones.TryGetValue(humanBoneId, out Transform t) && t != null) return t;
            if (!s_boneNames.TryGetValue(humanBoneId, out string[] names)) return null;
            foreach (Transform c in m_GameObject.GetComponentsInChildren<Transform>(true))
            {
                string n = c.m_GameObject.m_Name;
                int colon = n.LastIndexOf(':');
                if (colon >= 0) n = n.Substring(colon + 1);
                foreach (string want in names) if (n == want) return c;
            }
            return null;
        }

        int Hash(string name) { int h = StringToHash(name); m_Names[h] = name; return h; }
        public void SetFloat(string name, float value) => m_Floats[Hash(name)] = value;
        public void SetFloat(int id, float value) => m_Floats[id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => GetFloat(Hash(name));
        public float GetFloat(int id) => m_Floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetInteger(string name, int value) => m_Ints[Hash(name)] = value;
        public void SetInteger(int id, int value) => m_Ints[id] = value;
        public int GetInteger(string name) => GetInteger(Hash(name));
        public int GetInteger(int id) => m_Ints.TryGetValue(id, out int v) ? v : 0;
        public void SetBool(string name, bool value) => m_Bools[Hash(name)] = value;
        public void SetBool(int id, bool value) => m_Bools[id] = value;
        public bool GetBool(string name) => GetBool(Hash(name));
        public bool GetBool(int id) => m_Bools.TryGetValue(id, out bool v) && v;
        public void SetTrigger(string name) => m_Bools[Hash(name)] = true;
        public void SetTrigger(int id) => m_Bools[id] = true;
        public void ResetTrigger(string name) => m_Bools[Hash(name)] = false;
        public void ResetTrigger(int id) => m_Bools[id] = false;
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var l = new List<AnimatorControllerParameter>();
                foreach (var kv in m_Names)
                {
                    var p = new AnimatorControllerParameter { m_Name = kv.Value };
                    p.m_Type = m_Bools.ContainsKey(kv.Key) ? AnimatorControllerParameterType.Bool : m_Ints.ContainsKey(kv.Key) ? AnimatorControllerParameterType.Int : AnimatorControllerParameterType.Float;
                    l.Add(p);
                }
                return l.ToArray();
            }
        }
        public string GetLayerName(int layerIndex) => layerIndex >= 0 && layerIndex < m_Layers.Count ? m_Layers[layerIndex] : "";
        public int GetLayerIndex(string layerName) => m_Layers.IndexOf(layerName);
        public float GetLayerWeight(int layerIndex) => m_LayerWeights.TryGetValue(layerIndex, out float w) ? w : (layerIndex == 0 ? 1f : 0f);
        public void SetLayerWeight(int layerIndex, float weight) => m_LayerWeights[layerIndex] = weight;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { m_Name = m_State, m_Path = m_State, m_Length = 1f, m_Speed = speed };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo();
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
        public bool IsInTransition(int layerIndex) => false;
        public void Play(string stateName) => m_State = StringToHash(stateName);
        public void Play(string stateName, int layer) => Play(stateName);
        public void Play(string stateName, int layer, float normalizedTime) => Play(stateName);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => m_State = stateNameHash;
        public void CrossFade(string stateName, float normalizedTransitionDuration) => Play(stateName);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) => Play(stateName);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) => m_State = stateHashName;
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => Play(stateName);
        public void Rebind() { }
        public void Update(float deltaTime) { }
        public void WriteDefaultValues() { }
    }
    // ---- assets ----
    public class AssetBundle : Object
    {
        readonly List<Object> m_Assets = new List<Object>();
        readonly List<string> m_Names = new List<string>();
        static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();

        /// <summary>Stand-in only: a loaded bundle holding the given assets (named by their names, or
        /// by paths given as "path=asset" through <see cref="StandInAdd"/>).</summary>
        public static AssetBundle StandInCreate(string name, params Object[] assets)
        {
            var b = new AssetBundle { name = name };
            foreach (Object a in assets) b.StandInAdd(a != null ? a.name : "", a);
            s_loaded.Add(b);
            return b;
        }
        /// <summary>Stand-in only: adds an asset under a path (e.g. "assets/x/musket.prefab").</summary>
        public void StandInAdd(string path, Object asset) { m_Names.Add((path ?? "").ToLowerInvariant()); m_Assets.Add(asset); }

        // Unity's binary bundle files cannot be read here. A plain text file whose first line is
        // StandInHeader is read instead, as a bundle of blank placeholder assets:
        //   # text                    a comment line; blank lines are skipped
        //   prefab NAME [props]       a prefab's root GameObject (asset "assets/NAME.prefab")
        //     NAME [props]            a child GameObject: indented deeper than its parent
        //   sprite NAME               a blank 4x4 sprite (asset "assets/NAME.png")
        //   text NAME                 a TextAsset (asset "assets/NAME.txt"): its text is the lines
        //   | line                    that follow and start with "|" (that and one space dropped)
        // props, after the name in any order (numbers in metres / degrees, '.' decimals):
        //   at X Y Z                  local position         rot X Y Z    local Euler angles
        //   scale X Y Z               local scale            off          inactive (activeSelf false)
        //   mesh X Y Z                a MeshFilter with an empty readable Mesh whose bounds are an
        //                             X*Y*Z box about the node, and a MeshRenderer (Standard shader)
        //   box CX CY CZ SX SY SZ     a BoxCollider (center, size)
        //   sphere CX CY CZ R         a SphereCollider (center, radius)
        //   trigger                   the node's colliders are triggers
        // The prefabs stay dormant under an inactive holder, as the game keeps its prefabs.
        // Anything else (a real Unity bundle) is answered with null, as before.
        public const string StandInHeader = "# stand-in asset bundle";

        public static AssetBundle LoadFromFile(string path)
        {
            if (!System.IO.File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            string[] lines = System.IO.File.ReadAllLines(path);
            if (lines.Length == 0 || lines[0].Trim() != StandInHeader)
            {
                Debug.LogError("The Unity stand-in cannot read asset bundle files: " + path);
                return null;
            }
            var b = new AssetBundle { name = System.IO.Path.GetFileName(path) };
            var holder = new GameObject("StandInBundle " + b.name);
            holder.SetActive(false);
            DontDestroyOnLoad(holder);
            var blank = new Material(Shader.Find("Standard")) { name = "blank" };
            var open = new List<(int indent, Transform node)>();
            string textName = null;
            var text = new System.Text.StringBuilder();
            int n = 1;
            try
            {
                for (; n <= lines.Length; n++)
                {
                    string line = n < lines.Length ? lines[n] : "", word = line.Trim();
                    if (textName != null && word.StartsWith("|")) { text.Append(word.Length > 1 && word[1] == ' ' ? word.Substring(2) : word.Substring(1)).Append('\n'); continue; }
                    if (textName != null) { b.StandInAdd("assets/" + textName + ".txt", new TextAsset(text.ToString()) { name = textName }); textName = null; }
                    if (word.Length == 0 || word[0] == '#') continue;
                    string[] w = word.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    int indent = line.Length - line.TrimStart().Length;
                    if (indent > 0)
                    {
                        while (open.Count > 0 && open[open.Count - 1].indent >= indent) open.RemoveAt(open.Count - 1);
                        if (open.Count == 0) throw new FormatException("a child outside any prefab");
                        open.Add((indent, StandInNode(w, 0, open[open.Count - 1].node, blank).transform));
                    }
                    else if (w[0] == "prefab")
                    {
                        GameObject root = StandInNode(w, 1, holder.transform, blank);
                        open.Clear();
                        open.Add((0, root.transform));
                        b.StandInAdd("assets/" + root.name + ".prefab", root);
                    }
                    else if (w[0] == "sprite")
                    {
                        Sprite s = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
                        s.name = w[1];
                        b.StandInAdd("assets/" + w[1] + ".png", s);
                    }
                    else if (w[0] == "text") { textName = w[1]; text.Clear(); }
                    else throw new FormatException("unknown line");
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                Debug.LogError("Stand-in asset bundle " + path + " line " + (n + 1) + ": " + e.Message);
                DestroyImmediate(holder);
                return null;
            }
            s_loaded.Add(b);
            return b;
        }

        static GameObject StandInNode(string[] w, int at, Transform parent, Material blank)
        {
            var go = new GameObject(w[at]);
            go.transform.SetParent(parent, false);
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            float F(int k) => float.Parse(w[k], inv);
            Vector3 V(int k) => new Vector3(F(k), F(k + 1), F(k + 2));
            bool trigger = false;
            for (int i = at + 1; i < w.Length; i++)
            {
                switch (w[i])
                {
                    case "at": go.transform.localPosition = V(i + 1); i += 3; break;
                    case "rot": go.transform.localEulerAngles = V(i + 1); i += 3; break;
                    case "scale": go.transform.localScale = V(i + 1); i += 3; break;
                    case "off": go.SetActive(false); break;
                    case "trigger": trigger = true; break;
                    case "mesh":
                        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = w[at], bounds = new Bounds(Vector3.zero, V(i + 1)) };
                        go.AddComponent<MeshRenderer>().sharedMaterial = blank;
                        i += 3;
                        break;
                    case "box": { var c = go.AddComponent<BoxCollider>(); c.center = V(i + 1); c.size = V(i + 4); i += 6; break; }
                    case "sphere": { var c = go.AddComponent<SphereCollider>(); c.center = V(i + 1); c.radius = F(i + 4); i += 4; break; }
                    default: throw new FormatException("unknown word '" + w[i] + "'");
                }
            }
            foreach (Collider c in go.GetComponents<Collider>()) c.isTrigger = trigger;
            return go;
        }
        public static AssetBundle LoadFromFile(string path, uint crc) => LoadFromFile(path);
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            Debug.LogError("The Unity stand-in cannot read asset bundle data (" + (binary?.Length ?? 0) + " bytes)");
            return null;
        }
        public static AssetBundle LoadFromStream(System.IO.Stream stream)
        {
            Debug.LogError("The Unity stand-in cannot read asset bundle streams");
            return null;
        }
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_loaded.ToArray();
        public static void UnloadAllAssetBundles(bool unloadAllObjects) => s_loaded.Clear();

        int IndexOf(string name, Type type)
        {
            string n = (name ?? "").ToLowerInvariant();
            for (int i = 0; i < m_Assets.Count; i++)
            {
                if (m_Assets[i] == null || !type.IsInstanceOfType(m_Assets[i])) continue;
                string p = m_Names[i];
                string file = System.IO.Path.GetFileNameWithoutExtension(p);
                if (p == n || file == n || System.IO.Path.GetFileName(p) == n || (m_Assets[i].name ?? "").ToLowerInvariant() == n) return i;
            }
            return -1;
        }
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public Object LoadAsset(string name, Type type) { int i = IndexOf(name, type); return i >= 0 ? m_Assets[i] : null; }
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object[] LoadAllAssets() => m_Assets.FindAll(a => a != null).ToArray();
        public T[] LoadAllAssets<T>() where T : Object { var l = new List<T>(); foreach (Object a in m_Assets) if (a is T t && t != null) l.Add(t); return l.ToArray(); }
        public Object[] LoadAllAssets(Type type) => m_Assets.FindAll(a => a != null && type.IsInstanceOfType(a)).ToArray();
        public string[] GetAllAssetNames() => m_Names.ToArray();
        public bool Contains(string name) => IndexOf(name, typeof(Object)) >= 0;
        public bool isStreamedSceneAssetBundle => false;
        public void Unload(bool unloadAllLoadedObjects) { s_loaded.Remove(this); }
    }

    public static class Resources
    {
        public static Object Load(string path) => null;
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path, Type systemTypeInstance) => null;
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var l = new List<T>();
            foreach (Object o in Registry.FindAll(typeof(T), true)) l.Add((T)o);
            return l.ToArray();
        }
        public static Object[] FindObjectsOfTypeAll(Type type) => Registry.FindAll(type, true).ToArray();
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
        public static void UnloadAsset(Object assetToUnload) { }
    }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone => true;
        public float progress => 1f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
    }
}
