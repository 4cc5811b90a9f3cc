/*
 * Holds the shared tables and helper types that a frozen portal scene uses to redraw itself, test
 * what is visible and animate weather. DistanceCamera renders up to six DistanceViews at a time
 * into one distance atlas, drawing BlockerDraws geometry, and reads the results back to CPU
 * arrays. CaptureWeather runs once per snapshot and records a grid of roof heights around Position
 * by raycasting down. After that, UpdateMovingWeather periodically decides whether live
 * precipitation is suppressed, uploads that grid through EnsureWeatherRoof, and refreshes the
 * weather type. BindWeather then pushes all of these values into a material property block.
 * ProbeCropRadius must run before the scene is prepared for rendering.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PortalPreview;

internal sealed partial class PortalSnapshot : IDisposable
{
    private static readonly int BackdropFogId = Shader.PropertyToID("_PortalBackdropFog");
    private static readonly int BackdropFogColorId = Shader.PropertyToID("_PortalBackdropFogColor");
    private static readonly int BackdropFogFlatId = Shader.PropertyToID("_PortalBackdropFogFlat");
    private static readonly RaycastHit[] CoverHits = new RaycastHit[16];
    internal static float ProbeLodDistance = float.PositiveInfinity;
    internal static int MaxShadowCascades = 2;
    /// <summary>
    /// Global shader vectors grouped by name; SavedVectors below has one slot per entry.
    /// </summary>
    private static readonly string[] VectorNames =
    {
        "_Time", "_SinTime", "_CosTime", "unity_DeltaTime",
        "_GlobalWind1", "_GlobalWind2", "_GlobalWindForce",
        "_PlayerPosition", "_PlayerOldPosition", "_NetRefPos"
    };

    /// <summary>
    /// The stages at which DistanceCamera attaches the scene's _freeze buffer, so that buffer runs
    /// before depth, G-buffer, lighting, forward opaque, skybox and forward alpha work.
    /// </summary>
    private static readonly CameraEvent[] Events =
    {
        CameraEvent.BeforeDepthTexture, CameraEvent.BeforeGBuffer, CameraEvent.BeforeLighting,
        CameraEvent.BeforeForwardOpaque, CameraEvent.BeforeSkybox, CameraEvent.BeforeForwardAlpha
    };
    private static readonly int CameraPositionId = Shader.PropertyToID("_PortalCameraPosition");

    /// <summary>
    /// Harmony field accessors that read the private m_heldReferences lists of a ZNetView and of a
    /// ReferenceHolder without per-call reflection.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNetView, List<SoftReferenceableAssets.IReferenceCounted>>
        ViewReferences = AccessTools.FieldRefAccess<ZNetView, List<SoftReferenceableAssets.IReferenceCounted>>("m_heldReferences");

    private static readonly AccessTools.FieldRef<SoftReferenceableAssets.ReferenceHolder,
            List<SoftReferenceableAssets.IReferenceCounted>> HolderReferences =
        AccessTools.FieldRefAccess<SoftReferenceableAssets.ReferenceHolder,
            List<SoftReferenceableAssets.IReferenceCounted>>("m_heldReferences");
    private static readonly HashSet<TextureFormat> UncopiedFormats = new HashSet<TextureFormat>();
    /// <summary>
    /// Index i here belongs to VectorNames[i], so both arrays must keep the same length and order.
    /// </summary>
    private static readonly Vector4[] SavedVectors = new Vector4[VectorNames.Length];
    private static readonly Plane[] FrustumPlanes = new Plane[6];
    private static readonly PortalEnvironment LiveEnvironment = new PortalEnvironment();
    private static Light[] _liveLights = Array.Empty<Light>();
    private static int[] _liveMasks = Array.Empty<int>();
    private static Light[] _relevantLights = Array.Empty<Light>();
    private static float _relevantUntil = -1f;
    private static readonly HashSet<PortalSnapshot> RelevantFor = new HashSet<PortalSnapshot>();
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly MaterialPropertyBlock EmptyProperties = new MaterialPropertyBlock();
    internal static bool KeepPointShadows = true;
    private static int _shadowLayer = -1;
    private static readonly int SkyAlphaTextureId = Shader.PropertyToID("_SkyAlphaTexture");
    private static readonly int SkyAlphaPositionId = Shader.PropertyToID("_SkyAlphaPosition");
    internal static int VisibilityGrid = 4;

    /// <summary>
    /// Multiplying in double before dividing keeps fractions: with a Frequency of 10,000,000,
    /// 25,000 ticks gives 2.5 ms.
    /// </summary>
    internal static double Milliseconds(long ticks)
    {
        return ticks * 1000d / Stopwatch.Frequency;
    }

    /// <summary>
    /// One mesh submesh and material drawn once per matrix; ReceiveShadows is on unless a creator
    /// clears it.
    /// </summary>
    private sealed class InstanceBatch
    {
        public Matrix4x4[] Matrices;
        public Mesh Mesh;
        public Material Material;
        public ShadowCastingMode Shadows;
        public int Submesh;
        public bool ReceiveShadows = true;
    }

    /// <summary>
    /// A single draw with its own property block. MeasureVisibleExtent skips Backdrop and
    /// Precipitation draws and reads WorldBounds.
    /// </summary>
    private sealed class DirectDraw
    {
        public Mesh Mesh;
        public Material Material;
        public Matrix4x4 Matrix;
        public MaterialPropertyBlock Properties;
        public ShadowCastingMode Shadows;
        public bool ReceiveShadows;
        public int Submesh;
        public bool Backdrop;
        public bool Precipitation;
        public Bounds WorldBounds;
    }

    /// <summary>
    /// Groups draws by object identity: two different meshes or materials never share a key, even
    /// when their contents or names match.
    /// </summary>
    private struct DrawBatchKey : IEquatable<DrawBatchKey>
    {
        public Mesh Mesh;
        public Material Material;
        public ShadowCastingMode Shadows;
        public bool ReceiveShadows;
        public int Submesh;

        public bool Equals(DrawBatchKey other)
        {
            return ReferenceEquals(Mesh, other.Mesh) &&
                   ReferenceEquals(Material, other.Material) &&
                   Shadows == other.Shadows && ReceiveShadows == other.ReceiveShadows &&
                   Submesh == other.Submesh;
        }

        public override bool Equals(object value)
        {
            return value is DrawBatchKey && Equals((DrawBatchKey)value);
        }

        public override int GetHashCode()
        {
            // RuntimeHelpers.GetHashCode hashes by identity, which keeps it consistent with the
            // ReferenceEquals test in Equals and bypasses any hash override on Unity objects; 397
            // spreads the fields before each XOR.
            return (((((RuntimeHelpers.GetHashCode(Mesh) * 397) ^
                       RuntimeHelpers.GetHashCode(Material)) * 397) ^
                     (int)Shadows) * 397 ^ (ReceiveShadows ? 1 : 0)) * 397 ^ Submesh;
        }
    }

    /// <summary>
    /// Per-renderer copy of transform, mesh, materials, shadow flags and property blocks.
    /// </summary>
    private sealed class StoredRendererData
    {
        public string Name;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
        public Mesh Mesh;
        public Material[] Materials;
        public ShadowCastingMode Shadows;
        public bool ReceiveShadows;
        public MaterialPropertyBlock Global;
        public MaterialPropertyBlock[] PerMaterial;
        public bool Backdrop;
    }

    private sealed class KeptShadow
    {
        internal Light Light;
        internal RenderTexture Map;
        internal CommandBuffer Keep, GiveBack;
        internal bool Kept, Tried;
    }

    private sealed class VisibilityItem
    {
        public MeshRenderer Renderer;
        public Mesh Mesh;
        public Material[] Materials;
        public MaterialPropertyBlock Global;
        public MaterialPropertyBlock[] PerMaterial;
        public Matrix4x4 Matrix;
        public Bounds Bounds;
        public bool Visible, Blocker;
    }

    /// <summary>
    /// Builds the union of the bounds passed to Include.
    /// </summary>
    private sealed class ShadowReceivers
    {
        public Bounds All;
        public bool Any;

        public void Include(Bounds bounds)
        {
            // The first box replaces the default instead of being merged into it, so the union
            // never stretches to the origin of an empty Bounds.
            if (!Any) { All = bounds; Any = true; }
            else All.Encapsulate(bounds);
        }
    }

    /// <summary>
    /// Immutable pose and projection for one distance render; Fov is in degrees because Render
    /// converts it with Deg2Rad.
    /// </summary>
    private sealed class DistanceView
    {
        public readonly Vector3 Position;
        public readonly Quaternion Rotation;
        public readonly float Fov, Near, Far;

        public DistanceView(Vector3 position, Quaternion rotation, float fov, float near, float far)
        {
            Position = position; Rotation = rotation; Fov = fov; Near = near; Far = far;
        }
    }

    /// <summary>
    /// Owns a hidden, disabled camera that sees only the scene's layer and turns its depth into
    /// distances. Each view is copied into one slot of a six-slot atlas so that a single readback
    /// serves six views.
    /// </summary>
    private sealed class DistanceCamera : IDisposable
    {
        private readonly PortalSnapshot _scene;
        private readonly int _size;
        private readonly RenderTexture _color, _distance, _atlas;
        private readonly GameObject _object;
        private readonly Camera _camera;
        private readonly Material _depth;
        private readonly CommandBuffer _toDistance;
        private readonly Texture2D _cpu;
        private readonly bool _lightsMasked;
        public long SubmitTicks, RenderTicks, ReadTicks;
        public long SetupTicks;
        public int Size { get { return _size; } }

        public DistanceCamera(PortalSnapshot scene, int size)
        {
            _scene = scene;
            _size = size;
            // If any creation step throws, Dispose releases whatever already exists, since every
            // release there is null-checked, and the error is rethrown.
            try
            {
                _color = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32)
                    {hideFlags = HideFlags.HideAndDontSave};
                _distance = new RenderTexture(size, size, 0, RenderTextureFormat.RFloat)
                    {hideFlags = HideFlags.HideAndDontSave};
                // Six square slots side by side: slot n starts at x = n * size.
                _atlas = new RenderTexture(size * 6, size, 0, RenderTextureFormat.RFloat)
                    {hideFlags = HideFlags.HideAndDontSave};
                _color.Create();
                _distance.Create();
                _atlas.Create();
                _object = new GameObject("Frozen portal visibility camera")
                    {hideFlags = HideFlags.HideAndDontSave};
                _camera = _object.AddComponent<Camera>();
                // Disabled so it draws only when Render calls Camera.Render explicitly.
                _camera.enabled = false;
                _camera.targetTexture = _color;
                _camera.clearFlags = CameraClearFlags.SolidColor;
                _camera.backgroundColor = Color.black;
                _camera.allowHDR = false;
                _camera.allowMSAA = false;
                _camera.useOcclusionCulling = false;
                _camera.renderingPath = RenderingPath.DeferredShading;
                _camera.depthTextureMode = DepthTextureMode.Depth;
                _camera.aspect = 1f;
                _camera.cullingMask = 1 << scene._layer;
                _depth = new Material(PortalShaders.DepthToDistance)
                    {hideFlags = HideFlags.HideAndDontSave};
                _toDistance = new CommandBuffer {name = "Frozen portal visibility distance"};
                // Attached at AfterEverything so the depth-to-distance blit reads the finished
                // depth of this view.
                _toDistance.Blit(BuiltinRenderTextureType.CameraTarget, _distance, _depth);
                _camera.AddCommandBuffer(CameraEvent.AfterEverything, _toDistance);
                foreach (CameraEvent point in Events)
                    _camera.AddCommandBuffer(point, scene._freeze);
                // Without async readback support, Render falls back to ReadPixels into this CPU
                // texture.
                if (!SystemInfo.supportsAsyncGPUReadback)
                    _cpu = new Texture2D(size * 6, size, TextureFormat.RFloat, false)
                        {hideFlags = HideFlags.HideAndDontSave};
                // _lightsMasked records whether this camera changed the live lights, so Dispose
                // restores them only in that case.
                if (!_sharedLightExclusion)
                {
                    ExcludeLayerFromLiveLights(scene._layer);
                    _lightsMasked = true;
                }
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Cumulative tick counters converted to milliseconds; they are never reset here.
        /// </summary>
        public string Timings
        {
            get
            {
                double ms = 1000d / Stopwatch.Frequency;
                return string.Format("submit {0:F0}, render {1:F0}, readback {2:F0}, ",
                        SubmitTicks * ms, RenderTicks * ms, ReadTicks * ms) +
                    string.Format("test setup {0:F0} ms", SetupTicks * ms);
            }
        }

        /// <summary>
        /// Returns one array per view, in the same order; null views keep a null entry. Views are
        /// processed in groups of six, so 8 views give one group of 6 and one of 2, and view 7
        /// lands in slot 1 of the second atlas.
        /// </summary>
        public float[][] Render(IList<DistanceView> views, BlockerDraws blockers)
        {
            int size = _size;
            float[][] result = new float[views.Count][];
            for (int start = 0; start < views.Count; start += 6)
            {
                int count = Math.Min(6, views.Count - start);
                bool any = false;
                for (int used = 0; used < count; used++)
                {
                    DistanceView view = views[start + used];
                    if (view == null) continue;
                    any = true;
                    _camera.transform.SetPositionAndRotation(view.Position, view.Rotation);
                    _camera.fieldOfView = view.Fov;
                    _camera.farClipPlane = view.Far;
                    _camera.nearClipPlane = view.Near;
                    _camera.farClipPlane = view.Far;
                    // dy is the tangent of half the field of view, and with aspect 1 the
                    // horizontal extent is the same: fov 90 gives dy = 1 and frustum (-1, 1, -1,
                    // 1).
                    float dy = Mathf.Tan(view.Fov * 0.5f * Mathf.Deg2Rad);
                    _depth.SetVector("_PortalFrustum", new Vector4(-dy, dy, -dy, dy));
                    long stage = Stopwatch.GetTimestamp();
                    _scene.SubmitBlockers(_camera, blockers);
                    SubmitTicks += Stopwatch.GetTimestamp() - stage;
                    stage = Stopwatch.GetTimestamp();
                    _camera.Render();
                    // Copies this view's distances into slot used, at x offset used * size.
                    Graphics.CopyTexture(_distance, 0, 0, 0, 0, size, size, _atlas, 0, 0, used * size, 0);
                    RenderTicks += Stopwatch.GetTimestamp() - stage;
                }
                // A group made only of null views skips the readback entirely.
                if (!any) continue;
                long read = Stopwatch.GetTimestamp();
                float[] atlas;
                if (_cpu == null)
                {
                    var request = AsyncGPUReadback.Request(_atlas, 0);
                    // Blocks until the GPU copy finishes; a failed request throws instead of
                    // returning partial data.
                    request.WaitForCompletion();
                    if (request.hasError)
                        throw new InvalidOperationException("Visibility distances could not be read back.");
                    atlas = request.GetData<float>(0).ToArray();
                }
                else
                {
                    // ReadPixels reads from the active render texture, so the atlas is made active
                    // briefly and the previous target is restored.
                    RenderTexture active = RenderTexture.active;
                    RenderTexture.active = _atlas;
                    _cpu.ReadPixels(new Rect(0, 0, size * 6, size), 0, 0, false);
                    RenderTexture.active = active;
                    atlas = _cpu.GetRawTextureData<float>().ToArray();
                }
                for (int used = 0; used < count; used++)
                {
                    if (views[start + used] == null) continue;
                    float[] one = result[start + used] = new float[size * size];
                    for (int y = 0; y < size; y++)
                        Array.Copy(atlas, y * size * 6 + used * size, one, y * size, size);
                }
                ReadTicks += Stopwatch.GetTimestamp() - read;
            }
            return result;
        }

        /// <summary>
        /// Every step is null-checked, so this also cleans up after a constructor that failed
        /// halfway.
        /// </summary>
        public void Dispose()
        {
            if (_lightsMasked) RestoreLiveLights(_scene._layer);
            _toDistance?.Release();
            if (_depth != null) Object.Destroy(_depth);
            if (_object != null) Object.Destroy(_object);
            foreach (RenderTexture texture in new[] {_color, _distance, _atlas})
                if (texture != null) { texture.Release(); Object.Destroy(texture); }
            if (_cpu != null) Object.Destroy(_cpu);
        }
    }

    /// <summary>
    /// Blocker geometry for distance renders: Groups hold instanced matrices with per-instance
    /// bounds, and Singles hold lone draws. Buffer has 1023 slots, the per-call limit of
    /// Graphics.DrawMeshInstanced.
    /// </summary>
    private sealed class BlockerDraws
    {
        public readonly List<(Mesh, int, Material, Matrix4x4[], Bounds[])> Groups =
            new List<(Mesh, int, Material, Matrix4x4[], Bounds[])>();
        public readonly List<(Mesh, int, Material, MaterialPropertyBlock, Matrix4x4, Bounds)> Singles =
            new List<(Mesh, int, Material, MaterialPropertyBlock, Matrix4x4, Bounds)>();
        public readonly Matrix4x4[] Buffer = new Matrix4x4[1023];
        public readonly Plane[] Frustum = new Plane[6];
        public readonly List<Material> Instanced = new List<Material>();
        /// <summary>
        /// Turns instancing off again on every material listed in Instanced and empties the list.
        /// </summary>
        public void Restore()
        {
            foreach (Material material in Instanced)
                if (material != null) material.enableInstancing = false;
            Instanced.Clear();
        }
    }

    internal bool HasWeatherData { get; private set; }
    internal PortalPrecipitation CapturedPrecipitation { get; private set; }
    internal bool SuppressPrecipitation { get; private set; }

    /// <summary>
    /// Precipitation meshes are recognised only by this name prefix.
    /// </summary>
    private static bool IsPrecipitationMesh(Mesh mesh)
    {
        return mesh != null &&
               mesh.name.StartsWith("Frozen portal precipitation: ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Snow wins at once; otherwise the last non-None classification seen is kept. Rain then snow
    /// gives Snow, and two different non-snow kinds give the second. A null environment or null
    /// list gives None.
    /// </summary>
    internal static PortalPrecipitation Precipitation(EnvSetup environment)
    {
        PortalPrecipitation found = PortalPrecipitation.None;
        if (environment?.m_psystems == null) return found;
        foreach (GameObject gameObject in environment.m_psystems)
        {
            if (gameObject == null) continue;
            PortalPrecipitation one = PortalWeatherPolicy.Classify(gameObject.name);
            if (one == PortalPrecipitation.Snow) return one;
            if (one != PortalPrecipitation.None) found = one;
        }
        return found;
    }

    /// <summary>
    /// The override, when set, beats the config value, and the interior check applies only when
    /// there is no override. Each grid cell casts one ray from 64 above Position for 192 units,
    /// reaching 128 below it.
    /// </summary>
    private void CaptureWeather()
    {
        bool wanted = MovingWeatherOverride ?? PortalPreviewPlugin.Cfg?.MovingWeather.Value ?? false;
        if (!wanted || !MovingWeatherOverride.HasValue && Character.InInterior(Position)) return;
        HasWeatherData = true;
        CapturedPrecipitation = Precipitation(EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null);
        _weatherRoof = new float[WeatherRoofSize * WeatherRoofSize];
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        RaycastHit[] hits = new RaycastHit[64];
        for (int z = 0; z < WeatherRoofSize; z++)
            for (int x = 0; x < WeatherRoofSize; x++)
            {
                // Maps the cell centre onto -extent to +extent: with size 4, x = 0 gives (0.5 / 4
                // * 2 - 1) = -0.75, so -0.75 * extent.
                Vector3 start = Position + new Vector3(
                    ((x + 0.5f) / WeatherRoofSize * 2f - 1f) * WeatherRoofExtent, 64f,
                    ((z + 0.5f) / WeatherRoofSize * 2f - 1f) * WeatherRoofExtent);
                // With no hit, the roof sits at the bottom of the ray.
                float roof = Position.y - 128f;
                int count = Physics.RaycastNonAlloc(start, Vector3.down, hits, 192f, mask,
                    QueryTriggerInteraction.Ignore);
                // A full hit buffer may have dropped some surfaces, so the cell is treated as
                // roofed up to the ray start.
                if (count == hits.Length) roof = start.y;
                for (int i = 0; i < count; i++)
                    if (hits[i].collider != null && hits[i].collider.GetComponentInParent<TeleportWorld>() == null)
                        roof = Mathf.Max(roof, hits[i].point.y);
                _weatherRoof[z * WeatherRoofSize + x] = roof;
            }
    }

    /// <summary>
    /// Returns false for a missing mesh, no materials, precipitation or backdrop objects, any water
    /// shader, or any material queued after GeometryLast. blocker is set when any material Blocks,
    /// and can be true even when the result is false.
    /// </summary>
    private static bool Decided(MeshRenderer renderer, out Mesh mesh,
        out Material[] materials, out bool blocker)
    {
        mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
        materials = renderer.sharedMaterials;
        blocker = false;
        if (mesh == null || materials.Length == 0 || IsPrecipitationMesh(mesh) ||
            renderer.name.StartsWith("Frozen portal backdrop", StringComparison.Ordinal))
            return false;
        bool water = false, late = false;
        foreach (Material material in materials)
        {
            water |= material != null && material.shader != null &&
                     (IsWaterMask(material.shader) || IsWaterSurface(material.shader));
            blocker |= Blocks(material);
            late |= material != null && material.renderQueue > (int)RenderQueue.GeometryLast;
        }
        return !water && !late;
    }

    internal MeshRenderer[] ProbeRenderers()
    {
        // The true argument includes inactive children.
        return _root.GetComponentsInChildren<MeshRenderer>(true);
    }

    /// <summary>
    /// Must run before preparation. Destroys renderers whose world bounds lie farther than radius
    /// from Position and returns how many were kept; backdrops are neither removed nor counted.
    /// </summary>
    internal int ProbeCropRadius(float radius)
    {
        if (_preparedForRender) throw new InvalidOperationException("Crop before preparing the scene.");
        int left = 0;
        foreach (MeshRenderer renderer in _root.GetComponentsInChildren<MeshRenderer>(true))
        {
            Mesh mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null || renderer.name.StartsWith("Frozen portal backdrop", StringComparison.Ordinal))
                continue;
            var bounds = TransformBounds(mesh.bounds, renderer.transform.localToWorldMatrix);
            // Squared distances avoid a square root: radius 10 compares against 100.
            if (bounds.SqrDistance(Position) > radius * radius)
                Object.DestroyImmediate(renderer.gameObject);
            else
                left++;
        }
        // Instances are kept or dropped by their translation column alone, not by their bounds;
        // batches left empty are then removed.
        foreach (InstanceBatch batch in _batches)
            batch.Matrices = Array.FindAll(batch.Matrices,
                matrix => ((Vector3)matrix.GetColumn(3) - Position).sqrMagnitude <= radius * radius);
        _batches.RemoveAll(batch => batch.Matrices.Length == 0);
        return left;
    }

    /// <summary>
    /// Stores the farthest reach of visible geometry from Position, using a bounding sphere for
    /// each draw: distance to the centre plus the half-diagonal.
    /// </summary>
    private void MeasureVisibleExtent()
    {
        float extent = 0;
        void Include(Bounds bounds)
        {
            extent = Mathf.Max(extent, Vector3.Distance(bounds.center, Position) + bounds.extents.magnitude);
        }
        foreach (List<DirectDraw> draws in new[] { _directDraws, _litDraws })
            foreach (DirectDraw draw in draws)
                if (!draw.Backdrop && !draw.Precipitation && draw.Shadows != ShadowCastingMode.ShadowsOnly)
                    Include(draw.WorldBounds);
        foreach (List<InstanceBatch> list in new[] { _renderBatches, _litBatches, _batches })
            foreach (InstanceBatch batch in list)
            {
                if (batch.Mesh == null || batch.Shadows == ShadowCastingMode.ShadowsOnly) continue;
                // Local-space sphere radius around the mesh origin, later scaled by the largest
                // axis scale: column lengths 1, 2 and 1 with radius 3 add 6 to the distance.
                float radius = batch.Mesh.bounds.center.magnitude + batch.Mesh.bounds.extents.magnitude;
                foreach (Matrix4x4 matrix in batch.Matrices)
                {
                    float biggest = Mathf.Max(((Vector3)matrix.GetColumn(0)).magnitude,
                        Mathf.Max(((Vector3)matrix.GetColumn(1)).magnitude,
                            ((Vector3)matrix.GetColumn(2)).magnitude));
                    extent = Mathf.Max(extent, Vector3.Distance((Vector3)matrix.GetColumn(3), Position) + radius * biggest);
                }
            }

        _visibleExtent = extent;
    }

    /// <summary>
    /// Keeps going while suppression is active even if weather is no longer wanted, so that state
    /// is still re-evaluated.
    /// </summary>
    internal void UpdateMovingWeather()
    {
        bool wanted = MovingWeatherOverride ?? PortalPreviewPlugin.Cfg?.MovingWeather.Value ?? false;
        if (!wanted && !SuppressPrecipitation) return;
        bool wantedSuppress = PortalWeatherPolicy.CanAnimate(wanted, PortalView.Reconstruct,
            HasWeatherData, !MovingWeatherOverride.HasValue && Character.InInterior(Position));
        // Suppression also needs the roof texture; if building it fails, suppression stays off.
        if (wantedSuppress) wantedSuppress = EnsureWeatherRoof();
        if (wantedSuppress != SuppressPrecipitation)
        {
            SuppressPrecipitation = wantedSuppress;
            // A change bumps LightingVersion and zeroes the timer so the weather type refreshes on
            // this same call.
            LightingVersion++;
            _nextWeatherCheck = 0;
        }
        if (!wantedSuppress || _weatherFailed || Time.realtimeSinceStartup < _nextWeatherCheck) return;
        // Rechecks at most every two real-time seconds. The captured type is restored first and
        // replaced only when the live destination environment is read.
        _nextWeatherCheck = Time.realtimeSinceStartup + 2f;
        _weather = CapturedPrecipitation;
        try
        {
            if ((PortalPreviewPlugin.Cfg?.FollowTimeOfDay.Value ?? true) &&
                DestinationLighting.TryEnvironment(Position, out EnvSetup environment))
                _weather = Precipitation(environment);
        }
        catch (Exception error)
        {
            // After one failure, _weatherFailed stops all further refreshes and the last assigned
            // type stays.
            _weatherFailed = true;
            PortalPreviewPlugin.Log?.LogWarning("[portal preview] Moving weather keeps its captured type: " +
                error.Message);
        }
    }

    /// <summary>
    /// Builds the roof texture on first use. A failure latches _roofFailed, and later calls return
    /// false at once.
    /// </summary>
    private bool EnsureWeatherRoof()
    {
        if (_roofFailed) return false;
        if (_weatherRoofTexture != null) return true;
        try
        {
            if (!SystemInfo.SupportsTextureFormat(TextureFormat.RFloat))
                throw new NotSupportedException("RFloat weather roof texture is unavailable.");
            // Linear data with point filtering and clamping, so each texel returns one cell's
            // height unblended.
            _weatherRoofTexture = new Texture2D(WeatherRoofSize, WeatherRoofSize, TextureFormat.RFloat, false, true)
            {
                name = "Frozen portal weather roofs",
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            // Added to _owned so the texture is released with the snapshot.
            _owned.Add(_weatherRoofTexture);
            _weatherRoofTexture.SetPixelData(_weatherRoof, 0);
            // No mipmaps are built, and the CPU copy is dropped after upload.
            _weatherRoofTexture.Apply(false, true);
            return true;
        }
        catch (Exception error)
        {
            _roofFailed = true;
            PortalPreviewPlugin.Log?.LogWarning("[portal preview] Moving weather disabled for this snapshot: " +
                error.Message);
            return false;
        }
    }

    /// <summary>
    /// Binds nothing and returns false unless both the snapshot and the capture suppress
    /// precipitation and a weather type is set; PrecipitationOverride beats the refreshed type.
    /// </summary>
    internal bool BindWeather(MaterialPropertyBlock properties, PortalCapture capture)
    {
        PortalPrecipitation weather = PrecipitationOverride ?? _weather;
        if (!SuppressPrecipitation || !capture.PrecipitationSuppressed ||
            weather == PortalPrecipitation.None) return false;
        properties.SetVector("_PortalWeather", new Vector4((int)weather,
            WeatherTimeOverride ?? Time.time, 1f, 0f));
        properties.SetTexture("_PortalWeatherRoofs", _weatherRoofTexture);
        // Min corner and inverse width of the roof grid: with extent 32, worldX - minX times 1/64
        // gives 0 to 1.
        properties.SetVector("_PortalWeatherRoofArea", new Vector4(
            Position.x - WeatherRoofExtent, Position.z - WeatherRoofExtent,
            1f / (WeatherRoofExtent * 2f), 0f));
        properties.SetVector("_PortalCaptureOrigin", capture.Origin);
        // Inverse portal rotation, carrying directions back into the snapshot's own frame.
        properties.SetMatrix("_PortalWeatherSpace", Matrix4x4.Rotate(Quaternion.Inverse(Rotation)));
        Color light = _environment != null ? _environment.AmbientLight : Color.gray;
        if (QualitySettings.activeColorSpace == ColorSpace.Linear) light = light.linear;
        // Ambient light is doubled, then clamped, with a higher floor for blue: red 0.3 becomes
        // 0.6, and 0.5 becomes 1.0, which clamps to 0.8.
        properties.SetVector("_PortalWeatherLight", new Vector4(
            Mathf.Clamp(light.r * 2, 0.04f, 0.8f), Mathf.Clamp(light.g * 2, 0.04f, 0.8f),
            Mathf.Clamp(light.b * 2, 0.06f, 0.9f), 0f));
        return true;
    }
}
