/*
 * Pure index-picking rules for portal snapshots over a list of entries. Nearest finds the closest
 * entry inside the range. Capture takes that index and returns either the entry itself or its
 * mutually linked partner, whichever still needs a snapshot and can capture one. Victim picks the
 * least recently used snapshot to evict, sparing the capture pair. Each method returns an index
 * into the list, or -1 when nothing qualifies, and the range is compared against squared
 * distances.
 */
using System;
using System.Collections.Generic;

namespace PortalPreview
{
    /// <summary>Distance cache policy for portal snapshots.</summary>
    internal static class PortalPreviewCache
    {
        /// <summary>
        /// Id and Target link two portals; only DistanceSquared is compared with a range, while
        /// LastUsed is only ever compared between entries.
        /// </summary>
        internal struct Entry<TKey>
        {
            public TKey Id;
            public TKey Target;
            public bool HasSnapshot;
            public bool CanCapture;
            public float DistanceSquared;
            public float LastUsed;
        }

        /// <summary>Choose the nearest linked portal in range; on an exact tie the earlier entry wins.</summary>
        public static int Nearest<TKey>(IReadOnlyList<Entry<TKey>> entries, float rangeSquared)
        {
            int nearest = -1;
            for (int index = 0; index < entries.Count; index++)
            {
                float distance = entries[index].DistanceSquared;
                // NaN is skipped explicitly because every comparison with NaN is false, so without
                // this check a NaN entry at the front would pass the range test and then never be
                // replaced.
                if (float.IsNaN(distance) || distance > rangeSquared) continue;
                // The strict comparison keeps the earlier index on a tie. Example: distances 9, 4,
                // 4 with a squared range of 16 give index 1.
                if (nearest < 0 || distance < entries[nearest].DistanceSquared) nearest = index;
            }
            return nearest;
        }

        /// <summary>Pick the nearest portal if it still needs a snapshot, otherwise its linked partner in range.</summary>
        public static int Capture<TKey>(
            IReadOnlyList<Entry<TKey>> entries,
            int nearest,
            float rangeSquared)
        {
            if (nearest < 0) return -1;
            Entry<TKey> current = entries[nearest];
            // The nearest entry itself wins when it has no snapshot yet and can capture one.
            if (!current.HasSnapshot && current.CanCapture) return nearest;

            EqualityComparer<TKey> comparer = EqualityComparer<TKey>.Default;
            for (int index = 0; index < entries.Count; index++)
            {
                Entry<TKey> candidate = entries[index];
                // A partner must link back: its Id equals current.Target and its Target equals
                // current.Id, so a one-way link is never chosen. The first qualifying entry in
                // list order is returned.
                if (comparer.Equals(candidate.Id, current.Target) && comparer.Equals(candidate.Target, current.Id)
                    && candidate.CanCapture && !candidate.HasSnapshot && candidate.DistanceSquared <= rangeSquared)
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>Least-recently-used eviction picks the oldest snapshot other than the capture pair.</summary>
        public static int Victim<TKey>(
            IReadOnlyList<Entry<TKey>> entries,
            TKey captureId,
            TKey partnerId)
        {
            EqualityComparer<TKey> comparer = EqualityComparer<TKey>.Default;
            int victim = -1;
            for (int index = 0; index < entries.Count; index++)
            {
                Entry<TKey> candidate = entries[index];
                // Entries without a snapshot have nothing to evict, and the capture pair is
                // excluded by Id.
                if (!candidate.HasSnapshot || comparer.Equals(candidate.Id, captureId) || comparer.Equals(candidate.Id, partnerId)) continue;
                // Smallest LastUsed wins, with the earlier index winning ties; -1 means nothing
                // can be evicted.
                if (victim < 0 || candidate.LastUsed < entries[victim].LastUsed) victim = index;
            }
            return victim;
        }
    }
}
