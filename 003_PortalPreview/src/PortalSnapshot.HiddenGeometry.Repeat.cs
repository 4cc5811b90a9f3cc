/*
 * Decides which renderers and grass instances in the snapshot can be seen through the portal
 * opening, and removes the rest or demotes them to shadow-only casters. SkipHiddenGeometry gathers
 * mesh renderers into VisibilityItems and renders distance cube faces from sample points across
 * the opening, drawing only blocker geometry built by BuildBlockerDraws. It feeds those faces to
 * PortalApertureVisibility, then tests each item and each four-metre grass cell as a padded box in
 * the portal's local frame. The visible parts become shadow receivers, and ShadowTest decides,
 * through local light ranges or directional rays, whether an unseen caster can still shade them.
 * The pass must run before the scene is prepared, and it rewrites _batches and the scene's
 * renderers in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalPreview;

internal sealed partial class PortalSnapshot
{
    /// <summary>
    /// With probeMark set, unseen renderers are reported through it and counted but left untouched.
    /// With probeGrass set, unseen grass instances move into a batch using that material instead of
    /// being dropped. Any mode other than On returns at once with nothing changed.
    /// </summary>
    internal void SkipHiddenGeometry(HiddenGeometryMode mode, Action<MeshRenderer, bool> probeMark = null, Material probeGrass = null)
    {
        if (mode != HiddenGeometryMode.On)
        {
            return;
        }

        // Order rule: once _preparedForRender is set this pass may no longer run, so it must be
        // called first.
        if (_preparedForRender)
        {
            throw new InvalidOperationException("Hidden geometry is decided before the scene is prepared.");
        }

        // Without the portal shaders no distance faces can be rendered, so the pass is skipped
        // without an error.
        if (!PortalShaders.Available)
        {
            return;
        }

        var start = Stopwatch.GetTimestamp();
        var items = new List<VisibilityItem>();
        foreach (var renderer in _root.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Decided filters the renderers and supplies the mesh, the materials and whether the
            // renderer blocks sight. A renderer it rejects is never tested, so it stays in the
            // scene as it is.
            if (!Decided(renderer, out var mesh, out var materials, out var blocker))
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
                PerMaterial = new MaterialPropertyBlock[materials.Length]
            };
            // World-space box from the mesh bounds and the world matrix. A renderer whose box has
            // a NaN or infinite value is skipped, and therefore kept, because the box tests could
            // not place it.
            item.Bounds = TransformBounds(mesh.bounds, item.Matrix);
            if (!Finite(item.Bounds.center) || !Finite(item.Bounds.extents))
            {
                continue;
            }

            // The global block and one block per material slot are copied now, so
            // BuildBlockerDraws can redraw each blocker with its own per-object values.
            renderer.GetPropertyBlock(item.Global);
            for (var material = 0; material < materials.Length; material++)
            {
                item.PerMaterial[material] = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(item.PerMaterial[material], material);
            }

            items.Add(item);
        }

        // Nothing to decide: there are neither renderers nor grass batches.
        if (items.Count == 0 && _batches.Count == 0)
        {
            return;
        }

        if (ProbeDump != null)
        {
            // ShaderCounts only feeds probe output, so it is worked out only when a dump path is
            // set.
            VisibilityShaders = ShaderCounts(items);
        }

        var size = VisibilityFaceSize;
        var visibility = new PortalApertureVisibility(size);
        string timings;
        using (var render = new DistanceCamera(this, size))
        {
            var drawStart = Stopwatch.GetTimestamp();
            // Visibility is not known yet, so every blocker is drawn (visibleOnly false).
            // BuildBlockerDraws turns instancing on for the materials it records in Instanced, and
            // Restore is paired with it in finally so it runs even when a render throws.
            var blockerDraws = BuildBlockerDraws(items, false);
            try
            {
                // Sample points lie across the opening in portal-local units, built from the
                // portal shape, a 0.1 step value and VisibilityGrid.
                foreach (var point in PortalApertureVisibility.Points(
                             Shape.Width, Shape.Height, Shape.CenterHeight, Shape.FrontPlane,
                             Shape.BackPlane, Vec(Shape.Center), 0.1f, VisibilityGrid))
                {
                    // Each local origin is moved into world space through the portal's Position
                    // and Rotation.
                    var at = Position + Rotation * Vec(point.Origin);
                    var directions = new List<DistanceView>();
                    for (var face = 0; face < 6; face++)
                    {
                        // Six 90° cube faces with a 0.01 near plane and FarDistance as the far
                        // plane. A face that NeedsFace rejects for the point's side is null and is
                        // not rendered, and DumpDistances paints it as open sky.
                        directions.Add(PortalApertureVisibility.NeedsFace(point.Side, face)
                            ? new DistanceView(at, Rotation * Quaternion.LookRotation(Vec(PortalApertureVisibility.FaceForward[face]), Vec(PortalApertureVisibility.FaceUp[face])), 90f, 0.01f, FarDistance)
                            : null);
                    }

                    var distances = render.Render(directions, blockerDraws);
                    // Side-0 points all write to ProbeDump itself, each one overwriting the
                    // previous image.
                    if (ProbeDump != null && point.Side == 0)
                    {
                        DumpDistances(distances, size);
                    }

                    // Side points near the bottom (Y below 0.1) get their own file. For
                    // "out/probe.png", side 1 and X 0.25 this gives "out/probe-side1-x0.25.png".
                    // The path is restored in finally because DumpDistances reads the shared
                    // ProbeDump.
                    if (ProbeDump != null && point.Side != 0 && point.Origin.Y < 0.1f)
                    {
                        var savedDump = ProbeDump;
                        ProbeDump = Path.ChangeExtension(savedDump, null) +
                                    FormattableString.Invariant($"-side{point.Side}-x{point.Origin.X:F2}.png");
                        try
                        {
                            DumpDistances(distances, size);
                        }
                        finally
                        {
                            ProbeDump = savedDump;
                        }
                    }

                    // Time spent in visibility.Add is counted into the camera's SetupTicks, so it
                    // appears in render.Timings.
                    var mark = Stopwatch.GetTimestamp();
                    visibility.Add(point, distances);
                    render.SetupTicks += Stopwatch.GetTimestamp() - mark;
                }
            }
            finally
            {
                blockerDraws.Restore();
            }

            VisibilityRenderMs = Milliseconds(drawStart);
            timings = render.Timings;

            var classify = Stopwatch.GetTimestamp();
            foreach (var item in items)
            {
                // Blockers are padded by 0.05 and other items by 0.5 on each side. The larger box
                // makes a non-blocker count as seen more readily.
                item.Visible = visibility.Visible(LocalBox(item.Bounds, item.Blocker ? 0.05f : 0.5f));
            }
            VisibilityTested = items.Count;
            timings += $"; objects {Milliseconds(classify):F0}";

            classify = Stopwatch.GetTimestamp();
            var cells = GrassCells(visibility);
            timings += $", grass cells {cells.Count} {Milliseconds(classify):F0}";

            classify = Stopwatch.GetTimestamp();
            // The union of what the opening sees. It sets the shadow reach below and is the target
            // that unseen casters are tested against.
            var receivers = Receivers(visibility, items, cells);
            if (receivers.Any)
            {
                // Reach is the distance from Position to the farthest of the receiver box's eight
                // corners, and never less than 1. Bits 0, 1 and 2 of k pick min or max on x, y and
                // z. For a box from (-10,0,-10) to (10,5,30) around the origin, the farthest
                // corner gives about 32 m.
                float reach = 1f;
                for (var k = 0; k < 8; k++)
                {
                    reach = Mathf.Max(reach, Vector3.Distance(Position, new Vector3(
                        (k & 1) == 0 ? receivers.All.min.x : receivers.All.max.x,
                        (k & 2) == 0 ? receivers.All.min.y : receivers.All.max.y,
                        (k & 4) == 0 ? receivers.All.min.z : receivers.All.max.z)));
                }

                _visibleReach = reach;
            }
            else
            {
                _visibleReach = 1f;
            }

            var castsOnSeen = ShadowTest(receivers);
            // Only unseen items are changed. A renderer with shadow casting Off never counts as
            // casting.
            foreach (var item in items)
            {
                if (item.Visible)
                {
                    continue;
                }

                var casting = item.Renderer.shadowCastingMode;
                var casts = casting != ShadowCastingMode.Off && castsOnSeen(item.Bounds);
                // Probe mode counts the outcome but leaves the renderer as it is.
                if (probeMark != null)
                {
                    probeMark(item.Renderer, casts);
                    if (casts) { HiddenShadowOnly++; } else { HiddenRemoved++; }
                }
                else if (casts)
                {
                    // A TwoSided caster keeps its mode and stays fully drawn. Any other caster
                    // becomes ShadowsOnly, so it still casts but is no longer drawn.
                    if (casting != ShadowCastingMode.TwoSided)
                    {
                        item.Renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                    }

                    HiddenShadowOnly++;
                }
                else
                {
                    // Destroying the GameObject also removes its children and any components on
                    // it.
                    UnityEngine.Object.DestroyImmediate(item.Renderer.gameObject);
                    HiddenRemoved++;
                }
            }

            // Grass is decided after the renderers, using the same shadow test.
            ApplyGrassCells(cells, castsOnSeen, probeGrass);
            timings += $", shadows and removal {Milliseconds(classify):F0} ms";
        }

        VisibilityTimings = timings;
        VisibilityMs = Milliseconds(start);
        PortalPreviewPlugin.Diag($"[portal preview] Hidden from the opening: {HiddenRemoved} of {items.Count} renderers left out, " +
            $"{HiddenShadowOnly} kept for shadows; {HiddenInstancesRemoved} grass instances left out, " +
            $"{HiddenInstancesShadowOnly} for shadows; shadows reach {_visibleReach:F0} m " +
            $"({visibility.SampleCount} points, {VisibilityMs:F0} ms: {timings}).");
    }

    /// <summary>
    /// Stopwatch ticks since a start stamp, in milliseconds. With a Frequency of 10,000,000,
    /// 25,000,000 ticks give 2500 ms.
    /// </summary>
    private static double Milliseconds(long since) => (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency;
    /// <summary>
    /// One NaN or infinite component makes the sum NaN or infinite. Huge finite components whose
    /// sum overflows also count as not finite.
    /// </summary>
    private static bool Finite(Vector3 v) => !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z);

    /// <summary>
    /// Puts a world AABB into the portal frame. The centre is taken relative to Position and
    /// rotated by the inverse rotation. The box axes are the world axes seen from the portal, so
    /// the box keeps the world-aligned shape, and each extent grows by pad.
    /// </summary>
    private PortalApertureVisibility.Box LocalBox(Bounds bounds, float pad)
    {
        var inverse = Quaternion.Inverse(Rotation);
        var center = inverse * (bounds.center - Position);
        var ex = inverse * Vector3.right;
        var ey = inverse * Vector3.up;
        var ez = inverse * Vector3.forward;
        var extents = bounds.extents + Vector3.one * pad;
        return new PortalApertureVisibility.Box(Vec(center), Vec(ex), Vec(ey), Vec(ez), extents.x, extents.y, extents.z);
    }

    /// <summary>
    /// Converts between Unity vectors and the visibility code's own vector type.
    /// </summary>
    private static PortalApertureVisibility.Vec Vec(Vector3 v) => new PortalApertureVisibility.Vec(v.x, v.y, v.z);
    private static Vector3 Vec(PortalApertureVisibility.Vec v) => new Vector3(v.X, v.Y, v.Z);

    /// <summary>
    /// Counts material slots by shader name and render queue. Labels get a "blocks " prefix when
    /// Blocks says so, and a null material or shader counts as "none". The result is the twelve
    /// most frequent labels, highest count first.
    /// </summary>
    private static string ShaderCounts(List<VisibilityItem> items)
    {
        var counts = new Dictionary<string, int>();
        foreach (var item in items)
        {
            foreach (var material in item.Materials)
            {
                var label = (Blocks(material) ? "blocks " : "") + (material != null && material.shader != null
                    ? material.shader.name + "@" + material.renderQueue : "none");
                counts[label] = counts.TryGetValue(label, out var prior) ? prior + 1 : 1;
            }
        }

        var ranked = new List<KeyValuePair<string, int>>(counts);
        ranked.Sort((a, b) => b.Value.CompareTo(a.Value));
        return string.Join(", ", ranked.GetRange(0, Math.Min(12, ranked.Count)).ConvertAll(pair => $"{pair.Key} x{pair.Value}"));
    }

    /// <summary>
    /// Lays the six faces side by side in an image n*6 wide and n tall. Grey is 255 minus 40 times
    /// log2(1+metres), clamped to 20–255: 0 m gives 255, 1 m gives 215, 7 m gives 135, and 63 m
    /// gives 15, which clamps to 20.
    /// </summary>
    private static void DumpDistances(float[][] faces, int n)
    {
        var image = new Texture2D(n * 6, n, TextureFormat.RGBA32, false);
        try
        {
            var pixels = new Color32[n * n * 6];
            for (var face = 0; face < 6; face++)
            {
                for (var row = 0; row < n; row++)
                {
                    for (var column = 0; column < n; column++)
                    {
                        var metres = faces[face] != null ? faces[face][row * n + column] : 60000f;
                        var grey = (byte)Mathf.Clamp(255f - 40f * Mathf.Log(1f + metres, 2f), 20f, 255f);
                        // open sky (no blocker) stays one composite colour, readable against the greys
                        pixels[row * n * 6 + face * n + column] = metres >= 60000f ? new Color32(40, 60, 160, 255) : new Color32(grey, grey, grey, 255);
                    }
                }
            }

            image.SetPixels32(pixels);
            image.Apply();
            File.WriteAllBytes(ProbeDump, image.EncodeToPNG());
        }
        finally
        {
            // The texture is destroyed in finally, so it is released even when encoding or writing
            // the file fails.
            UnityEngine.Object.Destroy(image);
        }
    }

    /// <summary>
    /// Builds draw lists from blocker items only, and with visibleOnly set, only from visible ones.
    /// Each submesh whose material Blocks is drawn. Submeshes that carry a property block are drawn
    /// one at a time; the rest are grouped by mesh, material and submesh for instanced drawing.
    /// </summary>
    private static BlockerDraws BuildBlockerDraws(List<VisibilityItem> items, bool visibleOnly)
    {
        var draws = new BlockerDraws();
        var dynamic = new Dictionary<DrawBatchKey, (List<Matrix4x4>, List<Bounds>)>();
        foreach (var item in items)
        {
            if (!item.Blocker || (visibleOnly && !item.Visible)) { continue; }
            for (var submesh = 0; submesh < item.Mesh.subMeshCount; submesh++)
            {
                // Indices beyond the material list repeat the last material, exactly as a renderer draws.
                var slot = Math.Min(submesh, item.Materials.Length - 1);
                var material = item.Materials[slot];
                if (!Blocks(material)) { continue; }
                var block = item.PerMaterial[slot];
                // The per-slot block is used first, and the renderer-wide block only when the
                // slot's block is empty.
                if (block.isEmpty && !item.Global.isEmpty) { block = item.Global; }

                if (!block.isEmpty)
                {
                    // Baked colour, tint and offsets: per-object, but one call each.
                    draws.Singles.Add((item.Mesh, submesh, material, block, item.Matrix, item.Bounds));
                }
                else
                {
                    // Items that share mesh, material and submesh fall into one instanced group,
                    // with their matrices and bounds kept at matching indices.
                    var key = new DrawBatchKey { Mesh = item.Mesh, Material = material, Submesh = submesh };
                    if (!dynamic.TryGetValue(key, out var list))
                    {
                        dynamic.Add(key, list = (new List<Matrix4x4>(), new List<Bounds>()));
                    }
                    list.Item1.Add(item.Matrix);
                    list.Item2.Add(item.Bounds);
                }
            }
        }

        foreach (var entry in dynamic)
        {
            // DrawMeshInstanced needs instancing on the material. Each material switched on here
            // is listed in Instanced.
            if (!entry.Key.Material.enableInstancing)
            {
                entry.Key.Material.enableInstancing = true;
                draws.Instanced.Add(entry.Key.Material);
            }

            draws.Groups.Add((entry.Key.Mesh, entry.Key.Submesh, entry.Key.Material,
                entry.Value.Item1.ToArray(), entry.Value.Item2.ToArray()));
        }

        return draws;
    }

    // Per-linked-camera mask draw: batches are culled against this camera before buffering, since a shared mask
    // never sees the per-face frustra it draws into; RenderParams carries camera and layer.
    private void SubmitBlockers(Camera camera, BlockerDraws draws)
    {
        // The frustum planes are written into the shared draws.Frustum array, overwriting the
        // previous camera's planes.
        GeometryUtility.CalculateFrustumPlanes(camera, draws.Frustum);
        foreach (var group in draws.Groups)
        {
            var count = 0;
            for (var i = 0; i < group.matrices.Length; i++)
            {
                // Each instance is culled by its own bounds. Survivors fill draws.Buffer, which is
                // sent once full and then reused, so with a buffer of N matrices, 2N+5 visible
                // instances go out as N, N and 5.
                if (!GeometryUtility.TestPlanesAABB(draws.Frustum, group.bounds[i])) { continue; }
                draws.Buffer[count++] = group.matrices[i];
                if (count < draws.Buffer.Length) { continue; }
                Graphics.DrawMeshInstanced(group.mesh, group.submesh, group.material, draws.Buffer, count, null,
                    ShadowCastingMode.Off, false, _layer, camera, LightProbeUsage.Off);
                count = 0;
            }

            if (count > 0)
            {
                Graphics.DrawMeshInstanced(group.mesh, group.submesh, group.material, draws.Buffer, count, null,
                    ShadowCastingMode.Off, false, _layer, camera, LightProbeUsage.Off);
            }
        }

        // Singles keep their own property block, so each is culled and drawn one at a time with
        // RenderMesh.
        foreach (var single in draws.Singles)
        {
            if (!GeometryUtility.TestPlanesAABB(draws.Frustum, single.bounds)) { continue; }
            var baked = new RenderParams(single.material) {
                layer = _layer, camera = camera, matProps = single.block, shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false, lightProbeUsage = LightProbeUsage.Off,
                reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off, worldBounds = single.bounds };
            Graphics.RenderMesh(ref baked, single.mesh, single.submesh, single.matrix);
        }
    }

    // Grass instances grouped into four-metre cells, each with its merged bounds and whether the opening sees it.
    private Dictionary<Vector3Int, ValueTuple<Bounds, bool>> GrassCells(PortalApertureVisibility visibility)
    {
        // Cells are keyed by instance position, not by bounds, so a cell's merged bounds can reach
        // past its four-metre square. An instance with non-finite bounds adds to no cell.
        var loose = new Dictionary<Vector3Int, Bounds>();
        foreach (var batch in _batches)
        {
            if (batch.Mesh == null) { continue; }
            foreach (var matrix in batch.Matrices)
            {
                var bounds = TransformBounds(batch.Mesh.bounds, matrix);
                if (!Finite(bounds.center) || !Finite(bounds.extents)) { continue; }
                var key = GrassKey(matrix);
                // Bounds is a struct, so the widened copy has to be stored back.
                if (loose.TryGetValue(key, out var cell)) { cell.Encapsulate(bounds); loose[key] = cell; }
                else { loose.Add(key, bounds); }
            }
        }

        var cells = new Dictionary<Vector3Int, ValueTuple<Bounds, bool>>(loose.Count);
        foreach (var cell in loose)
        {
            // Cells are tested with a 1 m pad on each side.
            cells.Add(cell.Key, (cell.Value, visibility.Visible(LocalBox(cell.Value, 1f))));
        }

        return cells;
    }

    /// <summary>
    /// Cell index from the matrix translation (column 3), floored per axis after dividing by 4. The
    /// position (-0.5, 3.9, 8) gives (-1, 0, 2).
    /// </summary>
    private static Vector3Int GrassKey(Matrix4x4 matrix)
    {
        Vector3 position = matrix.GetColumn(3);
        return new Vector3Int(Mathf.FloorToInt(position.x / 4f), Mathf.FloorToInt(position.y / 4f), Mathf.FloorToInt(position.z / 4f));
    }

    // Rewrites the batches: instances in unseen cells are left out, kept for their shadows, or moved to the probe material.
    private void ApplyGrassCells(Dictionary<Vector3Int, ValueTuple<Bounds, bool>> cells, Func<Bounds, bool> castsOnSeen, Material probeGrass)
    {
        // With no cells every batch stays as it is.
        if (cells.Count == 0) { return; }
        var list = new List<InstanceBatch>();
        var seen = new List<Matrix4x4>();
        var shadows = new List<Matrix4x4>();
        var removed = new List<Matrix4x4>();
        foreach (var batch in _batches)
        {
            // A batch without a mesh is carried over untouched.
            if (batch.Mesh == null) { list.Add(batch); continue; }
            seen.Clear(); shadows.Clear(); removed.Clear();
            foreach (var matrix in batch.Matrices)
            {
                // An instance whose cell is missing (its bounds were not finite) or seen is kept
                // as is.
                if (!cells.TryGetValue(GrassKey(matrix), out var cell) || cell.Item2) { seen.Add(matrix); continue; }
                // In probe mode every unseen instance moves to the probe batch and is counted as
                // removed, whatever its shadows.
                if (probeGrass != null) { removed.Add(matrix); ++HiddenInstancesRemoved; continue; }
                // Dropped when the batch casts no shadows or none reach the receivers. A TwoSided
                // batch keeps casters fully drawn, and other casting batches split them into a
                // shadow-only batch.
                if (batch.Shadows == ShadowCastingMode.Off || !castsOnSeen(TransformBounds(batch.Mesh.bounds, matrix)))
                {
                    ++HiddenInstancesRemoved;
                }
                else if (batch.Shadows == ShadowCastingMode.TwoSided) { seen.Add(matrix); }
                else { shadows.Add(matrix); }
            }

            HiddenInstancesShadowOnly += shadows.Count;
            // A batch whose instances are all kept stays the same object. Otherwise it is split
            // into up to three batches: seen, shadow-only, and probe.
            if (seen.Count == batch.Matrices.Length) { list.Add(batch); continue; }
            if (seen.Count > 0) { list.Add(new InstanceBatch { Mesh = batch.Mesh, Material = batch.Material, Matrices = seen.ToArray(), Shadows = batch.Shadows, ReceiveShadows = batch.ReceiveShadows }); }
            if (shadows.Count > 0) { list.Add(new InstanceBatch { Mesh = batch.Mesh, Material = batch.Material, Matrices = shadows.ToArray(), Shadows = ShadowCastingMode.ShadowsOnly, ReceiveShadows = batch.ReceiveShadows }); }
            if (removed.Count > 0) { list.Add(new InstanceBatch { Mesh = batch.Mesh, Material = probeGrass, Matrices = removed.ToArray(), Shadows = ShadowCastingMode.Off, ReceiveShadows = false }); }
        }

        // _batches is replaced in place with the rewritten list.
        _batches.Clear();
        _batches.AddRange(list);
    }

    private ShadowReceivers Receivers(PortalApertureVisibility visibility, List<VisibilityItem> items,
        Dictionary<Vector3Int, ValueTuple<Bounds, bool>> cells)
    {
        // Receivers combine the seen surfaces the visibility pass reports (padded 0.5), visible
        // non-blocking renderers that receive shadows, and visible grass cells.
        var surfaces = new ShadowReceivers();
        if (visibility.SurfaceBounds(out var low, out var high))
        {
            surfaces.Include(WorldBounds(low, high, 0.5f));
        }

        foreach (var item in items)
        {
            if (item.Visible && !item.Blocker && item.Renderer.receiveShadows)
            {
                surfaces.Include(item.Bounds);
            }
        }

        foreach (var cell in cells.Values)
        {
            if (cell.Item2)
            {
                surfaces.Include(cell.Item1);
            }
        }

        return surfaces;
    }

    private Bounds WorldBounds(PortalApertureVisibility.Vec low, PortalApertureVisibility.Vec high, float pad)
    {
        // The box starts at the first corner with zero size. The other seven corners of the local
        // box are moved to world space and enclosed, so a rotated portal gives a wider world AABB.
        var bounds = new Bounds(Position + Rotation * Vec(low), Vector3.zero);
        for (var corner = 1; corner < 8; corner++)
        {
            bounds.Encapsulate(Position + Rotation * new Vector3(
                (corner & 1) == 0 ? low.X : high.X, (corner & 2) == 0 ? low.Y : high.Y, (corner & 4) == 0 ? low.Z : high.Z));
        }

        // Expand grows the total size, so 2*pad adds pad on each side.
        bounds.Expand(2f * pad);
        return bounds;
    }

    // An unseen caster keeps its shadow when a shadowed local light's range reaches it, or when a directional
    // ray from it can reach the seen receivers.
    private Func<Bounds, bool> ShadowTest(ShadowReceivers receivers)
    {
        // With no receivers there is nothing to shade, so every caster is treated as casting
        // nothing.
        if (!receivers.Any)
        {
            return caster => false;
        }

        var lights = new List<Light>();
        var directional = false;
        foreach (var light in _root.GetComponentsInChildren<Light>(true))
        {
            // Lights with shadows off are ignored. A local light is kept only when its range
            // reaches the receiver box, and any shadowed directional light turns the sweep test
            // on.
            if (light.shadows == LightShadows.None)
            {
                continue;
            }

            if (light.type == LightType.Directional)
            {
                directional = true;
            }
            else if (light.range > 0 && receivers.All.SqrDistance(light.transform.position) <= light.range * light.range)
            {
                lights.Add(light);
            }
        }

        // Built on first use: with no shadowed directional light the sky holds no live ray.
        List<Vector3> path = null;
        float gap = 0;
        return caster =>
        {
            foreach (var light in lights)
            {
                // A kept local light counts when its range sphere also touches the caster's box.
                if (caster.SqrDistance(light.transform.position) <= light.range * light.range)
                {
                    return true;
                }
            }

            if (!directional)
            {
                return false;
            }

            // Arguments are evaluated left to right, so on the first call DirectionalPath sets gap
            // before gap is read. Later calls reuse the stored path and gap.
            return Sweeps(caster, receivers.All, path ?? (path = DirectionalPath(out gap)), gap);
        };
    }

    // Light directions along every environment's sun arc, or fixed latitude rings when there are none, plus each
    // shadowed directional light; near duplicates are merged. Returns the angular gap alongside, since it depends on
    // the number of sun angles.
    private List<Vector3> DirectionalPath(out float gap)
    {
        // Sun angles come from the environments and are collected in a set, so an angle that
        // repeats exactly is used once.
        var paths = new List<Vector3>();
        var angles = new HashSet<float>();
        var instance = EnvMan.instance;
        if (instance != null && instance.m_environments != null)
        {
            foreach (var environment in instance.m_environments)
            {
                if (environment != null)
                {
                    angles.Add(environment.m_sunAngle);
                }
            }
        }

        // The probe's angles stand in only when there is no environment manager at all.
        if (instance == null && ProbeSunAngles != null)
        {
            foreach (var angle in ProbeSunAngles)
            {
                angles.Add(angle);
            }
        }

        if (angles.Count > 0)
        {
            // At least 48 segments per sun arc. One angle gives 96 segments, a 3.75° step and a
            // 1.875° gap; three angles give 96/3 = 32, raised to 48, so a 7.5° step and a 3.75°
            // gap.
            var segments = Mathf.Max(48, 96 / angles.Count);
            var step = 360f / segments;
            gap = step * 0.5f * Mathf.Deg2Rad;
            foreach (var sunAngle in angles)
            {
                for (var segment = 0; segment < segments; segment++)
                {
                    var rotation = Quaternion.Euler(-90 + sunAngle, 0, 0) * Quaternion.Euler(0, -90, 0) *
                        Quaternion.Euler(-90 + step * segment, 0, 0);
                    // Each segment adds a direction and its exact opposite, covering both halves
                    // of the arc.
                    paths.Add(rotation * Vector3.forward);
                    paths.Add(rotation * Quaternion.Euler(180, 0, 0) * Vector3.forward);
                }
            }
        }
        else
        {
            // With no sun angles there is a 15° gap and downward-pitched rings at 5°, 20°, 35°,
            // 50°, 65° and 80°. Each ring has round(WeatherRoofExtent × cos latitude) directions,
            // at least 1, and straight down is added at the end.
            gap = 15 * Mathf.Deg2Rad;
            for (var latitude = 5; latitude < 90; latitude += 15)
            {
                var count = Mathf.Max(1, Mathf.RoundToInt(WeatherRoofExtent * Mathf.Cos(latitude * Mathf.Deg2Rad)));
                for (var segment = 0; segment < count; segment++)
                {
                    paths.Add(Quaternion.Euler(latitude, 360f * segment / count, 0) * Vector3.forward);
                }
            }

            paths.Add(Vector3.down);
        }

        // Shadowed directional lights in the snapshot add their own direction.
        foreach (var light in _root.GetComponentsInChildren<Light>(true))
        {
            if (light.type == LightType.Directional && light.shadows != LightShadows.None)
            {
                paths.Add(light.transform.forward);
            }
        }

        // Rays climbing more than the gap above the horizon are left out.
        var overSkyline = Mathf.Sin(gap);
        var unique = new List<Vector3>();
        foreach (var direction in paths)
        {
            if (direction.y > overSkyline)
            {
                continue;
            }

            var duplicate = false;
            foreach (var kept in unique)
            {
                // A dot product above 0.99995 means the two directions lie within about 0.57° of
                // each other, so only the first one is kept.
                if (Vector3.Dot(direction, kept) > 0.99995f)
                {
                    duplicate = true;
                    break;
                }
            }

            if (!duplicate) { unique.Add(direction); }
        }

        return unique;
    }

    // The receiver box grows by the caster's size and by a slack that widens with distance, covering the gap
    // between sampled directions.
    private static bool Sweeps(Bounds caster, Bounds receivers, List<Vector3> path, float gap)
    {
        // A caster 100 m from the receivers with a 3.75° gap gets a slack of 0.1 + 0.0655 × 100 ≈
        // 6.65. The box then grows by the caster's size plus about 13.3 on every axis, and rays
        // start from the caster's centre.
        var slack = 0.1f + Mathf.Tan(gap) * Vector3.Distance(caster.center, receivers.center);
        var expanded = new Bounds(receivers.center, receivers.size + caster.size + Vector3.one * (2f * slack));
        foreach (var direction in path)
        {
            if (RayHits(caster.center, direction, expanded))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Slab test for a ray starting at origin (t from 0), with no far limit. An origin inside the
    /// box counts as a hit.
    /// </summary>
    private static bool RayHits(Vector3 origin, Vector3 direction, Bounds box)
    {
        var near = 0f;
        var far = float.PositiveInfinity;
        for (var axis = 0; axis < 3; axis++)
        {
            var value = origin[axis];
            var step = direction[axis];
            var lowFace = box.min[axis];
            var highFace = box.max[axis];
            // On an axis the ray barely moves along, it hits only if its origin already lies
            // between that axis's two faces.
            if (Mathf.Abs(step) < 0.0000001f)
            {
                if (value < lowFace || value > highFace)
                {
                    return false;
                }

                continue;
            }

            var t1 = (lowFace - value) / step;
            var t2 = (highFace - value) / step;
            if (t1 > t2)
            {
                (t1, t2) = (t2, t1);
            }

            // The ray's overlap with each slab is narrowed in turn, and an empty overlap means a
            // miss.
            near = Mathf.Max(near, t1);
            far = Mathf.Min(far, t2);
            if (near > far)
            {
                return false;
            }
        }

        return true;
    }
}
