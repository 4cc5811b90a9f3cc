/*
 * Draws distance fog into a snapshot camera with a command buffer. The buffer copies the camera
 * target into a temporary RT and blits it back through the "Hidden/Post FX/Fog" material. GameFog
 * chooses the FogModel: the viewer's post-processing fog, the ProbeFog fallback, or null. Attach
 * fills the shared material from the current RenderSettings and the camera's corner rays, so the
 * wanted environment must be applied before it is called. One command buffer is cached for the
 * whole class and rebuilt only when HDR or skybox exclusion changes, so the same instance can end
 * up attached to several cameras.
 */
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;
using Rendering = UnityEngine.Rendering;

namespace PortalPreview;

/// <summary>Valheim's distance fog, applied to a portal snapshot camera with the
/// post-processing fog shader.</summary>
internal static class PortalFog
{
    private static readonly int FogColor = Shader.PropertyToID("_FogColor");
    private static readonly int Density = Shader.PropertyToID("_Density");
    private static readonly int Start = Shader.PropertyToID("_Start");
    private static readonly int End = Shader.PropertyToID("_End");
    private static readonly int TempRT = Shader.PropertyToID("_TempRT");
    private static readonly int TopLeft = Shader.PropertyToID("_TopLeft");
    private static readonly int TopRight = Shader.PropertyToID("_TopRight");
    private static readonly int BottomLeft = Shader.PropertyToID("_BottomLeft");
    private static readonly int BottomRight = Shader.PropertyToID("_BottomRight");

    private static Material _material;
    private static bool _searched;

    internal static FogModel GameFog(Camera viewer)
    {
        // A null viewer, or one without a PostProcessingBehaviour, leaves profile null and takes
        // the ProbeFog path below.
        var behaviour = viewer == null ? null : viewer.GetComponent<PostProcessingBehaviour>();
        var profile = behaviour?.profile;
        // Without a post-processing profile on the viewer, fall back to the probed fog.
        if (profile == null) return ProbeFog;
        // When the profile's fog is disabled the result is null, unless OtherAir.OwnsFog is set;
        // in that case the disabled model is still returned.
        if (!profile.fog.enabled && !OtherAir.OwnsFog) return null;
        return profile.fog;
    }

    /// <summary>
    /// Used when the viewer has no post-processing profile. It may be null, and Attach then adds no
    /// fog.
    /// </summary>
    internal static FogModel ProbeFog;

    private static Material Material
    {
        get
        {
            // _searched makes the shader lookup run once, even if it fails. After a failed lookup
            // this returns null on each call without logging again.
            if (_searched) return _material;
            _searched = true;
            var shader = PortalProjection.FindShader("Hidden/Post FX/Fog");
            if (shader != null)
            {
                // HideAndDontSave keeps the material out of the hierarchy and out of saves.
                // DontUnloadUnusedAsset stops Resources.UnloadUnusedAssets from freeing it between
                // snapshots.
                _material = new Material(shader)
                {
                    hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset,
                };
            }
            else PortalPreviewPlugin.Log.LogError(
                "[portal preview] Hidden/Post FX/Fog is unavailable; deferred portal views have no fog.");
            return _material;
        }
    }

    /// <summary>Add the fog command to a camera. It copies the camera target into a
    /// temporary RT and blits it back through the fog material, using the camera's own
    /// frustum rays.</summary>
    internal static CommandBuffer Attach(Camera camera, FogModel model, bool fogFarPlane = false)
    {
        Material m = Material;
        // Returns null and attaches nothing when there is no model, no material, or when scene fog
        // is off.
        if (model is null || m == null || !RenderSettings.fog) return null;
        // Clears the keywords so that the fog-mode keyword from an earlier call does not stay
        // enabled. At most one FOG_* keyword is active afterwards.
        m.shaderKeywords = null;
        // In linear colour space the gamma fog colour is converted to linear before the shader
        // uses it.
        m.SetColor(FogColor, QualitySettings.activeColorSpace == ColorSpace.Linear
            ? RenderSettings.fogColor.linear : RenderSettings.fogColor);
        m.SetFloat(Density, RenderSettings.fogDensity);
        m.SetFloat(Start, RenderSettings.fogStartDistance);
        m.SetFloat(End, RenderSettings.fogEndDistance);
        // Viewport (0,1), (1,1), (0,0) and (1,0) are the top-left, top-right, bottom-left and
        // bottom-right corners. Because the material is shared, it holds the rays of the camera
        // from the most recent Attach call.
        m.SetVector(TopLeft, camera.ViewportPointToRay(new Vector3(0f, 1f, 0f)).direction);
        m.SetVector(TopRight, camera.ViewportPointToRay(new Vector3(1f, 1f, 0f)).direction);
        m.SetVector(BottomLeft, camera.ViewportPointToRay(new Vector3(0f, 0f, 0f)).direction);
        m.SetVector(BottomRight, camera.ViewportPointToRay(new Vector3(1f, 0f, 0f)).direction);
        switch (RenderSettings.fogMode)
        {
            case FogMode.Linear: m.EnableKeyword("FOG_LINEAR"); break;
            case FogMode.Exponential: m.EnableKeyword("FOG_EXP"); break;
            case FogMode.ExponentialSquared: m.EnableKeyword("FOG_EXP2"); break;
        }
        // Pass indices of the fog shader: pass 1 skips skybox pixels and pass 0 fogs them too.
        const int rejectSkybox = 1, allowSkybox = 0;
        bool hdr = camera.allowHDR;
        // Setting fogFarPlane overrides the profile's excludeSkybox, so the sky is fogged as well.
        bool excludeSkybox = model.settings.excludeSkybox && !fogFarPlane;
        // HDR and skybox exclusion are baked into the recorded commands, so a change in either one
        // releases the old buffer and records a new one.
        if (_commands == null || _commandsHdr != hdr || _commandsExcludeSkybox != excludeSkybox)
        {
            _commands?.Release();
            _commands = new CommandBuffer { name = "Frozen portal fog" };
            // Width and height of -1 take the camera's pixel size. The RT format follows the
            // camera's HDR setting.
            _commands.GetTemporaryRT(TempRT, -1, -1, 24, FilterMode.Bilinear,
                hdr ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default);
            _commands.Blit(Rendering.BuiltinRenderTextureType.CameraTarget, TempRT);
            _commands.Blit(TempRT, Rendering.BuiltinRenderTextureType.CameraTarget,
                m, excludeSkybox ? rejectSkybox : allowSkybox);
            _commands.ReleaseTemporaryRT(TempRT);
            _commandsHdr = hdr;
            _commandsExcludeSkybox = excludeSkybox;
        }
        // Runs after opaque image effects. The returned buffer is what a caller would pass to
        // RemoveCommandBuffer.
        camera.AddCommandBuffer(CameraEvent.AfterImageEffectsOpaque, _commands);
        return _commands;
    }

    private static CommandBuffer _commands;
    private static bool _commandsHdr, _commandsExcludeSkybox;
}
