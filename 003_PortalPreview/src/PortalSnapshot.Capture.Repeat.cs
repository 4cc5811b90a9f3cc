/*
 * Builds a PortalSnapshot step by step as an iterator. CaptureSteps walks the scene in fixed
 * stages: weather, cover, sky map, portal exclusions, mist, weather particles, LOD choice,
 * renderers, grass, environment, panorama, lights and hidden geometry. It yields null whenever the
 * shared CaptureBudget is spent and yields the finished snapshot last. Helper predicates decide
 * whether each renderer is counted for the sky or water backdrop, excluded, or passed to
 * CopyRenderer. CopyRenderer bakes or copies the mesh, parents a copy under the snapshot root,
 * copies its materials and freezes its property-block textures. Stages share exclusion sets, so
 * CopyWeatherParticles must run before the renderer pass or weather systems would be copied twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalPreview
{
    /// <summary>
    /// A retained visual approximation of the world across a portal. It owns
    /// copied meshes, materials, render targets and lights.
    /// </summary>
    internal sealed partial class PortalSnapshot : IDisposable
    {
        /// <summary>
        /// Yields null between stages only when budget.Spent is true, and yields the snapshot once
        /// as the final element, so a driver must enumerate to the end and keep the last value. An
        /// exception from any stage escapes MoveNext after the finally block has disposed the
        /// partial snapshot. Stopping enumeration at an intermediate yield also disposes it,
        /// because completed is still false.
        /// </summary>
        internal static IEnumerator<PortalSnapshot> CaptureSteps(Vector3 position, Quaternion rotation, float radius, int layer, CaptureBudget budget, Renderer[] candidates = null, Light[] lights = null, PortalShape shape = null)
        {
            PortalSnapshot snapshot = new(position, rotation, radius, layer, false);
            snapshot.Shape = shape ?? PortalShape.Wood;
            bool completed = false;
            try
            {
                // With no candidate list, every loaded Renderer is scanned, in no particular
                // order.
                candidates = candidates ?? UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
                StallProfile.Mark("capture: find renderers");
                if (budget.Spent)
                    yield return null;
                snapshot.CaptureWeather();
                StallProfile.Mark("capture: weather");
                if (budget.Spent)
                    yield return null;
                snapshot.CaptureCover();
                StallProfile.Mark("capture: cover");
                if (budget.Spent)
                    yield return null;
                IEnumerator<bool> sky = snapshot.SkyAlphaSteps(budget);
                try
                {
                    while (true)
                    {
                        bool more;
                        // Only MoveNext sits inside the try/catch, because C# forbids a yield
                        // return inside a try block that has a catch clause. A sky-map failure is
                        // logged and capture carries on without it.
                        try
                        {
                            more = sky.MoveNext();
                        }
                        catch (Exception ex)
                        {
                            PortalPreviewPlugin.Log.LogWarning("[portal preview] Sky map for roofs not captured: " + ex.Message);
                            break;
                        }
                        if (!more)
                            break;
                        yield return null;
                    }
                }
                finally
                {
                    // Disposing runs the sky iterator's own cleanup when the outer iterator is
                    // abandoned while suspended at the yield above.
                    sky?.Dispose();
                }
                StallProfile.Mark("capture: roofs");
                if (budget.Spent)
                    yield return null;
                // Filled by the LOD pass below with renderers of the unselected levels; the
                // renderer pass then excludes them.
                HashSet<Renderer> lowerLods = new();
                foreach (TeleportWorld portal in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
                {
                    // Effects spawned by a connected portal are transient; remember
                    // their instance names.
                    if (portal != null && portal.m_connected?.m_effectPrefabs != null)
                        foreach (EffectList.EffectData effect in portal.m_connected.m_effectPrefabs)
                            if (effect?.m_prefab != null)
                                snapshot._transientEffectNames.Add(effect.m_prefab.name + "(Clone)");
                    // The 9 is a squared distance, so only portals within 3 m are excluded. For
                    // example, a portal 2.5 m away gives 6.25 ≤ 9 and its renderers are kept out
                    // of the capture. Transient effect names are recorded for every portal, near
                    // or far, before this check.
                    if (portal == null || (portal.transform.position - position).sqrMagnitude > 9f)
                        continue;
                    snapshot._excludedPortals.Add(portal);
                    foreach (Renderer renderer in portal.GetComponentsInChildren<Renderer>(true))
                        if (renderer != null)
                            snapshot._backdropExcludedSources.Add(renderer);
                }
                BuildGuides.Collect(snapshot._backdropExcludedSources);
                StallProfile.Mark("capture: portals, build guides");
                if (budget.Spent)
                    yield return null;
                snapshot.CopyMist();
                StallProfile.Mark("capture: mist");
                if (budget.Spent)
                    yield return null;
                snapshot.CopyWeatherParticles();
                StallProfile.Mark("capture: weather particles");
                if (budget.Spent)
                    yield return null;
                // One counter is shared by the LOD loop and the renderer loop, and the budget is
                // polled only when it hits a multiple of the interval. This keeps the Spent check
                // off every item.
                int checkedItems = 0;
                foreach (LODGroup group in UnityEngine.Object.FindObjectsByType<LODGroup>(FindObjectsSortMode.None))
                {
                    if (++checkedItems % 32 == 0 && budget.Spent)
                        yield return null;
                    if (group == null)
                        continue;
                    LOD[] lods = group.GetLODs();
                    int selected = 0;
                    // LOD1 is chosen only when the probe distance is finite, both first levels
                    // hold exactly one MeshRenderer, LOD0 is not terrain, LOD0's bounds lie beyond
                    // ProbeLodDistance, and the group has no nested LODGroup. With
                    // ProbeLodDistance 50 and bounds 60 m away, 3600 > 2500, so LOD1 is used.
                    if (!float.IsPositiveInfinity(ProbeLodDistance) && lods.Length > 1 && lods[0].renderers.Length == 1 && lods[1].renderers.Length == 1 && lods[0].renderers[0] is MeshRenderer && lods[1].renderers[0] is MeshRenderer && lods[0].renderers[0].GetComponentInParent<Heightmap>() == null && lods[0].renderers[0].bounds.SqrDistance(position) > ProbeLodDistance * ProbeLodDistance && group.GetComponentsInChildren<LODGroup>(true).Length == 1)
                        selected = 1;
                    HashSet<Renderer> selectedRenderers = new();
                    if (lods.Length > 0)
                        foreach (Renderer renderer in lods[selected].renderers)
                            if (renderer != null)
                                selectedRenderers.Add(renderer);
                    // A renderer listed in both the selected level and another level is not marked
                    // as lower, so it is still copied.
                    for (int index = 0; index < lods.Length; index++)
                        if (index != selected)
                            foreach (Renderer renderer in lods[index].renderers)
                                if (renderer != null && !selectedRenderers.Contains(renderer))
                                    lowerLods.Add(renderer);
                }
                StallProfile.Mark("capture: LOD groups");
                if (budget.Spent)
                    yield return null;
                // Order matters here. The sky and water tests run before the radius cut, so
                // distant sky and water are counted for the backdrop instead of being dropped
                // silently.
                foreach (Renderer source in candidates)
                {
                    if (++checkedItems % WeatherRoofSize == 0 && budget.Spent)
                        yield return null;
                    // Weather sources were already handled by CopyWeatherParticles with a
                    // camera-to-portal offset, so they are not copied again.
                    if (source == null || !source.enabled || !source.gameObject.activeInHierarchy || source.forceRenderingOff || snapshot._weatherSources.Contains(source))
                        continue;
                    if (snapshot._backdropExcludedSources.Contains(source))
                        continue;
                    if (snapshot.ShouldExcludeCaptureSource(source.transform))
                    {
                        snapshot._backdropExcludedSources.Add(source);
                        continue;
                    }
                    // Sky renderers are counted for the backdrop instead of copied.
                    if (IsBackdropSkyRenderer(source, position, radius))
                    {
                        ++snapshot.SkyBackdropCount;
                        continue;
                    }
                    // Water surfaces within the radius are copied; farther ones
                    // are counted for the backdrop.
                    if (IsBackdropWaterRenderer(source))
                    {
                        // With radius 20, water 25 m away gives 625 > 400 and is only counted;
                        // water 15 m away is copied.
                        if (source.bounds.SqrDistance(position) > radius * radius)
                            ++snapshot.WaterBackdropCount;
                        else snapshot.CopyRenderer(source);
                        continue;
                    }
                    if (source.bounds.SqrDistance(position) > radius * radius)
                        continue;
                    Heightmap terrain = source.GetComponentInParent<Heightmap>();
                    // Keep the selected LOD and drop the others.
                    if (lowerLods.Contains(source))
                    {
                        snapshot._backdropExcludedSources.Add(source);
                        continue;
                    }
                    // Particle renderers that can't be baked are left out.
                    if (IsUnbakeableParticles(source, null))
                    {
                        snapshot._backdropExcludedSources.Add(source);
                        continue;
                    }
                    // Size is the largest axis of the world bounds. With radius 10, a 25 m wide
                    // building exceeds the 20 m diameter and is excluded, while terrain of any
                    // size passes this test.
                    float size = Mathf.Max(source.bounds.size.x, Mathf.Max(source.bounds.size.y, source.bounds.size.z));
                    // A non-terrain mesh larger than the portal's diameter is kept
                    // out of the 3-D world and the panorama.
                    if (terrain == null && size > radius * 2f)
                    {
                        snapshot._backdropExcludedSources.Add(source);
                        continue;
                    }
                    if (terrain != null && terrain.IsDistantLod)
                    {
                        snapshot._backdropExcludedSources.Add(source);
                        continue;
                    }
                    // A terrain tile with a pending rebuild can't be captured yet.
                    if (terrain != null && terrain.m_doLateUpdate != 0)
                        throw new InvalidOperationException("Terrain still has a pending render/paint rebuild.");
                    // Renderers of any other type that reach this point are neither copied nor
                    // excluded.
                    if (source is MeshRenderer || source is SkinnedMeshRenderer || source is ParticleSystemRenderer)
                        snapshot.CopyRenderer(source);
                }
                StallProfile.Mark("capture: renderers");
                // Bake the live grass instances.
                if (budget.Spent)
                    yield return null;
                snapshot.CopyInstances();
                StallProfile.Mark("capture: grass");
                if (budget.Spent)
                    yield return null;

                // The skybox and textures are copied so the snapshot keeps its own versions. A
                // missing reflection copy zeroes the intensity so that no reflection is applied.
                snapshot._environment = PortalEnvironment.ReadCurrent();
                snapshot._environment.Skybox = snapshot.CopyMaterial(snapshot._environment.Skybox);
                snapshot._environment.Reflection = snapshot.CopyMutableTexture(snapshot._environment.Reflection, false);
                if (snapshot._environment.Reflection == null)
                    snapshot._environment.ReflectionIntensity = 0f;
                for (int index = 0; index < snapshot._environment.Textures.Length; index++)
                    snapshot._environment.Textures[index] = snapshot.CopyMutableTexture(snapshot._environment.Textures[index], false);
                StallProfile.Mark("capture: environment");
                // Yields after every panorama step without polling the budget; using disposes the
                // step iterator if the capture is abandoned midway.
                using (IEnumerator<bool> backdrop = snapshot.BackdropSteps(budget))
                    while (backdrop.MoveNext())
                        yield return null;
                StallProfile.Mark("capture: panorama");
                if (budget.Spent)
                    yield return null;
                // Directional lights are always copied. Other lights are copied when their range
                // reaches the capture sphere: with radius 20 and range 10, a light 28 m away
                // passes because 28 ≤ 30.
                lights = lights ?? UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
                foreach (Light light in lights)
                {
                    if (light == null || !light.isActiveAndEnabled)
                        continue;
                    if (light.type == LightType.Directional || Vector3.Distance(light.transform.position, position) <= radius + light.range)
                        snapshot.CopyLight(light);
                }
                // Keep the sun only if it was copied into the snapshot.
                if (snapshot._environment.Sun != null && !snapshot._environment.Sun.transform.IsChildOf(snapshot._root.transform))
                    snapshot._environment.Sun = null;
                // A capture with no copied meshes fails here, and the finally block disposes the
                // snapshot.
                if (snapshot.MeshCount == 0)
                    throw new InvalidOperationException("There is no loaded geometry to capture.");
                StallProfile.Mark("capture: lights");
                HiddenGeometryMode hidden = HardwareProfile.HiddenGeometry;
                if (hidden != HiddenGeometryMode.Off)
                    snapshot.SkipHiddenGeometry(hidden);
                StallProfile.Mark("capture: hidden geometry");
                // Set only after every stage succeeds. The final yield lies outside the try, so
                // from that point the snapshot belongs to the caller and is not disposed here.
                completed = true;
            }
            finally
            {
                if (!completed)
                    snapshot.Dispose();
            }
            yield return snapshot;
        }

        // Renderers that belong to the sky: cloud layers, sky-object shaders and
        // a distant or oversized world tree.
        internal static bool IsBackdropSkyRenderer(Renderer source, Vector3 position, float radius)
        {
            if (source == null || source is ParticleSystemRenderer)
                return false;
            EnvMan envMan = EnvMan.instance;
            if (envMan != null && (source == envMan.m_clouds || source == envMan.m_rainClouds || source == envMan.m_rainCloudsDownside))
                return true;
            foreach (Material material in source.sharedMaterials)
                if (material != null && material.shader != null && string.Equals(material.shader.name, "Custom/SkyObject", StringComparison.OrdinalIgnoreCase))
                    return true;
            // A world-tree match is treated as sky only when it is farther than the radius or
            // larger than the diameter. With radius 10, a tree 5 m away and 15 m tall is copied
            // normally.
            if (!HasWorldTreeName(source))
                return false;
            Bounds bounds = source.bounds;
            return bounds.SqrDistance(position) > radius * radius || Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)) > radius * 2f;
        }

        /// <summary>
        /// Joins the renderer name, its mesh name and up to eight ancestor names with slashes, then
        /// searches that string case-insensitively for any of the three markers.
        /// </summary>
        private static bool HasWorldTreeName(Renderer source)
        {
            string names = source.name;
            MeshFilter filter = source.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
                names += "/" + filter.sharedMesh.name;
            Transform parent = source.transform.parent;
            for (int index = 0; parent != null && index < 8; ++index, parent = parent.parent)
                names += "/" + parent.name;
            return names.IndexOf("ygg", StringComparison.OrdinalIgnoreCase) >= 0
                || names.IndexOf("worldtree", StringComparison.OrdinalIgnoreCase) >= 0
                || names.IndexOf("world_tree", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// One water-surface material among the shared materials is enough to classify the whole
        /// renderer as water.
        /// </summary>
        internal static bool IsBackdropWaterRenderer(Renderer source)
        {
            if (source == null || source is ParticleSystemRenderer)
                return false;
            foreach (Material material in source.sharedMaterials)
                if (material != null && IsWaterSurface(material.shader))
                    return true;
            return false;
        }

        internal static bool IsWaterMask(Shader shader) =>
            shader != null && shader.name.IndexOf("watermask", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// A "watermask" shader name also contains "water", so masks must be excluded here
        /// explicitly.
        /// </summary>
        internal static bool IsWaterSurface(Shader shader) =>
            shader != null && shader.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0 && !IsWaterMask(shader);

        /// <summary>
        /// Leaves the material unchanged when the mask shader is missing or unsupported. Keywords
        /// are cleared only when the shader is swapped, since the old keywords belong to the
        /// previous shader. The argument is dereferenced and must not be null.
        /// </summary>
        internal static void PrepareWaterMask(Material mask)
        {
            Shader maskShader = PortalShaders.WaterMask;
            if (maskShader == null || !maskShader.isSupported)
                return;
            if (mask.shader != maskShader)
            {
                mask.shader = maskShader;
                mask.shaderKeywords = Array.Empty<string>();
            }
            // Draw the mask just before the frozen water.
            mask.renderQueue = FrozenWaterQueue - 1;
        }

        /// <summary>
        /// Draws every non-backdrop water entry from both draw lists with a distance material into
        /// the distance target, depth-tested against the scene depth. The target, matrices and
        /// camera position are set only once the first water entry is found, so no commands are
        /// added when there is no water. The material is created once and reused.
        /// </summary>
        internal void AppendWaterDistance(CommandBuffer commands, Camera camera, RenderTargetIdentifier distance, RenderTargetIdentifier sceneDepth)
        {
            Shader shader = PortalShaders.WaterDistance;
            if (shader == null || !shader.isSupported)
                return;
            if (_waterDistanceMaterial == null)
                _waterDistanceMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            bool targeted = false;
            foreach (List<DirectDraw> list in new[] { _directDraws, _litDraws })
                foreach (DirectDraw entry in list)
                {
                    if (entry.Backdrop || entry.Mesh == null || entry.Material == null || !IsWaterSurface(entry.Material.shader))
                        continue;
                    if (!targeted)
                    {
                        commands.SetRenderTarget(distance, RenderBufferLoadAction.Load, RenderBufferStoreAction.Store, sceneDepth, RenderBufferLoadAction.Load, RenderBufferStoreAction.Store);
                        commands.SetViewProjectionMatrices(camera.worldToCameraMatrix, camera.projectionMatrix);
                        commands.SetGlobalVector(CameraPositionId, camera.transform.position);
                        targeted = true;
                    }
                    commands.DrawMesh(entry.Mesh, entry.Matrix, _waterDistanceMaterial, entry.Submesh);
                }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a frozen-water material counts as a mask only when
        /// its own name contains "watermask". Such materials are re-prepared as masks, other
        /// frozen-water materials get the base queue, and all remaining materials are left
        /// untouched.
        /// </summary>
        internal static void RestoreWaterMask(Material material)
        {
            if (IsWaterMask(material.shader) || material.shader.name == "PortalPreview/FrozenWater" && material.name.IndexOf("watermask", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                PrepareWaterMask(material);
                return;
            }
            if (material.shader.name == "PortalPreview/FrozenWater")
                material.renderQueue = FrozenWaterQueue;
        }

        /// <summary>
        /// Creates a hidden child of the snapshot root on the capture layer. It takes the source's
        /// world position and rotation, and its lossy scale becomes the child's local scale.
        /// </summary>
        private GameObject Child(string name, Transform source)
        {
            GameObject copy = new(name) { layer = _layer, hideFlags = HideFlags.HideAndDontSave };
            copy.transform.SetParent(_root.transform, false);
            copy.transform.SetPositionAndRotation(source.position, source.rotation);
            copy.transform.localScale = source.lossyScale;
            return copy;
        }

        /// <summary>
        /// The offset moves copies from the camera to the portal's center. With the camera at
        /// (100,10,0) and the portal center at (0,2,0), the offset is (-100,-8,0).
        /// </summary>
        private void CopyWeatherParticles()
        {
            if (EnvMan.instance == null)
                return;
            // The active weather particle systems follow the player; their copies
            // are moved from the camera to the portal's center.
            GameObject[] systems = AccessTools.Field(typeof(EnvMan), "m_currentPSystems")?.GetValue(EnvMan.instance) as GameObject[];
            Camera camera = Utils.GetMainCamera();
            if (systems == null || camera == null)
                return;
            Vector3 offset = Position + Rotation * new Vector3(0f, Shape.CenterHeight, 0f) - camera.transform.position;
            foreach (GameObject root in systems)
            {
                if (root == null || !root.activeInHierarchy)
                    continue;
                foreach (ParticleSystemRenderer source in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (source == null || !source.enabled || !source.gameObject.activeInHierarchy || source.forceRenderingOff || _capturedSources.Contains(source) || source.GetComponent<ParticleMist>() != null)
                        continue;
                    // Added to the weather set before the unbakeable test, so even excluded
                    // systems are skipped later by the renderer pass.
                    _weatherSources.Add(source);
                    string name = root.name + "/" + source.name;
                    foreach (Material material in source.sharedMaterials)
                        if (material != null)
                            name += "/" + material.name;
                    if (IsUnbakeableParticles(source, root))
                    {
                        _backdropExcludedSources.Add(source);
                        continue;
                    }
                    int before = ParticleCount;
                    // Precipitation is classified from the root/source/material name string. It
                    // raises the size limit in CopyRenderer to six radii.
                    bool precipitation = PortalWeatherPolicy.Classify(name) != PortalWeatherClass.Other;
                    CopyRenderer(source, offset, precipitation);
                    // Count only the systems that were actually copied.
                    if (ParticleCount > before)
                        ++WeatherParticleCount;
                }
            }
        }

        /// <summary>True for particle renderers that can't be baked: those
        /// with no render mode, and the windline effects.</summary>
        private static bool IsUnbakeableParticles(Renderer source, GameObject weatherRoot)
        {
            // Non-particle renderers are never unbakeable. The windline test searches the combined
            // root, source and material names.
            if (source is not ParticleSystemRenderer renderer)
                return false;
            if (renderer.renderMode == ParticleSystemRenderMode.None)
                return true;
            string name = (weatherRoot != null ? weatherRoot.name + "/" : "") + source.name;
            foreach (Material material in source.sharedMaterials)
                if (material != null)
                    name += "/" + material.name;
            return name.IndexOf("windline", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns without a copy in several cases: an empty or unbakeable mesh, non-finite or
        /// unarchivable data, or an anomalous size. Meshes are added to _owned as soon as they are
        /// created, so early returns still leave them for disposal.
        /// </summary>
        private void CopyRenderer(Renderer source, Vector3 positionOffset = default, bool precipitation = false, Camera bakeCamera = null, float extraSize = 0f)
        {
            Mesh mesh;
            bool copiedMesh = false;
            Transform bakedTransform = source.transform;
            // World-space particles are baked in world coordinates, so a null bakedTransform
            // places the copy at the origin with unit scale. Custom space uses the configured
            // transform.
            if (source is ParticleSystemRenderer particles)
            {
                var particleMain = particles.GetComponent<ParticleSystem>().main;
                if (particleMain.simulationSpace == ParticleSystemSimulationSpace.World)
                    bakedTransform = null;
                else if (particleMain.simulationSpace == ParticleSystemSimulationSpace.Custom)
                    bakedTransform = particleMain.customSimulationSpace;
                // Particle baking needs a camera for billboard orientation; with none available
                // the renderer is skipped.
                Camera camera = bakeCamera != null ? bakeCamera : Utils.GetMainCamera();
                if (camera == null)
                    return;
                mesh = new Mesh { name = (precipitation ? "Frozen portal precipitation: " : "Frozen ") + source.name };
                _owned.Add(mesh);
                particles.BakeMesh(mesh, camera, ParticleSystemBakeMeshOptions.Default);
                if (mesh.vertexCount == 0)
                    return;
            }
            else if (source is SkinnedMeshRenderer skinned)
            {
                if (!HasGeometry(skinned.sharedMesh))
                    return;
                mesh = new Mesh { name = "Frozen " + source.name };
                _owned.Add(mesh);
                // Baking with scale applied sets copiedMesh, so the vertex check below runs on it.
                skinned.BakeMesh(mesh, true);
                copiedMesh = true;
            }
            else
            {
                Mesh sourceMesh = source.GetComponent<MeshFilter>()?.sharedMesh;
                if (!HasGeometry(sourceMesh))
                    return;
                mesh = CopyMesh(sourceMesh);
            }
            // Baked skinned and particle meshes can hold non-finite vertices.
            string invalid = null;
            // Summing the three components spreads a NaN or infinity from any one of them into the
            // total. A sum of very large finite values that overflows to infinity is rejected too.
            if (copiedMesh || source is ParticleSystemRenderer)
                foreach (Vector3 vertex in mesh.vertices)
                    if (float.IsNaN(vertex.x + vertex.y + vertex.z) || float.IsInfinity(vertex.x + vertex.y + vertex.z))
                    {
                        invalid = "non-finite baked vertices";
                        break;
                    }
            if (invalid != null || !PortalArchive.CanArchiveMesh(mesh, out invalid))
            {
                Skip("Skipping visual " + source.name + " (" + source.GetType().Name + "): " + invalid);
                return;
            }
            Vector3 scale = bakedTransform == null ? Vector3.one : bakedTransform.lossyScale;
            Vector3 localMeshMax = mesh.bounds.size;
            float transformedMeshSize = Mathf.Max(Mathf.Abs(scale.x) * localMeshMax.x, Mathf.Max(Mathf.Abs(scale.y) * localMeshMax.y, Mathf.Abs(scale.z) * localMeshMax.z));
            float liveSize = Mathf.Max(source.bounds.size.x, Mathf.Max(source.bounds.size.y, source.bounds.size.z));
            // Flags a bake far larger than the live bounds. A live size of 2 m against a baked
            // size of 7 m gives 7 > 6.5, so it is flagged; live sizes at or below 0.01 m disable
            // the test.
            bool invalidBakedTransform = liveSize > 0.01f && transformedMeshSize > liveSize * 3f + 0.5f;
            // With radius 10, the limit is 20 m for normal meshes, 60 m for precipitation, and for
            // water the larger of 20 m and the live size plus 1. Any extraSize is then added.
            float copyLimit = IsBackdropWaterRenderer(source)
                ? Mathf.Max(Radius * 2f, liveSize + 1f)
                : precipitation ? Radius * 6f : Radius * 2f;
            copyLimit += extraSize;
            // Terrain is never excluded by these size checks.
            if (source.GetComponentInParent<Heightmap>() == null && (transformedMeshSize > copyLimit || invalidBakedTransform))
            {
                _backdropExcludedSources.Add(source);
                Skip("Excluding anomalous visual " + source.name + " " + string.Format("from 3D and panorama ({0:F1} m; live {1:F1} m).", transformedMeshSize, liveSize));
                return;
            }
            _budget.AddRenderer(mesh.GetInstanceID(), mesh.vertexCount);
            GameObject copy = Child(source.name, source.transform);
            // A baked mesh is already in its simulation space, so the copy's pose is reset to that
            // space's transform instead of the renderer's own.
            if (bakedTransform == null)
                copy.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            else if (bakedTransform != source.transform)
                copy.transform.SetPositionAndRotation(bakedTransform.position, bakedTransform.rotation);
            copy.transform.localScale = bakedTransform == null ? Vector3.one : bakedTransform.lossyScale;
            // Added last, so the camera-to-portal shift applies on top of whatever placement was
            // chosen.
            copy.transform.position += positionOffset;
            copy.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = copy.AddComponent<MeshRenderer>();
            if (IsPrecipitationMesh(mesh))
                _precipitationRenderers.Add(renderer);
            Material[] materials = source.sharedMaterials;
            bool bundleOwned = HoldsBundle(source.transform);
            for (int index = 0; index < materials.Length; ++index)
                materials[index] = CopyMaterial(materials[index], bundleOwned);
            renderer.sharedMaterials = materials;
            renderer.shadowCastingMode = source.shadowCastingMode;
            renderer.receiveShadows = source.receiveShadows;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            MaterialPropertyBlock properties = new();
            source.GetPropertyBlock(properties);
            // A highlight flash set through the block is left out of the copy.
            if (IsHighlighted(source, properties))
                properties = CopyBlockWithout(properties, source.sharedMaterials, new[] { "_Color", "_EmissionColor" });
            // The renderer-wide block is frozen first. Then each submaterial's block is read into
            // the same cleared object and set only if it holds overrides.
            FreezeProperties(properties, source.sharedMaterials);
            renderer.SetPropertyBlock(properties);
            for (int index = 0; index < materials.Length; ++index)
            {
                properties.Clear();
                source.GetPropertyBlock(properties, index);
                FreezeProperties(properties, new[] { materials[index] });
                if (!properties.isEmpty)
                    renderer.SetPropertyBlock(properties, index);
            }
            // Recording the source lets CopyWeatherParticles skip renderers that were already
            // copied.
            _capturedSources.Add(source);
            if (source is ParticleSystemRenderer)
                ++ParticleCount;
            if (source.GetComponent<Heightmap>() != null)
                ++TerrainCount;
        }

        /// <summary>
        /// A renderer whose block carries <c>_EmissionColor</c> while its
        /// <c>WearNTear.ResetHighlight</c> invoke is still pending.
        /// </summary>
        private static bool IsHighlighted(Renderer source, MaterialPropertyBlock properties)
        {
            // Only a block that overrides the emission colour is checked against the pending
            // highlight reset.
            if (properties.isEmpty || !properties.HasColor("_EmissionColor"))
                return false;
            WearNTear wear = source.GetComponentInParent<WearNTear>();
            return wear != null && wear.IsInvoking("ResetHighlight");
        }

        /// <summary>
        /// Every skip is counted, but only the first 16 reasons are kept and the first 8 are
        /// logged, which bounds the output on large scenes.
        /// </summary>
        private void Skip(string reason)
        {
            ++SkippedVisuals;
            if (SkipReasons.Count < 16)
                SkipReasons.Add(reason);
            if (SkippedVisuals <= 8)
                PortalPreviewPlugin.DiagWarning("[portal preview] " + reason);
        }

        /// <summary>
        /// A mesh counts as geometry only if it has vertices and at least one submesh with indices;
        /// vertices alone draw nothing.
        /// </summary>
        internal static bool HasGeometry(Mesh mesh)
        {
            if (mesh == null || mesh.vertexCount == 0)
                return false;
            for (int index = 0; index < mesh.subMeshCount; ++index)
                if (mesh.GetIndexCount(index) > 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Each texture that the block overrides for a property declared by the materials is
        /// replaced with a mutable copy. _ClearedMaskTex is copied even when no material declares
        /// it. An empty block is left as it is.
        /// </summary>
        private void FreezeProperties(MaterialPropertyBlock block, Material[] materials)
        {
            if (block.isEmpty)
                return;
            foreach (Material material in materials)
            {
                if (material == null)
                    continue;
                foreach (string name in material.GetTexturePropertyNames())
                    if (block.HasTexture(name))
                        block.SetTexture(name, CopyMutableTexture(block.GetTexture(name), true));
            }
            if (block.HasTexture("_ClearedMaskTex"))
                block.SetTexture("_ClearedMaskTex", CopyMutableTexture(block.GetTexture("_ClearedMaskTex"), true));
        }
    }
}
