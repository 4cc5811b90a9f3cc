/*
 * Answers conservative box-visibility queries for the space seen through a portal opening, using
 * captured distance cube maps. Points builds the sample positions and NeedsFace tells which faces
 * each one must supply. Add turns missing hits into infinity, builds a per-face max pyramid and
 * widens a running bound of finite hit points that SurfaceBounds reports. Visible rejects a box
 * that no sample sees, then halves it along its longest axis and accepts as soon as some piece is
 * seen. Each per-sample test projects the box onto each face and compares the farthest stored
 * distance over the covered texels with the box's distance.
 */
using System;
using System.Collections.Generic;

namespace PortalPreview;

/// <summary>
/// Conservative visibility through a portal opening. Distance cube maps are captured at sample
/// points in front of and behind the opening. A box counts as visible when some sample's
/// farthest recorded surface, over the texels the box covers, reaches at least as far as the box.
/// </summary>
internal sealed class PortalApertureVisibility
{

    /// <summary>
    /// The forward axis of each rendered cube face, in the order +X, -X, +Y, -Y, +Z, -Z.
    /// </summary>
    internal static readonly Vec[] FaceForward =
    {
        new Vec(1, 0, 0), new Vec(-1, 0, 0),
        new Vec(0, 1, 0), new Vec(0, -1, 0),
        new Vec(0, 0, 1), new Vec(0, 0, -1),
    };

    /// <summary>
    /// The up axis of each face, in the same order; the +Y and -Y faces use -Z and +Z as up. Texel
    /// rows advance along it.
    /// </summary>
    internal static readonly Vec[] FaceUp =
    {
        new Vec(0, 1, 0), new Vec(0, 1, 0),
        new Vec(0, 0, -1), new Vec(0, 0, 1),
        new Vec(0, 1, 0), new Vec(0, 1, 0),
    };

    internal static Vec FaceRight(int face) => FaceRightVectors[face];

    /// <summary>
    /// Right is up × forward; for +X, (0,1,0) × (1,0,0) = (0,0,-1). Texel columns advance along it.
    /// </summary>
    private static readonly Vec[] FaceRightVectors =
    {
        Vec.Cross(FaceUp[0], FaceForward[0]), Vec.Cross(FaceUp[1], FaceForward[1]),
        Vec.Cross(FaceUp[2], FaceForward[2]), Vec.Cross(FaceUp[3], FaceForward[3]),
        Vec.Cross(FaceUp[4], FaceForward[4]), Vec.Cross(FaceUp[5], FaceForward[5]),
    };

    /// <summary>
    /// Corner index bits 0, 1 and 2 pick the sign along U0, U1 and U2. The first four pairs differ
    /// in bit 0, the next four in bit 1 and the last four in bit 2, giving the box's 12 edges.
    /// </summary>
    private static readonly int[] EdgeStarts = { 0, 2, 4, 6, 0, 1, 4, 5, 0, 1, 2, 3 };
    private static readonly int[] EdgeEnds = { 1, 3, 5, 7, 2, 3, 6, 7, 4, 5, 6, 7 };

    /// <summary>How far in front of the front plane and behind the back plane the sample points stand.</summary>
    internal const float PlaneClearance = 0.01f;

    /// <summary>Boxes closer than this to a sample are always visible from it.</summary>
    internal const float NearDistance = 0.05f;

    /// <summary>
    /// Distances at or beyond this are sky and do not count toward the surface bounds. A missing
    /// hit is stored as infinity, which this includes.
    /// </summary>
    internal const float SkyDistance = 60000f;

    /// <summary>A query uses the finest pyramid level at which the covered texels span fewer than this many cells on each axis.</summary>
    private const int QueryCells = 8;
    /// <summary>
    /// Depth of halving in Visible, so one box is tried as at most 16 leaf pieces.
    /// </summary>
    private const int Splits = 4;
    /// <summary>
    /// A piece whose largest half-extent is below this is accepted once seen, without further
    /// splitting.
    /// </summary>
    private const float MinSplit = 0.25f;
    /// <summary>
    /// Near-plane depth for projecting onto a face; geometry closer than this is clipped away so
    /// the projection never divides by zero or negative depth.
    /// </summary>
    private const float FacePlaneCut = 0.001f;

    internal readonly int FaceSize;

    /// <summary>
    /// Running axis-aligned bound of world-space hit points across all samples; min and max mean
    /// nothing until this is set.
    /// </summary>
    private bool _anySurface;
    private Vec _surfaceMin;
    private Vec _surfaceMax;

    private readonly List<Sample> _samples = new List<Sample>();
    /// <summary>
    /// Unit ray direction per texel, split by component. Built the first time a face arrives and
    /// then shared by all samples, since it depends only on face and texel.
    /// </summary>
    private readonly float[][] _dx = new float[6][];
    private readonly float[][] _dy = new float[6][];
    private readonly float[][] _dz = new float[6][];

    internal int SampleCount => _samples.Count;

    internal PortalApertureVisibility(int faceSize)
    {
        // Pyramid halves down to 1×1, so the size must be a power of two: 6 fails because 6 & 5 =
        // 4, and 8 passes because 8 & 7 = 0.
        if (faceSize < 2 || (faceSize & (faceSize - 1)) != 0)
            throw new ArgumentException("Face size must be a power of two, at least 2.");
        FaceSize = faceSize;
    }

    /// <summary>
    /// Maps a texel index to its center in [-1,1]; with FaceSize 4, index 0 gives -0.75 and index 3
    /// gives 0.75.
    /// </summary>
    private float TexelCenter(int i) => (i + 0.5f) / FaceSize * 2f - 1f;

    /// <summary>
    /// The sample points for an opening: its center, then a grid just in front of the front plane
    /// and a grid just behind the back plane, each covering the padded opening.
    /// </summary>
    internal static List<Point> Points(float width, float height, float centerHeight, float frontPlane, float backPlane, Vec center, float pad, int grid)
    {
        if (grid < 2)
            throw new ArgumentException("A grid needs its corners.");
        // The center sample has side 0, so it is unsided and uses all six faces. The total is 1 +
        // 2·grid², e.g. 19 for grid 3.
        List<Point> points = new List<Point> { new Point(center, 0) };
        float halfWidth = width * 0.5f + pad;
        // The grid's bottom row stays at least NearDistance above zero height.
        float bottom = Math.Max(NearDistance, centerHeight - height * 0.5f - pad);
        float top = centerHeight + height * 0.5f + pad;
        // Both grid edges are included; e.g. width 2, pad 0.1 and grid 3 give halfWidth 1.1, a
        // step of 1.1 and x = -1.1, 0, 1.1.
        float stepX = 2f * halfWidth / (grid - 1);
        float stepY = (top - bottom) / (grid - 1);
        foreach (int side in new[] { 1, -1 })
        {
            // Side 1 sits past the front plane and side -1 sits past the back plane.
            float z = side == 1 ? frontPlane + PlaneClearance : backPlane - PlaneClearance;
            for (int row = 0; row < grid; row++)
            {
                for (int column = 0; column < grid; column++)
                    points.Add(new Point(new Vec(-halfWidth + column * stepX, bottom + row * stepY, z), side));
            }
        }
        return points;
    }

    /// <summary>Whether a sample on the given side needs the given face: a sided sample skips the face pointing back through the opening.</summary>
    internal static bool NeedsFace(int side, int face)
    {
        // A sided sample omits the face opposite the normal (0,0,side) that Add gives it: face 5
        // for side 1 and face 4 for side -1.
        if (side == 0) return true;
        return face != (side == 1 ? 5 : 4);
    }

    /// <summary>
    /// Faces are indexed like FaceForward, each holding FaceSize² distances by row then column. A
    /// null face gets no pyramid and FarthestSurface skips it.
    /// </summary>
    internal void Add(Point point, float[][] faces)
    {
        if (faces == null || faces.Length != 6)
            throw new ArgumentException("Six faces expected.");
        Sample sample = new Sample
        {
            Origin = point.Origin,
            Sided = point.Side != 0,
            Normal = new Vec(0f, 0f, point.Side),
            Offset = point.Side * point.Origin.Z,
        };
        for (int face = 0; face < 6; face++)
        {
            if (faces[face] == null) continue;
            if (faces[face].Length != FaceSize * FaceSize)
                throw new ArgumentException("Face size mismatch.");
            // Sanitizing first makes missing hits infinitely far in queries, which leans toward
            // visible, while the SkyDistance test keeps them out of the bounds.
            float[] distances = Sanitized(faces[face]);
            sample.Far[face] = Pyramid(distances);
            IncludeSurfaces(face, point.Origin, distances);
        }
        _samples.Add(sample);
    }

    /// <summary>
    /// Returns false, with default vectors, until some finite hit has been recorded.
    /// </summary>
    internal bool SurfaceBounds(out Vec min, out Vec max)
    {
        min = _surfaceMin;
        max = _surfaceMax;
        return _anySurface;
    }

    /// <summary>
    /// Non-finite points are ignored, and the first accepted point seeds both ends.
    /// </summary>
    private void IncludeSurface(Vec p)
    {
        if (!p.Finite) return;
        if (!_anySurface)
        {
            _surfaceMin = _surfaceMax = p;
            _anySurface = true;
            return;
        }
        _surfaceMin = new Vec(Math.Min(_surfaceMin.X, p.X), Math.Min(_surfaceMin.Y, p.Y), Math.Min(_surfaceMin.Z, p.Z));
        _surfaceMax = new Vec(Math.Max(_surfaceMax.X, p.X), Math.Max(_surfaceMax.Y, p.Y), Math.Max(_surfaceMax.Z, p.Z));
    }

    private void IncludeSurfaces(int face, Vec origin, float[] distances)
    {
        if (_dx[face] == null)
        {
            int size = FaceSize;
            float[] xs = _dx[face] = new float[size * size];
            float[] ys = _dy[face] = new float[size * size];
            float[] zs = _dz[face] = new float[size * size];
            for (int row = 0; row < size; row++)
            {
                for (int column = 0; column < size; column++)
                {
                    // The direction is normalized, so a stored distance is measured along the ray,
                    // not as depth along the face's forward axis.
                    Vec direction = (FaceForward[face] + FaceRightVectors[face] * TexelCenter(column) + FaceUp[face] * TexelCenter(row)).Normalized;
                    xs[row * size + column] = direction.X;
                    ys[row * size + column] = direction.Y;
                    zs[row * size + column] = direction.Z;
                }
            }
        }
        float[] dx = _dx[face];
        float[] dy = _dy[face];
        float[] dz = _dz[face];
        float minX = float.PositiveInfinity, minY = minX, minZ = minX;
        float maxX = float.NegativeInfinity, maxY = maxX, maxZ = maxX;
        for (int i = 0; i < distances.Length; i++)
        {
            float distance = distances[i];
            // The negated test also skips NaN.
            if (!(distance < SkyDistance)) continue;
            float x = dx[i] * distance;
            float y = dy[i] * distance;
            float z = dz[i] * distance;
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
            if (z < minZ) minZ = z;
            if (z > maxZ) maxZ = z;
        }
        // No hit nearer than SkyDistance leaves minX at +∞, above maxX.
        if (minX > maxX) return;
        // Only the two extreme corners of this face's hit bound are merged, which is enough for an
        // axis-aligned bound.
        IncludeSurface(origin + new Vec(minX, minY, minZ));
        IncludeSurface(origin + new Vec(maxX, maxY, maxZ));
    }

    /// <summary>Negative distances are missing hits and become infinity.</summary>
    private static float[] Sanitized(float[] distances)
    {
        float[] result = new float[distances.Length];
        for (int i = 0; i < result.Length; i++)
        {
            float distance = distances[i];
            // NaN also fails the test and becomes infinity.
            result[i] = distance >= 0f ? distance : float.PositiveInfinity;
        }
        return result;
    }

    /// <summary>A max pyramid: each level holds the farthest distance of the four texels below it.</summary>
    private float[][] Pyramid(float[] level0)
    {
        // Level 0 is the sanitized array itself. FaceSize 8 gives levels of size 8, 4, 2 and 1. An
        // infinite texel makes every coarser cell above it infinite.
        List<float[]> levels = new List<float[]> { level0 };
        for (int size = FaceSize / 2; size >= 1; size /= 2)
        {
            float[] below = levels[levels.Count - 1];
            float[] level = new float[size * size];
            int belowSize = size * 2;
            for (int row = 0; row < size; row++)
            {
                for (int column = 0; column < size; column++)
                {
                    // This is the top-left texel of the 2×2 block; with belowSize 4, row 1 and
                    // column 1 read indices 10, 11, 14 and 15.
                    int index = row * 2 * belowSize + column * 2;
                    level[row * size + column] = Math.Max(Math.Max(below[index], below[index + 1]), Math.Max(below[index + belowSize], below[index + belowSize + 1]));
                }
            }
            levels.Add(level);
        }
        return levels.ToArray();
    }

    internal bool Visible(Box box)
    {
        // A non-finite box, or having no samples yet, counts as visible.
        if (!box.Finite || _samples.Count == 0) return true;
        // One corner buffer is shared through the whole recursion; each Sees call overwrites it
        // before reading.
        return Visible(box, new Vec[8], Splits);
    }

    private bool Visible(Box box, Vec[] corners, int splits)
    {
        bool seen = false;
        foreach (Sample sample in _samples)
        {
            if (Sees(sample, box, corners))
            {
                seen = true;
                break;
            }
        }
        // A part lies inside the box, so it is no nearer to any sample, reaches no further past a
        // sample's plane and projects onto no more texels. An unseen whole therefore has no seen
        // part.
        if (!seen) return false;

        float largest = Math.Max(box.E0, Math.Max(box.E1, box.E2));
        // Recursion ends here, and a piece that was seen is accepted.
        if (splits == 0 || largest < MinSplit) return true;

        // Only on the top call, a core of half-extent at most 0.125 around the center is tried
        // first, as a quick accept when the middle is seen.
        if (splits == Splits)
        {
            Box core = new Box(box.Center, box.U0, box.U1, box.U2, Math.Min(box.E0, 0.125f), Math.Min(box.E1, 0.125f), Math.Min(box.E2, 0.125f));
            foreach (Sample sample in _samples)
            {
                if (Sees(sample, core, corners)) return true;
            }
        }

        // Ties favor U0, then U1.
        int axisIndex = largest == box.E0 ? 0 : largest == box.E1 ? 1 : 2;
        Vec axis = axisIndex == 0 ? box.U0 : axisIndex == 1 ? box.U1 : box.U2;
        float half = largest * 0.5f;
        // E.g. E0 = 2 along U0 gives two halves centered at ±1 along U0 with E0 = 1; either one
        // being seen is enough.
        foreach (float offset in new[] { -half, half })
        {
            Box part = new Box(box.Center + axis * offset, box.U0, box.U1, box.U2,
                axisIndex == 0 ? half : box.E0, axisIndex == 1 ? half : box.E1, axisIndex == 2 ? half : box.E2);
            if (Visible(part, corners, splits - 1)) return true;
        }
        return false;
    }

    private bool Sees(Sample sample, Box box, Vec[] corners)
    {
        for (int i = 0; i < 8; i++)
            corners[i] = box.Corner(i) - sample.Origin;
        // A sided sample rejects a box with no corner strictly beyond the sample along its Normal;
        // NaN also rejects.
        if (sample.Sided)
        {
            float farthest = float.NegativeInfinity;
            foreach (Vec corner in corners)
                farthest = Math.Max(farthest, Vec.Dot(sample.Normal, corner));
            if (!(farthest > 0f)) return false;
        }
        float distance = box.Distance(sample.Origin);
        // Within NearDistance, including a sample inside the box at distance 0, the box is
        // accepted without reading the maps.
        if (!(distance > NearDistance)) return true;
        // The tolerance grows with distance: at distance 10 the threshold is 10 − 0.06 = 9.94. If
        // no face covers the box the result is −∞, so the test fails.
        float threshold = distance - (0.03f + 0.003f * distance);
        return FarthestSurface(sample, corners) >= threshold;
    }

    /// <summary>
    /// Per face, bounds the box's part in front of the cut plane in face coordinates, then takes
    /// the pyramid maximum over that rectangle.
    /// </summary>
    private float FarthestSurface(Sample sample, Vec[] corners)
    {
        float farthest = float.NegativeInfinity;
        for (int face = 0; face < 6; face++)
        {
            if (sample.Far[face] == null) continue;
            Vec forward = FaceForward[face];
            Vec up = FaceUp[face];
            Vec right = FaceRightVectors[face];
            float u0 = float.PositiveInfinity;
            float u1 = float.NegativeInfinity;
            float v0 = float.PositiveInfinity;
            float v1 = float.NegativeInfinity;
            bool any = false;
            for (int i = 0; i < 8; i++)
            {
                float z = Vec.Dot(corners[i], forward);
                // u is the right component over depth and v is the up component over depth,
                // matching the TexelCenter layout of columns and rows.
                if (z >= FacePlaneCut)
                {
                    Include(corners[i], z, right, up, ref u0, ref u1, ref v0, ref v1);
                    any = true;
                }
            }
            // Edges crossing the cut plane add their crossing point, so the rectangle covers the
            // clipped box rather than only the in-front corners. An endpoint exactly on the plane
            // is already included as a corner.
            for (int edge = 0; edge < 12; edge++)
            {
                Vec start = corners[EdgeStarts[edge]];
                Vec end = corners[EdgeEnds[edge]];
                float startDepth = Vec.Dot(start, forward) - FacePlaneCut;
                float endDepth = Vec.Dot(end, forward) - FacePlaneCut;
                if ((startDepth < 0f && endDepth > 0f) || (startDepth > 0f && endDepth < 0f))
                {
                    // t = startDepth/(startDepth − endDepth) lies strictly between 0 and 1; depths
                    // 0.3 and −0.1 give 0.75.
                    Include(start + (end - start) * (startDepth / (startDepth - endDepth)), FacePlaneCut, right, up, ref u0, ref u1, ref v0, ref v1);
                    any = true;
                }
            }
            // Faces whose rectangle misses [-1,1]² are skipped, and the rest are clamped to the
            // face.
            if (any && !(u1 < -1f) && !(u0 > 1f) && !(v1 < -1f) && !(v0 > 1f))
                farthest = Math.Max(farthest, Query(sample.Far[face], Math.Max(u0, -1f), Math.Min(u1, 1f), Math.Max(v0, -1f), Math.Min(v1, 1f)));
        }
        return farthest;
    }

    private static void Include(Vec p, float z, Vec right, Vec up, ref float u0, ref float u1, ref float v0, ref float v1)
    {
        float u = Vec.Dot(p, right) / z;
        float v = Vec.Dot(p, up) / z;
        u0 = Math.Min(u0, u);
        u1 = Math.Max(u1, u);
        v0 = Math.Min(v0, v);
        v1 = Math.Max(v1, v);
    }

    private float Query(float[][] levels, float u0, float u1, float v0, float v1)
    {
        int size = FaceSize;
        // Pads one texel on each side, then clamps. With size 8, u0 = −0.3 gives floor(2.8) − 1 =
        // 1, and u1 = 0.3 gives floor(5.2) + 1 = 6.
        int column0 = Clamp((int)Math.Floor((u0 + 1f) * 0.5f * size) - 1, size);
        int column1 = Clamp((int)Math.Floor((u1 + 1f) * 0.5f * size) + 1, size);
        int row0 = Clamp((int)Math.Floor((v0 + 1f) * 0.5f * size) - 1, size);
        int row1 = Clamp((int)Math.Floor((v1 + 1f) * 0.5f * size) + 1, size);
        int level = 0;
        // Coarsens until the shifted index spans differ by less than QueryCells on both axes, or
        // the 1×1 level is reached. With size 64 and columns 0..63, it stops at level 3 with cells
        // 0..7.
        while (level + 1 < levels.Length
               && ((column1 >> level) - (column0 >> level) >= QueryCells || (row1 >> level) - (row0 >> level) >= QueryCells))
            level++;
        float[] cells = levels[level];
        int levelSize = size >> level;
        float farthest = float.NegativeInfinity;
        // Shifted indices cover every requested texel, so the coarse maximum is never below the
        // fine one.
        for (int row = row0 >> level; row <= row1 >> level; row++)
        {
            for (int column = column0 >> level; column <= column1 >> level; column++)
                farthest = Math.Max(farthest, cells[row * levelSize + column]);
        }
        return farthest;
    }

    private static int Clamp(int value, int size)
    {
        if (value < 0) return 0;
        return value < size ? value : size - 1;
    }

    internal readonly struct Vec
    {
        internal readonly float X;
        internal readonly float Y;
        internal readonly float Z;

        internal Vec(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vec operator +(Vec a, Vec b) => new Vec(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec operator -(Vec a, Vec b) => new Vec(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec operator *(Vec a, float s) => new Vec(a.X * s, a.Y * s, a.Z * s);

        internal static float Dot(Vec a, Vec b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        internal static Vec Cross(Vec a, Vec b) =>
            new Vec(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        internal float Length => (float)Math.Sqrt(Dot(this, this));

        internal Vec Normalized => this * (1f / Length);

        /// <summary>
        /// A NaN or infinite component, or a sum that overflows, makes the sum non-finite.
        /// </summary>
        internal bool Finite => !float.IsNaN(X + Y + Z) && !float.IsInfinity(X + Y + Z);
    }

    internal readonly struct Box
    {
        internal readonly Vec Center;
        internal readonly Vec U0;
        internal readonly Vec U1;
        internal readonly Vec U2;
        internal readonly float E0;
        internal readonly float E1;
        internal readonly float E2;

        internal Box(Vec center, Vec u0, Vec u1, Vec u2, float e0, float e1, float e2)
        {
            Center = center;
            U0 = u0;
            U1 = u1;
            U2 = u2;
            E0 = e0;
            E1 = e1;
            E2 = e2;
        }

        /// <summary>
        /// Bits 0, 1 and 2 of i pick the sign along U0, U1 and U2, and E0–E2 are half-extents. E.g.
        /// i = 5 (binary 101) gives +E0, −E1, +E2.
        /// </summary>
        internal Vec Corner(int i) =>
            Center + U0 * ((i & 1) == 0 ? -E0 : E0) + U1 * ((i & 2) == 0 ? -E1 : E1) + U2 * ((i & 4) == 0 ? -E2 : E2);

        /// <summary>
        /// Negative or NaN extents fail the comparisons.
        /// </summary>
        internal bool Finite =>
            Center.Finite && U0.Finite && U1.Finite && U2.Finite
            && E0 >= 0f && E1 >= 0f && E2 >= 0f && !float.IsInfinity(E0 + E1 + E2);

        internal float Distance(Vec point)
        {
            Vec offset = point - Center;
            // Distance is the excess beyond the half-extent on each axis, combined
            // Euclidean-style, and 0 inside the box. An offset of 3 along U0 with E0 = 1 gives d0
            // = 2.
            float d0 = Math.Max(0f, Math.Abs(Vec.Dot(offset, U0)) - E0);
            float d1 = Math.Max(0f, Math.Abs(Vec.Dot(offset, U1)) - E1);
            float d2 = Math.Max(0f, Math.Abs(Vec.Dot(offset, U2)) - E2);
            return (float)Math.Sqrt(d0 * d0 + d1 * d1 + d2 * d2);
        }
    }

    private sealed class Sample
    {
        internal Vec Origin;
        internal Vec Normal;
        internal float Offset;
        internal bool Sided;
        /// <summary>
        /// One pyramid per face, or null for a face that was not supplied.
        /// </summary>
        internal readonly float[][][] Far = new float[6][][];
    }

    internal readonly struct Point
    {
        internal readonly Vec Origin;
        /// <summary>
        /// Side is 0 for the center, 1 for the front grid and −1 for the back grid; Add derives
        /// Sided and Normal from it.
        /// </summary>
        internal readonly int Side;

        internal Point(Vec origin, int side)
        {
            Origin = origin;
            Side = side;
        }
    }
}
