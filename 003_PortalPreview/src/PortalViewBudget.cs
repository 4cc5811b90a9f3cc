/*
 * Picks which portals may show each frame, up to a limit, and steps each one's fade through
 * PortalVisibility.Advance. Entries are sorted by distance and chosen in that order. The fades of
 * visible entries are advanced next. Hidden selected entries start only while the number of
 * still-visible entries stays under the limit.
 */
using System;
using System.Collections.Generic;

namespace PortalPreview
{
    /// <summary>Selects portals for a frame and propagates their visibility state.</summary>
    internal static class PortalViewBudget
    {
        internal sealed class Entry<T>
        {
            public T Id;
            public float Distance;
            public float Progress;
            public bool Eligible;
            public bool Active;
            public bool Selected;
            public bool Ready = true;
        }

        internal static void Advance<T>(List<Entry<T>> entries, int limit,
                                        float delta, float duration)
        {
            // Active entries sort as if 1 unit nearer. A shown portal at 5 (key 4) beats a hidden
            // one at 4.5 (key 4.5), so near ties do not swap each frame.
            entries.Sort((a, b) =>
                (a.Distance - (a.Active ? 1f : 0f)).CompareTo(
                    b.Distance - (b.Active ? 1f : 0f)));
            var selected = 0;
            foreach (var entry in entries)
                entry.Selected = entry.Eligible && selected++ < limit;

            var active = 0;
            foreach (var entry in entries)
            {
                if (entry.Progress <= 0f)
                {
                    entry.Active = false;
                    continue;
                }
                entry.Active = entry.Selected;
                entry.Progress = PortalVisibility.Advance(
                    entry.Progress, entry.Active, delta, duration);
                if (entry.Progress > 0f) active++;
            }
            foreach (var entry in entries)
            {
                // Fading-out portals still count toward the limit, so a newly selected one waits
                // until enough fades end. With Ready false, an entry takes a slot but stays at
                // progress 0.
                if (!entry.Selected || entry.Progress > 0f || active >= limit) continue;
                entry.Active = true;
                entry.Progress = entry.Ready
                    ? PortalVisibility.Advance(0f, true, delta, duration) : 0f;
                active++;
            }
        }
    }
}
