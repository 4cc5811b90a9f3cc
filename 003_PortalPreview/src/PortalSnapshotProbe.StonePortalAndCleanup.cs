/*
 * Runs in-game probe scenarios for the portal preview and writes their results as text and PNG
 * files under a given directory. The stone portal is measured by rebuilding its prefab's frame on
 * layer 29 with BuildFrame, rendering a white silhouette through Save, and probing that image.
 * VerifyStonePortal reuses BuildFrame with the real materials to render views and round-trip an
 * archive. Other scenarios exercise archive cleanup, capture filtering, lost meshes and a listing
 * of structure prefabs, each checked through Require, and created objects go into the caller's
 * owned list. MeasureStonePortal overwrites stone-opening.txt while VerifyStonePortal appends to
 * it, so the measurement has to run first for both outputs to survive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PortalPreview
{
    // In-game verification of the portal preview. Captures are taken at fixed points so runs
    // can be compared, and each scenario writes the evidence it needs to files instead of
    // relying on someone watching the screen.
    internal static partial class PortalSnapshotProbe
    {
        // Measures the opening of the stone portal from a silhouette of its frame, and how deep
        // the rim around that opening reaches.
        private static void MeasureStonePortal(string directory, Shader colorShader,
            List<UnityEngine.Object> owned)
        {
            // Searches every loaded TeleportWorld, assets included, for the first one named
            // exactly portal_stone; a missing prefab leaves a one-line report rather than a
            // failure.
            TeleportWorld prefab = null;
            foreach (TeleportWorld candidate in
                    Resources.FindObjectsOfTypeAll<TeleportWorld>()) {
                if (candidate.name == "portal_stone") {
                    prefab = candidate;
                    break;
                }
            }
            List<string> lines = new List<string>();
            if (prefab == null) {
                File.WriteAllLines(Path.Combine(directory, "stone-opening.txt"),
                    new string[] { "portal_stone prefab not found" });
                return;
            }

            // The frame stands at a fixed point apart from the other scenarios' origins, and the
            // camera below renders only layer 29, the layer BuildFrame gives every part here.
            Vector3 origin = new Vector3(60f, 5100f, 0f);
            UnityEngine.GameObject frame = new UnityEngine.GameObject("Stone portal frame");
            owned.Add(frame);
            frame.transform.position = origin;
            UnityEngine.Material white = new UnityEngine.Material(colorShader) {
                color = UnityEngine.Color.white
            };
            owned.Add(white);
            // Every part gets the white material in all its slots, so the render is a pure
            // white-on-black mask; the returned matrices place each mesh relative to the prefab
            // root and feed the rim measurement below.
            List<ValueTuple<Mesh, Matrix4x4>> parts = BuildFrame(prefab, frame.transform,
                white, 29);
            // Logs each part's vertex count and readable flag, so a part that later fails in
            // ReadPositions can be matched to its entry.
            foreach (ValueTuple<Mesh, Matrix4x4> part in parts) {
                Mesh mesh = part.Item1;
                lines.Add(string.Format("part {0}: {1} vertices, readable {2}",
                    mesh.name, mesh.vertexCount, mesh.isReadable));
            }

            // The frame is drawn white on black, from behind, by an orthographic camera
            // that sees 8 units across 1000 pixels.
            RenderTexture target = new RenderTexture(1000, 1000, 24,
                RenderTextureFormat.ARGB32);
            target.Create();
            owned.Add(target);
            UnityEngine.GameObject cameraObject = new UnityEngine.GameObject(
                "Stone portal mask camera");
            owned.Add(cameraObject);
            Camera camera = cameraObject.AddComponent<Camera>();
            // Disabled so it draws only on the explicit Render call below, not every frame.
            camera.enabled = false;
            camera.targetTexture = target;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = UnityEngine.Color.black;
            camera.orthographic = true;
            // orthographicSize is half the view height: 4 gives 8 units vertically, and aspect 1
            // makes it 8 units wide as well, so one unit spans 125 pixels.
            camera.orthographicSize = 4f;
            camera.aspect = 1f;
            camera.cullingMask = 1 << 29;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 30f;
            // Placed 3 units up and 10 units in front, turned 180 degrees to look down negative z,
            // so its right points toward world negative x; the 0.1 to 30 clip range holds a frame
            // near z 0.
            camera.transform.SetPositionAndRotation(origin + new Vector3(0f, 3f, 10f),
                Quaternion.Euler(0f, 180f, 0f));
            camera.Render();
            // Save writes the PNG and returns the pixels bottom row first, which is the order
            // Solid indexes as row * 1000 + column.
            Color32[] silhouette = Save(target,
                Path.Combine(directory, "stone-aperture-mask.png"));

            // Maps a point in frame coordinates to a pixel and reports whether it is lit. Columns
            // run mirrored because the camera faces negative z: x = 1 gives column 500 - 125 =
            // 375. Rows count up from the bottom, centred on height 3: y = 4 gives row 625. Points
            // outside the image count as open, and a red value of at least 128 counts as frame.
            bool Solid(float x, float y)
            {
                int column = Mathf.RoundToInt(500f - x * 1000f / 8f);
                int row = Mathf.RoundToInt(500f + (y - 3f) * 1000f / 8f);
                if (column < 0 || row < 0 || column >= 1000 || row >= 1000) {
                    return false;
                }
                return silhouette[row * 1000 + column].r >= 128;
            }

            // Distance from a point along a direction to the frame or the ground.
            float Reach(float x, float y, float directionX, float directionY)
            {
                // Steps 0.005 units at a time starting 0.01 units out; the first step that lands
                // on frame, or at or below y = 0, returns its distance less that 0.01 start, so
                // precision is one step. Nothing met within 8 units, the whole view width, gives
                // NaN.
                for (float distance = 0.01f; distance < 8f; distance += 0.005f) {
                    float pointX = x + directionX * distance;
                    float pointY = y + directionY * distance;
                    if (pointY <= 0f || Solid(pointX, pointY)) {
                        return distance - 0.01f;
                    }
                }
                return float.NaN;
            }

            // Starts on the frame's axis at height 3, the middle of the camera's view, and
            // recentres up to three times by moving half the imbalance: with left 1.0 and right
            // 1.4 the centre moves 0.2 right, after which both reaches read 1.2.
            float centreX = 0f;
            float centreY = 3f;
            for (int pass = 0; pass < 3; pass++) {
                float left = Reach(centreX, centreY, -1f, 0f);
                float right = Reach(centreX, centreY, 1f, 0f);
                float down = Reach(centreX, centreY, 0f, -1f);
                float up = Reach(centreX, centreY, 0f, 1f);
                lines.Add(string.Format("pass {0}: from ({1:F3}, {2:F3}) left {3:F3} "
                    + "right {4:F3} down {5:F3} up {6:F3}",
                    pass, centreX, centreY, left, right, down, up));
                // Any direction that meets nothing turns the sum into NaN and stops the
                // refinement, keeping the last centre.
                if (float.IsNaN(left + right + down + up)) {
                    break;
                }
                centreX += (right - left) / 2f;
                centreY += (up - down) / 2f;
            }
            lines.Add(string.Format("centre x {0:F3}, height {1:F3}", centreX, centreY));

            // Casts 48 rays, one every 7.5 degrees counterclockwise from positive x, and keeps
            // each hit as an offset from the centre; the same offsets are written as Vector2
            // source lines with invariant culture, so the decimal separator is a dot.
            Vector2[] outline = new Vector2[48];
            List<string> contour = new List<string>();
            for (int index = 0; index < 48; index++) {
                float angle = index * Mathf.PI * 2f / 48f;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                float reach = Reach(centreX, centreY, cos, sin);
                // A ray that meets nothing leaves a NaN point here, and the rim loop below skips
                // directions whose radius is NaN.
                outline[index] = new Vector2(cos * reach, sin * reach);
                contour.Add(string.Format(CultureInfo.InvariantCulture,
                    "new Vector2({0:F4}f, {1:F4}f),", outline[index].x, outline[index].y));
            }
            // The extents give the opening's overall width and height in frame units, measured
            // around the refined centre.
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            foreach (Vector2 point in outline) {
                minX = Mathf.Min(minX, point.x);
                maxX = Mathf.Max(maxX, point.x);
                minY = Mathf.Min(minY, point.y);
                maxY = Mathf.Max(maxY, point.y);
            }
            lines.Add(string.Format("outline extents x {0:F3}..{1:F3}, y {2:F3}..{3:F3} "
                + "(width {4:F3}, height {5:F3})",
                minX, maxX, minY, maxY, maxX - minX, maxY - minY));

            // Depth of the rim in twelve sectors of 30 degrees, from the vertices lying
            // just outside the outline.
            float[] nearest = new float[12];
            // farthest starts at float.MinValue, which later marks a sector that no rim vertex
            // reached.
            float[] farthest = new float[12];
            for (int sector = 0; sector < 12; sector++) {
                nearest[sector] = float.MaxValue;
                farthest[sector] = float.MinValue;
            }
            foreach (ValueTuple<Mesh, Matrix4x4> part in parts) {
                Mesh mesh = part.Item1;
                // Each vertex goes through its part's prefab-relative matrix; the frame was built
                // at origin without rotation, so these x and y match the silhouette's coordinates.
                Matrix4x4 toFrame = part.Item2;
                Vector3[] positions;
                try {
                    positions = ReadPositions(mesh);
                } catch (Exception error) {
                    lines.Add(mesh.name + ": " + error.Message);
                    continue;
                }
                foreach (Vector3 position in positions) {
                    Vector3 point = toFrame.MultiplyPoint3x4(position);
                    Vector2 offset = new Vector2(point.x - centreX, point.y - centreY);
                    float angle = Mathf.Atan2(offset.y, offset.x);
                    // Atan2 gives -pi..pi; Repeat folds it into 0..2pi and the result is rounded
                    // to the nearest of the 48 ray directions, with % 48 turning a round-up to 48
                    // back into direction 0: 3 degrees gives 0.4 and direction 0, 100 degrees
                    // gives 13.3 and direction 13.
                    int direction = Mathf.RoundToInt(Mathf.Repeat(angle, Mathf.PI * 2f)
                        / (Mathf.PI * 2f) * 48f) % 48;
                    float radius = outline[direction].magnitude;
                    if (float.IsNaN(radius) || radius <= 0f) {
                        continue;
                    }
                    // Keeps only vertices from 95 to 120 percent of the outline radius in their
                    // direction: with radius 1.0, a vertex 1.1 from the centre counts, one at 0.9
                    // or 1.3 does not.
                    float ratio = offset.magnitude / radius;
                    if (ratio < 0.95f || ratio > 1.2f) {
                        continue;
                    }
                    // The sector uses the exact angle in 30 degree steps, not the rounded
                    // direction, so 95 degrees falls in sector 3; the clamp keeps the index within
                    // 0..11.
                    int sector = Mathf.Clamp(Mathf.FloorToInt(
                        Mathf.Repeat(angle * Mathf.Rad2Deg, 360f) / 30f), 0, 11);
                    // Each sector keeps the lowest and highest z of its rim vertices in prefab
                    // space.
                    nearest[sector] = Mathf.Min(nearest[sector], point.z);
                    farthest[sector] = Mathf.Max(farthest[sector], point.z);
                }
            }
            // front is the smallest of the sector maxima and back the largest of the sector
            // minima, so in every sector with vertices some vertex reaches z front or beyond and
            // some lies at z back or below.
            float front = float.MaxValue;
            float back = float.MinValue;
            for (int sector = 0; sector < 12; sector++) {
                if (farthest[sector] == float.MinValue) {
                    lines.Add(string.Format("  sector {0}-{1} deg: no rim vertices",
                        sector * 30, sector * 30 + 30));
                } else {
                    lines.Add(string.Format("  sector {0}-{1} deg: z {2:F3}..{3:F3}",
                        sector * 30, sector * 30 + 30, nearest[sector], farthest[sector]));
                    front = Mathf.Min(front, farthest[sector]);
                    back = Mathf.Max(back, nearest[sector]);
                }
            }
            lines.Add(string.Format("rim front edge everywhere at or beyond z {0:F3}; "
                + "back edge everywhere at or beyond z {1:F3}", front, back));
            lines.Add("contour:");
            lines.AddRange(contour);
            // Overwrites any earlier stone-opening.txt; VerifyStonePortal appends to the same file
            // afterwards.
            File.WriteAllLines(Path.Combine(directory, "stone-opening.txt"), lines);
            // The silhouette frame is hidden so it is not drawn in later renders; its objects
            // remain in owned.
            frame.SetActive(false);
        }

        // Rebuilds a portal prefab's frame under parent, leaving out what is shown once a
        // target is found. Each mesh comes back with its matrix relative to the prefab.
        private static List<ValueTuple<Mesh, Matrix4x4>> BuildFrame(TeleportWorld prefab,
            Transform parent, UnityEngine.Material only, int layer)
        {
            // The prefab root's worldToLocal times each renderer's localToWorld expresses the
            // renderer relative to the root, whatever the prefab's own placement.
            List<ValueTuple<Mesh, Matrix4x4>> parts = new List<ValueTuple<Mesh, Matrix4x4>>();
            Matrix4x4 toPrefab = prefab.transform.worldToLocalMatrix;
            foreach (MeshRenderer renderer in
                    prefab.GetComponentsInChildren<MeshRenderer>(true)) {
                // When m_target_found is null no renderer is skipped on this ground.
                if (prefab.m_target_found != null
                    && renderer.transform.IsChildOf(prefab.m_target_found.transform)) {
                    continue;
                }
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                // Renderers without a MeshFilter or shared mesh add no part.
                if (filter == null || filter.sharedMesh == null) {
                    continue;
                }
                Matrix4x4 matrix = toPrefab * renderer.transform.localToWorldMatrix;
                // The layer on each part lets a camera cull to just the rebuilt frame, as
                // MeasureStonePortal does with 29.
                UnityEngine.GameObject part = new UnityEngine.GameObject(renderer.name) {
                    layer = layer
                };
                // SetParent with false keeps the values below as local ones, so the part sits
                // relative to parent as the renderer sat relative to the prefab root: position
                // from column 3, then rotation and lossy scale.
                part.transform.SetParent(parent, false);
                part.transform.localPosition = matrix.GetColumn(3);
                part.transform.localRotation = matrix.rotation;
                part.transform.localScale = matrix.lossyScale;
                // The mesh is assigned by reference, and the returned tuple holds that same mesh.
                part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer copy = part.AddComponent<MeshRenderer>();
                // A null material keeps the renderer's own materials; otherwise every slot gets
                // the one material, keeping the slot count so each submesh is still drawn.
                if (only == null) {
                    copy.sharedMaterials = renderer.sharedMaterials;
                } else {
                    UnityEngine.Material[] materials =
                        new UnityEngine.Material[renderer.sharedMaterials.Length];
                    for (int index = 0; index < materials.Length; index++) {
                        materials[index] = only;
                    }
                    copy.sharedMaterials = materials;
                }
                parts.Add(new ValueTuple<Mesh, Matrix4x4>(filter.sharedMesh, matrix));
            }
            return parts;
        }

        // A stone portal is recognised, viewed from several points, and keeps its shape
        // through an archive round trip.
        private static void VerifyStonePortal(string directory, PortalSnapshot snapshot,
            Camera display, RenderTexture result, List<UnityEngine.Object> owned, int layer)
        {
            // Same prefab lookup as MeasureStonePortal, but a missing prefab goes to Require
            // instead of a report file.
            TeleportWorld prefab = null;
            foreach (TeleportWorld candidate in
                    Resources.FindObjectsOfTypeAll<TeleportWorld>()) {
                if (candidate.name == "portal_stone") {
                    prefab = candidate;
                    break;
                }
            }
            Require(prefab != null, "stone portal prefab is available");
            Vector3 origin = new Vector3(80f, 5100f, 0f);
            // The root is named like an instantiated stone portal, the name PortalShape.For must
            // recognise below.
            UnityEngine.GameObject portal = new UnityEngine.GameObject("portal_stone(Clone)");
            owned.Add(portal);
            portal.transform.position = origin;
            // Built with the prefab's own materials on layer 0, at this scenario's own origin.
            List<ValueTuple<Mesh, Matrix4x4>> parts = BuildFrame(prefab, portal.transform,
                null, 0);
            Require(PortalShape.For(portal.transform) == PortalShape.Stone,
                "a stone portal is recognised by its name");
            // The image capture is built at 1024 only when the snapshot has none; an existing one
            // is reused.
            if (snapshot.ImageCapture == null) {
                snapshot.ImageCapture = PortalCapture.Build(snapshot, 1024);
            }

            // The global Reconstruct setting is remembered and restored in finally, even if a
            // render in the loop throws.
            bool reconstruct = PortalView.Reconstruct;
            ValueTuple<string, Vector3>[] viewpoints = new ValueTuple<string, Vector3>[] {
                new ValueTuple<string, Vector3>("front", new Vector3(0f, 2.2f, 7f)),
                new ValueTuple<string, Vector3>("angle", new Vector3(4.5f, 2f, 4.5f)),
                new ValueTuple<string, Vector3>("close", new Vector3(0.8f, 2f, 2.8f)),
                new ValueTuple<string, Vector3>("behind", new Vector3(-1f, 2.2f, -7f))
            };
            try {
                PortalView.Reconstruct = true;
                // One view at 1024 serves all four viewpoints and is disposed when the block ends;
                // Progress is set to 1 before any render.
                using (PortalView view = new PortalView(1024)) {
                    view.Progress = 1f;
                    foreach (ValueTuple<string, Vector3> viewpoint in viewpoints) {
                        string name = viewpoint.Item1;
                        Vector3 offset = viewpoint.Item2;
                        // Each viewpoint is an offset from the portal base, with the camera aimed
                        // at the stone shape's centre height; front, angle and close sit on the
                        // positive z side, behind on the negative side.
                        display.transform.position = origin + offset;
                        display.transform.LookAt(origin
                            + Vector3.up * PortalShape.Stone.CenterHeight);
                        // ForgetFrameCapture is called before every viewpoint's render, not once
                        // for the whole loop.
                        PortalView.ForgetFrameCapture();
                        // view.Render must succeed before display.Render draws the frame; Detach
                        // follows each draw before the file is saved, and the sequence repeats for
                        // the next viewpoint.
                        Require(view.Render(display, portal.transform, snapshot, true),
                            "stone portal view renders: " + name);
                        display.Render();
                        view.Detach();
                        Save(result, Path.Combine(directory, "stone-view-" + name + ".png"));
                    }
                }
            } finally {
                PortalView.Reconstruct = reconstruct;
                // The portal is hidden whether or not the views succeed.
                portal.SetActive(false);
            }

            string archive = Path.Combine(directory, "stone-archive");
            Directory.CreateDirectory(archive);
            // Shown again only for the capture, which takes its renderers from the portal's
            // children and is placed 3 units in front of it.
            portal.SetActive(true);
            using (PortalSnapshot captured = PortalSnapshot.Capture(
                origin + Vector3.forward * 3f, Quaternion.identity, 8f, layer,
                portal.GetComponentsInChildren<UnityEngine.Renderer>(),
                new UnityEngine.Light[0], PortalShape.Stone)) {
                Require(captured.Shape == PortalShape.Stone,
                    "a capture at a stone portal has its shape");
                captured.Save(archive, "stone", "none");
            }
            // Hidden before loading, so the loaded shape can only come from what was saved.
            portal.SetActive(false);
            using (PortalSnapshot loaded = PortalSnapshot.Load(archive, "stone", "none",
                layer, true)) {
                Require(loaded.Shape == PortalShape.Stone && !loaded.IsLegacyArchive,
                    "the stone shape survives an archive round trip");
            }
            // Appends to the report MeasureStonePortal wrote; had that method run later, its
            // WriteAllLines would replace this line.
            File.AppendAllText(Path.Combine(directory, "stone-opening.txt"), string.Format(
                "stone views rendered; frame parts {0}; archive round trip kept the shape\n",
                parts.Count));
        }

        /// <summary>
        /// Builds a throwaway snapshot store under directory/cleanup and checks, in order, pruning
        /// by age, pruning beside a standing portal with its legacy copy, then garbage collection
        /// of revision folders and blobs; each step relies on the files the previous ones left.
        /// </summary>
        private static void VerifyCleanup(string directory, PortalSnapshot
            snapshot, int layer)
        {
            string root = Path.Combine(directory, "cleanup", "PortalSnapshots");
            // staleWorld sits under the current GameRevision and holds the scenes; staleRoot sits
            // beside it under a fixed other name and holds a single blob.
            string staleWorld = Path.Combine(root, "world",
                PortalSnapshot.GameRevision);
            string staleRoot = Path.Combine(root, "world",
                "0123456789abcdef0123456789abcdef");
            Directory.CreateDirectory(Path.Combine(staleRoot, "blobs"));
            File.WriteAllText(Path.Combine(staleRoot, "blobs", "stale.bin"),
                "a scene of an older game");
            // Both scenes are saved from the same snapshot, so both carry its position and
            // rotation.
            snapshot.Save(staleWorld, "1:1", "none");
            snapshot.Save(staleWorld, "1:2", "none");
            string blobs = Path.Combine(staleWorld, "blobs");

            // An old unused blob, and one still being written.
            string stale = Path.Combine(blobs,
                new string('a', 64) + ".bin");
            string fresh = Path.Combine(blobs,
                new string('b', 64) + ".bin");
            // One blob two days old beside one written now: the pair shows BlobGrace sparing a
            // recent unreferenced blob while an older one goes.
            File.WriteAllText(stale, "unused");
            File.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-2));
            File.WriteAllText(fresh, "unused, being written");

            // One portal stands where the first scene was saved. A scene with
            // no portal is spared until it goes quiet for a week.
            DateTime now = DateTime.UtcNow;
            List<ValueTuple<Vector3, Quaternion>> standingAt =
                new List<ValueTuple<Vector3, Quaternion>> {
                    new ValueTuple<Vector3, Quaternion>(
                        snapshot.Position, snapshot.Rotation)
                };
            List<ValueTuple<Vector3, Quaternion>> nothing =
                new List<ValueTuple<Vector3, Quaternion>>();
            // reclaimed is passed by ref and accumulates over all three prune calls; only the
            // returned counts are checked.
            long reclaimed = 0;
            // Both scenes were just written, so even with no portals the age limit keeps them and
            // nothing is removed.
            Require(PortalCleanup.PruneManifests(staleWorld, nothing, now,
                PortalCleanup.ManifestAge, ref reclaimed) == 0,
                    "cleanup keeps a scene younger than a week even with "
                    + "no portal at its place");
            string standingScene = PortalSnapshot.ArchivePath(staleWorld, "1:1");
            string droppedScene = PortalSnapshot.ArchivePath(staleWorld, "1:2");
            // Only 1:2 is aged 30 days, so exactly one removal is expected while 1:1, still new,
            // stays.
            File.SetLastWriteTimeUtc(droppedScene, now.AddDays(-30));
            Require(PortalCleanup.PruneManifests(staleWorld, nothing, now,
                PortalCleanup.ManifestAge, ref reclaimed) == 1
                && File.Exists(standingScene)
                && !File.Exists(droppedScene),
                    "cleanup removes an old scene with no portal at its place, "
                    + "and only that");

            // The legacy copy sits beside a current scene and shares its name
            // apart from the suffix.
            File.Copy(standingScene, standingScene + ".legacy");
            // Both the legacy copy and 1:1 are now 30 days old; a portal at the snapshot's
            // position and rotation keeps 1:1, so the legacy copy is the single removal.
            File.SetLastWriteTimeUtc(standingScene + ".legacy", now.AddDays(-30));
            File.SetLastWriteTimeUtc(standingScene, now.AddDays(-30));
            Require(PortalCleanup.PruneManifests(staleWorld, standingAt, now,
                PortalCleanup.ManifestAge, ref reclaimed) == 1
                && File.Exists(standingScene)
                && !File.Exists(standingScene + ".legacy"),
                    "cleanup keeps a scene a portal stands at, and drops its "
                    + "replaced legacy copy");

            // Garbage collection. A blob is only reachable through a manifest;
            // `inner` is named only inside another blob.
            Func<Action<BinaryWriter>, string> stored =
                delegate (Action<BinaryWriter> content) {
                // The writer leaves the memory stream open so it can be rewound and hashed after
                // the writer is disposed; the hash becomes the blob's name, so equal content maps
                // to the same blob path.
                using (MemoryStream bytes = new MemoryStream()) {
                    string identifier;
                    using (BinaryWriter writer = new BinaryWriter(bytes,
                        Encoding.UTF8, true)) {
                        content(writer);
                    }
                    bytes.Position = 0;
                    identifier = PortalArchiveStorage.Hash(bytes);
                    PortalArchiveStorage.WriteVerified(
                        PortalArchive.BlobPath(blobs, identifier),
                        identifier, bytes);
                    return identifier;
                }
            };
            // inner's identifier is written as a string inside outer's content, the only place it
            // is named.
            string inner = stored(delegate (BinaryWriter w) {
                w.Write("texture");
            });
            string outer = stored(delegate (BinaryWriter w) {
                w.Write("material");
                w.Write(inner);
            });
            // A minimal manifest beside the saved scenes names only outer, so inner is reachable
            // only by reading outer.
            using (BinaryWriter writer = new BinaryWriter(
                File.Create(Path.Combine(staleWorld, "9_9.portal")))) {
                writer.Write("FrozenPortal");
                writer.Write(outer);
            }
            // Both blobs are aged past the grace period, so only their reachability from the
            // manifest can keep them.
            foreach (string identifier in new[] { outer, inner }) {
                File.SetLastWriteTimeUtc(
                    PortalArchive.BlobPath(blobs, identifier),
                    DateTime.UtcNow.AddDays(-2));
            }
            // Counts the blob names the kept scene 1:1 itself contains, read before cleanup, for
            // the report line.
            BlobReferences before = new BlobReferences();
            using (FileStream bytes = File.OpenRead(standingScene)) {
                before.Scan(bytes);
            }
            PortalCleanup.Report report = new PortalCleanup.Report();
            // Collects across the whole root against the current revision with the standard grace
            // period, recording the outcome in report.
            PortalCleanup.CollectGarbage(root, PortalSnapshot.GameRevision,
                DateTime.UtcNow, PortalCleanup.BlobGrace, report);
            Require(report.Error == null && !Directory.Exists(staleRoot)
                    && report.Revisions == 1,
                "cleanup removes another game revision's folder");
            Require(!File.Exists(stale) && File.Exists(fresh),
                "cleanup removes an old unused blob and keeps one just written");
            Require(File.Exists(PortalArchive.BlobPath(blobs, inner)),
                "cleanup keeps a blob named only inside another blob");
            int before_count = Directory.GetFiles(blobs, "*.bin").Length - 1;
            // Loading 1:1 after cleanup confirms that no blob it reaches was removed.
            using (PortalSnapshot reloaded = PortalSnapshot.Load(
                staleWorld, "1:1", "none", layer, true)) {
                Require(reloaded.MeshCount > 0,
                    "the scene left after cleanup still loads with "
                    + "every blob it reaches");
            }

            File.AppendAllText(Path.Combine(directory, "reconstruction.txt"),
                "cleanup: " + report + "; "
                + before_count + " blobs kept, "
                + before.Count + " named by the manifest itself\n");
        }

        // A capture leaves out a copy of the portal's connection burst and objects that
        // destroy themselves on a timer, and keeps an ordinary object.
        private static void VerifyTransientEffects(string directory,
            TeleportWorld wood, List<UnityEngine.Object> owned, int layer)
        {
            // The first connection effect's prefab name is what a copied burst would be called, so
            // it must exist before a look-alike can be made.
            Require(wood.m_connected?.m_effectPrefabs != null
                && wood.m_connected.m_effectPrefabs.Length != 0
                && wood.m_connected.m_effectPrefabs[0].m_prefab != null,
                "the wooden portal has a connection effect");
            string burst = wood.m_connected.m_effectPrefabs[0].m_prefab.name;
            Vector3 origin = new Vector3(100f, 5100f, 0f);

            // Creates a primitive cube at an offset from this scenario's origin and adds it to
            // owned; its renderer is what the capture receives.
            UnityEngine.GameObject Cube(string name, Vector3 offset)
            {
                UnityEngine.GameObject object_ = UnityEngine.GameObject.CreatePrimitive(
                    PrimitiveType.Cube);
                owned.Add(object_);
                object_.name = name;
                object_.transform.position = origin + offset;
                return object_;
            }

            // A copy of the wooden portal stands at the origin while the capture is taken.
            UnityEngine.GameObject portal = UnityEngine.Object.Instantiate(wood.gameObject,
                origin, Quaternion.identity);
            // The copy is kept inactive while the cubes are made, activated only around the
            // capture, and hidden again in finally.
            owned.Add(portal);
            portal.SetActive(false);

            // Named the way Instantiate names a copy of the burst prefab, with (Clone) appended,
            // and placed in front of the portal.
            UnityEngine.GameObject burstCopy = Cube(burst + "(Clone)", new Vector3(0f, 1.5f, 1f));
            UnityEngine.GameObject timedCopy = Cube("vfx_probe_timed", new Vector3(1f, 1f, 2f));
            // Carries a TimedDestruction set to trigger on awake, the self-destroying case the
            // capture must leave out.
            timedCopy.AddComponent<TimedDestruction>().m_triggerOnAwake = true;
            UnityEngine.GameObject ordinary = Cube("probe_ordinary", new Vector3(-1f, 1f, 2f));
            portal.SetActive(true);
            try
            {
                // The three renderers are passed explicitly, so a MeshCount of 1 means only the
                // ordinary cube was copied.
                using (PortalSnapshot snapshot = PortalSnapshot.Capture(
                    origin + Vector3.forward * 3f, Quaternion.identity, 8f, layer,
                    new UnityEngine.Renderer[] { burstCopy.GetComponent<UnityEngine.Renderer>(),
                        timedCopy.GetComponent<UnityEngine.Renderer>(),
                        ordinary.GetComponent<UnityEngine.Renderer>() },
                    new UnityEngine.Light[0]))
                {
                    Require(snapshot.MeshCount == 1, string.Format(
                        "a capture leaves out the portal connection burst {0} and timed "
                        + "effects ({1} objects copied)", burst, snapshot.MeshCount));
                }
            }
            finally
            {
                portal.SetActive(false);
            }
            File.AppendAllText(Path.Combine(directory, "reconstruction.txt"),
                "transient effects left out of captures: " + burst
                + "(Clone), TimedDestruction\n");
        }

        // A live scene whose game mesh has been destroyed renders without it and reports the
        // loss, while the archive of the same scene brings the mesh back.
        private static void VerifyLostGeometry(string directory,
            List<UnityEngine.Object> owned, int layer)
        {
            Vector3 origin = new Vector3(120f, 5100f, 0f);
            UnityEngine.GameObject cube = UnityEngine.GameObject.CreatePrimitive(
                PrimitiveType.Cube);
            owned.Add(cube);
            cube.transform.position = origin + new Vector3(0f, 1f, 2f);
            // An unlit grey material, so the render does not depend on lights; the capture below
            // is given none.
            UnityEngine.Material plain = new UnityEngine.Material(
                PortalProjection.FindShader("Unlit/Color")) { color = UnityEngine.Color.gray };
            owned.Add(plain);
            cube.GetComponent<MeshRenderer>().sharedMaterial = plain;

            // A copy of the cube's mesh stands in for a game mesh: the cube's own mesh is a
            // built-in the probe may not touch. The copy is sealed so it can no longer be read.
            Mesh mesh = UnityEngine.Object.Instantiate(
                cube.GetComponent<MeshFilter>().sharedMesh);
            // UploadMeshData(true) releases the mesh's CPU-side data and marks it no longer
            // readable.
            mesh.UploadMeshData(true);
            cube.GetComponent<MeshFilter>().sharedMesh = mesh;

            string scene = Path.Combine(directory, "lost-geometry");
            Directory.CreateDirectory(scene);
            RenderTexture target = new RenderTexture(256, 256, 24);
            target.Create();
            owned.Add(target);
            UnityEngine.GameObject cameraObject = new UnityEngine.GameObject(
                "Lost geometry camera");
            owned.Add(cameraObject);
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.enabled = false;
            camera.targetTexture = target;
            camera.transform.SetPositionAndRotation(origin + new Vector3(0f, 1f, -3f),
                Quaternion.identity);

            // Captured with the cube as the only renderer and no lights.
            using (PortalSnapshot snapshot = PortalSnapshot.Capture(origin, Quaternion.identity,
                8f, layer, new UnityEngine.Renderer[] { cube.GetComponent<UnityEngine.Renderer>() },
                    new UnityEngine.Light[0]))
            {
                Require(snapshot.MeshCount == 1, "the sealed test mesh is captured");
                // Archive first, then destroy: the destroyed mesh cannot be read back afterwards.
                snapshot.Save(scene, "lost", "none");
                // The snapshot is prepared while the mesh still exists; only then are the cube
                // hidden and the mesh destroyed, so the render finds the mesh gone.
                snapshot.PrepareForRender();
                cube.SetActive(false);
                UnityEngine.Object.DestroyImmediate(mesh);
                snapshot.Render(camera, RenderingPath.Forward, null, true);
                Require(snapshot.LostGeometry,
                    "a scene whose game mesh was destroyed renders without it and reports the loss");
            }

            // The archive keeps its own copy of the mesh.
            using (PortalSnapshot snapshot = PortalSnapshot.Load(scene, "lost", "none", layer, true)) {
                // The loaded snapshot renders from the archived copy, so the destroyed mesh is not
                // needed and LostGeometry must stay false.
                snapshot.Render(camera, RenderingPath.Forward, null, true);
                Require(snapshot.MeshCount == 1 && !snapshot.LostGeometry, string.Format(
                    "the archive brings the destroyed mesh back (meshes {0}, lost {1})",
                    snapshot.MeshCount, snapshot.LostGeometry));
            }
        }

        // Lists the prefabs that wear or have a solid collider on a structure layer, and the
        // postfixes patched onto WearNTear.ShouldUpdate.
        private static void DumpStructurePrefabs(string directory)
        {
            // The header's eight columns match the eight tab-separated values written for each
            // listed prefab.
            List<string> lines = new List<string>
            {
                "name\tobjectType\tPiece\tWearNTear\tsupports\tnoSupportWear\tmaterial\tlayers"
            };
            // Bit mask of the five named layers; a collider counts as solid structure when its
            // object's layer bit is in it.
            int structureLayers = LayerMask.GetMask("piece", "Default",
                "static_solid", "Default_small", "terrain");
            foreach (ZNetView view in Resources.FindObjectsOfTypeAll<ZNetView>()) {
                // Objects belonging to a valid scene are skipped, so only prefab assets held in
                // memory are listed.
                if (view == null || view.gameObject.scene.IsValid()) {
                    continue;
                }
                WearNTear wear = view.GetComponent<WearNTear>();
                bool piece = view.GetComponent<Piece>() != null;
                SortedSet<string> colliderLayers = new SortedSet<string>();
                bool solidCollider = false;
                // Includes inactive children; triggers are ignored both for the layer list and for
                // the solid test.
                foreach (Collider collider in
                        view.GetComponentsInChildren<Collider>(true)) {
                    if (collider.isTrigger) {
                        continue;
                    }
                    colliderLayers.Add(LayerMask.LayerToName(
                        collider.gameObject.layer));
                    if ((structureLayers
                        & (1 << collider.gameObject.layer)) != 0) {
                        solidCollider = true;
                    }
                }
                // A prefab is listed if it has WearNTear or at least one solid collider on a
                // structure layer; all others are dropped.
                if (wear == null && !solidCollider) {
                    continue;
                }
                // Prefabs without WearNTear print False or an empty material, and collider layers
                // come out in sorted order from the SortedSet.
                lines.Add(string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t",
                    view.name, view.m_type, piece, wear != null,
                    wear != null && wear.m_supports)
                        + string.Format("{0}\t{1}\t{2}",
                    wear != null && wear.m_noSupportWear,
                    wear != null ? wear.m_materialType.ToString() : "",
                    string.Join(",", colliderLayers)));
            }
            File.WriteAllLines(Path.Combine(directory,
                "structure-prefabs.txt"), lines);
            // GetPatchInfo gives null when nothing is patched onto the method, written as none;
            // otherwise each postfix appears as its Harmony owner and the declaring type of its
            // patch method.
            HarmonyLib.Patches patch_info = Harmony.GetPatchInfo(
                AccessTools.Method(typeof(WearNTear), "ShouldUpdate"));
            File.AppendAllText(Path.Combine(directory, "reconstruction.txt"),
                "WearNTear.ShouldUpdate postfixes: " + (patch_info == null
                    ? "none" : string.Join(", ",
                    patch_info.Postfixes.Select(delegate (Patch patch) {
                        return patch.owner + ":"
                            + patch.PatchMethod.DeclaringType.Name;
                    }))) + "\n");
        }

        // Reads mesh positions whatever the mesh's vertex layout.
        private static Vector3[] ReadPositions(Mesh mesh)
        {
            // A null result from PortalMeshGeometry becomes an exception, which MeasureStonePortal
            // catches per mesh.
            return PortalMeshGeometry.Positions(mesh)
                ?? throw new InvalidOperationException(
                    "Unsupported probe vertex position layout.");
        }

        /// <summary>
        /// Copies a render texture to a PNG at path and returns its pixels bottom row first, the
        /// order Texture2D stores them in.
        /// </summary>
        private static Color32[] Save(RenderTexture source, string path)
        {
            // The active render texture is switched to source for ReadPixels and restored in
            // finally, where the temporary texture is also destroyed; the returned pixel array
            // stays usable afterwards.
            RenderTexture previous = RenderTexture.active;
            Texture2D image = new Texture2D(source.width, source.height,
                TextureFormat.RGBA32, false);
            try {
                RenderTexture.active = source;
                image.ReadPixels(new Rect(0, 0, source.width, source.height),
                    0, 0);
                image.Apply();
                File.WriteAllBytes(path, image.EncodeToPNG());
                return image.GetPixels32();
            } finally {
                RenderTexture.active = previous;
                UnityEngine.Object.Destroy(image);
            }
        }

    }
}
