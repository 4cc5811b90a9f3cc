using System;
using System.Collections.Generic;

namespace PortalPreview
{
    /// <summary>Preview quality policy: what each tier captures and how continuous updates pace.</summary>
    internal static class PreviewQualityPolicy
    {
        internal const float MovingSpacing = 2f;
        internal const float SettleDistance = 0.1f;
        internal const float AheadShare = 0.8f;
        internal const float MaxReach = 2f;
        internal const float CentreFalloff = 64f;
        internal const float MainSwitchRatio = 1.25f;

        internal static PreviewQuality ForTier(HardwareTier tier) =>
            tier == HardwareTier.Low ? PreviewQuality.Medium : PreviewQuality.High;

        internal static PreviewQuality Resolve(PreviewQualitySetting setting, HardwareTier tier) =>
            setting == PreviewQualitySetting.Auto ? ForTier(tier) : (PreviewQuality)((int)setting - 1);

        /// <summary>Zero keeps the historical behaviour: refresh when the player stops.</summary>
        internal static float Spacing(PreviewQuality quality, float baseSpacing) =>
            quality == PreviewQuality.Low || baseSpacing <= 0f
                ? 0f : quality == PreviewQuality.Medium ? baseSpacing * 2f : baseSpacing;
        internal static float Reach(float spacing, float minimum) =>
            Math.Max(minimum, Math.Min(spacing / AheadShare, MaxReach));
        /// <summary>
        /// Never more than 1.6, i.e. MovingSpacing times 0.8.
        /// </summary>
        internal static float Ahead(float spacing) => Math.Min(spacing, MovingSpacing * 0.8f);
        internal static bool Settle(PreviewQuality quality, bool moving, bool anyCapture, float nearestCapture) =>
            quality != PreviewQuality.Low && !moving && anyCapture && nearestCapture > SettleDistance;
        /// <summary>How much of the screen a portal plane occupies, from its world corners, counting
        /// only the part in front of the eye.</summary>
        internal static float ScreenScore(float[] corners, float tanHalfFovY, float aspect, float near)
        {
            // The part in front of the camera, by clipping the quad at its near plane. A quad that
            // straddles the camera would otherwise project at its nearest corner and read as the
            // whole screen.
            int count = corners.Length / 3;
            // Shared scratch lists keep this allocation-free per frame, so the method is not
            // reentrant and must be called from one thread.
            var front = Front; front.Clear();
            for (int index = 0; index < count; index++)
            {
                int other = (index + 1) % count;
                var a = (x: corners[3 * index], y: corners[3 * index + 1], z: corners[3 * index + 2]);
                var b = (x: corners[3 * other], y: corners[3 * other + 1], z: corners[3 * other + 2]);
                // Corners at or past near count as in front; a sign flip between neighbours adds
                // the crossing point on the near plane (Sutherland-Hodgman).
                bool aInFront = a.z >= near, bInFront = b.z >= near;
                if (aInFront) front.Add(a);
                if (aInFront != bInFront)
                {
                    float amount = (near - a.z) / (b.z - a.z);
                    front.Add((a.x + (b.x - a.x) * amount, a.y + (b.y - a.y) * amount, near));
                }
            }
            // Invalid field of view or aspect, including NaN, scores zero.
            if (front.Count < 3 || !(tanHalfFovY > 0f) || !(aspect > 0f)) return 0f;

            var polygon = ScreenA; polygon.Clear();
            foreach (var corner in front)
                polygon.Add((0.5f + 0.5f * corner.x / (corner.z * tanHalfFovY * aspect),
                             0.5f + 0.5f * corner.y / (corner.z * tanHalfFovY)));
            var spare = ScreenB;
            // Clips against x >= 0, x <= 1, y >= 0 and y <= 1 in turn; each pass swaps the two
            // lists.
            ClipToScreen(ref polygon, ref spare, 0f, false, true);
            ClipToScreen(ref polygon, ref spare, 1f, false, false);
            ClipToScreen(ref polygon, ref spare, 0f, true, true);
            ClipToScreen(ref polygon, ref spare, 1f, true, false);
            if (polygon.Count < 3) return 0f;

            // An area fraction weighted by the centroid's distance from the screen centre.
            double area = 0, cx = 0, cy = 0;
            for (int index = 0; index < polygon.Count; index++)
            {
                var p = polygon[index]; var q = polygon[(index + 1) % polygon.Count];
                double cross = (double)p.x * q.y - (double)q.x * p.y;
                area += cross; cx += (p.x + q.x) * cross; cy += (p.y + q.y) * cross;
            }
            if (Math.Abs(area) < 1e-9) return 0f;
            cx /= 3 * area; cy /= 3 * area;
            double ox = cx - 0.5, oy = cy - 0.5;
            // Example: a quarter-screen area centred on screen scores 0.25; moved 0.25 off-centre
            // it drops to 0.25/5 = 0.05.
            var score = Math.Abs(area) / 2 / (1 + CentreFalloff * (ox * ox + oy * oy));
            return double.IsNaN(score) ? 0f : (float)score;
        }

        private static readonly List<(float x, float y, float z)> Front =
            new List<(float, float, float)>(8);
        private static readonly List<(float x, float y)> ScreenA = new List<(float, float)>(16),
                                                 ScreenB = new List<(float, float)>(16);

        private static void ClipToScreen(ref List<(float x, float y)> polygon,
                                        ref List<(float x, float y)> spare,
                                        float edge, bool vertical, bool low)
        {
            var clipped = spare; clipped.Clear();
            for (int index = 0; index < polygon.Count; index++)
            {
                var a = polygon[index]; var b = polygon[(index + 1) % polygon.Count];
                float aValue = vertical ? a.y : a.x, bValue = vertical ? b.y : b.x;
                bool aInside = low ? aValue >= edge : aValue <= edge;
                bool bInside = low ? bValue >= edge : bValue <= edge;
                if (aInside) clipped.Add(a);
                if (aInside != bInside)
                {
                    float amount = (edge - aValue) / (bValue - aValue);
                    clipped.Add((a.x + (b.x - a.x) * amount, a.y + (b.y - a.y) * amount));
                }
            }
            // Swaps the buffers so the output becomes the next input without allocating.
            spare = polygon; polygon = clipped;
        }

        /// <summary>The main portal's index, from each portal's screen height and the one held
        /// last frame. The largest usable height wins unless the held portal is within
        /// a quarter of it, so two portals that occlude one another do not flip
        /// between them on adjacent frames.</summary>
        internal static int MainView(IReadOnlyList<float> screenHeights, int incumbent)
        {
            int best = -1;
            for (int index = 0; index < screenHeights.Count; index++)
                if (screenHeights[index] > 0f &&
                    (best < 0 || screenHeights[index] > screenHeights[best]))
                    best = index;
            if (best < 0 || incumbent < 0 || incumbent >= screenHeights.Count ||
                !(screenHeights[incumbent] > 0f)) return best;
            // Example: held portal 0.4, best 0.48 stays with the held one; best 0.5 (exactly 1.25
            // times) switches.
            return !(screenHeights[best] >= screenHeights[incumbent] * MainSwitchRatio) ? incumbent : best;
        }

        /// <summary>Whether this portal may capture this frame: the main portal always
        /// may, every other portal only while the player stands still.</summary>
        internal static bool MayCapture(bool mainView, bool moving) => mainView || !moving;

        /// <summary>While continuous updates are off, a portal ahead on the route stays
        /// off the queue while the player is moving, so nothing is captured before
        /// arriving; a portal already close enough, or arrival, frees it back up.</summary>
        internal static bool KeepsCaptures(bool mayCapture, float nearestCapture, float reach) =>
            mayCapture || nearestCapture <= reach;
    }
}
