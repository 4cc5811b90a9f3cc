using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using System.Runtime.CompilerServices;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine.PostProcessing;

namespace PortalPreview
{
    internal sealed partial class PortalSnapshot : IDisposable
    {
        private Mesh CopyMesh(Mesh original)
        {
            if (!_meshes.TryGetValue(original, out Mesh copy))
            {
                if (original.isReadable)
                {
                    copy = UnityEngine.Object.Instantiate(original);
                    copy.hideFlags = HideFlags.HideAndDontSave;
                    if (!PortalArchive.CanArchiveMesh(copy, out _))
                    {
                        // A mesh without indexed geometry cannot be archived.
                        UnityEngine.Object.Destroy(copy);
                        copy = null;
                    }
                    else
                    {
                        // Only clones are owned and destroyed with the snapshot. A shared original
                        // in the branch below is left to the game.
                        _owned.Add(copy);
                    }
                }
                else
                {
                    // Mesh data that cannot be read cannot be copied either, so it is shared.
                    copy = PortalArchive.CanArchiveMesh(original, out _) ? original : null;
                }

                // Failures are cached as null too, so a mesh that cannot be archived is checked
                // once and afterwards skipped without another clone.
                _meshes.Add(original, copy);

                // Record the geometry in the snapshot's budget, keyed by instance so a mesh
                // reached from several sources is counted once.
                if (copy != null)
                {
                    // Counted from the result, so a shared unreadable mesh is counted under the
                    // original's own instance ID.
                    _budget.AddMesh(copy.GetInstanceID(), copy.vertexCount);
                }
            }

            return copy;
        }

        /// <summary>
        /// Copies the <see cref="InstanceRenderer"/> batches into the snapshot, after any
        /// grass built on the GPU. Batches with a mesh that cannot be archived are skipped.
        /// </summary>
        private void CopyInstances()
        {
            CopyBuiltGrass();

            var listsField = AccessTools.Field(typeof(InstanceRenderer), "m_instances");
            var countsField = AccessTools.Field(typeof(InstanceRenderer), "m_instanceCount");
            // Both private fields are found by name and checked by type, so the casts below cannot
            // fail when the game's layout changes. A mismatch skips every instance renderer.
            if (listsField == null || countsField == null
                || listsField.FieldType != typeof(Matrix4x4[]) || countsField.FieldType != typeof(int))
            {
                Skip("Skipping grass: the game's InstanceRenderer changed (instances or their count not found).");
                return;
            }

            foreach (var instanceRenderer in UnityEngine.Object.FindObjectsByType<InstanceRenderer>(FindObjectsSortMode.None))
            {
                if (!instanceRenderer.isActiveAndEnabled || instanceRenderer.m_material == null)
                    continue;

                var lists = (Matrix4x4[])listsField.GetValue(instanceRenderer);
                AddInstances(instanceRenderer.name, instanceRenderer.m_mesh, instanceRenderer.m_material,
                             instanceRenderer.m_shadowCasting, lists,
                             Math.Min((int)countsField.GetValue(instanceRenderer), lists.Length));
            }
        }

        /// <summary>
        /// Grass built on the GPU by another mod is published through the application
        /// domain as a lookup around a position. Each entry carries a mesh, a material,
        /// a shadow mode and its matrices. Absent unless that mod is loaded.
        /// </summary>
        private void CopyBuiltGrass()
        {
            // If the published value is missing or is not exactly this delegate type, `as` yields
            // null, and the built grass is skipped as if the mod were absent.
            var around = System.AppDomain.CurrentDomain.GetData("ValheimMods.Shared.GpuGrass.around")
                as Func<Vector3, float, object[]>;
            if (around == null)
                return;

            object[] instances;
            // A lookup that throws costs only that grass, and the rest of the snapshot continues.
            try { instances = around(Position, Radius); }
            catch (Exception ex) { Skip("Skipping the grass built on the GPU: " + ex.Message); return; }

            // Entries are positional: mesh, material, shadow mode, matrices. Every matrix is
            // passed on, and AddInstances applies the radius test.
            foreach (object[] entry in instances)
            {
                var matrices = (Matrix4x4[])entry[3];
                AddInstances("grass built on the GPU", (Mesh)entry[0], (Material)entry[1],
                             (ShadowCastingMode)entry[2], matrices, matrices.Length);
            }
        }

        private void AddInstances(string name, Mesh mesh, Material original, ShadowCastingMode shadows,
                                  Matrix4x4[] matrices, int count)
        {
            if (!PortalArchive.CanArchiveMesh(mesh, out string reason))
            {
                Skip($"Skipping instances {name}: {reason}");
                return;
            }

            // Keep every instance within range of the snapshot.
            var kept = new List<Matrix4x4>();
            for (int i = 0; i < count; i++)
            {
                // Column 3 is the instance's translation. Squared distances avoid a square root:
                // with Radius 40, instances up to 1,600 squared units away, i.e. 40 units, are
                // kept.
                if (((Vector3)matrices[i].GetColumn(3) - Position).sqrMagnitude <= Radius * Radius)
                    kept.Add(matrices[i]);
            }
            // Returning before CopyMesh means batches wholly out of range create no mesh or
            // material copies.
            if (kept.Count == 0)
                return;

            var frozenMesh = CopyMesh(mesh);
            if (frozenMesh == null)
            {
                Skip($"Skipping instances {name}: cloned mesh has no indexed geometry");
                return;
            }
            var frozenMaterial = CopyMaterial(original);
            // DrawMeshInstanced requires instancing on the material. Because copies are cached per
            // original, this also changes the copy used by any other draw of the same material.
            frozenMaterial!.enableInstancing = true;
            _batches.Add(new InstanceBatch { Mesh = frozenMesh, Material = frozenMaterial,
                                             Matrices = kept.ToArray(), Shadows = shadows });
            // The limit counts kept instances across every source. The batch is already added when
            // the exception leaves.
            GrassCount += kept.Count;
            if (GrassCount > 200000)
                throw new SnapshotLimitException("Snapshot exceeds 200,000 vegetation instances.");
        }

        /// <summary>
        /// Copies a material. For bundled sources its 2D textures are copied as well -
        /// once each, shared across the snapshot - and released with it.
        /// </summary>
        private UnityEngine.Material CopyMaterial(UnityEngine.Material original, bool bundled = false)
        {
            // This resolves to the single-parameter overload, since C# prefers a candidate that
            // needs no default argument. So this call does not recurse.
            var copy = CopyMaterial(original);
            if (bundled && copy != null)
            {
                foreach (var property in original.GetTexturePropertyNames())
                {
                    var texture = original.GetTexture(property);
                    if (texture is Texture2D)
                        copy.SetTexture(property, CopyBundleTexture(texture));
                }
            }
            return copy;
        }

        private Texture CopyBundleTexture(Texture texture)
        {
            // This shares its cache with CopyMutableTexture, so a texture already copied there is
            // returned as is and not added to BundleCopies.
            if (_textures.TryGetValue(texture, out Texture cached))
                return cached;

            var copy = GpuCopy((Texture2D)texture);
            // A failed copy is not cached, so the next use tries again. GpuCopy warns only once
            // per format.
            if (copy == null)
                return texture;

            _owned.Add(copy);
            _textures.Add(texture, copy);
            BundleCopies.Add(copy);

            // the copy is owned by the snapshot and kept out of the asset index
            PortalArchive.ExcludeFromAssetIndex(copy);
            return copy;
        }

        /// <summary>
        /// Whether a transform or one of its parents holds soft references, through its
        /// net view or a reference holder. Results are cached per transform.
        /// </summary>
        private bool HoldsBundle(Transform transform)
        {
            if (transform == null)
                return false;
            if (_bundleHolders.TryGetValue(transform, out bool held))
                return held;

            // This walks up towards the root and caches each transform it reaches, and a null
            // parent ends the walk with false. A transform with its own references does not look
            // at its parents.
            held = HoldsReferences(transform) || HoldsBundle(transform.parent);
            _bundleHolders.Add(transform, held);
            return held;
        }

        private static bool HoldsReferences(Transform transform)
        {
            // A null list makes `?.Count > 0` false, so a missing reference list counts as none.
            if (transform.TryGetComponent<ZNetView>(out var view) && ViewReferences(view)?.Count > 0)
                return true;
            return transform.TryGetComponent<ReferenceHolder>(out var holder) && HolderReferences(holder)?.Count > 0;
        }

        private UnityEngine.Material CopyMaterial(UnityEngine.Material original)
        {
            if (original == null)
                return null;

            if (_materials.TryGetValue(original, out UnityEngine.Material cached))
                return cached;

            var copy = new UnityEngine.Material(original)
            {
                name = "Frozen " + original.name,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // own before the texture copies below, so a failure that disposes the partially
            // built snapshot also releases a material that already holds captured textures
            _owned.Add(copy);
            // The copy is cached before the texture work, so a request for the same material
            // during that work returns this copy.
            _materials.Add(original, copy);

            if (IsWaterMask(original.shader))
                PrepareWaterMask(copy);

            if (original.shader.name.IndexOf("terrain", StringComparison.OrdinalIgnoreCase) >= 0
                || original.shader.name.IndexOf("heightmap", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var mask = original.GetTexture("_ClearedMaskTex");
                if (mask != null)
                    copy.SetTexture("_ClearedMaskTex", CopyMutableTexture(mask, force: true));

                // Only a present, non-empty array is written, since `is` rejects null.
                if (original.GetFloatArray("_depth") is float[] depth && depth.Length > 0)
                    copy.SetFloatArray("_depth", depth);
            }

            if (original.shader.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (original.GetFloatArray("_depth") is float[] depth && depth.Length > 0)
                    copy.SetFloatArray("_depth", depth);
                if (original.HasProperty("_WaterTime"))
                    copy.SetFloat("_WaterTime", original.GetFloat("_WaterTime"));
                if (original.HasProperty("_UseGlobalWind"))
                    copy.SetFloat("_UseGlobalWind", original.GetFloat("_UseGlobalWind"));
            }

            foreach (var property in original.GetTexturePropertyNames())
            {
                var texture = original.GetTexture(property);
                if (texture == null)
                    continue;

                // Render textures and the cleared mask are copied so later changes to the live
                // textures do not reach the snapshot. For terrain the mask was already copied
                // above, and the texture cache returns that same copy here.
                if (texture is RenderTexture || property == "_ClearedMaskTex")
                    copy.SetTexture(property, CopyMutableTexture(texture, force: true));
            }

            return copy;
        }

        private Texture CopyMutableTexture(Texture texture, bool force = false)
        {
            // Without force only render textures are copied, and other textures are shared with
            // the game.
            if (texture == null || (!force && !(texture is RenderTexture)))
                return texture;
            if (_textures.TryGetValue(texture, out Texture cached))
                return cached;

            Texture copy;
            if (texture is RenderTexture source)
            {
                var clone = new RenderTexture(source.descriptor) { name = "Frozen " + source.name };
                // The clone is owned before Create and the copy, so disposal releases it if either
                // fails.
                _owned.Add(clone);
                clone.Create();
                Graphics.CopyTexture(source, clone);
                copy = clone;
            }
            else if (texture is Texture2D unreadable && !unreadable.isReadable)
            {
                // textures that are not CPU-readable are copied on the GPU. Failure
                // keeps the live reference, so the snapshot still renders.
                copy = GpuCopy(unreadable);
                if (copy == null)
                    return texture;
                _owned.Add(copy);
            }
            else
            {
                copy = UnityEngine.Object.Instantiate(texture);
                _owned.Add(copy);
            }

            _textures.Add(texture, copy);
            return copy;
        }

        /// <summary>
        /// Copies a texture on the GPU. On failure the copy is released and the failure
        /// reported once per format, so a format that cannot be copied is visible in the
        /// log rather than an unexplained gap in the captured scene.
        /// </summary>
        internal static Texture2D GpuCopy(Texture2D source)
        {
            if (source == null || SystemInfo.copyTextureSupport == CopyTextureSupport.None)
                return null;

            Texture2D copy = null;
            try
            {
                // the copy is linear exactly when the source is not sRGB
                bool linear = !GraphicsFormatUtility.IsSRGBFormat(source.graphicsFormat);

                copy = new Texture2D(source.width, source.height,
                                     Uncrunched(source.format), source.mipmapCount, linear);
                // A format mismatch throws here, so CopyTexture never runs between different
                // formats, and the catch below releases the copy.
                if (!copy || copy.graphicsFormat != source.graphicsFormat)
                    throw new InvalidOperationException(
                        $"made as {(copy ? copy.graphicsFormat.ToString() : "nothing")}, not {source.graphicsFormat}");
                copy.name = source.name;
                copy.hideFlags = HideFlags.HideAndDontSave;
                copy.filterMode = source.filterMode;
                copy.wrapModeU = source.wrapModeU;
                copy.wrapModeV = source.wrapModeV;
                copy.anisoLevel = source.anisoLevel;
                copy.mipMapBias = source.mipMapBias;
                // Apply uploads the CPU-side pixels and then drops them. It runs before the GPU
                // copy so that upload cannot overwrite the copied contents.
                copy.Apply(updateMipmaps: false, makeNoLongerReadable: true);

                Graphics.CopyTexture(source, copy);
                return copy;
            }
            catch (Exception e)
            {
                if (copy)
                    UnityEngine.Object.Destroy(copy);

                // HashSet.Add returns false for a format already seen, so each format warns once.
                if (UncopiedFormats.Add(source.format))
                    PortalPreviewPlugin.Log.LogWarning($"[portal preview] Textures in {source.format} ({source.name}) cannot be "
                        + $"copied ({e.Message}); portal views share the game's.");
                return null;
            }
        }

        /// <summary>
        /// The uncrunched form of a crunched format, so a copy is built in the format
        /// the GPU holds. Uncrunched formats pass through.
        /// </summary>
        private static TextureFormat Uncrunched(TextureFormat format) => format switch
        {
            TextureFormat.DXT1Crunched => TextureFormat.DXT1,
            TextureFormat.DXT5Crunched => TextureFormat.DXT5,
            TextureFormat.ETC_RGB4Crunched => TextureFormat.ETC_RGB4,
            TextureFormat.ETC2_RGBA8Crunched => TextureFormat.ETC2_RGBA8,
            _ => format,
        };

        /// <summary>
        /// Effects the game spawned for a short time rather than parts of the scene:
        /// roots with a known transient name, or objects that destroy themselves on
        /// a timer and carry no net view.
        /// </summary>
        private bool IsTransientEffect(Transform source)
        {
            if (_transientEffectNames.Contains(source.root.name))
                return true;

            // a net view marks a synced instance of the prefab rather than a local effect
            var selfDestruct = source.GetComponentInParent<TimedDestruction>();
            return selfDestruct != null && selfDestruct.m_triggerOnAwake && selfDestruct.GetComponent<ZNetView>() == null;
        }

        /// <summary>Whether the source belongs to a creature, a ragdoll, a fish or a bird.</summary>
        private static bool IsAlive(Transform source) =>
            source.GetComponentInParent<Character>() != null
            || source.GetComponentInParent<Ragdoll>() != null
            || source.GetComponentInParent<Fish>() != null
            || source.GetComponentInParent<RandomFlyingBird>() != null;

        internal bool ShouldExcludeCaptureSource(Transform source)
        {
            if (source == null)
                return false;
            // NameToLayer gives -1 for an undefined layer name, which matches no object's layer,
            // so this test then excludes nothing.
            if (source.gameObject.layer == LayerMask.NameToLayer("ghost"))
                return true;
            if (IsAlive(source))
                return true;
            if (IsTransientEffect(source))
                return true;
            // parts of excluded portals stay out of the capture
            var owningPortal = source.GetComponentInParent<TeleportWorld>();
            return owningPortal != null && _excludedPortals.Contains(owningPortal);
        }

        private void CopyLight(Light source)
        {
            if (ShouldExcludeCaptureSource(source.transform))
                return;

            var child = Child(source.name, source.transform);
            var copy = child.AddComponent<Light>();
            copy.type = source.type;
            copy.color = source.color;
            copy.intensity = source.intensity;
            copy.range = source.range;
            copy.spotAngle = source.spotAngle;
            copy.innerSpotAngle = source.innerSpotAngle;
            copy.shadows = source.shadows;
            copy.shadowStrength = source.shadowStrength;
            copy.shadowBias = source.shadowBias;
            copy.shadowNormalBias = source.shadowNormalBias;
            copy.shadowNearPlane = source.shadowNearPlane;
            copy.renderMode = source.renderMode;
            // only render-texture cookies are copied; other cookies are shared
            copy.cookie = CopyMutableTexture(source.cookie);
            copy.cookieSize = source.cookieSize;
            copy.useColorTemperature = source.useColorTemperature;
            copy.colorTemperature = source.colorTemperature;
            // The copy lights only the snapshot layer, so it cannot light the live scene.
            copy.cullingMask = 1 << _layer;
            copy.AddCommandBuffer(LightEvent.BeforeShadowMap, _freeze);
            // the copy of the live sun, or the first directional light, becomes the sun
            if (source == _environment.Sun || (_environment.Sun == null && source.type == LightType.Directional))
                _environment.Sun = copy;
            LightCount++;
        }

        /// <summary>
        /// Renders the captured scene. Every global the scene depends on - environment,
        /// reflection, fog, wind vectors, shadow reach - is overridden before the camera
        /// runs and put back afterwards, so the rest of the game is unaffected.
        /// </summary>
        public void Render(Camera camera, RenderingPath path = RenderingPath.Forward,
                           FogModel deferredFog = null, bool fog = true, RenderContent content = RenderContent.Scene,
                           bool fogFarPlane = false)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(PortalSnapshot));

            long stageStart = Stopwatch.GetTimestamp();

            // This is a reused array holding the live values that cleanup writes back, so nothing
            // may overwrite it before cleanup.
            var vectors = SavedVectors;
            for (int i = 0; i < vectors.Length; i++)
                vectors[i] = Shader.GetGlobalVector(VectorNames[i]);
            float alpha = Shader.GetGlobalFloat("_GlobalWindAlpha");

            int oldMask = camera.cullingMask;
            var oldPath = camera.renderingPath;
            var oldActive = RenderTexture.active;
            var oldBackground = camera.backgroundColor;
            // the live environment, restored after the render
            PortalEnvironment liveEnvironment = LiveEnvironment.ReadFromScene();
            var skyAlpha = ApplySkyAlpha();
            CommandBuffer fogPass = null;
            float oldShadowDistance = -1;
            int oldShadowCascades = -1;
            try
            {
                // With a shared exclusion the live lights are already masked. Masking them again
                // would record the reduced culling masks as the ones to restore, and the originals
                // would be lost.
                if (!_sharedLightExclusion)
                    ExcludeLayerFromLiveLights(_layer);
                _environment.Apply();
                ApplyReflection();
                if (!fog)
                    RenderSettings.fog = false;
                if (camera.clearFlags == CameraClearFlags.Skybox)
                    camera.backgroundColor = _environment.FogColor;
                for (int i = 0; i < vectors.Length; i++)
                    Shader.SetGlobalVector(VectorNames[i], _frozenVectors[i]);
                Shader.SetGlobalFloat("_GlobalWindAlpha", _windAlpha);
                camera.cullingMask = 1 << _layer;
                camera.renderingPath = path;

                oldShadowDistance = QualitySettings.shadowDistance;
                oldShadowCascades = QualitySettings.shadowCascades;
                // Shadows reach no further than the camera's distance to the snapshot plus
                // its visible extent, or its whole radius when probing full-distance shadows.
                QualitySettings.shadowDistance = Mathf.Min(
                    oldShadowDistance,
                    Vector3.Distance(camera.transform.position, Position)
                    + (ProbeFullShadowDistance ? Radius : Mathf.Min(Radius, VisibleExtent)));
                QualitySettings.shadowCascades = Mathf.Min(oldShadowCascades, MaxShadowCascades);

                // Re-aim the backdrop at the camera. The mesh is baked around the
                // rotation pivot, so the offset to the camera is measured from that
                // pivot. Position-only: the mesh is a horizon, not a place.
                var backdropShift = camera.transform.position
                    - (Position + Rotation * new Vector3(0, Shape.CenterHeight, 0));
                foreach (var face in _backdropFaces)
                {
                    if (face != null)
                        face.position = backdropShift;
                }

                foreach (var cameraEvent in Events)
                    camera.AddCommandBuffer(cameraEvent, _freeze);
                if (path == RenderingPath.DeferredShading)
                    fogPass = PortalFog.Attach(camera, deferredFog, fogFarPlane);

                long activateStart = Stopwatch.GetTimestamp();
                // In deferred views the lit draws are submitted directly and the lit root is
                // hidden; other paths render the lit root itself.
                bool litPass = path == RenderingPath.DeferredShading;
                // Deferred views submit _litDraws and _litBatches instead, so the lit root is off
                // there and on for other paths.
                if (_litRoot != null)
                    _litRoot.SetActive(!litPass);
                if (!_preparedForRender)
                {
                    foreach (var renderer in _precipitationRenderers)
                    {
                        if (renderer != null)
                            renderer.forceRenderingOff = SuppressPrecipitation;
                    }
                }
                _root.SetActive(true);
                LastActivateMs = (Stopwatch.GetTimestamp() - activateStart) * 1000.0 / Stopwatch.Frequency;

                var frustum = FrustumPlanes;
                GeometryUtility.CalculateFrustumPlanes(camera, frustum);
                EnableLightsInView(frustum);

                // kept shadows are split out only for full deferred scenes outside reflection renders
                bool splitShadows = litPass && content == RenderContent.Scene
                    && !_renderingReflection && BeginKeptShadows(camera);

                int drawsSubmitted = 0;
                int drawsCulled = 0;
                if (content != RenderContent.Nothing)
                {
                    bool backdropOnly = content == RenderContent.BackdropOnly;
                    Submit(camera, _directDraws, frustum, backdropShift, ref drawsSubmitted, ref drawsCulled,
                           backdropOnly, splitShadows);
                    if (litPass)
                        Submit(camera, _litDraws, frustum, backdropShift, ref drawsSubmitted, ref drawsCulled,
                               backdropOnly, splitShadows);
                    // instanced batches are not part of the backdrop
                    if (!backdropOnly)
                    {
                        Submit(camera, _renderBatches, splitShadows);
                        if (litPass)
                            Submit(camera, _litBatches, splitShadows);
                        Submit(camera, _batches, splitShadows);
                    }
                }
                // This is measured from stageStart, so it includes the global setup and not only
                // submission. LastCameraMs is the rest: a 9 ms total with 2 ms here gives 7 ms.
                double submitMs = (Stopwatch.GetTimestamp() - stageStart) * 1000.0 / Stopwatch.Frequency;

                camera.Render();
                LastSubmittedDraws = drawsSubmitted;
                LastCulledDraws = drawsCulled;
                LastSubmitMs = submitMs;
                LastCameraMs = (Stopwatch.GetTimestamp() - stageStart) * 1000.0 / Stopwatch.Frequency - submitMs;
            }
            finally
            {
                EndKeptShadows();
                RestoreSkyAlpha(skyAlpha);
                RenderCleanup(camera, fogPass, oldMask, oldPath, liveEnvironment, vectors, alpha,
                              oldActive, oldBackground, oldShadowDistance, oldShadowCascades);
            }

            // collect missing shadow maps once the render state is restored
            if (_keepPending && !_keepingPass)
                KeepMissingShadowMaps();
        }

        /// <summary>
        /// Submits the captured draws directly. Backdrop draws are shifted towards the
        /// camera; other draws that cast no shadow are culled outside the view.
        /// </summary>
        private void Submit(Camera camera, List<DirectDraw> draws, Plane[] frustum, Vector3 backdropShift,
                            ref int submitted, ref int culled, bool backdropOnly = false, bool split = false)
        {
            foreach (var draw in draws)
            {
                if (backdropOnly && !draw.Backdrop)
                    continue;
                if (SuppressPrecipitation && draw.Precipitation)
                    continue;
                if (draw.Mesh == null)
                {
                    // an empty capture beats a frozen one, but the loss is recorded
                    LostGeometry = true;
                    continue;
                }
                if (ProbeSkipDraw != null && ProbeSkipDraw(draw.Mesh))
                    continue;

                var matrix = draw.Matrix;
                var worldBounds = draw.WorldBounds;
                if (draw.Backdrop)
                {
                    // Left-multiplying translates in world space, so the draw moves by the shift
                    // whatever its own rotation. The bounds move with it so culling matches.
                    matrix = Matrix4x4.Translate(backdropShift) * draw.Matrix;
                    worldBounds.center += backdropShift;
                }

                // ProbeNoCasters removes casters outright. With split shadows a caster is
                // drawn once on the shadow layer for its shadow alone, then drawn without
                // casting, or not at all when it only casts.
                var shadows = ProbeNoCasters ? ShadowCastingMode.Off : draw.Shadows;
                // Backdrop draws are never split. The caster pass is not counted in the submitted
                // total.
                if (split && !draw.Backdrop &&
                    (shadows == ShadowCastingMode.On || shadows == ShadowCastingMode.ShadowsOnly))
                {
                    var casterPass = new RenderParams(draw.Material)
                    {
                        layer = _shadowLayer, camera = camera, matProps = draw.Properties,
                        shadowCastingMode = ShadowCastingMode.ShadowsOnly, receiveShadows = false,
                        lightProbeUsage = LightProbeUsage.Off,
                        reflectionProbeUsage = ReflectionProbeUsage.Off, worldBounds = worldBounds,
                    };
                    Graphics.RenderMesh(casterPass, draw.Mesh, draw.Submesh, matrix);
                    if (shadows == ShadowCastingMode.ShadowsOnly)
                        continue;
                    shadows = ShadowCastingMode.Off;
                }
                // Conservative visibility: geometry that casts no shadow and cannot
                // intersect the current view is rejected. Casters stay submitted, since
                // their shadows can fall into the view.
                if (!draw.Backdrop && shadows == ShadowCastingMode.Off
                    && !GeometryUtility.TestPlanesAABB(frustum, worldBounds))
                {
                    culled++;
                    continue;
                }

                // layer and property block are set explicitly for every draw
                var renderParams = new RenderParams(draw.Material)
                {
                    layer = _layer, camera = camera, matProps = draw.Properties,
                    shadowCastingMode = shadows,
                    receiveShadows = draw.ReceiveShadows,
                    lightProbeUsage = LightProbeUsage.Off,
                    reflectionProbeUsage = ReflectionProbeUsage.Off,
                    worldBounds = worldBounds,
                };
                Graphics.RenderMesh(renderParams, draw.Mesh, draw.Submesh, matrix);
                submitted++;
            }
        }

        private void Submit(Camera camera, List<InstanceBatch> batches, bool split = false)
        {
            foreach (var batch in batches)
            {
                if (batch.Mesh == null)
                {
                    LostGeometry = true;
                    continue;
                }
                // Instanced batches are never frustum culled.
                var shadows = ProbeNoCasters ? ShadowCastingMode.Off : batch.Shadows;
                if (split && (shadows == ShadowCastingMode.On || shadows == ShadowCastingMode.ShadowsOnly))
                {
                    Graphics.DrawMeshInstanced(batch.Mesh, batch.Submesh, batch.Material, batch.Matrices,
                                               batch.Matrices.Length, null, ShadowCastingMode.ShadowsOnly, false,
                                               _shadowLayer, camera, LightProbeUsage.Off);
                    if (shadows == ShadowCastingMode.ShadowsOnly)
                        continue;
                    shadows = ShadowCastingMode.Off;
                }
                // light probes are not used for the instances
                Graphics.DrawMeshInstanced(batch.Mesh, batch.Submesh, batch.Material, batch.Matrices,
                                           batch.Matrices.Length,
                                           null, shadows, batch.ReceiveShadows, _layer, camera, LightProbeUsage.Off);
            }
        }

        private void RenderCleanup(Camera camera, CommandBuffer fogPass, int oldMask, RenderingPath oldPath,
            PortalEnvironment liveEnvironment, Vector4[] vectors, float alpha, RenderTexture oldActive, Color oldBackground,
            float oldShadowDistance, int oldShadowCascades)
        {
            _root.SetActive(false);
            DisableEnabledLights();

            foreach (var cameraEvent in Events)
                camera.RemoveCommandBuffer(cameraEvent, _freeze);
            if (fogPass != null)
                camera.RemoveCommandBuffer(CameraEvent.AfterImageEffectsOpaque, fogPass);
            camera.cullingMask = oldMask;
            camera.renderingPath = oldPath;
            // This mirrors the masking in Render: with a shared exclusion the lights stay masked
            // until EndSharedLightExclusion.
            if (!_sharedLightExclusion)
                RestoreLiveLights(_layer);
            if (oldShadowDistance >= 0)
                QualitySettings.shadowDistance = oldShadowDistance;
            if (oldShadowCascades >= 0)
                QualitySettings.shadowCascades = oldShadowCascades;

            liveEnvironment.Apply();
            camera.backgroundColor = oldBackground;
            for (int i = 0; i < vectors.Length; i++)
                Shader.SetGlobalVector(VectorNames[i], vectors[i]);
            Shader.SetGlobalFloat("_GlobalWindAlpha", alpha);
            RenderTexture.active = oldActive;
        }

        /// <summary>
        /// Masks the snapshot layer out of the live lights once for several snapshots.
        /// The lights that can reach any of them - directional lights, or lights whose
        /// range touches a snapshot - are gathered again when the set of snapshots
        /// grows or after half a second.
        /// </summary>
        internal static void BeginSharedLightExclusion(int layer, List<PortalSnapshot> scenes)
        {
            // Any earlier exclusion is restored first for the same reason: recording masks while
            // they are still reduced would make the reduced values permanent.
            EndSharedLightExclusion();

            // Only a scene not seen before counts as a change. Dropping scenes forces no refresh,
            // since the larger light set still covers those that remain.
            bool changed = false;
            foreach (var scene in scenes)
            {
                if (!RelevantFor.Contains(scene))
                {
                    changed = true;
                    break;
                }
            }

            // Otherwise the light list is refreshed every half second of real time.
            if (changed || Time.realtimeSinceStartup >= _relevantUntil)
            {
                RelevantFor.Clear();
                foreach (var scene in scenes)
                    RelevantFor.Add(scene);

                var lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
                // The array only grows and is reused, and _relevantCount marks the valid entries.
                if (_relevantLights.Length < lights.Length)
                    _relevantLights = new Light[lights.Length];
                _relevantCount = 0;
                foreach (var light in lights)
                {
                    // Lights already on the snapshot layer are skipped.
                    if (light == null || light.gameObject.layer == layer)
                        continue;

                    bool relevant = light.type == LightType.Directional;
                    for (int i = 0; !relevant && i < scenes.Count; i++)
                    {
                        // Example: Radius 50 and range 20 make the light relevant within 70 units
                        // of Position, a squared distance of 4,900.
                        float reach = scenes[i].Radius + light.range;
                        relevant = (light.transform.position - scenes[i].Position).sqrMagnitude <= reach * reach;
                    }
                    if (relevant)
                        _relevantLights[_relevantCount++] = light;
                }
                _relevantUntil = Time.realtimeSinceStartup + 0.5f;
            }

            MaskLiveLights(_relevantLights, _relevantCount, layer);
            _sharedLayer = layer;
            _sharedLightExclusion = true;
        }

        internal static void EndSharedLightExclusion()
        {
            if (!_sharedLightExclusion)
                return;

            // The flag is cleared first so a repeated End does nothing.
            _sharedLightExclusion = false;
            RestoreLiveLights(_sharedLayer);
        }

        private static void ExcludeLayerFromLiveLights(int layer)
        {
            var lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            MaskLiveLights(lights, lights.Length, layer);
        }

        /// <summary>
        /// Removes the snapshot and shadow layers from the live lights' culling masks,
        /// remembering each mask so it can be put back.
        /// </summary>
        private static void MaskLiveLights(Light[] lights, int count, int layer)
        {
            // The array is kept by reference until restore. For the shared exclusion it is the
            // static _relevantLights, which is rewritten only after the previous exclusion has
            // been ended.
            _liveLights = lights;
            if (_liveMasks.Length < count)
                _liveMasks = new int[count];

            // << binds tighter than |, so this is (1 << layer) | ShadowLayerBit, covering both the
            // snapshot layer and the shadow layer.
            int excluded = 1 << layer | ShadowLayerBit;
            _liveLightCount = count;
            for (int i = 0; i < _liveLightCount; i++)
            {
                var light = _liveLights[i];
                _liveMasks[i] = light != null ? light.cullingMask : 0;
                if (light != null && light.gameObject.layer != layer && (_liveMasks[i] & excluded) != 0)
                    light.cullingMask = _liveMasks[i] & ~excluded;
            }
        }

        private static void RestoreLiveLights(int layer)
        {
            int excluded = 1 << layer | ShadowLayerBit;
            for (int i = 0; i < _liveLightCount; i++)
            {
                // Lights whose recorded mask had no excluded bit are not written, and lights
                // destroyed since masking are skipped.
                if (_liveLights[i] != null && (_liveMasks[i] & excluded) != 0)
                    _liveLights[i].cullingMask = _liveMasks[i];
            }
            // Resetting the count makes a second restore do nothing.
            _liveLightCount = 0;
        }
    }
}
