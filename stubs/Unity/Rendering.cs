// Stand-in for Unity's scene rendering: cameras (projection and view matrices and point mapping
// computed for real), renderers, lights, LOD groups, reflection probes, command buffers, Graphics,
// RenderSettings and QualitySettings. Nothing is drawn: a camera render, a draw call or a command
// buffer changes no pixel; Graphics.Blit and CopyTexture copy pixels between textures.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Holds rendering settings as plain properties with Unity's default values, derives camera
    /// matrices from the camera's transform and fields, and takes renderer world bounds from the
    /// local mesh bounds.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;

        Matrix4x4? _projection;
        float? _aspect;
        readonly Dictionary<CameraEvent, List<CommandBuffer>> _buffers = new();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        /// <summary>
        /// The player-settings path always resolves to Forward in this stub, whereas Unity reports
        /// the path chosen in the player settings.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// Uses the whole target or screen size. Unity's pixelWidth and pixelHeight also scale by
        /// the camera's viewport rect, which this stub does not model.
        /// </summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => _aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => _aspect = value; }

        public Matrix4x4 projectionMatrix
        {
            get => _projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => _projection = value;
        }
        /// <summary>
        /// This is read-only here and always equals projectionMatrix. In Unity it can be set apart
        /// from the jittered projection.
        /// </summary>
        public Matrix4x4 nonJitteredProjectionMatrix => projectionMatrix;
        public void ResetProjectionMatrix() => _projection = null;
        /// <summary>World to camera space: the camera looks down its -Z axis, scale ignored.</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w == 0f ? 1e-5f : clip.w;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -view.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        /// <summary>The ray from the near plane through a viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            Matrix4x4 toWorld = (projectionMatrix * worldToCameraMatrix).inverse;
            Vector3 near = toWorld.MultiplyPoint(new Vector3(position.x * 2f - 1f, position.y * 2f - 1f, -1f));
            Vector3 far = toWorld.MultiplyPoint(new Vector3(position.x * 2f - 1f, position.y * 2f - 1f, 1f));
            return new Ray(near, far - near);
        }

        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        /// <summary>Copies the other camera's settings, transform and layer (not its command buffers).</summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            depthTextureMode = other.depthTextureMode; renderingPath = other.renderingPath; allowHDR = other.allowHDR;
            allowMSAA = other.allowMSAA; useOcclusionCulling = other.useOcclusionCulling; targetTexture = other.targetTexture;
            _projection = other._projection; _aspect = other._aspect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        /// <summary>Raises the render callbacks and messages; draws nothing.</summary>
        public void Render()
        {
            onPreCull?.Invoke(this);
            EngineLoop.Send(this, "OnPreCull");
            onPreRender?.Invoke(this);
            EngineLoop.Send(this, "OnPreRender");
            EngineLoop.Send(this, "OnPostRender");
            onPostRender?.Invoke(this);
        }
        /// <summary>
        /// Ignores the shader and the replacement tag and only raises the same callbacks as Render.
        /// Unity draws with the replacement shader.
        /// </summary>
        public void RenderWithShader(Shader shader, string replacementTag) => Render();

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!_buffers.TryGetValue(evt, out var list)) _buffers[evt] = list = new();
            list.Add(buffer);
        }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (_buffers.TryGetValue(evt, out var list)) list.RemoveAll(b => b == buffer); }
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => _buffers.TryGetValue(evt, out var list) ? list.ToArray() : Array.Empty<CommandBuffer>();
    }

    public static partial class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
    }

    public class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// Always false here. In Unity it is true for renderers merged into a static batch.
        /// </summary>
        public bool isPartOfStaticBatch => false;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set { if (_materials.Length == 0) _materials = new Material[1]; else _materials = (Material[])_materials.Clone(); _materials[0] = value; } }

        /// <summary>Mesh bounds in local space; the world bounds are these carried through the transform.</summary>
        internal virtual Bounds? LocalMeshBounds => null;
        public Bounds bounds => LocalMeshBounds is Bounds b ? TransformBounds(localToWorldMatrix, b) : new Bounds(transform.position, Vector3.zero);

        internal static Bounds TransformBounds(Matrix4x4 m, Bounds b)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            Vector3 x = m.MultiplyVector(new Vector3(e.x, 0f, 0f)), y = m.MultiplyVector(new Vector3(0f, e.y, 0f)), z = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            Vector3 reach = new(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            return new Bounds(c, reach * 2f);
        }

        /// <summary>Property blocks by material index; -1 holds the renderer-wide one. Copied on write, as a cloned renderer shares it.</summary>
        Dictionary<int, MaterialPropertyBlock> _blocks = new();
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            _blocks = new(_blocks);
            if (properties == null || properties.isEmpty) _blocks.Remove(materialIndex);
            else { MaterialPropertyBlock copy = new(); copy.CopyFrom(properties); _blocks[materialIndex] = copy; }
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetPropertyBlock(dest, -1);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.Clear();
            if (_blocks.TryGetValue(materialIndex, out MaterialPropertyBlock block)) dest.CopyFrom(block);
        }
        /// <summary>No reflection probes are placed in the stand-in scene: the list comes back empty.</summary>
        public void GetClosestReflectionProbes(List<ReflectionProbeBlendInfo> result) => result.Clear();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns and sets the shared mesh itself. Unity's mesh getter gives this filter its own
        /// copy of the mesh on first access and leaves the shared one untouched.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? LocalMeshBounds => GetComponent<MeshFilter>()?.sharedMesh is Mesh m && m ? m.bounds : null;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds? LocalMeshBounds => sharedMesh != null ? sharedMesh.bounds : null;
        /// <summary>Bakes the rest pose: the shared mesh's data copied into the given mesh.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            // useScale is ignored and no bone or blend-shape deformation is applied. Unity bakes
            // the current skinned pose and applies the transform scale when useScale is true.
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.tangents = sharedMesh.tangents;
            mesh.uv = sharedMesh.uv;
            mesh.colors = sharedMesh.colors;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
            mesh.RecalculateBounds();
        }
    }

    public sealed class Light : Behaviour
    {
        readonly Dictionary<LightEvent, List<CommandBuffer>> _buffers = new();

        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public bool useColorTemperature { get; set; }
        public float colorTemperature { get; set; } = 6570f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public int shadowCustomResolution { get; set; } = -1;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }

        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer)
        {
            if (!_buffers.TryGetValue(evt, out var list)) _buffers[evt] = list = new();
            list.Add(buffer);
        }
        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) { if (_buffers.TryGetValue(evt, out var list)) list.RemoveAll(b => b == buffer); }
        public CommandBuffer[] GetCommandBuffers(LightEvent evt) => _buffers.TryGetValue(evt, out var list) ? list.ToArray() : Array.Empty<CommandBuffer>();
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
        LOD[] _lods = Array.Empty<LOD>();
        /// <summary>
        /// Nothing in this stub fills _lods, so the result is always an empty array, unlike Unity,
        /// which returns the levels set on the group.
        /// </summary>
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
    }

    public sealed class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        public float intensity { get; set; } = 1f;
        public int resolution { get; set; } = 128;
        public bool hdr { get; set; } = true;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
    }

    public struct ReflectionProbeBlendInfo
    {
        public ReflectionProbe probe;
        public float weight;
    }

    public struct RenderParams
    {
        public RenderParams(Material mat) { material = mat; }
        public Material material { get; set; }
        public int layer { get; set; }
        public Bounds worldBounds { get; set; }
        public Camera camera { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Texture.Blit(source, dest);
        /// <summary>Copies with the given uv scale and offset (e.g. (1,-1),(0,1) flips vertically).</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (source == null || dest == null) return;
            Color[] from = source.ReadColors(0, 0), to = new Color[dest.width * dest.height];
            int w = dest.width, h = dest.height, sw = source.width, sh = source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w * scale.x + offset.x, v = (y + 0.5f) / h * scale.y + offset.y;
                    to[y * w + x] = from[Mathf.Clamp((int)(v * sh), 0, sh - 1) * sw + Mathf.Clamp((int)(u * sw), 0, sw - 1)];
                }
            dest.WriteColors(0, 0, to);
            dest.IncrementUpdateCount();
        }

        public static void CopyTexture(Texture src, Texture dst) => Texture.Copy(src, dst);
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            dst.WriteColors(dstElement, dstMip, src.ReadColors(srcElement, srcMip));
            dst.IncrementUpdateCount();
        }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            Color[] from = src.ReadColors(srcElement, srcMip), to = dst.ReadColors(dstElement, dstMip);
            int sw = Math.Max(1, src.width >> srcMip), dw = Math.Max(1, dst.width >> dstMip);
            for (int y = 0; y < srcHeight; y++)
                Array.Copy(from, (srcY + y) * sw + srcX, to, (dstY + y) * dw + dstX, srcWidth);
            dst.WriteColors(dstElement, dstMip, to);
            dst.IncrementUpdateCount();
        }

        public static void SetRenderTarget(RenderTexture rt, int mipLevel, CubemapFace face)
        {
            // mipLevel is ignored here, whereas Unity binds the given mip level of the target.
            RenderTexture.active = rt;
            RenderTexture.ActiveSlice = Math.Max(0, (int)face);
        }
        /// <summary>
        /// Runs none of the buffer's commands, unlike Unity, which executes them immediately.
        /// </summary>
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true,
            int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new(0.5f, 0.5f, 0.5f, 1f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Color ambientSkyColor { get; set; } = new(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static Texture customReflectionTexture { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
        public static int globalTextureMipmapLimit { get; set; }
        public static float lodBias { get; set; } = 1f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum ReflectionProbeMode { Baked, Realtime, Custom }
    public enum DefaultReflectionMode { Skybox, Custom }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum LightEvent { BeforeShadowMap, AfterShadowMap, BeforeScreenspaceMask, AfterScreenspaceMask, BeforeShadowMapPass, AfterShadowMapPass }
    public enum CameraEvent
    {
        BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer,
        BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque,
        BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha,
        BeforeImageEffects, AfterImageEffects, AfterEverything, BeforeReflections, AfterReflections, BeforeHaloAndLensFlares, AfterHaloAndLensFlares,
    }
    public enum BuiltinRenderTextureType
    {
        PropertyName = -4, BufferPtr = -3, RenderTexture = -2, BindableTexture = -1, None = 0, CurrentActive = 1, CameraTarget = 2,
        Depth = 3, DepthNormals = 4, ResolvedDepth = 5, PrepassNormalsSpec = 7, PrepassLight = 8, PrepassLightSpec = 9,
        GBuffer0 = 10, GBuffer1 = 11, GBuffer2 = 12, GBuffer3 = 13, Reflections = 14, MotionVectors = 15,
    }
    public enum RenderBufferLoadAction { Load = 0, Clear = 1, DontCare = 2 }
    public enum RenderBufferStoreAction { Store = 0, Resolve = 1, StoreAndResolve = 2, DontCare = 3 }

    /// <summary>Names a render target: a built-in one, a temporary one by property id, or a texture.</summary>
    public readonly struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        internal readonly BuiltinRenderTextureType Type;
        internal readonly int NameID;
        internal readonly Texture Texture;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { Type = type; NameID = -1; Texture = null; }
        public RenderTargetIdentifier(int nameID) { Type = BuiltinRenderTextureType.PropertyName; NameID = nameID; Texture = null; }
        public RenderTargetIdentifier(string name) : this(Shader.PropertyToID(name)) { }
        public RenderTargetIdentifier(Texture tex) { Type = BuiltinRenderTextureType.RenderTexture; NameID = -1; Texture = tex; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new(nameID);
        public static implicit operator RenderTargetIdentifier(string name) => new(name);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new(tex);
        public static bool operator ==(RenderTargetIdentifier a, RenderTargetIdentifier b) => a.Equals(b);
        public static bool operator !=(RenderTargetIdentifier a, RenderTargetIdentifier b) => !a.Equals(b);
        public bool Equals(RenderTargetIdentifier o) => Type == o.Type && NameID == o.NameID && ReferenceEquals(Texture, o.Texture);
        public override bool Equals(object o) => o is RenderTargetIdentifier r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(Type, NameID, Texture);
        public override string ToString() => $"Type {Type} NameID {NameID}";
    }

    /// <summary>A list of rendering commands. The stand-in keeps only the buffer's name and draws nothing.</summary>
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        public void Clear() { }
        public void Release() { }
        public void Dispose() { }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) { }
        public void CopyTexture(RenderTargetIdentifier src, RenderTargetIdentifier dst) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer = 0, FilterMode filter = FilterMode.Point,
            RenderTextureFormat format = RenderTextureFormat.Default) { }
        public void ReleaseTemporaryRT(int nameID) { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) { }
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) { }
        public void SetRenderTarget(RenderTargetIdentifier rt, RenderBufferLoadAction loadAction, RenderBufferStoreAction storeAction) { }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderBufferLoadAction colorLoadAction, RenderBufferStoreAction colorStoreAction,
            RenderTargetIdentifier depth, RenderBufferLoadAction depthLoadAction, RenderBufferStoreAction depthStoreAction) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) { }
        public void SetGlobalFloat(int nameID, float value) { }
        public void SetGlobalFloat(string name, float value) { }
        public void SetGlobalVector(int nameID, Vector4 value) { }
        public void SetGlobalVector(string name, Vector4 value) { }
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) { }
        public void EnableShaderKeyword(string keyword) { }
        public void DisableShaderKeyword(string keyword) { }
    }
}
