using System;

namespace PortalPreview;

// The cheapest pace that keeps refreshing can be is set by the cost of the
// captures the viewer's size brings in.
internal static class CaptureBudgetPolicy
{
    // A quarter of the frame time may go to captures.
    internal const float Share = 0.25f;
    internal const int MaxFramesBetween = 30;
    // A single capture that needs more than this much of a frame can't be kept
    // smooth at all.
    internal const float ReducedAbove = 12f;
    internal const float MinimalAbove = 24f;
    // Easing back needs the cost to fall below this fraction of the threshold.
    internal const float Hysteresis = 0.8f;

    private static readonly int[] Sizes = { 1024, 1536, 2048, 3072, 4096 };
    private static readonly float[] Factors = { 0.78f, 0.94f, 1f, 1.2f, 1.4f };

    internal static int MinFramesBetween(bool valid, float costMs, float baseMs,
        float share = Share)
    {
        // Without three valid samples or a positive frame time there is nothing to pace by, so
        // every frame may refresh.
        if (!valid || !(costMs > 0f) || !(baseMs > 0f)) return 1;
        // Solves share of a frame spent capturing: the capture cost spread over n frames must not
        // exceed share/(1-share) of a frame. With cost 20 ms, base 16 ms and share 0.25:
        // 0.75*20/(0.25*16) = 3.75, so 4 frames. The small epsilon keeps an exact integer from
        // rounding up to the next one.
        double raw = Math.Ceiling((1f - share) * costMs / (share * baseMs) - 1e-6);
        return (int)Math.Max(1, Math.Min(MaxFramesBetween, raw));
    }

    internal static MeasuredLoad Level(MeasuredLoad current, bool valid,
        float costAtReference)
    {
        if (!valid) return current;
        var wanted = costAtReference > MinimalAbove ? MeasuredLoad.Minimal
            : costAtReference > ReducedAbove ? MeasuredLoad.Reduced
            : MeasuredLoad.Normal;
        // Down as soon as a step-up level is needed; up again only with
        // headroom, so a capture costing about that much can't keep the
        // appearance changing between two of them.
        if (wanted >= current) return wanted;
        // Leaving Minimal needs the cost under 19.2 ms (24 * 0.8); leaving Reduced needs it under
        // 9.6 ms.
        if (current == MeasuredLoad.Minimal && costAtReference >= MinimalAbove * Hysteresis)
            return MeasuredLoad.Minimal;
        return costAtReference >= ReducedAbove * Hysteresis ? MeasuredLoad.Reduced
            : MeasuredLoad.Normal;
    }

    // What a capture at eyeCaptureLimit costs, in terms of the same capture at
    // 2048 lines, by linear interpolation between the measured points.
    internal static float CostAtReference(float costMs, int eyeCaptureLimit)
        => costMs / Factor(eyeCaptureLimit);

    internal static float CostAt(float costAtReference, int eyeCaptureLimit)
        => costAtReference * Factor(eyeCaptureLimit);

    private static float Factor(int eyeCaptureLimit)
    {
        // Limits beyond 4096 keep the last factor, 1.4, rather than extrapolating.
        float f = Factors[Factors.Length - 1];
        if (eyeCaptureLimit <= Sizes[0]) f = Factors[0];
        else
        {
            for (int i = 1; i < Sizes.Length; i++)
                if (eyeCaptureLimit <= Sizes[i])
                {
                    // Between two measured sizes the factor is blended linearly; 1792 lies halfway
                    // from 1536 to 2048, giving 0.97.
                    float t = (eyeCaptureLimit - Sizes[i - 1])
                              / (float)(Sizes[i] - Sizes[i - 1]);
                    f = Factors[i - 1] + (Factors[i] - Factors[i - 1]) * t;
                    break;
                }
        }
        return f;
    }
}
