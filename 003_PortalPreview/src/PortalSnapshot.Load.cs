/*
 * Loads a saved portal snapshot archive from disk as an enumerator, spreading the work over frames
 * with a per-frame time budget. The whole file is read into memory and its header is checked
 * against the requested id and the game revision. Renderers, instanced batches, lights, the
 * environment and version-dependent weather and sky data are then read in a fixed order from one
 * BinaryReader. Asset references go through a PortalArchive whose TryRead can report not-ready,
 * and the enumerator then yields null and retries. With prepareForRender, renderers are buffered
 * until the lights are known and are then split into lit scene objects and batched direct draws;
 * otherwise each renderer becomes a scene object at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Object = UnityEngine.Object;

namespace PortalPreview
{
    internal sealed partial class PortalSnapshot : IDisposable
    {
        /// <summary>
        /// Yields null whenever a time slice is used up or an asset is not ready, and yields the
        /// finished snapshot as its last item, so callers keep calling MoveNext until Current is
        /// not null. Reads are strictly sequential, so each version branch must consume exactly the
        /// bytes the writer produced for that version.
        /// </summary>
        internal static IEnumerator<PortalSnapshot> LoadIncremental(string directory, string id, string target, int layer, bool prepareForRender = true, double sliceMilliseconds = 2.0, string archivePath = null)
        {
            // Declared outside the try so the finally block can stop prefetching and dispose a
            // partly built snapshot.
            PortalSnapshot p = null;
            PortalArchive archive = null;
            bool ownershipTransferred = false;
            try
            {
                // The slice length is in Stopwatch ticks: with a 10 MHz counter and the default 2
                // ms, 10,000,000 × 2 / 1000 = 20,000 ticks. Positive infinity maps to
                // long.MaxValue, which never triggers a time-based yield and also skips
                // prefetching below. Very small values are clamped to one tick.
                long slice = double.IsPositiveInfinity(sliceMilliseconds) ? long.MaxValue : Math.Max(1, (long)(Stopwatch.Frequency * sliceMilliseconds / 1000.0));
                long started = Stopwatch.GetTimestamp();

                string archiveFile = archivePath ?? ArchivePath(directory, id);
                // The size is checked before File.ReadAllBytes, so a file over 128 MiB is rejected
                // without being loaded.
                if (new FileInfo(archiveFile).Length > 128L * 1024 * 1024)
                    throw new InvalidDataException("Portal manifest is too large.");
                var archiveBytes = File.ReadAllBytes(archiveFile);
                using var reader = new BinaryReader(new MemoryStream(archiveBytes, false));
                string magic = reader.ReadString();
                int version = reader.ReadInt32();
                string revision = reader.ReadString();
                string recorded = reader.ReadString();
                // Accepts versions 7 through ArchiveVersion, and only when the stored revision
                // matches GameRevision and the recorded id matches the requested id. Any mismatch
                // throws SnapshotIdentityException rather than InvalidDataException.
                if (magic != "FrozenPortal" || version < 7 || version > ArchiveVersion ||
                    revision != GameRevision || recorded != id)
                    throw new SnapshotIdentityException();
                string targetPath = reader.ReadString();
                var position = (Vector3)PortalArchive.Vector(reader);
                var rotationValues = PortalArchive.Vector(reader);
                float radius = reader.ReadSingle();
                p = new PortalSnapshot(position, new Quaternion(rotationValues.x, rotationValues.y, rotationValues.z, rotationValues.w), radius, layer, true);
                // Version 20 and later store a full shape record, versions 13 to 19 store only an
                // integer id, and older files fall back to Wood.
                p.Shape = version >= 20 ? PortalShape.Read(reader)
                    : version >= 13 ? PortalShape.ById(reader.ReadInt32()) : PortalShape.Wood;
                // The archive is given the snapshot's _owned collection and shares its
                // BundleCopies.
                archive = new PortalArchive(directory, p._owned) { BundleCopies = p.BundleCopies };
                // Method groups are converted to delegates once here, so the many TryRead calls
                // below reuse the same delegate instances instead of converting again on each
                // call.
                var meshReader = (Func<BinaryReader, Mesh>)archive.ReadMesh;
                var materialReader = (Func<BinaryReader, Material>)archive.ReadMaterial;
                var textureReader = (Func<BinaryReader, Texture>)archive.ReadTexture;
                var readers = new ArchiveReaders { archive = archive };
                var blockReader = (Func<BinaryReader, MaterialPropertyBlock>)readers.ReadBlock;
                var environmentReader = (Func<BinaryReader, PortalEnvironment>)readers.ReadEnvironment;
                // Prefetch runs only in sliced mode, and the loop below then yields frames until
                // asset indexing and prefetch have both finished.
                if (slice != long.MaxValue)
                    archive.StartPrefetch(archiveBytes);

                // The non-short-circuiting | evaluates both operands on each pass, so
                // IndexAssetsStep advances on every pass even while prefetch is still busy.
                while (slice != long.MaxValue && !PortalArchive.IndexAssetsStep(slice) | !archive.PrefetchIdle)
                {
                    yield return null;
                    // Reset after each yield so the next slice is measured from the resumed frame
                    // and not from before the pause; every yield below follows the same pattern.
                    started = Stopwatch.GetTimestamp();
                }

                // Each count is read with its own upper bound passed to PortalArchive.Count.
                // Fields added in later versions are read only when the header version includes
                // them.
                p.GrassCount = PortalArchive.Count(reader, 200000);
                p.TerrainCount = PortalArchive.Count(reader, 100000);
                p.ParticleCount = PortalArchive.Count(reader, 100000);
                if (version >= 8) p.WeatherParticleCount = PortalArchive.Count(reader, 100000);
                p.SkippedVisuals = PortalArchive.Count(reader, 100000);
                if (version >= 10)
                {
                    p.SkyBackdropCount = PortalArchive.Count(reader, 100000);
                    p.WaterBackdropCount = PortalArchive.Count(reader, 100000);
                }
                p.IsLegacyArchive = version < ArchiveVersion;
                for (int i = 0; i < p._frozenVectors.Length; i++)
                    p._frozenVectors[i] = PortalArchive.Vector(reader);
                p._windAlpha = reader.ReadSingle();
                // Runs only after all frozen vectors and the wind alpha have been read. The lights
                // below attach p._freeze to their shadow-map event.
                p.RebuildFreeze();

                int renderers = PortalArchive.Count(reader, 100000);
                // Lights are stored after renderers, but the lit/direct split at the end needs
                // them. In prepare mode, renderers are therefore collected here and processed
                // after the light and footer sections.
                var draws = prepareForRender ? new Dictionary<DrawBatchKey, List<Matrix4x4>>() : null;
                var preparedRenderers = prepareForRender ? new List<StoredRendererData>(renderers) : null;
                for (int i = 0; i < renderers; i++)
                {
                    string name = reader.ReadString();
                    var rp = (Vector3)PortalArchive.Vector(reader);
                    var rr = PortalArchive.Vector(reader); var rs = (Vector3)PortalArchive.Vector(reader);
                    var rot = new Quaternion(rr.x, rr.y, rr.z, rr.w);
                    Mesh mesh = null;
                    // TryRead is retried on the same reader until it succeeds, with one frame
                    // yielded between attempts.
                    while (!archive.TryRead(reader, meshReader, out mesh))
                    {
                        yield return null;
                        started = Stopwatch.GetTimestamp();
                    }
                    // When IsMisplacedWorldBake flags the mesh against the portal position and
                    // radius, the stored transform is replaced by identity: zero position, no
                    // rotation and unit scale.
                    if (IsMisplacedWorldBake(mesh, Matrix4x4.TRS(rp, rot, rs), p.Position, p.Radius))
                    {
                        rp = Vector3.zero; rot = Quaternion.identity; rs = Vector3.one;
                    }
                    // LostMaterials is sampled before this renderer's reads. If the count has
                    // grown by the check below, the renderer is skipped and counted in
                    // SkippedVisuals. The skip happens only after all of its materials and blocks
                    // are read, so the stream stays aligned on the next record.
                    int legacyMaterialLosses = archive.LostMaterials;
                    // The material count is bounded by VisibilityFaceSize, and one property block
                    // per material follows the global block.
                    var materialBatch = new Material[PortalArchive.Count(reader, VisibilityFaceSize)];
                    for (int m = 0; m < materialBatch.Length; m++)
                        while (!archive.TryRead(reader, materialReader, out materialBatch[m]))
                        {
                            yield return null;
                            started = Stopwatch.GetTimestamp();
                        }
                    var shadows = (ShadowCastingMode)reader.ReadInt32();
                    bool receiveShadows = reader.ReadBoolean();
                    MaterialPropertyBlock globalBlock = null;
                    while (!archive.TryRead(reader, blockReader, out globalBlock))
                    {
                        yield return null;
                        started = Stopwatch.GetTimestamp();
                    }
                    var perMaterialBlocks = new MaterialPropertyBlock[materialBatch.Length];
                    for (int m = 0; m < perMaterialBlocks.Length; m++)
                        while (!archive.TryRead(reader, blockReader, out perMaterialBlocks[m]))
                        {
                            yield return null;
                            started = Stopwatch.GetTimestamp();
                        }
                    if (archive.LostMaterials != legacyMaterialLosses)
                    {
                        p.SkippedVisuals++;
                        continue;
                    }

                    // Backdrop faces are recognised only by this exact name prefix, compared
                    // ordinally.
                    bool backdrop = name.StartsWith("Frozen portal backdrop", StringComparison.Ordinal);
                    if (prepareForRender)
                    {
                        preparedRenderers.Add(new StoredRendererData
                        {
                            Name = name,
                            Position = rp,
                            Rotation = rot,
                            Scale = rs,
                            Mesh = mesh,
                            Materials = materialBatch,
                            Shadows = shadows,
                            ReceiveShadows = receiveShadows,
                            Global = globalBlock,
                            PerMaterial = perMaterialBlocks,
                            Backdrop = backdrop
                        });
                    }
                    else
                    {
                        // In the non-prepared path the renderer becomes a scene object right away,
                        // with the same settings the lit path applies later.
                        var ro = p.CreateStoredTransform(name, rp, rot, rs);
                        if (backdrop)
                            p._backdropFaces.Add(ro.transform);
                        ro.AddComponent<MeshFilter>().sharedMesh = mesh;
                        var rendererComponent = ro.AddComponent<MeshRenderer>();
                        rendererComponent.sharedMaterials = materialBatch;
                        if (IsPrecipitationMesh(mesh))
                            p._precipitationRenderers.Add(rendererComponent);
                        rendererComponent.shadowCastingMode = shadows;
                        rendererComponent.receiveShadows = receiveShadows;
                        // Light probes, reflection probes and motion vectors are all disabled for
                        // snapshot renderers.
                        rendererComponent.lightProbeUsage = LightProbeUsage.Off;
                        rendererComponent.reflectionProbeUsage = ReflectionProbeUsage.Off;
                        rendererComponent.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                        // The global block is applied to the whole renderer first, and then each
                        // non-empty per-material block overrides it for its submesh index.
                        rendererComponent.SetPropertyBlock(globalBlock);
                        for (int s = 0; s < materialBatch.Length; s++)
                            if (!perMaterialBlocks[s].isEmpty)
                                rendererComponent.SetPropertyBlock(perMaterialBlocks[s], s);
                    }

                    // Skipped renderers never reach this point, and backdrop renderers are left
                    // out of the budget. The rest are recorded by mesh instance id and vertex
                    // count.
                    if (!backdrop) p._budget.AddRenderer(mesh.GetInstanceID(), mesh.vertexCount);
                    if (Stopwatch.GetTimestamp() - started >= slice)
                    {
                        yield return null;
                        started = Stopwatch.GetTimestamp();
                    }
                }

                // There are up to 4096 instanced batches, each holding at most 1023 matrices.
                int instances = PortalArchive.Count(reader, 4096);
                int instanceCount = 0;
                for (int i = 0; i < instances; i++)
                {
                    int legacyMaterialLosses = archive.LostMaterials;
                    Mesh mesh = null;
                    while (!archive.TryRead(reader, meshReader, out mesh))
                    {
                        yield return null;
                        started = Stopwatch.GetTimestamp();
                    }
                    Material material = null;
                    while (!archive.TryRead(reader, materialReader, out material))
                    {
                        yield return null;
                        started = Stopwatch.GetTimestamp();
                    }
                    // The object initializer runs top to bottom, so the shadow mode is read before
                    // the matrix count, matching the stream order.
                    var batch = new InstanceBatch { Mesh = mesh, Material = material, Shadows = (ShadowCastingMode)reader.ReadInt32(), Matrices = new Matrix4x4[PortalArchive.Count(reader, 1023 /*Graphics.DrawMeshInstanced limit*/)] };
                    instanceCount += batch.Matrices.Length;
                    bool skipped = archive.LostMaterials != legacyMaterialLosses;
                    // The budget is recorded before the matrices are read, and only for batches
                    // whose material read left LostMaterials unchanged.
                    if (!skipped) p._budget.AddMesh(batch.Mesh.GetInstanceID(), batch.Mesh.vertexCount);
                    // The running total is checked before this batch's matrices are read. For
                    // example, 195 full batches hold 199,485 matrices, so a 196th full batch
                    // brings the total to 200,508 and throws.
                    if (instanceCount > 200000) throw new InvalidDataException("Portal instance budget exceeded.");
                    for (int m = 0; m < batch.Matrices.Length; m++)
                    {
                        batch.Matrices[m] = PortalArchive.Matrix(reader);
                        // The clock is read only every 32 matrices (m = 31, 63, 95, ...) to keep
                        // timing overhead low on large batches.
                        if ((m & 31) == 31 && Stopwatch.GetTimestamp() - started >= slice)
                        {
                            yield return null;
                            started = Stopwatch.GetTimestamp();
                        }
                    }
                    // A skipped batch's matrices were still read, so the stream stays aligned. The
                    // batch then counts as a skipped visual instead of being kept.
                    if (skipped) p.SkippedVisuals++;
                    else p._batches.Add(batch);
                    if (Stopwatch.GetTimestamp() - started >= slice)
                    {
                        yield return null;
                        started = Stopwatch.GetTimestamp();
                    }
                }

                int lights = PortalArchive.Count(reader, 4096);
                Light sun = null;
                for (int i = 0; i < lights; i++)
                {
                    var go = p.ReadTransform(reader);
                    var light = go.AddComponent<Light>();
                    // This flag is separate from the light type. If several lights carry it, the
                    // last one read becomes the sun.
                    bool isDirectional = reader.ReadBoolean();
                    light.type = (LightType)reader.ReadInt32();
                    light.color = PortalArchive.Vector(reader);
                    light.intensity = reader.ReadSingle(); light.range = reader.ReadSingle(); light.spotAngle = reader.ReadSingle(); light.innerSpotAngle = reader.ReadSingle();
                    light.shadows = (LightShadows)reader.ReadInt32(); light.shadowStrength = reader.ReadSingle(); light.shadowBias = reader.ReadSingle(); light.shadowNormalBias = reader.ReadSingle(); light.shadowNearPlane = reader.ReadSingle();
                    light.renderMode = (LightRenderMode)reader.ReadInt32();
                    Texture cookie = null;
                    while (!archive.TryRead(reader, textureReader, out cookie))
                    {
                        yield return null;
                        started = Stopwatch.GetTimestamp();
                    }
                    light.cookie = cookie;
                    light.cookieSize = reader.ReadSingle();
                    light.useColorTemperature = reader.ReadBoolean();
                    light.colorTemperature = reader.ReadSingle();
                    // Restricts each light to the snapshot's own layer, so objects on other layers
                    // are not lit by it.
                    light.cullingMask = 1 << layer;
                    light.AddCommandBuffer(LightEvent.BeforeShadowMap, p._freeze);
                    if (isDirectional) sun = light;
                    p.LightCount++;
                    if (Stopwatch.GetTimestamp() - started >= slice)
                    {
                        yield return null;
                        started = Stopwatch.GetTimestamp();
                    }
                }
                // The environment record follows the lights. Its Sun stays null when no light was
                // flagged.
                while (!archive.TryRead(reader, environmentReader, out p._environment))
                {
                    yield return null;
                    started = Stopwatch.GetTimestamp();
                }
                p._environment.Sun = sun;
                // Everything in this block exists only from version 16 onward, so older files end
                // right after the environment.
                if (version >= 16)
                {
                    p.HasWeatherData = reader.ReadBoolean();
                    byte precipitationType = reader.ReadByte();
                    // Only the values 0, 1 and 2 map to PortalPrecipitation, and any larger byte
                    // rejects the file.
                    if (precipitationType > 2) throw new InvalidDataException("Invalid portal precipitation type.");
                    p.CapturedPrecipitation = (PortalPrecipitation)precipitationType;
                    if (p.HasWeatherData)
                    {
                        // One finite roof height per roof cell. NaN or infinity rejects the
                        // file.
                        p._weatherRoof = new float[WeatherRoofSize * WeatherRoofSize];
                        for (int i = 0; i < p._weatherRoof.Length; i++)
                        {
                            float height = reader.ReadSingle();
                            if (float.IsNaN(height) || float.IsInfinity(height)) throw new InvalidDataException("Invalid portal weather roof height.");
                            p._weatherRoof[i] = height;
                        }
                    }
                    if (version >= 17)
                    {
                        float reach = reader.ReadSingle();
                        // A non-positive reach means unlimited. NaN also fails the > 0 test and
                        // becomes positive infinity.
                        p._visibleReach = reach > 0f ? reach : float.PositiveInfinity;
                    }
                    if (version >= 18 && reader.ReadBoolean())
                    {
                        p._skyAlphaPosition = PortalArchive.Vector(reader);
                        Texture alpha = null;
                        while (!archive.TryRead(reader, textureReader, out alpha))
                        {
                            yield return null;
                            started = Stopwatch.GetTimestamp();
                        }
                        p._skyAlpha = alpha as Texture2D;
                        // The sky map must load as a square Texture2D with SkyAlphaSize on each
                        // side, otherwise the file is rejected.
                        if (p._skyAlpha == null || p._skyAlpha.width != SkyAlphaSize || p._skyAlpha.height != SkyAlphaSize)
                            throw new InvalidDataException("Invalid portal sky map.");
                    }
                    if (version >= 19)
                    {
                        bool knownCoverage = reader.ReadBoolean();
                        bool covered = reader.ReadBoolean();
                        // Coverage is tri-state: null when the writer did not know it, otherwise
                        // the stored flag.
                        p.Covered = knownCoverage ? covered : (bool?)null;
                    }
                    if (version >= 23)
                    {
                        p.DeferredTextureCopies = reader.ReadInt32();
                        if (p.DeferredTextureCopies < 0) throw new InvalidDataException("Invalid deferred texture count.");
                    }
                    // The larger of the stored count and the count the archive gathered while
                    // reading textures is kept.
                    p.DeferredTextureCopies = Math.Max(p.DeferredTextureCopies, archive.ReadDeferredTextureCopies);
                    // The footer repeats the weather flag, so a mismatch means the reader has
                    // drifted from the writer's layout.
                    if (reader.ReadBoolean() != p.HasWeatherData)
                        throw new InvalidDataException("Inconsistent portal weather footer.");
                }
                // A buffered renderer is classed as lit when it is not precipitation and its
                // transformed bounds intersect a local light. Lit renderers go to the lit draw
                // tables and also get a scene object under LitRoot, while the rest go only to the
                // direct draw tables.
                if (prepareForRender)
                {
                    var localLights = p.LocalLights();
                    var litDraws = new Dictionary<DrawBatchKey, List<Matrix4x4>>();
                    foreach (var stored in preparedRenderers)
                    {
                        var matrix = Matrix4x4.TRS(stored.Position, stored.Rotation, stored.Scale);
                        bool lit = !IsPrecipitationMesh(stored.Mesh) && IntersectsLocalLight(TransformBounds(stored.Mesh.bounds, matrix), localLights);
                        p.AddRendererDrawData(stored.Mesh, stored.Materials, matrix, stored.Global, stored.PerMaterial, stored.Shadows, stored.ReceiveShadows, stored.Backdrop, lit ? litDraws : draws, lit ? p._litDraws : p._directDraws);
                        if (lit)
                        {
                            var ro = p.CreateStoredTransform(stored.Name, stored.Position, stored.Rotation, stored.Scale);
                            // With worldPositionStays set to true, reparenting under LitRoot keeps
                            // the stored world pose.
                            ro.transform.SetParent(p.LitRoot.transform, true);
                            if (stored.Backdrop) p._backdropFaces.Add(ro.transform);
                            ro.AddComponent<MeshFilter>().sharedMesh = stored.Mesh;
                            var renderer = ro.AddComponent<MeshRenderer>();
                            renderer.sharedMaterials = stored.Materials;
                            renderer.shadowCastingMode = stored.Shadows;
                            renderer.receiveShadows = stored.ReceiveShadows;
                            renderer.lightProbeUsage = LightProbeUsage.Off;
                            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                            renderer.SetPropertyBlock(stored.Global);
                            for (int s = 0; s < stored.PerMaterial.Length; s++)
                                if (!stored.PerMaterial[s].isEmpty) renderer.SetPropertyBlock(stored.PerMaterial[s], s);
                        }
                        if (Stopwatch.GetTimestamp() - started >= slice) { yield return null; started = Stopwatch.GetTimestamp(); }
                    }
                    // Turns the collected matrix lists for each key into the final batch lists,
                    // once for direct draws and once for lit draws.
                    FinishRenderGroups(draws, p._directDraws, p._renderBatches);
                    FinishRenderGroups(litDraws, p._litDraws, p._litBatches);
                }

                // A one-byte length difference can preserve matching block counts
                // while shifting every subsequent structure.
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing portal data.");
                // Set only after the trailing-data check has passed.
                p._preparedForRender = prepareForRender;
                if (prepareForRender)
                {
                    // These final steps need every renderer, light and footer value in place, so
                    // they run last.
                    p.MoveLightsToSwitchableRoot();
                    p.CompressBackdrop(p._directDraws);
                    p.CompressBackdrop(p._litDraws);
                    p.MeasureVisibleExtent();
                }
                // StopPrefetch is also called from finally, so prefetch stops whether loading ends
                // normally or through an exception.
                archive.StopPrefetch();
                p.LegacyMeshesRepacked = archive.LegacyMeshesRepacked;
                p.LegacyMeshesUnresolved = archive.LegacyMeshesUnresolved;
                // Only archives older than version 15 report their legacy mesh repair counts to
                // the diagnostic log.
                if (version < 15)
                    PortalPreviewPlugin.Diag($"[portal preview] Legacy geometry: {archive.LegacyMeshesRepacked} meshes repaired; " +
                        $"{archive.LegacyMeshesUnresolved} without matching source layout (prior decoding retained; recapture on visit).");
                // Set just before the snapshot is handed out. From here the caller owns it, and
                // the finally block will not dispose it even if the enumerator is disposed after
                // this yield.
                ownershipTransferred = true;
                yield return p;
            }
            finally
            {
                archive?.StopPrefetch();
                // If an exception occurs or the enumerator is disposed before the snapshot is
                // yielded, the partial snapshot is released here.
                if (!ownershipTransferred) p?.Dispose();
            }
        }
    }
}
