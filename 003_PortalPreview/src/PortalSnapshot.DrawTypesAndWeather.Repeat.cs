/*
 * Holds a frozen portal snapshot's moving-weather support, the scene cropping and reach
 * measurement, and the data types used by its draw and visibility passes. CaptureWeather runs once
 * and records the precipitation type plus a grid of roof heights. UpdateMovingWeather later
 * decides whether to animate, builds the roof texture once through EnsureWeatherRoof, and re-reads
 * the destination environment at most every two seconds. BindWeather then writes the chosen type,
 * roof texture and lighting into a MaterialPropertyBlock. DistanceCamera renders up to six views
 * per batch into one RFloat atlas and reads the distances back to the CPU.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;
using Unity.Collections;
namespace PortalPreview
{
    internal sealed partial class PortalSnapshot : IDisposable
    {
        /// <summary>
        /// Set true only by CaptureWeather, and only when moving weather was enabled and the
        /// position was not interior (an override skips the interior test).
        /// </summary>
        internal bool HasWeatherData { get; private set; }
        internal PortalPrecipitation CapturedPrecipitation { get; private set; }
        internal bool SuppressPrecipitation { get; private set; }
        /// <summary>
        /// Precipitation meshes are recognised only by this name prefix, compared ordinally.
        /// </summary>
        private static bool IsPrecipitationMesh(Mesh mesh)
        {
            return mesh != null && mesh.name.StartsWith("Frozen portal precipitation: ", StringComparison.Ordinal);
        }
        /// <summary>
        /// Any particle system classified as Snow returns Snow at once. Otherwise the last
        /// classification that is not None wins, so Rain followed by an unclassified system still
        /// gives Rain. A null environment or a null system list gives None.
        /// </summary>
        internal static PortalPrecipitation Precipitation(EnvSetup environment)
        {
            PortalPrecipitation precipitation = PortalPrecipitation.None;
            if (environment?.m_psystems == null)
                return precipitation;
            foreach (GameObject particles in environment.m_psystems)
            {
                if (particles == null)
                    continue;
                PortalPrecipitation classified = PortalWeatherPolicy.Classify(particles.name);
                if (classified == PortalPrecipitation.Snow)
                    return classified;
                if (classified != PortalPrecipitation.None)
                    precipitation = classified;
            }
            return precipitation;
        }
        /// <summary>
        /// Returns true only for a renderer with a mesh and materials whose materials are neither
        /// water nor transparent. mesh and materials are set even when it returns false. blocker
        /// stays false on the early return, but after the loop it can be true even for a rejected
        /// renderer.
        /// </summary>
        private static bool Decided(
            MeshRenderer renderer,
            out Mesh mesh,
            out Material[] materials,
            out bool blocker)
        {
            mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            materials = renderer.sharedMaterials;
            blocker = false;
            if (mesh == null || materials.Length == 0 || IsPrecipitationMesh(mesh) || renderer.name.StartsWith("Frozen portal backdrop", StringComparison.Ordinal))
                return false;
            bool water = false;
            bool transparent = false;
            foreach (Material material in materials)
            {
                // Null materials and null shaders count as not water instead of throwing.
                water |= material != null
                    && material.shader != null
                    && (IsWaterMask(material.shader) || IsWaterSurface(material.shader));
                blocker |= Blocks(material);
                // Unity puts geometry and alpha-test queues at 2500 or below, so a higher queue
                // marks a transparent material.
                transparent |= material != null && material.renderQueue > 2500;
            }
            return !water && !transparent;
        }
        /// <summary>
        /// Passing true includes renderers on inactive children.
        /// </summary>
        internal MeshRenderer[] ProbeRenderers()
        {
            return _root.GetComponentsInChildren<MeshRenderer>(true);
        }
        /// <summary>
        /// Must run before the scene is prepared for render. Renderers whose world bounds are
        /// farther than radius from Position have their GameObjects destroyed, and instance
        /// matrices whose origin is farther are dropped. Returns how many renderers survived, not
        /// counting skipped backdrop or meshless ones. With radius 10, a renderer whose bounds are
        /// 12 away is destroyed.
        /// </summary>
        internal int ProbeCropRadius(float radius)
        {
            if (_preparedForRender)
                throw new InvalidOperationException("Crop before preparing the scene.");
            int kept = 0;
            foreach (MeshRenderer renderer in _root.GetComponentsInChildren<MeshRenderer>(true))
            {
                Mesh mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null || renderer.name.StartsWith("Frozen portal backdrop", StringComparison.Ordinal))
                    continue;
                // Squared distances avoid a square root. SqrDistance is zero when Position lies
                // inside the bounds, so a renderer enclosing the portal is always kept.
                if (TransformBounds(mesh.bounds, renderer.transform.localToWorldMatrix).SqrDistance(Position) > radius * radius)
                {
                    UnityEngine.Object.DestroyImmediate(renderer.gameObject);
                    continue;
                }
                kept++;
            }
            foreach (InstanceBatch batch in _batches)
            {
                // Only the instance's translation column is tested, not its mesh bounds, so a
                // large instance whose pivot lies outside the radius is dropped even if it reaches
                // inside.
                batch.Matrices = Array.FindAll(batch.Matrices, matrix => ((Vector3)matrix.GetColumn(3) - Position).sqrMagnitude <= radius * radius);
            }
            // No batch with zero instances is left behind for later draw loops.
            _batches.RemoveAll(batch => batch.Matrices.Length == 0);
            return kept;
        }
        /// <summary>
        /// Stores the farthest distance from Position to the outer edge of any drawn object's
        /// bounding sphere. Backdrop, precipitation and shadows-only draws are left out. A draw
        /// whose bounds centre is 30 away with an extents magnitude of 5 gives 35.
        /// </summary>
        private void MeasureVisibleExtent()
        {
            float extent = 0f;
            void Include(Bounds bounds)
            {
                extent = Mathf.Max(extent, Vector3.Distance(bounds.center, Position) + bounds.extents.magnitude);
            }
            foreach (List<DirectDraw> draws in new[] { _directDraws, _litDraws })
            {
                foreach (DirectDraw draw in draws)
                {
                    if (!draw.Backdrop && !draw.Precipitation && draw.Shadows != ShadowCastingMode.ShadowsOnly)
                        Include(draw.WorldBounds);
                }
            }
            foreach (List<InstanceBatch> batches in new[] { _renderBatches, _litBatches, _batches })
            {
                foreach (InstanceBatch batch in batches)
                {
                    if (batch.Mesh == null || batch.Shadows == ShadowCastingMode.ShadowsOnly)
                        continue;
                    // A bounding radius around the mesh's local origin: the distance to the bounds
                    // centre plus the half-diagonal, so it holds for any rotation.
                    float reach = batch.Mesh.bounds.center.magnitude + batch.Mesh.bounds.extents.magnitude;
                    foreach (Matrix4x4 matrix in batch.Matrices)
                    {
                        // The largest axis length of the matrix bounds any non-uniform scale. With
                        // column lengths 1, 2 and 1 and a reach of 3, the instance adds 6 to its
                        // translation's distance.
                        float scale = Mathf.Max(((Vector3)matrix.GetColumn(0)).magnitude,
                            Mathf.Max(((Vector3)matrix.GetColumn(1)).magnitude, ((Vector3)matrix.GetColumn(2)).magnitude));
                        extent = Mathf.Max(extent, Vector3.Distance((Vector3)matrix.GetColumn(3), Position) + reach * scale);
                    }
                }
            }
            _visibleExtent = extent;
        }
        /// <summary>
        /// When moving weather is disabled and nothing is being suppressed, it returns without
        /// work. When disabled but still suppressing, it falls through so CanAnimate can turn
        /// suppression off. Animation also requires the roof texture. A change bumps
        /// LightingVersion and zeroes the timer, so the environment is read on this call.
        /// </summary>
        internal void UpdateMovingWeather()
        {
            // A per-snapshot override wins over the config value, and with neither the feature is
            // off.
            bool enabled = MovingWeatherOverride ?? PortalPreviewPlugin.Cfg?.MovingWeather.Value ?? false;
            if (!enabled && !SuppressPrecipitation)
                return;
            bool preview = PortalWeatherPolicy.CanAnimate(
                enabled, PortalView.Reconstruct, HasWeatherData,
                !MovingWeatherOverride.HasValue && Character.InInterior(Position));
            if (preview)
                preview = EnsureWeatherRoof();
            if (preview != SuppressPrecipitation)
            {
                SuppressPrecipitation = preview;
                LightingVersion++;
                _nextWeatherCheck = 0f;
            }
            // Polls at most once every two seconds of real time. After one failure the captured
            // type is kept for good.
            if (!preview || _weatherFailed || Time.realtimeSinceStartup < _nextWeatherCheck)
                return;
            _nextWeatherCheck = Time.realtimeSinceStartup + 2f;
            // Reset to the captured type first, so it stands when time of day is not followed or
            // no environment is found.
            _weather = CapturedPrecipitation;
            try
            {
                if ((PortalPreviewPlugin.Cfg?.FollowTimeOfDay.Value ?? true) && DestinationLighting.TryEnvironment(Position, out EnvSetup environment))
                    _weather = Precipitation(environment);
            }
            catch (Exception exception)
            {
                _weatherFailed = true;
                PortalPreviewPlugin.Log?.LogWarning("[portal preview] Moving weather keeps its captured type: " + exception.Message);
            }
        }
        /// <summary>
        /// Builds the texture once from _weatherRoof and then returns true from the cached
        /// instance. Any failure is latched in _roofFailed, so it is never retried and false is
        /// returned from then on.
        /// </summary>
        private bool EnsureWeatherRoof()
        {
            if (_roofFailed)
                return false;
            if (_weatherRoofTexture != null)
                return true;
            try
            {
                if (!SystemInfo.SupportsTextureFormat(TextureFormat.RFloat))
                    throw new NotSupportedException("RFloat weather roof texture is unavailable.");
                // Linear (the final true) so heights are not sRGB-converted. Point filtering reads
                // each cell exactly, and clamping makes samples outside the area use the edge
                // cells.
                _weatherRoofTexture = new Texture2D(WeatherRoofSize, WeatherRoofSize, TextureFormat.RFloat, false, true)
                {
                    name = "Frozen portal weather roofs",
                    hideFlags = HideFlags.HideAndDontSave,
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
                // Recorded in _owned with the snapshot's other created objects.
                _owned.Add(_weatherRoofTexture);
                _weatherRoofTexture.SetPixelData(_weatherRoof, 0);
                // Uploads without mipmaps and marks the texture no longer readable, which drops
                // its CPU-side copy.
                _weatherRoofTexture.Apply(false, true);
                return true;
            }
            catch (Exception exception)
            {
                _roofFailed = true;
                PortalPreviewPlugin.Log?.LogWarning("[portal preview] Moving weather disabled for this snapshot: " + exception.Message);
                return false;
            }
        }
        /// <summary>
        /// Uses the same enable rule as UpdateMovingWeather. It casts one downward ray per grid
        /// cell and keeps the highest hit as that cell's roof height. Cell centres lie at ((x +
        /// 0.5) / N * 2 - 1) * WeatherRoofExtent, so with N = 4, x = 0 sits at -0.75 of the extent.
        /// Rays start 64 above Position and run 192, ending at Position.y - 128, which is the
        /// default meaning nothing overhead.
        /// </summary>
        private void CaptureWeather() {
            if (!(MovingWeatherOverride ?? PortalPreviewPlugin.Cfg?.MovingWeather.Value ?? false) || (!MovingWeatherOverride.HasValue && Character.InInterior(Position)))
                return;
            HasWeatherData = true;
            CapturedPrecipitation = Precipitation(EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null);
            _weatherRoof = new float[VisibilityFaceSize];
            // Only these layers can act as cover.
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            RaycastHit[] hits = new RaycastHit[64];
            for (int z = 0; z < WeatherRoofSize; z++)
            {
                for (int x = 0; x < WeatherRoofSize; x++)
                {
                    Vector3 start = Position + new Vector3(((x + 0.5f) / WeatherRoofSize * 2f - 1f) * WeatherRoofExtent, 64f, ((z + 0.5f) / WeatherRoofSize * 2f - 1f) * WeatherRoofExtent);
                    float top = Position.y - 128f;
                    int count = Physics.RaycastNonAlloc(start, Vector3.down, hits, 192f, mask, QueryTriggerInteraction.Ignore);
                    // When all 64 hit slots fill, more hits may have been cut off, so the cell is
                    // treated as covered up to the ray start.
                    if (count == hits.Length)
                        top = start.y;
                    for (int i = 0; i < count; i++)
                    {
                        // Colliders under any TeleportWorld are ignored, so a portal never roofs
                        // itself.
                        if (hits[i].collider != null && hits[i].collider.GetComponentInParent<TeleportWorld>() == null)
                            top = Mathf.Max(top, hits[i].point.y);
                    }
                    // Row-major with z as the row.
                    _weatherRoof[z * WeatherRoofSize + x] = top;
                }
            }
        }
        /// <summary>
        /// Returns false and leaves properties untouched unless this snapshot suppresses
        /// precipitation, the capture also suppressed it, and the type is not None.
        /// PrecipitationOverride beats the polled type. SuppressPrecipitation only becomes true
        /// after EnsureWeatherRoof succeeds, so the roof texture exists whenever this writes it.
        /// </summary>
        internal bool BindWeather(MaterialPropertyBlock properties, PortalCapture capture)
        {
            PortalPrecipitation weather = PrecipitationOverride ?? _weather;
            if (!SuppressPrecipitation || !capture.PrecipitationSuppressed || weather == PortalPrecipitation.None)
                return false;
            // x carries the enum value as a float. y is the animation time, which
            // WeatherTimeOverride can pin.
            properties.SetVector("_PortalWeather", new Vector4((float)weather, WeatherTimeOverride ?? Time.time, 1f, 0f));
            properties.SetTexture("_PortalWeatherRoofs", _weatherRoofTexture);
            // Maps world x/z to 0..1 across the roof grid: (world - min) * 1 / (2 * extent). With
            // an extent of 20 and Position.x of 100, world x 90 maps to (90 - 80) / 40 = 0.25.
            properties.SetVector("_PortalWeatherRoofArea", new Vector4(Position.x - WeatherRoofExtent, Position.z - WeatherRoofExtent, 1f / (WeatherRoofExtent * 2f), 0f));
            properties.SetVector("_PortalCaptureOrigin", capture.Origin);
            // The inverse of the snapshot rotation turns world directions into snapshot-local
            // ones.
            properties.SetMatrix("_PortalWeatherSpace", Matrix4x4.Rotate(Quaternion.Inverse(Rotation)));
            Color ambient = _environment != null ? _environment.AmbientLight : Color.grey;
            // SetVector passes values unconverted, unlike SetColor, so the colour is linearised
            // here when the project renders in linear space.
            if (QualitySettings.activeColorSpace == ColorSpace.Linear)
                ambient = ambient.linear;
            // Ambient is doubled, then clamped. An r of 0.5 becomes 1.0 and is clamped to 0.8,
            // while 0.01 becomes 0.02 and is raised to 0.04. Blue gets a slightly higher range.
            properties.SetVector("_PortalWeatherLight", new Vector4(
                Mathf.Clamp(ambient.r * 2f, 0.04f, 0.8f),
                Mathf.Clamp(ambient.g * 2f, 0.04f, 0.8f),
                Mathf.Clamp(ambient.b * 2f, 0.06f, 0.9f), 0f));
            return true;
        }
        private static readonly int BackdropFogId = Shader.PropertyToID("_PortalBackdropFog");
        private static readonly int BackdropFogColorId = Shader.PropertyToID("_PortalBackdropFogColor");
        private static readonly int BackdropFogFlatId = Shader.PropertyToID("_PortalBackdropFogFlat");
        private static readonly RaycastHit[] CoverHits = new RaycastHit[16];
        internal static float ProbeLodDistance = float.PositiveInfinity;
        internal static int MaxShadowCascades = 2;
        /// <summary>
        /// Global shader vectors; SavedVectors has one slot per name in the same order.
        /// </summary>
        private static readonly string[] VectorNames =
        {
            "_Time", "_SinTime", "_CosTime", "unity_DeltaTime", "_GlobalWind1",
            "_GlobalWind2", "_GlobalWindForce", "_PlayerPosition", "_PlayerOldPosition", "_NetRefPos"
        };
        /// <summary>
        /// DistanceCamera attaches scene._freeze at every one of these camera events.
        /// </summary>
        private static readonly CameraEvent[] Events =
        {
            CameraEvent.BeforeDepthTexture,
            CameraEvent.BeforeGBuffer,
            CameraEvent.BeforeLighting,
            CameraEvent.BeforeForwardOpaque,
            CameraEvent.BeforeSkybox,
            CameraEvent.BeforeForwardAlpha
        };
        private static readonly int CameraPositionId = Shader.PropertyToID("_PortalCameraPosition");
        /// <summary>
        /// Harmony field references give direct access to the private m_heldReferences lists
        /// without reflection on each read.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<ZNetView, List<SoftReferenceableAssets.IReferenceCounted>> ViewReferences =
            HarmonyLib.AccessTools.FieldRefAccess<ZNetView, List<SoftReferenceableAssets.IReferenceCounted>>("m_heldReferences");
        private static readonly HarmonyLib.AccessTools.FieldRef<SoftReferenceableAssets.ReferenceHolder, List<SoftReferenceableAssets.IReferenceCounted>> HolderReferences =
            HarmonyLib.AccessTools.FieldRefAccess<SoftReferenceableAssets.ReferenceHolder, List<SoftReferenceableAssets.IReferenceCounted>>("m_heldReferences");
        private static readonly HashSet<TextureFormat> UncopiedFormats = new HashSet<TextureFormat>();
        private static readonly Vector4[] SavedVectors = new Vector4[VectorNames.Length];
        private static readonly Plane[] FrustumPlanes = new Plane[6];
        private static readonly PortalEnvironment LiveEnvironment = new PortalEnvironment();
        private static Light[] _liveLights = Array.Empty<Light>();
        private static int[] _liveMasks = Array.Empty<int>();
        internal static bool KeepPointShadows = true;
        private static Light[] _relevantLights = Array.Empty<Light>();
        private static float _relevantUntil = -1f;
        private static readonly HashSet<PortalSnapshot> RelevantFor = new HashSet<PortalSnapshot>();
        private static int _shadowLayer = -1;
        private static readonly int SkyAlphaTextureId = Shader.PropertyToID("_SkyAlphaTexture");
        private static readonly int SkyAlphaPositionId = Shader.PropertyToID("_SkyAlphaPosition");
        internal static int VisibilityGrid = 4;
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly MaterialPropertyBlock EmptyProperties = new MaterialPropertyBlock();
        /// <summary>
        /// One mesh, submesh and material drawn at many matrices. ProbeCropRadius replaces Matrices
        /// wholesale.
        /// </summary>
        private sealed class InstanceBatch
        {
            public Mesh Mesh;
            public Material Material;
            public Matrix4x4[] Matrices;
            public ShadowCastingMode Shadows;
            public bool ReceiveShadows = true;
            public int Submesh;
        }
        /// <summary>
        /// A single draw with its own property block and precomputed world bounds. Backdrop and
        /// Precipitation keep it out of MeasureVisibleExtent.
        /// </summary>
        private sealed class DirectDraw
        {
            public Mesh Mesh;
            public Material Material;
            public Matrix4x4 Matrix;
            public Bounds WorldBounds;
            public MaterialPropertyBlock Properties;
            public ShadowCastingMode Shadows;
            public bool ReceiveShadows;
            public int Submesh;
            public bool Backdrop;
            public bool Precipitation;
        }
        /// <summary>
        /// Mesh and material are compared by reference, so two distinct materials with identical
        /// settings form separate batches.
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
                return ReferenceEquals(Mesh, other.Mesh) && ReferenceEquals(Material, other.Material)
                    && Shadows == other.Shadows && ReceiveShadows == other.ReceiveShadows && Submesh == other.Submesh;
            }
            public override bool Equals(object value) { return value is DrawBatchKey key && Equals(key); }
            /// <summary>
            /// RuntimeHelpers.GetHashCode matches the reference equality above rather than any
            /// overridden hash. The 397 multiply-xor chain runs unchecked so overflow wraps.
            /// </summary>
            public override int GetHashCode()
            {
                return unchecked((((RuntimeHelpers.GetHashCode(Mesh) * 397 ^ RuntimeHelpers.GetHashCode(Material)) * 397
                    ^ (int)Shadows) * 397 ^ (ReceiveShadows ? 1 : 0)) * 397 ^ Submesh);
            }
        }
        /// <summary>
        /// Holds one renderer's transform, materials and shadow flags, with a global property block
        /// plus one block per material.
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
            internal CommandBuffer Keep;
            internal CommandBuffer GiveBack;
            internal bool Kept;
            internal bool Tried;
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
            public bool Blocker;
            public bool Visible;
        }
        /// <summary>
        /// Any guards the first Include. Encapsulating into a default Bounds would wrongly pull the
        /// world origin into the receiver box.
        /// </summary>
        private sealed class ShadowReceivers
        {
            public Bounds All;
            public bool Any;

            public void Include(Bounds bounds)
            {
                if (!Any)
                {
                    All = bounds;
                    Any = true;
                    return;
                }
                All.Encapsulate(bounds);
            }
        }
        /// <summary>
        /// An immutable pose and projection for one DistanceCamera render.
        /// </summary>
        private sealed class DistanceView
        {
            public readonly Vector3 Position;
            public readonly Quaternion Rotation;
            public readonly float Fov;
            public readonly float Near;
            public readonly float Far;

            public DistanceView(Vector3 position, Quaternion rotation, float fov, float near, float far)
            {
                Position = position;
                Rotation = rotation;
                Fov = fov;
                Near = near;
                Far = far;
            }
        }
        /// <summary>
        /// Owns a disabled camera that renders only the snapshot's layer. After everything, the
        /// camera target is blitted through the distance material into _distance, then copied into
        /// a six-tile atlas. If construction fails, everything made so far is disposed and the
        /// exception rethrown, which is why Dispose checks each field for null.
        /// </summary>
        private sealed class DistanceCamera : IDisposable
        {
            private readonly PortalSnapshot _scene;
            private readonly int _size;
            private readonly RenderTexture _color;
            private readonly RenderTexture _distance;
            private readonly RenderTexture _atlas;
            private readonly GameObject _object;
            private readonly Camera _camera;
            private readonly Material _depth;
            private readonly CommandBuffer _toDistance;
            private readonly Texture2D _cpu;
            private readonly bool _lightsMasked;
            public long SubmitTicks;
            public long RenderTicks;
            public long ReadTicks;
            public long SetupTicks;

            public int Size { get { return _size; } }

            public DistanceCamera(PortalSnapshot scene, int size)
            {
                _scene = scene;
                _size = size;
                try
                {
                    _color = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32) { hideFlags = HideFlags.HideAndDontSave };
                    _distance = new RenderTexture(size, size, 0, RenderTextureFormat.RFloat) { hideFlags = HideFlags.HideAndDontSave };
                    // Six tiles wide so a whole batch of views comes back in one readback.
                    _atlas = new RenderTexture(size * 6, size, 0, RenderTextureFormat.RFloat) { hideFlags = HideFlags.HideAndDontSave };
                    _color.Create();
                    _distance.Create();
                    _atlas.Create();
                    _object = new GameObject("Frozen portal visibility camera") { hideFlags = HideFlags.HideAndDontSave };
                    _camera = _object.AddComponent<Camera>();
                    // Disabled so it renders only on explicit Render calls.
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
                    _depth = new Material(PortalShaders.DepthToDistance) { hideFlags = HideFlags.HideAndDontSave };
                    _toDistance = new CommandBuffer { name = "Frozen portal visibility distance" };
                    _toDistance.Blit(BuiltinRenderTextureType.CameraTarget, _distance, _depth);
                    _camera.AddCommandBuffer(CameraEvent.AfterEverything, _toDistance);
                    foreach (CameraEvent cameraEvent in Events)
                        _camera.AddCommandBuffer(cameraEvent, scene._freeze);
                    // When async GPU readback is unsupported, a CPU texture receives the atlas
                    // through ReadPixels instead.
                    if (!SystemInfo.supportsAsyncGPUReadback)
                    {
                        _cpu = new Texture2D(size * 6, size, TextureFormat.RFloat, false) { hideFlags = HideFlags.HideAndDontSave };
                    }
                    // Without shared light exclusion, this camera masks its layer out of live
                    // lights itself and remembers doing so for Dispose.
                    if (!_sharedLightExclusion)
                    {
                        ExcludeLayerFromLiveLights(scene._layer);
                        _lightsMasked = true;
                    }
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }
            public string Timings
            {
                get
                {
                    double millisecondsPerTick = 1000.0 / Stopwatch.Frequency;
                    return $"submit {SubmitTicks * millisecondsPerTick:F0}, render {RenderTicks * millisecondsPerTick:F0}, readback {ReadTicks * millisecondsPerTick:F0}, " +
                        $"test setup {SetupTicks * millisecondsPerTick:F0} ms";
                }
            }
            /// <summary>
            /// Views are handled in groups of six, one atlas tile each. Null views are skipped and
            /// leave a null result, and a group of only nulls skips the readback. Each result holds
            /// size * size distances. With 8 views, the groups are 0 to 5 and then 6 to 7, where
            /// end is 2.
            /// </summary>
            public float[][] Render(IList<DistanceView> views, BlockerDraws blockers)
            {
                int size = _size;
                var result = new float[views.Count][];
                for (int start = 0; start < views.Count; start += 6)
                {
                    int end = Math.Min(6, views.Count - start);
                    bool any = false;
                    for (int offset = 0; offset < end; offset++)
                    {
                        DistanceView view = views[start + offset];
                        if (view == null)
                            continue;
                        any = true;
                        _camera.transform.SetPositionAndRotation(view.Position, view.Rotation);
                        _camera.fieldOfView = view.Fov;
                        _camera.farClipPlane = view.Far;
                        _camera.nearClipPlane = view.Near;
                        _camera.farClipPlane = view.Far;
                        // The tangent of half the field of view gives the frustum edge at unit
                        // distance, equal on both axes because the aspect is 1. A 90 degree view
                        // gives 1.
                        float extent = Mathf.Tan(view.Fov * 0.5f * Mathf.Deg2Rad);
                        _depth.SetVector("_PortalFrustum", new Vector4(-extent, extent, -extent, extent));
                        long stageTicks = Stopwatch.GetTimestamp();
                        _scene.SubmitBlockers(_camera, blockers);
                        SubmitTicks += Stopwatch.GetTimestamp() - stageTicks;
                        stageTicks = Stopwatch.GetTimestamp();
                        _camera.Render();
                        // Copies this view into its atlas tile, starting at x = offset * size.
                        Graphics.CopyTexture(_distance, 0, 0, 0, 0, size, size, _atlas, 0, 0, offset * size, 0);
                        RenderTicks += Stopwatch.GetTimestamp() - stageTicks;
                    }
                    if (!any)
                        continue;
                    long readbackStart = Stopwatch.GetTimestamp();
                    float[] data;
                    if (_cpu == null)
                    {
                        AsyncGPUReadbackRequest request = AsyncGPUReadback.Request(_atlas, 0, null);
                        // Blocks until the GPU data arrives, so Render returns with finished
                        // distances.
                        request.WaitForCompletion();
                        if (request.hasError)
                            throw new InvalidOperationException("Visibility distances could not be read back.");
                        data = request.GetData<float>(0).ToArray();
                    }
                    else
                    {
                        // ReadPixels reads the active render texture, so the atlas is made active
                        // and the previous target restored.
                        RenderTexture previous = RenderTexture.active;
                        RenderTexture.active = _atlas;
                        _cpu.ReadPixels(new Rect(0, 0, size * 6, size), 0, 0, false);
                        RenderTexture.active = previous;
                        data = _cpu.GetRawTextureData<float>().ToArray();
                    }
                    for (int offset = 0; offset < end; offset++)
                    {
                        if (views[start + offset] == null)
                            continue;
                        float[] distances = result[start + offset] = new float[size * size];
                        for (int row = 0; row < size; row++)
                            Array.Copy(data, row * size * 6 + offset * size, distances, row * size, size);
                    }
                    ReadTicks += Stopwatch.GetTimestamp() - readbackStart;
                }
                return result;
            }
            public void Dispose()
            {
                // Restores live lights only when this instance masked them.
                if (_lightsMasked)
                {
                    RestoreLiveLights(_scene._layer);
                }
                _toDistance?.Release();
                if (_depth != null)
                    UnityEngine.Object.Destroy(_depth);
                if (_object != null)
                    UnityEngine.Object.Destroy(_object);
                foreach (RenderTexture texture in new[] { _color, _distance, _atlas })
                {
                    if (texture == null)
                        continue;
                    texture.Release();
                    UnityEngine.Object.Destroy(texture);
                }
                if (_cpu != null)
                    UnityEngine.Object.Destroy(_cpu);
            }
        }
        /// <summary>
        /// Collects blocker draws for the visibility pass. Groups are instanced sets with one
        /// matrix and bounds per instance; Singles carry their own property block. Buffer holds
        /// 1023 matrices, the per-call limit of Graphics.DrawMeshInstanced.
        /// </summary>
        private sealed class BlockerDraws
        {
            public readonly List<ValueTuple<Mesh, int, Material, Matrix4x4[], Bounds[]>> Groups = new List<ValueTuple<Mesh, int, Material, Matrix4x4[], Bounds[]>>();
            public readonly List<ValueTuple<Mesh, int, Material, MaterialPropertyBlock, Matrix4x4, Bounds>> Singles = new List<ValueTuple<Mesh, int, Material, MaterialPropertyBlock, Matrix4x4, Bounds>>();
            public readonly Matrix4x4[] Buffer = new Matrix4x4[1023];
            public readonly Plane[] Frustum = new Plane[6];
            public readonly List<Material> Instanced = new List<Material>();

            /// <summary>
            /// Materials listed in Instanced have instancing turned off again, and the list is
            /// emptied so a second call does nothing.
            /// </summary>
            public void Restore()
            {
                foreach (Material material in Instanced)
                {
                    if (material != null)
                        material.enableInstancing = false;
                }
                Instanced.Clear();
            }
        }
    }
}
