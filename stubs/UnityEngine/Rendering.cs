// Stand-in for UnityEngine (Unity engine): renderers, meshes, materials, shaders, textures,
// cameras, lights, particles, audio, animation and asset bundles. Nothing is drawn, played or
// animated: these keep their values (and a camera does real projection maths).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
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
        /// <summary>
        /// Screen size here is a fixed 1920x1080 that code may overwrite; in Unity Screen.width and
        /// Screen.height are read-only and follow the actual window or display.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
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
        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        public int[] triangles { get => (int[])m_Triangles.Clone(); set => m_Triangles = (int[])(value ?? new int[0]).Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = (BoneWeight[])(value ?? new BoneWeight[0]).Clone(); }
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true in this stub; in Unity it is false for meshes imported without Read/Write
        /// enabled.
        /// </summary>
        public bool isReadable => true;
        public void Clear() { Clear(true); }
        /// <summary>
        /// keepVertexLayout is ignored here; in Unity it decides whether the vertex attribute
        /// layout survives the clear.
        /// </summary>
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
    }

    // ---- materials, shaders, textures ----
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();
        /// <summary>
        /// Any non-empty name yields a shader, created on first request and cached by name, so this
        /// never answers null for an unknown name as Unity's Shader.Find does.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_byName.TryGetValue(name, out Shader s)) { s = new Shader { name = name }; s_byName[name] = s; }
            return s;
        }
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
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetColor(string name, Color value) => m_Props[name] = value;
        public Color GetColor(string name) => m_Props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetTexture(string name, Texture value) => m_Props[name] = value;
        public Texture GetTexture(string name) => m_Props.TryGetValue(name, out var v) ? v as Texture : null;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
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
        public TextureFormat format { get; private set; }
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge pixel, whatever wrapMode says;
        /// Unity clamps or repeats according to the texture's wrap mode.
        /// </summary>
        int Index(int x, int y) => Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1);
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y) => m_Pixels.Length == 0 ? Color.clear : m_Pixels[Index(x, y)];
        /// <summary>
        /// Does nothing here; in Unity it uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        // Nothing is rendered: the pixels read from a render target are transparent black.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, Color.clear);
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public int depth { get; set; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Every call allocates a fresh texture and ReleaseTemporary does nothing, unlike Unity,
        /// which pools temporary render textures and reuses them.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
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
        public override string ToString() => text;
    }

    // ---- renderers ----
    public class Renderer : Component
    {
        internal bool m_Enabled = true;
        Material[] m_Materials = new Material[0];
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? new Material[0]).Clone(); }

        internal virtual Bounds? StandInLocalBounds()
        {
            MeshFilter mf = m_GameObject.GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : (Bounds?)null;
        }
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
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = (Transform[])(value ?? new Transform[0]).Clone(); }
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        // No skinning is computed: the baked mesh is the shared mesh's own pose.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            // useScale is never read, so the result is the same whether or not scale is applied.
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
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool useWorldSpace { get; set; } = true;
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
    }

    public class ParticleSystemRenderer : Renderer { }

    [Serializable]
    public struct Keyframe
    {
        public float value { get; set; }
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
        /// <summary>
        /// UsePlayerSettings always resolves to Forward here; Unity resolves it from the player
        /// settings and what the hardware supports.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => m_Aspect ?? (float)pixelWidth / Mathf.Max(1, pixelHeight); set => m_Aspect = value; }
        float? m_Aspect;

        public static Camera main
        {
            get
            {
                foreach (Camera c in Registry.Cameras)
                    if (!c.m_Destroyed && c.m_Enabled && c.m_GameObject.activeInHierarchy && c.m_GameObject.m_Tag == "MainCamera") return c;
                return null;
            }
        }

        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            depth = other.depth; cullingMask = other.cullingMask; renderingPath = other.renderingPath;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor; targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
        /// <summary>
        /// Renders nothing; a targetTexture keeps whatever it held, unlike Unity, which draws the
        /// camera's view into it.
        /// </summary>
        public void Render() { }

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
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }


    // ---- particles ----
    public class ParticleSystem : Component
    {
        [NonSerialized] bool m_Playing;
        [NonSerialized] bool m_Started;
        internal Color m_StartColor = Color.white;
        internal Color m_StartColorMax = Color.white;
        internal bool m_PlayOnAwake = true;

        bool Playing { get { if (!m_Started) { m_Started = true; m_Playing = m_PlayOnAwake; } return m_Playing; } }
        public bool isPlaying => Playing && m_GameObject != null && m_GameObject.activeInHierarchy;

        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            readonly ParticleSystem m_PS;
            internal MainModule(ParticleSystem ps) { m_PS = ps; }
            public MinMaxGradient startColor
            {
                get => m_PS.m_StartColor == m_PS.m_StartColorMax ? new MinMaxGradient(m_PS.m_StartColor) : new MinMaxGradient(m_PS.m_StartColor, m_PS.m_StartColorMax);
                set { m_PS.m_StartColor = value.mode == ParticleSystemGradientMode.TwoColors ? value.colorMin : value.color; m_PS.m_StartColorMax = value.mode == ParticleSystemGradientMode.TwoColors ? value.colorMax : value.color; }
            }
        }
        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; colorMin = color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; color = max; colorMin = min; colorMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    // ---- audio ----
    public class AudioSource : Behaviour
    {
    }

    // ---- animation ----
    public class RuntimeAnimatorController : Object
    {
        internal AnimationClip[] m_Clips = new AnimationClip[0];
        public AnimationClip[] animationClips => (AnimationClip[])m_Clips.Clone();
    }
    public sealed class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public bool isLooping { get; set; }
        public bool humanMotion { get; set; }
    }
    public class Avatar : Object
    {
        internal bool m_IsHuman;
        internal Avatar() { }
        /// <summary>Stand-in only: makes an avatar (Unity builds them with AvatarBuilder).</summary>
        public static Avatar StandInCreate(string name, bool isHuman) => new Avatar { name = name, m_IsHuman = isHuman };
        public bool isHuman => m_IsHuman;
    }
    public static class HumanTrait
    {
        public static int MuscleCount => 95;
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
        public AnimatorControllerParameterType type { get => m_Type; set => m_Type = value; }
    }
    public struct AnimatorStateInfo
    {
        internal int m_Name, m_Path;
        internal float m_Length, m_Speed;
        public int shortNameHash => m_Name;
        public float length => m_Length;
    }

    public class Animator : Behaviour
    {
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
        public float speed { get; set; } = 1f;
        public int layerCount => m_Layers.Count;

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
        /// <summary>
        /// Unity resolves bones through the avatar's human description; this stub instead searches
        /// the whole hierarchy, inactive nodes included, for a node whose name, after any "prefix:"
        /// part is cut off, is one of the listed names. A bone with no entry in that table gives
        /// null. For example, a child named "mixamorig:LeftForeArm" is found for LeftLowerArm.
        /// </summary>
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
        public float GetLayerWeight(int layerIndex) => m_LayerWeights.TryGetValue(layerIndex, out float w) ? w : (layerIndex == 0 ? 1f : 0f);
        /// <summary>
        /// The reported length is always 1 and the speed is the animator's own speed, unlike Unity,
        /// which reports the playing state's clip length and speed.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { m_Name = m_State, m_Path = m_State, m_Length = 1f, m_Speed = speed };
        /// <summary>
        /// Does nothing: no state, parameter or bone is advanced, whereas Unity evaluates the
        /// controller for deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
    }
    // ---- assets ----
    public class AssetBundle : Object
    {
        readonly List<Object> m_Assets = new List<Object>();
        readonly List<string> m_Names = new List<string>();
        static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();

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

        /// <summary>
        /// Unlike Unity, this reads only the text format described above, never a real bundle file.
        /// The loop runs one step past the last line and treats it as blank, so a trailing text
        /// block is still stored. Error messages add one to the zero-based index so that they give
        /// one-based file line numbers. On any parse error the holder and everything built so far
        /// are destroyed.
        /// </summary>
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
        public Object LoadAsset(string name, Type type) { int i = IndexOf(name, type); return i >= 0 ? m_Assets[i] : null; }
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public string[] GetAllAssetNames() => m_Names.ToArray();
        public bool Contains(string name) => IndexOf(name, typeof(Object)) >= 0;
        /// <summary>
        /// unloadAllLoadedObjects is ignored and the holder with its prefabs is kept; Unity
        /// destroys the loaded assets when it is true.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { s_loaded.Remove(this); }
    }
}
