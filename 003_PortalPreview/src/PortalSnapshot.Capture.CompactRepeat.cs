/*
 * Builds a frozen, hidden copy of the scene around a portal into a PortalSnapshot, as an
 * enumerator that can be stepped over several frames. CaptureSteps sets the order: weather, cover,
 * roof sky map, nearby portals, mist, weather particles, LOD choice, per-renderer filtering and
 * copying, grass, environment, panorama, lights and hidden-geometry culling. The renderer filters
 * sort each source into sky backdrop, water, excluded or copied, and CopyRenderer turns a copied
 * source into a hidden child of the snapshot root with copied materials and frozen property
 * blocks. The sets _weatherSources, _capturedSources and _backdropExcludedSources are shared, so
 * earlier steps decide what later steps skip. The water helpers pick shaders by name and draw
 * water distance through a command buffer.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using System.Linq;
using Object = UnityEngine.Object;

namespace PortalPreview
{
    internal sealed partial class PortalSnapshot : IDisposable
    {
        // Builds the snapshot across frames, yielding whenever the capture budget is spent.
        // An unspent budget completes the build in the same call.
        internal static IEnumerator<PortalSnapshot> CaptureSteps(Vector3 position, Quaternion rotation, float radius, int layer, CaptureBudget budget, Renderer[] candidates = null, Light[] lights = null, PortalShape shape = null)
        {
            // The snapshot is created before the try so the finally block can dispose it if a step
            // throws or the caller disposes the enumerator while it is suspended.
            var snapshot = new PortalSnapshot(position, rotation, radius, layer);
            snapshot.Shape = shape ?? PortalShape.Wood;
            // Set only once every step has succeeded. The final yield sits outside the try, so a
            // finished snapshot passes to the caller undisposed and the caller owns it.
            bool done = false;
            try
            {
                // With no candidate list, every renderer in the loaded scenes is considered.
                candidates = candidates ?? Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
                StallProfile.Mark("capture: find renderers");
                // Each stage yields only when the budget is spent, so a generous budget runs
                // several stages in one frame.
                if (budget.Spent) yield return null;
                snapshot.CaptureWeather();
                StallProfile.Mark("capture: weather");
                if (budget.Spent) yield return null;
                snapshot.CaptureCover();
                StallProfile.Mark("capture: cover");
                if (budget.Spent) yield return null;
                // The sky steps are pumped by hand because C# forbids yield return inside a try
                // that has a catch clause. A failing step logs a warning and the capture goes on
                // without the roof sky map.
                using (var sky = snapshot.SkyAlphaSteps(budget))
                {
                    while (true)
                    {
                        bool hasNext;
                        try { hasNext = sky.MoveNext(); }
                        catch (Exception e)
                        {
                            PortalPreviewPlugin.Log.LogWarning(
                                "[portal preview] Sky map for roofs not captured: " + e.Message);
                            break;
                        }
                        if (!hasNext) break;
                        // Every sky step yields a frame, whatever the budget.
                        yield return null;
                    }
                }
                StallProfile.Mark("capture: roofs");
                if (budget.Spent) yield return null;
                // Filled by the LOD loop below with renderers from levels that are not kept. The
                // renderer loop then excludes them.
                var lowerLods = new HashSet<Renderer>();
                // Each portal contributes its connected effect prefab names with the "(Clone)"
                // suffix Unity gives instances. Portals within 3 m (squared distance 9) of the
                // capture point are excluded, together with all their renderers, inactive ones
                // included.
                foreach (var portal in Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
                {
                    if (portal != null && portal.m_connected?.m_effectPrefabs != null)
                        foreach (var effect in portal.m_connected.m_effectPrefabs)
                            if (effect?.m_prefab != null)
                                snapshot._transientEffectNames.Add(effect.m_prefab.name + "(Clone)");
                    if (portal == null || (portal.transform.position - position).sqrMagnitude > 9f) continue;
                    snapshot._excludedPortals.Add(portal);
                    foreach (var r in portal.GetComponentsInChildren<Renderer>(true))
                        if (r != null) snapshot._backdropExcludedSources.Add(r);
                }
                // The exclusion set is passed on to BuildGuides.Collect before any renderer is
                // filtered.
                BuildGuides.Collect(snapshot._backdropExcludedSources);
                StallProfile.Mark("capture: portals, build guides");
                if (budget.Spent) yield return null;
                snapshot.CopyMist();
                StallProfile.Mark("capture: mist");
                if (budget.Spent) yield return null;
                // Runs before the renderer loop because that loop skips anything in
                // _weatherSources, so weather particles are not copied twice.
                snapshot.CopyWeatherParticles();
                StallProfile.Mark("capture: weather particles");
                if (budget.Spent) yield return null;
                // This counter is shared by the LOD and renderer loops, so the budget check
                // intervals carry over from one loop into the next.
                int checkedItems = 0;
                foreach (var group in Object.FindObjectsByType<LODGroup>(FindObjectsSortMode.None))
                {
                    if (++checkedItems % 32 == 0 && budget.Spent) yield return null;
                    if (group == null) continue;
                    var lods = group.GetLODs();
                    int keep = 0;
                    // The second LOD is kept only when the probe distance is finite and the first
                    // two levels each hold one MeshRenderer that is not terrain. The group must
                    // also have no nested LODGroups and lie beyond ProbeLodDistance. For example,
                    // with a distance of 50 and bounds 60 m away, 3600 > 2500 gives keep = 1.
                    if (!float.IsPositiveInfinity(ProbeLodDistance) && lods.Length > 1 && lods[0].renderers.Length == 1 && lods[1].renderers.Length == 1
                        && lods[0].renderers[0] is MeshRenderer && lods[1].renderers[0] is MeshRenderer
                        && lods[0].renderers[0].GetComponentInParent<Heightmap>() == null
                        && lods[0].renderers[0].bounds.SqrDistance(position) > ProbeLodDistance * ProbeLodDistance
                        && group.GetComponentsInChildren<LODGroup>(true).Length == 1)
                        keep = 1;
                    // Renderers in the kept level never go into lowerLods, even if other levels
                    // list them too.
                    var kept = new HashSet<Renderer>();
                    if (lods.Length > 0) foreach (var r in lods[keep].renderers) if (r != null) kept.Add(r);
                    for (int i = 0; i < lods.Length; i++)
                        if (i != keep) foreach (var r in lods[i].renderers) if (r != null && !kept.Contains(r)) lowerLods.Add(r);
                }
                StallProfile.Mark("capture: LOD groups");
                if (budget.Spent) yield return null;
                foreach (var source in candidates)
                {
                    if (++checkedItems % WeatherRoofSize == 0 && budget.Spent) yield return null;
                    // Disabled, inactive or force-hidden renderers are skipped, as are weather
                    // sources and anything already excluded.
                    if (source == null || !source.enabled || !source.gameObject.activeInHierarchy || source.forceRenderingOff
                        || snapshot._weatherSources.Contains(source) || snapshot._backdropExcludedSources.Contains(source)) continue;
                    if (snapshot.ShouldExcludeCaptureSource(source.transform))
                    { snapshot._backdropExcludedSources.Add(source); continue; }
                    // Sky renderers are only counted and never copied as geometry.
                    if (IsBackdropSkyRenderer(source, position, radius)) { snapshot.SkyBackdropCount++; continue; }
                    // Water inside the radius is copied as geometry. Water beyond it is only
                    // counted as a backdrop.
                    if (IsBackdropWaterRenderer(source))
                    {
                        if (source.bounds.SqrDistance(position) <= radius * radius)
                            snapshot.CopyRenderer(source, Vector3.zero);
                        else
                            snapshot.WaterBackdropCount++;
                        continue;
                    }
                    // Other renderers outside the sphere are ignored without being added to the
                    // exclusion set.
                    if (source.bounds.SqrDistance(position) > radius * radius) continue;
                    var terrain = source.GetComponentInParent<Heightmap>();
                    // From here on, each rejection adds the source to the exclusion set: lower
                    // LODs, unbakeable particles, non-terrain objects wider than the capture
                    // diameter, and distant-LOD terrain.
                    if (lowerLods.Contains(source)) { snapshot._backdropExcludedSources.Add(source); continue; }
                    if (IsUnbakeableParticles(source, null)) { snapshot._backdropExcludedSources.Add(source); continue; }
                    float extent = Mathf.Max(source.bounds.size.x, Mathf.Max(source.bounds.size.y, source.bounds.size.z));
                    if (terrain == null && extent > radius * 2f) { snapshot._backdropExcludedSources.Add(source); continue; }
                    if (terrain != null && terrain.IsDistantLod) { snapshot._backdropExcludedSources.Add(source); continue; }
                    // Throwing here disposes the partial snapshot through the finally block and
                    // ends the capture.
                    if (terrain != null && terrain.m_doLateUpdate != 0) throw new InvalidOperationException("Terrain still has a pending render/paint rebuild.");
                    // Only mesh, skinned and particle renderers are copied. Other renderer types
                    // pass the filters and are dropped without a count.
                    if (source is MeshRenderer || source is SkinnedMeshRenderer || source is ParticleSystemRenderer)
                        snapshot.CopyRenderer(source, Vector3.zero);
                }
                StallProfile.Mark("capture: renderers");
                if (budget.Spent) yield return null;
                snapshot.CopyInstances();
                StallProfile.Mark("capture: grass");
                if (budget.Spent) yield return null;
                // The skybox, reflection and environment textures are replaced with snapshot
                // copies. When the reflection copy is null, its intensity is zeroed so nothing
                // reflects from a missing cubemap.
                snapshot._environment = PortalEnvironment.ReadCurrent();
                snapshot._environment.Skybox = snapshot.CopyMaterial(snapshot._environment.Skybox);
                snapshot._environment.Reflection = snapshot.CopyMutableTexture(snapshot._environment.Reflection);
                if (snapshot._environment.Reflection == null) snapshot._environment.ReflectionIntensity = 0f;
                for (int i = 0; i < snapshot._environment.Textures.Length; i++)
                    snapshot._environment.Textures[i] = snapshot.CopyMutableTexture(snapshot._environment.Textures[i]);
                StallProfile.Mark("capture: environment");
                // Each panorama step yields a frame. Exceptions here are not caught, so they end
                // the capture and dispose the snapshot.
                using (var backdropSteps = snapshot.BackdropSteps(budget))
                {
                    while (backdropSteps.MoveNext()) yield return null;
                }
                StallProfile.Mark("capture: panorama");
                if (budget.Spent) yield return null;
                // Directional lights are copied unconditionally. Other lights are copied when
                // their range could reach the sphere. For example, with radius 20 and range 10, a
                // light 28 m away is copied (28 ≤ 30).
                foreach (var light in lights ?? Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (light != null && light.isActiveAndEnabled && (light.type == LightType.Directional || Vector3.Distance(light.transform.position, position) <= radius + light.range))
                        snapshot.CopyLight(light);
                // The sun reference is kept only if it now points into the snapshot's own
                // hierarchy. Otherwise it would still reference a live scene light.
                if (snapshot._environment.Sun != null && !snapshot._environment.Sun.transform.IsChildOf(snapshot._root.transform))
                    snapshot._environment.Sun = null;
                // A snapshot with no copied meshes is rejected, which disposes it through the
                // finally block.
                if (snapshot.MeshCount == 0) throw new InvalidOperationException("There is no loaded geometry to capture.");
                StallProfile.Mark("capture: lights");
                var hidden = HardwareProfile.HiddenGeometry;
                if (hidden != HiddenGeometryMode.Off) snapshot.SkipHiddenGeometry(hidden);
                StallProfile.Mark("capture: hidden geometry");
                done = true;
            }
            finally { if (!done) snapshot.Dispose(); }
            // Outside the try, so the snapshot is handed over whole to the caller.
            yield return snapshot;
        }

        /// <summary>
        /// A renderer counts as sky if it is one of the environment cloud renderers or uses the
        /// Custom/SkyObject shader (case-insensitive). A world-tree-named object also counts if it
        /// lies outside the sphere or is wider than its diameter. Particle renderers are never sky.
        /// </summary>
        internal static bool IsBackdropSkyRenderer(Renderer source, Vector3 position, float radius)
        {
            if (source == null || source is ParticleSystemRenderer) return false;

            var env = EnvMan.instance;
            if (env != null && (source == env.m_clouds || source == env.m_rainClouds || source == env.m_rainCloudsDownside))
                return true;

            foreach (var material in source.sharedMaterials)
                if (material != null && material.shader != null && string.Equals(material.shader.name, "Custom/SkyObject", StringComparison.OrdinalIgnoreCase))
                    return true;

            if (!HasWorldTreeName(source)) return false;
            var bounds = source.bounds;
            return bounds.SqrDistance(position) > radius * radius ||
                Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)) > radius * 2f;
        }

        private static bool HasWorldTreeName(Renderer source)
        {
            // The renderer name, mesh name and up to eight ancestor names are joined with slashes,
            // so a match anywhere in the chain qualifies.
            string names = source.name;
            var filter = source.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null) names += "/" + filter.sharedMesh.name;
            var parent = source.transform.parent;
            for (int depth = 0; parent != null && depth < 8; depth++, parent = parent.parent)
                names += "/" + parent.name;
            return names.IndexOf("ygg", StringComparison.OrdinalIgnoreCase) >= 0
                || names.IndexOf("worldtree", StringComparison.OrdinalIgnoreCase) >= 0
                || names.IndexOf("world_tree", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A renderer is water when any of its shared materials uses a water-surface shader.
        /// Particle renderers never qualify.
        /// </summary>
        internal static bool IsBackdropWaterRenderer(Renderer source)
        {
            if (source == null || source is ParticleSystemRenderer) return false;
            foreach (var material in source.sharedMaterials)
                if (material != null && IsWaterSurface(material.shader))
                    return true;
            return false;
        }

        internal static bool IsWaterMask(Shader shader) =>
            shader != null && shader.name.IndexOf("watermask", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// The shader name must contain "water" but not "watermask", so a name like "Custom/Water"
        /// matches and "Custom/WaterMask" does not.
        /// </summary>
        internal static bool IsWaterSurface(Shader shader) =>
            shader != null && shader.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0 &&
                !IsWaterMask(shader);

        internal static void PrepareWaterMask(Material mask)
        {
            // If the replacement shader is missing or unsupported, the material is left unchanged.
            var shader = PortalShaders.WaterMask;
            if (shader == null || !shader.isSupported) return;
            if (mask.shader != shader)
            {
                mask.shader = shader;
                // Keywords are cleared only when the shader actually changes, so calling this
                // again on a prepared mask keeps its keywords.
                mask.shaderKeywords = Array.Empty<string>();
            }
            // One queue step ahead of frozen water, so the mask draws before the water surfaces.
            mask.renderQueue = FrozenWaterQueue - 1;
        }

        /// <summary>
        /// Draws every non-backdrop water-surface draw from both draw lists with the distance
        /// material. The draws go into the distance target, tested against the scene depth.
        /// </summary>
        internal void AppendWaterDistance(CommandBuffer commands, Camera camera,
            RenderTargetIdentifier distance, RenderTargetIdentifier sceneDepth)
        {
            var shader = PortalShaders.WaterDistance;
            if (shader == null || !shader.isSupported) return;
            if (_waterDistanceMaterial == null)
                _waterDistanceMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            bool set = false;
            foreach (var draws in new[] { _directDraws, _litDraws })
                foreach (var draw in draws)
                    if (!draw.Backdrop && draw.Mesh != null && draw.Material != null && IsWaterSurface(draw.Material.shader))
                    {
                        // The render target, matrices and camera position are set once, at the
                        // first water draw. With no water, the buffer receives no commands at all.
                        if (!set)
                        {
                            commands.SetRenderTarget(distance, RenderBufferLoadAction.Load,
                                RenderBufferStoreAction.Store, sceneDepth, RenderBufferLoadAction.Load,
                                RenderBufferStoreAction.Store);
                            commands.SetViewProjectionMatrices(camera.worldToCameraMatrix, camera.projectionMatrix);
                            commands.SetGlobalVector(CameraPositionId, camera.transform.position);
                            set = true;
                        }
                        commands.DrawMesh(draw.Mesh, draw.Matrix, _waterDistanceMaterial, draw.Submesh);
                    }
        }

        internal static void RestoreWaterMask(Material material)
        {
            // The && binds tighter than ||, so mask preparation applies to watermask shaders, or
            // to FrozenWater materials whose name contains "watermask". Other FrozenWater
            // materials just get the base queue back.
            if (IsWaterMask(material.shader) || material.shader.name == "PortalPreview/FrozenWater" &&
                material.name.IndexOf("watermask", StringComparison.OrdinalIgnoreCase) >= 0)
                PrepareWaterMask(material);
            else if (material.shader.name == "PortalPreview/FrozenWater")
                material.renderQueue = FrozenWaterQueue;
        }

        private GameObject Child(string name, Transform source)
        {
            // Children are hidden, unsaved and on the snapshot layer. After parenting with
            // worldPositionStays false, the world pose is set from the source.
            var child = new GameObject(name) { layer = _layer, hideFlags = HideFlags.HideAndDontSave };
            child.transform.SetParent(_root.transform, false);
            child.transform.SetPositionAndRotation(source.position, source.rotation);
            // The world scale is stored as local scale, which equals the source's world scale only
            // while the root has unit scale.
            child.transform.localScale = source.lossyScale;
            return child;
        }

        private void CopyWeatherParticles()
        {
            if (EnvMan.instance == null) return;
            // The active weather systems are read by reflection from a private EnvMan field. If
            // the field or the main camera is missing, the step does nothing.
            var field = AccessTools.Field(typeof(EnvMan), "m_currentPSystems");
            var roots = field?.GetValue(EnvMan.instance) as GameObject[];
            var camera = Utils.GetMainCamera();
            if (roots == null || camera == null) return;
            // Weather particles follow the camera, so they are shifted from the camera to the
            // portal centre. For example, with the camera at the origin, the portal at (100,0,0),
            // identity rotation and CenterHeight 2, the offset is (100,2,0).
            Vector3 offset = (Position + Rotation * new Vector3(0f, Shape.CenterHeight, 0f)) - camera.transform.position;
            foreach (var root in roots)
            {
                if (root == null || !root.activeInHierarchy) continue;
                foreach (var renderer in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                        renderer.forceRenderingOff || _capturedSources.Contains(renderer) ||
                        renderer.GetComponent<ParticleMist>() != null)
                        continue;

                    // Added before the bakeability check, so even rejected weather renderers are
                    // skipped by the later renderer loop.
                    _weatherSources.Add(renderer);
                    // The identity is the root name, renderer name and material names joined by
                    // slashes, and it is what the weather policy classifies.
                    string identity = root.name + "/" + renderer.name;
                    foreach (var material in renderer.sharedMaterials) if (material != null) identity += "/" + material.name;
                    if (IsUnbakeableParticles(renderer, root))
                    { _backdropExcludedSources.Add(renderer); continue; }
                    var kind = PortalWeatherPolicy.Classify(identity);
                    int particles = ParticleCount;
                    // Any non-default weather kind is treated as precipitation, which raises the
                    // size limit in CopyRenderer to six radii.
                    CopyRenderer(renderer, offset, kind != default(PortalWeatherKind));
                    // Counted only when CopyRenderer actually accepted a particle renderer, since
                    // ParticleCount rises only at the end of a successful copy.
                    if (ParticleCount > particles) WeatherParticleCount++;
                }
            }
        }

        private static bool IsUnbakeableParticles(Renderer source, GameObject weatherRoot)
        {
            // Non-particle renderers are always bakeable. Particles are unbakeable when their
            // render mode is None or when the identity string contains "windline".
            var particles = source as ParticleSystemRenderer;
            if (particles == null) return false;
            if (particles.renderMode == ParticleSystemRenderMode.None) return true;
            string identity = (weatherRoot != null ? weatherRoot.name + "/" : "") + source.name;
            foreach (var material in source.sharedMaterials) if (material != null) identity += "/" + material.name;
            return identity.IndexOf("windline", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void CopyRenderer(Renderer source, Vector3 positionOffset = default, bool precipitation = false,
            Camera bakeCamera = null, float extraSize = 0f)
        {
            Mesh mesh;
            bool gpu = false;
            var transform = source.transform;
            // World-space particles clear the transform, so their baked world vertices are placed
            // under an origin child. Custom-space particles use the custom transform instead.
            if (source is ParticleSystemRenderer particles)
            {
                var simulationSpace = particles.GetComponent<ParticleSystem>().main.simulationSpace;
                if (simulationSpace == ParticleSystemSimulationSpace.World)
                    transform = null;
                else if (simulationSpace == ParticleSystemSimulationSpace.Custom)
                    transform = particles.GetComponent<ParticleSystem>().main.customSimulationSpace;
                var camera = bakeCamera != null ? bakeCamera : Utils.GetMainCamera();
                if (camera == null) return;
                mesh = new Mesh { name = (precipitation ? "Frozen portal precipitation: " : "Frozen ") + source.name };
                // The mesh is registered as owned before baking, so it is tracked even when the
                // bake is empty or rejected below.
                _owned.Add(mesh);
                particles.BakeMesh(mesh, camera, ParticleSystemBakeMeshOptions.Default);
                if (mesh.vertexCount == 0) return;
            }
            else if (source is SkinnedMeshRenderer skinned)
            {
                if (!HasGeometry(skinned.sharedMesh)) return;
                mesh = new Mesh { name = "Frozen " + source.name };
                _owned.Add(mesh);
                skinned.BakeMesh(mesh, true);
                // Baked skinned and particle meshes are checked for non-finite vertices below.
                // Meshes copied from a filter are not.
                gpu = true;
            }
            else
            {
                var sourceMesh = source.GetComponent<MeshFilter>()?.sharedMesh;
                if (!HasGeometry(sourceMesh)) return;
                mesh = CopyMesh(sourceMesh);
            }
            string rejection = null;
            // NaN or infinity in any component makes the sum non-finite, so one test covers all
            // three axes.
            if (gpu || source is ParticleSystemRenderer)
                foreach (var vertex in mesh.vertices)
                    if (float.IsNaN(vertex.x + vertex.y + vertex.z) || float.IsInfinity(vertex.x + vertex.y + vertex.z))
                    { rejection = "non-finite baked vertices"; break; }
            // Both the vertex check and the archive check feed the same skip message.
            if (rejection != null || !PortalArchive.CanArchiveMesh(mesh, out rejection))
            {
                Skip("Skipping visual " + source.name + " (" + source.GetType().Name + "): " + rejection);
                return;
            }

            // The extent is the largest world-scaled axis of the baked bounds. A result more than
            // three times the live bounds plus 0.5 m counts as anomalous. For example, live 2 m
            // against baked 7 m gives 7 > 6.5.
            var scale = transform == null ? Vector3.one : transform.lossyScale;
            var localSize = mesh.bounds.size;
            float extent = Mathf.Max(Mathf.Abs(scale.x) * localSize.x, Mathf.Max(Mathf.Abs(scale.y) * localSize.y,
                Mathf.Abs(scale.z) * localSize.z));
            float liveExtent = Mathf.Max(source.bounds.size.x, Mathf.Max(source.bounds.size.y, source.bounds.size.z));
            bool anomalousScale = liveExtent > 0.01f && extent > liveExtent * 3f + 0.5f;
            // The size limit is max(2R, live + 1) for water, 6R for precipitation and 2R
            // otherwise, plus extraSize. Terrain is exempt from both this limit and the anomaly
            // test.
            float local = (IsBackdropWaterRenderer(source) ? Mathf.Max(Radius * 2f, liveExtent + 1f) :
                precipitation ? Radius * 6f : Radius * 2f) + extraSize;
            if (source.GetComponentInParent<Heightmap>() == null && (extent > local || anomalousScale))
            {
                _backdropExcludedSources.Add(source);
                Skip("Excluding anomalous visual " + source.name + " " +
                    "from 3D and panorama (" + $"{extent:F1}" + " m; live " + $"{liveExtent:F1}" + " m).");
                return;
            }
            _budget.AddRenderer(mesh.GetInstanceID(), mesh.vertexCount);
            var child = Child(source.name, source.transform);
            // World-space particle meshes already hold world positions, so their child is reset to
            // the origin with unit scale before the offset is added.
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
            // Unity returns a new array from sharedMaterials, so replacing entries with copies
            // does not touch the source renderer.
            var materials = source.sharedMaterials;
            bool bundle = HoldsBundle(source.transform);
            for (int i = 0; i < materials.Length; i++) materials[i] = CopyMaterial(materials[i], bundle);
            renderer.sharedMaterials = materials;
            renderer.shadowCastingMode = source.shadowCastingMode;
            renderer.receiveShadows = source.receiveShadows;
            // Probes and motion vectors are turned off so the frozen copy does not react to live
            // probes or camera motion.
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            var properties = new MaterialPropertyBlock();
            source.GetPropertyBlock(properties);
            // While a building piece is showing a pending highlight, its colour and emission
            // overrides are dropped so the highlight tint is not frozen into the snapshot.
            if (IsHighlighted(source, properties))
                properties = CopyBlockWithout(properties, source.sharedMaterials, "_Color", "_EmissionColor");
            FreezeProperties(properties, source.sharedMaterials);
            renderer.SetPropertyBlock(properties);
            // The same block is reused for each material slot and cleared before each read. Only
            // slots with overrides get a block.
            for (int i = 0; i < materials.Length; i++)
            {
                properties.Clear();
                source.GetPropertyBlock(properties, i);
                FreezeProperties(properties, new[] { materials[i] });
                if (!properties.isEmpty) renderer.SetPropertyBlock(properties, i);
            }
            // Recorded so CopyWeatherParticles skips renderers that are already copied.
            _capturedSources.Add(source);
            if (source is ParticleSystemRenderer) ParticleCount++;
            if (source.GetComponent<Heightmap>() != null) TerrainCount++;
        }

        private static bool IsHighlighted(Renderer source, MaterialPropertyBlock properties)
        {
            // A renderer counts as highlighted only when its block overrides _EmissionColor and a
            // parent WearNTear has a ResetHighlight invoke pending.
            if (properties.isEmpty || !properties.HasColor("_EmissionColor")) return false;
            var wear = source.GetComponentInParent<WearNTear>();
            return wear != null && wear.IsInvoking("ResetHighlight");
        }

        private void Skip(string reason)
        {
            // Every skip is counted. Reasons are stored up to WeatherRoofSize entries, and only
            // the first eight are logged as warnings.
            SkippedVisuals++;
            if (SkipReasons.Count < WeatherRoofSize) SkipReasons.Add(reason);
            if (SkippedVisuals <= 8) PortalPreviewPlugin.DiagWarning("[portal preview] " + reason);
        }

        internal static bool HasGeometry(Mesh mesh)
        {
            // A mesh needs vertices and at least one submesh with indices to have geometry.
            if (mesh == null || mesh.vertexCount == 0) return false;
            for (int i = 0; i < mesh.subMeshCount; i++) if (mesh.GetIndexCount(i) > 0) return true;
            return false;
        }

        private void FreezeProperties(MaterialPropertyBlock block, Material[] materials)
        {
            // Any texture property that one of the materials declares and the block overrides is
            // swapped for a copy. _ClearedMaskTex is copied even when no material declares it.
            if (block.isEmpty) return;
            foreach (var material in materials)
            {
                if (material == null) continue;
                foreach (var name in material.GetTexturePropertyNames())
                    if (block.HasTexture(name)) block.SetTexture(name, CopyMutableTexture(block.GetTexture(name), true));
            }
            if (block.HasTexture("_ClearedMaskTex"))
                block.SetTexture("_ClearedMaskTex", CopyMutableTexture(block.GetTexture("_ClearedMaskTex"), true));
        }
    }
}
