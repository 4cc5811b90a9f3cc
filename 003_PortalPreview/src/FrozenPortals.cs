/*
 * Keeps a table of portal endpoints keyed by their network id. From each endpoint it loads a saved
 * scene from a per-world archive, or captures the scene live, and draws it in the opening of every
 * portal linked to that endpoint. Tick runs in Update and does the teleport bookkeeping, one
 * archive load step, one incremental capture step and, once a second, maintenance. It also sets
 * _renderAllowed, which RenderFrame in LateUpdate needs before it draws. Endpoints ask for a
 * capture through Refresh and When, and RetryAt and StableAt set their timing. Departure and
 * arrival captures run in full while a loading screen covers the game. Any unexpected error in
 * Tick or RenderFrame goes to Fail, which clears everything and turns the preview off until
 * 'frozenportal on'.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace PortalPreview
{
    /// <summary>
    /// Shows another place through a linked portal: the scene around each exit
    /// (meshes, terrain, grass and frozen effects) is captured, saved to disk and
    /// drawn in the opening of the portals that lead there.
    /// </summary>
    internal static class FrozenPortals
    {
        /// <summary>
        /// The order of these values matters: Schedule compares them with '&lt;' and keeps the
        /// smaller one of a pending request, so Now wins over WhenShown and WhenShown wins over
        /// AtTeleport.
        /// </summary>
        private enum CaptureWhen
        {
            Now,
            WhenShown,
            AtTeleport
        }

        /// <summary>
        /// One per portal ZDO, keyed by Id. Snapshot holds the scene around this endpoint, and it
        /// is drawn in the openings of the portals whose Target is this Id. Entries made by
        /// Unobserved stand for portals that are not loaded, so their Portal is null.
        /// </summary>
        private sealed class Endpoint
        {
            public ZDOID Id;
            public ZDOID Target;
            public TeleportWorld Portal;
            public PortalSnapshot Snapshot;
            /// <summary>
            /// Set after a fresh capture or a successful position check. SnapshotMatchesEndpoint
            /// falls back on it when the real portal's position cannot be found.
            /// </summary>
            public bool SnapshotVerified;
            /// <summary>
            /// Earliest realtime at which a load or capture may be tried again; 0 allows it at
            /// once.
            /// </summary>
            public float RetryAt;
            /// <summary>
            /// Realtime of last use. MakeRoom passes it to the eviction policy.
            /// </summary>
            public float LastUsed;
            /// <summary>
            /// Set after a capture failure and cleared when the link changes or a capture succeeds.
            /// </summary>
            public bool Reported;
            /// <summary>
            /// Backing field of LastError. It is kept separate so that setting the message also
            /// resets DiskLoadFailed.
            /// </summary>
            private string _lastError;
            /// <summary>
            /// A load failure from disk is worth a bounded retry (the archive may
            /// have been written moments ago); anything else always means the
            /// snapshot was payload-inspected and does not fit this world.
            /// </summary>
            public bool DiskLoadFailed { get; private set; }

            /// <summary>
            /// Any assignment, null included, clears DiskLoadFailed. Only FailDiskLoad leaves the
            /// flag raised.
            /// </summary>
            public string LastError
            {
                get { return _lastError; }
                set { _lastError = value; DiskLoadFailed = false; }
            }

            /// <summary>
            /// The message is set first because the LastError setter lowers the flag. The flag is
            /// raised afterwards so it survives.
            /// </summary>
            public void FailDiskLoad(string message)
            {
                LastError = "disk load failed: " + message;
                DiskLoadFailed = true;
            }

            /// <summary>
            /// Text shown by status and diagnostics. Ready and TryPhysicalTransform set it to null
            /// once nothing blocks the next step.
            /// </summary>
            public string WaitReason;
            /// <summary>
            /// A capture is requested. When says at which moment it may run, and CaptureSteps
            /// clears the flag on success.
            /// </summary>
            public bool Refresh;
            /// <summary>
            /// Lets CaptureOne take this endpoint beyond 24 m once its area is ready. The flag is
            /// dropped as soon as a current scene is resident.
            /// </summary>
            public bool FirstLinkCapture;
            /// <summary>
            /// Stops TryLoad from reading the archive again after it was rejected or proved
            /// unreadable. A successful capture and HealLostGeometry lower it.
            /// </summary>
            public bool SkipArchiveLoad;
            /// <summary>
            /// Ready refuses until this time. Found terrain rebuilds push it 2 s forward.
            /// </summary>
            public float StableAt;
            /// <summary>
            /// Throttles RequestZDO for an endpoint whose ZDO is not known yet to one request every
            /// 2 s.
            /// </summary>
            public float NextZdoRequestAt;
            /// <summary>
            /// Consecutive failed captures. It feeds CaptureRetry.Delay and is reset by a success
            /// or by 'frozenportal refresh'.
            /// </summary>
            public int Failures;
            /// <summary>0 = configured radius; a failure at the size cap lowers it (<see cref="CaptureRetry"/>).</summary>
            public float CaptureRadius;
            /// <summary>
            /// Only meaningful while Refresh is set.
            /// </summary>
            public CaptureWhen When;
            /// <summary>
            /// Set once Observe has seen the live portal, so a later change of target counts as a
            /// relink.
            /// </summary>
            public bool Observed;
            /// <summary>
            /// After an arrival hold timed out, HoldArrival does not hold at this endpoint again
            /// until this time (600 s later).
            /// </summary>
            public float NoArrivalHoldUntil;
            /// <summary>
            /// Scene fingerprint recorded at the last complete save. FingerprintKnown tells an
            /// unread value apart from a known absence: known with null means there is no record,
            /// and ChangedSinceCapture then asks for a recapture.
            /// </summary>
            public ulong? Fingerprint;
            public bool FingerprintKnown;
            /// <summary>
            /// Texture copies of the last capture were not saved yet; the portal
            /// is captured again on the next trip.
            /// </summary>
            public bool CopiesPending;
            /// <summary>
            /// Reused each frame as this portal's entry in ViewBudget, so RenderViews allocates
            /// nothing per candidate.
            /// </summary>
            public readonly PortalViewBudget.Entry<Endpoint> ViewState = new PortalViewBudget.Entry<Endpoint>();
            /// <summary>
            /// NegativeInfinity means not captured in this session. DepartureCaptureReason compares
            /// it with the start of the current stay.
            /// </summary>
            public float CapturedAt = float.NegativeInfinity;
        }

        /// <summary>A saved scene found in the archive directory.</summary>
        private sealed class ArchivedScene
        {
            /// <summary>
            /// Id is rebuilt from the file name, and Position, Rotation and Version come from the
            /// archive header. FindArchivedScene matches Position and Rotation against the real
            /// portal, and the chosen scene may carry an id other than the portal's own.
            /// </summary>
            public string Id;
            public string Path;
            public Vector3 Position;
            public Quaternion Rotation;
            public int Version;
            public DateTime WrittenUtc;
        }

        /// <summary>
        /// With updates on every trip, a departure captured less than this many
        /// seconds ago (since the player arrived) keeps its saved scene.
        /// </summary>
        internal const float RecentCaptureSeconds = 120f;
        /// <summary>
        /// Every known endpoint, observed or placeholder; the key always equals Endpoint.Id.
        /// </summary>
        private static readonly Dictionary<ZDOID, Endpoint> Endpoints = new Dictionary<ZDOID, Endpoint>();
        /// <summary>
        /// Scratch list shared by RetireViews and Maintain. Removals are collected here because a
        /// dictionary cannot be changed while it is enumerated.
        /// </summary>
        private static readonly List<ZDOID> Stale = new List<ZDOID>();
        /// <summary>
        /// Keyed by the entrance portal's id, not by the destination whose scene the view shows.
        /// </summary>
        private static readonly Dictionary<ZDOID, PortalView> Views = new Dictionary<ZDOID, PortalView>();
        /// <summary>
        /// Destination ids whose scenes are on view or fading. Rebuilt by LoadVisible once a
        /// second, it shields those snapshots from eviction in MakeRoom and from pruning in
        /// Maintain.
        /// </summary>
        private static readonly HashSet<ZDOID> VisibleTargets = new HashSet<ZDOID>();
        /// <summary>
        /// Headers of the archive files in _indexedArchiveDirectory. IndexArchivedScenes rebuilds
        /// the list only when that directory changes, and ForgetArchiveIndex empties it.
        /// </summary>
        private static readonly List<ArchivedScene> ArchivedScenes = new List<ArchivedScene>();
        /// <summary>
        /// -1 until EnsureLayer picks a free rendering layer; Clear resets it so the next capture
        /// picks again.
        /// </summary>
        private static int _layer = -1;
        private static string _indexedArchiveDirectory;
        /// <summary>
        /// The ZNet instance the current state belongs to. A different instance means another world
        /// or session, and everything is cleared.
        /// </summary>
        private static ZNet _session;
        /// <summary>
        /// Set by Fail. Enabled reads it, so the preview stays off until Clear runs again.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Realtime of the next once-per-second maintenance pass in Tick.
        /// </summary>
        private static float _maintenanceAt;
        private static string _lastViewDiagnostic;
        private static float _viewDiagnosticAt;
        private static float _statusAt;
        private static string _status = "off";
        /// <summary>
        /// Cleared at the start of every Tick and raised only once Tick finished its work. A frame
        /// whose Update bailed out therefore draws nothing in LateUpdate.
        /// </summary>
        private static bool _renderAllowed;

        /// <summary>
        /// Milliseconds of capture work per frame while playing. StartSceneCapture hands this to
        /// the budget, and CaptureSteps yields whenever it is spent.
        /// </summary>
        internal const double PlayCaptureBudgetMs = 4.0;
        /// <summary>
        /// Longest time HoldArrival keeps the player under the loading screen waiting for a
        /// capture.
        /// </summary>
        internal const float ArrivalHoldSeconds = 4f;
        /// <summary>
        /// The number of network instances must stay unchanged this long before the arrival is
        /// captured.
        /// </summary>
        private const float ArrivalSettleSeconds = 0.5f;
        /// <summary>
        /// A view not requested for this many seconds is disposed by RetireViews.
        /// </summary>
        private const float ViewRetentionSeconds = 20f;
        /// <summary>
        /// Lifetime of a view prepared under the loading screen. The backdropcheck diagnostics
        /// reuse it as their expiry.
        /// </summary>
        private const float InstantArrivalSeconds = 60f;
        /// <summary>
        /// Seconds the prepared arrival view outlives the post-teleport pause.
        /// </summary>
        private const float InstantArrivalGrace = 3f;
        private const string BuildModeWait = "waiting for build mode to end (put the hammer, hoe or cultivator away)";
        /// <summary>
        /// Frame last drawn. It stops a second RenderFrame call in the same frame from stepping the
        /// image capture or refreshing eye captures again.
        /// </summary>
        private static int _renderedFrame = -1;
        /// <summary>
        /// End of the pause after a teleport during which nothing loads, captures or draws, except
        /// the prepared arrival view.
        /// </summary>
        private static float _resumePreviewAt;
        /// <summary>
        /// The single running archive load. TryLoad refuses to start another while it is set, and
        /// _loading names its endpoint.
        /// </summary>
        private static IEnumerator<PortalSnapshot> _loadSteps;
        private static Endpoint _loading;
        /// <summary>
        /// Timestamp and accumulated main-thread time of the current load, reported once it
        /// finishes.
        /// </summary>
        private static long _loadStarted;
        private static double _loadWorkMs;
        /// <summary>
        /// At most one incremental capture runs at a time. StartSceneCapture aborts any previous
        /// one.
        /// </summary>
        private static SceneCaptureJob _sceneCapture;
        /// <summary>
        /// Folder chosen by 'frozenportal backdropcheck'. CaptureSteps consumes it after the first
        /// prepared capture.
        /// </summary>
        private static string _viewDiagnostics;
        private static float _diagnosticsUntil;
        /// <summary>
        /// Backing list returned by Candidates. Each call clears it, so a list returned earlier is
        /// overwritten by the next call.
        /// </summary>
        private static readonly List<Endpoint> CandidateBuffer = new List<Endpoint>();
        private static readonly List<ViewCandidate> Renderable = new List<ViewCandidate>();
        /// <summary>
        /// Reused by Candidates to avoid allocating six planes per call.
        /// </summary>
        private static readonly Plane[] FrustumPlanes = new Plane[6];
        /// <summary>The game's private list of heightmaps that currently receive late updates.</summary>
        private static readonly FieldInfo LoadedHeightmaps =
            AccessTools.Field(typeof(Heightmap), "s_heightmaps");
        /// <summary>
        /// The exit the local player is travelling to (the Target of the portal entered). It is
        /// None outside a trip, and Maintain never prunes it.
        /// </summary>
        private static ZDOID _arrival;
        /// <summary>
        /// Departure endpoint queued for capture during the current teleport, or None.
        /// </summary>
        private static ZDOID _teleportCapture;
        /// <summary>
        /// HoldDeparture treats a move of 1 m or more from here as the player being moved before
        /// the screen covered the game.
        /// </summary>
        private static Vector3 _departurePlayerPosition;
        private static readonly TeleportCaptureGate TeleportGate = new TeleportCaptureGate();
        /// <summary>
        /// Previous tick's teleport state; the change from true to false marks the end of a trip.
        /// </summary>
        private static bool _wasTeleporting;
        /// <summary>
        /// True when the last trip or departure had no loading screen. CaptureOne then captures
        /// during play instead of waiting for one.
        /// </summary>
        private static bool _screenlessTeleports;
        /// <summary>
        /// Raised whenever the loading screen shows any alpha during the current teleport.
        /// </summary>
        private static bool _screenSeenThisTeleport;
        /// <summary>Largest render cost of a frame in the current logging interval, ms.</summary>
        private static double _frameCostMaxMs;
        /// <summary>
        /// Set after DestinationLighting threw once. Relighting stays off for the session and views
        /// keep their captured lighting.
        /// </summary>
        private static bool _lightingFailed;
        /// <summary>
        /// The first missed departure is logged as a warning. Later ones go only to the diagnostic
        /// log.
        /// </summary>
        private static bool _missedDepartureReported;
        /// <summary>
        /// The departure's Refresh, When and FirstLinkCapture as they were before Traversed forced
        /// a capture. RestoreDeparturePending puts them back when the capture did not happen.
        /// </summary>
        private static ValueTuple<bool, CaptureWhen, bool> _departurePending;
        /// <summary>
        /// 0 means no arrival hold has started. Otherwise the hold ends at this realtime.
        /// </summary>
        private static float _arrivalHoldUntil;
        /// <summary>
        /// Set by ReleaseArrival so the current trip is decided only once.
        /// </summary>
        private static bool _arrivalHoldDone;
        /// <summary>
        /// Last count of network instances seen while holding the arrival; -1 forces a fresh start
        /// of the settle timer.
        /// </summary>
        private static int _arrivalInstances = -1;
        private static float _arrivalInstancesSince;
        /// <summary>
        /// Entrance whose view PrepareArrivalView made ready under the loading screen. Through
        /// ArrivalOnly it may draw during the post-teleport pause.
        /// </summary>
        private static ZDOID _instantArrival;
        /// <summary>
        /// Arrival whose preparation threw. PrepareArrivalView does not try it again every frame.
        /// </summary>
        private static ZDOID _arrivalPreparationFailed;
        /// <summary>
        /// Realtime at which the prepared arrival view loses its special standing.
        /// </summary>
        private static float _instantArrivalUntil;
        /// <summary>
        /// Realtime of the last traversal, i.e. the start of the stay at the current place.
        /// </summary>
        private static float _stayStartedAt = float.NegativeInfinity;

        /// <summary>
        /// Cache of each {world, save} archive directory, probed once per session
        /// (migration check).
        /// </summary>
        private static readonly Dictionary<string, string> ArchiveDirectories = new Dictionary<string, string>();

        /// <summary>Eye captures measured this session (<see cref="CaptureBudgetPolicy.CostAtReference"/>).</summary>
        private static readonly CaptureCostSamples CaptureCost = new CaptureCostSamples();
        /// <summary>
        /// Starts far in the past so the first eye capture is never delayed by CaptureInterval.
        /// </summary>
        private static int _lastEyeCaptureFrame = -1000;

        /// <summary>Render cost of recent frames, ms (play frames that carried no eye capture).</summary>
        private static readonly float[] FrameRing = new float[120];
        /// <summary>
        /// Scratch copy of FrameRing, sorted to take the median.
        /// </summary>
        private static readonly float[] FrameSorted = new float[120];
        /// <summary>
        /// Number of valid samples in FrameRing, up to 120.
        /// </summary>
        private static int _frameRingCount;
        /// <summary>
        /// Slot the next sample goes into; it wraps to 0 after 119.
        /// </summary>
        private static int _frameRingNext;
        /// <summary>
        /// 0 until a median has been computed. MeasureCaptureCost treats 0 as not yet measured.
        /// </summary>
        private static float _frameMedianMs;
        /// <summary>
        /// Per phase name, the realtime before which ReportStall stays quiet.
        /// </summary>
        private static readonly Dictionary<string, float> NextStallReportAt = new Dictionary<string, float>();
        private static float _nextSlowFrameLogAt;
        /// <summary>
        /// Counters for the 5-second frame cost summary in RenderFrame, reset after each log line.
        /// </summary>
        private static int _frameCostSlow;
        private static int _frameCostCaptures;
        /// <summary>Render cost accumulated over the current interval, ms.</summary>
        private static double _frameCostMs;
        /// <summary>
        /// Frames counted in the current summary interval.
        /// </summary>
        private static int _frameCostFrames;
        /// <summary>
        /// Start of the current 5-second summary interval; 0 until the first frame.
        /// </summary>
        private static float _frameCostAt;
        /// <summary>
        /// Reads Portal.transform, so it may only sort endpoints with a loaded portal, as
        /// Candidates guarantees.
        /// </summary>
        private static readonly Comparison<Endpoint> NearestFirst = (a, b) =>
            DistanceSquaredToPlayer(a).CompareTo(DistanceSquaredToPlayer(b));
        /// <summary>
        /// One entry per renderable view, in the same order, rebuilt every frame for
        /// PortalRefreshScheduler.
        /// </summary>
        private static readonly List<PortalRefreshScheduler.Request> RefreshRequests =
            new List<PortalRefreshScheduler.Request>();
        /// <summary>
        /// Per renderable view, its screen score, or 0 when hidden. It runs parallel to Renderable
        /// and is read by PreviewQualityPolicy.MainView.
        /// </summary>
        private static readonly List<float> ScreenHeights = new List<float>();
        /// <summary>The one view whose screen area earlier frames settled on (see <see cref="PreviewQualityPolicy.MainView"/>).</summary>
        private static ZDOID _mainView = ZDOID.None;
        /// <summary>Backdrop atmosphere of each displayed portal.</summary>
        private static readonly Dictionary<ZDOID, AtmosphereState> Atmospheres =
            new Dictionary<ZDOID, AtmosphereState>();
        /// <summary>
        /// Scratch list of atmosphere keys to remove after enumeration.
        /// </summary>
        private static readonly List<ZDOID> EndedAtmospheres = new List<ZDOID>();
        /// <summary>Scenes rendered this frame, whose art is withheld from all real scenes (<see cref="PortalAtmosphere"/>).</summary>
        private static readonly List<PortalSnapshot> RenderedScenes = new List<PortalSnapshot>();
        /// <summary>This pass's view order, reused between frames (<see cref="RenderViews"/>).</summary>
        private static readonly List<PortalViewBudget.Entry<Endpoint>> ViewBudget =
            new List<PortalViewBudget.Entry<Endpoint>>();
        /// <summary>
        /// Pairs the entrance endpoint and its view with the destination's snapshot shown in it.
        /// </summary>
        private struct ViewCandidate
        {
            public Endpoint Endpoint;
            public PortalSnapshot Snapshot;
            public PortalView View;
        }

        /// <summary>How long the departing view stays filmable after a capture is asked for.</summary>
        private const float EyeCaptureRetentionSeconds = 2f;

        /// <summary>Spacing of re-lighting a resident snapshot, in seconds.</summary>
        private const float RelightSpacing = 10f;

        /// <summary>Portal image capture in progress, resumed across frames.</summary>
        private static IEnumerator<PortalCapture> _captureSteps;
        /// <summary>
        /// Snapshot that _captureSteps is building an image for. StopImageCapture always clears
        /// both together.
        /// </summary>
        private static PortalSnapshot _capturing;

        /// <summary>The atmosphere effect of one displayed portal and the destination lighting it describes.</summary>
        private sealed class AtmosphereState
        {
            /// <summary>
            /// Owned by this state and disposed when the portal's atmosphere ends or on Clear.
            /// </summary>
            internal readonly PortalAtmosphere Effect = new PortalAtmosphere();
            /// <summary>
            /// Null when DestinationLighting could not give an environment for the destination.
            /// </summary>
            internal EnvSetup Environment;
            /// <summary>
            /// UpdateAtmospheres looks the environment up again every 2 s or when the target
            /// changes.
            /// </summary>
            internal float CheckAt;
            /// <summary>
            /// The destination the environment was looked up for; a relink forces a new lookup.
            /// </summary>
            internal ZDOID Target;
        }

        /// <summary>One incremental capture step per frame (see <see cref="StepSceneCapture"/>).</summary>
        private sealed class SceneCaptureJob
        {
            /// <summary>
            /// The endpoint being captured. StepSceneCapture aborts the job if the Endpoints entry
            /// for this id is no longer this object.
            /// </summary>
            public Endpoint Capture;
            /// <summary>
            /// The CaptureSteps enumerator. Each MoveNext runs until the budget is spent.
            /// </summary>
            public IEnumerator<bool> Steps;
            /// <summary>
            /// Restarted before every step, so the limit applies per frame, not to the whole
            /// capture.
            /// </summary>
            public CaptureBudget Budget;
            /// <summary>
            /// Timestamp the capture, save and prepare timings are measured from.
            /// </summary>
            public long Started;
            /// <summary>
            /// Frames that yielded. The reported frame total is this plus one.
            /// </summary>
            public int Frames;
            /// <summary>
            /// Longest single step, for the capture log line.
            /// </summary>
            public double LongestStepMs;
            /// <summary>
            /// StallProfile text of the longest step; only filled for budgeted captures.
            /// </summary>
            public string LongestStepDetail;
            /// <summary>The scene is taken; only saving and preparing it remain.</summary>
            public bool SceneTaken;
        }

        /// <summary>Where captured portal scenes are saved (see <see cref="PortalSnapshot.ArchivePath"/>).</summary>
        internal static string SnapshotRoot
        {
            // BepInEx root, then cache/PortalPreview/PortalSnapshots.
            get { return Path.Combine(Paths.BepInExRootPath, "cache", "PortalPreview", "PortalSnapshots"); }
        }

        /// <summary>The former location of portal snapshots (shared with FastLoading before v1.4.2).</summary>
        internal static string LegacySnapshotRoot
        {
            // The earlier folder AdoptLegacySnapshots moves from; same layout as SnapshotRoot.
            get { return Path.Combine(Paths.BepInExRootPath, "cache", "FastLoading", "PortalSnapshots"); }
        }

        /// <summary>
        /// Needs a running world, since it reads ZNet.instance's world UID. The result is cached
        /// per root and world by ArchiveDirectoryFor.
        /// </summary>
        private static string ArchiveDirectory { get { return ArchiveDirectoryFor(SnapshotRoot, ZNet.instance.GetWorldUID().ToString()); } }

        /// <summary>
        /// The {world, save} directory, migrating the one named by the original
        /// game's snapshot revision to the short one. When the move fails the
        /// original directory stays in use.
        /// </summary>
        internal static string ArchiveDirectoryFor(string root, string world)
        {
            // Root and world joined with '|' form the cache key. For example, root "C:\r" and
            // world "42" give "C:\r|42".
            string key = root + "|" + world;
            string cached;
            if (ArchiveDirectories.TryGetValue(key, out cached))
            {
                return cached;
            }
            // Both candidates sit under root/world. They differ only in the last folder: the short
            // revision name or the game's revision name.
            string directory = Path.Combine(root, world, PortalSnapshot.RevisionFolder);
            string original = Path.Combine(root, world, PortalSnapshot.GameRevision);
            // Migrates only when the short folder is absent and the long one exists. With neither
            // present, the short path is returned and saving creates it.
            if (!Directory.Exists(directory) && Directory.Exists(original))
            {
                try
                {
                    Directory.Move(original, directory);
                }
                catch (Exception exception)
                {
                    PortalPreviewPlugin.Log.LogError("[portal preview] Could not shorten the snapshot folder " + original +
                                 " (" + exception.Message + "); it stays in use.");
                    directory = original;
                }
            }
            // A failed move is cached too, so the move is attempted once per session and the
            // original folder stays in use.
            ArchiveDirectories[key] = directory;
            return directory;
        }
        /// <summary>
        /// The profile's visible-portal limit, clamped to 1 through 16.
        /// </summary>
        private static int MaxVisible { get { return Mathf.Clamp(HardwareProfile.MaxVisiblePortals, 1, 16); } }

        /// <summary>
        /// Maximum endpoint snapshots kept in RAM. More than <see cref="MaxVisible"/>
        /// may remain available for quick return, while visible snapshots are never
        /// evicted (<see cref="HardwareProfile.MaxResidentSnapshots"/>).
        /// </summary>
        private static int MaxSnapshots { get { return Mathf.Max(MaxVisible + 1, Mathf.Clamp(HardwareProfile.MaxResidentSnapshots, 2, 128)); } }

        /// <summary>
        /// Move snapshots saved by FastLoading (shared its folder until v1.4.2)
        /// into the current location, once per session.
        /// </summary>
        internal static void AdoptLegacySnapshots()
        {
            try
            {
                // Moves only when the old folder exists and the new one does not; existing
                // snapshots are never merged.
                if (!Directory.Exists(LegacySnapshotRoot) || Directory.Exists(SnapshotRoot))
                {
                    return;
                }
                // Directory.Move needs the destination's parent to exist.
                Directory.CreateDirectory(Path.GetDirectoryName(SnapshotRoot));
                Directory.Move(LegacySnapshotRoot, SnapshotRoot);
                PortalPreviewPlugin.Diag("[portal preview] Snapshots saved by FastLoading moved to " + SnapshotRoot);
            }
            catch (Exception exception)
            {
                PortalPreviewPlugin.Log.LogError("[portal preview] Could not move FastLoading's snapshots (" + exception.Message +
                             "); portals are captured again.");
            }
        }

        /// <summary>
        /// Off while the config is missing, disabled, or after Fail, until Clear resets _failed.
        /// </summary>
        public static bool Enabled { get { return PortalPreviewPlugin.Cfg != null && PortalPreviewPlugin.Cfg.Enabled.Value && !_failed; } }

        /// <summary>
        /// Registers the setting handlers and the console command. Each call adds the handlers
        /// again.
        /// </summary>
        public static void Initialize()
        {
            PortalPreviewPlugin.Diag(HardwareProfile.Describe());
            // Nothing in the world may decide the water settings before a portal session starts.
            PortalView.BindWaterReflection(null);
            // Changing the capture radius or the mesh limits forgets every endpoint's shrunk
            // radius, so the next capture uses the new settings.
            PortalPreviewPlugin.Cfg.FrozenPortalRadius.SettingChanged += ResetCaptureRadii;
            PortalPreviewPlugin.Cfg.FrozenPortalMaxRenderers.SettingChanged += ResetCaptureRadii;
            PortalPreviewPlugin.Cfg.FrozenPortalMaxUniqueVertices.SettingChanged += ResetCaptureRadii;
            // args[1] is the action, and 'status' is used when none is given. Branches that end
            // without return fall through to the status report at the end; those that return print
            // only their own message.
            new Terminal.ConsoleCommand("frozenportal", "Frozen 3D portals: on, off, status, clear (RAM), refresh (nearby)", args =>
            {
                string action = args.Length > 1 ? args[1].ToLowerInvariant() : "status";
                if (action == "on")
                {
                    // Clear also resets _failed, so 'on' restarts a preview disabled by an error.
                    Clear();
                    PortalPreviewPlugin.Cfg.Enabled.Value = true;
                    _status = "enabled; waiting for a loaded wooden or stone portal";
                }
                else if (action == "off")
                {
                    PortalPreviewPlugin.Cfg.Enabled.Value = false;
                    Clear();
                }
                else if (action == "clear") { Clear(); _status = "RAM cache cleared; saved snapshots retained on disk"; }
                else if (action == "backdropcheck")
                {
                    // Writes nothing when no connected portal is within 24 m. Otherwise the nearby
                    // captures are scheduled and the timestamped folder stays armed for 60 s or
                    // until the first capture uses it.
                    if (RefreshNearby() == 0) { args.Context.AddString("No connected portal within 24 m to capture."); return; }
                    string folder = Path.Combine(Paths.BepInExRootPath, "cache", "PortalPreview", "diagnostics", "backdrop-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                    Directory.CreateDirectory(folder);
                    PortalSnapshot.BackdropDiagnostics = folder;
                    _viewDiagnostics = folder;
                    _diagnosticsUntil = Time.realtimeSinceStartup + InstantArrivalSeconds;
                    args.Context.AddString("The next capture of a nearby portal writes a panorama and view comparison to " + folder);
                }
                else if (action == "refresh")
                {
                    RefreshNearby();
                }
                else if (action == "log")
                {
                    // Session-only switch for detailed diagnostics; nothing is saved.
                    if (args.Length != 3 || (args[2] != "on" && args[2] != "off")) { args.Context.AddString("Usage: frozenportal log on|off"); return; }
                    PortalPreviewPlugin.Verbose = args[2] == "on";
                    args.Context.AddString("Portal diagnostics " + (PortalPreviewPlugin.Verbose ? "enabled" : "disabled") + " for this session.");
                    return;
                }
                else if (action == "lighting")
                {
                    // Compares the lighting DestinationLighting computes at the player's position
                    // with the live lighting.
                    if (Player.m_localPlayer == null) { args.Context.AddString("Enter a world first."); return; }
                    string comparison = "Lighting computed/live here: " +
                                        DestinationLighting.CompareWithLive(Player.m_localPlayer.transform.position);
                    args.Context.AddString(comparison);
                    PortalPreviewPlugin.Log.LogInfo("[portal preview] " + comparison);
                    return;
                }
                else if (action == "cleanup")
                {
                    // Cleanup needs ArchiveDirectory, which needs a running world.
                    if (ZNet.instance == null) { args.Context.AddString("Enter a world first."); return; }
                    PortalCleanup.Start(ArchiveDirectory);
                    _status = "cleanup of stale saved scenes started; 'frozenportal status' shows the result";
                }
                else if (action == "mode")
                {
                    // 'always' shows views at any distance; 'approach' only within the approach
                    // radius.
                    if (args.Length != 3 || (args[2] != "always" && args[2] != "approach")) { args.Context.AddString("Usage: frozenportal mode always|approach"); return; }
                    PortalPreviewPlugin.Cfg.FrozenPortalAlwaysVisible.Value = args[2] == "always";
                }
                else if (action == "profile")
                {
                    HardwareProfileSetting setting;
                    // Enum.TryParse ignores case here, so "High" and "high" both work.
                    if (args.Length != 3 || !Enum.TryParse(args[2], true, out setting)) { args.Context.AddString("Usage: frozenportal profile auto|low|medium|high|ultra|custom"); return; }
                    PortalPreviewPlugin.Cfg.HardwareProfile.Value = setting;
                    // Numeric overrides would survive a profile change and override it.
                    PreviewConfig config = PortalPreviewPlugin.Cfg;
                    // Non-zero numeric overrides would replace the profile's values, so they are
                    // reset to 0 ('follow the profile').
                    if (config.FrozenPortalResolution.Value > 0 || config.FrozenPortalMaxVisible.Value > 0 || config.FrozenPortalMaxResident.Value > 0)
                    {
                        config.FrozenPortalResolution.Value = 0;
                        config.FrozenPortalMaxVisible.Value = 0;
                        config.FrozenPortalMaxResident.Value = 0;
                        args.Context.AddString("Resolution, Max visible portals and Max resident snapshots follow the profile again (set to 0).");
                    }
                }
                else if (action == "count" || action == "radius" || action == "spiral" || action == "memory")
                {
                    float value;
                    // A comma is accepted as the decimal separator, then parsed with the invariant
                    // culture. NaN and infinity are refused.
                    if (args.Length != 3 ||
                        !float.TryParse(args[2].Replace(',', '.'), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out value) ||
                        float.IsNaN(value) || float.IsInfinity(value))
                    {
                        args.Context.AddString("Usage: frozenportal " + action + " <number>"); return;
                    }
                    if (action == "count")
                    {
                        // 0 or below hands the choice back to the profile. Otherwise the value is
                        // rounded and clamped: "count 20" stores 16 and "count 2.6" stores 3.
                        PortalPreviewPlugin.Cfg.FrozenPortalMaxVisible.Value = value <= 0 ? 0 : Mathf.Clamp(Mathf.RoundToInt(value), 1, 16);
                    }
                    if (action == "memory")
                    {
                        // Same rule with the range 2-128: "memory 1" stores 2.
                        PortalPreviewPlugin.Cfg.FrozenPortalMaxResident.Value = value <= 0 ? 0 : Mathf.Clamp(Mathf.RoundToInt(value), 2, 128);
                    }
                    if (action == "radius")
                    {
                        // Clamped to 1-100 m; the same clamp applies wherever the radius is read.
                        PortalPreviewPlugin.Cfg.FrozenPortalApproachRadius.Value = Mathf.Clamp(value, 1f, 100f);
                    }
                    if (action == "spiral")
                    {
                        // Reveal time clamped to 0-5 s.
                        PortalPreviewPlugin.Cfg.FrozenPortalRevealSeconds.Value = Mathf.Clamp(value, 0f, 5f);
                    }
                }
                else if (action == "recapture")
                {
                    float metres;
                    // Distances outside 0.02-1 m are refused instead of clamped. The value lives
                    // only for this session.
                    if (args.Length != 3 ||
                        !float.TryParse(args[2].Replace(',', '.'), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out metres) || metres < 0.02f || metres > 1f)
                    {
                        args.Context.AddString("Usage: frozenportal recapture <metres, 0.02-1; 0.3 by default>");
                        return;
                    }
                    PortalView.EyeRecaptureDistance = metres;
                    _status = string.Format("eye recapture every {0:F2} m (diagnostic, not saved)", metres);
                }
                else if (action == "pair")
                {
                    if (args.Length != 3 || (args[2] != "on" && args[2] != "off"))
                    {
                        args.Context.AddString("Usage: frozenportal pair on|off");
                        return;
                    }
                    PortalView.EyePrediction = args[2] == "on";
                    _status = "eye capture pair " + args[2] + " (diagnostic, not saved)";
                }
                else if (action == "mainview")
                {
                    if (args.Length != 3 || (args[2] != "on" && args[2] != "off"))
                    {
                        args.Context.AddString("Usage: frozenportal mainview on|off");
                        return;
                    }
                    PortalView.MainViewOnly = args[2] == "on";
                    _status = "main view only " + args[2] + " (diagnostic, not saved)";
                }
                else if (action == "load")
                {
                    MeasuredLoad forced;
                    // Accepts any MeasuredLoad name, or "auto", which returns to the measured load
                    // (null).
                    if (args.Length != 3 || (!Enum.TryParse(args[2], true, out forced) && args[2] != "auto"))
                    {
                        args.Context.AddString("Usage: frozenportal load normal|reduced|minimal|auto");
                        return;
                    }
                    HardwareProfile.ForcedLoad = args[2] == "auto" ? (MeasuredLoad?)null : forced;
                    _status = "load " + args[2] + " (diagnostic, not saved)";
                }
                else if (action == "buffers")
                {
                    // Switches whether portal views write depth and motion vectors; runtime only.
                    if (args.Length != 3 || (args[2] != "on" && args[2] != "off"))
                    {
                        args.Context.AddString("Usage: frozenportal buffers on|off");
                        return;
                    }
                    PortalView.WriteVirtualBuffers = args[2] == "on";
                    _status = "portal depth and motion vectors " +
                        (PortalView.WriteVirtualBuffers ? "written" : "not written (diagnostic)");
                }
                else if (action != "status")
                {
                    args.Context.AddString("Usage: frozenportal on|off|status|clear|refresh|backdropcheck|cleanup|lighting|buffers on|off|pair on|off|mainview on|off|load normal|reduced|minimal|auto|recapture <m>; profile auto|low|medium|high|ultra|custom; mode always|approach; count|radius|spiral|memory <number> (count and memory 0: the profile's)");
                    return;
                }
                // One summary line built from the current status text, limits, mode, update
                // setting and lighting setting.
                args.Context.AddString("Frozen portals (scene-v20): " + _status +
                    string.Format("; {0}/{1} resident snapshots; ", CountSnapshots(), MaxSnapshots) +
                    string.Format("up to {0} views; {1}. ", MaxVisible,
                        PortalPreviewPlugin.Cfg.FrozenPortalAlwaysVisible.Value ? "always" : "approach " + PortalPreviewPlugin.Cfg.FrozenPortalApproachRadius.Value + " m") +
                    string.Format("Snapshot updates: {0}; ", PortalPreviewPlugin.Cfg.SnapshotUpdates.Value) +
                    "Scene, grass, particles, clouds and world tree frozen; sun and fog " +
                    (PortalPreviewPlugin.Cfg.FollowTimeOfDay.Value ? "follow the time of day" : "frozen") +
                    "; disk snapshots retained.");
                args.Context.AddString(HardwareProfile.Describe());
                if (PortalCleanup.LastReport != null) { args.Context.AddString("Last cleanup: " + PortalCleanup.LastReport); }
                // DescribeNearest adds why the nearest portal does or does not show a view.
                string detail = DescribeNearest(Utils.GetMainCamera());
                args.Context.AddString(detail);
                PortalPreviewPlugin.Diag("[portal preview] status: " + detail);
            });
        }

        /// <summary>Image captures of snapshots not viewed for this long are released.</summary>
        private static float CaptureIdleSeconds { get { return HardwareProfile.CaptureIdleSeconds; } }

        /// <summary>
        /// Runs through the same checks that gate a view, in order: destination snapshot, current
        /// link, matching position, camera, approach radius and frustum. It returns the first one
        /// that fails.
        /// </summary>
        private static string DescribeNearest(Camera viewer)
        {
            if (!Enabled)
            {
                return _failed ? _status : "preview is disabled";
            }
            if (Player.m_localPlayer == null)
            {
                return "waiting for the local player";
            }
            Endpoint nearest = null;
            // Starts at 24 m squared (576), so only portals within 24 m count, and each closer one
            // replaces the current nearest.
            float nearestDistance = 24f * 24f;
            foreach (Endpoint entrance in Endpoints.Values)
            {
                if (entrance.Portal == null || entrance.Target == ZDOID.None)
                {
                    continue;
                }
                float distance = (entrance.Portal.transform.position -
                                  Player.m_localPlayer.transform.position).sqrMagnitude;
                if (distance > nearestDistance)
                {
                    continue;
                }
                nearest = entrance;
                nearestDistance = distance;
            }
            if (nearest == null)
            {
                return "no connected wooden or stone portal within 24 m";
            }
            string prefix = string.Format("nearest {0} -> {1}, {2:F1} m: ",
                nearest.Id, nearest.Target, Mathf.Sqrt(nearestDistance));
            Endpoint destination;
            if (!Endpoints.TryGetValue(nearest.Target, out destination) || destination.Snapshot == null)
            {
                // destination may be null here, because the exit may have no endpoint yet. Hence
                // the null checks before each use.
                if (destination != null && _loading == destination)
                {
                    return prefix + "loading exact exit snapshot across frames; local world remains visible";
                }
                if (!string.IsNullOrEmpty(destination?.LastError)) { return prefix + "exit capture failed: " + destination.LastError; }
                if (destination != null && !string.IsNullOrEmpty(destination.WaitReason))
                {
                    return prefix + "exit capture pending: " + destination.WaitReason;
                }
                if (!string.IsNullOrEmpty(nearest.LastError)) { return prefix + "local capture failed: " + nearest.LastError; }
                return prefix + "exit snapshot missing; visit the linked exit, wait for capture, then return";
            }
            // Reads the live portal link, so a relink not yet picked up by Maintain is reported
            // here.
            if (!EntryLinkIsCurrent(nearest, destination))
            {
                return prefix + "waiting for the entry portal link to agree";
            }
            // When the resident scene stands elsewhere than the real portal, this check also
            // rejects it and schedules a recapture, so even a status query can drop a snapshot.
            if (!SnapshotMatchesEndpoint(destination))
            {
                return prefix + "saved exit does not match the physical portal; recapture pending";
            }
            if (viewer == null)
            {
                return prefix + "waiting for the main camera";
            }
            Transform portal = nearest.Portal.transform;
            PortalShape shape = PortalShape.For(portal) ?? PortalShape.Wood;
            Vector3 center = portal.position + portal.rotation * shape.Center;
            // Distance is tested against the approach radius only in approach mode.
            if (!PortalPreviewPlugin.Cfg.FrozenPortalAlwaysVisible.Value &&
                Mathf.Sqrt(nearestDistance) > Mathf.Clamp(PortalPreviewPlugin.Cfg.FrozenPortalApproachRadius.Value, 1f, 100f))
            {
                return prefix + "outside the configured approach radius";
            }
            // A cube with sides of the opening height, centred on the opening, stands in for the
            // doorway in the frustum test.
            if (!GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(viewer),
                new Bounds(center, Vector3.one * shape.Height)))
            {
                return prefix + "portal is outside the camera view";
            }
            return prefix + string.Format("exit snapshot ready ({0} meshes)", destination.Snapshot.MeshCount);
        }

        /// <summary>
        /// Picks the highest layer from 31 down to 8 that has no name and no renderer on it at this
        /// moment. Scanning every renderer is costly, so the result stays cached until Clear. The
        /// exception lands in the capture or load error paths.
        /// </summary>
        private static void EnsureLayer()
        {
            if (_layer >= 0)
            {
                return;
            }
            HashSet<int> assigned = new HashSet<int>();
            foreach (Renderer renderer in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                assigned.Add(renderer.gameObject.layer);
            }
            for (int layer = 31; layer >= 8; layer--)
            {
                if (string.IsNullOrEmpty(LayerMask.LayerToName(layer)) && !assigned.Contains(layer))
                {
                    _layer = layer;
                    return;
                }
            }
            throw new InvalidOperationException("No unused rendering layer is available for the snapshot.");
        }


        /// <summary>Drops every archive match (new snapshots were written).</summary>
        internal static void ForgetArchiveIndex() { ArchivedScenes.Clear(); _indexedArchiveDirectory = null; }

        /// <summary>
        /// Resets the whole module and releases its GPU resources. The running load and image
        /// capture stop first, so no enumerator touches a snapshot disposed below, and views are
        /// detached before they are disposed.
        /// </summary>
        public static void Clear()
        {
            StopLoad();
            StopImageCapture();
            ArchivedScenes.Clear();
            _indexedArchiveDirectory = null;
            DetachViews();
            foreach (Endpoint endpoint in Endpoints.Values)
            {
                endpoint.Snapshot?.Dispose();
            }
            Endpoints.Clear();
            foreach (PortalView view in Views.Values)
            {
                view.Dispose();
            }
            Views.Clear();
            VisibleTargets.Clear();
            foreach (AtmosphereState state in Atmospheres.Values)
            {
                state.Effect.Dispose();
            }
            Atmospheres.Clear();
            PortalView.ResetMotionHistory();
            PortalArchive.ResetCaches();
            _session = null;
            _layer = -1;
            // Also clears a previous Fail, so the next Tick starts fresh.
            _failed = false;
            _maintenanceAt = 0;
            _resumePreviewAt = 0;
            _status = "off";
            _lightingFailed = false;
            _lastViewDiagnostic = null;
            _viewDiagnosticAt = 0;
            _statusAt = 0f;
            _renderAllowed = false;
            _renderedFrame = -1;
            CandidateBuffer.Clear();
            Renderable.Clear();
            ViewBudget.Clear();
            RenderedScenes.Clear();
            RefreshRequests.Clear();
            NextStallReportAt.Clear();
            _arrival = ZDOID.None;
            _instantArrival = ZDOID.None;
            _arrivalPreparationFailed = ZDOID.None;
            _instantArrivalUntil = 0f;
            ForgetDiagnostics();
            _teleportCapture = ZDOID.None;
            TeleportGate.Reset();
            _departurePending = default(ValueTuple<bool, CaptureWhen, bool>);
            _arrivalHoldUntil = 0;
            _arrivalHoldDone = false;
            _arrivalInstances = -1;
            // A null reason stops the capture even after its scene was taken.
            AbortSceneCapture(null);
            _screenlessTeleports = false;
            _screenSeenThisTeleport = false;
            _stayStartedAt = float.NegativeInfinity;
            _missedDepartureReported = false;
            PortalSceneChanges.Forget();
        }

        /// <summary>
        /// Runs once per Update. It clears and stops without a player, a world or the feature, and
        /// clears again on a new ZNet session. While teleporting it captures and prepares under the
        /// loading screen. Otherwise it waits out the post-teleport pause, then steps the load and
        /// the capture and runs maintenance once a second.
        /// </summary>
        public static void Tick()
        {
            if (!Enabled || Player.m_localPlayer == null || ZNet.instance == null)
            {
                if (Endpoints.Count > 0 || Views.Count > 0)
                {
                    // Clears only when something is held, so an idle disabled state costs nothing
                    // per frame.
                    Clear();
                }
                _wasTeleporting = false;
                return;
            }
            if (_session != ZNet.instance)
            {
                // The first tick of a new session only resets state; work starts on the next tick.
                Clear();
                _session = ZNet.instance;
                return;
            }
            // Only the current frame's LateUpdate may draw (see RenderFrame); a
            // frame without one keeps the world visible.
            _renderAllowed = false;
            // Debug artefacts are bounded and opt-in (frozenportal backdropcheck):
            // each expires after its first capture or a minute.
            if (_diagnosticsUntil > 0 && Time.realtimeSinceStartup > _diagnosticsUntil) { ForgetDiagnostics(); }
            // Views are attached again only by RenderFrame, so a frame that stops early in Tick
            // shows the vanilla world.
            DetachViews();

            bool teleporting = Player.m_localPlayer.IsTeleporting();
            // True only on the first tick after teleporting stops.
            bool teleportEnded = _wasTeleporting && !teleporting;
            _wasTeleporting = teleporting;

            if (teleporting)
            {
                // Never capture while the world is replaced by a teleport.
                AbortSceneCapture("a teleport began");
                // Any alpha above 0 counts as the loading screen having appeared during this trip.
                if (LoadingScreenAlpha() > 0f) { _screenSeenThisTeleport = true; }
                // The live view behind the loading screen may differ from its snapshot:
                // never flash that live view (hide for the trip).
                DetachViews();
                // Order matters: the departure capture and arrival capture end their gates
                // (_teleportCapture, the arrival hold), which PrepareArrivalView waits on, so all
                // three can finish in the same tick.
                CaptureDuringTeleport();
                CaptureArrivalDuringTeleport();
                PrepareArrivalView();
            }
            else
            {
                Endpoint instantArrival;
                if (teleportEnded)
                {
                    // Remembers whether the trip that just ended went by without a loading screen.
                    // CaptureOne then stops waiting for loading screens.
                    _screenlessTeleports = !_screenSeenThisTeleport;
                    _screenSeenThisTeleport = false;
                }
                if (teleportEnded)
                {
                    long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                    Endpoint arrivalExit;
                    if (_arrival != ZDOID.None && Endpoints.TryGetValue(_arrival, out arrivalExit))
                    {
                        // The exit reached is asked to be captured at a later loading screen if
                        // its saved scene is not current.
                        RequestFirstLinkCapture(arrivalExit, "first arrival at linked exit", CaptureWhen.AtTeleport);
                    }
                    // A short pause first: the preview must not pop back over the
                    // still fading loading screen.
                    _resumePreviewAt = Time.realtimeSinceStartup +
                        Mathf.Clamp(PortalPreviewPlugin.Cfg.FrozenPortalPostTeleportDelay.Value, 0f, RelightSpacing);
                    // The view prepared under the loading screen stays on screen a
                    // little longer than the pause.
                    if (_instantArrival != ZDOID.None)
                    {
                        // A prepared arrival view outlives the pause by 3 s. For example, a
                        // teleport ending at t = 100 with a 1 s delay keeps it until t = 104.
                        _instantArrivalUntil = _resumePreviewAt + InstantArrivalGrace;
                    }
                    DetachViews();
                    _arrival = ZDOID.None;
                    // A departure still queued at this point was never captured, so its earlier
                    // request is restored for a later trip.
                    if (_teleportCapture != ZDOID.None)
                    {
                        Endpoint pendingDeparture;
                        if (Endpoints.TryGetValue(_teleportCapture, out pendingDeparture))
                        {
                            // Keep the request for a later trip rather than discarding it.
                            if (pendingDeparture.Refresh)
                            {
                                MissedDeparture(pendingDeparture, "the teleport's loading finished first");
                            }
                            RestoreDeparturePending(pendingDeparture);
                        }
                        _teleportCapture = ZDOID.None;
                        TeleportGate.Reset();
                    }
                    // ReportStall warns only when the step above took 50 ms or more.
                    ReportStall("arrival bookkeeping", t0);
                }
                // A prepared arrival loses its standing after its deadline, when its endpoint
                // vanished, or when a loaded portal falls outside the approach radius.
                if (_instantArrival != ZDOID.None)
                {
                    // The grace ran out, the portal is gone or the player wandered
                    // away: from here ordinary rules decide the view.
                    if (Time.realtimeSinceStartup > _instantArrivalUntil ||
                        !Endpoints.TryGetValue(_instantArrival, out instantArrival) ||
                        (instantArrival.Portal != null && !ApproachActive(instantArrival, false)))
                    {
                        _instantArrival = ZDOID.None;
                    }
                }
                // During the pause only the prepared arrival view may draw; without one the world
                // shows as is.
                if (Time.realtimeSinceStartup < _resumePreviewAt)
                {
                    // Nothing is relit or captured during the pause after a teleport;
                    // only a view prepared under the loading screen may draw.
                    DetachViews();
                    _renderAllowed = _instantArrival != ZDOID.None;
                }
                else
                {
                    try
                    {
                        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                        // Read before StepLoad, which may clear _loading, so the stall report can
                        // still name the endpoint.
                        Endpoint loading = _loading;
                        StepLoad();
                        ReportStall("archive load step", t0, loading != null ? string.Format("loading {0}", loading.Id) : null);
                        t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                        SceneCaptureJob capturing = _sceneCapture;
                        // StallProfile collects marks only when a capture actually steps.
                        if (capturing != null) { StallProfile.Start(); }
                        StepSceneCapture();
                        ReportStall("capture step", t0, capturing != null ? string.Format("capturing {0}: {1}", capturing.Capture.Id, StallProfile.Describe()) : null);

                        Camera viewer = Utils.GetMainCamera();
                        if (viewer == null)
                        {
                            DetachViews();
                        }
                        else
                        {
                            // Maintenance order: archive cleanup, Maintain, loading visible exits,
                            // starting one capture if none runs, then evicting down to the limit.
                            if (Time.realtimeSinceStartup >= _maintenanceAt)
                            {
                                t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                                StallProfile.Start();
                                _maintenanceAt = Time.realtimeSinceStartup + 1f;
                                // Cleanup is told whether a load is running.
                                PortalCleanup.Tick(ArchiveDirectory, _loadSteps != null);
                                StallProfile.Mark("cleanup");
                                Maintain();
                                LoadVisible(viewer);
                                StallProfile.Mark("load visible");
                                if (_sceneCapture == null)
                                {
                                    // Only one incremental capture exists at a time, so a new one
                                    // starts only when the last has ended.
                                    CaptureOne();
                                }
                                StallProfile.Mark("capture one");
                                // Evicts with an empty incoming endpoint until the count fits. For
                                // example, 7 resident with a limit of 5 means two evictions. The
                                // loop stops early when MakeRoom finds every snapshot on view.
                                while (CountSnapshots() > MaxSnapshots && MakeRoom(new Endpoint()))
                                {
                                }
                                StallProfile.Mark("evict");
                                ReportStall("maintenance/capture/save", t0, StallProfile.Describe());
                            }

                            // Drawing in LateUpdate is allowed only after the tick's work
                            // succeeded this frame.
                            _renderAllowed = true;
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any unexpected exception turns the preview off for the session.
                        Fail(exception);
                    }
                }
            }
        }

        /// <summary>
        /// Draw every projected view once per frame, from LateUpdate. <see cref="Tick"/>
        /// runs in Update, before the game's camera controller has moved the camera
        /// for the frame; drawing here uses the camera's final transform
        /// (<see cref="PortalView.Render"/>).
        /// </summary>
        internal static void RenderFrame()
        {
            // Draws only when this frame's Tick allowed it.
            if (!_renderAllowed || !Enabled || Player.m_localPlayer == null)
            {
                return;
            }
            Camera viewer = Utils.GetMainCamera();
            if (viewer == null)
            {
                return;
            }
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            // Reconstruction needs both the setting and shaders that loaded.
            PortalView.Reconstruct = PortalPreviewPlugin.Cfg.FrozenPortalShaderReconstruction.Value &&
                                     PortalShaders.Available;
            // Field of view factor clamped to 1-3.
            PortalView.FieldOfView = Mathf.Clamp(PortalPreviewPlugin.Cfg.FieldOfView.Value, 1f, 3f);
            // Per-frame counters that PortalView accumulates during rendering; they are read for
            // the logs below.
            PortalView.FrameCaptures = PortalView.FrameAllocations = 0;
            PortalView.FrameCaptureTicks = PortalView.FrameAllocationTicks = 0;
            double captureStepMs = 0;
            // False on a repeated call within the same frame. Such a call neither steps the image
            // capture nor measures the frame.
            bool firstRenderThisFrame = _renderedFrame != Time.frameCount;
            try
            {
                // Every view is detached first; RenderViews attaches the ones it draws again.
                foreach (PortalView view in Views.Values)
                {
                    view.Detach();
                }
                long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
                bool anyShowing = false;
                // Looks for any active view that already has an image.
                foreach (ViewCandidate candidate in Renderable)
                {
                    if (candidate.View.Active && candidate.Snapshot.ImageCapture != null)
                    {
                        anyShowing = true;
                        break;
                    }
                }
                // The opening-centre image is captured on alternate frames while
                // views are showing; with nothing shown it is captured at once.
                bool capturing = firstRenderThisFrame && !ArrivalOnly &&
                    (!anyShowing || (Time.frameCount & 1) == 0) && StepImageCapture();
                captureStepMs = (System.Diagnostics.Stopwatch.GetTimestamp() - t1) * 1000d /
                                System.Diagnostics.Stopwatch.Frequency;
                // No eye capture refresh is allowed in a frame where the image capture did work,
                // or in a repeated call within the same frame.
                RenderViews(viewer, !capturing && _renderedFrame != Time.frameCount);
                _renderedFrame = Time.frameCount;
            }
            catch (Exception exception)
            {
                Fail(exception);
                return;
            }
            // Whole RenderFrame cost, used by the summaries below.
            double frameCosts = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000d /
                                System.Diagnostics.Stopwatch.Frequency;
            double ms = 1000d / System.Diagnostics.Stopwatch.Frequency;
            ReportStall("preview render", t0,
                string.Format("{0} eye captures {1:F0} ms, ", PortalView.FrameCaptures, PortalView.FrameCaptureTicks * ms) +
                string.Format("opening-centre capture step {0:F0} ms, {1} views",
                    captureStepMs, Views.Count));
            _frameCostMs += frameCosts;
            _frameCostMaxMs = Math.Max(_frameCostMaxMs, frameCosts);
            // Frames costing 8 ms or more are logged with a breakdown, at most once per second.
            if (frameCosts >= 8 && Time.realtimeSinceStartup >= _nextSlowFrameLogAt)
            {
                // Rate-limited to one line per second.
                _nextSlowFrameLogAt = Time.realtimeSinceStartup + 1f;
                double msFactor = 1000d / System.Diagnostics.Stopwatch.Frequency;
                double captureMs = PortalView.FrameCaptureTicks * msFactor;
                double allocationMs = PortalView.FrameAllocationTicks * msFactor;
                PortalPreviewPlugin.Diag(string.Format("[portal preview] Slow frame {0:F1} ms: {1} eye captures ",
                    frameCosts, PortalView.FrameCaptures) +
                    string.Format("{0:F1} ms (of which {1} texture allocations {2:F1} ms), ",
                        captureMs, PortalView.FrameAllocations, allocationMs) +
                    string.Format("opening-centre capture step {0:F1} ms, rest {1:F1} ms; {2} views",
                        captureStepMs, frameCosts - captureMs - captureStepMs, Views.Count));
            }
            if (frameCosts >= 8) { _frameCostSlow++; }
            _frameCostCaptures += PortalView.FrameCaptures;
            // Frame measurement runs once per frame, not once per RenderFrame call.
            if (firstRenderThisFrame) { MeasureCaptureCost(); }
            _frameCostFrames++;
            // The first measured frame opens the first summary interval.
            if (_frameCostAt <= 0f) { _frameCostAt = Time.realtimeSinceStartup; }
            // Every 5 s the summary is logged and all interval counters and PortalView's eye
            // statistics are reset.
            if (Time.realtimeSinceStartup - _frameCostAt >= 5f)
            {
                PortalPreviewPlugin.Diag(string.Format("[portal preview] Frame cost: mean {0:F2} ms, ",
                        _frameCostMs / _frameCostFrames) +
                    string.Format("max {0:F1} ms, {1} frames over 8 ms, over {2} frames with {3} views; ",
                        _frameCostMaxMs, _frameCostSlow, _frameCostFrames, Views.Count) +
                    string.Format("{0} eye captures (main view only {1}, at most every {2} frames; ",
                        _frameCostCaptures, PortalView.MainViewOnly ? "on" : "off", CaptureInterval) +
                    "scene render " + (HardwareProfile.MeasuredValid ? HardwareProfile.MeasuredCostMs.ToString("F1") + " ms" : "not measured") + ", " +
                    string.Format("frame {0:F1} ms, load {1}); ", _frameMedianMs, HardwareProfile.Measured) +
                    string.Format("{0} eye capture allocations; eye within {1:F2} m of a capture, ",
                        PortalView.EyeTextureAllocations, PortalView.EyeCoverageMax) +
                    string.Format("{0} draws beyond reach (recapture {1:F2} m, ",
                        PortalView.EyeBeyondReach, PortalView.EyeRecaptureDistance) +
                    string.Format("pair {0}, quality {1})", PortalView.EyePrediction ? "on" : "off", PortalView.Quality));
                PortalView.EyeCoverageMax = 0f;
                PortalView.EyeBeyondReach = 0;
                _frameCostAt = Time.realtimeSinceStartup;
                _frameCostMs = _frameCostMaxMs = 0;
                _frameCostCaptures = _frameCostSlow = _frameCostFrames = 0;
                PortalView.EyeTextureAllocations = 0;
            }
        }

        /// <summary>The frame's render cost this session, as a measured capture frame (see <see cref="HardwareProfile"/>).</summary>
        private static void MeasureCaptureCost()
        {
            // PortalView.TimeCaptures is set again every frame.
            PortalView.TimeCaptures = true;
            // Frames with an eye capture record their frame number for CaptureInterval and stay
            // out of the median.
            if (PortalView.FrameCaptures > 0)
            {
                _lastEyeCaptureFrame = Time.frameCount;
            }
            else if (!Player.m_localPlayer.IsTeleporting())
            {
                // The median over quiet play frames only: capture frames and
                // teleport frames carry extra cost.
                FrameRing[_frameRingNext] = Time.unscaledDeltaTime * 1000f;
                _frameRingNext = (_frameRingNext + 1) % FrameRing.Length;
                _frameRingCount = Math.Min(_frameRingCount + 1, FrameRing.Length);
                // The median is recomputed every 30 samples. With 120 samples it is sorted element
                // 60, and with 45 samples element 22.
                if (_frameRingNext % 30 == 0)
                {
                    Array.Copy(FrameRing, FrameSorted, _frameRingCount);
                    Array.Sort(FrameSorted, 0, _frameRingCount);
                    _frameMedianMs = FrameSorted[_frameRingCount / 2];
                }
            }
            // NaN means no timed capture is waiting. A sample is taken once and then marked used.
            if (!float.IsNaN(PortalView.TimedCaptureMs))
            {
                // Samples are converted to the neutral reference (2048).
                float reference = CaptureBudgetPolicy.CostAtReference(PortalView.TimedCaptureMs,
                    PortalView.TimedCaptureLimit);
                PortalPreviewPlugin.Diag(string.Format("[portal preview] Timed eye capture: {0:F1} ms at {1} ",
                        PortalView.TimedCaptureMs, PortalView.TimedCaptureLimit) +
                    string.Format("({0:F1} ms at 2048)", reference));
                CaptureCost.Add(reference);
                PortalView.TimedCaptureMs = float.NaN;
            }
            // The measurement counts as valid only with enough capture samples and a frame median
            // above 0.
            HardwareProfile.UpdateMeasured(CaptureCost.Valid && _frameMedianMs > 0,
                CaptureCost.MedianMs, _frameMedianMs, PortalView.EyeCaptureLimit);
        }

        /// <summary>
        /// Minimum frames between eye captures, spaced when captures cost real
        /// time (<see cref="CaptureBudgetPolicy.MinFramesBetween"/>).
        /// </summary>
        private static int CaptureInterval
        {
            get
            {
                // Derived from the measured capture cost and base frame time. The policy decides
                // how many frames must pass between eye captures.
                return CaptureBudgetPolicy.MinFramesBetween(HardwareProfile.MeasuredValid,
                    HardwareProfile.MeasuredCostMs, HardwareProfile.MeasuredBaseMs, CaptureBudgetPolicy.Share);
            }
        }
        /// <summary>
        /// Warns about a phase that took 50 ms or more, at most once per
        /// <see cref="RelightSpacing"/> seconds for each phase.
        /// </summary>
        private static void ReportStall(string phase, long started, string detail = null)
        {
            // Phases under 50 ms are ignored. Slower ones are reported at most every 10 s per
            // phase name; for example, two slow capture steps 3 s apart give one warning.
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000d /
                        System.Diagnostics.Stopwatch.Frequency;
            if (ms < 50)
            {
                return;
            }
            float until;
            if (NextStallReportAt.TryGetValue(phase, out until) && Time.realtimeSinceStartup < until)
            {
                return;
            }
            NextStallReportAt[phase] = Time.realtimeSinceStartup + RelightSpacing;
            PortalPreviewPlugin.Log.LogWarning(string.Format("[portal preview] {0:HH:mm:ss} Slow {1}: {2:F0} ms ", DateTime.Now, phase, ms) +
                           string.Format("({0})", SystemInfo.graphicsDeviceType) +
                           (detail != null ? ": " + detail : "") +
                           "; use 'frozenportal log on' for detailed timings.");
        }

        /// <summary>Turn the preview off for this session after an unexpected render or
        /// capture error; the vanilla world stays visible.</summary>
        private static void Fail(Exception exception)
        {
            // Clear runs first, so _failed and the status set afterwards survive it.
            Clear();
            _failed = true;
            _status = "disabled after a render/capture error; see log; frozenportal on retries";
            PortalPreviewPlugin.Log.LogError("[portal preview] " + exception);
        }

        /// <summary>Squared distance from the local player to the portal.</summary>
        private static float DistanceSquaredToPlayer(Endpoint endpoint)
        {
            // Needs a loaded portal and a local player.
            return (endpoint.Portal.transform.position - Player.m_localPlayer.transform.position).sqrMagnitude;
        }

        /// <summary>
        /// Whether the portal's view is shown: always, or while the player is
        /// closer than the approach radius
        /// (<see cref="PortalVisibility.Active"/>).
        /// </summary>
        private static bool ApproachActive(Endpoint endpoint, bool wasActive)
        {
            // Always-visible mode, squared distance, the radius clamped to 1-100 m and the
            // previous active state are handed to PortalVisibility.Active.
            return PortalVisibility.Active(
                PortalPreviewPlugin.Cfg.FrozenPortalAlwaysVisible.Value,
                DistanceSquaredToPlayer(endpoint),
                Mathf.Clamp(PortalPreviewPlugin.Cfg.FrozenPortalApproachRadius.Value, 1f, 100f),
                wasActive);
        }

        /// <summary>Connected portals relevant from the current view, nearest first.</summary>
        private static List<Endpoint> Candidates(Camera viewer, bool includeClosing = false)
        {
            // Returns the shared CandidateBuffer, which the next call overwrites.
            List<Endpoint> result = CandidateBuffer;
            result.Clear();
            GeometryUtility.CalculateFrustumPlanes(viewer, FrustumPlanes);
            foreach (Endpoint endpoint in Endpoints.Values)
            {
                // Unloaded or unlinked portals have no opening to draw into.
                if (endpoint.Portal == null || endpoint.Target == ZDOID.None)
                {
                    continue;
                }
                Transform portal = endpoint.Portal.transform;
                PortalShape shape = PortalShape.For(portal) ?? PortalShape.Wood;
                // With one-sided views, a portal seen from behind is left out.
                if (PortalPreviewPlugin.Cfg.FrozenPortalOneSided.Value && PortalView.SeenFromBehind(viewer, portal, shape))
                {
                    continue;
                }
                Vector3 center = portal.position + portal.rotation * shape.Center;
                PortalView existing;
                Views.TryGetValue(endpoint.Id, out existing);
                // A portal outside the approach rule is still kept when includeClosing is set and
                // its view is still fading, so it can finish closing.
                if (!ApproachActive(endpoint, existing != null && existing.Active) &&
                    !(includeClosing && existing != null && existing.Progress > 0f))
                {
                    continue;
                }
                // The doorway, not the frame around it.
                if (GeometryUtility.TestPlanesAABB(FrustumPlanes,
                    new Bounds(center, Vector3.one * shape.Height)))
                {
                    result.Add(endpoint);
                }
            }
            // Nearest first, so budgets that stop early keep the closest portals.
            result.Sort(NearestFirst);
            return result;
        }

        /// <summary>Loads the saved exits of visible portals, one archive at a time.</summary>
        private static void LoadVisible(Camera viewer)
        {
            // Builds the set of wanted destinations from scratch once a second.
            VisibleTargets.Clear();
            List<Endpoint> candidates = Candidates(viewer);
            // Only the nearest MaxVisible candidates claim a destination here.
            int budget = MaxVisible;
            foreach (Endpoint endpoint in candidates)
            {
                if (budget-- <= 0)
                {
                    break;
                }
                VisibleTargets.Add(endpoint.Target);
            }
            // Mid-fade portals the player has walked away from keep their exit
            // archives (the displayed set lags by the fade duration).
            foreach (Endpoint endpoint in Candidates(viewer, true))
            {
                PortalView view;
                if (Views.TryGetValue(endpoint.Id, out view) && view.Progress > 0f)
                {
                    VisibleTargets.Add(endpoint.Target);
                }
            }
            // Visible endpoints include other entrances sharing the loaded exit.
            foreach (Endpoint endpoint in Candidates(viewer))
            {
                if (!VisibleTargets.Contains(endpoint.Target))
                {
                    continue;
                }
                Endpoint destination;
                if (!Endpoints.TryGetValue(endpoint.Target, out destination))
                {
                    // A destination that is not known yet gets a placeholder, so its archive can
                    // be found by position from world data.
                    destination = Unobserved(endpoint.Target);
                    Endpoints.Add(destination.Id, destination);
                }
                // Marks the destination as used for eviction even when no load starts.
                destination.LastUsed = Time.realtimeSinceStartup;
                if (EntryLinkIsCurrent(endpoint, destination) && destination.Snapshot == null &&
                    Time.realtimeSinceStartup >= destination.RetryAt)
                {
                    TryLoad(destination);
                    // TryLoad runs one archive at a time. Once this destination loads, the other
                    // candidates wait for a later pass.
                    if (_loading == destination) { return; } // loads one archive at a time
                }
            }
        }

        /// <summary>
        /// Project, reveal and cull every admitted snapshot, allowing at most one
        /// eye capture refresh per frame.
        /// </summary>
        private static void RenderViews(Camera viewer, bool allowRefresh)
        {
            // Rebuilds the view set each frame. Candidates, including closing ones, become budget
            // entries, which PortalViewBudget.Advance admits and fades. Views are created or
            // resized as needed. PreviewQualityPolicy picks a main view from screen size, and at
            // most one eye capture refresh is handed out, skipping occluded portals. Each view is
            // drawn, then the module retires old views and updates atmospheres.
            foreach (PortalView inactive in Views.Values) { inactive.Detach(); }
            float now = Time.realtimeSinceStartup;
            float revealSeconds = Mathf.Clamp(PortalPreviewPlugin.Cfg.FrozenPortalRevealSeconds.Value, 0f, 5f);
            // The active profile decides the resolution.
            int resolution = Mathf.Clamp(HardwareProfile.PortalResolution, 128, 2048);
            int shown = 0;
            // The eye capture limit is twice the resolution, clamped to 1024-4096: 1024 gives 2048
            // and 256 gives 1024.
            PortalView.EyeCaptureLimit = Mathf.Clamp(Mathf.RoundToInt(2f * resolution), 1024, 4096);
            PortalView.Quality = HardwareProfile.PreviewQuality;
            string imagelessState = null;
            string oneSidedState = null;
            bool oneSided = PortalPreviewPlugin.Cfg.FrozenPortalOneSided.Value;
            ViewCandidate? showing = null;
            List<ViewCandidate> renderable = Renderable;
            ViewBudget.Clear();
            renderable.Clear();
            // During ArrivalOnly only the instant-arrival view is considered.
            bool arrivalOnly = ArrivalOnly;
            // Closing views are included so their fade-out is advanced and drawn.
            foreach (Endpoint portal in Candidates(viewer, true))
            {
                // During the post-teleport pause only the prepared arrival portal is considered.
                if (arrivalOnly && portal.Id != _instantArrival) { continue; }
                Endpoint destination;
                // Skips a portal whose destination is unknown, whose link changed, or whose
                // destination has no snapshot at the real position. The last check also returns
                // false for a null snapshot.
                if (!Endpoints.TryGetValue(portal.Target, out destination) ||
                    !EntryLinkIsCurrent(portal, destination) || !SnapshotMatchesEndpoint(destination))
                {
                    continue;
                }
                destination.Snapshot.UpdateMovingWeather();
                PortalView existingView;
                Views.TryGetValue(portal.Id, out existingView);
                bool eligible = ApproachActive(
                    portal, existingView != null && existingView.Active);
                // The entry stored in the endpoint is filled again instead of allocating one.
                PortalViewBudget.Entry<Endpoint> candidate = portal.ViewState;
                candidate.Id = portal;
                candidate.Distance = Mathf.Sqrt(DistanceSquaredToPlayer(portal));
                candidate.Eligible = eligible;
                candidate.Active = existingView != null && existingView.Active;
                candidate.Progress = existingView != null ? existingView.Progress : 0f;
                // Without reconstruction a snapshot is always ready; with it, only once its image
                // capture exists.
                candidate.Ready = !PortalView.Reconstruct || destination.Snapshot.ImageCapture != null;
                // The prepared arrival view skips the reveal and counts as active at full
                // progress.
                if (portal.Id == _instantArrival && eligible && candidate.Ready)
                {
                    // The view prepared under the loading screen is shown fully at once.
                    candidate.Progress = 1f;
                    candidate.Active = true;
                }
                ViewBudget.Add(candidate);
            }
            // Decides which entries are active and advances their progress within MaxVisible and
            // the reveal time.
            PortalViewBudget.Advance(ViewBudget, MaxVisible, Time.unscaledDeltaTime, revealSeconds);
            foreach (PortalViewBudget.Entry<Endpoint> entry in ViewBudget)
            {
                Endpoint portal = entry.Id;
                PortalView view;
                Views.TryGetValue(portal.Id, out view);
                // No view is made for an entry the budget did not admit.
                if (view == null && !entry.Active)
                {
                    continue;
                }
                // With adaptive resolution the height follows the portal's size on screen, given
                // the current view resolution.
                int displayHeight = PortalPreviewPlugin.Cfg.FrozenPortalAdaptiveResolution.Value
                    ? PortalView.ScreenMatchedHeight(viewer,
                        portal.Portal.transform, resolution, view != null ? view.Resolution : 0)
                    : resolution;
                if (view == null)
                {
                    view = new PortalView(displayHeight);
                    Views.Add(portal.Id, view);
                }
                else if (entry.Active)
                {
                    // Closing views keep their size.
                    view.Resize(displayHeight);
                }
                view.Active = entry.Active;
                view.LastRequestedAt = now;
                view.Progress = entry.Progress;
                // Views fully closed and inactive are kept, but not drawn.
                if (view.Progress <= 0f && !view.Active)
                {
                    continue;
                }
                // The destination lookup cannot fail, because the first loop admitted only portals
                // whose destination exists.
                renderable.Add(new ViewCandidate { Endpoint = portal, Snapshot = Endpoints[portal.Target].Snapshot, View = view });
            }
            // Views not reached by this frame's candidates still advance toward closed.
            AdvanceUnseenViews(now, revealSeconds);

            // Every scene about to be drawn is listed for the shared light exclusion.
            RenderedScenes.Clear();
            foreach (ViewCandidate candidate in renderable)
            {
                RenderedScenes.Add(candidate.Snapshot);
            }
            if (renderable.Count > 0)
            {
                // The light exclusion begins only when something will draw. The finally block
                // below always ends it.
                PortalSnapshot.BeginSharedLightExclusion(_layer, RenderedScenes);
            }
            PortalVortex.BeginFrame();
            try
            {
                // The view the previous frame gave the most area decides the main
                // view of this frame (<see cref="PreviewQualityPolicy.MainView"/>).
                RefreshRequests.Clear();
                ScreenHeights.Clear();
                // Position of last frame's main view within this frame's list, or -1.
                int previousMainIndex = -1;
                for (int i = 0; i < renderable.Count; i++)
                {
                    ViewCandidate item = renderable[i];
                    Transform portal = item.Endpoint.Portal.transform;
                    // A view counts as visible only when active and, with one-sided views, not
                    // seen from behind.
                    bool visible = item.View.Active &&
                        (!oneSided || !item.View.SeenFromBehind(viewer, portal));
                    if (item.Endpoint.Id == _mainView)
                    {
                        previousMainIndex = ScreenHeights.Count;
                    }
                    // Clamped above zero: the policy reads 0 as not visible.
                    ScreenHeights.Add(visible ? Mathf.Max(PortalView.ScreenScore(viewer, portal), 1e-6f) : 0f);
                }
                // The previous main view is passed in so the choice can stay with it.
                int mainIndex = PreviewQualityPolicy.MainView(ScreenHeights, previousMainIndex);
                _mainView = mainIndex >= 0 ? renderable[mainIndex].Endpoint.Id : ZDOID.None;
                for (int i = 0; i < renderable.Count; i++)
                {
                    PortalView view = renderable[i].View;
                    view.MainView = (i == mainIndex);
                    // Each view files its refresh request for this frame, knowing whether it is
                    // visible.
                    view.RequestRefresh(viewer, renderable[i].Endpoint.Portal.transform, renderable[i].Snapshot, ScreenHeights[i] > 0f);
                    RefreshRequests.Add(view.RefreshRequest);
                }
                // One capture per frame, chosen by PortalRefreshScheduler.
                int refreshAt = allowRefresh ? PortalRefreshScheduler.Select(RefreshRequests, Time.frameCount) : -1;
                // A portal with a current picture that is hidden behind geometry
                // gives its capture to the next request.
                while (refreshAt >= 0 && renderable[refreshAt].View.HasImage &&
                       Occluded(viewer, renderable[refreshAt].Endpoint.Portal.transform))
                {
                    renderable[refreshAt].View.RefreshRequest.Update(false, 0f, Time.frameCount);
                    refreshAt = PortalRefreshScheduler.Select(RefreshRequests, Time.frameCount);
                }
                // The capture interval defers a lower-priority capture, but never
                // a high-priority one.
                if (refreshAt >= 0 && Time.frameCount - _lastEyeCaptureFrame < CaptureInterval &&
                    RefreshRequests[refreshAt].Priority < PortalView.MissingImagePriority)
                {
                    refreshAt = -1;
                }
                for (int i = 0; i < renderable.Count; i++)
                {
                    ViewCandidate item = renderable[i];
                    Endpoint portal = item.Endpoint;
                    PortalView view = item.View;
                    // One-sided views seen from behind are skipped, and the reason is kept for the
                    // status line.
                    if (oneSided && view.SeenFromBehind(viewer, portal.Portal.transform))
                    {
                        oneSidedState = string.Format("{0} is seen from behind and the view is one-sided", portal.Id);
                        continue;
                    }
                    bool refresh = i == refreshAt;
                    // Render returns false when the projection is rejected; the view is not
                    // counted and the reason goes to the status line.
                    if (!view.Render(viewer, portal.Portal.transform, item.Snapshot, refresh))
                    {
                        imagelessState = string.Format("projection rejected for {0} using {1}", portal.Id, portal.Target);
                        continue;
                    }
                    if (refresh)
                    {
                        // Only a request actually served counts as served.
                        view.RefreshRequest.Served();
                    }
                    shown++;
                    // Both the entrance and the destination count as used now, which keeps the
                    // shown scene out of the eviction choice.
                    Endpoints[portal.Target].LastUsed = portal.LastUsed = now;
                    if (!showing.HasValue)
                    {
                        showing = item;
                    }
                    // The portal's vortex effect fades out as the view fades in.
                    PortalVortex.Fade(portal.Portal.transform, view.Progress);
                    // The arrival's picture has faded in: ordinary rules again.
                    if (portal.Id == _instantArrival && view.Progress >= 1f && !arrivalOnly)
                    {
                        _instantArrival = ZDOID.None;
                    }
                }
            }
            finally
            {
                // Always paired with the begin calls, even when drawing threw.
                PortalSnapshot.EndSharedLightExclusion();
                PortalVortex.EndFrame();
            }
            RetireViews(now);
            UpdateAtmospheres(now);

            // The status text is rebuilt at most once per second.
            if (now < _statusAt)
            {
                return;
            }
            _statusAt = now + 1f;
            if (showing.HasValue)
            {
                ViewCandidate first = showing.Value;
                _status = string.Format("showing {0} portal views with frozen lighting: {1} using {2} ",
                    shown, first.Endpoint.Id, first.Endpoint.Target) +
                    string.Format("({0} meshes, {1} terrain, {2} grass, ",
                        first.Snapshot.MeshCount, first.Snapshot.TerrainCount, first.Snapshot.GrassCount) +
                    string.Format("{0} frozen particle systems, {1} weather systems)",
                        first.Snapshot.ParticleCount, first.Snapshot.WeatherParticleCount);
            }
            else
            {
                // Fallback order: a rejected projection, then a view seen from behind, then the
                // nearest portal's explanation.
                _status = imagelessState ?? oneSidedState ?? DescribeNearest(viewer);
            }
            // A changed status is logged, at most once every 5 s.
            if (_status != _lastViewDiagnostic && now >= _viewDiagnosticAt)
            {
                _lastViewDiagnostic = _status;
                _viewDiagnosticAt = now + 5f;
                PortalPreviewPlugin.Diag("[portal preview] " + (shown > 0 ? "View drawn: " : "View not drawn: ") + _status);
            }
        }

        /// <summary>Advance the open/close progress of cached views not requested this frame.</summary>
        private static void AdvanceUnseenViews(float now, float duration)
        {
            // A view RenderViews did not reach this frame still has an older LastRequestedAt,
            // because the same 'now' value was written to every reached view. Such a view gives up
            // any pending refresh and moves toward its wanted state on its own.
            foreach(KeyValuePair<ZDOID, PortalView> pair in Views)
            {
                PortalView view = pair.Value;
                if (view.LastRequestedAt != now)
                {
                    view.RefreshRequest.Served();
                    bool wanted;
                    Endpoint endpoint;
                    // Wanted only while its endpoint exists, is loaded and linked, and passes the
                    // approach rule.
                    wanted = Endpoints.TryGetValue(pair.Key, out endpoint) && endpoint.Portal != null &&
                             endpoint.Target != ZDOID.None && ApproachActive(endpoint, view.Active);
                    view.Active = wanted;
                    view.Progress = PortalVisibility.Advance(view.Progress, wanted,
                        Time.unscaledDeltaTime, duration);
                }
            }
        }

        /// <summary>Remove stale cached views, then enforce the state limit.</summary>
        private static void RetireViews(float now)
        {
            // Marks for removal any view unrequested for over 20 s, any fully closed view, and any
            // view whose endpoint is gone.
            Stale.Clear();
            foreach (KeyValuePair<ZDOID, PortalView> item in Views)
            {
                if ((now - item.Value.LastRequestedAt > ViewRetentionSeconds) || (!item.Value.Active && item.Value.Progress <= 0f) || !Endpoints.ContainsKey(item.Key))
                {
                    Stale.Add(item.Key);
                }
            }
            // Then caps the remaining views at twice MaxVisible. With MaxVisible 4 and 10 views
            // left, the 2 least recently requested go.
            int overflow = Views.Count - Stale.Count - MaxVisible * 2;
            while (overflow-- > 0)
            {
                ZDOID oldest = ZDOID.None;
                float oldestTime = float.MaxValue;
                foreach (KeyValuePair<ZDOID, PortalView> item in Views)
                {
                    // Views requested in this very frame are never picked. When none can be
                    // picked, the loop ends early.
                    if (item.Value.LastRequestedAt < now && item.Value.LastRequestedAt < oldestTime && !Stale.Contains(item.Key))
                    {
                        oldest = item.Key;
                        oldestTime = item.Value.LastRequestedAt;
                    }
                }
                if (oldest == ZDOID.None)
                {
                    break;
                }
                Stale.Add(oldest);
            }
            foreach (ZDOID stale in Stale)
            {
                Views[stale].Dispose();
                Views.Remove(stale);
            }
            // Eye captures of views not requested for a while.
            foreach (PortalView view in Views.Values)
            {
                if (now - view.LastRequestedAt > EyeCaptureRetentionSeconds && view.HoldsEyeCaptures)
                {
                    view.ReleaseEyeCaptures();
                }
            }
        }

        /// <summary>
        /// Resolve the destination a portal's atmosphere would describe, or
        /// <c>false</c> when there is no matching snapshot for it.
        /// </summary>
        private static bool TryAtmosphereDestination(ZDOID id, out Endpoint endpoint, out Endpoint other)
        {
            // True only for a loaded entrance with a current link to an exit whose snapshot
            // matches the real portal.
            other = null;
            return Endpoints.TryGetValue(id, out endpoint) && endpoint.Portal != null &&
                Endpoints.TryGetValue(endpoint.Target, out other) &&
                other.Snapshot != null && EntryLinkIsCurrent(endpoint, other) &&
                SnapshotMatchesEndpoint(other);
        }

        /// <summary>
        /// Keep one effect per displayed portal. The setting is read every
        /// frame, so turning it off removes the effects at once.
        /// </summary>
        private static void UpdateAtmospheres(float now)
        {
            // Read every frame, so turning the setting off disposes all effects in this call.
            bool enabled = PortalPreviewPlugin.Cfg.PortalAtmosphere.Value;
            EndedAtmospheres.Clear();
            foreach (KeyValuePair<ZDOID, AtmosphereState> pair in Atmospheres)
            {
                Endpoint entrance, destination;
                // An effect ends when the setting is off, its view is gone, or its destination no
                // longer qualifies.
                if (!enabled || !Views.ContainsKey(pair.Key) ||
                    !TryAtmosphereDestination(pair.Key, out entrance, out destination))
                {
                    EndedAtmospheres.Add(pair.Key);
                }
            }
            foreach (ZDOID remove in EndedAtmospheres)
            {
                Atmospheres[remove].Effect.Dispose();
                Atmospheres.Remove(remove);
            }
            if (!enabled)
            {
                return;
            }
            foreach (KeyValuePair<ZDOID, PortalView> displayed in Views)
            {
                Endpoint entrance;
                Endpoint destination;
                if (!TryAtmosphereDestination(displayed.Key, out entrance, out destination))
                {
                    continue;
                }
                AtmosphereState state;
                if (!Atmospheres.TryGetValue(displayed.Key, out state))
                {
                    // A new effect starts only once the view has begun opening.
                    if (displayed.Value.Progress <= 0f)
                    {
                        continue;
                    }
                    Atmospheres.Add(displayed.Key, state = new AtmosphereState());
                }
                // The destination environment is looked up again every 2 s, or at once after a
                // relink.
                if (state.Target != entrance.Target || now >= state.CheckAt)
                {
                    state.Target = entrance.Target;
                    state.CheckAt = now + 2f;
                    EnvSetup environment;
                    state.Environment = DestinationLighting.TryEnvironment(
                        destination.Snapshot.Position, out environment) ? environment : null;
                }
                Transform portal = entrance.Portal.transform;
                // A null Covered counts as covered; only an explicit false means open sky.
                state.Effect.Update(portal, PortalShape.For(portal) ?? PortalShape.Wood,
                    state.Environment, destination.Snapshot.Covered != false,
                    displayed.Value.Progress,
                    PortalPreviewPlugin.Cfg.PortalAtmosphereDensity.Value);
            }
        }

        /// <summary>
        /// Up to 8 hits per ray are examined.
        /// </summary>
        private static readonly RaycastHit[] OcclusionHits = new RaycastHit[8];
        /// <summary>
        /// -1 until the first call; the mask is built once.
        /// </summary>
        private static int _occlusionMask = -1;
        /// <summary>
        /// True if scene geometry stands between the camera and the centre, the
        /// side midpoints and the top and bottom midpoints of the portal opening.
        /// </summary>
        private static bool Occluded(Camera viewer, Transform portal)
        {
            // Only these layers can block the view of an opening.
            if (_occlusionMask == -1)
            {
                _occlusionMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }

            Vector3 cameraPosition = viewer.transform.position;
            PortalShape shape = PortalShape.For(portal) ?? PortalShape.Wood;
            // The side the camera is on picks the door plane and the direction of the test rays.
            bool viewFromBack = Vector3.Dot(cameraPosition - (portal.position + portal.rotation * shape.Center), portal.forward) < 0f;
            Vector3 direction = viewFromBack ? -portal.forward : portal.forward;
            // Centre of the opening on the plane for that side, at the shape's centre height.
            Vector3 centre = portal.position + portal.rotation * new Vector3(
                0f, shape.CenterHeight, shape.Plane(viewFromBack));
            // Centre and edge midpoints, measured on the door plane used for projection.
            Vector3[] offsets =
            {
                Vector3.zero, (Vector3.right * shape.Width) * 0.3f, (Vector3.left * shape.Width) * 0.3f,
                (Vector3.up * shape.Height) * 0.3f, (Vector3.down * shape.Height) * 0.3f,
            };
            // Five targets: the centre, and points 30% of the width to the left and right and 30%
            // of the height above and below. Each target is moved 0.1 m beyond the plane so that
            // the portal's own surface is behind it.
            for (int i = 0; i < offsets.Length; i++)
            {
                Vector3 target = centre + portal.rotation * offsets[i] + direction * 0.1f;
                Vector3 delta = target - cameraPosition;
                float distance = delta.magnitude;
                // A camera inside the opening cannot test through the opening plane.
                if (distance < 0.01f)
                {
                    // A camera within 1 cm of a target cannot test through the plane, so the
                    // opening counts as visible.
                    return false;
                }
                int hitCount = Physics.RaycastNonAlloc(cameraPosition, delta / distance, OcclusionHits, distance,
                    _occlusionMask, QueryTriggerInteraction.Ignore);
                bool occluded = false;
                for (int h = 0; h < hitCount && !occluded; h++)
                {
                    // Hits on the portal's own colliders do not block.
                    occluded = !OcclusionHits[h].collider.transform.IsChildOf(portal);
                }
                if (!occluded)
                {
                    // One clear ray is enough for the opening to count as visible.
                    return false;
                }
            }
            // True only when all five rays hit something.
            return true;
        }

        private static void DetachViews()
        {
            foreach (PortalView view in Views.Values)
            {
                view.Detach();
            }
            // Puts back every portal's vortex effect that views had faded.
            PortalVortex.RestoreAll();
        }

        /// <summary>Whether the area around an endpoint is loaded and settled enough to capture.</summary>
        private static bool Ready(Endpoint endpoint)
        {
            // Ready only when the portal is loaded, its zone is ready, no nearby terrain is still
            // rebuilding, and StableAt has passed. Every refusal leaves its reason in WaitReason.
            if (endpoint.Portal == null || ZNetScene.instance == null)
            {
                endpoint.WaitReason = "portal object is not loaded";
                return false;
            }
            if (!ZNetScene.instance.IsAreaReady(endpoint.Portal.transform.position))
            {
                endpoint.WaitReason = "waiting for the zone to finish loading";
                return false;
            }
            float now = Time.realtimeSinceStartup;
            Vector3 position = endpoint.Portal.transform.position;
            // Same radius clamp, 32-128 m, as the capture itself.
            float radius = Mathf.Clamp(PortalPreviewPlugin.Cfg.FrozenPortalRadius.Value, 32f, 128f);
            // The game's list of heightmaps is read through reflection. When that field is missing
            // or has another type, every heightmap in the scene is scanned instead.
            IEnumerable<Heightmap> loaded = LoadedHeightmaps?.GetValue(null) as List<Heightmap>;
            foreach (Heightmap heightmap in loaded ?? UnityEngine.Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None))
            {
                // Distant LOD tiles and tiles without a pending late update are skipped.
                if (heightmap == null || heightmap.IsDistantLod || heightmap.m_doLateUpdate == 0)
                {
                    continue;
                }
                Renderer renderer = heightmap.GetComponent<MeshRenderer>();
                // Without a mesh renderer, the tile's position stands in for its bounds.
                Bounds bounds = renderer != null ? renderer.bounds : new Bounds(heightmap.transform.position, Vector3.zero);
                if (bounds.SqrDistance(position) <= radius * radius)
                {
                    // Terrain rebuilding within the radius postpones readiness to at least 2 s
                    // from now, so settling continues after the rebuild ends.
                    endpoint.StableAt = Mathf.Max(endpoint.StableAt, now + 2f);
                    endpoint.WaitReason = "waiting for modified terrain to finish rebuilding";
                    return false;
                }
            }
            if (now < endpoint.StableAt)
            {
                endpoint.WaitReason = string.Format("settling loaded scene ({0} s)", Mathf.CeilToInt(endpoint.StableAt - now));
                return false;
            }
            endpoint.WaitReason = null;
            return true;
        }

        private static void RecordFingerprint(Endpoint capture, ulong? measured)
        {
            // A null measurement leaves the fingerprint known but absent, and nothing is written
            // to disk.
            capture.FingerprintKnown = true;
            capture.Fingerprint = measured;
            if (!capture.Fingerprint.HasValue)
            {
                return;
            }
            // A failed write is only logged. The in-memory value stays in use for this session.
            try
            {
                PortalSceneChanges.Store(PortalSnapshot.ArchivePath(ArchiveDirectory, capture.Id.ToString()), capture.Fingerprint.Value);
            }
            catch (Exception exception)
            {
                PortalPreviewPlugin.Log.LogWarning(string.Format("[portal preview] What stands around {0} could not be saved ({1}); ", capture.Id, exception.Message) +
                    "it is captured again on the next trip.");
            }
        }

        private static float CaptureRadiusFor(Endpoint capture)
        {
            float configured = Mathf.Clamp(PortalPreviewPlugin.Cfg.FrozenPortalRadius.Value, 32f, 128f);
            // 0, or anything not above 0 such as NaN, means no shrinking: the configured radius is
            // used.
            if (!(capture.CaptureRadius > 0f))
            {
                return configured;
            }
            // A shrunk radius never exceeds the setting. With 64 configured and 48 shrunk, 48 is
            // used; if the setting drops to 40, 40 is used.
            return Mathf.Min(configured, capture.CaptureRadius);
        }

        /// <summary>Captures an endpoint completely within the current frame.</summary>
        private static void CaptureEndpoint(Endpoint capture)
        {
            // The budget is unlimited, so the whole capture, save and prepare runs in this frame.
            // It is used only under the loading screen.
            SceneCaptureJob job = NewJob(capture, CaptureBudget.Unlimited);
            while (!Advance(job))
            {
            }
        }

        private static void StartSceneCapture(Endpoint capture)
        {
            // Stops any running capture, even one whose scene is already taken.
            AbortSceneCapture(null);
            _sceneCapture = NewJob(capture, new CaptureBudget(PlayCaptureBudgetMs));
            // The first step runs right away within the play budget.
            StepSceneCapture();
        }

        private static SceneCaptureJob NewJob(Endpoint capture, CaptureBudget budget)
        {
            SceneCaptureJob job = new SceneCaptureJob
            {
                Capture = capture,
                Budget = budget,
                Started = System.Diagnostics.Stopwatch.GetTimestamp()
            };
            // The enumerator reads job fields such as SceneTaken and Frames through the job it is
            // given.
            job.Steps = CaptureSteps(job);
            return job;
        }

        private static void StepSceneCapture()
        {
            SceneCaptureJob job = _sceneCapture;
            if (job == null)
            {
                return;
            }
            Endpoint current;
            // The capture stops when its endpoint was removed or replaced, or when its portal
            // unloaded before the scene was taken.
            if (!Endpoints.TryGetValue(job.Capture.Id, out current) || current != job.Capture ||
                (!job.SceneTaken && job.Capture.Portal == null))
            {
                AbortSceneCapture("its portal was unloaded");
                return;
            }
            // Build mode stops a capture that has not taken its scene yet; saving and preparing
            // continue.
            if (!job.SceneTaken && InBuildMode())
            {
                job.Capture.WaitReason = BuildModeWait;
                AbortSceneCapture("build mode began");
                return;
            }
            if (Advance(job))
            {
                _sceneCapture = null;
            }
        }

        /// <summary>Stops the running capture; with a reason, only while its scene is not yet taken.</summary>
        private static void AbortSceneCapture(string reason)
        {
            SceneCaptureJob job = _sceneCapture;
            // With a reason, a capture that has taken its scene is left to finish.
            if (job == null || (reason != null && job.SceneTaken))
            {
                return;
            }
            _sceneCapture = null;
            // Disposing the enumerator runs its finally block, which disposes a snapshot not yet
            // handed to the endpoint.
            job.Steps.Dispose();
            if (reason != null)
            {
                PortalPreviewPlugin.Diag(string.Format("[portal preview] Capture of {0} stopped after {1} frames ({2}); it is captured later.",
                    job.Capture.Id, job.Frames, reason));
            }
        }

        /// <summary>Runs one step of a capture; true when the capture has ended.</summary>
        private static bool Advance(SceneCaptureJob job)
        {
            // The budget counts per step, i.e. per frame.
            job.Budget.Restart();
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            bool more;
            try
            {
                more = job.Steps.MoveNext();
            }
            catch (Exception exception)
            {
                job.Steps.Dispose();
                CaptureFailed(job, exception);
                return true;
            }
            finally
            {
                double stepMs = SinceMs(started);
                if (stepMs > job.LongestStepMs)
                {
                    job.LongestStepMs = stepMs;
                    if (!job.Budget.IsUnlimited)
                    {
                        // The step profile is only kept for budgeted captures.
                        job.LongestStepDetail = StallProfile.Describe();
                    }
                }
            }
            if (!more)
            {
                job.Steps.Dispose();
                return true;
            }
            job.Frames++;
            return false;
        }

        private static double SinceMs(long started)
        {
            return (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000d / System.Diagnostics.Stopwatch.Frequency;
        }

        /// <summary>Captures, saves and prepares the scene around an endpoint, yielding when the budget is spent.</summary>
        private static IEnumerator<bool> CaptureSteps(SceneCaptureJob job)
        {
            // Takes the scene in budgeted steps, then handles an older archive file at the same
            // path, saves, records or clears the fingerprint, and prepares the snapshot for
            // drawing. Only then is the snapshot handed to the endpoint, with the endpoint's
            // request and error state reset.
            Endpoint capture = job.Capture;
            CaptureBudget budget = job.Budget;
            // Throws when no free layer exists, which ends in CaptureFailed.
            EnsureLayer();
            float radius = CaptureRadiusFor(capture);
            // Measured before the scene is taken, so the stored fingerprint describes what was
            // captured.
            ulong? fingerprint = PortalSceneChanges.Measure(capture.Portal.transform.position, FingerprintRadius);
            PortalSnapshot snapshot = null;
            try
            {
                using (IEnumerator<PortalSnapshot> steps = PortalSnapshot.CaptureSteps(capture.Portal.transform.position,
                    capture.Portal.transform.rotation, radius, _layer, budget, null, null,
                    PortalShape.For(capture.Portal.transform)))
                {
                    // The inner enumerator yields null while working and the snapshot once done.
                    // Each null becomes one yield of this capture.
                    while (steps.MoveNext())
                    {
                        if (steps.Current != null)
                        {
                            snapshot = steps.Current;
                            break;
                        }
                        yield return true;
                    }
                }
                if (snapshot == null)
                {
                    // Ending without a snapshot counts as a failure.
                    throw new InvalidOperationException("Portal capture ended without a scene.");
                }
                // From here on, the abort rules in StepSceneCapture no longer stop the job.
                job.SceneTaken = true;
                double capturedMs = SinceMs(job.Started);
                string path = PortalSnapshot.ArchivePath(ArchiveDirectory, capture.Id.ToString());
                // The file saved under this portal's id may belong elsewhere.
                if (File.Exists(path))
                {
                    Vector3 archivedPosition;
                    Quaternion archivedRotation;
                    int version;
                    bool headerRead = PortalSnapshot.TryReadArchiveHeader(path, capture.Id.ToString(),
                        out archivedPosition, out archivedRotation, out version);
                    // The header position differs by more than 0.5 m (0.25 squared) or the
                    // rotation by more than 1°.
                    bool moved = headerRead &&
                        ((archivedPosition - snapshot.Position).sqrMagnitude > 0.25f ||
                         Quaternion.Angle(archivedRotation, snapshot.Rotation) > 1f);
                    // A copy under a unique ".reassigned-" name keeps that scene available to
                    // FindArchivedScene for a portal at the old place.
                    if (moved)
                    {
                        // The saved scene belongs to a portal that stood elsewhere: keep it under another name.
                        string reassigned = path + ".reassigned-" + Guid.NewGuid().ToString("N");
                        File.Copy(path, reassigned);
                        // The index is updated only when it already describes this directory;
                        // otherwise it is rebuilt later anyway.
                        if (_indexedArchiveDirectory == ArchiveDirectory)
                        {
                            IndexArchivedScene(reassigned);
                        }
                    }
                    else if (!headerRead || version < 24)
                    {
                        string legacy = path + ".legacy";
                        if (!File.Exists(legacy))
                        {
                            File.Copy(path, legacy);
                        }
                        if (_indexedArchiveDirectory == ArchiveDirectory)
                        {
                            IndexArchivedScene(legacy);
                        }
                    }
                }
                StallProfile.Mark("capture: archive bookkeeping");
                // The budget is checked between phases, so a long bookkeeping step yields before
                // saving starts.
                if (budget.Spent)
                {
                    yield return true;
                }

                string saveError = null;
                // Only ArchiveWriteException is caught. The scene is then still shown, only not
                // saved. Other exceptions end the capture through CaptureFailed.
                using (IEnumerator<bool> save = snapshot.SaveSteps(ArchiveDirectory, capture.Id.ToString(), capture.Target.ToString(), budget))
                {
                    while (true)
                    {
                        bool more;
                        try
                        {
                            more = save.MoveNext();
                            StallProfile.Mark("save");
                        }
                        catch (ArchiveWriteException exception)
                        {
                            saveError = exception.Message;
                            break;
                        }
                        if (!more)
                        {
                            break;
                        }
                        yield return true;
                    }
                }
                if (saveError == null && _indexedArchiveDirectory == ArchiveDirectory)
                {
                    IndexArchivedScene(PortalSnapshot.ArchivePath(ArchiveDirectory, capture.Id.ToString()));
                }
                // True when the save left texture copies for later captures.
                capture.CopiesPending = saveError == null && snapshot.DeferredTextureCopies > 0;
                // A save error or pending copies clear the fingerprint, in memory and on disk. In
                // WhenChanged mode, ChangedSinceCapture then finds no record and asks for a
                // recapture on the next trip.
                if (saveError != null)
                {
                    capture.FingerprintKnown = true;
                    capture.Fingerprint = null;
                    PortalSceneChanges.Clear(PortalSnapshot.ArchivePath(ArchiveDirectory, capture.Id.ToString()));
                    // A repeated save error with the same message is not warned about again.
                    if (capture.LastError != saveError)
                    {
                        PortalPreviewPlugin.Log.LogWarning(string.Format("[portal preview] Portal {0} is shown but its scene was not saved ", capture.Id) +
                            "(" + saveError + "); it is captured again on the next trip.");
                    }
                }
                else if (capture.CopiesPending)
                {
                    capture.FingerprintKnown = true;
                    capture.Fingerprint = null;
                    PortalSceneChanges.Clear(PortalSnapshot.ArchivePath(ArchiveDirectory, capture.Id.ToString()));
                    PortalPreviewPlugin.Log.LogInfo(string.Format("[portal preview] {0}: {1} texture copies are ", capture.Id, snapshot.DeferredTextureCopies) +
                        "saved on its next captures (large texture pack); it is captured again on the next trip.");
                }
                else
                {
                    // Only a complete save records the fingerprint.
                    RecordFingerprint(capture, fingerprint);
                }
                double savedMs = SinceMs(job.Started);
                StallProfile.Mark("save: fingerprint, index");
                if (budget.Spent)
                {
                    yield return true;
                }

                using (IEnumerator<bool> prepare = snapshot.PrepareSteps(budget))
                {
                    while (prepare.MoveNext())
                    {
                        yield return true;
                    }
                }
                StallProfile.Mark("prepare for render");
                double preparedMs = SinceMs(job.Started);
                // Diagnostics apply to a single capture; the folder is forgotten before use.
                if (_viewDiagnostics != null)
                {
                    string folder = _viewDiagnostics;
                    ForgetDiagnostics();
                    try
                    {
                        if (capture.Portal != null)
                        {
                            PortalDiagnostics.CompareView(folder, snapshot, capture.Portal.transform, _layer);
                        }
                    }
                    catch (Exception exception)
                    {
                        PortalPreviewPlugin.Log.LogWarning("[portal preview] View comparison failed: " + exception.Message);
                    }
                }
                // A load still running for this endpoint is abandoned, since the fresh capture
                // replaces it.
                if (_loading == capture)
                {
                    StopLoad();
                }
                // Makes room before the hand-over. When the endpoint already holds a snapshot,
                // MakeRoom returns at once.
                MakeRoom(capture);
                capture.Snapshot?.Dispose();
                capture.Snapshot = snapshot;
                capture.SnapshotVerified = true;
                // Cleared so the finally block does not dispose the snapshot now owned by the
                // endpoint.
                snapshot = null;
                // fresh: the computed destination lighting is adopted as current without a
                // relight.
                FollowTimeOfDay(capture, true);
                capture.LastUsed = Time.realtimeSinceStartup;
                capture.Refresh = false;
                capture.Reported = false;
                capture.CapturedAt = Time.realtimeSinceStartup;
                capture.When = CaptureWhen.Now;
                capture.SkipArchiveLoad = false;
                capture.FirstLinkCapture = false;
                // A save error stays visible as LastError. The setter also clears DiskLoadFailed.
                capture.LastError = saveError;
                capture.WaitReason = null;
                capture.Failures = 0;
                // Multi-frame captures report their frame count and longest step.
                string frames = job.Frames > 0
                    ? string.Format(" over {0} frames (longest step {1:F0} ms: {2})", job.Frames + 1, job.LongestStepMs, job.LongestStepDetail)
                    : "";
                PortalSnapshot captured = capture.Snapshot;
                PortalPreviewPlugin.Diag(string.Format("[portal preview] Captured loaded exit {0} -> {1}: ", capture.Id, capture.Target) +
                    string.Format("{0} meshes, {1} unique / {2} placed vertices, ", captured.MeshCount, captured.UniqueVertices, captured.Vertices) +
                    string.Format("{0} grass, {1} terrain tiles, ", captured.GrassCount, captured.TerrainCount) +
                    string.Format("{0} frozen particle systems, ", captured.ParticleCount) +
                    string.Format("{0} camera-centred weather systems, ", captured.WeatherParticleCount) +
                    string.Format("{0} cloud/world-tree renderers in the backdrop, ", captured.SkyBackdropCount) +
                    string.Format("{0} water renderers in the backdrop, ", captured.WaterBackdropCount) +
                    string.Format("{0} invalid visuals skipped. Saved with frozen lighting. ", captured.SkippedVisuals) +
                    string.Format("Capture/save/prepare {0:F0}/{1:F0}/{2:F0} ms{3}; save {4}.",
                        capturedMs, savedMs - capturedMs, preparedMs - savedMs, frames, captured.LastSaveTimings));
                StallProfile.Note(string.Format("captured {0} ({1} meshes, {2} unique vertices): ", capture.Id, captured.MeshCount, captured.UniqueVertices) +
                    string.Format("capture/save/prepare {0:F0}/{1:F0}/{2:F0} ms{3}, save {4}",
                        capturedMs, savedMs - capturedMs, preparedMs - savedMs, frames, captured.LastSaveTimings));
            }
            finally
            {
                snapshot?.Dispose();
            }
        }

        private static void CaptureFailed(SceneCaptureJob job, Exception exception)
        {
            // Shrinks the capture radius after a size-limit failure, or waits for a growing delay
            // after any other failure. The error is logged only when its message changed.
            Endpoint capture = job.Capture;
            float radius = CaptureRadiusFor(capture);
            StallProfile.Note(string.Format("capture of {0} failed after {1:F0} ms", capture.Id, SinceMs(job.Started)) +
                (job.Frames > 0 ? string.Format(" over {0} frames", job.Frames + 1) : ""));
            capture.Failures++;
            float smaller = CaptureRetry.SmallerRadius(radius);
            // Only SnapshotLimitException shrinks the radius, and only while CaptureRetry can
            // offer a smaller one.
            bool shrink = exception is SnapshotLimitException && smaller < radius;
            if (shrink)
            {
                capture.CaptureRadius = smaller;
            }
            // A shrunk retry waits 2 s. Other failures wait CaptureRetry.Delay for the failure
            // count.
            float delay = shrink ? 2f : CaptureRetry.Delay(capture.Failures);
            capture.RetryAt = Time.realtimeSinceStartup + delay;
            if (capture.LastError != exception.Message)
            {
                PortalPreviewPlugin.Log.LogError(string.Format("[portal preview] Portal {0} could not be captured: {1} ", capture.Id, exception.Message) +
                    (shrink ? string.Format("Trying again with a {0:F0} m radius.", smaller) : string.Format("Trying again in {0:F0} s.", delay)) +
                    (exception is SnapshotLimitException || exception.Message.StartsWith("There is no", StringComparison.Ordinal)
                        ? ""
                        : Environment.NewLine + exception.StackTrace));
            }
            capture.LastError = exception.Message;
            capture.Reported = true;
        }

        /// <summary>
        /// Records or refreshes the endpoint for a live portal and decides whether it needs a first
        /// capture. Shapes that PortalShape does not know are ignored.
        /// </summary>
        public static void Observe(TeleportWorld portal, bool newlyLinked = false)
        {
            if (!Enabled || portal == null || Player.m_localPlayer == null || PortalShape.For(portal.transform) == null)
            {
                return;
            }
            // The first sight of a new session clears the previous one.
            if (_session != ZNet.instance)
            {
                Clear();
                _session = ZNet.instance;
            }
            ZDO zdo = portal.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null)
            {
                return;
            }
            ZDOID target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            Endpoint endpoint;
            if (!Endpoints.TryGetValue(zdo.m_uid, out endpoint))
            {
                // A new endpoint waits at least 3 s before it may be captured.
                endpoint = new Endpoint { Id = zdo.m_uid, Target = target, StableAt = Time.realtimeSinceStartup + 3f };
                Endpoints.Add(zdo.m_uid, endpoint);
            }
            // A relink needs the portal to have been seen before and a new target that is not
            // None.
            bool relinked = endpoint.Observed && endpoint.Target != target && target != ZDOID.None;
            endpoint.Observed = true;
            if (endpoint.Target != target)
            {
                endpoint.Target = target;
                endpoint.Reported = false;
            }
            endpoint.Portal = portal;
            // A link just made or changed asks for a capture as soon as a view of it appears.
            if (newlyLinked || relinked)
            {
                RequestFirstLinkCapture(endpoint, "portal connection established", CaptureWhen.WhenShown);
                return;
            }
            // A linked portal seen within 8 m (64 squared) with no scene yet asks for one at the
            // next teleport.
            if (target != ZDOID.None && !endpoint.Refresh && endpoint.Snapshot == null &&
                (portal.transform.position - Player.m_localPlayer.transform.position).sqrMagnitude <= 64f)
            {
                RequestFirstLinkCapture(endpoint, "connected endpoint first seen nearby", CaptureWhen.AtTeleport);
            }
        }

        private static Endpoint Unobserved(ZDOID id)
        {
            Endpoint endpoint = new Endpoint { Id = id };
            // The target comes from world data when the ZDO is known, and is None otherwise.
            ZDOID? target = ZDOMan.instance?.GetZDO(id)?.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            endpoint.Target = target ?? ZDOID.None;
            return endpoint;
        }

        private static void ResetCaptureRadii(object sender, EventArgs args)
        {
            foreach (Endpoint endpoint in Endpoints.Values)
            {
                // 0 makes CaptureRadiusFor use the configured radius again.
                endpoint.CaptureRadius = 0f;
            }
        }

        internal static void TagChanged(TeleportWorld portal)
        {
            // Makes sure the portal's endpoint exists and is current before checking it.
            Observe(portal, false);
            ZDO zdo = portal != null ? portal.GetComponent<ZNetView>()?.GetZDO() : null;
            Endpoint endpoint;
            // Only linked portals ask for a new capture after a tag change;
            // RequestFirstLinkCapture still skips it when the scene is current.
            if (zdo != null && Endpoints.TryGetValue(zdo.m_uid, out endpoint) && endpoint.Target != ZDOID.None)
            {
                RequestFirstLinkCapture(endpoint, "portal tag assigned", CaptureWhen.WhenShown);
            }
        }

        /// <summary>Whether an endpoint has no current saved scene (or one that is incomplete).</summary>
        private static bool NeedsFirstCapture(Endpoint endpoint)
        {
            // Texture copies left to save always call for a new capture.
            if (endpoint.CopiesPending || endpoint.Snapshot?.DeferredTextureCopies > 0)
            {
                return true;
            }
            // With moving weather on, an outdoor snapshot without weather data calls for a new
            // capture.
            if (endpoint.Snapshot != null && PortalPreviewPlugin.Cfg.MovingWeather.Value &&
                !endpoint.Snapshot.HasWeatherData && !Character.InInterior(endpoint.Snapshot.Position))
            {
                return true;
            }
            string path = PortalSnapshot.ArchivePath(ArchiveDirectory, endpoint.Id.ToString());
            // A resident snapshot that did not come from a legacy archive is current. Otherwise
            // the file on disk decides.
            bool current = endpoint.Snapshot != null && !endpoint.Snapshot.IsLegacyArchive;
            if (!current && File.Exists(path))
            {
                current = PortalSnapshot.IsCurrentArchive(path, endpoint.Id.ToString(), PortalPreviewPlugin.Cfg.MovingWeather.Value);
            }
            // A disk load that failed needs a capture even when the file looks current.
            return !current || endpoint.DiskLoadFailed;
        }

        private static void RequestFirstLinkCapture(Endpoint endpoint, string reason, CaptureWhen when)
        {
            // Nothing is scheduled while the endpoint has a current scene.
            if (!NeedsFirstCapture(endpoint))
            {
                return;
            }
            Schedule(endpoint, when);
            endpoint.FirstLinkCapture = true;
            endpoint.RetryAt = 0f;
            // The first-link capture waits at least 0.5 s for the scene to settle.
            endpoint.StableAt = Mathf.Max(endpoint.StableAt, Time.realtimeSinceStartup + 0.5f);
            _status = string.Format("first-link capture scheduled for {0}: {1}", endpoint.Id, reason);
        }

        private static void Defer(Endpoint endpoint)
        {
            Schedule(endpoint, CaptureWhen.AtTeleport);
        }

        /// <summary>Requests a capture, keeping the earlier moment of an already pending request.</summary>
        private static void Schedule(Endpoint endpoint, CaptureWhen when)
        {
            // A pending request keeps the earlier moment. A pending WhenShown stays against a new
            // AtTeleport but yields to a new Now; with nothing pending the new moment is taken.
            endpoint.When = endpoint.Refresh && endpoint.When < when ? endpoint.When : when;
            endpoint.Refresh = true;
        }

        /// <summary>Whether a loaded portal nearby leads to this endpoint.</summary>
        private static bool ShownNearby(Endpoint endpoint)
        {
            // Looks for a loaded portal linked to this endpoint. It walks every endpoint.
            foreach (Endpoint other in Endpoints.Values)
            {
                if (other != endpoint && other.Portal != null && other.Target == endpoint.Id)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Invalidate(Endpoint endpoint)
        {
            // Drops the resident snapshot and clears the retry and error state so it can be loaded
            // or captured anew.
            endpoint.Snapshot?.Dispose();
            endpoint.Snapshot = null;
            endpoint.SnapshotVerified = false;
            endpoint.RetryAt = 0f;
            endpoint.Reported = false;
            endpoint.LastError = null;
        }

        private static int CountSnapshots()
        {
            int count = 0;
            foreach (Endpoint endpoint in Endpoints.Values)
            {
                if (endpoint.Snapshot != null)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>Starts loading the saved scene that matches the endpoint's real position.</summary>
        private static void TryLoad(Endpoint endpoint)
        {
            // Does nothing while a snapshot is resident, the archive is to be skipped, the retry
            // time has not come, or another load runs.
            if (endpoint.Snapshot != null || endpoint.SkipArchiveLoad || Time.realtimeSinceStartup < endpoint.RetryAt || _loadSteps != null)
            {
                return;
            }
            try
            {
                Vector3 position;
                Quaternion rotation;
                // Without a known real position the archive cannot be matched. A ZDO request is
                // sent and the load waits.
                if (!TryPhysicalTransform(endpoint, out position, out rotation))
                {
                    return;
                }
                // The archive is chosen by where the portal really stands, not by file name. It
                // may be a scene saved under another id.
                ArchivedScene scene = FindArchivedScene(endpoint.Id.ToString(), position, rotation);
                if (scene == null)
                {
                    // A file under this portal's own id that matches nowhere is rejected, which
                    // also schedules a recapture. The file stays on disk.
                    if (File.Exists(PortalSnapshot.ArchivePath(ArchiveDirectory, endpoint.Id.ToString())))
                    {
                        RejectArchive(endpoint, string.Format("no saved scene matches the real portal at {0}; original file retained", position));
                    }
                    return;
                }
                EnsureLayer();
                _loading = endpoint;
                _loadStarted = System.Diagnostics.Stopwatch.GetTimestamp();
                _loadWorkMs = 0;
                // The load steps run through StepLoad, one per tick.
                _loadSteps = PortalSnapshot.LoadIncremental(ArchiveDirectory, scene.Id, endpoint.Target.ToString(), _layer, true, 2d, scene.Path);
                StallProfile.Note(string.Format("load of {0} started", endpoint.Id));
                if (scene.Id != endpoint.Id.ToString())
                {
                    PortalPreviewPlugin.Diag(string.Format("[portal preview] Restoring {0} from saved scene {1} at {2}", endpoint.Id, scene.Id, position));
                }
            }
            catch (Exception exception)
            {
                // A failure to start is handled like a failed load.
                StopLoad();
                HandleLoadFailure(endpoint, exception);
            }
        }

        private static ArchivedScene FindArchivedScene(string id, Vector3 position, Quaternion rotation)
        {
            IndexArchivedScenes();
            ArchivedScene best = null;
            foreach (ArchivedScene scene in ArchivedScenes)
            {
                // A scene matches when it lies within 0.5 m (0.25 squared) and 1° of the real
                // portal.
                if ((scene.Position - position).sqrMagnitude > 0.25f || Quaternion.Angle(scene.Rotation, rotation) > 1f)
                {
                    continue;
                }
                // PortalArchiveSelection.Prefer weighs write time, version and whether the id is
                // the portal's own when several match.
                if (best == null || PortalArchiveSelection.Prefer(scene.WrittenUtc, scene.Version, scene.Id == id,
                        best.WrittenUtc, best.Version, best.Id == id))
                {
                    best = scene;
                }
            }
            return best;
        }

        private static void IndexArchivedScenes()
        {
            string directory = ArchiveDirectory;
            // Only a change of directory, or ForgetArchiveIndex, rebuilds the index.
            if (_indexedArchiveDirectory == directory)
            {
                return;
            }
            ArchivedScenes.Clear();
            _indexedArchiveDirectory = directory;
            if (!Directory.Exists(directory))
            {
                return;
            }
            // The pattern also finds the ".legacy" and ".reassigned-" copies CaptureSteps makes.
            foreach (string path in Directory.EnumerateFiles(directory, "*.portal*"))
            {
                IndexArchivedScene(path);
            }
            StallProfile.Note(string.Format("archive index rebuilt ({0} scenes)", ArchivedScenes.Count));
        }

        private static void IndexArchivedScene(string path)
        {
            string name = Path.GetFileName(path);
            // The id is the part of the name before ".portal". A name starting with ".portal" has
            // no id and is skipped.
            int end = name.IndexOf(".portal", StringComparison.Ordinal);
            if (end <= 0)
            {
                return;
            }
            // Underscores become colons: "123_45.portal.legacy" gives id "123:45".
            string id = name.Substring(0, end).Replace('_', ':');
            // Removes an older entry for the same file, so indexing a file again never duplicates
            // it.
            ArchivedScenes.RemoveAll(scene => scene.Path == path);
            Vector3 position;
            Quaternion rotation;
            int version;
            // Files whose header cannot be read are left out of the index.
            if (!PortalSnapshot.TryReadArchiveHeader(path, id, out position, out rotation, out version))
            {
                return;
            }
            ArchivedScenes.Add(new ArchivedScene
            {
                Id = id,
                Path = path,
                Position = position,
                Rotation = rotation,
                Version = version,
                WrittenUtc = File.GetLastWriteTimeUtc(path)
            });
        }

        /// <summary>Advances the running archive load by one step.</summary>
        private static void StepLoad()
        {
            // One MoveNext per call. A null Current means more work; a non-null Current is the
            // finished snapshot.
            if (_loadSteps == null)
            {
                return;
            }
            Endpoint loading = _loading;
            PortalSnapshot snapshot = null;
            try
            {
                long started = System.Diagnostics.Stopwatch.GetTimestamp();
                bool more = _loadSteps.MoveNext();
                _loadWorkMs += SinceMs(started);
                if (more)
                {
                    snapshot = _loadSteps.Current;
                }
                if (more && snapshot == null)
                {
                    return;
                }
                // The load is stopped before the result is checked, so any throw below leaves no
                // load running.
                StopLoad();
                if (snapshot == null)
                {
                    throw new InvalidDataException("Portal snapshot load ended without a scene.");
                }
                Endpoint current;
                // The endpoint may have been removed or replaced by Clear or Maintain while
                // loading. The snapshot is then disposed.
                if (!Endpoints.TryGetValue(loading.Id, out current) || current != loading)
                {
                    snapshot.Dispose();
                    throw new InvalidOperationException(string.Format("Loaded portal endpoint {0} was removed during its disk load.", loading.Id));
                }
                // A capture that finished during the load wins, and the loaded copy is dropped.
                if (loading.Snapshot != null)
                {
                    snapshot.Dispose();
                    PortalPreviewPlugin.Diag(string.Format("[portal preview] Loaded {0} from disk after it was captured anew; the capture is kept.", loading.Id));
                    return;
                }
                try
                {
                    // If making room or the hand-over throws, the snapshot is disposed before the
                    // exception goes on to HandleLoadFailure.
                    MakeRoom(loading);
                    loading.Snapshot = snapshot;
                    // A loaded scene is not verified until SnapshotMatchesEndpoint has compared it
                    // with the real portal.
                    loading.SnapshotVerified = false;
                    loading.CopiesPending = snapshot.DeferredTextureCopies > 0;
                }
                catch
                {
                    snapshot.Dispose();
                    throw;
                }
                // Loaded scenes are relit to the current time of day when it differs.
                FollowTimeOfDay(loading, false);
                // Success clears the error and, through the setter, the disk failure flag.
                loading.LastError = null;
                // A mismatch is rejected inside that call and a recapture scheduled, so no load
                // line is logged.
                if (!SnapshotMatchesEndpoint(loading))
                {
                    return;
                }
                double totalMs = SinceMs(_loadStarted);
                PortalPreviewPlugin.Diag(string.Format("[portal preview] Loaded {0} (~{1} MB of meshes and textures) from disk over {2:F1} ms ",
                        loading.Id, snapshot.EstimateVideoBytes() / 1048576L, totalMs) +
                    string.Format("({0:F1} ms main-thread work, {1} grass instances)", _loadWorkMs, snapshot.GrassCount));
            }
            catch (Exception exception)
            {
                StopLoad();
                HandleLoadFailure(loading, exception);
            }
        }

        private static void StopLoad()
        {
            // Also cancels the archive's asset indexing for the stopped load.
            _loadSteps?.Dispose();
            _loadSteps = null;
            _loading = null;
            PortalArchive.CancelAssetIndex();
        }

        /// <summary>The endpoint's real position, from the loaded portal or the world data.</summary>
        private static bool TryPhysicalTransform(Endpoint endpoint, out Vector3 position, out Quaternion rotation)
        {
            // A loaded portal is used first, then world data. Without either, the ZDO is requested
            // and false is returned.
            if (endpoint.Portal != null)
            {
                position = endpoint.Portal.transform.position;
                rotation = endpoint.Portal.transform.rotation;
                endpoint.WaitReason = null;
                return true;
            }
            ZDO zdo = ZDOMan.instance?.GetZDO(endpoint.Id);
            if (zdo != null)
            {
                position = zdo.GetPosition();
                rotation = zdo.GetRotation();
                endpoint.WaitReason = null;
                return true;
            }
            RequestEndpointZDO(endpoint);
            endpoint.WaitReason = "waiting for the linked portal's position in world data";
            position = default(Vector3);
            rotation = default(Quaternion);
            return false;
        }

        private static void RequestEndpointZDO(Endpoint endpoint)
        {
            // Requests go out at most every 2 s per endpoint.
            if (ZDOMan.instance == null || Time.realtimeSinceStartup < endpoint.NextZdoRequestAt)
            {
                return;
            }
            endpoint.NextZdoRequestAt = Time.realtimeSinceStartup + 2f;
            ZDOMan.instance.RequestZDO(endpoint.Id);
        }

        private static bool EntryLinkIsCurrent(Endpoint entry, Endpoint exit)
        {
            // Reads the live link from the ZDO rather than Endpoint.Target, so a relink hides a
            // stale view before Maintain sees it.
            ZDO zdo = entry.Portal != null ? entry.Portal.GetComponent<ZNetView>()?.GetZDO() : null;
            if (zdo == null)
            {
                zdo = ZDOMan.instance?.GetZDO(entry.Id);
            }
            return zdo != null && zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == exit.Id;
        }

        private static bool SnapshotMatchesEndpoint(Endpoint endpoint)
        {
            // Looser than archive matching: within 2 m (4 squared) and 5°. A mismatch discards the
            // resident snapshot through RejectArchive. With no known real position, the last
            // verification result stands.
            if (endpoint.Snapshot == null)
            {
                return false;
            }
            Vector3 position;
            Quaternion rotation;
            if (!TryPhysicalTransform(endpoint, out position, out rotation))
            {
                return endpoint.SnapshotVerified;
            }
            if ((endpoint.Snapshot.Position - position).sqrMagnitude <= 4f &&
                Quaternion.Angle(endpoint.Snapshot.Rotation, rotation) <= 5f)
            {
                endpoint.SnapshotVerified = true;
                return true;
            }
            RejectArchive(endpoint, string.Format("loaded scene at {0} differs from real portal {1}", endpoint.Snapshot.Position, position));
            return false;
        }

        private static void RejectArchive(Endpoint endpoint, string reason)
        {
            // Discards the scene, stops loading archives for this endpoint, and asks for a capture
            // at the next teleport that may go beyond 24 m once the area is ready.
            Invalidate(endpoint);
            endpoint.SkipArchiveLoad = true;
            Defer(endpoint);
            endpoint.FirstLinkCapture = true;
            // Waits at least 2 s before that capture.
            endpoint.StableAt = Mathf.Max(endpoint.StableAt, Time.realtimeSinceStartup + 2f);
            endpoint.LastError = reason;
            PortalPreviewPlugin.DiagWarning(string.Format("[portal preview] Ignoring {0} snapshot: {1}; ", endpoint.Id, reason) +
                "the local view remains until this physical portal can be captured again.");
        }

        private static void HandleLoadFailure(Endpoint endpoint, Exception exception)
        {
            // An archive that belongs to another portal is rejected outright.
            if (exception is SnapshotIdentityException)
            {
                RejectArchive(endpoint, "archive identity does not match this physical portal; original file retained");
                return;
            }
            // A missing game texture or a corrupt blob means the archive cannot be used. The blob
            // is removed from the verified set and a recapture is scheduled instead of another
            // load.
            bool recapture = exception is MissingGameTextureException || exception is CorruptPortalBlobException;
            CorruptPortalBlobException corrupt = exception as CorruptPortalBlobException;
            if (corrupt != null)
            {
                PortalArchive.ForgetVerifiedBlob(corrupt.BlobHash);
            }
            if (recapture)
            {
                Defer(endpoint);
                endpoint.FirstLinkCapture = false;
                endpoint.StableAt = Mathf.Max(endpoint.StableAt, Time.realtimeSinceStartup + 2f);
                endpoint.SkipArchiveLoad = true;
            }
            // Retry after 2 s when a recapture is due and the portal is loaded, otherwise after 30
            // s.
            endpoint.RetryAt = Time.realtimeSinceStartup + (recapture && endpoint.Portal != null ? 2 : 30);
            // Called last so DiskLoadFailed stays raised.
            endpoint.FailDiskLoad(exception.Message);
            PortalPreviewPlugin.Log.LogError(string.Format("[portal preview] Cannot load {0}; retaining file: {1}", endpoint.Id, exception.Message));
        }

        /// <summary>
        /// Advances the image capture of a shown snapshot that has none or whose
        /// lighting changed; true when work was done this frame.
        /// </summary>
        private static bool StepImageCapture()
        {
            // Without a running build, it picks the first shown snapshot lacking an image, else
            // the first whose image is from an older lighting version. Each call advances the
            // build one step. The result is thrown away when the lighting changed meanwhile. True
            // means work was done, which RenderFrame uses to skip eye refreshes.
            if (_captureSteps == null)
            {
                // Image captures exist only for shader reconstruction.
                if (!PortalView.Reconstruct)
                {
                    return false;
                }
                foreach (ViewCandidate candidate in Renderable)
                {
                    if (candidate.Snapshot.ImageCapture == null && !candidate.Snapshot.IsDisposed)
                    {
                        _capturing = candidate.Snapshot;
                        break;
                    }
                }
                if (_capturing == null)
                {
                    foreach (ViewCandidate candidate in Renderable)
                    {
                        PortalCapture existing = candidate.Snapshot.ImageCapture;
                        if (existing != null && existing.LightingVersion != candidate.Snapshot.LightingVersion && !candidate.Snapshot.IsDisposed)
                        {
                            _capturing = candidate.Snapshot;
                            break;
                        }
                    }
                }
                if (_capturing == null)
                {
                    return false;
                }
                _captureSteps = PortalCapture.BuildIncremental(_capturing, 1024);
            }
            // A snapshot disposed by eviction or invalidation stops its build.
            if (_capturing.IsDisposed)
            {
                StopImageCapture();
                return false;
            }
            if (!_captureSteps.MoveNext())
            {
                StopImageCapture();
                return true;
            }
            // A null result means the build is still working.
            if (_captureSteps.Current == null)
            {
                return true;
            }
            // Lighting changed during the build, so the result is dropped; a new build starts on a
            // later call.
            if (_captureSteps.Current.LightingVersion != _capturing.LightingVersion)
            {
                _captureSteps.Current.Dispose();
                StopImageCapture();
                return true;
            }
            _capturing.ImageCapture?.Dispose();
            _capturing.ImageCapture = _captureSteps.Current;
            // A finished image counts as viewed now, so it is not released at once as idle.
            _capturing.LastViewedAt = Time.realtimeSinceStartup;
            StopImageCapture();
            return true;
        }

        private static void StopImageCapture()
        {
            _captureSteps?.Dispose();
            _captureSteps = null;
            _capturing = null;
        }

        private static void ReleaseIdleCaptures()
        {
            float now = Time.realtimeSinceStartup;
            foreach (Endpoint endpoint in Endpoints.Values)
            {
                PortalSnapshot snapshot = endpoint.Snapshot;
                // An image not viewed for CaptureIdleSeconds is released; the snapshot itself
                // stays resident.
                if (snapshot?.ImageCapture != null && !(now - snapshot.LastViewedAt < CaptureIdleSeconds))
                {
                    snapshot.ImageCapture.Dispose();
                    snapshot.ImageCapture = null;
                }
            }
        }

        /// <summary>Reloads or recaptures scenes whose meshes the game unloaded.</summary>
        private static void HealLostGeometry()
        {
            foreach (Endpoint endpoint in Endpoints.Values)
            {
                // Scenes being loaded right now are skipped.
                if (endpoint.Snapshot == null || !endpoint.Snapshot.LostGeometry || endpoint == _loading)
                {
                    continue;
                }
                bool saved = File.Exists(PortalSnapshot.ArchivePath(ArchiveDirectory, endpoint.Id.ToString()));
                PortalPreviewPlugin.Diag(string.Format("[portal preview] Scene of {0} lost meshes the game unloaded; ", endpoint.Id) +
                    (saved ? "reloading it from disk" : "capturing it again"));
                StallProfile.Note(string.Format("{0} lost geometry, ", endpoint.Id) + (saved ? "reloading" : "recapturing"));
                // With an archive on disk, invalidation lets LoadVisible load it again. Without
                // one, a capture is requested at the next teleport, after 1 s.
                Invalidate(endpoint);
                endpoint.SkipArchiveLoad = false;
                if (!saved)
                {
                    Defer(endpoint);
                    endpoint.StableAt = Time.realtimeSinceStartup + 1f;
                }
            }
        }

        /// <summary>Relights a snapshot for the destination's current time of day, or restores its captured lighting.</summary>
        private static void FollowTimeOfDay(Endpoint endpoint, bool fresh = false)
        {
            PortalSnapshot snapshot = endpoint.Snapshot;
            if (snapshot == null || snapshot.IsDisposed)
            {
                return;
            }
            // With time-of-day following off, a relit snapshot goes back to its captured lighting.
            if (!PortalPreviewPlugin.Cfg.FollowTimeOfDay.Value)
            {
                if (snapshot.AppliedLighting.HasValue)
                {
                    snapshot.RestoreCapturedLighting();
                }
                return;
            }
            if (_lightingFailed)
            {
                return;
            }
            Lighting lighting;
            try
            {
                // No lighting can be computed here; the snapshot keeps what it has.
                if (!DestinationLighting.TryCompute(snapshot.Position, out lighting))
                {
                    return;
                }
            }
            catch (Exception exception)
            {
                // One exception switches relighting off for the session.
                _lightingFailed = true;
                PortalPreviewPlugin.Log.LogError("[portal preview] The lighting at portal destinations could not be worked out; views keep the lighting they were captured with this session. " + exception);
                return;
            }
            // A fresh capture already has the lighting of this moment and only records it.
            if (fresh)
            {
                snapshot.TakeLightingAsCurrent(lighting);
                return;
            }
            Lighting? applied = snapshot.AppliedLighting;
            // Relights only when the lighting differs and at least 10 s passed since the last
            // relight: one relit at t = 100 may change again from t = 110.
            if (applied.HasValue &&
                (!lighting.Differs(applied.Value) || Time.realtimeSinceStartup - snapshot.RelitAt < RelightSpacing))
            {
                return;
            }
            snapshot.Relight(lighting);
            StallProfile.Note(string.Format("{0} relit", endpoint.Id));
            PortalPreviewPlugin.Diag(string.Format("[portal preview] Scene of {0} relit: {1}, ", endpoint.Id, lighting.Environment) +
                string.Format("day fraction {0:F3}, sun {1:F2}", EnvMan.instance.GetDayFraction(), lighting.SunIntensity));
        }

        /// <summary>Once per second: heal, release, relight and follow link changes; drop unused endpoints.</summary>
        private static void Maintain()
        {
            // Runs once per second from Tick. It heals lost geometry, releases idle images,
            // relights, picks up changed links and prunes endpoints no longer needed.
            HealLostGeometry();
            StallProfile.Mark("heal lost geometry");
            ReleaseIdleCaptures();
            StallProfile.Mark("release idle captures");
            foreach (Endpoint endpoint in Endpoints.Values)
            {
                FollowTimeOfDay(endpoint, false);
            }
            StallProfile.Mark("time of day");
            Stale.Clear();
            foreach (Endpoint endpoint in Endpoints.Values)
            {
                ZDO zdo = ZDOMan.instance?.GetZDO(endpoint.Id);
                // Picks up links changed in world data. A loaded, linked portal asks for a capture
                // at the next teleport if needed.
                if (zdo != null && zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != endpoint.Target)
                {
                    endpoint.Target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                    endpoint.Reported = false;
                    if (endpoint.Target != ZDOID.None && endpoint.Portal != null)
                    {
                        RequestFirstLinkCapture(endpoint, "connection changed in portal data", CaptureWhen.AtTeleport);
                    }
                }
                else if (endpoint != _loading && !VisibleTargets.Contains(endpoint.Id) && endpoint.Portal == null &&
                         endpoint.Snapshot == null && !endpoint.Refresh && string.IsNullOrEmpty(endpoint.LastError) &&
                         endpoint.Id != _arrival)
                {
                    Stale.Add(endpoint.Id);
                }
            }
            foreach (ZDOID stale in Stale)
            {
                Endpoints.Remove(stale);
            }
            StallProfile.Mark("links");
        }

        private static bool InBuildMode()
        {
            // The placement mode of the hammer, hoe or cultivator.
            return Player.m_localPlayer != null && Player.m_localPlayer.InPlaceMode();
        }

        /// <summary>Starts the capture of the nearest endpoint that asked for one and is ready.</summary>
        private static void CaptureOne()
        {
            // Starts at most one capture per call, for the nearest endpoint that is due and ready.
            // It first tries the archive, which may make the capture unneeded.
            float now = Time.realtimeSinceStartup;
            List<Endpoint> due = new List<Endpoint>();
            foreach (Endpoint endpoint in Endpoints.Values)
            {
                if (endpoint.Portal == null || !endpoint.Refresh)
                {
                    continue;
                }
                // Due when within 24 m (576 squared), or when it is a first-link request whose
                // area is loaded.
                if ((Player.m_localPlayer.transform.position - endpoint.Portal.transform.position).sqrMagnitude <= 576f ||
                    (endpoint.FirstLinkCapture && ZNetScene.instance != null &&
                     ZNetScene.instance.IsAreaReady(endpoint.Portal.transform.position)))
                {
                    due.Add(endpoint);
                }
            }
            due.Sort((a, b) =>
                (Player.m_localPlayer.transform.position - a.Portal.transform.position).sqrMagnitude.CompareTo(
                    (Player.m_localPlayer.transform.position - b.Portal.transform.position).sqrMagnitude));
            foreach (Endpoint endpoint in due)
            {
                // Unless trips have no loading screen, PortalRefreshScheduler may keep a capture
                // for the loading screen; the reason is shown.
                if (!_screenlessTeleports && !PortalRefreshScheduler.MayPrepareCapture(endpoint.When == CaptureWhen.Now,
                        endpoint.When == CaptureWhen.WhenShown, ShownNearby(endpoint)))
                {
                    endpoint.WaitReason = "captured under the loading screen when a teleport leaves or arrives through this portal";
                    continue;
                }
                endpoint.LastUsed = now;
                // After a failed disk load with a pending capture, the archive is not tried again.
                if (!endpoint.Refresh || !endpoint.DiskLoadFailed)
                {
                    TryLoad(endpoint);
                }
                // A started load is given time before capturing.
                if (_loading == endpoint)
                {
                    continue;
                }
                // A loaded archive that is current satisfies a first-link request.
                if (endpoint.FirstLinkCapture && endpoint.Snapshot != null && !NeedsFirstCapture(endpoint))
                {
                    endpoint.Refresh = false;
                    endpoint.FirstLinkCapture = false;
                }
                // Build mode stops this pass entirely; no farther endpoint is captured instead.
                if (endpoint.Refresh && now >= endpoint.RetryAt && InBuildMode())
                {
                    endpoint.WaitReason = BuildModeWait;
                    return;
                }
                if (endpoint.Refresh && now >= endpoint.RetryAt && Ready(endpoint))
                {
                    StartSceneCapture(endpoint);
                    return;
                }
            }
        }

        /// <summary>Evicts one resident snapshot if the incoming one would exceed the limit; false when all are shown.</summary>
        private static bool MakeRoom(Endpoint incoming)
        {
            // Nothing is evicted when the incoming endpoint already holds a snapshot or the count
            // is under the limit.
            if (incoming.Snapshot != null || CountSnapshots() < MaxSnapshots)
            {
                return true;
            }
            List<Endpoint> owners = new List<Endpoint>();
            List<PortalPreviewCache.Entry<ZDOID>> entries = new List<PortalPreviewCache.Entry<ZDOID>>();
            foreach (Endpoint endpoint in Endpoints.Values)
            {
                owners.Add(endpoint);
                entries.Add(new PortalPreviewCache.Entry<ZDOID>
                {
                    Id = endpoint.Id,
                    Target = endpoint.Target,
                    HasSnapshot = endpoint.Snapshot != null && !VisibleTargets.Contains(endpoint.Id),
                    LastUsed = endpoint.LastUsed,
                    CanCapture = endpoint.Portal != null,
                    DistanceSquared = float.PositiveInfinity
                });
            }
            // PortalPreviewCache chooses the victim, given the incoming endpoint's id and target.
            // -1 means nothing can go.
            int victim = PortalPreviewCache.Victim(entries, incoming.Id, incoming.Target);
            if (victim < 0)
            {
                PortalPreviewPlugin.Diag(string.Format("[portal preview] {0} resident snapshots, all shown: over the limit of {1} until a view closes.",
                    CountSnapshots(), MaxSnapshots));
                return false;
            }
            Endpoint evicted = owners[victim];
            StallProfile.Note(string.Format("evicted {0}", evicted.Id));
            // Only the evicted snapshot is dropped; its endpoint stays for a later reload.
            evicted.Snapshot.Dispose();
            evicted.Snapshot = null;
            evicted.SnapshotVerified = false;
            return true;
        }

        /// <summary>The local player entered a portal: prepare the arrival and decide whether the departure is captured.</summary>
        internal static void Traversed(TeleportWorld portal, Player player, bool wasTeleporting)
        {
            // Acts only at the start of the local player's own teleport.
            if (!Enabled || player != Player.m_localPlayer || wasTeleporting || !player.IsTeleporting())
            {
                return;
            }
            // The old stay start decides whether a recent capture is kept. The new stay starts
            // now.
            float stayStartedAt = _stayStartedAt;
            _stayStartedAt = Time.realtimeSinceStartup;
            Observe(portal, false);
            ZDO zdo = portal.GetComponent<ZNetView>()?.GetZDO();
            Endpoint departure;
            if (zdo == null || !Endpoints.TryGetValue(zdo.m_uid, out departure))
            {
                return;
            }
            // The departure's target is where the player arrives, and a placeholder is made for it
            // when unknown.
            _arrival = departure.Target;
            if (!Endpoints.ContainsKey(_arrival))
            {
                Endpoints.Add(_arrival, Unobserved(_arrival));
            }
            // Every arrival state from an earlier trip is reset.
            _arrivalHoldUntil = 0f;
            _arrivalHoldDone = false;
            _instantArrival = ZDOID.None;
            _arrivalPreparationFailed = ZDOID.None;
            string kept;
            string reason = DepartureCaptureReason(departure, stayStartedAt, out kept);
            PortalPreviewPlugin.Diag(string.Format("[portal preview] Leaving {0} ({1}): ", departure.Id, PortalPreviewPlugin.Cfg.SnapshotUpdates.Value) +
                (reason != null ? "captured under the loading screen, " + reason : "saved scene kept, " + kept));
            // With no reason to capture, the saved scene stays and the departure is left as it
            // was.
            if (reason == null)
            {
                _status = string.Format("departure {0}: saved scene kept ({1}: {2})", departure.Id, PortalPreviewPlugin.Cfg.SnapshotUpdates.Value, kept);
                return;
            }
            // The previous request is kept so RestoreDeparturePending can put it back if the
            // capture is missed.
            _departurePending = new ValueTuple<bool, CaptureWhen, bool>(departure.Refresh, departure.When, departure.FirstLinkCapture);
            departure.Refresh = true;
            departure.FirstLinkCapture = false;
            // Cleared waits and the full configured radius let the capture run as soon as the
            // loading screen allows.
            departure.RetryAt = 0f;
            departure.StableAt = 0f;
            departure.CaptureRadius = 0f;
            _teleportCapture = departure.Id;
            _departurePlayerPosition = player.transform.position;
            // The gate starts timing the wait for a loading screen.
            TeleportGate.Begin(Time.realtimeSinceStartup);
            _status = string.Format("departure {0} queued for capture during teleport: {1}", departure.Id, reason);
        }

        /// <summary>Why the departure is captured on leaving, or null with the reason its saved scene is kept.</summary>
        private static string DepartureCaptureReason(Endpoint departure, float stayStartedAt, out string kept)
        {
            // Checks in order: a pending request, texture copies left to save, no current scene,
            // then the SnapshotUpdates setting.
            kept = null;
            if (departure.Refresh)
            {
                return "a capture was waiting for a loading screen";
            }
            if (departure.CopiesPending)
            {
                return "its last capture left texture copies to save";
            }
            if (NeedsFirstCapture(departure))
            {
                return "it has no current saved scene";
            }
            SnapshotUpdates updates = PortalPreviewPlugin.Cfg.SnapshotUpdates.Value;
            if (updates == SnapshotUpdates.WhenChanged)
            {
                // WhenChanged captures only when the surroundings' fingerprint differs or none is
                // recorded.
                string changed = ChangedSinceCapture(departure);
                if (changed == null)
                {
                    kept = "nothing around it was built, removed or dug since its last capture";
                }
                return changed;
            }
            if (updates == SnapshotUpdates.EveryTrip)
            {
                // EveryTrip keeps a scene captured during this stay less than 120 s ago. Arriving
                // at t = 100, capturing at t = 150 and leaving at t = 200 gives age 50, so the
                // scene is kept.
                float age = Time.realtimeSinceStartup - departure.CapturedAt;
                if (departure.CapturedAt >= stayStartedAt && age < RecentCaptureSeconds)
                {
                    kept = string.Format("captured {0:F0} s ago, since you arrived", age);
                    return null;
                }
                return "every trip";
            }
            // Any other setting keeps the saved scene.
            kept = "updated only by 'frozenportal refresh'";
            return null;
        }

        private static float FingerprintRadius
        {
            // Same clamp as the capture radius, so the fingerprint covers the captured area.
            get { return Mathf.Clamp(PortalPreviewPlugin.Cfg.FrozenPortalRadius.Value, 32f, 128f); }
        }

        /// <summary>Why the scene around the endpoint differs from its last capture, or null when it does not.</summary>
        private static string ChangedSinceCapture(Endpoint endpoint)
        {
            // An unloaded portal cannot be measured and counts as unchanged.
            if (endpoint.Portal == null)
            {
                return null;
            }
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            ulong? measured = PortalSceneChanges.Measure(endpoint.Portal.transform.position, FingerprintRadius);
            PortalPreviewPlugin.Diag(string.Format("[portal preview] Scene fingerprint of {0} measured in ", endpoint.Id) +
                string.Format("{0:F1} ms", SinceMs(started)));
            // A failed measurement counts as unchanged.
            if (!measured.HasValue)
            {
                return null;
            }
            // The stored fingerprint is read from disk once, then kept in memory.
            if (!endpoint.FingerprintKnown)
            {
                endpoint.Fingerprint = PortalSceneChanges.Load(PortalSnapshot.ArchivePath(ArchiveDirectory, endpoint.Id.ToString()));
                endpoint.FingerprintKnown = true;
            }
            if (!endpoint.Fingerprint.HasValue)
            {
                return "no record of what stood around it at its last capture";
            }
            if (endpoint.Fingerprint.Value == measured.Value)
            {
                return null;
            }
            return "something around it changed since its last capture";
        }

        /// <summary>Captures the departure portal while the loading screen covers the game.</summary>
        private static void CaptureDuringTeleport()
        {
            // Passes only when a departure is queued, HoldDeparture still wants it, and the gate
            // allows capturing in this frame and moment.
            if (_teleportCapture == ZDOID.None)
            {
                return;
            }
            if (!HoldDeparture(Player.m_localPlayer))
            {
                return;
            }
            if (!TeleportGate.CanCapture(Time.realtimeSinceStartup, Time.frameCount))
            {
                return;
            }
            Endpoint departure;
            // The endpoint must also be past its retry time and Ready; otherwise a later frame
            // tries again.
            if (!Endpoints.TryGetValue(_teleportCapture, out departure) || Time.realtimeSinceStartup < departure.RetryAt || !Ready(departure))
            {
                return;
            }
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            StallProfile.Start();
            try
            {
                // Captured in full in this frame while the screen hides the stall. Failures are
                // caught inside by Advance.
                CaptureEndpoint(departure);
            }
            finally
            {
                // Always ends the queue. After a successful capture Refresh is false, so nothing
                // is reported missed and no old request is restored.
                EndDepartureCapture("the capture did not finish");
            }
            ReportStall("departure capture under the loading screen", started, StallProfile.Describe());
        }

        /// <summary>Whether the teleport should wait for the departure capture.</summary>
        internal static bool HoldDeparture(Player player)
        {
            // Also asked by the teleport code whether to wait. Each call feeds the gate the
            // current screen alpha.
            if (!TeleportGate.Active || player == null || player != Player.m_localPlayer)
            {
                return false;
            }
            TeleportGate.ObserveScreen(Time.frameCount, LoadingScreenAlpha());
            string missed;
            if (!Enabled)
            {
                missed = "the preview was switched off";
            }
            else if (!player.IsTeleporting())
            {
                missed = "the teleport ended first";
            }
            else if (!TeleportGate.Waiting(Time.realtimeSinceStartup))
            {
                // The gate has stopped waiting for a loading screen to cover the game.
                missed = "no loading screen covered the game within 3 s";
            }
            else if ((player.transform.position - _departurePlayerPosition).sqrMagnitude >= 1f)
            {
                missed = "you were moved on before the loading screen covered the game (a mod that speeds up teleports?)";
            }
            else
            {
                missed = null;
            }
            // No reason to give up: the teleport keeps waiting for the capture.
            if (missed == null)
            {
                return true;
            }
            // Any reason ends the departure capture for this trip.
            EndDepartureCapture(missed);
            return false;
        }

        private static void MissedDeparture(Endpoint departure, string why)
        {
            string message = string.Format("[portal preview] Portal {0} was not captured on leaving: {1}. Its previous scene stays; ", departure.Id, why) +
                "it is captured on a later trip.";
            _status = string.Format("departure {0}: not captured, {1}", departure.Id, why);
            // Only the first miss in a session is a warning; later ones are diagnostic.
            if (_missedDepartureReported)
            {
                PortalPreviewPlugin.DiagWarning(message);
                return;
            }
            _missedDepartureReported = true;
            PortalPreviewPlugin.Log.LogWarning(message);
        }

        private static void EndDepartureCapture(string missed = "the capture did not finish")
        {
            Endpoint departure;
            if (_teleportCapture != ZDOID.None && Endpoints.TryGetValue(_teleportCapture, out departure))
            {
                // With no loading screen on this or an earlier trip, the request stays set and
                // _screenlessTeleports lets CaptureOne capture during play.
                bool screenless = TeleportGate.ScreenMissing(Time.realtimeSinceStartup) || _screenlessTeleports;
                if (departure.Refresh && screenless)
                {
                    _departurePending = default(ValueTuple<bool, CaptureWhen, bool>);
                    _screenlessTeleports = true;
                    PortalPreviewPlugin.Diag(string.Format("[portal preview] Departure {0}: no loading screen; captured while playing when you are back.", departure.Id));
                }
                else
                {
                    // Otherwise a still-pending capture is reported and the earlier request
                    // restored.
                    if (departure.Refresh)
                    {
                        MissedDeparture(departure, missed);
                    }
                    RestoreDeparturePending(departure);
                }
            }
            _teleportCapture = ZDOID.None;
            TeleportGate.Reset();
        }

        private static void RestoreDeparturePending(Endpoint departure)
        {
            // A departure captured meanwhile has Refresh cleared and keeps that state.
            if (!departure.Refresh)
            {
                return;
            }
            departure.Refresh = _departurePending.Item1;
            departure.When = _departurePending.Item2;
            departure.FirstLinkCapture = _departurePending.Item3;
            _departurePending = default(ValueTuple<bool, CaptureWhen, bool>);
        }

        /// <summary>Whether the arrival should wait under the loading screen for its capture.</summary>
        internal static bool HoldArrival(Player player)
        {
            // Decided once per trip. The first call either releases at once or starts a hold of up
            // to 4 s, and later calls report whether the hold still runs. A timed-out hold blocks
            // holds at this endpoint for 10 minutes.
            if (_arrivalHoldDone || player == null || player != Player.m_localPlayer)
            {
                return false;
            }
            Endpoint arrival;
            if (!Enabled || _arrival == ZDOID.None || !Endpoints.TryGetValue(_arrival, out arrival))
            {
                return ReleaseArrival(null);
            }
            float now = Time.realtimeSinceStartup;
            if (_arrivalHoldUntil <= 0f)
            {
                // No loading screen, so there is nothing to hide a capture behind.
                if (LoadingScreenAlpha() <= 0f)
                {
                    return ReleaseArrival(null);
                }
                // Released during a retry wait or a no-hold period. Also released when no capture
                // is needed: no request, or a Now request that is not first-link, which is
                // captured during play, while the scene is current.
                if (now < arrival.RetryAt || now < arrival.NoArrivalHoldUntil ||
                    ((!arrival.Refresh || (arrival.When == CaptureWhen.Now && !arrival.FirstLinkCapture)) && !NeedsFirstCapture(arrival)))
                {
                    return ReleaseArrival(null);
                }
                _arrivalHoldUntil = now + ArrivalHoldSeconds;
                _arrivalInstances = -1;
                _status = string.Format("arrival {0} held for capture under the loading screen", arrival.Id);
            }
            if (now < _arrivalHoldUntil)
            {
                return true;
            }
            // 600 s without holds at this endpoint.
            arrival.NoArrivalHoldUntil = now + 600f;
            return ReleaseArrival(string.Format("[portal preview] Arrival {0} was not ready for capture within {1:F0} s ", arrival.Id, ArrivalHoldSeconds) +
                "(" + (arrival.WaitReason ?? "scene still loading") + "); it is captured on a later teleport through it.");
        }

        private static bool ReleaseArrival(string warning)
        {
            if (warning != null)
            {
                PortalPreviewPlugin.Log.LogWarning(warning);
            }
            // Returns false so callers can return its result as "do not hold".
            _arrivalHoldDone = true;
            _arrivalHoldUntil = 0f;
            return false;
        }

        private static void ForgetDiagnostics()
        {
            _viewDiagnostics = null;
            PortalSnapshot.BackdropDiagnostics = null;
            _diagnosticsUntil = 0f;
        }

        /// <summary>Schedules a capture of every loaded portal within 24 m; returns how many.</summary>
        private static int RefreshNearby()
        {
            int count = 0;
            foreach (Endpoint endpoint in Endpoints.Values)
            {
                // Schedules a capture of every loaded portal within 24 m.
                if (endpoint.Portal != null && Player.m_localPlayer != null &&
                    Vector3.Distance(endpoint.Portal.transform.position, Player.m_localPlayer.transform.position) < 24f)
                {
                    endpoint.Refresh = true;
                    endpoint.When = CaptureWhen.Now;
                    endpoint.RetryAt = 0f;
                    endpoint.Failures = 0;
                    endpoint.CaptureRadius = 0f;
                    // Captures wait 6 s for loading to settle, with failures and radius reset.
                    endpoint.StableAt = Time.realtimeSinceStartup + 6f;
                    count++;
                }
            }
            _status = "nearby snapshots scheduled for refresh after loading settles";
            return count;
        }

        /// <summary>Only the view prepared under the loading screen is shown (during the pause after a teleport).</summary>
        private static bool ArrivalOnly
        {
            // True only while a prepared arrival view exists and the post-teleport pause lasts.
            get { return _instantArrival != ZDOID.None && Time.realtimeSinceStartup < _resumePreviewAt; }
        }

        private static bool LoadingScreenOpaque()
        {
            // Alpha 0.999 or more counts as fully covering the game.
            return LoadingScreenAlpha() >= 0.999f;
        }

        private static float LoadingScreenAlpha()
        {
            // 0 when there is no HUD, no loading screen, or it is not active.
            Hud hud = Hud.instance;
            if (hud == null || hud.m_loadingScreen == null || !hud.m_loadingScreen.gameObject.activeInHierarchy)
            {
                return 0f;
            }
            return hud.m_loadingScreen.alpha;
        }

        /// <summary>
        /// Under an opaque loading screen, loads the arrival portal's exit and
        /// builds its image so the view shows as soon as the screen fades.
        /// </summary>
        private static void PrepareArrivalView()
        {
            // Waits until there is an arrival not yet prepared or failed, no departure capture, no
            // running arrival hold, an opaque screen, and reconstruction with shaders available.
            if (_arrival == ZDOID.None || _instantArrival == _arrival || _arrivalPreparationFailed == _arrival ||
                _teleportCapture != ZDOID.None || (_arrivalHoldUntil > 0f && !_arrivalHoldDone) ||
                !LoadingScreenOpaque() || !PortalPreviewPlugin.Cfg.FrozenPortalShaderReconstruction.Value ||
                !PortalShaders.Available)
            {
                return;
            }
            Endpoint arrival;
            // The arrival portal's own link decides what its opening shows.
            if (!Endpoints.TryGetValue(_arrival, out arrival) || arrival.Target == ZDOID.None)
            {
                return;
            }
            Endpoint destination;
            if (!Endpoints.TryGetValue(arrival.Target, out destination))
            {
                destination = Unobserved(arrival.Target);
                Endpoints.Add(destination.Id, destination);
            }
            if (!EntryLinkIsCurrent(arrival, destination))
            {
                return;
            }
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                // Loads the destination scene with up to 256 load steps per tick; the view is
                // finished on a later tick.
                if (destination.Snapshot == null)
                {
                    if (_loadSteps == null)
                    {
                        TryLoad(destination);
                    }
                    for (int step = 0; step < 256 && _loadSteps != null; step++)
                    {
                        StepLoad();
                    }
                    return;
                }
                // A scene at the wrong place is rejected here and a recapture scheduled.
                if (!SnapshotMatchesEndpoint(destination))
                {
                    return;
                }
                PortalSnapshot snapshot = destination.Snapshot;
                snapshot.UpdateMovingWeather();
                // The image is built at once when missing or lit for an older lighting version. An
                // incremental build of the same snapshot is stopped first.
                if (snapshot.ImageCapture == null || snapshot.ImageCapture.LightingVersion != snapshot.LightingVersion)
                {
                    if (_capturing == snapshot)
                    {
                        StopImageCapture();
                    }
                    PortalCapture image = PortalCapture.Build(snapshot, 1024);
                    // No image means no prepared view; the next tick tries again.
                    if (image == null)
                    {
                        return;
                    }
                    snapshot.ImageCapture?.Dispose();
                    snapshot.ImageCapture = image;
                }
                // Counted as viewed and used now, so neither image nor scene is released or
                // evicted right away.
                snapshot.LastViewedAt = destination.LastUsed = arrival.LastUsed = Time.realtimeSinceStartup;
                _instantArrival = _arrival;
                // 60 s of standing. The end of the teleport shortens it to the pause plus 3 s.
                _instantArrivalUntil = Time.realtimeSinceStartup + InstantArrivalSeconds;
            }
            catch (Exception exception)
            {
                // A failure is not retried for this arrival; the view opens through the ordinary
                // reveal.
                _arrivalPreparationFailed = _arrival;
                PortalPreviewPlugin.Log.LogWarning(string.Format("[portal preview] The view of {0} could not be prepared under the loading screen ", _arrival) +
                    "(" + exception.Message + "); it opens as usual.");
            }
            finally
            {
                ReportStall("arrival view prepared under the loading screen", started);
            }
        }

        /// <summary>Captures the held arrival once the loading screen is opaque and the scene stopped spawning objects.</summary>
        private static void CaptureArrivalDuringTeleport()
        {
            Endpoint arrival;
            // Runs only while an arrival hold is active and undecided.
            if (_arrivalHoldUntil <= 0f || _arrivalHoldDone || !Endpoints.TryGetValue(_arrival, out arrival))
            {
                return;
            }
            if (!LoadingScreenOpaque())
            {
                return;
            }
            float now = Time.realtimeSinceStartup;
            // -1 when there is no scene; the count must stay unchanged for 0.5 s before capturing.
            int instances = ZNetScene.instance != null ? ZNetScene.instance.NrOfInstances() : -1;
            // Any change restarts the settle timer.
            if (instances != _arrivalInstances)
            {
                _arrivalInstances = instances;
                _arrivalInstancesSince = now;
            }
            if (now - _arrivalInstancesSince < ArrivalSettleSeconds || !Ready(arrival))
            {
                return;
            }
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            StallProfile.Start();
            try
            {
                // Captured in full in this frame, under the opaque screen.
                CaptureEndpoint(arrival);
            }
            finally
            {
                // Ends the hold whether the capture succeeded or failed.
                ReleaseArrival(null);
            }
            ReportStall("arrival capture under the loading screen", started, StallProfile.Describe());
        }
    }
}
