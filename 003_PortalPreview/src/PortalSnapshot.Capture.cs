/*
 * Builds a frozen copy of the scene around a portal as a coroutine that runs in a fixed order of
 * stages, yielding whenever the shared CaptureBudget reports this frame's share is spent. The
 * stages are weather, cover, the roof sky map, portal and build-guide exclusion, mist, weather
 * particles, LOD filtering, a sorting pass over every renderer, grass instances, the environment,
 * the panorama backdrop, lights and the hidden-geometry pass. Accepted renderers go through
 * CopyRenderer, which puts an owned mesh on a hidden child of the snapshot root with copied
 * materials and frozen property blocks. The exclusion, weather and captured-source sets are shared
 * between stages, so earlier stages decide what later ones skip. Name-based shader tests sort out
 * water surfaces and masks, and AppendWaterDistance draws the captured water into a distance
 * target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalPreview
{
    internal sealed partial class PortalSnapshot : IDisposable
    {
        /// <summary>
        /// Callers drive MoveNext: each null is a pause, and the snapshot comes last. Null
        /// candidates or lights mean a scene-wide search. If any stage throws, the exception leaves
        /// MoveNext and no snapshot is yielded.
        /// </summary>
        internal static IEnumerator<PortalSnapshot> CaptureSteps(Vector3 position, Quaternion rotation,
            float radius, int layer, CaptureBudget budget, Renderer[] candidates = null, Light[] lights = null,
            PortalShape shape = null)
        {
            // A null shape falls back to PortalShape.Wood.
            var snapshot = new PortalSnapshot(position, rotation, radius, layer, false)
            {
                Shape = shape ?? PortalShape.Wood
            };
            // Set only after the last stage succeeds, so the outer finally disposes a partial
            // snapshot on any exception, and also when the iterator is disposed while paused at an
            // inner yield.
            var done = false;
            try
            {
                candidates ??= UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
                StallProfile.Mark("capture: find renderers");
                // Pauses only when the frame's budget is used up, so several cheap stages can
                // finish in one frame.
                if (budget.Spent) yield return null;
                snapshot.CaptureWeather();
                StallProfile.Mark("capture: weather");
                if (budget.Spent) yield return null;
                snapshot.CaptureCover();
                StallProfile.Mark("capture: cover");
                if (budget.Spent) yield return null;
                // A failing roof sky map is not fatal: the exception is logged, the loop stops and
                // capture goes on without it. Every inner step gets its own pause, whatever the
                // budget says.
                var sky = snapshot.SkyAlphaSteps(budget);
                try
                {
                    while (true)
                    {
                        bool next;
                        // C# does not allow yield return inside a try that has a catch, so
                        // MoveNext is guarded alone and the yield comes after it.
                        try { next = sky.MoveNext(); }
                        catch (Exception ex)
                        {
                            PortalPreviewPlugin.Log.LogWarning(
                                "[portal preview] Sky map for roofs not captured: " + ex.Message);
                            break;
                        }
                        if (!next) break;
                        yield return null;
                    }
                }
                finally { (sky as IDisposable)?.Dispose(); }
                StallProfile.Mark("capture: roofs");
                if (budget.Spent) yield return null;

                // Collects renderers that belong only to LOD levels that will not be drawn, so
                // each object is copied at a single level.
                var lowerLods = new HashSet<Renderer>();
                // Records the names of every connected portal's effect prefabs with the "(Clone)"
                // suffix Unity gives instantiated copies. Portals within 3 units of the capture
                // position (squared distance 9) are excluded, along with all their renderers,
                // inactive ones too.
                foreach (var portal in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
                {
                    if (portal == null) continue;
                    if (portal.m_connected?.m_effectPrefabs != null)
                        foreach (var effect in portal.m_connected.m_effectPrefabs)
                            if (effect?.m_prefab != null)
                                snapshot._transientEffectNames.Add(effect.m_prefab.name + "(Clone)");
                    if ((portal.transform.position - position).sqrMagnitude > 9f) continue;
                    snapshot._excludedPortals.Add(portal);
                    foreach (var renderer in portal.GetComponentsInChildren<Renderer>(true))
                        if (renderer != null) snapshot._backdropExcludedSources.Add(renderer);
                }
                // Build guides add their renderers to the same exclusion set that the renderer
                // loop checks.
                BuildGuides.Collect(snapshot._backdropExcludedSources);
                StallProfile.Mark("capture: portals, build guides");
                if (budget.Spent) yield return null;
                snapshot.CopyMist();
                StallProfile.Mark("capture: mist");
                if (budget.Spent) yield return null;
                // Runs before the main loop so weather renderers are already in _weatherSources.
                // The loop skips them, so they are not copied a second time without the camera
                // offset.
                snapshot.CopyWeatherParticles();
                StallProfile.Mark("capture: weather particles");
                if (budget.Spent) yield return null;
                // A single counter covers both loops, and the budget is checked only every 32 LOD
                // groups.
                var checkedItems = 0;
                foreach (var group in UnityEngine.Object.FindObjectsByType<LODGroup>(FindObjectsSortMode.None))
                {
                    if (++checkedItems % 32 == 0 && budget.Spent) yield return null;
                    if (group == null) continue;
                    var lods = group.GetLODs();
                    var drawnLod = 0;
                    // Level 1 replaces level 0 only when ProbeLodDistance is finite, levels 0 and
                    // 1 are each a single MeshRenderer, level 0 is not terrain, the group has no
                    // nested LODGroup, and level 0's bounds are farther than ProbeLodDistance.
                    // Example: with a distance of 50, bounds 60 away give 3600 > 2500, so level 1
                    // is drawn and level 0 goes into lowerLods.
                    if (!float.IsPositiveInfinity(ProbeLodDistance) && lods.Length > 1 &&
                        lods[0].renderers.Length == 1 && lods[1].renderers.Length == 1 &&
                        lods[0].renderers[0] is MeshRenderer && lods[1].renderers[0] is MeshRenderer &&
                        lods[0].renderers[0].GetComponentInParent<Heightmap>() == null &&
                        lods[0].renderers[0].bounds.SqrDistance(position) > ProbeLodDistance * ProbeLodDistance &&
                        group.GetComponentsInChildren<LODGroup>(true).Length == 1)
                        drawnLod = 1;
                    var drawn = new HashSet<Renderer>();
                    if (lods.Length > 0)
                        foreach (var renderer in lods[drawnLod].renderers)
                            if (renderer != null) drawn.Add(renderer);
                    // A renderer that is also in the drawn level is never marked, so only
                    // renderers unique to other levels are dropped.
                    for (var lod = 0; lod < lods.Length; lod++)
                        if (lod != drawnLod)
                            foreach (var renderer in lods[lod].renderers)
                                if (renderer != null && !drawn.Contains(renderer)) lowerLods.Add(renderer);
                }
                StallProfile.Mark("capture: LOD groups");
                if (budget.Spent) yield return null;
                // The order of tests matters. Inactive, undrawn, weather and already-excluded
                // sources are skipped first. Then come explicit exclusion, sky backdrop (counted,
                // not copied), water, the radius test, and finally the LOD, particle, size and
                // terrain filters.
                foreach (var source in candidates)
                {
                    // WeatherRoofSize sets how often the budget is checked in this loop.
                    if (++checkedItems % WeatherRoofSize == 0 && budget.Spent) yield return null;
                    if (source == null || !source.gameObject.activeInHierarchy || !VpoBridge.Drawn(source) ||
                        snapshot._weatherSources.Contains(source) || snapshot._backdropExcludedSources.Contains(source)) continue;
                    if (snapshot.ShouldExcludeCaptureSource(source.transform))
                    {
                        snapshot._backdropExcludedSources.Add(source);
                        continue;
                    }
                    if (IsBackdropSkyRenderer(source, position, radius))
                    {
                        snapshot.SkyBackdropCount++;
                        continue;
                    }
                    if (IsBackdropWaterRenderer(source))
                    {
                        // Water whose bounds reach the radius is copied, and CopyRenderer then
                        // allows it a larger size. Water beyond the radius is only counted.
                        if (source.bounds.SqrDistance(position) <= radius * radius)
                            snapshot.CopyRenderer(source);
                        else
                            snapshot.WaterBackdropCount++;
                        continue;
                    }
                    // Renderers whose bounds lie wholly outside the radius are never copied. Those
                    // that VpoBridge draws in their place are kept in _backdropVpoSources.
                    if (source.bounds.SqrDistance(position) > radius * radius)
                    {
                        if (VpoBridge.DrawsInstead(source)) snapshot._backdropVpoSources.Add(source);
                        continue;
                    }
                    var terrain = source.GetComponentInParent<Heightmap>();
                    if (lowerLods.Contains(source)) { snapshot._backdropExcludedSources.Add(source); continue; }
                    if (IsUnbakeableParticles(source, null)) { snapshot._backdropExcludedSources.Add(source); continue; }
                    var maxSize = Mathf.Max(source.bounds.size.x, Mathf.Max(source.bounds.size.y, source.bounds.size.z));
                    // Non-terrain renderers wider than the capture diameter on any axis are
                    // excluded. Example: radius 20 rejects anything over 40.
                    if (terrain == null && maxSize > radius * 2f) { snapshot._backdropExcludedSources.Add(source); continue; }
                    if (terrain != null && terrain.IsDistantLod) { snapshot._backdropExcludedSources.Add(source); continue; }
                    // Terrain with a pending rebuild stops the whole capture, and the outer
                    // finally disposes the partial snapshot.
                    if (terrain != null && terrain.m_doLateUpdate != 0)
                        throw new InvalidOperationException("Terrain still has a pending render/paint rebuild.");
                    // Only these three renderer types are copied. Any other type passes every
                    // filter but is still ignored.
                    if (source is MeshRenderer || source is SkinnedMeshRenderer || source is ParticleSystemRenderer)
                        snapshot.CopyRenderer(source);
                }
                StallProfile.Mark("capture: renderers");
                if (budget.Spent) yield return null;
                snapshot.CopyInstances();
                StallProfile.Mark("capture: grass");
                if (budget.Spent) yield return null;
                // Skybox, reflection and environment textures are swapped for snapshot copies.
                // When the reflection copy comes back null, its intensity is zeroed so it adds
                // nothing.
                snapshot._environment = PortalEnvironment.ReadCurrent();
                snapshot._environment.Skybox =
                    snapshot.CopyMaterial(snapshot._environment.Skybox);
                snapshot._environment.Reflection = snapshot.CopyMutableTexture(
                    snapshot._environment.Reflection, false);
                if (snapshot._environment.Reflection == null)
                    snapshot._environment.ReflectionIntensity = 0f;
                for (var i = 0; i < snapshot._environment.Textures.Length; i++)
                    snapshot._environment.Textures[i] = snapshot.CopyMutableTexture(
                        snapshot._environment.Textures[i], false);
                StallProfile.Mark("capture: environment");
                // Every panorama step yields. Unlike the roof sky map, its exceptions are not
                // caught, so a failure here aborts the capture.
                sky = snapshot.BackdropSteps(budget);
                try { while (sky.MoveNext()) yield return null; }
                finally { (sky as IDisposable)?.Dispose(); }
                StallProfile.Mark("capture: panorama");
                if (budget.Spent) yield return null;
                // Directional lights are always copied. Other lights are copied when their
                // distance is at most radius plus range. Example: radius 30, range 10, 35 away: 35
                // is not more than 40, so the light is copied.
                lights ??= UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
                foreach (var light in lights)
                {
                    if (light == null || !light.isActiveAndEnabled) continue;
                    if (light.type == LightType.Directional ||
                        !(Vector3.Distance(light.transform.position, position) > radius + light.range))
                        snapshot.CopyLight(light);
                }
                // The sun is kept only when it lies under the snapshot root. A sun outside the
                // root is dropped.
                if (snapshot._environment.Sun != null &&
                    !snapshot._environment.Sun.transform.IsChildOf(snapshot._root.transform))
                    snapshot._environment.Sun = null;
                // A capture with no meshes throws, which also disposes the snapshot.
                if (snapshot.MeshCount == 0)
                    throw new InvalidOperationException("There is no loaded geometry to capture.");
                StallProfile.Mark("capture: lights");
                // Runs last because it works on the full set of copied geometry.
                var hidden = HardwareProfile.HiddenGeometry;
                if (hidden != HiddenGeometryMode.Off)
                    snapshot.SkipHiddenGeometry(hidden);
                StallProfile.Mark("capture: hidden geometry");
                done = true;
            }
            finally { if (!done) snapshot.Dispose(); }
            // Yielded after the try, so the finally has already run with done set and the snapshot
            // is kept.
            yield return snapshot;
        }

        /// <summary>
        /// True for the environment's cloud renderers, for any material using the Custom/SkyObject
        /// shader, and for world-tree-named renderers that are outside the radius or wider than the
        /// diameter. Particle renderers are never sky.
        /// </summary>
        internal static bool IsBackdropSkyRenderer(Renderer source, Vector3 position, float radius)
        {
            if (source == null || source is ParticleSystemRenderer) return false;
            var env = EnvMan.instance;
            if (env != null && (source == env.m_clouds || source == env.m_rainClouds ||
                                source == env.m_rainCloudsDownside))
                return true;
            foreach (var material in source.sharedMaterials)
            {
                if (material != null && material.shader != null &&
                    string.Equals(material.shader.name, "Custom/SkyObject", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            if (!HasWorldTreeName(source)) return false;
            var bounds = source.bounds;
            return bounds.SqrDistance(position) > radius * radius ||
                   Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)) > radius * 2f;
        }

        /// <summary>
        /// Joins the renderer name, its mesh name and up to 8 ancestor names with slashes, then
        /// looks for the tree fragments case-insensitively.
        /// </summary>
        private static bool HasWorldTreeName(Renderer source)
        {
            var name = source.name;
            var filter = source.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null) name += "/" + filter.sharedMesh.name;
            var transform = source.transform.parent;
            for (var depth = 0; transform != null && depth < 8; depth++, transform = transform.parent)
                name += "/" + transform.name;
            return name.IndexOf("ygg", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("worldtree", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("world_tree", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True when any material has a water-surface shader. Mask shaders do not count, and
        /// particle renderers never count.
        /// </summary>
        internal static bool IsBackdropWaterRenderer(Renderer source)
        {
            if (source == null || source is ParticleSystemRenderer) return false;
            foreach (var material in source.sharedMaterials)
                if (material != null && IsWaterSurface(material.shader)) return true;
            return false;
        }

        /// <summary>
        /// Matches by shader name only, case-insensitively.
        /// </summary>
        internal static bool IsWaterMask(Shader shader)
        {
            return shader != null && shader.name.IndexOf("watermask", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A name holding "watermask" also contains "water", so the mask test is what keeps masks
        /// from counting as surfaces.
        /// </summary>
        internal static bool IsWaterSurface(Shader shader)
        {
            return shader != null && shader.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   !IsWaterMask(shader);
        }

        /// <summary>
        /// Does nothing when the mask shader is missing or unsupported. Keywords are cleared only
        /// on a shader switch, because the old shader's keywords do not apply. The queue is set one
        /// below the frozen water so masks draw first.
        /// </summary>
        internal static void PrepareWaterMask(Material mask)
        {
            var maskShader = PortalShaders.WaterMask;
            if (maskShader == null || !maskShader.isSupported) return;
            if (mask.shader != maskShader)
            {
                mask.shader = maskShader;
                mask.shaderKeywords = Array.Empty<string>();
            }
            mask.renderQueue = FrozenWaterQueue - 1;
        }

        /// <summary>
        /// Draws each non-backdrop water-surface mesh from the direct and lit draws with one reused
        /// hidden material, into the distance target with sceneDepth as the depth buffer. The
        /// target and camera matrices are set only at the first water draw, so with no water the
        /// command buffer is left unchanged.
        /// </summary>
        internal void AppendWaterDistance(CommandBuffer commands, Camera camera,
            RenderTargetIdentifier distance, RenderTargetIdentifier sceneDepth)
        {
            var shader = PortalShaders.WaterDistance;
            if (shader == null || !shader.isSupported) return;
            if (_waterDistanceMaterial == null)
                _waterDistanceMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            var prepared = false;
            foreach (var collection in new[] { _directDraws, _litDraws })
                foreach (var draw in collection)
                {
                    if (draw.Backdrop || draw.Mesh == null || draw.Material == null ||
                        !IsWaterSurface(draw.Material.shader)) continue;
                    if (!prepared)
                    {
                        commands.SetRenderTarget(distance, RenderBufferLoadAction.Load, RenderBufferStoreAction.Store,
                            sceneDepth, RenderBufferLoadAction.Load, RenderBufferStoreAction.Store);
                        commands.SetViewProjectionMatrices(camera.worldToCameraMatrix, camera.projectionMatrix);
                        commands.SetGlobalVector(CameraPositionId, camera.transform.position);
                        prepared = true;
                    }
                    commands.DrawMesh(draw.Mesh, draw.Matrix, _waterDistanceMaterial, draw.Submesh);
                }
        }

        /// <summary>
        /// Masks, found by shader name or as FrozenWater materials named like a mask, are sent back
        /// through PrepareWaterMask. Other FrozenWater materials get FrozenWaterQueue, and all
        /// other materials are left as they are.
        /// </summary>
        internal static void RestoreWaterMask(Material material)
        {
            if (IsWaterMask(material.shader) ||
                (material.shader.name == "PortalPreview/FrozenWater" &&
                 material.name.IndexOf("watermask", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                PrepareWaterMask(material);
                return;
            }
            if (material.shader.name == "PortalPreview/FrozenWater") material.renderQueue = FrozenWaterQueue;
        }

        /// <summary>
        /// The child is hidden, on the snapshot layer, and takes the source's world pose.
        /// lossyScale is set as the local scale, so it matches the source's world scale only while
        /// the root is unscaled.
        /// </summary>
        private GameObject Child(string name, Transform source)
        {
            var child = new GameObject(name) { layer = _layer, hideFlags = HideFlags.HideAndDontSave };
            child.transform.SetParent(_root.transform, false);
            child.transform.SetPositionAndRotation(source.position, source.rotation);
            child.transform.localScale = source.lossyScale;
            return child;
        }

        /// <summary>
        /// Reads the private m_currentPSystems field by reflection. The offset moves
        /// camera-following weather to the portal centre, CenterHeight above Position in the
        /// portal's rotation. Example: camera at (0,1,0), portal at (10,0,0), identity rotation,
        /// height 1.5 gives an offset of (10,0.5,0).
        /// </summary>
        private void CopyWeatherParticles()
        {
            if (EnvMan.instance == null) return;
            var systems = AccessTools.Field(typeof(EnvMan), "m_currentPSystems")
                ?.GetValue(EnvMan.instance) as GameObject[];
            var camera = Utils.GetMainCamera();
            if (systems == null || camera == null) return;
            var offset = Position + Rotation * new Vector3(0f, Shape.CenterHeight, 0f) - camera.transform.position;

            foreach (var source in systems)
            {
                if (source == null || !source.activeInHierarchy) continue;
                foreach (var renderer in source.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    // Skips hidden renderers, renderers already captured, and mist renderers,
                    // which CopyMist handles.
                    if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                        renderer.forceRenderingOff || _capturedSources.Contains(renderer) || renderer.GetComponent<ParticleMist>() != null)
                        continue;
                    // Added before any filter, so the main loop never revisits it even when it is
                    // skipped here.
                    _weatherSources.Add(renderer);
                    var path = source.name + "/" + renderer.name;
                    foreach (var material in renderer.sharedMaterials)
                        if (material != null) path += "/" + material.name;
                    if (IsUnbakeableParticles(renderer, source))
                    {
                        _backdropExcludedSources.Add(renderer);
                        continue;
                    }
                    // The count only rises when CopyRenderer really added a particle copy, shown
                    // by ParticleCount going up.
                    var before = ParticleCount;
                    var precipitation = PortalWeatherPolicy.Classify(path) !=
                                        PortalPrecipitation.None;
                    CopyRenderer(renderer, offset, precipitation);
                    if (ParticleCount > before) WeatherParticleCount++;
                }
            }
        }

        /// <summary>
        /// Non-particle renderers are never unbakeable. A particle renderer is unbakeable when its
        /// render mode is None or when its weather root, name or material path contains "windline".
        /// </summary>
        private static bool IsUnbakeableParticles(Renderer source, GameObject weatherRoot)
        {
            if (source is not ParticleSystemRenderer particles) return false;
            if (particles.renderMode == ParticleSystemRenderMode.None) return true;
            var path = (weatherRoot != null ? weatherRoot.name + "/" : "") + source.name;
            foreach (var material in source.sharedMaterials)
                if (material != null) path += "/" + material.name;
            return path.IndexOf("windline", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Makes the mesh in one of three ways. Particles are baked from the camera's view, and
        /// their simulation space picks the placement: World uses no transform, Custom uses the
        /// custom one. Skinned meshes are baked with scale, and static meshes are copied.
        /// </summary>
        private void CopyRenderer(Renderer source, Vector3 positionOffset = default,
            bool precipitation = false, Camera bakeCamera = null, float extraSize = 0f)
        {
            Mesh mesh;
            var live = false;
            var transform = source.transform;
            if (source is ParticleSystemRenderer particles)
            {
                var main = particles.GetComponent<ParticleSystem>().main;
                if (main.simulationSpace == ParticleSystemSimulationSpace.World)
                    transform = null;
                else if (main.simulationSpace == ParticleSystemSimulationSpace.Custom)
                    transform = main.customSimulationSpace;
                var camera = bakeCamera != null ? bakeCamera : Utils.GetMainCamera();
                if (camera == null) return;
                mesh = new Mesh { name = (precipitation ? "Frozen portal precipitation: " : "Frozen ") + source.name };
                // Owned before baking, so an early return still leaves the mesh to be disposed.
                _owned.Add(mesh);
                particles.BakeMesh(mesh, camera);
                if (mesh.vertexCount == 0) return;
            }
            else if (source is SkinnedMeshRenderer skinned)
            {
                if (!HasGeometry(skinned.sharedMesh)) return;
                mesh = new Mesh { name = "Frozen " + source.name };
                _owned.Add(mesh);
                skinned.BakeMesh(mesh, true);
                live = true;
            }
            else
            {
                var sourceMesh = source.GetComponent<MeshFilter>()?.sharedMesh;
                if (!HasGeometry(sourceMesh)) return;
                mesh = CopyMesh(sourceMesh);
            }
            string skip = null;
            // Only baked meshes are checked. Any NaN or infinite component makes the sum NaN or
            // infinite, so one test per vertex covers all three axes.
            if (live || source is ParticleSystemRenderer)
                foreach (var vertex in mesh.vertices)
                    if (float.IsNaN(vertex.x + vertex.y + vertex.z) ||
                        float.IsInfinity(vertex.x + vertex.y + vertex.z))
                    { skip = "non-finite baked vertices"; break; }
            if (skip != null || !PortalArchive.CanArchiveMesh(mesh, out skip))
            {
                Skip("Skipping visual " + source.name + " (" + source.GetType().Name + "): " + skip);
                return;
            }
            // objectSize is the largest axis of the mesh bounds times the absolute scale.
            // rendererSize is the largest axis of the live bounds.
            var scale = transform == null ? Vector3.one : transform.lossyScale;
            var meshSize = mesh.bounds.size;
            var objectSize = Mathf.Max(Mathf.Abs(scale.x) * meshSize.x,
                Mathf.Max(Mathf.Abs(scale.y) * meshSize.y, Mathf.Abs(scale.z) * meshSize.z));
            var rendererSize = Mathf.Max(source.bounds.size.x,
                Mathf.Max(source.bounds.size.y, source.bounds.size.z));
            // Flags meshes far larger than their live bounds. Example: renderer 2 m, mesh 7 m
            // gives 7 > 6.5, so it is flagged.
            var anomalousScale = rendererSize > 0.01f && objectSize > rendererSize * 3f + 0.5f;
            var backdropWater = IsBackdropWaterRenderer(source);
            // The limit is max(2R, rendererSize + 1) for backdrop water, 6R for precipitation and
            // 2R otherwise, plus extraSize.
            var limit = backdropWater ? Mathf.Max(Radius * 2f, rendererSize + 1f) :
                precipitation ? Radius * 6f : Radius * 2f;
            // Renderers under a Heightmap are exempt from both the size limit and the stretch
            // test.
            if (source.GetComponentInParent<Heightmap>() == null && objectSize > limit + extraSize |
                anomalousScale)
            {
                _backdropExcludedSources.Add(source);
                Skip("Excluding anomalous visual " + source.name + " " +
                    $"from 3D and panorama ({objectSize:F1} m; live {rendererSize:F1} m).");
                return;
            }
            _budget.AddRenderer(mesh.GetInstanceID(), mesh.vertexCount);
            var child = Child(source.name, source.transform);
            // World-space particles are already in world coordinates, so their child goes to the
            // origin at unit scale. Custom-space particles take the custom transform's pose. The
            // weather offset is added after this.
            if (transform == null)
            {
                child.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                child.transform.localScale = Vector3.one;
            }
            else if (transform != source.transform)
            {
                child.transform.SetPositionAndRotation(transform.position, transform.rotation);
                child.transform.localScale = transform.lossyScale;
            }
            child.transform.position += positionOffset;
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            if (IsPrecipitationMesh(mesh)) _precipitationRenderers.Add(renderer);
            var materials = source.sharedMaterials;
            var bundle = HoldsBundle(source.transform);
            // Each slot becomes a snapshot copy of the material VpoBridge reports as the original.
            for (var i = 0; i < materials.Length; i++)
                materials[i] = CopyMaterial(VpoBridge.Original(materials[i]), bundle);
            renderer.sharedMaterials = materials;
            renderer.shadowCastingMode = source.shadowCastingMode;
            renderer.receiveShadows = source.receiveShadows;
            // Probes and motion vectors are turned off for the frozen copy.
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            var properties = new MaterialPropertyBlock();
            source.GetPropertyBlock(properties);
            // When a building highlight is running, its _Color and _EmissionColor overrides are
            // stripped so the tint is not frozen into the preview.
            if (IsHighlighted(source, properties))
                properties = CopyBlockWithout(properties, source.sharedMaterials, "_Color", "_EmissionColor");
            FreezeProperties(properties, source.sharedMaterials);
            renderer.SetPropertyBlock(properties);
            // The same block is reused for each material slot. Only non-empty per-slot overrides
            // are applied, after their textures are frozen.
            for (var i = 0; i < materials.Length; i++)
            {
                properties.Clear();
                source.GetPropertyBlock(properties, i);
                FreezeProperties(properties, new[] { materials[i] });
                if (!properties.isEmpty) renderer.SetPropertyBlock(properties, i);
            }
            // Marking the source keeps weather capture from copying it again.
            _capturedSources.Add(source);
            if (source is ParticleSystemRenderer) ParticleCount++;
            if (source.GetComponent<Heightmap>() != null) TerrainCount++;
        }

        /// <summary>
        /// A renderer counts as highlighted when its block overrides emission and its WearNTear
        /// parent has a pending ResetHighlight invoke.
        /// </summary>
        private static bool IsHighlighted(Renderer source, MaterialPropertyBlock properties)
        {
            if (properties.isEmpty || !properties.HasColor("_EmissionColor")) return false;
            var wear = source.GetComponentInParent<WearNTear>();
            return wear != null && wear.IsInvoking("ResetHighlight");
        }

        /// <summary>
        /// Every skip is counted. Reasons are kept up to WeatherRoofSize, and only the first 8 are
        /// logged.
        /// </summary>
        private void Skip(string reason)
        {
            SkippedVisuals++;
            if (SkipReasons.Count < WeatherRoofSize) SkipReasons.Add(reason);
            if (SkippedVisuals <= 8) PortalPreviewPlugin.DiagWarning("[portal preview] " + reason);
        }

        /// <summary>
        /// A mesh needs vertices and at least one submesh with indices to count as geometry.
        /// </summary>
        internal static bool HasGeometry(Mesh mesh)
        {
            if (mesh == null || mesh.vertexCount == 0) return false;
            for (var i = 0; i < mesh.subMeshCount; i++)
                if (mesh.GetIndexCount(i) > 0U) return true;
            return false;
        }

        /// <summary>
        /// Every texture the block overrides, among the materials' texture properties, is replaced
        /// with a mutable copy. _ClearedMaskTex is replaced whether or not the materials declare
        /// it.
        /// </summary>
        private void FreezeProperties(MaterialPropertyBlock block, Material[] materials)
        {
            if (block.isEmpty) return;
            foreach (var material in materials)
            {
                if (material == null) continue;
                foreach (var property in material.GetTexturePropertyNames())
                    if (block.HasTexture(property))
                        block.SetTexture(property, CopyMutableTexture(block.GetTexture(property), true));
            }
            if (block.HasTexture("_ClearedMaskTex"))
                block.SetTexture("_ClearedMaskTex", CopyMutableTexture(block.GetTexture("_ClearedMaskTex"), true));
        }
    }
}
