/*
 * Renders six 90-degree faces from a point above the gate and reads each one back from the GPU,
 * optionally with a per-pixel distance code. A worker thread unpremultiplies the pixels and packs
 * the codes, then each face becomes a mipmapped, compressed texture on its own sphere patch under
 * the gate's root. BackdropSteps is an iterator: every `yield return true` pauses the capture
 * until the caller resumes it. A CaptureSession carries the hidden-renderer and light state and
 * the timing mark across those pauses. Each render is wrapped in a
 * HidePortalGeometry/RestorePortalGeometry pair, and the outer finally frees every target, the
 * camera and the command buffer when the iterator ends, throws or is disposed.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace PortalPreview
{
    internal sealed partial class PortalSnapshot : System.IDisposable
    {
        /// <summary>
        /// Yields true whenever it pauses for the next step and ends with yield break when no main
        /// camera exists. The budget decides when to pause: Spent is checked between faces and
        /// before compression, while IsUnlimited turns every wait into a blocking wait.
        /// </summary>
        internal IEnumerator<bool> BackdropSteps(CaptureBudget budget)
        {
            CaptureSession session = new CaptureSession();
            session.snapshot = this;
            Camera cameraBase = Utils.GetMainCamera();
            if (cameraBase == null) yield break;

            // Diagnostics read back every face, so they run without a budget.
            bool diagnose = BackdropDiagnostics != null;
            if (diagnose) budget = CaptureBudget.Unlimited;
            // The face size is clamped to at least VisibilityFaceSize and at most 2048. For
            // example, with a profile size of 512 and a smaller VisibilityFaceSize, size stays
            // 512, samples becomes 2, the target is 1024x1024 and the resolve is 512x512.
            session.size = Mathf.Clamp(BackdropSizeOverride ?? HardwareProfile.BackdropSize, VisibilityFaceSize, 2048);

            // A face below 2048px is rendered at twice its size and sampled back down.
            int samples = session.size < 2048 ? 2 : 1;
            BackdropFaceSize = session.size;
            // The capture point is lifted by CenterHeight along the gate's rotated up axis, not
            // along world up.
            Vector3 origin = Position + Rotation * new Vector3(0f, Shape.CenterHeight, 0f);
            // Faces run +X, -X, +Y, -Y, +Z, -Z. The face index is also passed to DistanceTexture
            // and used in object names, so reordering this array changes which texture each face
            // receives.
            Vector3[] forwards = new Vector3[] {
                Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back
            };
            // The up and down faces need an up vector that is not parallel to their forward.
            Vector3[] ups = new Vector3[] {
                Vector3.up, Vector3.up, Vector3.forward, Vector3.back, Vector3.up, Vector3.up
            };
            float sphereRadius = BackdropDistance;

            // The capture owns its targets and releases them when it ends.
            RenderTexture target = null;
            RenderTexture resolve = null;
            RenderTexture distance = null;
            GameObject cameraObject = null;
            Camera renderCamera = null;
            // Distance codes are produced only when both backdrop shaders are loaded and BC4 is
            // supported. Otherwise codes stays null for every face and BackdropMaterial receives a
            // null distance texture.
            bool useDistance = PortalShaders.Backdrop != null && PortalShaders.BackdropDistance != null
                ? SystemInfo.SupportsTextureFormat(TextureFormat.BC4)
                : false;
            session.linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            Material distanceMaterial = null;
            CommandBuffer distanceCommand = null;
            session.hiddenStates = new Dictionary<Renderer, bool>();
            session.lightStates = new Dictionary<Light, bool>();
            session.shownByVpo = new List<Renderer>();
            // The active render texture is saved so the outer finally can hand it back if a
            // capture target is still active.
            RenderTexture restoreTexture = RenderTexture.active;
            StringBuilder diagnosis = diagnose ? new StringBuilder() : null;
            // Each counter sums one stage over all six faces and is reported once at the end.
            long renderTicks = 0, readTicks = 0, uploadTicks = 0, mipTicks = 0, compressTicks = 0;
            // The mark set here is where timing starts. Bare Elapsed calls later in the loop
            // discard time spent paused or waiting, so that time lands in no stage's counter.
            session.tMark = Stopwatch.GetTimestamp();
            try
            {
                // Only the oversized target has a 24-bit depth buffer, because the camera renders
                // into it. The resolve target needs no depth, since it only receives the bilinear
                // downsample.
                target = new RenderTexture(session.size * samples, session.size * samples, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                target.name = "Frozen portal backdrop target";
                target.hideFlags = HideFlags.HideAndDontSave;
                target.filterMode = FilterMode.Bilinear;
                target.wrapMode = TextureWrapMode.Clamp;
                resolve = new RenderTexture(session.size, session.size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                resolve.name = "Frozen portal backdrop resolve";
                resolve.hideFlags = HideFlags.HideAndDontSave;
                resolve.filterMode = FilterMode.Bilinear;
                resolve.wrapMode = TextureWrapMode.Clamp;
                cameraObject = new GameObject("Frozen portal backdrop camera");
                cameraObject.hideFlags = HideFlags.HideAndDontSave;
                renderCamera = cameraObject.AddComponent<Camera>();
                target.Create();
                resolve.Create();
                // The camera copies the main camera's settings and is then disabled, so it draws
                // only when Render is called explicitly below.
                renderCamera.CopyFrom(cameraBase);
                renderCamera.enabled = false;
                renderCamera.targetTexture = target;
                if (useDistance)
                {
                    distance = new RenderTexture(session.size, session.size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                    distance.name = "Frozen portal backdrop distance target";
                    distance.hideFlags = HideFlags.HideAndDontSave;
                    distance.Create();
                    distanceMaterial = new Material(PortalShaders.BackdropDistance);
                    distanceMaterial.hideFlags = HideFlags.HideAndDontSave;
                    // The shader receives the supersampling factor and the full render width, for
                    // example (2, 1024) for a 512 face.
                    distanceMaterial.SetVector("_PortalBackdropSamples", new Vector4(samples, session.size * samples, 0f, 0f));
                    distanceCommand = new CommandBuffer();
                    distanceCommand.name = "Frozen portal backdrop distances";
                    distanceCommand.Blit(BuiltinRenderTextureType.CameraTarget, distance, distanceMaterial);
                    renderCamera.depthTextureMode |= DepthTextureMode.Depth;
                    renderCamera.AddCommandBuffer(CameraEvent.AfterEverything, distanceCommand);
                }
                renderCamera.transform.position = origin;
                renderCamera.aspect = 1f;
                renderCamera.fieldOfView = 90f;
                renderCamera.nearClipPlane = 0.1f;
                // The far plane is never shorter than 1200, even if the main camera's is.
                renderCamera.farClipPlane = Mathf.Max(1200f, cameraBase.farClipPlane);
                renderCamera.allowHDR = false;
                renderCamera.allowMSAA = false;
                renderCamera.useOcclusionCulling = false;
                // The gate's own layer is removed from the mask because finished backdrop spheres
                // are placed on it, which keeps earlier faces out of later renders.
                renderCamera.cullingMask = cameraBase.cullingMask & ~(1 << _layer);
                renderCamera.clearFlags = CameraClearFlags.SolidColor;
                // Transparent black is the clear colour, so pixels where nothing was drawn are
                // read back with zero alpha.
                renderCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);

                for (int face = 0; face < forwards.Length; face++)
                {
                    Color32[] pixels = null;
                    byte[] codes = null;
                    byte[] codesCompressed = null;

                    // A spent budget hands the remaining faces on to the next frame.
                    if (face > 0 && budget.Spent)
                        yield return true;
                    Quaternion rotation = Quaternion.LookRotation(forwards[face], ups[face]);
                    session.Elapsed();
                    AsyncGPUReadbackRequest distanceRequest = default;
                    AsyncGPUReadbackRequest request;
                    // The active texture is captured again for each face, because it may have
                    // changed while the capture was paused.
                    restoreTexture = RenderTexture.active;
                    // Geometry stays hidden only for the render and the readback requests.
                    // Restoring in finally keeps a throwing render from leaving the gate's
                    // renderers switched off.
                    session.HidePortalGeometry();
                    try
                    {
                        renderCamera.transform.rotation = rotation;
                        renderCamera.ResetProjectionMatrix();
                        renderCamera.Render();

                        // Sample the render down to the face size before reading it back.
                        Graphics.Blit(target, resolve);
                        request = AsyncGPUReadback.Request(resolve, 0, resolve.graphicsFormat);
                        if (useDistance)
                            distanceRequest = AsyncGPUReadback.Request(distance, 0, distance.graphicsFormat);
                    }
                    finally
                    {
                        session.RestorePortalGeometry();
                        RenderTexture.active = restoreTexture;
                    }
                    renderTicks += session.Elapsed();

                    // With a limited budget, the capture yields each frame until both readbacks
                    // finish. With an unlimited budget, it blocks on both and leaves the loop at
                    // once.
                    while (!request.done || (useDistance && !distanceRequest.done))
                    {
                        if (budget.IsUnlimited) { request.WaitForCompletion(); if (useDistance) distanceRequest.WaitForCompletion(); break; }
                        yield return true;
                    }
                    session.Elapsed();
                    // A failed readback throws. The outer finally still restores the scene and
                    // frees the targets.
                    if (request.hasError || (useDistance && distanceRequest.hasError))
                        throw new System.InvalidOperationException("The panorama's readback failed.");
                    // The readback data is copied into a managed array because the worker task and
                    // SetPixels32 both use it after this step.
                    pixels = request.GetData<Color32>().ToArray();
                    codes = null;
                    if (useDistance)
                    {
                        NativeArray<Color32> distancePixels = distanceRequest.GetData<Color32>();
                        // Only the red channel is kept, as one byte per pixel.
                        codes = new byte[distancePixels.Length];
                        for (int index = 0; index < codes.Length; index++)
                            codes[index] = distancePixels[index].r;
                    }
                    readTicks += session.Elapsed();

                    // Unpremultiply and pack the distance codes off the main thread.
                    codesCompressed = null;
                    // The task writes codesCompressed through the closure. The variable is read
                    // only after the task has completed.
                    Task unpremultiply = Task.Run(() =>
                    {
                        Unpremultiply(pixels, session.size, session.linear);
                        if (codes != null)
                            codesCompressed = DistanceCodes(codes, pixels, session.size);
                    });
                    while (!unpremultiply.IsCompleted)
                    {
                        if (budget.IsUnlimited) { unpremultiply.Wait(); break; }
                        yield return true;
                    }
                    // GetResult rethrows any exception raised on the worker thread here on the
                    // main thread.
                    unpremultiply.GetAwaiter().GetResult();
                    session.Elapsed();

                    // The texture is added to _owned right after creation, before any later step
                    // can throw.
                    Texture2D texture = new Texture2D(session.size, session.size, TextureFormat.RGBA32, true);
                    _owned.Add(texture);
                    texture.name = "Frozen portal backdrop face " + face;
                    texture.hideFlags = HideFlags.HideAndDontSave;
                    texture.filterMode = FilterMode.Trilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.SetPixels32(pixels);
                    Texture2D distanceTexture = codesCompressed != null ? DistanceTexture(codesCompressed, session.size, face) : null;
                    uploadTicks += session.Elapsed();
                    // The texture stays readable so that the diagnostic GetPixels32 calls and
                    // Compress can still use its pixels.
                    texture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
                    mipTicks += session.Elapsed();

                    // Diagnostics compare the uncompressed upload with the compressed result.
                    Color32[] uploaded = diagnose ? texture.GetPixels32() : null;
                    // If the budget is spent, compression waits for the next step.
                    if (budget.Spent) yield return true;
                    session.Elapsed();
                    texture.Compress(highQuality: false);
                    compressTicks += session.Elapsed();
                    if (uploaded != null)
                    {
                        // The diagnostics render the scene again, so portal geometry is hidden
                        // around that call as well.
                        session.HidePortalGeometry();
                        try { DiagnoseBackdropFace(renderCamera, cameraBase, face, session.size, uploaded, texture.GetPixels32(), diagnosis); }
                        finally { session.RestorePortalGeometry(); }
                    }

                    // Each face gets its own sphere patch at sphereRadius, oriented by that face's
                    // rotation.
                    Mesh mesh = BackdropSpherePatch(origin, rotation, sphereRadius);
                    Material material = BackdropMaterial(texture, distanceTexture);
                    material.name = "Frozen portal backdrop material " + face;
                    GameObject instance = new GameObject("Frozen portal backdrop sphere " + face);
                    _owned.Add(instance);
                    instance.layer = _layer;
                    instance.hideFlags = HideFlags.HideAndDontSave;
                    instance.transform.SetParent(_root.transform, false);
                    _backdropFaces.Add(instance.transform);
                    instance.AddComponent<MeshFilter>().sharedMesh = mesh;
                    // The patch goes on the gate's layer, which the capture camera excludes.
                    MeshRenderer renderer = instance.AddComponent<MeshRenderer>();
                    // A close mesh would otherwise read the portal's own light probes;
                    // the backdrop is already a wash of light expressed in the texture.
                    renderer.sharedMaterial = material;
                    // Shadows, probes and motion vectors are switched off because the backdrop's
                    // lighting is already baked into its texture.
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    renderer.lightProbeUsage = LightProbeUsage.Off;
                    renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                    renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                }
                // One line of per-stage milliseconds, summed over all faces, is passed to
                // StallProfile.
                string renderTimings = string.Format("panorama {0}px x{1}: render+distances {2:F0}, read {3:F0}, ",
                    session.size, samples, Milliseconds(renderTicks), Milliseconds(readTicks));
                string uploadTimings = string.Format("pixels {0:F0}, mips {1:F0}, compress {2:F0} ms",
                    Milliseconds(uploadTicks), Milliseconds(mipTicks), Milliseconds(compressTicks));
                StallProfile.Note(renderTimings + uploadTimings);
            }
            finally
            {
                // The scene is restored again here because an exception may have occurred between
                // a hide and its matching restore.
                session.RestorePortalGeometry();
                RestoreLiveMist();
                if (RenderTexture.active != null)
                {
                    // The active texture is reset only if it is one of this capture's targets, so
                    // unrelated render state is left alone.
                    if (RenderTexture.active == target || RenderTexture.active == resolve || RenderTexture.active == distance)
                        RenderTexture.active = restoreTexture;
                }
                // The camera's target is detached before the target texture is released and
                // destroyed.
                if (renderCamera != null) renderCamera.targetTexture = null;
                if (renderCamera != null && distanceCommand != null)
                    renderCamera.RemoveCommandBuffer(CameraEvent.AfterEverything, distanceCommand);
                distanceCommand?.Release();
                if (distance != null)
                {
                    distance.Release();
                    Object.Destroy(distance);
                }
                Object.Destroy(distanceMaterial);
                if (target != null)
                {
                    target.Release();
                    Object.Destroy(target);
                }
                if (resolve != null)
                {
                    resolve.Release();
                    Object.Destroy(resolve);
                }
                if (cameraObject != null) Object.Destroy(cameraObject);
                if (diagnosis != null) WriteBackdropDiagnosis(diagnosis);
            }
        }

        private sealed partial class CaptureSession
        {
            /// <summary>
            /// A renderer's original forceRenderingOff is recorded only the first time it is
            /// hidden, so repeated calls never overwrite the true original value. Renderers that
            /// show only far mist, and backdrop water, stay visible.
            /// </summary>
            internal void HidePortalGeometry()
            {
                foreach (Renderer renderer in snapshot._capturedSources)
                {
                    if (renderer == null || snapshot.ShowFarMistOnly(renderer) || IsBackdropWaterRenderer(renderer)) continue;
                    if (!hiddenStates.ContainsKey(renderer)) hiddenStates[renderer] = renderer.forceRenderingOff;
                    renderer.forceRenderingOff = true;
                }
                foreach (Renderer renderer in snapshot._backdropExcludedSources)
                {
                    if (renderer == null) continue;
                    if (!hiddenStates.ContainsKey(renderer)) hiddenStates[renderer] = renderer.forceRenderingOff;
                    renderer.forceRenderingOff = true;
                }

                // The water's VPO material disables its mesh renderer and draws
                // from command buffers; enable the renderer for the capture.
                foreach (Renderer renderer in snapshot._backdropVpoSources)
                {
                    // Only renderers whose material draws through command buffers are enabled.
                    // They are recorded so that the restore can disable them again.
                    if (renderer == null || !VpoBridge.DrawsInstead(renderer)) continue;
                    renderer.enabled = true;
                    shownByVpo.Add(renderer);
                }

                // Lights that belong to excluded sources are switched off for the capture.
                foreach (Light light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                {
                    if (light != null && snapshot.ShouldExcludeCaptureSource(light.transform) && !lightStates.ContainsKey(light))
                    {
                        lightStates[light] = light.enabled;
                        light.enabled = false;
                    }
                }
            }

            /// <summary>
            /// Restores recorded render flags, disables the VPO renderers that were enabled for the
            /// capture, puts the live mist back and restores lights. Each collection is cleared
            /// afterwards, so the next hide records fresh states and a second restore changes
            /// nothing.
            /// </summary>
            internal void RestorePortalGeometry()
            {
                foreach (KeyValuePair<Renderer, bool> pair in hiddenStates) if (pair.Key != null) pair.Key.forceRenderingOff = pair.Value;
                hiddenStates.Clear();
                foreach (Renderer renderer in shownByVpo) if (renderer != null) renderer.enabled = false;
                shownByVpo.Clear();

                snapshot.PutBackLiveMist();
                foreach (KeyValuePair<Light, bool> pair in lightStates) if (pair.Key != null) pair.Key.enabled = pair.Value;
                lightStates.Clear();
            }
        }
    }
}
