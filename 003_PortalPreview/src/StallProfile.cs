/*
 * Records the time between named marks within one frame from raw Stopwatch timestamps and joins
 * them into a single line of text. Start must come first: it clears earlier parts and notes and
 * sets the reference time. Each Mark measures from that reference time and then moves it forward.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PortalPreview
{
    /// <summary>Frame-time breakdown for the on-demand stall probe: one Stopwatch read per mark.</summary>
    internal static class StallProfile
    {
        private static readonly List<string> Parts = new List<string>();
        private static readonly List<string> Notes = new List<string>();
        private static long _last;

        internal static void Start()
        {
            Parts.Clear();
            Notes.Clear();
            _last = Stopwatch.GetTimestamp();
        }

        internal static void Mark(string part)
        {
            var now = Stopwatch.GetTimestamp();
            var milliseconds = (now - _last) * 1000.0 / Stopwatch.Frequency;
            // Splits under 1 ms are dropped; 2.6 ms since the last mark is recorded as "name 3".
            if (milliseconds >= 1.0) Parts.Add(part + " " + milliseconds.ToString("F0"));
            _last = now;
        }

        internal static void Note(string note)
        {
            // Notes are capped at 16 until the next Start.
            if (Notes.Count < 16) Notes.Add(note);
        }

        internal static string Describe()
        {
            var text = Parts.Count > 0
                ? string.Join(", ", Parts) + " ms (splits under 1 ms omitted)"
                : "no split over 1 ms";
            return Notes.Count > 0 ? text + "; " + string.Join("; ", Notes) : text;
        }
    }
}
