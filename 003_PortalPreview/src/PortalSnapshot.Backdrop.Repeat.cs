/*
 * Builds a frozen panoramic backdrop by rendering six 90-degree cube faces from a hidden copy of
 * the main camera and reading each face back from the GPU. Each face is unpremultiplied on a
 * worker task and turned into a compressed, mipmapped texture on a sphere patch under the snapshot
 * root. The method is an iterator that yields true whenever the budget is spent or a readback or
 * decode is still pending, so the caller must keep calling MoveNext until it ends. The shared ar
 * state holds the face size, the colour space and the hidden renderers and lights, and the outer
 * finally puts these back and destroys the temporary camera, targets and material.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;

namespace PortalPreview
{
    internal sealed partial class PortalSnapshot
    {
        /// <summary>
        /// Ends at once with nothing built when there is no main camera, and each yield of true
        /// only hands control back to the caller without producing data.
        /// </summary>
        internal IEnumerator<bool> BackdropSteps(CaptureBudget budget)
        {
            var state = new ar();
            state.snapshot = this;
            Camera camera = Utils.GetMainCamera();
            if (camera == null)
                yield break;
            // With a diagnostics sink set, the budget becomes unlimited, so every readback and
            // decode is waited on in place instead of yielding.
            bool diagnosing = BackdropDiagnostics != null;
            if (diagnosing)
                budget = CaptureBudget.Unlimited;

            // The size is clamped between VisibilityFaceSize and 2048. Below 2048 the colour
            // target is rendered at twice the size per axis and halved by the blit into the
            // resolve target: 1024 renders at 2048x2048 and resolves to 1024x1024, while 2048
            // renders once at 2048.
            state.size = Mathf.Clamp(BackdropSizeOverride ?? HardwareProfile.BackdropSize, VisibilityFaceSize, 2048);
            int samples = state.size < 2048 ? 2 : 1;
            BackdropFaceSize = state.size;

            // The cube centre sits CenterHeight above Position along the snapshot's rotated up
            // axis.
            Vector3 center = Position + Rotation * new Vector3(0f, Shape.CenterHeight, 0f);
            var directions = new Vector3[] { Vector3.right, Vector3.left, Vector3.up,
                Vector3.down, Vector3.forward, Vector3.back };
            // The up and down faces take forward and back as their up vectors, because
            // LookRotation needs an up vector that is not parallel to the view direction.
            var upwards = new Vector3[] { Vector3.up, Vector3.up, Vector3.forward,
                Vector3.back, Vector3.up, Vector3.up };
            float radius = BackdropDistance;

            RenderTexture targetColor = null, resolvedColor = null, targetDistance = null;
            GameObject cameraObject = null;
            Camera backdropCamera = null;
            // Distances are captured only when both backdrop shaders are present and the device
            // supports BC4.
            bool captureDistances = PortalShaders.Backdrop != null && PortalShaders.BackdropDistance != null
                && SystemInfo.SupportsTextureFormat(TextureFormat.BC4);
            state.linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            Material decodeMaterial = null;
            CommandBuffer distancePass = null;
            state.hiddenStates = new Dictionary<Renderer, bool>();
            state.lightStates = new Dictionary<Light, bool>();

            // The active target is saved so that it can be put back after the blits and in the
            // outer finally.
            RenderTexture previousTarget = RenderTexture.active;
            StringBuilder report = diagnosing ? new StringBuilder() : null;
            long cameraNs = 0, readNs = 0, pixelsNs = 0, mipsNs = 0, compressNs = 0;
            state.tMark = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                // Rendered and read back one face at a time, with a pass suspended whenever the budget runs out.
                targetColor = new RenderTexture(state.size * samples, state.size * samples, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                targetColor.name = "Frozen portal backdrop target";
                targetColor.hideFlags = HideFlags.HideAndDontSave;
                targetColor.filterMode = FilterMode.Bilinear;
                targetColor.wrapMode = TextureWrapMode.Clamp;
                resolvedColor = new RenderTexture(state.size, state.size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                resolvedColor.name = "Frozen portal backdrop resolve";
                resolvedColor.hideFlags = HideFlags.HideAndDontSave;
                resolvedColor.filterMode = FilterMode.Bilinear;
                resolvedColor.wrapMode = TextureWrapMode.Clamp;

                cameraObject = new GameObject("Frozen portal backdrop camera");
                cameraObject.hideFlags = HideFlags.HideAndDontSave;
                backdropCamera = cameraObject.AddComponent<Camera>();
                targetColor.Create();
                resolvedColor.Create();
                // CopyFrom runs before the overrides below, so the capture keeps the main camera's
                // settings but is forced into a square, 90-degree, non-HDR view.
                backdropCamera.CopyFrom(camera);
                backdropCamera.enabled = false;
                backdropCamera.targetTexture = targetColor;
                if (captureDistances)
                {
                    targetDistance = new RenderTexture(state.size, state.size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                    targetDistance.name = "Frozen portal backdrop distance target";
                    targetDistance.hideFlags = HideFlags.HideAndDontSave;
                    targetDistance.Create();
                    decodeMaterial = new Material(PortalShaders.BackdropDistance);
                    decodeMaterial.hideFlags = HideFlags.HideAndDontSave;
                    // The decode shader gets the supersampling factor and the full target width,
                    // for example (2, 2048) when the face size is 1024.
                    decodeMaterial.SetVector("_PortalBackdropSamples", new Vector4(samples, state.size * samples, 0f, 0f));
                    distancePass = new CommandBuffer();
                    distancePass.name = "Frozen portal backdrop distances";
                    // The command buffer runs after everything else, so the decode reads the
                    // finished depth of each face, and the depth texture mode is switched on so
                    // that depth is available.
                    distancePass.Blit(BuiltinRenderTextureType.CameraTarget, targetDistance, decodeMaterial);
                    backdropCamera.depthTextureMode |= DepthTextureMode.Depth;
                    backdropCamera.AddCommandBuffer(CameraEvent.AfterEverything, distancePass);
                }
                cameraObject.transform.position = center;
                backdropCamera.aspect = 1f;
                backdropCamera.fieldOfView = 90f;
                backdropCamera.nearClipPlane = 0.1f;
                backdropCamera.farClipPlane = Mathf.Max(1200f, camera.farClipPlane);
                backdropCamera.allowHDR = false;
                backdropCamera.allowMSAA = false;
                backdropCamera.useOcclusionCulling = false;
                // Objects on the snapshot's own layer are left out, and that includes the backdrop
                // spheres this method creates, so they never show up in later captures.
                backdropCamera.cullingMask = camera.cullingMask & ~(1 << _layer);
                // Clearing to transparent black means sky that no geometry covers reads back with
                // zero alpha.
                backdropCamera.clearFlags = CameraClearFlags.Color;
                backdropCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);

                for (int index = 0; index < directions.Length; index++)
                {
                    var face = new BackdropFace();
                    face.state = state;
                    // The budget is checked only between faces, so the first face always starts in
                    // the same call.
                    if (index > 0 && budget.Spent)
                        yield return true;
                    var rotation = Quaternion.LookRotation(directions[index], upwards[index]);
                    state.gn();
                    AsyncGPUReadbackRequest colorRequest;
                    AsyncGPUReadbackRequest distancesRequest = default(AsyncGPUReadbackRequest);
                    previousTarget = RenderTexture.active;
                    // Sources are hidden only around the render and the readback requests, and the
                    // finally shows them again so the live scene looks normal between the frames
                    // of a suspended capture.
                    state.HideCapturedSources();
                    try
                    {
                        backdropCamera.transform.rotation = rotation;
                        backdropCamera.ResetProjectionMatrix();
                        backdropCamera.Render();
                        Graphics.Blit(targetColor, resolvedColor);
                        colorRequest = AsyncGPUReadback.Request(resolvedColor, 0, resolvedColor.graphicsFormat);
                        if (captureDistances)
                            distancesRequest = AsyncGPUReadback.Request(targetDistance, 0, targetDistance.graphicsFormat);
                    }
                    finally
                    {
                        state.RestoreCapturedSources();
                        RenderTexture.active = previousTarget;
                    }
                    cameraNs += state.gn();
                    // A limited budget yields frame by frame until both requests finish, while an
                    // unlimited budget blocks on WaitForCompletion.
                    while (!colorRequest.done || (captureDistances && !distancesRequest.done))
                    {
                        if (!budget.IsUnlimited)
                        {
                            yield return true;
                        }
                        else
                        {
                            colorRequest.WaitForCompletion();
                            if (captureDistances)
                                distancesRequest.WaitForCompletion();
                        }
                    }
                    state.gn();
                    // A failed readback throws, and the outer finally still releases every
                    // temporary resource.
                    if (colorRequest.hasError || (captureDistances && distancesRequest.hasError))
                        throw new System.InvalidOperationException("The panorama's readback failed.");
                    // ToArray copies the readback data into managed arrays, which the worker task
                    // can use after this frame.
                    face.pixels = colorRequest.GetData<Color32>().ToArray();
                    face.codes = null;
                    if (captureDistances)
                    {
                        var sourceCodes = distancesRequest.GetData<Color32>();
                        // Only the red channel of each distance pixel is kept, as one byte per
                        // pixel.
                        face.codes = new byte[sourceCodes.Length];
                        for (int i = 0; i < face.codes.Length; ++i)
                            face.codes[i] = sourceCodes[i].r;
                    }
                    readNs += state.gn();
                    // The readback buffers are copies, so unpremultiplying can run off the calling thread.
                    face.codesCompressed = null;
                    // Decode only touches the face's own arrays and the state's size and
                    // colour-space fields.
                    var decode = Task.Run(face.Decode);
                    while (!decode.IsCompleted)
                    {
                        if (!budget.IsUnlimited)
                            yield return true;
                        else
                            decode.Wait();
                    }
                    // GetResult rethrows any exception from the decode task here, on the
                    // iterator's thread.
                    decode.GetAwaiter().GetResult();

                    state.gn();
                    // The texture is added to _owned as soon as it is created, so it is tracked
                    // even if a later step throws.
                    var texture = new Texture2D(state.size, state.size, TextureFormat.RGBA32, true);
                    _owned.Add(texture);
                    texture.name = "Frozen portal backdrop face " + index;
                    texture.hideFlags = HideFlags.HideAndDontSave;
                    texture.filterMode = FilterMode.Trilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.SetPixels32(face.pixels);
                    // A distance texture is built only when the decode produced compressed codes,
                    // and otherwise the material gets null.
                    Texture2D distances = face.codesCompressed != null ? DistanceTexture(face.codesCompressed, state.size, index) : null;
                    pixelsNs += state.gn();
                    // Apply builds the mip chain and keeps the texture readable, because Compress
                    // and the diagnostic GetPixels32 both need CPU-side pixels afterwards.
                    texture.Apply(true, false);
                    mipsNs += state.gn();
                    // The uncompressed pixels are copied before compression so the diagnosis can
                    // compare them with the compressed result.
                    var reference = diagnosing ? texture.GetPixels32() : null;
                    // A spent budget pauses the work here, before compression, which is a separate
                    // step.
                    if (budget.Spent)
                        yield return true;
                    state.gn();
                    texture.Compress(false);
                    compressNs += state.gn();
                    if (reference != null)
                    {
                        // Sources are hidden again while diagnosing, because the diagnosis is
                        // passed the backdrop camera and can render with it.
                        state.HideCapturedSources();
                        try
                        {
                            DiagnoseBackdropFace(backdropCamera, camera, index, state.size, reference,
                                texture.GetPixels32(), report);
                        }
                        finally { state.RestoreCapturedSources(); }
                    }

                    // The patch covers this face's direction at BackdropDistance around the same
                    // centre that the capture was taken from.
                    var spherePatch = BackdropSpherePatch(center, rotation, radius);
                    var material = BackdropMaterial(texture, distances);
                    material.name = "Frozen portal backdrop material " + index;
                    var faceObject = new GameObject("Frozen portal backdrop sphere " + index);
                    _owned.Add(faceObject);
                    faceObject.layer = _layer;
                    faceObject.hideFlags = HideFlags.HideAndDontSave;
                    faceObject.transform.SetParent(_root.transform, false);
                    // Each face transform is recorded in _backdropFaces, and the face object is
                    // parented without keeping its world position.
                    _backdropFaces.Add(faceObject.transform);
                    faceObject.AddComponent<MeshFilter>().sharedMesh = spherePatch;
                    var renderer = faceObject.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = material;
                    // The sphere neither casts nor receives shadows, uses no probes and writes no
                    // motion vectors, so it acts only as a flat painted backdrop.
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    renderer.lightProbeUsage = LightProbeUsage.Off;
                    renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                    renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                }
                // The note gives the face size, the supersampling factor and the time spent on
                // each stage, added up over all six faces.
                StallProfile.Note(string.Format("panorama {0}px x{1}: render+distances {2:F0}, read {3:F0}, " + "pixels {4:F0}, mips {5:F0}, compress {6:F0} ms", state.size, samples,
                    bw(cameraNs), bw(readNs), bw(pixelsNs), bw(mipsNs), bw(compressNs)));
            }
            finally
            {
                // Restoring again covers a throw or an early disposal that happened while the
                // sources were hidden, and when nothing is hidden the dictionaries are empty.
                state.RestoreCapturedSources();
                RestoreLiveMist();
                // RenderTexture.active is reset only when it still points at one of the targets
                // about to be destroyed.
                if (RenderTexture.active != null && (RenderTexture.active == targetColor
                    || RenderTexture.active == resolvedColor || RenderTexture.active == targetDistance))
                    RenderTexture.active = previousTarget;
                // The camera lets go of its target texture and command buffer before those are
                // released and destroyed.
                if (backdropCamera != null)
                    backdropCamera.targetTexture = null;
                if (backdropCamera != null && distancePass != null)
                    backdropCamera.RemoveCommandBuffer(CameraEvent.AfterEverything, distancePass);
                distancePass?.Release();
                if (targetDistance != null) { targetDistance.Release(); Object.Destroy(targetDistance); }
                Object.Destroy(decodeMaterial);
                if (targetColor != null) { targetColor.Release(); Object.Destroy(targetColor); }
                if (resolvedColor != null) { resolvedColor.Release(); Object.Destroy(resolvedColor); }
                if (cameraObject != null)
                    Object.Destroy(cameraObject);
                // The diagnosis report is written even when the capture failed partway.
                if (report != null)
                    WriteBackdropDiagnosis(report);
            }
        }
    }
}
