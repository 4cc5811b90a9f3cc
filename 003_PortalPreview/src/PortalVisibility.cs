using System;

namespace PortalPreview
{
    /// <summary>Shared portal range and fade policy for the preview system.
    /// Renderer and capture loops consume this instead of carrying separate copies.</summary>
    internal static class PortalVisibility
    {
        /// <summary>
        /// NaN distance is never in range; the parentheses-free form relies on &amp;&amp; binding
        /// tighter than ||.
        /// </summary>
        internal static bool Active(bool always, float distanceSquared, float radius) =>
            always || !float.IsNaN(distanceSquared) && distanceSquared <= radius * radius;

        /// <summary>Uses a small outer band for already-active effects so frame-level distance
        /// noise at the exact boundary cannot yank and re-animate the same portal.</summary>
        internal static bool Active(bool always, float distanceSquared, float radius, bool wasActive) =>
            Active(always, distanceSquared, wasActive ? radius + CloseMargin(radius) : radius);

        /// <summary>
        /// The hysteresis band is a tenth of the radius but at least one unit, e.g. radius 30 gives
        /// 3 and radius 5 gives 1.
        /// </summary>
        internal static float CloseMargin(float radius) => Math.Max(1f, radius * 0.1f);

        /// <summary>Advances one bounded, time-based visibility fade.</summary>
        internal static float Advance(float progress, bool active, float delta, float seconds)
        {
            // A non-positive duration snaps straight to fully on or off rather than dividing by
            // zero.
            if (seconds <= 0f) return active ? 1f : 0f;
            // Negative frame deltas are clamped so time going backwards never reverses a fade.
            var step = Math.Max(0f, delta) / seconds;
            return active
                ? Math.Min(1f, progress + step)
                : Math.Max(0f, progress - step);
        }
    }
}
