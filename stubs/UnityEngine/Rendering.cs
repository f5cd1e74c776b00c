// Stand-in for the Unity engine: meshes, renderers, materials, cameras and the record of what each
// camera drew. There is no GPU: a camera "renders" by keeping the instanced draws submitted for it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        int[] _triangles = new int[0];
        public Bounds bounds { get; set; }
        public bool isReadable { get; set; } = true;
        /// <summary>
        /// Always 1 and read-only here, unlike Unity, where subMeshCount can be set and follows the
        /// mesh's submeshes.
        /// </summary>
        public int subMeshCount { get { return 1; } }

        public Vector3[] vertices { get { return (Vector3[])_vertices.Clone(); } set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get { return (Vector3[])_normals.Clone(); } set { _normals = (Vector3[])value.Clone(); } }
        public int[] triangles { get { return (int[])_triangles.Clone(); } set { _triangles = (int[])value.Clone(); RecalculateBounds(); } }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int t = 0; t + 2 < _triangles.Length; t += 3)
            {
                var a = _vertices[_triangles[t]];
                var face = Vector3.Cross(_vertices[_triangles[t + 1]] - a, _vertices[_triangles[t + 2]] - a);
                for (int k = 0; k < 3; k++) n[_triangles[t + k]] += face;
            }
            _normals = n.Select(v => v.normalized).ToArray();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the shared mesh itself, unlike Unity, whose mesh getter makes and assigns a copy
        /// on first access, so edits made through mesh here reach every user of the shared mesh.
        /// </summary>
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; }
            set { sharedMaterials = new[] { value }; }
        }
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public int rendererPriority { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

        /// <summary>World bounds: the mesh's bounds through this transform.</summary>
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var local = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds();
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var e = local.extents;
                    b.Encapsulate(m.MultiplyPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class BoxCollider : Component
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        LOD[] _lods = new LOD[0];
        public float size { get; set; } = 1;
        public int lodCount { get { return _lods.Length; } }
        public LOD[] GetLODs() { return (LOD[])_lods.Clone(); }
        public void SetLODs(LOD[] lods) { _lods = (LOD[])lods.Clone(); }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out var id)) _ids[name] = id = _ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// True only once a value was set under this name, unlike Unity, where it tells whether the
        /// shader declares the property.
        /// </summary>
        public bool HasProperty(string name) { return _values.ContainsKey(Shader.PropertyToID(name)); }
        public void SetTexture(string name, Texture value) { _values[Shader.PropertyToID(name)] = value; }
        public Texture GetTexture(string name) { return _values.TryGetValue(Shader.PropertyToID(name), out var v) ? v as Texture : null; }
        public void SetTextureScale(string name, Vector2 value) { _values[Shader.PropertyToID(name + "_ST")] = value; }
        public void SetFloat(string name, float value) { _values[Shader.PropertyToID(name)] = value; }
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        public bool isEmpty { get { return _values.Count == 0; } }
        public void Clear() { _values.Clear(); }
        public bool HasProperty(string name) { return _values.ContainsKey(Shader.PropertyToID(name)); }
        public void SetInt(string name, int value) { SetInt(Shader.PropertyToID(name), value); }
        public void SetInt(int id, int value) { _values[id] = (float)value; }
        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int id, float value) { _values[id] = value; }
        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int id, Vector4 value) { _values[id] = value; }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int id, Texture value) { _values[id] = value; }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int id) { return _values.TryGetValue(id, out var v) && v is float f ? f : 0; }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int id) { return _values.TryGetValue(id, out var v) && v is Vector4 f ? f : Vector4.zero; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int id) { return _values.TryGetValue(id, out var v) ? v as Texture : null; }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, RFloat }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public bool IsCreated { get; private set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // The depth, format and readWrite arguments are ignored and Create only sets
            // IsCreated, while Unity allocates the texture with those settings.
            this.width = width; this.height = height;
        }
        public bool Create() { return IsCreated = true; }
        public void Release() { IsCreated = false; }
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static float shadowDistance { get; set; } = 150f;
        public static float terrainTreeDistance { get; set; } = 5000f;
        public static float terrainDetailDistance { get; set; } = 80f;
    }

    public static class GL
    {
        public static bool invertCulling { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed to Null, unlike Unity, which reports the graphics API in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType { get { return GraphicsDeviceType.Null; } }
    }

    public struct RenderParams
    {
        public Material material;
        public Camera camera;
        public int layer;
        public uint renderingLayerMask;
        public int rendererPriority;
        public Bounds worldBounds;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public LightProbeUsage lightProbeUsage;
        public ReflectionProbeUsage reflectionProbeUsage;
        public MotionVectorGenerationMode motionVectorMode;
        public MaterialPropertyBlock matProps;
        public RenderParams(Material mat) : this() { material = mat; }
    }

    /// <summary>Stand-in only: one instanced draw as a camera received it.</summary>
    public class RenderedDraw
    {
        public Mesh mesh;
        public int submeshIndex;
        public Material material;
        public Matrix4x4[] matrices;
        public ShadowCastingMode shadowCastingMode;
        public bool invertCulling;
        public RenderParams renderParams;
    }

    public static class Graphics
    {
        internal static readonly List<RenderedDraw> queued = new List<RenderedDraw>();

        public static void RenderMeshInstanced(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4[] instanceData, int instanceCount = -1, int startInstance = 0)
        {
            // Nothing is drawn: the chosen matrices are copied into queued, and a camera picks
            // them up only when its Render runs, while Unity renders them in the current frame.
            int count = instanceCount < 0 ? instanceData.Length - startInstance : instanceCount;
            queued.Add(new RenderedDraw
            {
                mesh = mesh, submeshIndex = submeshIndex, material = rparams.material,
                matrices = instanceData.Skip(startInstance).Take(count).ToArray(),
                shadowCastingMode = rparams.shadowCastingMode, renderParams = rparams
            });
        }
        public static void RenderMeshInstanced(in RenderParams rparams, Mesh mesh, int submeshIndex, List<Matrix4x4> instanceData, int instanceCount = -1, int startInstance = 0)
        {
            RenderMeshInstanced(rparams, mesh, submeshIndex, instanceData.ToArray(), instanceCount, startInstance);
        }

        /// <summary>No GPU here: the target keeps what it holds.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        /// <summary>Stand-in only: the instanced draws this camera received in its last render.</summary>
        public List<RenderedDraw> rendered { get; } = new List<RenderedDraw>();

        public Matrix4x4 projectionMatrix { get { return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); } }
        /// <summary>Camera space looks down -z.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get { return Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse; }
        }

        internal void Render()
        {
            rendered.Clear();
            onPreRender?.Invoke(this);
            foreach (var d in Graphics.queued.Where(q => q.renderParams.camera == null || q.renderParams.camera == this))
                rendered.Add(new RenderedDraw
                {
                    mesh = d.mesh, submeshIndex = d.submeshIndex, material = d.material, matrices = d.matrices,
                    shadowCastingMode = d.shadowCastingMode, renderParams = d.renderParams, invertCulling = GL.invertCulling
                });
            onPostRender?.Invoke(this);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum GraphicsDeviceType { Null = 4, OpenGLES3 = 11, Vulkan = 21 }

    public class VolumeComponent : ScriptableObject { }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public T Add<T>() where T : VolumeComponent
        {
            // A second component of the same type is added without complaint, unlike Unity, which
            // throws when the profile already holds that type.
            var c = CreateInstance<T>();
            components.Add(c);
            return c;
        }
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public VolumeProfile profile;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDShadowSettings : VolumeComponent { }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
}
