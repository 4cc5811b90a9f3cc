/*
 * Freezes the scene around a portal into a hidden copy and turns its mesh renderers into prepared
 * draw lists. The constructor reads the global animation vectors and wind alpha, and a command
 * buffer replays them so frozen shaders see a fixed time. PrepareSteps is time-sliced: it sorts
 * every submesh into instanced batches or direct draws, and renderers near a local light go to a
 * separate lit root. Lights move to a standalone root, where EnableLightsInView and
 * DisableEnabledLights switch them around each render. Capture drives the capture step sequence to
 * completion in one call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PortalPreview;

internal sealed partial class PortalSnapshot : IDisposable
{
    public PortalShape Shape { get; private set; } = PortalShape.Wood;
    internal int BackdropFaceSize { get; private set; } = 512;

    private readonly List<UnityEngine.Object> _owned = new();
    /// <summary>
    /// Keyed by the original asset, with the snapshot's copy as value; CopyOf reads _materials.
    /// </summary>
    private readonly Dictionary<Mesh, Mesh> _meshes = new();
    private readonly Dictionary<Material, Material> _materials = new();
    private readonly Dictionary<Texture, Texture> _textures = new();
    internal readonly HashSet<Texture> BundleCopies = new();
    private readonly Dictionary<Transform, bool> _bundleHolders = new();
    private readonly HashSet<Renderer> _capturedSources = new();
    private readonly HashSet<Renderer> _weatherSources = new();
    private readonly HashSet<Renderer> _backdropExcludedSources = new();
    private readonly HashSet<TeleportWorld> _excludedPortals = new();
    private readonly HashSet<string> _transientEffectNames = new();
    /// <summary>
    /// Parallel to _lightSpheres: entry i of both arrays describes the same light, filled together
    /// by MoveLightsToSwitchableRoot.
    /// </summary>
    private Light[] _switchableLights = Array.Empty<Light>();
    /// <summary>
    /// xyz is the light's world position when moved; w is its range, or positive infinity for
    /// directional lights so they are treated as global.
    /// </summary>
    private Vector4[] _lightSpheres = Array.Empty<Vector4>();
    /// <summary>
    /// Lights switched on by the last EnableLightsInView call, so DisableEnabledLights can undo
    /// exactly those.
    /// </summary>
    private readonly List<Light> _enabledLights = new();
    internal readonly List<string> SkipReasons = new();
    private Vector4 _backdropTint = Vector4.one;
    internal float RelitAt { get; private set; } = float.NegativeInfinity;
    private readonly HashSet<MaterialPropertyBlock> _tintBlocks = new();
    private int _mistLiveCount = -1;
    private float _reflectionIntensity = 1f;
    private readonly Dictionary<Light, KeptShadow> _keptShadows = new();
    private readonly List<KeptShadow> _keptThisRender = new();
    private readonly List<(Light light, int cull)> _widenedLights = new();
    private float _visibleReach = float.PositiveInfinity;
    private float _visibleExtent = float.PositiveInfinity;
    private readonly List<MeshRenderer> _precipitationRenderers = new();
    private readonly List<InstanceBatch> _renderBatches = new();
    private readonly List<DirectDraw> _directDraws = new();
    private readonly List<Transform> _backdropFaces = new();
    private readonly List<InstanceBatch> _batches = new();
    private readonly List<DirectDraw> _litDraws = new();
    private readonly List<InstanceBatch> _litBatches = new();

    private PortalSnapshot(Vector3 position, Quaternion rotation, float radius, int layer,
        bool fromArchive = false)
    {
        // Snapshots loaded from an archive get the maximum limits; otherwise config values are
        // clamped, so a renderer limit of 500 becomes 1000 and one of 200000 becomes 100000.
        _budget = new PortalGeometryBudget(
            fromArchive ? 100000 : Mathf.Clamp(PortalPreviewPlugin.Cfg.FrozenPortalMaxRenderers.Value, 1000, 100000),
            fromArchive ? 32000000 : Mathf.Clamp(PortalPreviewPlugin.Cfg.FrozenPortalMaxUniqueVertices.Value, 100000, 32000000));
        Position = position;
        Rotation = rotation;
        Radius = radius;
        _layer = layer;
        // The root is hidden, never saved and deactivated straight away, so the copied objects
        // under it are inactive and do not draw through Unity's normal pipeline.
        _root = new GameObject("PortalPreview frozen scene")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        _root.SetActive(false);
        // Starts from the live global values, then overwrites entries 0 to 2 with time-derived
        // values, so VectorNames needs at least three names.
        _frozenVectors = new Vector4[VectorNames.Length];
        for (var i = 0; i < VectorNames.Length; i++)
            _frozenVectors[i] = Shader.GetGlobalVector(VectorNames[i]);
        // With t = 8: entry 0 becomes (0.4, 8, 16, 24), and entries 1 and 2 hold sin and cos of
        // t/8, t/4, t/2 and t.
        var t = Time.timeSinceLevelLoad;
        _frozenVectors[0] = new Vector4(t / 20f, t, t * 2f, t * 3f);
        _frozenVectors[1] = new Vector4(Mathf.Sin(t / 8f), Mathf.Sin(t / 4f), Mathf.Sin(t / 2f), Mathf.Sin(t));
        _frozenVectors[2] = new Vector4(Mathf.Cos(t / 8f), Mathf.Cos(t / 4f), Mathf.Cos(t / 2f), Mathf.Cos(t));
        _windAlpha = Shader.GetGlobalFloat("_GlobalWindAlpha");
        _freeze = new CommandBuffer { name = "Frozen portal animation time" };
        RebuildFreeze();
    }

    /// <summary>
    /// Clears first so repeated calls replace the recorded commands instead of appending; must run
    /// again whenever _frozenVectors or _windAlpha change.
    /// </summary>
    private void RebuildFreeze()
    {
        _freeze.Clear();
        for (var i = 0; i < VectorNames.Length; i++)
            _freeze.SetGlobalVector(VectorNames[i], _frozenVectors[i]);
        _freeze.SetGlobalFloat("_GlobalWindAlpha", _windAlpha);
    }

    /// <summary>
    /// Runs the step sequence in one go; the unlimited budget means the yielded pause values carry
    /// no meaning here.
    /// </summary>
    internal void PrepareForRender()
    {
        using var steps = PrepareSteps(CaptureBudget.Unlimited);
        while (steps.MoveNext())
        {
        }
    }

    /// <summary>
    /// Yields true to pause when the budget is spent. The check runs only on every 32nd renderer
    /// and then every 64th destroyed one, sharing the done counter. _preparedForRender is set only
    /// after every step, so a finished snapshot returns at once on later calls.
    /// </summary>
    internal IEnumerator<bool> PrepareSteps(CaptureBudget budget)
    {
        if (_preparedForRender)
            yield break;

        var done = 0;
        var groups = new Dictionary<DrawBatchKey, List<Matrix4x4>>();
        var litGroups = new Dictionary<DrawBatchKey, List<Matrix4x4>>();
        var renderers = _root.GetComponentsInChildren<MeshRenderer>(true);
        // Gathered before MoveLightsToSwitchableRoot disables the lights, so the lights still
        // enabled in the copy decide what counts as lit.
        var localLights = LocalLights();
        var converted = new List<MeshRenderer>();
        foreach (var renderer in renderers)
        {
            // Pausing happens before a renderer is handled, so no renderer is left half processed
            // across a yield.
            if (++done % 32 == 0 && budget.Spent)
                yield return true;
            var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            var materials = renderer.sharedMaterials;
            if (mesh == null || materials.Length == 0)
                continue;

            // Precipitation meshes never count as lit, even inside a light's range.
            var lit = !IsPrecipitationMesh(mesh) && IntersectsLocalLight(renderer.bounds, localLights);
            var backdrop = renderer.name.StartsWith("Frozen portal backdrop", StringComparison.Ordinal);
            // The renderer-wide block and one block per material slot are read so property
            // overrides survive once the renderer becomes plain draw data.
            var shared = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(shared);
            var perMaterial = new MaterialPropertyBlock[materials.Length];
            for (var i = 0; i < perMaterial.Length; i++)
            {
                perMaterial[i] = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(perMaterial[i], i);
            }

            AddRendererDrawData(mesh, materials, renderer.localToWorldMatrix, shared, perMaterial,
                renderer.shadowCastingMode, renderer.receiveShadows, backdrop,
                lit ? litGroups : groups, lit ? _litDraws : _directDraws);
            // Lit renderers keep their GameObject and move under LitRoot with their world pose
            // kept; all others are only queued, because their draw data is now recorded.
            if (lit)
                renderer.transform.SetParent(LitRoot.transform, true);
            else
                converted.Add(renderer);
        }

        // Groups become batches before the lights are moved and before any renderer is destroyed.
        FinishRenderGroups(groups, _directDraws, _renderBatches);
        FinishRenderGroups(litGroups, _litDraws, _litBatches);
        MoveLightsToSwitchableRoot();

        foreach (var renderer in converted)
        {
            if (++done % 64 == 0 && budget.Spent)
                yield return true;
            // Skips entries whose object was already destroyed, since Unity's overloaded null
            // check reports destroyed objects as null.
            if (renderer != null)
                Object.DestroyImmediate(renderer.gameObject);
        }

        _backdropFaces.RemoveAll(face => face == null);
        // A tint equal to Vector4.one is the default, so the pass runs only for a changed tint.
        if (_backdropTint != Vector4.one)
            ApplyBackdropTint();
        CompressBackdrop(_directDraws);
        CompressBackdrop(_litDraws);
        MeasureVisibleExtent();
        _preparedForRender = true;
    }

    /// <summary>
    /// Created on first use and parented under _root without keeping world position, so it lies at
    /// the root's local origin.
    /// </summary>
    private GameObject LitRoot
    {
        get
        {
            if (_litRoot != null)
                return _litRoot;
            _litRoot = new GameObject("Forward-lit frozen renderers")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            _litRoot.transform.SetParent(_root.transform, false);
            return _litRoot;
        }
    }

    internal bool Captured(Renderer source) => _capturedSources.Contains(source);

    /// <summary>
    /// Returns null both for a null original and for a material that was never copied.
    /// </summary>
    internal Material CopyOf(Material original)
    {
        if (original == null || !_materials.TryGetValue(original, out var copy))
            return null;
        return copy;
    }

    /// <summary>
    /// Lights already moved to _lightRoot are no longer under _root, so they are appended from
    /// _switchableLights to cover every light.
    /// </summary>
    private Light[] AllLights()
    {
        var inScene = _root.GetComponentsInChildren<Light>(true);
        if (_switchableLights.Length == 0)
            return inScene;
        var all = new Light[inScene.Length + _switchableLights.Length];
        inScene.CopyTo(all, 0);
        _switchableLights.CopyTo(all, inScene.Length);
        return all;
    }

    /// <summary>
    /// Runs at most once, because _lightRoot is set on the first call; with no lights it returns
    /// without creating the root.
    /// </summary>
    private void MoveLightsToSwitchableRoot()
    {
        if (_lightRoot != null)
            return;
        var lights = _root.GetComponentsInChildren<Light>(true);
        if (lights.Length == 0)
            return;

        _lightRoot = new GameObject("PortalPreview frozen lights")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        _lightSpheres = new Vector4[lights.Length];
        for (var i = 0; i < lights.Length; i++)
        {
            lights[i].enabled = false;
            lights[i].transform.SetParent(_lightRoot.transform, true);
            var p = lights[i].transform.position;
            // A point light at (1, 2, 3) with range 10 is stored as (1, 2, 3, 10).
            var reach = lights[i].type == LightType.Directional ? float.PositiveInfinity : lights[i].range;
            _lightSpheres[i] = new Vector4(p.x, p.y, p.z, reach);
        }
        _switchableLights = lights;
    }

    /// <summary>
    /// Sphere-against-frustum test: a light is culled when its centre lies further behind any plane
    /// than its range.
    /// </summary>
    private void EnableLightsInView(Plane[] frustum)
    {
        _enabledLights.Clear();
        for (var i = 0; i < _switchableLights.Length; i++)
        {
            var light = _switchableLights[i];
            if (light == null)
                continue;

            var sphere = _lightSpheres[i];
            var global = float.IsPositiveInfinity(sphere.w);
            var visible = true;
            if (!global)
            {
                var centre = new Vector3(sphere.x, sphere.y, sphere.z);
                foreach (var plane in frustum)
                {
                    // With range 10, a distance of -12 culls the light, while -8 keeps it because
                    // its sphere still reaches the view.
                    if (plane.GetDistanceToPoint(centre) < -sphere.w)
                    {
                        visible = false;
                        break;
                    }
                }
            }

            // In DiagnosticSunOnly mode only global (directional) lights are switched on.
            if (!visible || (DiagnosticSunOnly && !global))
                continue;
            light.enabled = true;
            _enabledLights.Add(light);
        }
        LastEnabledLights = _enabledLights.Count;
    }

    /// <summary>
    /// Pairs with EnableLightsInView so the moved lights stay off outside a render.
    /// </summary>
    private void DisableEnabledLights()
    {
        foreach (var light in _enabledLights)
        {
            if (light != null)
                light.enabled = false;
        }
        _enabledLights.Clear();
    }

    /// <summary>
    /// Only enabled point-style lights with a positive range count, because the distance test needs
    /// a finite radius.
    /// </summary>
    private Light[] LocalLights()
    {
        var local = new List<Light>();
        foreach (var light in AllLights())
        {
            if (light != null && light.enabled && light.type != LightType.Directional && light.range > 0f)
                local.Add(light);
        }
        return local.ToArray();
    }

    private static bool IntersectsLocalLight(Bounds bounds, Light[] lights)
    {
        foreach (var light in lights)
        {
            // SqrDistance is zero when the light is inside the box and avoids a square root: range
            // 5 at distance 4 gives 16 <= 25, so it intersects.
            if (bounds.SqrDistance(light.transform.position) <= light.range * light.range)
                return true;
        }
        return false;
    }

    private void AddRendererDrawData(Mesh mesh, Material[] materials, Matrix4x4 matrix,
        MaterialPropertyBlock @global, MaterialPropertyBlock[] perMaterial, ShadowCastingMode shadows,
        bool receiveShadows, bool backdrop, Dictionary<DrawBatchKey, List<Matrix4x4>> groups,
        List<DirectDraw> draws)
    {
        // A destroyed mesh compares equal to null while its reference is not null; that case sets
        // LostGeometry before the early return.
        if (mesh == null && !ReferenceEquals(mesh, null))
            LostGeometry = true;
        if (mesh == null || materials == null || materials.Length == 0)
            return;

        for (var submesh = 0; submesh < mesh.subMeshCount; submesh++)
        {
            // Extra submeshes reuse the last material: three submeshes with two materials draw
            // submesh 2 with slot 1.
            var slot = Math.Min(submesh, materials.Length - 1);
            var material = materials[slot];
            if (material == null)
                continue;

            var properties = perMaterial != null && slot < perMaterial.Length ? perMaterial[slot] : null;
            properties ??= new MaterialPropertyBlock();
            // An empty per-slot block falls back to the renderer-wide block, so overrides set on
            // the whole renderer still apply.
            if (properties.isEmpty && !@global.isEmpty)
                properties = @global;

            var precipitation = IsPrecipitationMesh(mesh);
            // Only backdrop-free, precipitation-free draws with no property overrides, a render
            // queue of 2500 or below and no water-mask shader are grouped for instancing;
            // everything else becomes a direct draw.
            var instanced = !backdrop && !precipitation && properties.isEmpty
                            && material.renderQueue <= 2500 && !IsWaterMask(material.shader);
            if (instanced)
            {
                // Draws share a batch only when mesh, material, shadow settings and submesh all
                // match.
                var key = new DrawBatchKey
                {
                    Mesh = mesh,
                    Material = material,
                    Shadows = shadows,
                    ReceiveShadows = receiveShadows,
                    Submesh = submesh
                };
                if (!groups.TryGetValue(key, out var matrices))
                {
                    matrices = new List<Matrix4x4>();
                    groups.Add(key, matrices);
                }
                matrices.Add(matrix);
            }
            else
            {
                // World bounds are computed once here from the mesh bounds and matrix.
                draws.Add(new DirectDraw
                {
                    Mesh = mesh,
                    Material = material,
                    Matrix = matrix,
                    WorldBounds = TransformBounds(mesh.bounds, matrix),
                    Properties = properties,
                    Shadows = shadows,
                    ReceiveShadows = receiveShadows,
                    Submesh = submesh,
                    Backdrop = backdrop,
                    Precipitation = precipitation
                });
            }
        }
    }

    /// <summary>
    /// A group holding one matrix gains nothing from instancing and becomes a direct draw with the
    /// shared empty property block.
    /// </summary>
    private static void FinishRenderGroups(Dictionary<DrawBatchKey, List<Matrix4x4>> groups,
        List<DirectDraw> draws, List<InstanceBatch> batches)
    {
        foreach (var group in groups)
        {
            var key = group.Key;
            var matrices = group.Value;
            if (matrices.Count == 1)
            {
                draws.Add(new DirectDraw
                {
                    Mesh = key.Mesh,
                    Material = key.Material,
                    Matrix = matrices[0],
                    WorldBounds = TransformBounds(key.Mesh.bounds, matrices[0]),
                    Properties = EmptyProperties,
                    Shadows = key.Shadows,
                    ReceiveShadows = key.ReceiveShadows,
                    Submesh = key.Submesh
                });
                continue;
            }

            // Turns instancing on for the material the group uses before its batches are built.
            key.Material.enableInstancing = true;
            // Splits matrices into chunks of at most 1023: 2500 instances give batches of 1023,
            // 1023 and 454.
            for (var start = 0; start < matrices.Count; start += 1023)
            {
                var count = Math.Min(1023, matrices.Count - start);
                var chunk = new Matrix4x4[count];
                matrices.CopyTo(start, chunk, 0, count);
                batches.Add(new InstanceBatch
                {
                    Mesh = key.Mesh,
                    Material = key.Material,
                    Matrices = chunk,
                    Shadows = key.Shadows,
                    ReceiveShadows = key.ReceiveShadows,
                    Submesh = key.Submesh
                });
            }
        }
    }

    /// <summary>
    /// Drains the capture step sequence with an unlimited budget and returns the first snapshot it
    /// yields; the using block disposes the sequence on both paths.
    /// </summary>
    public static PortalSnapshot Capture(Vector3 position, Quaternion rotation, float radius, int layer,
        Renderer[] candidates = null, Light[] lights = null, PortalShape shape = null)
    {
        using (var steps = CaptureSteps(position, rotation, radius, layer, CaptureBudget.Unlimited,
                   candidates, lights, shape))
        {
            while (steps.MoveNext())
            {
                if (steps.Current != null)
                    return steps.Current;
            }
        }
        // Reached only if the sequence ends without yielding a snapshot.
        throw new InvalidOperationException("Portal capture ended without a scene.");
    }
}
