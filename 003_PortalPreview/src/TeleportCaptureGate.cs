/*
 * Tracks one teleport's wait for the screen fade, so capture runs only after the screen was fully
 * opaque on an earlier frame. Begin arms the gate with a 3-second deadline. ObserveScreen is fed
 * the fade alpha, and CanCapture and ScreenMissing read that state until Reset.
 */
namespace PortalPreview
{
    /// <summary>Capture/fade state machine for one teleport.
    /// Capture waits for an opaque screen fade observed in an earlier frame.</summary>
    internal sealed class TeleportCaptureGate
    {
        internal bool Active { get; private set; }
        private float _started;
        private float _deadline;
        private int _opaqueFrame = -1;
        private int _lastFrame = -1;
        private int _frames;
        private bool _screenSeen;

        internal void Begin(float now)
        {
            Active = true;
            _started = now;
            _deadline = now + 3f;
            _opaqueFrame = -1;
            _lastFrame = -1;
            _frames = 0;
            _screenSeen = false;
        }

        /// <summary>
        /// Waiting ends at the deadline, or early when no fade screen has appeared after both 0.25
        /// s and 3 observed frames.
        /// </summary>
        internal bool Waiting(float now) => Active && now < _deadline &&
            (_screenSeen || now < _started + NoScreenSeconds || _frames < NoScreenFrames);

        internal void ObserveScreen(int frame, float alpha)
        {
            // Several calls in the same frame count as one frame.
            if (frame != _lastFrame)
            {
                _lastFrame = frame;
                _frames++;
            }
            if (alpha > 0f) _screenSeen = true;
            // Any alpha below 0.999 restarts the opaque run; otherwise the first opaque frame of
            // the run is kept.
            if (alpha < 0.999f) _opaqueFrame = -1;
            else if (_opaqueFrame < 0) _opaqueFrame = frame;
        }

        internal bool ScreenMissing(float now) =>
            Active && !_screenSeen && now >= _started + NoScreenSeconds && _frames >= NoScreenFrames;

        /// <summary>
        /// Opaque first seen at frame 10 allows capture from frame 11, not during frame 10.
        /// </summary>
        internal bool CanCapture(float now, int frame) =>
            Waiting(now) && _opaqueFrame >= 0 && frame > _opaqueFrame;

        internal void Reset()
        {
            Active = false;
            _opaqueFrame = -1;
        }

        internal const float NoScreenSeconds = 0.25f;
        internal const int NoScreenFrames = 3;
    }
}
