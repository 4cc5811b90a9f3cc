using System;

namespace PortalPreview
{
    /// <summary>One-time migration from the removed capture-mode setting.</summary>
    internal static class SnapshotUpdatesMigration
    {
        internal const string OldSection = "Portal preview";
        internal const string OldKey = "Capture mode";
        internal const string NewKey = "Snapshot updates";

        /// <summary>"DuringTeleport" / "OnFirstLink" from the old field.
        /// Anything else needs no migration.</summary>
        internal static SnapshotUpdates? FromCaptureMode(string value)
        {
            // Matching is case-sensitive after trimming; null returns null.
            switch (value?.Trim())
            {
                case "DuringTeleport":
                    return SnapshotUpdates.EveryTrip;
                case "OnFirstLink":
                    return SnapshotUpdates.WhenChanged;
                default:
                    return null;
            }
        }
    }
}
