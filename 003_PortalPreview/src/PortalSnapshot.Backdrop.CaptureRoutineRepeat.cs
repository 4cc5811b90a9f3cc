/*
 * Builds a six-face panorama around the portal as a coroutine that spreads its work over frames
 * according to a budget. For each face, a disabled camera copied from the main camera renders to
 * an offscreen target. The image is downsampled and read back asynchronously, with an optional
 * distance pass alongside it. Pixel conversion then runs on a worker task, and the result is
 * uploaded as a mipmapped, compressed texture on a sphere patch under the root. Capture sources
 * are hidden around each render through state dictionaries shared by the local helpers. The
 * finally block releases every temporary object when the iterator finishes, throws or is disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace PortalPreview;

internal sealed partial class PortalSnapshot : IDisposable
{
    /// <summary>
    /// Every yield returns true to ask for another frame. The routine ends once all six faces are
    /// built, or at once if there is no main camera.
    /// </summary>
    private IEnumerator<bool> CaptureRoutine(CaptureBudget budget)
    {
        var fieldCamera = Utils.GetMainCamera();
        // Nothing has been allocated yet, so leaving here needs no cleanup.
        if (fieldCamera == null)
        {
            yield break;
        }

        // With an unlimited budget, readbacks and conversion are waited on synchronously rather
        // than resumed across frames.
        var backdropDiagnostic = BackdropDiagnostics != null;
        if (backdropDiagnostic)
        {
            budget = CaptureBudget.Unlimited;
        }

        // The size is clamped to the range from VisibilityFaceSize to 2048. Below 2048 the render
        // is supersampled: a size of 1024 renders into a 2048 target and is halved back to 1024,
        // while a size of 2048 renders at 2048 with one sample.
        var size = Mathf.Clamp(BackdropSizeOverride ?? HardwareProfile.BackdropSize, VisibilityFaceSize, 2048);
        var backdropSamples = size < 2048 ? 2 : 1;
        BackdropFaceSize = size;
        // The six directions are listed in the order +X, -X, +Y, -Y, +Z, -Z, and each one pairs by
        // index with the up vector below.
        var directions = new[]
        {
            Vector3.right, Vector3.left, Vector3.up,
            Vector3.down, Vector3.forward, Vector3.back
        };
        // The up and down faces use forward and back as their up vector, because LookRotation
        // needs an up that is not parallel to the view direction.
        var baseUps = new[]
        {
            Vector3.up, Vector3.up, Vector3.forward,
            Vector3.back, Vector3.up, Vector3.up
        };
        // The capture point is raised by Shape.CenterHeight along the portal's own rotated up
        // axis.
        var backdropCenter = Position + Rotation * new Vector3(0f, Shape.CenterHeight, 0f);
        var backdropDistance = BackdropDistance;
        RenderTexture targetTexture = null;
        RenderTexture resolveTexture = null;
        RenderTexture distanceTarget = null;
        GameObject cameraObject = null;
        Camera camera = null;
        // The distance pass needs both shaders and BC4 support. Without it, faces get colour only
        // and faceCompressed stays null.
        var distanceCapture = PortalShaders.Backdrop != null &&
                              PortalShaders.BackdropDistance != null &&
                              SystemInfo.SupportsTextureFormat(TextureFormat.BC4);
        var linearFrame = QualitySettings.activeColorSpace == ColorSpace.Linear;
        Material distanceMaterial = null;
        CommandBuffer distanceBlit = null;
        // Each dictionary keeps an object's original state only from the first time it is hidden,
        // so hiding it again cannot overwrite that state with the hidden value.
        var hiddenStates = new Dictionary<Renderer, bool>();
        var lightStates = new Dictionary<Light, bool>();
        var activeTexture = RenderTexture.active;
        StringBuilder diagnosis = backdropDiagnostic ? new StringBuilder() : null;
        var shotRender = 0L;
        var shotRead = 0L;
        var shotPixels = 0L;
        var shotMips = 0L;
        var shotCompress = 0L;
        // tMark is the single moving timestamp that Step measures from.
        var tMark = Stopwatch.GetTimestamp();
        try
        {
            // The supersampled colour target carries a 24-bit depth buffer. The resolve texture
            // needs none, since it only receives a blit.
            targetTexture = new RenderTexture(size * backdropSamples, size * backdropSamples, 24,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            targetTexture.name = "Frozen portal backdrop target";
            targetTexture.hideFlags = HideFlags.HideAndDontSave;
            targetTexture.filterMode = FilterMode.Bilinear;
            targetTexture.wrapMode = TextureWrapMode.Clamp;
            resolveTexture = new RenderTexture(size, size, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            resolveTexture.name = "Frozen portal backdrop resolve";
            resolveTexture.hideFlags = HideFlags.HideAndDontSave;
            resolveTexture.filterMode = FilterMode.Bilinear;
            resolveTexture.wrapMode = TextureWrapMode.Clamp;
            cameraObject = new GameObject("Frozen portal backdrop camera");
            cameraObject.hideFlags = HideFlags.HideAndDontSave;
            camera = cameraObject.AddComponent<Camera>();
            targetTexture.Create();
            resolveTexture.Create();
            // Settings are copied from the main camera first and overridden below. A disabled
            // camera renders only through the explicit Render call.
            camera.CopyFrom(fieldCamera);
            camera.enabled = false;
            camera.targetTexture = targetTexture;
            if (distanceCapture)
            {
                distanceTarget = new RenderTexture(size, size, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                distanceTarget.name = "Frozen portal backdrop distance target";
                distanceTarget.hideFlags = HideFlags.HideAndDontSave;
                distanceTarget.Create();
                distanceMaterial = new Material(PortalShaders.BackdropDistance);
                distanceMaterial.hideFlags = HideFlags.HideAndDontSave;
                // The shader receives the sample count in x and the supersampled target width in
                // y.
                distanceMaterial.SetVector("_PortalBackdropSamples",
                    new Vector4(backdropSamples, size * backdropSamples, 0f, 0f));
                distanceBlit = new CommandBuffer();
                distanceBlit.name = "Frozen portal backdrop distances";
                // After everything else in each Render, the camera's final target is blitted
                // through the distance material into distanceTarget. The depth texture mode set
                // next supplies depth to that material.
                distanceBlit.Blit(BuiltinRenderTextureType.CameraTarget, distanceTarget, distanceMaterial);
                camera.depthTextureMode |= DepthTextureMode.Depth;
                camera.AddCommandBuffer(CameraEvent.AfterEverything, distanceBlit);
            }

            camera.transform.position = backdropCenter;
            camera.aspect = 1f;
            camera.fieldOfView = 90f;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = Mathf.Max(1200f, fieldCamera.farClipPlane);
            camera.allowHDR = false;
            camera.allowMSAA = false;
            camera.useOcclusionCulling = false;
            // Excluding the portal's own layer keeps sphere patches from earlier faces, which are
            // put on _layer further down, out of later captures.
            camera.cullingMask = fieldCamera.cullingMask & ~(1 << _layer);
            camera.clearFlags = CameraClearFlags.SolidColor;
            // The background is cleared to zero alpha, so pixels that nothing drew have alpha 0.
            camera.backgroundColor = new Color(0f, 0f, 0f, 0f);

            for (var face = 0; face < directions.Length; face++)
            {
                Color32[] faceData = null;
                byte[] farCodes = null;
                byte[] faceCompressed = null;
                // The first face always starts without yielding. Later faces yield first if the
                // budget is already spent.
                if (face > 0 && budget.Spent)
                {
                    yield return true;
                }
                var rotation = Quaternion.LookRotation(directions[face], baseUps[face]);
                // This Step discards the time spent before rendering, so shotRender counts only
                // the render and the readback requests.
                Step();
                AsyncGPUReadbackRequest readback;
                var distanceRead = default(AsyncGPUReadbackRequest);
                // The active texture is read again for each face, so the restore puts back
                // whatever was active just before this render.
                activeTexture = RenderTexture.active;
                HideForBackdropCapture();
                try
                {
                    camera.transform.rotation = rotation;
                    camera.ResetProjectionMatrix();
                    camera.Render();
                    // With two samples, a bilinear blit to half size averages the supersampled
                    // pixels down to face size.
                    Graphics.Blit(targetTexture, resolveTexture);
                    readback = AsyncGPUReadback.Request(
                        resolveTexture, 0, resolveTexture.graphicsFormat, null);
                    if (distanceCapture)
                    {
                        distanceRead = AsyncGPUReadback.Request(
                            distanceTarget, 0, distanceTarget.graphicsFormat, null);
                    }
                }
                finally
                {
                    // Renderers and lights come back even if Render throws.
                    RestoreAfterBackdropCapture();
                    RenderTexture.active = activeTexture;
                }
                shotRender += Step();
                // The && binds tighter than ||, so the distance readback is waited on only when
                // the distance pass is used. With an unlimited budget the loop blocks and then
                // checks again; otherwise it yields once per frame.
                while (!readback.done || distanceCapture && !distanceRead.done)
                {
                    if (budget.IsUnlimited)
                    {
                        readback.WaitForCompletion();
                        if (distanceCapture)
                        {
                            distanceRead.WaitForCompletion();
                        }
                        continue;
                    }

                    yield return true;
                }

                // This discards the waiting time, so shotRead measures only copying the data out.
                Step();
                if (readback.hasError || distanceCapture && distanceRead.hasError)
                {
                    // The exception goes through the outer finally, which releases the textures
                    // and camera.
                    throw new InvalidOperationException("The panorama's readback failed.");
                }

                // The pixels are copied into a managed array that the worker task mutates in
                // place.
                faceData = readback.GetData<Color32>().ToArray();
                farCodes = null;
                if (distanceCapture)
                {
                    // Only the red channel of the distance output is kept, one byte per pixel.
                    var data = distanceRead.GetData<Color32>();
                    farCodes = new byte[data.Length];
                    for (var i = 0; i < farCodes.Length; i++)
                    {
                        farCodes[i] = data[i].r;
                    }
                }
                // Only the readback reads are measured here; the drawing is done.
                shotRead += Step();
                faceCompressed = null;
                // Unpremultiply rewrites faceData on the worker thread. faceCompressed is assigned
                // inside the closure, and it is read only after the task completes.
                var converting = Task.Run(() =>
                {
                    Unpremultiply(faceData, size, linearFrame);
                    if (farCodes != null)
                    {
                        faceCompressed = DistanceCodes(farCodes, faceData, size);
                    }
                });
                while (!converting.IsCompleted)
                {
                    if (budget.IsUnlimited)
                    {
                        converting.Wait();
                        continue;
                    }

                    yield return true;
                }

                // GetResult rethrows any exception from the task on this thread.
                var converted = converting.GetAwaiter();
                converted.GetResult();
                Step();
                // _owned keeps the texture so it can be destroyed with the snapshot, even if a
                // later step fails.
                var texture = new Texture2D(size, size, TextureFormat.RGBA32, true);
                _owned.Add(texture);
                texture.name = "Frozen portal backdrop face " + face;
                texture.hideFlags = HideFlags.HideAndDontSave;
                texture.filterMode = FilterMode.Trilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.SetPixels32(faceData);
                var faceDistance = faceCompressed == null ? null : DistanceTexture(faceCompressed, size, face);
                shotPixels += Step();
                // This generates the mipmaps and keeps the texture readable, which the later
                // Compress and GetPixels32 calls rely on.
                texture.Apply(true, false);
                shotMips += Step();
                // The diagnostic copy is taken before compression, so both the uncompressed and
                // compressed pixels reach DiagnoseBackdropFace.
                var diagnosisCopy = backdropDiagnostic ? texture.GetPixels32() : null;
                // Compression is put off to a later frame if this face has used up the budget.
                if (budget.Spent)
                {
                    yield return true;
                }
                Step();
                texture.Compress(false);
                shotCompress += Step();
                if (diagnosisCopy != null)
                {
                    // The capture sources are hidden again while the diagnosis runs, because it is
                    // handed the capture camera.
                    HideForBackdropCapture();
                    try
                    {
                        DiagnoseBackdropFace(camera, fieldCamera, face, size, diagnosisCopy,
                            texture.GetPixels32(), diagnosis);
                    }
                    finally
                    {
                        RestoreAfterBackdropCapture();
                    }
                }
                // Each face becomes a patch of a sphere of radius backdropDistance around the
                // capture point, oriented by that face's rotation.
                var mesh = BackdropSpherePatch(backdropCenter, rotation, backdropDistance);
                var material = BackdropMaterial(texture, faceDistance);
                material.name = "Frozen portal backdrop material " + face;
                var owner = new GameObject("Frozen portal backdrop sphere " + face);
                _owned.Add(owner);
                // Putting the patch on _layer keeps it out of the capture camera's culling mask
                // for the remaining faces.
                owner.layer = _layer;
                owner.hideFlags = HideFlags.HideAndDontSave;
                owner.transform.SetParent(_root.transform, false);
                _backdropFaces.Add(owner.transform);
                owner.AddComponent<MeshFilter>().sharedMesh = mesh;
                var facePanel = owner.AddComponent<MeshRenderer>();
                facePanel.sharedMaterial = material;
                facePanel.shadowCastingMode = ShadowCastingMode.Off;
                facePanel.receiveShadows = false;
                facePanel.lightProbeUsage = LightProbeUsage.Off;
                facePanel.reflectionProbeUsage = ReflectionProbeUsage.Off;
                facePanel.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            }

            // Each total is the sum of its stage over all six faces, converted from Stopwatch
            // ticks by Ms.
            StallProfile.Note($"panorama {size}px x{backdropSamples}: render+distances " +
                $"{Ms(shotRender):F0}, read {Ms(shotRead):F0}, " +
                $"pixels {Ms(shotPixels):F0}, mips {Ms(shotMips):F0}, " +
                $"compress {Ms(shotCompress):F0} ms");
        }
        finally
        {
            // If the routine stopped between hiding and restoring, this puts the renderers and
            // lights back. It does nothing when the dictionaries are empty.
            RestoreAfterBackdropCapture();
            RestoreLiveMist();
            // The active texture is reset only if it still points at one of the temporary targets
            // about to be destroyed.
            if (RenderTexture.active != null &&
                (RenderTexture.active == targetTexture || RenderTexture.active == resolveTexture ||
                 RenderTexture.active == distanceTarget))
            {
                RenderTexture.active = activeTexture;
            }
            if (camera != null)
            {
                // The camera is detached from the target and the command buffer before those
                // objects are released.
                camera.targetTexture = null;
                if (distanceBlit != null)
                {
                    camera.RemoveCommandBuffer(CameraEvent.AfterEverything, distanceBlit);
                }
            }
            distanceBlit?.Release();
            if (distanceTarget != null)
            {
                distanceTarget.Release();
                UnityEngine.Object.Destroy(distanceTarget);
            }
            UnityEngine.Object.Destroy(distanceMaterial);
            if (targetTexture != null)
            {
                targetTexture.Release();
                UnityEngine.Object.Destroy(targetTexture);
            }
            if (resolveTexture != null)
            {
                resolveTexture.Release();
                UnityEngine.Object.Destroy(resolveTexture);
            }
            if (cameraObject != null)
            {
                UnityEngine.Object.Destroy(cameraObject);
            }
            if (diagnosis != null)
            {
                // The diagnosis is written even when the capture failed partway.
                WriteBackdropDiagnosis(diagnosis);
            }
        }

        // Step returns the ticks since its previous call and moves the mark forward, so a call
        // whose result is ignored starts a fresh interval.
        long Step()
        {
            var now = Stopwatch.GetTimestamp();
            var elapsed = now - tMark;
            tMark = now;
            return elapsed;
        }

        void HideForBackdropCapture()
        {
            foreach (Renderer source in _capturedSources)
            {
                // Sources marked by ShowFarMistOnly or IsBackdropWaterRenderer stay visible in the
                // backdrop. Every other captured renderer is forced off.
                if (source == null || ShowFarMistOnly(source) || IsBackdropWaterRenderer(source))
                {
                    continue;
                }
                if (!hiddenStates.ContainsKey(source))
                {
                    hiddenStates[source] = source.forceRenderingOff;
                }
                source.forceRenderingOff = true;
            }
            foreach (Renderer source in _backdropExcludedSources)
            {
                if (source == null)
                {
                    continue;
                }
                if (!hiddenStates.ContainsKey(source))
                {
                    hiddenStates[source] = source.forceRenderingOff;
                }
                source.forceRenderingOff = true;
            }
            // The scene is searched for lights on each call. Lights already recorded are skipped,
            // so their first enabled state is the one kept.
            foreach (var light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (light == null || !ShouldExcludeCaptureSource(light.transform) ||
                    lightStates.ContainsKey(light))
                {
                    continue;
                }
                lightStates[light] = light.enabled;
                light.enabled = false;
            }
        }

        // Both dictionaries are cleared after restoring, so the next hide records current states
        // instead of stale ones.
        void RestoreAfterBackdropCapture()
        {
            foreach (var state in hiddenStates)
            {
                if (state.Key != null)
                {
                    state.Key.forceRenderingOff = state.Value;
                }
            }
            hiddenStates.Clear();
            PutBackLiveMist();
            foreach (var state in lightStates)
            {
                if (state.Key != null)
                {
                    state.Key.enabled = state.Value;
                }
            }
            lightStates.Clear();
        }
    }
}
