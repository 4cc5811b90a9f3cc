/*
 * Decides which pending portal capture request is served on a frame. Each Request records whether
 * it is pending, a sanitized priority, and the frame on which it first became pending. Select
 * returns the index of the winner or -1. Requests that have waited FairWaitFrames or more beat
 * newer ones and among themselves go oldest first, while the rest go by higher priority. Served
 * clears a request once it has been captured.
 */
using System.Collections.Generic;

namespace PortalPreview
{
    /// <summary>Pure Camera-capture policy; Unity-owned request cleanup stays with the portal behaviours.</summary>
    internal static class PortalRefreshScheduler
    {
        internal sealed class Request
        {
            internal bool Pending;
            /// <summary>
            /// The first frame of the current pending stretch, or -1 when the request is not
            /// pending.
            /// </summary>
            internal int Since = -1;
            internal float Priority;

            internal void Update(bool pending, float priority, int frame)
            {
                Pending = pending;
                // A NaN or infinite priority becomes 0, so the priority comparisons in Select stay
                // well ordered.
                Priority = float.IsNaN(priority) || float.IsInfinity(priority) ? 0f : priority;
                if (!pending) { Since = -1; return; }
                // Keeps the earliest frame while the request stays pending, and restarts the count
                // if the frame number goes backwards.
                if (Since < 0 || frame < Since) Since = frame;
            }

            internal void Served()
            {
                Pending = false;
                Since = -1;
            }
        }

        internal const int FairWaitFrames = 8;

        internal static bool MayPrepareCapture(bool requestedNow, bool whenShown, bool shownNearby)
        {
            // True when asked this frame, or when the shown-only mode applies and the portal is
            // shown nearby.
            return requestedNow || (whenShown && shownNearby);
        }

        internal static int Select(IReadOnlyList<Request> requests, int frame)
        {
            int best = -1;
            for (int index = 0; index < requests.Count; index++)
            {
                Request candidate = requests[index];
                if (!candidate.Pending) continue;
                if (best < 0) { best = index; continue; }

                Request current = requests[best];
                // Overdue requests share one FIFO stream. Otherwise nearest wins, with first-ask as a tie-breaker.
                bool candidateOverdue = frame - candidate.Since >= FairWaitFrames;
                bool currentOverdue = frame - current.Since >= FairWaitFrames;
                bool better = candidateOverdue != currentOverdue ? candidateOverdue
                    : candidateOverdue ? candidate.Since < current.Since
                    : candidate.Priority > current.Priority
                      || (candidate.Priority == current.Priority && candidate.Since < current.Since);
                if (better) best = index;
            }
            return best;
        }
    }
}
