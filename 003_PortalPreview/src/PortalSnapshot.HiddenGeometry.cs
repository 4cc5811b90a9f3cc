/*
 * Decides, before the scene is prepared, which mesh renderers and grass instances under the
 * snapshot cannot be seen through the portal opening. SkipHiddenGeometry gathers renderers and
 * renders distance cube faces from sample points across the opening. Only blocking materials are
 * drawn, packed by BuildBlockerDraws into the form SubmitBlockers draws for a camera. Those faces
 * feed a PortalApertureVisibility that then tests padded boxes. What is seen becomes a set of
 * shadow receivers, and ShadowTest uses them to send each hidden object to removal or
 * shadows-only. The pass shares _batches, _visibleReach, ProbeDump and the hidden counters with
 * the rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalPreview
{
    internal sealed partial class PortalSnapshot : IDisposable
    {
        /// <summary>
        /// Leaves out what cannot be seen through the opening. On removes it before the scene is
        /// prepared, or keeps it shadow-only where it may still cast a shadow on what is seen;
        /// Off keeps it all.
        /// </summary>
        internal void SkipHiddenGeometry(HiddenGeometryMode mode, Action<MeshRenderer, bool> probeMark = null, Material probeGrass = null)
        {
            // Any mode but On leaves every renderer and grass instance untouched.
            if (mode != HiddenGeometryMode.On)
            {
                return;
            }

            // Removal destroys GameObjects and rewrites _batches, so it must run before
            // preparation; calling it afterwards throws rather than changing an already prepared
            // scene.
            if (_preparedForRender)
            {
                throw new InvalidOperationException("Hidden geometry is decided before the scene is prepared.");
            }

            // Without the visibility shaders nothing can be measured, so everything is kept
            // silently.
            if (!PortalShaders.Available)
            {
                return;
            }

            long overall = Stopwatch.GetTimestamp();
            var items = new List<VisibilityItem>();
            // Passing true includes inactive children, so disabled renderers are tested and can be
            // removed too.
            foreach (MeshRenderer renderer in _root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!Decided(renderer, out Mesh mesh, out Material[] materials, out bool blocker))
                {
                    continue;
                }

                var item = new VisibilityItem
                {
                    Renderer = renderer,
                    Mesh = mesh,
                    Materials = materials,
                    Blocker = blocker,
                    Matrix = renderer.transform.localToWorldMatrix,
                    Global = new MaterialPropertyBlock(),
                    PerMaterial = new MaterialPropertyBlock[materials.Length],
                };
                item.Bounds = TransformBounds(mesh.bounds, item.Matrix);
                // Bounds with NaN or infinite parts cannot be tested, so such renderers are left
                // out of items and are neither drawn as blockers nor removed.
                if (!Finite(item.Bounds.center) || !Finite(item.Bounds.extents))
                {
                    continue;
                }

                // The renderer's property blocks are copied so that BuildBlockerDraws can render
                // blockers with the same per-renderer properties, first the whole-renderer block,
                // then one per material slot.
                renderer.GetPropertyBlock(item.Global);
                for (int slot = 0; slot < materials.Length; slot++)
                {
                    item.PerMaterial[slot] = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(item.PerMaterial[slot], slot);
                }

                items.Add(item);
            }

            // With no renderers and no grass batches there is nothing to hide.
            if (items.Count == 0 && _batches.Count == 0)
            {
                return;
            }

            // Which shaders the views draw, for the probe's dump.
            if (ProbeDump != null)
            {
                VisibilityShaders = ShaderCounts(items);
            }

            int faceSize = VisibilityFaceSize;
            var visibility = new PortalApertureVisibility(faceSize);
            string timings;
            using (var camera = new DistanceCamera(this, faceSize))
            {
                long render = Stopwatch.GetTimestamp();
                BlockerDraws draws = BuildBlockerDraws(items, false);
                try
                {
                    foreach (PortalApertureVisibility.Point point in PortalApertureVisibility.Points(
                                 Shape.Width, Shape.Height, Shape.CenterHeight, Shape.FrontPlane, Shape.BackPlane,
                                 Vec(Shape.Center),
                                 0.1f, VisibilityGrid))
                    {
                        PortalApertureVisibility.Point p = point;
                        // The sample point is local to the opening; it is rotated and offset into
                        // world space to place the six cube views.
                        Vector3 origin = Position + Rotation * Vec(p.Origin);
                        var views = new List<DistanceView>();
                        for (int face = 0; face < 6; face++)
                        {
                            // Faces the point does not need get a null view, which keeps the list
                            // at six entries so that face indices still line up; DumpDistances
                            // draws a null face as sky.
                            views.Add(PortalApertureVisibility.NeedsFace(p.Side, face)
                                ? new DistanceView(origin, Rotation * Quaternion.LookRotation(Vec(PortalApertureVisibility.FaceForward[face]),
                                    Vec(PortalApertureVisibility.FaceUp[face])), 90f, 0.01f, FarDistance)
                                : null);
                        }

                        float[][] faces = camera.Render(views, draws);
                        // Points with Side 0 write their faces to the ProbeDump path itself.
                        if (ProbeDump != null && p.Side == 0)
                        {
                            DumpDistances(faces, faceSize);
                        }

                        // Low points on the other sides go to a derived name, e.g. "probe.png"
                        // with Side 1 and X 0.5 becomes "probe-side1-x0.50.png"; the finally block
                        // puts the original path back even if writing fails.
                        if (ProbeDump != null && p.Side != 0 && p.Origin.Y < 0.1f)
                        {
                            string dump = ProbeDump;
                            ProbeDump = Path.ChangeExtension(dump, null)
                                        + FormattableString.Invariant($"-side{p.Side}-x{p.Origin.X:F2}.png");
                            try
                            {
                                DumpDistances(faces, faceSize);
                            }
                            finally
                            {
                                ProbeDump = dump;
                            }
                        }

                        long started = Stopwatch.GetTimestamp();
                        visibility.Add(p, faces);
                        // The time spent adding faces to the visibility is folded into the
                        // camera's setup ticks and reported in its timings.
                        camera.SetupTicks += Stopwatch.GetTimestamp() - started;
                    }
                }
                finally
                {
                    // Restore runs even when rendering throws, since BuildBlockerDraws may have
                    // switched instancing on for materials it recorded in draws.Instanced.
                    draws.Restore();
                }

                VisibilityRenderMs = MillisecondsSince(render);
                timings = camera.Timings;

                long seen = Stopwatch.GetTimestamp();
                foreach (VisibilityItem item in items)
                {
                    // Blockers get a small 0.05 m pad and other renderers 0.5 m, so a non-blocker
                    // just behind an edge still counts as seen.
                    item.Visible = visibility.Visible(LocalBox(item.Bounds, item.Blocker ? 0.05f : 0.5f));
                }
                VisibilityTested = items.Count;
                timings += $"; objects {MillisecondsSince(seen):F0}";

                long cells = Stopwatch.GetTimestamp();
                Dictionary<Vector3Int, (Bounds bounds, bool visible)> grass = GrassCells(visibility);
                timings += $", grass cells {grass.Count} {MillisecondsSince(cells):F0}";

                long receive = Stopwatch.GetTimestamp();
                ShadowReceivers receivers = Receivers(visibility, items, grass);
                // The shadow reach is the distance from Position to the farthest corner of the
                // receivers' box, but never below 1 m; e.g. a box from (-10,0,-10) to (10,5,30)
                // seen from the origin gives about 31.9 m.
                if (receivers.Any)
                {
                    float reach = 1f;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        reach = Mathf.Max(reach, Vector3.Distance(Position, new Vector3(
                            (corner & 1) == 0 ? receivers.All.min.x : receivers.All.max.x,
                            (corner & 2) == 0 ? receivers.All.min.y : receivers.All.max.y,
                            (corner & 4) == 0 ? receivers.All.min.z : receivers.All.max.z)));
                    }

                    _visibleReach = reach;
                }
                else
                {
                    _visibleReach = 1f;
                }

                // The test is built once from the receivers and shadowed lights and reused for
                // renderers and grass cells.
                Func<Bounds, bool> casts = ShadowTest(receivers);
                foreach (VisibilityItem item in items)
                {
                    if (item.Visible)
                    {
                        continue;
                    }

                    ShadowCastingMode shadow = item.Renderer.shadowCastingMode;
                    // A hidden renderer is kept only if it casts shadows at all and its bounds
                    // could shadow a receiver; everything else is removed.
                    bool keep = shadow != ShadowCastingMode.Off && casts(item.Bounds);
                    // With a probe callback the renderer is only reported as kept or removed, and
                    // the counters still move, but nothing in the scene changes.
                    if (probeMark != null)
                    {
                        probeMark(item.Renderer, keep);
                        if (keep) HiddenShadowOnly++; else HiddenRemoved++;
                        continue;
                    }

                    if (keep)
                    {
                        // Hidden, but it may shadow what is seen: it is drawn only into shadows.
                        if (shadow != ShadowCastingMode.ShadowsOnly)
                        {
                            // Switching to ShadowsOnly makes the renderer disappear from view
                            // while it still draws into shadow maps.
                            item.Renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                        }

                        HiddenShadowOnly++;
                        continue;
                    }

                    // Destroying the GameObject takes its other components and children with it,
                    // not just the renderer.
                    UnityEngine.Object.DestroyImmediate(item.Renderer.gameObject);
                    HiddenRemoved++;
                }

                // Grass instances are not renderers, so they are sorted out of their batches cell by cell.
                ApplyGrassCells(grass, casts, probeGrass);

                timings += $", shadows and removal {MillisecondsSince(receive):F0} ms";
            }

            // The timing text and totals are kept on the snapshot and also written to the
            // diagnostic log.
            VisibilityTimings = timings;
            VisibilityMs = MillisecondsSince(overall);
            PortalPreviewPlugin.Diag($"[portal preview] Hidden from the opening: {HiddenRemoved} of {items.Count} renderers left out, " +
                                     $"{HiddenShadowOnly} kept for shadows; {HiddenInstancesRemoved} grass instances left out, " +
                                     $"{HiddenInstancesShadowOnly} for shadows; shadows reach {_visibleReach:F0} m ({visibility.SampleCount} points, " +
                                     $"{VisibilityMs:F0} ms: {timings}).");
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds using the Stopwatch tick rate.
        /// </summary>
        private static double MillisecondsSince(long since) =>
            (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// Any NaN or infinity in one component carries into the sum, so a single check covers all
        /// three; very large finite components whose sum overflows also count as not finite.
        /// </summary>
        private static bool Finite(Vector3 v) =>
            !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z);

        /// <summary>
        /// Turns a world-space box into the opening's frame: the centre is offset by Position and
        /// rotated back, and the world axes are given as local directions, so the box stays
        /// axis-aligned in the world while the half-sizes grow by pad on every side.
        /// </summary>
        private PortalApertureVisibility.Box LocalBox(Bounds bounds, float pad)
        {
            Quaternion inverse = Quaternion.Inverse(Rotation);
            Vector3 center = inverse * (bounds.center - Position);
            Vector3 extents = bounds.extents + Vector3.one * pad;
            return new PortalApertureVisibility.Box(Vec(center), Vec(inverse * Vector3.right), Vec(inverse * Vector3.up),
                Vec(inverse * Vector3.forward), extents.x, extents.y, extents.z);
        }

        /// <summary>
        /// Converts between Unity vectors and the vector type PortalApertureVisibility uses,
        /// component for component.
        /// </summary>
        private static PortalApertureVisibility.Vec Vec(Vector3 v) => new PortalApertureVisibility.Vec(v.x, v.y, v.z);
        private static Vector3 Vec(PortalApertureVisibility.Vec v) => new Vector3(v.X, v.Y, v.Z);

        /// <summary>The most common shaders among the renderers, with their render queue and count.</summary>
        private static string ShaderCounts(List<VisibilityItem> items)
        {
            // Keys are the shader name and render queue, or "none" for a missing material or
            // shader, so the same shader at two queues counts twice.
            var counts = new Dictionary<string, int>();
            foreach (VisibilityItem item in items)
            {
                foreach (Material material in item.Materials)
                {
                    // Blocking materials are counted apart from the others of the same shader.
                    string key = (Blocks(material) ? "blocks " : "")
                                 + (material != null && material.shader != null
                                     ? material.shader.name + "@" + material.renderQueue
                                     : "none");
                    counts[key] = counts.TryGetValue(key, out int n) ? n + 1 : 1;
                }
            }

            var ranked = new List<KeyValuePair<string, int>>(counts);
            // Sorting by count, largest first, then cutting to at most RevisionFolderLength
            // entries, gives text such as "blocks Standard@2000 x12, Custom/Grass@2450 x3".
            ranked.Sort((a, b) => b.Value.CompareTo(a.Value));
            return string.Join(", ", ranked.GetRange(0, Math.Min(RevisionFolderLength, ranked.Count)).ConvertAll(pair =>
                                $"{pair.Key} x{pair.Value}"));
        }

        private static void DumpDistances(float[][] faces, int n)
        {
            // The six faces sit side by side in one image that is n*6 pixels wide and n high.
            var image = new Texture2D(n * 6, n, TextureFormat.RGBA32, false);
            try
            {
                var pixels = new Color32[n * n * 6];
                for (int face = 0; face < 6; face++)
                {
                    for (int y = 0; y < n; y++)
                    {
                        for (int x = 0; x < n; x++)
                        {
                            // A missing face is shown as sky distance.
                            float d = faces[face] != null ? faces[face][y * n + x] : PortalApertureVisibility.SkyDistance;
                            // Brightness falls with the base-2 log of distance: d 0 gives 255, d
                            // 15 gives 255-40*4 = 95, and from about d 60 on it stays at the floor
                            // of 20.
                            byte brightness = (byte)Mathf.Clamp(255f - 40f * Mathf.Log(1f + d, 2f), 20f, 255f);
                            // Pixel index is the row times the full row width of n*6, plus the
                            // face's column offset, plus x.
                            pixels[y * n * 6 + face * n + x] = d >= PortalApertureVisibility.SkyDistance
                                ? new Color32(40, 60, 160, 255)
                                : new Color32(brightness, brightness, brightness, 255);
                        }
                    }
                }

                image.SetPixels32(pixels);
                image.Apply();
                // The PNG goes to the path ProbeDump holds at this moment, which
                // SkipHiddenGeometry may have swapped for a per-point name.
                File.WriteAllBytes(ProbeDump, image.EncodeToPNG());
            }
            finally
            {
                UnityEngine.Object.Destroy(image);
            }
        }
        /// <summary>
        /// Packs blocker submeshes into instanced groups keyed by mesh, material and submesh, or
        /// into single draws when they carry per-renderer properties; with visibleOnly, hidden
        /// items are skipped.
        /// </summary>
        private static BlockerDraws BuildBlockerDraws(List<VisibilityItem> items, bool visibleOnly)
        {
            var draws = new BlockerDraws();
            var batches = new Dictionary<DrawBatchKey, (List<Matrix4x4>, List<Bounds>)>();
            foreach (VisibilityItem item in items)
            {
                if (!item.Blocker || visibleOnly && !item.Visible)
                {
                    continue;
                }

                for (int submesh = 0; submesh < item.Mesh.subMeshCount; submesh++)
                {
                    // A mesh with more submeshes than materials reuses the last material, e.g.
                    // submesh 2 with two materials draws with slot 1.
                    int slot = Math.Min(submesh, item.Materials.Length - 1);
                    Material material = item.Materials[slot];
                    // Only submeshes whose material blocks sight are drawn; the rest are
                    // see-through for the distance views.
                    if (!Blocks(material)) continue;
                    MaterialPropertyBlock properties = item.PerMaterial[slot];
                    // The slot's own block wins, and the whole-renderer block is used only when
                    // the slot block is empty.
                    if (properties.isEmpty && !item.Global.isEmpty) properties = item.Global;
                    // An instanced group cannot carry a different property block per instance, so
                    // a submesh with properties gets its own draw.
                    if (!properties.isEmpty)
                    {
                        draws.Singles.Add((item.Mesh, submesh, material, properties, item.Matrix, item.Bounds));
                        continue;
                    }

                    DrawBatchKey key = new DrawBatchKey
                    {
                        Mesh = item.Mesh,
                        Material = material,
                        Submesh = submesh,
                    };
                    if (!batches.TryGetValue(key, out (List<Matrix4x4> matrices, List<Bounds> bounds) batch))
                    {
                        batches.Add(key, batch = (new List<Matrix4x4>(), new List<Bounds>()));
                    }

                    batch.matrices.Add(item.Matrix);
                    batch.bounds.Add(item.Bounds);
                }
            }

            foreach (KeyValuePair<DrawBatchKey, (List<Matrix4x4> matrices, List<Bounds> bounds)> pair in batches)
            {
                // DrawMeshInstanced needs instancing on the material, so it is switched on here
                // and the material recorded so Restore can find it.
                if (!pair.Key.Material.enableInstancing)
                {
                    pair.Key.Material.enableInstancing = true;
                    draws.Instanced.Add(pair.Key.Material);
                }

                draws.Groups.Add((pair.Key.Mesh, pair.Key.Submesh, pair.Key.Material,
                    pair.Value.matrices.ToArray(), pair.Value.bounds.ToArray()));
            }

            return draws;
        }

        private void SubmitBlockers(Camera camera, BlockerDraws draws)
        {
            // Frustum planes are recomputed for each camera into the shared draws.Frustum array
            // before any test.
            GeometryUtility.CalculateFrustumPlanes(camera, draws.Frustum);
            foreach ((Mesh mesh, int submesh, Material material, Matrix4x4[] matrices, Bounds[] bounds) in draws.Groups)
            {
                int count = 0;
                for (int index = 0; index < matrices.Length; index++)
                {
                    // Instances outside the camera's frustum are skipped before they take a buffer
                    // slot.
                    if (!GeometryUtility.TestPlanesAABB(draws.Frustum, bounds[index])) continue;
                    draws.Buffer[count++] = matrices[index];
                    // When the shared buffer is full it is drawn and refilled from the start; the
                    // block after the loop draws what is left over.
                    if (count < draws.Buffer.Length) continue;
                    // Blockers are drawn on the snapshot's layer for this camera only, with
                    // shadows off, so they reach only the distance views.
                    Graphics.DrawMeshInstanced(mesh, submesh, material, draws.Buffer, count, null,
                        ShadowCastingMode.Off, false, _layer, camera);
                    count = 0;
                }

                if (count > 0)
                {
                    Graphics.DrawMeshInstanced(mesh, submesh, material, draws.Buffer, count, null,
                        ShadowCastingMode.Off, false, _layer, camera);
                }
            }

            foreach ((Mesh mesh, int submesh, Material material, MaterialPropertyBlock properties, Matrix4x4 matrix, Bounds bounds) in draws.Singles)
            {
                // Each single draw is culled by its own world bounds, which are also passed to
                // RenderMesh as its world bounds.
                if (GeometryUtility.TestPlanesAABB(draws.Frustum, bounds))
                {
                    var parameters = new RenderParams(material)
                    {
                        layer = _layer,
                        camera = camera,
                        matProps = properties,
                        shadowCastingMode = ShadowCastingMode.Off,
                        receiveShadows = false,
                        lightProbeUsage = LightProbeUsage.Off,
                        reflectionProbeUsage = ReflectionProbeUsage.Off,
                        worldBounds = bounds,
                    };
                    // Probes and shadows are turned off because the views record distance, not
                    // shading.
                    Graphics.RenderMesh(ref parameters, mesh, submesh, matrix);
                }
            }
        }

        /// <summary>
        /// The grass instances gathered into cells, each with the bounds of all its instances and
        /// whether the opening sees any of it.
        /// </summary>
        private Dictionary<Vector3Int, (Bounds bounds, bool visible)> GrassCells(PortalApertureVisibility visibility)
        {
            // Instances are merged per 4 m cell into one box, so visibility is tested once per
            // cell rather than once per instance.
            var union = new Dictionary<Vector3Int, Bounds>();
            foreach (InstanceBatch batch in _batches)
            {
                if (batch.Mesh == null) continue;
                foreach (Matrix4x4 matrix in batch.Matrices)
                {
                    Bounds bounds = TransformBounds(batch.Mesh.bounds, matrix);
                    // Instances with non-finite bounds are left out of every cell; ApplyGrassCells
                    // finds no cell for them and keeps them.
                    if (!Finite(bounds.center) || !Finite(bounds.extents)) continue;
                    Vector3Int key = GrassKey(matrix);
                    if (union.TryGetValue(key, out Bounds existing))
                    {
                        // Bounds is a struct, so the enlarged copy has to be written back into the
                        // dictionary.
                        existing.Encapsulate(bounds);
                        union[key] = existing;
                    }
                    else
                    {
                        union.Add(key, bounds);
                    }
                }
            }

            var cells = new Dictionary<Vector3Int, (Bounds bounds, bool visible)>(union.Count);
            foreach (KeyValuePair<Vector3Int, Bounds> pair in union)
            {
                // Cells are padded by 1 m, more than any renderer, before asking the visibility
                // whether they are seen.
                cells.Add(pair.Key, (pair.Value, visibility.Visible(LocalBox(pair.Value, 1f))));
            }

            return cells;
        }

        /// <summary>The 4 m cell an instance stands in.</summary>
        private static Vector3Int GrassKey(Matrix4x4 matrix)
        {
            // The fourth column of the matrix is the instance's translation.
            Vector3 position = matrix.GetColumn(3);
            // Floor rather than truncation keeps negative positions in their own cell, e.g. (5.2,
            // -0.5, 9) gives (1, -1, 2).
            return new Vector3Int(
                Mathf.FloorToInt(position.x / 4f),
                Mathf.FloorToInt(position.y / 4f),
                Mathf.FloorToInt(position.z / 4f));
        }

        private void ApplyGrassCells(Dictionary<Vector3Int, (Bounds bounds, bool visible)> cells,
            Func<Bounds, bool> castsOnSeen, Material probeGrass)
        {
            // Without cells no instance can be hidden, so _batches is left as it is.
            if (cells.Count == 0) return;
            var kept = new List<InstanceBatch>();
            var visible = new List<Matrix4x4>();
            var shadows = new List<Matrix4x4>();
            var alone = new List<Matrix4x4>();
            foreach (InstanceBatch batch in _batches)
            {
                // Batches without a mesh have no cells and are kept unchanged.
                if (batch.Mesh == null) { kept.Add(batch); continue; }
                visible.Clear();
                shadows.Clear();
                alone.Clear();
                foreach (Matrix4x4 matrix in batch.Matrices)
                {
                    // Instances in a seen cell, or with no cell, stay in the batch.
                    if (!cells.TryGetValue(GrassKey(matrix), out var cell) || cell.visible)
                    {
                        visible.Add(matrix);
                        continue;
                    }

                    // With a probe material, hidden instances are gathered into their own batch
                    // drawn with that material instead of being removed or kept for shadows, and
                    // they still count as removed.
                    if (probeGrass != null)
                    {
                        alone.Add(matrix);
                        HiddenInstancesRemoved++;
                    }
                    else if (batch.Shadows != ShadowCastingMode.Off && castsOnSeen(TransformBounds(batch.Mesh.bounds, matrix)))
                    {
                        // A batch that is already shadows-only keeps its hidden casters in place,
                        // so they are not counted again as shadow-only.
                        if (batch.Shadows == ShadowCastingMode.ShadowsOnly) visible.Add(matrix);
                        else shadows.Add(matrix);
                    }
                    else HiddenInstancesRemoved++;
                }

                HiddenInstancesShadowOnly += shadows.Count;
                // When nothing was taken out, the original batch is kept as it is.
                if (visible.Count == batch.Matrices.Length)
                {
                    kept.Add(batch);
                    continue;
                }

                // A split batch becomes up to three: the kept instances with the original
                // settings, the shadow casters as ShadowsOnly, and the probe batch with shadows
                // off.
                if (visible.Count > 0) kept.Add(new InstanceBatch { Mesh = batch.Mesh, Material = batch.Material, Matrices = visible.ToArray(), Shadows = batch.Shadows, ReceiveShadows = batch.ReceiveShadows });
                if (shadows.Count > 0) kept.Add(new InstanceBatch { Mesh = batch.Mesh, Material = batch.Material, Matrices = shadows.ToArray(), Shadows = ShadowCastingMode.ShadowsOnly, ReceiveShadows = batch.ReceiveShadows });
                if (alone.Count > 0) kept.Add(new InstanceBatch { Mesh = batch.Mesh, Material = probeGrass, Matrices = alone.ToArray(), Shadows = ShadowCastingMode.Off, ReceiveShadows = false });
            }

            // _batches is replaced only after every batch has been sorted, because it is being
            // read in the loop above.
            _batches.Clear();
            _batches.AddRange(kept);
        }


        /// <summary>
        /// What a hidden caster could shadow: the surfaces seen through the opening, visible
        /// renderers that receive shadows, and visible grass cells.
        /// </summary>
        private ShadowReceivers Receivers(PortalApertureVisibility visibility, List<VisibilityItem> items,
            Dictionary<Vector3Int, (Bounds bounds, bool visible)> cells)
        {
            // Receivers grow into one box, All, that covers everything included.
            var receivers = new ShadowReceivers();
            if (visibility.SurfaceBounds(out PortalApertureVisibility.Vec low, out PortalApertureVisibility.Vec high))
            {
                // The seen surfaces come back in the opening's frame and are turned into a world
                // box padded by 0.5 m.
                receivers.Include(WorldBounds(low, high, 0.5f));
            }

            foreach (VisibilityItem item in items)
            {
                // Blockers are left out, since the seen surfaces already cover them, as are
                // renderers that ignore shadows.
                if (item.Visible && !item.Blocker && item.Renderer.receiveShadows)
                {
                    receivers.Include(item.Bounds);
                }
            }

            foreach ((Bounds bounds, bool visible) in cells.Values)
            {
                if (visible)
                {
                    receivers.Include(bounds);
                }
            }

            return receivers;
        }

        private Bounds WorldBounds(PortalApertureVisibility.Vec low, PortalApertureVisibility.Vec high, float pad)
        {
            // Starting from the low corner with zero size and taking the other seven corners gives
            // the world box that holds the rotated local box.
            var bounds = new Bounds(Position + Rotation * Vec(low), Vector3.zero);
            for (int corner = 1; corner < 8; corner++)
            {
                bounds.Encapsulate(Position + Rotation * new Vector3(
                    (corner & 1) == 0 ? low.X : high.X,
                    (corner & 2) == 0 ? low.Y : high.Y,
                    (corner & 4) == 0 ? low.Z : high.Z));
            }

            // Expand grows the size, so 2*pad adds pad on every side.
            bounds.Expand(2f * pad);
            return bounds;
        }

        /// <summary>
        /// Whether a caster can put a shadow on the receivers. A point or spot light counts when
        /// its range reaches both the receivers and the caster; a directional one when the caster
        /// lies between the receivers and one of the directions its light may come from.
        /// </summary>
        private Func<Bounds, bool> ShadowTest(ShadowReceivers receivers)
        {
            // With nothing to shadow, no hidden object is kept for shadows.
            if (!receivers.Any)
            {
                return caster => false;
            }

            var lights = new List<Light>();
            bool directional = false;
            foreach (Light light in _root.GetComponentsInChildren<Light>(true))
            {
                // Lights that cast no shadows cannot make a hidden object matter.
                if (light.shadows == LightShadows.None)
                {
                    continue;
                }

                // One shadowed directional light is enough to switch on the sun test; its range is
                // ignored.
                if (light.type == LightType.Directional)
                {
                    directional = true;
                }
                else if (light.range > 0 && receivers.All.SqrDistance(light.transform.position) <= light.range * light.range)
                {
                    lights.Add(light);
                }
            }

            // The sun directions are built on the first caller that needs them and reused by every
            // later call of this closure.
            List<Vector3> path = null;
            float gap = 0f;
            return caster =>
            {
                foreach (Light light in lights)
                {
                    // A caster within range of a light that also reaches the receivers may shadow
                    // them.
                    if (caster.SqrDistance(light.transform.position) <= light.range * light.range)
                    {
                        return true;
                    }
                }

                if (!directional)
                {
                    return false;
                }

                if (path == null)
                {
                    path = DirectionalPath(out gap);
                }

                return Sweeps(caster, receivers.All, path, gap);
            };
        }

        /// <summary>
        /// Whether a ray from the caster along any sampled direction meets the receivers' box,
        /// grown by the caster's size and by how far apart neighbouring directions drift at that distance.
        /// </summary>
        private static bool Sweeps(Bounds caster, Bounds receivers, List<Vector3> path, float gap)
        {
            // The box grows with distance to cover the spread between sampled directions: with a
            // gap of 1.875 degrees and 100 m between centres, each side grows by about 0.1 + 3.27
            // m, on top of the caster's size.
            float reach = 0.1f + Mathf.Tan(gap) * Vector3.Distance(caster.center, receivers.center);
            var swept = new Bounds(receivers.center, receivers.size + caster.size + Vector3.one * (2f * reach));
            foreach (Vector3 direction in path)
            {
                if (RayHits(caster.center, direction, swept))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Whether a ray from the origin along the direction meets the box.</summary>
        private static bool RayHits(Vector3 origin, Vector3 direction, Bounds box)
        {
            // Slab test: the ray's valid stretch starts at the origin and is narrowed by each
            // axis; if it ever becomes empty the ray misses.
            float start = 0f;
            float end = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float d = origin[axis];
                float v = direction[axis];
                float low = box.min[axis];
                float high = box.max[axis];
                // A ray parallel to an axis hits only if its origin already lies within that
                // axis's range.
                if (Mathf.Abs(v) < 1e-7f)
                {
                    if (d < low || d > high)
                    {
                        return false;
                    }
                    continue;
                }

                // The parameters where the ray crosses the two planes of this axis; for a negative
                // direction they come out reversed, hence the swap.
                float entry = (low - d) / v;
                float exit = (high - d) / v;
                if (entry > exit)
                {
                    (entry, exit) = (exit, entry);
                }

                // E.g. origin 0, direction 1 and box 2 to 5 narrows the stretch to 2..5; a box
                // behind the origin gives an exit below 0 and a miss.
                start = Mathf.Max(start, entry);
                end = Mathf.Min(end, exit);
                if (start > end)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The directions sunlight may come from: each environment's sun angle turned through
        /// its day, or without environments a spread over the sky, plus the snapshot's own
        /// shadowed directional lights. The gap is half the angle between neighbouring directions.
        /// </summary>
        private List<Vector3> DirectionalPath(out float gap)
        {
            var directions = new List<Vector3>();
            // The set keeps one entry per distinct sun angle.
            var seen = new HashSet<float>();

            if (EnvMan.instance != null && EnvMan.instance.m_environments != null)
            {
                foreach (EnvSetup environment in EnvMan.instance.m_environments)
                {
                    if (environment != null) seen.Add(environment.m_sunAngle);
                }
            }
            // Probe sun angles are used only when there is no environment manager.
            if (EnvMan.instance == null && ProbeSunAngles != null)
            {
                foreach (float angle in ProbeSunAngles) seen.Add(angle);
            }

            if (seen.Count > 0)
            {
                // Fewer angles get more columns: one angle gives 96 columns 3.75 degrees apart,
                // three give 48 columns 7.5 degrees apart and a gap of 3.75/2 degrees.
                int columns = Mathf.Max(48, 96 / seen.Count);
                float step = 360f / columns;
                gap = step * 0.5f * Mathf.Deg2Rad;
                foreach (float angle in seen)
                {
                    for (int column = 0; column < columns; column++)
                    {
                        // The tilt sets the plane the sun turns in for this angle, and the spin
                        // steps around that plane.
                        Quaternion beamTilt = Quaternion.Euler(-90f + angle, 0f, 0f)
                                              * Quaternion.Euler(0f, -90f, 0f);
                        Quaternion beamSpin = Quaternion.Euler(-90f + step * column, 0f, 0f);
                        directions.Add(beamTilt * beamSpin * Vector3.forward);
                        // Each column also adds the opposite direction, covering both halves of
                        // the turn.
                        directions.Add(beamTilt * beamSpin * Quaternion.Euler(180f, 0f, 0f) * Vector3.forward);
                    }
                }
            }
            else
            {
                // Without environments a fixed 15 degree gap is used, matching the spacing of the
                // rings.
                gap = 15f * Mathf.Deg2Rad;
                // Rings of directions every 15 degrees of height, and straight down.
                for (float angle = 5f; angle < 90f; angle += 15f)
                {
                    // Rings at 5, 20, 35, 50, 65 and 80 degrees hold fewer columns as they get
                    // steeper, scaled by the cosine and by WeatherRoofExtent, with at least one.
                    int columns = Mathf.Max(1, Mathf.RoundToInt(WeatherRoofExtent * Mathf.Cos(angle * Mathf.Deg2Rad)));
                    for (int column = 0; column < columns; column++)
                    {
                        directions.Add(Quaternion.Euler(angle, 360f * column / columns, 0f) * Vector3.forward);
                    }
                }
                directions.Add(Vector3.down);
            }

            // The snapshot's own shadowed directional lights as well.
            foreach (Light light in _root.GetComponentsInChildren<Light>(true))
            {
                // These are added in both cases, since the snapshot's own lights may point
                // elsewhere.
                if (light.type == LightType.Directional && light.shadows != LightShadows.None)
                {
                    directions.Add(light.transform.forward);
                }
            }

            // Only directions that do not point upward past the gap, without near duplicates.
            float below = Mathf.Sin(gap);
            var reduced = new List<Vector3>();
            foreach (Vector3 direction in directions)
            {
                // Directions rising more than the gap are dropped; light travelling upward does
                // not shadow the receivers.
                if (direction.y > below)
                {
                    continue;
                }

                bool duplicate = false;
                foreach (Vector3 kept in reduced)
                {
                    // Directions within about 0.57 degrees of one already kept are dropped, since
                    // a cosine above 0.99995 means an angle under 0.01 radians.
                    if (Vector3.Dot(direction, kept) > 0.99995f)
                    {
                        duplicate = true;
                        break;
                    }
                }

                if (!duplicate)
                {
                    reduced.Add(direction);
                }
            }

            return reduced;
        }
    }
}
