/*
 * Renders a frozen six-face capture of the scene around a point into texture arrays: lit colour,
 * per-pixel distance, a backdrop-only sky layer and a low-resolution fog colour layer.
 * BuildIncremental is an enumerator that spreads the work over many steps, yielding null after
 * each face and the finished capture last, and Build drains it in one call. It drives a hidden
 * camera through the snapshot's shadow, reflection, fog, scene and backdrop passes in that order.
 * Between steps it checks whether the snapshot was disposed or its lighting version changed, and
 * abandons the build if so. Its finally block frees the temporary targets, camera and command
 * buffer on every exit, while the four arrays pass to the returned capture, whose Dispose frees
 * them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;

namespace PortalPreview
{
    internal sealed class PortalCapture : System.IDisposable
    {
        /// <summary>
        /// Edge length of each fog colour slice, so fog is captured far more coarsely than the
        /// scene faces.
        /// </summary>
        private const int FogSize = 128;

        internal readonly RenderTexture Color;
        internal readonly RenderTexture Distance;
        /// <summary>
        /// Backdrop-only slices from the final sky pass, sized by the smaller of the snapshot's
        /// backdrop face size and the sky size limit.
        /// </summary>
        internal readonly RenderTexture Far;
        /// <summary>
        /// Fog colour per face at FogSize with bilinear filtering; Origin is the snapshot position
        /// plus its rotated shape centre, and Normal is the snapshot's rotated forward axis.
        /// </summary>
        internal readonly RenderTexture FogColor; internal readonly Vector3 Origin, Normal;
        internal readonly int FaceSize, LightingVersion;
        /// <summary>
        /// Holds the snapshot's far distance, the same value used as the far clip plane in the
        /// scene pass.
        /// </summary>
        internal readonly float MarchLimit;
        internal readonly bool SceneFogEnabled;
        internal bool PrecipitationSuppressed;
        /// <summary>
        /// The snapshot's fog shape, or zero when the game supplied no fog model during the build.
        /// </summary>
        internal Vector4 SceneFogShape;
        /// <summary>
        /// When set, this replaces the hardware sky size before the minimum with the backdrop face
        /// size is taken.
        /// </summary>
        internal static int? SkySizeOverride;
        private static Mesh _fogShell;
        private static Material _fogShellMaterial;

        private PortalCapture(RenderTexture color, RenderTexture distance, RenderTexture far, RenderTexture fogColor,
            Vector3 origin, Vector3 normal, int faceSize, float marchLimit, int lightingVersion, bool sceneFogEnabled)
        {
            Color = color; Distance = distance; Far = far; FogColor = fogColor;
            Origin = origin; Normal = normal; FaceSize = faceSize; MarchLimit = marchLimit;
            LightingVersion = lightingVersion; SceneFogEnabled = sceneFogEnabled;
        }

        /// <summary>
        /// Mip count of the colour array; the distance array is created without mips.
        /// </summary>
        internal int MipCount => Color.mipmapCount;

        /// <summary>
        /// Falls back to half-float RGBA where packed 11-11-10 float targets are unsupported;
        /// colour, sky and fog targets share this format, so CopyTexture between staging textures
        /// and arrays stays format-compatible.
        /// </summary>
        internal static RenderTextureFormat ColorFormat =>
            SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float)
                ? RenderTextureFormat.RGB111110Float : RenderTextureFormat.ARGBHalf;

        /// <summary>
        /// Single-channel distance, half precision where supported, otherwise full float;
        /// reflectionDistance and the distance array share it for the slice copies.
        /// </summary>
        internal static RenderTextureFormat DistanceFormat =>
            SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RHalf)
                ? RenderTextureFormat.RHalf : RenderTextureFormat.RFloat;

        /// <summary>
        /// Runs the incremental build to completion in one call and returns the capture, or null if
        /// the build stopped early. Disposing the enumerator after taking Current runs its finally
        /// block, which frees only the temporaries because the capture is already marked retained.
        /// </summary>
        internal static PortalCapture Build(PortalSnapshot snapshot, int faceSize)
        {
            using IEnumerator<PortalCapture> enumerator = BuildIncremental(snapshot, faceSize);
            while (enumerator.MoveNext())
                if (enumerator.Current is not null) return enumerator.Current;
            return null;
        }

        internal static IEnumerator<PortalCapture> BuildIncremental(PortalSnapshot snapshot, int faceSize)
        {
            // Without the shaders nothing is allocated and the enumerator ends empty, so Build
            // returns null.
            if (!PortalShaders.Available) yield break;
            int lightingVersion = snapshot.LightingVersion;
            Vector3 origin = snapshot.Position + snapshot.Rotation * snapshot.Shape.Center;
            RenderTexture color = null, distance = null, sky = null,
                fogColor = null, skyStaging = null, fogColorStaging = null,
                reflection = null, reflectionDistance = null;
            GameObject rigObject = null;
            Material combine = null;
            CommandBuffer planeDistance = null;
            // Becomes true just before the capture is yielded; until then the finally block also
            // frees the four arrays, so an early exit or exception leaves none of them allocated.
            bool retained = false;
            try
            {
                // Example: a backdrop face size of 512 and a hardware sky size of 256 give a 256
                // sky array, while an override of 1024 still yields 512.
                int size = Mathf.Min(snapshot.BackdropFaceSize,
                    SkySizeOverride ?? HardwareProfile.CaptureSkySize);
                color = CreateArray(faceSize, ColorFormat, true, "Frozen portal capture colour");
                distance = CreateArray(faceSize, DistanceFormat, false, "Frozen portal capture distance");
                sky = CreateArray(size, ColorFormat, true, "Frozen portal capture sky");
                fogColor = CreateArray(FogSize, ColorFormat, false, "Frozen portal capture fog colour");
                fogColor.filterMode = FilterMode.Bilinear;
                // Staging targets carry a 24-bit depth buffer for the camera to render into, and
                // each finished face is then copied into one slice of the matching array.
                skyStaging = new RenderTexture(size, size, 24, ColorFormat)
                    { hideFlags = HideFlags.HideAndDontSave };
                fogColorStaging = new RenderTexture(FogSize, FogSize, 24, ColorFormat)
                    { hideFlags = HideFlags.HideAndDontSave };
                skyStaging.Create(); fogColorStaging.Create();
                reflection = new RenderTexture(faceSize, faceSize, 24, ColorFormat)
                    { hideFlags = HideFlags.HideAndDontSave };
                // Written only by the distance blit, so it needs no depth buffer.
                reflectionDistance = new RenderTexture(faceSize, faceSize, 0, DistanceFormat)
                    { hideFlags = HideFlags.HideAndDontSave };
                reflection.Create(); reflectionDistance.Create();
                rigObject = new GameObject("Frozen portal capture camera")
                    { hideFlags = HideFlags.HideAndDontSave };
                combine = new Material(PortalShaders.DepthToDistance)
                    { hideFlags = HideFlags.HideAndDontSave };
                planeDistance = new CommandBuffer { name = "Frozen portal capture distance" };
                // The disabled camera renders only on explicit calls; its 90-degree field of view
                // and square aspect make each of its six orientations cover exactly one cube face.
                Camera rig = rigObject.AddComponent<Camera>();
                rig.enabled = false; rig.targetTexture = reflection;
                rig.clearFlags = CameraClearFlags.Skybox; rig.allowHDR = true;
                rig.allowMSAA = false; rig.useOcclusionCulling = false;
                rig.depthTextureMode = DepthTextureMode.Depth; rig.fieldOfView = 90f; rig.aspect = 1f;
                rig.nearClipPlane = 0.05f; rig.farClipPlane = snapshot.FarDistance;

                // Each step of shadow preparation and reflection rendering is its own yield, so
                // the work spreads over as many steps as the caller drives.
                using (IEnumerator<object> localLightShadows =
                    snapshot.PreparePointShadowsIncremental(true))
                    while (localLightShadows.MoveNext())
                        yield return null;
                // A disposed snapshot or a new lighting version makes the partial capture stale;
                // yield break runs the finally block, which frees everything.
                if (snapshot.IsDisposed || snapshot.LightingVersion != lightingVersion) yield break;

                using (IEnumerator<RenderTexture> reflectionSteps = snapshot.RenderReflectionIncremental(rig))
                    while (reflectionSteps.MoveNext())
                        yield return null;
                if (snapshot.IsDisposed || snapshot.LightingVersion != lightingVersion) yield break;

                // Fog pass: a solid black clear plus a black shell around the origin, rendered
                // with no scene content, so each face records only the colour that fog lays over
                // the shell.
                PortalOcclusion.Disable(rig);
                rig.targetTexture = fogColorStaging;
                rig.clearFlags = CameraClearFlags.SolidColor;
                rig.backgroundColor = UnityEngine.Color.black;
                // Reach is 8 divided by the denser of the scene and snapshot fog, floored at
                // 0.0001 to avoid division by zero and clamped to 100..40000. A density of 0.01
                // gives 800 and a far plane of 1200, which keeps the 800-radius shell inside it; a
                // density of 0 gives 80000, clamped to 40000.
                float fogReach = Mathf.Clamp(
                    8f / Mathf.Max(RenderSettings.fogDensity, snapshot.FogDensity, 0.0001f),
                    100f, 40000f);
                rig.farClipPlane = fogReach * 1.5f;
                FogModel fog = PortalFog.GameFog(Utils.GetMainCamera());

                for (int face = 0; face < 6; face++)
                {
                    rig.transform.SetPositionAndRotation(origin,
                        Quaternion.LookRotation(FaceForward[face], FaceUp[face]));
                    // The shell is queued for the rig camera only, on the snapshot's layer, and
                    // scaled from unit radius to fogReach.
                    Graphics.RenderMesh(new RenderParams(FogShellMaterial)
                        {
                            layer = snapshot.Layer,
                            camera = rig,
                            shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                            receiveShadows = false,
                            lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off,
                            reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off
                        },
                        FogShell, 0, Matrix4x4.TRS(origin, Quaternion.identity, Vector3.one * fogReach));
                    snapshot.Render(rig, RenderingPath.DeferredShading, fog,
                        true, PortalSnapshot.RenderContent.Nothing, false);
                    // The face index is also the array slice, so the order of FaceForward and
                    // FaceUp defines the slice order in every array.
                    Graphics.CopyTexture(fogColorStaging, 0, 0, fogColor, face, 0);
                    yield return null;
                    if (snapshot.IsDisposed || snapshot.LightingVersion != lightingVersion) yield break;
                }
                // This shape is kept with the capture and fed to the scene and sky passes; it is
                // zero when the game provided no fog model.
                Vector4 sceneFogShape = fog is null ? Vector4.zero : snapshot.FogShape;
                rig.targetTexture = reflection; rig.clearFlags = CameraClearFlags.Skybox;
                rig.farClipPlane = snapshot.FarDistance;
                // After everything the camera draws, the buffer blits the camera target through
                // the depth-to-distance material into reflectionDistance, then runs whatever water
                // distance commands the snapshot appends; it is refilled for each face and removed
                // before the sky pass.
                rig.AddCommandBuffer(CameraEvent.AfterEverything, planeDistance);
                for (int face = 0; face < 6; face++)
                {
                    if (snapshot.IsDisposed || snapshot.LightingVersion != lightingVersion) yield break;
                    rig.transform.SetPositionAndRotation(origin,
                        Quaternion.LookRotation(FaceForward[face], FaceUp[face]));
                    // Occlusion is matched for each scene face, but disabled for the fog and sky
                    // passes.
                    PortalOcclusion.Match(rig);
                    planeDistance.Clear();
                    planeDistance.Blit(BuiltinRenderTextureType.CameraTarget, reflectionDistance, combine);
                    snapshot.AppendWaterDistance(planeDistance, rig, reflectionDistance, reflection);
                    // Backdrop fog is global state, and the finally block resets it even if
                    // rendering throws, so later rendering does not inherit it.
                    PortalSnapshot.SetBackdropFog(sceneFogShape, fogColor);
                    try { snapshot.Render(rig, RenderingPath.DeferredShading, fog, true,
                        PortalSnapshot.RenderContent.Scene, false); }
                    finally { PortalSnapshot.SetBackdropFog(Vector4.zero, null); }
                    Graphics.CopyTexture(reflection, 0, 0, color, face, 0);
                    Graphics.CopyTexture(reflectionDistance, 0, 0, distance, face, 0);
                    yield return null;
                }
                if (snapshot.IsDisposed || snapshot.LightingVersion != lightingVersion) yield break;
                // Mips are generated once after all six faces are copied, because autoGenerateMips
                // is off on the arrays.
                color.GenerateMips();
                rig.RemoveCommandBuffer(CameraEvent.AfterEverything, planeDistance);
                PortalOcclusion.Disable(rig);
                // Sky pass: backdrop content only, with no fog model, rendered at the sky size.
                rig.targetTexture = skyStaging; rig.clearFlags = CameraClearFlags.Skybox;
                rig.farClipPlane = snapshot.FarDistance;
                for (int face = 0; face < 6; face++)
                {
                    rig.transform.SetPositionAndRotation(origin,
                        Quaternion.LookRotation(FaceForward[face], FaceUp[face]));
                    PortalSnapshot.SetBackdropFog(sceneFogShape, fogColor);
                    try { snapshot.Render(rig, RenderingPath.DeferredShading, null, true,
                        PortalSnapshot.RenderContent.BackdropOnly, false); }
                    finally { PortalSnapshot.SetBackdropFog(Vector4.zero, null); }
                    Graphics.CopyTexture(skyStaging, 0, 0, sky, face, 0);
                    yield return null;
                    if (snapshot.IsDisposed || snapshot.LightingVersion != lightingVersion) yield break;
                }
                sky.GenerateMips();
                // Marked before yielding because the consumer may dispose the enumerator right
                // after taking the capture, and the finally block must then leave the arrays the
                // capture owns.
                retained = true;
                yield return new PortalCapture(color, distance, sky, fogColor,
                    origin, snapshot.Rotation * Vector3.forward, faceSize, snapshot.FarDistance,
                    lightingVersion, snapshot.FogEnabled)
                {
                    PrecipitationSuppressed = snapshot.SuppressPrecipitation,
                    SceneFogShape = sceneFogShape
                };
            }
            finally
            {
                if (!retained)
                {
                    Release(color); Release(distance); Release(sky); Release(fogColor);
                }
                // The finally block frees these whether the build finished, stopped early or
                // threw; Release and the null-conditional skip any target that was never
                // allocated.
                Release(skyStaging);
                Release(fogColorStaging);
                planeDistance?.Release();
                Object.Destroy(combine);
                // Occlusion state tied to the camera is released before the camera's object is
                // destroyed.
                if (rigObject != null)
                    PortalOcclusion.Release(rigObject.GetComponent<Camera>());
                Object.Destroy(rigObject);
                Release(reflection); Release(reflectionDistance);
            }
        }

        /// <summary>
        /// A unit-radius UV sphere built once and cached. Its 24 rings by 48 sectors give 25 × 49 =
        /// 1225 vertices, including a duplicated seam column and pole rows, and 24 × 48 × 2 = 2304
        /// triangles.
        /// </summary>
        private static Mesh FogShell
        {
            get
            {
                if (_fogShell != null) return _fogShell;
                var vertices = new List<Vector3>();
                var triangles = new List<int>();
                const int rings = 24, sectors = 48;
                for (int ring = 0; ring <= rings; ring++)
                    for (int sector = 0; sector <= sectors; sector++)
                    {
                        // Theta runs pole to pole over 0..π and phi runs once around over 0..2π,
                        // which places the polar axis on y.
                        float theta = Mathf.PI * ring / rings;
                        float phi = Mathf.PI * 2f * sector / sectors;
                        vertices.Add(new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta),
                            Mathf.Sin(theta) * Mathf.Sin(phi)));
                    }
                for (int ring = 0; ring < rings; ring++)
                    for (int sector = 0; sector < sectors; sector++)
                    {
                        // Each quad joins a vertex, its neighbour in the next ring (an offset of
                        // sectors + 1) and the vertices after them, forming two triangles.
                        int first = ring * (sectors + 1) + sector, second = first + sectors + 1;
                        triangles.Add(first); triangles.Add(second); triangles.Add(first + 1);
                        triangles.Add(first + 1); triangles.Add(second); triangles.Add(second + 1);
                    }
                _fogShell = new Mesh { name = "Frozen portal fog shell", hideFlags = HideFlags.HideAndDontSave };
                _fogShell.SetVertices(vertices); _fogShell.SetTriangles(triangles, 0);
                _fogShell.RecalculateNormals();
                // Bounds span the unit sphere at -1..1 on each axis; the TRS scale at draw time
                // enlarges them along with the mesh.
                _fogShell.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
                return _fogShell;
            }
        }

        /// <summary>
        /// A black, non-glossy, non-metallic Standard material with specular highlights and
        /// reflections turned off, so the shell surface adds no light of its own; it is cached
        /// after first use.
        /// </summary>
        private static Material FogShellMaterial
        {
            get
            {
                if (_fogShellMaterial != null) return _fogShellMaterial;
                _fogShellMaterial = new Material(PortalProjection.FindShader("Standard"))
                    { hideFlags = HideFlags.HideAndDontSave };
                _fogShellMaterial.color = UnityEngine.Color.black;
                _fogShellMaterial.SetFloat("_Glossiness", 0f);
                _fogShellMaterial.SetFloat("_Metallic", 0f);
                _fogShellMaterial.SetFloat("_SpecularHighlights", 0f);
                _fogShellMaterial.SetFloat("_GlossyReflections", 0f);
                _fogShellMaterial.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                _fogShellMaterial.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
                return _fogShellMaterial;
            }
        }

        /// <summary>
        /// Builds a six-slice 2D array for the cube faces. Mips, when requested, wait for explicit
        /// GenerateMips calls and use trilinear filtering; without mips the array uses point
        /// filtering. If Create fails, the texture is freed before the exception is rethrown.
        /// </summary>
        private static RenderTexture CreateArray(int size, RenderTextureFormat format,
            bool mips, string name)
        {
            var texture = new RenderTexture(size, size, 0, format)
            {
                name = name, hideFlags = HideFlags.HideAndDontSave,
                dimension = UnityEngine.Rendering.TextureDimension.Tex2DArray, volumeDepth = 6,
                useMipMap = mips, autoGenerateMips = false,
                filterMode = mips ? FilterMode.Trilinear : FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            try { texture.Create(); return texture; }
            catch { Release(texture); throw; }
        }

        /// <summary>
        /// Unity's overloaded null test also skips textures that were already destroyed.
        /// </summary>
        private static void Release(RenderTexture texture)
        {
            if (texture == null) return;
            texture.Release(); Object.Destroy(texture);
        }

        /// <summary>
        /// Frees the four arrays the capture owns; the build's temporaries were freed when the
        /// build ended.
        /// </summary>
        public void Dispose()
        {
            Color.Release(); Object.Destroy(Color);
            Distance.Release(); Object.Destroy(Distance);
            Far.Release(); Object.Destroy(Far);
            FogColor.Release(); Object.Destroy(FogColor);
        }

        /// <summary>
        /// Six face directions, +X, -X, +Y, -Y, +Z and -Z, indexed by slice.
        /// </summary>
        internal static readonly Vector3[] FaceForward =
            { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };

        /// <summary>
        /// Up vectors paired with FaceForward; the vertical faces use back and forward because an
        /// up vector cannot be parallel to the view direction.
        /// </summary>
        internal static readonly Vector3[] FaceUp =
            { Vector3.up, Vector3.up, Vector3.back, Vector3.forward, Vector3.up, Vector3.up };
    }
}
