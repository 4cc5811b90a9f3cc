using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalPreview
{
    /// <summary>
    /// One kind of frame, stated as geometry rather than as a prefab name.
    ///
    /// The wooden and the stone portal have their shapes built in. Any other
    /// portal is measured once from its own meshes: its trigger says where the
    /// opening is, and the frame drawn square on, from the front and from
    /// behind, gives the contour of the opening and the planes the picture
    /// stands in.
    ///
    /// A frame that cannot be read says so and keeps its normal look.
    /// </summary>
    internal sealed class PortalShape
    {
        private const float Widening = 1.025f;

        // The two shapes the game ships, built in.
        internal static readonly PortalShape Wood = new PortalShape(
            0, "portal_wood",
            centerHeight: 1.45f, width: 2.6f, height: 2.9f,
            frontPlane: 0.030f, backPlane: 0.030f,
            outline: new Vector2[]
            {
                new Vector2( 1.2100f,  0.0000f), new Vector2( 1.1947f,  0.1573f),
                new Vector2( 1.1639f,  0.3119f), new Vector2( 1.0763f,  0.4458f),
                new Vector2( 0.9959f,  0.5750f), new Vector2( 0.9084f,  0.6970f),
                new Vector2( 0.8061f,  0.8061f), new Vector2( 0.6849f,  0.8925f),
                new Vector2( 0.5675f,  0.9829f), new Vector2( 0.4439f,  1.0717f),
                new Vector2( 0.3119f,  1.1639f), new Vector2( 0.1619f,  1.2294f),
                new Vector2( 0.0000f,  1.2600f), new Vector2(-0.1416f,  1.0757f),
                new Vector2(-0.2769f,  1.0335f), new Vector2(-0.4114f,  0.9932f),
                new Vector2(-0.5525f,  0.9570f), new Vector2(-0.6727f,  0.8767f),
                new Vector2(-0.7884f,  0.7884f), new Vector2(-0.8925f,  0.6849f),
                new Vector2(-0.9613f,  0.5550f), new Vector2(-1.0301f,  0.4267f),
                new Vector2(-1.0480f,  0.2808f), new Vector2(-1.0608f,  0.1397f),
                new Vector2(-1.0750f,  0.0000f), new Vector2(-1.0757f, -0.1416f),
                new Vector2(-1.0577f, -0.2834f), new Vector2(-1.0394f, -0.4305f),
                new Vector2(-1.0176f, -0.5875f), new Vector2(-0.9957f, -0.7640f),
                new Vector2(-0.8910f, -0.8910f), new Vector2(-0.7914f, -1.0314f),
                new Vector2(-0.6775f, -1.1735f), new Vector2(-0.5453f, -1.3165f),
                new Vector2(-0.3611f, -1.3475f), new Vector2(-0.1782f, -1.3533f),
                new Vector2( 0.0000f, -1.3600f), new Vector2( 0.1795f, -1.3632f),
                new Vector2( 0.3662f, -1.3668f), new Vector2( 0.5645f, -1.3627f),
                new Vector2( 0.7425f, -1.2860f), new Vector2( 0.8736f, -1.1385f),
                new Vector2( 0.9935f, -0.9935f), new Vector2( 1.1107f, -0.8523f),
                new Vector2( 1.1778f, -0.6800f), new Vector2( 1.2103f, -0.5013f),
                new Vector2( 1.2364f, -0.3313f), new Vector2( 1.2244f, -0.1612f),
            },
            widen: true);

        internal static readonly PortalShape Stone = new PortalShape(
            1, "portal_stone",
            centerHeight: 2.307f, width: 3.9f, height: 4.1f,
            frontPlane: 0.48f, backPlane: -0.42f,
            outline: new Vector2[]
            {
                new Vector2( 1.8550f,  0.0000f), new Vector2( 1.8788f,  0.2473f),
                new Vector2( 1.8401f,  0.4930f), new Vector2( 1.8016f,  0.7462f),
                new Vector2( 1.6844f,  0.9725f), new Vector2( 1.5391f,  1.1810f),
                new Vector2( 1.3965f,  1.3965f), new Vector2( 1.2023f,  1.5669f),
                new Vector2( 0.9900f,  1.7147f), new Vector2( 0.7730f,  1.8662f),
                new Vector2( 0.5125f,  1.9125f), new Vector2( 0.2558f,  1.9432f),
                new Vector2( 0.0000f,  1.9750f), new Vector2(-0.2558f,  1.9432f),
                new Vector2(-0.5125f,  1.9125f), new Vector2(-0.7749f,  1.8709f),
                new Vector2(-0.9900f,  1.7147f), new Vector2(-1.2053f,  1.5708f),
                new Vector2(-1.3965f,  1.3965f), new Vector2(-1.5391f,  1.1810f),
                new Vector2(-1.6844f,  0.9725f), new Vector2(-1.8016f,  0.7462f),
                new Vector2(-1.8401f,  0.4930f), new Vector2(-1.8788f,  0.2473f),
                new Vector2(-1.8600f,  0.0000f), new Vector2(-1.7846f, -0.2349f),
                new Vector2(-1.7049f, -0.4568f), new Vector2(-1.5845f, -0.6563f),
                new Vector2(-1.4766f, -0.8525f), new Vector2(-1.3646f, -1.0471f),
                new Vector2(-1.2445f, -1.2445f), new Vector2(-1.1171f, -1.4558f),
                new Vector2(-0.9900f, -1.7147f), new Vector2(-0.8189f, -1.9771f),
                new Vector2(-0.5293f, -1.9753f), new Vector2(-0.2604f, -1.9779f),
                new Vector2( 0.0000f, -1.9750f), new Vector2( 0.2604f, -1.9779f),
                new Vector2( 0.5293f, -1.9753f), new Vector2( 0.8189f, -1.9771f),
                new Vector2( 0.9875f, -1.7104f), new Vector2( 1.1140f, -1.4518f),
                new Vector2( 1.2410f, -1.2410f), new Vector2( 1.3606f, -1.0440f),
                new Vector2( 1.4766f, -0.8525f), new Vector2( 1.5845f, -0.6563f),
                new Vector2( 1.7049f, -0.4568f), new Vector2( 1.7846f, -0.2349f),
            },
            widen: true);

        // Shapes are written by id; 2 is the measured kind, whose geometry
        // follows its id.
        internal const int MeasuredId = 2;

        /// <summary>
        /// Index into All for the built-in shapes; MeasuredId for measured ones.
        /// </summary>
        internal readonly int Id;
        internal readonly string Prefab;

        // The opening, in the frame's own coordinates, y up.
        internal readonly float CenterHeight;
        internal readonly float Width;
        internal readonly float Height;
        /// <summary>
        /// Depth of the picture's plane along the frame's z, seen from the front.
        /// </summary>
        internal readonly float FrontPlane;
        /// <summary>
        /// Depth of the picture's plane seen from behind; Stone's lies on the negative side.
        /// </summary>
        internal readonly float BackPlane;

        // The outline round the centre, starting level on the right and
        // running anticlockwise, already widened; the last edge joins the
        // last vertex back to the first.
        internal readonly Vector2[] Outline;
        internal readonly float Perimeter;

        // The same frame seen from the other side: its outline mirrored, every
        // point the other way round. Built once, when it is first looked from
        // behind.
        private PortalShape _back;

        private PortalShape(int id, string prefab, float centerHeight, float width, float height,
            float frontPlane, float backPlane, Vector2[] outline, bool widen = true)
        {
            Id = id;
            Prefab = prefab;
            CenterHeight = centerHeight;
            Width = width;
            Height = height;
            FrontPlane = frontPlane;
            BackPlane = backPlane;

            // Outlines are scaled out a little so the picture runs alongside
            // the frame rather than leaving a gap. An outline read back after
            // being written was widened when it was made, so it is left as it
            // is.
            if (widen)
            {
                // Widens the caller's array in place; the same array becomes Outline. Example:
                // 1.2100 × 1.025 ≈ 1.2403.
                for (int i = 0; i < outline.Length; i++)
                    outline[i] *= Widening;
            }
            Outline = outline;

            // The closing edge from the last vertex back to the first is included through the
            // modulo.
            for (int i = 0; i < outline.Length; i++)
                Perimeter += Vector2.Distance(outline[i], outline[(i + 1) % outline.Length]);
        }

        private PortalShape(PortalShape front)
        {
            Id = front.Id;
            Prefab = front.Prefab;
            CenterHeight = front.CenterHeight;
            Width = front.Width;
            Height = front.Height;
            FrontPlane = front.FrontPlane;
            BackPlane = front.BackPlane;
            // Mirroring keeps every edge length, so the perimeter carries over.
            Perimeter = front.Perimeter;

            // Mirrored, and walked the other way round so the outline still
            // runs the right way - the edge last measured on the left is the
            // first edge seen from behind.
            int n = front.Outline.Length;
            Outline = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                // Mirroring x alone would turn the walk clockwise; reading the front outline
                // backwards turns it anticlockwise again. With n = 48, i = 0 takes vertex 0 and i
                // = 1 takes vertex 47.
                Vector2 v = front.Outline[(n - i) % n];
                Outline[i] = new Vector2(-v.x, v.y);
            }
        }

        /// <summary>
        /// The same frame seen from the other side: its outline is mirrored,
        /// every point the other way round. Built once, when it is first
        /// looked from behind.
        /// </summary>
        internal PortalShape Side(bool fromBehind)
        {
            if (!fromBehind) return this;
            // Built on first use and kept for later calls.
            return _back ?? (_back = new PortalShape(this));
        }

        /// <summary>
        /// The shape of one portal's frame, or null when it cannot be read.
        ///
        /// A frame with a built-in shape is known by its name; any other
        /// portal is measured, once, and kept for the rest of the session.
        /// </summary>
        internal static PortalShape For(Transform portal)
        {
            if (portal == null) return null;

            string prefab = portal.name;
            foreach (PortalShape shape in All)
            {
                // Matched by prefix, so instance names with suffixes such as "(Clone)" still
                // match.
                if (prefab.StartsWith(shape.Prefab, StringComparison.Ordinal))
                    return shape;
            }
            return MeasuredFor(portal, prefab);
        }

        /// <summary>
        /// The shape with this id - the one a client names it by.
        /// </summary>
        internal static PortalShape ById(int id)
        {
            // Any id outside the built-in table gives Wood. That includes MeasuredId, which is
            // only resolved through Read.
            if (id < 0 || id >= All.Length) return Wood;
            return All[id];
        }

        /// <summary>
        /// Where this frame's picture stands, seen from the front or from
        /// behind.
        /// </summary>
        internal float Plane(bool fromBehind)
        {
            return fromBehind ? BackPlane : FrontPlane;
        }

        /// <summary>
        /// Where the frame's opening is, in that same space: between its two
        /// planes, at the height of its centre.
        /// </summary>
        internal Vector3 Center
        {
            // Halfway between the two planes. For Stone this is (0.48 - 0.42) / 2 = 0.03.
            get { return new Vector3(0f, CenterHeight, (FrontPlane + BackPlane) / 2f); }
        }

        /// <summary>
        /// The opening as a mesh.
        /// </summary>
        internal Mesh Opening()
        {
            return PortalProjection.Opening(Outline, Width, Height);
        }

        private static readonly Dictionary<string, PortalShape> MeasuredShapes =
            new Dictionary<string, PortalShape>();

        /// <summary>
        /// What the frame is once it has been measured - for the log.
        /// </summary>
        internal string Describe()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "centre {0:F2} m up, box {1:F2} x {2:F2} m, planes {3:F2} / {4:F2} m, contour {5:F1} m",
                CenterHeight, Width, Height, FrontPlane, BackPlane, Perimeter);
        }

        private static PortalShape MeasuredFor(Transform portal, string name)
        {
            PortalShape cached;
            if (MeasuredShapes.TryGetValue(name, out cached)) return cached;

            // Only a portal with a teleport of its own is measured.
            var teleport = portal.GetComponent<TeleportWorld>();
            // Only objects carrying a TeleportWorld are measured; others return null without being
            // cached.
            if (teleport == null) return null;

            var watch = System.Diagnostics.Stopwatch.StartNew();
            PortalShape shape;
            string problem;
            try
            {
                shape = Measure(teleport, out problem);
            }
            catch (Exception error)
            {
                shape = null;
                problem = error.GetType().Name + ": " + error.Message;
            }

            // Measured once a session. A frame that cannot be read keeps its
            // normal look rather than falling back to a shape that is wrong.
            MeasuredShapes[name] = shape;
            if (shape == null)
            {
                PortalPreviewPlugin.Log.LogWarning("[portal preview] " + name
                    + ": its opening could not be measured (" + problem + "); it keeps its normal look.");
                return null;
            }

            PortalPreviewPlugin.Log.LogInfo(string.Format(
                "[portal preview] {0}: opening measured in {1:F0} ms: ",
                name, watch.Elapsed.TotalMilliseconds) + shape.Describe());
            return shape;
        }

        /// <summary>
        /// Reads a frame's opening off its own meshes.
        ///
        /// Only enabled, active, opaque mesh renderers take part. The frame is
        /// drawn square on from the front and from behind; the opening's
        /// contour is read from the front picture by rays out from its centre,
        /// and both pictures give the planes the picture stands in.
        /// </summary>
        internal static PortalShape Measure(TeleportWorld portal, out string problem)
        {
            Transform root = portal.transform;
            // Unit scale, so measurements are in metres whatever scale the portal carries.
            Matrix4x4 toPortal = Matrix4x4.TRS(root.position, root.rotation, Vector3.one).inverse;

            var parts = new List<(Mesh mesh, Matrix4x4 toPortal, int pass)>();
            var low = Vector3.positiveInfinity;
            var high = Vector3.negativeInfinity;
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Checks activeSelf up to, not including, the root. Inactive children are still
                // returned because of the true argument.
                if (!renderer.enabled || !ActiveUnder(renderer.transform, root)) continue;

                // The effect shown once a destination is found is not part of
                // the frame.
                if (portal.m_target_found != null &&
                    renderer.transform.IsChildOf(portal.m_target_found.transform)) continue;

                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;
                Mesh mesh = filter.sharedMesh;
                Material[] materials = renderer.sharedMaterials;
                if (mesh.subMeshCount == 0 || materials.Length == 0) continue;

                Matrix4x4 toLocal = toPortal * renderer.transform.localToWorldMatrix;

                // Each opaque submesh once: materials past the last submesh
                // draw that submesh again, and it is not listed twice.
                int pass = -1;
                // Runs over whichever is longer, submeshes or materials, clamping both indices.
                // Example: 2 submeshes and 3 materials, so m = 2 draws submesh 1 again. Only a
                // repeat of the previous opaque piece is skipped.
                for (int m = 0; m < Math.Max(mesh.subMeshCount, materials.Length); m++)
                {
                    int piece = Math.Min(m, mesh.subMeshCount - 1);
                    if (!Opaque(materials[Math.Min(m, materials.Length - 1)])) continue;
                    if (piece == pass) continue;
                    if (mesh.GetIndexCount(piece) == 0) continue;

                    pass = piece;
                    parts.Add((mesh, toLocal, piece));

                    // The submesh's own bounds rather than the whole mesh's.
                    SubMeshDescriptor part = mesh.GetSubMesh(piece);
                    Bounds bounds = part.bounds;
                    // The three low bits of corner pick the -/+ side on x, y and z, giving all
                    // eight box corners.
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 local = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                            (corner & 1) == 0 ? -1 : 1,
                            (corner & 2) == 0 ? -1 : 1,
                            (corner & 4) == 0 ? -1 : 1));
                        Vector3 point = toLocal.MultiplyPoint3x4(local);
                        low = Vector3.Min(low, point);
                        high = Vector3.Max(high, point);
                    }
                }
            }
            if (parts.Count == 0)
            {
                problem = "no opaque frame";
                return null;
            }

            // Where the opening is: the heart of the portal's own trigger when
            // it has one, else the middle of the frame's box.
            float depth;
            Vector3? trigger = TriggerCenter(portal, toPortal, out depth);
            float centerHeight = trigger.HasValue ? trigger.Value.y : (low.y + high.y) / 2f;
            // NaN depth means no usable trigger was found.
            if (float.IsNaN(depth)) depth = (low.z + high.z) / 2f;

            // The centre must be above 0.1 m and below the top of the frame's box.
            if (centerHeight <= 0.1f || centerHeight >= high.y)
            {
                problem = string.Format("trigger height {0:F2} m outside the frame", centerHeight);
                return null;
            }

            // Half the square the frame is drawn in, with a margin round it.
            float halfSpan = Mathf.Max(Mathf.Max(-low.x, high.x), (high.y - low.y) / 2f) * 1.15f + 0.1f;
            if (halfSpan > 25f)
            {
                problem = string.Format("frame {0:F0} m across", halfSpan * 2f);
                return null;
            }

            float imageCenter = (low.y + high.y) / 2f;
            // Aims for about 1 cm per pixel, clamped to 256-1024. A half span of 1.825 m gives 365
            // pixels of 0.01 m.
            int size = Mathf.Clamp(Mathf.CeilToInt(halfSpan * 2f / 0.01f), 256, 1024);

            // The frame drawn from the front and from behind.
            FrameView front = FrameView.Draw(parts, halfSpan, imageCenter, size, false, out problem);
            if (front == null) return null;
            FrameView behind = FrameView.Draw(parts, halfSpan, imageCenter, size, true, out problem);
            if (behind == null) return null;

            float pixel = front.Pixel;

            // How far from the given point, along the given direction, the
            // frame or the ground begins, in metres. NaN means it never does.
            float Reach(float x, float y, float dx, float dy)
            {
                // Steps half a pixel at a time. The limit of 2.9 half spans exceeds the square's
                // diagonal (about 2.83), so any point inside is tested out to the edge.
                for (float d = pixel / 2f; d < halfSpan * 2.9f; d += pixel / 2f)
                {
                    float px = x + dx * d, py = y + dy * d;
                    // The ground, y at or below 0, stops a ray as the frame does. The hit is
                    // pulled back a pixel so the contour stays inside the opening, and never below
                    // 0.
                    if (py <= 0f || front.Solid(px, py))
                        return Mathf.Max(0f, d - pixel);
                }
                return float.NaN;
            }

            // The centre: the portal's own trigger, moved up or down three
            // times to lie halfway between the top and the bottom of the
            // opening.
            float centerY = centerHeight;
            if (front.Solid(0f, centerY))
            {
                problem = "the frame covers the trigger's centre";
                return null;
            }

            // Each pass moves the centre to the midpoint of the reach up and the reach down from
            // where it now is. Three passes settle a centre the trigger put off-centre.
            for (int step = 0; step < 3; step++)
            {
                float up = Reach(0f, centerY, 0f, 1f);
                float down = Reach(0f, centerY, 0f, -1f);
                if (float.IsNaN(up)) { problem = "the opening is open at the top"; return null; }
                centerY += (up - down) / 2f;
            }

            // Its contour, by the ray.
            const int rays = 48;
            var outline = new Vector2[rays];
            float halfWidth = 0f, halfHeight = 0f;
            for (int i = 0; i < rays; i++)
            {
                float angle = i * Mathf.PI * 2f / rays;
                float dx = Mathf.Cos(angle), dy = Mathf.Sin(angle);
                float reach = Reach(0f, centerY, dx, dy);
                if (float.IsNaN(reach))
                {
                    problem = string.Format("the opening is not closed at {0:F0} degrees", angle * Mathf.Rad2Deg);
                    return null;
                }

                // An opening this close to its centre is taken for a
                // misreading rather than a shape.
                if (reach < 0.25f)
                {
                    problem = string.Format("the opening is {0:F2} m from its centre at {1:F0} degrees",
                        reach, angle * Mathf.Rad2Deg);
                    return null;
                }

                outline[i] = new Vector2(dx * reach, dy * reach);
                halfWidth = Mathf.Max(halfWidth, Mathf.Abs(outline[i].x));
                halfHeight = Mathf.Max(halfHeight, Mathf.Abs(outline[i].y));
            }

            // The planes the picture stands in, read just outside the contour.
            Planes(front, behind, outline, centerY, depth, out float frontPlane, out float backPlane);

            // Strips the seven characters of "(Clone)" so the shape carries the prefab's name.
            string name = portal.name.EndsWith("(Clone)", StringComparison.Ordinal)
                ? portal.name.Substring(0, portal.name.Length - 7)
                : portal.name;
            problem = null;
            // Both sizes take the widening again plus a 3% margin. A largest |x| of 1.2 m gives a
            // width of 1.2 × 2 × 1.025 × 1.03 ≈ 2.53 m. Width comes from halfWidth, the largest |x|,
            // and height from halfHeight, the largest |y|.
            return new PortalShape(MeasuredId, name, centerY,
                width: halfWidth * 2f * Widening * 1.03f,
                height: halfHeight * 2f * Widening * 1.03f,
                frontPlane: frontPlane, backPlane: backPlane, outline: outline);
        }

        /// <summary>
        /// The planes the picture stands in, seen from the front and from
        /// behind: taken from the frame's depth just outside the contour on
        /// either picture, or the fallback where no frame is found there.
        /// </summary>
        private static void Planes(FrameView front, FrameView behind, Vector2[] outline, float center,
            float fallback, out float frontPlane, out float backPlane)
        {
            // The contour is read in twelve sectors.
            const int sectors = 12;
            var frontDepths = new float[sectors];
            var behindDepths = new float[sectors];
            for (int i = 0; i < sectors; i++) { frontDepths[i] = float.MinValue; behindDepths[i] = float.MaxValue; }

            float pixel = front.Pixel;
            for (int r = 0; r < outline.Length; r++)
            {
                // With 48 rays, each of the 12 sectors takes 4 consecutive rays.
                int sector = r * sectors / outline.Length;
                float reach = outline[r].magnitude;
                Vector2 through = outline[r] / reach;

                // Probes the band from one pixel past the contour to the widened contour plus two
                // pixels. A reach of 1.2 m with 1 cm pixels probes 1.21 to 1.25 m.
                for (float d = reach + pixel; d <= reach * Widening + pixel * 2f; d += pixel / 2f)
                {
                    float x = through.x * d, y = center + through.y * d;
                    if (y <= 0f) break;

                    if (front.Solid(x, y))
                        frontDepths[sector] = Mathf.Max(frontDepths[sector], front.Depth(x, y));
                    if (behind.Solid(x, y))
                        behindDepths[sector] = Mathf.Min(behindDepths[sector], behind.Depth(x, y));
                }
            }

            float nearest = float.MaxValue, farthest = float.MinValue;
            for (int s = 0; s < sectors; s++)
            {
                if (frontDepths[s] != float.MinValue) nearest = Mathf.Min(nearest, frontDepths[s]);
                if (behindDepths[s] != float.MaxValue) farthest = Mathf.Max(farthest, behindDepths[s]);
            }

            // When no sector found frame on one side, both planes take the fallback depth.
            if (nearest == float.MaxValue || farthest == float.MinValue)
            {
                frontPlane = backPlane = fallback;
                return;
            }

            // Each plane stands a little clear of the frame's depth.
            frontPlane = nearest - 0.03f;
            backPlane = farthest + 0.03f;
            if (frontPlane < backPlane)
            {
                // Where the two would cross, both take the middle.
                frontPlane = backPlane = (nearest + farthest) / 2f;
            }
        }

        /// <summary>
        /// The trigger the teleport is caught in, in model space.
        /// </summary>
        private static Vector3? TriggerCenter(TeleportWorld portal, Matrix4x4 toPortal, out float depth)
        {
            depth = float.NaN;
            var trigger = portal.GetComponentInChildren<TeleportWorldTrigger>(true);
            Collider collider = trigger != null ? trigger.GetComponent<Collider>() : null;
            Vector3 center;
            switch (collider)
            {
                case BoxCollider box: center = box.center; break;
                case SphereCollider sphere: center = sphere.center; break;
                case CapsuleCollider capsule: center = capsule.center; break;
                case MeshCollider mesh when mesh.sharedMesh != null: center = mesh.sharedMesh.bounds.center; break;
                default: return null;
            }
            Vector3 world = collider.transform.TransformPoint(center);
            Vector3 local = toPortal.MultiplyPoint3x4(world);
            depth = local.z;
            return local;
        }

        private static bool ActiveUnder(Transform child, Transform root)
        {
            for (Transform t = child; t != null && t != root; t = t.parent)
            {
                if (!t.gameObject.activeSelf) return false;
            }
            return true;
        }

        private static bool Opaque(Material material)
        {
            // Opaque means a render queue no later than the last geometry queue. Transparent and
            // later queues are left out.
            return material != null && material.renderQueue <= (int)RenderQueue.GeometryLast;
        }

        /// <summary>
        /// Writes the shape: its id, and for a measured one its geometry.
        /// </summary>
        internal void Write(BinaryWriter w)
        {
            w.Write(Id);
            if (Id != MeasuredId) return;

            w.Write(Prefab);
            w.Write(CenterHeight);
            w.Write(Width);
            w.Write(Height);
            w.Write(FrontPlane);
            w.Write(BackPlane);
            w.Write(Outline.Length);
            foreach (var v in Outline) { w.Write(v.x); w.Write(v.y); }
        }

        /// <summary>
        /// Reads back what Write wrote.
        /// </summary>
        internal static PortalShape Read(BinaryReader r)
        {
            int id = r.ReadInt32();
            if (id != MeasuredId) return ById(id);

            string prefab = r.ReadString();
            float centerHeight = r.ReadSingle(), width = r.ReadSingle(), height = r.ReadSingle();
            float front = r.ReadSingle(), back = r.ReadSingle();
            int n = r.ReadInt32();
            // Between 3 and 1024 points are accepted; anything else throws rather than allocating.
            if (n < 3 || n > 1024) throw new InvalidDataException("Portal shape has " + n + " outline points.");

            var outline = new Vector2[n];
            for (int i = 0; i < n; i++) outline[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
            // Each of the five scalars must be finite and within 100 m.
            foreach (float v in new[] { centerHeight, width, height, front, back })
            {
                if (float.IsNaN(v) || float.IsInfinity(v) || Mathf.Abs(v) > 100f)
                    throw new InvalidDataException("Portal shape is out of range.");
            }
            // Not widened again: the points were written already widened.
            return new PortalShape(MeasuredId, prefab, centerHeight, width, height, front, back, outline, widen: false);
        }

        /// <summary>
        /// Static fields are set in text order, so this must stay below Wood and Stone; placed
        /// above them it would hold nulls. An id is an index into this array.
        /// </summary>
        private static readonly PortalShape[] All = { Wood, Stone };

        /// <summary>
        /// The frame drawn square on, from the front or from behind: which
        /// pixels it covers, and how deep it is there. Two markers, one on
        /// each side of the frame, tell which way up the picture came back and
        /// what depth the near and the far side have.
        /// </summary>
        private sealed class FrameView
        {
            private const float MarkerAt = 0.95f;
            private const float MarkerSize = 0.03f;
            private const float MarkerDepth = 50f;

            private Color32[] _colour;
            private float[] _depth;
            private int _size;
            private float _center;
            private float _pixel;
            private float _nearDepth;
            private float _farDepth;
            private bool _fromBehind;
            private bool _flipX;
            private bool _flipY;

            internal float Pixel
            {
                get { return _pixel; }
            }

            private int Index(float x, float y)
            {
                // From the front the camera is turned half round, so +x lands left of the image
                // centre. With size 512 and a pixel of 0.01 m, x = 1 m from the front falls in
                // column 256 - 100 = 156.
                float side = _fromBehind ? 1 : -1;
                int column = Mathf.RoundToInt(_size / 2f + side * x / _pixel);
                int row = Mathf.RoundToInt(_size / 2f + (y - _center) / _pixel);
                if (_flipX) column = _size - 1 - column;
                if (_flipY) row = _size - 1 - row;
                if (column >= 0 && row >= 0 && column < _size && row < _size)
                    return row * _size + column;
                return -1;
            }

            /// <summary>
            /// Whether the frame covers this point.
            /// </summary>
            internal bool Solid(float x, float y)
            {
                int index = Index(x, y);
                if (index < 0) return false;
                Color32 colour = _colour[index];
                // The frame is drawn white and the markers pure green and blue on a clear
                // background, so only the frame has all three channels at or above 128.
                return colour.r >= 128 && colour.g >= 128 && colour.b >= 128;
            }

            /// <summary>
            /// How deep the frame is at this point, in the frame's own space.
            /// </summary>
            internal float Depth(float x, float y)
            {
                float near = _fromBehind ? -MarkerDepth : MarkerDepth;
                // Maps raw depth linearly so the near marker reads ±50 and the far marker the
                // opposite sign. Seen from the front, a raw value halfway between the two markers'
                // values gives 0, the frame's own plane.
                return near + (_depth[Index(x, y)] - _nearDepth) / (_farDepth - _nearDepth) * -2f * near;
            }

            internal static FrameView Draw(List<(Mesh mesh, Matrix4x4 toPortal, int pass)> parts, float halfSpan,
                float imageCenter, int size, bool fromBehind, out string problem)
            {
                // Built-in shader that draws a flat colour; without it nothing can be measured.
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null)
                {
                    problem = "no colour shader";
                    return null;
                }

                // Culling is off so faces seen from either side draw. Depth writes and
                // less-or-equal testing keep the nearest surface.
                var frameMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = Color.white };
                var nearMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = Color.green };
                var farMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = Color.blue };
                foreach (Material material in new[] { frameMaterial, nearMaterial, farMaterial })
                {
                    material.SetInt("_Cull", (int)CullMode.Off);
                    material.SetInt("_ZWrite", 1);
                    material.SetInt("_ZTest", (int)CompareFunction.LessEqual);
                }

                var quad = new Mesh { hideFlags = HideFlags.HideAndDontSave };
                quad.vertices = new[]
                {
                    new Vector3(-1f, -1f), new Vector3(1f, -1f), new Vector3(1f, 1f), new Vector3(-1f, 1f),
                };
                quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };

                RenderTexture colourTarget = RenderTexture.GetTemporary(size, size, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                RenderTexture depthTarget = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.Depth);
                RenderTexture depthCopy = RenderTexture.GetTemporary(size, size, 0,
                    RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear);
                var colourPixels = new Texture2D(size, size, TextureFormat.RGBA32, false, true);
                var depthPixels = new Texture2D(size, size, TextureFormat.RFloat, false, true);
                RenderTexture previous = RenderTexture.active;
                try
                {
                    float markerDepth = fromBehind ? -MarkerDepth : MarkerDepth;
                    using (var commands = new CommandBuffer { name = "PortalPreview portal shape" })
                    {
                        commands.SetRenderTarget(colourTarget, depthTarget);
                        commands.ClearRenderTarget(true, true, Color.clear);

                        // Looking at the frame square on from well in front of
                        // it, or from well behind it.
                        Matrix4x4 view = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(
                            new Vector3(0f, imageCenter, 2f * markerDepth),
                            Quaternion.Euler(0f, fromBehind ? 0 : 180, 0f),
                            Vector3.one).inverse;
                        commands.SetViewProjectionMatrices(view,
                            Matrix4x4.Ortho(-halfSpan, halfSpan, -halfSpan, halfSpan, 1f, 200f));

                        foreach (var part in parts)
                            commands.DrawMesh(part.mesh, part.toPortal, frameMaterial, part.pass, 0);

                        // A green marker on the near side, a blue one on the far.
                        float markerX = (fromBehind ? -1 : 1) * halfSpan * MarkerAt;
                        // The markers go near the top corner, 95% of the half span out. The near
                        // one sits on the camera's side at ±50 m, the far one mirrored in x at the
                        // opposite depth.
                        float markerY = imageCenter + halfSpan * MarkerAt;
                        Vector3 markerScale = Vector3.one * halfSpan * MarkerSize;
                        commands.DrawMesh(quad, Matrix4x4.TRS(new Vector3(markerX, markerY, markerDepth),
                            Quaternion.identity, markerScale), nearMaterial, 0, 0);
                        commands.DrawMesh(quad, Matrix4x4.TRS(new Vector3(-markerX, markerY, -markerDepth),
                            Quaternion.identity, markerScale), farMaterial, 0, 0);

                        // The depth buffer cannot be read back directly, so it is copied into a
                        // float texture first. The copy is queued, so it runs after the draws.
                        commands.Blit(depthTarget, depthCopy);
                        Graphics.ExecuteCommandBuffer(commands);
                    }

                    RenderTexture.active = colourTarget;
                    colourPixels.ReadPixels(new Rect(0f, 0f, size, size), 0, 0, false);
                    RenderTexture.active = depthCopy;
                    depthPixels.ReadPixels(new Rect(0f, 0f, size, size), 0, 0, false);

                    var frame = new FrameView
                    {
                        _colour = colourPixels.GetPixels32(),
                        _depth = depthPixels.GetRawTextureData<float>().ToArray(),
                        _size = size,
                        _center = imageCenter,
                        _pixel = halfSpan * 2f / size,
                        _fromBehind = fromBehind,
                    };

                    // Which way up the picture came back: the near marker is
                    // where the flips put it.
                    int nearIndex = -1;
                    // The image may come back flipped either way. Each of the four flips is tried
                    // until the near marker's spot reads green.
                    foreach (var (flipX, flipY) in new[] { (false, false), (true, false), (false, true), (true, true) })
                    {
                        frame._flipX = flipX;
                        frame._flipY = flipY;
                        int index = frame.Index((fromBehind ? -1 : 1) * halfSpan * MarkerAt,
                            imageCenter + halfSpan * MarkerAt);
                        Color32 colour = frame._colour[index];
                        if (colour.g >= 128 && colour.r < 128 && colour.b < 128)
                        {
                            nearIndex = index;
                            break;
                        }
                    }
                    if (nearIndex < 0)
                    {
                        problem = "the frame was not drawn";
                        return null;
                    }

                    // The far marker lies mirrored in x. It must show blue, or the frame has
                    // hidden it and the depth scale cannot be set.
                    int farIndex = frame.Index((fromBehind ? 1 : -1) * halfSpan * MarkerAt,
                        imageCenter + halfSpan * MarkerAt);
                    Color32 far = frame._colour[farIndex];
                    if (far.b < 128 || far.r >= 128 || far.g >= 128)
                    {
                        problem = "the frame's far marker is hidden";
                        return null;
                    }

                    frame._nearDepth = frame._depth[nearIndex];
                    frame._farDepth = frame._depth[farIndex];
                    // Written as a negated comparison so a NaN depth also fails.
                    if (!(Mathf.Abs(frame._farDepth - frame._nearDepth) > 0.0001f))
                    {
                        problem = "the frame's depth was not drawn";
                        return null;
                    }

                    problem = null;
                    return frame;
                }
                finally
                {
                    // Restores the previous render target and frees every temporary object on all
                    // paths, including the early returns.
                    RenderTexture.active = previous;
                    RenderTexture.ReleaseTemporary(colourTarget);
                    RenderTexture.ReleaseTemporary(depthTarget);
                    RenderTexture.ReleaseTemporary(depthCopy);
                    UnityEngine.Object.Destroy(colourPixels);
                    UnityEngine.Object.Destroy(depthPixels);
                    UnityEngine.Object.Destroy(quad);
                    UnityEngine.Object.Destroy(frameMaterial);
                    UnityEngine.Object.Destroy(nearMaterial);
                    UnityEngine.Object.Destroy(farMaterial);
                }
            }
        }
    }
}
