/*
 * Computes the slope interval along one axis for a span seen from a distance, widened by a reach
 * margin, and rejects non-finite or degenerate input.
 */
using System;

namespace PortalPreview
{
    internal static class PortalCaptureFrustum
    {
        /// <summary>
        /// Example: size 2, offset 0, distance 10 and reach 1 give half 1.1, d2 99 and bounds of
        /// ±0.212; with reach 0 the bounds reduce to a/e and b/e.
        /// </summary>
        internal static bool TryAxis(float size, float eyeOffset, float distance, float reach,
            out float lower, out float upper)
        {
            lower = upper = 0f;
            if (size <= 0f || reach < 0f || distance <= 2f * reach
                || !Finite(size) || !Finite(eyeOffset) || !Finite(distance) || !Finite(reach))
                return false;
            double half = size * 0.5 + 0.1, e = distance, r = reach, d2 = e * e - r * r;
            double a = -half - eyeOffset, b = half - eyeOffset;
            lower = (float)((a * e - r * Math.Sqrt(a * a + d2)) / d2);
            upper = (float)((b * e + r * Math.Sqrt(b * b + d2)) / d2);
            return Finite(lower) && Finite(upper) && lower < upper;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
