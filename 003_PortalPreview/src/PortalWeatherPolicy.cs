/*
 * Maps a weather or particle identity string to snow, rain or none by case-insensitive substring
 * checks. It also combines the flags that allow a portal's precipitation to animate.
 */
using System;

namespace PortalPreview
{
    /// <summary>Portal-local precipitation classification and consent rules.</summary>
    internal static class PortalWeatherPolicy
    {
        internal const string MeshPrefix = "Frozen portal precipitation: ";
        internal static PortalPrecipitation Classify(string identity)
        {
            if (string.IsNullOrEmpty(identity)) return PortalPrecipitation.None;
            // These rain kinds are excluded first because their names contain "rain" and would
            // otherwise be classed as rain.
            if (identity.IndexOf("AshRain", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identity.IndexOf("CinderRain", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identity.IndexOf("SlimeRain", StringComparison.OrdinalIgnoreCase) >= 0) return PortalPrecipitation.None;
            // Snow is tested before rain, so a name containing both, such as "SnowRain", is
            // classed as snow.
            if (identity.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                identity.IndexOf("blizzard", StringComparison.OrdinalIgnoreCase) >= 0)
                return PortalPrecipitation.Snow;
            return identity.IndexOf("rain", StringComparison.OrdinalIgnoreCase) >= 0
                ? PortalPrecipitation.Rain : PortalPrecipitation.None;
        }

        /// <summary>
        /// Animation needs all three flags set and no interior; any single failing condition blocks
        /// it.
        /// </summary>
        internal static bool CanAnimate(bool enabled, bool reconstruction,
                                        bool weatherData, bool interior) =>
            enabled && reconstruction && weatherData && !interior;
    }
}
