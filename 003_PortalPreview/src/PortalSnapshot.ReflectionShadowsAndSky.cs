/*
 * Captures and manages three lighting aids for a frozen portal scene: a cube reflection rendered
 * one face per step, point-light shadow maps copied once and copied back during later renders, and
 * a sky alpha depth map read back from the GPU. Reflection faces go into a spare cube, and
 * _reflection changes only when that cube is swapped in after all six faces and mips are done. A
 * generation counter and LightingVersion stop stale reflection and shadow runs. Kept shadows have
 * two phases: PreparePointShadowsIncremental renders each new light once with _keepingPass set so
 * BeginKeptShadows attaches its Keep buffer, and later renders attach GiveBack buffers and widen
 * culling masks until EndKeptShadows undoes them. ApplySkyAlpha returns the previous global shader
 * values so RestoreSkyAlpha can put them back after a render.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PortalPreview;

internal sealed partial class PortalSnapshot : IDisposable
{
    /// <summary>
    /// Yields after each face so six face renders can be spread over steps: faces 0 to 4 yield the
    /// work cube, and face 5 yields the finished _reflection. It ends without yielding if the
    /// snapshot is disposed, LightingVersion changes, or a later call or ReleaseReflection bumps
    /// the generation.
    /// </summary>
    internal IEnumerator<RenderTexture> RenderReflectionIncremental(Camera camera)
    {
        if (_disposed) yield break;
        // Incrementing the shared counter makes any older enumerator still in flight fail its
        // generation check and stop at its next face.
        int generation = ++_reflectionGeneration;
        int lightingVersion = LightingVersion;
        ReflectionUpdate update = ReflectionUpdate.instance;
        ReflectionProbe game = update != null ? update.m_probe1 : null;
        // The game's probe settings are mirrored when it exists, with resolution clamped so 4096
        // becomes 2048 and 8 becomes 16; with no probe the cube is 128, HDR, at intensity 1.
        int size = game != null ? Mathf.Clamp(game.resolution, 16, 2048) : 128;
        bool hdr = game == null || game.hdr;
        float intensity = game != null ? game.intensity : 1f;
        // The capture point sits above the snapshot position by the game's reflection height, or
        // by 5 units when there is no ReflectionUpdate.
        Vector3 origin = Position + Vector3.up * (update != null ? update.m_reflectionHeight : 5f);
        float near = game != null ? game.nearClipPlane : camera.nearClipPlane;
        float far = game != null ? game.farClipPlane : camera.farClipPlane;

        // Only the work cube is created or resized here; the live cube keeps being used until the
        // swap below.
        EnsureReflection(ref _reflectionWork, ref _reflectionWorkHdr, size, hdr);
        for (int face = 0; face < 6; face++)
        {
            if (_disposed || LightingVersion != lightingVersion || generation != _reflectionGeneration)
                yield break;

            // A face cannot be interrupted halfway.
            RenderReflectionFace(camera, _reflectionWork, face, origin, near, far, hdr);
            // Checking again after the face keeps a render that became stale during the face from
            // being swapped in or yielded.
            if (_disposed || LightingVersion != lightingVersion || generation != _reflectionGeneration)
                yield break;

            if (face == 5)
            {
                // Mips are generated once, after all six faces, because the cube has
                // autoGenerateMips off; the HDR flags are swapped with their textures so each flag
                // keeps describing the texture it was created with.
                _reflectionWork.GenerateMips();
                (_reflection, _reflectionWork) = (_reflectionWork, _reflection);
                (_reflectionWorkHdr, _reflectionHdr) = (_reflectionHdr, _reflectionWorkHdr);
                // The intensity read at the start goes live together with the cube it was captured
                // for.
                _reflectionIntensity = intensity;
                yield return _reflection;
            }
            else
            {
                yield return _reflectionWork;
            }
        }
    }

    /// <summary>
    /// Borrows the caller's camera, saves every setting it changes, renders one square 90-degree
    /// view into a temporary 2D texture, and copies that into one face of the cube. The finally
    /// block restores the camera and RenderTexture.active even if rendering throws.
    /// _renderingReflection stays set for the render, so ApplyReflection leaves the reflection
    /// settings as they are while the reflection itself is being captured.
    /// </summary>
    private void RenderReflectionFace(
        Camera camera, RenderTexture cube, int faceIndex,
        Vector3 origin, float probeNear, float probeFar, bool hdr)
    {
        Vector3 position = camera.transform.position;
        Quaternion rotation = camera.transform.rotation;
        float near = camera.nearClipPlane;
        float far = camera.farClipPlane;
        float fov = camera.fieldOfView;
        float aspect = camera.aspect;
        Matrix4x4 projection = camera.projectionMatrix;
        RenderTexture target = camera.targetTexture;
        RenderTexture active = RenderTexture.active;
        bool hdrCamera = camera.allowHDR;
        CameraClearFlags clearFlags = camera.clearFlags;
        RenderTexture temporary = null;
        RenderTexture orientedFace = null;

        _renderingReflection = true;
        try
        {
            camera.transform.position = origin;
            camera.nearClipPlane = probeNear;
            camera.farClipPlane = probeFar;
            camera.allowHDR = hdr;
            camera.clearFlags = CameraClearFlags.Skybox;

            // The temporary copies the cube's size, format and depth bits but is a single-mip 2D
            // texture, so copying its mip 0 into the face's mip 0 has matching dimensions.
            var descriptor = cube.descriptor;
            descriptor.dimension = TextureDimension.Tex2D;
            descriptor.volumeDepth = 1;
            descriptor.useMipMap = false;
            descriptor.autoGenerateMips = false;
            descriptor.mipCount = 1;
            temporary = RenderTexture.GetTemporary(descriptor);
            if (SystemInfo.graphicsUVStartsAtTop)
            {
                // Where UVs start at the top, the face is flipped before it is copied.
                descriptor.depthBufferBits = 0;
                // The flipped copy only receives colour, so it is made without depth bits.
                orientedFace = RenderTexture.GetTemporary(descriptor);
            }
            camera.targetTexture = temporary;

            // A 90-degree field of view with aspect 1 gives the square view of one cube face;
            // ResetProjectionMatrix makes the camera rebuild its projection from these values.
            camera.fieldOfView = 90f;
            camera.aspect = 1f;
            camera.ResetProjectionMatrix();
            // faceIndex picks the view direction here and the cube element in the CopyTexture
            // below, so both use the same face order.
            camera.transform.rotation = Quaternion.LookRotation(
                PortalCapture.FaceForward[faceIndex], PortalCapture.FaceUp[faceIndex]);
            Render(camera, RenderingPath.DeferredShading, null, true, RenderContent.Scene, false);
            if (orientedFace != null)
            {
                // A scale of (1, -1) with an offset of (0, 1) maps v to 1 - v, turning the image
                // upside down.
                Graphics.Blit(temporary, orientedFace, new Vector2(1f, -1f), new Vector2(0f, 1f));
            }
            Graphics.CopyTexture(orientedFace != null ? orientedFace : temporary, 0, 0, cube, faceIndex, 0);
        }
        finally
        {
            _renderingReflection = false;
            camera.transform.SetPositionAndRotation(position, rotation);
            camera.nearClipPlane = near;
            camera.farClipPlane = far;
            camera.allowHDR = hdrCamera;
            camera.clearFlags = clearFlags;
            camera.fieldOfView = fov;
            camera.aspect = aspect;
            // Resetting gives back the automatic projection; the saved matrix is assigned only
            // when it differs, because assigning one would fix the projection so it no longer
            // follows field of view and aspect.
            camera.ResetProjectionMatrix();
            if (camera.projectionMatrix != projection) camera.projectionMatrix = projection;
            camera.targetTexture = target;
            // Blit changes the active render texture, so the caller's is put back.
            RenderTexture.active = active;
            if (temporary != null) RenderTexture.ReleaseTemporary(temporary);
            if (orientedFace != null) RenderTexture.ReleaseTemporary(orientedFace);
        }
    }

    /// <summary>
    /// Throws once disposed; otherwise makes sure the live cube has the given size and HDR setting.
    /// </summary>
    internal void EnsureReflection(int size, bool hdr)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(PortalSnapshot));
        EnsureReflection(ref _reflection, ref _reflectionHdr, size, hdr);
    }

    /// <summary>
    /// The texture is kept only if its width, the stored HDR request and its creation state all
    /// still match; a texture whose GPU resource was lost (IsCreated false) is rebuilt. The HDR
    /// request is stored beside the texture rather than read back from its format.
    /// </summary>
    private static void EnsureReflection(ref RenderTexture texture, ref bool requestedHdr, int size, bool hdr)
    {
        if (texture != null && texture.width == size && requestedHdr == hdr && texture.IsCreated()) return;
        ReleaseReflectionTexture(ref texture);
        // The 24-bit depth matters because RenderReflectionFace copies this descriptor for the
        // camera's target. Mips are enabled but left to GenerateMips after the last face.
        texture = new RenderTexture(size, size, 24,
                                    hdr ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default)
        {
            name = "Frozen portal reflection",
            hideFlags = HideFlags.HideAndDontSave,
            dimension = TextureDimension.Cube,
            useMipMap = true,
            autoGenerateMips = false,
            filterMode = FilterMode.Trilinear,
        };
        texture.Create();
        requestedHdr = hdr;
    }

    /// <summary>
    /// Points Unity's default reflection at the frozen cube with its captured intensity; it does
    /// nothing before a cube exists or while a face is being rendered.
    /// </summary>
    private void ApplyReflection()
    {
        if (_reflection == null || _renderingReflection) return;
        RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
        RenderSettings.customReflectionTexture = _reflection;
        RenderSettings.reflectionIntensity = _reflectionIntensity;
    }

    private void ReleaseReflection()
    {
        // Bumping the generation makes a running RenderReflectionIncremental stop at its next
        // check instead of using the destroyed textures.
        _reflectionGeneration++;
        ReleaseReflectionTexture(ref _reflection);
        ReleaseReflectionTexture(ref _reflectionWork);
    }

    /// <summary>
    /// Release frees the GPU memory and Destroy removes the object; setting the reference to null
    /// lets EnsureReflection recreate it later.
    /// </summary>
    private static void ReleaseReflectionTexture(ref RenderTexture texture)
    {
        if (texture == null) return;
        texture.Release();
        Object.Destroy(texture);
        texture = null;
    }

    /// The resolution used for kept point-light shadows: the probe override if set, else the
    /// hardware tier's.
    internal static int KeptShadowResolution =>
        ProbeKeptShadowResolution ?? HardwareTiers.KeptShadowResolution(HardwareProfile.Tier);

    /// <summary>
    /// Counts only entries whose copy succeeded; entries that were tried without a kept map are
    /// left out.
    /// </summary>
    internal int KeptShadowCount
    {
        get
        {
            int count = 0;
            foreach (var entry in _keptShadows.Values)
                if (entry.Kept) count++;
            return count;
        }
    }

    /// Whether the last Render gave kept point-light shadow maps back.
    internal bool LastRenderGaveBackShadows { get; private set; }

    /// <summary>
    /// Sums every entry's map, kept or not, because ShadowMapFor allocates the map as soon as an
    /// entry is made.
    /// </summary>
    private long KeptShadowBytes
    {
        get
        {
            long total = 0;
            foreach (var entry in _keptShadows.Values)
                if (entry.Map != null) total += TextureBytes(entry.Map);
            return total;
        }
    }

    /// A layer with no name and no renderer on it, used while kept shadows are given back.
    /// -1 means none could be found.
    private int ShadowLayer
    {
        get
        {
            // The cached layer is reused unless it has become the snapshot's own layer; a failed
            // search is remembered, so the scene is scanned again only in that first case.
            if (_shadowLayer >= 0 && _shadowLayer != _layer) return _shadowLayer;
            if (_shadowLayerSearched && _shadowLayer < 0) return -1;

            _shadowLayerSearched = true;
            _shadowLayer = -1;
            var used = new HashSet<int>();
            // Every renderer in the scene is scanned, which is why the result is cached.
            foreach (Renderer renderer in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                used.Add(renderer.gameObject.layer);
            // Candidates are tried from the top down and the first free one wins; layers missing
            // from this list are never chosen.
            foreach (int candidate in new[] {
                31, 30, 29, 28, 27, 26, 25, 24, 23, 22, 21, 20, 19, 18, 17,
                16, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 3 })
            {
                if (candidate == _layer) continue;
                // A layer with a name counts as taken even when no renderer is on it.
                if (!string.IsNullOrEmpty(LayerMask.LayerToName(candidate))) continue;
                if (used.Contains(candidate)) continue;
                _shadowLayer = candidate;
                break;
            }

            if (_shadowLayer < 0)
            {
                PortalPreviewPlugin.Log.LogWarning(
                    "[portal preview] No free layer for kept point-light shadows; they are rendered as always.");
            }

            return _shadowLayer;
        }
    }

    /// <summary>
    /// Reads the cached field without starting a search, and is 0 when no layer was found, so
    /// OR-ing it into a mask then changes nothing.
    /// </summary>
    private static int ShadowLayerBit => _shadowLayer < 0 ? 0 : (1 << _shadowLayer);

    /// <summary>
    /// Sets up this render's kept-shadow work and returns true only when kept maps are given back
    /// for every eligible point light. During a keeping pass it attaches the target light's Keep
    /// buffer and returns false. Everything it attaches or widens is undone by EndKeptShadows.
    /// </summary>
    private bool BeginKeptShadows(Camera camera)
    {
        // Flags are cleared first so EndKeptShadows sees only this render's state, even after an
        // early return.
        _keeping = _givingBack = false;
        LastRenderGaveBackShadows = false;
        if (!KeepPointShadows || ShadowLayer < 0) return false;

        _keptThisRender.Clear();
        bool startedMap = false, missedMap = false;
        foreach (Light light in _enabledLights)
        {
            // The same filter as PreparePointShadowsIncremental: shadowed point lights with
            // positive intensity.
            if (light == null || light.type != LightType.Point || light.shadows == LightShadows.None || light.intensity <= 0f)
                continue;
            // The first sighting of a light creates its entry and allocates its map.
            var entry = ShadowMapFor(light);
            _keptThisRender.Add(entry);
            if (entry.Kept) continue;
            // missedMap marks a light tried without success, and startedMap a light not tried yet.
            if (entry.Tried) missedMap = true;
            else startedMap = true;
        }
        if (_keptThisRender.Count == 0) return false;
        if (_keepingPass)
        {
            // Only PreparePointShadowsIncremental renders a keeping pass, and only its target
            // light wants one.
            if (_keepTarget != null && _keptThisRender.Contains(_keepTarget))
            {
                _keepTarget.Light.AddCommandBuffer(LightEvent.AfterShadowMap, _keepTarget.Keep);
                _keeping = true;
            }
            // A keeping pass never gives maps back, so it returns false even when it attached a
            // Keep buffer.
            return false;
        }

        // One failed light therefore turns giving back off for all lights: lights A kept and B
        // tried but not kept give missedMap true and startedMap false, so A's map is not used
        // either.
        if (missedMap && !startedMap)
        {
            // Every map not kept here was tried already: there is nothing to give back.
            return false;
        }
        if (startedMap)
        {
            // A map not tried yet is left to PreparePointShadowsIncremental.
            _keepPending = true;
            return false;
        }

        // Each light copies its kept map over its own after its shadow map renders; the camera
        // and the other lights take in the shadow layer.
        foreach (KeptShadow entry in _keptThisRender)
            entry.Light.AddCommandBuffer(LightEvent.AfterShadowMap, entry.GiveBack);
        // ShadowLayer was checked to be 0 or above on entry, so this shift is valid.
        int layerBit = 1 << _shadowLayer;
        camera.cullingMask |= layerBit;
        _widenedLights.Clear();
        // Only non-point lights are widened; their old masks are recorded so EndKeptShadows can
        // restore them.
        foreach (Light light in _enabledLights)
        {
            if (light == null || light.type == LightType.Point) continue;
            _widenedLights.Add((light, light.cullingMask));
            light.cullingMask |= layerBit;
        }
        // The anchor mesh is built once and reused across renders.
        if (_shadowAnchor == null)
        {
            _shadowAnchor = new Mesh
            {
                name = "Point-light shadow anchor",
                hideFlags = HideFlags.HideAndDontSave,
                vertices = new[] { Vector3.zero, new Vector3(0.001f, 0f, 0f), new Vector3(0f, 0f, 0.001f) },
                triangles = new[] { 0, 1, 2 },
            };
        }
        foreach (KeptShadow entry in _keptThisRender)
        {
            // A tiny shadow-only mesh at each light, bounded by the light's range.
            Vector3 lightPosition = entry.Light.transform.position;
            // The bounds are a cube of side twice the light's range centred on the light; for a
            // range of 10 that is a 20-unit box.
            var anchor = new RenderParams(ShadowAnchorMaterial)
            {
                layer = _layer,
                camera = camera,
                shadowCastingMode = ShadowCastingMode.ShadowsOnly,
                receiveShadows = false,
                worldBounds = new Bounds(lightPosition, Vector3.one * (2f * entry.Light.range)),
            };
            // The mesh is submitted for this camera only, as a shadow caster at the light's
            // position.
            Graphics.RenderMesh(ref anchor, _shadowAnchor, 0, Matrix4x4.Translate(lightPosition));
        }
        _givingBack = true;
        LastRenderGaveBackShadows = true;
        return true;
    }

    /// <summary>
    /// Returns the light's entry, creating it on first use. Creating it sets the light's custom
    /// shadow resolution to the kept size so both copies have matching sizes, and builds a
    /// depth-only D16 cube. Keep copies the current target at AfterShadowMap into the map, and
    /// GiveBack copies it the other way. The resolution is fixed when the entry is made, so later
    /// changes to KeptShadowResolution do not affect existing entries.
    /// </summary>
    private KeptShadow ShadowMapFor(Light light)
    {
        if (_keptShadows.TryGetValue(light, out KeptShadow entry)) return entry;
        int resolution = KeptShadowResolution;
        light.shadowCustomResolution = resolution;
        var descriptor = new RenderTextureDescriptor(resolution, resolution, GraphicsFormat.None, GraphicsFormat.D16_UNorm)
        {
            dimension = TextureDimension.Cube,
            msaaSamples = 1,
        };
        entry = new KeptShadow
        {
            Light = light,
            Map = new RenderTexture(descriptor) { name = "Kept point-light shadow map", hideFlags = HideFlags.HideAndDontSave },
        };
        entry.Map.Create();
        entry.Keep = new CommandBuffer { name = "Keep point-light shadow map" };
        entry.Keep.CopyTexture(BuiltinRenderTextureType.CurrentActive, entry.Map);
        entry.GiveBack = new CommandBuffer { name = "Give back point-light shadow map" };
        entry.GiveBack.CopyTexture(entry.Map, BuiltinRenderTextureType.CurrentActive);
        _keptShadows.Add(light, entry);
        return entry;
    }

    /// <summary>
    /// Created once on first use and shared by all snapshots, since the field is static.
    /// </summary>
    private static Material ShadowAnchorMaterial
    {
        get
        {
            if (_anchorMaterial == null)
            {
                _anchorMaterial = new Material(PortalProjection.FindShader("Standard"))
                {
                    name = "Point-light shadow anchor",
                    hideFlags = HideFlags.HideAndDontSave,
                };
            }
            return _anchorMaterial;
        }
    }

    /// <summary>
    /// Undoes BeginKeptShadows: detaches the buffers, restores widened light masks and clears this
    /// render's lists.
    /// </summary>
    private void EndKeptShadows()
    {
        if (_keeping && _keepTarget != null && _keepTarget.Light != null)
        {
            _keepTarget.Light.RemoveCommandBuffer(LightEvent.AfterShadowMap, _keepTarget.Keep);
            // The map counts as kept only after a render ran with the Keep buffer attached.
            _keepTarget.Kept = true;
        }
        foreach (KeptShadow entry in _keptThisRender)
        {
            if (_givingBack && entry.Light != null)
                entry.Light.RemoveCommandBuffer(LightEvent.AfterShadowMap, entry.GiveBack);
        }
        foreach ((Light light, int cullingMask) in _widenedLights)
            if (light != null) light.cullingMask = cullingMask;
        _widenedLights.Clear();
        _keptThisRender.Clear();
        _keeping = _givingBack = false;
    }

    /// Runs a single step over the lights that already have an entry.
    private void KeepMissingShadowMaps()
    {
        // With allLights false only lights that already have entries are candidates, and a single
        // MoveNext renders at most one of them before disposal runs the iterator's finally to
        // destroy the camera.
        using (var steps = PreparePointShadowsIncremental(false)) steps.MoveNext();
    }

    /// Renders each point light that has no kept map yet through a small camera above it and
    /// keeps a copy of its shadow map. Resumable, one light per step.
    internal IEnumerator<object> PreparePointShadowsIncremental(bool allLights = true)
    {
        // The pending flag BeginKeptShadows raised is cleared even when nothing turns out to be
        // missing.
        _keepPending = false;
        if (!KeepPointShadows || ShadowLayer < 0) yield break;
        if (_disposed) yield break;
        Light[] lights = allLights ? AllLights() : new List<Light>(_keptShadows.Keys).ToArray();

        var missing = new List<Light>();
        foreach (Light light in lights)
        {
            if (light == null || light.type != LightType.Point || light.shadows == LightShadows.None || light.intensity <= 0f)
                continue;
            // A light is missing when it has no entry or its entry is neither kept nor tried;
            // lights tried without success are not tried again here.
            if (!_keptShadows.TryGetValue(light, out KeptShadow entry) || (!entry.Kept && !entry.Tried))
                missing.Add(light);
        }
        if (missing.Count == 0) yield break;

        // A change in LightingVersion stops the loop at the next light; yield break still runs the
        // finally that destroys the camera and target.
        int lightingVersion = LightingVersion;
        var cameraObject = new GameObject("Frozen portal shadow keeping camera")
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        // The colour image is not read by this method, so a small 64 by 64 target is enough.
        var target = new RenderTexture(64, 64, 24, RenderTextureFormat.ARGB32)
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        try
        {
            target.Create();
            var camera = cameraObject.AddComponent<Camera>();
            // Disabled so the camera draws only when Render is called below.
            camera.enabled = false;
            camera.targetTexture = target;
            camera.fieldOfView = 60f;
            camera.nearClipPlane = 0.3f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.allowHDR = false;
            camera.allowMSAA = false;
            camera.useOcclusionCulling = false;
            foreach (Light light in missing)
            {
                if (_disposed || LightingVersion != lightingVersion) yield break;
                if (light == null || light.type != LightType.Point || light.shadows == LightShadows.None || light.intensity <= 0f)
                    continue;
                KeptShadow entry = ShadowMapFor(light);
                if (entry.Kept || entry.Tried) continue;

                _keepTarget = entry;
                // The camera looks down on the light from above its range.
                float rangeMetres = Mathf.Max(0.5f, entry.Light.range);
                cameraObject.transform.SetPositionAndRotation(
                    entry.Light.transform.position + Vector3.up * (rangeMetres * 2.5f),
                    Quaternion.LookRotation(Vector3.down, Vector3.forward));
                camera.farClipPlane = rangeMetres * 4f;
                // While set, BeginKeptShadows attaches only this entry's Keep buffer.
                _keepingPass = true;
                try
                {
                    Render(camera, RenderingPath.DeferredShading, null, false, RenderContent.Scene, false);
                }
                finally
                {
                    _keepingPass = false;
                    _keepTarget = null;
                }
                // Tried is set whether or not the copy happened; Kept is set by EndKeptShadows, so
                // a light whose shadow map never rendered stays tried but not kept.
                entry.Tried = true;
                // The next light waits for the next step.
                yield return null;
            }
        }
        finally
        {
            // Also runs when the enumerator is disposed early, so flags are cleared and the camera
            // and target are destroyed.
            _keepingPass = false;
            _keepTarget = null;
            Object.Destroy(cameraObject);
            target.Release();
            Object.Destroy(target);
        }
    }

    /// <summary>
    /// Frees each entry's command buffers and map and empties the dictionary, so later renders
    /// start over from new entries.
    /// </summary>
    private void ReleaseKeptShadows()
    {
        foreach (KeptShadow entry in _keptShadows.Values)
        {
            entry.Keep?.Release();
            entry.GiveBack?.Release();
            if (entry.Map != null)
            {
                entry.Map.Release();
                Object.Destroy(entry.Map);
            }
        }
        _keptShadows.Clear();
    }

    internal bool HasSkyAlpha => _skyAlpha != null;

    /// Runs SkyAlphaSteps to the end in one go.
    private void CaptureSkyAlpha()
    {
        using IEnumerator<bool> steps = SkyAlphaSteps(CaptureBudget.Unlimited);
        // With an unlimited budget SkyAlphaSteps waits on the readback itself instead of yielding,
        // so this loop ends after one step.
        while (steps.MoveNext()) { }
    }

    /// <summary>
    /// Renders the depth camera's replacement shader from above the snapshot position into a square
    /// SkyAlphaSize target, reads it back as floats, and stores the result as _skyAlpha. With a
    /// limited budget it yields true once per wait for the readback. Nothing is captured when the
    /// source camera, shader or texture is missing.
    /// </summary>
    internal IEnumerator<bool> SkyAlphaSteps(CaptureBudget budget)
    {
        var source = ProbeSkyAlphaSource != null ? ProbeSkyAlphaSource : Object.FindFirstObjectByType<DepthCamera>();
        var sourceCamera = source != null ? source.GetComponent<Camera>() : null;
        if (sourceCamera == null || source.m_depthShader == null) yield break;
        if (source.m_texture == null) yield break;

        // Starting from the source texture's descriptor keeps its format; size, mips and dynamic
        // scale are overridden so mip 0 holds all the data.
        var descriptor = source.m_texture.descriptor;
        descriptor.width = descriptor.height = SkyAlphaSize;
        descriptor.useMipMap = false;
        descriptor.autoGenerateMips = false;
        descriptor.useDynamicScale = false;
        var target = new RenderTexture(descriptor) { hideFlags = HideFlags.HideAndDontSave };
        var cameraObject = new GameObject("Frozen portal sky alpha camera")
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        float lodBias = QualitySettings.lodBias;
        try
        {
            target.Create();
            var camera = cameraObject.AddComponent<Camera>();
            camera.enabled = false;
            camera.CopyFrom(sourceCamera);
            camera.targetTexture = target;
            var position = Position + Vector3.up * source.m_offset;
            // The position is rounded to whole units, e.g. (12.4, 30.6, -7.5) becomes (12, 31,
            // -8), and the same rounded point is stored for shaders.
            position = new Vector3(Mathf.Round(position.x), Mathf.Round(position.y), Mathf.Round(position.z));
            camera.transform.position = position;
            // Terrain LOD depends on this.
            QualitySettings.lodBias = 10f;
            try
            {
                camera.RenderWithShader(source.m_depthShader, "RenderType");
            }
            finally
            {
                QualitySettings.lodBias = lodBias;
            }

            // Read back as single floats, one per texel, matching the RFloat texture below.
            var request = AsyncGPUReadback.Request(target, 0, TextureFormat.RFloat);
            while (!request.done)
            {
                if (budget.IsUnlimited) request.WaitForCompletion();
                else yield return true;
            }
            // Throwing here still runs the finally, so the camera and target are cleaned up.
            if (request.hasError) throw new InvalidOperationException("The sky map could not be read back.");

            var skyAlpha = new Texture2D(SkyAlphaSize, SkyAlphaSize, TextureFormat.RFloat, mipChain: false, linear: true)
            {
                name = "Frozen portal sky alpha",
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = source.m_texture.wrapMode,
                filterMode = source.m_texture.filterMode,
            };
            // The readback holds SkyAlphaSize squared floats, exactly filling mip 0.
            skyAlpha.SetPixelData(request.GetData<float>(), 0);
            skyAlpha.Apply(false, false);

            _owned.Add(skyAlpha);
            _skyAlpha = skyAlpha;
            _skyAlphaPosition = position;
        }
        finally
        {
            Object.Destroy(cameraObject);
            target.Release();
            Object.Destroy(target);
        }
    }

    /// <summary>
    /// Moves snapshot renderers onto the game's piece and static_solid layers by shader name and
    /// activates the root so the depth camera can see them, captures the sky map, then restores the
    /// layers and the root's active state. A layer name missing from the project gives -1, and
    /// those renderers are left alone.
    /// </summary>
    internal void ProbeCaptureSkyAlpha()
    {
        if (_preparedForRender) throw new InvalidOperationException("Render the sky map before preparing the scene.");
        var relayered = new List<(GameObject gameObject, int layer)>();
        int pieceLayer = LayerMask.NameToLayer("piece");
        int staticRockLayer = LayerMask.NameToLayer("static_solid");
        bool rootWasActive = _root.activeSelf;
        try
        {
            foreach (MeshRenderer renderer in _root.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material material = renderer.sharedMaterial;
                // A missing material or shader gives an empty name, which matches neither shader.
                string shader = material != null && material.shader != null ? material.shader.name : "";
                int layer = shader == "Custom/Piece" ? pieceLayer
                            : shader == "Custom/StaticRock" ? staticRockLayer
                            : -1;
                if (layer < 0) continue;
                relayered.Add((renderer.gameObject, renderer.gameObject.layer));
                renderer.gameObject.layer = layer;
            }
            _root.SetActive(true);
            CaptureSkyAlpha();
        }
        finally
        {
            _root.SetActive(rootWasActive);
            foreach ((GameObject gameObject, int layer) in relayered)
                gameObject.layer = layer;
        }
    }

    /// Puts the captured sky map and its position into the global shader slots and returns
    /// the values that were there, for RestoreSkyAlpha.
    private (Texture texture, Vector4 position) ApplySkyAlpha()
    {
        // The previous values are read even when nothing is set, so the returned pair always holds
        // the live state.
        var previous = (Shader.GetGlobalTexture(SkyAlphaTextureId),
                        Shader.GetGlobalVector(SkyAlphaPositionId));
        if (_skyAlpha != null && !ProbeIgnoreSkyAlpha)
        {
            Shader.SetGlobalTexture(SkyAlphaTextureId, _skyAlpha);
            Shader.SetGlobalVector(SkyAlphaPositionId, _skyAlphaPosition);
        }
        return previous;
    }

    private void RestoreSkyAlpha((Texture texture, Vector4 position) live)
    {
        // The skip condition mirrors ApplySkyAlpha, so it writes back only when ApplySkyAlpha
        // wrote; both calls must see the same _skyAlpha and ProbeIgnoreSkyAlpha to pair up.
        if (_skyAlpha == null || ProbeIgnoreSkyAlpha) return;
        Shader.SetGlobalTexture(SkyAlphaTextureId, live.texture);
        Shader.SetGlobalVector(SkyAlphaPositionId, live.position);
    }

    internal string VisibilityShaders { get; private set; }
    internal int HiddenRemoved { get; private set; }
    internal int HiddenShadowOnly { get; private set; }
    internal int HiddenInstancesRemoved { get; private set; }
    internal int HiddenInstancesShadowOnly { get; private set; }
    internal int VisibilityTested { get; private set; }
    internal double VisibilityRenderMs { get; private set; }
    internal double VisibilityMs { get; private set; }
    internal string VisibilityTimings { get; private set; }

    /// <summary>
    /// The smaller of the two distances limits the visible extent.
    /// </summary>
    internal float VisibleExtent => Mathf.Min(_visibleExtent, _visibleReach);

    /// Whether a material hides what lies behind it: a piece, rock, heightmap or standard
    /// material in a queue of 2500 or below that is not a water mask.
    internal static bool Blocks(Material material) =>
        material != null && material.shader != null
        && material.renderQueue <= (int)RenderQueue.GeometryLast
        && !IsWaterMask(material.shader)
        && (material.shader.name == "Custom/Piece" || material.shader.name == "Custom/StaticRock"
            || material.shader.name == "Custom/Heightmap" || material.shader.name == "Standard");
}
