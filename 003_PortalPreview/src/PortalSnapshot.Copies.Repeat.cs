/*
 * Copies scene pieces into a frozen snapshot and draws that snapshot through a camera. Mesh,
 * material and texture copies are cached in dictionaries keyed by the original, so each original
 * is copied at most once, and the copies the snapshot makes are recorded in _owned. CopyInstances
 * gathers grass instance matrices that lie inside the portal radius into instance batches. Render
 * saves the live global state, then swaps in the frozen state: environment, shader vectors, wind
 * alpha, shadow settings and light masks. It submits the frozen draws on the snapshot layer,
 * renders the camera, and restores the saved state in a finally block through RenderCleanup. The
 * live-light helpers strip the snapshot and shadow layers from live lights' culling masks, either
 * once per render or once for several snapshots, and later put the saved masks back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;

namespace PortalPreview
{
    internal sealed partial class PortalSnapshot : IDisposable
    {
        /// <summary>Copy a readable mesh; an unreadable one is shared. Null when the mesh cannot be archived.</summary>
        private Mesh CopyMesh(Mesh original)
        {
            // The cache also holds null results, so a mesh that once failed the archive check
            // returns null at once and is not checked again.
            if (!_meshes.TryGetValue(original, out Mesh copy)) {
                // An unreadable mesh is never cloned. It is shared as it is when it passes the
                // archive check, and otherwise it becomes null.
                if (!original.isReadable) {
                    copy = PortalArchive.CanArchiveMesh(original, out _) ? original : null;
                } else {
                    copy = UnityEngine.Object.Instantiate(original);
                    copy.hideFlags = HideFlags.HideAndDontSave;
                    // The check runs on the clone. A clone that fails is destroyed right away, and
                    // null is cached for its original.
                    if (!PortalArchive.CanArchiveMesh(copy, out _)) {
                        UnityEngine.Object.Destroy(copy);
                        copy = null;
                    } else {
                        // Only clones go into _owned. A shared unreadable original is never added
                        // there.
                        _owned.Add(copy);
                    }
                }
                _meshes.Add(original, copy);
                // Cache hits return before this point, so each distinct copy is counted in the
                // budget once, under its own instance ID.
                if (copy != null) _budget.AddMesh(copy.GetInstanceID(), copy.vertexCount);
            }
            return copy;
        }

        /// <summary>Copy the instances of the InstanceRenderers (grass) that lie within the portal's radius.</summary>
        private void CopyInstances()
        {
            // Both fields are read by reflection. The type check below guarantees the casts on the
            // array and the count cannot fail.
            FieldInfo instancesField = AccessTools.Field(typeof(InstanceRenderer), "m_instances");
            FieldInfo countField = AccessTools.Field(typeof(InstanceRenderer), "m_instanceCount");
            if (instancesField == null || countField == null || instancesField.FieldType != typeof(Matrix4x4[]) || countField.FieldType != typeof(int)) {
                Skip("Skipping grass: the game's InstanceRenderer changed (instances or their count not found).");
                return;
            }
            foreach (InstanceRenderer instanceRenderer in UnityEngine.Object.FindObjectsByType<InstanceRenderer>(FindObjectsSortMode.None)) {
                if (!instanceRenderer.isActiveAndEnabled || instanceRenderer.m_material == null) continue;
                if (!PortalArchive.CanArchiveMesh(instanceRenderer.m_mesh, out string reason)) {
                    Skip($"Skipping instances {instanceRenderer.name}: {reason}");
                    continue;
                }

                Matrix4x4[] source = (Matrix4x4[])instancesField.GetValue(instanceRenderer);
                // The recorded count is clamped to the array length. For example, a count of 120
                // on a 100-slot array reads only 100 matrices.
                int inUse = Math.Min((int)countField.GetValue(instanceRenderer), source.Length);
                var kept = new List<Matrix4x4>();
                for (int i = 0; i < inUse; i++) {
                    // Column 3 of an instance matrix holds its translation, and squared distances
                    // avoid a square root. With Radius 30 the limit is 900, so an instance offset
                    // by (20, 0, 20), squared 800, is kept.
                    if (((Vector3)source[i].GetColumn(3) - Position).sqrMagnitude <= Radius * Radius) kept.Add(source[i]);
                }
                // Renderers with no instance in range are skipped before any mesh or material is
                // copied.
                if (kept.Count == 0) continue;

                Mesh mesh = CopyMesh(instanceRenderer.m_mesh);
                if (mesh == null) {
                    Skip($"Skipping instances {instanceRenderer.name}: cloned mesh has no indexed geometry");
                    continue;
                }
                // The single-argument copy is cached and shared, so enabling instancing here also
                // applies to every other user of that copied material.
                Material material = CopyMaterial(instanceRenderer.m_material);
                material.enableInstancing = true;
                _batches.Add(new InstanceBatch { Mesh = mesh, Material = material, Matrices = kept.ToArray(), Shadows = instanceRenderer.m_shadowCasting });
                GrassCount += kept.Count;
                // The limit is checked after the batch is added, so the batch that crosses 200,000
                // is already in _batches when the exception is thrown.
                if (GrassCount > 200000)
                    throw new SnapshotLimitException("Snapshot exceeds 200,000 vegetation instances.");
            }
        }

        /// <summary>
        /// Without bundled this matches the single-argument copy. With bundled, every Texture2D
        /// property of the copy is replaced by a GPU copy from CopyBundleTexture.
        /// </summary>
        private Material CopyMaterial(Material original, bool bundled = false)
        {
            Material material = CopyMaterial(original);
            if (!bundled) return material;
            if (material != null) {
                // The loop reads the original's textures, so it also runs again when the material
                // copy came from the cache. The texture cache then returns the same copies.
                foreach (string property in original.GetTexturePropertyNames()) {
                    Texture texture = original.GetTexture(property);
                    // RenderTextures and other non-2D textures keep whatever the single-argument
                    // copy set for them.
                    if (texture is Texture2D) material.SetTexture(property, CopyBundleTexture(texture));
                }
            }
            return material;
        }

        private Texture CopyBundleTexture(Texture texture)
        {
            // This uses the same _textures cache as CopyMutableTexture, so a texture copied by
            // either method is reused by the other.
            if (_textures.TryGetValue(texture, out Texture copy)) return copy;
            Texture result = GpuCopy((Texture2D)texture);
            // When the GPU copy fails, the original is returned and nothing is cached, so each
            // later call tries GpuCopy again. Its warning still logs only once per format.
            if (result == null) return texture;
            _owned.Add(result);
            _textures.Add(texture, result);
            // Only copies made here are listed in BundleCopies and excluded from the archive's
            // asset index.
            BundleCopies.Add(result);
            PortalArchive.ExcludeFromAssetIndex(result);
            return result;
        }

        /// <summary>True if the transform, or an ancestor, holds references to game assets: a ZNetView or a ReferenceHolder with recorded references.</summary>
        private bool HoldsBundle(Transform transform)
        {
            if (transform == null) return false;   // past the root: nothing is bundled
            // Each transform visited on the way up stores its own result. Siblings under a common
            // ancestor therefore stop at the first cached ancestor.
            if (_bundleHolders.TryGetValue(transform, out bool holds)) return holds;
            // For example, with a ZNetView holding references two levels up, the child asks its
            // parent, the parent asks the grandparent, the grandparent answers true, and all three
            // are cached as true.
            holds = HoldsReferences(transform) || HoldsBundle(transform.parent);
            _bundleHolders.Add(transform, holds);
            return holds;
        }

        private static bool HoldsReferences(Transform transform)
        {
            if (transform.TryGetComponent(out ZNetView view)) {
                // A null reference list compares as false under the lifted comparison, so it
                // counts as holding nothing.
                if (ViewReferences(view)?.Count > 0) return true;
            }
            return transform.TryGetComponent(out ReferenceHolder holder) && HolderReferences(holder)?.Count > 0;
        }

        /// <summary>Copy a material once, with copies of its render targets and of the terrain's cleared-vegetation mask.</summary>
        private Material CopyMaterial(Material original)
        {
            // A null material gives null back and nothing is cached.
            if (original == null) return null;
            if (_materials.TryGetValue(original, out Material existing)) return existing;
            // The copy takes the original's shader and properties. HideAndDontSave keeps it out of
            // the hierarchy and out of saving.
            Material material = new Material(original) { name = "Frozen " + original.name, hideFlags = HideFlags.HideAndDontSave };
            _owned.Add(material);
            // The copy is cached before the texture work below, so any later request for the same
            // original returns this copy.
            _materials.Add(original, material);
            if (IsWaterMask(original.shader)) PrepareWaterMask(material);
            // The match is a case-insensitive substring test on the shader name. A shader named
            // with both "terrain" and "water" runs both blocks and sets _depth twice.
            if (original.shader.name.IndexOf("terrain", StringComparison.OrdinalIgnoreCase) >= 0
                || original.shader.name.IndexOf("heightmap", StringComparison.OrdinalIgnoreCase) >= 0) {
                Texture mask = original.GetTexture("_ClearedMaskTex");
                // The texture loop below asks for this mask again. That second request hits the
                // _textures cache, so only one copy is made.
                if (mask != null) material.SetTexture("_ClearedMaskTex", CopyMutableTexture(mask, true));
                float[] depth = original.GetFloatArray("_depth");
                // SetFloatArray rejects an empty array.
                if (depth != null && depth.Length != 0) material.SetFloatArray("_depth", depth);
            }
            // Water materials: copy the depth array and the current time and wind values.
            if (original.shader.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0) {
                float[] depth = original.GetFloatArray("_depth");
                if (depth != null && depth.Length != 0) material.SetFloatArray("_depth", depth);
                // Each value is copied only when the original's shader declares that property.
                if (original.HasProperty("_WaterTime")) material.SetFloat("_WaterTime", original.GetFloat("_WaterTime"));
                if (original.HasProperty("_UseGlobalWind"))
                    material.SetFloat("_UseGlobalWind", original.GetFloat("_UseGlobalWind"));
            }
            // Textures that are neither render targets nor the cleared mask stay as the originals
            // that the Material constructor carried over.
            foreach (string property in original.GetTexturePropertyNames()) {
                Texture texture = original.GetTexture(property);
                if (texture == null) continue;
                // Render targets and the cleared mask change at run time; freeze a copy of them.
                if (texture is RenderTexture || property == "_ClearedMaskTex")
                    material.SetTexture(property, CopyMutableTexture(texture, true));
            }
            return material;
        }

        /// <summary>Copy a render target (or, when forced, any texture); render targets and unreadable textures are copied on the GPU, and the original is shared when that fails.</summary>
        private Texture CopyMutableTexture(Texture texture, bool force = false)
        {
            // Without force only RenderTextures are copied. For example, a light cookie passed
            // from CopyLight is shared when it is a 2D texture and frozen when it is a render
            // target.
            if (texture == null || (!force && !(texture is RenderTexture))) return texture;
            if (_textures.TryGetValue(texture, out Texture copy)) return copy;
            if (texture is RenderTexture source) {
                // The copy is built from the source's descriptor, so its size and format match the
                // source for the copy.
                RenderTexture destination = new RenderTexture(source.descriptor) { name = "Frozen " + source.name };
                _owned.Add(destination);
                // GPU memory is allocated before CopyTexture writes into it.
                destination.Create();
                Graphics.CopyTexture(source, destination);
                copy = destination;
            } else if (texture is Texture2D texture2D && !texture2D.isReadable) {
                copy = GpuCopy(texture2D);
                if (copy == null) return texture;
                _owned.Add(copy);
            } else {
                // Readable 2D textures and any other texture types are cloned with Instantiate.
                copy = UnityEngine.Object.Instantiate(texture);
                _owned.Add(copy);
            }
            _textures.Add(texture, copy);
            return copy;
        }

        /// <summary>Copy a texture on the GPU into a new texture of the same format; null when the format cannot be copied.</summary>
        internal static Texture2D GpuCopy(Texture2D source)
        {
            // Without copy support this returns null, and callers then keep using the original.
            if (source == null || SystemInfo.copyTextureSupport == CopyTextureSupport.None) return null;
            Texture2D copy = null;
            try {
                // The linear flag follows the source's sRGB state, so the new texture's graphics
                // format can match the source.
                bool linear = !GraphicsFormatUtility.IsSRGBFormat(source.graphicsFormat);
                // Crunched sources are created in their plain block format, with the same mip
                // count. For example, a DXT5Crunched source gives a DXT5 texture.
                copy = new Texture2D(source.width, source.height, Uncrunched(source.format), source.mipmapCount, linear);
                // A mismatch throws into the catch below, which destroys the half-made copy and
                // returns null.
                if (!copy || copy.graphicsFormat != source.graphicsFormat)
                    throw new InvalidOperationException($"made as {(copy ? copy.graphicsFormat.ToString() : "nothing")}, not {source.graphicsFormat}");
                copy.name = source.name;
                copy.hideFlags = HideFlags.HideAndDontSave;
                copy.filterMode = source.filterMode;
                copy.wrapModeU = source.wrapModeU;
                copy.wrapModeV = source.wrapModeV;
                copy.anisoLevel = source.anisoLevel;
                copy.mipMapBias = source.mipMapBias;
                // Apply uploads the empty texture without recalculating mips and marks it no
                // longer readable. It runs before the GPU copy fills the texture.
                copy.Apply(false, true);
                Graphics.CopyTexture(source, copy);
                return copy;
            } catch (Exception e) {
                if (copy) UnityEngine.Object.Destroy(copy);
                // The set's Add returns true only the first time a format is seen, so the warning
                // appears once per format.
                if (UncopiedFormats.Add(source.format))
                    PortalPreviewPlugin.Log.LogWarning($"[portal preview] Textures in {source.format} ({source.name}) cannot be copied ({e.Message}); portal views share the game's.");
                return null;
            }
        }

        /// <summary>Crunched formats decompress to their plain block format on the GPU.</summary>
        private static TextureFormat Uncrunched(TextureFormat format)
        {
            // Formats not listed here pass through unchanged.
            switch (format) {
            case TextureFormat.DXT1Crunched:
                return TextureFormat.DXT1;
            case TextureFormat.DXT5Crunched:
                return TextureFormat.DXT5;
            case TextureFormat.ETC_RGB4Crunched:
                return TextureFormat.ETC_RGB4;
            case TextureFormat.ETC2_RGBA8Crunched:
                return TextureFormat.ETC2_RGBA8;
            default:
                return format;
            }
        }

        /// <summary>True for short-lived effects: known effect roots, or local timed objects destroyed on their own.</summary>
        private bool IsTransientEffect(Transform source)
        {
            if (_transientEffectNames.Contains(source.root.name)) return true;
            TimedDestruction timed = source.GetComponentInParent<TimedDestruction>();
            // The ZNetView test is made on the object that carries the TimedDestruction, not on
            // the source.
            return timed != null && timed.m_triggerOnAwake && timed.GetComponent<ZNetView>() == null;
        }

        /// <summary>True for what a snapshot leaves out: ghosts, players, transient effects and excluded portals.</summary>
        internal bool ShouldExcludeCaptureSource(Transform source)
        {
            // A null source is never excluded.
            if (source == null) return false;
            // NameToLayer gives -1 when no "ghost" layer exists, and then no object matches this
            // test.
            if (source.gameObject.layer == LayerMask.NameToLayer("ghost")) return true;
            foreach (Player player in Player.GetAllPlayers()) {
                if (player != null && source.IsChildOf(player.transform)) return true;
            }
            if (IsTransientEffect(source)) return true;
            // The nearest TeleportWorld among the source and its parents decides whether the
            // excluded-portal set applies.
            TeleportWorld portal = source.GetComponentInParent<TeleportWorld>();
            return portal != null && _excludedPortals.Contains(portal);
        }

        private void CopyLight(Light source)
        {
            // Excluded lights are neither copied nor counted.
            if (ShouldExcludeCaptureSource(source.transform)) return;
            Light light = Child(source.name, source.transform).AddComponent<Light>();
            light.type = source.type;
            light.color = source.color;
            light.intensity = source.intensity;
            light.range = source.range;
            light.spotAngle = source.spotAngle;
            light.innerSpotAngle = source.innerSpotAngle;
            light.shadows = source.shadows;
            light.shadowStrength = source.shadowStrength;
            light.shadowBias = source.shadowBias;
            light.shadowNormalBias = source.shadowNormalBias;
            light.shadowNearPlane = source.shadowNearPlane;
            light.renderMode = source.renderMode;
            light.cookie = CopyMutableTexture(source.cookie);
            light.cookieSize = source.cookieSize;
            light.useColorTemperature = source.useColorTemperature;
            light.colorTemperature = source.colorTemperature;
            // The copied light lights only the snapshot layer.
            light.cullingMask = 1 << _layer;
            light.AddCommandBuffer(LightEvent.BeforeShadowMap, _freeze);
            // The copy replaces the environment's recorded sun. When no sun was recorded, the
            // first directional light copied becomes the sun, and later directional lights do not
            // replace it because Sun is no longer null.
            if (source == _environment.Sun || (_environment.Sun == null && source.type == LightType.Directional))
                _environment.Sun = light;
            LightCount++;
        }

        #region Rendering

        /// <summary>Render the frozen scene through the camera, then restore the camera and the global render state.</summary>
        public void Render(Camera camera, RenderingPath path = RenderingPath.Forward, FogModel deferredFog = null, bool fog = true, RenderContent content = RenderContent.Scene, bool fogFarPlane = false)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(PortalSnapshot));
            long start = Stopwatch.GetTimestamp();
            // The reused array is filled in place with the current global vectors so RenderCleanup
            // can put them back.
            Vector4[] savedVectors = SavedVectors;
            for (int i = 0; i < savedVectors.Length; i++) savedVectors[i] = Shader.GetGlobalVector(VectorNames[i]);
            float savedWindAlpha = Shader.GetGlobalFloat("_GlobalWindAlpha");
            int oldMask = camera.cullingMask;
            RenderingPath oldPath = camera.renderingPath;
            RenderTexture oldActive = RenderTexture.active;
            Color oldBackground = camera.backgroundColor;
            // The live environment is read before the frozen environment is applied over it.
            PortalEnvironment liveEnvironment = LiveEnvironment.ReadFromScene();
            var skyAlpha = ApplySkyAlpha();
            CommandBuffer fogPass = null;
            // The -1 values act as markers: if an exception comes before the settings are read,
            // RenderCleanup leaves QualitySettings untouched.
            float oldShadowDistance = -1f;
            int oldShadowCascades = -1;
            try {
                // A shared exclusion has already masked the live lights. Otherwise every light is
                // masked for this render alone.
                if (!_sharedLightExclusion) ExcludeLayerFromLiveLights(_layer);
                _environment.Apply();
                ApplyReflection();
                if (!fog) RenderSettings.fog = false;
                if (camera.clearFlags == CameraClearFlags.Skybox) camera.backgroundColor = _environment.FogColor;
                for (int i = 0; i < savedVectors.Length; i++) Shader.SetGlobalVector(VectorNames[i], _frozenVectors[i]);
                Shader.SetGlobalFloat("_GlobalWindAlpha", _windAlpha);
                camera.cullingMask = 1 << _layer;
                camera.renderingPath = path;

                // Shadows reach no further than the snapshot itself.
                oldShadowDistance = QualitySettings.shadowDistance;
                oldShadowCascades = QualitySettings.shadowCascades;
                // The shadow distance is the smaller of the current value and the camera's
                // distance to the portal plus its reach. For example, a distance of 10, Radius 50
                // and VisibleExtent 20 with the probe flag off gives min(current, 30).
                QualitySettings.shadowDistance = Mathf.Min(oldShadowDistance, Vector3.Distance(camera.transform.position, Position) + (ProbeFullShadowDistance ? Radius : Mathf.Min(Radius, VisibleExtent)));
                QualitySettings.shadowCascades = Mathf.Min(oldShadowCascades, MaxShadowCascades);

                // The backdrop follows the camera around the portal's centre.
                Vector3 backdropShift = camera.transform.position - (Position + Rotation * new Vector3(0f, Shape.CenterHeight, 0f));
                foreach (Transform face in _backdropFaces) {
                    if (face != null) face.position = backdropShift;
                }
                // These command buffers and the fog pass are removed again in RenderCleanup.
                foreach (CameraEvent cameraEvent in Events) camera.AddCommandBuffer(cameraEvent, _freeze);
                if (path == RenderingPath.DeferredShading) fogPass = PortalFog.Attach(camera, deferredFog, fogFarPlane);

                long activateStart = Stopwatch.GetTimestamp();
                bool deferred = path == RenderingPath.DeferredShading;
                // The lit root is shown only outside deferred shading. In deferred shading the lit
                // draws are submitted directly below instead.
                if (_litRoot != null) _litRoot.SetActive(!deferred);
                // Precipitation renderers are switched here only while the snapshot is not yet
                // prepared for rendering.
                if (!_preparedForRender) {
                    foreach (MeshRenderer precipitation in _precipitationRenderers) {
                        if (precipitation != null) precipitation.forceRenderingOff = SuppressPrecipitation;
                    }
                }
                _root.SetActive(true);
                LastActivateMs = (Stopwatch.GetTimestamp() - activateStart) * 1000d / Stopwatch.Frequency;

                Plane[] frustum = FrustumPlanes;
                GeometryUtility.CalculateFrustumPlanes(camera, frustum);
                EnableLightsInView(frustum);
                // Split shadows apply only to a deferred full-scene render outside a reflection
                // pass. Short-circuiting means BeginKeptShadows is called only in that case.
                bool split = deferred && content == RenderContent.Scene && !_renderingReflection && BeginKeptShadows(camera);
                int submitted = 0;
                int culled = 0;
                // With Nothing, no draws are submitted, but the camera still renders.
                if (content != RenderContent.Nothing) {
                    bool backdropOnly = content == RenderContent.BackdropOnly;
                    Submit(camera, _directDraws, frustum, backdropShift, ref submitted, ref culled, backdropOnly, split);
                    if (deferred) Submit(camera, _litDraws, frustum, backdropShift, ref submitted, ref culled, backdropOnly, split);
                    // A backdrop-only render skips all instance batches.
                    if (!backdropOnly) {
                        Submit(camera, _renderBatches, split);
                        if (deferred) Submit(camera, _litBatches, split);
                        Submit(camera, _batches, split);
                    }
                }
                // The submit time is measured from the start of Render, so it includes setup. The
                // camera time is the total minus that.
                double submitMs = (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
                camera.Render();
                LastSubmittedDraws = submitted;
                LastCulledDraws = culled;
                LastSubmitMs = submitMs;
                LastCameraMs = (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency - submitMs;
            } finally {
                // The finally block undoes the state even when submission or rendering throws.
                EndKeptShadows();
                RestoreSkyAlpha(skyAlpha);
                RenderCleanup(camera, fogPass, oldMask, oldPath, liveEnvironment, savedVectors, savedWindAlpha, oldActive, oldBackground, oldShadowDistance, oldShadowCascades);
            }
            // This follows the finally block, so it runs only when nothing was thrown.
            if (_keepPending && !_keepingPass) KeepMissingShadowMaps();
        }

        /// <summary>Submit the frozen draws. With split shadows, casters are drawn once more, shadows only, on the shadow layer.</summary>
        private void Submit(Camera camera, List<DirectDraw> draws, Plane[] frustum, Vector3 backdropShift, ref int submitted, ref int culled, bool backdropOnly = false, bool split = false)
        {
            foreach (DirectDraw draw in draws) {
                if (backdropOnly && !draw.Backdrop) continue;
                if (SuppressPrecipitation && draw.Precipitation) continue;
                // A mesh that Unity has destroyed flags LostGeometry and is skipped.
                if (draw.Mesh == null) {
                    LostGeometry = true;
                    continue;
                }
                if (ProbeSkipDraw != null && ProbeSkipDraw(draw.Mesh)) continue;

                Matrix4x4 matrix = draw.Matrix;
                Bounds bounds = draw.WorldBounds;
                if (draw.Backdrop) {
                    // The shift is applied in world space after the draw's own matrix, and the
                    // bounds move by the same amount.
                    matrix = Matrix4x4.Translate(backdropShift) * draw.Matrix;
                    bounds.center += backdropShift;
                }
                ShadowCastingMode shadows = ProbeNoCasters ? ShadowCastingMode.Off : draw.Shadows;
                // With split shadows, each caster is drawn once on the shadow layer, shadows only.
                // A ShadowsOnly draw ends there, and an On draw goes on as a visible draw that
                // casts no shadow. Backdrop draws are never split.
                if (split && !draw.Backdrop && (shadows == ShadowCastingMode.On || shadows == ShadowCastingMode.ShadowsOnly)) {
                    var shadowParams = new RenderParams(draw.Material) {
                        layer = _shadowLayer, camera = camera, matProps = draw.Properties,
                        shadowCastingMode = ShadowCastingMode.ShadowsOnly, receiveShadows = false,
                        lightProbeUsage = LightProbeUsage.Off, reflectionProbeUsage = ReflectionProbeUsage.Off, worldBounds = bounds
                    };
                    Graphics.RenderMesh(shadowParams, draw.Mesh, draw.Submesh, matrix);
                    if (shadows == ShadowCastingMode.ShadowsOnly) continue;
                    shadows = ShadowCastingMode.Off;
                }
                // Only draws that cast no shadows can be culled against the view.
                if (!draw.Backdrop && shadows == ShadowCastingMode.Off && !GeometryUtility.TestPlanesAABB(frustum, bounds)) {
                    // Backdrop draws are never culled, since they move with the camera.
                    culled++;
                    continue;
                }
                var renderParams = new RenderParams(draw.Material) {
                    layer = _layer, camera = camera, matProps = draw.Properties,
                    shadowCastingMode = shadows, receiveShadows = draw.ReceiveShadows,
                    lightProbeUsage = LightProbeUsage.Off, reflectionProbeUsage = ReflectionProbeUsage.Off, worldBounds = bounds
                };
                Graphics.RenderMesh(renderParams, draw.Mesh, draw.Submesh, matrix);
                // Only visible draws are counted, not the extra shadow-only ones.
                submitted++;
            }
        }

        /// <summary>
        /// Instance batches are not frustum-culled and are not counted in the submitted or culled
        /// totals.
        /// </summary>
        private void Submit(Camera camera, List<InstanceBatch> batches, bool split = false)
        {
            foreach (InstanceBatch batch in batches) {
                if (batch.Mesh == null) {
                    LostGeometry = true;
                    continue;
                }
                ShadowCastingMode shadows = ProbeNoCasters ? ShadowCastingMode.Off : batch.Shadows;
                if (split && (shadows == ShadowCastingMode.On || shadows == ShadowCastingMode.ShadowsOnly)) {
                    // The shadow-only pass goes on the shadow layer and does not receive shadows.
                    Graphics.DrawMeshInstanced(batch.Mesh, batch.Submesh, batch.Material, batch.Matrices, batch.Matrices.Length, null, ShadowCastingMode.ShadowsOnly, false, _shadowLayer, camera, LightProbeUsage.Off);
                    if (shadows == ShadowCastingMode.ShadowsOnly) continue;
                    shadows = ShadowCastingMode.Off;
                }
                Graphics.DrawMeshInstanced(batch.Mesh, batch.Submesh, batch.Material, batch.Matrices, batch.Matrices.Length, null, shadows, batch.ReceiveShadows, _layer, camera, LightProbeUsage.Off);
            }
        }

        /// <summary>
        /// RenderCleanup runs in Render's finally block, so it must cope with setup that stopped
        /// partway. That is why it checks the -1 markers.
        /// </summary>
        private void RenderCleanup(Camera camera, CommandBuffer fogPass, int oldMask, RenderingPath oldPath, PortalEnvironment liveEnvironment, Vector4[] vectors, float alpha, RenderTexture oldActive, Color oldBackground, float oldShadowDistance, int oldShadowCascades)
        {
            // Deactivating the root hides the snapshot again, which Render showed only for this
            // render.
            _root.SetActive(false);
            DisableEnabledLights();
            foreach (CameraEvent cameraEvent in Events) camera.RemoveCommandBuffer(cameraEvent, _freeze);
            if (fogPass != null) camera.RemoveCommandBuffer(CameraEvent.AfterImageEffectsOpaque, fogPass);
            camera.cullingMask = oldMask;
            camera.renderingPath = oldPath;
            // During a shared exclusion the masks stay in place until EndSharedLightExclusion.
            if (!_sharedLightExclusion) RestoreLiveLights(_layer);
            if (oldShadowDistance >= 0f) QualitySettings.shadowDistance = oldShadowDistance;
            if (oldShadowCascades >= 0) QualitySettings.shadowCascades = oldShadowCascades;
            // Reapplying the live environment undoes the frozen environment applied in Render.
            liveEnvironment.Apply();
            camera.backgroundColor = oldBackground;
            for (int i = 0; i < vectors.Length; i++) Shader.SetGlobalVector(VectorNames[i], vectors[i]);
            Shader.SetGlobalFloat("_GlobalWindAlpha", alpha);
            // The render target that was active before Render is made active again.
            RenderTexture.active = oldActive;
        }

        #endregion

        #region Live lights

        /// <summary>Keep the live lights off the snapshot layer for several snapshots at once. The lights that can reach them are cached for half a second, or until a new snapshot joins.</summary>
        internal static void BeginSharedLightExclusion(int layer, List<PortalSnapshot> scenes)
        {
            // Any earlier shared exclusion is ended first, so its saved masks are restored before
            // new ones are saved.
            EndSharedLightExclusion();
            bool changed = false;
            // Only a scene missing from the cached set forces a refresh. A scene that has left
            // does not.
            foreach (PortalSnapshot scene in scenes) {
                if (!RelevantFor.Contains(scene)) {
                    changed = true;
                    break;
                }
            }
            // The light list is rebuilt when the set of scenes changes or half a second has passed
            // since the last rebuild.
            if (changed || Time.realtimeSinceStartup >= _relevantUntil) {
                RelevantFor.Clear();
                foreach (PortalSnapshot scene in scenes) RelevantFor.Add(scene);
                Light[] lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
                // The array only grows. Entries beyond _relevantCount are stale and ignored.
                if (_relevantLights.Length < lights.Length) _relevantLights = new Light[lights.Length];
                _relevantCount = 0;
                foreach (Light light in lights) {
                    // Lights on the snapshot layer, which are the frozen copies, are left out.
                    if (light == null || light.gameObject.layer == layer) continue;
                    // Directional lights always count. Other lights count when they are within
                    // Radius plus range of any scene: with Radius 40 and range 15, the limit is 55
                    // squared, 3025, so a light 50 away (2500) counts.
                    bool relevant = light.type == LightType.Directional;
                    for (int i = 0; !relevant && i < scenes.Count; i++) {
                        float reach = scenes[i].Radius + light.range;
                        relevant = (light.transform.position - scenes[i].Position).sqrMagnitude <= reach * reach;
                    }
                    if (relevant) _relevantLights[_relevantCount++] = light;
                }
                _relevantUntil = Time.realtimeSinceStartup + 0.5f;
            }
            // Masking runs on every call, even when the cached list is reused.
            MaskLiveLights(_relevantLights, _relevantCount, layer);
            // The layer is kept so EndSharedLightExclusion can restore the same bits.
            _sharedLayer = layer;
            _sharedLightExclusion = true;
        }

        internal static void EndSharedLightExclusion()
        {
            // Calling it with no shared exclusion active does nothing.
            if (!_sharedLightExclusion) return;
            _sharedLightExclusion = false;
            RestoreLiveLights(_sharedLayer);
        }

        private static void ExcludeLayerFromLiveLights(int layer)
        {
            Light[] lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            MaskLiveLights(lights, lights.Length, layer);
        }

        /// <summary>Remove the snapshot and shadow layers from the lights' culling masks, remembering the old masks.</summary>
        private static void MaskLiveLights(Light[] lights, int count, int layer)
        {
            // The array passed in is kept by reference, and RestoreLiveLights later reads lights
            // and masks from it.
            _liveLights = lights;
            // The masks array only grows. Only the first count entries are used.
            if (_liveMasks.Length < count) _liveMasks = new int[count];
            // Shift binds tighter than OR, so this combines the snapshot layer's bit with
            // ShadowLayerBit.
            int excluded = 1 << layer | ShadowLayerBit;
            _liveLightCount = count;
            for (int i = 0; i < _liveLightCount; i++) {
                Light light = _liveLights[i];
                // A null light stores 0, so RestoreLiveLights skips it.
                _liveMasks[i] = light != null ? light.cullingMask : 0;
                // Lights on the snapshot layer, and masks that lack both excluded bits, are left
                // unchanged.
                if (light != null && light.gameObject.layer != layer && (_liveMasks[i] & excluded) != 0)
                    light.cullingMask = _liveMasks[i] & ~excluded;
            }
        }

        private static void RestoreLiveLights(int layer)
        {
            int excluded = 1 << layer | ShadowLayerBit;
            for (int i = 0; i < _liveLightCount; i++) {
                // The restore writes the saved mask back, which overwrites any change made to that
                // light's mask since it was masked.
                if (_liveLights[i] != null && (_liveMasks[i] & excluded) != 0)
                    _liveLights[i].cullingMask = _liveMasks[i];
            }
            // Resetting the count makes a second restore do nothing.
            _liveLightCount = 0;
        }

        #endregion

        /// <summary>The axis-aligned bounds of transformed local bounds.</summary>
        private static Bounds TransformBounds(Bounds local, Matrix4x4 matrix)
        {
            // MultiplyPoint3x4 ignores the projective row.
            Vector3 center = matrix.MultiplyPoint3x4(local.center);
            Vector3 extents = local.extents;
            // Each local half-axis is transformed on its own. Summing the absolute components per
            // world axis gives the half-size of the box's axis-aligned bounds. For example,
            // extents (1, 2, 0) turned 90° about z give (0, 1, 0) and (-2, 0, 0), so the size is
            // (4, 2, 0).
            Vector3 x = matrix.MultiplyVector(new Vector3(extents.x, 0f, 0f));
            Vector3 y = matrix.MultiplyVector(new Vector3(0f, extents.y, 0f));
            Vector3 z = matrix.MultiplyVector(new Vector3(0f, 0f, extents.z));
            return new Bounds(center, 2f * new Vector3(
                Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z)));
        }
    }
}
