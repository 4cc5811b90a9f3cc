/*
 * The state a frozen portal scene keeps: where it stands, the hidden roots and the layer it draws
 * on, its environment, weather and reflection, what the capture counted, and the switches the
 * in-game self-test and the backdrop check set. Also the helpers the capture, save and load steps
 * share: SaveSteps writes the archive LoadIncremental reads, in the same order; the panorama faces
 * are unpremultiplied, their distance codes packed into BC4 blocks, and each face is drawn on a
 * sphere patch with the backdrop material.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalPreview
{
    internal sealed partial class PortalSnapshot : IDisposable
    {
        /// <summary>
        /// The archive format SaveSteps writes; LoadIncremental reads versions 7 to this one.
        /// </summary>
        private const int ArchiveVersion = 24;
        /// <summary>
        /// Face size of the distance renders that decide hidden geometry, and the most materials
        /// a saved renderer may have.
        /// </summary>
        private const int VisibilityFaceSize = 256;
        /// <summary>
        /// Cells along each side of the roof grid for moving weather; also how often the capture
        /// loop checks its budget and how many skip reasons are kept.
        /// </summary>
        private const int WeatherRoofSize = 16;
        /// <summary>
        /// Half the width of the roof grid in metres, so 16 cells of 4 m cover 64 m.
        /// </summary>
        private const float WeatherRoofExtent = 32f;
        /// <summary>
        /// Side of the sky map that keeps rain and snow out from under roofs.
        /// </summary>
        private const int SkyAlphaSize = 512;
        /// <summary>
        /// Hex digits of the game revision that name the snapshot folder; also how many shaders
        /// ShaderCounts lists.
        /// </summary>
        private const int RevisionFolderLength = 8;
        /// <summary>
        /// Render queue of the frozen water; water masks draw one below it.
        /// </summary>
        private const int FrozenWaterQueue = 3000;
        /// <summary>
        /// Radius of the panorama sphere around the eye.
        /// </summary>
        private const float BackdropDistance = 1000f;

        /// <summary>
        /// Where the portal stands and how it is turned; the scene reaches Radius metres around it.
        /// </summary>
        internal Vector3 Position { get; }
        internal Quaternion Rotation { get; }
        internal float Radius { get; }
        internal int Layer => _layer;
        /// <summary>
        /// Far plane of every view of the scene, a fifth past the panorama sphere so the sphere is
        /// never clipped.
        /// </summary>
        internal float FarDistance => BackdropDistance * 1.2f;

        private readonly int _layer;
        private readonly GameObject _root;
        private GameObject _litRoot;
        private GameObject _lightRoot;
        private readonly PortalGeometryBudget _budget;
        /// <summary>
        /// Sets the shader globals back to the capture moment before each render stage.
        /// </summary>
        private readonly CommandBuffer _freeze;
        private readonly Vector4[] _frozenVectors;
        private float _windAlpha;
        private bool _disposed;
        private bool _preparedForRender;
        internal bool IsDisposed => _disposed;

        private PortalEnvironment _environment;
        /// <summary>
        /// The environment and sun as captured, kept by the first relight; null until then.
        /// </summary>
        private PortalEnvironment _capturedEnvironment;
        private Quaternion _capturedSunRotation;
        private float _capturedSunIntensity;
        private Color _capturedSunColor;

        // What the capture counted, for the log and the status line.
        internal int MeshCount => _budget.Renderers;
        internal long UniqueVertices => _budget.UniqueVertices;
        internal long Vertices => _budget.PlacedVertices;
        internal int GrassCount { get; private set; }
        internal int TerrainCount { get; private set; }
        internal int ParticleCount { get; private set; }
        internal int WeatherParticleCount { get; private set; }
        internal int SkippedVisuals { get; private set; }
        internal int SkyBackdropCount { get; private set; }
        internal int WaterBackdropCount { get; private set; }
        internal int LightCount { get; private set; }
        internal int InstancedBatchCount => _batches.Count + _renderBatches.Count + _litBatches.Count;
        internal IEnumerable<Light> FrozenLights => AllLights();
        /// <summary>
        /// Set when a mesh the scene draws was destroyed; the portal is then captured again.
        /// </summary>
        internal bool LostGeometry { get; private set; }
        /// <summary>
        /// Loaded from an archive older than the current format.
        /// </summary>
        internal bool IsLegacyArchive { get; private set; }
        internal int LegacyMeshesRepacked { get; private set; }
        internal int LegacyMeshesUnresolved { get; private set; }
        /// <summary>
        /// Whether a roof stands over the opening; null for scenes saved before this was recorded.
        /// </summary>
        internal bool? Covered { get; private set; }

        // The last Render, for the frame cost report.
        internal int LastSubmittedDraws { get; private set; }
        internal int LastCulledDraws { get; private set; }
        internal double LastSubmitMs { get; private set; }
        internal double LastCameraMs { get; private set; }
        internal double LastActivateMs { get; private set; }
        internal int LastEnabledLights { get; private set; }

        // The image captures the views are drawn from, and their use.
        internal PortalCapture ImageCapture { get; set; }
        internal float LastViewedAt { get; set; }
        internal int EyeCapturesTaken { get; set; }
        internal bool CaptureTimed { get; set; }

        // Weather mist: every particle, those beyond Radius, and the live ones while swapped.
        private ParticleSystem _mistSystem;
        private ParticleSystem.Particle[] _mistAll, _mistFar, _mistLive;
        private int _mistAllCount, _mistFarCount;

        private RenderTexture _reflection, _reflectionWork;
        private bool _reflectionHdr, _reflectionWorkHdr;
        private int _reflectionGeneration;
        private bool _renderingReflection;

        // Kept point-light shadows (see BeginKeptShadows).
        private bool _keeping, _givingBack, _keepingPass, _keepPending;
        private KeptShadow _keepTarget;
        private static bool _shadowLayerSearched;
        private static Mesh _shadowAnchor;
        private static Material _anchorMaterial;

        private Texture2D _skyAlpha;
        private Vector3 _skyAlphaPosition;

        // Moving weather: the roof heights around Position and the weather shown now.
        private float[] _weatherRoof;
        private Texture2D _weatherRoofTexture;
        private PortalPrecipitation _weather;
        private bool _weatherFailed, _roofFailed;
        private float _nextWeatherCheck;

        // The live lights masked for several scenes at once (BeginSharedLightExclusion).
        private static bool _sharedLightExclusion;
        private static int _sharedLayer;
        private static int _relevantCount;
        private static int _liveLightCount;

        private static Material _waterDistanceMaterial;

        // Switches the in-game self-test sets; left alone they change nothing.
        internal static string ProbeDump;
        internal static bool ProbeFullShadowDistance;
        internal static bool ProbeNoCasters;
        internal static Func<Mesh, bool> ProbeSkipDraw;
        internal static bool ProbeIgnoreSkyAlpha;
        internal static DepthCamera ProbeSkyAlphaSource;
        internal static int? ProbeKeptShadowResolution;
        internal static float[] ProbeSunAngles;
        internal static bool? MovingWeatherOverride;
        internal static PortalPrecipitation? PrecipitationOverride;
        internal static float? WeatherTimeOverride;
        internal static int? BackdropSizeOverride;

        /// <summary>
        /// The folder the next panorama check writes to ('frozenportal backdropcheck'); null when
        /// none is armed.
        /// </summary>
        internal static string BackdropDiagnostics;
        /// <summary>
        /// Lights only the directional lights while set.
        /// </summary>
        internal static bool DiagnosticSunOnly;
        /// <summary>
        /// Each panorama face as captured and the game's view the same way with its fog, recorded
        /// by the panorama check for the view comparison.
        /// </summary>
        internal static Color32[][] DiagnosedCaptured;
        internal static Color[][] DiagnosedGameFog;

        internal bool FogEnabled => _environment != null && _environment.Fog;
        internal float FogDensity => _environment != null ? _environment.FogDensity : 0f;

        /// <summary>
        /// The scene's fog for the panorama: mode (1 linear, 2 exponential, 3 squared), density,
        /// start and end. Zero without fog, so no fog is added.
        /// </summary>
        internal Vector4 FogShape
        {
            get
            {
                if (!FogEnabled) return Vector4.zero;
                float mode = _environment.FogMode == FogMode.Linear ? 1f : _environment.FogMode == FogMode.Exponential ? 2f : 3f;
                return new Vector4(mode, _environment.FogDensity, _environment.FogStart, _environment.FogEnd);
            }
        }

        /// <summary>
        /// Sets the panorama fog every backdrop draws with until it is set again. Without a fog
        /// colour capture the backdrop takes the flat fog colour.
        /// </summary>
        internal static void SetBackdropFog(Vector4 shape, Texture fogColor = null)
        {
            Shader.SetGlobalVector(BackdropFogId, shape);
            Shader.SetGlobalTexture(BackdropFogColorId, fogColor);
            Shader.SetGlobalFloat(BackdropFogFlatId, fogColor == null ? 1f : 0f);
        }

        /// <summary>
        /// Casts one ray 64 m up from the centre of the opening. Anything but the portal itself
        /// counts as a roof; a full hit buffer counts as covered.
        /// </summary>
        private void CaptureCover()
        {
            Vector3 center = Position + Rotation * Shape.Center;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            int count = Physics.RaycastNonAlloc(center, Vector3.up, CoverHits, 64f, mask,
                QueryTriggerInteraction.Ignore);
            bool covered = count == CoverHits.Length;
            for (int i = 0; i < count && !covered; i++)
                covered = CoverHits[i].collider != null && CoverHits[i].collider.GetComponentInParent<TeleportWorld>() == null;
            Covered = covered;
        }

        /// <summary>
        /// Writes the scene before it is prepared, in the order LoadIncremental reads it. Meshes,
        /// materials and textures go into shared blobs written in the background; the manifest
        /// naming them replaces the previous file only at the end. Yields true while the budget is
        /// spent or the background writes are full.
        /// </summary>
        internal IEnumerator<bool> SaveSteps(string directory, string id, string target, CaptureBudget budget)
        {
            if (_preparedForRender) throw new InvalidOperationException("Save the scene before preparing it.");
            var archive = new PortalArchive(directory, _owned) { BundleCopies = BundleCopies };
            archive.BeginBatch();
            try
            {
                using var manifest = new MemoryStream();
                using (var w = new BinaryWriter(manifest, Encoding.UTF8, true))
                {
                    w.Write("FrozenPortal");
                    w.Write(ArchiveVersion);
                    w.Write(GameRevision);
                    w.Write(id);
                    w.Write(target);
                    PortalArchive.Vector(w, Position);
                    PortalArchive.Vector(w, new Vector4(Rotation.x, Rotation.y, Rotation.z, Rotation.w));
                    w.Write(Radius);
                    Shape.Write(w);
                    w.Write(GrassCount);
                    w.Write(TerrainCount);
                    w.Write(ParticleCount);
                    w.Write(WeatherParticleCount);
                    w.Write(SkippedVisuals);
                    w.Write(SkyBackdropCount);
                    w.Write(WaterBackdropCount);
                    foreach (var vector in _frozenVectors)
                        PortalArchive.Vector(w, vector);
                    w.Write(_windAlpha);

                    var renderers = new List<MeshRenderer>();
                    foreach (var renderer in _root.GetComponentsInChildren<MeshRenderer>(true))
                        if (renderer.GetComponent<MeshFilter>()?.sharedMesh != null)
                            renderers.Add(renderer);
                    w.Write(renderers.Count);
                    var block = new MaterialPropertyBlock();
                    foreach (var renderer in renderers)
                    {
                        WriteTransform(w, renderer.transform);
                        archive.WriteMesh(w, renderer.GetComponent<MeshFilter>().sharedMesh);
                        var materials = renderer.sharedMaterials;
                        w.Write(materials.Length);
                        foreach (var material in materials)
                            archive.WriteMaterial(w, material);
                        w.Write((int)renderer.shadowCastingMode);
                        w.Write(renderer.receiveShadows);
                        block.Clear();
                        renderer.GetPropertyBlock(block);
                        WriteBlock(w, archive, block, materials);
                        for (int i = 0; i < materials.Length; i++)
                        {
                            block.Clear();
                            renderer.GetPropertyBlock(block, i);
                            WriteBlock(w, archive, block, materials);
                        }
                        if (budget.Spent || archive.WritesFull) yield return true;
                    }

                    // A batch is read back with at most 1023 matrices, so longer ones are split.
                    int chunks = 0;
                    foreach (var batch in _batches)
                        chunks += (batch.Matrices.Length + 1022) / 1023;
                    w.Write(chunks);
                    foreach (var batch in _batches)
                    {
                        for (int start = 0; start < batch.Matrices.Length; start += 1023)
                        {
                            int count = Math.Min(1023, batch.Matrices.Length - start);
                            archive.WriteMesh(w, batch.Mesh);
                            archive.WriteMaterial(w, batch.Material);
                            w.Write((int)batch.Shadows);
                            w.Write(count);
                            for (int m = start; m < start + count; m++)
                                PortalArchive.Matrix(w, batch.Matrices[m]);
                        }
                        if (budget.Spent || archive.WritesFull) yield return true;
                    }

                    var lights = _root.GetComponentsInChildren<Light>(true);
                    w.Write(lights.Length);
                    foreach (var light in lights)
                    {
                        WriteTransform(w, light.transform);
                        // The flag marks the sun, which the loaded environment takes again.
                        w.Write(_environment != null && light == _environment.Sun);
                        w.Write((int)light.type);
                        PortalArchive.Vector(w, light.color);
                        w.Write(light.intensity);
                        w.Write(light.range);
                        w.Write(light.spotAngle);
                        w.Write(light.innerSpotAngle);
                        w.Write((int)light.shadows);
                        w.Write(light.shadowStrength);
                        w.Write(light.shadowBias);
                        w.Write(light.shadowNormalBias);
                        w.Write(light.shadowNearPlane);
                        w.Write((int)light.renderMode);
                        archive.WriteTexture(w, light.cookie);
                        w.Write(light.cookieSize);
                        w.Write(light.useColorTemperature);
                        w.Write(light.colorTemperature);
                    }
                    WriteEnvironment(w, archive, _environment);

                    w.Write(HasWeatherData);
                    w.Write((byte)CapturedPrecipitation);
                    if (HasWeatherData)
                        foreach (float height in _weatherRoof)
                            w.Write(height);
                    // An unlimited reach is saved as zero.
                    w.Write(float.IsPositiveInfinity(_visibleReach) ? 0f : _visibleReach);
                    w.Write(_skyAlpha != null);
                    if (_skyAlpha != null)
                    {
                        PortalArchive.Vector(w, _skyAlphaPosition);
                        archive.WriteTexture(w, _skyAlpha);
                    }
                    w.Write(Covered.HasValue);
                    w.Write(Covered == true);
                    // Counted only now, after every texture was written.
                    w.Write(archive.DeferredTextureCopies);
                    w.Write(HasWeatherData);
                }
                // The blobs are written before the manifest that names them.
                while (!budget.IsUnlimited && !archive.WritesIdle) yield return true;
                byte[] bytes = archive.CompleteBatch(manifest.ToArray());
                PortalArchive.AtomicWrite(ArchivePath(directory, id), bytes);
                DeferredTextureCopies = archive.DeferredTextureCopies;
                LastSaveTimings = archive.Timings;
            }
            finally { archive.EndBatch(); }
        }

        /// <summary>
        /// Compresses panorama textures that came back from an archive uncompressed and drops
        /// their CPU copy. Faces captured here are compressed already and left as they are.
        /// </summary>
        private void CompressBackdrop(List<DirectDraw> draws)
        {
            foreach (var draw in draws)
            {
                if (!draw.Backdrop || draw.Material == null) continue;
                foreach (var property in draw.Material.GetTexturePropertyNames())
                {
                    if (draw.Material.GetTexture(property) is Texture2D texture && texture.isReadable
                        && texture.format == TextureFormat.RGBA32)
                    {
                        texture.Compress(false);
                        texture.Apply(false, true);
                    }
                }
            }
        }

        /// <summary>
        /// The faces are rendered over transparent black, so edge pixels hold colour already
        /// multiplied by their alpha; this divides it out again. In linear colour space the
        /// bytes are sRGB-encoded, so the division happens on the decoded values.
        /// </summary>
        private static void Unpremultiply(Color32[] pixels, int size, bool linear)
        {
            for (int i = 0; i < size * size; i++)
            {
                Color32 pixel = pixels[i];
                if (pixel.a == 0 || pixel.a == 255) continue;
                float alpha = pixel.a / 255f;
                pixels[i] = new Color32(Straight(pixel.r, alpha, linear), Straight(pixel.g, alpha, linear),
                    Straight(pixel.b, alpha, linear), pixel.a);
            }
        }

        private static byte Straight(byte value, float alpha, bool linear)
        {
            double v = value / 255.0;
            if (linear)
            {
                double decoded = v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
                decoded = Math.Min(1.0, decoded / alpha);
                v = decoded <= 0.0031308 ? decoded * 12.92 : 1.055 * Math.Pow(decoded, 1.0 / 2.4) - 0.055;
            }
            else v = Math.Min(1.0, v / alpha);
            return (byte)Math.Round(v * 255.0);
        }

        /// <summary>
        /// Packs one distance code per pixel into BC4 blocks: 4x4 pixels in 8 bytes, the highest
        /// and lowest code and a 3-bit index per pixel into the eight steps between them. Pixels
        /// the camera drew nothing on are as far as the code goes.
        /// </summary>
        private static byte[] DistanceCodes(byte[] codes, Color32[] pixels, int size)
        {
            var blocks = new byte[size * size / 2];
            var texels = new byte[16];
            int offset = 0;
            for (int by = 0; by < size; by += 4)
            {
                for (int bx = 0; bx < size; bx += 4)
                {
                    byte high = 0, low = 255;
                    for (int t = 0; t < 16; t++)
                    {
                        int index = (by + t / 4) * size + bx + t % 4;
                        byte code = pixels[index].a == 0 ? (byte)255 : codes[index];
                        texels[t] = code;
                        if (code > high) high = code;
                        if (code < low) low = code;
                    }
                    blocks[offset] = high;
                    blocks[offset + 1] = low;
                    // With the first endpoint above the second, index 0 is high, 1 is low and 2 to
                    // 7 step from high to low in sevenths. Equal endpoints leave every index 0.
                    ulong bits = 0;
                    if (high > low)
                    {
                        for (int t = 0; t < 16; t++)
                        {
                            int step = (int)Math.Round((high - texels[t]) * 7.0 / (high - low));
                            ulong index = step == 0 ? 0UL : step == 7 ? 1UL : (ulong)(step + 1);
                            bits |= index << (3 * t);
                        }
                    }
                    for (int b = 0; b < 6; b++)
                        blocks[offset + 2 + b] = (byte)(bits >> (8 * b));
                    offset += 8;
                }
            }
            return blocks;
        }

        /// <summary>
        /// The packed distance codes of one panorama face as a BC4 texture owned by the scene.
        /// </summary>
        private Texture2D DistanceTexture(byte[] blocks, int size, int face)
        {
            var texture = new Texture2D(size, size, TextureFormat.BC4, false, true)
            {
                name = "Frozen portal backdrop distance " + face,
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            _owned.Add(texture);
            texture.LoadRawTextureData(blocks);
            // Kept readable, so the archive saves the blocks as they are.
            texture.Apply(false, false);
            return texture;
        }

        /// <summary>
        /// The part of a sphere of the given radius around origin that one 90-degree face sees,
        /// as a 16 x 16 grid facing inwards. Its UVs follow the face's camera image.
        /// </summary>
        private Mesh BackdropSpherePatch(Vector3 origin, Quaternion rotation, float radius)
        {
            const int cells = 16;
            var vertices = new Vector3[(cells + 1) * (cells + 1)];
            var uvs = new Vector2[vertices.Length];
            var colors = new Color[vertices.Length];
            var triangles = new int[cells * cells * 6];
            for (int y = 0; y <= cells; y++)
            {
                for (int x = 0; x <= cells; x++)
                {
                    float s = (float)x / cells, t = (float)y / cells;
                    int index = y * (cells + 1) + x;
                    vertices[index] = origin + rotation * new Vector3(2f * s - 1f, 2f * t - 1f, 1f).normalized * radius;
                    uvs[index] = new Vector2(s, t);
                    colors[index] = Color.white;
                }
            }
            int next = 0;
            for (int y = 0; y < cells; y++)
            {
                for (int x = 0; x < cells; x++)
                {
                    int corner = y * (cells + 1) + x, above = corner + cells + 1;
                    // Clockwise as seen from the centre, so the inside is the front.
                    triangles[next++] = corner; triangles[next++] = above; triangles[next++] = above + 1;
                    triangles[next++] = corner; triangles[next++] = above + 1; triangles[next++] = corner + 1;
                }
            }
            var mesh = new Mesh { name = "Frozen portal backdrop patch", hideFlags = HideFlags.HideAndDontSave };
            _owned.Add(mesh);
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.colors = colors;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The backdrop shader with the face and its distances, or without that shader an
        /// alpha-blended unlit material showing the face alone.
        /// </summary>
        private Material BackdropMaterial(Texture2D texture, Texture2D distance)
        {
            Material material;
            if (PortalShaders.Backdrop != null)
            {
                material = new Material(PortalShaders.Backdrop) { hideFlags = HideFlags.HideAndDontSave, mainTexture = texture };
                material.SetTexture("_PortalBackdropDistance", distance);
            }
            else material = PortalProjection.FeatherMaterial(texture);
            _owned.Add(material);
            return material;
        }

        /// <summary>
        /// For the panorama check: renders the game's own view of this face with its fog, records
        /// it beside the captured face, saves the captured, compressed and game images and notes
        /// how far they differ. The camera's target and clearing are put back.
        /// </summary>
        private void DiagnoseBackdropFace(Camera camera, Camera game, int face, int size,
            Color32[] captured, Color32[] compressed, StringBuilder diagnosis)
        {
            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            var target = new RenderTexture(size, size, 24, RenderTextureFormat.ARGBHalf) { hideFlags = HideFlags.HideAndDontSave };
            var readback = new Texture2D(size, size, TextureFormat.RGBAHalf, false) { hideFlags = HideFlags.HideAndDontSave };
            RenderTexture previousTarget = camera.targetTexture, previousActive = RenderTexture.active;
            CameraClearFlags previousClear = camera.clearFlags;
            CommandBuffer fog = null;
            try
            {
                target.Create();
                camera.targetTexture = target;
                camera.clearFlags = CameraClearFlags.Skybox;
                fog = PortalFog.Attach(camera, PortalFog.GameFog(game), true);
                camera.Render();
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0f, 0f, size, size), 0, 0, false);
                Color[] scene = readback.GetPixels();
                (DiagnosedCaptured ??= new Color32[6][])[face] = captured;
                (DiagnosedGameFog ??= new Color[6][])[face] = scene;

                // Mean channel differences over the pixels the capture covers fully.
                double compression = 0, fogged = 0;
                int covered = 0;
                for (int i = 0; i < captured.Length; i++)
                {
                    if (captured[i].a < 255) continue;
                    Vector3 plain = new Vector3(captured[i].r, captured[i].g, captured[i].b) / 255f;
                    Vector3 packed = new Vector3(compressed[i].r, compressed[i].g, compressed[i].b) / 255f;
                    Vector3 withFog = PortalDiagnostics.Display(scene[i], linear);
                    compression += (Mathf.Abs(plain.x - packed.x) + Mathf.Abs(plain.y - packed.y) + Mathf.Abs(plain.z - packed.z)) / 3.0;
                    fogged += (Mathf.Abs(plain.x - withFog.x) + Mathf.Abs(plain.y - withFog.y) + Mathf.Abs(plain.z - withFog.z)) / 3.0;
                    covered++;
                }
                diagnosis.Append($"face {face}: {size} px, {100.0 * covered / captured.Length:F1}% covered; mean difference " +
                                 $"from compression {(covered > 0 ? compression / covered : 0):F4}, " +
                                 $"from the game with its fog {(covered > 0 ? fogged / covered : 0):F4}\n");
                PortalDiagnostics.WritePng(captured, size, size, Path.Combine(BackdropDiagnostics, $"face{face}-captured.png"));
                PortalDiagnostics.WritePng(compressed, size, size, Path.Combine(BackdropDiagnostics, $"face{face}-compressed.png"));
                PortalDiagnostics.WritePng(PortalDiagnostics.DisplayPixels(scene, linear), size, size,
                    Path.Combine(BackdropDiagnostics, $"face{face}-game.png"));
            }
            finally
            {
                if (fog != null) camera.RemoveCommandBuffer(CameraEvent.AfterImageEffectsOpaque, fog);
                camera.targetTexture = previousTarget;
                camera.clearFlags = previousClear;
                RenderTexture.active = previousActive;
                target.Release();
                UnityEngine.Object.Destroy(target);
                UnityEngine.Object.Destroy(readback);
            }
        }

        /// <summary>
        /// Writes the panorama check's notes next to its images and into the log.
        /// </summary>
        private static void WriteBackdropDiagnosis(StringBuilder diagnosis)
        {
            string folder = BackdropDiagnostics;
            if (folder == null) return;
            try
            {
                File.AppendAllText(Path.Combine(folder, "panorama.txt"), diagnosis.ToString());
                PortalPreviewPlugin.Log.LogInfo($"[portal preview] Panorama check written to {folder}:\n{diagnosis}");
            }
            catch (Exception exception)
            {
                PortalPreviewPlugin.Log.LogWarning($"[portal preview] Panorama check could not be written: {exception.Message}");
            }
        }

        /// <summary>
        /// About how much video memory the scene holds: its own textures and meshes, the
        /// reflection cubes and the kept shadow maps. Shared game assets are not counted.
        /// </summary>
        internal long EstimateVideoBytes()
        {
            long total = KeptShadowBytes + TextureBytes(_reflection) + TextureBytes(_reflectionWork);
            foreach (var owned in _owned)
            {
                if (owned is Texture texture) total += TextureBytes(texture);
                // Position, normal, tangent and one UV set come to about 48 bytes a vertex.
                else if (owned is Mesh mesh) total += 48L * mesh.vertexCount;
            }
            return total;
        }

        /// <summary>
        /// Bytes of one texture from its size, layers and format; a mip chain adds a third.
        /// Formats the scene does not create count 4 bytes a pixel.
        /// </summary>
        private static long TextureBytes(Texture texture)
        {
            if (texture == null) return 0;
            int bits = 32, layers = texture.dimension == TextureDimension.Cube ? 6 : 1;
            bool mips = false;
            if (texture is Texture2D image)
            {
                bits = image.format == TextureFormat.DXT1 || image.format == TextureFormat.BC4 ? 4
                    : image.format == TextureFormat.DXT5 ? 8 : image.format == TextureFormat.RGBAHalf ? 64 : 32;
                mips = image.mipmapCount > 1;
            }
            else if (texture is RenderTexture target)
            {
                bits = target.format == RenderTextureFormat.ARGBHalf || target.format == RenderTextureFormat.DefaultHDR ? 64
                    : target.format == RenderTextureFormat.RHalf ? 16 : 32;
                if (target.dimension == TextureDimension.Tex2DArray) layers = target.volumeDepth;
                mips = target.useMipMap;
            }
            long bytes = (long)texture.width * texture.height * layers * bits / 8;
            return mips ? bytes * 4 / 3 : bytes;
        }

        private sealed partial class CaptureSession
        {
            internal PortalSnapshot snapshot;
            /// <summary>
            /// Face size of the panorama, and whether its bytes are sRGB-encoded linear colour.
            /// </summary>
            internal int size;
            internal bool linear;
            /// <summary>
            /// The original forceRenderingOff of each hidden renderer and enabled of each light
            /// switched off, and the VPO renderers switched on, until RestorePortalGeometry.
            /// </summary>
            internal Dictionary<Renderer, bool> hiddenStates;
            internal Dictionary<Light, bool> lightStates;
            internal List<Renderer> shownByVpo;
            internal long tMark;

            /// <summary>
            /// Ticks since the mark, which moves to now. A call whose result is dropped only
            /// restarts the timing.
            /// </summary>
            internal long Elapsed()
            {
                long now = Stopwatch.GetTimestamp();
                long elapsed = now - tMark;
                tMark = now;
                return elapsed;
            }
        }
    }
}
