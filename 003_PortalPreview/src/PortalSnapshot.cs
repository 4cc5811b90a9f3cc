/*
 * Holds a frozen copy of the scene around a portal and turns it into draw data that needs no live
 * game objects. The constructor builds a hidden, inactive root and records shader globals into a
 * command buffer, so animated shaders can be pinned to the capture moment. PrepareSteps walks
 * every mesh renderer under that root and sorts each submesh into instanced batches or single
 * draws, in separate lists for geometry a local light reaches and geometry none does. Lit
 * renderers are kept under LitRoot and the rest are destroyed once converted. Lights then move to
 * their own root as culling spheres, so that EnableLightsInView and DisableEnabledLights can
 * switch them on around a render. Capture and PrepareForRender run the step enumerators to the end
 * in a single call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalPreview
{
    /// <summary>
    /// A copy of the portal's nearby scene. Capturing happens once;
    /// rendering does not inspect live Valheim components each frame.
    /// </summary>
    internal sealed partial class PortalSnapshot : IDisposable
    {
        internal int BackdropFaceSize { get; private set; } = 512;
        public PortalShape Shape { get; private set; } = PortalShape.Wood;
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        private readonly Dictionary<Mesh, Mesh> _meshes = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Maps a source material to its copy; CopyOf reads it this way.
        /// </summary>
        private readonly Dictionary<Material, Material> _materials = new Dictionary<Material, Material>();
        private readonly Dictionary<Texture, Texture> _textures = new Dictionary<Texture, Texture>();
        internal readonly HashSet<Texture> BundleCopies = new HashSet<Texture>();
        private readonly Dictionary<Transform, bool> _bundleHolders = new Dictionary<Transform, bool>();
        private readonly HashSet<Renderer> _capturedSources = new HashSet<Renderer>();
        private readonly HashSet<Renderer> _weatherSources = new HashSet<Renderer>();
        private readonly HashSet<Renderer> _backdropExcludedSources = new HashSet<Renderer>();
        private readonly List<Renderer> _backdropVpoSources = new List<Renderer>();
        private readonly HashSet<TeleportWorld> _excludedPortals = new HashSet<TeleportWorld>();
        private readonly HashSet<string> _transientEffectNames = new HashSet<string>();
        private readonly List<InstanceBatch> _batches = new List<InstanceBatch>();
        private readonly List<Transform> _backdropFaces = new List<Transform>();
        private readonly List<DirectDraw> _directDraws = new List<DirectDraw>();
        private readonly List<InstanceBatch> _renderBatches = new List<InstanceBatch>();
        private readonly List<DirectDraw> _litDraws = new List<DirectDraw>();
        private readonly List<InstanceBatch> _litBatches = new List<InstanceBatch>();
        /// <summary>
        /// Parallel to _lightSpheres: index i in both arrays is the same light. Both stay empty
        /// until MoveLightsToSwitchableRoot runs.
        /// </summary>
        private Light[] _switchableLights = Array.Empty<Light>();
        private Vector4[] _lightSpheres = Array.Empty<Vector4>();
        /// <summary>
        /// Only lights switched on by EnableLightsInView, so DisableEnabledLights turns off exactly
        /// those and leaves the others alone.
        /// </summary>
        private readonly List<Light> _enabledLights = new List<Light>();
        internal readonly List<string> SkipReasons = new List<string>();
        internal float RelitAt { get; private set; } = float.NegativeInfinity;
        private Vector4 _backdropTint = Vector4.one;
        private readonly HashSet<MaterialPropertyBlock> _tintBlocks = new HashSet<MaterialPropertyBlock>();
        private int _mistLiveCount = -1;
        private float _reflectionIntensity = 1f;
        private readonly Dictionary<Light, KeptShadow> _keptShadows = new Dictionary<Light, KeptShadow>();
        private readonly List<KeptShadow> _keptThisRender = new List<KeptShadow>();
        private readonly List<(Light light, int configured)> _widenedLights = new List<(Light, int)>();
        private float _visibleReach = float.PositiveInfinity;
        private float _visibleExtent = float.PositiveInfinity;
        private readonly List<MeshRenderer> _precipitationRenderers = new List<MeshRenderer>();

        private PortalSnapshot(Vector3 position, Quaternion rotation, float radius, int layer,
            bool fromArchive = false)
        {
            // An archived snapshot gets fixed ceilings of 100000 renderers and 32000000 unique
            // vertices. Otherwise the config values are clamped into those ranges, so a configured
            // 500 renderers becomes 1000.
            _budget = new PortalGeometryBudget(
                fromArchive ? PortalGeometryBudget.ArchiveRendererLimit : Mathf.Clamp(PortalPreviewPlugin.Cfg.FrozenPortalMaxRenderers.Value, 1000, PortalGeometryBudget.ArchiveRendererLimit),
                fromArchive ? PortalGeometryBudget.ArchiveVertexLimit : Mathf.Clamp(PortalPreviewPlugin.Cfg.FrozenPortalMaxUniqueVertices.Value, 100000, PortalGeometryBudget.ArchiveVertexLimit));
            Position = position;
            Rotation = rotation;
            Radius = radius;
            _layer = layer;
            // HideAndDontSave keeps the root out of the hierarchy and out of saves. Setting it
            // inactive stops the captured copies from rendering as live objects.
            _root = new GameObject("PortalPreview frozen scene") { hideFlags = HideFlags.HideAndDontSave };
            _root.SetActive(false);
            // Starts from the current value of every listed global, then overwrites the first
            // three with values derived from time.
            _frozenVectors = new Vector4[VectorNames.Length];
            for (var i = 0; i < VectorNames.Length; i++)
                _frozenVectors[i] = Shader.GetGlobalVector(VectorNames[i]);
            var t = Time.timeSinceLevelLoad;
            // With t = 40 this stores (2, 40, 80, 120). The next two lines store the sines and
            // cosines of t/8, t/4, t/2 and t.
            _frozenVectors[0] = new Vector4(t / 20f, t, t * 2f, t * 3f);
            _frozenVectors[1] = new Vector4(Mathf.Sin(t / 8f), Mathf.Sin(t / 4f), Mathf.Sin(t / 2f), Mathf.Sin(t));
            _frozenVectors[2] = new Vector4(Mathf.Cos(t / 8f), Mathf.Cos(t / 4f), Mathf.Cos(t / 2f), Mathf.Cos(t));
            _windAlpha = Shader.GetGlobalFloat("_GlobalWindAlpha");
            _freeze = new CommandBuffer { name = "Frozen portal animation time" };
            RebuildFreeze();
        }

        /// <summary>
        /// Clears before refilling, so rebuilding replaces the commands instead of stacking
        /// duplicates. Executing the buffer resets every frozen global and the wind alpha to their
        /// captured values.
        /// </summary>
        private void RebuildFreeze()
        {
            _freeze.Clear();
            for (var i = 0; i < VectorNames.Length; i++)
                _freeze.SetGlobalVector(VectorNames[i], _frozenVectors[i]);
            _freeze.SetGlobalFloat("_GlobalWindAlpha", _windAlpha);
        }

        internal void PrepareForRender()
        {
            // The unlimited budget never reports spent, so the loop runs every step at once and
            // ignores the yielded values.
            using var work = PrepareSteps(CaptureBudget.Unlimited);
            while (work.MoveNext())
            {
            }
        }

        /// <summary>
        /// Resumable preparation: the enumerator yields true to pause whenever the budget reports
        /// spent. _preparedForRender is set only after the last step, so a completed run makes any
        /// later call return at once.
        /// </summary>
        internal IEnumerator<bool> PrepareSteps(CaptureBudget budget)
        {
            if (_preparedForRender)
                yield break;
            var done = 0;
            var groups = new Dictionary<DrawBatchKey, List<Matrix4x4>>();
            var litGroups = new Dictionary<DrawBatchKey, List<Matrix4x4>>();
            var renderers = _root.GetComponentsInChildren<MeshRenderer>(true);
            // Must run before MoveLightsToSwitchableRoot. That method disables every light, and
            // LocalLights only accepts enabled lights.
            var localLights = LocalLights();
            var converted = new List<MeshRenderer>();
            foreach (var renderer in renderers)
            {
                // The budget is checked only on every 32nd renderer. The same counter continues
                // through the destroy loop below, where it is checked every 64th.
                if (++done % 32 == 0 && budget.Spent)
                    yield return true;
                var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                var materials = renderer.sharedMaterials;
                // A renderer with no mesh or no materials is skipped. It is not added to
                // converted, so it stays under the root.
                if (mesh == null || materials.Length == 0)
                    continue;
                // Precipitation meshes never count as lit. Everything else is lit when its world
                // bounds come within range of any enabled local light.
                var litByLocalLight = !IsPrecipitationMesh(mesh) && IntersectsLocalLight(renderer.bounds, localLights);
                var backdrop = renderer.name.StartsWith("Frozen portal backdrop", StringComparison.Ordinal);
                // Copies the renderer-wide property block and then one block per material slot, so
                // overrides survive after the renderer is destroyed.
                var sharedProperties = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(sharedProperties);
                var materialProperties = new MaterialPropertyBlock[materials.Length];
                for (var m = 0; m < materialProperties.Length; m++)
                {
                    materialProperties[m] = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(materialProperties[m], m);
                }
                AddRendererDrawData(
                    mesh,
                    materials,
                    renderer.localToWorldMatrix,
                    sharedProperties,
                    materialProperties,
                    renderer.shadowCastingMode,
                    renderer.receiveShadows,
                    backdrop,
                    litByLocalLight ? litGroups : groups,
                    litByLocalLight ? _litDraws : _directDraws);
                // A lit renderer is kept and moved under LitRoot, keeping its world pose. An unlit
                // one is queued for destruction, because its mesh, materials and matrix now live
                // in the draw lists.
                if (litByLocalLight)
                    renderer.transform.SetParent(LitRoot.transform, true);
                else
                    converted.Add(renderer);
            }
            FinishRenderGroups(groups, _directDraws, _renderBatches);
            FinishRenderGroups(litGroups, _litDraws, _litBatches);
            // Runs after the loop above, so LocalLights and IntersectsLocalLight saw the lights
            // while they were still enabled under _root.
            MoveLightsToSwitchableRoot();
            foreach (var renderer in converted)
            {
                if (++done % 64 == 0 && budget.Spent)
                    yield return true;
                // Destroying a GameObject also destroys its children, so a renderer later in the
                // list may already be gone.
                if (renderer != null)
                    UnityEngine.Object.DestroyImmediate(renderer.gameObject);
            }
            // Drops faces whose objects were destroyed in the loop above.
            _backdropFaces.RemoveAll(face => face == null);
            // ApplyBackdropTint is skipped while the tint is still the default white.
            if (_backdropTint != Vector4.one)
                ApplyBackdropTint();
            CompressBackdrop(_directDraws);
            CompressBackdrop(_litDraws);
            MeasureVisibleExtent();
            _preparedForRender = true;
        }

        /// <summary>
        /// Created on first use as a child of _root, so it shares the root's inactive state.
        /// </summary>
        private GameObject LitRoot
        {
            get
            {
                if (_litRoot != null)
                    return _litRoot;
                _litRoot = new GameObject("Forward-lit frozen renderers") { hideFlags = HideFlags.HideAndDontSave };
                _litRoot.transform.SetParent(_root.transform, false);
                return _litRoot;
            }
        }

        internal bool Captured(Renderer source) => _capturedSources.Contains(source);
        /// <summary>
        /// Returns null for a null material or one that was never copied.
        /// </summary>
        internal Material CopyOf(Material original) =>
            original != null && _materials.TryGetValue(original, out var copy) ? copy : null;

        /// <summary>
        /// Lights still under _root, followed by any already moved to the switchable root. With
        /// none moved, the local array is returned unchanged.
        /// </summary>
        private Light[] AllLights()
        {
            var local = _root.GetComponentsInChildren<Light>(true);
            if (_switchableLights.Length == 0)
                return local;
            var all = new Light[local.Length + _switchableLights.Length];
            local.CopyTo(all, 0);
            _switchableLights.CopyTo(all, local.Length);
            return all;
        }

        /// <summary>
        /// Runs at most once and creates no root when there are no lights. _lightRoot is a separate
        /// top-level object outside the inactive _root, so enabling a light later makes it actually
        /// shine.
        /// </summary>
        private void MoveLightsToSwitchableRoot()
        {
            if (_lightRoot != null)
                return;
            var lights = _root.GetComponentsInChildren<Light>(true);
            if (lights.Length == 0)
                return;
            _lightRoot = new GameObject("PortalPreview frozen lights") { hideFlags = HideFlags.HideAndDontSave };
            _lightSpheres = new Vector4[lights.Length];
            for (var i = 0; i < lights.Length; i++)
            {
                lights[i].enabled = false;
                lights[i].transform.SetParent(_lightRoot.transform, true);
                var p = lights[i].transform.position;
                // The sphere holds the world position at move time and the light's range as its
                // radius. A point light at (10, 2, 5) with range 8 gives (10, 2, 5, 8), while a
                // directional light gets infinity.
                _lightSpheres[i] = new Vector4(p.x, p.y, p.z, lights[i].type == LightType.Directional ? float.PositiveInfinity : lights[i].range);
            }
            _switchableLights = lights;
        }

        /// <summary>
        /// Conservative sphere-against-frustum test. A light is culled only when its center lies
        /// more than its range behind some plane. The list is cleared here without turning lights
        /// off, so call DisableEnabledLights before calling this again.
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
                var visible = float.IsPositiveInfinity(sphere.w);
                if (!visible)
                {
                    visible = true;
                    var p = new Vector3(sphere.x, sphere.y, sphere.z);
                    foreach (var plane in frustum)
                    {
                        // With range 8, a center 10 units behind a plane (distance -10) is culled,
                        // but one 6 units behind (-6) is kept.
                        if (plane.GetDistanceToPoint(p) < -sphere.w)
                        {
                            visible = false;
                            break;
                        }
                    }
                }
                // With DiagnosticSunOnly set, only lights with an infinite radius, that is
                // directional ones, are enabled.
                if (visible && (!DiagnosticSunOnly || float.IsPositiveInfinity(sphere.w)))
                {
                    light.enabled = true;
                    _enabledLights.Add(light);
                }
            }
            LastEnabledLights = _enabledLights.Count;
        }

        private void DisableEnabledLights()
        {
            foreach (var light in _enabledLights)
                if (light != null)
                    light.enabled = false;
            _enabledLights.Clear();
        }

        /// <summary>
        /// Only enabled, non-directional lights with a positive range count as local, because only
        /// those have a finite reach.
        /// </summary>
        private Light[] LocalLights()
        {
            var result = new List<Light>();
            foreach (var light in AllLights())
                if (light != null && light.enabled && light.type != LightType.Directional && light.range > 0f)
                    result.Add(light);
            return result.ToArray();
        }

        private static bool IntersectsLocalLight(Bounds bounds, Light[] lights)
        {
            foreach (var light in lights)
            {
                // SqrDistance is the squared distance from the light to the nearest point of the
                // box, and zero when the light is inside it. At distance 3 with range 5, 9 <= 25
                // counts as lit. An empty array gives false.
                if (bounds.SqrDistance(light.transform.position) <= light.range * light.range)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Emits one draw entry per submesh, either as a matrix added to an instancing group or as
        /// a single DirectDraw. Draws for the same key from many renderers end up sharing one
        /// group.
        /// </summary>
        private void AddRendererDrawData(Mesh mesh, Material[] materials, Matrix4x4 matrix,
            MaterialPropertyBlock global, MaterialPropertyBlock[] perMaterial, ShadowCastingMode shadows, bool receiveShadows,
            bool backdrop, Dictionary<DrawBatchKey, List<Matrix4x4>> groups, List<DirectDraw> draws)
        {
            // A null renderer mesh is legitimate. A mesh reference whose
            // Unity object has been destroyed means geometry was lost.
            if (mesh == null && !ReferenceEquals(mesh, null))
                LostGeometry = true;
            // Bails out only after setting the flag above, so a destroyed mesh is still reported.
            if (mesh == null || materials == null || materials.Length == 0)
                return;
            for (var i = 0; i < mesh.subMeshCount; i++)
            {
                // When there are fewer materials than submeshes, the last material is reused. With
                // 3 submeshes and 2 materials, submesh 2 uses material 1.
                var materialIndex = Math.Min(i, materials.Length - 1);
                var material = materials[materialIndex];
                if (material == null)
                    continue;
                var properties = perMaterial != null && materialIndex < perMaterial.Length ? perMaterial[materialIndex] : null;
                if (properties == null)
                    properties = new MaterialPropertyBlock();
                // A per-material block with no overrides falls back to the renderer-wide block.
                if (properties.isEmpty && !global.isEmpty)
                    properties = global;
                // Only plain draws are grouped for instancing. A draw must have no property
                // overrides, be no backdrop or precipitation, use no water-mask shader, and sit in
                // render queue 2500 or below. Anything else needs its own properties, bounds or
                // flags.
                if (!backdrop && !IsPrecipitationMesh(mesh) && properties.isEmpty && material.renderQueue <= (int)RenderQueue.GeometryLast && !IsWaterMask(material.shader))
                {
                    var key = new DrawBatchKey
                    {
                        Mesh = mesh,
                        Material = material,
                        Shadows = shadows,
                        ReceiveShadows = receiveShadows,
                        Submesh = i
                    };
                    // Identical keys share one matrix list, so the same mesh, material, submesh
                    // and shadow settings from many renderers end up in one group.
                    if (!groups.TryGetValue(key, out var matrices))
                    {
                        matrices = new List<Matrix4x4>();
                        groups.Add(key, matrices);
                    }
                    matrices.Add(matrix);
                }
                else
                {
                    draws.Add(new DirectDraw
                    {
                        Mesh = mesh,
                        Material = material,
                        Matrix = matrix,
                        WorldBounds = TransformBounds(mesh.bounds, matrix),
                        Properties = properties,
                        Shadows = shadows,
                        ReceiveShadows = receiveShadows,
                        Submesh = i,
                        Backdrop = backdrop,
                        Precipitation = IsPrecipitationMesh(mesh)
                    });
                }
            }
        }

        /// <summary>
        /// A group with one matrix gains nothing from instancing, so it becomes a DirectDraw with
        /// empty properties. Larger groups turn on instancing for their shared material and are
        /// split into chunks of at most 1023 matrices, the per-call limit of Unity's instanced
        /// drawing.
        /// </summary>
        private static void FinishRenderGroups(Dictionary<DrawBatchKey, List<Matrix4x4>> groups,
            List<DirectDraw> draws, List<InstanceBatch> batches)
        {
            foreach (var group in groups)
            {
                if (group.Value.Count == 1)
                {
                    draws.Add(new DirectDraw
                    {
                        Mesh = group.Key.Mesh,
                        Material = group.Key.Material,
                        Matrix = group.Value[0],
                        WorldBounds = TransformBounds(group.Key.Mesh.bounds, group.Value[0]),
                        Properties = EmptyProperties,
                        Shadows = group.Key.Shadows,
                        ReceiveShadows = group.Key.ReceiveShadows,
                        Submesh = group.Key.Submesh
                    });
                    continue;
                }
                group.Key.Material.enableInstancing = true;
                for (var start = 0; start < group.Value.Count; start += 1023)
                {
                    // 2500 matrices become chunks of 1023, 1023 and 454.
                    var count = Math.Min(1023, group.Value.Count - start);
                    var chunk = new Matrix4x4[count];
                    group.Value.CopyTo(start, chunk, 0, count);
                    batches.Add(new InstanceBatch
                    {
                        Mesh = group.Key.Mesh,
                        Material = group.Key.Material,
                        Matrices = chunk,
                        Shadows = group.Key.Shadows,
                        ReceiveShadows = group.Key.ReceiveShadows,
                        Submesh = group.Key.Submesh
                    });
                }
            }
        }

        /// <summary>
        /// Runs CaptureSteps with an unlimited budget and returns the first non-null value it
        /// yields. Disposing through using then ends the enumerator. If the steps finish without
        /// producing a snapshot, it throws.
        /// </summary>
        public static PortalSnapshot Capture(Vector3 position, Quaternion rotation, float radius, int layer,
            Renderer[] candidates = null, Light[] lights = null, PortalShape shape = null)
        {
            using var work = CaptureSteps(position, rotation, radius, layer, CaptureBudget.Unlimited, candidates, lights, shape);
            while (work.MoveNext())
                if (work.Current != null)
                    return work.Current;
            throw new InvalidOperationException("Portal capture ended without a scene.");
        }
    }
}
