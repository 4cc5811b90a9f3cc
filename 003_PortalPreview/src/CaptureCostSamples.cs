using System;
using System.Collections.Generic;

namespace PortalPreview;

// Recent measured costs of captures of one scene, on this computer. No effect
// until there are at least three of them, kept to the most recent seven: adding
// an eighth drops the oldest. The median is compared, never averaged,
// because one bad sample from a process competing for the machine shouldn't
// stand for anything.
internal sealed class CaptureCostSamples
{
    internal const int Keep = 7;
    internal const int MinSamples = 3;
    // No two stored samples from closer than this.
    internal const float MinSecondsBetween = 10f;

    private readonly List<float> _samples = new List<float>();
    private readonly List<float> _sorted = new List<float>();

    internal int Count => _samples.Count;
    internal bool Valid => _samples.Count >= MinSamples;

    // Only a repeated capture of a scene that isn't being timed, and not too
    // soon after the last sample.
    internal static bool WantsSample(int capturesOfScene, bool sceneTimed,
        float secondsSinceLast)
        => capturesOfScene >= 2
           && !sceneTimed
           && secondsSinceLast >= MinSecondsBetween;

    internal void Add(float ms)
    {
        // Rejects zero, negatives, NaN and infinities, so the median only ever sees real timings.
        if (!(ms > 0f) || float.IsInfinity(ms)) return;
        _samples.Add(ms);
        // The list never holds more than Keep entries, oldest first, so index 0 is the one to
        // drop.
        if (_samples.Count > Keep) _samples.RemoveAt(0);
    }

    internal float MedianMs
    {
        get
        {
            if (_samples.Count == 0) return 0f;
            // Sorting happens on a reused copy so the arrival order in _samples, which decides
            // eviction, stays intact.
            _sorted.Clear();
            _sorted.AddRange(_samples);
            _sorted.Sort();
            int m = _sorted.Count / 2;
            // With an even count the two middle values are averaged: samples 4, 6, 9, 20 give 7.5.
            return _sorted.Count % 2 == 1 ? _sorted[m] : (_sorted[m - 1] + _sorted[m]) / 2f;
        }
    }
}
