using System;

namespace PortalPreview;

// A capture that fails gets tried again, after a delay that doubles with each
// failure up to ten minutes.
internal static class CaptureRetry
{
    internal const float MinimumRadius = 32f;
    // Three quarters of the radius, never below MinimumRadius.
    internal static float SmallerRadius(float radius)
        => Math.Max(MinimumRadius, radius * 0.75f);

    internal const float MaximumDelay = 600f;

    /// <summary>
    /// Zero or negative failure counts are treated as one, giving the 30 s minimum.
    /// </summary>
    internal static float Delay(int failures)
        => (float)Math.Min(MaximumDelay, 30.0 * Math.Pow(2.0, Math.Max(0, failures - 1)));
}
